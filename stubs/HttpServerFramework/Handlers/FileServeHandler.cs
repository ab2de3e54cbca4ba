// Stands in for Ralvotia.HttpServerFramework.Handlers.FileServeHandler: answers GET requests under
// its mount path with the file of the same relative name in its folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Ralvotia.HttpServerFramework.Domain;

namespace Ralvotia.HttpServerFramework.Handlers
{
    public class FileServeHandler : IRequestHandler
    {
        private static readonly Dictionary<string, string> MimeTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".jpg", "image/jpeg" },
            { ".jpeg", "image/jpeg" },
            { ".png", "image/png" },
            { ".gif", "image/gif" },
            { ".bmp", "image/bmp" },
            { ".mp4", "video/mp4" },
            { ".webm", "video/webm" },
            { ".mov", "video/quicktime" },
            { ".mp3", "audio/mpeg" },
            { ".htm", "text/html" },
            { ".html", "text/html" },
            { ".txt", "text/plain" },
            { ".json", "application/json" }
        };

        private readonly string _path;
        private readonly bool _listDirectories;
        private readonly string _mountPath;

        /// <param name="path">The folder whose files are served.</param>
        /// <param name="listDirectories">Whether a request for a folder gets a page of links to
        /// its entries; otherwise it is left to the next handler.</param>
        /// <param name="mountPath">The URL prefix that maps to the folder.</param>
        public FileServeHandler(string path, bool listDirectories, string mountPath = "/")
        {
            _path = Path.GetFullPath(path);
            _listDirectories = listDirectories;
            _mountPath = mountPath;
        }

        public async Task<bool> Handle(HttpRequest request, HttpResponse response)
        {
            if (request.Method != RequestMethod.GET || !request.Url.StartsWith(_mountPath))
            {
                return false;
            }

            string relative = request.Url.Substring(_mountPath.Length).Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
            string local = Path.GetFullPath(Path.Combine(_path, relative));
            // Only files inside the folder are served.
            if (Path.GetRelativePath(_path, local).StartsWith(".."))
            {
                return false;
            }

            if (Directory.Exists(local))
            {
                if (!_listDirectories)
                {
                    return false;
                }
                using (var page = new MemoryStream(Encoding.UTF8.GetBytes(ListingPage(request.Url, local))))
                {
                    response.ContentType = "text/html; charset=utf-8";
                    response.ResponseCode = HttpResponseCode.Ok;
                    await response.WritePartial(page, request);
                }
                return true;
            }

            if (!File.Exists(local))
            {
                return false;
            }
            using (FileStream stream = File.OpenRead(local))
            {
                response.ContentType = MimeTypes.TryGetValue(Path.GetExtension(local), out string type) ? type : "application/octet-stream";
                response.ResponseCode = HttpResponseCode.Ok;
                await response.WritePartial(stream, request);
            }
            return true;
        }

        private static string ListingPage(string url, string folder)
        {
            string prefix = url.EndsWith("/") ? url : url + "/";
            var page = new StringBuilder("<!DOCTYPE html><html><body><ul>");
            foreach (string entry in Directory.EnumerateFileSystemEntries(folder).Select(Path.GetFileName).OrderBy(n => n))
            {
                page.Append($"<li><a href=\"{WebUtility.HtmlEncode(prefix + Uri.EscapeDataString(entry))}\">{WebUtility.HtmlEncode(entry)}</a></li>");
            }
            return page.Append("</ul></body></html>").ToString();
        }
    }
}
