// Stands in for the maker's Utilities library (FenleNex.Win.SharedDependencies.Utilities): the Sentry crash dialog flow.
using System.Text.Json;
using FenleNex.Win.SharedDependencies.Utilities.Logging;
using Sentry;

namespace FenleNex.Win.SharedDependencies.Utilities.SentryHelper;

/// <summary>A file to attach to a crash report; a derived class prepares the file and sets <see cref="FileName"/>.</summary>
public class SentryAttachment
{
    public SentryAttachment() { FileName = string.Empty; }
    public SentryAttachment(string fileName) { FileName = fileName; }
    public string FileName { get; protected set; }
}

/// <summary>
/// Asks the user about each event before it is sent. A fatal crash is saved in the crash reports folder instead,
/// and the next run sends it (asking then) through <see cref="SendSavedCrashReports"/>. This stand-in does not
/// restart the application itself, so a crash at start cannot turn into a restart loop.
/// </summary>
public class SentryHelper
{
    private const string StoredTag = "stored_crash_report";
    private readonly IAbstractLogger _logger;

    public SentryHelper(IAbstractLogger logger) { _logger = logger; }

    /// <summary>Sends the crash reports saved by an earlier run, then deletes them.</summary>
    public static void SendSavedCrashReports(string crashReportsFolderPath)
    {
        if (!SentrySdk.IsEnabled || !Directory.Exists(crashReportsFolderPath)) return;
        foreach (var file in Directory.GetFiles(crashReportsFolderPath, "*.json"))
        {
            using (var document = JsonDocument.Parse(File.ReadAllText(file)))
            {
                var sentryEvent = SentryEvent.FromJson(document.RootElement);
                sentryEvent.SetTag(StoredTag, "true");
                SentrySdk.CaptureEvent(sentryEvent);
            }
            File.Delete(file);
        }
    }

    /// <summary>Deletes the copies of the session log made for earlier reports (*_Sentry_*.log).</summary>
    public static void RemoveLoggingAttachments(string folderPath)
    {
        if (!Directory.Exists(folderPath)) return;
        foreach (var file in Directory.GetFiles(folderPath, "*_Sentry_*.log")) File.Delete(file);
    }

    /// <summary>
    /// The BeforeSend step: returns the event to send, or null to drop it. The feedback dialog gives
    /// [email, description, "True"/"False" attach logs], or null when the user cancels.
    /// </summary>
    public static SentryEvent? ShowDialog<TAttachment>(
        SentryEvent sentryEvent,
        Func<bool, List<string>?> showFeedbackDialog,
        Func<Func<List<string>>, List<string>> uiThreadDispatcher,
        string? crashReportsFolderPath,
        Action restartApplication,
        string? accountEmailAddress,
        string? releaseType)
        where TAttachment : SentryAttachment, new()
    {
        var stored = sentryEvent.Tags.ContainsKey(StoredTag);
        if (!stored && sentryEvent.Level == SentryLevel.Fatal && crashReportsFolderPath != null)
        {
            Directory.CreateDirectory(crashReportsFolderPath);
            using (var stream = File.Create(Path.Combine(crashReportsFolderPath, $"{sentryEvent.EventId}.json")))
            using (var writer = new Utf8JsonWriter(stream))
                sentryEvent.WriteTo(writer, null);
            return null;
        }

        var answer = uiThreadDispatcher(() => showFeedbackDialog(stored)!);
        if (answer is null) return null;

        var email = answer.Count > 0 && !string.IsNullOrWhiteSpace(answer[0]) ? answer[0] : accountEmailAddress;
        sentryEvent.User.Email = email;
        if (releaseType != null) sentryEvent.SetTag("release_type", releaseType);

        var description = answer.Count > 1 ? answer[1] : null;
        var attachLogs = answer.Count > 2 && bool.TryParse(answer[2], out var attach) && attach;
        if (!string.IsNullOrWhiteSpace(description) || attachLogs)
        {
            var hint = new SentryHint();
            if (attachLogs && new TAttachment().FileName is { Length: > 0 } logFile) hint.AddAttachment(logFile);
            SentrySdk.CaptureFeedback(new SentryFeedback(description ?? string.Empty, email, null, null, null, sentryEvent.EventId), hint: hint);
        }
        return sentryEvent;
    }
}
