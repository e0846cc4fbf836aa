/*
 * Turns DataAccessSettings into a CanopyContext by choosing a provider from DataAccessType; only
 * SQLite is handled, and any other value throws ArgumentOutOfRangeException. The settings'
 * ConnectionString is used as the SQLite file path, not as a whole connection string.
 */
using DataAccess.Interfaces;
using Domain.Models;
using Domain.Types;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace DataAccess.Context;

public class CanopyContextFactory : ICanopyContextFactory
{
    public CanopyContext Create(DataAccessSettings dataAccessSettings) =>
        dataAccessSettings.DataAccessType switch
        {
            DataAccessType.SQLITE => CreateSqliteContext(dataAccessSettings.ConnectionString, dataAccessSettings.Password),
            _ => throw new ArgumentOutOfRangeException(nameof(dataAccessSettings.DataAccessType), dataAccessSettings.DataAccessType, null)
        };

    private CanopyContext CreateSqliteContext(string locationPath, string password)
    {
        // Pooling is off, so each connection is opened fresh. ReadWriteCreate creates the database
        // file if it is missing.
        var connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = locationPath,
            Pooling = false,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Password = password
        }.ToString();
        var optionsBuilder = new DbContextOptionsBuilder<CanopyContext>().UseSqlite(connectionString);

        return new CanopyContext(optionsBuilder.Options);
    }
}
