using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Xunit;

namespace LormeLix.Tests
{
    public class NetworkServiceTests
    {
        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void HttpServiceServesSharedFileAndThumbnailAnd404()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllBytes(Path.Combine(dir, "a.jpg"), new byte[] { 1, 2, 3, 4 });
            File.WriteAllBytes(Path.Combine(dir, "a_thumb.png"), new byte[] { 9, 8 });
            var guid = Guid.NewGuid();
            HttpService.FileTable[guid] = "a.jpg";
            HttpService.ThumbnailTable[guid] = "a_thumb.png";
            Config.HttpServerPort = FreePort();
            HttpService.Start(dir, null, dir);
            try
            {
                using var client = new HttpClient();
                string url = $"http://127.0.0.1:{Config.HttpServerPort}";
                var media = client.GetAsync($"{url}/media/{guid}").Result;
                Assert.Equal(new byte[] { 1, 2, 3, 4 }, media.Content.ReadAsByteArrayAsync().Result);
                Assert.Equal("image/jpeg", media.Content.Headers.ContentType.MediaType);
                Assert.Equal(new byte[] { 9, 8 }, client.GetByteArrayAsync($"{url}/thumbnail/{guid}").Result);
                Assert.Equal(HttpStatusCode.NotFound, client.GetAsync($"{url}/media/{Guid.NewGuid()}").Result.StatusCode);
            }
            finally
            {
                HttpService.Stop();
            }
        }
    }
}
