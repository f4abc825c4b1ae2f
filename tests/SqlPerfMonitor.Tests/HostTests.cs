/*
 * Exercises the Windows host sampler for local and remote machines. WithHost sets the mode on the
 * shared AppConfig.Current.Host and restarts HostCollector, and Until polls an API route until the
 * wanted state shows up. The remote cases use a name that cannot resolve, and they expect the RPC
 * error text to reach both the connection test answer and the collector status.
 */
using System.Text.Json.Nodes;
using SqlPerfMonitor.Core;
using Xunit;
using Monitor = SqlPerfMonitor.Core.Monitor;

namespace SqlPerfMonitor.Tests;

public class HostTests
{
    /// <summary>Runs the host sampler (the PowerShell stand-in on PATH) in the given mode, then switches it off.</summary>
    static async Task WithHost(string mode, string computer, Func<Task> body)
    {
        var h = AppConfig.Current.Host;
        h.Mode = mode; h.ComputerName = computer;
        HostCollector.Restart();
        // The finally block turns the mode off and stops the collector even if the body fails, so
        // no sampler keeps running into the next test.
        try { await body(); }
        finally { h.Mode = "off"; h.ComputerName = ""; HostCollector.Stop(); }
    }

    /// <summary>Polls until get answers non-null, at most 30 s.</summary>
    static async Task<JsonNode> Until(Func<Task<JsonNode?>> get)
    {
        // The loop's increment awaits a 500 ms delay after each miss, so 60 tries make the 30 s
        // limit.
        for (int i = 0; i < 60; i++, await Task.Delay(500))
            if (await get() is { } n) return n;
        throw new TimeoutException();
    }

    [Fact]
    public async Task HostValuesReachTheSample() => await WithHost("local", "", async () =>
    {
        Monitor.Start();
        // Waits until the summary holds both the derived available percentage and a non-empty top
        // memory list before checking the values.
        var last = await Until(async () => (await TestEnv.Call("GET", "/api/history")).Json!["summary"] is { } s
            && s["v"]?["host_available_pct"] != null && s["top"]?["mem"]?.AsArray().Count > 0 ? s : null);
        var v = last["v"]!;
        var info = last["host"]!;
        // The percentage is 100 × available MB / total MB, so 4096 of 16384 MB gives 25. Queue per
        // core is queue length / logical processors, so 8 over 4 gives 2. Both are compared to six
        // decimal places.
        Assert.Equal(100 * (double)v["host_available_mb"]! / (double)info["totalMemoryMB"]!, (double)v["host_available_pct"]!, 6);
        Assert.Equal((double)v["host_queue_length"]! / (double)info["logicalProcessors"]!, (double)v["host_queue_per_core"]!, 6);
        Assert.NotNull(v["host_cpu_total"]);
        var status = (await TestEnv.Call("GET", "/api/status")).Json!["collectors"]!["windows"]!;
        Assert.True((bool)status["running"]!);
        Assert.NotNull(status["lastSampleAt"]);
    });

    [Fact]
    public async Task TestHostAnswersLocalRemoteAndOff()
    {
        async Task<JsonNode> Cim(string host) =>
            (await TestEnv.Call("POST", "/api/connection/test-host", "{\"host\":" + host + "}")).Json!["cim"]!;
        var local = await Cim("""{"mode":"local"}""");
        Assert.True((bool)local["ok"]!);
        Assert.True((int)local["logicalProcessors"]! > 0);
        var remote = await Cim("""{"mode":"remote","computerName":"nohost.invalid"}""");
        Assert.False((bool)remote["ok"]!);
        Assert.Equal("cim", (string?)remote["stage"]);
        Assert.Equal("The RPC server is unavailable.", (string?)remote["error"]);
        Assert.Equal("Windows counters are switched off", (string?)(await Cim("""{"mode":"off"}"""))["skipped"]);
    }

    [Fact]
    public async Task FailedSamplerLeavesItsError() => await WithHost("remote", "nohost.invalid", async () =>
    {
        // Waits until the collector has stopped running and has recorded an error.
        var w = await Until(async () => (await TestEnv.Call("GET", "/api/status")).Json!["collectors"]!["windows"] is { } s
            && s["lastError"] != null && !(bool)s["running"]! ? s : null);
        Assert.Equal("The RPC server is unavailable.", (string?)w["lastError"]);
    });
}
