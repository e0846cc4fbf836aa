/*
 * Reports whether a storage's root can be resolved by asking the storage service for it and
 * turning the resulting Option into a boolean.
 */
using BusinessLogic.Interfaces;
using Domain.Models;
using FenleNex.Win.SharedDependencies.Utilities.CQRS;
using FenleNex.Win.SharedDependencies.Utilities.Option;

namespace BusinessLogic.Features.Storages
{
    public sealed record GetStorageStateCommand(StorageIdentifier StorageIdentifier) : IQuery<bool>;

    public sealed class GetStorageStateCommandHandler : IQueryHandler<GetStorageStateCommand, bool>
    {
        private readonly IStorageService _storageService;

        public GetStorageStateCommandHandler(IStorageService storageService)
        {
            _storageService = storageService;
        }

        public Task<bool> Handle(
            GetStorageStateCommand command,
            CancellationToken cancellationToken = default)
        {
            var storageState = _storageService.GetStorageRoot(command.StorageIdentifier);

            // The result is true only for a Some<StorageRoot>; every other Option case yields
            // false.
            return Task.FromResult(storageState is Some<StorageRoot>);
        }
    }
}
