using System;
using LormeLix.Properties;
using Xunit;

namespace LormeLix.Tests
{
    public class AesGcmHelperTests : IDisposable
    {
        private readonly string _savedKey = Settings.Default.AesGcmKey;

        public AesGcmHelperTests()
        {
            // A key for this test only; the program ships none.
            Settings.Default.AesGcmKey = Convert.ToBase64String(new byte[32] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20, 21, 22, 23, 24, 25, 26, 27, 28, 29, 30, 31, 32 });
        }

        [Fact]
        public void EncryptedTextDecryptsBack()
        {
            string cipher = AesGcmHelper.AesEncrypt("http://127.0.0.1/media/1");

            Assert.NotEqual("http://127.0.0.1/media/1", cipher);
            Assert.Equal("http://127.0.0.1/media/1", AesGcmHelper.AESDecrypt(cipher));
        }

        [Fact]
        public void TamperedTextDecryptsToEmpty()
        {
            byte[] bytes = Convert.FromBase64String(AesGcmHelper.AesEncrypt("http://127.0.0.1/media/1"));
            bytes[14] ^= 1;

            Assert.Equal(string.Empty, AesGcmHelper.AESDecrypt(Convert.ToBase64String(bytes)));
        }

        public void Dispose()
        {
            Settings.Default.AesGcmKey = _savedKey;
        }
    }
}
