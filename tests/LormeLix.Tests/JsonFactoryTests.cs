using System.Collections.Generic;
using LitJson;
using Xunit;

namespace LormeLix.Tests
{
    public class JsonFactoryTests
    {
        private static MediaInfo Media(string name)
        {
            return new MediaInfo { OriginalUrl = "http://127.0.0.1/media/" + name, ThumbnailUrl = "http://127.0.0.1/thumbnail/" + name, FileName = name, FileType = "image", FileSize = "1 KB" };
        }

        [Fact]
        public void PlayMediaPageHoldsOnlyItsOwnItems()
        {
            var factory = new JsonFactory();
            // The same factory is reused, so the page built next must not keep the two items of
            // this one.
            factory.GetMediaShareJson(ServiceMode.Image, new List<MediaInfo> { Media("a.jpg"), Media("b.jpg") }, 0, 0, 2, false);

            JsonData page = JsonMapper.ToObject(factory.GetMediaShareJson(ServiceMode.Image, new List<MediaInfo> { Media("c.jpg") }, 0, 1, 2, false));

            Assert.Equal("playMedia", (string)page["type"]);
            Assert.Equal("image", (string)page["mediaType"]);
            Assert.Equal((1, 1, 2), ((int)page["total"], (int)page["currentPartition"], (int)page["totalPartition"]));
            Assert.Equal(1, page["data"]["list"].Count);
            Assert.Equal("http://127.0.0.1/media/c.jpg", (string)page["data"]["list"][0]["url"]);
            Assert.Equal("c.jpg", (string)page["data"]["list"][0]["fileName"]);
        }

        [Fact]
        public void MessageCarriesNoKeysOfTheMessageBuiltBefore()
        {
            var factory = new JsonFactory();
            // The touch message is built first to show that its keys do not carry over into the
            // bye message.
            factory.GetTouchJson(10, 20, "down", "touch");

            Assert.Equal("{\"type\":\"bye\"}", factory.GetByeJson());
        }
    }
}
