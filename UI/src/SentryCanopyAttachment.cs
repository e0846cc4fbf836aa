/*
 * Copies the session log into a timestamped file in the application data folder for Sentry,
 * falling back to a placeholder file or an empty name on failure.
 */
using System;
using System.IO;
using Domain;
using Constants = Domain.Constants;
using FenleNex.Win.SharedDependencies.Utilities.SentryHelper;

namespace UI;

public class SentryCanopyAttachment : SentryAttachment
{
    public SentryCanopyAttachment(string fileName)
        : base(fileName)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="SentryCanopyAttachment"/> class.
    /// </summary>
    public SentryCanopyAttachment() : this(Constants.AppInfo.SessionLogFilePath, Constants.AppInfo.AppDataFolder, DateTime.Now)
    {
    }

    public SentryCanopyAttachment(string sourceLogFile, string applicationDataFolder, DateTime timestamp)
    {
        // The name has second precision, so two attachments made in the same second share one
        // file, which FileMode.Create overwrites.
        FileName = Path.Combine(applicationDataFolder, $"Canopy_Sentry_{timestamp:yyyyMMddHHmmss}.log");

        try
        {
            Directory.CreateDirectory(applicationDataFolder);

            // ReadWrite and Delete sharing let the copy read a log the logger still holds open.
            using var source = new FileStream(sourceLogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var target = new FileStream(FileName, FileMode.Create, FileAccess.Write, FileShare.None);
            source.CopyTo(target);
        }
        catch
        {
            try
            {
                Directory.CreateDirectory(applicationDataFolder);
                File.WriteAllText(FileName, "Session log was unavailable.");
            }
            catch
            {
                // Last fallback, used when neither the copy nor the placeholder could be written.
                FileName = string.Empty;
            }
        }
    }
}
