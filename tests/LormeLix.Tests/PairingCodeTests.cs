using System.Net;
using System.Text.RegularExpressions;
using WebRtc.NET.Utils;
using Xunit;

namespace LormeLix.Tests
{
    /// <summary>
    /// The pairing code as the main window reads it back: code -> number -> IPAddress.TryParse.
    /// </summary>
    public class PairingCodeTests
    {
        private static bool TryReadCode(string code, out IPAddress address)
        {
            // IPAddress.TryParse reads a bare decimal as a whole 32-bit address, e.g. "3232235796"
            // gives 192.168.1.20.
            return IPAddress.TryParse(Util.ShortCodeToLong(code).ToString(), out address);
        }

        [Fact]
        public void CodeRoundTripsToTheAddress()
        {
            string code = Util.IpToShortCode("192.168.1.20");

            Assert.Matches(new Regex("^[A-Z][0-9]{7}[A-Z]$"), code);
            // The code must also be read back in lower case.
            Assert.True(TryReadCode(code.ToLowerInvariant(), out IPAddress address));
            Assert.Equal("192.168.1.20", address.ToString());
        }

        [Fact]
        public void InvalidCodesGiveNoAddress()
        {
            Assert.False(TryReadCode("A12345B", out _));
            Assert.False(TryReadCode("Z9999999Z", out _));
        }
    }
}
