/*
 * Supplies default blacklist and whitelist filters for paths and decides whether a path string
 * passes a set of them. The blacklist is one cached read-only list, while the whitelist is rebuilt
 * on every call. Both extension members route into PassesFilter, which differs only in its
 * starting verdict: a blacklist check starts passing and any match blocks it, while a whitelist
 * check starts failing and any match admits it. The isFile flag and each filter's runtime type
 * decide which tests run.
 */
using Domain.Interfaces.BlackWhiteList;
using Domain.Models.BlackWhiteList;
using Extension = Domain.Models.BlackWhiteList.Extension;

namespace BusinessLogic.Helpers;

public static class HermesServiceHelper
{
    /// <summary>
    /// Static and wrapped read-only, so every caller shares one instance that cannot be altered
    /// through this list.
    /// </summary>
    private static readonly IReadOnlyList<IBlackList> DefaultBlackListFilters = Array.AsReadOnly<IBlackList>(
    [
        new FolderName("$RECYCLE.BIN"),
        new FolderName("System Volume Information"),
        new FolderName("HedgeEnabled"),
        new FolderName("."),
        new FolderName(".."),
        new FolderName(".DS_Store"),
        new FolderName(".Trashes"),
        new FolderName(".Spotlight-V100"),
        new FolderName(".fseventsd"),
        new FolderName(".hedge-enabled"),
        new FolderName(".MobileBackups"),
        new FolderName(".DocumentRevisions-V100"),
        new FolderName(".TemporaryItems"),
        new FolderName(".}}CP-POOL{{"),
        new FolderName(".afpDeleted"),
        new FolderName(".file"),
        new FolderName("Backups.backupdb"),
        new WildCardStart("._"),
        new WildCardStart(".dat.nosync"),
        new FolderSuffix(".fcpbundle"),
        new FolderSuffix(".fcplibrary"),
        new FolderSuffix(".fcpcache"),
        new FolderSuffix(".imovielibrary"),
        new FolderSuffix(".imovieevent"),
        new FolderSuffix(".imovieproj"),
        new FolderName("Motion Templates.localized"),
        new FolderName("Motion Templates"),
        new Extension(".moef"),
        new Extension(".moti"),
        new Extension(".motn"),
        new Extension(".motr"),
    ]);

    public static IReadOnlyList<IBlackList> GetDefaultBlackListFilter()
    {
        return HermesServiceHelper.DefaultBlackListFilters;
    }

    public static IReadOnlyList<IWhiteList> GetWhiteListFilters()
    {
        // Built anew on each call, so callers cannot rely on getting the same instance twice.
        return Array.AsReadOnly(
        [
            new Extension(".R3D"),
            new Extension(".ari"),
            new Extension(".arx"),
            new Extension(".braw"),
            new Extension(".cine"),
            new Extension(".crm"),
            new Extension(".nev"),
            new Extension(".avi"), 
            new Extension(".mov"), 
            new Extension(".mp4"), 
            new Extension(".mts"), 
            new Extension(".mxf"), 
        ]);
    }

    extension(string item)
    {
        public bool PassesBlackListFilter(bool isFile, IReadOnlyList<IBlackList> filters, bool testFullPath = true)
        {
            return PassesFilter(item, true, isFile, filters, testFullPath);
        }

        // Defaults to testing only the final path segment, unlike the blacklist check, which tests
        // every segment.
        public bool PassesWhiteListFilter(bool isFile, IReadOnlyList<IWhiteList> filters, bool testFullPath = false)
        {
            return PassesFilter(item, false, isFile, filters, testFullPath);
        }
    }

    public static bool PassesFilter(this string item, bool block, bool isFile, IReadOnlyList<IBlackWhiteList> filters, bool testFullPath)
    {
        if (string.IsNullOrWhiteSpace(item))
        {
            throw new ArgumentException("The provided file is null or empty");
        }

        ArgumentNullException.ThrowIfNull(filters);

        // Matches only ever assign !block, so the first hit fixes the result; with no filters, a
        // blacklist check returns true and a whitelist check returns false.
        bool pass = block;

        string[] sections;

        if (testFullPath)
        {
            // Example with '/' as separator: "/media/._clip.mov" gives the sections "media" and
            // "._clip.mov", so folder filters can hit any directory on the path.
            sections = item.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
        }
        else
        {
            // With no separator, LastIndexOf gives -1, so the slice starts at 0 and keeps the
            // whole string.
            string rawFileName = item[(item.LastIndexOf(Path.DirectorySeparatorChar) + 1)..];

            sections = [rawFileName];
        }

        foreach (IBlackWhiteList filter in filters)
        {
            // Folder-name and folder-suffix tests are skipped for files, and file-name and
            // extension tests are skipped for folders; comparisons ignore case under the invariant
            // culture.
            if (filter is FolderName && isFile == false)
            {
                foreach (string section in sections)
                {
                    if (section.Equals(filter.Value, StringComparison.InvariantCultureIgnoreCase))
                    {
                        pass = !block;
                    }
                }
            }

            if (filter is FolderSuffix && isFile == false && sections.Any(section => section.EndsWith(filter.Value, StringComparison.InvariantCultureIgnoreCase)))
            {
                pass = !block;
            }

            if (filter is FileName && isFile)
            {
                foreach (string section in sections)
                {
                    if (section.Equals(filter.Value, StringComparison.InvariantCultureIgnoreCase))
                    {
                        pass = !block;
                    }
                }
            }

            if (filter is Extension && isFile)
            {
                foreach (string section in sections)
                {
                    if (section.EndsWith(filter.Value, StringComparison.InvariantCultureIgnoreCase))
                    {
                        pass = !block;
                    }
                }
            }
            else if (filter is WildCardStart)
            {
                foreach (string section in sections)
                {
                    if (section.StartsWith(filter.Value, StringComparison.InvariantCultureIgnoreCase))
                    {
                        pass = !block;
                    }
                }
            }
            else if (filter is WildCardEnd)
            {
                foreach (string section in sections)
                {
                    if (section.EndsWith(filter.Value, StringComparison.InvariantCultureIgnoreCase))
                    {
                        pass = !block;
                    }
                }
            }
        }

        return pass;
    }

    /// <summary>
    /// Only this class can create folder-suffix filters; PassesFilter matches them against the
    /// endings of sections, for folders only.
    /// </summary>
    private sealed record FolderSuffix(string Value) : IBlackList;
}
