/*
 * Applies a selection sent from the web page. The payload is parsed into item identifiers, and the
 * selection service resolves them to view models. The result is broadcast as
 * SelectedItemViewModelsChangedMessage.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.Messaging;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.JSInterop;
using UI.Messages.Items;
using UI.ViewModels.Interfaces;
using UI.ViewModels.WebApp.Models;

namespace UI.ViewModels.ClipViewer.JsMessageHandlers;

public class SelectItemsJsMessageHandler(
    IClipViewerSelection selectionService,
    IMessenger messenger) : IJsMessageHandler
{
    public Task HandleAsync(JsonElement payload)
    {
        return SelectAsync(payload, selectionService, messenger);
    }

    internal static async Task SelectAsync(JsonElement payload, IClipViewerSelection selectionService, IMessenger messenger, bool preserveInspector = false)
    {
        // A JSON null payload becomes an empty identifier list rather than failing.
        var itemIdentifiers = JsonSerializer.Deserialize<string[][]>(payload) ?? [];
        IReadOnlyList<WebAppItemIdentifier> webAppItemIdentifiers = itemIdentifiers.ParseItemIdentifiers();

        var selectedItems = await selectionService.UpdateSelectionAsync(webAppItemIdentifiers);

        // An empty result is sent as null rather than as an empty list.
        messenger.Send(new SelectedItemViewModelsChangedMessage(
            selectedItems.Count > 0 ? [..selectedItems] : null,
            preserveInspector));
    }
}
