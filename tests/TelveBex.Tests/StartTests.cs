/*
 * Checks that a new window settles on the launcher page and that a document script sets the
 * desktop flag only on the game host.
 */
using Xunit;

namespace Drametra.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartOpensTheLauncherPageWithTheGameFlag()
        {
            using (var w = new LauncherWindow())
            {
                Assert.Equal(LauncherWindow.LauncherUrl, w.Core.Source);
                Assert.Contains("if(location.hostname===\"play.gameportal.example\")window.__AETHER_DESKTOP__", w.Line("window.__AETHER_DESKTOP__"));
            }
        }
    }
}
