using LitJson;
using Xunit;

namespace LormeLix.Tests
{
    public class KeyInjectionTests
    {
        private static (int, bool)[] Sequence(string message)
        {
            return new KeyParser(new KeyCodeConfig()).GetKeySequence(JsonMapper.ToObject(message)).ToArray();
        }

        [Fact]
        public void KeyboardMessageWithModifierHoldsTheModifierAroundTheKey()
        {
            // Each pair is a key code and whether it is released: the modifier goes down first and
            // up last.
            Assert.Equal(new[] { (162, false), (67, false), (67, true), (162, true) },
                Sequence("{\"type\":\"keyboard\",\"action\":\"VK_CONTROL_C\"}"));
        }

        [Fact]
        public void KeyboardMessageWithoutModifierPressesTheKeyAlone()
        {
            Assert.Equal(new[] { (13, false), (13, true) }, Sequence("{\"type\":\"keyboard\",\"action\":\"VK_RETURN\"}"));
        }

        [Fact]
        public void KeyboardMessageWithUnknownOrMissingNameSendsNothing()
        {
            // The name lookup is case-sensitive, so a lowercase name yields no keys.
            Assert.Empty(Sequence("{\"type\":\"keyboard\",\"action\":\"vk_return\"}"));
            Assert.Empty(Sequence("{\"type\":\"keyboard\"}"));
        }
    }
}
