/*
 * Gives the path of a bundled HTML viewer page beside the entry assembly.
 */
using System.IO;

namespace Domain.Constants;
public static class ClipViewer
{
    // Configuration

    public const string FOLDER_NAME = "WebApps";
    public const string FILE_NAME = "clip-viewer.html";

    // Computed Properties

    public static string FilePath => Path.Combine(AppInfo.EntryAssemblyDirectoryPath, FOLDER_NAME, FILE_NAME);
}
