using System.Text.RegularExpressions;
using System.Text.Json.Nodes;

namespace SqlPerfMonitor.Core;

/// <summary>The REST API exposed to the web UI at /api/*.</summary>
public static class Api
{
    public sealed record Response(int Status, string Json);
    /// <summary>
    /// The Match supplies path parameters by group name. The body is null when the request text is
    /// empty or whitespace, or when it parses to something other than a JSON object.
    /// </summary>
    private delegate Task<object?> Handler(Match m, JsonObject? body);

    /// <summary>
    /// Order matters because Handle stops at the first match; the list is filled only by the static
    /// constructor.
    /// </summary>
    private static readonly List<(string Method, Regex Re, Handler H)> Routes = new();

    private static void Get(string path, Handler h) => Add("GET", path, h);
    private static void Post(string path, Handler h) => Add("POST", path, h);

    private static void Add(string method, string path, Handler h)
    {
        // "/api/xe/sessions/:name/start" becomes "^/api/xe/sessions/(?<name>[^/]+)/start$". A
        // parameter can never span a slash, and the anchors require the whole path to match, so a
        // path with a query string attached does not match.
        var re = new Regex("^" + Regex.Replace(path, @":(\w+)", "(?<$1>[^/]+)") + "$");
        Routes.Add((method, re, h));
    }

    /// <summary>
    /// Decoding happens after matching, so "a%20b" yields "a b", and an encoded "%2F" stays inside
    /// one segment and decodes to "/".
    /// </summary>
    private static string Param(Match m, string name) => Uri.UnescapeDataString(m.Groups[name].Value);

    /// <summary>
    /// Lets routes whose action returns no value still answer {"ok":true} once that action
    /// completes.
    /// </summary>
    private static async Task<object?> Ok(Func<Task> f)
    {
        await f();
        return new { ok = true };
    }

    /// <summary>
    /// Runs once before the first Handle call; the order of registration here is the order in which
    /// routes are tried.
    /// </summary>
    static Api()
    {
        Get("/api/meta", (_, _) => Task.FromResult<object?>(new
        {
            reports = Metrics.Reports, meta = Metrics.Meta(), config = AppConfig.PublicConfig(),
            connection = ConnectionView(), sysinfo = SqlCollector.Sysinfo, host = HostCollector.Info,
            collectors = Monitor.CollectorStatus()
        }));

        Get("/api/history", (_, _) =>
        {
            var (samples, summary) = Monitor.Snapshot();
            return Task.FromResult<object?>(new { samples, summary });
        });

        Get("/api/docs/:report", (m, _) =>
        {
            var docs = Docs.ReportDocs(Param(m, "report"));
            // An unknown report throws, which Handle turns into a 500 carrying "Unknown report".
            return Task.FromResult<object?>(docs ?? throw new InvalidOperationException("Unknown report"));
        });

        Get("/api/status", (_, _) => Task.FromResult<object?>(new
        {
            collectors = Monitor.CollectorStatus(), config = AppConfig.PublicConfig(),
            sysinfo = SqlCollector.Sysinfo, host = HostCollector.Info,
            samples = Monitor.Count, maxSamples = Monitor.MaxSamples
        }));

        // ---- About ----
        Get("/api/about", (_, _) =>
            Task.FromResult<object?>(AboutConfig.About.ToDictionary()));

        // Open a link of this tool - an item of its Help menu or one of its resources.
        Post("/api/help/open", (_, b) =>
        {
            // A missing link becomes "", which is passed on unchanged; a false result from
            // OpenLink becomes a 500 that names the link.
            var link = b?["link"]?.ToString() ?? "";
            if (!Naf.About.Wpf.Help.OpenLink(AboutConfig.About, link))
                throw new InvalidOperationException($"The link '{link}' could not be opened");
            return Task.FromResult<object?>(new { ok = true });
        });

        Post("/api/help/about", (_, _) =>
        {
            // The window is shown on the WPF UI thread; Invoke does not return until the delegate
            // has returned.
            var dispatcher = System.Windows.Application.Current.Dispatcher;
            dispatcher.Invoke(() => Naf.About.Wpf.Help.ShowAbout(AboutConfig.About, (System.Windows.Window?)null));
            return Task.FromResult<object?>(new { ok = true });
        });

        Post("/api/help/license", (_, _) =>
        {
            var dispatcher = System.Windows.Application.Current.Dispatcher;
            dispatcher.Invoke(() =>
            {
                // ShowDialog is modal, so the request does not complete until the window closes,
                // and the license state below is read only after that.
                var win = new Naf.Activation.LicenseWindow((string?)null, LegacyLicense.Instance)
                {
                    Owner = System.Windows.Application.Current.MainWindow
                };
                return win.ShowDialog();
            });
            // The license window both grants/activates and removes a license; report the
            // resulting state so the front end can refresh the help menu.
            return Task.FromResult<object?>(new
            {
                licenseState = AboutConfig.About.LicenseState?.Invoke()
            });
        });

        // ---- Settings ----
        Post("/api/settings/sampling", (_, b) =>
        {
            // The interval may come as a JSON number or a string. If it is missing, n stays NaN; if it
            // is unparsable, the failed parse leaves 0. The check below rejects both.
            JsonNode? iv = b?["intervalSeconds"];
            double n = double.NaN;
            // "15" as a string fails TryGetValue<double> and then parses to 15. A JSON 15 is read
            // directly.
            if (iv is JsonValue jv && !jv.TryGetValue<double>(out n))
                double.TryParse(jv.ToString(), System.Globalization.CultureInfo.InvariantCulture, out n);
            // 2.5 fails the Floor test and 3601 fails the range test, so the int cast below never
            // truncates.
            if (double.IsNaN(n) || n != Math.Floor(n) || n < 2 || n > 3600)
                throw new InvalidOperationException("Refresh interval must be an integer between 2 and 3600 seconds");
            // The settings object is changed in place so that Save writes it. The host collector
            // and the monitor are then restarted so they use the new interval, and a "settings"
            // event carries the same JSON as the response.
            var sampling = AppConfig.Current.Sampling;
            sampling.IntervalSeconds = (int)n;
            AppConfig.Save();
            HostCollector.Restart();
            Monitor.Reschedule();
            Monitor.Emit("settings", new { sampling = sampling.ToJson() });
            return Task.FromResult<object?>(new { sampling = sampling.ToJson() });
        });

        Post("/api/sysinfo/refresh", async (_, _) => await SqlCollector.RefreshSysinfo(true));

        Get("/api/connection", (_, _) => Task.FromResult<object?>(ConnectionView()));

        // Only the SQL half of the validated candidate is tested, and nothing is saved.
        Post("/api/connection/test", async (_, b) => await Sql.TestConnection(Candidate(b).Sql));

        Post("/api/connection/test-host", async (_, b) =>
        {
            var (sql, h) = Candidate(b);
            // The effective host may take the NTLM SQL password when the host has none of its own.
            // Both probes start before the await, so they run at the same time and their Result
            // values are already complete.
            var host = AppConfig.EffectiveHost(h, sql);
            var cim = HostCollector.TestHost(host);
            var lm = Logman.TestHost(host);
            await Task.WhenAll(cim, lm);
            return new { cim = cim.Result, logman = lm.Result };
        });

        Post("/api/connection", async (_, b) =>
        {
            var (sql, h) = Candidate(b);
            // The candidate is copied into the existing settings objects because Current cannot be
            // replaced. The config is saved first, then pools, collectors and history are reset.
            AppConfig.Current.Sql.CopyFrom(sql);
            AppConfig.Current.Host.CopyFrom(h);
            AppConfig.Save();
            Sql.ResetPools();
            SqlCollector.Reset();
            HostCollector.Restart();
            Monitor.ClearHistory();
            Monitor.Emit("reset", new { });
            Row? sysinfo = null;
            string? error = null;
            // The config is already saved at this point, so a failed sysinfo refresh is returned
            // as "error" in a 200 response instead of a 500.
            try { sysinfo = await SqlCollector.RefreshSysinfo(true); }
            catch (Exception e) { error = e.Message; }
            return new { connection = ConnectionView(), sysinfo, error };
        });

        // ---- Event sessions ----
        Get("/api/xe/templates", async (_, _) => await Xe.GetTemplates());
        Get("/api/xe/folder", async (_, _) => await Xe.XeFolder());
        Post("/api/xe/folder", async (_, b) => await Xe.SetXeFolder(b?["path"]?.ToString()));
        Post("/api/xe/folder/create", async (_, _) => await Xe.CreateXeFolder());

        Get("/api/xe/sessions", async (_, _) => await Xe.ListSessions());

        Post("/api/xe/templates/:name/create", (m, _) => Ok(() => Xe.CreateFromTemplate(Param(m, "name"))));
        Post("/api/xe/sessions/:name/start", (m, _) => Ok(() => Xe.SetState(Param(m, "name"), true)));
        Post("/api/xe/sessions/:name/stop", (m, _) => Ok(() => Xe.SetState(Param(m, "name"), false)));
        Post("/api/xe/sessions/:name/drop", (m, _) => Ok(() => Xe.Drop(Param(m, "name"))));

        // An import that returns null still answers {"ok":true}.
        Post("/api/xe/sessions/:name/import", async (m, _) =>
            await Xe.ImportSession(Param(m, "name")) ?? (object)new { ok = true });

        Get("/api/xe/sessions/:name/data", async (m, _) => await Xe.SessionData(Param(m, "name")));

        Get("/api/xe/import-objects", async (_, _) => await Xe.ImportObjectsInstalled());
        Post("/api/xe/import-objects/install", async (_, _) => await Xe.InstallImportObjects());

        Get("/api/xe/blocked-process-threshold", async (_, _) => await Xe.GetBlockedProcessThreshold());
        Post("/api/xe/blocked-process-threshold", async (_, b) =>
            await Xe.SetBlockedProcessThreshold(b?["seconds"]));

        Get("/api/logman/templates", async (_, _) => await Logman.GetTemplates());
        Get("/api/logman/status", async (_, _) => await Logman.Status());

        // ---- Trace activity list ----
        Get("/api/sqltrace", async (_, _) => await Xe.ListSqlTraces());
        // The same call serves stop (false) and close (true).
        Post("/api/sqltrace/:id/stop", (m, _) => Ok(() => Xe.StopSqlTrace(Param(m, "id"), false)));
        Post("/api/sqltrace/:id/close", (m, _) => Ok(() => Xe.StopSqlTrace(Param(m, "id"), true)));

        Post("/api/traces/stop-all", async (_, b) =>
        {
            // A kind is excluded only when its key is an explicit false. A missing key or a
            // non-boolean leaves that kind included, so an empty body stops everything.
            bool excluded(string k) => b?[k] is JsonValue v && v.TryGetValue<bool>(out var f) && !f;
            var results = new List<JsonObject>();
            // XE sessions and SQL traces share one call, so a failure in it is reported as a
            // single "xe" row even when only SQL traces were requested.
            if (!excluded("xe") || !excluded("sqlTrace"))
            {
                try
                {
                    // Failures are added as rows of the returned array rather than thrown, so one
                    // kind failing still lets the others stop and the response stays a 200.
                    results.AddRange(await Xe.StopAll(!excluded("xe"), !excluded("sqlTrace")));
                }
                catch (Exception e)
                {
                    results.Add(new JsonObject
                    {
                        ["kind"] = "xe", ["name"] = "SQL Server", ["error"] = e.Message
                    });
                }
            }
            if (!excluded("logman"))
            {
                try { results.AddRange(await Logman.StopAll()); }
                catch (Exception e)
                {
                    results.Add(new JsonObject
                    {
                        ["kind"] = "logman", ["name"] = "logman", ["error"] = e.Message
                    });
                }
            }
            return results;
        });

        // ---- Performance counter logs ----
        Post("/api/logman/:name/create", async (m, _) => await Logman.Create(Param(m, "name")));
        // "create" was registered above, so ".../create" reaches Create and never arrives here as
        // the verb "create".
        Post("/api/logman/:name/:verb", async (m, _) =>
            await Logman.Action(Param(m, "name"), Param(m, "verb")));
    }

    public static async Task<Response> Handle(string method, string path, string? body)
    {
        foreach (var (rm, re, h) in Routes)
        {
            // Methods are compared case-sensitively: "get" matches no route.
            if (rm != method) continue;
            var m = re.Match(path);
            if (!m.Success) continue;
            try
            {
                // Parsing happens inside the try, so malformed JSON produces a 500 rather than an
                // unhandled exception.
                var bd = string.IsNullOrWhiteSpace(body) ? null : JsonNode.Parse(body) as JsonObject;
                return new Response(200, Json.Serialize(await h(m, bd) ?? new { ok = true }));
            }
            catch (Exception e)
            {
                // Task.WhenAll (and async route bodies) wrap the real failure in an
                // AggregateException; surface the useful inner message instead.
                var msg = e is AggregateException ae && ae.InnerException != null
                    ? ae.InnerException.Message : e.Message;
                return new Response(500, Json.Serialize(new { error = msg }));
            }
        }
        // A path that matches only under another method also ends up here as a 404.
        return new Response(404, Json.Serialize(new { error = $"Cannot {method} {path}" }));
    }

    // ---------------- helpers ----------------

    private static object ConnectionView()
    {
        var sc = AppConfig.Current.Sql;
        var h = AppConfig.Current.Host;
        // Defaults are filled in the same way Candidate fills them ("master", "Dcom"). Passwords
        // are never returned, only whether one is set.
        return new
        {
            sql = new
            {
                server = sc.Server, port = sc.Port, instanceName = sc.InstanceName,
                database = sc.Database is { Length: > 0 } ? sc.Database : "master",
                authentication = sc.Authentication, domain = sc.Domain, user = sc.User,
                encrypt = sc.Encrypt, trustServerCertificate = sc.TrustServerCertificate,
                hasPassword = !string.IsNullOrEmpty(sc.Password)
            },
            host = new
            {
                mode = h.Mode, computerName = h.ComputerName,
                protocol = h.Protocol is { Length: > 0 } ? h.Protocol : "Dcom",
                user = h.User,
                hasPassword = !string.IsNullOrEmpty(AppConfig.EffectiveHost().Password),
                sharesSqlPassword = string.IsNullOrEmpty(h.Password) &&
                                    !string.IsNullOrEmpty(AppConfig.EffectiveHost().Password)
            },
            configFile = AppConfig.ConfigFile
        };
    }

    /// <summary>The dialog's intent: validate and normalise a candidate config (fields only - no probes).</summary>
    private static (SqlSettings Sql, HostSettings Host) Candidate(JsonObject? body)
    {
        // Each field falls back to its current value when absent, so a partial body changes only
        // the keys it sends. The work is done on clones, so the live config stays untouched until
        // the caller copies the result in.
        var s = body?["sql"] as JsonObject;
        var prev = AppConfig.Current.Sql;
        var sql = prev.Clone();
        sql.Server = Str(s?["server"], prev.Server);
        // "0", "-5" or "abc" give 1433; an absent port keeps the previous one.
        sql.Port = int.TryParse(Str(s?["port"], prev.Port.ToString()), out var p) && p > 0 ? p : 1433;
        sql.InstanceName = Str(s?["instanceName"], prev.InstanceName);
        sql.Database = Str(s?["database"], prev.Database) is { Length: > 0 } db ? db : "master";
        sql.Authentication = Str(s?["authentication"], prev.Authentication);
        sql.Domain = Str(s?["domain"], prev.Domain);
        sql.User = Str(s?["user"], prev.User);
        sql.Encrypt = BoolOr(s?["encrypt"], prev.Encrypt);
        sql.TrustServerCertificate = BoolOr(s?["trustServerCertificate"], prev.TrustServerCertificate);
        // Passwords are not trimmed, and an explicit "" clears the password; a missing key or a
        // JSON null keeps the previous one.
        sql.Password = s?["password"]?.ToString() ?? prev.Password;
        if (string.IsNullOrEmpty(sql.Server)) throw new InvalidOperationException("SQL Server name is required");
        if (sql.Authentication is not ("sql" or "ntlm" or "windows"))
            throw new InvalidOperationException("Invalid authentication");
        if (sql.Authentication != "windows" && string.IsNullOrEmpty(sql.User))
            throw new InvalidOperationException("User name is required for SQL / NTLM authentication");

        var hb = body?["host"] as JsonObject;
        var hprev = AppConfig.Current.Host;
        var host = hprev.Clone();
        host.Mode = Str(hb?["mode"], hprev.Mode);
        host.ComputerName = Str(hb?["computerName"], hprev.ComputerName);
        host.Protocol = Str(hb?["protocol"], hprev.Protocol) is { Length: > 0 } pr ? pr : "Dcom";
        host.User = Str(hb?["user"], hprev.User);
        host.Password = hb?["password"]?.ToString() ?? hprev.Password;
        // With domain "CORP" and user "bob", the host user becomes "CORP\bob" and takes the SQL
        // password; without NTLM the flag is ignored.
        if (BoolOr(hb?["sameAsSql"], false) && sql.Authentication == "ntlm")
        {
            host.User = string.IsNullOrEmpty(sql.Domain) ? sql.User : $"{sql.Domain}\\{sql.User}";
            host.Password = sql.Password;
        }
        if (host.Mode is not ("remote" or "local" or "off"))
            throw new InvalidOperationException("Invalid host mode");
        if (host.Protocol is not ("Dcom" or "Wsman"))
            throw new InvalidOperationException("Invalid protocol");
        if (host.Mode == "remote" && string.IsNullOrEmpty(host.ComputerName))
            throw new InvalidOperationException("Computer name is required for remote host counters");
        return (sql, host);
    }

    /// <summary>
    /// A JSON number such as 1433 becomes "1433", a JSON null or missing node gives the default,
    /// and the result is trimmed.
    /// </summary>
    private static string Str(JsonNode? n, string def) => n == null ? def : (n is JsonValue v && v.TryGetValue<string>(out var s) ? s : n.ToString()).Trim();
    /// <summary>
    /// Only a real JSON boolean counts; the string "true" falls back to the default.
    /// </summary>
    private static bool BoolOr(JsonNode? n, bool def) => n is JsonValue v && v.TryGetValue<bool>(out var b) ? b : def;
}
