/*
 * Refreshes the clip viewer selection from web app item identifiers. It resolves the identifiers
 * to item view models through the store, re-derives each item's path from the storage root of its
 * associated storage, replaces the selection, and saves any items whose file state changed. A
 * semaphore lets only one update run at a time, so two updates cannot interleave their store
 * replacement and persistence. Items whose storage is not among the associated storages returned
 * by the messenger request are left out of the new selection.
 */
#region Imports

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BusinessLogic.Features.Items;
using BusinessLogic.Features.Storages;
using CommunityToolkit.Mvvm.Messaging;
using Domain.Models;
using Domain.Types;
using FenleNex.Win.SharedDependencies.Utilities.CQRS;
using FenleNex.Win.SharedDependencies.Utilities.Option;
using UI.Messages.Sidebar;
using UI.ViewModels.Interfaces;
using UI.ViewModels.WebApp.Models;

#endregion

namespace UI.ViewModels;

public sealed class ClipViewerSelection(
    IQueryHandler<GetStorageRootCommand, Option<StorageRoot>> getStorageRootCommandHandler,
    ICommandHandler<UpdateItemsCommand, IEnumerable<ItemModel>> updateItemsCommandHandler,
    IClipViewerStore clipViewerStore,
    IClipViewerService clipViewerService,
    IMessenger messenger)
    : IClipViewerSelection
{
    private readonly IQueryHandler<GetStorageRootCommand, Option<StorageRoot>> _getStorageRootCommandHandler = getStorageRootCommandHandler;
    private readonly ICommandHandler<UpdateItemsCommand, IEnumerable<ItemModel>> _updateItemsCommandHandler = updateItemsCommandHandler;
    private readonly IClipViewerStore _clipViewerStore = clipViewerStore;
    private readonly IClipViewerService _clipViewerService = clipViewerService;
    private readonly IMessenger _messenger = messenger;

    /// <summary>
    /// One permit allows a single caller at a time. It is released in the finally block so that an
    /// exception does not leave later calls waiting forever.
    /// </summary>
    private readonly SemaphoreSlim _updateLock = new(1, 1);

    public async Task<IReadOnlyCollection<ItemViewModel>> UpdateSelectionAsync(IEnumerable<WebAppItemIdentifier> itemIdentifiers)
    {
        await _updateLock.WaitAsync();
        try
        {
            var itemIdentifiersToItemViewModels = _clipViewerStore.FindItemViewModels(itemIdentifiers);
            if (itemIdentifiersToItemViewModels.Count == 0)
            {
                // When no identifiers match, the selection is cleared rather than keeping the
                // previous one.
                _clipViewerStore.ReplaceSelectedItemViewModels(new Dictionary<WebAppItemIdentifier, ItemViewModel>());
                return [];
            }

            var changedItemModels = new List<ItemModel>();
            var selectedWebAppItemIdentifiersToItemViewModels = new Dictionary<WebAppItemIdentifier, ItemViewModel>();

            // The messenger returns the storages linked to the selected list item. Items are
            // matched to them by comparing StorageId with each storage view model's Id.
            var associatedStorageViewModels = _messenger.Send(new AssociatedStoragesForSelectedListItemRequestMessage()).Response;
            foreach (var (webAppItemIdentifier, itemViewModel) in itemIdentifiersToItemViewModels)
            {
                var associatedStorageViewModel = associatedStorageViewModels.FirstOrDefault(svm => svm.Id == itemViewModel.StorageId);
                // An item without a matching storage is skipped, so its path is not updated and it
                // is not selected.
                if (associatedStorageViewModel is null)
                    continue;

                var storageRootResult = await _getStorageRootCommandHandler.Handle(new GetStorageRootCommand(associatedStorageViewModel.Identifier));
                // The file state is captured before SetPath so that only items whose state
                // actually changes get saved. For example, if three items are resolved and one
                // changes state, a batch of one is saved.
                var oldFileState = itemViewModel.StorageItem.FileState;
                itemViewModel.SetPath(storageRootResult);
                if (itemViewModel.StorageItem.FileState != oldFileState)
                    changedItemModels.Add(itemViewModel.ItemModel);

                selectedWebAppItemIdentifiersToItemViewModels[webAppItemIdentifier] = itemViewModel;
            }

            // The selection is replaced before saving, so it already holds the filtered items even
            // if the update below throws.
            _clipViewerStore.ReplaceSelectedItemViewModels(selectedWebAppItemIdentifiersToItemViewModels);

            if (changedItemModels.Count > 0)
            {
                // Changed models are saved in one batch. Each returned model is then written back
                // to its view models with saveToDb false, because it has just been saved.
                var updatedItemModels = await _updateItemsCommandHandler.Handle(new UpdateItemsCommand(changedItemModels));
                foreach (var updatedItemModel in updatedItemModels)
                {
                    await _clipViewerService.UpdateItemViewModelsAsync(updatedItemModel.Id, itemViewModel => itemViewModel.ItemModel = updatedItemModel, false);
                }
            }

            // Copies the store's selection into a new collection for the caller.
            return [.. _clipViewerStore.SelectedItemViewModels];
        }
        finally
        {
            _updateLock.Release();
        }
    }
}
