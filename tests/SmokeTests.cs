using Xunit;

namespace RallaRix.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Lookup()
        {
            Assert.Equal("[5]", StringTable.StringTable.Lookup(5));
        }
    }
}
