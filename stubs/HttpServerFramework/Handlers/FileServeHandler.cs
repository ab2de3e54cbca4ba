// Stands in for Ralvotia.HttpServerFramework.Handlers.FileServeHandler: answers GET requests under
// its mount path with the file of the same relative name in its folder.
using System;
using System.Collections.Generic;
using System.IO;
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
            { ".mp4", "video/mp4" },
            { ".webm", "video/webm" },
            { ".mov", "video/quicktime" }
        };

        private readonly string _path;
        private readonly string _mountPath;

        /// <param name="path">The folder whose files are served.</param>
        /// <param name="listDirectories">Not stood in for: the program passes false, so a request
        /// for a folder is left to the next handler.</param>
        /// <param name="mountPath">The URL prefix that maps to the folder.</param>
        public FileServeHandler(string path, bool listDirectories, string mountPath = "/")
        {
            _path = Path.GetFullPath(path);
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
    }
}
