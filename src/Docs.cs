/*
 * Reads the markdown reference doc for each bottleneck id, parses it into sections, pipe tables,
 * chapters and pattern subsections, and caches the result per file until its write time changes.
 * Parse splits the text at headings outside code fences, then gathers tables from every section,
 * nests h3 sections under the h2 chapter that precedes them, and picks out numbered chapters,
 * patterns and the decision overview. Lookup searches the tables of the preferred doc and then of
 * the others for a row naming a key. ReportDocs returns the cached chapters as fresh JSON.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Markdig;
using Markdig.Extensions.AutoLinks;
using Markdig.Extensions.EmphasisExtras;
using Markdig.Extensions.Tables;

namespace SqlPerfMonitor.Core;

/// <summary>
/// Renders the bundled diagnostic reference docs to HTML, and parses them into the
/// by-bottleneck report structure. Files are looked up from info/ and cached keyed by
/// last-write-time so an edit to a doc is picked up without restarting.
/// </summary>
public static class Docs
{
    /// <summary>
    /// Built once and shared by Md and Inline, so both render tables, emphasis extras, autolinks
    /// and task lists the same way.
    /// </summary>
    static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder()
        .UsePipeTables()
        .UseEmphasisExtras(EmphasisExtraOptions.Default)
        .UseAutoLinks()
        .UseTaskLists()
        .Build();

    /// <summary>Relative doc path per bottleneck id; resolved to the exe's info/ (or up-tree in a dev layout).</summary>
    static readonly Dictionary<string, string> RelativeFiles = new()
    {
        ["memory"]   = "info/memory bottleneck/memory_bottleneck.md",
        ["external"] = "info/memory bottleneck/external_memory_pressure.md",
        ["cpu"]      = "info/cpu bottleneck/cpu_bottleneck.md",
        ["disk"]     = "info/disk io/disk_io.md",
    };

    /// <summary>Absolute doc paths per bottleneck id, resolved at startup.</summary>
    public static readonly Dictionary<string, string> Files =
        RelativeFiles.ToDictionary(x => x.Key, x => AppConfig.FindUp(x.Value));

    /// <summary>Markdown to an HTML fragment.</summary>
    static string Md(string md) => Markdown.ToHtml(md, Pipeline);

    /// <summary>Render inline markdown (for <c>code</c> spans in term tables); strips the &lt;p&gt;.</summary>
    static string Inline(string md)
    {
        // The zero-width space stops a leading block marker such as "1." or "#" from starting a
        // list or heading, so the cell renders as a single paragraph; the character is then
        // removed again.
        var html = Markdown.ToHtml("\u200B" + md, Pipeline).Trim().Replace("\u200B", "");
        // [\s\S] lets the paragraph span newlines; output that is not exactly one <p> wrapper is
        // returned unchanged.
        var m = Regex.Match(html, "^<p>([\\s\\S]*)</p>$");
        return m.Success ? m.Groups[1].Value : html;
    }

    /// <summary>Strip inline-markdown markers so a term can be matched against a name.</summary>
    static string Strip(string s) => s.Replace("`", "").Replace("**", "").Trim();

    /// <summary>
    /// Drops one leading and one trailing pipe, then splits on pipes not escaped by a backslash, so
    /// "| `a` | b \| c |" gives "`a`" and "b \| c".
    /// </summary>
    static List<string> SplitRow(string line) =>
        Regex.Split(Regex.Replace(Regex.Replace(line.Trim(), @"^\|", ""), @"\|$", ""), @"(?<!\\)\|")
             .Select(c => c.Trim()).ToList();

    /// <summary>
    /// Level is the count of # characters; Lines holds the body text up to the next heading.
    /// </summary>
    sealed record Section(int Level, string Title, List<string> Lines);
    sealed record Table(string Section, List<string> Header, List<List<string>> Rows);
    /// <summary>
    /// Md holds only the h2's own body; the h3 sections below it go in Children.
    /// </summary>
    sealed record Chapter(string Title, string Md, List<Section> Children);
    sealed record Parsed(string Title, List<Table> Tables, JsonArray Patterns, string Decision,
                  JsonObject Intro, JsonObject Notes, JsonObject Queries, JsonObject Collection);

    /// <summary>Split the doc into headed sections and pipe-table blocks, skipping fenced code blocks.</summary>
    static Parsed Parse(string md)
    {
        var secs = new List<Section>();
        // Collects any lines before the first heading; its empty title keeps it from being chosen
        // as the doc title.
        var cur = new Section(1, "", new());
        bool fenced = false;

        foreach (var line in md.Replace("\r\n", "\n").Split('\n'))
        {
            // The fence line is kept as body text, and while inside a fence, lines starting with #
            // are not treated as headings.
            if (line.StartsWith("```")) fenced = !fenced;
            // Only #, ## and ### open sections; #### and deeper stay in the body.
            var h = fenced ? Match.Empty : Regex.Match(line, @"^(#{1,3})\s+(.*)$");
            if (h.Success) { secs.Add(cur); cur = new Section(h.Groups[1].Length, h.Groups[2].Value.Trim(), new()); }
            else cur.Lines.Add(line);
        }
        secs.Add(cur);

        var tables = new List<Table>();
        foreach (var s in secs)
        {
            var block = new List<string>();
            void Flush()
            {
                // A table needs a header, a separator and at least one data row; block[1], the
                // separator, is skipped, and shorter blocks are dropped.
                if (block.Count >= 3)
                    tables.Add(new Table(s.Title, SplitRow(block[0]), block.Skip(2).Select(SplitRow).ToList()));
                block.Clear();
            }
            foreach (var l in s.Lines)
            {
                // Any line that is not a table row, a blank line included, ends the current block.
                if (Regex.IsMatch(l, @"^\s*\|")) block.Add(l);
                else Flush();
            }
            Flush();
        }

        // h2 opens a chapter; h3 nests inside the open chapter.
        var chapters = new List<Chapter>();
        foreach (var s in secs)
        {
            // Level-1 sections, and h3 sections that come before any h2, are left out of chapters,
            // though their tables were still collected.
            if (s.Level == 2) chapters.Add(new Chapter(s.Title, string.Join("\n", s.Lines), new()));
            else if (s.Level == 3 && chapters.Count > 0) chapters[^1].Children.Add(s);
        }

        // Puts the h3 headings back, because Parse removed them from the section lines.
        string Full(Chapter c) => string.Join("\n",
            new[] { c.Md }.Concat(c.Children.Select(ch => "### " + ch.Title + "\n" + string.Join("\n", ch.Lines))));
        Chapter? First(string re, RegexOptions o = RegexOptions.None)
            => chapters.FirstOrDefault(c => Regex.IsMatch(c.Title, re, o));
        // Removes leading numbering, so "4. Notes" gives the title "Notes".
        JsonObject? ChapterJson(Chapter? c) => c == null ? null : new JsonObject {
            ["title"] = Regex.Replace(c.Title, @"^\d+\.\s*", ""),
            ["html"]  = Md(Full(c)) };

        var patterns = new JsonArray();
        string? decision = null;
        foreach (var c in chapters)
            foreach (var ch in c.Children)
            {
                // "Pattern A1 – Heavy scans" gives id "A1" and title "Heavy scans"; either an en
                // dash or a hyphen is accepted.
                var pm = Regex.Match(ch.Title, @"^Pattern\s+(\S+)\s+[–-]\s+(.*)$");
                if (pm.Success)
                    patterns.Add(new JsonObject { ["id"] = pm.Groups[1].Value, ["title"] = pm.Groups[2].Value,
                        ["html"] = Md(string.Join("\n", ch.Lines)) });
                // If several h3 sections match, the last one wins.
                if (Regex.IsMatch(ch.Title, @"^Decision overview", RegexOptions.IgnoreCase))
                    decision = Md(string.Join("\n", ch.Lines));
            }

        // Chapters are chosen by title prefix "1.", "4." and "5." ("10." does not match "^1\."),
        // and by the first title containing "collect"; any that are missing become null.
        return new Parsed(
            secs.FirstOrDefault(s => s.Level == 1 && s.Title.Length > 0)?.Title ?? "",
            tables, patterns, decision,
            ChapterJson(First(@"^1\.")),
            ChapterJson(First(@"^4\.")),
            ChapterJson(First(@"^5\.")),
            ChapterJson(First(@"collect", RegexOptions.IgnoreCase)));
    }

    /// <summary>
    /// Maps each bottleneck id to the UTC write time it was parsed at and the parsed doc; all
    /// access goes through a lock on this dictionary.
    /// </summary>
    static readonly Dictionary<string, (DateTime at, Parsed doc)> Cache = new();

    static Parsed? Load(string id)
    {
        // An unknown id or a missing file returns null and adds nothing to the cache.
        if (!Files.TryGetValue(id, out var path) || !File.Exists(path)) return null;
        var at = File.GetLastWriteTimeUtc(path);
        lock (Cache)
        {
            // A changed write time falls through and reparses; parsing happens under the lock, so
            // concurrent loads wait for one another.
            if (Cache.TryGetValue(id, out var e) && e.at == at) return e.doc;
            var doc = Parse(File.ReadAllText(path));
            Cache[id] = (at, doc);
            return doc;
        }
    }

    /// <summary>Counter / source definition for a rule key: the doc's table row whose
    /// first column names it, as {doc, name, fields:[{name,html}]}.</summary>
    public static JsonObject? Lookup(string key, string preferred)
    {
        if (string.IsNullOrEmpty(key)) return null;
        var k = key.ToLowerInvariant();
        // The preferred doc is searched first and is not searched twice; a preferred id that is
        // not a key just yields null from Load.
        foreach (var id in new[] { preferred }.Concat(Files.Keys.Where(f => f != preferred)))
        {
            var d = Load(id);
            if (d == null) continue;
            foreach (var t in d.Tables)
            {
                var head = (t.Header.FirstOrDefault() ?? "").ToLowerInvariant();
                // The header's first cell must contain one of these words as a substring.
                if (!Regex.IsMatch(head, @"(counter|source|wait type|event|counter / metric)")) continue;
                // Matching is a case-insensitive substring test on the first cell with markers
                // removed, so "page life" finds "**`Page life expectancy`**"; the first matching
                // row of the first qualifying table wins.
                var row = t.Rows.FirstOrDefault(r => Strip(r.FirstOrDefault() ?? "").ToLowerInvariant().Contains(k));
                if (row == null) continue;
                var fields = new JsonArray();
                // Column 0 is the name; rows shorter than the header get empty html for the
                // missing columns.
                for (int i = 1; i < t.Header.Count; i++)
                    fields.Add(new JsonObject { ["name"] = t.Header[i], ["html"] = Inline(i < row.Count ? row[i] : "") });
                return new JsonObject { ["doc"] = id, ["name"] = Strip(row[0]), ["fields"] = fields };
            }
        }
        return null;
    }

    /// <summary>The by-bottleneck doc as JSON for the report.</summary>
    public static JsonObject? ReportDocs(string id)
    {
        var d = Load(id);
        if (d == null) return null;
        // The cached nodes are deep-cloned because a JsonNode that already has a parent cannot be
        // added to another object, and cloning also keeps callers from changing the cache.
        return new JsonObject {
            ["title"]      = d.Title,
            ["intro"]      = d.Intro?.DeepClone(),
            ["patterns"]   = d.Patterns.DeepClone(),
            ["decision"]   = d.Decision,
            ["notes"]      = d.Notes?.DeepClone(),
            ["queries"]    = d.Queries?.DeepClone(),
            ["collection"] = d.Collection?.DeepClone(),
            ["file"]       = RelativeFiles[id] };
    }
}
