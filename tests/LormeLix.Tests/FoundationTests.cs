using LormeLix.Properties;
using Xunit;

namespace LormeLix.Tests
{
    public class FoundationTests
    {
        [Fact]
        public void KeyMappingAndReverseMappingAgree()
        {
            var config = new KeyCodeConfig();
            Assert.Equal((50, 160), config.KeyMapping["VK_AT"]);
            Assert.Equal((67, 162), config.KeyMapping["VK_CONTROL_C"]);
            Assert.Equal("VK_RETURN", config.ReverseMapping[(13, 0)]);
            foreach (var pair in config.ReverseMapping)
            {
                Assert.Equal(pair.Key, config.KeyMapping[pair.Value]);
            }
        }

        [Fact]
        public void ResourcesAreEmbeddedUnderTheirName()
        {
            Assert.Equal("ADD APP", Resources.Add_App);
        }
    }
}
