/*
 * Hosts a launcher page and, after Play, a game site in one WebView2 window, and keeps the
 * launcher program itself up to date. Startup loads settings, sizes the window and creates the web
 * core. From then on the page and the program talk both ways: the page posts JSON messages to
 * OnMessage, and the program calls functions on window.AETHER_LAUNCHER through Push. A "ready"
 * message starts CheckServer, whose background Pipeline runs four steps in order: it may update
 * and restart the program, then it reports server status, then news, then pre-fetches game files
 * in a hidden second web core. The busy, running and inGame flags are shared between that
 * background work and the UI thread, and they decide whether Play, another check or an update may
 * proceed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Drametra
{
    /// <summary>
    /// One borderless main window. The border appears only in game mode, and a fullscreen mode
    /// remembers the previous bounds so it can restore them.
    /// </summary>
    internal class MainForm : Form
    {
        // ---------------------------------------------------------------
        // Window and controls
        // ---------------------------------------------------------------

        private readonly WebView2 web = new WebView2();
        /// <summary>
        /// A single serializer shared by the UI-thread handlers; the background checks create their
        /// own instances instead of using this one.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();

        /// <summary>
        /// True from Play until GoLauncher. It decides the border style, stops launcher pushes in
        /// PushUi, and makes a pending update or game pre-fetch back off.
        /// </summary>
        private bool inGame;
        /// <summary>
        /// Fullscreen state. While it is set, SetMode records the mode but leaves the border alone.
        /// </summary>
        private bool full;
        /// <summary>
        /// Guards the Shown handler so StartWeb runs at most once per window.
        /// </summary>
        private bool started;
        /// <summary>
        /// Last known minimized state. OnResize compares against it so the page is told only when
        /// the state actually changes.
        /// </summary>
        private bool minimized;
        /// <summary>
        /// Bounds and border saved when fullscreen is entered; SetFull(false) puts them back.
        /// </summary>
        private Rectangle prevBounds;
        private FormBorderStyle prevBorder;
        /// <summary>
        /// Either "full" or "WIDTHxHEIGHT". The value comes from settings or from the page, and
        /// ApplySize parses it.
        /// </summary>
        private string size = "1280x720";
        /// <summary>
        /// Served from the local "launcher" folder through the virtual host mapping set up in
        /// StartWeb, not from the network.
        /// </summary>
        private string launcherUrl = "https://" + Config.LauncherHost + "/index.html";

        /// <summary>
        /// Sound and auto are only stored here and handed to the page through setSettings; the
        /// program itself does nothing else with them.
        /// </summary>
        private bool sound = true;
        private bool auto;
        /// <summary>
        /// Empty means the default game address is in use. Otherwise it holds an address that
        /// Game.Normalize has accepted.
        /// </summary>
        private string testUrl = "";

        /// <summary>
        /// Kept so the hidden pre-fetch core in WarmOnUi shares the same environment and data
        /// folder as the visible one.
        /// </summary>
        private CoreWebView2Environment webEnv;
        private CoreWebView2 core;
        /// <summary>
        /// Id of the registered desktop flag script. ReRegisterFlag uses it to remove the old
        /// registration before adding a new one.
        /// </summary>
        private string flagScriptId;

        /// <summary>
        /// Render-process failure times. Only those from the last 60 seconds count toward the
        /// three-strikes prompt in OnProcessFailed.
        /// </summary>
        private readonly List<DateTime> failures = new List<DateTime>();

        /// <summary>
        /// Set by the background update thread and read on the UI thread to block Play and
        /// retryUpdate while a launcher update is running; hence volatile.
        /// </summary>
        private volatile bool busy;
        /// <summary>
        /// Running means a check is in flight. Rerun means another request arrived meanwhile and
        /// one more check should follow it. Both are changed only on the UI thread.
        /// </summary>
        private bool running;
        private bool rerun;
        /// <summary>
        /// Set by the page's retryUpdate and consumed by the next UpdateLauncher, where it lets a
        /// version recorded as failed be tried once more.
        /// </summary>
        private bool forceRetry;
        /// <summary>
        /// Filled by ConfirmStart from the pending and failed files, pushed to the page once, then
        /// cleared.
        /// </summary>
        private string justUpdated;
        private string rolledBackFrom;
        /// <summary>
        /// Makes ConfirmStart do its work only on the first check.
        /// </summary>
        private bool confirmed;

        /// <summary>
        /// Hosts the main view may navigate to besides the game host: the local launcher host and
        /// the Google sign-in and font hosts.
        /// </summary>
        private static readonly string[] OtherHosts =
        {
            Config.LauncherHost,
            "accounts.google.com",
            "apis.google.com",
            "www.gstatic.com",
            "ssl.gstatic.com",
            "fonts.googleapis.com",
            "fonts.gstatic.com"
        };

        /// <summary>
        /// A published build id has 4 to 40 letters, digits, underscores or hyphens. Anything else
        /// stops WarmGame.
        /// </summary>
        private static readonly Regex BuildRe = new Regex("^[A-Za-z0-9_-]{4,40}$");
        /// <summary>
        /// An asset path must start with a letter or digit after "/assets/" and contain no further
        /// slash. For example, "/assets/app-1.js" matches, while "/assets/../x" and
        /// "/assets/a/b.js" do not.
        /// </summary>
        private static readonly Regex AssetRe = new Regex("^/assets/[A-Za-z0-9][A-Za-z0-9._-]{0,120}$");

        public MainForm()
        {
            // The title and icon are cosmetic, so a failure to read the icon from the executable
            // is ignored.
            try
            {
                Text = "TelveBex";
                Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch { }

            BackColor = Color.FromArgb(0xFF, 0xF6, 0xE4);
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(1024, 640);

            // Starts borderless because the launcher page draws its own title area and asks for
            // drag, minimize and close through messages.
            FormBorderStyle = FormBorderStyle.None;

            // Settings must load before ApplySize so a saved size or "full" is used from the first
            // frame.
            LoadSettings();
            ApplySize(size, false);

            web.Dock = DockStyle.Fill;
            web.DefaultBackgroundColor = Color.FromArgb(0xFF, 0xF6, 0xE4);
            Controls.Add(web);

            // WebView2 needs a window handle, so the web core is created only once the form is
            // shown.
            Shown += async delegate
            {
                if (started) return;
                started = true;
                await StartWeb();
            };
        }

        // ---------------------------------------------------------------
        // Settings, visible only inside this user's data folder
        // ---------------------------------------------------------------

        private string SettingsFile
        {
            // Lives under Config.DataDir, the same folder that holds the WebView2 user data.
            get { return Path.Combine(Config.DataDir, "settings.json"); }
        }

        private void LoadSettings()
        {
            // A missing, unreadable or malformed file leaves every default in place. Each key is
            // applied only when its JSON type is right, so {"size":5} keeps "1280x720".
            try
            {
                if (!File.Exists(SettingsFile)) return;
                var d = json.DeserializeObject(File.ReadAllText(SettingsFile, Encoding.UTF8)) as Dictionary<string, object>;
                if (d == null) return;
                if (d.ContainsKey("size") && d["size"] is string) size = (string)d["size"];

                if (d.ContainsKey("sound") && d["sound"] is bool) sound = (bool)d["sound"];
                if (d.ContainsKey("auto") && d["auto"] is bool) auto = (bool)d["auto"];
                // The test address is checked again, so an edited file cannot point the window
                // elsewhere.
                string test = d.ContainsKey("testUrl") ? Game.Normalize(d["testUrl"] as string) : null;
                // Game.Url changes only when Normalize returns an address; a null result leaves
                // the default game address untouched.
                if (test != null)
                {
                    testUrl = test;
                    Game.Url = test;
                }
            }
            catch { }
        }

        private void SaveSettings()
        {
            // All four settings are written together, so any call saves the current in-memory
            // values. Write errors are ignored and the values survive only until the program
            // exits.
            try
            {
                Directory.CreateDirectory(Config.DataDir);
                var d = new Dictionary<string, object>
                {
                    { "size", size },
                    { "sound", sound },
                    { "auto", auto },
                    { "testUrl", testUrl }
                };
                File.WriteAllText(SettingsFile, json.Serialize(d), Encoding.UTF8);
            }
            catch { }
        }

        // ---------------------------------------------------------------
        // Window size
        // ---------------------------------------------------------------

        private void ApplySize(string s, bool center)
        {
            // "full" goes straight to fullscreen. Any other value first leaves fullscreen and is
            // then read as WIDTHxHEIGHT.
            if (s == "full")
            {
                SetFull(true);
                return;
            }
            if (full) SetFull(false);

            int w = 1280;
            int h = 720;
            var parts = s.Split('x');
            // A part that fails to parse leaves 0, which the clamp below raises to the minimum.
            // For example, "abcx720" gives 1024x720.
            if (parts.Length == 2)
            {
                int.TryParse(parts[0], out w);
                int.TryParse(parts[1], out h);
            }

            // The size is clamped to the screen's working area but never below 1024x640. For
            // example, "1920x1080" on a 1366x728 working area becomes 1366x728. The result is
            // applied as client size, so the border is added on top of it.
            var wa = Screen.FromControl(this).WorkingArea;
            w = Math.Max(1024, Math.Min(w, wa.Width));
            h = Math.Max(640, Math.Min(h, wa.Height));
            ClientSize = new Size(w, h);

            if (center)
            {
                Location = new Point(
                    wa.Left + (wa.Width - Width) / 2,
                    wa.Top + (wa.Height - Height) / 2);
            }
        }

        private void SetFull(bool on)
        {
            // Repeated calls with the same value do nothing, so the saved bounds are never
            // overwritten by fullscreen bounds.
            if (on == full) return;
            full = on;
            if (on)
            {
                prevBounds = Bounds;
                prevBorder = FormBorderStyle;
                FormBorderStyle = FormBorderStyle.None;
                // A maximized window would not take the new Bounds, so the state is reset to
                // Normal first.
                WindowState = FormWindowState.Normal;
                // Covers the whole monitor, taskbar area included, unlike the working area used by
                // ApplySize.
                Bounds = Screen.FromControl(this).Bounds;
            }
            else
            {
                FormBorderStyle = prevBorder;
                Bounds = prevBounds;
                // Play or the way back may have come while fullscreen; the border follows the mode.
                SetMode(inGame);
            }
        }

        private void SetMode(bool game)
        {
            inGame = game;
            // In fullscreen only the flag is recorded; SetFull(false) applies the matching border
            // later.
            if (full) return;
            // Changing the border style changes the client area, so the client size is saved and
            // put back to keep the page the same size.
            var sz = ClientSize;
            FormBorderStyle = game ? FormBorderStyle.Sizable : FormBorderStyle.None;
            ClientSize = sz;
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
			// Only the transitions into and out of minimized matter here; an ordinary resize
			// returns early.
			bool now = WindowState == FormWindowState.Minimized;
            if (now == minimized) return;
            minimized = now;
            TellGameMinimized();
            if (!now)
            {
                // Deferred so the restore finishes before the repaint nudge in WakePaint runs.
                BeginInvoke(new Action(WakePaint));
            }
        }

        private void WakePaint()
        {
            // Setting a one-pixel padding and clearing it again forces a layout pass, which makes
            // the web control redraw after a restore.
            Padding = new Padding(0, 0, 1, 0);
            Padding = Padding.Empty;
            web.Invalidate();
        }

        private void TellGameMinimized()
        {
            // Before StartWeb finishes there is no core to talk to, so the change is not reported.
            if (web == null || web.CoreWebView2 == null) return;
            // The script does nothing if the page has not defined window.__AETHER_DESKTOP__.
            // Otherwise it sets that object's minimized flag and fires a visibilitychange event,
            // which the page can listen for.
            web.CoreWebView2.ExecuteScriptAsync(
            "(function(d){if(d){d.minimized="
            + (minimized ? "true" : "false")
            + ";document.dispatchEvent(new Event('visibilitychange'));}})"
            + "(window.__AETHER_DESKTOP__)");
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Adds a separator and a custom command to the window's system menu. Its id is
            // Native.SC_LAUNCHER, and WndProc handles it.
            IntPtr menu = Native.GetSystemMenu(Handle, false);
            Native.AppendMenu(menu, Native.MF_SEPARATOR, 0, null);
            Native.AppendMenu(menu, Native.MF_STRING, Native.SC_LAUNCHER, "\u0e01\u0e25\u0e31\u0e1a\u0e2b\u0e19\u0e49\u0e32 Launcher\tCtrl+Shift+L");
        }

        protected override void WndProc(ref Message m)
        {
            // Windows uses the low four bits of wParam in WM_SYSCOMMAND, so they are masked off
            // before the comparison. Every other message goes on to the base handler.
            if (m.Msg == Native.WM_SYSCOMMAND && (m.WParam.ToInt32() & 0xFFF0) == Native.SC_LAUNCHER)
            {
                GoLauncher();
                return;
            }
            base.WndProc(ref m);
        }

        // ---------------------------------------------------------------
        // First start: one window, two web cores under our control
        // ---------------------------------------------------------------

        private async Task StartWeb()
        {
            // Asking for the installed runtime version throws when no WebView2 Runtime is present;
            // that case shows the download dialog instead of failing later.
            try
			{
				CoreWebView2Environment.GetAvailableBrowserVersionString(null, null);
			}
			catch (Exception)
			{
				MissingRuntime();
				return;
			}
			try
            {
                var opt = new CoreWebView2EnvironmentOptions();
                // These Chromium switches keep timers and rendering running at full rate while the
                // window is minimized, in the background or covered.
                opt.AdditionalBrowserArguments =
                "--disable-background-timer-throttling " +
                "--disable-renderer-backgrounding " +
                "--disable-backgrounding-occluded-windows " +
                "--disable-features=CalculateNativeWinOcclusion,IntensiveWakeUpThrottling";

                // The user data folder sits in the program's own data directory, so cookies and
                // cache stay separate from any other browser profile.
                webEnv = await CoreWebView2Environment.CreateAsync(
                null, Path.Combine(Config.DataDir, "WebView2"), opt);
                // A first failure right after an update or a rollback gets one more try after 2.5
                // seconds. In any other start, or when the runtime is missing, the failure is
                // passed on.
                try
				{
					await web.EnsureCoreWebView2Async(webEnv);
				}
				catch (Exception e)
				{
					if (!Program.AfterUpdate && !Program.RolledBack) throw;
					if (e.GetType().Name.IndexOf("RuntimeNotFound", StringComparison.Ordinal) >= 0) throw;
					await Task.Delay(2500);
					await web.EnsureCoreWebView2Async(webEnv);
				}
            }
            catch (Exception e)
            {
                // A missing runtime found here is matched by exception type name and also leads to
                // the download dialog. Every other error is rethrown.
                if (e.GetType().Name.IndexOf("RuntimeNotFound",
                    StringComparison.Ordinal) >= 0)
                {
                    MissingRuntime();
                    return;
                }
                throw;
            }

            core = web.CoreWebView2;

            // The settings below turn off dev tools, host objects, the status bar, zoom, password
            // saving and the default context menu, so the window behaves like an application.
            var s = core.Settings;
            s.AreDevToolsEnabled = false;
            s.AreHostObjectsAllowed = false;
            s.IsStatusBarEnabled = false;
            s.IsZoomControlEnabled = false;
            s.IsPasswordAutosaveEnabled = false;
            s.AreDefaultContextMenusEnabled = false;

            string dir = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "launcher");
            // Maps the launcher host to the "launcher" folder next to the executable, so
            // launcherUrl loads local files over https.
            core.SetVirtualHostNameToFolderMapping(
            Config.LauncherHost, dir, CoreWebView2HostResourceAccessKind.Allow);

            // Runs in every top-level document, the game included. F11 and Ctrl+Shift+L are caught
            // in the capture phase and sent as hotkey messages, so they work whichever page has
            // focus.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(
            "(function(){" +
            "if(window.top!==window)return;" +
            "addEventListener('keydown',function(e){" +
            "var k=e.key;" +
            "if(k==='F11'){e.preventDefault();chrome.webview.postMessage({cmd:'hotkey',arg:'fullscreen'});}" +
            "else if(e.ctrlKey&&e.shiftKey&&(k==='L'||k==='l')){e.preventDefault();chrome.webview.postMessage({cmd:'hotkey',arg:'launcher'});}" +
            "},true);" +
            "})();");

            // The returned id is kept so ReRegisterFlag can later swap this script out.
            flagScriptId = await core.AddScriptToExecuteOnDocumentCreatedAsync(Config.DesktopFlagScript);

            // The handlers are attached before the first navigation, so the launcher's first
            // message and navigation are already seen.
            core.WebMessageReceived += OnMessage;
            core.NavigationStarting += OnNavigationStarting;
            core.NewWindowRequested += OnNewWindow;
            core.ProcessFailed += OnProcessFailed;
            core.NavigationCompleted += OnNavigationCompleted;
            core.DocumentTitleChanged += delegate { };

            GoLauncher();
        }

        /// <summary>
        /// Shown before the main window has any web content. Closing it, by either button, also
        /// closes the main window.
        /// </summary>
        private void MissingRuntime()
        {
            using (var f = new Form())
            {
                f.Text = "TelveBex";
                f.StartPosition = FormStartPosition.CenterScreen;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MaximizeBox = false;
                f.MinimizeBox = false;
                f.ClientSize = new Size(440, 170);
                f.BackColor = Color.FromArgb(0xFF, 0xF6, 0xE4);
                var msg = new Label
                {
                    Left = 20, Top = 18, Width = 400, Height = 90,
                    Text = "เครื่องนี้ยังไม่มี Microsoft Edge WebView2 Runtime ซึ่งโปรแกรมต้องใช้เปิดเกม\r\n\r\nกดปุ่มด้านล่างเพื่อเปิดหน้าดาวน์โหลดของ Microsoft ในเบราว์เซอร์ ติดตั้งแล้วเปิดโปรแกรมนี้ใหม่"
                };
                var go = new Button
                {
                    Left = 20, Top = 118, Width = 250, Height = 34,
                    Text = "เปิดหน้าดาวน์โหลดของ Microsoft"
                };
                go.Click += delegate
                {
                    // Opens the runtime download page in the default browser through OpenExternal.
                    OpenExternal(Config.WebView2Page);
                };
                var close = new Button
                {
                    Left = 290, Top = 118, Width = 130, Height = 34,
                    Text = "ปิด", DialogResult = DialogResult.Cancel
                };
                f.Controls.Add(msg);
                f.Controls.Add(go);
                f.Controls.Add(close);
                f.CancelButton = close;
                f.ShowDialog();
            }
            Close();
        }

        // ---------------------------------------------------------------
        // Staying on our own pages
        // ---------------------------------------------------------------

        private static bool IsAllowedHost(string host)
        {
            // Compares case-insensitively against the current game host and the fixed OtherHosts
            // list. Game.Host follows a test address set at run time.
            if (string.Equals(Game.Host, host, StringComparison.OrdinalIgnoreCase)) return true;
            foreach (var h in OtherHosts)
            {
                if (string.Equals(h, host, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        private static bool IsLauncherOrigin(Uri u)
        {
            // Only https on the local launcher host counts as the launcher; messages from anywhere
            // else cannot run launcher commands.
            return u.Scheme == "https" &&
            string.Equals(u.Host, Config.LauncherHost, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsOwnOrigin(Uri u)
        {
            // The launcher, or the game host over https. Only these may send hotkey messages.
            if (IsLauncherOrigin(u)) return true;
            if (!string.Equals(u.Host, Game.Host, StringComparison.OrdinalIgnoreCase)) return false;
            if (u.Scheme == "https") return true;
            return false;
        }

        // Only the web's own addresses may be opened from the launcher, never
        // a file on this computer or some other program's address.
        private static bool IsLinkAllowed(string url)
        {
            if (url == null || url.Length > 300) return false;
            Uri u;
            if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return false;
            if (u.Scheme != "https" || u.UserInfo.Length > 0 || !u.IsDefaultPort) return false;
            if (string.Equals(u.Host, Game.Host, StringComparison.OrdinalIgnoreCase)) return true;
            foreach (var h in Config.LinkHosts)
            {
                if (string.Equals(h, u.Host, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        private static void OpenExternal(string url)
        {
            try
            {
                Uri u;
                // Only http and https are handed to the shell, so other schemes and local paths
                // never reach Process.Start. Failures are swallowed.
                if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return;
                if (u.Scheme != "https" && u.Scheme != "http") return;
                Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true });
            }
            catch { }
        }

        private void OnNavigationStarting(object s, CoreWebView2NavigationStartingEventArgs e)
        {
            Uri u;
            // Unparseable addresses are cancelled outright. about:, data: and blob: are let
            // through because pages create them internally.
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out u))
            {
                e.Cancel = true;
                return;
            }
            if (u.Scheme == "about" || u.Scheme == "data" || u.Scheme == "blob") return;

            // Plain http and unlisted hosts are kept out of the window and go to the default
            // browser instead.
            if (u.Scheme != "https" || !IsAllowedHost(u.Host))
            {
                e.Cancel = true;
                OpenExternal(e.Uri);
            }
        }

        private void OnNewWindow(object s, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Google's login needs a real pop-up, so let that one host have it;
            // the game's own pages open here and every other window goes to the
            // default browser.
            Uri u;
            // Only an https pop-up to the Google accounts host is left unhandled, which lets
            // WebView2 open its own window for it.
            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out u) &&
                u.Scheme == "https" && u.Host == "accounts.google.com") return;
            e.Handled = true;
            // A new window aimed at the game host replaces the current page instead of opening a
            // second window.
            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out u) && u.Host == Game.Host)
            {
                web.CoreWebView2.Navigate(e.Uri);
            }
            else
            {
                OpenExternal(e.Uri);
            }
        }

        // ---------------------------------------------------------------
        // Messages from our own pages
        // ---------------------------------------------------------------

        private void OnNavigationCompleted(object s, CoreWebView2NavigationCompletedEventArgs e)
        {
            // A freshly loaded page has not heard yet that the window is minimized.
            if (minimized) TellGameMinimized();
            // A failed load while in game returns to the launcher. Cancelled navigations are
            // excluded, since a new navigation that replaces an old one also produces that status.
            if (!e.IsSuccess && inGame && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
            {
                GoLauncher();
            }
        }

        private void OnProcessFailed(object s, CoreWebView2ProcessFailedEventArgs e)
        {
            // If the whole browser process is gone, the core cannot be revived, so the program
            // restarts itself and this instance exits.
            if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
            {
                Application.Restart();
                Environment.Exit(0);
                return;
            }
            // Only a renderer that died or hung is handled below; other failure kinds are ignored.
            if (e.ProcessFailedKind != CoreWebView2ProcessFailedKind.RenderProcessExited &&
                e.ProcessFailedKind != CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
            {
                return;
            }
            DateTime now = DateTime.UtcNow;
            // Keeps a sliding 60-second window. For example, failures at 0, 20 and 50 seconds make
            // three and bring up the prompt. Failures at 0, 70 and 80 leave two, because the first
            // is dropped, so the page is simply reloaded.
            failures.RemoveAll(delegate(DateTime t) { return (now - t).TotalSeconds > 60; });
            failures.Add(now);
            // The event may arrive off the UI thread, so the reload and the dialog are posted to
            // the form.
            BeginInvoke(new Action(delegate
            {
                if (failures.Count >= 3)
                {
                    // Clearing the list gives a retry a fresh count of three.
                    failures.Clear();
                    var r = MessageBox.Show(
                        "หน้าเกมหยุดทำงานหลายครั้งติดกัน\r\n\r\n" +
                        "กด \"ลองใหม่\" เพื่อโหลดอีกครั้ง หรือ \"ยกเลิก\" เพื่อกลับหน้า Launcher",
                        "TelveBex",
                        MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning);
                    if (r == DialogResult.Retry)
                    {
                        web.CoreWebView2.Reload();
                    }
                    else
                    {
                        GoLauncher();
                    }
                    return;
                }
                web.CoreWebView2.Reload();
            }));
        }

        private void OnMessage(object s, CoreWebView2WebMessageReceivedEventArgs e)
        {
            Dictionary<string, object> msg;
            Uri src;
            // The sender's address decides which commands are allowed; a source that does not
            // parse drops the message.
            try { src = new Uri(e.Source); }
            catch { return; }
            // The message must be a JSON object with a "cmd" key; anything else is ignored.
            try { msg = json.DeserializeObject(e.WebMessageAsJson) as Dictionary<string, object>; }
            catch { return; }
            if (msg == null || !msg.ContainsKey("cmd")) return;

            var cmd = msg["cmd"] as string;
            var arg = msg.ContainsKey("arg") ? msg["arg"] : null;

            if (cmd == "hotkey")
            {
                // Hotkeys are accepted from the launcher and from the game. The launcher hotkey
                // acts only in game mode, since the launcher is already showing otherwise.
                if (!IsOwnOrigin(src)) return;
                if (arg as string == "fullscreen")
                {
                    if (full) SetFull(false); else SetFull(true);
                }
                else if (arg as string == "launcher")
                {
                    if (inGame) GoLauncher();
                }
                return;
            }

            // Every command below this point is honoured only from the local launcher page.
            if (!IsLauncherOrigin(src)) return;

            switch (cmd)
            {
                case "ready":
                    // Settings go to the page before the first check, so the page shows the stored
                    // values while the check is still running.
                    Push("setHost", json.Serialize(HostInfo()));
                    Push("setSettings", json.Serialize(new Dictionary<string, object>
                    { { "size", size }, { "sound", sound }, { "auto", auto } }));
                    CheckServer();
                    break;

                case "play":
                    // Play is refused while an update holds busy. Play itself checks busy again.
                    if (!busy) Play();
                    break;

                case "retryUpdate":
                    if (busy) break;
                    // The flag lets the next UpdateLauncher retry a version that failed before,
                    // even if it is recorded in failed.json.
                    forceRetry = true;
                    CheckServer();
                    break;

                case "setTestUrl":
                    SetTestUrl(arg as string);
                    break;

                case "minimize":
                    WindowState = FormWindowState.Minimized;
                    break;

                case "close":
                    Close();
                    break;

                case "drag":
                    // Releasing the mouse and sending a caption-area button-down hands the drag to
                    // Windows, so the borderless window moves as if by its title bar.
                    Native.ReleaseCapture();
                    Native.SendMessage(Handle, Native.WM_NCLBUTTONDOWN, new IntPtr(Native.HTCAPTION), IntPtr.Zero);
                    break;

                case "setWindowSize":
                    // Any string is saved as sent; ApplySize accepts "full" or a WxH value and
                    // falls back to clamped defaults for the rest.
                    if (arg is string)
                    {
                        size = (string)arg;
                        ApplySize(size, true);
                        SaveSettings();
                    }
                    break;

                case "openUrl":
                    // Only addresses that pass IsLinkAllowed reach the browser, which is stricter
                    // than OpenExternal alone.
                    if (arg is string && IsLinkAllowed((string)arg)) OpenExternal((string)arg);
                    break;

                case "saveSettings":
                    // Size is not read here; it is changed only through setWindowSize.
                    var d = arg as Dictionary<string, object>;
                    if (d != null)
                    {
                        if (d.ContainsKey("sound") && d["sound"] is bool) sound = (bool)d["sound"];
                        if (d.ContainsKey("auto") && d["auto"] is bool) auto = (bool)d["auto"];
                        SaveSettings();
                    }
                    break;
            }
        }

        // ---------------------------------------------------------------
        // Pushing text into the launcher page
        // ---------------------------------------------------------------

        private void Push(string fn, string argJson)
        {
            // The argument is placed into the script as a JavaScript literal, so callers pass
            // serializer output. The call does nothing if the page has no AETHER_LAUNCHER object.
            if (web.CoreWebView2 == null) return;
            web.CoreWebView2.ExecuteScriptAsync(
            "window.AETHER_LAUNCHER&&AETHER_LAUNCHER." + fn + "(" + argJson + ")");
        }

        private void GoLauncher()
        {
            // Callable from any thread: a call off the UI thread reposts itself to the form.
            if (InvokeRequired)
            {
                BeginInvoke(new Action(GoLauncher));
                return;
            }
            // Border mode is switched before the navigation, so the launcher never shows with the
            // game's sizable border.
            SetMode(false);
            web.CoreWebView2.Navigate(launcherUrl);
        }

        private void Play()
        {
            // Both callers already check busy; this second check keeps Play safe if it is called
            // from elsewhere.
            if (busy) return;
            SetMode(true);
            // Game.Url is the default address or a test address from settings or setTestUrl.
            web.CoreWebView2.Navigate(Game.Url);
            Activate();
        }

        // ---------------------------------------------------------------
        // Off to the side: read-only checks against the web's own data
        // ---------------------------------------------------------------

        private static string Agent
        {
            // Sent with every status, news and update request so the server can recognise these
            // requests.
            get { return "DrametraLauncher/" + Config.Version; }
        }

        private static string Get(string url, int ms)
        {
            // Follows redirects. The timeout applies both to the connection and to each read.
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = ms;
            req.ReadWriteTimeout = ms;
            req.UserAgent = Agent;
            req.AllowAutoRedirect = true;
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                var sb = new StringBuilder();
                var buf = new char[8192];
                int n;
                // Reading stops once 65536 characters have been collected, so one read can take
                // the result slightly past that figure, but an endless body is never read to the
                // end.
                while ((n = sr.Read(buf, 0, buf.Length)) > 0 && sb.Length < 65536)
                {
                    sb.Append(buf, 0, n);
                }
                return sb.ToString();
            }
        }

        private static string BuildStatus()
        {
            // Tries the server's status endpoint first. If that yields nothing usable, it falls
            // back to the built-in opening time and a reachability probe of the game address.
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            try
            {
                var j = new JavaScriptSerializer();
                var r = j.DeserializeObject(Get(Game.Url + "api/launcher/status", 6000))
                        as Dictionary<string, object>;
                if (r != null && r.ContainsKey("open") && r["open"] is bool)
                {
                    bool open = (bool)r["open"];
                    // A numeric openAt from the server wins; otherwise the built-in
                    // Config.OpenAtMs is used.
                    object openAt = (r.ContainsKey("openAt") && IsNumber(r["openAt"]))
                        ? r["openAt"] : Config.OpenAtMs;
                    // The player count is asked for only when the server says it is open.
                    object online = open ? FetchOnline() : null;
                    return j.Serialize(new Dictionary<string, object>
                    { { "open", open }, { "openAt", openAt }, { "online", online }, { "version", Config.Version } });
                }
            }
            catch { }

            // Fallback: before the built-in opening time the result is "closed" without touching
            // the network.
            long opn = Config.OpenAtMs;
            if (opn > now)
            {
                return new JavaScriptSerializer().Serialize(new Dictionary<string, object>
                {
                    { "open", false }, { "openAt", opn }, { "online", null },
                    { "version", Config.Version }
                });
            }
            // After that time, a game address that fails to answer gives the string "null".
            // Otherwise the result reports open with the built-in time.
            try { Get(Game.Url, 8000); }
            catch { return "null"; }
            return new JavaScriptSerializer().Serialize(new Dictionary<string, object>
            {
                { "open", true }, { "openAt", opn }, { "online", FetchOnline() },
                { "version", Config.Version }
            });
        }

        private static bool IsNumber(object o)
        {
            // The serializer returns int, long, decimal or double depending on the size and form
            // of the number, so every one of those types counts.
            return o is int || o is long || o is double || o is decimal;
        }

        // Read from the site's own player counter; a stale, closed or
        // implausible count gives no number at all.
        private static object FetchOnline()
        {
            // No count is given unless "online" is numeric, "updated" is present, the service is
            // not marked closed, the timestamp parses and the number is in range.
            try
            {
                var j = new JavaScriptSerializer();
                var d = j.DeserializeObject(Get(Config.StatsUrl, 4000))
                        as Dictionary<string, object>;
                if (d == null || !d.ContainsKey("online") || !IsNumber(d["online"]) ||
                    !d.ContainsKey("updated"))
                {
                    return null;
                }
                if (d.ContainsKey("closed") && d["closed"] is bool && (bool)d["closed"]) return null;
                DateTime u;
                if (!DateTime.TryParse(d["updated"] as string, null,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out u))
                {
                    return null;
                }
                // The time stamp must be between 5 minutes ahead and 15 minutes behind. For
                // example, 20 minutes old gives null.
                double mins = (DateTime.UtcNow - u).TotalMinutes;
                if (mins > 15 || mins < -5) return null;
                long n = Convert.ToInt64(d["online"]);
                // Zero, negative and counts of a million or more give null rather than a number.
                return (n > 0 && n < 1000000) ? (object)n : null;
            }
            catch { return null; }
        }

        private static string BuildNews()
        {
            try
            {
                var j = new JavaScriptSerializer();
                // The news feed must be a JSON array. Items without a string title and date, or
                // with a title longer than 220 or a date longer than 40 characters after trimming,
                // are skipped.
                var raw = j.DeserializeObject(Get(Game.Url + "api/launcher/news", 6000)) as object[];
                if (raw == null) return null;
                var list = new List<object>();
                foreach (var o in raw)
                {
                    var d = o as Dictionary<string, object>;
                    if (d == null || !d.ContainsKey("title") || !(d["title"] is string) ||
                        !d.ContainsKey("date") || !(d["date"] is string)) continue;
                    string title = ((string)d["title"]).Trim();
                    string date = ((string)d["date"]).Trim();
                    if (title.Length == 0 || title.Length > 220 || date.Length == 0 || date.Length > 40) continue;
                    string u = d.ContainsKey("url") && d["url"] is string ? (string)d["url"] : "";
                    list.Add(new Dictionary<string, object>
                        { { "date", date }, { "title", title }, { "url", IsLinkAllowed(u) ? u : "" } });
                    // At most five items are passed on, taken in the server's order.
                    if (list.Count == 5) break;
                }
                // An empty result gives null, and Pipeline then sends no setNews at all.
                return list.Count > 0 ? j.Serialize(list) : null;
            }
            catch { return null; }
        }

        // ---------------------------------------------------------------
        // Files that must survive a restart
        // ---------------------------------------------------------------

        private static string PendingFile
        {
            // Written just before a restart into a new version; ConfirmStart in the new program
            // reads it to confirm the update.
            get { return Path.Combine(Config.UpdateDir, "pending.json"); }
        }

        private static string FailedFile
        {
            // Records the last version that failed to start. IsSkipped reads it, and ConfirmStart
            // reads it after a rollback.
            get { return Path.Combine(Config.UpdateDir, "failed.json"); }
        }

        private static void Log(string line)
        {
            try
            {
                Directory.CreateDirectory(Config.UpdateDir);
                string path = Path.Combine(Config.UpdateDir, "update.log");
                // Once the log passes 64 KiB it is deleted and started again, which keeps it
                // small.
                if (File.Exists(path) && new FileInfo(path).Length > 65536) File.Delete(path);
                File.AppendAllText(path,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " v" + Config.Version + " " + line + "\r\n", Encoding.UTF8);
            }
            catch { }
        }

        private void PushUi(string fn, string argJson)
        {
            try
            {
                // Posted to the UI thread from the background checks. The pushes are dropped while
                // in game, so launcher calls never run in the game page.
                BeginInvoke(new Action(delegate
                {
                    if (!inGame) Push(fn, argJson);
                }));
            }
            catch { }
        }

        private void PushUpdate(Dictionary<string, object> d)
        {
            PushUi("setUpdate", new JavaScriptSerializer().Serialize(d));
        }

        private Dictionary<string, object> HostInfo()
        {
            // The host is left empty when the game address does not parse.
            string gameHost = "";
            try { gameHost = new Uri(Game.Url).Host; }
            catch { }
            return new Dictionary<string, object>
            {
                { "version", Config.Version }, { "tag", Config.Tag }, { "channel", Config.Channel },
                { "testLink", false }, { "testUrl", testUrl }, { "gameHost", gameHost }
            };
        }

        private void CheckServer()
        {
            // Called on every check and acts on the first, so a restart after an update is
            // confirmed as early as the launcher page is ready.
            ConfirmStart();
            // Checks never overlap. A request made during a check sets rerun, and any number of
            // such requests collapse into one extra check after the current one ends.
            if (running)
            {
                rerun = true;
                return;
            }
            running = true;
            // The network work runs on the thread pool. Any exception from Pipeline is logged, not
            // shown.
            Task.Run(delegate
            {
                try
                {
                    try { Pipeline(); }
                    catch (Exception e) { Log("check: " + e.Message); }
                }
                finally
                {
                    try
                    {
                        // Clearing running on the UI thread keeps the flag from being touched by
                        // two threads. If the form is already gone, BeginInvoke throws and the
                        // flag is cleared directly.
                        BeginInvoke(new Action(delegate
                        {
                            running = false;
                            if (rerun)
                            {
                                rerun = false;
                                CheckServer();
                            }
                        }));
                    }
                    catch { running = false; }
                }
            });
        }

        private void Pipeline()
        {
            // When an update has been installed and a restart is under way, status, news and
            // warming are skipped.
            if (UpdateLauncher()) return;
            string status = BuildStatus();
            PushUi("setStatus", status);
            string news = BuildNews();
            if (news != null) PushUi("setNews", news);
            bool open = false;
            try
            {
                // The status string is read back to decide whether warming is worth doing. "null"
                // or any malformed status leaves open false.
                var d = new JavaScriptSerializer().DeserializeObject(status) as Dictionary<string, object>;
                open = d != null && d.ContainsKey("open") && d["open"] is bool && (bool)d["open"];
            }
            catch { }
            if (open) WarmGame();
        }

        // ---------------------------------------------------------------
        // The launcher's own updates
        // ---------------------------------------------------------------

        // Asks the server for the signed manifest, downloads the package,
        // checks it against the manifest's hash, unpacks and swaps it in, and
        // only then restarts into the new program.
        private bool UpdateLauncher()
        {
            // The manifest name includes the channel, so each channel updates on its own. Any
            // address that UrlAllowed rejects stops the update quietly.
            string baseUrl = Config.UpdateBaseUrl;
            var mUrl = baseUrl + "manifest-" + Config.Channel + ".json";
            if (!Updater.UrlAllowed(mUrl, Config.DebugLocal)) return false;

            UpdateInfo info;
            try
            {
                // The tick count in the query string makes every request a distinct address, so
                // the response is not served from a cache.
                var text = Updater.GetText(mUrl + "?t=" + DateTime.UtcNow.Ticks, 6000, 16384, Agent);
                info = Updater.ParseManifest(text, Config.Channel);
            }
            catch (Exception e)
            {
                Log("no update manifest (offline or none published): " + e.Message);
                return false;
            }
            if (info == null)
            {
                Log("the update manifest is not well formed: ignored");
                return false;
            }
            // Only a newer version goes any further; an equal or older manifest ends the update
            // here.
            if (!Updater.IsNewer(info.Version, Config.Version)) return false;

            // forceRetry is consumed on every pass that reaches this point, whether or not a skip
            // would have happened.
            bool retry = forceRetry;
            forceRetry = false;
            if (!retry && IsSkipped(info.Version))
            {
                Log("version " + info.Version + " failed here before: skipped until a newer one is out");
                return false;
            }

            if (!Updater.VerifyInfo(info))
            {
                Log("REFUSED " + info.Version + ": the manifest's signature does not match");
                PushUpdate(Failed(info.Version, "verify"));
                return false;
            }

            var url = baseUrl + info.File;
            if (!Updater.UrlAllowed(url, Config.DebugLocal)) return false;

            // From here until failure or restart, busy blocks Play and retryUpdate. On success it
            // stays set until the process is replaced.
            busy = true;
            var bar = new Dictionary<string, object>
            {
                { "phase", "launcher" }, { "version", info.Version }, { "pct", 0 },
                { "done", 0L }, { "total", info.Size }, { "notes", info.Notes }
            };
            PushUpdate(bar);

            Directory.CreateDirectory(Config.UpdateDir);
            // The download goes to a .part file under the update folder and unpacks into a stage
            // folder inside the install folder. Cleanup removes both on any failure.
            string part = Path.Combine(Config.UpdateDir, info.File + ".part");
            string stage = Path.Combine(Config.InstallDir, "update-stage-" + info.Version);
            // Step names the stage that was under way (net, verify or apply) and is reported in
            // the log and in the failed phase.
            string step = "net";
            try
            {
                var clock = Stopwatch.StartNew();
                long lastMs = -1000;
                Updater.Download(url, part, info.Size, 15000, 300000, Agent, delegate(long done, long total)
                {
                    // Progress goes out at most every 90 ms; the final report, where done equals
                    // total, always passes. For example, 3 MB of 12 MB gives pct 25.
                    if (clock.ElapsedMilliseconds - lastMs < 90 && done < total) return;
                    lastMs = clock.ElapsedMilliseconds;
                    PushUpdate(new Dictionary<string, object>
                    {
                        { "phase", "launcher" }, { "version", info.Version },
                        { "pct", (int)(done * 100 / total) }, { "done", done },
                        { "total", total }, { "notes", info.Notes }
                    });
                });

                step = "verify";
                // An exact, case-sensitive text match with the signed manifest's hash is required
                // before anything is unpacked.
                if (!string.Equals(Updater.Sha256Of(part), info.Sha256, StringComparison.Ordinal))
                    throw new InvalidDataException("SHA-256 differs from the signed manifest");

                if (Directory.Exists(stage)) Directory.Delete(stage, true);
                Updater.Unpack(part, stage, info.Version);

                // If a game opened during the download, the staged files are thrown away and the
                // update is left for a later check. It is not recorded as failed.
                if (inGame)
                {
                    Log("update " + info.Version + " ready but the game is open: not now");
                    Cleanup(part, stage);
                    busy = false;
                    PushUpdate(new Dictionary<string, object> { { "phase", "none" } });
                    return false;
                }

                step = "apply";
                PushUpdate(new Dictionary<string, object>
                {
                    { "phase", "installing" }, { "version", info.Version }, { "notes", info.Notes }
                });
                // Settings are written before the swap so the restarted program picks up the same
                // game address.
                PinGameUrl();
                Updater.Swap(Config.InstallDir, stage);
            }
            catch (Exception e)
            {
                Log("update " + info.Version + " failed at " + step + ": " + e.GetType().Name + ": " + e.Message);
                Cleanup(part, stage);
                busy = false;
                PushUpdate(Failed(info.Version, step));
                return false;
            }

            // The package is no longer needed once the swap has succeeded.
            try { if (File.Exists(part)) File.Delete(part); } catch { }

            Log("update " + info.Version + " is in place: restarting");
            try
            {
                Directory.CreateDirectory(Config.UpdateDir);
                // Pending records from and to. The new program must find "to" equal to its own
                // version to confirm the update.
                File.WriteAllText(PendingFile,
                    new JavaScriptSerializer().Serialize(new Dictionary<string, object>
                    {
                        { "from", Config.Version }, { "to", info.Version },
                        { "at", DateTime.UtcNow.ToString("o") }
                    }), Encoding.UTF8);
            }
            catch { }

            PushUpdate(new Dictionary<string, object>
            {
                { "phase", "restarting" }, { "version", info.Version }, { "notes", info.Notes }
            });
            // Keeps the restarting phase on screen for 1.3 seconds before the window is torn down
            // on the UI thread.
            Thread.Sleep(1300);
            BeginInvoke(new Action(delegate { RestartInto(info.Version); }));
            return true;
        }

        private void PinGameUrl()
        {
            // The program that starts after the update reads the game address from the settings.
            SaveSettings();
        }

        private static Dictionary<string, object> Failed(string version, string reason)
        {
            return new Dictionary<string, object>
            {
                { "phase", "failed" }, { "version", version }, { "reason", reason }
            };
        }

        private static void Cleanup(string part, string stage)
        {
            try { if (File.Exists(part)) File.Delete(part); } catch { }
            try { if (Directory.Exists(stage)) Directory.Delete(stage, true); } catch { }
        }

        private bool IsSkipped(string version)
        {
            try
            {
                if (!File.Exists(FailedFile)) return false;
                var text = File.ReadAllText(FailedFile, Encoding.UTF8);
                var d = new JavaScriptSerializer().DeserializeObject(text) as Dictionary<string, object>;
                // Only an exact version match counts, so a newer version than the one that failed
                // is tried normally.
                return d != null && d.ContainsKey("version") && d["version"] as string == version;
            }
            catch { return false; }
        }

        // ---------------------------------------------------------------
        // Swapping the program in this very window
        // ---------------------------------------------------------------

        // The new program is started while this one is still open; from then on
        // this one watches it and only leaves once the new one has confirmed it
        // is running, or puts it back if it never does.
        private void RestartInto(string ver)
        {
            // Order matters: the web core is released and the window hidden before the child
            // starts, and Program.ReleaseSingle is called before it too.
            string exe = Path.Combine(Config.InstallDir, Updater.ExeName);
            try { web.Dispose(); } catch { }
            Hide();
            Program.ReleaseSingle();

            Process child = null;
            try
            {
                child = Process.Start(new ProcessStartInfo(exe, "--after-update")
                {
                    WorkingDirectory = Config.InstallDir, UseShellExecute = false
                });
            }
            catch (Exception e) { Log("could not start the new program: " + e.Message); }

            // A foreground thread keeps this process alive after the form has gone, until
            // Supervise decides between leaving and rolling back.
            var t = new Thread(delegate() { Supervise(child, ver); });
            t.IsBackground = false;
            t.Start();
        }

        private static void Supervise(Process p, string ver)
        {
            string exe = Path.Combine(Config.InstallDir, Updater.ExeName);
            string flag = Path.Combine(Config.UpdateDir, "ok-" + ver + ".flag");
            // Waits up to 100 polls of 500 ms, about 50 seconds, for the child's ok flag. A child
            // that exits early, or was never started, ends the wait at once.
            for (int i = 0; i < 100 && p != null; i++)
            {
                if (File.Exists(flag))
                {
                    Log("the new program is up: leaving");
                    Environment.Exit(0);
                }
                bool exited = false;
                try { exited = p.HasExited; } catch { exited = true; }
                if (exited) break;
                Thread.Sleep(500);
            }
            // The flag is checked once more in case it appeared during the last sleep or just as
            // the child exited.
            if (File.Exists(flag)) Environment.Exit(0);

            Log("the new program " + ver + " did not come up: rolling back");
            try
            {
                if (p != null && !p.HasExited)
                {
                    p.Kill();
                    p.WaitForExit(8000);
                }
            }
            catch { }
            // The install folder is rolled back even when the old process cannot be stopped. The
            // result is only logged.
            bool ok = Updater.Rollback(Config.InstallDir);
            try
            {
                Directory.CreateDirectory(Config.UpdateDir);
                // Recording the version in failed.json makes IsSkipped pass over it until
                // forceRetry or a newer version. The pending file is removed so no later start
                // mistakes itself for this update.
                File.WriteAllText(FailedFile,
                    new JavaScriptSerializer().Serialize(new Dictionary<string, object>
                    {
                        { "version", ver }, { "reason", "no-start" }, { "at", DateTime.UtcNow.ToString("o") }
                    }), Encoding.UTF8);
                if (File.Exists(PendingFile)) File.Delete(PendingFile);
            }
            catch { }
            Log("rolled back: " + (ok ? "yes" : "NO") + ": starting the old program again");
            try
            {
                // The old program is started with --rolled-back so it can tell the page what
                // happened.
                Process.Start(new ProcessStartInfo(exe, "--rolled-back")
                {
                    WorkingDirectory = Config.InstallDir, UseShellExecute = false
                });
            }
            catch { }
            Environment.Exit(0);
        }

        // The running program is the proof that the new build starts at all;
        // after that, anything left behind is tidied so that the folder stays
        // the size the installer gave it.
        private void ConfirmStart()
        {
            // Once is enough: the notice and the clean-up would otherwise repeat on every check.
            if (confirmed) return;
            // Setting the flag before the work means an exception inside is logged once and not
            // retried.
            confirmed = true;
            try
            {
                // The pending file is deleted whether or not its target matches, so a stale one
                // cannot confirm a later start.
                if (File.Exists(PendingFile))
                {
                    var d = json.DeserializeObject(File.ReadAllText(PendingFile, Encoding.UTF8))
                            as Dictionary<string, object>;
                    string to = (d != null && d.ContainsKey("to")) ? d["to"] as string : null;
                    if (to == Config.Version)
                    {
                        // This flag is what Supervise in the previous process is waiting for;
                        // writing it lets that process exit.
                        File.WriteAllText(Path.Combine(Config.UpdateDir, "ok-" + to + ".flag"), "ok", Encoding.UTF8);
                        justUpdated = to;
                        Log("started as " + to + " after an update");
                    }
                    File.Delete(PendingFile);
                }
                // After a rollback, the failed file names the version that did not start, and the
                // page is told about it.
                if (Program.RolledBack && File.Exists(FailedFile))
                {
                    var d = json.DeserializeObject(File.ReadAllText(FailedFile, Encoding.UTF8))
                            as Dictionary<string, object>;
                    rolledBackFrom = (d != null && d.ContainsKey("version")) ? d["version"] as string : null;
                }

                // Right after an update or a rollback, leftovers are removed eight times, four
                // seconds apart, about half a minute in all. A normal start cleans once and also
                // deletes any stale .part downloads.
                if (justUpdated != null || rolledBackFrom != null || Program.AfterUpdate || Program.RolledBack)
                {
                    Task.Run(delegate
                    {
                        for (int i = 0; i < 8; i++)
                        {
                            Thread.Sleep(4000);
                            Updater.RemoveLeftovers(Config.InstallDir, true);
                        }
                    });
                }
                else
                {
                    Task.Run(delegate
                    {
                        Updater.RemoveLeftovers(Config.InstallDir, true);
                        try
                        {
                            foreach (var f in Directory.GetFiles(Config.UpdateDir, "*.part")) File.Delete(f);
                        }
                        catch { }
                    });
                }

                // The done phase and the rollback notice are each sent once and cleared; a
                // successful update wins if both were set.
                if (justUpdated != null)
                {
                    PushUpdate(new Dictionary<string, object>
                    { { "phase", "done" }, { "version", justUpdated } });
                    justUpdated = null;
                }
                else if (rolledBackFrom != null)
                {
                    PushUpdate(Failed(rolledBackFrom, "rolledback"));
                    rolledBackFrom = null;
                }
            }
            catch (Exception e) { Log("confirm: " + e.Message); }
        }
        // ---------------------------------------------------------------
        // The game files, before anyone presses Play
        // ---------------------------------------------------------------

        // Game files for the current build: the server must publish a build,
        // the plan must be for that same build, and every entry must be a
        // well-formed asset name with a sane size. Any doubt and nothing is
        // fetched; the game then loads the old way.
        private void WarmGame()
        {
            // Up to two tries to find a plan that matches the published build. A mismatch waits
            // two seconds and tries again, and two mismatches end the attempt.
            var nav = Game.Url;
            string build = null;
            var plan = new List<object[]>();
            long total = 0;
            try
            {
                var j = new JavaScriptSerializer();
                for (int i = 0; i < 2 && build == null; i++)
                {
                    var v = j.DeserializeObject(Get(nav + "version.json", 5000)) as Dictionary<string, object>;
                    string published = (v != null && v.ContainsKey("build")) ? v["build"] as string : null;
                    if (published == null || !BuildRe.IsMatch(published)) return;

                    var w = j.DeserializeObject(Get(nav + "launcher/warm.json", 6000)) as Dictionary<string, object>;
                    if (w == null || !w.ContainsKey("build") || !(w["build"] is string) || !w.ContainsKey("files")) return;
                    if ((string)w["build"] != published)
                    {
                        Thread.Sleep(2000);
                        continue;
                    }

                    var files = w["files"] as object[];
                    if (files == null || files.Length == 0 || files.Length > 600) return;
                    plan.Clear();
                    total = 0;
                    foreach (var o in files)
                    {
                        var entry = o as object[];
                        if (entry == null || entry.Length != 2 || !(entry[0] is string) ||
                            !(entry[1] is int) && !(entry[1] is long)) return;
                        string name = (string)entry[0];
                        long len = Convert.ToInt64(entry[1]);
                        // A single file may be at most 83886080 bytes, which is 80 MiB, and the
                        // total at most 262144000 bytes, which is 250 MiB.
                        if (!AssetRe.IsMatch(name) || len < 0 || len > 83886080) return;
                        plan.Add(new object[] { name, len });
                        total += len;
                    }
                    if (total > 262144000) return;
                    build = published;
                }
                if (build == null) return;
            }
            catch (Exception e)
            {
                Log("game files: no plan (" + e.Message + ")");
                return;
            }

            // The page learns the build before the pre-fetch starts, even if warm.js turns out to
            // be missing.
            PushUi("setGame", new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "build", build } }));

            string script;
            try
            {
                // The fetch script ships with the program in its launcher folder; its __PLAN__
                // marker is replaced with the plan JSON.
                script = File.ReadAllText(Path.Combine(Config.InstallDir, "launcher", "warm.js"), Encoding.UTF8);
            }
            catch
            {
                Log("warm.js missing");
                return;
            }

            string planJson = new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "build", build }, { "files", plan } });
            var finished = new TaskCompletionSource<bool>();
            // The hidden core must be created on the UI thread. This background thread blocks for
            // up to 480 seconds, so the checking pipeline stays running until warming ends.
            BeginInvoke(new Action(async delegate
            {
                try
                {
                    await WarmOnUi(script, planJson, build);
                }
                catch (Exception ex)
                {
                    Log("game files: " + ex.GetType().Name + ": " + ex.Message);
                }
                finally
                {
                    finished.TrySetResult(true);
                }
            }));
            finished.Task.Wait(480000);
        }

        // A hidden second web core opens the game's own address, runs the
        // fetch script with the plan, and reports its progress to the
        // launcher page until the files are ready, fail, stall or run out of
        // time, or the game is opened first.
        private async Task WarmOnUi(string script, string plan, string build)
        {
            // A 2x2 control sent behind the main view stays out of sight but still gets a working
            // web core.
            var hidden = new WebView2();
            hidden.Size = new Size(2, 2);
            hidden.Location = new Point(0, 0);
            Controls.Add(hidden);
            hidden.SendToBack();
            try
            {
                await hidden.EnsureCoreWebView2Async(webEnv);
                var view = hidden.CoreWebView2;
                view.Settings.AreDevToolsEnabled = false;
                view.Settings.AreDefaultContextMenusEnabled = false;
                view.Settings.IsStatusBarEnabled = false;
                // The hidden core may only navigate on the game host, and it opens no windows at
                // all.
                view.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e)
                {
                    Uri u;
                    if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out u) ||
                        !string.Equals(u.Host, Game.Host, StringComparison.OrdinalIgnoreCase))
                    {
                        e.Cancel = true;
                    }
                };
                view.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e)
                {
                    e.Handled = true;
                };

                var loaded = new TaskCompletionSource<bool>();
                view.NavigationCompleted += delegate(object s, CoreWebView2NavigationCompletedEventArgs e)
                {
                    loaded.TrySetResult(e.IsSuccess);
                };
                // Loading version.json puts the hidden page on the game's own origin, so the
                // injected script runs there; 15 seconds without a successful load ends warming.
                view.Navigate(Game.Url + "version.json");
                var first = await Task.WhenAny(loaded.Task, Task.Delay(15000));
                if (first != loaded.Task || !loaded.Task.Result)
                {
                    Log("game files: the game's address did not answer");
                    return;
                }

                await view.ExecuteScriptAsync(script.Replace("__PLAN__", plan));

                var serializer = new JavaScriptSerializer();
                var clock = Stopwatch.StartNew();
                long lastDone = -1;
                long lastProgressMs = 0;
                bool fresh = false;
                // Polls every 250 ms for up to 420 seconds. Opening the game stops the pre-fetch
                // right away.
                while (clock.ElapsedMilliseconds < 420000)
                {
                    await Task.Delay(250);
                    if (inGame)
                    {
                        Log("game files: the game was opened first: stopping the pre-download");
                        return;
                    }

                    // ExecuteScriptAsync returns its result as JSON, so the stringified state
                    // comes back as a JSON string. The first parse unwraps that string and the
                    // second reads the object.
                    string raw = await view.ExecuteScriptAsync("JSON.stringify(window.__abWarm||null)");
                    string text = serializer.DeserializeObject(raw) as string;
                    var st = text == null ? null : serializer.DeserializeObject(text) as Dictionary<string, object>;
                    if (st == null)
                    {
                        // No state within the first 10 seconds keeps waiting; after that, warming
                        // ends without a report.
                        if (clock.ElapsedMilliseconds <= 10000) continue;
                        return;
                    }

                    string state = st.ContainsKey("state") ? st["state"] as string : "";
                    long need = st.ContainsKey("needBytes") ? Convert.ToInt64(st["needBytes"]) : 0;
                    long doneBytes = st.ContainsKey("doneBytes") ? Convert.ToInt64(st["doneBytes"]) : 0;
                    int needFiles = st.ContainsKey("needFiles") ? Convert.ToInt32(st["needFiles"]) : 0;
                    int failed = st.ContainsKey("failed") ? Convert.ToInt32(st["failed"]) : 0;

                    if (state == "downloading")
                    {
                        fresh = true;
                        PushUpdate(new Dictionary<string, object>
                        {
                            { "phase", "game" }, { "build", build },
                            { "pct", need > 0 ? (int)(Math.Min(doneBytes, need) * 100 / need) : 0 },
                            { "done", doneBytes }, { "total", need }, { "files", needFiles }
                        });
                        if (doneBytes != lastDone)
                        {
                            lastDone = doneBytes;
                            lastProgressMs = clock.ElapsedMilliseconds;
                            continue;
                        }
                        // Progress is measured by a change in bytes done. 45 seconds with no
                        // change is reported as a failure.
                        if (clock.ElapsedMilliseconds - lastProgressMs <= 45000) continue;
                        Log("game files: no bytes for 45 s: giving up");
                        PushUpdate(new Dictionary<string, object> { { "phase", "gamefailed" }, { "build", build } });
                        return;
                    }

                    if (state == "ready" || state == "failed")
                    {
                        Log("game files: " + state + " build " + build + " fetched " + needFiles + " files " +
                            doneBytes + " of " + need + " bytes, failed " + failed);
                        if (state == "ready")
                        {
                            PushUpdate(new Dictionary<string, object>
                            {
                                { "phase", "ready" }, { "build", build }, { "fresh", fresh },
                                { "total", need }, { "files", needFiles }
                            });
                        }
                        else
                        {
                            PushUpdate(new Dictionary<string, object> { { "phase", "gamefailed" }, { "build", build } });
                        }
                        return;
                    }
                }

                // Reached only when the 420-second limit runs out while the page is still
                // downloading.
                PushUpdate(new Dictionary<string, object> { { "phase", "gamefailed" }, { "build", build } });
            }
            finally
            {
                try
                {
                    // The hidden control is removed and disposed on every path, including early
                    // returns and exceptions.
                    Controls.Remove(hidden);
                    hidden.Dispose();
                }
                catch { }
            }
        }

        private void SetTestUrl(string raw)
        {
            // Blank input goes back to the default game address; an address that Normalize accepts
            // becomes the new test address.
            if (string.IsNullOrWhiteSpace(raw))
            {
                testUrl = "";
                Game.Url = Game.DefaultUrl;
            }
            else
            {
                // An address Normalize refuses leaves everything as it was.
                string url = Game.Normalize(raw);
                if (url == null) return;
                testUrl = url;
                Game.Url = url;
            }
            // After a change it saves, re-registers the flag script, sends the new host info, and
            // runs a fresh check against the new address.
            SaveSettings();
            ReRegisterFlag();
            Push("setHost", json.Serialize(HostInfo()));
            CheckServer();
        }

        private async void ReRegisterFlag()
        {
            try
            {
                if (core == null) return;
                // The old registration is removed before a new one is added, so new documents
                // never run the script twice. This is async void, so errors are only logged.
                if (flagScriptId != null) core.RemoveScriptToExecuteOnDocumentCreated(flagScriptId);
                flagScriptId = await core.AddScriptToExecuteOnDocumentCreatedAsync(Config.DesktopFlagScript);
            }
            catch (Exception e) { Log("flag: " + e.Message); }
        }
    }
}
