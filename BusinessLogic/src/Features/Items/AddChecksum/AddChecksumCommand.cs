using Domain.Models;
using FenleNex.Win.SharedDependencies.Utilities.CQRS;

namespace BusinessLogic.Features.Items.AddChecksum;

/// <summary>
/// Command asking for a checksum job over one item in one storage.
/// </summary>
public sealed record AddChecksumCommand(StorageModel Storage, ItemModel Item) : ICommand;
