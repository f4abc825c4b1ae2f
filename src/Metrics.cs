/*
 * Loads the metric catalog JSON once, on first use of the class, from Data under the base
 * directory, and exposes its metrics object and reports array. Meta inverts the reports: it walks
 * each report's sections and builds one entry per listed metric. Each entry copies that metric's
 * catalog fields and records, per report id, the row Docs.Lookup finds from the metric's doc and
 * the report's doc.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SqlPerfMonitor.Core;

/// <summary>The metric catalog (Data/metrics.json) and the reports that group it.</summary>
public static class Metrics
{
    /// <summary>
    /// A missing or malformed file fails here, surfacing as a type initialization exception on the
    /// first access to any member.
    /// </summary>
    static readonly JsonObject Root = JsonNode.Parse(File.ReadAllText(Path.Combine(AppConfig.BaseDir, "Data", "metrics.json")))!.AsObject();
    public static JsonObject All => Root["metrics"]!.AsObject();
    public static JsonArray Reports => Root["reports"]!.AsArray();

    /// <summary>Per-metric entries: the catalog fields plus a report→row map (docRows).</summary>
    public static JsonObject Meta()
    {
        var all = All;
        var result = new JsonObject();
        foreach (var report in Reports)
        {
            string rep = report!["id"]!.GetValue<string>();
            string doc = report["doc"]!.GetValue<string>();
            foreach (var section in report["sections"]!.AsArray())
            {
                foreach (string key in section!["metrics"]!.AsArray().Select(k => k!.GetValue<string>()))
                {
                    // A metric listed in several sections or reports gets one entry; later
                    // occurrences only set its docRows value for that report.
                    if (result[key] is not JsonObject entry)
                    {
                        entry = new JsonObject { ["key"] = key };
                        // Values are cloned because a JSON node can belong to only one parent; a
                        // listed key absent from the catalog makes this throw.
                        foreach (var kv in all[key]!.AsObject()) entry[kv.Key] = kv.Value?.DeepClone();
                        entry["docRows"] = new JsonObject();
                        result[key] = entry;
                    }
                    entry["docRows"]![rep] = Docs.Lookup(all[key]!["doc"]?.GetValue<string>(), doc);
                }
            }
        }
        return result;
    }
}
