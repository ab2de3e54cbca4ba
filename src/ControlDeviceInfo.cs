namespace LormeLix
{
    /// <summary>
    /// One row of the host's control list (mirroring, receiving and connected devices).
    /// </summary>
    public class ControlDeviceInfo : Notifier
    {
        private string _name;
        public string Name
        {
            get => _name;
            set => SetField(ref _name, value);
        }

        private string _ip;
        public string IP
        {
            get => _ip;
            set => SetField(ref _ip, value);
        }

        private string _uid;
        public string Uid
        {
            get => _uid;
            set => SetField(ref _uid, value);
        }

        private Status _status;
        public Status Status
        {
            get => _status;
            set => SetField(ref _status, value);
        }

        private bool _annotation;
        public bool Annotation
        {
            get => _annotation;
            set => SetField(ref _annotation, value);
        }

        private bool _touch;
        public bool Touch
        {
            get => _touch;
            set => SetField(ref _touch, value);
        }

        private bool _visible;
        public bool Visible
        {
            get => _visible;
            set => SetField(ref _visible, value);
        }

        private bool _hideVisible;
        public bool HideVisible
        {
            get => _hideVisible;
            set => SetField(ref _hideVisible, value);
        }

        private bool _isRemoteUser;
        public bool IsRemoteUser
        {
            get => _isRemoteUser;
            set => SetField(ref _isRemoteUser, value);
        }

        private int _displayIndex;
        public int DisplayIndex
        {
            get => _displayIndex;
            set => SetField(ref _displayIndex, value);
        }

        private bool _isHost;
        public bool IsHost
        {
            get => _isHost;
            set => SetField(ref _isHost, value);
        }

        private bool _isFirstMemberInGroup;
        public bool IsFirstMemberInGroup
        {
            get => _isFirstMemberInGroup;
            set => SetField(ref _isFirstMemberInGroup, value);
        }

        private bool _isLastMemberInGroup;
        public bool IsLastMemberInGroup
        {
            get => _isLastMemberInGroup;
            set => SetField(ref _isLastMemberInGroup, value);
        }
    }
}
