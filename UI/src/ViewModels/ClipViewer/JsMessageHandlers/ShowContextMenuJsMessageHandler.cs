/*
 * Handles a context-menu request from the web page. The payload supplies the selected items, an
 * optional scrub frame index and a menu position. Those items become the selection and the change
 * is announced. The menu is then requested at that position with the resolved view models.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.Messaging;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.JSInterop;
using FenleNex.Win.SharedDependencies.Utilities.Option;
using UI.Messages.Items;
using UI.ViewModels.Interfaces;

namespace UI.ViewModels.ClipViewer.JsMessageHandlers;

public class ShowContextMenuJsMessageHandler(
    IClipViewerSelection selectionService,
    IMessenger messenger) : IJsMessageHandler
{
    public async Task HandleAsync(JsonElement payload)
    {
        var selectedItems = payload.TryGetProperty("selectedItems", out var selectedItemsElement)
            ? JsonSerializer.Deserialize<string[][]>(selectedItemsElement) ?? []
            : [];

        // Some only when the property exists; a non-integer value makes GetInt32 throw.
        var scrubFrameIndex = payload.TryGetProperty("scrubFrameIndex", out var scrubFrameIndexElement)
            ? Option.Some(scrubFrameIndexElement.GetInt32())
            : Option.None<int>();

        // A missing position, or a missing x or y, leaves that coordinate at 0.
        var positionX = 0;
        var positionY = 0;
        if (payload.TryGetProperty("position", out var positionElement))
        {
            if (positionElement.TryGetProperty("x", out var xElement))
                positionX = xElement.GetInt32();
            if (positionElement.TryGetProperty("y", out var yElement))
                positionY = yElement.GetInt32();
        }

        var webAppItemIdentifiers = selectedItems.ParseItemIdentifiers();
        var selectedItemViewModels = await selectionService.UpdateSelectionAsync(webAppItemIdentifiers);

        // The selection change goes out before the menu message, so receivers see the new
        // selection first. The menu message still gets the list even when it is empty.
        messenger.Send(new SelectedItemViewModelsChangedMessage(
            selectedItemViewModels.Count > 0 ? [..selectedItemViewModels] : null));

        messenger.Send(new ShowWebAppContextMenuMessage(
            positionX, positionY, selectedItemViewModels, scrubFrameIndex));
    }
}
