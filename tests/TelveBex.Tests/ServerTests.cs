using System.Net;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Drametra.Tests
{
    // Status, news and the game-file plan, read from the test's own game site.
    public class ServerTests
    {
        /// <summary>
        /// Sends ready, then polls the form's private running field on the UI thread through
        /// reflection, for up to 20 s, until it reads false. After that the output of the ready
        /// pass can be checked.
        /// </summary>
        private static void Ready(LauncherWindow w)
        {
            w.Send("{\"cmd\":\"ready\"}");
            var running = typeof(MainForm).GetField("running", BindingFlags.NonPublic | BindingFlags.Instance);
            LauncherWindow.Until(delegate { return !w.OnUi(delegate { return (bool)running.GetValue(w.Form); }); }, 20000);
        }

        [Fact]
        public void StatusComesFromTheSiteOrIsNullWhenItIsUnreachable()
        {
            using (var site = new GameSite())
            using (var w = new LauncherWindow())
            {
                // The expected call keeps the site's open and openAt fields and adds online as
                // null and version 0.1.3.
                site.Files["/api/launcher/status"] = "{\"open\":false,\"openAt\":1800000000000}";
                Game.Url = site.Url;
                w.Send("{\"cmd\":\"ready\"}");
                Assert.Contains("setStatus({\"open\":false,\"openAt\":1800000000000,\"online\":null,\"version\":\"0.1.3\"})", w.Line("setStatus("));
            }
            using (var w = new LauncherWindow())
            {
                // FreePort releases the port before returning, so the status request fails and the
                // page gets setStatus(null).
                Game.Url = "http://127.0.0.1:" + GameSite.FreePort() + "/";
                w.Send("{\"cmd\":\"ready\"}");
                Assert.EndsWith("setStatus(null)", w.Line("setStatus("));
            }
        }

        [Fact]
        public void NewsKeepsFiveWellFormedEntries()
        {
            using (var site = new GameSite())
            using (var w = new LauncherWindow())
            {
                Game.Url = site.Url;
                // Of these eight entries, the first is dropped for a blank title and the second
                // for its 221-character title. The file: url of date 4 becomes "", entries without
                // a url get "", and the list stops at five, so date 8 is left out.
                site.Files["/api/launcher/news"] = "[{\"date\":\"1\",\"title\":\" \"},{\"date\":\"2\",\"title\":\"" + new string('t', 221) + "\"}," +
                    "{\"date\":\"3\",\"title\":\"a\",\"url\":\"https://discord.gg/x\"},{\"date\":\"4\",\"title\":\"b\",\"url\":\"file:///etc/passwd\"}," +
                    "{\"date\":\"5\",\"title\":\"c\"},{\"date\":\"6\",\"title\":\"d\"},{\"date\":\"7\",\"title\":\"e\"},{\"date\":\"8\",\"title\":\"f\"}]";
                Ready(w);
                Assert.EndsWith("setNews([{\"date\":\"3\",\"title\":\"a\",\"url\":\"https://discord.gg/x\"},{\"date\":\"4\",\"title\":\"b\",\"url\":\"\"}," +
                    "{\"date\":\"5\",\"title\":\"c\",\"url\":\"\"},{\"date\":\"6\",\"title\":\"d\",\"url\":\"\"},{\"date\":\"7\",\"title\":\"e\",\"url\":\"\"}])", w.Line("setNews("));

                // Neither entry of this feed is well formed: the first has an empty title and the
                // second no date.
                site.Files["/api/launcher/news"] = "[{\"date\":\"1\",\"title\":\"\"},{\"title\":\"x\"}]";
                Ready(w);
                // Output counts from the window's start, so two ready passes give two setStatus
                // calls but only one setNews call. A feed with no usable entry pushes nothing.
                Assert.Equal(2, w.Output.Split(new[] { "setStatus(" }, System.StringSplitOptions.None).Length - 1);
                Assert.Equal(1, w.Output.Split(new[] { "setNews(" }, System.StringSplitOptions.None).Length - 1);
            }
        }

        [Fact]
        public void OnlyAGoodPlanForThePublishedBuildPushesSetGame()
        {
            using (var site = new GameSite())
            using (var w = new LauncherWindow())
            {
                Game.Url = site.Url;
                site.Files["/api/launcher/status"] = "{\"open\":true}";
                site.Files["/version.json"] = "{\"build\":\"b1234\"}";
                // The first plan names build b9999 while version.json publishes b1234, the second
                // lists a file outside /assets, and the third gives a size of 83886081. None of
                // them may push setGame.
                foreach (var files in new[] { "[[\"/assets/a.js\",10]]", "[[\"/x/a.js\",10]]", "[[\"/assets/a.js\",83886081]]" })
                {
                    string build = files.StartsWith("[[\"/assets/a.js\",10]") ? "b9999" : "b1234";
                    site.Files["/launcher/warm.json"] = "{\"build\":\"" + build + "\",\"files\":" + files + "}";
                    Ready(w);
                    Assert.DoesNotContain("setGame(", w.Output);
                }
                site.Files["/launcher/warm.json"] = "{\"build\":\"b1234\",\"files\":[[\"/assets/a.js\",10]]}";
                // With the published build and an accepted file list, setGame carries just the
                // build.
                w.Send("{\"cmd\":\"ready\"}");
                Assert.EndsWith("setGame({\"build\":\"b1234\"})", w.Line("setGame("));
            }
        }

        [Fact]
        public void AFailedGameLoadReturnsToTheLauncher()
        {
            using (var w = new LauncherWindow())
            {
                Game.Url = "https://127.0.0.1:" + GameSite.FreePort() + "/";
                w.Send("{\"cmd\":\"play\"}");
                Assert.Contains(Game.Url + " (not found)", w.Line("document: https://127.0.0.1"));
                LauncherWindow.Until(delegate { return w.LastNavigation == LauncherWindow.LauncherUrl; });
                // After the failed load the program navigates back to the launcher page and the
                // window is borderless.
                Assert.Equal(FormBorderStyle.None, w.OnUi(delegate { return w.Form.FormBorderStyle; }));
            }
        }
    }
}
