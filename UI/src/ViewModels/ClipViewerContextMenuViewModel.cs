/*
 * Backs the context menu shown for clips selected in the clip viewer. Refresh must run before the
 * menu is used: it copies the selection, reads the sidebar's current item to find out whether a
 * collection or the hidden filter is being viewed, and raises the change notifications that drive
 * each command's CanExecute. Every command then works on that copied selection, passing the work
 * to command handlers, the sidebar's collections view model or messenger requests. Messenger
 * subscriptions keep the edit-ready flag and the extracted-thumbnail flag current between
 * refreshes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using BusinessLogic.Features.EditReady;
using BusinessLogic.Features.Items;
using BusinessLogic.Features.Items.UpdatePosterThumbnail;
using BusinessLogic.Interfaces;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Domain.Models;
using Domain.Types;
using Localization;
using Microsoft.Extensions.Logging;
using Settings;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.AlertDialog;
using FenleNex.Win.SharedDependencies.Utilities;
using FenleNex.Win.SharedDependencies.Utilities.CQRS;
using FenleNex.Win.SharedDependencies.Utilities.FileSystem;
using FenleNex.Win.SharedDependencies.Utilities.Option;
using UI.Alerts;
using UI.Messages.Items;
using UI.Messages.Settings;
using UI.Messages.Sidebar;
using UI.ViewModels.Interfaces;

namespace UI.ViewModels;

public partial class ClipViewerContextMenuViewModel : ViewModelBase, 
    IRecipient<EditReadyIntegrationEnabledChangedMessage>,
    IRecipient<ItemViewModelPropertiesChangedMessage>
{
    private readonly IMessenger _messenger;
    private readonly ICommandHandler<SendToEditReadyCommand> _sendToEditReadyCommandHandler;
    private readonly ICommandHandler<ReprocessItemsCommand> _reprocessItemsCommandHandler;
    private readonly ICommandHandler<HideItemCommand> _hideItemCommandHandler;
    private readonly ICommandHandler<UnhideItemCommand> _unhideItemCommandHandler;
    private readonly SidebarViewModel _sidebarViewModel;
    private readonly ICommandHandler<UpdatePosterThumbnailCommand> _updatePosterThumbnailCommandHandler;
    private readonly IClipViewerService _clipViewerService;
    private readonly ILogger<ClipViewerContextMenuViewModel> _logger;
    private readonly ISettings _settings;
    private readonly IPostHogService _postHogService;
    private readonly IExportPdfReportService _exportPdfReportService;
    
    /// <summary>
    /// Selection copied by Refresh; every command reads this list, so commands act on the selection
    /// as of the last Refresh.
    /// </summary>
    private List<ItemViewModel> _itemViewModels = [];
    /// <summary>
    /// Set by Refresh from the sidebar selection; null when the sidebar item is not a collection.
    /// </summary>
    private CollectionViewModel? _collection;
    /// <summary>
    /// Set by Refresh only when the sidebar item is the HIDDEN media filter, otherwise null;
    /// CanUnhide compares it by reference to the live sidebar selection.
    /// </summary>
    private MediaFilterViewModel? _hiddenScope;
    /// <summary>
    /// Index chosen in the viewer; None disables UpdatePosterThumbnailCommand even for an otherwise
    /// valid single selection.
    /// </summary>
    private Option<int> _posterThumbnailIndexOption = Option.None<int>();

    [ObservableProperty]
    private bool _isEditReadyIntegrationEnabled;
    
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(EditReadyIntegrationAddCommand))] 
    private bool _multipleItemViewModelsSelected;
    
    [ObservableProperty] 
    private bool _isAnyOfSelectedItemViewModelHasExtractedThumbnail;
    
    /// <summary>
    /// This one flag backs the CanExecute of open-in-explorer and reprocess through the properties
    /// below, so all three commands must be told when it changes.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(OpenInExplorerCommand)), NotifyCanExecuteChangedFor(nameof(EditReadyIntegrationAddCommand)), NotifyCanExecuteChangedFor(nameof(ReprocessCommand))] 
    private bool _isAnyOfSelectedItemViewModelOnline = false;

    [ObservableProperty]
    private bool _showReprocessAction;

    /// <summary>
    /// Set to PosterThumbnailUpdate when a poster update starts and returned to Dismissed by
    /// ResetCloseReason.
    /// </summary>
    public ClipViewerContextMenuCloseReason CloseReason { get; private set; }

    private bool _canOpenInExplorer => IsAnyOfSelectedItemViewModelOnline;
    private bool _canReprocess => IsAnyOfSelectedItemViewModelOnline;

    /// <summary>
    /// True only for exactly one selected item whose processed jobs include thumbnail generation
    /// and with an index present; two selected items, or one without the job flag, give false.
    /// </summary>
    private bool _canUpdatePosterThumbnail
    {
        get
        {
            if (_itemViewModels is { Count: 1 } singleSelection)
            {
                var itemViewModel = singleSelection[0];

                if (itemViewModel.ItemModel.ProcessedJobs.HasFlag(ProcessedItemJobs.GenerateThumbnailsJob)
                    && _posterThumbnailIndexOption is Some<int>)
                {
                    return true;
                }
            }
            
            return false;
        }
    }

    public ClipViewerContextMenuViewModel(
        IMessenger messenger,
        ICommandHandler<SendToEditReadyCommand> sendToEditReadyCommandHandler,
        ICommandHandler<ReprocessItemsCommand> reprocessItemsCommandHandler,
        ICommandHandler<HideItemCommand> hideItemCommandHandler,
        ICommandHandler<UnhideItemCommand> unhideItemCommandHandler,
        SidebarViewModel sidebarViewModel,
        ICommandHandler<UpdatePosterThumbnailCommand> updatePosterThumbnailCommandHandler,
        IClipViewerService clipViewerService,
        ILogger<ClipViewerContextMenuViewModel> logger,
        ISettings settings,
        IPostHogService postHogService,
        IExportPdfReportService exportPdfReportService)
    {
        _messenger = messenger;
        _sendToEditReadyCommandHandler = sendToEditReadyCommandHandler;
        _reprocessItemsCommandHandler = reprocessItemsCommandHandler;
        _hideItemCommandHandler = hideItemCommandHandler;
        _unhideItemCommandHandler = unhideItemCommandHandler;
        _sidebarViewModel = sidebarViewModel;
        _updatePosterThumbnailCommandHandler = updatePosterThumbnailCommandHandler;
        _clipViewerService = clipViewerService;
        _logger = logger;
        _settings = settings;
        _postHogService = postHogService;
        _exportPdfReportService = exportPdfReportService;

        // Initial value from settings; later changes arrive through
        // EditReadyIntegrationEnabledChangedMessage.
        IsEditReadyIntegrationEnabled = _settings.IsEditReadyIntegrationEnabled;
        
        _messenger.Register<EditReadyIntegrationEnabledChangedMessage>(this);
        _messenger.Register<ItemViewModelPropertiesChangedMessage>(this);
    }
    
    public void Refresh(IEnumerable<ItemViewModel>? itemViewModels, Option<int> posterThumbnailIndexOption, bool showReprocessAction = false)
    {
        // ToList copies the sequence so later changes to the caller's source do not reach the
        // menu; null becomes an empty list.
        _itemViewModels = itemViewModels?.ToList() ?? [];

        var selectedListItem = _sidebarViewModel.SelectedListItem;

        _collection = selectedListItem as CollectionViewModel;
        _hiddenScope = selectedListItem is MediaFilterViewModel { FilterValue: MediaFilterType.HIDDEN } hidden ? hidden : null;
        
        // Reprocess stays hidden while viewing hidden items, whatever the caller asks for.
        ShowReprocessAction = !IsViewingHidden && showReprocessAction;

        _posterThumbnailIndexOption = posterThumbnailIndexOption;

        // These properties are computed with no backing field, so their change notifications and
        // the CanExecute of commands that read the collection, hidden scope or selection are
        // raised here by hand.
        OnPropertyChanged(nameof(IsViewingCollection));
        OnPropertyChanged(nameof(IsViewingHidden));
        OnPropertyChanged(nameof(RemoveFromCollectionText));
        UpdatePosterThumbnailCommand.NotifyCanExecuteChanged();
        AddToNewCollectionCommand.NotifyCanExecuteChanged();
        RemoveFromCollectionCommand.NotifyCanExecuteChanged();
        UnhideCommand.NotifyCanExecuteChanged();

        // Empty selection clears all three flags so no stale state from a previous menu remains.
        if (_itemViewModels.Count == 0)
        {
            MultipleItemViewModelsSelected = false;
            IsAnyOfSelectedItemViewModelHasExtractedThumbnail = false;
            IsAnyOfSelectedItemViewModelOnline = false;
            
            return;
        }

        MultipleItemViewModelsSelected = _itemViewModels.Count > 1;

        IsAnyOfSelectedItemViewModelHasExtractedThumbnail = _itemViewModels.Any(itemViewModel => itemViewModel.IsThumbnailImageExtracted);

        IsAnyOfSelectedItemViewModelOnline = _itemViewModels.Any(itemViewModel => itemViewModel.IsOnline);
    }

    private bool CanRemoveFromCollection()
    {
        return IsViewingCollection && _collection is { IsLoading: false, IsEditing: false } && _itemViewModels.Count > 0;
    }

    [RelayCommand(CanExecute = nameof(CanRemoveFromCollection))]
    private async Task RemoveFromCollectionAsync()
    {
        // Re-checked at run time and the collection captured in a local, since the field can
        // change across the await below.
        if (!CanRemoveFromCollection() || _collection is not { } collection)
        {
            return;
        }

        // Distinct drops duplicate ids, e.g. the same clip selected twice yields one id.
        var itemIds = _itemViewModels.Select(item => item.Id).Distinct().ToList();
        var removed = await _sidebarViewModel.CollectionsViewModel.RemoveItemsFromCollectionAsync(collection, itemIds);

        // After the await the user may have moved elsewhere; the selection is re-sent only if the
        // same collection is still selected.
        if (removed && _sidebarViewModel.SelectedListItem == collection)
        {
            _messenger.Send(new SelectedSidebarListItemChangedMessage(collection));
        }
    }
    
    private bool CanAddToNewCollection()
    {
        return _itemViewModels.Count > 0;
    }

    [RelayCommand(CanExecute = nameof(CanAddToNewCollection))]
    private void AddToNewCollection()
    {
        var itemIds = _itemViewModels.Select(item => item.Id).Distinct().ToList();

        if (itemIds.Count == 0)
        {
            return;
        }

        // Close the menu first, then open the editor on the next UI frame.
        // Opening a popup synchronously inside the menu item's click handler breaks
        // dismissal: Avalonia re-focuses the menu container as the menu closes,
        // which fires LostFocus on the new popup and closes it immediately.
        Dispatcher.UIThread.Post(() => _sidebarViewModel.CollectionsViewModel.AddCollectionFromItems(itemIds), DispatcherPriority.Background);
    }

    [RelayCommand(CanExecute = nameof(_canOpenInExplorer))]
    private void OpenInExplorer()
    {
        // The metric is sent on every click, before the empty-selection check.
        _postHogService.SendThumbnailMetric("open_in_explorer_click");

        if (_itemViewModels.Count == 0)
        {
            return;
        }

        // Offline items and null or empty paths are dropped, then paths are grouped by folder;
        // e.g. C:\a\1.mp4, C:\a\2.mp4 and D:\b\3.mp4 give two groups and two file-browser calls. A
        // path with no parent folder groups under itself.
        var pathsByDirectory = _itemViewModels
            .Where(itemViewModel => itemViewModel.IsOnline)
            .Select(itemViewModel => itemViewModel.PlatformPath?.Value)
            .Cast<string>()
            .Where(path => !string.IsNullOrEmpty(path))
            .GroupBy(path => Path.GetDirectoryName(path) ?? path)
            .ToList();

        if (pathsByDirectory.Count == 0)
        {
            return;
        }

        // Runs on a thread-pool thread and is not awaited, so the menu returns at once and
        // exceptions here are not observed.
        _ = Task.Run(() =>
        {
            foreach (var directoryPaths in pathsByDirectory)
            {
                FileFolderHelper.ShowItemsInNativeFileBrowser(directoryPaths.ToArray());
            }
        });
    }

    private bool _canEditReadyIntegrationAdd
    {
        get
        {
            return false;
        }
    }
    
    [RelayCommand(CanExecute = nameof(_canEditReadyIntegrationAdd))]
    private async Task EditReadyIntegrationAddAsync()
    {
    }

    [RelayCommand(CanExecute = nameof(_canReprocess))]
    private async Task ReprocessAsync()
    {
        // Offline items trigger an alert, but reprocessing still continues for the online ones.
        if (_itemViewModels.Any(itemViewModel => !itemViewModel.IsOnline))
        {
            await AlertDialog.Create(Localized.WebAppContextMenuReprocessAlertTitle,
                    Localized.WebAppContextMenuReprocessAlertDescription)
                .WithPrimaryButton(Localized.ButtonOk)
                .ShowDialog<bool>();
        }

        // Grouped by storage because each ReprocessItemsCommand carries a single storage model
        // with its items.
        var itemViewModelsGroupedByStorage = _itemViewModels
            .Where(itemViewModel => itemViewModel.IsOnline)
            .GroupBy(itemViewModel => itemViewModel.StorageItem.StorageId)
            .Select(group => (
                StorageId: group.Key,
                ItemModels: group.Select(itemViewModel => itemViewModel.ItemModel)
            ));

        foreach (var (storageId, itemModels) in itemViewModelsGroupedByStorage)
        {
            // The storage is resolved through a messenger request; groups whose storage is not
            // found are skipped silently.
            var response = _messenger.Send(new StorageByIdRequestMessage(storageId)).Response;

            if (response is not Some<StorageViewModel> { Value: var storageViewModel })
            {
                continue;
            }

            // The spread materializes the lazy group into the array the command takes.
            await _reprocessItemsCommandHandler.Handle(new ReprocessItemsCommand(storageViewModel.StorageModel, [.. itemModels]));
        }
    }

    [RelayCommand]
    private async Task HideFromLibraryAsync()
    {
        if (_itemViewModels.Count == 0)
        {
            return;
        }
        
        // May be null when the app has no classic desktop lifetime.
        var owner = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        // Counts distinct ids so duplicates do not inflate the text; a count of one uses the
        // singular message with the first item's name.
        var itemCount = _itemViewModels.Select(item => item.ItemModel.Id).Distinct().Count();
        // When the suppression setting is on the dialog is skipped entirely; the callback lets the
        // dialog switch that setting on.
        var confirmed = _settings.SuppressHideClipConfirmation || await RemovalConfirmation.ShowAsync(
            Localized.HideClipConfirmationTitle,
            itemCount == 1
                ? string.Format(Localized.HideClipConfirmationDescription, _itemViewModels[0].Name)
                : string.Format(Localized.HideClipsConfirmationDescription, itemCount, "items"),
            () =>_settings.SetSuppressHideClipConfirmation(true),
            owner,
            Localized.ConfirmationHide);

        if (!confirmed)
        {
            return;
        }

        try
        {
            // Hidden one at a time; an exception stops the loop, leaving earlier items hidden and
            // later ones not.
            foreach (var itemId in _itemViewModels.Select(item => item.ItemModel.Id).Distinct())
            {
                await _hideItemCommandHandler.Handle(new HideItemCommand(itemId));
            }
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Failed to hide clips from library");
            
            await AlertDialog.Create(Localized.HideClipErrorTitle, Localized.HideClipErrorDescription)
                .WithPrimaryButton(Localized.ButtonOk)
                .ShowDialog<bool>(owner);
        }
        finally
        {
            // Runs even after a failure so listeners re-read the current sidebar selection and
            // reflect whatever was hidden.
            if (_sidebarViewModel.SelectedListItem is { } sidebarListItem)
            {
                _messenger.Send(new SelectedSidebarListItemChangedMessage(sidebarListItem));
            }
        }
    }

    private bool CanUnhide()
    {
        // The sidebar must still hold the exact hidden-filter object captured at Refresh, and at
        // least one selected item must be hidden.
        return IsViewingHidden
            && _sidebarViewModel.SelectedListItem == _hiddenScope
            && _itemViewModels.Any(item => item.ItemModel.IsHidden);
    }

    [RelayCommand(CanExecute = nameof(CanUnhide))]
    private async Task UnhideAsync()
    {
        if (!CanUnhide() || _hiddenScope is not { } scope)
        {
            return;
        }

        // Only items currently marked hidden are sent, deduplicated by id.
        var itemIds = _itemViewModels.Where(item => item.ItemModel.IsHidden)
            .Select(item => item.Id)
            .Distinct()
            .ToArray();

        try
        {
            foreach (var itemId in itemIds)
            {
                await _unhideItemCommandHandler.Handle(new UnhideItemCommand(itemId));
            }
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Failed to unhide the selected items");

            var errorOwner = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
            await AlertDialog.Create(Localized.UnhideItemErrorTitle, Localized.UnhideItemErrorDescription)
                .WithPrimaryButton(Localized.ButtonOk)
                .ShowDialog<bool>(errorOwner);
        }
        finally
        {
            // Re-sent only if the user is still on the hidden scope captured before the awaits.
            if (_sidebarViewModel.SelectedListItem == scope)
            {
                _messenger.Send(new SelectedSidebarListItemChangedMessage(scope));
            }
        }
    }
    
    public void ResetCloseReason()
    {
        CloseReason = ClipViewerContextMenuCloseReason.Dismissed;
    }
    
    [RelayCommand(CanExecute = nameof(_canUpdatePosterThumbnail))]
    private async Task UpdatePosterThumbnailAsync()
    {
        // Same single-item and index checks as the CanExecute, repeated here to pull out the index
        // value.
        if (_itemViewModels is { Count: 1 } singleSelection && _posterThumbnailIndexOption is Some<int> { Value: var posterThumbnailIndex })
        {
            var itemViewModel = singleSelection[0];
            
            // Set before the handler runs, so it stays set even if the update fails.
            CloseReason = ClipViewerContextMenuCloseReason.PosterThumbnailUpdate;

            try
            {
                await _updatePosterThumbnailCommandHandler.Handle(new UpdatePosterThumbnailCommand(itemViewModel.ItemModel, posterThumbnailIndex));

                // Applies the new index to view models matching the item id by replacing their
                // ItemModel with a record copy.
                await _clipViewerService.UpdateItemViewModelsAsync(itemViewModel.ItemModel.Id, viewModel =>
                {
                    viewModel.ItemModel = viewModel.ItemModel with
                    {
                        PosterThumbnailIndex = posterThumbnailIndex
                    };
                }, true);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Error updating poster thumbnail index for item {ItemId}", itemViewModel.ItemModel.Id);
            }
        }
    }

    /// <summary>
    /// Requires a collection with a non-null Id, not just a collection object.
    /// </summary>
    public bool IsViewingCollection => _collection?.Id is not null;
    public bool IsViewingHidden => _hiddenScope is not null;
    /// <summary>
    /// With no collection the name formats as an empty string.
    /// </summary>
    public string RemoveFromCollectionText =>
        string.Format(Localized.WebAppContextMenuRemoveFromCollection, _collection?.Name);

    [RelayCommand]
    private Task ExportPdfReportAsync()
    {
        // Storages are requested through the messenger for the current sidebar selection and
        // passed along with a copy of the selected items.
        var storageViewModels = _messenger.Send(new AssociatedStoragesForSelectedListItemRequestMessage()).Response.ToList();

        return _exportPdfReportService.ShowAsync(storageViewModels, _itemViewModels.ToList());
    }

    public string ShowInFileManagerText { get { return Localized.WebAppContextMenuShowInExplorer; } }

    /// <summary>
    /// Recomputes the online flag from the current selection without a new Refresh, which also
    /// re-evaluates the dependent commands.
    /// </summary>
    public void UpdateStorageState()
    {
        IsAnyOfSelectedItemViewModelOnline = _itemViewModels.Any(itemViewModel => itemViewModel.IsOnline);
        OnPropertyChanged(nameof(_canOpenInExplorer));
        OnPropertyChanged(nameof(_canEditReadyIntegrationAdd));
    }

    public void Receive(EditReadyIntegrationEnabledChangedMessage message) => IsEditReadyIntegrationEnabled = message.Value;

    /// <summary>
    /// Ignores changes to items outside the selection; otherwise recomputes the thumbnail flag over
    /// the whole selection, since one item's change can flip the result.
    /// </summary>
    public void Receive(ItemViewModelPropertiesChangedMessage message)
    {
        var itemViewModel = message.Value;
        if (!_itemViewModels.Any(ivm => ivm == itemViewModel))
            return;

        IsAnyOfSelectedItemViewModelHasExtractedThumbnail = _itemViewModels.Any(ivm => ivm.IsThumbnailImageExtracted);
    }
}
