/*
 * Holds one selectable application for the list. The names and executable path are plain
 * properties, while IconImage and IsAllowed are set through the base Notifier's SetField.
 */
using System.Windows.Media.Imaging;

namespace LormeLix
{
    /// <summary>
    /// UI-facing item class used by the app-selection ListView.
    /// </summary>
    public class InstalledAppItem : Notifier
    {
        private bool _isAllowed;
        private BitmapImage _iconImage;

        public string Name { get; set; }              // English name
        public string LocalizedName { get; set; }      // Localized name
        public string ExecutablePath { get; set; }     // Full EXE path
        
        /// <summary>
        /// Executable file name without folder or extension, e.g. "C:\Apps\tool.exe" gives "tool";
        /// empty when no path is set.
        /// </summary>
        public string ExeName
        {
            get
            {
                return !string.IsNullOrEmpty(ExecutablePath) ? System.IO.Path.GetFileNameWithoutExtension(ExecutablePath) : string.Empty;
            }
        }
        
        public BitmapImage IconImage
        {
            get { return _iconImage; }
            set { SetField(ref _iconImage, value); }
        }

        public bool IsAllowed
        {
            get { return _isAllowed; }
            set { SetField(ref _isAllowed, value); }
        }
    }
}
