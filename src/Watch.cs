using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;

// The quick daily check, and pop-ups when something needs the person's attention.
//
// The pop-ups are toasts, so Windows shows them whether or not OkayPC is open. A
// small task runs the check once a day; every 30 days that run is also the monthly
// checkup.
//
// What gets a toast is decided in Compare: Windows Security turned off; a drive
// showing wear; a disk that is nearly full; remote-access software or pop-up sites
// that were not on this PC before. A check that could not look is quiet. The lists of
// remote-access apps and pop-up sites are kept in the state file, so only what is new
// since the last run is news.
internal static class Watch {
  public const string AppId = "OkayPC";
  internal const string Scheme = "okaypc";
  private const string TaskVersion = "(task version 2)";

  public static readonly string[] Keys = { "monthly", "okToo", "security", "remote", "popups", "drive", "space" };
  private static readonly string[] Alerts = { "remote", "security", "drive", "space", "popups" };
  public static readonly string[] Screens = { "results", "remote", "security", "drive", "space", "popups" };

  private static bool Testing { get { return false; } }

  private static string Dir() {
    if (Testing) return License.Dir();
    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppId);
  }
  private static string SettingsFile() { return Path.Combine(Dir(), "settings.json"); }
  private static string StateFile() { return Path.Combine(Dir(), "watch.json"); }

  // Every key, with the defaults — on, except Ok-too — unless the person has said
  // otherwise.
  public static Dictionary<string, object> Settings() {
    var d = new Dictionary<string, object>();
    // Every key starts as true except okToo.
    foreach (var k in Keys) d[k] = k != "okToo";
    var s = ReadJson(SettingsFile());
    // Only boolean values override a default. A wrong type or an unknown key in the file is
    // ignored.
    foreach (var k in Keys) if (s.ContainsKey(k) && s[k] is bool) d[k] = s[k];
    return d;
  }
  public static bool Save(string key, object on) {
    // The settings are written only for a paid licence, a known key and a bool value. Any other
    // input returns false and changes nothing.
    if (!License.Paid || Array.IndexOf(Keys, key) < 0 || !(on is bool)) return false;
    var s = Settings(); s[key] = on; WriteJson(SettingsFile(), s);
    Sync();
    return true;
  }

  // The daily task follows the settings: kept while any alert or the family's report
  // is on, removed otherwise.
  public static void Sync() {
    if (Testing) return;
    try {
      var s = Settings();
      // okToo alone does not keep the task. It only changes what a monthly checkup says.
      bool on = License.Paid && (Keys.Any(k => k != "okToo" && (bool)s[k]) || Family.Started());
      if (on) { Register(); EnsureTask(); }
      else Install.RemoveWatchTask(TaskName());
    } catch { }
  }

  // Whether a toast can be shown at all: the notifier for OkayPC's own AppUserModelId
  // is there and banners are allowed.
  public static bool NotificationsOn() {
    try {
      string why;
      return Allowed(ToastNotificationManager.CreateToastNotifier(AppId), out why);
    } catch { return false; }
  }
  // The exception is how Windows reports notifications being turned off - for the whole
  // PC, at the system level - so it is no answer. Then go to what that setting reads.
  static bool Allowed(ToastNotifier n, out string why) {
    try {
      NotificationSetting s = n.Setting;
      why = "notifications: " + s;
      return s == NotificationSetting.Enabled;
    } catch {
      object v = Registry.GetValue(
          @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\PushNotifications",
          "ToastEnabled", 1);
      why = "notifications are off for the whole PC";
      // A missing ToastEnabled value reads as the default 1, meaning on. Only a stored integer 0
      // counts as off.
      return !(v is int) || (int)v != 0;
    }
  }
  // The task and the toasts belong to the account that is signed in, not to
  // whoever last clicked Install - people share a PC, and a SYSTEM task would show
  // its toasts on the desktop of whoever is not signed in.
  static string Sid() {
    using (var id = System.Security.Principal.WindowsIdentity.GetCurrent())
      return id.User.Value;
  }
  // The task's name on this account, and a version mark inside its description:
  // EnsureTask compares a task's command path and its version, and keeps a task with
  // this exact name only if both match - otherwise it is registered fresh over it.
  public static string TaskName() { return "OkayPC daily check " + Sid(); }
  private static string Exe() { return Path.GetFullPath(Process.GetCurrentProcess().MainModule.FileName); }
  // Created when a feature turns on. A task on an older version, or pointing at a
  // different path, is replaced.
  private static void EnsureTask() {
    string name = TaskName(), exe = Exe();
    string xml = Run("schtasks.exe", "/query /tn \"" + name + "\" /xml");
    // The command path sits XML-escaped inside the task XML, so the escaped form is what is
    // searched for. The check is case-insensitive because Windows paths are. If schtasks fails, or
    // the task is missing, xml is null and the task is created.
    if (xml != null && xml.IndexOf(SecurityElement.Escape(exe), StringComparison.OrdinalIgnoreCase) >= 0
        && xml.Contains(TaskVersion)) return;
    string sid = Sid();
    string xmlDoc =
      "<?xml version=\"1.0\" encoding=\"UTF-16\"?>\r\n" +
      "<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">" +
      "<RegistrationInfo><Author>OkayPC</Author><Description>OkayPC's quick daily check," +
      " for its monthly checkup and alerts. Turn them off in OkayPC, under the ... menu," +
      " Checkups and alerts. " + TaskVersion + "</Description></RegistrationInfo>" +
      "<Triggers><CalendarTrigger><StartBoundary>2026-01-01T11:00:00</StartBoundary>" +
      "<Enabled>true</Enabled><ScheduleByDay><DaysInterval>1</DaysInterval></ScheduleByDay>" +
      "</CalendarTrigger></Triggers>" +
      "<Principals><Principal id=\"Author\"><UserId>" + sid + "</UserId>" +
      "<LogonType>InteractiveToken</LogonType><RunLevel>LeastPrivilege</RunLevel></Principal></Principals>" +
      "<Settings><MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>" +
      // StartWhenAvailable runs a day's check that was missed while the PC was off.
      "<DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries><StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>" +
      "<StartWhenAvailable>true</StartWhenAvailable><RunOnlyIfNetworkAvailable>false</RunOnlyIfNetworkAvailable>" +
      "<IdleSettings><StopOnIdleEnd>false</StopOnIdleEnd><RestartOnIdle>false</RestartOnIdle></IdleSettings>" +
      "<AllowStartOnDemand>true</AllowStartOnDemand><Enabled>true</Enabled>" +
      "<Hidden>false</Hidden><ExecutionTimeLimit>PT10M</ExecutionTimeLimit><Priority>7</Priority></Settings>" +
      "<Actions Context=\"Author\"><Exec><Command>" + SecurityElement.Escape(exe) + "</Command>" +
      "<Arguments>/watch</Arguments></Exec></Actions></Task>";
    string file = Path.Combine(Path.GetTempPath(), "OkayPC-task-" + Process.GetCurrentProcess().Id + ".xml");
    try {
      // Encoding.Unicode writes UTF-16 with a byte-order mark, which matches the encoding the XML
      // declaration names.
      File.WriteAllText(file, xmlDoc, Encoding.Unicode);
      // /f overwrites an existing task with this name, so a stale task is replaced in place.
      Run("schtasks.exe", "/create /tn \"" + name + "\" /xml \"" + file + "\" /f");
    } finally {
      // The temporary file is deleted even when the create fails. A failed delete is ignored.
      try { File.Delete(file); } catch { }
    }
  }

  private static void Register() {
    string exe = Exe();
    // The task runs OkayPC as a plain exe. Toasts are tied to this AppUserModelId, and its
    // registration under HKCU supplies the name and logo shown on them.
    using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\AppUserModelId\" + AppId)) {
      k.SetValue("DisplayName", AppId);
      // A toast omits its logo placement when the source cannot be resolved.
      string logo = Logo();
      if (logo != null) k.SetValue("IconUri", logo);
    }
    // The toast's buttons are protocol links back into the app.
    using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + Scheme)) {
      k.SetValue("", "URL:OkayPC"); k.SetValue("URL Protocol", "");
      using (var i = k.CreateSubKey("DefaultIcon")) i.SetValue("", "\"" + exe + "\",0");
      // "%1" passes the whole okaypc: link as the argument. ScreenFromLink turns it back into a
      // screen.
      using (var c = k.CreateSubKey(@"shell\open\command")) c.SetValue("", "\"" + exe + "\" \"%1\"");
    }
  }
  // The toast's logo ships with the app as OkayPC.png; without that file there is no
  // logo.
  private static string Logo() {
    string f = Path.Combine(Program.AppDir(), "OkayPC.png");
    return File.Exists(f) ? f : null;
  }

  // A toast's launch argument back to a screen -- exactly the named ones; anything
  // else opens the main window.
  public static string ScreenFromLink(string link) {
    if (link == null || !link.StartsWith(Scheme + ":", StringComparison.OrdinalIgnoreCase)) return null;
    var rest = link.Substring(Scheme.Length + 1).Trim('/', ' ').ToLowerInvariant();
    return Array.IndexOf(Screens, rest) >= 0 ? rest : null;
  }

  // -- the daily run -------------------------------------------------------

  // The hidden run, once a day. One pass at a time: a second run finds the mutex
  // taken and goes away again.
  //
  // Every result is also written, when a report path is given, to that file - what
  // the checks found, which alerts are new, and what the toast did - so a run can be
  // inspected afterwards without having been watched.
  public static int Daily(string report) {
    var R = new Dictionary<string, object>();
    Mutex mx = null;
    try {
      // The name is in the Local namespace, so only one run at a time is possible per signed-in
      // session.
      bool owns; mx = new Mutex(true, @"Local\OkayPC.Watch", out owns);
      // mx is cleared so the finally block never releases a mutex this process does not own.
      // ReleaseMutex would throw if it did.
      if (!owns) { mx = null; R["skipped"] = "already running"; return 0; }
      // The licence is checked first, so a lapsed one is known before anything runs.
      License.WeeklyCheck(false);
      // Unpaid, the task has nothing to do: remove it, so it does not run again.
      if (!License.Paid) {
        if (!Testing) Install.RemoveWatchTask(TaskName());
        R["paid"] = false; return 0;
      }
      if (!Testing) { Register(); }
      var s = Settings();
      var st = ReadJson(StateFile());
      var now = DateTime.Now;
      string today = now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

      // The monthly checkup and the alerts share one full pass when the checkup is
      // due; a check that pass did not run is run on its own below.
      // State keys are by name, so a new entry in Alerts orphans no other check's
      // stored flag.
      var found = new Dictionary<string, Dictionary<string, object>>();
      bool family = Family.Started();
      // This run's full pass, if it did one, so the family's monthly report can reuse it.
      List<Dictionary<string, object>> all = null;

      if ((bool)s["monthly"]) {
        // The checkup day comes from the time of the last checkup - the saved record's
        // own time, or the stored stamp.
        DateTime last = LastCheckup(st);
        // With no checkup time anywhere, the count starts today, so the first monthly checkup
        // comes 30 days after this run rather than on it.
        if (last == DateTime.MinValue) st["lastMonthly"] = Stamp(now);
        else if ((now - last).TotalDays >= 30) {
          all = FullCheckup(st, now, found);
          var monthlyNote = MonthlyNote(all, (bool)s["okToo"]);
          if (monthlyNote != null) { monthlyNote["at"] = Stamp(now); st["monthlyNote"] = monthlyNote; }
          else st.Remove("monthlyNote");
          R["monthly"] = true;
        }
      }
      if (family) {
        // The family's monthly report keeps its own time. When it is due it reuses this
        // run's pass, or a recent finished one, and walks every check again only when
        // neither is there.
        if (!st.ContainsKey("familyAt") || !TryStamp(st["familyAt"], out var fm)) {
          st["familyAt"] = Stamp(now);
        } else if ((now - fm).TotalDays >= 30) {
          string familyDay = now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
          // When an earlier pass is reused, RecentStates rewrites familyDay to that pass's own
          // date.
          var familyStates = all != null ? States(all) : RecentStates(now, ref familyDay);
          // FullCheckup also fills 'found', so the alert loop below reuses these results instead
          // of running the checks again.
          if (familyStates == null) { all = FullCheckup(st, now, found); familyStates = States(all); }
          st["familyMonthly"] = new Dictionary<string, object> {
            { "at", Stamp(now) }, { "checks", familyStates }, { "date", familyDay }
          };
          st["familyAt"] = Stamp(now);
        }
      } else {
        st.Remove("familyAt"); st.Remove("familyMonthly");
      }

      var alerts = new List<Dictionary<string, object>>();
      // The family's mail is compared against what was last mailed, apart from what was
      // last shown.
      var mail   = new List<Dictionary<string, object>>();
      foreach (string id in Alerts) {
        if (!found.ContainsKey(id)) found[id] = Checks.RunOne(id);
        // The "known." and "mail." keys keep separate histories. A toast that is shown does not
        // mark the family mail as sent, and a sent mail does not mark the toast as shown.
        var a = Compare(id, found[id], st, (bool)s[id], "known.");
        if (a != null) alerts.Add(a);
        // For the family comparison, 'on' is whether the family feature is started, not the
        // per-check setting.
        var m = Compare(id, found[id], st, family, "mail.");
        if (m != null) mail.Add(m);
      }
      R["news"] = alerts.Select(a => a["id"]).ToList();
      if (family) {
        // The monthly report first.
        if (st.ContainsKey("familyMonthly") && st["familyMonthly"] is Dictionary<string, object> pending) {
          // One that could not be sent for a week is dropped.
          if (!TryStamp(pending["at"], out var pa) || (now - pa).TotalDays > 7) st.Remove("familyMonthly");
          else if (Family.SendMonthly(Dicts(pending["checks"]), pending.ContainsKey("date") ? Convert.ToString(pending["date"]) : null)) {
            st.Remove("familyMonthly"); R["familyMonthly"] = true;
          }
        }
        foreach (var m in mail) {
          string id = Convert.ToString(m["id"]);
          // Only remote alerts pass along the names of the added apps. Every other alert sends
          // null.
          var added = id == "remote" && m.ContainsKey("add") ? (List<string>)m["add"] : null;
          // Remembered only when the mail goes, so the next run compares against what
          // was sent.
          if (Family.SendAlert(id, added)) { Remember(m, st, "mail."); R["familyAlert." + id] = true; }
        }
      }
      // One toast a day: the first new alert, or else a pending monthly note. The day's
      // toast is not spent unless one is really shown.
      var n = alerts.FirstOrDefault();
      var note = st.ContainsKey("monthlyNote") ? st["monthlyNote"] as Dictionary<string, object> : null;
      if (note != null && StaleNote(note, now)) { st.Remove("monthlyNote"); note = null; }
      if (n == null && note != null) n = note;
      // lastToast holds a yyyy-MM-dd day. A stored value that is missing or not a string simply
      // fails to match, so a toast is allowed.
      bool shownToday = Convert.ToString(st.ContainsKey("lastToast") ? st["lastToast"] : "") == today;
      if (n != null && !shownToday && Show(n)) {
        st["lastToast"] = today; R["shown"] = n["title"];
        // A monthly note is shown once and then removed. An alert is remembered instead, so its
        // comparison stops reporting the same news.
        if (n == note) st.Remove("monthlyNote"); else Remember(n, st, "known.");
      } else if (n != null) {
        // The alert stays unremembered, so it is offered again on the next run.
        R["waiting"] = n["title"]; if (ShowFailed != null) R["why"] = ShowFailed;
      }
      st["lastRun"] = Stamp(now);
      WriteJson(StateFile(), st);
      return 0;
    } catch (Exception ex) { R["error"] = ex.GetType().Name + ": " + ex.Message; return 1; }
    finally {
      if (mx != null) { mx.ReleaseMutex(); mx.Dispose(); }
      if (report != null) { try { File.WriteAllText(report, Json.Write(R)); } catch { } }
    }
  }

  // A full checkup: every check, in order, with its stored states updated as it goes.
  // Shared by the monthly checkup and the family's monthly report.
  private static List<Dictionary<string, object>> FullCheckup(Dictionary<string, object> st, DateTime now, Dictionary<string, Dictionary<string, object>> found) {
    var all = new List<Dictionary<string, object>>();
    Checks.RunAll((int i, int n, Dictionary<string, object> c) => { all.Add(c); });
    if (!Testing) History.Add(all);
    // A full pass from either caller also restarts the monthly checkup's 30 days.
    st["lastMonthly"] = Stamp(now);
    foreach (var c in all) found[Convert.ToString(c["id"])] = c;
    return all;
  }
  // The {id, state} pairs a full pass's result collapses to - the shape the family's
  // monthly report is sent and stored in.
  private static List<Dictionary<string, object>> States(IEnumerable<Dictionary<string, object>> checks) {
    return checks.Select(c => new Dictionary<string, object> { { "id", c["id"] }, { "state", c["state"] } }).ToList();
  }
  // The most recent finished pass's states, if that pass is recent enough to still
  // describe this PC - what the family's monthly report can reuse instead of walking
  // every check again when a monthly checkup has just run or just been done by hand.
  private static List<Dictionary<string, object>> RecentStates(DateTime now, ref string day) {
    var h = History.Read();
    var last = h.Count > 0 ? h[h.Count - 1] as Dictionary<string, object> : null;
    DateTime at;
    // A pass more than two days old is not reused. null tells the caller to run a full checkup
    // instead.
    if (last == null || !last.ContainsKey("at") || !TryStamp(last["at"], out at) || (now - at).TotalDays > 2) return null;
    var st = last.ContainsKey("states") ? last["states"] as Dictionary<string, object> : null;
    // A pass with no stored states is not reused either.
    if (st == null || st.Count == 0) return null;
    day = at.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    return st.Select(kv => new Dictionary<string, object> { { "id", kv.Key }, { "state", kv.Value } }).ToList();
  }

  private static List<Dictionary<string, object>> Dicts(object o) {
    var list = new List<Dictionary<string, object>>();
    if (o is IEnumerable e) foreach (var item in e) if (item is Dictionary<string, object> d) list.Add(d);
    return list;
  }

  // The time of the last checkup. When the newest saved result says the checkup
  // already happened, adopt its time: an upgrade must not restart the month.
  private static DateTime LastCheckup(Dictionary<string, object> st) {
    var last = DateTime.MinValue;
    if (st.ContainsKey("lastMonthly") && TryStamp(st["lastMonthly"], out var at)) last = at;
    foreach (var item in History.Read())
      if (item is Dictionary<string, object> e && e.ContainsKey("at")
          && TryStamp(e["at"], out var t) && t > last) last = t;
    return last;
  }
  // Whether the pending note is stale: older than a week, or a newer checkup has been
  // saved since.
  private static bool StaleNote(Dictionary<string, object> note, DateTime now) {
    DateTime t;
    if (!TryStamp(note["at"], out var noteAt) || (now - noteAt).TotalDays > 7) return true;
    foreach (var item in History.Read())
      if (item is Dictionary<string, object> e && e.ContainsKey("at")
          && TryStamp(e["at"], out t) && t > noteAt.AddMinutes(2)) return true;
    return false;
  }

  private static Dictionary<string, object> MonthlyNote(List<Dictionary<string, object>> all, bool okToo) {
    var soon = all.Where(c => Convert.ToString(c["state"]) == "soon").ToList();
    var look = all.Where(c => Convert.ToString(c["state"]) == "look").ToList();
    var m = new Dictionary<string, object> { { "id", "monthly" }, { "screen", "results" }, { "yes", "Show me" }, { "no", "Later" } };
    if (soon.Count > 0) m["title"] = soon.Count == 1 ? "One thing needs your attention soon."
                                                      : soon.Count + " things need your attention soon.";
    else if (look.Count > 0) m["title"] = "Your PC is okay. " + look.Count + (look.Count == 1 ? " thing is" : " things are") + " worth a look.";
    else if (okToo) { m["title"] = "Your PC is okay."; m["text"] = "Your monthly checkup is done. Everything we checked looks good."; m["screen"] = null; m["yes"] = null; m["no"] = null; return m; }
    else return null;
    // With exactly one finding, that check's own note becomes the text, with a full stop added.
    m["text"] = soon.Count + look.Count == 1 ? Convert.ToString(soon.Concat(look).First()["note"]) + "."
                                              : "Your monthly checkup is done. Open OkayPC to see what they are and what to do.";
    return m;
  }

  // One check against a stored state, and the alert it is owed: a remote-access app or
  // pop-up site that is new, or a check that has turned bad. A check that could not
  // look is never a result, and a check is owed an alert only while 'on' is set: the
  // setting is read at alert time, so turning a check off stops it at once.
  private static Dictionary<string, object> Compare(string id, Dictionary<string, object> c, Dictionary<string, object> st, bool on, string prefix) {
    string now = Convert.ToString(c["state"]);
    if (now == "unknown" || now == "na") return null;
    string key = prefix + id;
    bool first = !st.ContainsKey(key);
    if (id == "remote" || id == "popups") {
      var names = id == "remote" ? Names(c, "apps") : Sites(c);
      var known = first ? new List<string>() : Names(st, key);
      // Names that have disappeared are dropped from the known list, so an app that is removed and
      // later installed again counts as new a second time.
      known = known.Where(names.Contains).ToList();  // gone since last time is gone, whatever else is true
      var added = names.Where(x => !known.Contains(x)).ToList();
      // On the first sight of this key, or while the alert is off, everything present now becomes
      // the baseline without an alert. Turning an alert on later therefore reports only what
      // appears after that.
      if (first || !on || added.Count == 0) { st[key] = names; return null; }
      // Only the previously known names are stored here, not the new ones. The new names are added
      // by Remember, and only once the toast is shown or the mail is sent. If neither happens, the
      // same names come back as 'added' on the next run.
      st[key] = known;
      var a = Alert(id, added);  a["add"] = added;
      return a;
    }
    var soon = now == "soon";
    // The stored value for these checks is a bool. Remember sets it to true once the alert has
    // gone out. It is set back to false below when the check is no longer "soon", so a later
    // turn for the worse alerts again.
    bool silenced = !first && Convert.ToBoolean(st[key]);
    // A check seen for the first time that is already "soon" gets no alert. Its flag is only
    // recorded.
    if (!soon || first || !on || silenced) { st[key] = soon; return null; }
    return Alert(id, null);
  }
  private static void Remember(Dictionary<string, object> alert, Dictionary<string, object> st, string prefix) {
    string id = Convert.ToString(alert["id"]);
    string key = prefix + id;
    if (alert.ContainsKey("add"))
      st[key] = Names(st, key).Concat((List<string>)alert["add"]).Distinct().ToList();
    else st[key] = true;
  }
  private static Dictionary<string, object> Alert(string id, List<string> added) {
    var a = new Dictionary<string, object> { { "id", id }, { "screen", id } };
    switch (id) {
      case "remote":
        // One app is named in the title. Three apps give "3 remote access apps are on this PC
        // now".
        a["title"] = added.Count == 1 ? added[0] + " is on this PC now" : added.Count + " remote access apps are on this PC now";
        a["text"] = (added.Count == 1 ? "It lets" : "They let") + " someone control this PC from far away. If a stranger asked you to install " + (added.Count == 1 ? "it" : "them") + ", don’t let them connect.";
        a["yes"] = "Show me"; a["no"] = "It’s mine"; break;
      case "security":
        a["title"] = "Windows Security is off";
        a["text"] = "Without it, viruses and scam websites aren’t stopped. Turning it back on takes a minute.";
        a["yes"] = "Show me how"; a["no"] = "Not now"; break;
      case "drive":
        a["title"] = "Your drive is showing early signs of wear";
        a["text"] = "Your files are fine today. This week is a good time to back them up.";
        a["yes"] = "Show me how"; a["no"] = "Later"; break;
      case "space":
        a["title"] = "Your disk is nearly full";
        a["text"] = "Windows needs some free room to update and run smoothly. Making room takes a few minutes.";
        a["yes"] = "Show me how"; a["no"] = "Later"; break;
      case "popups":
        // A site has been allowed to send pop-ups. Say where, and say a pop-up is not
        // a virus: "you have a virus" inside a window OkayPC did not open is an old scam.
        var detail = added[0].Split('|');
        a["title"] = added.Count == 1 ? "A website can now send you pop-ups" : added.Count + " websites can now send you pop-ups";
        a["text"] = added.Count == 1 ? detail[1] + ", in " + detail[0] + ". If it says your PC has a virus, it doesn’t." : "If one says your PC has a virus, it doesn’t.";
        a["yes"] = "Show me how"; a["no"] = "Not now"; break;
    }
    return a;
  }
  // A stored list as strings; a line of text stays out.
  // Anything that is not a list - a number, or nothing - contributes nothing.
  private static List<string> Names(Dictionary<string, object> d, string key) {
    var e = d.ContainsKey(key) ? d[key] as IEnumerable : null;
    var list = new List<string>();
    // A string is excluded on its own because it is also IEnumerable and would otherwise be split
    // into characters.
    if (e != null && !(d[key] is string)) foreach (var x in e) if (x != null) list.Add(Convert.ToString(x));
    return list;
  }
  // "browser|site", so 'added' can name which page sends the pop-ups - Alert splits on the '|'.
  // A site the person had already recorded as fine is not news.
  private static List<string> Sites(Dictionary<string, object> c) {
    var list = new List<string>();
    var e = c.ContainsKey("sites") ? c["sites"] as IEnumerable : null;
    if (e != null) foreach (var x in e) if (x is Dictionary<string, object> s && !s.ContainsKey("known")) list.Add(Convert.ToString(s["browser"]) + "|" + Convert.ToString(s["site"]));
    // The same browser and site can appear more than once, so duplicates are removed.
    return list.Distinct().ToList();
  }

  // -- the toast itself ----------------------------------------------------

  // Why a toast could not be shown: the last attempt's own error, written to the run's
  // report.
  public static string ShowFailed;

  // The toast itself: raw toast XML through ToastNotificationManager, with the launch and
  // the two actions as protocol links back into the app. A short wait lets the toast
  // leave before the process quits.
  public static bool Show(Dictionary<string, object> n) {
    if (Testing) return true;
    string stage = "notifier";
    try {
      var nf = ToastNotificationManager.CreateToastNotifier(AppId);
      stage = "setting";
      string why;
      if (!Allowed(nf, out why)) { ShowFailed = why;  return false; }
      stage = "content";
      string screen = n.ContainsKey("screen") ? n["screen"] as string : null;
      string yes = n.ContainsKey("yes") ? n["yes"] as string : null;
      string no = n.ContainsKey("no") ? n["no"] as string : null;
      string icon = Logo();
      var xml = new StringBuilder();
      xml.Append("<toast")
         .Append(screen != null ? " activationType=\"protocol\" launch=\"" + Scheme + ":" + screen + "\"" : "")
         .Append(">");
      xml.Append("<visual><binding template=\"ToastGeneric\">");
      xml.Append("<text>").Append(SecurityElement.Escape(Convert.ToString(n["title"]))).Append("</text>");
      xml.Append("<text>").Append(SecurityElement.Escape(Convert.ToString(n["text"]))).Append("</text>");
      if (icon != null)
        xml.Append("<image placement=\"appLogoOverride\" src=\"")
           .Append(SecurityElement.Escape(new Uri(icon).AbsoluteUri))
           .Append("\"/>");
      xml.Append("</binding></visual>");
      if (yes != null || no != null) {
        xml.Append("<actions>");
        // The "yes" button needs a screen to link to. Without one it is left out.
        if (yes != null && screen != null)
          xml.Append("<action activationType=\"protocol\" content=\"").Append(SecurityElement.Escape(yes))
             .Append("\" arguments=\"" + Scheme + ":" + screen + "\"/>");
        if (no != null)
          xml.Append("<action activationType=\"system\" content=\"").Append(SecurityElement.Escape(no)).Append("\" arguments=\"dismiss\"/>");
        xml.Append("</actions>");
      }
      xml.Append("</toast>");

      var doc = new XmlDocument();
      doc.LoadXml(xml.ToString());
      stage = "show";
      nf.Show(new ToastNotification(doc));
      // The process exits soon after the run, so this wait gives the toast time to be handed to
      // Windows.
      Thread.Sleep(1000);
      return true;
    } catch (Exception ex) { ShowFailed = stage + ": " + ex.GetType().Name + ": " + ex.Message; return false; }
  }

  // -- shared --------------------------------------------------------------

  internal static string Stamp(DateTime t) { return t.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture); }
  /// <summary>
  /// This parse accepts exactly the format Stamp writes. Anything else fails, and callers treat it
  /// as no time.
  /// </summary>
  internal static bool TryStamp(object o, out DateTime t) {
    return DateTime.TryParseExact(Convert.ToString(o), "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture,
        DateTimeStyles.None, out t);
  }
  internal static Dictionary<string, object> ReadJson(string f) {
    // A file that is missing, unreadable or not a JSON object reads as an empty state. The run
    // then starts over with first-time behaviour.
    try { if (File.Exists(f)) { var d = Json.Read(File.ReadAllText(f)) as Dictionary<string, object>; if (d != null) return d; } }
    catch { }
    return new Dictionary<string, object>();
  }
  internal static void WriteJson(string f, object o) {
    Directory.CreateDirectory(Path.GetDirectoryName(f));
    File.WriteAllText(f, Json.Write(o));
  }
  internal static string Run(string exe, string args) {
    try {
      var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, exe), args);
      psi.UseShellExecute = false; psi.CreateNoWindow = true;
      psi.RedirectStandardOutput = true;
      psi.RedirectStandardError = true;
      using (var p = Process.Start(psi)) {
        // Output is read to the end before waiting, so a full pipe cannot stall the child process.
        // A nonzero exit code, or any exception, returns null.
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit(15000);
        return p.ExitCode == 0 ? output : null;
      }
    } catch { return null; }
  }
}
