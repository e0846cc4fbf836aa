/*
 * Describes one migration step and the version it belongs to.
 */
namespace BusinessLogic.Interfaces;

public interface IAppMigration
{
    Version Version { get; }
    Task MigrateAsync(CancellationToken cancellationToken = default);
}
