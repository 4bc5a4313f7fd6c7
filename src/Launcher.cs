/*
 * Holds the launcher's fixed settings and the game address it opens, and starts the app. Main
 * reads the update flags, takes a session-wide named mutex so only one launcher runs, installs
 * crash handlers, shows any crash report left by the previous run, then runs MainForm. Crash
 * writes that report and exits; ShowLastCrash reads and deletes it on the next start, so each
 * report is shown once.
 */
using System;
using System.Windows.Forms;
using System.Net;
using System.IO;
using System.Threading;
using System.Text;
using System.IO.Compression;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Media;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace Drametra
{
    internal static class Config
    {
        public const string Version = "0.1.3";
        public const string GameUrl = "https://play.gameportal.example/";

        public static string DesktopFlagScript
        {
            // Built anew on each read from Game.Host, so the flag is set only when the page's
            // hostname equals the host of Game.Url at the moment the script text is built.
            get { return "if(location.hostname===\"" + Game.Host + "\")window.__AETHER_DESKTOP__={app:\"pc\",version:\"" + Version + "\"};"; }
        } // desktop app version: the website can tell a desktop player from a browser one
        public const string Tag = "OBT"; // which client this build serves
        public const string Channel = "obt";
        public static string DataDir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DrametraOnline"); } }
        /// <summary>
        /// BaseDirectory ends with a backslash; trimming it gives the folder path without the
        /// trailing separator.
        /// </summary>
        public static string InstallDir { get { return AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\'); } }
        public static string UpdateDir { get { return Path.Combine(DataDir, "update"); } }
        /// <summary>
        /// A fixed moment in Unix milliseconds; the explicit seven-hour offset pins it regardless
        /// of the machine's local time zone.
        /// </summary>
        public static readonly long OpenAtMs = new DateTimeOffset(2026, 11, 21, 7, 0, 0, TimeSpan.FromHours(7)).ToUnixTimeMilliseconds(); // 21 Nov 2026 07:00 ICT
        public const string UpdateBase = "https://play.gameportal.example/launcher/";
        public static string UpdateBaseUrl { get { return UpdateBase; } }
        public static bool DebugLocal { get { return false; } }
        public const string LauncherHost = "launcher.drametra.local";
        public const string StatsUrl = "https://gameportal.example/stats.json";
        public const string WebView2Page = "https://developer.microsoft.com/microsoft-edge/webview2/";
        public static readonly string[] LinkHosts = new string[] { "gameportal.example", "www.gameportal.example", "play.gameportal.example", "discord.gg", "www.facebook.com" };
    } // external links may open outside the app

    internal static class Game
    {
        public static string Url = Config.GameUrl; // current address
        public static string DefaultUrl = Config.GameUrl;
        /// <summary>
        /// Parses Url on every read, so it follows any change to Url; a non-absolute Url would make
        /// the Uri constructor throw here.
        /// </summary>
        public static string Host { get { return new Uri(Url).Host; } }
        public static string Normalize(string raw)
        {
            if (raw == null) return null;
            raw = raw.Trim();
            if (raw.Length == 0 || raw.Length > 200) return null;
            if (raw.IndexOf("://", StringComparison.Ordinal) < 0) raw = "https://" + raw;
            Uri u;
            if (!Uri.TryCreate(raw, UriKind.Absolute, out u) || u.UserInfo.Length > 0) return null;
            string h = u.Host.ToLowerInvariant();
            if (u.Scheme != "https" || !u.IsDefaultPort) return null;
            // Only the game host or a single-label trycloudflare.com subdomain passes (lowercase
            // letters and digits, with single inner hyphens: a-b matches, a--b and -a do not).
            // Path, query and fragment are dropped.
            if (h == "play.gameportal.example" || System.Text.RegularExpressions.Regex.IsMatch(h, @"^[a-z0-9]+(-[a-z0-9]+)*\.trycloudflare\.com$")) return "https://" + h + "/";
            return null;
        }
    } // the address the app opens: normal game or a temporary test URL

    static class Program
    {
        static Mutex single;
        public static bool AfterUpdate;
        public static bool RolledBack;
        public static void ReleaseSingle()
        {
            // Swallows errors, for example when the calling thread does not own the mutex, and
            // nulls the field so a second call does nothing.
            try { if (single != null) { single.ReleaseMutex(); single.Dispose(); single = null; } }
            catch { }
        }

        [STAThread]
        static void Main(string[] args)
        {
            foreach (string a in args)
            {
                if (a == "--after-update") AfterUpdate = true; // just updated: the PREVIOUS instance may still be closing
                else if (a == "--rolled-back") RolledBack = true;
            }

            single = new Mutex(false, "Local\\DrametraOnlineLauncher");
            bool owned;
            // After an update or rollback, waits up to 20 seconds for the previous instance to
            // release; otherwise it does not wait at all.
            try { owned = single.WaitOne(AfterUpdate || RolledBack ? 20000 : 0); }
            catch (AbandonedMutexException) { owned = true; }
            // Another launcher holds the mutex, so this one exits without any message.
            if (!owned) return;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException); // WinForms catches the error
            Application.ThreadException += delegate(object s, ThreadExceptionEventArgs e) { Crash(e.Exception); };
            AppDomain.CurrentDomain.UnhandledException += delegate(object s, UnhandledExceptionEventArgs e) { Crash(e.ExceptionObject as Exception); };
            ShowLastCrash();
            Application.Run(new MainForm());
        }

        static string CrashFile { get { return Path.Combine(Config.DataDir, "last-crash.txt"); } }

        static void Crash(Exception ex)
        {
            try
            {
                Directory.CreateDirectory(Config.DataDir);
                // The timestamp and version head the report; a null exception is written as
                // "unknown".
                File.WriteAllText(CrashFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " v" + Config.Version + "\r\n" + (ex == null ? "unknown" : ex.ToString()), Encoding.UTF8);
            }
            catch { }
            // Exits even if writing failed, so the process never continues after an unhandled
            // error.
            Environment.Exit(1);
        }

        static void ShowLastCrash()
        {
            try
            {
                if (!File.Exists(CrashFile)) return;
                string t = File.ReadAllText(CrashFile, Encoding.UTF8);
                // Deleted before the message is shown, so a failure while showing cannot make the
                // same report appear again.
                File.Delete(CrashFile);
                // Caps the dialog text at 700 characters plus an ellipsis.
                if (t.Length > 700) t = t.Substring(0, 700) + "...";
                MessageBox.Show("ครั้งก่อนโปรแกรมปิดตัวเองโดยไม่ตั้งใจ ขออภัยด้วย\r\n\r\nรายละเอียด (ส่งให้ทีมงานได้):\r\n" + t, "Drametra Online", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch { }
        }

    }
}
