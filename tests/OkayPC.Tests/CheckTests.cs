using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

public class CheckTests : IDisposable
{
    /// <summary>
    /// The ids that /check-json must report, in this order; Assert.Equal compares item by item, so
    /// any check added, dropped or moved in the program must be mirrored here.
    /// </summary>
    static readonly string[] Order = {
        "security", "firewall", "updates", "remote", "signin", "popups", "extensions", "search",
        "drive", "space", "battery", "devices", "printers", "startup", "parts", "windows", "win11" };

    readonly string repository = Path.Combine(Helpers.Data, "wmi-" + Guid.NewGuid().ToString("N") + ".json");

    /// <summary>
    /// The variable is process-wide, so clearing it leaves the next test with no WMI objects unless
    /// that test writes its own repository.
    /// </summary>
    public void Dispose() { Environment.SetEnvironmentVariable("WMI_REPOSITORY", null); }

    static List<Dictionary<string, object>> CheckJson()
    {
        string file = Path.Combine(Helpers.Data, "checks-" + Guid.NewGuid().ToString("N") + ".json");
        Assert.Equal(0, Helpers.Run("/check-json \"" + file + "\""));
        var doc = (Dictionary<string, object>)Json.Read(File.ReadAllText(file));
        Assert.True(doc.ContainsKey("about"));
        return Helpers.Dicts(doc["checks"]);
    }

    [Fact]
    public void CheckJsonWritesEveryCheckInOrder()
    {
        var checks = CheckJson();
        Assert.Equal(Order, checks.Select(c => (string)c["id"]));
        foreach (var c in checks)
            foreach (var k in new[] { "name", "state", "note" }) Assert.False(string.IsNullOrEmpty(Convert.ToString(c[k])), c["id"] + " has no " + k);
    }

    // A PC as WMI would describe it: Defender on, a worn drive, a tired battery, a paused
    // printer with a stuck job, a camera without its driver and 4 GB of memory.
    void Repository(int defenderState)
    {
        string submitted = DateTime.UtcNow.AddHours(-1).ToString("yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture) + "+000";
        // Battery 40000 of 50000 gives the 80% note and 4294967296 bytes is 4 GB; the doubled
        // backslashes are JSON escapes, so the capitalised key decodes to ROOT\CIMV2, the name the
        // printer fix test looks up.
        File.WriteAllText(repository, @"{
  ""root\\SecurityCenter2"": { ""AntiVirusProduct"": [ { ""displayName"": ""Windows Defender"", ""productState"": " + defenderState + @" } ] },
  ""root\\Microsoft\\Windows\\Storage"": { ""MSFT_PhysicalDisk"": [ { ""DeviceId"": ""0"", ""FriendlyName"": ""Disk"", ""MediaType"": 4, ""HealthStatus"": 1, ""BusType"": 17, ""Size"": 500000000000 } ] },
  ""root\\wmi"": { ""BatteryFullChargedCapacity"": [ { ""FullChargedCapacity"": 40000 } ], ""BatteryStaticData"": [ { ""DesignedCapacity"": 50000 } ] },
  ""ROOT\\CIMV2"": {
    ""Win32_Battery"": [ { ""DeviceID"": ""1"" } ],
    ""Win32_Printer"": [
      { ""Name"": ""Office"", ""PortName"": ""IP_10.0.0.5"", ""DriverName"": ""HP LaserJet"", ""Default"": false, ""WorkOffline"": true, ""PrinterState"": 1, ""PrinterStatus"": 3 },
      { ""Name"": ""Microsoft Print to PDF"", ""PortName"": ""PORTPROMPT:"", ""DriverName"": ""Microsoft Print To PDF"", ""Default"": true, ""PrinterState"": 0 } ],
    ""Win32_PrintJob"": [ { ""Name"": ""Office, 3"", ""TimeSubmitted"": """ + submitted + @""" } ],
    ""Win32_PnPEntity"": [
      { ""Name"": ""Camera"", ""PNPClass"": ""Camera"", ""ConfigManagerErrorCode"": 28, ""Present"": true },
      { ""Name"": ""Keyboard"", ""PNPClass"": ""Keyboard"", ""ConfigManagerErrorCode"": 0, ""Present"": true } ],
    ""Win32_PhysicalMemory"": [ { ""Capacity"": 4294967296 } ] } }");
        Environment.SetEnvironmentVariable("WMI_REPOSITORY", repository);
    }

    [Fact]
    public void CheckJsonAnswersFromWmi()
    {
        Repository(0x61100);
        var checks = CheckJson().ToDictionary(c => (string)c["id"]);
        Assert.Equal("On and up to date", checks["security"]["note"]);
        Assert.Equal("soon", checks["drive"]["state"]);
        Assert.Equal("Holds 80% of its first charge", checks["battery"]["note"]);
        Assert.Equal("Print jobs are stuck for Office", checks["printers"]["note"]);
        Assert.Equal("1 device isn't working", checks["devices"]["note"]);
        Assert.Equal("4 GB of memory is on the low side", checks["parts"]["note"]);
    }

    [Fact]
    public void SecurityOffAsksForALook()
    {
        Repository(0x60100);
        var r = Checks.RunOne("security");
        Assert.Equal("look", r["state"]);
        Assert.Equal("Virus protection is switched off", r["note"]);
    }

    [Fact]
    public void PrinterFixClearsResumesAndSetsTheDefault()
    {
        Repository(0x61100);
        var r = Fixes.Run("printers", new List<string> { "jobs", "resume", "default" });
        Assert.All(Helpers.Dicts(r["items"]), i => Assert.True((bool)i["ok"], i["key"] + ": " + (i.ContainsKey("why") ? i["why"] : "")));
        var cimv2 = (Dictionary<string, object>)((Dictionary<string, object>)Json.Read(File.ReadAllText(repository)))["ROOT\\CIMV2"];
        Assert.Empty((object[])cimv2["Win32_PrintJob"]);
        var printers = Helpers.Dicts(cimv2["Win32_Printer"]).ToDictionary(p => (string)p["Name"]);
        Assert.Equal(0, Convert.ToInt32(printers["Office"]["PrinterState"]));
        Assert.Equal(false, printers["Office"]["WorkOffline"]);
        // SetDefaultPrinter marks only the chosen printer true and every other printer false, so
        // the PDF printer loses its default.
        Assert.Equal(true, printers["Office"]["Default"]);
        Assert.Equal(false, printers["Microsoft Print to PDF"]["Default"]);
        Assert.Equal("ok", ((Dictionary<string, object>)r["check"])["state"]);
    }
}
