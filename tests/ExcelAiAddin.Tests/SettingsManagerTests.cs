/*
 * Checks that LoadPort returns 52111 after the test environment is initialised.
 */
using ExcelAiAddin.Config;
using Xunit;

namespace ExcelAiAddin.Tests
{
    public class SettingsManagerTests
    {
        [Fact]
        public void PortComesFromTheMcpPortSetting()
        {
            TestEnvironment.Init();
            Assert.Equal(52111, SettingsManager.LoadPort());
        }
    }
}
