/*
 * Locates a bundled native library and command-line tool beside the entry assembly, plus a cache
 * folder under the user's app data.
 */
using System.IO;

namespace Domain.Constants;
public class Hermes
{
    // Configuration

    public const string NAME = "Hermes";
    public const string CACHE_FOLDER_NAME = "Cache";
    public const string THUMBNAILS_FOLDER_NAME = "Thumbnails";
    public const string EMBEDDING_THUMBNAILS_FOLDER_NAME = "Thumbnails.Embeddings";

    /// <summary>
    /// The backslash separators are literal, so these relative paths are Windows-style, and
    /// GetFullPath below resolves them against the assembly directory.
    /// </summary>
    public const string SDK_LOCATION = @"Hermes\HermesC.dll";
    public const string CLI_LOCATION = @"Hermes\Hermes.exe";

    // Computed Properties

    public static string LibraryFilePath => Path.GetFullPath(Path.Combine(AppInfo.EntryAssemblyDirectoryPath, SDK_LOCATION));
    public static string ExecutableFilePath => Path.GetFullPath(Path.Combine(AppInfo.EntryAssemblyDirectoryPath, CLI_LOCATION));
    public static string CacheFolderPath => Path.Combine(AppInfo.AppDataFolder, NAME, CACHE_FOLDER_NAME);
}
