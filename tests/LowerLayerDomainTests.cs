/*
 * Checks domain value types without a host: normalized versus platform paths, whole-segment
 * ancestry, the thumbnail layout on disk and the asset identity hash. Only the thumbnail test
 * touches the disk, in a temporary folder deleted in finally.
 */
using Domain.Behaviours;
using Domain.Models;
using Domain.Types;
using FenleNex.Win.SharedDependencies.Utilities.Option;
using Xunit;

namespace Tests;

/// <summary>
/// Identifier and path rules that scans, thumbnails and storage lookups rest on.
/// </summary>
public sealed class LowerLayerDomainTests
{
    [Fact]
    public void StoragePaths_RoundTripBetweenPlatformAndNormalizedForm()
    {
        var root = new StorageRoot(Path.Combine(Path.GetTempPath(), "drive"));
        // The path is given with backslashes and leading and trailing separators, and it must
        // normalize to "clips/day 1".
        var storageItem = new StorageItemModel(new StorageId(1), ItemId.Default, new NormalizedPath("\\clips\\day 1\\"), DateTime.UnixEpoch, DateTime.UnixEpoch, FileState.OK, 0);

        Assert.Equal("clips/day 1", storageItem.NormalizedItemPath.Value);
        var platformPath = storageItem.CreatePlatformPath(root);
        Assert.Equal(Path.Combine(root.Path, "clips", "day 1"), platformPath.Value);
        // Converting back against the same root must return the original normalized path.
        Assert.Equal(storageItem.NormalizedItemPath, platformPath.ToNormalizedPath(root));
        Assert.Equal(new NormalizedPath("clips/day 1/a.mov"), storageItem.NormalizedItemPath.Append("a.mov"));
    }

    [Theory]
    [InlineData("a/b", "a/b", true)]
    [InlineData("a/b/c", "a/b", true)]
    [InlineData("a/bc", "a/b", false)]
    [InlineData("a", "a/b", false)]
    [InlineData("x/y", ".", true)]
    public void IsSameOrDescendantOf_MatchesWholeSegments(string path, string parent, bool expected) =>
        Assert.Equal(expected, new NormalizedPath(path).IsSameOrDescendantOf(new NormalizedPath(parent)));

    [Fact]
    public void ThumbnailPaths_SpreadByTheIdentifiersFirstTwoCharacters_AndOnlyExistingFilesAreListed()
    {
        var folder = Directory.CreateTempSubdirectory("lower-thumbs-").FullName;
        try
        {
            var identifier = new ItemIdentifier(Guid.Parse("ab12cdef-0000-0000-0000-000000000000"));
            // The identifier starts with "ab", so its folder is nested as a/b/<identifier>.
            var itemFolder = Path.Join(folder, "a", "b", identifier.ToString());
            Assert.Equal(itemFolder, identifier.GetThumbnailFolderPath(folder));
            Assert.Equal(Path.Join(itemFolder, $"{identifier}_3.jpg"), identifier.GetThumbnailFilePath(folder, 3).Path);
            // Nothing exists yet, so the listing is empty and the poster lookup is None.
            Assert.Empty(identifier.GetThumbnails(folder, 4));
            Assert.IsType<None<string>>(identifier.TryGetPosterThumbnailFilePath(folder));

            Directory.CreateDirectory(itemFolder);
            // Thumbnails 0, 2 and 7 are created plus a poster. With a count of 4, only the
            // existing indices below 4 are listed, in order 0 then 2. Index 7 is out of range and
            // the poster is not a scrub thumbnail.
            foreach (var name in new[] { "_2.jpg", "_0.jpg", "_7.jpg", "_p_0.jpg" })
                File.WriteAllBytes(Path.Join(itemFolder, identifier + name), []);

            Assert.Equal([$"{identifier}_0.jpg", $"{identifier}_2.jpg"], identifier.GetThumbnails(folder, 4).Select(thumbnail => Path.GetFileName(thumbnail.Path)));
            Assert.Equal(Path.Join(itemFolder, $"{identifier}_p_0.jpg"), Assert.IsType<Some<string>>(identifier.TryGetPosterThumbnailFilePath(folder)).Value);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void AssetIdentityHash_IgnoresOrder_AndCoversNameAndSize()
    {
        AssetModel Asset(string name, long size) => new(AssetId.Default, AssetType.AV, name, size);
        var hash = new[] { Asset("a.mov", 10), Asset("a.wav", 20) }.GetAssetIdentityCollectionHash();

        // 64 lowercase hex characters is the length of a 256-bit digest.
        Assert.Matches("^[0-9a-f]{64}$", hash);
        // Models and plain identities with the same names and sizes hash alike, whatever their
        // order.
        Assert.Equal(hash, new[] { new AssetIdentity("a.wav", 20), new AssetIdentity("a.mov", 10) }.GetAssetIdentityCollectionHash());
        // Changing only the size from 20 to 21 must change the hash.
        Assert.NotEqual(hash, new[] { Asset("a.mov", 10), Asset("a.wav", 21) }.GetAssetIdentityCollectionHash());
    }
}
