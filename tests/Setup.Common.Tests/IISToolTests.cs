using Setup.Common.IIS;
using Xunit;

namespace Setup.Common.Tests
{
    public class IISToolTests
    {
        [Theory]
        [InlineData(0, false)]
        [InlineData(1, true)]
        [InlineData(65535, true)]
        [InlineData(65536, false)]
        public void IsPortValidAcceptsOneTo65535(int port, bool valid)
        {
            Assert.Equal(valid, new IISTool().IsPortValid(port));
        }
    }
}
