// A plain stand-in for SQL Server, written from the project's own statements and the public MS-TDS spec.
namespace SqlServerStandIn;

/// <summary>SqlCollector's SysinfoSql and SampleSql and Sql.TestConnection's statement.</summary>
public static class MonitoringStatements
{
    /// <summary>The result sets, or null when the statement is not a monitoring one.</summary>
    public static List<ResultSet>? Handle(ServerState st, Session s, string sql, IReadOnlyDictionary<string, object?> p) => null;
}
