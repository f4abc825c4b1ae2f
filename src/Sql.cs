using System.Data;
using System.Security.Principal;

using Microsoft.Data.SqlClient;
using Microsoft.Win32.SafeHandles;
namespace SqlPerfMonitor.Core;

/// <summary>
/// Column lookups ignore case, so "Server_Name" and "server_name" reach the same entry.
/// </summary>
public sealed class Row : Dictionary<string, object?>
{
    public Row() : base(StringComparer.OrdinalIgnoreCase) { }
    public double? Num(string key) => TryGetValue(key, out var v) && v != null ? Convert.ToDouble(v) : null;
    public string? Str(string key) => TryGetValue(key, out var v) ? v?.ToString() : null;
}

/// Data access. With NTLM authentication every call runs impersonated.
public static class Sql
{
    static SafeAccessTokenHandle? _netToken;
    static string? _netTokenKey;

    static string ConnectionString(SqlSettings c, string? database, bool pooling)
    {
        // With no instance name and Port 0 or less, "srv" becomes "srv,1433".
        var b = new SqlConnectionStringBuilder
        {
            // Named instances are addressed Server\Instance; default instances use Server,Port.
            DataSource = string.IsNullOrEmpty(c.InstanceName)
                ? $"{c.Server},{(c.Port > 0 ? c.Port : 1433)}"
                : $"{c.Server}\\{c.InstanceName}",
            // requested database, else the configured one, else master
            InitialCatalog = string.IsNullOrEmpty(database) ? (string.IsNullOrEmpty(c.Database) ? "master" : c.Database) : database,
            Encrypt = c.Encrypt ? SqlConnectionEncryptOption.Mandatory : SqlConnectionEncryptOption.Optional,
            TrustServerCertificate = c.TrustServerCertificate,
            ApplicationName = "sql-perf-monitor",
            ConnectTimeout = 15,
            Pooling = pooling,
            MaxPoolSize = 4
        };
        // Any Authentication other than "sql", including "ntlm", uses integrated security; under
        // NTLM that is the impersonated network token.
        if (c.Authentication == "sql") { b.UserID = c.User; b.Password = c.Password; }
        else b.IntegratedSecurity = true;
        return b.ConnectionString;
    }

    /// Runs action as the configured login. NTLM impersonates a LogonUser
    /// NEW_CREDENTIALS (network-only) token and reuses the token per identity
    /// until ResetPools. cacheToken=false gets a one-shot token that is disposed here.
    static async Task<T> AsLogin<T>(SqlSettings c, bool cacheToken, Func<Task<T>> action)
    {
        if (c.Authentication != "ntlm") return await action();
        if (string.IsNullOrEmpty(c.User)) throw new InvalidOperationException("User name is required for NTLM authentication");

        // The password is part of the key, so a changed password with the same user forces a new
        // logon.
        var identity = $"{c.Domain}\\{c.User}\n{c.Password}";
        if (cacheToken)
        {
            SafeAccessTokenHandle token; lock (Gate)
            {
                // The old token is disposed only once the new logon succeeded, so a failed logon
                // leaves no disposed token cached; it is disposed while the lock is held, and a call
                // already impersonating with it can still be running.
                if (_netToken == null || _netTokenKey != identity) { var fresh = NetOnly.Logon(c.Domain, c.User, c.Password); _netToken?.Dispose(); _netToken = fresh; _netTokenKey = identity; }
                token = _netToken;
            }
            return await WindowsIdentity.RunImpersonatedAsync(token, action);
        }
        using var own = NetOnly.Logon(c.Domain, c.User, c.Password);
        return await WindowsIdentity.RunImpersonatedAsync(own, action);
    }
    static readonly object Gate = new();

    static void AddParams(SqlCommand cmd, IReadOnlyDictionary<string, object?>? p)
    {
        if (p == null) return;
        foreach (var (name, value) in p)
        {
            var param = cmd.Parameters.AddWithValue("@" + name, value ?? DBNull.Value);
            // The size stays 4000 for short strings, so values of different lengths share one
            // parameter shape; longer strings get their own length.
            if (value is string s) { param.SqlDbType = SqlDbType.NVarChar; param.Size = Math.Max(4000, s.Length); } // at least nvarchar(4000)
        }
    }

    static async Task<List<List<Row>>> ReadAll(SqlDataReader r)
    {
        var sets = new List<List<Row>>();
        do
        {
            // A result with no columns is skipped entirely, so set indexes count only
            // row-returning statements.
            if (r.FieldCount == 0) continue; // non-result statements (PRINT, SET, USE)
            var rows = new List<Row>();
            while (await r.ReadAsync())
            {
                var row = new Row();
                for (int i = 0; i < r.FieldCount; i++) { var v = r.GetValue(i); row[r.GetName(i)] = v is DBNull ? null : v; }
                rows.Add(row);
            }
            // A row-returning SELECT with zero rows still adds an empty list, keeping later set
            // indexes stable.
            sets.Add(rows);
        } while (await r.NextResultAsync());
        return sets;
    }

    /// All result sets (batch with several SELECTs). Scripts' GO separators are handled by RunScript.
    public static Task<List<List<Row>>> QueryAll(string text, IReadOnlyDictionary<string, object?>? p = null, string? database = null)
    {
        // Settings are cloned before the await, so a settings change mid-call cannot mix values in
        // one connection.
        var c = AppConfig.Current.Sql.Clone();
        return AsLogin(c, cacheToken: true, async () =>
        {
            await using var cn = new SqlConnection(ConnectionString(c, database, pooling: true));
            await cn.OpenAsync();
            await using var cmd = new SqlCommand(text, cn) { CommandTimeout = 120 };
            AddParams(cmd, p);
            await using var r = await cmd.ExecuteReaderAsync();
            return await ReadAll(r);
        });
    }

    public static async Task<List<Row>> Query(string text, IReadOnlyDictionary<string, object?>? p = null, string? database = null)
    {
        var sets = await QueryAll(text, p, database);
        // With no result sets, an empty list is returned instead of throwing.
        return sets.Count > 0 ? sets[0] : new List<Row>();
    }

    /// Run a script as-is (CREATE OR ALTER ... GO), batch by batch.
    public static Task<int> RunScript(string script, string? database)
    {
        // client-side batch split on GO; batches holding only comments are skipped.
        var batches = System.Text.RegularExpressions.Regex.Split(script,
                @"^\s*GO\s*;?\s*$", System.Text.RegularExpressions.RegexOptions.Multiline | System.Text.RegularExpressions.RegexOptions.IgnoreCase)
            .Select(b => b.Trim()).Where(b => b.Length > 0 && !System.Text.RegularExpressions.Regex.IsMatch(b, @"^(/\*[\s\S]*?\*/\s*)+$")).ToList();
        var c = AppConfig.Current.Sql.Clone();
        return AsLogin(c, cacheToken: true, async () =>
        {
            await using var cn = new SqlConnection(ConnectionString(c, database, pooling: true));
            await cn.OpenAsync();
            // Batches run in order on one connection, so SET and USE carry over to later batches;
            // a failing batch throws and stops the rest, leaving earlier ones applied.
            foreach (var b in batches) { await using var cmd = new SqlCommand(b, cn) { CommandTimeout = 300 }; await cmd.ExecuteNonQueryAsync(); }
            return batches.Count;
        });
    }

    public static void ResetPools()
    {
        SqlConnection.ClearAllPools();
        // Pools are keyed by connection string and opened under the old identity, so they are
        // cleared together with the cached token.
        lock (Gate) { _netToken?.Dispose(); _netToken = null; _netTokenKey = null; }
    }

    /// Validate settings: server version + the permission checklist (VIEW SERVER STATE,
    /// ALTER ANY EVENT SESSION, ALTER SETTINGS).
    public static Task<Row> TestConnection(SqlSettings candidate) => AsLogin(candidate, cacheToken: false, async () =>
    {
        // Pooling is off and the token is one-shot, so testing a candidate leaves no connection or
        // token that later calls could reuse.
        await using var cn = new SqlConnection(ConnectionString(candidate, candidate.Database, pooling: false));
        await cn.OpenAsync();
        await using var cmd = new SqlCommand(@"SELECT @@SERVERNAME AS server_name, SUSER_SNAME() AS login_name,
      CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(50)) AS product_version,
      HAS_PERMS_BY_NAME(NULL, NULL, 'VIEW SERVER STATE') AS view_server_state,
      HAS_PERMS_BY_NAME(NULL, NULL, 'ALTER ANY EVENT SESSION') AS alter_event_session,
      HAS_PERMS_BY_NAME(NULL, NULL, 'ALTER SETTINGS') AS alter_settings", cn);
        await using var r = await cmd.ExecuteReaderAsync();
        var sets = await ReadAll(r);
        // The query always returns one row, so [0][0] holds; each HAS_PERMS_BY_NAME column is 1
        // when granted and 0 when not.
        return sets[0][0];
    });
}
