using System.Diagnostics;
using System.Text.Json.Nodes;

namespace SqlPerfMonitor.Core;

/// <summary>
/// Windows performance counter logs (data collector sets) on the host, managed through
/// Windows' logman.exe. Each template is one collector whose set name is the template name.
/// </summary>
public static class Logman
{
    private sealed record Template(string Name, string Report, string Description, string[] Counters);

    // The names carry the product prefix so they never clash with the host's own collector sets.
    private static readonly Template[] Templates =
    {
        new("SqlPerfMonitor-Memory", "memory",
            "Available memory, paging and SQL Server's working set.",
            [@"\Memory\Available MBytes", @"\Memory\Pages/sec", @"\Memory\Page Faults/sec",
             @"\Memory\Committed Bytes", @"\Paging File(_Total)\% Usage",
             @"\Process(sqlservr)\Working Set", @"\Process(sqlservr)\Private Bytes"]),
        new("SqlPerfMonitor-Cpu", "cpu",
            "Processor time per core and for SQL Server, queue length and context switches.",
            [@"\Processor(*)\% Processor Time", @"\Processor(_Total)\% Privileged Time",
             @"\System\Processor Queue Length", @"\System\Context Switches/sec",
             @"\Process(sqlservr)\% Processor Time"]),
        new("SqlPerfMonitor-Disk", "disk",
            "Latency, IOPS, throughput and queue length per volume.",
            [@"\LogicalDisk(*)\Avg. Disk sec/Read", @"\LogicalDisk(*)\Avg. Disk sec/Write",
             @"\LogicalDisk(*)\Disk Reads/sec", @"\LogicalDisk(*)\Disk Writes/sec",
             @"\LogicalDisk(*)\Disk Read Bytes/sec", @"\LogicalDisk(*)\Disk Write Bytes/sec",
             @"\LogicalDisk(*)\Current Disk Queue Length"]),
    };

    private static readonly string[] Verbs = { "start", "stop", "delete" };

    // logman expands no variables, so the folder is a literal on the host's system drive.
    private static string OutputPath(string name) => $@"C:\PerfLogs\SqlPerfMonitor\{name}";

    /// <summary>The counter-log templates with the counters each one logs.</summary>
    public static Task<JsonArray> GetTemplates()
    {
        var arr = new JsonArray();
        foreach (var t in Templates)
            arr.Add(new JsonObject
            {
                ["name"] = t.Name, ["report"] = t.Report, ["description"] = t.Description,
                ["counters"] = new JsonArray(t.Counters.Select(c => (JsonNode?)c).ToArray()),
            });
        return Task.FromResult(arr);
    }

    /// <summary>Whether logman answers on the configured host, and each template's collector:
    /// absent, stopped or running, with its output path.</summary>
    public static async Task<JsonObject> Status()
    {
        var h = AppConfig.EffectiveHost();
        var list = new JsonArray();
        Dictionary<string, string> states;
        // A logman that does not answer is reported, not thrown.
        try { states = await Query(h); }
        catch (Exception e) { return new JsonObject { ["ok"] = false, ["error"] = e.Message, ["collectors"] = list }; }
        foreach (var t in Templates)
        {
            var state = states.GetValueOrDefault(t.Name, "absent");
            string? output = null;
            if (state != "absent")
            {
                // The set may have been made elsewhere, so its own output location is read back.
                try
                {
                    output = (await Run(h, "query", t.Name)).Split('\n')
                        .Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith("Output Location:"))?[16..].Trim();
                }
                catch { }
                output ??= OutputPath(t.Name);
            }
            list.Add(new JsonObject { ["name"] = t.Name, ["report"] = t.Report, ["state"] = state, ["output"] = output });
        }
        return new JsonObject { ["ok"] = true, ["host"] = Target(h) ?? "local", ["collectors"] = list };
    }

    /// <summary>Creates the template's collector on the configured host at the sampling interval.</summary>
    public static async Task<JsonObject> Create(string name)
    {
        var t = Find(name);
        var h = AppConfig.EffectiveHost();
        var args = new List<string> { "create", "counter", t.Name, "-c" };
        args.AddRange(t.Counters);
        args.AddRange(["-si", AppConfig.Current.Sampling.IntervalSeconds.ToString(), "-o", OutputPath(t.Name), "-f", "bin"]);
        // -u is the account the collector runs as; on a remote host that is the host login.
        if (Target(h) != null && !string.IsNullOrEmpty(h.User) && !string.IsNullOrEmpty(h.Password))
            args.AddRange(["-u", h.User, h.Password]);
        await Run(h, args.ToArray());
        return new JsonObject { ["ok"] = true, ["name"] = t.Name, ["output"] = OutputPath(t.Name) };
    }

    /// <summary>Starts, stops or deletes a template's collector.</summary>
    public static async Task<JsonObject> Action(string name, string verb)
    {
        if (!Verbs.Contains(verb))
            throw new InvalidOperationException($"Unknown action '{verb}' (start, stop or delete)");
        var t = Find(name);
        await Run(AppConfig.EffectiveHost(), verb, t.Name);
        return new JsonObject { ["ok"] = true, ["name"] = t.Name };
    }

    /// <summary>Stops the running template collectors, one row each.</summary>
    public static async Task<List<JsonObject>> StopAll()
    {
        var h = AppConfig.EffectiveHost();
        var rows = new List<JsonObject>();
        var states = await Query(h);
        // Only our own collectors are stopped; other sets on the host are not ours to end.
        foreach (var t in Templates.Where(t => states.GetValueOrDefault(t.Name) == "running"))
        {
            try { await Run(h, "stop", t.Name); rows.Add(new JsonObject { ["kind"] = "logman", ["name"] = t.Name, ["stopped"] = true }); }
            catch (Exception e) { rows.Add(new JsonObject { ["kind"] = "logman", ["name"] = t.Name, ["error"] = e.Message }); }
        }
        return rows;
    }

    /// <summary>Whether logman reaches the given host (never throws).</summary>
    public static async Task<JsonNode> TestHost(HostSettings h)
    {
        try { await Run(h, "query"); return new JsonObject { ["ok"] = true }; }
        catch (Exception e) { return new JsonObject { ["ok"] = false, ["error"] = e.Message }; }
    }

    private static Template Find(string name) =>
        Templates.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase))
        ?? throw new InvalidOperationException($"Unknown counter log template '{name}'");

    /// <summary>The remote computer, or null for this machine (modes off and local).</summary>
    private static string? Target(HostSettings h) =>
        h.Mode == "remote" && !string.IsNullOrEmpty(h.ComputerName) ? h.ComputerName : null;

    /// <summary>Set name to state ("running" or "stopped") from the `logman query` table.</summary>
    private static async Task<Dictionary<string, string>> Query(HostSettings h)
    {
        var states = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Rows follow the dash line; the set name leads and the status is the last column.
        foreach (var line in (await Run(h, "query")).Split('\n').Select(l => l.TrimEnd()).SkipWhile(l => !l.StartsWith("---")).Skip(1))
        {
            var t = Templates.FirstOrDefault(t => line.StartsWith(t.Name + " ", StringComparison.OrdinalIgnoreCase));
            if (t != null) states[t.Name] = line.EndsWith("Running") ? "running" : "stopped";
        }
        return states;
    }

    /// <summary>Runs logman.exe on the host and returns its output; its failure text becomes the
    /// exception message.</summary>
    private static async Task<string> Run(HostSettings h, params string[] args)
    {
        // Resolved from PATH like powershell.exe; ArgumentList quotes each counter path alone.
        var psi = new ProcessStartInfo("logman.exe")
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        if (Target(h) is string computer) { psi.ArgumentList.Add("-s"); psi.ArgumentList.Add(computer); }
        var (code, stdout, stderr, timedOut) = await ChildProcesses.Run(psi, TimeSpan.FromSeconds(30));
        if (timedOut) throw new InvalidOperationException("logman did not answer within 30 s (process stopped)");
        if (code != 0)
            throw new InvalidOperationException(stderr.Trim() is { Length: > 0 } err ? err : stdout.Trim());
        return stdout;
    }
}
