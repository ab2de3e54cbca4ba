using System.Net;
using System.Windows.Media;

namespace LormeLix
{
    /// <summary>
    /// A file that a client shares through the host, and the state of its download here.
    /// </summary>
    public class FileSharingInfo : Notifier
    {
        public string ClientName { get; set; }

        public string Url { get; set; }

        public string FileName { get; set; }

        public string FileSize { get; set; }

        public string FileType { get; set; }

        public string ThumbnailUrl { get; set; }

        private ImageSource _thumbnailImage;
        public ImageSource ThumbnailImage
        {
            get => _thumbnailImage;
            set => SetField(ref _thumbnailImage, value);
        }

        private bool _isVideoLoaded;
        public bool IsVideoLoaded
        {
            get => _isVideoLoaded;
            set => SetField(ref _isVideoLoaded, value);
        }

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set => SetField(ref _isSelected, value);
        }

        private bool _isInProgress;
        public bool IsInProgress
        {
            get => _isInProgress;
            set => SetField(ref _isInProgress, value);
        }

        private int _downloadProgress;
        public int DownloadProgress
        {
            get => _downloadProgress;
            set => SetField(ref _downloadProgress, value);
        }

        private DownloadStatus _status;
        public DownloadStatus Status
        {
            get => _status;
            set => SetField(ref _status, value);
        }

        /// <summary>
        /// The client of the download in progress, kept so that it can be cancelled.
        /// </summary>
        public WebClient WebClient { get; set; }
    }
}
