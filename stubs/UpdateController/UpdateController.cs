// Stand-in for the maker's update library (FenleNex.Win.SharedDependencies.UpdateController), built on NetSparkle:
// reads a real Sparkle appcast from the URL it is given (http(s) or file), keeps the items for this OS and channel
// that are newer than the running version, newest first, drives the update dialog, and downloads the enclosure for
// real. Installing is a plain stand-in that runs nothing.
using System.Runtime.InteropServices;
using System.Xml.Linq;
using FenleNex.Win.SharedDependencies.UpdateController.Interfaces;
using FenleNex.Win.SharedDependencies.UpdateController.Types;
using FenleNex.Win.SharedDependencies.Utilities.Logging;
using FenleNex.Win.SharedDependencies.Utilities.Settings.Interfaces;
using NetSparkleUpdater;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Events;
using NetSparkleUpdater.Interfaces;

namespace FenleNex.Win.SharedDependencies.UpdateController;

public class UpdateController(IAbstractLogger logger) : IUpdateController
{
    static readonly XNamespace Sparkle = "http://www.andymatuschak.org/xml-namespaces/sparkle";
    static readonly HttpClient Http = new();

    string _appName = "";
    ReleaseTypeEnum _appReleaseType;
    string? _appCastUrl, _appCastDevUrl;
    Version _currentVersion = new();
    ISettingsProvider? _settingsProvider;
    IUpdateUIFactory? _uiFactory;
    SecurityMode _securityMode;
    string _webView2Folder = "";
    List<AppCastItem> _lastItems = [];
    CancellationTokenSource? _download;

    string? FeedUrl => _appReleaseType == ReleaseTypeEnum.PRODUCTION ? _appCastUrl : _appCastDevUrl;

    public void Initialize(string appName, ReleaseTypeEnum appReleaseType, string? appCastUrl, string? appCastDevUrl,
        string? publicKey, Version currentVersion, ISettingsProvider settingsProvider, IUpdateUIFactory updateUIFactory,
        SecurityMode securityMode, string windowsWebView2UserDataFolder)
    {
        (_appName, _appReleaseType, _appCastUrl, _appCastDevUrl) = (appName, appReleaseType, appCastUrl, appCastDevUrl);
        (_currentVersion, _settingsProvider, _uiFactory) = (currentVersion, settingsProvider, updateUIFactory);
        (_securityMode, _webView2Folder) = (securityMode, windowsWebView2UserDataFolder);
    }

    /// <summary>
    /// With <paramref name="showNoUpdatesAlert"/> the dialog shows the check and every result; without it the check is
    /// quiet and the dialog opens only when there is an update to offer.
    /// </summary>
    public async Task OpenUpdateDialog(bool showNoUpdatesAlert)
    {
        var factory = _uiFactory ?? throw new InvalidOperationException("Initialize was not called.");
        IUpdateUI? ui = null;
        await factory.InvokeOnUIThreadAsync(() =>
        {
            ui = factory.CreateUpdateUIFactory(_webView2Folder);
            if (ui != null && showNoUpdatesAlert) ui.ShowCheckingForUpdates().Show();
            return Task.CompletedTask;
        });
        if (ui == null) return;

        var url = FeedUrl;
        var updates = await GetAvailableVersionInformationAsync();
        await factory.InvokeOnUIThreadAsync(() =>
        {
            if (updates == null)
            {
                if (showNoUpdatesAlert) ui.ShowCannotDownloadAppcast(url ?? "");
            }
            else if (updates.Count == 0)
            {
                if (showNoUpdatesAlert) ui.ShowVersionIsUpToDate();
            }
            else
            {
                var available = ui.CreateUpdateAvailableWindow(updates, null!, _currentVersion.ToString(), _appName);
                available.UserResponded += (_, e) =>
                {
                    if (e.Result == UpdateAvailableResult.InstallUpdate) _ = DownloadAsync(ui, e.UpdateItem);
                };
                available.Show();
            }
            return Task.CompletedTask;
        });
    }

    public async Task<List<AppCastItem>?> GetAvailableVersionInformationAsync()
    {
        try
        {
            var items = await ReadAppCastAsync(FeedUrl ?? throw new InvalidOperationException("No appcast URL."));
            _lastItems = items;
            return items.Where(i => Version.TryParse(i.Version, out var v) && v > _currentVersion)
                .OrderByDescending(i => Version.Parse(i.Version!)).ToList();
        }
        catch (Exception e)
        {
            logger.LogError(e, "The appcast {0} could not be read.", FeedUrl ?? "(none)");
            return null;
        }
    }

    public AppCastItem? GetAllowedVersionInformation(DateTime updatesUntil) =>
        _lastItems.Where(i => i.PublicationDate <= updatesUntil && Version.TryParse(i.Version, out _))
            .MaxBy(i => Version.Parse(i.Version!));

    /// <summary>All items of the appcast at <paramref name="url"/> for this OS and the channels in use.</summary>
    async Task<List<AppCastItem>> ReadAppCastAsync(string url)
    {
        var uri = new Uri(url);
        var xml = uri.IsFile ? await File.ReadAllTextAsync(uri.LocalPath) : await Http.GetStringAsync(uri);
        var os = OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux";
        var beta = _settingsProvider?.GetValue<bool>("BetaUpdatesEnabled") == true || _appReleaseType != ReleaseTypeEnum.PRODUCTION;
        var items = new List<AppCastItem>();
        foreach (var item in XDocument.Parse(xml).Descendants("item"))
        {
            var enclosure = item.Element("enclosure");
            var channel = (string?)item.Element(Sparkle + "channel");
            var itemOs = (string?)enclosure?.Attribute(Sparkle + "os") ?? "windows";
            if (!string.Equals(itemOs, os, StringComparison.OrdinalIgnoreCase)) continue;
            if (!string.IsNullOrEmpty(channel) && !(beta && channel.Equals("beta", StringComparison.OrdinalIgnoreCase))) continue;
            items.Add(new AppCastItem
            {
                Title = (string?)item.Element("title"),
                Version = (string?)enclosure?.Attribute(Sparkle + "version") ?? (string?)item.Element(Sparkle + "version")
                    ?? (string?)enclosure?.Attribute(Sparkle + "shortVersionString"),
                ReleaseNotesLink = ((string?)item.Element(Sparkle + "releaseNotesLink"))?.Trim(),
                DownloadLink = (string?)enclosure?.Attribute("url"),
                DownloadSignature = (string?)enclosure?.Attribute(Sparkle + "edSignature") ?? (string?)enclosure?.Attribute(Sparkle + "signature"),
                UpdateSize = long.TryParse((string?)enclosure?.Attribute("length"), out var length) ? length : 0,
                PublicationDate = DateTime.TryParse((string?)item.Element("pubDate"), out var date) ? date : DateTime.MinValue,
                OperatingSystem = itemOs,
                Channel = channel,
                IsCriticalUpdate = item.Element(Sparkle + "criticalUpdate") != null,
            });
        }
        return items;
    }

    /// <summary>Downloads the enclosure with progress into the temp folder; a download that cannot be verified is refused.</summary>
    async Task DownloadAsync(IUpdateUI ui, AppCastItem item)
    {
        var factory = _uiFactory!;
        IDownloadProgress? progress = null;
        _download = new CancellationTokenSource();
        var token = _download.Token;
        await factory.InvokeOnUIThreadAsync(() =>
        {
            progress = ui.CreateProgressWindow(item.Title ?? _appName, "Install and Relaunch");
            progress.DownloadProcessCompleted += (_, e) =>
            {
                // Installing is not done by this stand-in: nothing is run. Not installing cancels the download and closes the window.
                if (!e.IsNowUpdating) { _download?.Cancel(); progress!.Close(); }
            };
            progress.Show();
            return Task.CompletedTask;
        });
        string? error = null;
        var downloaded = false;
        try
        {
            using var response = await Http.GetAsync(item.DownloadLink, HttpCompletionOption.ResponseHeadersRead, token);
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength ?? item.UpdateSize;
            var path = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(item.DownloadLink!).LocalPath));
            await using var source = await response.Content.ReadAsStreamAsync(token);
            await using var target = File.Create(path);
            var buffer = new byte[81920];
            long received = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, token)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), token);
                received += read;
                var args = new ItemDownloadProgressEventArgs(total > 0 ? (int)(received * 100 / total) : 0, null, received, total);
                await factory.InvokeOnUIThreadAsync(() => { progress!.OnDownloadProgressChanged(this, args); return Task.CompletedTask; });
            }
            downloaded = true;
            // No Ed25519 verifier is at hand and this build has no public key: a mode that verifies downloads refuses them.
            if (_securityMode is not (SecurityMode.Unsafe or SecurityMode.OnlyVerifyAppCast))
                error = "The downloaded update could not be verified.";
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception e)
        {
            logger.LogError(e, "The update {0} could not be downloaded.", item.DownloadLink ?? "(none)");
            error = e.Message;
        }
        await factory.InvokeOnUIThreadAsync(() =>
        {
            // A finished download reports whether it passed verification; any error is shown after.
            if (downloaded) progress!.FinishedDownloadingFile(error == null);
            if (error != null) progress!.DisplayErrorMessage(error);
            return Task.CompletedTask;
        });
    }
}
