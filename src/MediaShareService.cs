/*
 * Shares image or video files, or a single bitmap, with a connected device. Start gives each
 * supported file a fresh GUID in HttpService's file and thumbnail tables, builds MediaInfo entries
 * with /media and /thumbnail URLs, and starts either HttpService or a framework HttpServer. The
 * Send methods then drive the remote side with JSON commands over the SocketClientService. Index
 * is the shared cursor: setting it refreshes the file-name label, the navigation buttons and a
 * local preview. The URL list and index are backed up in ServiceManager, so reconnecting to the
 * same host restores them without new GUIDs.
 */
using LormeLix.Properties;
using LormeLix.Service;
using FFMediaToolkit.Decoding;
using FFMediaToolkit.Graphics;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Ralvotia.HttpServerFramework;
using Ralvotia.HttpServerFramework.Handlers;
using WebRtc.NET.Utils;

namespace LormeLix
{
    public class MediaShareService: Notifier
    {
        /// <summary>
        /// SocketClientService Object
        /// </summary>
        private SocketClientService _client;
        /// <summary>
        /// Only support preview http server in StreamHandler
        /// </summary>
        private HttpServer _httpServer = null;
        /// <summary>
        /// MainWindow Object
        /// </summary>
        private MainWindow _main;
        /// <summary>
        /// Service Manager Object
        /// </summary>
        private ServiceManager _manager;
        /// <summary>
        /// The controlled service mode
        /// </summary>
        private ServiceMode _mode = ServiceMode.None;
        /// <summary>
        /// To store file names sent by host
        /// </summary>
        private List<string> _fileList = new List<string>();

        /// <summary>
        /// To store preview url including GUID
        /// Example. http://192.168.1.182:19781/preview/{guid}
        /// </summary>
        public string PreviewUrl { get; set; }
        /// <summary>
        /// To store all media info sent to the external
        /// Only used in DLNA receiver to get images from host in preview(ps mode)
        /// </summary>
        public List<MediaInfo> UrlList { get; set; }
        /// <summary>
        /// Current index of the file list
        /// </summary>
        public int Index { get { return _index; }
            // Needs _fileList and UrlList to be set already, and Start assigns both before its
            // first Index assignment. A value outside the file list throws at the lookup after
            // _index has already changed. Example: index 2 of five files, with path C:\pics\b.jpg,
            // gives "b.jpg (3/5)" and shows both buttons.
            set
            {
                _index = value;
                // Update current
                string path = _fileList[value];
                // The label takes the text after the last backslash, and its total comes from
                // UrlList, which Start filters to the same files as the file list.
                FileName = $"{path.Split(new char[] { '\\' }).Last()} ({Index + 1}/{UrlList.Count})";
                // The first item hides Previous and the last hides Next, so a single file hides
                // both.
                ButtonPreviousVisibility = Index == 0 ? Visibility.Collapsed : Visibility.Visible;
                ButtonNextVisibility = Index == _fileList.Count - 1 ? Visibility.Collapsed : Visibility.Visible;
                // Update preview
                try
                {
                    // Only Image and Video load a preview, and in any other mode the previous
                    // ImageSource stays.
                    switch (_mode)
                    {
                        case ServiceMode.Image:
                            // Images load from a file URI built from the local path.
                            ImageSource = Util.ImageSourceFromUri(new Uri(path));
                            break;
                        case ServiceMode.Video:

                            // Videos show their first frame, decoded through FFMediaToolkit; the
                            // media file is disposed once the frame is converted.
                            using (MediaFile mediaFile = MediaFile.Open(path))
                            {
                                ImageSource = ToBitmap(mediaFile.Video.ReadFrame(0));
                            }
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Any load failure is logged and clears the preview instead of propagating out
                    // of the setter.
                    Log.srvlog.Debug("Can not load image from this file path: " + path);
                    Log.srvlog.Debug(ex.Message);
                    ImageSource = null;
                }


            }
        }
        private int _index;


        /// <summary>
        /// the resource of the current preview image
        /// </summary>
        public ImageSource ImageSource
        {
            get { return _imageSource; }
            set { SetField(ref _imageSource, value); }
        }
        private ImageSource _imageSource;

        /// <summary>
        /// the image visibility of the current preview image
        /// </summary>
        public Visibility ImageVisibility
        {
            get { return _imageVisibility; }
            set { SetField(ref _imageVisibility, value); }
        }
        private Visibility _imageVisibility;

        /// <summary>
        /// the visibility of the preview button
        /// </summary>
        public Visibility ButtonPreviousVisibility
        {
            get { return _buttonPreviousVisibility; }
            set { SetField(ref _buttonPreviousVisibility, value); }
        }
        private Visibility _buttonPreviousVisibility = Visibility.Collapsed;

        /// <summary>
        /// the visibility of the next button
        /// </summary>
        public Visibility ButtonNextVisibility
        {
            get { return _buttonNextVisibility; }
            set { SetField(ref _buttonNextVisibility, value); }
        }
        private Visibility _buttonNextVisibility = Visibility.Collapsed;

        /// <summary>
        /// the current time of the video
        /// </summary>
        public int VideoCurrentTime
        {
            get { return _videoCurrentTime; }
            set { SetField(ref _videoCurrentTime, value); }
        }
        private int _videoCurrentTime;

        /// <summary>
        /// the total time of the video
        /// </summary>
        public int VideoDuration
        {
            get { return _videoDuration; }
            set { SetField(ref _videoDuration, value); }
        }
        private int _videoDuration;

        /// <summary>
        /// video playback status
        /// </summary>
        public bool IsVideoPlaying
        {
            get { return _isVideoPlaying; }
            set { SetField(ref _isVideoPlaying, value); }
        }
        private bool _isVideoPlaying;

        /// <summary>
        /// file name with extension
        /// </summary>
        public string FileName
        {
            get { return _fileName; }
            set { SetField(ref _fileName, value); }
        }
        private string _fileName;

        /// <summary>
        /// set host role or controller role
        /// </summary>
        public bool IsController
        {
            get { return _isController; }
            set { SetField(ref _isController, value); }
        }
        private bool _isController;

        /// <summary>
        /// UI display captrue button in image share
        /// </summary>
        public bool CaptureEnabled
        {
            get { return _captureEnabled; }
            set { SetField(ref _captureEnabled, value); }
        }
        private bool _captureEnabled = true;

        /// <summary>
        /// UI display captrue button in miracast
        /// </summary>
        public bool IsSupportScreenshot
        {
            get { return _isSupportScreenshot; }
            set { SetField(ref _isSupportScreenshot, value); }
        }
        private bool _isSupportScreenshot = true;

        /// <summary>
        /// Takes MainWindow and its ServiceManager from Application.Current, so it must be built
        /// after the main window's DataContext is set. In Image mode the capture flag is copied
        /// from the manager, and otherwise it keeps its default of true.
        /// </summary>
        public MediaShareService(SocketClientService client, ServiceMode mode)
        {
            _mode = mode;
            _client = client;
            _main = Application.Current.MainWindow as MainWindow;
            _manager = _main.DataContext as ServiceManager;

            if (mode == ServiceMode.Image)
            {
                CaptureEnabled = _manager.CaptureEnabled;
            }
        }
        /// <summary>
        /// Start server and backup file paths
        /// </summary>
        /// <param name="fileNames">Media file paths</param>
        public void Start(List<string> fileNames, int index = 0)
        {
            Log.srvlog.Debug("MediaSahre Service Start. " + Util.IPByHost);
            // The caller's list becomes the file list itself, so later changes the caller makes to
            // it show here too, and the unsupported files dropped below leave the caller's list.
            _fileList.Clear();
            _fileList = fileNames;

            // if host/controller is connecting the paring code or host side comes from ServiceGridDialog, it will new url list and backup it
            if (!_manager.IsReconnectSameHost)
            {

                // clear File Table in http service 
                HttpService.FileTable.Clear();
                // Clearing both tables removes the GUIDs of any earlier share, so only this list's
                // entries resolve.
                HttpService.ThumbnailTable.Clear();


                UrlList = new List<MediaInfo>();
                // Iterates over a copy because unsupported paths are removed from fileNames inside
                // the loop, which would break a foreach over the list itself.
                foreach (string path in fileNames.ToList())
                {
                    // Files whose lowercased extension is not in the list for the current mode get
                    // no entry and leave the file list too, so Index points at the same file in both.
                    List<string> typeList = _mode == ServiceMode.Image ? Config.ImageTypeList : Config.VideoTypeList;
                    // The extension check is lower-cased, so ".JPG" and ".jpg" are treated the
                    // same.
                    if (typeList.Contains(Path.GetExtension(path).ToLower()))
                    {
                        Guid guid = Guid.NewGuid();
                        string thumbnailFilePath = ThumbnailHelper.SaveShellThumbnail(path);
                        // Only the bare file name is stored, and the folder reaches HttpService
                        // through the Start call further down.
                        HttpService.FileTable.Add(guid, path.Split(new char[] {'\\'}).Last()); // for downloads
                        HttpService.ThumbnailTable.Add(guid, thumbnailFilePath.Split(new char[] {'\\' }).Last()); // for thumbnail when preview
                        string httpUrl = $"http://{Util.IPByHost}:{Config.HttpServerPort}";
                        string originalFileUrl = $"{httpUrl}/media/{guid}";
                        string thumbnailImageUrl = $"{httpUrl}/thumbnail/{guid}";
                        string fileSize = Util.FormatFileSize(new FileInfo(path).Length); // Format file size

                        UrlList.Add(new MediaInfo() { OriginalUrl = originalFileUrl, ThumbnailUrl = thumbnailImageUrl, FileName = Path.GetFileName(path), FileType = GetFileType(path), FileSize = fileSize });
                    }
                    else
                    {
                        fileNames.Remove(path);
                    }

                }

                // The backup holds clones, so later changes to UrlList's items do not alter what a
                // reconnect restores.
                _manager.UrlListBackup = UrlList.Select(x => CloneMediaInfo(x)).ToList();

                // Setting Index here runs its setter, which fills ImageSource; the video branch
                // below depends on this to encode the preview JPEG.
                Index = index;
                _manager.IndexBackup = this.Index;
                // The manager receives the filtered list, because unsupported paths were removed
                // from it above.
                _manager.DialogFileNames = fileNames;
            }
            else // reconstruct the exact origin information
            {
                // Reconnecting to the same host reuses the backed-up URLs and index, so the remote
                // side keeps seeing the same GUIDs.
                UrlList = _manager.UrlListBackup.Select(x => CloneMediaInfo(x)).ToList();
                Index = _manager.IndexBackup;
            }


            // Config.useHttpListener chooses between the HttpService and the framework HttpServer,
            // and Stop must see the same value to stop the right one.
            if (Config.useHttpListener)
            {
                if (_mode == ServiceMode.Image)
                {
                    // For images the preview URL is simply the current file's /media URL.
                    PreviewUrl = UrlList[Index].OriginalUrl;
                    HttpService.Start(Path.GetDirectoryName(fileNames[Index]), null, Config.ThumbnailFolder);
                }
                else
                {
                    // For videos a random key forms a /preview URL, and the current preview frame
                    // is written as JPEG to preview.jpg, which is handed to HttpService.
                    string key = Guid.NewGuid().ToString();
                    PreviewUrl = $"http://{Util.IPByHost}:{Config.HttpServerPort}" + $"/preview/{key}";
                    string path = Path.Combine(Config.LocalAppDataFolder, "preview.jpg");
                    // With no preview image, no file is written here.
                    if (ImageSource != null)
                    {
                        using (FileStream fs = new FileStream(path, FileMode.Create))
                        {
                            var image = BitmapFrame.Create((BitmapSource)ImageSource);
                            var encode = new JpegBitmapEncoder();
                            encode.Frames.Add(image);
                            encode.Save(fs);
                        }
                    }
                    HttpService.Start(Path.GetDirectoryName(fileNames[Index]), path, Config.ThumbnailFolder);
                }
            }
            else
            {

                // The framework server serves /media/ from the folder of the current file only.
                _httpServer = new HttpServer(new HttpServerConfiguration());
                _httpServer.RegisterHandler(new FileServeHandler(Path.GetDirectoryName(fileNames[Index]), false, "/media/"));
                if (_mode == ServiceMode.Image)
                {
                    PreviewUrl = UrlList[Index].OriginalUrl;
                }
                else
                {
                    string key = Guid.NewGuid().ToString();
                    PreviewUrl = $"http://{Util.IPByHost}:{Config.HttpServerPort}" + $"/preview/{key}";
                    // The preview JPEG is kept in memory and served under /preview/; with no
                    // preview image the stream stays empty.
                    MemoryStream ms = new MemoryStream();
                    if (ImageSource != null)
                    {
                        var image = BitmapFrame.Create((BitmapSource)ImageSource);
                        var encode = new JpegBitmapEncoder();
                        encode.Frames.Add(image);
                        encode.Save(ms);
                    }

                    _httpServer.RegisterHandler(new StreamHandler(ms, "/preview/"));
                }
                _httpServer.Start();
            }
        }

        /// <summary>
        /// Start server with a single preview image
        /// </summary>
        /// <param name="source">Preview image</param>
        public void Start(BitmapSource source)
        {
            // Single-image share: ImageSource is set first so both branches encode the given
            // bitmap. Index and the file list are not touched here.
            ImageSource = source;
            if (Config.useHttpListener)
            {
                string path = Path.Combine(Config.LocalAppDataFolder, "preview.jpg");

                if (ImageSource != null)
                {
                    using (FileStream fs = new FileStream(path, FileMode.Create))
                    {
                        var image = BitmapFrame.Create((BitmapSource)ImageSource);
                        var encode = new JpegBitmapEncoder();
                        encode.Frames.Add(image);
                        encode.Save(fs);
                    }
                }
                // In listener mode the written preview.jpg becomes the only UrlList entry under a
                // new GUID. The tables are not cleared first, so earlier entries remain alongside
                // it.
                UrlList = new List<MediaInfo>();

                Guid guid = Guid.NewGuid();
                string thumbnailFilePath = ThumbnailHelper.SaveShellThumbnail(path);
                HttpService.FileTable.Add(guid, path.Split(new char[] { '\\' }).Last()); // for downloads
                HttpService.ThumbnailTable.Add(guid, thumbnailFilePath.Split(new char[] { '\\' }).Last()); // for thumbnail when preview
                string httpUrl = $"http://{Util.IPByHost}:{Config.HttpServerPort}";
                string originalFileUrl = $"{httpUrl}/media/{guid}";
                string thumbnailImageUrl = $"{httpUrl}/thumbnail/{guid}";
                string fileSize = Util.FormatFileSize(new FileInfo(path).Length); // Format file size

                UrlList.Add(new MediaInfo() { OriginalUrl = originalFileUrl, ThumbnailUrl = thumbnailImageUrl, FileName = Path.GetFileName(path), FileType = GetFileType(path), FileSize = fileSize });

                
                HttpService.Start(Path.GetDirectoryName(path), path, Config.ThumbnailFolder);
            }
            else
            {
                // The framework branch builds no UrlList and serves only the in-memory JPEG under
                // /preview/.
                MemoryStream ms = new MemoryStream();
                if (ImageSource != null)
                {
                    var image = BitmapFrame.Create(source);
                    var encode = new JpegBitmapEncoder();
                    encode.Frames.Add(image);
                    encode.Save(ms);
                }
                _httpServer = new HttpServer(new HttpServerConfiguration());
                _httpServer.RegisterHandler(new StreamHandler(ms, "/preview/"));
                _httpServer.Start();
            }
        }

        /// <summary>
        /// Stops whichever server Start created, then tells the remote side to stop. The framework
        /// server exists only if Start ran with useHttpListener off.
        /// </summary>
        public void Stop()
        {
            if (Config.useHttpListener)
            {
                HttpService.Stop();
            }
            else
            {
                _httpServer.Stop();
            }
            string json = new JsonFactory().GetStopMediaJson();
            _client.Send(json, SocketClientService.InfoType.Command);
        }

        /// <summary>
        /// Sends UrlList in pages of Config.MediaSharePartition entries, which must be positive.
        /// Example: 23 entries with partition 10 give (23 - 1) / 10 + 1 = 3 pages of 10, 10 and 3
        /// entries, numbered 1 to 3. An empty list sends nothing. As an async void method, callers
        /// cannot await the final 100 ms delay.
        /// </summary>
        public async void SendMediaShareJson(int startTimeMs = 0)
        {
            if (UrlList.Count > 0)
            {
                int partition = Config.MediaSharePartition;
                int totalPages = (UrlList.Count - 1) / partition + 1;
                for (int i = 0; i < totalPages; i++)
                {
                    List<MediaInfo> urlListPartial = UrlList.Skip(i * partition).Take(partition).ToList();
                    // Every page carries the current Index, the encryption flag and startTimeMs,
                    // not only the first page.
                    string json = new JsonFactory().GetMediaShareJson(_mode, urlListPartial, Index, i + 1, totalPages, _manager.IsSupportEncryption, startTimeMs);
                    _client.Send(json, SocketClientService.InfoType.Command);
                }
                await Task.Delay(100);
            }
        }

        

        /// <summary>
        /// Also records Index in the manager's backup, so a reconnect to the same host resumes at
        /// this item.
        /// </summary>
        public void SendMediaIndexJson(ServiceMode mode)
        {
            string json = new JsonFactory().GetMediaIndexJson(mode, Index);
            _manager.IndexBackup = this.Index;
            _client.Send(json, SocketClientService.InfoType.Command);
        }

        public void SendPauseMediaJson()
        {
            string json = new JsonFactory().GetPauseMediaJson();
            _client.Send(json, SocketClientService.InfoType.Command);
        }

        public void SendResumeMediaJson()
        {
            string json = new JsonFactory().GetResumeMediaJson();
            _client.Send(json, SocketClientService.InfoType.Command);
        }

        public void SendSeekMediaJson()
        {
            // Sends VideoCurrentTime, so the position has to be set before calling.
            string json = new JsonFactory().GetSeekMediaJson(VideoCurrentTime);
            _client.Send(json, SocketClientService.InfoType.Command);
        }

        public void SendScreenshotJson()
        {
            string json = new JsonFactory().GetScreenShotJson();
            _client.Send(json, SocketClientService.InfoType.Command);
        }

        /// <summary>
        /// Indexes the file list that Start assigned, which in the normal path has already been
        /// filtered to match UrlList.
        /// </summary>
        public string GetCurrentFilePath()
        {
            return _fileList[Index];
        }
        /// <summary>
        /// fixed pins the frame's byte array so the pointer stays valid during BitmapSource.Create.
        /// The frame is read as Bgr24 at 96 DPI, with its buffer length and stride taken from the
        /// frame.
        /// </summary>
        private BitmapSource ToBitmap(ImageData bitmapData)
        {
            unsafe
            {
                fixed (byte* dataPointer = bitmapData.Data)
                {
                    return BitmapSource.Create(bitmapData.ImageSize.Width, bitmapData.ImageSize.Height, 96.0d, 96.0d, System.Windows.Media.PixelFormats.Bgr24, null, (IntPtr)dataPointer, bitmapData.Data.Length, bitmapData.Stride);
                }

            }
        }

        /// <summary>
        /// The extension is matched with its dot, in lower case as Start filters it. The first matching list wins,
        /// and no match gives "unknown".
        /// </summary>
        public string GetFileType(string filePath)
        {
            // The extension keeps its dot and is lower-cased, so "Clip.MP4" is looked up as
            // ".mp4".
            string extension = Path.GetExtension(filePath).ToLower();
            Log.srvlog.Debug("Get file type from extension: " + extension);
            if (MediaInfo.ImageTypes.Contains(extension))
            {
                return "image";
            }
            else if (MediaInfo.VideoTypes.Contains(extension))
            {
                return "video";
            }
            else if (MediaInfo.WordTypes.Contains(extension))
            {
                return "word";
            }
            else if (MediaInfo.ExcelTypes.Contains(extension))
            {
                return "excel";
            }
            else if (MediaInfo.PptTypes.Contains(extension))
            {
                return "ppt";
            }
            else if (MediaInfo.PdfTypes.Contains(extension))
            {
                return "pdf";
            }
            else
            {
                return "unknown";
            }
        }


        /// <summary>
        /// Copies exactly these five properties into a new MediaInfo, so the clone and its source
        /// can change independently.
        /// </summary>
        private MediaInfo CloneMediaInfo(MediaInfo source)
        {
            return new MediaInfo()
            {
                OriginalUrl = source.OriginalUrl,
                ThumbnailUrl = source.ThumbnailUrl,
                FileName = source.FileName,
                FileType = source.FileType,
                FileSize = source.FileSize
            };
        }
    }
}
