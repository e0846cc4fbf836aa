/*
 * Answers the web page's hide-menu request by sending HideWebAppContextMenuMessage, ignoring the
 * payload and completing synchronously.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.Messaging;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.JSInterop;
using UI.Messages.WebApp;

namespace UI.ViewModels.ClipViewer.JsMessageHandlers;

public class HideContextMenuJsMessageHandler(IMessenger messenger) : IJsMessageHandler
{
    public Task HandleAsync(JsonElement payload)
    {
        messenger.Send(new HideWebAppContextMenuMessage());
        return Task.CompletedTask;
    }
}
