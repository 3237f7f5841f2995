using System;
using System.IO;
using Microsoft.Win32;

/// <summary>What the installer and the uninstaller leave to the program itself.</summary>
internal static class Install
{
    /// <summary>Deletes the daily task; quiet when there is none.</summary>
    public static void RemoveWatchTask(string name)
    {
        Watch.Run("schtasks.exe", "/delete /tn \"" + name + "\" /f");
    }

    /// <summary>
    /// /uninstall, for the signed-in account: the daily task and what Watch.Register wrote. A
    /// step that fails does not stop the others.
    /// </summary>
    public static int Uninstall(string[] args)
    {
        try { RemoveWatchTask(Watch.TaskName()); } catch { }
        try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\AppUserModelId\" + Watch.AppId, false); } catch { }
        try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\" + Watch.Scheme, false); } catch { }
        return 0;
    }

    /// <summary>True when this is the installed program: under Program Files, or the account's own Programs folder.</summary>
    public static bool IsInstalledCopy()
    {
        string dir = Program.AppDir().TrimEnd('\\') + "\\";
        foreach (string root in new[] {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs") })
            if (!string.IsNullOrEmpty(root) && dir.StartsWith(root.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
}
