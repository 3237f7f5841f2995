/*
 * Drives the app's main window end to end through a shared Window fixture. Each test sends a
 * command as an anonymous object with Ask and reads back the reply dictionary of the named type.
 * Where a test also needs messages pushed later, it takes a Mark first, and Await or All then
 * return only messages that arrived after that mark. Some tests start real processes through
 * Helpers.Named, or stop the fixture's server, and undo this in finally so later tests in the
 * shared fixture are not affected.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// xUnit runs the tests of one collection one at a time, so the marks and replies of two tests
/// never interleave.
/// </summary>
[Collection("window")]
public class WindowTests
{
    readonly Window w;
    public WindowTests(Window w) { this.w = w; }

    [Fact]
    public void HelloTellsTheScreensWhatTheyShowThenAnUpdate()
    {
        int mark = w.Mark();
        var hello = w.Ask(new { cmd = "hello" }, "hello");
        Assert.Equal(Program.Version(), hello["version"]);
        Assert.True(((Dictionary<string, object>)hello["about"]).ContainsKey("win"));
        Assert.Equal("free", hello["tier"]);
        Assert.Equal(false, ((Dictionary<string, object>)hello["license"])["paid"]);
        // Assert.Equal compares the two key sequences in order, so the settings must follow
        // Watch.Keys order.
        Assert.Equal(Watch.Keys, ((Dictionary<string, object>)hello["settings"]).Keys);
        var update = w.Await(mark, "update");
        Assert.Equal(true, update["available"]);
        Assert.Equal("9.9.9", update["version"]);
    }

    [Fact]
    public void CheckReportsEachCheckThenAllThenHistoryListsTheRun()
    {
        int mark = w.Mark();
        // Passes no reply filter and a wait limit of 120, because "done" only comes after every
        // check has run.
        var done = w.Ask(new { cmd = "check" }, "done", null, 120);
        var progress = w.All(mark, "progress");
        Assert.Equal(17, progress.Count);
        // Progress must arrive once per check and in order, with indexes 0 through 16 for the 17
        // checks.
        Assert.Equal(Enumerable.Range(0, 17), progress.Select(p => (int)p["index"]));
        Assert.Equal(17, Helpers.Dicts(done["checks"]).Count);
        var entries = Helpers.Dicts(w.Ask(new { cmd = "history" }, "history")["entries"]);
        // The newest history entry is this run and holds one state per check.
        Assert.Equal(17, ((Dictionary<string, object>)entries.Last()["states"]).Count);
    }

    [Fact]
    public void UnlockIsRefusedAndTheLicenceStaysFree()
    {
        var r = w.Ask(new { cmd = "unlock", key = "OKAY-1234-5678" }, "unlocked");
        Assert.Equal(false, r["ok"]);
        Assert.Equal("invalid", r["error"]);
        Assert.Equal(false, ((Dictionary<string, object>)r["license"])["paid"]);
        Assert.Equal("empty", w.Ask(new { cmd = "unlock", key = "" }, "unlocked")["error"]);
        try
        {
            // With the server disposed, the unlock must fail with the "server" error, and finally
            // restarts the server for later tests.
            w.Server.Dispose();
            Assert.Equal("server", w.Ask(new { cmd = "unlock", key = "OKAY-1234-5678" }, "unlocked")["error"]);
        }
        finally { w.Server.Start(); }
        // None of the three attempts may have made the licence paid.
        Assert.False(License.Paid);
    }

    [Fact]
    public void PaidFeaturesAnswerTheFreeLicence()
    {
        var fix = w.Ask(new { cmd = "fix", id = "space", picks = new[] { "temp" } }, "fixed");
        Assert.Equal(true, fix["refused"]);
        Assert.Equal(true, w.Ask(new { cmd = "undo", id = "startup", picks = new[] { "Spotify" } }, "undone")["refused"]);
        // The filter picks the reply carrying "saved" from any other "settings" messages.
        Assert.Equal(false, w.Ask(new { cmd = "set", key = "remote", on = false }, "settings", m => m.ContainsKey("saved"))["saved"]);
        Assert.Equal("none", w.Ask(new { cmd = "family-start", email = "ann@example.com", name = "Ann" }, "family")["status"]);
        // A refused family start must leave no outbox folder in the server's folder.
        Assert.False(Directory.Exists(Path.Combine(w.Server.Folder, "outbox")));
    }

    [Fact]
    public void LinkFromASecondStartOpensItsScreen()
    {
        string link = "okaypc:remote";
        IntPtr text = Marshal.StringToHGlobalUni(link);
        // Room for a COPYDATASTRUCT, which holds a data tag, a byte count and a text pointer, each
        // in a pointer-sized slot.
        IntPtr data = Marshal.AllocHGlobal(IntPtr.Size * 3);
        try
        {
            Marshal.WriteIntPtr(data, IntPtr.Zero);
            // Byte count of the UTF-16 text plus its terminating null, so 13 characters give (13 +
            // 1) * 2 = 28.
            Marshal.WriteIntPtr(data, IntPtr.Size, (IntPtr)((link.Length + 1) * 2));
            Marshal.WriteIntPtr(data, IntPtr.Size * 2, text);
            int mark = w.Mark();
            var result = w.Form.Invoke(new Func<IntPtr>(() =>
            {
                // 0x004A is WM_COPYDATA, and running inside Form.Invoke keeps WndProc on the
                // window's thread.
                var args = new object[] { Message.Create(w.Form.Handle, 0x004A, IntPtr.Zero, data) };
                typeof(MainForm).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(w.Form, args);
                // WndProc takes the Message by reference, so reflection writes the updated message
                // back into args[0], which is where Result is read.
                return ((Message)args[0]).Result;
            }));
            Assert.Equal((IntPtr)1, result);
            Assert.Equal("remote", w.Await(mark, "go")["screen"]);
        }
        finally { Marshal.FreeHGlobal(data); Marshal.FreeHGlobal(text); }
    }

    [Fact]
    public void CloseRemoteEndsTheRunningApp()
    {
        // Helpers.Named returns the started Process, and finally kills it if the command did not
        // end it.
        var app = Helpers.Named("anydesk", "/bin/sleep", "300");
        try
        {
            Assert.Contains("AnyDesk", (IEnumerable<object>)Checks.RunOne("remote")["running"]);
            var r = w.Ask(new { cmd = "close-remote", app = "AnyDesk" }, "remote-closed");
            Assert.True(app.WaitForExit(5000));
            // The check returned with the reply must no longer list the closed app.
            Assert.DoesNotContain("AnyDesk", (IEnumerable<object>)((Dictionary<string, object>)r["check"])["apps"]);
        }
        finally { if (!app.HasExited) app.Kill(); }
    }

    [Fact]
    public void CloseBrowsersCountsWhatItClosed()
    {
        var chrome = Helpers.Named("chrome", "/bin/sleep", "300");
        try
        {
            Assert.Equal(1, w.Ask(new { cmd = "close-browsers" }, "browsers-closed")["count"]);
            Assert.True(chrome.WaitForExit(5000));
        }
        finally { if (!chrome.HasExited) chrome.Kill(); }
    }

    [Fact]
    public void SlowListsTheHeaviestFirstAndClosesOnlyIt()
    {
        var heavy = Helpers.Named("okayheavy", ResolveLink("/usr/bin/python3"), "-c \"import time\nb = b'a' * 300000000\nt = time.time() + 300\nwhile time.time() < t: pass\"");
        var light = Helpers.Named("okaylight", "/bin/sleep", "300");
        try
        {
            // Waits up to 100 rounds of 100 ms for the child's working set to reach 250L << 20
            // bytes (250 MB).
            for (int i = 0; i < 100 && heavy.WorkingSet64 < 250L << 20; i++) { Thread.Sleep(100); heavy.Refresh(); }
            // The filter skips the "slow" replies that answer close-app by carrying "closed", and
            // keeps the listing.
            var apps = Helpers.Dicts(w.Ask(new { cmd = "slow" }, "slow", m => !m.ContainsKey("closed"))["apps"]);
            int at = apps.FindIndex(a => (string)a["key"] == "okayheavy");
            Assert.True(at >= 0, "the heavy app is listed");
            // One busy thread is at most one processor's share, measured over the same second.
            Assert.InRange(Convert.ToDouble(apps[at]["cpu"]), 1, 1.3 * 100 / Environment.ProcessorCount);
            // Every app listed after the heavy one uses no more memory than it does.
            Assert.All(apps.Skip(at + 1), a => Assert.True(Convert.ToInt64(a["mb"]) <= Convert.ToInt64(apps[at]["mb"])));
            Assert.True(apps.FindIndex(a => (string)a["key"] == "okaylight") is int l && (l < 0 || l > at));
            Assert.Equal("okayheavy", w.Ask(new { cmd = "close-app", key = "okayheavy" }, "slow", m => m.ContainsKey("closed"))["closed"]);
            Assert.True(heavy.HasExited);
            Assert.False(light.HasExited);
        }
        finally
        {
            foreach (var p in new[] { heavy, light }) if (!p.HasExited) p.Kill();
        }
    }

    /// <summary>
    /// Resolves symbolic links with readlink -f and returns the trimmed output, and ReadToEnd
    /// blocks until readlink closes its output.
    /// </summary>
    static string ResolveLink(string path)
    {
        var p = Process.Start(new ProcessStartInfo("readlink", "-f " + path) { UseShellExecute = false, RedirectStandardOutput = true });
        return p.StandardOutput.ReadToEnd().Trim();
    }
}
