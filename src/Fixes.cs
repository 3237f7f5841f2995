/*
 * Carries out the program's changes to startup entries, disk space, antivirus, updates,
 * remote-access apps, firewall, automatic sign-in and printers, and reverses some of them. Run and
 * Undo dispatch by id to a handler that fills a list of per-key result dictionaries, then attach a
 * fresh Checks.RunOne reading and append a log line. User-level steps happen in this process,
 * while machine-level steps go through Elevated, which relaunches this executable with "/admin"
 * and a job name; Admin then carries out the job in the elevated process. Earlier values needed
 * for reversal are kept in undo.json under the user's local application data, loaded and saved
 * around each change. Startup entries find their on/off value through the nested Place class. Many
 * steps swallow exceptions and let a read-back decide what is reported.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.VisualBasic.FileIO;
using Microsoft.Win32;

// The fix engine: every change SolraRa can make, and how to change it
// back. Each change is read back afterwards, so the program never
// reports what it only might have done.
//
// Changes that need administrator rights are made in a second copy of
// the program, started with "runas" and the job's name.

static class Fixes {
    // Exit code of an elevated job the user said no to.
    private const int Declined = -1223;

    // Parent window for any dialog a change brings up.
    public static IntPtr Owner;

    // Lets an elevated job run from a copy that is not installed.
    public static bool AdminAnywhere = false;

    /// <summary>
    /// Shell call that empties the Recycle Bin; a null root means the bins of all drives, and Space
    /// ignores the returned int and measures the bin before and after instead.
    /// </summary>
    [DllImport("shell32.dll", EntryPoint = "SHEmptyRecycleBin", CharSet = CharSet.Unicode)]
    private static extern int SHEmptyRecycleBin(IntPtr hwnd, string root, uint flags);

    /// <summary>
    /// An unknown id matches no case, so the result still carries an empty items list and a fresh
    /// check. Each item is a dictionary built by Item with key, ok and optional why and line.
    /// </summary>
    public static Dictionary<string, object> Run(string id, List<string> picks) {
      var items = new List<Dictionary<string, object>>();
      switch (id) {
        case "startup":
          StartupOff(picks, items);
          break;
        case "space":
          Space(picks, items);
          break;
        case "security":
          Security(picks, items);
          break;
        case "updates":
          Updates(picks, items);
          break;
        case "remote":
          Remote(picks, items);
          break;
        case "firewall":
          FirewallOn(picks, items);
          break;
        case "signin":
          SignInOff(picks, items);
          break;
        case "printers":
          PrintersFix(picks, items);
          break;
      }
      var result = new Dictionary<string, object>();
      result["type"] = "fixed";
      result["id"] = id;
      result["items"] = items;
      // The check is re-run after the handler so the caller sees the state as it reads now, not as
      // it was before the change.
      result["check"] = Checks.RunOne(id);
      Log("fix " + id, picks, items);
      return result;
    }

    /// <summary>
    /// Only startup reverses a list of names; the other three reverse one stored change and run
    /// only when keys contains their marker ("off", "default" or "sense"). Any other id, or a
    /// missing marker, gives an empty items list.
    /// </summary>
    public static Dictionary<string, object> Undo(string id, List<string> keys) {
      var items = new List<Dictionary<string, object>>();
      if (id == "startup") {
        StartupOn(keys, items);
      } else if (id == "signin" && keys.Contains("off")) {
        SignInBack(items);
      } else if (id == "printers" && keys.Contains("default")) {
        DefaultBack(items);
      } else if (id == "space" && keys.Contains("sense")) {
        SenseBack(items);
      }
      var result = new Dictionary<string, object>();
      result["type"] = "undone";
      result["id"] = id;
      result["items"] = items;
      result["check"] = Checks.RunOne(id);
      Log("undo " + id, keys, items);
      return result;
    }

    /// <summary>
    /// why is a short reason code such as "gone", "cant", "declined", "failed", "nothing" or
    /// "policy", and line is a readable note; each is left out of the dictionary when null rather
    /// than stored as null.
    /// </summary>
    private static Dictionary<string, object> Item(string key, bool ok, string why, string line) {
      var item = new Dictionary<string, object>();
      item["key"] = key;
      item["ok"] = ok;
      if (why != null) item["why"] = why;
      if (line != null) item["line"] = line;
      return item;
    }

    // Startup programs: the current user's are switched off here, the
    // machine's in the elevated copy. What was there before is kept for undo.
    private static void StartupOff(List<string> picks, List<Dictionary<string, object>> results) {
      // Items whose View is "keep" are left out here, so picking one gives "gone" below even
      // though it is still listed.
      List<Checks.StartupItem> chosen = Checks.StartupItems(false)
          .Where(i => picks.Contains(i.Name) && i.View != "keep").ToList();
      // Undo data is loaded once and saved at the end. The startup section maps each item name to
      // a list of {id, prev} entries, prev being the earlier raw value in base64, or null when
      // there was none.
      Dictionary<string, object> undo = LoadUndo();
      Dictionary<string, object> section = Section(undo, "startup");
      var machine = new List<string>();
      foreach (Checks.StartupItem item in chosen) {
        var saved = new List<object>();
        // An item can have several ids; every parseable one is saved, but only user-level places
        // are written in this process.
        foreach (string id in item.Ids) {
          Place place = Place.Parse(id);
          if (place == null) continue;
          byte[] prev = place.Read();
          var entry = new Dictionary<string, object>();
          entry["id"] = id;
          entry["prev"] = prev == null ? null : Convert.ToBase64String(prev);
          saved.Add(entry);
          // Machine places need admin rights, so the item's name is queued once for the elevated
          // job, which finds the places again by name.
          if (place.Machine) {
            if (!machine.Contains(item.Name)) machine.Add(item.Name);
          } else {
            // A failed write is not reported here; the read-back below decides the result.
            try { place.Write(place.OffValue()); }
            catch { }
          }
        }
        // Saving happens before elevation so a later StartupOn can restore machine places too;
        // entries for items that stay on are dropped below.
        if (saved.Count > 0) section[item.Name] = saved;
      }

      // Elevated runs at most once, with all machine names together; code stays 0 when none were
      // queued.
      int code = machine.Count > 0 ? Elevated("startup-off", machine) : 0;
      List<Checks.StartupItem> after = Checks.StartupItems(false);
      // Results follow picks, so each pick gets one item. Example: picks [A, B] with A no longer
      // listed gives A "gone"; B with no parseable id gives "cant"; otherwise B is ok when
      // StartupItems(false) no longer lists it.
      foreach (string name in picks) {
        Checks.StartupItem item = chosen.FirstOrDefault(i => i.Name == name);
        if (item == null) {
          results.Add(Item(name, false, "gone", null));
        } else if (!item.Ids.Any(x => Place.Parse(x) != null)) {
          results.Add(Item(name, false, "cant", null));
        } else {
          bool ok = !after.Any(i => i.Name == name);
          // An item that still reads as on has nothing to reverse, so its saved entry is removed.
          if (!ok) section.Remove(name);
          // "declined" is reported only for names that needed the elevated copy and whose job
          // returned Declined; every other miss is "failed".
          results.Add(Item(name, ok, ok ? null : machine.Contains(name) && code == Declined ? "declined" : "failed", null));
        }
      }
      SaveUndo(undo);
    }

    /// <summary>
    /// Restores what StartupOff saved: user places get their stored previous bytes written back,
    /// and machine places are left to the elevated "startup-on" job.
    /// </summary>
    private static void StartupOn(List<string> names, List<Dictionary<string, object>> results) {
      Dictionary<string, object> undo = LoadUndo();
      Dictionary<string, object> section = Section(undo, "startup");
      var machine = new List<string>();
      foreach (string name in names) {
        if (!section.ContainsKey(name)) continue;
        foreach (object o in AsList(section[name])) {
          var entry = o as Dictionary<string, object>;
          // Entries that are not dictionaries, or whose id no longer parses, are skipped.
          Place place = entry == null ? null : Place.Parse(Convert.ToString(entry["id"]));
          if (place == null) continue;
          // A null prev means the value did not exist before; Write(null) deletes it for a Run or
          // folder place and writes nothing for a Store task.
          byte[] prev = entry["prev"] == null ? null : Convert.FromBase64String(Convert.ToString(entry["prev"]));
          if (place.Machine) {
            if (!machine.Contains(name)) machine.Add(name);
          } else {
            try { place.Write(prev); }
            catch { }
          }
        }
      }

      // The elevated copy does not use the saved bytes; it writes OnValue to machine places that
      // read as off.
      int code = machine.Count > 0 ? Elevated("startup-on", machine) : 0;
      List<Checks.StartupItem> after = Checks.StartupItems(false);
      // Names without saved data report "nothing". A name counts as back on once
      // StartupItems(false) lists it again, and only then is its saved data removed, so a failed
      // attempt can be retried.
      foreach (string name in names) {
        if (!section.ContainsKey(name)) {
          results.Add(Item(name, false, "nothing", null));
        } else {
          bool ok = after.Any(i => i.Name == name);
          if (ok) section.Remove(name);
          results.Add(Item(name, ok, ok ? null : machine.Contains(name) && code == Declined ? "declined" : "failed", null));
        }
      }
      SaveUndo(undo);
    }

    /// <summary>
    /// Each of the three picks is handled on its own, in the order temp, bin, sense; only the
    /// Storage Sense step writes undo data.
    /// </summary>
    private static void Space(List<string> picks, List<Dictionary<string, object>> results) {
      if (picks.Contains("temp")) {
        long freed = ClearTemp();
        // Checks.Gb takes gigabytes, so bytes are divided by 1e9; for example 2,500,000,000 bytes
        // freed passes 2.5.
        results.Add(Item("temp", true, null, freed > 0 ? "Removed: " + Checks.Gb(freed / 1e9) : "Nothing left to remove"));
      }
      if (picks.Contains("bin")) {
        long before = Checks.RecycleBinBytes();
        // No confirmation, no progress window, no sound.
        SHEmptyRecycleBin(Owner, null, 7);
        long left = Checks.RecycleBinBytes();
        // Success means the bin shrank or is now empty; an already empty bin (0 before, 0 after)
        // counts as ok and reports zero emptied.
        bool ok = left == 0 || left < before;
        results.Add(Item("bin", ok, ok ? null : "failed", "Emptied: " + Checks.Gb((before - left) / 1e9)));
      }
      // Order matters: a policy block is reported first, then an already-on state, and only then
      // is the per-user setting written.
      if (picks.Contains("sense")) {
        if (Checks.StorageSenseBlocked()) {
          results.Add(Item("sense", false, "policy", null));
          // The return ends Space, but sense is the last step, so no other pick is skipped.
          return;
        }
        int days;
        if (Checks.StorageSense(out days)) {
          results.Add(Item("sense", true, null, "Already on"));
          return;
        }
        Dictionary<string, object> undo = LoadUndo();
        // The old value, null when absent, is stored under "sense" before "01" is set to 1, so
        // SenseBack can restore or delete it.
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Checks.StoragePolicy)) {
          undo["sense"] = key.GetValue("01");
          key.SetValue("01", 1, RegistryValueKind.DWord);
        }
        SaveUndo(undo);
        // The result comes from reading Storage Sense again, not from the write succeeding.
        bool on = Checks.StorageSense(out days);
        results.Add(Item("sense", on, on ? null : "failed", null));
      }
    }

    // Old temporary files, then empty folders older than a week,
    // deepest first. Returns the bytes removed.
    private static long ClearTemp() {
      // A null temp folder means there is nothing to clear, so 0 bytes are reported.
      string temp = Checks.TempDir();
      if (temp == null) return 0;
      long freed = 0;
      // Which files qualify is left to Checks.OldTempFile. Each file is deleted separately, so one
      // locked file does not stop the rest, and its size counts only after Delete succeeds.
      foreach (string path in Checks.SafeFiles(temp)) {
        try {
          var file = new FileInfo(path);
          if (!Checks.OldTempFile(file)) continue;
          long size = file.Length;
          // Deleting a read-only file throws, so the attribute is cleared first.
          if ((file.Attributes & FileAttributes.ReadOnly) != 0) {
            file.Attributes = FileAttributes.Normal;
          }
          file.Delete();
          freed += size;
        } catch {
        }
      }

      DateTime cutoff = DateTime.Now.AddDays(-7);
      // Sorting by path length, longest first, visits children before their parents, so a folder
      // emptied by removing its subfolders can go in the same pass. Example: Temp\a\b is removed
      // before Temp\a.
      foreach (string dir in Checks.SafeDirs(temp, false).OrderByDescending(x => x.Length).ToList()) {
        try {
          // Reparse points are skipped so a link is not followed or removed, and folders created
          // in the last seven days stay.
          if ((File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0 || Directory.GetCreationTime(dir) >= cutoff) continue;
          if (Directory.EnumerateFileSystemEntries(dir).Any()) continue;
          // The delete is not recursive, so it throws if anything appeared meanwhile, and the
          // catch leaves that folder.
          Directory.Delete(dir, false);
        } catch {
        }
      }
      return freed;
    }

    /// <summary>
    /// Restores the value saved by Space: a null saved value meant absent, so the value is deleted;
    /// otherwise the old number is written back.
    /// </summary>
    private static void SenseBack(List<Dictionary<string, object>> results) {
      Dictionary<string, object> undo = LoadUndo();
      if (!undo.ContainsKey("sense")) {
        results.Add(Item("sense", false, "nothing", null));
        return;
      }
      object prev = undo["sense"];
      using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Checks.StoragePolicy)) {
        if (prev == null) {
          key.DeleteValue("01", false);
        } else {
          key.SetValue("01", Convert.ToInt32(prev), RegistryValueKind.DWord);
        }
      }
      int days;
      // Success means Storage Sense now reads off, or the restored value was 1, in which case on
      // is the expected state.
      bool ok = !Checks.StorageSense(out days) || prev != null && Convert.ToInt32(prev) == 1;
      // Undo data is dropped only on success, so a failed attempt can be repeated.
      if (ok) undo.Remove("sense");
      SaveUndo(undo);
      results.Add(Item("sense", ok, ok ? null : "failed", null));
    }

    // Only Microsoft's own antivirus is turned on or updated.
    private static void Security(List<string> picks, List<Dictionary<string, object>> results) {
      // The current security check decides eligibility: its products must include the built-in
      // antivirus, otherwise every pick is answered "cant".
      Dictionary<string, object> check = Checks.RunOne("security");
      if (!MicrosoftProtection(check)) {
        foreach (string pick in picks) {
          results.Add(Item(pick, false, "cant", null));
        }
        return;
      }

      var jobs = new List<string>();
      bool listUpdated = false;
      // With tamper protection on, "on" is not sent to the elevated job, and its result rests on
      // the read-back alone.
      bool tamper = Checks.DefenderTamperProtected();
      if (picks.Contains("on") && !tamper) jobs.Add("on");
      if (picks.Contains("list")) {
        // The signature update is first tried without elevation; only a nonzero result hands
        // "list" to the elevated copy.
        listUpdated = SignatureUpdate() == 0;
        if (!listUpdated) jobs.Add("list");
      }
      int code = jobs.Count > 0 ? Elevated("defender", jobs) : 0;
      // An elevated exit code of 0 means each requested step, the update included, succeeded.
      if (jobs.Contains("list") && code == 0) listUpdated = true;

      Dictionary<string, object> now = check;
      // Polls up to ten times, a second apart, because the new state can take a moment to show in
      // the check.
      for (int k = 0; k < 10; k++) {
        now = Checks.RunOne("security");
        if (Convert.ToString(now["state"]) == "ok") break;
        Thread.Sleep(1000);
      }
      string note = Convert.ToString(now["note"]);
      // A note saying an update is needed still means protection is running, so "on" counts as
      // done.
      bool on = Convert.ToString(now["state"]) == "ok" || note.Contains("needs an update");
      if (picks.Contains("on")) {
        results.Add(Item("on", on, on ? null : code == Declined ? "declined" : "blocked", null));
      }
      if (picks.Contains("list")) {
        bool current = Convert.ToString(now["state"]) == "ok";
        // The list counts as current when the check is fully ok, or when an update ran and
        // protection is on.
        bool ok = current || (listUpdated && on);
        results.Add(Item("list", ok, ok ? null : code == Declined ? "declined" : "failed", null));
      }
    }

    /// <summary>
    /// Looks for one of two product-name forms in the check's products; a missing or non-enumerable
    /// entry gives false.
    /// </summary>
    private static bool MicrosoftProtection(Dictionary<string, object> check) {
      IEnumerable products = check.ContainsKey("products") ? check["products"] as IEnumerable : null;
      if (products == null) return false;
      foreach (object product in products) {
        string name = Convert.ToString(product);
        if (name == "Windows Defender" || name.StartsWith("Microsoft Defender")) return true;
      }
      return false;
    }

    /// <summary>
    /// Runs the antivirus command-line tool with -SignatureUpdate and returns its exit code; a
    /// missing tool, a failure to start or a run longer than ten minutes (600000 ms) returns 1.
    /// </summary>
    private static int SignatureUpdate() {
      string tool = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Windows Defender\\MpCmdRun.exe");
      if (!File.Exists(tool)) return 1;
      try {
        var start = new ProcessStartInfo(tool, "-SignatureUpdate");
        start.UseShellExecute = false;
        start.CreateNoWindow = true;
        using (Process p = Process.Start(start)) {
          if (!p.WaitForExit(600000)) return 1;
          return p.ExitCode;
        }
      } catch {
        return 1;
      }
    }

    /// <summary>
    /// Opens the update settings page, waits 1.5 seconds, then asks UsoClient to start a scan;
    /// started means that tool exited with 0 within 30 seconds. Without UsoClient the settings
    /// action page is opened and the scan counts as started.
    /// </summary>
    private static void Updates(List<string> picks, List<Dictionary<string, object>> results) {
      if (picks.Contains("scan")) {
        bool started = false;
        try {
          Process.Start(new ProcessStartInfo("ms-settings:windowsupdate") { UseShellExecute = true });
          Thread.Sleep(1500);
          string uso = Path.Combine(Environment.SystemDirectory, "UsoClient.exe");
          if (File.Exists(uso)) {
            using (Process p = Process.Start(new ProcessStartInfo(uso, "StartInteractiveScan") { UseShellExecute = false, CreateNoWindow = true })) {
              started = p.WaitForExit(30000) && p.ExitCode == 0;
            }
          } else {
            Process.Start(new ProcessStartInfo("ms-settings:windowsupdate-action") { UseShellExecute = true });
            started = true;
          }
        } catch {
        }
        results.Add(Item("scan", started, started ? null : "failed", null));
      }
      // The restart pick is only recorded as accepted; nothing restarts here.
      if (picks.Contains("restart")) {
        results.Add(Item("restart", true, null, null));
      }
    }

    /// <summary>
    /// Starts shutdown.exe for an immediate restart (/r with a zero delay); a failure to start it
    /// is ignored.
    /// </summary>
    public static void Restart() {
      try {
        Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "shutdown.exe"), "/r /t 0") { UseShellExecute = false, CreateNoWindow = true });
      } catch {
      }
    }

    /// <summary>
    /// Only the "on" pick does anything. A policy-managed firewall, or any other firewall product
    /// listed under "other", is reported without trying.
    /// </summary>
    private static void FirewallOn(List<string> picks, List<Dictionary<string, object>> results) {
      if (!picks.Contains("on")) return;
      Dictionary<string, object> firewall = Checks.Firewall();
      // firewall["policy"] has to be a bool and "other" a collection; otherwise these casts throw.
      if ((bool)firewall["policy"]) {
        results.Add(Item("on", false, "policy", null));
        return;
      }
      if (((ICollection)firewall["other"]).Count > 0) {
        results.Add(Item("on", false, "cant", null));
        return;
      }
      // The elevated job turns the firewall on for all profiles, and the result comes from a fresh
      // check reading "ok".
      int code = Elevated("firewall", new[] { "on" });
      Dictionary<string, object> after = Checks.Firewall();
      bool ok = Convert.ToString(after["state"]) == "ok";
      results.Add(Item("on", ok, ok ? null : code == Declined ? "declined" : "failed", null));
    }

    /// <summary>
    /// One printer list is read up front with a 15-second limit, and a null list fails every pick.
    /// Virtual printers are left out of clearing and resuming, but the full list is still used to
    /// find the old default.
    /// </summary>
    private static void PrintersFix(List<string> picks, List<Dictionary<string, object>> results) {
      List<Checks.PrinterInfo> all = Checks.PrinterList(15000);
      if (all == null) {
        foreach (string pick in picks) {
          results.Add(Item(pick, false, "failed", null));
        }
        return;
      }
      List<Checks.PrinterInfo> real = all.Where(p => !p.Virtual).ToList();

      if (picks.Contains("jobs")) {
        // Stuck jobs are first cancelled through WMI in this process; the elevated spooler clear
        // runs only if the same printers still show stuck jobs 1.5 seconds later.
        List<string> stuck = real.Where(p => p.Stuck > 0).Select(p => p.Name).ToList();
        int code = 0;
        if (stuck.Count > 0) {
          CancelJobs(stuck);
          Thread.Sleep(1500);
          List<Checks.PrinterInfo> again = Checks.PrinterList(15000);
          if (again != null && again.Any(p => stuck.Contains(p.Name) && p.Stuck > 0)) {
            code = Elevated("spooler", new[] { "clear" });
          }
        }
        List<Checks.PrinterInfo> after = Checks.PrinterList(15000);
        // With no stuck printers the name list is empty, so the pick succeeds whenever the printer
        // list can be read.
        bool ok = after != null && !after.Any(p => stuck.Contains(p.Name) && p.Stuck > 0);
        results.Add(Item("jobs", ok, ok ? null : code == Declined ? "declined" : "failed", null));
      }

      if (picks.Contains("resume")) {
        List<string> names = real.Where(p => p.Paused || p.UseOffline).Select(p => p.Name).ToList();
        int code = 0;
        if (names.Count > 0) {
          ResumePrinters(names);
          List<Checks.PrinterInfo> again = Checks.PrinterList(15000);
          // Here a failed re-read also leads to elevation, unlike the jobs step.
          if (again == null || again.Any(p => names.Contains(p.Name) && (p.Paused || p.UseOffline))) {
            code = Elevated("printers", names);
          }
        }
        List<Checks.PrinterInfo> after = Checks.PrinterList(15000);
        bool ok = after != null && !after.Any(p => names.Contains(p.Name) && (p.Paused || p.UseOffline));
        results.Add(Item("resume", ok, ok ? null : code == Declined ? "declined" : "failed", null));
      }

      if (picks.Contains("default")) {
        Checks.PrinterInfo old = all.FirstOrDefault(p => p.Default);
        // The new default is the first real printer that is neither offline nor in error, else the
        // first real printer; with none the pick fails.
        Checks.PrinterInfo target = real.FirstOrDefault(p => !p.Offline && !p.Error) ?? real.FirstOrDefault();
        bool ok = false;
        if (target != null && SetDefaultPrinter(target.Name)) {
          List<Checks.PrinterInfo> after = Checks.PrinterList(15000);
          ok = after != null && after.Any(p => p.Name == target.Name && p.Default);
          // The old default is saved only after the change reads back, and only when there was
          // one.
          if (ok && old != null) {
            Dictionary<string, object> undo = LoadUndo();
            undo["printerDefault"] = old.Name;
            SaveUndo(undo);
          }
        }
        results.Add(Item("default", ok, ok ? null : "failed", ok ? "Prints go to " + target.Name : null));
      }
    }

    /// <summary>
    /// Deletes each print job whose name, up to its last comma, matches a listed printer. Example:
    /// "Lab, Floor 2, 7" splits at the last comma to "Lab, Floor 2", so commas inside printer names
    /// still match.
    /// </summary>
    private static void CancelJobs(List<string> printers) {
      try {
        foreach (ManagementObject job in new ManagementObjectSearcher("root\\cimv2", "SELECT Name FROM Win32_PrintJob").Get()) {
          // A job's name is "printer, job number".
          string name = Convert.ToString(job["Name"]);
          int comma = name.LastIndexOf(',');
          if (comma > 0 && printers.Contains(name.Substring(0, comma))) {
            try { job.Delete(); }
            catch { }
          }
        }
      } catch {
      }
    }

    /// <summary>
    /// Finds the WMI printer by exact name and calls its SetDefaultPrinter method, where a return
    /// of 0 means success; no match or any exception gives false.
    /// </summary>
    private static bool SetDefaultPrinter(string name) {
      try {
        foreach (ManagementObject printer in new ManagementObjectSearcher("root\\cimv2", "SELECT DeviceID, Name FROM Win32_Printer").Get()) {
          if (Convert.ToString(printer["Name"]) == name) {
            return Convert.ToUInt32(printer.InvokeMethod("SetDefaultPrinter", null)) == 0;
          }
        }
      } catch {
      }
      return false;
    }

    // Resumes paused printers and takes them out of offline use.
    // Returns how many steps failed.
    internal static int ResumePrinters(ICollection<string> names) {
      int failures = 0;
      try {
        foreach (ManagementObject printer in new ManagementObjectSearcher("root\\cimv2", "SELECT DeviceID, Name, PortName, DriverName, WorkOffline, PrinterState FROM Win32_Printer").Get()) {
          string name = Convert.ToString(printer["Name"]);
          // Virtual printers are skipped here too, since the elevated job passes its names
          // straight in.
          if (!names.Contains(name) || Checks.VirtualPrinter(name, Convert.ToString(printer["PortName"]), Convert.ToString(printer["DriverName"]))) continue;
          try {
            // Resume is only called when the lowest bit of PrinterState is set; a nonzero return
            // counts one failure.
            if ((Convert.ToInt64(printer["PrinterState"]) & 1) != 0 && Convert.ToUInt32(printer.InvokeMethod("Resume", null)) != 0) {
              failures++;
            }
          } catch {
            failures++;
          }
          try {
            // Clearing WorkOffline needs Put to write the property back. Its failure counts
            // separately, so one printer can add two failures.
            if (Convert.ToBoolean(printer["WorkOffline"])) {
              printer["WorkOffline"] = false;
              printer.Put();
            }
          } catch {
            failures++;
          }
        }
      } catch {
        // A failed query counts as one failure, so the elevated job still exits nonzero.
        failures++;
      }
      return failures;
    }

    /// <summary>
    /// Makes the printer saved as the earlier default the default again; the saved name is dropped
    /// only on success, so a later attempt can retry.
    /// </summary>
    private static void DefaultBack(List<Dictionary<string, object>> results) {
      Dictionary<string, object> undo = LoadUndo();
      string name = undo.ContainsKey("printerDefault") ? Convert.ToString(undo["printerDefault"]) : null;
      if (name == null) {
        results.Add(Item("default", false, "nothing", null));
        return;
      }
      bool ok = SetDefaultPrinter(name);
      if (ok) {
        undo.Remove("printerDefault");
        SaveUndo(undo);
      }
      results.Add(Item("default", ok, ok ? null : "failed", null));
    }

    // Automatic sign-in is only turned off once the user has said they
    // know their password.
    private static void SignInOff(List<string> picks, List<Dictionary<string, object>> results) {
      // Without "know" nothing changes and each pick is answered "cant".
      if (!picks.Contains("know")) {
        foreach (string pick in picks) {
          results.Add(Item(pick, false, "cant", null));
        }
        return;
      }
      results.Add(Item("know", true, null, null));
      // When automatic sign-in is already off, nothing is sent to the elevated copy and no result
      // is added for removepw.
      if (!Checks.AutoSignIn()) {
        if (picks.Contains("off")) {
          results.Add(Item("off", true, null, "Already asks"));
        }
        return;
      }

      var jobs = new List<string>();
      if (picks.Contains("off")) jobs.Add("off");
      // removepw is sent only when a saved password exists.
      if (picks.Contains("removepw") && Checks.SavedSignInPassword()) jobs.Add("removepw");
      if (jobs.Count == 0) return;

      int code = Elevated("signin", jobs);
      // removed is read after the elevated job and is true only for a requested removal.
      bool removed = jobs.Contains("removepw") && !Checks.SavedSignInPassword();
      if (picks.Contains("off")) {
        bool off = !Checks.AutoSignIn();
        // An undo marker is stored only when turning off worked and the saved password was kept.
        if (off && !removed) {
          Dictionary<string, object> undo = LoadUndo();
          undo["signin"] = true;
          SaveUndo(undo);
        }
        Dictionary<string, object> item = Item("off", off, off ? null : code == Declined ? "declined" : "failed", null);
        if (off && removed) {
          // Without the saved password, automatic sign-in cannot come back.
          item["noUndo"] = true;
        }
        results.Add(item);
      }
      if (jobs.Contains("removepw")) {
        results.Add(Item("removepw", removed, removed ? null : code == Declined ? "declined" : "failed", null));
      }
    }

    /// <summary>
    /// Asks the elevated copy to switch automatic sign-in back on and checks that it reads on; the
    /// undo marker stays when that fails.
    /// </summary>
    private static void SignInBack(List<Dictionary<string, object>> results) {
      Dictionary<string, object> undo = LoadUndo();
      if (!undo.ContainsKey("signin")) {
        results.Add(Item("off", false, "nothing", null));
        return;
      }
      int code = Elevated("signin", new[] { "on" });
      bool ok = Checks.AutoSignIn();
      if (ok) {
        undo.Remove("signin");
        SaveUndo(undo);
      }
      results.Add(Item("off", ok, ok ? null : code == Declined ? "declined" : "failed", null));
    }

    // Remote-access programs: installed ones are uninstalled, ones running
    // from the user's own folders are closed and sent to the Recycle Bin.
    private static void Remote(List<string> picks, List<Dictionary<string, object>> results) {
      List<Checks.RemoteEntry> entries = Checks.RemoteEntries();
      foreach (string app in picks) {
        // An installed entry is preferred over a running one for the same app, so the uninstaller
        // is tried first.
        Checks.RemoteEntry entry = entries.FirstOrDefault(x => x.App == app && x.Kind == "installed")
            ?? entries.FirstOrDefault(x => x.App == app);
        if (entry == null) {
          // An app no longer listed counts as done.
          results.Add(Item(app, true, null, "Already gone"));
          continue;
        }

        string why;
        if (entry.Kind == "installed" && !string.IsNullOrEmpty(entry.Uninstall)) {
          why = RunUninstaller(entry.Uninstall);
        } else if (entry.Kind == "running" && Checks.InUserFolder(entry.Exe)) {
          why = CloseAndRecycle(entry.Exe);
        } else {
          why = "cant";
        }

        bool gone = false;
        // Polls up to 20 times, a second apart, while the removal takes effect; "declined" and
        // "cant" skip the wait, leaving gone false.
        for (int k = 0; k < 20 && why != "declined" && why != "cant"; k++) {
          gone = !Checks.RemoteEntries().Any(x => x.App == app);
          if (gone) break;
          Thread.Sleep(1000);
        }
        // A null why with gone false becomes "still": the step ran but the app is still listed.
        results.Add(Item(app, gone, gone ? null : why ?? "still", gone && entry.Kind == "running" ? "Closed, and moved to the Recycle Bin" : null));
      }
    }

    /// <summary>
    /// Runs an uninstall command through the shell and waits up to 15 minutes; null means it ran,
    /// which does not by itself mean the app is gone.
    /// </summary>
    private static string RunUninstaller(string command) {
      string file, args;
      SplitCommand(command, out file, out args);
      if (Path.GetFileNameWithoutExtension(file).Equals("msiexec", StringComparison.OrdinalIgnoreCase)) {
        // An install command in the uninstall entry: make it a removal.
        file = Path.Combine(Environment.SystemDirectory, "msiexec.exe");
        // Example: "/I{ABC}" and "/i {ABC}" both become "/X{ABC}".
        args = Regex.Replace(args, "/I\\s*\\{", "/X{", RegexOptions.IgnoreCase);
      }
      try {
        var start = new ProcessStartInfo(file, args);
        start.UseShellExecute = true;
        start.ErrorDialog = false;
        start.ErrorDialogParentHandle = Owner;
        using (Process p = Process.Start(start)) {
          if (p != null) p.WaitForExit(900000);
        }
        return null;
      } catch (Win32Exception e) {
        // 1223 is the same code Elevated maps to Declined, raised when the shell's elevation
        // prompt is refused.
        return e.NativeErrorCode == 1223 ? "declined" : "failed";
      } catch {
        return "failed";
      }
    }

    private static void SplitCommand(string command, out string file, out string args) {
      command = Environment.ExpandEnvironmentVariables(command.Trim());
      if (command.StartsWith("\"")) {
        int close = command.IndexOf('"', 1);
        // An unmatched opening quote (close is -1) takes the whole string, quotes trimmed, as the
        // file with no arguments.
        file = close > 1 ? command.Substring(1, close - 1) : command.Trim('"');
        args = close > 1 ? command.Substring(close + 1).Trim() : "";
        return;
      }
      int exe = command.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
      if (exe > 0) {
        file = command.Substring(0, exe + 4);
        args = command.Substring(exe + 4).Trim();
        return;
      }
      int space = command.IndexOf(' ');
      file = space > 0 ? command.Substring(0, space) : command;
      args = space > 0 ? command.Substring(space + 1) : "";
    }

    /// <summary>
    /// Kills each process whose main module path equals exe, ignoring case, then sends the file to
    /// the Recycle Bin; processes whose module cannot be read throw and are skipped.
    /// </summary>
    private static string CloseAndRecycle(string exe) {
      foreach (Process p in Process.GetProcesses()) {
        try {
          if (string.Equals(p.MainModule.FileName, exe, StringComparison.OrdinalIgnoreCase)) {
            p.Kill();
            p.WaitForExit(5000);
          }
        } catch {
        }
      }
      // The pause gives killed processes time to release the file before it is moved.
      Thread.Sleep(500);
      try {
        FileSystem.DeleteFile(exe, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin, UICancelOption.DoNothing);
        // With UICancelOption.DoNothing a cancelled dialog does not throw, so a file that still
        // exists is what marks failure.
        return File.Exists(exe) ? "failed" : null;
      } catch {
        return "failed";
      }
    }

    // Starts this program again with administrator rights to do one job.
    // The names are passed in base64 so no name can change the command line.
    private static int Elevated(string job, IEnumerable<string> names) {
      // Outside an installed copy, unless AdminAnywhere is set, no elevation is tried and 1 is
      // returned as a failure.
      if (!Install.IsInstalledCopy() && !AdminAnywhere) return 1;
      // Example: job "signin" with names off and removepw gives "/admin signin b2Zm cmVtb3ZlcHc=".
      string args = "/admin " + job + " " + string.Join(" ", names.Select(n => Convert.ToBase64String(Encoding.UTF8.GetBytes(n))));
      var start = new ProcessStartInfo(Assembly.GetExecutingAssembly().Location, args);
      start.UseShellExecute = true;
      start.Verb = "runas";
      start.WindowStyle = ProcessWindowStyle.Hidden;
      start.ErrorDialog = false;
      start.ErrorDialogParentHandle = Owner;
      try {
        using (Process p = Process.Start(start)) {
          if (p == null) return 1;
          // A job still running after 12 minutes counts as failed (1) and is left running.
          if (!p.WaitForExit(720000)) return 1;
          return p.ExitCode;
        }
      } catch (Win32Exception e) {
        // A refused elevation prompt surfaces as Win32Exception 1223 and maps to Declined, so
        // callers can tell a refusal from a failure.
        return e.NativeErrorCode == 1223 ? Declined : 1;
      } catch {
        return 1;
      }
    }

    // The elevated copy's entry point. Returns 0 when all went well, the
    // number of failed steps otherwise, and 2 for an unknown job.
    public static int Admin(string[] args) {
      // args[0] is the job; each later argument is decoded from base64 UTF-8, and one bad argument
      // rejects the whole call with 2.
      if (args.Length == 0) return 2;
      var names = new List<string>();
      for (int i = 1; i < args.Length; i++) {
        try {
          names.Add(Encoding.UTF8.GetString(Convert.FromBase64String(args[i])));
        } catch {
          return 2;
        }
      }

      int failures = 0;
      switch (args[0]) {
        case "startup-off":
          // The elevated copy lists startup items itself and matches them by name, writing off
          // values only to machine places.
          foreach (Checks.StartupItem item in Checks.StartupItems(false).Where(x => names.Contains(x.Name) && x.View != "keep")) {
            foreach (string id in item.Ids) {
              Place place = Place.Parse(id);
              if (place != null && place.Machine) {
                try { place.Write(place.OffValue()); }
                catch { failures++; }
              }
            }
          }
          return failures;

        case "startup-on":
          // Only machine places that currently read as off are written, so places already on are
          // left alone.
          foreach (Checks.StartupItem item in Checks.StartupItems(true).Where(x => names.Contains(x.Name))) {
            foreach (string id in item.Ids) {
              Place place = Place.Parse(id);
              if (place != null && place.Machine && place.IsOff()) {
                try { place.Write(place.OnValue()); }
                catch { failures++; }
              }
            }
          }
          return failures;

        case "spooler":
          try {
            // The service is stopped before its queued files are deleted and started after; a
            // timeout in either wait throws and is counted once. Files are deleted only when the
            // path ends in System32\spool\PRINTERS.
            string spool = Path.Combine(Path.Combine(Environment.SystemDirectory, "spool"), "PRINTERS");
            using (var spooler = new ServiceController("Spooler")) {
              if (spooler.Status != ServiceControllerStatus.Stopped) {
                spooler.Stop();
                spooler.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
              }
              if (Directory.Exists(spool) && spool.EndsWith("\\System32\\spool\\PRINTERS", StringComparison.OrdinalIgnoreCase)) {
                foreach (string file in Directory.GetFiles(spool)) {
                  try { File.Delete(file); }
                  catch { failures++; }
                }
              }
              spooler.Start();
              spooler.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            }
          } catch {
            failures++;
          }
          return failures;

        case "printers":
          // Reuses the resume code from the in-process attempt.
          return ResumePrinters(names);

        case "signin":
          try {
            // Under the local machine's Winlogon key, off and on write the string AutoAdminLogon
            // and removepw deletes DefaultPassword; a missing key returns 1.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Checks.Winlogon, true)) {
              if (key == null) return 1;
              if (names.Contains("off")) key.SetValue("AutoAdminLogon", "0", RegistryValueKind.String);
              if (names.Contains("on")) key.SetValue("AutoAdminLogon", "1", RegistryValueKind.String);
              if (names.Contains("removepw")) key.DeleteValue("DefaultPassword", false);
            }
          } catch {
            failures++;
          }
          return failures;

        case "firewall":
          try {
            // netsh's exit code is the only sign of success; if it has not exited after 30
            // seconds, reading ExitCode throws and counts as a failure.
            using (Process p = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "netsh.exe"), "advfirewall set allprofiles state on") { UseShellExecute = false, CreateNoWindow = true })) {
              p.WaitForExit(30000);
              if (p.ExitCode != 0) failures++;
            }
          } catch {
            failures++;
          }
          return failures;

        case "defender":
          if (names.Contains("on")) {
            try {
              // Real-time monitoring is switched on through the antivirus's WMI preference class
              // by calling Set with DisableRealtimeMonitoring false.
              using (var preference = new ManagementClass("root\\Microsoft\\Windows\\Defender", "MSFT_MpPreference", null)) {
                ManagementBaseObject input = preference.GetMethodParameters("Set");
                input["DisableRealtimeMonitoring"] = false;
                preference.InvokeMethod("Set", input, null);
              }
            } catch {
              failures++;
            }
          }
          if (names.Contains("list") && SignatureUpdate() != 0) failures++;
          return failures;

        default:
          return 2;
      }
    }

    /// <summary>
    /// Creates the per-user data folder when needed and returns it; the undo and log paths both go
    /// through here.
    /// </summary>
    private static string DataDir() {
      string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolraRa");
      Directory.CreateDirectory(dir);
      return dir;
    }

    /// <summary>
    /// A missing, unreadable or non-object file gives an empty dictionary, so callers never get
    /// null.
    /// </summary>
    private static Dictionary<string, object> LoadUndo() {
      try {
        string path = Path.Combine(DataDir(), "undo.json");
        var undo = File.Exists(path) ? Json.Read(File.ReadAllText(path)) as Dictionary<string, object> : null;
        if (undo != null) return undo;
      } catch {
      }
      return new Dictionary<string, object>();
    }

    /// <summary>
    /// Rewrites the whole file; a write error is swallowed, so a change can succeed without its
    /// undo being kept.
    /// </summary>
    private static void SaveUndo(Dictionary<string, object> undo) {
      try {
        File.WriteAllText(Path.Combine(DataDir(), "undo.json"), Json.Write(undo));
      } catch {
      }
    }

    /// <summary>
    /// Returns the named sub-dictionary, creating and attaching it when missing or not a
    /// dictionary, so edits to it are saved along with the undo data.
    /// </summary>
    private static Dictionary<string, object> Section(Dictionary<string, object> undo, string name) {
      var section = undo.ContainsKey(name) ? undo[name] as Dictionary<string, object> : null;
      if (section == null) {
        section = new Dictionary<string, object>();
        undo[name] = section;
      }
      return section;
    }

    /// <summary>
    /// Treats anything not enumerable, including null, as an empty list.
    /// </summary>
    private static IEnumerable AsList(object o) {
      return o as IEnumerable ?? new object[0];
    }

    /// <summary>
    /// Appends one line: local time, what, then picks and items as JSON, separated by two spaces;
    /// errors are ignored.
    /// </summary>
    private static void Log(string what, List<string> picks, List<Dictionary<string, object>> items) {
      try {
        File.AppendAllText(Path.Combine(DataDir(), "fixes.log"),
            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + what + "  " + Json.Write(picks) + "  " + Json.Write(items) + Environment.NewLine);
      } catch {
      }
    }

    // Where a startup entry's on/off state is kept: the StartupApproved
    // keys for Run entries and the Startup folder, or a Store app's
    // startup task.
    private class Place {
      /// <summary>
      /// Per-user registry path under which each Store app's startup tasks are kept, one subkey per
      /// package and task.
      /// </summary>
      private const string Tasks = "Software\\Classes\\Local Settings\\Software\\Microsoft\\Windows\\CurrentVersion\\AppModel\\SystemAppData\\";

      /// <summary>
      /// True for local-machine places, which only the elevated copy writes.
      /// </summary>
      public bool Machine;
      public bool Store;
      /// <summary>
      /// For Run and folder places, the StartupApproved subkey name; for Store places, the package
      /// key.
      /// </summary>
      public string Sub;
      /// <summary>
      /// The value name for Run and folder places, or the task key name for Store places.
      /// </summary>
      public string Name;

      /// <summary>
      /// Ids are pipe-separated: run|hive|bitness|name, folder|hive|name or store|package|task, and
      /// the name is rejoined so names containing "|" survive. Example: run|HKLM|32|My|Tool gives a
      /// machine place in Run32 named My|Tool; a Store part with a backslash gives null.
      /// </summary>
      public static Place Parse(string id) {
        string[] part = id.Split('|');
        if (part[0] == "run" && part.Length >= 4) {
          return new Place {
            Machine = part[1] == "HKLM",
            Sub = part[1] == "HKLM" && part[2] == "32" ? "Run32" : "Run",
            Name = string.Join("|", part, 3, part.Length - 3)
          };
        }
        if (part[0] == "folder" && part.Length >= 3) {
          return new Place {
            Machine = part[1] == "HKLM",
            Sub = "StartupFolder",
            Name = string.Join("|", part, 2, part.Length - 2)
          };
        }
        if (part[0] == "store" && part.Length >= 3 && part[1].IndexOf('\\') < 0 && part[2].IndexOf('\\') < 0) {
          return new Place { Store = true, Sub = part[1], Name = part[2] };
        }
        return null;
      }

      private RegistryKey Root {
        get { return Machine ? Registry.LocalMachine : Registry.CurrentUser; }
      }

      /// <summary>
      /// Store places return the State DWORD as four bytes, or null if absent or not an int; other
      /// places return the raw binary value, or null if the key or value is missing or not binary.
      /// </summary>
      public byte[] Read() {
        if (Store) {
          using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Tasks + Sub + "\\" + Name)) {
            object state = key == null ? null : key.GetValue("State");
            return state is int ? BitConverter.GetBytes((int)state) : null;
          }
        }
        using (RegistryKey key = Root.OpenSubKey(Checks.ApprovedRoot + Sub)) {
          return key == null ? null : key.GetValue(Name) as byte[];
        }
      }

      /// <summary>
      /// For Store tasks only an existing key is written, and null or short values are ignored;
      /// otherwise the StartupApproved subkey is created if needed and null deletes the value.
      /// </summary>
      public void Write(byte[] value) {
        if (Store) {
          using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Tasks + Sub + "\\" + Name, true)) {
            if (key != null && value != null && value.Length >= 4) {
              key.SetValue("State", BitConverter.ToInt32(value, 0), RegistryValueKind.DWord);
            }
          }
          return;
        }
        using (RegistryKey key = Root.CreateSubKey(Checks.ApprovedRoot + Sub)) {
          if (value == null) {
            key.DeleteValue(Name, false);
          } else {
            key.SetValue(Name, value, RegistryValueKind.Binary);
          }
        }
      }

      /// <summary>
      /// Example: a value starting with 3 gives 3 &amp; 1 = 1, off; OnValue's 2 gives 2 &amp; 1 =
      /// 0, on. For Store tasks, state 1 is off.
      /// </summary>
      public bool IsOff() {
        byte[] value = Read();
        if (Store) return value != null && BitConverter.ToInt32(value, 0) == 1;
        return value != null && value.Length > 0 && (value[0] & 1) == 1;
      }

      // Off: 3 and the time it was turned off. A Store task's state 1 is off.
      public byte[] OffValue() {
        if (Store) return BitConverter.GetBytes(1);
        byte[] value = new byte[12];
        value[0] = 3;
        // Bytes 4 to 11 hold the current time as a file time; bytes 1 to 3 stay zero.
        BitConverter.GetBytes(DateTime.Now.ToFileTime()).CopyTo(value, 4);
        return value;
      }

      /// <summary>
      /// Twelve bytes with 2 first and the rest zero; a Store task's on state is 2.
      /// </summary>
      public byte[] OnValue() {
        if (Store) return BitConverter.GetBytes(2);
        byte[] value = new byte[12];
        value[0] = 2;
        return value;
      }
    }
}
