using Xunit;
namespace SolbeVo.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Revision() { Assert.Equal("V1.203", SytarexOnlineDevice.GetFirmwareRevisionString(1, 2, 3)); }
    }
}
