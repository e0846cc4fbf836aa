/*
 * Describes one sidebar media filter entry with its display name, filter type, icon path and
 * brush, plus a loading flag that the spinner visibility follows.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Domain.Types;
using UI.Helpers;
using UI.ViewModels.Interfaces;

namespace UI.ViewModels;

public partial class MediaFilterViewModel : ViewModelBase, ISidebarListItem
{
    [ObservableProperty]
    private string _iconPath;

    [ObservableProperty]
    private IBrush _iconForegroundBrush;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSpinnerVisible))]
    private bool _isLoading;

    public bool IsSpinnerVisible => IsLoading;

    public string Name { get; private set;}
    public MediaFilterType FilterValue { get; private set;}

    public MediaFilterViewModel(string name, string iconPath, MediaFilterType filterValue)
    {
        Name = name;
        FilterValue = filterValue;
        IconPath = iconPath;
        IconForegroundBrush = UIDefines.Neutral100SolidColorBrush;
    }

    public void SetLoadingState(bool isLoading) => IsLoading = isLoading;
}
