/*
 * Handles an item-reset notification by pushing each item model it carries into the clip viewer's
 * item view models for that item's id.
 */
using BusinessLogic.Notifications.Items;
using FenleNex.Win.SharedDependencies.Utilities.Mediator.Interfaces;
using UI.ViewModels.Interfaces;

namespace UI.Notifications.Items;

public sealed class ItemResetNotificationHandler : INotificationHandler<ItemResetNotification>
{
    private readonly IClipViewerService _clipViewerService;

    public ItemResetNotificationHandler(IClipViewerService clipViewerService)
    {
        _clipViewerService = clipViewerService;
    }

    public async Task Handle(ItemResetNotification notification, CancellationToken cancellationToken = default)
    {
        foreach (var itemModel in notification.Items)
        {
            // Each update is awaited before the next begins, so items are processed one at a time,
            // and an empty Items list does nothing. The callback swaps in the whole reset
            // ItemModel rather than editing individual fields.
            await _clipViewerService.UpdateItemViewModelsAsync(itemModel.Id, itemViewModel =>
            {
                itemViewModel.ItemModel = itemModel;
            });
        }
    }
}
