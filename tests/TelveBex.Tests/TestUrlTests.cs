/*
 * Tests the page's setTestUrl command and Game.Normalize. Normalize turns an accepted game or test
 * host into an https root address and gives null otherwise. An accepted host replaces Game.Url, is
 * pushed to the page with setHost and is saved in settings.json under the data folder, so a
 * restart on the same home folder plays it again.
 */
using System.IO;
using Xunit;

namespace Drametra.Tests
{
    public class TestUrlTests
    {
        [Fact]
        public void TestHostMovesPlayTheFlagAndSetHostAndSurvivesARestart()
        {
            string home;
            using (var w = new LauncherWindow())
            {
                home = w.Home;
                w.Send("{\"cmd\":\"setTestUrl\",\"arg\":\"abc-def.trycloudflare.com\"}");
                Assert.Contains("\"gameHost\":\"abc-def.trycloudflare.com\"", w.Line("setHost("));
                Assert.Contains("document script 3: if(location.hostname===\"abc-def.trycloudflare.com\")", w.Line("document script 3"));
                w.Send("{\"cmd\":\"play\"}");
                Assert.Equal("https://abc-def.trycloudflare.com/", w.LastNavigation);
            }
            // A new window on the same home folder reads the saved test host back from
            // settings.json.
            using (var w = new LauncherWindow(home))
            {
                w.Send("{\"cmd\":\"play\"}");
                Assert.Equal("https://abc-def.trycloudflare.com/", w.LastNavigation);
            }
        }

        [Fact]
        public void RefusedAddressesChangeNothingAndEmptyTextGoesBackToTheGame()
        {
            using (var w = new LauncherWindow())
            {
                // The refused forms are plain http, a host outside the allowed ones, a user name
                // in the address and an explicit port.
                foreach (var bad in new[] { "http://abc-def.trycloudflare.com/", "https://other.example/", "https://user@abc-def.trycloudflare.com/", "https://abc-def.trycloudflare.com:8443/" })
                {
                    w.Send("{\"cmd\":\"setTestUrl\",\"arg\":\"" + bad + "\"}");
                    Assert.Equal(Config.GameUrl, Game.Url);
                }
                Assert.DoesNotContain("setHost(", w.Output);
                // A refused address writes no settings file at all.
                Assert.False(File.Exists(Path.Combine(w.DataDir, "settings.json")));

                w.Send("{\"cmd\":\"setTestUrl\",\"arg\":\"abc-def.trycloudflare.com\"}");
                // Empty text clears the test host, puts Game.Url back to the game address and
                // saves testUrl as an empty string.
                w.Send("{\"cmd\":\"setTestUrl\",\"arg\":\"\"}");
                Assert.Equal("https://play.gameportal.example/", Game.Url);
                Assert.Contains("\"testUrl\":\"\"", File.ReadAllText(Path.Combine(w.DataDir, "settings.json")));
            }
        }

        [Fact]
        public void NormalizeKeepsToTheGameAndTestHosts()
        {
            // Surrounding spaces are trimmed and a bare host gets https and a trailing slash. On
            // the next line the host is lowercased and the path and query are dropped.
            Assert.Equal("https://play.gameportal.example/", Game.Normalize("  play.gameportal.example "));
            Assert.Equal("https://abc-def.trycloudflare.com/", Game.Normalize("https://ABC-def.trycloudflare.com/x?y"));
            Assert.Null(Game.Normalize(null));
            Assert.Null(Game.Normalize(" "));
            // A text of more than 200 characters is refused even though its host is allowed.
            Assert.Null(Game.Normalize("abc.trycloudflare.com/" + new string('a', 200)));
            // The remaining cases refuse http, a port, a user name, the parent domain, a label
            // starting with a hyphen and two labels under trycloudflare.com.
            Assert.Null(Game.Normalize("http://play.gameportal.example/"));
            Assert.Null(Game.Normalize("https://play.gameportal.example:444/"));
            Assert.Null(Game.Normalize("https://a@play.gameportal.example/"));
            Assert.Null(Game.Normalize("https://gameportal.example/"));
            Assert.Null(Game.Normalize("https://-abc.trycloudflare.com/"));
            Assert.Null(Game.Normalize("https://a.b.trycloudflare.com/"));
        }
    }
}
