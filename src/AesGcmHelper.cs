using System;
using System.Security.Cryptography;
using System.Text;
using WebRtc.NET.Utils;

namespace LormeLix
{
    /// <summary>
    /// The wire encryption of media URLs and the host's miraIdentifier: AES-GCM, the text being
    /// Base64(nonce[12] | ciphertext | tag[16]) of the UTF-8 string. The key is the Base64 value of
    /// Settings.AesGcmKey, which ships empty: without a key nothing is encrypted or decrypted.
    /// </summary>
    public static class AesGcmHelper
    {
        private const int NonceSize = 12;
        private const int TagSize = 16;

        private static byte[] Key => Convert.FromBase64String(Properties.Settings.Default.AesGcmKey ?? string.Empty);

        public static string AesEncrypt(string plainText)
        {
            try
            {
                byte[] plain = Encoding.UTF8.GetBytes(plainText ?? string.Empty);
                byte[] output = new byte[NonceSize + plain.Length + TagSize];
                Span<byte> nonce = output.AsSpan(0, NonceSize);
                RandomNumberGenerator.Fill(nonce);
                using (var aes = new AesGcm(Key, TagSize))
                {
                    aes.Encrypt(nonce, plain, output.AsSpan(NonceSize, plain.Length), output.AsSpan(NonceSize + plain.Length, TagSize));
                }
                return Convert.ToBase64String(output);
            }
            catch (Exception e)
            {
                Log.srvlog.Error($"[AesEncrypt] {e.Message}");
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns string.Empty for an empty, malformed or tampered text, or when no key is set.
        /// </summary>
        public static string AESDecrypt(string cipherText)
        {
            if (string.IsNullOrEmpty(cipherText))
            {
                return string.Empty;
            }
            try
            {
                byte[] input = Convert.FromBase64String(cipherText);
                int length = input.Length - NonceSize - TagSize;
                byte[] plain = new byte[length];
                using (var aes = new AesGcm(Key, TagSize))
                {
                    aes.Decrypt(input.AsSpan(0, NonceSize), input.AsSpan(NonceSize, length), input.AsSpan(NonceSize + length, TagSize), plain);
                }
                return Encoding.UTF8.GetString(plain);
            }
            catch (Exception e)
            {
                Log.srvlog.Error($"[AESDecrypt] {e.Message}");
                return string.Empty;
            }
        }

        /// <summary>
        /// Decrypts the host's miraIdentifier ("BSSID type"); string.Empty when it cannot.
        /// </summary>
        public static string GetAesGcm(string miraIdentifier)
        {
            return AESDecrypt(miraIdentifier);
        }
    }
}
