/*
 * Mirrors the edit-ready integration setting as a bindable bool. Each change is saved to settings
 * and broadcast through the weak-reference messenger.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using System.Diagnostics.CodeAnalysis;
using UI.Messages.Settings;


namespace UI.ViewModels;


public partial class EditReadyIntegrationViewModel : ViewModelBase
{
    private readonly Settings.ISettings _settings;

    [ObservableProperty]
    private bool _isIntegrationEnabled;


    public EditReadyIntegrationViewModel(Settings.ISettings settings)
    {
        _settings = settings;

        // Setting the field directly skips the change handler, so loading does not re-save the
        // setting or send a message.
        _isIntegrationEnabled = _settings.IsEditReadyIntegrationEnabled;
    }


    partial void OnIsIntegrationEnabledChanged(bool value)
    {
        _settings.SetEditReadyIntegrationEnabled(value);

        WeakReferenceMessenger.Default.Send(new EditReadyIntegrationEnabledChangedMessage(value));
    }
}
