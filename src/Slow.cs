using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

/// <summary>What slows the PC now: the person's running apps that use the most memory.</summary>
internal static class Slow
{
    /// <summary>
    /// The heaviest apps first, each with the share of the processor it used over about a
    /// second. An app is all the processes of one name; that name is the key Close takes.
    /// </summary>
    public static Dictionary<string, object> Look()
    {
        var me = Process.GetCurrentProcess();
        // Each process with its name and the processor time it used over the second.
        var mine = new List<Tuple<Process, string, double[]>>();
        foreach (var p in Process.GetProcesses())
        {
            try
            {
                // Another account's processes and the system's can't be read: they are not the person's apps.
                if (p.Id == me.Id || p.SessionId != me.SessionId || p.MainModule == null) continue;
                mine.Add(Tuple.Create(p, p.ProcessName, new double[2]));
            }
            catch { }
        }
        // The times are read in quick passes just around the clock, so the share is of the same span.
        Times(mine, 0);
        var clock = Stopwatch.StartNew();
        Thread.Sleep(1000);
        double spent = clock.Elapsed.TotalMilliseconds * Environment.ProcessorCount;
        Times(mine, 1);

        var apps = new List<Dictionary<string, object>>();
        foreach (var g in mine.GroupBy(x => x.Item2))
        {
            long bytes = 0;
            double cpu = 0;
            string name = null;
            foreach (var x in g)
            {
                try
                {
                    bytes += x.Item1.WorkingSet64;
                    cpu += x.Item3[1] - x.Item3[0];
                    if (name == null) name = x.Item1.MainModule.FileVersionInfo.FileDescription;
                }
                catch { }
            }
            apps.Add(new Dictionary<string, object> {
                { "key", g.Key },
                { "name", string.IsNullOrWhiteSpace(name) ? g.Key : name.Trim() },
                { "mb", bytes / (1024 * 1024) },
                { "cpu", Math.Round(100 * cpu / spent) } });
        }
        return new Dictionary<string, object> { { "apps", apps.OrderByDescending(a => (long)a["mb"]).Take(10).ToList() } };
    }

    static void Times(List<Tuple<Process, string, double[]>> mine, int at)
    {
        foreach (var x in mine)
        {
            try
            {
                x.Item1.Refresh();
                x.Item3[at] = x.Item1.TotalProcessorTime.TotalMilliseconds;
            }
            catch { }
        }
    }

    /// <summary>Closes every process of that app, but never this program.</summary>
    public static void Close(string key)
    {
        int me = Process.GetCurrentProcess().Id;
        foreach (var p in Process.GetProcessesByName(key))
            if (p.Id != me) Opener.End(p);
    }
}
