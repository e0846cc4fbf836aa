/*
 * Gives the location of a bundled HTML report page and a per-user data folder for its web view.
 */
using System.IO;

namespace Domain.Constants;
public static class ExportPdfReport
{
    // Configuration

    public const string FOLDER_NAME = "WebApps";
    public const string FILE_NAME = "export-pdf-report.html";
    public const string DATA_FOLDER_NAME = "ExportPdfReport Data";

    // Computed Properties

    public static string FilePath => Path.Combine(AppInfo.EntryAssemblyDirectoryPath, FOLDER_NAME, FILE_NAME);
    /// <summary>
    /// This folder sits under the user's app data folder, not the installation.
    /// </summary>
    public static string WindowsWebView2UserDataFolderPath => Path.Combine(AppInfo.AppDataFolder, DATA_FOLDER_NAME);
}
