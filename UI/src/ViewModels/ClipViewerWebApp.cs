/*
 * Controls the clip viewer web app by sending bridge messages with JSON payloads for sorting,
 * context menu closing and localized texts. The constructor registers InitializeAsync as the web
 * app's OnInitialized callback. On initialization, localized texts are sent first and then
 * RestoreSortAsync runs, if it was assigned. A sort restore assigned before initialization is
 * therefore applied after the texts.
 */
#region Imports

using System;
using System.Text.Json;
using System.Threading.Tasks;
using Domain.Models;
using Localization;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Components.Browser;
using UI.Models.Toolbar;
using UI.ViewModels.Interfaces;
using Settings;

#endregion

namespace UI.ViewModels;

public enum ClipViewerContextMenuCloseReason
{
    Dismissed,
    PosterThumbnailUpdate
}

public class ClipViewerWebApp
{
    private const string SetLocalizedTexts = "setLocalizedTexts";

    public IWebAppViewModel WebAppViewModel { get; }
    /// <summary>
    /// Casts to the concrete WebAppViewModel, so this throws InvalidCastException if the internal
    /// constructor received another implementation.
    /// </summary>
    public NativeWebViewViewModel NativeWebViewViewModel => ((WebAppViewModel)WebAppViewModel).NativeWebViewViewModel;

    public Func<Task>? RestoreSortAsync { get; set; }

    public ClipViewerWebApp(Func<Type, string, string, WebAppViewModel> webAppViewModelFactory)
        : this(webAppViewModelFactory(typeof(ClipViewerWebApp), Domain.Constants.ClipViewer.FilePath, Settings.Settings.ClipViewerWebView2UserDataFolder)) { }

    internal ClipViewerWebApp(IWebAppViewModel webAppViewModel)
    {
        WebAppViewModel = webAppViewModel;
        WebAppViewModel.OnInitialized = InitializeAsync;
    }

    public Task SortItemsAsync(ClipViewerSortState state)
    {
        // Only the all-items state uses its key and direction; every other state sends filename
        // ascending. For example, IsAllItems false with a descending creation-date sort sends
        // {"Key":"filename","Order":"asc"}.
        var keyToSend = state is { IsAllItems: true, Key: ClipViewerSortKey.CreationDate }
            ? "creationDate"
            : "filename";

        var orderToSend = state is { IsAllItems: true, IsDescending: true }
            ? "desc"
            : "asc";

        return WebAppViewModel.InvokeBridgeMessageAsync("sortItems", JsonSerializer.Serialize(new { Key = keyToSend, Order = orderToSend }));
    }

    private async Task InitializeAsync()
    {
        await SetLocalizedTextsAsync();

        if (RestoreSortAsync is not null)
            await RestoreSortAsync();
    }

    public Task NotifyContextMenuClosedAsync(ClipViewerContextMenuCloseReason closeReason)
    {
        // An unknown enum value throws instead of sending a reason the web app would not
        // recognise.
        var reasonString = closeReason switch
        {
            ClipViewerContextMenuCloseReason.Dismissed => "dismissed",
            ClipViewerContextMenuCloseReason.PosterThumbnailUpdate => "posterThumbnailUpdate",
            _ => throw new ArgumentOutOfRangeException(nameof(closeReason), closeReason, null),
        };
        return WebAppViewModel.InvokeBridgeMessageAsync("contextMenuClosed", JsonSerializer.Serialize(new { reason = reasonString }));
    }

    private Task SetLocalizedTextsAsync() =>
        WebAppViewModel.InvokeBridgeMessageAsync(SetLocalizedTexts, JsonSerializer.Serialize(new { NoResultsText = Localized.NoResultsText }));
}
