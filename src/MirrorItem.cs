using System;
using System.Windows.Media.Imaging;
using WebRtc.NET.Utils;

namespace LormeLix
{
    /// <summary>
    /// A screen, the virtual extend display or a window that can be cast.
    /// </summary>
    public class MirrorItem : Notifier
    {
        public enum Type
        {
            None,
            PrimaryScreen,
            Screen,
            IndirectDisplay,
            Window
        }

        private string _name;
        public string Name
        {
            get => _name;
            set => SetField(ref _name, value);
        }

        public IntPtr Handle { get; set; }

        private BitmapImage _thumbnailBitmapImage;
        public BitmapImage ThumbnailBitmapImage
        {
            get => _thumbnailBitmapImage;
            set => SetField(ref _thumbnailBitmapImage, value);
        }

        private BitmapImage _iconImage;
        public BitmapImage IconImage
        {
            get => _iconImage;
            set => SetField(ref _iconImage, value);
        }

        private Type _itemType;
        public Type ItemType
        {
            get => _itemType;
            set => SetField(ref _itemType, value);
        }

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set => SetField(ref _isSelected, value);
        }

        public Util.Rect Area { get; set; }

        public bool IsWindow => ItemType == Type.Window;

        public int TargetWidth { get; set; }

        public int TargetHeight { get; set; }

        public static MirrorItem DeepCopy(MirrorItem source)
        {
            return new MirrorItem
            {
                Name = source.Name,
                Handle = source.Handle,
                ThumbnailBitmapImage = source.ThumbnailBitmapImage,
                IconImage = source.IconImage,
                ItemType = source.ItemType,
                IsSelected = source.IsSelected,
                Area = source.Area,
                TargetWidth = source.TargetWidth,
                TargetHeight = source.TargetHeight
            };
        }
    }
}
