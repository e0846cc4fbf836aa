// Stand-in for the maker's licence library (FenleNex.Win.SharedDependencies.LicenseController.*): the enums and
// value types the project reads. The stand-in licence server refuses everything, so only the unlicensed values
// are ever produced.
namespace FenleNex.Win.SharedDependencies.LicenseController
{
    public enum AppProductState { UNREGISTERED, TRIAL, REGISTERED }

    public sealed class ProductState
    {
        public AppProductState AppProductState { get; init; } = AppProductState.UNREGISTERED;
    }
}

namespace FenleNex.Win.SharedDependencies.LicenseController.License
{
    public enum LicenseState { NotActivated, Trial, TimeExpired, BetaTester, Activated }

    public enum LicenseWizardOutcome { Allow, Success, Cancel, Canceled = Cancel, Cancelled = Cancel }

    public enum LicenseWizardOperation { Activation, Activate = Activation, Trial, RuleValidation, Deactivation }

    /// <summary>A failed licence operation, reported by the wizard flow.</summary>
    public sealed class LicenseWizardError
    {
        public LicenseWizardOperation Operation { get; init; }
        public Types.LicenseError LicenseError { get; init; }
        public string? Description { get; init; }
        public string? ActivationKey { get; init; }
    }
}

namespace FenleNex.Win.SharedDependencies.LicenseController.License.Types
{
    using FenleNex.Win.SharedDependencies.LicenseController.License;

    public enum LicenseActivationMode { Trial, Academic, Standard, Pro }

    public enum LicenseError { None, ActivationRefused, LicenseExtensionExpired, NoMoreActivationsLeft }

    public enum PaidUpdatesState { Invalid, Outdated, Valid }

    public enum LicenseInformationStep { ChooseLicenseType, TrialEmail, LicenseKey, LicenseInformation }

    public sealed class LicenseWizardPolicy(bool allowLicenseExtension, bool allowLocalFallback, Func<LicenseInformation, bool> acceptLocalLicense)
    {
        public bool AllowLicenseExtension { get; } = allowLicenseExtension;
        public bool AllowLocalFallback { get; } = allowLocalFallback;
        public Func<LicenseInformation, bool> AcceptLocalLicense { get; } = acceptLocalLicense;
    }

    /// <summary>What the licence server said about this installation.</summary>
    public sealed class LicenseInformation
    {
        public LicenseState State { get; init; } = LicenseState.NotActivated;
        public LicenseState LicenseState => State;
        public bool LicenseActive { get; init; }
        public bool IsStandalone { get; init; }
        public int TrialDaysLeft { get; init; }
        public string ProductKey { get; init; } = "";
        public string? Email { get; init; }
        public string? LicenseTypeDescription { get; init; }
        public DateTime? UpdatesUntil { get; init; }
        public string ErrorDescription { get; set; } = "";
    }
}

namespace FenleNex.Win.SharedDependencies.LicenseController.Exceptions
{
    public sealed class LicenseException(string message) : Exception(message);
}

namespace FenleNex.LicenseController { internal static class NamespacePlaceholder { } }
