// A plain stand-in for SQL Server, written from the project's own statements and the public MS-TDS spec.
using System.Text.RegularExpressions;

namespace SqlServerStandIn;

/// <summary>One client connection: the login and its current database.</summary>
public sealed class Session
{
    public string Login = "";
    public string Database = "master";
}

/// <summary>Answers a statement, or returns null when it is not its own.</summary>
public delegate List<ResultSet>? Handler(ServerState st, Session s, string sql, IReadOnlyDictionary<string, object?> p);

/// <summary>Runs a batch: each statement family is recognised by its own text.</summary>
public static class Engine
{
    static readonly Handler[] Handlers = { MonitoringStatements.Handle, XeStatements.Handle };

    /// <summary>The result sets of the batch; SqlError for an unknown statement.</summary>
    public static List<ResultSet> Execute(ServerState st, Session s, string sql, IReadOnlyDictionary<string, object?> p)
    {
        // SET NOCOUNT ON gives no result set of its own; a batch holding only it returns nothing.
        var body = Regex.Replace(sql, @"^\s*SET\s+NOCOUNT\s+ON\s*;?", "", RegexOptions.IgnoreCase);
        if (body.Trim().Length == 0) return new();
        foreach (var h in Handlers) if (h(st, s, body, p) is { } r) return r;
        var first = body.Split('\n').Select(l => l.Trim()).First(l => l.Length > 0);
        throw new SqlError(50000, "Stand-in does not know the statement: " + first);
    }

    /// <summary>Whitespace collapsed to single spaces, for matching statement text.</summary>
    public static string Norm(string sql) => Regex.Replace(sql, @"\s+", " ").Trim();
}
