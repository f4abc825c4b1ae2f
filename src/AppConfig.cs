/*
 * Finds the config file and the project folders by walking up from the executable's folder, loads
 * the settings once into a shared Settings instance, and writes them back on Save. Callers read
 * and change Current directly, then call Save to persist it. PublicConfig masks passwords for
 * display, and EffectiveHost works out the host credentials, which may borrow the SQL password.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SqlPerfMonitor.Core;

public static class AppConfig
{
    public static string BaseDir { get; } = AppContext.BaseDirectory;

    /// <summary>The project root (the folder that holds info/memory bottleneck), else the EXE folder.</summary>
    public static string ProjectRoot { get; } =
        FindUp(d => Directory.Exists(Path.Combine(d, "info", "memory bottleneck"))) ?? BaseDir;

    /// <summary>
    /// The SQLPERF_CONFIG variable wins, and a relative value is resolved against the current
    /// directory. Otherwise FindConfig is tried, then SqlPerfMonitor\config.json under the roaming
    /// application data folder.
    /// </summary>
    public static string ConfigFile { get; } =
        Environment.GetEnvironmentVariable("SQLPERF_CONFIG") is { Length: > 0 } env
            ? Path.GetFullPath(env)
            : FindConfig() ?? Path.Combine(Environment.GetFolderPath(
                  Environment.SpecialFolder.ApplicationData),
                  "SqlPerfMonitor", "config.json");

    /// <summary>A config.json beside a ps folder, in the EXE folder or above it, directly or
    /// in its SqlPerfMonitor subfolder.</summary>
    private static string? FindConfig()
    {
        // Each folder is checked directly and then through its SqlPerfMonitor subfolder, so the
        // match nearest the EXE wins.
        for (var d = new DirectoryInfo(BaseDir); d != null; d = d.Parent)
        {
            if (File.Exists(Path.Combine(d.FullName, "config.json")) &&
                Directory.Exists(Path.Combine(d.FullName, "ps")))
                return Path.Combine(d.FullName, "config.json");
            var dir = Path.Combine(d.FullName, "SqlPerfMonitor");
            if (File.Exists(Path.Combine(dir, "config.json")) && Directory.Exists(Path.Combine(dir, "ps")))
                return Path.Combine(dir, "config.json");
        }
        return null;
    }

    /// <summary>
    /// Must stay below ConfigFile, because static initializers run in textual order and Load reads
    /// ConfigFile.
    /// </summary>
    public static Settings Current { get; } = Load();

    private static readonly JsonSerializerOptions FileJson = new() { WriteIndented = true };

    /// <summary>The first existing file at the relative path in the EXE folder or above it,
    /// else that path under the project root.</summary>
    public static string FindUp(string relative)
    {
        var rel = relative.Replace('/', Path.DirectorySeparatorChar);
        var hit = FindUp(d => File.Exists(Path.Combine(d, rel)));
        // "a/b.txt" is looked for as a\b.txt in the EXE folder and each parent; if none exists,
        // the project-root path is returned even though no file is there.
        return hit != null ? Path.Combine(hit, rel) : Path.Combine(ProjectRoot, rel);
    }

    private static string? FindUp(Func<string, bool> match)
    {
        for (var d = new DirectoryInfo(BaseDir); d != null; d = d.Parent)
            if (match(d.FullName)) return d.FullName;
        return null;
    }

    private static Settings Load()
    {
        // A missing file yields empty settings; unparsable JSON throws during Current's
        // initialization.
        var raw = File.Exists(ConfigFile)
            ? (JsonNode.Parse(File.ReadAllText(ConfigFile))!.AsObject())
            : new JsonObject();
        var s = new Settings(raw);
        // Credentials from the environment override the stored ones.
        var envU = Environment.GetEnvironmentVariable("SQL_USER");
        if (envU is { Length: > 0 }) s.Sql.User = envU;
        var envP = Environment.GetEnvironmentVariable("SQL_PASSWORD");
        if (envP is { Length: > 0 }) s.Sql.Password = envP;
        var envHU = Environment.GetEnvironmentVariable("HOST_USER");
        if (envHU is { Length: > 0 }) s.Host.User = envHU;
        var envHP = Environment.GetEnvironmentVariable("HOST_PASSWORD");
        if (envHP is { Length: > 0 }) s.Host.Password = envHP;
        // Raises a stored interval of 1 to 2; no upper limit is applied here.
        s.Sampling.IntervalSeconds = Math.Max(2, s.Sampling.IntervalSeconds);
        return s;
    }

    public static void Save()
    {
        // Serializes concurrent saves through a lock on the shared Current object.
        lock (Current)
        {
            var json = Current.ToJson(false);
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile)!);
            File.WriteAllText(ConfigFile, json.ToJsonString(FileJson) + "\n");
        }
    }

    /// <summary>Config as seen by the UI (passwords masked).</summary>
    public static JsonObject PublicConfig()
    {
        var j = Current.ToJson(false);
        // "***" only signals that a password is present; the stored value is never exposed.
        j["sql"]!["password"] = string.IsNullOrEmpty(Current.Sql.Password) ? "" : "***";
        j["host"]!["password"] = string.IsNullOrEmpty(Current.Host.Password) ? "" : "***";
        return j;
    }

    /// <summary>The credentials actually used for host counters.</summary>
    public static HostSettings EffectiveHost(HostSettings? h = null, SqlSettings? s = null)
    {
        h ??= AppConfig.Current.Host;
        s ??= AppConfig.Current.Sql;
        var eff = h.Clone();
        var sqlDom = string.IsNullOrEmpty(s.Domain)
            ? s.User
            : $"{s.Domain}\\{s.User}";
        // A host user "corp\bob" matches SQL domain "CORP" with user "bob" because the comparison
        // ignores case. The host clone then takes the SQL password, while the inputs stay
        // unchanged.
        if (string.IsNullOrEmpty(eff.Password) && s.Authentication == "ntlm" &&
            !string.IsNullOrEmpty(s.Password) && !string.IsNullOrEmpty(h.User) &&
            !string.IsNullOrEmpty(sqlDom) &&
            string.Equals(h.User, sqlDom, StringComparison.OrdinalIgnoreCase))
            eff.Password = s.Password;
        return eff;
    }
}
