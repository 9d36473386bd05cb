using Xunit;

namespace PcCleaner.Tests
{
    public class CliTests
    {
        [Fact]
        public void VersionPrintsTheProgramVersion()
        {
            string r = Kit.Cli("version");
            Assert.Contains("symeria " + AppInfo.VersionText, r);
        }
    }
}
