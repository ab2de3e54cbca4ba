using System;
using System.IO;
using System.Reflection;
using Ralvotia.HttpServerFramework.Domain;
using Ralvotia.HttpServerFramework.Handlers;
using Xunit;

namespace LormeLix.Tests
{
    public class StreamHandlerTests
    {
        [Fact]
        public void SecondPreviewRequestIsServedToo()
        {
            // Both requests use the same MemoryStream. The loop checks that the second request
            // still gets all three bytes.
            var handler = new StreamHandler(new MemoryStream(new byte[] { 1, 2, 3 }), "/preview/");
            var request = new HttpRequest { Method = RequestMethod.GET, Url = "/preview/key" };
            for (int i = 0; i < 2; i++)
            {
                var output = new MemoryStream();
                // HttpServer makes each HttpResponse over the client's connection; its constructor is internal.
                var response = (HttpResponse)Activator.CreateInstance(typeof(HttpResponse), BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { output }, null);
                Assert.True(handler.Handle(request, response).Result);
                byte[] written = output.ToArray();
                // Headers come first, so the body is the last three bytes written.
                Assert.Equal(new byte[] { 1, 2, 3 }, written[^3..]);
            }
        }
    }
}
