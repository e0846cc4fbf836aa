using FenleNex.Win.SharedDependencies.Utilities.CQRS;
using Domain.Models;

namespace BusinessLogic.Features.Storages;

/// <summary>
/// Command to delete storage
/// </summary>
public sealed record DeleteStorageCommand(StorageId StorageId) : ICommand;
