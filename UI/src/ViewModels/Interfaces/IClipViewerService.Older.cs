/*
 * Contract for changing item view models by ID and for sorting the selected list item's contents.
 */
using System;
using System.Threading.Tasks;
using Domain.Models;
using UI.Models.Toolbar;

namespace UI.ViewModels.Interfaces;

public interface IClipViewerService
{
    Task UpdateItemViewModelsAsync(ItemId id, Action<ItemViewModel> itemViewModelAction, bool saveToDb = true);
    Task SortSelectedListItemContentsAsync(SortOption? restoredSortOption = null);
}
