using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.CSharp;
using Xunit;

public class ServerTests : IDisposable
{
    readonly StandIn server = new StandIn();

    public void Dispose() { server.Dispose(); }

    string[] Outbox(string call)
    {
        string outbox = Path.Combine(server.Folder, "outbox");
        return Directory.Exists(outbox) ? Directory.GetFiles(outbox, "*-" + call + ".json").Select(File.ReadAllText).ToArray() : new string[0];
    }

    [Fact]
    public void UpdateDownloadsAndStartsTheNewerInstaller()
    {
        string name = "OkayPC-setup-" + Guid.NewGuid().ToString("N") + ".exe";
        // A small managed installer that leaves a file beside itself to show it ran.
        var built = new CSharpCodeProvider().CompileAssemblyFromSource(
            new CompilerParameters { GenerateExecutable = true, OutputAssembly = Path.Combine(server.Folder, name) },
            "class Setup { static void Main() { System.IO.File.WriteAllText(System.Reflection.Assembly.GetEntryAssembly().Location + \".ran\", \"ran\"); } }");
        Assert.Empty(built.Errors);
        File.WriteAllText(Path.Combine(server.Folder, "update.json"), "{\"version\": \"1.5.0\", \"url\": \"" + name + "\", \"notes\": \"Faster\"}");

        var check = Updates.Check(true);
        Assert.Equal(true, check["available"]);
        Assert.Equal("1.5.0", check["version"]);

        // The installer writes .ran beside its own location, so this path exists only if
        // Updates.Run saved the installer into the temp folder under the served name.
        string ran = Path.Combine(Path.GetTempPath(), name) + ".ran";
        try
        {
            var run = Updates.Run();
            Assert.Equal(true, run["launched"]);
            // Waits up to 100 tries of 100 ms, which is 10 seconds.
            for (int i = 0; i < 100 && !File.Exists(ran); i++) Thread.Sleep(100);
            Assert.True(File.Exists(ran));
        }
        finally
        {
            File.Delete(ran);
            File.Delete(Path.Combine(Path.GetTempPath(), name));
        }
    }

    [Fact]
    public void UpdateCheckTellsAFailureOnlyWhenLoud()
    {
        Assert.Equal(false, Updates.Check(true)["available"]);
        Assert.Equal("failed", Updates.Check(true)["error"]);
        Assert.False(Updates.Check(false).ContainsKey("error"));
    }

    [Fact]
    public void FamilyStartsMailsAndStops()
    {
        // The address is refused with the error email, and no start mail is stored.
        Assert.Equal("email", Family.Start("no-at-sign", "Ann")["error"]);
        Assert.Empty(Outbox("start"));

        var on = Family.Start("ann@example.com", "Ann");
        try
        {
            Assert.Equal("on", on["status"]);
            Assert.True(Family.Started());
            Assert.Contains("ann@example.com", Outbox("start").Single());
            Assert.True(Family.SendAlert("remote", new List<string> { "AnyDesk" }));
            Assert.Contains("AnyDesk", Outbox("alert").Single());
        }
        finally { Assert.Equal("none", Family.Stop()["status"]); }
        // Stop stores exactly one stop mail.
        Assert.Single(Outbox("stop"));
    }
}
