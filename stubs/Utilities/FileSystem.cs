// Stands in for the maker's Utilities library (FenleNex.Win.SharedDependencies.Utilities): file manager and browser.
using System.Diagnostics;

namespace FenleNex.Win.SharedDependencies.Utilities.FileSystem;

public static class FileFolderHelper
{
    /// <summary>
    /// Shows the items in the platform's file manager: selected in Explorer or Finder; on Linux the folder that
    /// holds them is opened with xdg-open.
    /// </summary>
    public static void ShowItemsInNativeFileBrowser(string[] paths)
    {
        if (OperatingSystem.IsWindows())
            foreach (var path in paths) Process.Start("explorer.exe", $"/select,\"{path}\"");
        else if (OperatingSystem.IsMacOS())
            Process.Start("open", ["-R", .. paths]);
        else
            foreach (var folder in paths.Select(Path.GetDirectoryName).Distinct())
                Process.Start("xdg-open", folder ?? "/");
    }

    /// <summary>Opens the address with the user's default browser.</summary>
    public static void ShowUrlInWindowsDefaultBrowser(string url) =>
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
}
