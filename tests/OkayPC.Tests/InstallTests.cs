/*
 * Checks the /uninstall and /admin command lines of the built program; the registry keys that the
 * first test needs are written before the run and removed afterwards.
 */
using System;
using System.Text;
using Microsoft.Win32;
using Xunit;

public class InstallTests
{
    const string AppIdKey = @"Software\Classes\AppUserModelId\OkayPC", SchemeKey = @"Software\Classes\okaypc";

    [Fact]
    public void UninstallRemovesWhatTheDailyTaskRegistered()
    {
        // These are worked out before anything is written, so cleanup deletes only the keys this
        // test made and keeps parents that were already there; DeleteSubKeyTree with false ignores
        // keys that uninstall already removed.
        string[] created = { Missing(AppIdKey), Missing(SchemeKey) };
        try
        {
            // As Watch.Register writes them.
            using (var k = Registry.CurrentUser.CreateSubKey(AppIdKey)) k.SetValue("DisplayName", "OkayPC");
            using (var k = Registry.CurrentUser.CreateSubKey(SchemeKey + @"\shell\open\command")) k.SetValue("", "\"OkayPC.exe\" \"%1\"");
            Assert.Equal(0, Helpers.Run("/uninstall"));
            using (var k = Registry.CurrentUser.OpenSubKey(AppIdKey)) Assert.Null(k);
            using (var k = Registry.CurrentUser.OpenSubKey(SchemeKey)) Assert.Null(k);
        }
        finally
        {
            foreach (string key in created) Registry.CurrentUser.DeleteSubKeyTree(key, false);
        }
    }

    // The outermost key of path that is not there yet: what writing path creates.
    static string Missing(string path)
    {
        // For example, with Software\Classes present but no AppUserModelId, the loop stops at
        // Software\Classes and returns Software\Classes\AppUserModelId.
        string outer = path;
        for (string k = path; k.Contains("\\"); )
        {
            k = k.Substring(0, k.LastIndexOf('\\'));
            using (var open = Registry.CurrentUser.OpenSubKey(k)) if (open != null) break;
            outer = k;
        }
        return outer;
    }

    [Fact]
    public void AdminRefusesAnUnknownJobOrAName()
    {
        Assert.Equal(2, Helpers.Run("/admin nothing " + Convert.ToBase64String(Encoding.UTF8.GetBytes("x"))));
        Assert.Equal(2, Helpers.Run("/admin printers not-base64!"));
    }
}
