/*
 * Adds and reads location records, getting a context from the factory on each call and disposing
 * it when the call ends, so no context is shared between calls. Adding maps the model to an entity
 * and saves it inside a transaction; reading filters locations by storage id and maps the list
 * back to models.
 */
using DataAccess.Context;
using DataAccess.Interfaces;
using DataAccess.Mappings;
using Domain.Models;
using Domain.Interfaces.Repositories;
using Microsoft.EntityFrameworkCore;
using DataAccess.Entities;
using Microsoft.Extensions.DependencyInjection;

namespace DataAccess.Repositories
{
    public class LocationRepository(ICanopyContextFactory contextFactory) : ILocationRepository
    {
        private readonly ICanopyContextFactory _contextFactory = contextFactory;
        
        public async Task<LocationModel> AddLocationAsync(LocationModel locationModel, CancellationToken cancellationToken = default)
        {
            // An already-cancelled token throws here, before any context or transaction is opened.
            cancellationToken.ThrowIfCancellationRequested();
            using var context = _contextFactory.Create(Domain.Constants.AppInfo.GetDataAccessSettings());
            await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken);
            try
            {
                var locationEntity = locationModel.ToEntity();
                context.Locations.Add(locationEntity);
                await context.SaveChangesAsync(cancellationToken);
                await transaction.CommitAsync(cancellationToken);
                // Mapping after the save lets values EF Core writes back during saving reach the
                // returned model.
                return locationEntity.ToModel();
            }
            catch
            {
                // On any failure, including cancellation, the transaction is rolled back and the
                // original exception is rethrown.
                await transaction.RollbackAsync(cancellationToken);
                throw;
            }
        }
        
        public async Task<IEnumerable<LocationModel>> GetLocationsByStorageIdAsync(StorageId storageId, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var context = _contextFactory.Create(Domain.Constants.AppInfo.GetDataAccessSettings());
            var locations = await context.Locations
                .Where(l => l.StorageId == storageId)
                .ToListAsync(cancellationToken);
            // A storage id with no matches gives an empty list to map.
            return locations.ToModels();
        }
    }
}
