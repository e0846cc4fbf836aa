/*
 * Holds the sidebar's media filters, seeded with a single all-items entry, and tracks which one is
 * selected. Every change to a non-null selection marks that filter as loading and broadcasts
 * SelectedMediaFilterChangedMessage. Clearing the selection sends nothing.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Domain.Types;
using Localization;
using UI.Messages.Sidebar;

namespace UI.ViewModels;

public partial class MediaFilterListViewModel : ViewModelBase
{
    [ObservableProperty]
    private ObservableCollection<MediaFilterViewModel> _mediaFilters;

    [ObservableProperty]
    private MediaFilterViewModel? _selectedMediaFilter;

    public MediaFilterListViewModel()
    {
        _mediaFilters = [new MediaFilterViewModel(Localized.MediaFilterItemAllItemsTitle, $"avares://{App.AssemblyName}/Assets/SVG/allItems.svg", MediaFilterType.ALLITEMS)];

        SelectedMediaFilter = null;
    }

    public void Deselect() => SelectedMediaFilter = null;

    public void Select(MediaFilterType mediaFilterType)
    {
        var match = MediaFilters.FirstOrDefault(mfvm => mfvm.FilterValue == mediaFilterType);
        if (match == null) return;

        // The generated setter raises no change when given the same value, so re-selecting the
        // current filter sends the message here instead, without setting the loading flag.
        var unchanged = Equals(SelectedMediaFilter, match);
        SelectedMediaFilter = match;
        if (unchanged) WeakReferenceMessenger.Default.Send(new SelectedMediaFilterChangedMessage(SelectedMediaFilter));
    }

    public void Deinitialize() => Deselect();

    partial void OnSelectedMediaFilterChanged(MediaFilterViewModel? value)
    {
        if (value is null) return;

        value.SetLoadingState(true);

        WeakReferenceMessenger.Default.Send(new SelectedMediaFilterChangedMessage(value));
    }
}
