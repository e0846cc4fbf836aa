/*
 * Empties a directory but keeps the directory itself. Top-level files are deleted first, then each
 * subfolder is deleted with all its contents. A failure on one entry is logged and the loop
 * continues, so one locked file does not stop the rest from being removed.
 */
using Microsoft.Extensions.Logging;

namespace UI.Helpers;

public static class DirectoryHelper
{
    public static void ClearDirectory(string path, ILogger logger)
    {
        // A null or missing path does nothing instead of throwing.
        if(path is null || !Directory.Exists(path))
        {
            return;
        }

        foreach(var file in Directory.GetFiles(path))
        {
            try
            {
                File.Delete(file);
            }
            catch(Exception ex)
            {
                logger.LogError(ex, "Failed to delete file: {FilePath}", file);
            }
        }

        foreach(var directory in Directory.GetDirectories(path))
        {
            try
            {
                Directory.Delete(directory, true);
            }
            catch(Exception ex)
            {
                logger.LogError(ex, "Failed to delete directory: {DirectoryPath}", directory);
            }
        }
    }
}
