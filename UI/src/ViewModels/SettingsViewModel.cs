/*
 * Drives the settings window. The constructor builds the page view models, lists two of them as
 * navigation entries and selects one from the requested tab index. Selecting an entry, through
 * SetTabIndex or the bound SelectedNavItem, makes that entry's view model the CurrentPage through
 * the generated change hook.
 */
using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Localization;
using FenleNex.Win.SharedDependencies.LicenseController.License;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.CustomDialog;
using Settings;

namespace UI.ViewModels;

/// <summary>
/// Holds one navigation entry: its label, its icon path and the page view model it shows.
/// </summary>
public class SettingsNavItem : ObservableObject
{
    public string Label { get; }

    public string IconSvgPath { get; }

    public ViewModelBase ViewModel { get; }

    public SettingsNavItem(string label, ViewModelBase viewModel, string iconSvgPath)
    {
        Label = label;
        ViewModel = viewModel;
        IconSvgPath = iconSvgPath;
    }
}

public partial class SettingsViewModel : ViewModelBase, IDisposable
{
    [ObservableProperty] private int _tabIndex;
    [ObservableProperty] private SettingsNavItem? _selectedNavItem;
    [ObservableProperty] private ViewModelBase? _currentPage;

    public GeneralSettingsViewModel GeneralSettingsViewModel { get; }
    public LicenseSettingsViewModel LicenseSettingsViewModel { get; }
    public IntegrationsSettingsViewModel IntegrationsSettingsViewModel { get; }

    public ObservableCollection<SettingsNavItem> NavItems { get; } = [];

    public SettingsViewModel(
        LicenseController licenseController,
        IDialogProvider dialogProvider,
        ISettings settings,
        int selectedTabIndex)
    {
        LicenseSettingsViewModel = new LicenseSettingsViewModel(licenseController, dialogProvider);
        IntegrationsSettingsViewModel = new IntegrationsSettingsViewModel(settings);
        GeneralSettingsViewModel = new GeneralSettingsViewModel(settings);

        // The entries must exist before SetTabIndex runs, since it chooses among them.
        BuildNavItems();
        SetTabIndex(selectedTabIndex);
    }

    private void BuildNavItems()
    {
        NavItems.Add(new SettingsNavItem(Localized.SettingsGeneralTab, GeneralSettingsViewModel, "/Assets/SVG/Settings/settings-general.svg"));
        NavItems.Add(new SettingsNavItem("License", LicenseSettingsViewModel, "/Assets/SVG/Settings/settings-license.svg"));
    }

    /// <summary>
    /// Index 1 selects the license entry, found by reference rather than position; any other index
    /// selects the first entry. For example, 1 gives the license entry and TabIndex 1, while 0 or 7
    /// give the general entry and TabIndex 0.
    /// </summary>
    public void SetTabIndex(int index)
    {
        if (index == 1)
        {
            // Find the license nav item specifically by ViewModel reference
            for (int i = 0; i < NavItems.Count; i++)
            {
                if (NavItems[i].ViewModel == LicenseSettingsViewModel)
                {
                    SelectedNavItem = NavItems[i];
                    TabIndex = i;
                    return;
                }
            }
        }

        if (NavItems.Count > 0)
        {
            SelectedNavItem = NavItems[0];
            TabIndex = 0;
        }
    }

    /// <summary>
    /// Only the license view model is disposed, which detaches its handler from the license pane.
    /// </summary>
    public void Dispose()
    {
        LicenseSettingsViewModel?.Dispose();
    }

    /// <summary>
    /// A null selection leaves the current page as it is.
    /// </summary>
    partial void OnSelectedNavItemChanged(SettingsNavItem? value)
    {
        if (value is not null)
        {
            CurrentPage = value.ViewModel;
        }
    }
}
