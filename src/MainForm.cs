/*
 * Hosts the app's screens in a WebView2 control and acts as the bridge between those pages and the
 * local code. The pages are served from a folder under a virtual https host and post JSON objects
 * carrying a "cmd". OnMessage dispatches each command, and slow work runs on the thread pool.
 * Results are marshalled back with BeginInvoke and posted to the page through Send. The checking
 * and fixing flags stop check runs or fixes from overlapping. Links passed in by other processes
 * arrive as WM_COPYDATA. In screenshot mode the checks run by themselves, and a "shot-ready"
 * message saves a PNG and closes the window.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

/// <summary>
/// The SolraRa window: a plain native window around WebView2 with the panel in it.
/// All the local work runs off this thread so the window stays smooth.
/// </summary>
internal class MainForm : Form {
    const int WM_COPYDATA = 0x004A;

    readonly string uiDir;
    readonly string shot;    // screenshot path for design tests, or null
    readonly string goTo;    // screen to open on, or null
    readonly bool dev;
    readonly WebView2 web;
    /// <summary>
    /// Guards set when a check run or a fix starts and cleared inside BeginInvoke callbacks, so
    /// only the UI thread reads or writes them; a second request while one is set is dropped
    /// without a reply.
    /// </summary>
    bool checking, fixing;

    protected override void OnHandleCreated(EventArgs e) {
        base.OnHandleCreated(e);
        // Sizing waits until the handle exists because the DPI and the current screen are both
        // looked up from it.
        Native.DarkTitleBar(Handle);
        SizeToScreen();
        Fixes.Owner = Handle;    // dialogs will be parented to this window
    }

    // open inside the usable part of the current screen, the way every other app does
    void SizeToScreen() {
        // Scale factor against 96 DPI; at 144 DPI this is 1.5.
        float dpi = Native.Dpi(Handle) / 96f;
        Rectangle work = Screen.FromHandle(Handle).WorkingArea;
        // The design size is capped at 92% of the working area: at 1.5 on a 1920x1040 area, width
        // is min(1770, 1766) = 1766 and height is min(1170, 956) = 956.
        int w = Math.Min((int)(1180 * dpi), (int)(work.Width * 0.92));
        int h = Math.Min((int)(780 * dpi), (int)(work.Height * 0.92));
        // The minimum is also scaled but never larger than the working area itself; at 1.5 it is
        // 1350x810.
        MinimumSize = new Size(Math.Min((int)(900 * dpi), work.Width), Math.Min((int)(540 * dpi), work.Height));
        // The window is centred using w and h, so with the example the left edge sits
        // (1920-1766)/2 = 77 pixels in; width and height are raised to the minimum if the 92% cap
        // fell below it.
        Bounds = new Rectangle(
            work.Left + (work.Width - w) / 2,
            work.Top + (work.Height - h) / 2,
            Math.Max(w, MinimumSize.Width), Math.Max(h, MinimumSize.Height));
    }

    public MainForm(string uiDir, bool dev, string shot, string goTo) {
        this.uiDir = uiDir;
        this.dev = dev;
        this.shot = shot;
        this.goTo = goTo;
        Text = "SolraRa";
        BackColor = Program.Background;
        // Manual placement keeps the Bounds that SizeToScreen sets instead of letting Windows
        // choose a position.
        StartPosition = FormStartPosition.Manual;
        // The icon is taken from the running executable; any failure leaves the default form icon.
        try { Icon = Icon.ExtractAssociatedIcon(System.Reflection.Assembly.GetExecutingAssembly().Location); }
        catch { }

        // Uses the form's own colour so the area shows the same colour before the page paints.
        web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Program.Background };
        Controls.Add(web);
    }

    /// <summary>
    /// async void, so any exception must be caught here; a failed WebView2 start shows a message
    /// box and closes the window.
    /// </summary>
    protected override async void OnShown(EventArgs e) {
        base.OnShown(e);

        try {
            // no toolbar and no status bar: the app is the panel alone
            var env = await CoreWebView2Environment.CreateAsync(null,
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolraRa\\WebView2"),
                new CoreWebView2EnvironmentOptions());
            // CoreWebView2 is null until this completes, which is why Send checks it before
            // posting.
            await web.EnsureCoreWebView2Async(env);

            var core = web.CoreWebView2;
            var s = core.Settings;
            s.AreDevToolsEnabled = dev;                 // dev tools, menus and browser keys only in a dev build
            s.AreDefaultContextMenusEnabled = dev;
            s.AreBrowserAcceleratorKeysEnabled = dev;
            s.IsStatusBarEnabled = false;
            s.IsPasswordAutosaveEnabled = false;
            s.IsGeneralAutofillEnabled = false;
            s.IsZoomControlEnabled = true;
            // the screens load from disk inside a virtual https host, so they behave
            // exactly like a website
            core.SetVirtualHostNameToFolderMapping("app.solrara.local", uiDir,
                CoreWebView2HostResourceAccessKind.Deny);
            core.NavigationStarting += OnNavigationStarting;
            core.NewWindowRequested += OnNewWindowRequested;
            core.WebMessageReceived += OnMessage;
            // Example: a screenshot run opened on screen X navigates to
            // index.html?app=1&frame=0&shot=1&go=X; goTo is appended as given.
            core.Navigate("https://app.solrara.local/index.html?app=1&frame=0" + (shot != null ? "&shot=1" : "")
                + (goTo != null ? "&go=" + goTo : ""));
        } catch (Exception ex) {
            MessageBox.Show("SolraRa could not start:\n\n" + ex.Message, "SolraRa");
            Close();
        }
    }

    /// <summary>
    /// Links arrive here as WM_COPYDATA. The window is raised and the screen
    /// the link names is opened.
    /// </summary>
    protected override void WndProc(ref Message m) {
        // The copied text is turned into a screen name by Watch.ScreenFromLink; the window is
        // restored and activated even when no screen comes back.
        if (m.Msg == WM_COPYDATA) {
            string screen = Watch.ScreenFromLink(Native.CopyDataText(m.LParam));
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
            if (screen != null)
                Send(new Dictionary<string, object> { { "type", "go" }, { "screen", screen } });
            // A result of 1 tells the sending process the message was handled, and base.WndProc is
            // skipped.
            m.Result = (IntPtr)1;
            return;
        }
        base.WndProc(ref m);
    }

    void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e) {
        // the panel's own pages stay inside; a link to another web page is handed
        // to the real browser rather than loaded into this window
        Uri u;
        // Only an absolute https URI on the exact virtual host loads here; anything else,
        // including text that does not parse as a URI, is cancelled and handed to
        // Program.OpenLink.
        if (Uri.TryCreate(e.Uri, UriKind.Absolute, out u) && u.Scheme == "https" && u.Host == "app.solrara.local")
            return;
        e.Cancel = true;
        Program.OpenLink(e.Uri);
    }

    void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e) {
        // Marking the request handled without supplying a window means WebView2 opens none; the
        // URI goes to Program.OpenLink instead.
        e.Handled = true;
        Program.OpenLink(e.Uri);
    }

    void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e) {
        Dictionary<string, object> msg = null;
        // Malformed JSON or a message that is not an object is ignored silently, as is one with no
        // "cmd".
        try { msg = Json.Read(e.WebMessageAsJson) as Dictionary<string, object>; } catch { }
        if (msg == null || !msg.ContainsKey("cmd")) return;
        string cmd = Convert.ToString(msg["cmd"]);

        switch (cmd) {
            case "hello":
                // The first reply is built and sent synchronously; the slower license and watch
                // work follows on the thread pool.
                Send(new Dictionary<string, object> {
                    { "type", "hello" },
                    { "version", Program.Version() },
                    { "about", Checks.About() },
                    { "tier", License.Paid ? "paid" : "free" },
                    { "license", License.Info() },
                    { "settings", Watch.Settings() }
                });
                // the weekly recheck and the watch sync run off the UI thread; a
                // license that is no longer valid is reported to the screens
                Task.Run(() => {
                    bool confirmed = License.WeeklyCheck(false);
                    Watch.Sync();
                    return confirmed;
                }).ContinueWith(t => {
                    // A true result from License.WeeklyCheck is treated as a lost license; a
                    // faulted task counts as not lost.
                    bool lost = t.Status == TaskStatus.RanToCompletion && t.Result;
                    Dictionary<string, object> licence = null;
                    if (lost) {
                        licence = License.Info();
                        licence["type"] = "license";
                        licence["lost"] = License.LostReason();
                    }
                    // Built on the worker thread; the settings are sent every time, and a license
                    // message, when there is one, goes first.
                    var settings = SettingsMessage();
                    BeginInvoke(new Action(() => {
                        if (licence != null) Send(licence);
                        Send(settings);
                    }));
                });
                // look for an update once; quiet about failure
                if (shot == null) Task.Run(() => Updates.Check(false)).ContinueWith(t => {
                    if (t.Status == TaskStatus.RanToCompletion)
                        BeginInvoke(new Action(() => Send(t.Result)));
                });
                if (shot != null) StartChecks();   // design test: fill the screens
                break;

            case "update":
                // download and start the installer
                Task.Run(() => Updates.Run()).ContinueWith(t => {
                    // A faulted task gives an empty dictionary, which then gets error "failed"
                    // because it has neither "ok" nor "error".
                    var r = t.Status == TaskStatus.RanToCompletion
                        ? t.Result
                        : new Dictionary<string, object>();
                    if (!r.ContainsKey("ok") && !r.ContainsKey("error")) r["error"] = "failed";
                    r["type"] = "update";
                    r["asked"] = "install";
                    // Only a boxed boolean true under "launched" closes the window; a missing key
                    // or a string "true" leaves it open.
                    bool close = true.Equals(r.ContainsKey("launched") ? r["launched"] : null);
                    BeginInvoke(new Action(() => {
                        Send(r);
                        if (close) Close();     // the installer is running; let go of our files
                    }));
                });
                break;

            case "check":
                StartChecks();
                break;

            case "open":
                // An absent "what" is passed on as an empty string.
                Opener.Open(msg.ContainsKey("what") ? Convert.ToString(msg["what"]) : "");
                break;

            case "close-browsers":
                Task.Run(() => Opener.CloseBrowsers()).ContinueWith(t => {
                    var d = new Dictionary<string, object> { { "type", "browsers-closed" },
                        { "count", t.Status == TaskStatus.RanToCompletion ? t.Result : 0 } };
                    BeginInvoke(new Action(() => Send(d)));
                });
                break;

            case "shot-ready":
                // Outside screenshot mode this message does nothing.
                if (shot != null) SaveShot();
                break;

            case "slow":
                // Exceptions from Slow.Look become null, so t.Result is safe to read; a null
                // result is reported as an empty dictionary with error set to true.
                Task.Run(() => { try { return Slow.Look(); } catch { return null; } })
                    .ContinueWith(t => {
                        var r = t.Result ?? new Dictionary<string, object>();
                        r["type"] = "slow";
                        if (t.Result == null) r["error"] = true;
                        BeginInvoke(new Action(() => Send(r)));
                    });
                break;

            case "close-app":
                string key = msg.ContainsKey("key") ? Convert.ToString(msg["key"]) : "";
                // The rescan runs 2.5 seconds after the close request. Unlike "slow", a failed
                // rescan is sent as an empty dictionary with no error flag.
                Task.Run(() => { Slow.Close(key); Thread.Sleep(2500); try { return Slow.Look(); } catch { return null; } })
                    .ContinueWith(t => {
                        var r = t.Result ?? new Dictionary<string, object>();
                        r["type"] = "slow";
                        r["closed"] = key;
                        BeginInvoke(new Action(() => Send(r)));
                    });
                break;

            case "unlock":
                string typed = msg.ContainsKey("key") ? Convert.ToString(msg["key"]) : "";
                Task.Run(() => License.Unlock(typed)).ContinueWith(t => {
                    var r = t.Status == TaskStatus.RanToCompletion ? t.Result : new Dictionary<string, object>();
                    // A faulted call or a reply without "ok" is reported as ok false with error
                    // "server".
                    if (!r.ContainsKey("ok")) { r["ok"] = false; r["error"] = "server"; }
                    r["type"] = "unlocked";
                    r["license"] = License.Info();
                    // Watch.Sync runs here on the continuation's thread, before the settings
                    // message is built, so that message reflects the sync.
                    if (true.Equals(r["ok"])) Watch.Sync();
                    var settings = SettingsMessage();
                    BeginInvoke(new Action(() => { Send(r); Send(settings); }));
                });
                break;

            case "family":
            case "family-start":
            case "family-stop":
                // Free tier gets status "none" at once, with no background work.
                if (!License.Paid) {
                    Send(new Dictionary<string, object> { { "type", "family" }, { "status", "none" } });
                    break;
                }
                string email = msg.ContainsKey("email") ? Convert.ToString(msg["email"]) : "";
                string name = msg.ContainsKey("name") ? Convert.ToString(msg["name"]) : "";
                Task.Run(() => {
                    // "family" only reads the status; start and stop are followed by Watch.Sync.
                    var result = cmd == "family-start" ? Family.Start(email, name)
                                : cmd == "family-stop" ? Family.Stop() : Family.Status();
                    if (cmd != "family") Watch.Sync();
                    return result;
                })
                    .ContinueWith(t => {
                        var r = t.Status == TaskStatus.RanToCompletion ? t.Result : new Dictionary<string, object>();
                        if (t.Status != TaskStatus.RanToCompletion) r["error"] = "server";
                        r["type"] = "family";
                        r["asked"] = cmd;
                        BeginInvoke(new Action(() => Send(r)));
                    });
                break;

            case "set":
                string setKey = msg.ContainsKey("key") ? Convert.ToString(msg["key"]) : "";
                // The "on" value is passed to Watch.Save in whatever JSON type it arrived as, or
                // null when absent.
                object setOn = msg.ContainsKey("on") ? msg["on"] : null;
                Task.Run(() => {
                    bool saved = Watch.Save(setKey, setOn);
                    var r = SettingsMessage();
                    r["saved"] = saved;
                    return r;
                }).ContinueWith(t => {
                    // If saving throws, no reply is sent.
                    if (t.Status == TaskStatus.RanToCompletion)
                        BeginInvoke(new Action(() => Send(t.Result)));
                });
                break;

            case "history":
                // Unlike the other commands, History.Read runs on the UI thread.
                Send(new Dictionary<string, object> { { "type", "history" }, { "entries", History.Read() } });
                break;

            case "close-remote":
                string app = msg.ContainsKey("app") ? Convert.ToString(msg["app"]) : "";
                // Waits 2 seconds after the close request, then reruns only the "remote" check; a
                // failure sends the check as null.
                Task.Run(() => { Opener.CloseRemote(app); Thread.Sleep(2000); return Checks.RunOne("remote"); })
                    .ContinueWith(t => {
                        var r = new Dictionary<string, object> { { "type", "remote-closed" }, { "app", app },
                            { "check", t.Status == TaskStatus.RanToCompletion ? t.Result : null } };
                        BeginInvoke(new Action(() => Send(r)));
                    });
                break;

            case "fix":
            case "undo":
                string id = msg.ContainsKey("id") ? Convert.ToString(msg["id"]) : "";
                // Picks are normalised to a list of strings before the fix starts.
                StartFix(cmd, id, Strings(msg.ContainsKey("picks") ? msg["picks"] : null));
                break;
        }
    }

    /// <summary>The settings as the screens show them.</summary>
    static Dictionary<string, object> SettingsMessage() {
        var m = new Dictionary<string, object>();
        m["type"] = "settings";
        m["settings"] = Watch.Settings();
        // Free tier always gets notify true; paid users get whatever Watch.NotificationsOn
        // returns.
        m["notify"] = !License.Paid || Watch.NotificationsOn();
        return m;
    }

    /// <summary>A list off the screen, whatever shape it arrived in.</summary>
    static List<string> Strings(object o) {
        var list = new List<string>();
        var items = o as System.Collections.IEnumerable;
        // A string is itself enumerable as characters, so it is excluded and yields an empty list;
        // ["a", null, 3] becomes ["a", "3"].
        if (items != null && !(o is string))
            foreach (object item in items)
                if (item != null) list.Add(Convert.ToString(item));
        return list;
    }

    /// <summary>The local work of a fix or an undo, off the UI thread so it never stalls the window.</summary>
    void StartFix(string cmd, string id, List<string> picks) {
        // Unpaid users get a refusal carrying the same type and id a real result would have.
        if (!License.Paid) {
            Send(new Dictionary<string, object> { { "type", cmd == "fix" ? "fixed" : "undone" }, { "id", id }, { "refused", true } });
            return;
        }
        if (fixing) return;
        fixing = true;
        Task.Run(() => cmd == "fix" ? Fixes.Run(id, picks) : Fixes.Undo(id, picks))
            .ContinueWith(t => {
                // A faulted task or a null result becomes an error reply with an empty items list.
                var r = t.Status == TaskStatus.RanToCompletion ? t.Result : null;
                if (r == null) r = new Dictionary<string, object> { { "type", cmd == "fix" ? "fixed" : "undone" }, { "id", id }, { "items", new object[0] }, { "error", true } };
                BeginInvoke(new Action(() => {
                    // Cleared on the UI thread before the result is posted, so the next fix
                    // request is accepted.
                    fixing = false;
                    Send(r);
                    // a restart picked with the Windows Update fix follows shortly
                    // after the result has been shown
                    if (cmd == "fix" && id == "updates" && picks.Contains("restart"))
                        Task.Delay(2500).ContinueWith(_ => Fixes.Restart());
                }));
            });
    }

    /// <summary>Runs every check off the UI thread, telling the screens after each one.</summary>
    void StartChecks() {
        if (checking) return;
        checking = true;
        // Filled by the progress callback while the checks run; the completion continuation reads
        // it only after RunAll has returned.
        var all = new List<Dictionary<string, object>>();
        // For each finished check the callback gets its index, the total and the check's result,
        // and a progress message is queued to the page.
        Task.Run(() => Checks.RunAll((i, n, c) => {
            all.Add(c);
            var m = new Dictionary<string, object> { { "type", "progress" }, { "index", i }, { "total", n }, { "check", c } };
            BeginInvoke(new Action(() => Send(m)));
        })).ContinueWith(t => {
            // The time uses the invariant culture, for example "3:07 PM".
            var done = new Dictionary<string, object> { { "type", "done" }, { "checks", all },
                { "at", DateTime.Now.ToString("h:mm tt", CultureInfo.InvariantCulture) } };
            // Screenshot runs are left out of the history.
            if (shot == null) History.Add(all);
            BeginInvoke(new Action(() => { checking = false; Send(done); }));
        });
    }

    void Send(object o) {
        // WebView2 must be called on the UI thread, which is why background continuations reach
        // here through BeginInvoke; before the control is ready, or on any error, nothing is sent.
        try { if (web.CoreWebView2 != null) web.CoreWebView2.PostWebMessageAsJson(Json.Write(o)); }
        catch { }
    }

    /// <summary>
    /// Overwrites the file at the shot path with a PNG of the current view, then closes the window
    /// whether or not the capture succeeded.
    /// </summary>
    async void SaveShot() {
        try {
            using (var fs = new FileStream(shot, FileMode.Create))
                await web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, fs);
        } catch { }
        Close();
    }
}
