using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Ralvotia.HttpServerFramework;
using Ralvotia.HttpServerFramework.Handlers;
using Xunit;

namespace LormeLix.Tests
{
    public class HttpServerFrameworkTests : IDisposable
    {
        private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
        private readonly HttpClient _client = new HttpClient();
        private readonly int _port;
        private readonly HttpServer _server;

        public HttpServerFrameworkTests()
        {
            _port = NetworkServiceTests.FreePort();
            _server = new HttpServer(new HttpServerConfiguration { Port = _port, ListenAddress = IPAddress.Loopback });
        }

        public void Dispose()
        {
            _server.Stop();
            _client.Dispose();
            Directory.Delete(_folder, true);
        }

        [Fact]
        public async Task StreamHandlerServesTheEncodedPreviewFromItsStart()
        {
            // As MediaShareService does, the stream is registered right after it was written, so
            // its position is at the end.
            var preview = new MemoryStream();
            preview.Write(new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 });
            _server.RegisterHandler(new StreamHandler(preview, "/preview/"));
            _server.Start();

            HttpResponseMessage response = await _client.GetAsync($"http://127.0.0.1:{_port}/preview/key");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("image/jpeg", response.Content.Headers.ContentType.MediaType);
            Assert.Equal(new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 }, await response.Content.ReadAsByteArrayAsync());
        }

        [Fact]
        public async Task FileServeHandlerServesFilesUnderItsMountAndNothingElse()
        {
            File.WriteAllBytes(Path.Combine(_folder, "a b.png"), new byte[] { 1, 2, 3 });
            _server.RegisterHandler(new FileServeHandler(_folder, false, "/media/"));
            _server.Start();

            HttpResponseMessage file = await _client.GetAsync($"http://127.0.0.1:{_port}/media/a%20b.png");
            HttpResponseMessage missing = await _client.GetAsync($"http://127.0.0.1:{_port}/media/c.png");
            HttpResponseMessage outside = await _client.GetAsync($"http://127.0.0.1:{_port}/other/a%20b.png");

            Assert.Equal(HttpStatusCode.OK, file.StatusCode);
            Assert.Equal("image/png", file.Content.Headers.ContentType.MediaType);
            Assert.Equal(new byte[] { 1, 2, 3 }, await file.Content.ReadAsByteArrayAsync());
            Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, outside.StatusCode);
        }

        [Fact]
        public void StartRefusesAConfigurationWithoutClientSlots()
        {
            var server = new HttpServer(new HttpServerConfiguration { Port = _port, ListenAddress = IPAddress.Loopback, MaxClients = 0 });

            var error = Assert.Throws<InvalidOperationException>(() => server.Start());
            Assert.Contains("MaxClients", error.Message);
        }
    }
}
