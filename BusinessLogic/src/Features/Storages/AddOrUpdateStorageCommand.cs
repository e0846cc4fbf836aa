/*
 * Command carrying a storage path, answered with the resulting StorageModel.
 */
using Domain.Models;
using FenleNex.Win.SharedDependencies.Utilities.CQRS;

namespace BusinessLogic.Features.Storages;

public sealed record AddOrUpdateStorageCommand(string Path) : ICommand<StorageModel>;
