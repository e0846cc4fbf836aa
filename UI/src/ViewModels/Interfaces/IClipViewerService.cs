/*
 * Maintains clip viewer item view models: it adds or updates them from storage ids and item
 * models, updates them by item id through a callback, and deinitializes; it is also disposable.
 */
using System;
using Domain.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace UI.ViewModels.Interfaces
{
    public interface IClipViewerService : IDisposable
    {
        Task AddOrUpdateItemViewModelsAsync(
            IEnumerable<StorageId> storageIds,
            IEnumerable<ItemModel> itemModels,
            System.Threading.CancellationToken cancellationToken = default);
        Task UpdateItemViewModelsAsync(ItemId itemId, Action<ItemViewModel> update, bool sendMessage = true);
        Task DeinitializeAsync();
    }
}
