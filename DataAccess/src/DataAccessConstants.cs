namespace DataAccess;

public static class DataAccessConstants
{
    /// <summary>
    /// SQLite's lowest default limit of bound parameters in one statement.
    /// </summary>
    public const int MaxSqliteParameters = 999;
}
