using System;
using System.Runtime.InteropServices;

/// <summary>
/// The few Windows calls the window makes. Each one fails quietly, so the window still opens
/// where Windows can't answer.
/// </summary>
internal static class Native
{
    const int WM_COPYDATA = 0x004A;
    // DWMWA_USE_IMMERSIVE_DARK_MODE
    const int DarkMode = 20;

    [StructLayout(LayoutKind.Sequential)]
    struct COPYDATASTRUCT { public IntPtr dwData; public int cbData; public IntPtr lpData; }

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

    [DllImport("user32.dll")]
    static extern uint GetDpiForWindow(IntPtr hwnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr FindWindow(string className, string title);

    [DllImport("user32.dll")]
    static extern IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr wParam, ref COPYDATASTRUCT lParam);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SetCurrentProcessExplicitAppUserModelID(string id);

    public static void DarkTitleBar(IntPtr hwnd)
    {
        try { int on = 1; DwmSetWindowAttribute(hwnd, DarkMode, ref on, sizeof(int)); }
        catch { }
    }

    /// <summary>The window's DPI; 96, plain scaling, when it cannot be read.</summary>
    public static int Dpi(IntPtr hwnd)
    {
        try { uint dpi = GetDpiForWindow(hwnd); return dpi > 0 ? (int)dpi : 96; }
        catch { return 96; }
    }

    /// <summary>The text a WM_COPYDATA carries, sent as UTF-16 by ShowOther.</summary>
    public static string CopyDataText(IntPtr lParam)
    {
        try
        {
            var data = (COPYDATASTRUCT)Marshal.PtrToStructure(lParam, typeof(COPYDATASTRUCT));
            return Marshal.PtrToStringUni(data.lpData, data.cbData / 2).TrimEnd('\0');
        }
        catch { return null; }
    }

    /// <summary>Hands a link to the window that is already open, so it opens that screen.</summary>
    public static void ShowOther(string screen)
    {
        try
        {
            IntPtr window = FindWindow(null, "SolraRa");
            if (window == IntPtr.Zero) return;
            string text = Watch.Scheme + ":" + screen;
            IntPtr p = Marshal.StringToHGlobalUni(text);
            try
            {
                var data = new COPYDATASTRUCT { cbData = (text.Length + 1) * 2, lpData = p };
                SendMessage(window, WM_COPYDATA, IntPtr.Zero, ref data);
            }
            finally { Marshal.FreeHGlobal(p); }
        }
        catch { }
    }

    /// <summary>The process's AppUserModelID, which its toasts are tied to.</summary>
    public static void SetAppId(string id)
    {
        try { SetCurrentProcessExplicitAppUserModelID(id); }
        catch { }
    }
}
