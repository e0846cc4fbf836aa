/*
 * Central application settings. It holds the fixed names, and it builds the paths for the per-user
 * data folder, its logs, crash reports and thumbnails, and the database and embedding store files.
 * It also holds the download, data access and vector store settings objects. Most paths are
 * recomputed on each read, while the application version is read once and cached.
 */
using Domain.Models;
using Domain.Types;
using FenleNex.Win.SharedDependencies.UpdateController.Types;
using FenleNex.Win.SharedDependencies.Utilities.Formatting;
using FenleNex.Win.SharedDependencies.Utilities.Settings;
using System;
using System.IO;

namespace Domain.Constants;
public static class AppInfo
{
    // Configuration

    public const string NAME = "Canopy";
    public const string FOLDER_NAME = "Canopy";
    public const string ENABLED_FOLDER = ".CanopyEnabled";
    public const string ENABLED_FILENAME_WITH_EXTENSION = "CanopyEnabled.json";
    public const string CRASH_REPORTS_FOLDER = "Crash Reports";
    public const string LOG_FILE_NAME = "Canopy.log";
    public const string SESSION_LOGS_FOLDER = "Session Logs";
    public const string SESSION_LOG_FILE_NAME = "Session.log";

    /// <summary>
    /// The release type is fixed here and read through AppReleaseType.
    /// </summary>
    private static readonly ReleaseTypeEnum _appReleaseType = ReleaseTypeEnum.PRODUCTION;
    /// <summary>
    /// This stays null until the first read of ApplicationVersion fills it.
    /// </summary>
    private static Version _applicationVersion = null!;

    public const string WEBSITE_URL = "https://www.vendor.example/";
    public const string APP_URL = "https://www.vendor.example/canopy";
    public const string DOCS_URL = "https://docs.vendor.example/app/canopy/docs";

    public const string APP_EMAIL = "app@vendor.example";

    public const string MACOS_BUNDLE_RESOURCES_FOLDER_NAME = "Resources";
    public const string MACOS_BUNDLE_FRAMEWORKS_FOLDER_NAME = "Frameworks";

    public const string MODELS_FOLDER_NAME = "Models";

    /// <summary>
    /// SpecialFolderOption.Create makes the system data folder exist if it is missing. The app's
    /// own sub-folder is not created here.
    /// </summary>
    private static string _dataAccessFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "Canopy", "Canopy.db");
    /// <summary>
    /// The embedding store is a separate file next to the main database.
    /// </summary>
    private static readonly string _embeddingsFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "Canopy", "Canopy.Embeddings.db");

    /// <summary>
    /// This is the only source of the Dimensions value handed to the vector store settings.
    /// </summary>
    private const int _embeddingDimensions = 768;

    public static FileDownloadSettings GetFileDownloadSettings()
    {
        // Downloads try up to three times, waiting 2, 5 and then 15 seconds. Progress is reported
        // after each 1 MiB or 250 ms.
        return new FileDownloadSettings(CopyBufferSize: 81920, MaxAttempts: 3, ProgressByteThreshold: 1024 * 1024, ProgressTimeThreshold: TimeSpan.FromMilliseconds(250), BackoffSchedule: [TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(15)]);
    }

    // File Paths and Locations

    public static string AppDataFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), FOLDER_NAME); // ~/Library/Application Support/Canopy/ or %APPDATA%/Canopy/

    /// <summary>
    /// The null-forgiving operator hides that GetDirectoryName returns null for a root path.
    /// </summary>
    public static string EntryAssemblyDirectoryPath => Path.GetDirectoryName(ApplicationInfo.EntryAssemblyLocation)!;
    public static string ExecutingAssemblyDirectoryPath => Path.GetDirectoryName(ApplicationInfo.ExecutingAssemblyLocation)!;

    public static string ThumbnailsFolderPath => Path.Combine(AppDataFolder, "Thumbnails");

    // Versioning

    public static ReleaseTypeEnum AppReleaseType => _appReleaseType;

    public static Edition Edition => Edition.Canopy;
    public static string VersionString => ApplicationVersion.ToString();
    /// <summary>
    /// Any platform that is neither Windows nor macOS is reported as Linux.
    /// </summary>
    public static string PlatformString => OperatingSystem.IsWindows() ? "Windows" : OperatingSystem.IsMacOS() ? "macOS" : "Linux";

    public static Version ApplicationVersion
    {
        get
        {
            // The first read caches the value, and later reads return the stored instance without
            // asking ApplicationInfo again.
            if (_applicationVersion is null)
            {
                _applicationVersion = ApplicationInfo.ApplicationVersion!;

                _ = $"{_applicationVersion.ToFriendlyString(false)} ({_applicationVersion.Revision}){(AppReleaseType == ReleaseTypeEnum.ALPHA ? " - α" : AppReleaseType == ReleaseTypeEnum.BETA ? " - β" : string.Empty)}";
            }

            return _applicationVersion!;
        }
    }

    // Crashes

    public static string CanopyCrashReportsFolderPath => Path.Combine(AppDataFolder, CRASH_REPORTS_FOLDER);

    // Log

    public static string LogFilePath => Path.Combine(AppDataFolder, LOG_FILE_NAME);

    // Session Log

    public static string SessionLogsFolderPath => Path.Combine(Path.GetDirectoryName(LogFilePath)!, SESSION_LOGS_FOLDER);
    /// <summary>
    /// Session logs sit in a sub-folder beside the main log file, inside the app data folder.
    /// </summary>
    public static string SessionLogFilePath => Path.Combine(SessionLogsFolderPath, SESSION_LOG_FILE_NAME);

    // Data Access

    public static DataAccessSettings GetDataAccessSettings()
    {
        // For this data access type, the connection string is just the database file path, and no
        // password is set.
        return new DataAccessSettings(DataAccessType: DataAccessType.SQLITE, ConnectionString: _dataAccessFilePath, Password: null);
    }

    // Vector Store

    public static VectorStoreSettings GetVectorStoreSettings()
    {
        // The vector store gets its file path and vector length from the fields above.
        return new VectorStoreSettings(VectorStoreType: VectorStoreType.SQLITE, ConnectionString: _embeddingsFilePath, Dimensions: _embeddingDimensions);
    }
}
