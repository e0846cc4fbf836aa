/*
 * Resolves a storage's root from its identifier by delegating to the storage service and returning
 * its Option unchanged, so the caller has to inspect the Option to tell a found root from a
 * missing one.
 */
using BusinessLogic.Interfaces;
using Domain.Models;
using FenleNex.Win.SharedDependencies.Utilities.CQRS;
using FenleNex.Win.SharedDependencies.Utilities.Option;

namespace BusinessLogic.Features.Storages
{
    public sealed record GetStorageRootCommand(StorageIdentifier StorageIdentifier) : IQuery<Option<StorageRoot>>;

    public sealed class GetStorageRootCommandHandler : IQueryHandler<GetStorageRootCommand, Option<StorageRoot>>
    {
        private readonly IStorageService _storageService;

        public GetStorageRootCommandHandler(IStorageService storageService)
        {
            _storageService = storageService;
        }

        public Task<Option<StorageRoot>> Handle(
            GetStorageRootCommand command,
            CancellationToken cancellationToken = default)
        {
            // The lookup runs synchronously, Task.FromResult only wraps it, and the token is not
            // consulted.
            return Task.FromResult(_storageService.GetStorageRoot(command.StorageIdentifier));
        }
    }
}
