/*
 * Registers the data-access layer's context factory, data-access service and repositories with the
 * dependency-injection container. Each one is a singleton, so a single instance is shared for the
 * container's lifetime.
 */
using DataAccess.Context;
using DataAccess.Interfaces;
using DataAccess.Repositories;
using Domain.Interfaces.Repositories;
using Microsoft.Extensions.DependencyInjection;

namespace DataAccess.DependencyInjection;

public static class DataAccessExtensions
{
    public static IServiceCollection AddDataAccess(this IServiceCollection services)
    {
        services.AddSingleton<ICanopyContextFactory, CanopyContextFactory>();
        services.AddSingleton<IDataAccessService, DataAccessService>();
        services.AddSingleton<IStorageRepository, StorageRepository>();
        services.AddSingleton<ILocationRepository, LocationRepository>();
        services.AddSingleton<IItemRepository, ItemRepository>();
        // Two implementations of the same metadata field value interface are registered under
        // different keys (Custom and Default). Consumers must resolve them by key, because these
        // registrations don't satisfy an unkeyed request for the interface.
        services.AddKeyedSingleton<IMetadataFieldValueRepository, CustomMetadataFieldValueRepository>(MetadataFieldValueRepositoryKey.Custom);
        services.AddKeyedSingleton<IMetadataFieldValueRepository, DefaultMetadataFieldValueRepository>(MetadataFieldValueRepositoryKey.Default);
        services.AddSingleton<IItemTagRepository, ItemTagRepository>();
        services.AddSingleton<ICollectionRepository, CollectionRepository>();

        return services;
    }
}
