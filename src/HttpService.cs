using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using WebRtc.NET.Utils;

namespace LormeLix
{
    /// <summary>
    /// The HTTP server the receiver fetches shared media from, on Config.HttpServerPort:
    /// /media/{guid} serves FileTable's file from the root folder, /thumbnail/{guid} ThumbnailTable's
    /// file from the thumbnail folder, and /preview/{key} the preview file. Anything else is 404.
    /// </summary>
    public static class HttpService
    {
        /// <summary>
        /// Guid -> file name (or path) under the root folder given to Start.
        /// </summary>
        public static Dictionary<Guid, string> FileTable = new Dictionary<Guid, string>();
        /// <summary>
        /// Guid -> file name (or path) under the thumbnail folder given to Start.
        /// </summary>
        public static Dictionary<Guid, string> ThumbnailTable = new Dictionary<Guid, string>();

        private static HttpListener _listener;
        private static string _rootDir;
        private static string _previewFile;
        private static string _thumbnailDir;
        private static readonly object _lock = new object();

        /// <summary>
        /// A Start while the server runs only replaces the folders and the preview file.
        /// </summary>
        public static void Start(string rootDir, string previewFile, string thumbnailDir)
        {
            lock (_lock)
            {
                _rootDir = rootDir;
                _previewFile = previewFile;
                _thumbnailDir = thumbnailDir;
                if (IsRunning)
                {
                    return;
                }

                _listener = new HttpListener();
                _listener.Prefixes.Add($"http://+:{Config.HttpServerPort}/");
                _listener.Start();
                Log.srvlog.Debug($"[HttpService.Start] listening on port {Config.HttpServerPort}");
                var listener = _listener;
                Task.Run(() => ListenAsync(listener));
            }
        }

        public static bool IsRunning => _listener != null && _listener.IsListening;

        public static void Stop()
        {
            lock (_lock)
            {
                if (_listener == null)
                {
                    return;
                }
                Log.srvlog.Debug("[HttpService.Stop]");
                _listener.Close();
                _listener = null;
            }
        }

        private static async Task ListenAsync(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception ex)
                {
                    Log.srvlog.Debug($"[HttpService.ListenAsync] stopped: {ex.Message}");
                    return;
                }
                _ = Task.Run(() => Serve(context));
            }
        }

        private static void Serve(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                string path = ResolvePath(context.Request.Url.AbsolutePath);
                Log.srvlog.Debug($"[HttpService.Serve] {context.Request.Url.AbsolutePath} -> {path}");
                if (path == null || !File.Exists(path))
                {
                    response.StatusCode = 404;
                    return;
                }

                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    long length = stream.Length;
                    long start = 0;
                    long end = length - 1;
                    // A single "bytes=start-[end]" range lets a video player seek.
                    string range = context.Request.Headers["Range"];
                    if (range != null && range.StartsWith("bytes=") && !range.Contains(","))
                    {
                        string[] parts = range.Substring(6).Split('-');
                        if (long.TryParse(parts[0], out start) && start < length)
                        {
                            if (parts.Length > 1 && long.TryParse(parts[1], out long last) && last < length)
                            {
                                end = last;
                            }
                            response.StatusCode = 206;
                            response.AddHeader("Content-Range", $"bytes {start}-{end}/{length}");
                        }
                        else
                        {
                            start = 0;
                        }
                    }

                    response.ContentType = GetContentType(path);
                    response.AddHeader("Accept-Ranges", "bytes");
                    response.ContentLength64 = end - start + 1;
                    if (context.Request.HttpMethod == "HEAD")
                    {
                        return;
                    }
                    stream.Position = start;
                    var buffer = new byte[81920];
                    long left = end - start + 1;
                    int read;
                    while (left > 0 && (read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, left))) > 0)
                    {
                        response.OutputStream.Write(buffer, 0, read);
                        left -= read;
                    }
                }
            }
            catch (Exception ex)
            {
                // The receiver closing the connection mid-file lands here.
                Log.srvlog.Debug($"[HttpService.Serve] {ex.Message}");
            }
            finally
            {
                try
                {
                    response.Close();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// The local file behind a request path, or null when it names none.
        /// </summary>
        private static string ResolvePath(string urlPath)
        {
            string[] segments = urlPath.Trim('/').Split('/');
            if (segments.Length != 2)
            {
                return null;
            }
            lock (_lock)
            {
                switch (segments[0])
                {
                    case "media":
                        return Guid.TryParse(segments[1], out Guid mediaId) && FileTable.TryGetValue(mediaId, out string file) ? Path.Combine(_rootDir ?? "", file) : null;
                    case "thumbnail":
                        return Guid.TryParse(segments[1], out Guid thumbId) && ThumbnailTable.TryGetValue(thumbId, out string thumb) ? Path.Combine(_thumbnailDir ?? "", thumb) : null;
                    case "preview":
                        return _previewFile;
                    default:
                        return null;
                }
            }
        }

        private static string GetContentType(string path)
        {
            switch (Path.GetExtension(path).ToLower())
            {
                case ".jpg":
                case ".jpeg":
                    return "image/jpeg";
                case ".png":
                    return "image/png";
                case ".mp4":
                    return "video/mp4";
                case ".webm":
                    return "video/webm";
                case ".mov":
                    return "video/quicktime";
                default:
                    return "application/octet-stream";
            }
        }
    }
}
