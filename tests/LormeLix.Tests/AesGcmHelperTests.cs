using System;
using System.Collections.Generic;
using LitJson;
using LormeLix.Properties;
using Xunit;

namespace LormeLix.Tests
{
    public class AesGcmHelperTests : IDisposable
    {
        /// <summary>
        /// Settings.Default is shared by every test, so the key in use before this test is put back
        /// in Dispose.
        /// </summary>
        private readonly string _savedKey = Settings.Default.AesGcmKey;

        public AesGcmHelperTests()
        {
            // A key for this test only; the program ships none.
            Settings.Default.AesGcmKey = Convert.ToBase64String(new byte[32] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20, 21, 22, 23, 24, 25, 26, 27, 28, 29, 30, 31, 32 });
        }

        [Fact]
        public void EncryptedMediaShareUrlDecryptsBackAndTamperedToEmpty()
        {
            var media = new MediaInfo { OriginalUrl = "http://127.0.0.1/media/1", ThumbnailUrl = "http://127.0.0.1/thumbnail/1", FileName = "1.jpg", FileType = "image", FileSize = "1 KB" };
            JsonData page = JsonMapper.ToObject(new JsonFactory().GetMediaShareJson(ServiceMode.Image, new List<MediaInfo> { media }, 0, 1, 1, true));
            string cipher = (string)page["data"]["list"][0]["url"];

            Assert.NotEqual(media.OriginalUrl, cipher);
            Assert.Equal(media.OriginalUrl, AesGcmHelper.AESDecrypt(cipher));
            byte[] bytes = Convert.FromBase64String(cipher);
            // Flipping one bit of the encoded bytes must fail the authentication check, and
            // AESDecrypt then gives an empty string rather than throwing.
            bytes[14] ^= 1;
            Assert.Equal(string.Empty, AesGcmHelper.AESDecrypt(Convert.ToBase64String(bytes)));
        }

        public void Dispose()
        {
            Settings.Default.AesGcmKey = _savedKey;
        }
    }
}
