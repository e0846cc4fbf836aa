/*
 * Supplies a CanopyContext to Entity Framework Core design-time tooling, such as migrations,
 * backed by a SQLite file named Canopy.db.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace DataAccess.Context;

public class CanopyContextDesignFactory : IDesignTimeDbContextFactory<CanopyContext>
{
    public CanopyContext CreateDbContext(string[] args)
    {
        var optionsBuilder = new DbContextOptionsBuilder<CanopyContext>();

        // The path is relative to the working directory, three levels up; Path.Combine with one
        // argument returns it unchanged.
        var dbPath = Path.Combine("..\\..\\..\\Canopy.db");

        optionsBuilder.UseSqlite($"Data Source={dbPath}");

        return new CanopyContext(optionsBuilder.Options);
    }
}
