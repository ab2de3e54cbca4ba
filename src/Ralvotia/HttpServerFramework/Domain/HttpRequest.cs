/*
 * Carries one request's method, URL, parameters, version, headers and body. The constructor sets
 * every string, dictionary and byte array to an empty value, so a new request exposes no nulls and
 * has a RequestSize of zero.
 */
using System.Collections.Generic;

namespace Ralvotia.HttpServerFramework.Domain
{
    public sealed class HttpRequest
    {
        public RequestMethod Method { get; set; } 
        public string Url { get; set; }
        public IReadOnlyDictionary<string, string> Parameters { get; set; }
        public string Version { get; set; }
        public int RequestSize { get; set; }
        public byte[] RequestContent { get; set; }
        public IReadOnlyDictionary<string, string> Headers {  get; set; }

        public HttpRequest()
        {
            Url = string.Empty;
            Version = string.Empty;
            RequestSize = 0;
            Headers = new Dictionary<string, string>();
            Parameters = new Dictionary<string, string>();
            RequestContent = new byte[0];
        }
    }
}
