/*
 * Handles a reveal request through the select-items path: the same payload is parsed, the
 * selection is updated and announced, and receivers are asked to preserve the inspector.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.Messaging;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.JSInterop;
using UI.ViewModels.Interfaces;

namespace UI.ViewModels.ClipViewer.JsMessageHandlers;

public class RevealLocationItemJsMessageHandler(
    IClipViewerSelection selectionService,
    IMessenger messenger) : IJsMessageHandler
{
    public Task HandleAsync(JsonElement payload)
    {
        return SelectItemsJsMessageHandler.SelectAsync(payload, selectionService, messenger, preserveInspector: true);
    }
}
