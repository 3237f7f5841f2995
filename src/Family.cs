using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// The family member who gets this PC's monthly report and its alerts by mail. The server
/// sends the mails; who it is, is kept in the data folder.
/// </summary>
internal static class Family
{
    static string File_() { return Path.Combine(License.Dir(), "family.json"); }

    static Dictionary<string, object> Kept()
    {
        var d = Watch.ReadJson(File_());
        return d.Count > 0 ? d : null;
    }

    public static bool Started() { return Kept() != null; }

    public static Dictionary<string, object> Status()
    {
        var k = Kept();
        if (k == null) return new Dictionary<string, object> { { "status", "none" } };
        return new Dictionary<string, object> { { "status", "on" }, { "email", k["email"] }, { "name", k["name"] } };
    }

    public static Dictionary<string, object> Start(string email, string name)
    {
        if (email == null || !email.Contains("@")) return new Dictionary<string, object> { { "status", "none" }, { "error", "email" } };
        var who = new Dictionary<string, object> { { "email", email }, { "name", name } };
        if (!License.Ok(License.Ask("family/start", who))) return new Dictionary<string, object> { { "status", "none" }, { "error", "server" } };
        Watch.WriteJson(File_(), who);
        return Status();
    }

    public static Dictionary<string, object> Stop()
    {
        var k = Kept();
        if (k != null) License.Ask("family/stop", new Dictionary<string, object> { { "email", k["email"] } });
        try { File.Delete(File_()); } catch { }
        return Status();
    }

    public static bool SendMonthly(List<Dictionary<string, object>> checks, string date)
    {
        return Send("family/monthly", "date", date, "checks", checks);
    }

    public static bool SendAlert(string id, List<string> apps)
    {
        return Send("family/alert", "id", id, "apps", apps);
    }

    // One mail through the server, with the member's email and name; true when the server took it.
    static bool Send(string call, string key1, object value1, string key2, object value2)
    {
        var k = Kept();
        if (k == null) return false;
        return License.Ok(License.Ask(call, new Dictionary<string, object> {
            { "email", k["email"] }, { "name", k["name"] }, { key1, value1 }, { key2, value2 } }));
    }

}
