/*
 * Shows and edits the tags of a set of selected items as chips in an inspector panel. A caller
 * passes the selection to SetTagsForItems, which stores it and builds the chips from the items'
 * tags; with several items, only tags shared by all of them are shown. Adding and deleting change
 * the chip list first. They then call the add or delete command handler for each item and push the
 * changed tag list into that item through the clip viewer service. Finally they rebuild or restore
 * the chips, depending on whether any item succeeded. Inline adding uses a placeholder chip that
 * Start inserts and that Confirm or Cancel removes.
 */
using BusinessLogic.Features.Tags;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Domain.Models;
using FenleNex.Win.SharedDependencies.Utilities.CQRS;
using System.Collections.ObjectModel;
using UI.ViewModels.Interfaces;

namespace UI.ViewModels
{
    public partial class InspectorTagsViewModel(
        ICommandHandler<AddOrUpdateItemTagsCommand, IEnumerable<ItemTagModel>> addOrUpdateItemTagsCommandHandler,
        ICommandHandler<DeleteItemTagsCommand> deleteItemTagsCommandHandler,
        IClipViewerService clipViewerService) : ViewModelBase
    {
        private readonly ICommandHandler<AddOrUpdateItemTagsCommand, IEnumerable<ItemTagModel>> _addOrUpdateItemTagsCommandHandler = addOrUpdateItemTagsCommandHandler;
        private readonly ICommandHandler<DeleteItemTagsCommand> _deleteItemTagsCommandHandler = deleteItemTagsCommandHandler;
        private readonly IClipViewerService _clipViewerService = clipViewerService;
        /// <summary>
        /// Stays null until SetTagsForItems runs. While it is null, confirming an add or deleting a
        /// tag changes no item.
        /// </summary>
        private ObservableCollection<ItemViewModel>? _itemViewModels;

        [ObservableProperty]
        private ObservableCollection<InspectorItemTagViewModel> _inspectorItemTagViewModels = [];
        /// <summary>
        /// Set to true by StartAddItemTagInline and back to false by both confirm and cancel.
        /// </summary>
        [ObservableProperty]
        private bool _isAddingItemTagInline;
        [ObservableProperty]
        private string _newItemTagText = string.Empty;
        [ObservableProperty]
        private InspectorItemTagViewModel? _selectedItemTag;

        /// <summary>
        /// Keeps the caller's collection itself. The add and delete loops therefore walk whatever
        /// it holds at that moment, while the chips are rebuilt only here and after a successful
        /// add.
        /// </summary>
        public void SetTagsForItems(ObservableCollection<ItemViewModel> itemViewModels)
        {
            _itemViewModels = itemViewModels;

            SetTags();
        }

        [RelayCommand]
        public void StartAddItemTagInline()
        {
            // At most one placeholder chip may exist, so a second start while one is open does
            // nothing.
            if (InspectorItemTagViewModels.Any(inspectorItemTagViewModel => inspectorItemTagViewModel.IsInputPlaceholder))
            {
                return;
            }

            NewItemTagText = string.Empty;
            InspectorItemTagViewModels.Add(InspectorItemTagViewModel.CreateInputPlaceholder());

            IsAddingItemTagInline = true;
        }

        [RelayCommand]
        public async Task ConfirmAddItemTagInlineAsync()
        {
            // The placeholder is removed first, so the duplicate check and the chip rebuild below
            // never see it.
            InspectorItemTagViewModel? placeholder = InspectorItemTagViewModels.FirstOrDefault(inspectorItemTagViewModel => inspectorItemTagViewModel.IsInputPlaceholder);

            if (placeholder is not null)
            {
                InspectorItemTagViewModels.Remove(placeholder);
            }

            string trimmedText = NewItemTagText.Trim();

            // Whitespace-only text or an unset selection skips straight to the reset at the end,
            // leaving no chip and calling no handler.
            if (!string.IsNullOrWhiteSpace(trimmedText) && _itemViewModels is not null)
            {
                // This model is built only to show a chip at once. It carries default ids because
                // nothing has been saved yet.
                ItemTagModel itemTagModel = new(TagId.Default, ItemId.Default, Domain.Types.TagType.USERCREATED, new TagModel(TagId.Default, trimmedText));
                InspectorItemTagViewModel optimisticInspectorItemTagViewModel = InspectorItemTagViewModel.CreateTag(itemTagModel);

                // The comparison ignores case. Typing "Work" while a "work" chip is shown adds no
                // second chip, but items lacking the tag still get it.
                bool isAlreadyVisible = InspectorItemTagViewModels.Any(inspectorItemTagViewModel =>
                    !inspectorItemTagViewModel.IsInputPlaceholder &&
                    inspectorItemTagViewModel.Text.Equals(trimmedText, StringComparison.OrdinalIgnoreCase));

                if (!isAlreadyVisible)
                {
                    InspectorItemTagViewModels.Add(optimisticInspectorItemTagViewModel);
                }

                bool addedAny = false;

                foreach (ItemViewModel itemViewModel in _itemViewModels)
                {
                    // Items that already have the tag, in any casing, are skipped, so they get no
                    // duplicate and no handler call.
                    bool alreadyHasTag = itemViewModel.ItemModel.ItemTags.Any(itemTagModel => 
                        itemTagModel.Tag.Value.Equals(trimmedText, StringComparison.OrdinalIgnoreCase));

                    if (alreadyHasTag)
                    {
                        continue;
                    }

                    ItemTagModel itemTagToAdd = new(TagId.Default, itemViewModel.Id, Domain.Types.TagType.USERCREATED, new TagModel(TagId.Default, trimmedText));

                    try
                    {
                        IEnumerable<ItemTagModel> addedItemTagModels = await _addOrUpdateItemTagsCommandHandler.Handle(
                            new AddOrUpdateItemTagsCommand(itemViewModel.Id, new[] { itemTagToAdd }),
                            CancellationToken.None);

                        // The handler's returned models are appended rather than the locally built
                        // one, so the item keeps whatever ids the handler assigned. No change
                        // message is sent for this update.
                        await _clipViewerService.UpdateItemViewModelsAsync(itemViewModel.Id, itemViewModelToUpdate =>
                        {
                            List<ItemTagModel> updatedItemTagModels = [.. itemViewModelToUpdate.ItemModel.ItemTags, .. addedItemTagModels];
                            ItemModel updatedItemModel = itemViewModelToUpdate.ItemModel with { ItemTags = new ReadOnlyCollection<ItemTagModel>(updatedItemTagModels) };
                            itemViewModelToUpdate.ItemModel = updatedItemModel;
                        }, sendMessage: false);

                        // Set only after both the handler call and the item update have succeeded
                        // for this item.
                        addedAny = true;
                    }
                    catch
                    {
                        // Partial success: continue with the rest of the selected items.
                    }
                }

                // A rebuild replaces the optimistic chip with one built from the stored models. In
                // multi-select, if some items failed, the tag is no longer on every item and the
                // intersection drops it. If no item gained the tag, a chip added here is taken
                // back out, while a chip that was already visible stays.
                if (addedAny)
                {
                    SetTags();
                }
                else if (!isAlreadyVisible)
                {
                    InspectorItemTagViewModels.Remove(optimisticInspectorItemTagViewModel);
                }
            }

            // This reset runs on every path, including empty text and no selection.
            IsAddingItemTagInline = false;
            NewItemTagText = string.Empty;
        }

        [RelayCommand]
        public async Task ConfirmAndContinueAddItemTagAsync()
        {
            // Blank text does nothing, so the open placeholder stays in place. Otherwise the tag
            // is saved and a fresh placeholder is opened for the next one.
            if (!string.IsNullOrWhiteSpace(NewItemTagText))
            {
                await ConfirmAddItemTagInlineAsync();
                StartAddItemTagInline();
            }
        }

        [RelayCommand]
        public void CancelAddItemTagInline()
        {
            // Cancelling only closes the input; no handler is called and no item changes.
            InspectorItemTagViewModel? placeholder = InspectorItemTagViewModels.FirstOrDefault(inspectorItemTagViewModel => inspectorItemTagViewModel.IsInputPlaceholder);

            if (placeholder is not null)
            {
                InspectorItemTagViewModels.Remove(placeholder);
            }

            IsAddingItemTagInline = false;
            NewItemTagText = string.Empty;
        }

        [RelayCommand]
        public void SelectItemTag(InspectorItemTagViewModel tagItem)
        {
            // The previous chip's flag is cleared before switching, so through this method at most
            // one chip is marked selected.
            if (SelectedItemTag is not null)
            {
                SelectedItemTag.IsSelected = false;
            }

            SelectedItemTag = tagItem;

            if (SelectedItemTag is not null)
            {
                SelectedItemTag.IsSelected = true;
            }
        }

        [RelayCommand]
        public void DeselectItemTag()
        {
            if (SelectedItemTag is not null)
            {
                SelectedItemTag.IsSelected = false;
                SelectedItemTag = null;
            }
        }

        [RelayCommand]
        public async Task DeleteSelectedItemTagAsync()
        {
            // Placeholder chips and chips without a model cannot be deleted.
            if (SelectedItemTag is null || SelectedItemTag.IsInputPlaceholder || _itemViewModels is null)
            {
                return;
            }

            // A local copy is needed because SelectedItemTag is cleared below, while the loop and
            // the restore step still use this chip.
            InspectorItemTagViewModel selectedItemTag = SelectedItemTag;
            ItemTagModel? itemTagModel = selectedItemTag.ItemTagModel;

            if (itemTagModel is null)
            {
                return;
            }

            // Optimistic: remove from UI immediately.
            InspectorItemTagViewModels.Remove(selectedItemTag);
            SelectedItemTag = null;

            bool removedAny = false;

            foreach (ItemViewModel itemViewModel in _itemViewModels)
            {
                // Matching is by tag text, ignoring case, so every casing variant on the item is
                // removed. The array fixes one set of tags that is both sent to the handler and
                // removed from the item.
                ItemTagModel[] itemTagsToRemove = [.. itemViewModel.ItemModel.ItemTags.Where(existingItemTagModel =>
                    existingItemTagModel.Tag.Value.Equals(itemTagModel.Tag.Value, StringComparison.OrdinalIgnoreCase))];

                // Items without the tag are skipped and are not counted as successes.
                if (itemTagsToRemove.Length == 0)
                {
                    continue;
                }

                try
                {
                    await _deleteItemTagsCommandHandler.Handle(
                        new DeleteItemTagsCommand(itemViewModel.Id, itemTagsToRemove),
                        CancellationToken.None);

                    await _clipViewerService.UpdateItemViewModelsAsync(itemViewModel.Id, itemViewModelToUpdate =>
                    {
                        List<ItemTagModel> updatedItemTagModels = [.. itemViewModelToUpdate.ItemModel.ItemTags.Except(itemTagsToRemove)];
                        ItemModel updatedItemModel = itemViewModelToUpdate.ItemModel with { ItemTags = new ReadOnlyCollection<ItemTagModel>(updatedItemTagModels) };
                        itemViewModelToUpdate.ItemModel = updatedItemModel;
                    }, sendMessage: false);

                    removedAny = true;
                }
                catch
                {
                    // Partial success: continue processing the other selected items.
                }
            }

            // Only put the chip back if nothing actually changed server-side.
            if (!removedAny)
            {
                // The chip is re-added at the end of the list, not at its old position, and it is
                // not selected again. If at least one item succeeded, the chip stays hidden even
                // for items whose delete failed.
                InspectorItemTagViewModels.Add(selectedItemTag);
            }
        }

        private void SetTags()
        {
            // An unset or empty selection shows no chips.
            if (_itemViewModels is null || _itemViewModels.Count == 0)
            {
                InspectorItemTagViewModels = [];
                return;
            }

            // For a single item, show that item's tags directly. For multi-select, only tags
            // present on EVERY selected item are shown (intersection), so the displayed chips are
            // exactly what a bulk add/delete will operate on — never a misleading union.
            IReadOnlyCollection<ItemTagModel> itemTagModels;

            if (_itemViewModels.Count == 1)
            {
                itemTagModels = _itemViewModels[0].ItemModel.ItemTags;
            }
            else
            {
                // Tags are grouped by text, ignoring case, and a group is kept only when its count
                // equals the number of items. For example, A {x, Y} and B {y, z} give x:1, y:2 and
                // z:1, so only one chip is shown, taken from the group's first entry, which is A's
                // "Y".
                itemTagModels = [.. _itemViewModels
                    .SelectMany(itemViewModel => itemViewModel.ItemModel.ItemTags)
                    .GroupBy(itemTagModel => itemTagModel.Tag.Value, StringComparer.OrdinalIgnoreCase)
                    .Where(group => group.Count() == _itemViewModels.Count)
                    .Select(group => group.First())];
            }

            // The whole collection is replaced rather than edited, so bindings get a single
            // property-change notification.
            InspectorItemTagViewModels = new ObservableCollection<InspectorItemTagViewModel>(itemTagModels.Select(InspectorItemTagViewModel.CreateTag));
        }
    }
}
