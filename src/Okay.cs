/*
 * Picks a run mode from the command line: uninstall, admin, daily watch, a headless JSON export of
 * all checks, or the WebView2 window app. The window path makes sure the WebView2 runtime and
 * ui\index.html exist, then takes a per-session named mutex so only one window runs. A second
 * launch hands its deep link to the window that is already open. Helpers open web and mail links,
 * keep a rolling history of check states under local app data, and wrap JavaScriptSerializer for
 * JSON.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using System.Diagnostics;
using System.Globalization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Web.Script.Serialization;
using System.Drawing.Imaging;
using System.Management;
using System.ServiceProcess;
using System.Security.Principal;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;
using System.Security.Cryptography;

internal static class Program
{
    public const string Host = "app.okaypc.local";
    [STAThread]
    static int Main(string[] args)
    {
        // Only the first argument selects a mode, compared case-insensitively; with no arguments
        // the mode is empty and control falls through to the window app.
        string mode = args.Length > 0 ? args[0].ToLowerInvariant() : "";
        if (mode == "/uninstall") return Install.Uninstall(args);
        if (mode == "/admin") return Fixes.Admin(args.Skip(1).ToArray());
        if (mode == "/watch") return Watch.Daily(null);
        return App(args);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static int App(string[] args)
    {
        string uiDir = null, shot = null, deep = null;
        for (int i = 0; i < args.Length; i++)
        {
            string a = args[i].ToLowerInvariant();
            // This returns at once, so no window or mutex is created and later arguments are never
            // read; without a following path the flag is ignored.
            if (a == "/check-json" && i + 1 < args.Length) return CheckJson(args[i + 1]);
            // ++i consumes the path so it is not examined again as a flag, and the path is
            // resolved against the current directory.
            if (a == "/shot" && i + 1 < args.Length) shot = Path.GetFullPath(args[++i]);

            // The argument was already lowercased, so the link passed on is lowercase; if several
            // links are given, the last one wins.
            if (a.StartsWith("okaypc:")) deep = Watch.ScreenFromLink(a);
        }
        bool trusted = uiDir != null;
        if (uiDir == null) uiDir = Path.Combine(AppDir(), "ui");

        string ver = null;
        // Any exception from the probe leaves ver null, which is treated the same as having no
        // runtime.
        try { ver = CoreWebView2Environment.GetAvailableBrowserVersionString(null, null); } catch { }
        if (string.IsNullOrEmpty(ver))
        {
            if (MessageBox.Show("OkayPC needs a free part of Windows called Microsoft Edge WebView2, and this PC doesn't have it yet.\n\nClick OK to open Microsoft's page, where you can get it. Then open OkayPC again.",
                "OkayPC", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) == DialogResult.OK)
                OpenLink("https://developer.microsoft.com/microsoft-edge/webview2/");
            return 2;
        }
        if (!File.Exists(Path.Combine(uiDir, "index.html")))
        {
            MessageBox.Show("OkayPC is missing some of its files. Please install it again.", "OkayPC");
            return 3;
        }

        Mutex mutex = null;
        // Screenshot runs skip the single-instance check, so they can run next to an open window.
        if (shot == null)
        {
            bool created;
            mutex = new Mutex(true, @"Local\OkayPC.Window", out created);
            // The Local\ prefix scopes the mutex to this session; if another process already owns
            // it, the link goes to that process and this one exits with 0.
            if (!created) { Native.ShowOther(deep); return 0; }
        }
        Native.SetAppId("OkayPC");
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm(uiDir, trusted, shot, deep));
        // Keeps the mutex reachable until the form closes, so collection cannot release ownership
        // while the window is open.
        GC.KeepAlive(mutex);
        return 0;
    }
    public static string AppDir() { return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); }

    public static string Version()
    {
        object[] a = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false);
        return a.Length > 0 ? ((AssemblyInformationalVersionAttribute)a[0]).InformationalVersion : "0";
    }

    static int CheckJson(string path)
    {
        try
        {
            Dictionary<string, object> doc = new Dictionary<string, object>();
            doc["about"] = Checks.About();
            List<Dictionary<string, object>> done = new List<Dictionary<string, object>>();

            Stopwatch watch = Stopwatch.StartNew();
            // The index and count are ignored, and each result is collected in the order it is
            // reported.
            Checks.RunAll((i, n, c) => done.Add(c));
            doc["checks"] = done;
            // For example, 2.46 seconds is stored as 2.5.
            doc["seconds"] = Math.Round(watch.Elapsed.TotalSeconds, 1);
            File.WriteAllText(path, Json.Write(doc));
            return 0;
        }
        catch (Exception ex)
        {
            // The exception text is escaped by Json.Write; if this write also fails, the error is
            // swallowed and 1 is still returned.
            try { File.WriteAllText(path, "{\"error\":" + Json.Write(ex.ToString()) + "}"); } catch { }
            return 1;
        }
    }

    public static void OpenLink(string url)
    {
        Uri u;
        // Uri.Scheme is lowercase, so the comparison is exact; relative strings, file paths and
        // other schemes return without doing anything.
        if (!Uri.TryCreate(url, UriKind.Absolute, out u) || (u.Scheme != "https" && u.Scheme != "http" && u.Scheme != "mailto"))
            return;
        try { Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); } catch { }
    }

    public static readonly Color Background = Color.FromArgb(18, 20, 24);
}

static class History
{
    static string File_()
    {
        return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OkayPC"), "history.json");
    }

    public static List<object> Read()
    {
        try
        {
            if (!File.Exists(File_())) return new List<object>();
            // A top-level value that is not an array gives an empty list, and so does any read or
            // parse error.
            object[] a = Json.Read(File.ReadAllText(File_())) as object[];
            return a == null ? new List<object>() : a.ToList();
        }
        catch { return new List<object>(); }
    }

    public static void Add(List<Dictionary<string, object>> checks)
    {
        try
        {
            Dictionary<string, object> states = new Dictionary<string, object>();
            // If an id repeats, its last state wins; a missing id or state key throws, and the
            // catch skips the whole add.
            foreach (var c in checks) states[Convert.ToString(c["id"])] = Convert.ToString(c["state"]);
            Dictionary<string, object> entry = new Dictionary<string, object>();
            // Local time with no offset, formatted with the invariant culture so the user's locale
            // cannot change it.
            entry["at"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            entry["states"] = states;
            List<object> all = Read();
            // With 24 entries stored, adding one drops the oldest, so 24 remain.
            all.Add(entry);
            while (all.Count > 24) all.RemoveAt(0);
            Directory.CreateDirectory(Path.GetDirectoryName(File_()));
            File.WriteAllText(File_(), Json.Write(all));
        }
        catch { }
    }
}

static class Json
{
    /// <summary>
    /// Each call builds a new serializer with the length and depth limits raised, so large or
    /// deeply nested documents are accepted.
    /// </summary>
    static JavaScriptSerializer Make() { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 256 }; }
    public static string Write(object o) { return Make().Serialize(o); }
    /// <summary>
    /// Arrays come back as object[] and objects as Dictionary&lt;string, object&gt;, which
    /// History.Read relies on.
    /// </summary>
    public static object Read(string s) { return Make().DeserializeObject(s); }
}
