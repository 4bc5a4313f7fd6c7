using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Drametra.Tests
{
    // The program's window on a thread of its own with a message loop, its files in a folder of
    // the test's own, and what the WebView2 stand-in prints (the scripts pushed to the page).
    internal sealed class LauncherWindow : IDisposable
    {
        public const string LauncherUrl = "https://launcher.drametra.local/index.html";
        private static readonly StringWriter output = new StringWriter();
        // The synchronized writer locks itself while it writes; reads take the same lock.
        private static readonly TextWriter writer = TextWriter.Synchronized(output);
        private readonly Thread thread;
        private readonly int mark;
        public readonly string Home;
        public MainForm Form;
        public CoreWebView2 Core;
        private readonly List<string> navigations = new List<string>();

        static LauncherWindow()
        {
            Console.SetOut(writer);
        }

        // home: the data folder of an earlier window, to start the program again on its files.
        public LauncherWindow(string home = null)
        {
            Home = home ?? NewFolder();
            // Mono reads XDG_DATA_HOME for LocalApplicationData at each call.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Home);
            lock (writer) mark = output.GetStringBuilder().Length;
            thread = new Thread(delegate()
            {
                Form = new MainForm();
                Form.Shown += delegate
                {
                    var web = (WebView2)typeof(MainForm).GetField("web", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
                    web.CoreWebView2.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e)
                    {
                        if (!e.Cancel) lock (navigations) navigations.Add(e.Uri);
                    };
                    Core = web.CoreWebView2;
                };
                Application.Run(Form);
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Until(delegate { return Core != null && Core.Source == LauncherUrl; });
        }

        // The address of the last navigation the program let through.
        public string LastNavigation
        {
            get { lock (navigations) return navigations[navigations.Count - 1]; }
        }

        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "telvebex-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public string DataDir
        {
            get { return Path.Combine(Home, "DrametraOnline"); }
        }

        public T OnUi<T>(Func<T> f)
        {
            return (T)Form.Invoke(f);
        }

        public void Send(string messageJson, string source = null)
        {
            OnUi(delegate { Core.PostWebMessage(messageJson, source); return 0; });
        }

        // What the stand-in printed since this window started.
        public string Output
        {
            get { lock (writer) return output.ToString().Substring(mark); }
        }

        // The first printed line that holds text, waiting for it up to the timeout.
        public string Line(string text, int ms = 10000)
        {
            string found = null;
            Until(delegate
            {
                foreach (var l in Output.Split('\n'))
                {
                    if (l.Contains(text)) { found = l.Trim(); return true; }
                }
                return false;
            }, ms);
            return found;
        }

        public static void Until(Func<bool> done, int ms = 10000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(ms);
            while (!done())
            {
                Assert.True(DateTime.UtcNow < end, "timed out");
                Thread.Sleep(20);
            }
        }

        public void Dispose()
        {
            try { if (!Form.IsDisposed) Form.Invoke(new Action(Form.Close)); }
            catch (InvalidOperationException) { }
            thread.Join(10000);
            Game.Url = Config.GameUrl;
        }
    }
}
