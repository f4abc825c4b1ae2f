/*
 * Checks the documentation routes: a metric's doc rows from /api/meta, a full report from
 * /api/docs/{area}, refusal of an unknown area, and that every pattern the ratings produce has a
 * matching section in its area's doc.
 */
using SqlPerfMonitor.Core;
using Xunit;

namespace SqlPerfMonitor.Tests;

public class DocsTests
{
    [Fact]
    public async Task MetaHoldsTheDocRowOfAMetric()
    {
        var (status, json) = await TestEnv.Call("GET", "/api/meta");
        Assert.Equal(200, status);
        Assert.Equal("Lazy writes", (string?)json!["meta"]!["lazy_writes"]!["label"]);
        // The disk doc has no row for it, so the lookup falls back to the memory doc.
        var row = json["meta"]!["lazy_writes"]!["docRows"]!["disk"]!;
        Assert.Equal("memory", (string?)row["doc"]);
        Assert.Equal("Lazy writes/sec", (string?)row["name"]);
        Assert.Equal(["Meaning", "Threshold"], row["fields"]!.AsArray().Select(f => (string)f!["name"]!));
        // Field text arrives HTML-escaped, so the threshold "> 20 (A); < 20 (B, H)" is sent with
        // &gt; and &lt;.
        Assert.Equal("&gt; 20 (A); &lt; 20 (B, H)", (string?)row["fields"]![1]!["html"]);
    }

    [Fact]
    public async Task CpuDocHasAllPatternsAndADecision()
    {
        var (status, json) = await TestEnv.Call("GET", "/api/docs/cpu");
        Assert.Equal(200, status);
        // The pattern ids must be exactly C1 through C11, in that order.
        Assert.Equal(Enumerable.Range(1, 11).Select(i => "C" + i), json!["patterns"]!.AsArray().Select(p => (string)p!["id"]!));
        Assert.Contains("C11", (string?)json["decision"]);
        Assert.Equal("Collecting evidence", (string?)json["collection"]!["title"]);
    }

    [Fact]
    public async Task UnknownReportIsRefused()
    {
        var (status, json) = await TestEnv.Call("GET", "/api/docs/nope");
        Assert.Equal(500, status);
        Assert.Equal("Unknown report", (string?)json!["error"]);
    }

    [Fact]
    public async Task EveryRatedPatternHasItsSection()
    {
        // With no samples and null for the other inputs, EvaluateAll still lists every area's
        // rated patterns, which gives the full set of ids to look up.
        var assess = Patterns.EvaluateAll([], null, null, null);
        foreach (var area in new[] { "memory", "external", "cpu", "disk" })
        {
            var (_, doc) = await TestEnv.Call("GET", "/api/docs/" + area);
            var ids = doc!["patterns"]!.AsArray().Select(p => (string)p!["id"]!).ToHashSet();
            Assert.All(assess[area]!.AsArray(), r => Assert.Contains((string)r!["id"]!, ids));
        }
    }
}
