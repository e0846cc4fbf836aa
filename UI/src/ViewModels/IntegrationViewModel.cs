/*
 * Describes one integration for display: name, description, icon, and the view model that supplies
 * its settings content, all set through the constructor.
 */
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Diagnostics.CodeAnalysis;


namespace UI.ViewModels;


public partial class IntegrationViewModel : ViewModelBase
{
    /// <summary>
    /// [NotNull] only informs nullable analysis; nothing here checks for null at runtime.
    /// </summary>
    [ObservableProperty]
    [NotNull]
    private string _name;

    [ObservableProperty]
    private string _description;

    [ObservableProperty]
    private Bitmap _icon;

    [ObservableProperty]
    [NotNull]
    private ViewModelBase _viewModel;


    public IntegrationViewModel(string name,
        string description,
        Bitmap icon,
        ViewModelBase viewModel)
    {
        Name = name;
        Description = description;
        Icon = icon;
        ViewModel = viewModel;
    }
}
