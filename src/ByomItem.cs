namespace LormeLix
{
    /// <summary>
    /// State of "bring your own meeting": the receiver's camera and microphone used on this PC.
    /// </summary>
    public class ByomItem : Notifier
    {
        private bool _isActive;
        public bool IsActive
        {
            get => _isActive;
            set => SetField(ref _isActive, value);
        }

        private bool _isVisible;
        public bool IsVisible
        {
            get => _isVisible;
            set => SetField(ref _isVisible, value);
        }

        private bool _isCameraOn;
        public bool IsCameraOn
        {
            get => _isCameraOn;
            set => SetField(ref _isCameraOn, value);
        }

        private bool _isAudioOn;
        public bool IsAudioOn
        {
            get => _isAudioOn;
            set => SetField(ref _isAudioOn, value);
        }

        private bool _isCameraEnable;
        public bool IsCameraEnable
        {
            get => _isCameraEnable;
            set => SetField(ref _isCameraEnable, value);
        }

        private bool _isAudioEnable;
        public bool IsAudioEnable
        {
            get => _isAudioEnable;
            set => SetField(ref _isAudioEnable, value);
        }

        private bool _hasCameraDevice;
        public bool HasCameraDevice
        {
            get => _hasCameraDevice;
            set => SetField(ref _hasCameraDevice, value);
        }

        private bool _hasAudioDevice;
        public bool HasAudioDevice
        {
            get => _hasAudioDevice;
            set => SetField(ref _hasAudioDevice, value);
        }

        private bool _isOff;
        public bool IsOff
        {
            get => _isOff;
            set => SetField(ref _isOff, value);
        }

        public static ByomItem DeepCopy(ByomItem source)
        {
            return new ByomItem
            {
                IsActive = source.IsActive,
                IsVisible = source.IsVisible,
                IsCameraOn = source.IsCameraOn,
                IsAudioOn = source.IsAudioOn,
                IsCameraEnable = source.IsCameraEnable,
                IsAudioEnable = source.IsAudioEnable,
                HasCameraDevice = source.HasCameraDevice,
                HasAudioDevice = source.HasAudioDevice,
                IsOff = source.IsOff
            };
        }
    }
}
