/*
 * Runs the component library's licence wizard, licence settings pane and update dialog in an
 * Avalonia headless session, driving them through their commands and reading their windows, alerts
 * and view models. The licence tests use a real LicenseController whose trial and activation
 * attempts are refused, and check that each refusal shows as an alert carrying the controller's
 * error description. The update tests build NetSparkle appcasts, serve them and an installer from
 * an HttpListener on a free loopback port, point the update controller at them through stored
 * settings, and check which version is offered or which error appears. Until is how each test
 * waits for asynchronous UI changes.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.VisualTree;
using Domain.Constants;
using FenleNex.Win.SharedDependencies.LicenseController.License;
using FenleNex.Win.SharedDependencies.LicenseController.License.Types;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Components.Browser;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Components.LicenseSettings;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Components.LicenseWizard;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.ActivateLicense;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.AlertDialog;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.CustomDialog;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.UpdateDialog;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.UpdateDialog.ViewModels;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.UpdateDialog.Views;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.JSInterop;
using FenleNex.Win.SharedDependencies.UpdateController.Types;
using FenleNex.Win.SharedDependencies.Utilities.Settings;
using NetSparkleUpdater.Enums;
using UI.DependencyInjection;
using Xunit;
using ComponentText = FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Localization.Localized;
using UpdateText = FenleNex.Win.SharedDependencies.UpdateController.Localization.Localized;

[assembly: AvaloniaTestApplication(typeof(Tests.UIComponentsTestApp))]

namespace Tests;

/// <summary>The headless test application: Fluent theme, as the program's App has.</summary>
public class UIComponentsTestApp : Avalonia.Application
{
    /// <summary>
    /// The assembly attribute names this class, so the headless session builds its application from
    /// this builder.
    /// </summary>
    public static Avalonia.AppBuilder BuildAvaloniaApp() => Avalonia.AppBuilder.Configure<UIComponentsTestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>
    /// Controls take their templates from this theme, so the buttons and text boxes the tests
    /// search for among visual descendants come from it.
    /// </summary>
    public override void Initialize() => Styles.Add(new Avalonia.Themes.Fluent.FluentTheme());
}

/// <summary>
/// The component library's licence wizard over the refusing licence stand-in, and its update dialog
/// over appcasts served on this machine.
/// </summary>
public class UIComponentsTests
{
    /// <summary>
    /// One session per test assembly, shared by every test here; each body runs on its UI thread
    /// through Dispatch.
    /// </summary>
    static HeadlessUnitTestSession Session => HeadlessUnitTestSession.GetOrStartForAssembly(typeof(UIComponentsTests).Assembly);

    /// <summary>
    /// Wraps a NullLogger, so the controllers' log output is discarded.
    /// </summary>
    static FenleNex.Win.SharedDependencies.Utilities.Logging.IAbstractLogger Logger<T>() =>
        FenleNex.Win.SharedDependencies.Utilities.Logging.AbstractLoggerFactory.Create(Microsoft.Extensions.Logging.Abstractions.NullLogger<T>.Instance);

    /// <summary>
    /// Checks up to 200 times, 25 ms apart (about 5 seconds), then asserts once more so a timeout
    /// fails instead of passing silently.
    /// </summary>
    static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(25);
        Assert.True(condition());
    }

    [Fact]
    public Task LicenseWizard_RefusesTrialAndActivation_QuitCancels() => Session.Dispatch(async () =>
    {
        var controller = new LicenseController(Logger<LicenseController>());
        var flow = new LicenseInformationWizardViewModel(controller, new LicenseWizardPolicy(true, false, _ => false), LicenseWizardDialog.Dispatch);
        var presentation = new LicenseWizardPresentation(flow, null, "Canopy", 10);
        var owner = new Window();
        owner.Show();
        var view = new LicenseInformationWizard();
        // ShowAsync is kept, not awaited: it completes only when the wizard closes, so the test
        // drives the dialog meanwhile and first waits for the view to sit in a visible window.
        var shown = LicenseWizardDialog.ShowAsync(presentation, "Canopy", owner, view);
        await Until(() => TopLevel.GetTopLevel(view) is Window { IsVisible: true });
        var dialog = (Window)TopLevel.GetTopLevel(view)!;
        Assert.Null(flow.Outcome);
        Assert.True(flow.CanStartTrial);
        // The wizard shows the presentation: the choice card's buttons and the key entry, driven as a user does.
        Button Shown(string text) => view.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, text) && b.IsEffectivelyVisible);

        // Executing a button's command stands in for a click; the alert is found among the
        // dialog's owned windows once one has a non-empty description.
        Shown(ComponentText.TrialEmailStartTrial).Command!.Execute(null);
        await Until(() => dialog.OwnedWindows.OfType<AlertDialog>().Any(a => !string.IsNullOrEmpty(a.Description)));
        var alert = dialog.OwnedWindows.OfType<AlertDialog>().Single();
        // flow.Error records which operation failed, and the alert's text comes straight from the
        // controller's ErrorDescription.
        Assert.Equal(LicenseWizardOperation.Trial, flow.Error!.Operation);
        Assert.Equal(ComponentText.LicenseWizardErrorTitle, alert.Title);
        Assert.Equal(controller.LicenseInformation.ErrorDescription, alert.Description);
        // Closing this alert keeps the Single() call after the activation from seeing two alerts.
        alert.Close();

        // The view holds exactly one text box, the key entry; the key typed here reappears as
        // flow.Error.ActivationKey.
        view.GetVisualDescendants().OfType<TextBox>().Single().Text = "ABCD-EFGH-IJKL";
        Shown(ComponentText.ActivateLicenseAlertActivate).Command!.Execute(null);
        await Until(() => dialog.OwnedWindows.OfType<AlertDialog>().Any(a => !string.IsNullOrEmpty(a.Description)));
        Assert.Equal(LicenseWizardOperation.Activation, flow.Error!.Operation);
        Assert.Equal("ABCD-EFGH-IJKL", flow.Error.ActivationKey);
        Assert.Null(flow.Outcome);
        Assert.False(controller.LicenseInformation.LicenseActive);
        dialog.OwnedWindows.OfType<AlertDialog>().Single().Close();

        // Quit completes the kept task with Canceled and hides the dialog; the owner is closed so
        // no window is left in the shared session.
        Shown(ComponentText.TrialAlertQuit).Command!.Execute(null);
        Assert.Equal(LicenseWizardOutcome.Canceled, await shown);
        Assert.False(dialog.IsVisible);
        owner.Close();
        return true;
    }, CancellationToken.None);

    [Fact]
    public Task LicenseSettings_ActivationWithAnyKey_IsRefused() => Session.Dispatch(async () =>
    {
        var dialogs = new DialogProvider();
        // The activation dialog's view is registered first, so the pane's command can open it
        // through the provider.
        dialogs.RegisterDialog<ActivateLicenseView, ActivateLicenseViewModel>();
        var owner = new Window();
        owner.Show();
        var controller = new LicenseController(Logger<LicenseController>());
        var pane = new LicenseSettingsViewModel(controller, dialogs, "Canopy", null, () => owner);
        Assert.False(pane.IsLicensed);
        // Not awaited: this completes only after the dialog is closed, which the test does at the
        // end before awaiting it.
        var activation = pane.ActivateLicenseCommand.ExecuteAsync(null);
        await Until(() => dialogs.GetViewModelForExistingWindow<ActivateLicenseViewModel>() != null);
        var window = dialogs.GetWindow<ActivateLicenseViewModel>()!;
        var dialog = dialogs.GetViewModelForExistingWindow<ActivateLicenseViewModel>()!;

        dialog.InputData = "ABCD-EFGH-IJKL";
        dialog.ActivateCommand.Execute(null);
        // The error alert is owned by a window that the activation window owns, so alerts are
        // looked for two levels down.
        AlertDialog[] Alerts() => window.OwnedWindows.SelectMany(w => w.OwnedWindows).OfType<AlertDialog>().ToArray();
        await Until(() => Alerts().Any(a => !string.IsNullOrEmpty(a.Description)));
        Assert.Equal(ComponentText.ActivateLicenseAlertError, Alerts()[0].Title);
        Assert.Equal(controller.LicenseInformation.ErrorDescription, Alerts()[0].Description);
        Assert.False(dialog.Activated);
        Alerts()[0].Close();

        // Close is issued only once the dialog is no longer busy with the refused activation.
        await Until(() => !dialog.IsBusy);
        dialog.CloseCommand.Execute(null);
        await activation;
        Assert.False(pane.IsLicensed);
        owner.Close();
        return true;
    }, CancellationToken.None);

    /// <summary>
    /// Placeholders: {0} version, also used as the title, {1} os, {2} channel, {3} enclosure url,
    /// {4} length.
    /// </summary>
    const string Item = """<item><title>{0}</title><sparkle:channel>{2}</sparkle:channel><enclosure url="{3}" sparkle:version="{0}" sparkle:os="{1}" length="{4}" type="application/octet-stream"/></item>""";

    static string AppCast(params string[] items) =>
        $"""<?xml version="1.0"?><rss version="2.0" xmlns:sparkle="http://www.andymatuschak.org/xml-namespaces/sparkle"><channel>{string.Concat(items)}</channel></rss>""";

    /// <summary>
    /// An empty channel element is removed entirely, so a default item is a Linux item on no
    /// channel.
    /// </summary>
    static string AppCastItem(string version, string os = "linux", string channel = "", string url = "http://127.0.0.1/none", int length = 0) =>
        string.Format(Item, version, os, channel, url, length).Replace("<sparkle:channel></sparkle:channel>", "");

    /// <summary>Serves the given paths on 127.0.0.1 and returns the base address.</summary>
    static (HttpListener, string) Serve(Dictionary<string, byte[]> files)
    {
        var port = FreePort();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // A background loop answers each request by absolute path: 200 with the bytes when the
        // path is a key of files, else 404. The dictionary is read per request, so entries added
        // after Serve returns, like the download test's appcast, are served too.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                var found = files.TryGetValue(context.Request.Url!.AbsolutePath, out var body);
                context.Response.StatusCode = found ? 200 : 404;
                if (found) await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
        return (listener, $"http://127.0.0.1:{port}");
    }

    static int FreePort()
    {
        // Port 0 lets the system choose a free port; the listener is stopped at once so the number
        // can be bound again by the caller.
        var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        var port = ((IPEndPoint)socket.LocalEndpoint).Port;
        socket.Stop();
        return port;
    }

    /// <summary>The update controller set up as the program sets it up (appcast from AlternativeUpdateLocation), then "Check for updates".</summary>
    static async Task<(UpdateDialogViewModel, DialogProvider)> CheckForUpdates(string appCastUrl)
    {
        var dialogs = new DialogProvider();
        dialogs.RegisterDialog<UpdateDialogView, UpdateDialogViewModel>();
        // The web view factory's creator returns null, which is enough for these tests.
        var webViews = new NativeWebViewViewModelFactory((_, _) => null!, new DotNetObjectReferenceTracker(), []);
        var controller = new FenleNex.Win.SharedDependencies.UpdateController.UpdateController(Logger<UIComponentsTests>());
        // The stored appcast url and disabled beta updates are in place before
        // InitializeUpdateController runs, so beta-channel items are not offered.
        var settings = new RegistrySettings();
        settings.InitializeSettingsProvider();
        settings.SetValue("AlternativeUpdateLocation", appCastUrl);
        settings.SetValue("BetaUpdatesEnabled", false);
        settings.InitializeUpdateController(dialogs, controller, webViews, Path.GetTempPath());
        // With showNoUpdatesAlert true the dialog opens even when nothing is newer, which the
        // up-to-date test reads.
        await controller.OpenUpdateDialog(showNoUpdatesAlert: true);
        // The stored values go again so that other hosts get the defaults.
        settings.DeleteValue("AlternativeUpdateLocation");
        settings.DeleteValue("BetaUpdatesEnabled");
        return (dialogs.GetViewModelForExistingWindow<UpdateDialogViewModel>()!, dialogs);
    }

    [Fact]
    public Task UpdateDialog_NewerVersion_IsOfferedAndDownloaded() => Session.Dispatch(async () =>
    {
        // 300,000 zero bytes are served as the installer, with that length written into the items.
        var installer = new byte[300_000];
        var files = new Dictionary<string, byte[]> { ["/canopy.deb"] = installer };
        var (listener, root) = Serve(files);
        var next = AppInfo.ApplicationVersion.Major + 1;
        files["/appcast.xml"] = Encoding.UTF8.GetBytes(AppCast(
            AppCastItem("0.1.0.0"),
            AppCastItem($"{next}.1.0.0", url: root + "/canopy.deb", length: installer.Length),
            AppCastItem($"{next}.2.0.0", url: root + "/canopy.deb", length: installer.Length),
            AppCastItem($"{next + 1}.0.0.0", os: "windows"),
            AppCastItem($"{next}.5.0.0", channel: "beta")));
        var (dialog, dialogs) = await CheckForUpdates(root + "/appcast.xml");

        Assert.Equal(UpdateState.UpdateAvailable, dialog.CurrentUpdateState);
        Assert.Equal(string.Format(UpdateText.UpdateAvailable, "Canopy"), dialog.Title);
        Assert.Equal($"{next}.2.0.0", dialog.CurrentItem.Version);

        // The download reaches 100 and then fails verification; the dialog moves to ErrorMessage
        // and hides Install.
        dialog.DownloadUpdateCommand.Execute(null);
        await Until(() => dialog.DownloadProgress == 100 && dialog.Description == "The downloaded update could not be verified.");
        Assert.Equal(UpdateState.ErrorMessage, dialog.CurrentUpdateState);
        Assert.Equal(UpdateText.ErrorGeneralError, dialog.Title);
        Assert.False(dialog.InstallUpdateVisible);
        // Cancel closes the dialog window, so the provider no longer has one; the listener is
        // stopped last.
        dialog.CancelUpdateCommand.Execute(null);
        Assert.Null(dialogs.GetWindow<UpdateDialogViewModel>());
        listener.Stop();
        return true;
    }, CancellationToken.None);

    [Fact]
    public Task UpdateDialog_NoNewerVersion_IsUpToDate() => Session.Dispatch(async () =>
    {
        // The current version, an older one and a newer Windows-only one: none is a newer Linux
        // item, so the dialog reports up to date.
        var files = new Dictionary<string, byte[]> { ["/appcast.xml"] = Encoding.UTF8.GetBytes(AppCast(AppCastItem(AppInfo.ApplicationVersion.ToString()), AppCastItem("0.1.0.0"), AppCastItem("30.0.0.0", os: "windows"))) };
        var (listener, root) = Serve(files);
        var (dialog, dialogs) = await CheckForUpdates(root + "/appcast.xml");
        Assert.Equal(UpdateState.VersionUpToDate, dialog.CurrentUpdateState);
        Assert.Equal(UpdateText.VersionIsUpToDateTitle, dialog.Title);
        dialog.CancelUpdateCommand.Execute(null);
        Assert.Null(dialogs.GetWindow<UpdateDialogViewModel>());
        listener.Stop();
        return true;
    }, CancellationToken.None);

    [Fact]
    public Task UpdateDialog_UnreachableAppCast_CannotDownload() => Session.Dispatch(async () =>
    {
        // A port that was just freed has no listener, so fetching the appcast fails and the dialog
        // shows the general error with the cannot-download description.
        var (dialog, _) = await CheckForUpdates($"http://127.0.0.1:{FreePort()}/appcast.xml");
        Assert.Equal(UpdateState.ErrorMessage, dialog.CurrentUpdateState);
        Assert.Equal(UpdateText.ErrorGeneralError, dialog.Title);
        Assert.Equal(string.Format(UpdateText.CannotDownloadAppcast, "canopy"), dialog.Description);
        return true;
    }, CancellationToken.None);
}
