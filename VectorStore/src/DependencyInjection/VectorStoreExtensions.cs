/*
 * Registers the collection factory and embedding repository as singletons, so one repository built
 * around one factory serves every resolution.
 */
using Domain.Interfaces.Repositories;
using Microsoft.Extensions.DependencyInjection;
using VectorStore.Context;
using VectorStore.Interfaces;

namespace VectorStore.DependencyInjection;

public static class VectorStoreExtensions
{
    public static IServiceCollection AddVectorStore(this IServiceCollection services)
    {
        services.AddSingleton<IEmbeddingCollectionFactory, EmbeddingCollectionFactory>();
        services.AddSingleton<IEmbeddingRepository, EmbeddingRepository>();
        
        return services;
    }
}
