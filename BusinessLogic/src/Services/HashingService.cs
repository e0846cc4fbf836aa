/*
 * Computes an xxHash64 checksum for each file in a map of asset paths, and folds a set of
 * checksums into one. Both render the 64-bit hash as 16 lowercase hex digits. Combine sorts its
 * inputs first, so its result does not depend on their order.
 */
using System.IO.Hashing;
using System.Text;
using BusinessLogic.Interfaces;
using Domain.Models;

namespace BusinessLogic.Services;

/// <summary>
/// Implementation of <see cref="IHashingService"/> that provides functionality to compute and combine xxHash 64-bit checksums for files.
/// </summary>
public class HashingService() : IHashingService
{

    public async Task<IReadOnlyDictionary<AssetId, Checksum>> ComputePerFileAsync(
        IReadOnlyDictionary<AssetId, PlatformPath> assetPaths,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // One buffer is reused across all files, while each file gets its own XxHash64 instance.
        byte[] buffer = new byte[81920]; // 80 KB buffer
        Dictionary<AssetId, Checksum> result = [];

        foreach ((AssetId assetId, PlatformPath path) in assetPaths)
        {
            cancellationToken.ThrowIfCancellationRequested();

            XxHash64 hash = new();
            using FileStream stream = File.OpenRead(path);
            int bytesRead;

            while ((bytesRead = await stream.ReadAsync(buffer, cancellationToken)) > 0)
            {
                hash.Append(buffer.AsSpan(0, bytesRead));
            }

            // x16 pads to sixteen digits, so a hash of 0xAB becomes 00000000000000ab.
            result[assetId] = new Checksum(hash.GetCurrentHashAsUInt64().ToString("x16"));
        }

        return result;
    }

    public Checksum Combine(IEnumerable<Checksum> checksums)
    {
        XxHash64 hash = new();
        // Ordinal sorting makes the result independent of input order. Duplicates each add their
        // bytes, and an empty sequence yields the hash of no data.
        foreach (Checksum checksum in checksums.OrderBy(c => c.Value, StringComparer.Ordinal))
        {
            hash.Append(Encoding.ASCII.GetBytes(checksum.Value));
        }
        return new Checksum(hash.GetCurrentHashAsUInt64().ToString("x16"));
    }
}
