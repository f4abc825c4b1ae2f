/*
 * Walks counter-log collector sets through the /api/logman routes: listing templates, creating,
 * starting, stopping and deleting a set, and refusing an unknown action or template. Collector and
 * State look a set up by name in /api/logman/status, where its state reads absent, stopped or
 * running. The tests expect the sets to begin absent and delete whatever they create. Stop-all and
 * the host connection test are checked against the same sets.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace SqlPerfMonitor.Tests;

/// <summary>The counter-log routes against the logman stand-in on PATH.</summary>
public class LogmanTests
{
    const string Mem = "SqlPerfMonitor-Memory", Cpu = "SqlPerfMonitor-Cpu";

    static Task<(int Status, JsonNode? Json)> Post(string path, string? body = null) => TestEnv.Call("POST", path, body);

    /// <summary>
    /// First throws when the status list has no entry with that name, so a set missing from the
    /// status fails the test here.
    /// </summary>
    static async Task<JsonNode> Collector(string name) =>
        (await TestEnv.Call("GET", "/api/logman/status")).Json!["collectors"]!.AsArray().First(c => (string)c!["name"]! == name)!;

    static async Task<string> State(string name) => (string)(await Collector(name))["state"]!;

    [Fact]
    public async Task Templates_OnePerReportWithCounters()
    {
        var (status, j) = await TestEnv.Call("GET", "/api/logman/templates");
        Assert.Equal(200, status);
        Assert.Equal(["memory", "cpu", "disk"], j!.AsArray().Select(t => (string)t!["report"]!));
        Assert.Contains(@"\Memory\Available MBytes", j[0]!["counters"]!.AsArray().Select(c => (string)c!));
    }

    [Fact]
    public async Task CreateStartStopDelete_StatusFollows()
    {
        // The set must be absent before it is created, which holds only if no earlier test left it
        // behind.
        Assert.Equal("absent", await State(Mem));
        Assert.Equal(200, (await Post($"/api/logman/{Mem}/create")).Status);
        var c = await Collector(Mem);
        Assert.Equal("stopped", (string)c["state"]!);
        // The log file goes under C:\PerfLogs\SqlPerfMonitor and is named after the set, with a
        // .blg extension.
        Assert.Equal(@"C:\PerfLogs\SqlPerfMonitor\SqlPerfMonitor-Memory.blg", (string)c["output"]!);
        await Post($"/api/logman/{Mem}/start");
        Assert.Equal("running", await State(Mem));
        await Post($"/api/logman/{Mem}/stop");
        Assert.Equal("stopped", await State(Mem));
        await Post($"/api/logman/{Mem}/delete");
        Assert.Equal("absent", await State(Mem));
        // A set that no longer exists answers logman's own error.
        var (status, j) = await Post($"/api/logman/{Mem}/delete");
        Assert.Equal(500, status);
        Assert.Equal("Data Collector Set was not found.", (string)j!["error"]!);
    }

    [Fact]
    public async Task UnknownVerbAndTemplate_Refused()
    {
        Assert.Contains("Unknown action", (string)(await Post($"/api/logman/{Mem}/pause")).Json!["error"]!);
        Assert.Contains("Unknown counter log template", (string)(await Post("/api/logman/Nope/create")).Json!["error"]!);
    }

    [Fact]
    public async Task StopAll_StopsRunningSet()
    {
        await Post($"/api/logman/{Cpu}/create");
        await Post($"/api/logman/{Cpu}/start");
        // Extended event and SQL trace stopping are switched off, so the only row expected is the
        // one for the Cpu set started above.
        var rows = (await Post("/api/traces/stop-all", """{"xe": false, "sqlTrace": false}""")).Json!.AsArray();
        var row = Assert.Single(rows);
        Assert.Equal(Cpu, (string)row!["name"]!);
        Assert.True((bool)row["stopped"]!);
        Assert.Equal("stopped", await State(Cpu));
        await Post($"/api/logman/{Cpu}/delete");
    }

    [Fact]
    public async Task TestHost_LocalAnswersRemoteUnreachable()
    {
        var local = (await Post("/api/connection/test-host", """{"host":{"mode":"local"}}""")).Json!["logman"]!;
        Assert.True((bool)local["ok"]!);
        // A remote failure is reported under the logman part of the answer, carrying the RPC error
        // text.
        var remote = (await Post("/api/connection/test-host", """{"host":{"mode":"remote","computerName":"nohost.invalid"}}""")).Json!["logman"]!;
        Assert.False((bool)remote["ok"]!);
        Assert.Equal("The RPC server is unavailable.", (string)remote["error"]!);
    }
}
