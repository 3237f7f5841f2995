/*
 * Runs a fixed list of health checks on a Windows PC and turns each one into a dictionary with an
 * id, a display name, a state (ok, look, soon, na or unknown), a one-line note and extra fields
 * for that check. RunAll walks Order, sends each id through Run to its check method, times it,
 * turns any exception into an unknown result and hands the result to a CheckProgress callback.
 * RunOne does the same for a single id. The checks read WMI, the registry, browser profile JSON
 * files and the file system through the small helpers near the end. The update result is kept in a
 * static cache for one run so the Windows version check can reuse it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Win32;

/// <summary>Told after each check: its place in the run, the number of checks, and its result.</summary>
internal delegate void CheckProgress(int i, int n, Dictionary<string, object> c);

/// <summary>
/// Everything here is static. The only field that changes is updatesCache, so overlapping runs
/// would read and reset the same cache.
/// </summary>
internal static class Checks
{
    // The checks, in the order they run.
    static readonly string[] Order = new[] {
        "security", "firewall", "updates", "remote", "signin",
        "popups", "extensions", "search",
        "drive", "space", "battery", "devices", "printers",
        "startup", "parts", "windows", "win11"
    };

    // The update history is slow to read, and the Windows version check asks
    // for it too - so it is read once per run and shared.
    static Dictionary<string, object> updatesCache;

    // Remote access apps, with the pattern their names are matched on.
    static readonly string[][] RemoteApps = new[] {
        new[] { "AnyDesk", "anydesk" },
        new[] { "TeamViewer", "teamviewer" },
        new[] { "UltraViewer", "ultraviewer" },
        new[] { "ScreenConnect", "screenconnect|connectwise control" },
        new[] { "RustDesk", "rustdesk" },
        new[] { "Supremo", "supremo" },
        new[] { "LogMeIn", "logmein" },
        new[] { "Splashtop", "splashtop" },
        new[] { "RemotePC", "remotepc" },
        new[] { "GoTo Resolve", "gotoassist|goto resolve|gotomypc" },
        new[] { "Zoho Assist", "zoho assist" },
        new[] { "AeroAdmin", "aeroadmin" },
        new[] { "Ammyy Admin", "ammyy" },
        new[] { "Chrome Remote Desktop", "chrome remote desktop" },
        new[] { "DWService", "dwagent|dwservice" },
        // Remote monitoring tools that support companies install.
        new[] { "Atera", @"\batera" },
        new[] { "NinjaOne", "ninjarmm|ninjaone" },
        new[] { "SimpleHelp", "simplehelp" }
    };

    // --- Pop-ups ----------------------------------------------------------
    // Sites people allow on purpose: mail, calendars, chat and social pages.
    static readonly string[] KnownSites = new[] {
        "mail.google.com", "calendar.google.com", "chat.google.com",
        "messages.google.com", "voice.google.com", "meet.google.com",
        "outlook.live.com", "outlook.office.com", "outlook.office365.com",
        "teams.microsoft.com", "teams.live.com", "web.skype.com",
        "mail.yahoo.com", "mail.aol.com", "mail.proton.me",
        "web.whatsapp.com", "web.telegram.org", "app.slack.com"
    };
    /// <summary>
    /// WellKnownSite matches these as a whole host or as any subdomain. For example,
    /// "m.facebook.com" counts as known, while the sites in KnownSites must match exactly.
    /// </summary>
    static readonly string[] KnownDomains = new[] {
        "facebook.com", "messenger.com", "instagram.com", "youtube.com",
        "linkedin.com", "x.com", "twitter.com", "discord.com"
    };

    // --- Homepage and search ------------------------------------------------

    static readonly string[] KnownSearch = new[] {
        "google.", "bing.com", "duckduckgo.com", "yahoo.", "ecosia.org",
        "brave.com", "startpage.com", "qwant.com", "yandex.", "baidu.com",
        "naver.com", "aol.com", "ask.com", "you.com", "perplexity.ai"
    };

    /// <summary>
    /// Each row holds three names. The first is the subkey under FirewallKey for the local setting.
    /// The second is the subkey under the firewall policy key. The third is the word used in the
    /// note. Only the first row uses different local and policy names.
    /// </summary>
    static readonly string[][] FirewallProfiles = new[] {
        new[] { "StandardProfile", "PrivateProfile", "home" },
        new[] { "PublicProfile", "PublicProfile", "public" },
        new[] { "DomainProfile", "DomainProfile", "work" }
    };

    /// <summary>
    /// A path under HKEY_CURRENT_USER. StorageSense reads it for the on switch and the recycle bin
    /// days.
    /// </summary>
    internal const string StoragePolicy      = @"Software\Microsoft\Windows\CurrentVersion\StorageSense\Parameters\StoragePolicy";
    /// <summary>
    /// Ends in a backslash so that a profile name from FirewallProfiles can be appended directly.
    /// </summary>
    const string FirewallKey                 = @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\";
    /// <summary>
    /// A path under HKEY_LOCAL_MACHINE. AutoSignIn and SavedSignInPassword both read it.
    /// </summary>
    internal const string Winlogon           = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon";
    /// <summary>
    /// Ends in a backslash. StartupItems appends "Run", "Run32" or "StartupFolder" to pick the
    /// on/off flags for each source.
    /// </summary>
    internal const string ApprovedRoot       = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";

    // Windows writes its Upgrade Experience Indicators for the Windows 11 versions
    // it has looked at, with "Green" or "Red" and the reasons why not. Our own list
    // of names goes stale, so any newer key found on the PC is asked first.
    static readonly string[]   Win11Targets = new[] { "GE26H2", "GE25H2", "GE24H2", "NI23H2", "NI22H2", "CO21H2" };

    // When each Windows 11 version stops getting security updates.
    static readonly string[][] Win11End = new[] {
        // version, normal end (Pro), Enterprise/Education end
        new[] {"21H2",  "2023-10-10", "2024-10-08"},
        new[] {"22H2",  "2024-10-08", "2025-10-14"},
        new[] {"23H2",  "2025-11-11", "2026-11-10"},
        new[] {"24H2",  "2026-10-13", "2027-10-12"},
        new[] {"25H2",  "2027-10-12", "2028-10-10"},
        new[] {"26H1",  "2028-03-14", "2028-03-14"}
    };

    // Startup apps we recognise: pattern, name, description, and whether to keep it.
    static readonly string[][] Known = new[] {
        new[] {"SecurityHealth|Windows Security", "Windows Security", "The shield icon by the clock.", "keep"},
        new[] {"OneDrive", "Microsoft OneDrive", "Microsoft's online storage. Fine either way.", "either"},
        new[] {@"RtkAud|Realtek|RAVCpl|Waves MaxxAudio|Dolby", "Sound settings", "Settings for your speakers and headphones.", "keep"},
        new[] {@"SynTP|Synaptics|ETDCtrl|Elan Smart-Pad|PrecisionTouchpad", "Touchpad settings", "Makes your laptop's touchpad work the way you set it.", "keep"},
        new[] {"Dropbox", "Dropbox", "Keeps your files backed up to Dropbox.", "keep"},
        new[] {"GoogleDriveFS|Google Drive", "Google Drive", "Keeps your files backed up to Google Drive.", "keep"},
        new[] {"iCloud", "iCloud", "Keeps your photos in step with your iPhone.", "keep"},
        new[] {"LogiOptions|Logitech|LogiBolt", "Logitech settings", "Settings for your Logitech mouse or keyboard.", "keep"},
        new[] {@"Avast|\bAVG|Norton|McAfee|Bitdefender|\bESET|\begui|Kaspersky|\bavp\.exe|Malwarebytes|\bmbam|Sophos|TotalAV|Webroot", "Virus protection", "Your virus protection. Keep it.", "keep"},
        new[] {"Bluetooth|BTTray", "Bluetooth", "Connects your Bluetooth headphones and devices.", "keep"},
        new[] {"Spotify", "Spotify", "Music app. Opens itself every time.", "off"},
        new[] {@"\bSteam", "Steam", "Game store. Opens itself every time.", "off"},
        new[] {"Discord", "Discord", "Chat app. Opens itself every time.", "off"},
        new[] {"Teams|MSTeams", "Microsoft Teams", "Chat app. Opens itself every time.", "off"},
        new[] {"Skype", "Skype", "Calling app. Opens itself every time.", "off"},
        new[] {"WhatsApp", "WhatsApp", "Chat app. Opens itself every time.", "off"},
        new[] {"Messenger", "Messenger", "Chat app. Opens itself every time.", "off"},
        new[] {"EpicGamesLauncher|Epic Games", "Epic Games", "Game store. Opens itself every time.", "off"},
        new[] {"EADesktop|EA app|Origin", "EA app", "Game store. Opens itself every time.", "off"},
        new[] {@"Battle\.net", "Battle.net", "Game store. Opens itself every time.", "off"},
        new[] {"Ubisoft|Uplay", "Ubisoft Connect", "Game store. Opens itself every time.", "off"},
        new[] {"GalaxyClient|GOG Galaxy", "GOG Galaxy", "Game store. Opens itself every time.", "off"},
        new[] {"MicrosoftEdgeAutoLaunch", "Microsoft Edge", "Opens Edge quietly at start, so it is ready sooner.", "off"},
        new[] {"Opera Browser Assistant|browser_assistant", "Opera assistant", "A helper for the Opera browser. Not needed at start.", "off"},
        new[] {"Creative Cloud|CCXProcess|AdobeCollabSync", "Adobe Creative Cloud", "Adobe's app manager. Opens itself every time.", "off"},
        new[] {"CCleaner", "CCleaner", "Cleaner app. Opens itself every time.", "off"},
        new[] {"uTorrent|BitTorrent", "Torrent app", "Download app. Opens itself every time.", "off"},
        new[] {"Grammarly", "Grammarly", "Writing helper. Opens itself every time.", "off"},
        new[] {"HPPrinterControl|HP Smart", "HP Smart", "Printer app. Your printer works without it open.", "off"},
        new[] {"Cortana", "Cortana", "Microsoft's old assistant. Not needed at start.", "off"},
        new[] {"Zoom", "Zoom", "Video calls. Fine either way.", "either"},
        new[] {"Acrobat|AdobeARM", "Adobe Acrobat", "Checks for updates. It can check later.", "either"}
    };

    /// <summary>Runs every check in turn, reporting each one as it finishes.</summary>
    public static void RunAll(CheckProgress progress)
    {
        // Clearing the cache here makes each full run read the update history fresh. Because
        // "updates" comes before "windows" in Order, WindowsVersion then reuses this run's result
        // instead of querying again.
        updatesCache = null;
        for (int i = 0; i < Order.Length; i++)
        {
            // One stopwatch per check. It also times a check that throws, so every result carries
            // an "ms" value.
            var sw = Stopwatch.StartNew();
            Dictionary<string, object> f;
            // A failing check does not stop the run. It becomes an unknown result whose "error"
            // field holds the exception type and message, and the loop moves on.
            try { f = Run(Order[i]); }
            catch (Exception ex) { f = Result(Order[i], NameOf(Order[i]), "unknown", "We couldn't check this one"); f["error"] = ex.GetType().Name + ": " + ex.Message; }
            f["ms"] = sw.ElapsedMilliseconds;
            // i is zero-based and n is Order.Length (seventeen here), so the callback can show
            // progress as i + 1 of n.
            progress(i, Order.Length, f);
        }
    }

    /// <summary>Just one check again, for Try again.</summary>
    public static Dictionary<string, object> RunOne(string id)
    {
        // A fresh look at updates must not be answered from the remembered one.
        if (id == "updates") updatesCache = null;
        // Only "updates" clears the cache. A single "windows" check repeated later still reuses
        // the update result kept from the last full run or the last "updates" check.
        Dictionary<string, object> f;
        // An id that Run does not know throws ArgumentException. It is caught here and comes back
        // as an unknown result whose name is the id itself, because NameOf falls back to it.
        try { f = Run(id); }
        catch (Exception ex) { f = Result(id, NameOf(id), "unknown", "We couldn't check this one"); f["error"] = ex.GetType().Name + ": " + ex.Message; }
        return f;
    }

    /// <summary>
    /// The ids here, in Order and in NameOf must stay in step. An id missing from this switch
    /// throws, which both callers turn into an unknown result.
    /// </summary>
    static Dictionary<string, object> Run(string id)
    {
        switch (id)
        {
            case "security":   return Security();
            case "updates":    return Updates();
            case "remote":     return RemoteAccess();
            case "popups":     return Popups();
            case "extensions": return Extensions();
            case "search":     return Search();
            case "drive":      return Drive();
            case "space":      return Space();
            case "battery":    return Battery();
            case "devices":    return Devices();
            case "printers":   return Printers();
            case "startup":    return Startup();
            case "parts":      return Parts();
            case "windows":    return WindowsVersion();
            case "firewall":   return Firewall();
            case "signin":     return SignIn();
            case "win11":      return Windows11Ready();
            default:           throw new ArgumentException(id);
        }
    }

    /// <summary>The check's name in the app's own words, not the Windows term behind it.</summary>
    static string NameOf(string id)
    {
        // "windows" is the only name that depends on the machine. It reads the build number on
        // each call, so the result is "Windows 11" from build 22000 up.
        switch (id)
        {
            case "security": return "Windows Security";
            case "updates":  return "Windows updates";
            case "remote":   return "Remote access apps";
            case "popups":   return "Browser pop-ups";
            case "extensions": return "Browser extensions";
            case "search":   return "Homepage and search";
            case "drive":    return "Your drive";
            case "space":    return "Disk space";
            case "battery":  return "Battery";
            case "devices":  return "Devices";
            case "printers": return "Printers";
            case "startup":  return "Startup apps";
            case "parts":    return "The parts inside";
            case "windows":  return IsWindows11() ? "Windows 11" : "Windows 10";
            case "firewall": return "Firewall";
            case "signin":   return "Sign-in";
            case "win11":    return "Windows 11 upgrade";
            default:         return id;
        }
    }

    /// <summary>
    /// Every check starts from these four keys and adds its own fields afterwards. The state string
    /// drives how the result is shown, so checks stick to the same small set of states.
    /// </summary>
    static Dictionary<string, object> Result(string id, string name, string state, string note)
    {
        var r = new Dictionary<string, object>();
        r["id"] = id;
        r["name"] = name;
        r["state"] = state;
        r["note"] = note;
        return r;
    }

    // --- About this PC ---------------------------------------------------
    public static Dictionary<string, object> About()
    {
        // Built without Result, so it has no id, state or note. It is a summary of the PC, not a
        // check.
        var r = new Dictionary<string, object>();
        r["win"] = IsWindows11() ? "11" : "10";
        r["build"] = Build();
        r["edition"] = RegString(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "EditionID") ?? "";
        // The version name, such as 24H2.
        r["displayVersion"] = RegString(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion") ?? "";
        // "laptop" means only that WMI lists at least one battery. A desktop with a UPS battery
        // listed in WMI would also count.
        r["device"] = HasBattery() ? "laptop" : "desktop";
        return r;
    }

    // --- Anti-virus --------------------------------------------------------
    static Dictionary<string, object> Security()
    {
        // Each registered anti-virus product goes into exactly one of three lists: on and current,
        // on but out of date (the list named off), or not switched on (the list named none).
        var good = new List<string>();
        var off = new List<string>();
        var none = new List<string>();
        foreach (ManagementObject av in Wmi(@"root\SecurityCenter2", "SELECT displayName, productState FROM AntiVirusProduct"))
        {
            string name = Convert.ToString(av["displayName"]);
            uint state = Convert.ToUInt32(av["productState"]);
            // A worked example: state 0x61000 gives (0x61000 >> 12) & 0xF = 1, so it is on, and
            // (0x61000 >> 4) & 0xF = 0, so it is current. That product goes into good.
            bool turnedOn = ((state >> 12) & 0xF) == 0x1;       // switched on
            bool updated = ((state >> 4) & 0xF) == 0x0;         // definitions up to date
            if (turnedOn && updated) good.Add(name);
            else if (turnedOn) off.Add(name);
            else none.Add(name);
        }

        // Tamper protection is reported alongside, whatever the result.
        Dictionary<string, object> r;
        // Priority: any current product makes the result ok, then any out-of-date one, then any
        // switched-off one. With no products at all the result is unknown. The short note "On and
        // up to date" is used only when the built-in Defender product is among the good ones.
        if (good.Count > 0)
            r = Result("security", "Windows Security", "ok",
                       good.Contains("Windows Defender") || good.Any(n => n.StartsWith("Microsoft Defender"))
                           ? "On and up to date" : good[0] + " is on and up to date");
        else if (off.Count > 0) r = Result("security", "Windows Security", "look", off[0] + " is on, but it needs an update");
        else if (none.Count > 0) r = Result("security", "Windows Security", "look", "Virus protection is switched off");
        else r = Result("security", "Windows Security", "unknown", "We couldn't see your virus protection");
        // Lists every product in the order good, out of date, switched off.
        r["products"] = good.Concat(off).Concat(none).ToList();
        // True only when products were found and every one of them is switched off.
        r["off"] = (good.Count == 0 && off.Count == 0 && none.Count > 0);
        r["tamper"] = DefenderTamperProtected();
        return r;
    }

    /// <summary>True when Windows Security has tamper protection switched on.</summary>
    internal static bool DefenderTamperProtected()
    {
        // Reads only the first status instance. A missing namespace, an access error or no
        // instance at all gives false.
        try
        {
            foreach (ManagementObject m in Wmi(@"root\Microsoft\Windows\Defender", "SELECT IsTamperProtected FROM MSFT_MpComputerStatus"))
                return Convert.ToBoolean(m["IsTamperProtected"]);
        }
        catch { }
        return false;
    }

    // --- Windows updates ----------------------------------------------------
    static Dictionary<string, object> Updates()
    {
        // Returns the very same dictionary object, so anything that changes it changes what later
        // callers see.
        if (updatesCache != null) return updatesCache;
        DateTime last = DateTime.MinValue;
        // Only the newest hotfix date matters. InstalledOn comes in several formats, which
        // HotfixDate sorts out, and unreadable dates come back as MinValue, so they never win.
        foreach (ManagementObject h in Wmi(@"root\cimv2", "SELECT HotFixID, InstalledOn FROM Win32_QuickFixEngineering"))
        {
            DateTime d = HotfixDate(Convert.ToString(h["InstalledOn"]));
            // Dates more than a day in the future are ignored, so one bad clock entry cannot make
            // the PC look freshly updated.
            if (d > last && d <= DateTime.Now.AddDays(1)) last = d;
        }

        // Windows updates that failed to install in the last 30 days. If the
        // update service cannot be asked, this simply stays at nought.
        int failed = 0;
        // Asks the Windows Update agent through COM with late binding. A missing ProgID, a COM
        // error or an unexpected member type all land in the empty catch and leave failed at 0.
        try
        {
            Type t = Type.GetTypeFromProgID("Microsoft.Update.Session");
            dynamic session = Activator.CreateInstance(t);
            dynamic searcher = session.CreateUpdateSearcher();
            int total = searcher.GetTotalHistoryCount();
            if (total > 0)
            {
                // Reads at most 200 history entries starting from index 0, however long the
                // history is.
                foreach (dynamic entry in searcher.QueryHistory(0, Math.Min(total, 200)))
                {
                    int op = (int)entry.Operation;          // 1 install, 2 uninstall
                    int result = (int)entry.ResultCode;     // 4 failed, 5 aborted
                    string title = Convert.ToString(entry.Title) ?? "";
                    DateTime when = ((DateTime)entry.Date).ToLocalTime();
                    // Counts only install operations with result 4, under 30 days old, whose title
                    // passes WindowsUpdateTitle. For example, three such failed cumulative updates
                    // give failed = 3, enough for the look state below.
                    if (op == 1 && result == 4 && (DateTime.Now - when).TotalDays < 30 && WindowsUpdateTitle(title))
                        failed++;
                }
            }
        }
        catch { }

        // The key's presence alone marks a pending restart. Its values are not read.
        bool restart = KeyExists(Registry.LocalMachine,  @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired");

        Dictionary<string, object> r;
        // When no hotfix date could be read, the result is unknown and has no lastInstalled or
        // daysSince keys. WindowsVersion relies on that key being absent.
        if (last == DateTime.MinValue)
            r = Result("updates", "Windows updates", "unknown", "We couldn't see when Windows last updated");
        else
        {
            // Days are counted between calendar dates, not exact times. Priority: over 60 days
            // stale beats a waiting restart, which beats three or more failures. For example, a
            // last update 70 days ago gives "No Windows updates for 2 months".
            int days = (int)(DateTime.Now.Date - last.Date).TotalDays;
            if (days > 60) r = Result("updates", "Windows updates", "look", "No Windows updates for " + Span(days));
            else if (restart) r = Result("updates", "Windows updates", "look", "A restart will finish installing updates");
            else if (failed >= 3) r = Result("updates", "Windows updates", "look", "Some updates didn't install this month");
            else r = Result("updates", "Windows updates", "ok", "Last Windows update " + Ago(last));
            // Written as yyyy-MM-dd so WindowsVersion can parse it back with the invariant
            // culture.
            r["lastInstalled"] = last.ToString("yyyy-MM-dd");
            r["daysSince"] = days;
        }
        r["restartWaiting"] = restart;
        r["failedRecent"] = failed;
        // Unknown results are cached too, so a run that could not read the history does not try
        // again for the Windows version check.
        updatesCache = r;
        return r;
    }

    /// <summary>A number of days as months or years, in plain words.</summary>
    static string Span(int days)
    {
        // Under a year the count is rounded to months of 30.4 days: 70 days gives 2.3, shown as "2
        // months". Updates only calls this above 60 days, and 61 / 30.4 already rounds to 2, so "a
        // month" does not come up there.
        if (days < 365)
        {
            int months = (int)Math.Round(days / 30.4);
            return months > 1 ? months + " months" : "a month";
        }
        // Years use 365.25 days, and a remainder of three quarters or more rounds up. 700 days is
        // 1.92 years, so "almost 2 years". 400 days gives "over a year". 800 days gives "over 2
        // years".
        double years = days / 365.25;
        int whole = (int)Math.Floor(years);
        if (years - whole >= 0.75) return "almost " + (whole + 1) + " years";
        return whole == 1 ? "over a year" : "over " + whole + " years";
    }

    /// <summary>
    /// True for an update to Windows itself, not for virus definitions or .NET.
    /// </summary>
    static bool WindowsUpdateTitle(string title)
    {
        // A title must match one of the Windows update kinds and none of the excluded words. For
        // example, a cumulative update for .NET Framework matches the first pattern but is dropped
        // by the second.
        return Regex.IsMatch(title, "Cumulative Update|Feature update|Servicing Stack|Security Update for Windows|Windows 1[01].*Version", RegexOptions.IgnoreCase)
               && !Regex.IsMatch(title, "Security Intelligence|Defender Antivirus|\\.NET", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Returns MinValue for anything unreadable. Updates treats MinValue as no date because it is
    /// never greater than the running maximum.
    /// </summary>
    static DateTime HotfixDate(string s)
    {
        if (string.IsNullOrEmpty(s)) return DateTime.MinValue;
        DateTime d;
        // The exact formats are tried in order, so a date whose day and month are both 12 or less
        // is read month first.
        if (DateTime.TryParseExact(s, new[] { "M/d/yyyy", "MM/dd/yyyy", "yyyyMMdd", "d/M/yyyy" },
                                   CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return d;
        // Newer PCs give a Windows file time in hex
        long ft;
        // A value that none of the exact formats fit is tried as a hexadecimal file time.
        if (long.TryParse(s, NumberStyles.HexNumber, null, out ft))
        {
            // FromFileTime throws for values out of range. The catch lets the culture-dependent
            // parse below have a try.
            try { return DateTime.FromFileTime(ft); } catch { }
        }
        if (!DateTime.TryParse(s, out d)) return DateTime.MinValue;
        return d;
    }

    /// <summary>
    /// An "installed" entry carries the uninstall command. A "running" entry carries the executable
    /// path, which stays null when the process module could not be read.
    /// </summary>
    internal class RemoteEntry { public string App, Kind, Uninstall, Exe; }

    /// <summary>Every remote access app found: installed ones first, then any
    /// running one that has no installed entry.</summary>
    internal static List<RemoteEntry> RemoteEntries()
    {
        var r = new List<RemoteEntry>();

        // Both the 64-bit and the 32-bit view of the registry, for the machine and the user.
        const string un = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        // Four registry views are searched (machine and user, 64-bit and 32-bit), because an
        // installer may register in any of them.
        foreach (var hiveRoot in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using (var root = RegistryKey.OpenBaseKey(hiveRoot, view))
                    using (var key = root.OpenSubKey(un))
                    {
                        // continue inside the using blocks still disposes the opened keys before
                        // the next view.
                        if (key == null) continue;
                        foreach (string sub in key.GetSubKeyNames())
                        {
                            using (var k = key.OpenSubKey(sub))
                            {
                                string name = k == null ? null : k.GetValue("DisplayName") as string;
                                if (string.IsNullOrEmpty(name)) continue;
                                // Each installed program name is tested against every pattern. An
                                // app gets at most one installed entry, and the first uninstall
                                // string found is the one kept.
                                foreach (var app in RemoteApps)
                                    if (Regex.IsMatch(name, app[1], RegexOptions.IgnoreCase)
                                        && !r.Any(e => e.App == app[0] && e.Kind == "installed"))
                                        r.Add(new RemoteEntry
                                        {
                                            App = app[0],
                                            Kind = "installed",
                                            Uninstall = k.GetValue("UninstallString") as string
                                        });
                            }
                        }
                    }
                }
                catch { }
            }

        // Running copies that were never installed, such as a downloaded one opened straight away.
        foreach (var p in Process.GetProcesses())
        {
            // Process names have no spaces, so spaces are removed from the patterns. For example,
            // "screenconnect|connectwise control" becomes "screenconnect|connectwisecontrol".
            string pn = p.ProcessName;
            foreach (var app in RemoteApps)
                if (Regex.IsMatch(pn, app[1].Replace(" ", ""), RegexOptions.IgnoreCase)
                    && !r.Any(e => e.App == app[0]))
                {
                    string exe = null;
                    // MainModule can throw for processes of another user or another bitness. The
                    // entry is still added with a null path.
                    try { exe = p.MainModule.FileName; } catch { }
                    r.Add(new RemoteEntry { App = app[0], Kind = "running", Exe = exe });
                }
        }

        return r;
    }

    /// <summary>True when a program lives under the person's own user folder.</summary>
    internal static bool InUserFolder(string exe)
    {
        // The trailing backslash stops a profile folder from matching a longer sibling. For
        // example, a profile "C:\Users\a" does not match a program under "C:\Users\ab".
        if (string.IsNullOrEmpty(exe)) return false;
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
                          .TrimEnd('\\') + "\\";
        return exe.StartsWith(home, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The name and pattern for one remote access app.</summary>
    internal static string[] RemoteAppPattern(string app)
    {
        // The display name must match exactly, including case. Returns null when the name is not
        // in RemoteApps.
        return RemoteApps.FirstOrDefault(r => r[0] == app);
    }

    /// <summary>Remote apps with a visible window, so it is obvious which one is live.</summary>
    internal static List<string> OpenRemoteApps()
    {
        var open = new List<string>();
        // Only processes in this session with a main window count. This separates an app someone
        // is looking at from a background service.
        int sess = Process.GetCurrentProcess().SessionId;
        foreach (var p in Process.GetProcesses())
        {
            try
            {
                // Reading SessionId or MainWindowHandle can throw for protected processes. The
                // catch skips just that process, and finally disposes it either way.
                if (p.SessionId != sess || p.MainWindowHandle == IntPtr.Zero) continue;
                foreach (var app in RemoteApps)
                    if (Regex.IsMatch(p.ProcessName, app[1].Replace(" ", ""), RegexOptions.IgnoreCase)
                        && !open.Contains(app[0]))
                        open.Add(app[0]);
            }
            catch { }
            finally { p.Dispose(); }
        }
        return open;
    }

    static Dictionary<string, object> RemoteAccess()
    {
        // found comes from both the installed and the running entries. Every open app is also
        // picked up as running there, so an empty found means open is empty too.
        var entries = RemoteEntries();
        var found = entries.Select(e => e.App).Distinct().ToList();
        var open = OpenRemoteApps();

        Dictionary<string, object> r;
        // Priority of the note: nothing found is ok. Then open apps are named, then found ones.
        // Every case except the first is look.
        if (found.Count == 0) r = Result("remote", "Remote access apps", "ok", "None found");
        else if (open.Count == 1) r = Result("remote", "Remote access apps", "look", open[0] + " is open on this PC right now");
        else if (open.Count > 1) r = Result("remote", "Remote access apps", "look", open.Count + " remote access apps are open right now");
        else if (found.Count == 1) r = Result("remote", "Remote access apps", "look", found[0] + " is on this PC");
        else r = Result("remote", "Remote access apps", "look", found.Count + " remote access apps are on this PC");
        r["apps"] = found;
        r["open"] = open;
        // Which of them is RUNNING - the one that needs switching off first.
        var running = new List<string>();
        // A separate scan, so running also lists apps that have an installed entry. RemoteEntries
        // leaves those out of its own running pass.
        foreach (var p in Process.GetProcesses())
        {
            try
            {
                foreach (var app in RemoteApps)
                    if (Regex.IsMatch(p.ProcessName, app[1].Replace(" ", ""), RegexOptions.IgnoreCase)
                        && !running.Contains(app[0])) running.Add(app[0]);
            }
            catch { }
            finally { p.Dispose(); }
        }
        r["running"] = running;
        r["installed"] = entries.Where(e => e.Kind == "installed").Select(e => e.App).Distinct().ToList();
        // Exactly one row per distinct app. The installed record is preferred. First cannot fail
        // here because every name in found came from entries.
        r["entries"] = found.Select(a =>
        {
            var e = entries.FirstOrDefault(x => x.App == a && x.Kind == "installed")
                 ?? entries.First(x => x.App == a);
            var it = new Dictionary<string, object>();
            it["app"] = a;
            it["kind"] = e.Kind;
            it["open"] = open.Contains(a);
            // fix means the app can be dealt with directly: an installed app needs an uninstall
            // command, and a running copy must sit under the user's own profile.
            it["fix"] = e.Kind == "installed" ? !string.IsNullOrEmpty(e.Uninstall) : InUserFolder(e.Exe);
            // The folder a running copy sits in, to help the person find it.
            if (e.Kind == "running" && e.Exe != null)
                it["folder"] = Path.GetFileName(Path.GetDirectoryName(e.Exe));
            return it;
        }).ToList();
        return r;
    }

    // --- Browser pop-ups and extensions -----------------------------------
    //
    // Read from each Chrome, Edge and Brave profile's own settings files.

    class Profile
    {
        /// <summary>
        /// Prefs and Secure are the parsed "Preferences" and "Secure Preferences" files. Secure can
        /// be null, but a profile is kept only when Prefs parsed.
        /// </summary>
        public string Browser, Exe, Name, Dir;
        public Dictionary<string, object> Prefs, Secure;
    }

    /// <summary>
    /// Looks in three browsers' user data folders under local AppData. Only folders named "Default"
    /// or starting "Profile " that hold a Preferences file count as profiles.
    /// </summary>
    static List<Profile> Profiles()
    {
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var found = new List<Profile>();
        foreach (var b in new[] {
            new[] { "Chrome", "chrome.exe", Path.Combine(local, @"Google\Chrome\User Data") },
            new[] { "Edge", "msedge.exe", Path.Combine(local, @"Microsoft\Edge\User Data") },
            new[] { "Brave", "brave.exe", Path.Combine(local, @"BraveSoftware\Brave-Browser\User Data") }
        })
        {
            if (!Directory.Exists(b[2])) continue;
            foreach (string d in Directory.GetDirectories(b[2]))
            {
                string n = Path.GetFileName(d);
                if (n != "Default" && !n.StartsWith("Profile ")) continue;
                string p = Path.Combine(d, "Preferences");
                if (!File.Exists(p)) continue;
                var profile = new Profile { Browser = b[0], Exe = b[1], Name = n, Dir = d };
                profile.Prefs = ReadJson(p);
                profile.Secure = ReadJson(Path.Combine(d, "Secure Preferences"));
                if (profile.Prefs != null) found.Add(profile);
            }
        }
        return found;
    }

    static Dictionary<string, object> Popups()
    {
        var profiles = Profiles();
        // With no readable profile the check does not apply, so it returns na instead of ok.
        if (profiles.Count == 0) return Result("popups", "Browser pop-ups", "na", "No Chrome or Edge on this PC");

        var sites = new List<Dictionary<string, object>>();
        foreach (var pr in profiles)
        {
            // Each key under the notifications exceptions is a site pattern. Only rules whose
            // setting is 1 are counted. A profile with no such section is skipped.
            var notif = Lookup(pr.Prefs, "profile", "content_settings", "exceptions", "notifications") as Dictionary<string, object>;
            if (notif == null) continue;
            foreach (var kv in notif)
            {
                var rule = kv.Value as Dictionary<string, object>;
                if (rule == null || !rule.ContainsKey("setting") || Convert.ToInt32(rule["setting"]) != 1) continue;
                // Rules that are not for an http or https site give null from SiteName and are
                // left out.
                string site = SiteName(kv.Key);
                if (site == null) continue;
                var entry = new Dictionary<string, object>();
                entry["site"] = site;
                entry["browser"] = pr.Browser;
                // "known" is added only when true. The counts and the ordering below test whether
                // the key is present, not its value.
                if (WellKnownSite(site)) entry["known"] = true;
                sites.Add(entry);
            }
        }

        // Sites are counted once per profile. The same site allowed in two browsers counts twice.
        int odd = sites.Count(s => !s.ContainsKey("known"));
        string firstKnown = sites.Where(s => s.ContainsKey("known")).Select(s => Convert.ToString(s["site"])).FirstOrDefault();

        Dictionary<string, object> r;
        // With no unknown sites the result is ok. The note names the single site when every
        // allowed entry is the same site, otherwise the first known one as an example.
        if (sites.Count == 0) r = Result("popups", "Browser pop-ups", "ok", "No websites can send you pop-ups");
        else if (odd == 0)
            r = Result("popups", "Browser pop-ups", "ok",
                       sites.Select(s => s["site"]).Distinct().Count() == 1
                       ? "Only " + firstKnown + ", which you allowed"
                       : "Only well-known sites you allowed, like " + firstKnown);
        else if (odd == 1) r = Result("popups", "Browser pop-ups", "look", "1 website can send you pop-up messages");
        else r = Result("popups", "Browser pop-ups", "look", odd + " websites can send you pop-up messages");
        // Sites the person did not obviously ask for come first in the list.
        r["sites"] = sites.OrderBy(s => s.ContainsKey("known") ? 1 : 0).ToList();
        // Lists the browsers that had a readable profile, whether or not they allowed any site.
        r["browsers"] = profiles.Select(p => p.Browser).Distinct().ToList();
        return r;
    }

    /// <summary>A website people allow on purpose - mail, chat and the big social sites.</summary>
    internal static bool WellKnownSite(string site)
    {
        // Lowercased first so that matching ignores case. A null site becomes an empty string,
        // which matches nothing.
        string s = (site ?? "").ToLowerInvariant();
        // The dot before the domain makes "m.youtube.com" known but stops a host that merely ends
        // in the same letters, such as one ending "notyoutube.com".
        return KnownSites.Contains(s) || KnownDomains.Any(d => s == d || s.EndsWith("." + d));
    }

    /// <summary>The website out of a "[*.]host:443,*" pattern; null for a system rule.</summary>
    static string SiteName(string pattern)
    {
        // Only the first comma-separated part is used. The "[*.]" wildcard is removed so the rest
        // parses as an absolute URI. A pattern without a scheme reads "host:port" as a scheme and
        // is dropped by the scheme test.
        string first = pattern.Split(',')[0].Trim();
        Uri u;
        if (!Uri.TryCreate(first.Replace("[*.]", ""), UriKind.Absolute, out u)) return null;
        if (u.Scheme != "https" && u.Scheme != "http") return null;
        return u.Host.StartsWith("www.") ? u.Host.Substring(4) : u.Host;
    }

    /// <summary>Extensions, and which of them were added without going through
    /// the browser's store.</summary>
    static Dictionary<string, object> Extensions()
    {
        var profiles = Profiles();
        if (profiles.Count == 0) return Result("extensions", "Browser extensions", "na", "No Chrome or Edge on this PC");

        var found = new List<Dictionary<string, object>>();
        int flagged = 0;
        foreach (var pr in profiles)
        {
            // The extension settings from both files go into one map. An id found in Secure
            // Preferences replaces the entry from Preferences.
            var all = new Dictionary<string, object>();
            foreach (var prefs in new object[] {
                Lookup(pr.Prefs, "extensions", "settings"),
                Lookup(pr.Secure, "extensions", "settings") })
            {
                var d = prefs as Dictionary<string, object>;
                if (d != null) foreach (var kv in d) all[kv.Key] = kv.Value;
            }

            foreach (var kv in all)
            {
                var ext = kv.Value as Dictionary<string, object>;
                if (ext == null) continue;
                // A missing location reads as 0, which the next lines skip along with built-in
                // ones.
                int location = ext.ContainsKey("location") ? Convert.ToInt32(ext["location"]) : 0;
                if (location == 5 || location == 10) continue;   // built into the browser
                if (location == 0) continue;
                if (ext.ContainsKey("was_installed_by_default") && Convert.ToBoolean(ext["was_installed_by_default"])) continue;

                // disable_reasons counts as off unless IsEmpty says it is empty (null, an empty
                // collection or the number 0). A state of 0 also means off.
                bool off = ext.ContainsKey("disable_reasons") && !IsEmpty(ext["disable_reasons"]);
                if (ext.ContainsKey("state") && Convert.ToInt32(ext["state"]) == 0) off = true;
                string name = ExtensionName(pr, kv.Key, ext);
                // An extension whose name is still a message placeholder after ExtensionName is
                // left out of the list and the counts.
                if (name == null) continue;

                string how;
                // location: 1 store, 2 commandline, 3 external_file, 4 unpacked,
                // 5 component, 6 external_policy, 7 external_policy_download,
                // 8 from_bookmark, 9 external_component.
                switch (location)
                {
                    case 1:  how = "store"; break;
                    case 2: case 3: case 6: how = "program"; break;
                    case 4: case 8:    how = "folder"; break;
                    case 7: case 9:    how = "policy"; break;
                    default: how = "other"; break;
                }
                // A policy-pushed extension is normal in a managed browser, so it is
                // only flagged on a PC which is not on a domain.
                bool flag = !off && (how == "program" || how == "folder"
                              || (how == "policy" && !OnADomain()));
                if (flag) flagged++;

                var e = new Dictionary<string, object>();
                e["name"] = name;
                e["browser"] = pr.Browser;
                e["how"] = how;
                e["on"] = !off;
                e["flag"] = flag;
                found.Add(e);
            }
        }

        // Counts switched-on extensions, flagged or not, for the ok notes.
        int on = found.Count(x => (bool)x["on"]);
        Dictionary<string, object> r;
        // Any flagged extension makes the result look, whatever the other counts are.
        if (flagged == 1) r = Result("extensions", "Browser extensions", "look", "1 extension was added outside the browser's store");
        else if (flagged > 1) r = Result("extensions", "Browser extensions", "look", flagged + " extensions were added outside the browser's store");
        else if (on == 0) r = Result("extensions", "Browser extensions", "ok", "No extensions");
        else r = Result("extensions", "Browser extensions", "ok",
                        on == 1 ? "1 extension, from the browser's store" : on + " extensions, all from the browser's store");
        r["extensions"] = found;
        return r;
    }

    /// <summary>An extension's real name. In the settings file it can be an
    /// unresolved __MSG_x__ key, in which case the name is read from the
    /// extension's own language files.</summary>
    static string ExtensionName(Profile p, string id, Dictionary<string, object> e)
    {
        // The manifest name copied into the settings file is tried first. The disk is read only
        // when it is missing or a placeholder.
        string name = Lookup(e, "manifest", "name") as string;
        if (name == null || name.StartsWith("__MSG_"))
        {
            string dir = Path.Combine(Path.Combine(p.Dir, "Extensions"), id);
            if (Directory.Exists(dir))
            {
                // When several version folders exist, it takes the one whose name sorts last as
                // text.
                string ver = Directory.GetDirectories(dir).OrderByDescending(d => d).FirstOrDefault();
                if (ver != null)
                {
                    var man = ReadJson(Path.Combine(ver, "manifest.json"));
                    string real = man != null && man.ContainsKey("name") ? man["name"] as string : null;
                    if (real != null && real.StartsWith("__MSG_"))
                    {
                        // For example, "__MSG_appName__" loses its first six characters and its
                        // trailing underscores, leaving the key "appName".
                        string key = real.Substring(6).TrimEnd('_');
                        string locale = man.ContainsKey("default_locale") ? man["default_locale"] as string : "en";
                        // English locales are tried before the manifest's default locale. A
                        // missing default_locale makes the last try "en" again.
                        foreach (string l in new[] { "en", "en_US", "en_GB", locale })
                        {
                            var loc = ReadJson(Path.Combine(Path.Combine(Path.Combine(ver, "_locales"), l ?? "en"), "messages.json"));
                            if (loc == null) continue;
                            foreach (var kv in loc)
                                if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase))
                                {
                                    // Message keys are matched ignoring case. The "message" field
                                    // of the first match replaces real, and becomes null if that
                                    // field is missing.
                                    real = Lookup(kv.Value, "message") as string;
                                    break;
                                }
                            if (real != null && !real.StartsWith("__MSG_")) break;
                        }
                    }
                    if (real != null && !real.StartsWith("__MSG_")) name = real;
                }
            }
        }
        // null is returned both when no name exists and when the name is still a placeholder, and
        // the caller skips both.
        return name != null && name.StartsWith("__MSG_") ? null : name;
    }

    // --- Homepage and search -----------------------------------------------
    static Dictionary<string, object> Search()
    {
        var profiles = Profiles();
        if (profiles.Count == 0) return Result("search", "Homepage and search", "na", "No Chrome or Edge on this PC");

        var odd = new List<Dictionary<string, object>>();
        string engine = null;
        foreach (var pr in profiles)
        {
            // The default search URL template. A missing template leaves host null, and the
            // browser's own default name is assumed.
            string url = Lookup(pr.Prefs, "default_search_provider_data", "template_url_data", "url") as string;
            string host = null;
            if (url != null)
            {
                Uri u;
                // The template placeholders are replaced with concrete text so the template parses
                // as a URI and its host can be read.
                string concrete = url.Replace("{searchTerms}", "x").Replace("{google:baseURL}", "https://www.google.com/");
                if (Uri.TryCreate(concrete, UriKind.Absolute, out u)) host = u.Host;
            }
            string name = host == null ? (pr.Browser == "Edge" ? "Bing" : (pr.Browser == "Brave" ? "Brave Search" : "Google"))
                                       : Friendly(host);
            // The ok note names the first profile's engine only. Later profiles can differ without
            // changing it.
            if (engine == null) engine = name;

            // A host is unusual when it contains none of the KnownSearch fragments as a substring.
            // Profiles with no template are never unusual.
            if (host != null && !KnownSearch.Any(k => host.Contains(k)))
            {
                var e = new Dictionary<string, object>();
                e["browser"] = pr.Browser;
                e["engine"] = host;
                odd.Add(e);
            }
        }

        Dictionary<string, object> r;
        // Only the first unusual profile is named in the note. The full list goes in "odd".
        if (odd.Count > 0)
            r = Result("search", "Homepage and search", "look",
                       odd[0]["browser"] + " searches with " + odd[0]["engine"]);
        else r = Result("search", "Homepage and search", "ok", "Searches with " + engine);
        r["odd"] = odd;
        return r;
    }

    static string Friendly(string host)
    {
        if (host.Contains("google.")) return "Google";
        if (host.Contains("bing.com")) return "Bing";
        if (host.Contains("duckduckgo")) return "DuckDuckGo";
        if (host.Contains("yahoo.")) return "Yahoo";
        if (host.Contains("ecosia")) return "Ecosia";
        if (host.Contains("brave.com")) return "Brave Search";
        return host.StartsWith("www.") ? host.Substring(4) : host;
    }

    // --- The drive's own health ---------------------------------------------
    static Dictionary<string, object> Drive()
    {
        // SystemDiskNumber returns 0 when it cannot tell, so disk 0 is then marked as the system
        // disk.
        int sysNo = SystemDiskNumber();
        var disks = new List<Dictionary<string, object>>();
        string worst = "ok";
        foreach (ManagementObject p in Wmi("root\\Microsoft\\Windows\\Storage", "SELECT DeviceId, FriendlyName, MediaType, HealthStatus, BusType, Size FROM MSFT_PhysicalDisk"))
        {
            int bus = Convert.ToInt32(p["BusType"]);
            if (bus == 7) continue;                     // a USB stick is not the PC's drive
            int health = Convert.ToInt32(p["HealthStatus"]);
            var d = new Dictionary<string, object>();
            d["name"] = Convert.ToString(p["FriendlyName"]);
            // The system disk is found by comparing the WMI DeviceId string with the disk number
            // written as text.
            d["system"] = (Convert.ToString(p["DeviceId"]) == sysNo.ToString());
            d["type"] = MediaType(Convert.ToInt32(p["MediaType"]));
            d["health"] = health == 2 ? "unhealthy" : health == 1 ? "warning" : health == 0 ? "healthy" : "unknown";
            // Decimal gigabytes from the byte size, so a disk of 512,110,190,592 bytes shows as
            // 512.
            d["gb"] = Math.Round(Convert.ToDouble(p["Size"]) / 1e9);
            disks.Add(d);
            // A warning and an unhealthy status both give the soon state. Health values outside 0
            // to 2 are shown as unknown but do not change the result.
            if (health == 2 || health == 1) worst = "soon";
        }
        // No disks besides skipped USB ones, or an empty WMI answer, gives unknown rather than
        // healthy.
        if (disks.Count == 0) return Result("drive", "Your drive", "unknown", "We couldn't see your drive's health");
        Dictionary<string, object> r = worst == "soon"
            ? Result("drive", "Your drive", "soon", "Your drive is showing early signs of wear")
            : Result("drive", "Your drive", "ok", disks.Count > 1 ? "All " + disks.Count + " drives are healthy" : "Healthy");
        r["disks"] = disks;
        return r;
    }

    static string MediaType(int t)
    {
        if (t == 4) return "ssd";     // SSD
        if (t == 3) return "spinning";  // HDD
        if (t == 5) return "scm";     // storage class memory
        return "unknown";
    }

    static int SystemDiskNumber()
    {
        try
        {
            // The letter of the system folder's root, such as "C" from "C:\". The first partition
            // with that letter gives the disk number.
            string drive = Path.GetPathRoot(Environment.SystemDirectory).Substring(0, 1);
            foreach (ManagementObject part in Wmi("root\\Microsoft\\Windows\\Storage",
                "SELECT DiskNumber FROM MSFT_Partition WHERE DriveLetter = '" + drive + "'"))
                return Convert.ToInt32(part["DiskNumber"]);
        }
        catch { }
        return 0;
    }

    // --- Space on the drive --------------------------------------------------
    static Dictionary<string, object> Space()
    {
        // Measures only the drive that holds the system folder. AvailableFreeSpace is the space
        // this user may use.
        var drive = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory));
        double freeGb = drive.AvailableFreeSpace / 1e9;
        double totalGb = drive.TotalSize / 1e9;

        string nice = Gb(freeGb) + " free of " + Gb(totalGb);
        Dictionary<string, object> r;
        // Thresholds: under 3 GB free is soon. Under 10 GB or under 8 percent is look. For
        // example, 30 GB free of 500 is 6 percent, so look, while 50 of 500 is ok.
        if (freeGb < 3) r = Result("space", "Disk space", "soon", "Almost full: " + nice);
        else if (freeGb < 10 || freeGb / totalGb < 0.08) r = Result("space", "Disk space", "look", "Running low: " + nice);
        else r = Result("space", "Disk space", "ok", nice);
        r["freeGb"] = Math.Round(freeGb, 1);
        r["totalGb"] = Math.Round(totalGb);
        bool more;
        // The temp scan stops after 800 ms. tempMore tells the caller that the size is only a
        // lower bound.
        r["tempGb"] = Math.Round(TempBytes(800, out more) / 1e9, 1);
        r["tempMore"] = more;
        r["binGb"] = Math.Round(RecycleBinBytes() / 1e9, 1);
        int sense;
        // senseOn and binDays come from one registry read. binDays stays 30 when nothing is set.
        r["senseOn"] = StorageSense(out sense);
        r["binDays"] = sense;
        r["senseBlocked"] = StorageSenseBlocked();
        return r;
    }

    /// <summary>The temp folder, if there is one to read at all.</summary>
    internal static string TempDir()
    {
        // Only a folder under the person's own local AppData is accepted, because %TEMP% can be set to anything.
        string dir = Path.GetFullPath(Path.GetTempPath()).TrimEnd('\\');
        // Both folder paths lose their trailing backslash, so the prefix test below adds exactly
        // one.
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).TrimEnd('\\');
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData).TrimEnd('\\');
        // A bare "C:" is not a user folder.
        if (home.Length < 4 || !dir.StartsWith(local + "\\", StringComparison.OrdinalIgnoreCase)) return null;
        // The folder itself, or the one above it, must be named "Temp".
        if (!Path.GetFileName(dir).Equals("Temp", StringComparison.OrdinalIgnoreCase)
            && !Path.GetFileName(Path.GetDirectoryName(dir)).Equals("Temp", StringComparison.OrdinalIgnoreCase)) return null;
        // For example, "...\AppData\Local\Temp" and "...\AppData\Local\Temp\2" are accepted, while
        // a temp path on another drive returns null. The folder must also exist.
        return Directory.Exists(dir) ? dir : null;
    }

    /// <summary>True when a file was neither written nor created in the last week.</summary>
    internal static bool OldTempFile(FileInfo i)
    {
        // A file counts as old only when both its write time and its creation time are more than
        // seven days back. A file copied in recently with an old write time stays.
        var cut = DateTime.Now.AddDays(-7);
        return i.LastWriteTime < cut && i.CreationTime < cut;
    }

    /// <summary>
    /// The size of the old files in the temp folder, stopping after the given time;
    /// more is set when it had to stop early.
    /// </summary>
    internal static long TempBytes(int ms, out bool more)
    {
        // A null TempDir returns 0 with more left false, the same as an empty folder.
        more = false;
        string dir = TempDir();
        if (dir == null) return 0;
        long total = 0;
        var clock = Stopwatch.StartNew();
        try
        {
            foreach (string f in SafeFiles(dir))
            {
                // The clock is checked before each file, so the limit can be passed by at most one
                // file's read.
                if (clock.ElapsedMilliseconds > ms) { more = true; break; }
                try { var i = new FileInfo(f); if (OldTempFile(i)) total += i.Length; }
                catch { }    // in use, gone already, or access denied
            }
        }
        catch { }
        return total;
    }

    /// <summary>
    /// Every file under a folder, read as needed, without stopping when one folder cannot be read.
    /// </summary>
    internal static IEnumerable<string> SafeFiles(string dir)
    {
        // Files are listed one folder at a time. An unreadable folder is skipped, not fatal, and
        // nothing is read until the caller enumerates.
        foreach (string subDir in SafeDirs(dir, true))
        {
            string[] files = new string[0];
            try { files = Directory.GetFiles(subDir); }
            catch { continue; }
            foreach (string f in files) yield return f;
        }
    }

    /// <summary>Every folder under one, skipping a junction point so a folder
    /// cannot lead somewhere this was never meant to read.</summary>
    internal static IEnumerable<string> SafeDirs(string dir, bool withRoot)
    {
        // An explicit stack gives depth-first order without recursion. withRoot false leaves the
        // starting folder itself out of the results but still scans below it.
        var toScan = new Stack<string>();
        toScan.Push(dir);
        while (toScan.Count > 0)
        {
            string d = toScan.Pop();
            if (withRoot || d != dir) yield return d;
            string[] dirs = new string[0];
            try { dirs = Directory.GetDirectories(d); }
            catch { continue; }
            foreach (string sub in dirs)
            {
                // Any reparse point is skipped, and so is any folder whose attributes cannot be
                // read, so neither gets scanned.
                try { if ((File.GetAttributes(sub) & FileAttributes.ReparsePoint) != 0) continue; }
                catch { continue; }
                toScan.Push(sub);
            }
        }
    }

    /// <summary>
    /// Must match the native layout. cbSize is set from Marshal.SizeOf before the call so the shell
    /// knows which form of the struct it was given.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct SHQUERYRBINFO { public int cbSize; public long i64Size; public long i64NumItems; }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SHQueryRecycleBin(string root, ref SHQUERYRBINFO info);

    /// <summary>
    /// The size of the recycle bin on all drives, as Windows reports it.
    /// </summary>
    internal static long RecycleBinBytes()
    {
        try
        {
            var info = new SHQUERYRBINFO();
            info.cbSize = Marshal.SizeOf(typeof(SHQUERYRBINFO));
            // A null root asks about all drives. Any nonzero HRESULT, or a failure to load the
            // function, gives 0 bytes.
            return SHQueryRecycleBin(null, ref info) == 0 ? info.i64Size : 0;
        }
        catch { return 0; }
    }

    /// <summary>Whether Storage Sense will clear things on its own, and how soon.</summary>
    internal static bool StorageSense(out int binDays)
    {
        // binDays keeps 30 unless a DWORD is stored. Both a missing key and a missing switch value
        // fall back to the Windows default from SenseOnByDefault.
        binDays = 30;                                  // the default
        bool defaultOn = SenseOnByDefault();           // the result when nothing has been set at all
        try
        {
            using (var k = Registry.CurrentUser.OpenSubKey(StoragePolicy))
            {
                if (k == null) return defaultOn;       // never been opened in Settings at all
                var d = k.GetValue("256");             // days before the recycle bin is emptied
                if (d is int) binDays = (int)d;
                var on = k.GetValue("01");             // what the switch in Settings writes
                // Only a DWORD of 1 counts as on. Any other DWORD counts as off, and a non-DWORD
                // falls back to the default.
                return on is int ? (int)on == 1 : defaultOn;
            }
        }
        catch { return defaultOn; }
    }

    /// <summary>True when a machine-wide policy switches Storage Sense off for every user.</summary>
    internal static bool StorageSenseBlocked()
    {
        try
        {
            // Only a DWORD of 0 counts as blocked. A missing key, another type or any other value
            // gives false.
            using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Windows\StorageSense"))
                return k != null && k.GetValue("AllowStorageSenseGlobal") is int
                       && (int)k.GetValue("AllowStorageSenseGlobal") == 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// Whether Storage Sense counts as on when nothing has been set: yes on Windows 11, no on Windows 10.
    /// </summary>
    internal static bool SenseOnByDefault()   { return IsWindows11(); }

    /// <summary>Whole gigabytes from ten upwards, one decimal below that.</summary>
    internal static string Gb(double gb)
    {
        // Rounding happens after the comparison, so 9.96 shows as "10 GB" through the one-decimal
        // branch. 123.4 shows as "123 GB" and 4.26 as "4.3 GB".
        return gb >= 10 ? Math.Round(gb) + " GB" : Math.Round(gb, 1) + " GB";
    }

    // --- Battery -----------------------------------------------------------
    static Dictionary<string, object> Battery()
    {
        // Without a WMI battery the check does not apply, so it returns na, not unknown.
        if (!HasBattery()) return Result("battery", "Battery", "na", "This PC has no battery");
        double full = 0, design = 0;
        // Capacities are added up over every battery, so a PC with two batteries gets one combined
        // figure.
        foreach (ManagementObject b in Wmi(@"root\wmi", "SELECT FullChargedCapacity FROM BatteryFullChargedCapacity"))
            full += Convert.ToDouble(b["FullChargedCapacity"]);
        foreach (ManagementObject b in Wmi(@"root\wmi", "SELECT DesignedCapacity FROM BatteryStaticData"))
            design += Convert.ToDouble(b["DesignedCapacity"]);
        // A zero in either sum, from a missing class or an empty answer, gives unknown instead of
        // dividing by zero.
        if (full <= 0 || design <= 0) return Result("battery", "Battery", "unknown", "We couldn't read the battery");

        // Capped at 100 and rounded. For example, 30,000 of a 50,000 design capacity gives 60
        // percent (ok), and 20,000 gives 40 percent (look).
        int percent = (int)Math.Round(Math.Min(100, 100 * full / design));
        Dictionary<string, object> r = percent < 50
            ? Result("battery", "Battery", "look", "Holds " + percent + "% of its first charge")
            : Result("battery", "Battery", "ok", "Holds " + percent + "% of its first charge");
        r["percent"] = percent;
        return r;
    }

    static bool HasBattery()
    {
        try
        {
            // Returning from inside the loop still disposes the searcher, because leaving a
            // foreach disposes the iterator.
            foreach (ManagementObject b in Wmi(@"root\cimv2", "SELECT DeviceID FROM Win32_Battery"))
                return true;
        }
        catch { }
        return false;
    }

    // --- Firewall ----------------------------------------------------------
    internal static Dictionary<string, object> Firewall()
    {
        var third = new List<string>();
        try
        {
            // Only products whose state has 1 in bits 12 to 15 are counted as active.
            foreach (ManagementObject fw in Wmi(@"root\SecurityCenter2", "SELECT displayName, productState FROM FirewallProduct"))
                if (((Convert.ToUInt32(fw["productState"]) >> 12) & 0xF) == 0x1) third.Add(Convert.ToString(fw["displayName"]));
        }
        catch { }

        var off = new List<string>();
        bool seen = false, policy = false;
        // The Windows firewall is read per profile. seen records whether any local setting exists
        // at all.
        foreach (var profile in FirewallProfiles)
        {
            object pol = RegValue(Registry.LocalMachine, @"SOFTWARE\Policies\Microsoft\WindowsFirewall\" + profile[1], "EnableFirewall");
            object local = RegValue(Registry.LocalMachine, FirewallKey + profile[0], "EnableFirewall");
            if (local != null) seen = true;
            // A policy setting wins over the local one.
            bool on = pol is int ? ((int)pol == 1) : (!(local is int) || (int)local == 1);
            if (pol is int && (int)pol == 0) policy = true;
            // off holds the plain words from FirewallProfiles, which the note joins. ["home",
            // "public"] gives "off for home and public networks".
            if (!on) off.Add(profile[2]);
        }
        Dictionary<string, object> r;
        // Any active product from SecurityCenter2 makes the result ok before the Windows firewall
        // settings are looked at.
        if (third.Count > 0) r = Result("firewall", "Firewall", "ok", third[0] + " is on");
        else if (!seen) r = Result("firewall", "Firewall", "unknown", "We couldn't see the firewall");
        else if (off.Count == 0) r = Result("firewall", "Firewall", "ok", "On");
        else if (off.Count == 3) r = Result("firewall", "Firewall", "look", "The firewall is switched off");
        else r = Result("firewall", "Firewall", "look", "The firewall is off for " + string.Join(" and ", off) + " networks");
        r["off"] = off;
        r["policy"] = policy;
        r["other"] = third;
        return r;
    }

    static object RegValue(RegistryKey root, string key, string name)
    {
        // A missing key and an error both give null, so callers cannot tell them apart.
        try { using (var k = root.OpenSubKey(key)) return k == null ? null : k.GetValue(name); }
        catch { return null; }
    }

    /// <summary>Windows signs in on its own, without asking for a password.</summary>
    internal static bool AutoSignIn()
    {
        // Convert.ToString turns both a string "1" and a DWORD 1 into "1". A missing value gives
        // an empty string, so false.
        return Convert.ToString(RegValue(Registry.LocalMachine, Winlogon, "AutoAdminLogon")) == "1";
    }

    /// <summary>A sign-in password saved in the registry for automatic sign-in.</summary>
    internal static bool SavedSignInPassword()
    {
        try
        {
            // Only the presence of the value name is tested. Its content is never read.
            using (var k = Registry.LocalMachine.OpenSubKey(Winlogon))
                return k != null && k.GetValueNames().Contains("DefaultPassword");
        }
        catch { return false; }
    }

    /// <summary>
    /// An automatic sign-in is ok on a PC without a battery and look on one with a battery.
    /// savedPassword is reported only when automatic sign-in is on.
    /// </summary>
    internal static Dictionary<string, object> SignIn()
    {
        bool auto = AutoSignIn();
        bool saved = SavedSignInPassword();
        Dictionary<string, object> r;
        // Signing in by itself matters on a laptop that leaves the house, less on a desktop.
        if (!auto) r = Result("signin", "Sign-in", "ok", "Asks for your password or PIN");
        else
            r = HasBattery()
                ? Result("signin", "Sign-in", "look", "Your PC signs in by itself")
                : Result("signin", "Sign-in", "ok", "Signs in by itself, fine for a PC that stays home");
        r["auto"] = auto;
        // True only when the value reads exactly "2".
        r["hiddenSwitch"] = Convert.ToString(RegValue(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\PasswordLess\Device", "DevicePasswordLessBuildVersion")) == "2";
        r["savedPassword"] = auto && saved;
        return r;
    }

    // --- Windows 11 ------------------------------------------------------

    // What Windows itself says about this PC's chances with Windows 11.

    static Dictionary<string, object> Windows11Ready()
    {
        // The upgrade question only makes sense on Windows 10, so a Windows 11 build returns na at
        // once.
        if (IsWindows11()) return Result("win11", "Windows 11 upgrade", "na", "This PC has Windows 11");

        // Keys on the PC that are not in Win11Targets but look like a version name are put in
        // front. They are sorted ascending and each is inserted at index 0, so they end up newest
        // first, ahead of the built-in list.
        var targets = new List<string>(Win11Targets);
        try
        {
            using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\TargetVersionUpgradeExperienceIndicators\"))
                if (k != null)
                    foreach (string name in k.GetSubKeyNames().OrderBy(x => x))
                        if (!targets.Contains(name) && Regex.IsMatch(name, "^[A-Z]{2}[0-9]{2}H[0-9]$"))
                            targets.Insert(0, name);
        }
        catch { }

        // The first target with a non-empty UpgEx verdict decides the result. Later targets are
        // not read.
        foreach (string t in targets)
        {
            string verdict = Convert.ToString(RegValue(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\TargetVersionUpgradeExperienceIndicators\" + t, "UpgEx"));
            if (string.IsNullOrEmpty(verdict)) continue;

            object reason = RegValue(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\TargetVersionUpgradeExperienceIndicators\" + t, "RedReason");
            // RedReason can be a multi-string, which is joined with spaces, or a single value.
            string why = reason is string[] ? string.Join(" ", (string[])reason) : Convert.ToString(reason);
            Dictionary<string, object> r;
            // Red is ok because nothing needs doing. Green and Yellow are look because an upgrade
            // is on offer. Any other verdict text gives unknown.
            if (verdict.Equals("Red", StringComparison.OrdinalIgnoreCase))
            {
                var reasons = Win11Reasons(why);
                r = Result("win11", "Windows 11 upgrade", "ok", reasons.Count > 0 ? "Not offered for this PC: " + reasons[0] : "Not offered for this PC");
                r["reasons"] = reasons;
            }
            else if (verdict.Equals("Green", StringComparison.OrdinalIgnoreCase))
                r = Result("win11", "Windows 11 upgrade", "look", "This PC can have Windows 11, for free");
            else if (verdict.Equals("Yellow", StringComparison.OrdinalIgnoreCase))
                r = Result("win11", "Windows 11 upgrade", "look", "This PC can have Windows 11 once an app is removed");
            else
                r = Result("win11", "Windows 11 upgrade", "unknown", "Windows hasn't given a clear answer yet");
            r["verdict"] = verdict;
            r["target"] = t;
            return r;
        }

        // Reached when no target has a verdict, including when the indicator key is missing.
        return Result("win11", "Windows 11 upgrade", "unknown", "Windows hasn't checked yet");
    }

    /// <summary>
    /// Tests for keywords in the upper-cased reason text, and several can match. For example, "CPU
    /// TPM" gives the processor reason and the TPM reason, in the order they are tested.
    /// </summary>
    static List<string> Win11Reasons(string red)
    {
        var r = new List<string>();
        string u = (red ?? "").ToUpperInvariant();
        if (u.Contains("CPU")) r.Add("its processor is too old for Windows 11");
        if (u.Contains("TPM")) r.Add("it has no TPM 2.0 security chip");
        if (u.Contains("SECUREBOOT") || u.Contains("UEFI")) r.Add("it can't use Secure Boot");
        if (u.Contains("MEMORY")) r.Add("it has too little memory");
        if (u.Contains("SYSTEMDRIVE")) r.Add("its drive is too small or too full");
        return r;
    }

    // --- Printers ------------------------------------------------------
    //
    // The PC's printers, and whether anything is stuck, paused or offline.

    /// <summary>
    /// True for a printer that only makes files or faxes - PDF, XPS, OneNote and the like.
    /// </summary>
    internal static bool VirtualPrinter(string name, string port, string driver)
    {
        // Name, port and driver are joined and lowercased so one pattern can test all three. For
        // example, a port named "PORTPROMPT:" alone marks the printer as virtual.
        string h = ((name ?? "") + "|" + (port ?? "") + "|" + (driver ?? "")).ToLowerInvariant();
        return Regex.IsMatch(h, @"pdf|xps|onenote|fax|portprompt:|nul:|shrfax:|send to|document writer|microsoft print to");
    }

    internal class PrinterInfo
    {
        public string Name, Port;
        public bool Default, Virtual;
        /// <summary>
        /// UseOffline is the user's "use printer offline" switch. Offline is what Windows reports.
        /// </summary>
        public bool Paused, UseOffline, Offline, Error;
        public int Jobs, Stuck;
    }

    /// <summary>
    /// Every printer, with its waiting and stuck jobs, asked on a worker task.
    /// Null means Windows did not answer in time.
    /// </summary>
    internal static List<PrinterInfo> PrinterList(int ms)
    {
        // The WMI calls run on a worker task so a slow spooler cannot hold up the check longer
        // than ms.
        var task = Task.Run(() =>
        {
            var list = new List<PrinterInfo>();
            foreach (ManagementObject p in Wmi(@"root\cimv2", "SELECT Name, PortName, DriverName, Default, WorkOffline, PrinterState, PrinterStatus, DetectedErrorState FROM Win32_Printer"))
            {
                var info = new PrinterInfo();
                info.Name = Convert.ToString(p["Name"]);
                info.Port = Convert.ToString(p["PortName"]);
                info.Default = Convert.ToBoolean(p["Default"]);
                info.Virtual = VirtualPrinter(info.Name, info.Port, Convert.ToString(p["DriverName"]));

                // Missing state values read as 0, so they set no flags.
                long state = p["PrinterState"] == null ? 0 : Convert.ToInt64(p["PrinterState"]);
                int status = p["PrinterStatus"] == null ? 0 : Convert.ToInt32(p["PrinterStatus"]);
                int err = p["DetectedErrorState"] == null ? 0 : Convert.ToInt32(p["DetectedErrorState"]);

                info.UseOffline = p["WorkOffline"] != null && Convert.ToBoolean(p["WorkOffline"]);
                info.Paused = (state & 0x00000001) != 0;
                // Offline is set by bit 0x80 of PrinterState, by PrinterStatus 7 or by
                // DetectedErrorState 9. Any one of them is enough.
                info.Offline = (state & 0x00000080) != 0 || status == 7 || err == 9;
                info.Error = (state & 0x00000002) != 0
                             || (state & 0x00000008) != 0     // paper jam
                             || (state & 0x00000010) != 0;
                list.Add(info);
            }

            // A job's name is "printer name, job number", which is how it is matched to its printer.
            var cut = DateTime.Now.AddMinutes(-15);
            foreach (ManagementObject job in Wmi(@"root\cimv2", "SELECT Name, TimeSubmitted FROM Win32_PrintJob"))
            {
                string n = Convert.ToString(job["Name"]);
                // The last comma is used because a printer name can itself contain commas. For
                // example, "Office Laser, 12" gives "Office Laser".
                int comma = n.LastIndexOf(',');
                // A job with no comma, or one whose printer is not in the list, is ignored.
                var p = list.FirstOrDefault(x => comma > 0 && x.Name == n.Substring(0, comma));
                if (p == null) continue;
                p.Jobs++;
                try
                {
                    // A job submitted more than 15 minutes ago counts as stuck. A timestamp that
                    // cannot be converted leaves the job counted but not stuck.
                    if (ManagementDateTimeConverter.ToDateTime(Convert.ToString(job["TimeSubmitted"])) < cut)
                        p.Stuck++;
                }
                catch { }
            }
            return list;
        });

        // On timeout this returns null and the task keeps running in the background. If the task
        // failed, Result throws an AggregateException, which the check's caller turns into
        // unknown.
        if (!task.Wait(ms)) return null;
        return task.Result;
    }

    /// <summary>Whether Windows manages the default printer itself.</summary>
    internal static bool WindowsManagesDefault()
    {
        object v = RegValue(Registry.CurrentUser, @"Software\Microsoft\Windows NT\CurrentVersion\Windows", "LegacyDefaultPrinterMode");
        // Only a DWORD other than 0 means the user chose the default printer themselves. A missing
        // value counts as Windows managing it.
        return !(v is int) || (int)v == 0;
    }

    /// <summary>
    /// Real printers with a problem, and whether prints go to a file printer by default.
    /// </summary>
    static Dictionary<string, object> Printers()
    {
        // Windows gets six seconds to answer.
        var list = PrinterList(6000);
        if (list == null) return Result("printers", "Printers", "unknown", "Windows took too long to answer about printers");

        var real = list.Where(p => !p.Virtual).ToList();
        var def = list.FirstOrDefault(p => p.Default);
        // A virtual default printer is flagged only when a real printer exists and the default was
        // picked by hand. Windows choosing it on its own is not flagged.
        bool pdfDefault = (def != null && def.Virtual && real.Count > 0 && !WindowsManagesDefault());
        var issues = new List<Dictionary<string, object>>();
        foreach (var p in real)
        {
            // Each printer gets at most one problem, in this order: stuck, paused, use offline,
            // offline, error.
            string problem = p.Stuck > 0 ? "stuck" : p.Paused ? "paused"
                             : p.UseOffline ? "useoffline" : p.Offline ? "offline"
                             : p.Error ? "error" : null;
            if (problem == null) continue;
            var pr = new Dictionary<string, object>();
            pr["name"] = p.Name;
            pr["problem"] = problem;
            pr["jobs"] = p.Jobs;
            pr["stuck"] = p.Stuck;
            pr["paused"] = p.Paused;
            pr["useOffline"] = p.UseOffline;
            pr["offline"] = p.Offline;
            issues.Add(pr);
        }

        Dictionary<string, object> r;
        // With no real printers the result is ok even when the default is virtual.
        if (real.Count == 0) r = Result("printers", "Printers", "ok", "No printer set up");
        else if (issues.Count == 0 && !pdfDefault)
            r = Result("printers", "Printers", "ok", real.Count == 1 ? real[0].Name + " is ready" : real.Count + " printers, all ready");
        else if (issues.Count == 0) r = Result("printers", "Printers", "look", "Prints go to " + def.Name + " by default");
        else
        {
            var bad = issues[0];
            string name = Convert.ToString(bad["name"]);
            string why = Convert.ToString(bad["problem"]);
            string line = why == "stuck" ? "Print jobs are stuck for " + name
                          : why == "paused" ? name + " is paused"
                          : why == "useoffline" ? name + " is set to \"Use printer offline\""
                          : why == "offline" ? "Windows can't reach " + name
                          : name + " needs attention";
            // The note names only the first problem printer and counts the others. Three issues
            // give "... is paused, and 2 more".
            r = Result("printers", "Printers", "look", issues.Count > 1 ? line + ", and " + (issues.Count - 1) + " more" : line);
        }
        r["issues"] = issues;
        r["real"] = real.Select(p => p.Name).ToList();
        r["default"] = def == null ? null : def.Name;
        r["pdfDefault"] = pdfDefault;
        return r;
    }

    // --- Devices that have stopped working --------------------------------
    //
    // Code 22 (switched off) and 45 (not plugged in right now) are left out,
    // as are devices that are not present.

    internal static Dictionary<string, object> Devices()
    {
        var bad = new List<Dictionary<string, object>>();
        // The query returns only devices with a nonzero error code. The filtering below drops the
        // codes and devices that are left out.
        foreach (ManagementObject d in Wmi(@"root\cimv2", "SELECT Name, PNPClass, ConfigManagerErrorCode, Present FROM Win32_PnPEntity WHERE ConfigManagerErrorCode <> 0"))
        {
            int code = Convert.ToInt32(d["ConfigManagerErrorCode"]);
            object present = null;
            // Present may not exist on every system. Then it stays null and the device is kept.
            try { present = d["Present"]; } catch { }
            if (code == 22 || code == 45) continue;
            if (present is bool && !(bool)present) continue;

            string cls = Convert.ToString(d["PNPClass"]);
            string name = Convert.ToString(d["Name"]);
            var e = new Dictionary<string, object>();
            e["name"] = string.IsNullOrWhiteSpace(name) ? "Unknown device" : name.Trim();
            e["kind"] = DeviceKind(cls);
            // Code 14 means a restart. The listed codes mean a driver problem, and every other
            // code is reported as not working.
            e["problem"] = code == 14 ? "restart"
                           : (code == 1 || code == 18 || code == 24 || code == 28 || code == 31 || code == 37 || code == 39 || code == 52 ? "driver" : "working");
            e["code"] = code;
            bad.Add(e);
        }

        Dictionary<string, object> r;
        // The restart note is used only when every device listed needs just a restart.
        if (bad.Count == 0) r = Result("devices", "Devices", "ok", "All working");
        else if (bad.All(d => (string)d["problem"] == "restart")) r = Result("devices", "Devices", "look", bad.Count == 1 ? "A device needs a restart to finish setting up" : bad.Count + " devices need a restart to finish setting up");
        else r = Result("devices", "Devices", "look", bad.Count == 1 ? "1 device isn't working" : bad.Count + " devices aren't working");
        r["devices"] = bad;

        string maker = Maker();
        r["maker"] = maker;
        // The maker app is reported whatever the device result is. For two makers it depends on
        // whether a battery is present.
        r["makerApp"] = MakerApp(maker, HasBattery());
        return r;
    }

    /// <summary>The name a person would use for the KIND of device, rather than the
    /// Windows class name itself - "AudioEndpoint" means nothing to anybody.</summary>
    static string DeviceKind(string cls)
    {
        // Matched case-insensitively. A null or unlisted class gives "Other".
        switch ((cls ?? "").ToLowerInvariant())
        {
            case "audioendpoint": case "media": return "Sound";
            case "bluetooth": return "Bluetooth";
            case "net": return "Network";
            case "camera": case "image": return "Camera";
            case "display": return "Graphics";
            case "monitor": return "Screen";
            case "printer": case "printqueue": return "Printer";
            case "usb": case "usbdevice": return "USB";
            case "hidclass": case "keyboard": case "mouse": return "Keyboard or mouse";
            case "biometric": return "Fingerprint reader";
            case "smartcardreader": case "sdhost": return "Card reader";
            case "diskdrive": case "scsiadapter": case "hdc": return "Drive";
            case "battery": return "Battery";
            default: return "Other";
        }
    }

    /// <summary>Who made the computer, as far as Windows records it.</summary>
    static string Maker()
    {
        try
        {
            // The first system record wins. An error or an empty answer gives an empty maker,
            // which MakerApp maps to null.
            foreach (ManagementObject o in Wmi(@"root\cimv2", "SELECT Manufacturer FROM Win32_ComputerSystem"))
                return Convert.ToString(o["Manufacturer"]).Trim();
        }
        catch { }
        return "";
    }

    /// <summary>The PC maker's own support app, which installs its drivers.</summary>
    static string MakerApp(string maker, bool laptop)
    {
        string m = (maker ?? "").ToLowerInvariant();
        if (m.StartsWith("hp") || m.Contains("hewlett")) return "HP Support Assistant";
        if (m.StartsWith("dell")) return "Dell SupportAssist";
        if (m.StartsWith("lenovo")) return "Lenovo Vantage";
        // These two makers' apps are suggested only for PCs with a battery. Desktops get null.
        if (m.StartsWith("asus")) return laptop ? "MyASUS" : null;
        if (m.StartsWith("acer")) return "Acer Care Center";
        if (m.StartsWith("micro-star") || m.StartsWith("msi")) return laptop ? "MSI Center" : null;
        if (m.StartsWith("samsung")) return "Samsung Update";
        return null;
    }

    // --- The parts inside ------------------------------------------------
    static Dictionary<string, object> Parts()
    {
        double gb = 0;
        // Installed module sizes are added up in binary gigabytes. For example, two 8 GiB modules
        // give 16.
        foreach (ManagementObject m in Wmi(@"root\cimv2", "SELECT Capacity FROM Win32_PhysicalMemory"))
            gb += Convert.ToDouble(m["Capacity"]) / 1073741824.0;
        // The fallback rounds the usable total up, because Windows reserves some memory. For
        // example, 15.8 GiB becomes 16.
        if (gb <= 0)    // some machines don't fill in the slot details
            foreach (ManagementObject m in Wmi(@"root\cimv2", "SELECT TotalPhysicalMemory FROM Win32_ComputerSystem"))
                gb = Math.Ceiling(Convert.ToDouble(m["TotalPhysicalMemory"]) / 1073741824.0);
        int ram = (int)Math.Round(gb);

        string drive = "unknown";
        int sysNo = SystemDiskNumber();
        try
        {
            // The media type of the disk whose DeviceId matches the system disk number. Failures
            // leave "unknown".
            foreach (ManagementObject p in Wmi("root\\Microsoft\\Windows\\Storage", "SELECT DeviceId, MediaType FROM MSFT_PhysicalDisk"))
                if (Convert.ToString(p["DeviceId"]) == sysNo.ToString()) drive = MediaType(Convert.ToInt32(p["MediaType"]));
        }
        catch { }

        int biosYear = 0;
        try
        {
            foreach (ManagementObject b in Wmi(@"root\cimv2", "SELECT ReleaseDate FROM Win32_BIOS"))
            {
                string d = Convert.ToString(b["ReleaseDate"]);
                // The first four characters of the BIOS date are taken as the year. Text that is
                // not a number throws, the catch stops the loop, and the year is left as it was.
                if (d.Length >= 4) biosYear = int.Parse(d.Substring(0, 4));
            }
        }
        catch { }

        var advice = new List<string>();
        // A ram of 0 means unknown memory and triggers no memory advice.
        if (drive == "spinning") advice.Add("drive");
        if (ram > 0 && ram < 6) advice.Add("memory");

        Dictionary<string, object> r;
        string driveWord = drive == "ssd" ? "Fast drive" : drive == "spinning" ? "Older spinning drive" : "Drive";
        // The spinning-drive note takes priority over low memory. Both pieces of advice still go
        // into the advice list.
        if (advice.Contains("drive")) r = Result("parts", "The parts inside", "look", "An older spinning drive slows this PC down");
        else if (advice.Contains("memory")) r = Result("parts", "The parts inside", "look", ram + " GB of memory is on the low side");
        else r = Result("parts", "The parts inside", "ok", drive == "unknown" ? ram + " GB of memory" : driveWord + " and " + ram + " GB of memory");
        r["ramGb"] = ram;
        r["driveType"] = drive;
        r["biosYear"] = biosYear;
        r["advice"] = advice;
        return r;
    }

    // --- The version of Windows ------------------------------------------
    static Dictionary<string, object> WindowsVersion()
    {
        // The version name, such as 24H2, is looked up in Win11End. A missing value becomes an
        // empty string that matches no row.
        string ver = RegString(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion") ?? "";
        string edition = RegString(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "EditionID") ?? "";
        // Enterprise and Education editions use the later end date in the third column of
        // Win11End.
        bool extended = Regex.IsMatch(edition, "Enterprise|Education", RegexOptions.IgnoreCase);

        Dictionary<string, object> r;
        if (IsWindows11())
        {
            // A version not in the table is ok. From build 26100 it is described as supported, and
            // below that the note just names the version.
            var m = Win11End.FirstOrDefault(x => x[0] == ver);
            if (m == null) r = Build() >= 26100 ? Result("windows", "Windows 11", "ok", "Supported and up to date")
                                                : Result("windows", "Windows 11", "ok", "Version " + ver);
            else
            {
                // The table dates use a fixed format parsed with the invariant culture, so the
                // user's locale cannot change them.
                DateTime end = DateTime.Parse(extended ? m[2] : m[1], CultureInfo.InvariantCulture);
                // After the end date the state is soon. Within 45 days of it the note mentions a
                // newer version but the state stays ok.
                if (DateTime.Now.Date > end) r = Result("windows", "Windows 11", "soon", "Version " + ver + " no longer gets security updates");
                else if ((end - DateTime.Now).TotalDays < 45) r = Result("windows", "Windows 11", "ok", "Version " + ver + ". A newer version is ready for you");
                else r = Result("windows", "Windows 11", "ok", "Supported and up to date");
                r["supportEnds"] = extended ? m[2] : m[1];
            }
        }
        else
        {
            // Windows 10's sign-up state for extended security updates, as Windows records it.
            int esu = -1;
            try
            {
                // The sign-up state is per user in HKEY_CURRENT_USER. It stays -1 when the value
                // is missing or cannot be read.
                using (var u = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Windows\ConsumerESU"))
                    if (u != null && u.GetValue("ESUEligibility") != null) esu = Convert.ToInt32(u.GetValue("ESUEligibility"));
            }
            catch { }

            // And whether an update has arrived recently, after regular support ended.
            Dictionary<string, object> up = null;
            // During a full run this reuses the cached update result, because "updates" runs
            // first.
            try { up = Updates(); } catch { }
            object got = up != null && up.ContainsKey("lastInstalled") ? up["lastInstalled"] : null;
            DateTime when;
            // done needs three things: the last install date parses, it is under 45 days old, and
            // it is after the fixed cutoff date written in the code. A missing lastInstalled gives
            // false.
            bool done = got != null && DateTime.TryParse(Convert.ToString(got), CultureInfo.InvariantCulture, DateTimeStyles.None, out when)
                         && (DateTime.Now - when).TotalDays < 45
                         && when > new DateTime(2025, 10, 14);

            // A recorded sign-up state decides first: 3 or 5 is ok, 2 and 1 are soon with
            // different notes. Only other values fall back to whether updates still arrive.
            if (esu == 3 || esu == 5) r = Result("windows", "Windows 10", "ok", "Signed up for extended security updates");
            else if (esu == 2) r = Result("windows", "Windows 10", "soon", "Not signed up for extended security updates yet");
            else if (esu == 1) r = Result("windows", "Windows 10", "soon", "Not able to sign up for extended security updates yet");
            else r = done ? Result("windows", "Windows 10", "ok", "Still getting security updates")
                          : Result("windows", "Windows 10", "soon", "Windows 10 no longer gets security updates here");
            r["esu"] = esu;
            // True for state 3 or 5, or when no state above 1 is recorded but recent updates are
            // still arriving.
            r["extendedUpdates"] = esu == 3 || esu == 5 || (esu < 2 && done);
        }
        r["version"] = ver;
        r["edition"] = edition;
        r["build"] = Build();
        return r;
    }

    /// <summary>
    /// Windows 11 is told apart from Windows 10 by build number alone, 22000 and up.
    /// </summary>
    public static bool IsWindows11() { return Build() >= 22000; }

    static int Build()
    {
        int b;
        // The registry build number is preferred. The OS version is used only when that value is
        // missing or not a number.
        if (!int.TryParse(RegString(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuildNumber"), out b))
            return Environment.OSVersion.Version.Build;
        return b;
    }

    // --- small helpers ---
    static IEnumerable<ManagementObject> Wmi(string ns, string query)
    {
        // The query runs lazily, when the caller starts enumerating. Errors appear during the
        // caller's foreach, not at this call, and the searcher is disposed when the loop ends or
        // is left early.
        using (var q = new ManagementObjectSearcher(new ManagementScope(ns), new ObjectQuery(query)))
            using (var found = q.Get())
                foreach (ManagementObject o in found) yield return o;
    }

    /// <summary>A settings file, opened read-only and shared, because the browser
    /// keeps it open while running.</summary>
    static Dictionary<string, object> ReadJson(string path)
    {
        // A missing file, a read error, a parse error or JSON whose top level is not an object all
        // give null.
        try
        {
            if (!File.Exists(path)) return null;
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var sr = new StreamReader(fs))
                return Json.Read(sr.ReadToEnd()) as Dictionary<string, object>;
        }
        catch { return null; }
    }

    /// <summary>
    /// Walks nested dictionaries one key at a time. It returns null as soon as a step is not a
    /// dictionary or lacks the key, and with no keys it returns o itself.
    /// </summary>
    static object Lookup(object o, params string[] keys)
    {
        foreach (string k in keys)
        {
            var d = o as Dictionary<string, object>;
            if (d == null || !d.ContainsKey(k)) return null;
            o = d[k];
        }
        return o;
    }

    /// <summary>
    /// null and empty collections count as empty. Any other value counts as empty only when its
    /// text is "0", so the number 0 is empty and 1 is not.
    /// </summary>
    static bool IsEmpty(object o)
    {
        if (o == null) return true;
        var c = o as System.Collections.ICollection;
        return c == null ? Convert.ToString(o) == "0" : c.Count == 0;
    }

    static bool OnADomain()
    {
        try
        {
            // An error or no answer counts as not on a domain, which makes policy-installed
            // extensions get flagged.
            foreach (ManagementObject cs in Wmi(@"root\cimv2", "SELECT PartOfDomain FROM Win32_ComputerSystem"))
                return Convert.ToBoolean(cs["PartOfDomain"]);
        }
        catch { }
        return false;
    }

    /// <summary>Everything in the normal "Programs and Features" list.</summary>
    public static IEnumerable<string> InstalledApps()
    {
        // Names are deduplicated by exact text across all four registry views, in the order they
        // are found.
        var names = new List<string>();
        const string un = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                try
                {
                    using (var root = RegistryKey.OpenBaseKey(hive == Registry.LocalMachine ? RegistryHive.LocalMachine : RegistryHive.CurrentUser, view))
                    using (var key = root.OpenSubKey(un))
                    {
                        if (key == null) continue;
                        foreach (string sub in key.GetSubKeyNames())
                            using (var k = key.OpenSubKey(sub))
                            {
                                string n = k == null ? null : k.GetValue("DisplayName") as string;
                                if (!string.IsNullOrEmpty(n) && !names.Contains(n)) names.Add(n);
                            }
                    }
                }
                catch { }
        return names;
    }

    /// <summary>An application's own registered executable path, if the file is there.</summary>
    public static string AppPath(string exe)
    {
        // HKEY_CURRENT_USER is checked before HKEY_LOCAL_MACHINE. The key's default value, read
        // with the empty name, holds the path, and surrounding quotes are removed before checking
        // that the file exists.
        foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            string p = RegString(hive, @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + exe, "");
            if (!string.IsNullOrEmpty(p) && File.Exists(p.Trim('"'))) return p.Trim('"');
        }
        return null;
    }

    static string RegString(RegistryKey root, string key, string name)
    {
        // Values that are not strings, such as DWORDs, give null, as do missing keys and errors.
        try { using (var k = root.OpenSubKey(key)) return k == null ? null : k.GetValue(name) as string; }
        catch { return null; }
    }

    static bool KeyExists(RegistryKey root, string key)
    {
        try { using (var k = root.OpenSubKey(key)) return k != null; }
        catch { return false; }
    }

    static string Ago(DateTime when)
    {
        // Compares calendar dates. A date in the future gives zero or less, which reads as
        // "today".
        int days = (int)(DateTime.Now.Date - when.Date).TotalDays;
        if (days <= 0) return "today";
        if (days == 1) return "yesterday";
        return days + " days ago";
    }

    // --- Apps that open when the PC starts ------------------------------

    internal class StartupItem
    {
        /// <summary>
        /// Where keeps the command of the first source found. Ids holds one id per source that was
        /// merged into this item.
        /// </summary>
        public string Name, Desc, View, Where;
        public List<string> Ids = new List<string>();
    }

    internal static List<StartupItem> StartupItems(bool includeOff)
    {
        var items = new List<StartupItem>();
        // Sources: the user Run key, the machine Run key in both registry views, the user and
        // all-users startup folders, and store apps. Each source's on/off flags live in its own
        // key under StartupApproved.
        RunKey(items, RegistryHive.CurrentUser, RegistryView.Registry64,
               @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run",
               @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run", includeOff);
        RunKey(items, RegistryHive.LocalMachine, RegistryView.Registry64,
               @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run",
               ApprovedRoot + @"Run", includeOff);
        RunKey(items, RegistryHive.LocalMachine, RegistryView.Registry32,
               @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run",
               ApprovedRoot + @"Run32", includeOff);
        // Both folders use a key named StartupFolder, but each is opened under its own hive.
        Folder(items, Environment.GetFolderPath(Environment.SpecialFolder.Startup), Registry.CurrentUser, "HKCU", ApprovedRoot + @"StartupFolder", includeOff);
        Folder(items, Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), Registry.LocalMachine, "HKLM", ApprovedRoot + @"StartupFolder", includeOff);
        // Store apps take no includeOff flag. Their own state value decides what is listed.
        StoreApps(items);
        return items;
    }

    /// <summary>Every app that opens with Windows, with a plain description and
    /// whether it is worth keeping.</summary>
    static Dictionary<string, object> Startup()
    {
        // Items already switched off are not listed. notNeeded counts the remaining ones marked
        // off in Known.
        var items = StartupItems(false);
        int notNeeded = items.Count(i => i.View == "off");

        string saw = items.Count == 1 ? "1 app starts with Windows" : items.Count + " apps start with Windows";
        Dictionary<string, object> r;
        // Two or more unneeded apps make the result look. One is tolerated, and the note then just
        // leaves out "all useful".
        if (notNeeded >= 2) r = Result("startup", "Startup apps", "look", saw);
        else r = Result("startup", "Startup apps", "ok", items.Count == 0 ? "No apps start with Windows" : saw + (notNeeded == 0 ? ", all useful" : ""));
        r["notNeeded"] = notNeeded;
        // Listed unneeded first, then either, then keep, each group by name.
        r["apps"] = items
            .OrderBy(i => i.View == "off" ? 0 : i.View == "either" ? 1 : 2)
            .ThenBy(i => i.Name)
            .Select(i =>
            {
                var e = new Dictionary<string, object>();
                e["name"] = i.Name;
                e["desc"] = i.Desc;
                e["view"] = i.View;
                // fix is true when at least one source is not a policy-controlled store entry.
                // asks is true when a source is machine-wide, since those are in
                // HKEY_LOCAL_MACHINE.
                e["fix"] = i.Ids.Any(x => !x.StartsWith("storepolicy|"));
                e["asks"] = i.Ids.Any(x => x.Contains("|HKLM|"));
                return e;
            }).ToList();
        return r;
    }

    static void RunKey(List<StartupItem> items, RegistryHive hive, RegistryView view, string key, string approvedKey, bool includeOff)
    {
        try
        {
            // The Run key is opened in the requested registry view. The approved key is opened
            // through the default hive object instead.
            using (var root = RegistryKey.OpenBaseKey(hive, view))
            using (var k = root.OpenSubKey(key))
            using (var approved = (hive == RegistryHive.CurrentUser ? Registry.CurrentUser : Registry.LocalMachine).OpenSubKey(approvedKey))
            {
                if (k == null) return;
                foreach (string name in k.GetValueNames())
                {
                    // The key's unnamed default value is skipped.
                    if (name.Length == 0) continue;
                    if (!includeOff && TurnedOff(approved, name)) continue;
                    // The id has the form "run|HKCU|64|name", enough to find the entry again.
                    Add(items, name, Convert.ToString(k.GetValue(name)),
                        "run|" + (hive == RegistryHive.CurrentUser ? "HKCU" : "HKLM") + "|"
                        + (view == RegistryView.Registry32 ? "32" : "64") + "|" + name);
                }
            }
        }
        catch { }
    }

    static void Folder(List<StartupItem> items, string dir, RegistryKey root, string hive, string approvedKey, bool includeOff)
    {
        try
        {
            // A missing or empty folder path adds nothing.
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
            using (var approved = root.OpenSubKey(approvedKey))
            {
                foreach (string f in Directory.GetFiles(dir))
                {
                    string file = Path.GetFileName(f);
                    // desktop.ini is a folder settings file, not a startup program.
                    if (file.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
                    if (!includeOff && TurnedOff(approved, file)) continue;
                    // Files are named without their extension. The id keeps the full file name, as
                    // in "folder|HKLM|name.lnk".
                    Add(items, Path.GetFileNameWithoutExtension(f), f, "folder|" + hive + "|" + file);
                }
            }
        }
        catch { }
    }

    static void StoreApps(List<StartupItem> items)
    {
        try
        {
            using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\SystemAppData"))
            {
                if (k == null) return;
                foreach (string pkg in k.GetSubKeyNames())
                    using (var app = k.OpenSubKey(pkg))
                    {
                        if (app == null) continue;
                        foreach (string task in app.GetSubKeyNames())
                            using (var t = app.OpenSubKey(task))
                            {
                                // Only task states 2 and 4 are listed. State 2 ids start "store|"
                                // and state 4 ids start "storepolicy|", which Startup uses to set
                                // fix.
                                var state = t == null ? null : t.GetValue("State");
                                if (state == null) continue;
                                int s = Convert.ToInt32(state);
                                if (s != 2 && s != 4) continue;
                                Add(items, StoreName(pkg), pkg, (s == 2 ? "store|" : "storepolicy|") + pkg + "|" + task);
                            }
                    }
            }
        }
        catch { }
    }
    static string StoreName(string pkg)
    {
        // The text before the first underscore, then after its last dot, with spaces put in before
        // inner capitals. For example, "Publisher.SomeApp_1.0_x64__id" becomes "Some App".
        string name = pkg.Split('_')[0];
        int dot = name.LastIndexOf('.');
        if (dot >= 0 && dot < name.Length - 1) name = name.Substring(dot + 1);
        return Regex.Replace(name, "(?<=[a-z])(?=[A-Z])", " ");
    }

    /// <summary>Windows writes one byte per entry: an even first byte is on,
    /// an odd one is switched off.</summary>
    internal static bool TurnedOff(RegistryKey approved, string name)
    {
        // Without an approved key, or without a binary value for the entry, the entry counts as
        // on.
        if (approved == null) return false;
        var v = approved.GetValue(name) as byte[];
        return v != null && v.Length > 0 && (v[0] & 1) == 1;
    }

    static void Add(List<StartupItem> items, string name, string command, string id)
    {
        // Description and company come from the file's version information when the executable
        // exists. An error just leaves them null.
        string exe = ExePath(command);
        string program = null, company = null;
        try
        {
            if (exe != null && File.Exists(exe))
            {
                var vi = FileVersionInfo.GetVersionInfo(exe);
                program = vi.FileDescription;
                company = vi.CompanyName;
            }
        }
        catch { }

        string hay = name + " " + command + " " + program;
        var item = new StartupItem { Where = command };
        // Known is searched in order and the first matching row wins, so a broad pattern placed
        // earlier hides a later, narrower one.
        var known = Known.FirstOrDefault(k => Regex.IsMatch(hay, k[0], RegexOptions.IgnoreCase));
        if (known != null)
        {
            item.Name = known[1];
            item.Desc = known[2];
            item.View = known[3];
        }
        else
        {
            // A file description under 40 characters is used as the name, otherwise the entry's
            // own name.
            item.Name = !string.IsNullOrWhiteSpace(program) && program.Length < 40 ? program.Trim() : name;
            item.Desc = !string.IsNullOrWhiteSpace(company) ? "Made by " + company.Trim().TrimEnd('.') + ". Fine either way." : "Fine either way.";
            item.View = "either";
        }

        // Items are merged by display name. Two Run entries that match the same Known row become
        // one item with two ids.
        var existing = items.FirstOrDefault(x => x.Name == item.Name);
        if (existing != null) existing.Ids.Add(id);
        else { item.Ids.Add(id); items.Add(item); }
    }

    static string ExePath(string command)
    {
        // Environment variables are expanded first. A quoted command gives the text inside the
        // first pair of quotes, and an empty pair gives null.
        if (string.IsNullOrEmpty(command)) return null;
        command = Environment.ExpandEnvironmentVariables(command.Trim());
        if (command.StartsWith("\"") )
        {
            int end = command.IndexOf('"', 1);
            return end > 1 ? command.Substring(1, end - 1) : null;
        }
        int exe = command.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        // For example, "C:\App\tool.exe -min" gives "C:\App\tool.exe". A command with no ".exe"
        // comes back whole, arguments included.
        return exe > 0 ? command.Substring(0, exe + 4) : command;
    }
}
