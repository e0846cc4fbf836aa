/*
 * Extension methods over asset lists: one picks the first asset as an Option, and one reduces a
 * set of assets to a single SHA-256 fingerprint of their names and sizes. Asset models are first
 * reduced to AssetIdentity pairs, and the identity overload does the hashing.
 */
using Domain.Models;

using FenleNex.Win.SharedDependencies.Utilities.Option;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Domain.Behaviours;
public static class AssetModelExtensions
{
    public static Option<AssetModel> TryFindFirst(this IReadOnlyCollection<AssetModel> assetModels)
    {
        // FirstOrDefault gives null on an empty collection, and Option.Some turns that null into
        // None.
        return Option.Some(assetModels.FirstOrDefault());
    }

    /// <summary>
    /// Only the name and size of each asset feed the hash, so assets with the same name and size
    /// give the same result whatever their other fields hold.
    /// </summary>
    public static string GetAssetIdentityCollectionHash(this IEnumerable<AssetModel> assetModels)
    {
        return GetAssetIdentityCollectionHash(assetModels.Select(assetModel => new AssetIdentity(assetModel.FileName, assetModel.FileSize)));
    }

    /// <summary>
    /// Sorting first makes the result independent of input order, and duplicate identities are each
    /// hashed, so they change the result. An empty input still returns the hex digest of no data.
    /// </summary>
    public static string GetAssetIdentityCollectionHash(this IEnumerable<AssetIdentity> assetIdentities)
    {
        using IncrementalHash incrementalHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // One 8-byte buffer is reused for every length and size written.
        Span<byte> int64Buffer = stackalloc byte[sizeof(long)];

        foreach (AssetIdentity assetIdentity in assetIdentities.OrderBy(assetIdentity => assetIdentity.FileName, System.StringComparer.Ordinal).ThenBy(assetIdentity => assetIdentity.FileSize))
        {
            byte[] fileNameBytes = Encoding.UTF8.GetBytes(assetIdentity.FileName);
            // Prefixing each name with its byte length keeps entry boundaries unambiguous: names
            // "ab" then "c" hash differently from "a" then "bc".
            BinaryPrimitives.WriteInt64LittleEndian(int64Buffer, fileNameBytes.Length);
            incrementalHash.AppendData(int64Buffer);
            incrementalHash.AppendData(fileNameBytes);
            BinaryPrimitives.WriteInt64LittleEndian(int64Buffer, assetIdentity.FileSize);
            incrementalHash.AppendData(int64Buffer);
        }

        // A SHA-256 digest is 32 bytes, so the result is always 64 lowercase hex characters.
        return System.Convert.ToHexString(incrementalHash.GetHashAndReset()).ToLowerInvariant();
    }
}
