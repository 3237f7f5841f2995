// Stand-in for the WebView2 control (Microsoft.Web.WebView2.Core and .WinForms), which
// needs Microsoft Edge's WebView2 runtime on Windows. It serves the mapped folder on
// 127.0.0.1 and shows it in Debian's Chromium, in an app window over the form. A small
// script it adds to each page gives the page WebView2's side, window.chrome.webview:
// postMessage posts to /__webview/post, messages arrive by a long poll of /__webview/poll,
// and links to other hosts ask /__webview/navigate first. Without Chromium it still
// serves, so a test can play the page's part over HTTP.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }

    public class CoreWebView2EnvironmentOptions { }

    public class CoreWebView2Environment
    {
        // The browser that shows the pages; a test names a missing one to play the page itself.
        internal static string Browser = "chromium";
        internal readonly string UserDataFolder;

        CoreWebView2Environment(string userDataFolder) { UserDataFolder = userDataFolder; }

        // Chromium's version, or null when it is not installed.
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder, CoreWebView2EnvironmentOptions options)
        {
            try
            {
                var psi = new ProcessStartInfo(Browser, "--version") { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
                using (var p = Process.Start(psi))
                {
                    string v = p.StandardOutput.ReadToEnd().Trim();
                    p.WaitForExit();
                    return p.ExitCode == 0 && v.Length > 0 ? v : null;
                }
            }
            catch { return null; }
        }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            // WebView2 starts a browser environment here. This stub only records the user data
            // folder and ignores the other arguments.
            return Task.FromResult(new CoreWebView2Environment(userDataFolder));
        }
    }

    public class CoreWebView2Settings
    {
        /// <summary>
        /// These are kept but never read, so unlike WebView2 they change nothing in the shown page.
        /// </summary>
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string WebMessageAsJson { get; internal set; }
    }

    public class CoreWebView2
    {
        const string Script = @"<script>(function () {
  var handlers = [], next = {next}, queue = Promise.resolve();
  function send(path, o) { return fetch('/__webview/' + path, { method: 'POST', body: JSON.stringify(o) }); }
  function poll() {
    fetch('/__webview/poll?since=' + next).then(function (r) { return r.json(); }).then(function (d) {
      next = d.next;
      d.messages.forEach(function (m) { handlers.forEach(function (h) { h({ data: m }); }); });
      poll();
    }, function () { setTimeout(poll, 1000); });
  }
  function away(uri, newWindow) {
    send('navigate', { uri: uri, newWindow: newWindow }).then(function (r) { return r.json(); }).then(function (d) {
      if (d.go) { if (newWindow) open.call(window, uri); else location.href = uri; }
    });
  }
  var open = window.open;
  window.open = function (u) { away(new URL(u, location.href).href, true); return null; };
  document.addEventListener('click', function (e) {
    var a = e.target.closest && e.target.closest('a[href]');
    if (!a || new URL(a.href, location.href).host === location.host) return;
    e.preventDefault();
    away(a.href, a.target === '_blank');
  }, true);
  window.chrome = window.chrome || {};
  window.chrome.webview = {
    postMessage: function (o) { queue = queue.then(function () { return send('post', o); }); },
    addEventListener: function (type, h) { if (type === 'message') handlers.push(h); },
    removeEventListener: function (type, h) { handlers = handlers.filter(function (x) { return x !== h; }); }
  };
  poll();
})();</script>";

        readonly Control owner;
        readonly CoreWebView2Environment env;
        readonly List<string> sent = new List<string>();
        string host, folder;
        HttpListener listener;
        Process browser;
        bool closing;

        // The address the stand-in serves the mapped folder at, once Navigate has run.
        internal string Address { get; private set; }

        internal CoreWebView2(Control owner, CoreWebView2Environment env)
        {
            this.owner = owner;
            this.env = env;
            Settings = new CoreWebView2Settings();
        }

        public CoreWebView2Settings Settings { get; private set; }
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            // The access kind is ignored, and the folder is served to the page whatever kind is
            // given.
            host = hostName;
            folder = Path.GetFullPath(folderPath);
        }

        public void Navigate(string uri)
        {
            if (Away(uri, false)) return;
            var u = new Uri(uri);
            // A uri on any host other than the mapped one is dropped here, where WebView2 would
            // load it.
            if (u.Host != host) return;
            if (listener == null) Serve();
            string local = Address + u.PathAndQuery.TrimStart('/');
            // Once Chromium has started, later calls only raise NavigationStarting and the shown
            // page stays the same, unlike WebView2, which loads the new uri.
            if (browser != null) return;
            Rectangle b = owner.FindForm().Bounds;
            string data = (env.UserDataFolder ?? Path.Combine(Path.GetTempPath(), "webview2")).Replace('\\', Path.DirectorySeparatorChar);
            // Without Chromium the folder is still served.
            try
            {
                browser = Process.Start(new ProcessStartInfo(CoreWebView2Environment.Browser,
                    "--app=\"" + local + "\" --no-sandbox --test-type --user-data-dir=\"" + data + "\" --no-first-run --disable-background-networking"
                    + " --disable-component-update --disable-sync --window-position=" + b.X + "," + b.Y + " --window-size=" + b.Width + "," + b.Height)
                    { UseShellExecute = false });
            }
            catch { return; }
            browser.EnableRaisingEvents = true;
            // Closing Chromium's window closes the form.
            browser.Exited += delegate { if (!closing) try { owner.BeginInvoke(new Action(() => owner.FindForm().Close())); } catch { } };
        }

        public void PostWebMessageAsJson(string json)
        {
            lock (sent) { sent.Add(json); Monitor.PulseAll(sent); }
        }

        // A picture of the screen that Chromium shows.
        public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat format, Stream stream)
        {
            return Task.Run(() =>
            {
                // Captures the whole screen with ImageMagick's import, not only the control's page
                // as WebView2 does.
                var psi = new ProcessStartInfo("import", "-window root " + (format == CoreWebView2CapturePreviewImageFormat.Png ? "png:-" : "jpeg:-"))
                    { UseShellExecute = false, RedirectStandardOutput = true };
                using (var p = Process.Start(psi))
                {
                    p.StandardOutput.BaseStream.CopyTo(stream);
                    p.WaitForExit();
                    if (p.ExitCode != 0) throw new IOException("import failed");
                }
            });
        }

        internal void Close()
        {
            closing = true;
            try { if (browser != null && !browser.HasExited) browser.Kill(); } catch { }
            try { if (listener != null) listener.Close(); } catch { }
            lock (sent) Monitor.PulseAll(sent);
        }

        // Raises NavigationStarting or NewWindowRequested on the form's thread; true when it was
        // cancelled or handled.
        bool Away(string uri, bool newWindow)
        {
            if (newWindow)
            {
                var e = new CoreWebView2NewWindowRequestedEventArgs { Uri = uri };
                if (NewWindowRequested != null) NewWindowRequested(this, e);
                return e.Handled;
            }
            var n = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            if (NavigationStarting != null) NavigationStarting(this, n);
            return n.Cancel;
        }

        void Serve()
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Address = "http://127.0.0.1:" + port + "/";
            listener = new HttpListener();
            listener.Prefixes.Add(Address);
            listener.Start();
            new Thread(() =>
            {
                while (!closing)
                {
                    HttpListenerContext c;
                    try { c = listener.GetContext(); } catch { break; }
                    ThreadPool.QueueUserWorkItem(_ => { try { Answer(c); } catch { } finally { c.Response.Close(); } });
                }
            }) { IsBackground = true }.Start();
        }

        void Answer(HttpListenerContext c)
        {
            string path = c.Request.Url.AbsolutePath, body = null;
            if (c.Request.HasEntityBody) using (var r = new StreamReader(c.Request.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
            if (path == "/__webview/post")
            {
                owner.BeginInvoke(new Action(() => { if (WebMessageReceived != null) WebMessageReceived(this, new CoreWebView2WebMessageReceivedEventArgs { WebMessageAsJson = body }); }));
                Reply(c, "application/json", "{}");
            }
            else if (path == "/__webview/poll")
            {
                int since;
                int.TryParse(c.Request.QueryString["since"], out since);
                string[] news;
                lock (sent)
                {
                    // Held open until something is sent, for at most 25 seconds.
                    var until = DateTime.UtcNow.AddSeconds(25);
                    while (sent.Count <= since && !closing && DateTime.UtcNow < until) Monitor.Wait(sent, until - DateTime.UtcNow);
                    news = sent.Skip(since).ToArray();
                }
                Reply(c, "application/json", "{\"next\":" + (since + news.Length) + ",\"messages\":[" + string.Join(",", news) + "]}");
            }
            else if (path == "/__webview/navigate")
            {
                var d = (Dictionary<string, object>)Json.Read(body);
                bool stopped = (bool)owner.Invoke(new Func<bool>(() => Away(Convert.ToString(d["uri"]), true.Equals(d["newWindow"]))));
                Reply(c, "application/json", "{\"go\":" + (stopped ? "false" : "true") + "}");
            }
            else Page(c, path);
        }

        // A file of the mapped folder; a page gets the script.
        void Page(HttpListenerContext c, string path)
        {
            string file = Path.GetFullPath(Path.Combine(folder, Uri.UnescapeDataString(path).TrimStart('/')));
            if (!file.StartsWith(folder + Path.DirectorySeparatorChar) || !File.Exists(file))
            {
                c.Response.StatusCode = 404;
                return;
            }
            string ext = Path.GetExtension(file).ToLowerInvariant();
            if (ext == ".html")
            {
                string html = File.ReadAllText(file);
                int count;
                lock (sent) count = sent.Count;
                string script = Script.Replace("{next}", count.ToString());
                int head = html.IndexOf("<head>", StringComparison.OrdinalIgnoreCase);
                Reply(c, "text/html; charset=utf-8", head < 0 ? script + html : html.Insert(head + 6, script));
                return;
            }
            c.Response.ContentType = ext == ".css" ? "text/css" : ext == ".js" ? "text/javascript" : ext == ".png" ? "image/png"
                : ext == ".svg" ? "image/svg+xml" : "application/octet-stream";
            byte[] bytes = File.ReadAllBytes(file);
            c.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        static void Reply(HttpListenerContext c, string type, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            c.Response.ContentType = type;
            c.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }

        // Null until EnsureCoreWebView2Async has run.
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this, environment);
            return Task.FromResult(0);
        }

        // Disposing the control ends its Chromium.
        protected override void Dispose(bool disposing)
        {
            if (disposing && CoreWebView2 != null) CoreWebView2.Close();
            base.Dispose(disposing);
        }
    }
}
