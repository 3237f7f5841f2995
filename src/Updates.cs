using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;

/// <summary>The newest version, as the server's update.json names it, and its installer.</summary>
internal static class Updates
{
    /// <summary>Whether a newer version is out. Quiet about a failure unless loud.</summary>
    public static Dictionary<string, object> Check(bool loud)
    {
        var r = new Dictionary<string, object> { { "type", "update" }, { "asked", "check" }, { "available", false } };
        var u = License.Ask("update.json", null);
        if (u == null)
        {
            if (loud) r["error"] = "failed";
            return r;
        }
        r["available"] = Newer(u);
        r["version"] = u.ContainsKey("version") ? u["version"] : null;
        r["notes"] = u.ContainsKey("notes") ? u["notes"] : null;
        return r;
    }

    static bool Newer(Dictionary<string, object> u)
    {
        Version theirs, ours;
        return u.ContainsKey("version") && Version.TryParse(Convert.ToString(u["version"]), out theirs)
               && Version.TryParse(Program.Version(), out ours) && theirs > ours;
    }

    /// <summary>Downloads the newer version's installer into the temp folder and starts it.</summary>
    public static Dictionary<string, object> Run()
    {
        var u = License.Ask("update.json", null);
        if (u == null) return new Dictionary<string, object> { { "error", "server" } };
        if (!Newer(u)) return new Dictionary<string, object> { { "error", "none" } };
        string file;
        try
        {
            // The url may be relative to the server.
            var from = new Uri(new Uri(ConfigurationManager.AppSettings["server"]), Convert.ToString(u["url"]));
            file = Path.Combine(Path.GetTempPath(), Path.GetFileName(from.LocalPath));
            using (var web = new WebClient()) web.DownloadFile(from, file);
        }
        catch { return new Dictionary<string, object> { { "error", "download" } }; }
        try { Process.Start(new ProcessStartInfo(file) { UseShellExecute = true }); }
        catch { return new Dictionary<string, object> { { "error", "start" } }; }
        return new Dictionary<string, object> { { "ok", true }, { "launched", true } };
    }
}
