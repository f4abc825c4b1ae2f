// A plain stand-in for SQL Server, written from the project's own statements and the public MS-TDS spec.
namespace SqlServerStandIn;

/// <summary>The statements src/Xe.cs sends.</summary>
public static class XeStatements
{
    /// <summary>The result sets, or null when the statement is not an XE one.</summary>
    public static List<ResultSet>? Handle(ServerState st, Session s, string sql, IReadOnlyDictionary<string, object?> p) => null;
}
