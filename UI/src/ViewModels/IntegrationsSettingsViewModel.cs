/*
 * Holds the list of integration entries and the one currently selected, for binding in the
 * integrations settings view.
 */
using Avalonia.Controls;
using Avalonia.Logging;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.ObjectModel;


namespace UI.ViewModels;


public partial class IntegrationsSettingsViewModel : ViewModelBase
{
    [ObservableProperty]
    private ObservableCollection<IntegrationViewModel> _integrations;

    [ObservableProperty]
    private IntegrationViewModel? _selectedIntegration;


    public IntegrationsSettingsViewModel(Settings.ISettings settings)
    {
        // The list starts empty, so SelectedIntegration stays null until an item is selected.
        Integrations = [];
    }
}
