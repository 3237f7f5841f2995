using System;
using System.Diagnostics;
using System.Text.RegularExpressions;

/// <summary>
/// Opens the Windows page where a person fixes a check themselves, and closes the programs a
/// fix needs out of the way.
/// </summary>
internal static class Opener
{
    /// <summary>A check's Windows page, or "page:browser" for a browser's own settings page.</summary>
    public static void Open(string what)
    {
        string[] parts = (what ?? "").Split(':');
        if (parts.Length == 2)
        {
            string exe = parts[1] == "Chrome" ? "chrome.exe" : parts[1] == "Edge" ? "msedge.exe" : parts[1] == "Brave" ? "brave.exe" : null;
            string scheme = parts[1] == "Edge" ? "edge://" : parts[1] == "Brave" ? "brave://" : "chrome://";
            string page = parts[0] == "extensions" ? "extensions" : parts[0] == "popups" ? "settings/content/notifications"
                        : parts[0] == "search" ? "settings/search" : null;
            string path = exe == null || page == null ? null : Checks.AppPath(exe);
            if (path != null) Start(path, scheme + page);
            return;
        }
        string uri;
        switch (what)
        {
            case "security": uri = "windowsdefender://threat"; break;
            case "firewall": uri = "windowsdefender://network"; break;
            case "updates": case "windows": case "win11": uri = "ms-settings:windowsupdate"; break;
            case "space": uri = "ms-settings:storagesense"; break;
            case "startup": uri = "ms-settings:startupapps"; break;
            case "signin": uri = "ms-settings:signinoptions"; break;
            case "printers": uri = "ms-settings:printers"; break;
            case "devices": uri = "devmgmt.msc"; break;
            case "battery": uri = "ms-settings:batterysaver"; break;
            default: return;
        }
        Start(uri, null);
    }

    static void Start(string file, string args)
    {
        try { Process.Start(new ProcessStartInfo(file, args ?? "") { UseShellExecute = true }); }
        catch { }
    }

    /// <summary>Closes Chrome, Edge and Brave; how many were running and are closed now.</summary>
    public static int CloseBrowsers()
    {
        int closed = 0;
        foreach (string name in new[] { "chrome", "msedge", "brave" })
        {
            var running = Process.GetProcessesByName(name);
            if (running.Length == 0) continue;
            foreach (var p in running) End(p);
            if (Process.GetProcessesByName(name).Length == 0) closed++;
        }
        return closed;
    }

    /// <summary>Closes a remote access app's processes, matched as Checks.RemoteEntries matches them.</summary>
    public static void CloseRemote(string app)
    {
        string[] pattern = Checks.RemoteAppPattern(app);
        if (pattern == null) return;
        foreach (var p in Process.GetProcesses())
            if (Regex.IsMatch(p.ProcessName, pattern[1].Replace(" ", ""), RegexOptions.IgnoreCase)) End(p);
    }

    /// <summary>Asks a process to close, then ends it if it is still there after a few seconds.</summary>
    internal static void End(Process p)
    {
        try
        {
            if (!p.CloseMainWindow() || !p.WaitForExit(3000))
            {
                p.Kill();
                p.WaitForExit(3000);
            }
        }
        catch { }
    }
}
