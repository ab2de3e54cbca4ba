using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using LitJson;
using WebRtc.NET.Utils;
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

        /// <summary>
        /// Answers every request on a loopback port with the given body; the last request's body
        /// lands in Received.
        /// </summary>
        internal sealed class LocalServer : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();
            public string Url { get; }
            public string Received { get; private set; }
            public int Requests { get; private set; }

            public LocalServer(string answer)
            {
                Url = $"http://127.0.0.1:{FreePort()}/";
                _listener.Prefixes.Add(Url);
                _listener.Start();
                Task.Run(async () =>
                {
                    while (_listener.IsListening)
                    {
                        var context = await _listener.GetContextAsync();
                        using (var reader = new StreamReader(context.Request.InputStream))
                        {
                            Received = reader.ReadToEnd();
                        }
                        Requests++;
                        byte[] body = Encoding.UTF8.GetBytes(answer);
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                });
            }

            public void Dispose() => _listener.Close();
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
    

        [Fact]
        public async Task LogUploadPostsTheZippedLogs()
        {
            Log.srvlog.Info("[LogUploadPostsTheZippedLogs] a line to upload");
            using var server = new LocalServer("{}");
            Config.ApiUrlProduction = server.Url;
            string referenceId = await LogUpload.Upload();

            Assert.NotNull(referenceId);
            JsonData sent = JsonMapper.ToObject(server.Received);
            Assert.Equal(referenceId, sent["unique_id"].ToString());
            Assert.Equal("application/zip", sent["content_type"].ToString());
            byte[] zip = Convert.FromBase64String(sent["log_file"].ToString());
            Assert.Equal(zip.Length.ToString(), sent["size"].ToString());
            using var archive = new ZipArchive(new MemoryStream(zip));
            Assert.Contains(archive.Entries, entry => entry.Name == "service.log");
        }
    }
}
