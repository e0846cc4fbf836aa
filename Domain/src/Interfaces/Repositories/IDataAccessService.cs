/*
 * Contract for setting up data access from DataAccessSettings, asynchronously and with optional
 * cancellation.
 */
using Domain.Models;

namespace Domain.Interfaces.Repositories;

public interface IDataAccessService
{
    Task InitializeDataAccessAsync(
        DataAccessSettings dataAccessSettings,
        CancellationToken cancellationToken = default
    );
}
