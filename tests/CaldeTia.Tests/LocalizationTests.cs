/*
 * Initializes the shared LocalizationManager from the test assembly. It then checks the indexer, a
 * plain lookup, a formatted lookup with two arguments, and that an unknown key comes back as
 * given.
 */
using CaldeTia.Localization;
using Xunit;

namespace CaldeTia.Tests
{
    public class LocalizationTests
    {
        [Fact]
        public void KeysResolveFormatAndFallBackToTheKey()
        {
            LocalizationManager.Instance.Initialize(typeof(LocalizationTests).Assembly);
            Assert.Equal("Close", LocalizationManager.Instance["Close"]);
            Assert.Equal("The server is shutting down.", LocalizationManager.Instance.GetString("DOWN"));
            Assert.Equal("Checking the licence of instance main (Server).", LocalizationManager.Instance.GetStringFormat("DATAWORKER_PLAN", "main", "Server"));
            // Here the text itself is passed as the key, and the expected result is that same
            // text, unchanged by formatting with no arguments.
            Assert.Equal("Power state check finished.", LocalizationManager.Instance.GetStringFormat("Power state check finished."));
        }
    }
}
