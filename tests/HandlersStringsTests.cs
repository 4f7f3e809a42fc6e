using HandlersStrings;
using Xunit;

namespace Tests
{
    public class HandlersStringsTests
    {
        [Fact]
        public void GetString_FindsResultCodeText()
        {
            Assert.Equal("No battery", new CaslStrings().GetString("0x0060"));
        }

        [Fact]
        public void GetString_UnknownOrNullIdGivesNotFoundMarker()
        {
            Assert.Equal("<<<String for '0x9999' not found.>>>", new CaslStrings().GetString("0x9999"));
            Assert.Equal("<<<String for '' not found.>>>", new CaslStrings().GetString(null));
        }
    }
}
