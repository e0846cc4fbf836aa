// Stand-in for the maker's licence library (FenleNex.Win.SharedDependencies.LicenseController.License): the headless
// licence-wizard flow. Over the refusing licence server it never allows: activation and trial fail with an error,
// and quitting ends the flow with the cancel outcome.
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using FenleNex.Win.SharedDependencies.LicenseController.License.Types;

namespace FenleNex.Win.SharedDependencies.LicenseController.License;

public sealed class LicenseInformationWizardViewModel : INotifyPropertyChanged, IDisposable
{
    readonly LicenseController _controller;
    readonly LicenseWizardPolicy _policy;
    readonly Action<Action> _dispatch;
    bool _disposed;

    LicenseWizardOutcome? _outcome;
    LicenseWizardError? _error;
    LicenseInformationStep _currentStep;
    LicenseState _licenseState;
    bool _isBusy, _canStartTrial, _trialExpired;
    string _trialEmail = "", _licenseKey = "", _firstName = "", _lastName = "", _email = "";
    PaidUpdatesState _paidUpdatesState;
    string? _rollbackVersion, _rollbackDownloadUrl;

    public LicenseInformationWizardViewModel(LicenseController controller, LicenseWizardPolicy policy, Action<Action> dispatch)
    {
        _controller = controller;
        _policy = policy;
        _dispatch = dispatch;
        Activate = new Command(() => _ = Run(LicenseWizardOperation.Activate, () => _controller.ActivateLicense(LicenseKey), LicenseKey));
        Trial = new Command(() => _ = Run(LicenseWizardOperation.Trial, () => _controller.StartTrial(TrialEmail), null));
        Quit = new Command(() => Finish(LicenseWizardOutcome.Canceled));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public event EventHandler<LicenseWizardOutcome>? Completed;

    public LicenseWizardOutcome? Outcome { get => _outcome; private set => Set(ref _outcome, value); }
    public LicenseWizardError? Error { get => _error; private set => Set(ref _error, value); }
    public LicenseInformationStep CurrentStep { get => _currentStep; private set => Set(ref _currentStep, value); }
    public LicenseState LicenseState { get => _licenseState; private set => Set(ref _licenseState, value); }
    public bool IsBusy { get => _isBusy; private set => Set(ref _isBusy, value); }
    public bool CanStartTrial { get => _canStartTrial; private set => Set(ref _canStartTrial, value); }
    public bool TrialExpired { get => _trialExpired; private set => Set(ref _trialExpired, value); }
    public string TrialEmail { get => _trialEmail; set => Set(ref _trialEmail, value); }
    public string LicenseKey { get => _licenseKey; set => Set(ref _licenseKey, value); }
    public string FirstName { get => _firstName; set => Set(ref _firstName, value); }
    public string LastName { get => _lastName; set => Set(ref _lastName, value); }
    public string Email { get => _email; set => Set(ref _email, value); }
    public PaidUpdatesState PaidUpdatesState { get => _paidUpdatesState; private set => Set(ref _paidUpdatesState, value); }
    public string? RollbackVersion { get => _rollbackVersion; private set => Set(ref _rollbackVersion, value); }
    public string? RollbackDownloadUrl { get => _rollbackDownloadUrl; private set => Set(ref _rollbackDownloadUrl, value); }

    public ICommand Activate { get; }
    public ICommand Trial { get; }
    public ICommand Quit { get; }
    public ICommand QuitCommand => Quit;

    /// <summary>Reads the licence: unlicensed, so the flow waits on the choice step with no outcome.</summary>
    public void Initialize()
    {
        var info = _controller.LicenseInformation;
        LicenseState = info.State;
        TrialExpired = info.State == LicenseState.TimeExpired;
        CanStartTrial = !TrialExpired;
        CurrentStep = LicenseInformationStep.ChooseLicenseType;
    }

    public void Dismiss() => _disposed = true;

    public void Dispose() => _disposed = true;

    async Task Run(LicenseWizardOperation operation, Func<Task<bool>> request, string? key)
    {
        if (_disposed || IsBusy || Outcome.HasValue) return;
        IsBusy = true;
        var ok = await request();
        IsBusy = false;
        if (ok) Finish(LicenseWizardOutcome.Success);
        else Error = new LicenseWizardError
        {
            Operation = operation,
            LicenseError = LicenseError.ActivationRefused,
            Description = _controller.LicenseInformation.ErrorDescription,
            ActivationKey = key,
        };
    }

    void Finish(LicenseWizardOutcome outcome)
    {
        if (Outcome.HasValue) return;
        Outcome = outcome;
        _dispatch(() => Completed?.Invoke(this, outcome));
    }

    void Set<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        _dispatch(() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)));
    }

    sealed class Command(Action execute) : ICommand
    {
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter) => execute();
    }
}
