// Stand-in for the maker's licence library (FenleNex.Win.SharedDependencies.LicenseController.License.LicenseController):
// a licence server that always refuses. No key is valid, no trial starts, the product stays unlicensed whatever the
// settings, dates or licence type say; each refused operation leaves its reason in LicenseInformation.ErrorDescription.
using FenleNex.Win.SharedDependencies.LicenseController.License.Types;
using FenleNex.Win.SharedDependencies.Utilities.Logging;
using FenleNex.Win.SharedDependencies.Utilities.Settings.Interfaces;
using NetSparkleUpdater;

namespace FenleNex.Win.SharedDependencies.LicenseController.License;

public class LicenseController(IAbstractLogger logger)
{
    const string Refused = "The licence server refused the request: this build has no licence server.";

    public event EventHandler? LicenseChangedEvent;

    public LicenseInformation LicenseInformation { get; } = new();

    public ProductState BusinessLogicProductState { get; } = new();

    public void Initialize(LicenseActivationMode licenseMode, string productGuid, string appName,
        Func<DateTime, AppCastItem?> allowedVersionInformation, bool enterprise, int graceDays, int trialExtensionDays,
        ISettingsProvider settingsProvider)
    {
        // Nothing is read from the settings: the stored licence type does not change the server's answer.
    }

    /// <summary>Asks the server again; it still finds the product unlicensed, so nothing changes.</summary>
    public Task CheckLicense() => Task.CompletedTask;

    public Task<bool> ActivateLicense(string licenseKey) => Refuse();

    public Task<bool> StartTrial(string? email) => Refuse();

    public Task<bool> DeactivateLicense(bool removeLocalData, bool notifyServer) => Refuse();

    Task<bool> Refuse()
    {
        logger.LogWarning(Refused);
        LicenseInformation.ErrorDescription = Refused;
        return Task.FromResult(false);
    }
}
