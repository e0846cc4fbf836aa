/*
 * Holds item view models keyed by web app item identifier, plus a separate map of the selected
 * ones. The selection map keeps its own references. After AddOrUpdateItemViewModel replaces an
 * entry, UpdateSelectedItemViewModels must run for the selection to point at the new instance.
 */
using Domain.Models;
using UI.Messages.Items;
using UI.ViewModels.Interfaces;
using UI.ViewModels.WebApp.Models;

namespace UI.ViewModels.ClipViewer;

public class ClipViewerStore : IClipViewerStore
{
    private readonly Dictionary<WebAppItemIdentifier, ItemViewModel> _itemViewModels = new();
    private readonly Dictionary<WebAppItemIdentifier, ItemViewModel> _selectedItemViewModels = new();
    public IEnumerable<ItemViewModel> ItemViewModels => _itemViewModels.Values;
    public IEnumerable<ItemViewModel> SelectedItemViewModels => _selectedItemViewModels.Values;

    public void ClearItemViewModels()
    {
        _itemViewModels.Clear();
        // The selection is cleared too, so it never keeps view models that the main map dropped.
        _selectedItemViewModels.Clear();
    }

    public void AddOrUpdateItemViewModel(WebAppItemIdentifier webAppItemIdentifier, ItemViewModel itemViewModel)
    {
        _itemViewModels[webAppItemIdentifier] = itemViewModel;
    }

    /// <summary>
    /// Identifiers with no stored view model are skipped and duplicates collapse to one entry, so
    /// the result can be smaller than the input.
    /// </summary>
    public Dictionary<WebAppItemIdentifier, ItemViewModel> FindItemViewModels(IEnumerable<WebAppItemIdentifier> webAppItemIdentifiers)
    {
        var result = new Dictionary<WebAppItemIdentifier, ItemViewModel>();
        foreach (var webAppItemIdentifier in webAppItemIdentifiers)
        {
            if (_itemViewModels.TryGetValue(webAppItemIdentifier, out var itemViewModel))
            {
                result[webAppItemIdentifier] = itemViewModel;
            }
        }

        return result;
    }

    public void ReplaceSelectedItemViewModels(Dictionary<WebAppItemIdentifier, ItemViewModel> selectedItemViewModels)
    {
        // Entries are copied rather than keeping the caller's dictionary, so later changes to that
        // dictionary leave the selection alone.
        _selectedItemViewModels.Clear();
        foreach (var (webAppItemIdentifier, itemViewModel) in selectedItemViewModels)
        {
            _selectedItemViewModels[webAppItemIdentifier] = itemViewModel;
        }
    }

    public void UpdateSelectedItemViewModels()
    {
        foreach (var webAppItemIdentifier in _selectedItemViewModels.Keys)
        {
            // A selected identifier missing from the main map keeps its old view model rather than
            // being removed.
            if (_itemViewModels.TryGetValue(webAppItemIdentifier, out var itemViewModel))
            {
                _selectedItemViewModels[webAppItemIdentifier] = itemViewModel;
            }
        }
    }
}
