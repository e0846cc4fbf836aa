/*
 * Brings the app from the build version stored in settings up to the given current version. It
 * runs, in ascending version order, each migration above the stored version and at most the
 * current one. The stored version advances after each success, so a failure leaves settings at the
 * last completed step.
 */
using BusinessLogic.Interfaces;
using Domain.Exceptions;
using Settings;

namespace BusinessLogic.Services;

public sealed class AppMigrationSevice : IAppMigrationSevice
{
	private readonly IReadOnlyList<IAppMigration> _migrations;
	private readonly ISettings _settings;

	public AppMigrationSevice(IEnumerable<IAppMigration> migrations, ISettings settings)
	{
		List<IAppMigration> sortedMigrations = new List<IAppMigration>();
		sortedMigrations.AddRange(migrations.OrderBy(migration => migration.Version));

		_migrations = sortedMigrations.AsReadOnly();
		_settings = settings;
	}

	public async Task RunAsync(Version currentVersion, CancellationToken cancellationToken = default)
	{
		Version? storedVersion = _settings.BuildVersion;
		// With no stored version this is treated as a first run: the current version is recorded
		// and no migration runs.
		if (storedVersion is null)
		{
			_settings.SetBuildVersion(currentVersion);
			return;
		}

		if (storedVersion >= currentVersion)
		{
			return;
		}

		IEnumerable<IAppMigration> pendingMigrations = _migrations
			.Where(migration => migration.Version > storedVersion && migration.Version <= currentVersion);

		foreach (IAppMigration migration in pendingMigrations)
		{
			try
			{
				await migration.MigrateAsync(cancellationToken)
					.ConfigureAwait(false);
			}
			catch (AppMigrationException)
			{
				throw;
			}
			catch (OperationCanceledException)
			{
				throw;
			}
			catch (Exception exception)
			{
				// Any other failure is wrapped with the failing version; cancellation and existing
				// migration errors pass through unchanged.
				throw new AppMigrationException($"App migration to version {migration.Version} failed", exception);
			}

			_settings.SetBuildVersion(migration.Version);
		}

		_settings.SetBuildVersion(currentVersion);
	}
}
