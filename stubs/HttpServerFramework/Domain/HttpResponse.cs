// Stands in for Ralvotia.HttpServerFramework.Domain.HttpResponse: the answer to one request,
// written straight to the client's connection. Each connection carries one request and is closed
// afterwards.
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Ralvotia.HttpServerFramework.Domain
{
    public sealed class HttpResponse
    {
        private readonly Stream _stream;

        public string ContentType { get; set; } = "text/plain";

        public HttpResponseCode ResponseCode { get; set; } = HttpResponseCode.Ok;

        internal bool HeadersSent { get; private set; }

        internal HttpResponse(Stream stream)
        {
            _stream = stream;
        }

        /// <summary>
        /// Writes the (seekable) data from its start, or only the byte range the request's Range
        /// header asks for (206 Partial Content), so players can seek in a shared video.
        /// </summary>
        public async Task WritePartial(Stream data, HttpRequest request)
        {
            long total = data.Length;
            long first = 0;
            long last = total - 1;
            string contentRange = null;
            if (ResponseCode == HttpResponseCode.Ok && TryGetRange(request, total, out long rangeFirst, out long rangeLast))
            {
                if (rangeFirst >= total)
                {
                    ResponseCode = HttpResponseCode.RangeNotSatisfiable;
                    await WriteHeadersAsync(0, $"bytes */{total}");
                    return;
                }
                first = rangeFirst;
                last = Math.Min(rangeLast, total - 1);
                ResponseCode = HttpResponseCode.PartialContent;
                contentRange = $"bytes {first}-{last}/{total}";
            }

            data.Position = first;
            long remaining = last - first + 1;
            await WriteHeadersAsync(remaining, contentRange);
            byte[] buffer = new byte[81920];
            while (remaining > 0)
            {
                int read = await data.ReadAsync(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                if (read == 0)
                {
                    break;
                }
                await _stream.WriteAsync(buffer, 0, read);
                remaining -= read;
            }
        }

        /// <summary>
        /// Answers with the current ResponseCode and its reason phrase as a plain-text body.
        /// </summary>
        internal async Task WriteStatusAsync()
        {
            ContentType = "text/plain";
            byte[] body = Encoding.ASCII.GetBytes($"{(int)ResponseCode} {ReasonPhrase(ResponseCode)}");
            await WriteHeadersAsync(body.Length, null);
            await _stream.WriteAsync(body, 0, body.Length);
        }

        internal async Task WriteHeadersAsync(long contentLength, string contentRange)
        {
            var headers = new StringBuilder();
            headers.Append("HTTP/1.1 ").Append((int)ResponseCode).Append(' ').Append(ReasonPhrase(ResponseCode)).Append("\r\n");
            headers.Append("Content-Type: ").Append(ContentType).Append("\r\n");
            headers.Append("Content-Length: ").Append(contentLength).Append("\r\n");
            headers.Append("Accept-Ranges: bytes\r\n");
            if (contentRange != null)
            {
                headers.Append("Content-Range: ").Append(contentRange).Append("\r\n");
            }
            headers.Append("Connection: close\r\n\r\n");
            byte[] bytes = Encoding.ASCII.GetBytes(headers.ToString());
            HeadersSent = true;
            await _stream.WriteAsync(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Reads a single "bytes=first-last", "bytes=first-" or "bytes=-suffix" range; any other
        /// form is ignored and the whole data is sent.
        /// </summary>
        private static bool TryGetRange(HttpRequest request, long total, out long first, out long last)
        {
            first = 0;
            last = total - 1;
            if (!request.Headers.TryGetValue("Range", out string value) || !value.StartsWith("bytes=") || value.Contains(','))
            {
                return false;
            }

            string spec = value.Substring("bytes=".Length).Trim();
            int dash = spec.IndexOf('-');
            if (dash < 0)
            {
                return false;
            }
            string from = spec.Substring(0, dash).Trim();
            string to = spec.Substring(dash + 1).Trim();
            if (from.Length == 0)
            {
                if (!long.TryParse(to, out long suffix) || suffix <= 0)
                {
                    return false;
                }
                first = Math.Max(0, total - suffix);
                return true;
            }
            if (!long.TryParse(from, out first) || first < 0)
            {
                return false;
            }
            if (to.Length == 0)
            {
                last = long.MaxValue;
                return true;
            }
            return long.TryParse(to, out last) && last >= first;
        }

        private static string ReasonPhrase(HttpResponseCode code)
        {
            switch (code)
            {
                case HttpResponseCode.Ok: return "OK";
                case HttpResponseCode.PartialContent: return "Partial Content";
                case HttpResponseCode.BadRequest: return "Bad Request";
                case HttpResponseCode.NotFound: return "Not Found";
                case HttpResponseCode.PayloadTooLarge: return "Payload Too Large";
                case HttpResponseCode.RangeNotSatisfiable: return "Range Not Satisfiable";
                case HttpResponseCode.NotImplemented: return "Not Implemented";
                default: return "Internal Server Error";
            }
        }
    }
}
