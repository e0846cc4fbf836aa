/*
 * Reads and writes enabled-file data for a storage root; reads return an Option because the data
 * may be absent.
 */
using Domain.Models;
using FenleNex.Win.SharedDependencies.Utilities.Option;

namespace BusinessLogic.Interfaces;

public interface IEnabledFileService
{
    Task<Option<EnabledFileData>> ReadAsync(StorageRoot storageRoot, CancellationToken cancellationToken = default);

    Task WriteAsync(StorageRoot storageRoot, EnabledFileData data, CancellationToken cancellationToken = default);
}
