/*
 * Tests drive a LauncherWindow by sending JSON command strings through Send, then check the script
 * calls the window pushed back (Line), where it last navigated (LastNavigation), and Form state
 * read through OnUi. The persistence tests open a second window on the first one's Home to show
 * that settings written under DataDir survive. Every window is disposed by its using block.
 */
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

namespace Drametra.Tests
{
    public class WindowTests
    {
        [Fact]
        public void ReadyPushesHostAndSettings()
        {
            using (var w = new LauncherWindow())
            {
                w.Send("{\"cmd\":\"ready\"}");
                // After ready, the page must receive exactly these host values and the default
                // settings: size 1280x720, sound on, auto off.
                Assert.Contains("setHost({\"version\":\"0.1.3\",\"tag\":\"OBT\",\"channel\":\"obt\",\"testLink\":false,\"testUrl\":\"\",\"gameHost\":\"play.gameportal.example\"})", w.Line("setHost("));
                Assert.Contains("setSettings({\"size\":\"1280x720\",\"sound\":true,\"auto\":false})", w.Line("setSettings("));
            }
        }

        [Fact]
        public void PlayOpensTheGameAndHotkeysFollowTheOrigin()
        {
            // A game address that accepts and never answers keeps the game page loading.
            var hang = new TcpListener(IPAddress.Loopback, 0);
            hang.Start();
            try
            {
                using (var w = new LauncherWindow())
                {
                    // Pointing Game.Url at the silent listener's port makes play navigate to a
                    // page that never finishes loading.
                    Game.Url = "https://127.0.0.1:" + ((IPEndPoint)hang.LocalEndpoint).Port + "/";
                    w.Send("{\"cmd\":\"play\"}");
                    Assert.Equal(Game.Url, w.LastNavigation);
                    Assert.Equal(FormBorderStyle.Sizable, w.OnUi(delegate { return w.Form.FormBorderStyle; }));

                    // A second argument to Send names the sending origin. A foreign site and the
                    // same host on another port must both be ignored here.
                    w.Send("{\"cmd\":\"hotkey\",\"arg\":\"launcher\"}", "https://accounts.google.com/");
                    w.Send("{\"cmd\":\"hotkey\",\"arg\":\"launcher\"}", "http://127.0.0.1/");
                    // Close coming from the game origin is also expected to change nothing: the
                    // game stays the last navigation and the form stays visible.
                    w.Send("{\"cmd\":\"close\"}", Game.Url);
                    Assert.Equal(Game.Url, w.LastNavigation);
                    Assert.True(w.OnUi(delegate { return w.Form.Visible; }));

                    // Only the launcher hotkey from the exact game origin returns to LauncherUrl,
                    // and the form switches back to no border.
                    w.Send("{\"cmd\":\"hotkey\",\"arg\":\"launcher\"}", Game.Url);
                    Assert.Equal(LauncherWindow.LauncherUrl, w.LastNavigation);
                    Assert.Equal(FormBorderStyle.None, w.OnUi(delegate { return w.Form.FormBorderStyle; }));
                }
            }
            finally { hang.Stop(); }
        }

        [Fact]
        public void FullscreenHotkeyTogglesTheScreenBounds()
        {
            using (var w = new LauncherWindow())
            {
                // Bounds are captured first because the second toggle must restore exactly these
                // bounds.
                var before = w.OnUi(delegate { return w.Form.Bounds; });
                w.Send("{\"cmd\":\"hotkey\",\"arg\":\"fullscreen\"}");
                Assert.Equal(w.OnUi(delegate { return Screen.FromControl(w.Form).Bounds; }), w.OnUi(delegate { return w.Form.Bounds; }));
                w.Send("{\"cmd\":\"hotkey\",\"arg\":\"fullscreen\"}");
                Assert.Equal(before, w.OnUi(delegate { return w.Form.Bounds; }));
            }
        }

        [Fact]
        public void WindowSizeIsClampedSavedAndRestored()
        {
            string home;
            using (var w = new LauncherWindow())
            {
                home = w.Home;
                var area = w.OnUi(delegate { return Screen.FromControl(w.Form).WorkingArea; });
                w.Send("{\"cmd\":\"setWindowSize\",\"arg\":\"1600x900\"}");
                // The request is capped to the working area, so on a 1366x768 area a 1600x900
                // request gives a 1366x768 client size.
                Assert.Equal(new Size(System.Math.Min(1600, area.Width), System.Math.Min(900, area.Height)), w.OnUi(delegate { return w.Form.ClientSize; }));
                w.Send("{\"cmd\":\"setWindowSize\",\"arg\":\"800x400\"}");
                // 800x400 is below the minimum and is raised to 1024x640.
                Assert.Equal(new Size(1024, 640), w.OnUi(delegate { return w.Form.ClientSize; }));
                w.Send("{\"cmd\":\"setWindowSize\",\"arg\":\"1600x900\"}");
                // settings.json keeps the requested string, not the clamped client size.
                Assert.Contains("\"size\":\"1600x900\"", File.ReadAllText(Path.Combine(w.DataDir, "settings.json")));
            }
            using (var w = new LauncherWindow(home))
            {
                Assert.Equal(new Size(1600, 900), w.OnUi(delegate { return w.Form.ClientSize; }));
            }
        }

        [Fact]
        public void SavedSoundAndAutoComeBackInANewWindow()
        {
            string home;
            using (var w = new LauncherWindow())
            {
                home = w.Home;
                // Only sound and auto are saved here, so the new window must still report the
                // default size.
                w.Send("{\"cmd\":\"saveSettings\",\"arg\":{\"sound\":false,\"auto\":true}}");
            }
            using (var w = new LauncherWindow(home))
            {
                w.Send("{\"cmd\":\"ready\"}");
                Assert.Contains("setSettings({\"size\":\"1280x720\",\"sound\":false,\"auto\":true})", w.Line("setSettings("));
            }
        }

        [Fact]
        public void CloseEndsTheWindow()
        {
            using (var w = new LauncherWindow())
            {
                w.Send("{\"cmd\":\"close\"}");
                // Until waits for the close command to dispose the form.
                LauncherWindow.Until(delegate { return w.Form.IsDisposed; });
            }
        }
    }
}
