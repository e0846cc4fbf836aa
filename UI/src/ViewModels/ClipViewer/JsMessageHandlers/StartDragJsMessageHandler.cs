/*
 * Starts a drag from the web page. The dragged identifiers become the selection, and the resolved
 * view models go to the drag service. StartWebAppDragMessage is then sent with the same items.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.Messaging;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.JSInterop;
using UI.Messages.Items;
using UI.ViewModels.Interfaces;
using UI.ViewModels.WebApp.Models;

namespace UI.ViewModels.ClipViewer.JsMessageHandlers;

public class StartDragJsMessageHandler(
    IClipViewerSelection selectionService,
    IWebAppDragService dragService,
    IMessenger messenger) : IJsMessageHandler
{
    public async Task HandleAsync(JsonElement payload)
    {
        var itemIdentifiers = JsonSerializer.Deserialize<string[][]>(payload) ?? [];
        IReadOnlyList<WebAppItemIdentifier> webAppItemIdentifiers = itemIdentifiers.ParseItemIdentifiers();

        var selectedItems = await selectionService.UpdateSelectionAsync(webAppItemIdentifiers);

        // The drag service is filled before the message is sent. Unlike the select handler, no
        // selection-changed message is sent.
        dragService.SetDraggedItems(selectedItems);
        messenger.Send(new StartWebAppDragMessage(selectedItems));
    }
}
