// Stand-in for the maker's update library (FenleNex.Win.SharedDependencies.UpdateController.Interfaces):
// the controller and UI-factory contracts the project calls and implements.
using FenleNex.Win.SharedDependencies.UpdateController.Types;
using FenleNex.Win.SharedDependencies.Utilities.Settings.Interfaces;
using NetSparkleUpdater;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Interfaces;

namespace FenleNex.Win.SharedDependencies.UpdateController.Interfaces;

public interface IUpdateController
{
    void Initialize(string appName, ReleaseTypeEnum appReleaseType, string? appCastUrl, string? appCastDevUrl,
        string? publicKey, Version currentVersion, ISettingsProvider settingsProvider, IUpdateUIFactory updateUIFactory,
        SecurityMode securityMode, string windowsWebView2UserDataFolder);

    /// <summary>Checks the appcast and shows the result in the update dialog; the task ends when the check is shown.</summary>
    Task OpenUpdateDialog(bool showNoUpdatesAlert);

    /// <summary>Versions newer than the running one, newest first; null when the appcast cannot be read.</summary>
    Task<List<AppCastItem>?> GetAvailableVersionInformationAsync();

    /// <summary>The newest version published on or before <paramref name="updatesUntil"/>, from the last appcast read.</summary>
    AppCastItem? GetAllowedVersionInformation(DateTime updatesUntil);
}

public interface IUpdateUIFactory
{
    /// <summary>Returns null when an update dialog is already open.</summary>
    IUpdateUI CreateUpdateUIFactory(string windowsWebView2UserDataFolder);

    Task InvokeOnUIThreadAsync(Func<Task> action);
}

public interface IUpdateUI : IUIFactory { }
