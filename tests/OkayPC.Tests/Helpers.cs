using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

// The tests share the data folder, the server setting and the processes they start.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    sealed class ModuleInitializerAttribute : Attribute { }
}

static class Helpers
{
    // A data folder of the tests' own (Mono reads local app data from XDG_DATA_HOME), removed
    // when they end; the program and its copies started here use it too.
    public static readonly string Data = Path.Combine(Path.GetTempPath(), "okaypc-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Isolate()
    {
        Directory.CreateDirectory(Data);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
        Environment.SetEnvironmentVariable("WMI_REPOSITORY", null);
        // No Chromium: the tests play the page's part over the stand-in's HTTP.
        CoreWebView2Environment.Browser = "no-browser-in-tests";
        // The stand-in's address. Mono keeps the settings it read first (the test runner reads
        // them before the tests), so a new configuration system reads the file again.
        var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
        config.AppSettings.Settings.Remove("server");
        config.AppSettings.Settings.Add("server", "http://127.0.0.1:" + FreePort() + "/");
        config.Save();
        var system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic);
        system.SetValue(null, Activator.CreateInstance(system.GetValue(null).GetType(), true));
        AppDomain.CurrentDomain.DomainUnload += delegate { try { Directory.Delete(Data, true); } catch { } };
    }

    public static Process Start(string exe, string args)
    {
        bool mono = Type.GetType("Mono.Runtime") != null;
        return Process.Start(new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + args) { UseShellExecute = false });
    }

    /// <summary>The built program, run as a person would start it.</summary>
    public static int Run(string args)
    {
        using (var p = Start(Path.Combine(Program.AppDir(), "OkayPC.exe"), args))
        {
            Assert.True(p.WaitForExit(120000));
            return p.ExitCode;
        }
    }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>A copy of a long-running program under a name of the test's own.</summary>
    public static Process Named(string name, string program, string args)
    {
        string dir = Path.Combine(Data, "bin-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        string copy = Path.Combine(dir, name);
        File.Copy(program, copy);
        // Started by a shell, as a person's apps are: Mono reads no processor time for its own children.
        string run = Path.Combine(dir, "run");
        File.WriteAllText(run, "#!/bin/sh\n\"" + copy + "\" \"$@\" &\necho $!\nwait $!\n");
        Process.Start("chmod", "+x \"" + copy + "\" \"" + run + "\"").WaitForExit();
        var shell = Process.Start(new ProcessStartInfo(run, args) { UseShellExecute = false, RedirectStandardOutput = true });
        string pid = shell.StandardOutput.ReadLine();
        // Opened only once it runs as itself: Mono keeps the name that a process had when first opened.
        while (File.ReadAllText("/proc/" + pid + "/comm").Trim() != name) Thread.Sleep(10);
        return Process.GetProcessById(int.Parse(pid));
    }

    public static List<Dictionary<string, object>> Dicts(object o)
    {
        return ((System.Collections.IEnumerable)o).Cast<Dictionary<string, object>>().ToList();
    }
}

/// <summary>The stand-in server, at the program's server setting, with a folder of its own.</summary>
public sealed class StandIn : IDisposable
{
    public readonly string Folder = Path.Combine(Helpers.Data, "server-" + Guid.NewGuid().ToString("N"));
    public readonly string Url = ConfigurationManager.AppSettings["server"];
    Process process;

    public StandIn()
    {
        Directory.CreateDirectory(Folder);
        Start();
    }

    public void Start()
    {
        for (int i = 0; i < 100; i++)
        {
            if (process == null || process.HasExited)
                process = Helpers.Start(Path.Combine(Program.AppDir(), "Server.exe"), new Uri(Url).Port + " \"" + Folder + "\"");
            try { new WebClient().DownloadString(Url); }
            catch (WebException e) when (e.Response != null) { return; }
            catch { Thread.Sleep(100); }
        }
    }

    public void Dispose()
    {
        try { process.Kill(); process.WaitForExit(); } catch { }
    }
}

/// <summary>
/// The window as Program.App makes it, with the test in the page's place: what the page would
/// post goes to the stand-in's /__webview/post, and what MainForm sends is read by a long poll.
/// </summary>
public sealed class Window : IDisposable
{
    public readonly StandIn Server = new StandIn();
    internal MainForm Form;
    readonly List<Dictionary<string, object>> got = new List<Dictionary<string, object>>();
    readonly string address;
    bool done;

    public Window()
    {
        File.WriteAllText(Path.Combine(Server.Folder, "update.json"), "{\"version\": \"9.9.9\", \"url\": \"setup.exe\", \"notes\": \"Newer\"}");
        var ui = new Thread(() =>
        {
            Form = new MainForm(Path.Combine(Program.AppDir(), "ui"), false, null, null);
            Application.Run(Form);
        });
        ui.SetApartmentState(ApartmentState.STA);
        ui.IsBackground = true;
        ui.Start();
        for (int i = 0; i < 300 && address == null; i++)
        {
            try { address = (string)Form.Invoke(new Func<string>(() => ((WebView2)Form.Controls[0]).CoreWebView2.Address)); }
            catch { Thread.Sleep(100); }
        }
        Assert.NotNull(address);
        new Thread(Poll) { IsBackground = true }.Start();
    }

    void Poll()
    {
        int next = 0;
        using (var web = new WebClient())
            while (!done)
            {
                try
                {
                    var d = (Dictionary<string, object>)Json.Read(web.DownloadString(address + "__webview/poll?since=" + next));
                    next = (int)d["next"];
                    lock (got) { got.AddRange(Helpers.Dicts(d["messages"])); Monitor.PulseAll(got); }
                }
                catch { Thread.Sleep(100); }
            }
    }

    public int Mark() { lock (got) return got.Count; }

    public void Post(object message)
    {
        using (var web = new WebClient()) web.UploadString(address + "__webview/post", Json.Write(message));
    }

    /// <summary>The first message of that type, sent after the mark, that matches.</summary>
    public Dictionary<string, object> Await(int mark, string type, Func<Dictionary<string, object>, bool> match = null, int seconds = 60)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        lock (got)
            while (true)
            {
                var m = got.Skip(mark).FirstOrDefault(x => Convert.ToString(x["type"]) == type && (match == null || match(x)));
                if (m != null) return m;
                Assert.True(DateTime.UtcNow < until, "no " + type + " message came");
                Monitor.Wait(got, TimeSpan.FromMilliseconds(200));
            }
    }

    public List<Dictionary<string, object>> All(int mark, string type)
    {
        lock (got) return got.Skip(mark).Where(x => Convert.ToString(x["type"]) == type).ToList();
    }

    public Dictionary<string, object> Ask(object message, string type, Func<Dictionary<string, object>, bool> match = null, int seconds = 60)
    {
        int mark = Mark();
        Post(message);
        return Await(mark, type, match, seconds);
    }

    public void Dispose()
    {
        done = true;
        try { Form.Invoke(new Action(Form.Close)); } catch { }
        Server.Dispose();
    }
}

[CollectionDefinition("window")]
public class WindowCollection : ICollectionFixture<Window> { }
