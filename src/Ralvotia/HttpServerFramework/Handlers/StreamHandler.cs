/*
 * Serves one shared stream as JPEG to every GET whose URL starts with the mount path, using
 * WritePartial with the request. Other methods and URLs return false, reporting the request as not
 * handled.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Ralvotia.HttpServerFramework.Domain;

namespace Ralvotia.HttpServerFramework.Handlers
{
    public class StreamHandler : IRequestHandler
    {
        private Stream _stream;
        private readonly string _mountPath;

        /// <summary>
        /// The default mount "/" matches every URL that begins with a slash.
        /// </summary>
        public StreamHandler(Stream stream, string mountPath = "/")
        {
            _stream = stream;
            _mountPath = mountPath;
        }

        public async Task<bool> Handle(HttpRequest request, HttpResponse response)
        {
            if (request.Method != RequestMethod.GET)
                return false;
            
            if (request.Url.StartsWith(_mountPath))
            {
                // The stream is left open: every request to the mount path is served from it.
                response.ContentType = "image/jpeg";
                response.ResponseCode = HttpResponseCode.Ok;
                await response.WritePartial(_stream, request);
                return true;
            }

            return false;
        }
    }
}
