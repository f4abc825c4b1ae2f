/*
 * Runs a PowerShell sampler as a long-lived child process and turns each JSON line it prints into
 * the latest host counter sample, adding derived per-core, percentage and difference values. Start
 * launches the child while holding Gate. OnLine handles stdout lines on the reader thread. The
 * Exited handler records a failure and schedules another Start a minute later. Stop and Restart
 * release the child and cancel any pending restart, while Current hands out the sample only while
 * it is fresh. TestHost is a separate one-shot run of another script that returns a single answer
 * object.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;

namespace SqlPerfMonitor.Core;

/// <summary>Host CPU / core / volume counters. A child PowerShell process
/// samples them and writes one JSON line per sample, or an error line when
/// sampling fails. Mode "local" queries this machine; mode "remote" targets
/// ComputerName.</summary>
public static class HostCollector
{
    private static readonly object Gate = new();
    private static Process? _child;
    private static JsonObject? _info;                  // {type:"info", ...}
    private static (long t, Values values, JsonNode rest)? _latest;
    private static string? _lastError;                 // {type:"error"}/{type:"fatal"}
    private static Timer? _restartTimer;
    private static HostSettings Cfg => AppConfig.Current.Host;

    public static JsonObject? Info => _info;

    public static void Start()
    {
        lock (Gate)
        {
            // Mode "off", or a child that is already running, ends the call, so the restart timer
            // or repeated callers never spawn a second sampler.
            if (Cfg.Mode == "off" || _child != null) return;
            var args = new List<string> { "-IntervalSeconds", AppConfig.Current.Sampling.IntervalSeconds.ToString() };
            // Remote arguments are added only when ComputerName is set, and Protocol falls back to
            // "Dcom" when it is empty.
            if (Cfg.Mode == "remote" && !string.IsNullOrEmpty(Cfg.ComputerName))
                args.AddRange(["-ComputerName", Cfg.ComputerName,
                    "-Protocol", string.IsNullOrEmpty(Cfg.Protocol) ? "Dcom" : Cfg.Protocol]);

            // Windows credentials go to the child as environment variables.
            var credEnv = new Dictionary<string, string>();
            // Credentials come from AppConfig.EffectiveHost rather than Cfg, and are passed only
            // in remote mode when both user and password are non-empty.
            var he = AppConfig.EffectiveHost(null, null);
            if (he.Mode == "remote" && !string.IsNullOrEmpty(he.User) && !string.IsNullOrEmpty(he.Password))
            {
                credEnv["HOST_USER"] = he.User;
                credEnv["HOST_PASSWORD"] = he.Password;
            }
            try
            {
                var p = new Process { StartInfo = PowerShell.StartInfo("host-sampler.ps1", args, credEnv), EnableRaisingEvents = true };
                // Collects every stderr line, but it is read only when the child exits with a
                // non-zero code.
                var stderr = new StringBuilder();   // tail of the scripts' own diagnostics
                p.OutputDataReceived += (_, e) => { if (e.Data != null) OnLine(e.Data); };
                p.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (stderr) stderr.AppendLine(e.Data); };
                p.Exited += (_, _) =>
                {
                    // ExitCode can throw for a process that can no longer be queried; -1 keeps the
                    // failure branch recording a message.
                    int code; try { code = p.ExitCode; } catch { code = -1; }
                    lock (Gate)
                    {
                        // An error line from the script is kept over the stderr tail; a clean exit
                        // (code 0), or a child that Stop already let go of, records nothing.
                        if (code != 0 && _lastError == null && ReferenceEquals(_child, p))
                        {
                            string tail; lock (stderr) tail = stderr.ToString().Trim();
                            var msg = tail.Length > 0 ? tail : $"host sampler exited with code {code}";
                            // Caps the stored message at 1000 characters.
                            _lastError = msg.Length > 1000 ? msg[..1000] : msg;
                        }
                        if (ReferenceEquals(_child, p))   // the dying child may already be replaced
                        {
                            _child = null;
                            // One-shot retry after 60 s. Start re-reads the config, so switching
                            // the mode to "off" meanwhile stops the retries.
                            _restartTimer = new Timer(_ => Start(), null, 60_000, Timeout.Infinite);
                        }
                    }
                };
                // The Exited handler needs Gate, which this method holds until _child = p, so even
                // a child that dies at once sees itself as current.
                p.Start();
                ChildProcesses.Track(p);
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                _child = p;
            }
            catch (Exception e)
            {
                _lastError = "Cannot start PowerShell: " + e.Message;
                return;
            }
        }
    }

    /// <summary>
    /// Lines that are not valid JSON, or not JSON objects, are ignored.
    /// </summary>
    private static void OnLine(string line)
    {
        JsonObject? v;
        try { v = JsonNode.Parse(line) as JsonObject; } catch (System.Text.Json.JsonException) { return; }
        if (v == null) return;
        var type = v["type"]?.GetValue<string>();
        if (type == "info") { _info = v; return; }
        if (type == "sample")
        {
            var values = new Values();
            if (v["values"] is JsonObject o)
                foreach (var (key, node) in o)
                    values[key] = node is JsonValue jv && jv.TryGetValue(out double d) ? d : (double?)null;
            // Until an info line arrives, cores defaults to 1, so per-core values equal the raw
            // counters.
            var cores = _info?["logicalProcessors"]?.GetValue<double>() ?? 1;
            var totalMem = _info?["totalMemoryMB"]?.GetValue<double>();
            // For example, totalMemoryMB 16000 and host_available_mb 4000 give 25. A missing or
            // zero total leaves null.
            values["host_available_pct"] = totalMem is > 0 && values.N("host_available_mb") is double a ? 100.0 * a / totalMem.Value : null;
            // For example, a queue of 8 on 4 logical processors gives 2. A missing counter stays
            // null.
            values["host_queue_per_core"] = values.N("host_queue_length") / cores;
            values["host_ctx_per_core"] = values.N("host_ctx_switches") / cores;
            // CPU outside SQL = host total minus sqlservr.
            values["host_other_cpu"] = values.N("host_cpu_total") is double t && values.N("host_sqlservr_cpu") is double s
                ? Math.Max(0, t - s) : null;
            // Core spread = busiest core minus idlest.
            values["host_core_spread"] = values.N("host_core_max") is double mx && values.N("host_core_min") is double mn
                ? mx - mn : null;
            // Cloned because a JsonNode that already has a parent cannot be added to another
            // object.
            var rest = new JsonObject
            {
                ["cpu"] = v["topCpu"]?.DeepClone() ?? new JsonArray(),
                ["mem"] = v["topMem"]?.DeepClone() ?? new JsonArray(),
                ["volumes"] = v["volumes"]?.DeepClone() ?? new JsonArray()
            };
            // A good sample clears any earlier error.
            lock (Gate) { _latest = (Clock.Now, values, rest); _lastError = null; }
            return;
        }
        // The error text stays until the next good sample, and it also stops the Exited handler
        // from replacing it with the stderr tail.
        if (type == "error" || type == "fatal") lock (Gate) _lastError = v["error"]?.ToString();
    }

    public static void Stop()
    {
        Process? p;
        // _child is cleared under the lock before the kill, so the Exited handler treats this
        // process as released and neither records an error nor schedules a restart.
        lock (Gate) { _restartTimer?.Dispose(); _restartTimer = null; p = _child; _child = null; }
        try { p?.Kill(entireProcessTree: true); } catch { }
    }

    public static void Restart()
    {
        Stop();
        // Clears the info so the next child's processor count and memory total are used, not the
        // previous target's.
        lock (Gate) { _info = null; _latest = null; _lastError = null; }
        Start();
    }

    /// <summary>Current sample if it is younger than three intervals.</summary>
    public static (Values values, JsonNode rest)? Current()
    {
        lock (Gate)
        {
            if (_latest is not { } l) return null;
            // Freshness window: with a 10 s interval, a sample older than 30000 ms yields null.
            return Clock.Now - l.t > AppConfig.Current.Sampling.IntervalSeconds * 3L * 1000
                ? null : (l.values, l.rest);
        }
    }

    public static object Status()
    {
        lock (Gate)
        {
            return new
            {
                mode = Cfg.Mode,
                target = Cfg.Mode == "remote" ? Cfg.ComputerName : "local",
                running = _child != null,
                lastSampleAt = _latest?.t,
                lastError = _lastError
            };
        }
    }

    /// <summary>PowerShell test-host.ps1 — one answer object (never
    /// throws). Credentials travel as HOST_USER / HOST_PASSWORD
    /// environment variables, not on the command line.</summary>
    public static async Task<JsonNode> TestHost(HostSettings h)
    {
        // Mode "off" answers success without running any script.
        if (h.Mode == "off") return new JsonObject { ["ok"] = true, ["skipped"] = "Windows counters are switched off" };
        var args = new List<string>();
        var env = new Dictionary<string, string>();
        if (h.Mode == "remote")
        {
            args.AddRange(["-ComputerName", h.ComputerName, "-Protocol", string.IsNullOrEmpty(h.Protocol) ? "Dcom" : h.Protocol]);
            if (!string.IsNullOrEmpty(h.User) && !string.IsNullOrEmpty(h.Password))
            {
                env["HOST_USER"] = h.User;
                env["HOST_PASSWORD"] = h.Password;
            }
        }
        // The script gets 30 s for its own checks, while the process as a whole is stopped after
        // 150 s.
        args.AddRange(["-TimeoutSeconds", "30"]);
        var (_, outText, errText, timedOut) = await PowerShell.Run("test-host.ps1", args, env, TimeSpan.FromSeconds(150));
        // Only the last stdout line is treated as the answer object.
        var lastLine = outText.Trim().Split('\n').LastOrDefault()?.Trim();
        if (!string.IsNullOrEmpty(lastLine))
        {
            try
            {
                if (JsonNode.Parse(lastLine) is JsonNode obj) return obj;
            }
            catch (System.Text.Json.JsonException) { }
        }
        // The fallback prefers the timeout notice, then stderr, then the raw stdout.
        var msg = timedOut ? "no answer within 150 s (process stopped)"
            : (errText.Length > 0 ? errText : outText).Trim();
        return new JsonObject { ["ok"] = false, ["stage"] = "unknown", ["error"] = msg };
    }
}
