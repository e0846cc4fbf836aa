/*
 * Runs app migrations against a supplied current version.
 */
namespace BusinessLogic.Interfaces;

public interface IAppMigrationSevice
{
    Task RunAsync(Version currentVersion, CancellationToken cancellationToken = default);
}
