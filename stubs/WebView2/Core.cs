// Stand-in for Microsoft.Web.WebView2.Core: no browser and no JavaScript. It loads documents,
// prints the scripts it is given on standard output and takes the page's messages from standard
// input, so the launcher's own code runs where the WebView2 runtime cannot (see README).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind
    {
        /// <summary>
        /// Only Allow exists here, while the real enum also has Deny and DenyCors.
        /// </summary>
        Allow
    }

    public enum CoreWebView2WebErrorStatus
    {
        Unknown,
        OperationCanceled
    }

    public enum CoreWebView2ProcessFailedKind
    {
        BrowserProcessExited,
        RenderProcessExited,
        RenderProcessUnresponsive
    }

    public class CoreWebView2EnvironmentOptions
    {
        public string AdditionalBrowserArguments { get; set; }
    }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// Gives a fixed string whether or not a runtime is installed, where the real method
        /// reports the installed runtime's version.
        /// </summary>
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder, CoreWebView2EnvironmentOptions options)
        {
            return "stand-in";
        }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            // Ignores all three arguments and starts no browser process, unlike the real
            // environment, which uses the user data folder and options.
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreHostObjectsAllowed { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string Source { get; internal set; }
        public string WebMessageAsJson { get; internal set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; internal set; }
    }

    public class CoreWebView2
    {
        private static CoreWebView2 first;
        private static readonly object outLock = new object();

        private readonly Control owner;
        private readonly Dictionary<string, string> folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> scripts = new Dictionary<string, string>();
        private int nextId;
        private int navigation;

        public CoreWebView2Settings Settings { get; private set; }
        public string Source { get; private set; }

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        /// <summary>
        /// This stub never raises NewWindowRequested, ProcessFailed or DocumentTitleChanged,
        /// whereas the real control raises them from the browser.
        /// </summary>
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<object> DocumentTitleChanged;

        internal CoreWebView2(Control owner)
        {
            this.owner = owner;
            Settings = new CoreWebView2Settings();
            Source = "about:blank";
            if (first != null) return;
            // The page's messages arrive on standard input, one JSON message a line, for the
            // first view only.
            first = this;
            var reader = new Thread(delegate()
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    string message = line.Trim();
                    if (message.Length == 0) continue;
                    try { owner.BeginInvoke(new Action(delegate { PostWebMessage(message); })); }
                    catch (InvalidOperationException) { return; }
                }
            });
            reader.IsBackground = true;
            reader.Start();
        }

        // Raises WebMessageReceived as if the current document, or a page at source, had posted
        // this JSON.
        public void PostWebMessage(string messageJson, string source = null)
        {
            var handler = WebMessageReceived;
            if (handler != null)
            {
                handler(this, new CoreWebView2WebMessageReceivedEventArgs { Source = source ?? Source, WebMessageAsJson = messageJson });
            }
        }

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            // accessKind is ignored here, and the mapping only decides in Load whether a document
            // exists; nothing is served.
            folders[hostName] = folderPath;
        }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            // Ids are consecutive numbers from 1 for each view, and the script is printed but
            // never run, whereas the real control returns an opaque id and runs the script in each
            // new document.
            string id = (++nextId).ToString();
            scripts[id] = javaScript;
            Print("document script " + id + ": " + javaScript);
            return Task.FromResult(id);
        }

        public void RemoveScriptToExecuteOnDocumentCreated(string id)
        {
            scripts.Remove(id);
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            Print("script: " + javaScript);
            // Always gives the JSON text null without running anything, unlike the real method,
            // which returns the script's result as JSON.
            return Task.FromResult("null");
        }

        public void Reload()
        {
            Navigate(Source);
        }

        public void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            if (NavigationStarting != null) NavigationStarting(this, starting);
            if (starting.Cancel) return;
            int id = Interlocked.Increment(ref navigation);
            Task.Run(delegate
            {
                bool found = Load(uri);
                try
                {
                    owner.BeginInvoke(new Action(delegate
                    {
                        // A newer navigation cancels this one, as in the real control.
                        bool current = id == navigation;
                        if (current)
                        {
                            Source = uri;
                            owner.Invalidate();
                            Print("document: " + uri + (found ? "" : " (not found)"));
                        }
                        if (NavigationCompleted != null)
                        {
                            NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs
                            {
                                IsSuccess = current && found,
                                WebErrorStatus = current ? CoreWebView2WebErrorStatus.Unknown : CoreWebView2WebErrorStatus.OperationCanceled
                            });
                        }
                    }));
                }
                catch (InvalidOperationException) { }
            });
        }

        // True when the document exists: a file of a mapped folder, or an http(s) answer.
        private bool Load(string uri)
        {
            Uri u;
            if (!System.Uri.TryCreate(uri, UriKind.Absolute, out u)) return false;
            if (u.Scheme == "about" || u.Scheme == "data" || u.Scheme == "blob") return true;
            try
            {
                string folder;
                if (folders.TryGetValue(u.Host, out folder))
                {
                    string path = Path.GetFullPath(Path.Combine(folder, System.Uri.UnescapeDataString(u.AbsolutePath).TrimStart('/')));
                    return path.StartsWith(Path.GetFullPath(folder), StringComparison.Ordinal) && File.Exists(path);
                }
                if (u.Scheme != "http" && u.Scheme != "https") return false;
                var req = (HttpWebRequest)WebRequest.Create(u);
                req.Timeout = 15000;
                using (var resp = (HttpWebResponse)req.GetResponse())
                {
                    return (int)resp.StatusCode < 400;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static void Print(string text)
        {
            string line = text.Replace("\r", " ").Replace("\n", " ");
            if (line.Length > 300) line = line.Substring(0, 300) + "...";
            lock (outLock) Console.Out.WriteLine(line);
        }
    }
}
