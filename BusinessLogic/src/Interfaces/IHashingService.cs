/*
 * Computes a checksum for each asset's file, keyed by asset id, and merges several checksums into
 * one combined value.
 */
using Domain.Models;

namespace BusinessLogic.Interfaces;

public interface IHashingService
{
    Task<IReadOnlyDictionary<AssetId, Checksum>> ComputePerFileAsync(
        IReadOnlyDictionary<AssetId, PlatformPath> assetPaths,
        CancellationToken cancellationToken = default
    );
    Checksum Combine(IEnumerable<Checksum> checksums);
}
