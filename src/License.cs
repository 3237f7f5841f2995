using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;

/// <summary>
/// The licence: a key the server confirmed, kept in the data folder and asked about again
/// once a week. The paid features are open only while it is kept.
/// </summary>
internal static class License
{
    /// <summary>The program's data folder, the one Watch keeps its files in.</summary>
    public static string Dir()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Watch.AppId);
    }

    static string File_() { return Path.Combine(Dir(), "license.json"); }

    /// <summary>The kept licence (key, email, confirmed), or, once it was lost, only why.</summary>
    static Dictionary<string, object> Kept() { return Watch.ReadJson(File_()); }

    static void Keep(Dictionary<string, object> d) { Watch.WriteJson(File_(), d); }

    public static bool Paid { get { return Kept().ContainsKey("key"); } }

    public static Dictionary<string, object> Unlock(string key)
    {
        if (string.IsNullOrEmpty(key)) return new Dictionary<string, object> { { "ok", false }, { "error", "empty" } };
        var r = Ask("license/unlock", new Dictionary<string, object> { { "key", key } });
        if (r == null) return new Dictionary<string, object> { { "ok", false }, { "error", "server" } };
        // The server's own answer goes back, its refusal and reason included.
        if (Ok(r))
            Keep(new Dictionary<string, object> { { "key", key }, { "email", r.ContainsKey("email") ? r["email"] : "" }, { "confirmed", Watch.Stamp(DateTime.Now) } });
        return r;
    }

    /// <summary>
    /// Asks the server again when the licence was last confirmed a week or more ago, or when
    /// forced. True only when the server refused it and it was dropped.
    /// </summary>
    public static bool WeeklyCheck(bool force)
    {
        var kept = Kept();
        if (!kept.ContainsKey("key")) return false;
        DateTime at;
        bool due = !Watch.TryStamp(kept["confirmed"], out at) || (DateTime.Now - at).TotalDays >= 7;
        if (!force && !due) return false;
        var r = Ask("license/check", new Dictionary<string, object> { { "key", kept["key"] } });
        // No answer leaves the licence as it was, to be asked again next time.
        if (r == null) return false;
        if (Ok(r))
        {
            kept["confirmed"] = Watch.Stamp(DateTime.Now);
            Keep(kept);
            return false;
        }
        Keep(new Dictionary<string, object> { { "lost", r.ContainsKey("error") ? r["error"] : "invalid" } });
        return true;
    }

    public static string LostReason()
    {
        var kept = Kept();
        return kept.ContainsKey("lost") ? Convert.ToString(kept["lost"]) : null;
    }

    /// <summary>The licence as the screens show it: the email and the key's last four characters.</summary>
    public static Dictionary<string, object> Info()
    {
        var kept = Kept();
        var d = new Dictionary<string, object> { { "paid", kept.ContainsKey("key") } };
        if (kept.ContainsKey("key"))
        {
            string key = Convert.ToString(kept["key"]);
            d["email"] = kept["email"];
            d["last4"] = key.Length > 4 ? key.Substring(key.Length - 4) : key;
        }
        return d;
    }

    /// <summary>True when the server answered and said ok.</summary>
    internal static bool Ok(Dictionary<string, object> answer)
    {
        return answer != null && true.Equals(answer.ContainsKey("ok") ? answer["ok"] : null);
    }

    /// <summary>
    /// One JSON request to the program's server, the "server" setting: a POST of body, or a GET
    /// without one. Null when there is no answer.
    /// </summary>
    internal static Dictionary<string, object> Ask(string path, object body)
    {
        try
        {
            using (var web = new WebClient { Encoding = Encoding.UTF8 })
            {
                string url = ConfigurationManager.AppSettings["server"] + path;
                if (body == null) return Json.Read(web.DownloadString(url)) as Dictionary<string, object>;
                web.Headers[HttpRequestHeader.ContentType] = "application/json";
                return Json.Read(web.UploadString(url, Json.Write(body))) as Dictionary<string, object>;
            }
        }
        catch { return null; }
    }
}
