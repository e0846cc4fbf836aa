using System.ComponentModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using FenleNex.Win.SharedDependencies.LicenseController.License;

namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Components.LicenseWizard;

/// <summary>
/// Data of <see cref="WizardActivationView"/>: the license key step of the wizard, reading and
/// driving the presentation's flow.
/// </summary>
public sealed class LicenseWizardViewModel : ObservableObject
{
    public LicenseWizardViewModel(LicenseWizardPresentation presentation)
    {
        Presentation = presentation;
        Activation = new ActivationStep(presentation.Flow);
        presentation.Flow.PropertyChanged += OnFlowChanged;
    }

    public LicenseWizardPresentation Presentation { get; }

    public ActivationStep Activation { get; }

    public string ActivationDescription => Presentation.ActivationDescription;

    public string? ErrorMessage => Presentation.Flow.Error?.Description;

    public string ProgressMessage => Presentation.ActivatingLicenseDescription;

    void OnFlowChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(LicenseInformationWizardViewModel.Error))
            OnPropertyChanged(nameof(ErrorMessage));
    }

    /// <summary>The key entry and its commands, passed through to the flow.</summary>
    public sealed class ActivationStep : ObservableObject
    {
        readonly LicenseInformationWizardViewModel _flow;

        public ActivationStep(LicenseInformationWizardViewModel flow)
        {
            _flow = flow;
            flow.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName == nameof(flow.IsBusy)) OnPropertyChanged(nameof(IsActivating));
                if (args.PropertyName == nameof(flow.LicenseKey)) OnPropertyChanged(nameof(LicenseKey));
            };
        }

        public string LicenseKey { get => _flow.LicenseKey; set => _flow.LicenseKey = value; }

        public bool IsActivating => _flow.IsBusy;

        public ICommand ActivateCommand => _flow.Activate;

        public ICommand CancelCommand => _flow.Quit;
    }
}
