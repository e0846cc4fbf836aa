/*
 * Keeps an observable list of collection rows in step with the collection queries and commands.
 * InitializeAsync fills Collections from the query handler and DeinitializeAsync empties it. New
 * drafts, item drops, item removals, name saves and deletes each go through a handler before the
 * row is updated. Each CollectionViewModel is built by CreateCollectionViewModel and given
 * callbacks into this class, so every row acts through the same handlers and list. A row without
 * an Id is a draft that exists only here until ConfirmNameAsync creates it, and failures are
 * logged and, for saves, removals and deletes, also shown in an alert.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using BusinessLogic.Features.Collections;
using BusinessLogic.Features.Items;
using Domain.Constants;
using Domain.Models;
using Localization;
using Microsoft.Extensions.Logging;
using Settings;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.AlertDialog;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.AlertDialog.Types;
using FenleNex.Win.SharedDependencies.Utilities.CQRS;
using FenleNex.Win.SharedDependencies.Utilities.ExtensionMethods.EnumerableThings;
using FenleNex.Win.SharedDependencies.Utilities.Option;
using UI.Alerts;
using UI.Controls;
using UI.Messages.Sidebar;
using UI.ViewModels.Interfaces;

namespace UI.ViewModels;

public partial class CollectionsViewModel : ViewModelBase
{
    /// <summary>
    /// The handlers are injected once and kept; each change to a collection goes through one of
    /// them before the matching row is updated.
    /// </summary>
    private readonly IQueryHandler<GetAllCollectionsQuery, IEnumerable<CollectionModel>> _getAllCollectionsQueryHandler;
    private readonly ICommandHandler<CreateCollectionCommand, CollectionModel> _createCollectionCommandHandler;
    private readonly ICommandHandler<RenameCollectionCommand, CollectionModel> _renameCollectionCommandHandler;
    private readonly ICommandHandler<DeleteCollectionCommand> _deleteCollectionCommandHandler;
    private readonly ICommandHandler<AddItemsToCollectionCommand, CollectionModel> _addItemsToCollectionCommandHandler;
    private readonly ILogger<CollectionsViewModel> _logger;
    private readonly ISettings _settings;
    private readonly IQueryHandler<GetItemsByIdsQuery, IEnumerable<ItemModel>> _getItemsByIdsQueryHandler;
    private readonly IExportPdfReportService _exportPdfReportService;
    private readonly ICommandHandler<RemoveItemsFromCollectionCommand, CollectionModel>
        _removeItemsFromCollectionCommandHandler;

    /// <summary>
    /// Backs the generated IsExpanded property; it starts true, and AddCollectionDraft sets it
    /// again so the list is expanded when a draft is added.
    /// </summary>
    [ObservableProperty]
    private bool _isExpanded;

    public CollectionsViewModel(
        IQueryHandler<GetAllCollectionsQuery, IEnumerable<CollectionModel>> getAllCollectionsQueryHandler,
        ICommandHandler<CreateCollectionCommand, CollectionModel> createCollectionCommandHandler,
        ICommandHandler<RenameCollectionCommand, CollectionModel> renameCollectionCommandHandler,
        ICommandHandler<DeleteCollectionCommand> deleteCollectionCommandHandler,
        ICommandHandler<AddItemsToCollectionCommand, CollectionModel> addItemsToCollectionCommandHandler,
        ILogger<CollectionsViewModel> logger, ISettings settings,
        IQueryHandler<GetItemsByIdsQuery, IEnumerable<ItemModel>> getItemsByIdsQueryHandler,
        IExportPdfReportService exportPdfReportService,
        ICommandHandler<RemoveItemsFromCollectionCommand, CollectionModel> removeItemsFromCollectionCommandHandler)
    {
        _getAllCollectionsQueryHandler = getAllCollectionsQueryHandler;
        _createCollectionCommandHandler = createCollectionCommandHandler;
        _renameCollectionCommandHandler = renameCollectionCommandHandler;
        _deleteCollectionCommandHandler = deleteCollectionCommandHandler;
        _addItemsToCollectionCommandHandler = addItemsToCollectionCommandHandler;
        _logger = logger;
        _settings = settings;
        _getItemsByIdsQueryHandler = getItemsByIdsQueryHandler;
        _exportPdfReportService = exportPdfReportService;
        _removeItemsFromCollectionCommandHandler = removeItemsFromCollectionCommandHandler;
        // Assigning the field rather than the property sets the starting value without raising a
        // change notification.
        _isExpanded = true;
        Collections = [];
    }

    public ObservableCollection<CollectionViewModel> Collections { get; }

    /// <summary>
    /// Loads the saved collections and appends them as rows that are not in edit mode. A null
    /// result leaves the list as it is, and any exception is logged rather than rethrown, so a
    /// failed load just shows no saved collections.
    /// </summary>
    public async Task InitializeAsync()
    {
        try
        {
            var collectionModels = await _getAllCollectionsQueryHandler.Handle(new GetAllCollectionsQuery());

            if (collectionModels == null)
            {
                return;
            }

            // Collections is observable, so rows are added on the UI thread even if the handler
            // resumed on another thread.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Rows are appended without clearing the list first; DeinitializeAsync is what
                // empties it.
                foreach (var collectionModel in collectionModels)
                {
                    Collections.Add(CreateCollectionViewModel(
                        collectionModel.Id,
                        collectionModel.Name,
                        false,
                        collectionModel.ItemIds));
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load collections");
        }
    }

    public Task DeinitializeAsync()
    {
        Collections.Clear();
        return Task.CompletedTask;
    }

    [RelayCommand]
    private void AddCollectionItem()
    {
        AddCollectionDraft(Array.Empty<ItemId>());
    }

    /// <summary>
    /// Distinct drops repeated ids before the draft is made, so ids [a, b, a] give a draft holding
    /// [a, b]; an empty input adds no draft at all.
    /// </summary>
    public void AddCollectionFromItems(IEnumerable<ItemId> itemIds)
    {
        var itemIdList = itemIds.Distinct().ToList();

        if (itemIdList.Count > 0)
        {
            AddCollectionDraft(itemIdList);
        }
    }

    /// <summary>
    /// A draft has no Id and an empty name and starts in edit mode; it is stored only once its name
    /// is confirmed in ConfirmNameAsync, which then adds these item ids.
    /// </summary>
    private void AddCollectionDraft(IReadOnlyList<ItemId> itemIds)
    {
        var collection = CreateCollectionViewModel(null, string.Empty, true, itemIds);
        IsExpanded = true;
        Collections.Add(collection);
    }

    [RelayCommand]
    private async Task AddItemsToCollectionAsync(CollapsibleListDrop drop)
    {
        // Only drops onto a row that already has an Id reach the handler; drops onto a draft or
        // onto any other target are ignored.
        if (drop.Target is not CollectionViewModel { Id: { } collectionId } target)
        {
            return;
        }

        try
        {
            // The row is marked loading for the call, and the finally block clears it whether the
            // handler succeeds or throws; a failure here is only logged, with no alert.
            target.SetLoadingState(true);

            var collectionModel = await _addItemsToCollectionCommandHandler.Handle(
                new AddItemsToCollectionCommand(collectionId, drop.ItemIds));

            // The row takes the item ids returned by the handler rather than merging the dropped
            // ids itself.
            await Dispatcher.UIThread.InvokeAsync(() => target.SetItemIds(collectionModel.ItemIds));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to add items to collection {CollectionId}", target.Id);
        }
        finally
        {
            target.SetLoadingState(false);
        }
    }

    /// <summary>
    /// Returns true only when the handler ran and the row took its new item ids. Drafts, rows
    /// already loading and rows no longer in Collections return false without any call.
    /// </summary>
    public async Task<bool> RemoveItemsFromCollectionAsync(
        CollectionViewModel collection,
        IEnumerable<ItemId> itemIds)
    {
        if (collection.Id is not { } collectionId || collection.IsLoading || !Collections.Contains(collection))
        {
            return false;
        }

        // Only ids the row already holds are sent, and Intersect also drops repeats, so removing
        // [a, a, c] from a row holding [a, b] sends [a]; if nothing matches, false is returned and
        // no handler runs.
        var itemIdsToRemove = itemIds.Intersect(collection.ItemIds).ToList();

        if (itemIdsToRemove.Count == 0)
        {
            return false;
        }

        try
        {
            collection.SetLoadingState(true);

            var collectionModel = await _removeItemsFromCollectionCommandHandler.Handle(
                new RemoveItemsFromCollectionCommand(collectionId, itemIdsToRemove));

            collection.SetItemIds(collectionModel.ItemIds);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to remove items from collection {CollectionId}", collectionId);
            await ShowAlertAsync(
                Localized.CollectionRemoveItemsErrorAlertTitle,
                Localized.CollectionRemoveItemsErrorAlertDescription);
            return false;
        }
        finally
        {
            collection.SetLoadingState(false);
        }
    }

    /// <summary>
    /// Passes the row callbacks for closing, saving its name, deleting and PDF export, all pointing
    /// back into this class.
    /// </summary>
    private CollectionViewModel CreateCollectionViewModel(
        CollectionId? id,
        string name,
        bool startEditing,
        IEnumerable<ItemId> itemIds)
    {
        var collection = new CollectionViewModel(
            id,
            name,
            startEditing,
            RemoveCollection,
            ConfirmNameAsync,
            DeleteCollectionAsync,
            ExportCollectionPdfReportAsync);
        collection.SetItemIds(itemIds);
        return collection;
    }

    /// <summary>
    /// Builds a report from the row's visible items, with one entry per item and storage pair whose
    /// storage can be found. Hidden items and storages that cannot be found are left out, and if no
    /// entry remains no report is shown.
    /// </summary>
    private async Task ExportCollectionPdfReportAsync(CollectionViewModel collection)
    {
        try
        {
            var items = await _getItemsByIdsQueryHandler.Handle(new GetItemsByIdsQuery(collection.ItemIds));

            if (items == null)
            {
                return;
            }

            var visibleItems = items.Where(item => !item.IsHidden).ToList();
            var storages = new Dictionary<StorageId, StorageViewModel>();

            // Each distinct storage id is requested once through the messenger, and only replies
            // matching Some add a storage to the map.
            foreach (var storageId in visibleItems
                .SelectMany(item => item.StorageItems)
                .Select(item => item.StorageId)
                .Distinct())
            {
                if (WeakReferenceMessenger.Default
                    .Send(new StorageByIdRequestMessage(storageId)).Response is Some<StorageViewModel>(var storage))
                {
                    storages[storageId] = storage;
                }
            }

            var pdfItems = new List<ItemViewModel>();

            // An item stored in storages A and B where only A was found gives one entry; if both
            // were found it gives two.
            foreach (var item in visibleItems)
            {
                foreach (var storageItem in item.StorageItems.Where(item => storages.ContainsKey(item.StorageId)))
                {
                    pdfItems.Add(new(item, new(storageItem), AppInfo.ThumbnailsFolderPath));
                }
            }

            if (pdfItems.Count > 0)
            {
                // Only the storages that were found are passed along with the entries.
                await _exportPdfReportService.ShowAsync(storages.Values.ToList(), pdfItems);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to export collection {CollectionId} as PDF", collection.Id);
        }
    }

    /// <summary>
    /// The removal message is sent only when the row was really in the list, so a second call for
    /// the same row sends nothing.
    /// </summary>
    private void RemoveCollection(CollectionViewModel collection)
    {
        if (Collections.Remove(collection))
        {
            WeakReferenceMessenger.Default.Send(new CollectionItemRemovedMessage(collection));
        }
    }

    /// <summary>
    /// Saves the name typed into a row and returns whether it succeeded. A row with an Id is
    /// renamed; a draft is created, given its pending item ids, and only then receives its new Id.
    /// </summary>
    private async Task<bool> ConfirmNameAsync(CollectionViewModel collection, string name)
    {
        try
        {
            CollectionModel collectionModel;

            if (collection.Id is { } collectionId)
            {
                collectionModel = await _renameCollectionCommandHandler.Handle(new RenameCollectionCommand(collectionId, name));
            }
            else
            {
                collectionModel = await _createCollectionCommandHandler.Handle(new CreateCollectionCommand(name));

                if (collection.ItemIds.Count > 0)
                {
                    var createdCollectionId = collectionModel.Id;

                    // If adding the items fails, the collection just created is deleted again and
                    // the error is rethrown, so the save fails without leaving a stored collection
                    // lacking its items.
                    try
                    {
                        collectionModel = await _addItemsToCollectionCommandHandler.Handle(
                            new AddItemsToCollectionCommand(createdCollectionId, collection.ItemIds));
                    }
                    catch
                    {
                        await _deleteCollectionCommandHandler.Handle(new DeleteCollectionCommand(createdCollectionId));
                        throw;
                    }
                }

                // The Id is assigned last, so the row is still a draft if any earlier step throws.
                collection.AssignId(collectionModel.Id);
            }

            collection.SetItemIds(collectionModel.ItemIds);
            return true;
        }
        catch (ArgumentException)
        {
            // Any ArgumentException from the rename, create or add handlers is reported as a name
            // already in use, with the name filled into the message.
            await ShowAlertAsync(
                Localized.CollectionNameAlreadyExistsAlertTitle,
                string.Format(Localized.CollectionNameAlreadyExistsAlertDescription, name));
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save collection {CollectionName}", name);
            await ShowAlertAsync(
                Localized.CollectionSaveErrorAlertTitle,
                Localized.CollectionSaveErrorAlertDescription);
            return false;
        }
    }

    /// <summary>
    /// A draft has nothing stored, so it is removed at once, with no confirmation and no handler
    /// call.
    /// </summary>
    private async Task DeleteCollectionAsync(CollectionViewModel collection)
    {
        if (collection.Id is not { } collectionId)
        {
            await Dispatcher.UIThread.InvokeAsync(() => RemoveCollection(collection));
            return;
        }

        try
        {
            // The confirmation is shown unless suppressed in settings; the callback passed in
            // turns suppression on, and a false result cancels the delete.
            if (!_settings.SuppressRemoveCollectionConfirmation)
            {
                var mainWindow = (Avalonia.Application.Current?.ApplicationLifetime
                    as IClassicDesktopStyleApplicationLifetime)?.MainWindow;

                if (!await RemovalConfirmation.ShowAsync(
                        Localized.RemoveCollectionConfirmationTitle,
                        string.Format(Localized.RemoveCollectionConfirmationDescription, collection.Name),
                        () => _settings.SetSuppressRemoveCollectionConfirmation(true),
                        mainWindow))
                {
                    return;
                }
            }

            // The row is removed only after the handler succeeds; if it throws, the row stays and
            // an alert is shown.
            await _deleteCollectionCommandHandler.Handle(new DeleteCollectionCommand(collectionId));
            await Dispatcher.UIThread.InvokeAsync(() => RemoveCollection(collection));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete collection {CollectionId}", collection.Id);
            await ShowAlertAsync(
                Localized.CollectionDeleteErrorAlertTitle,
                Localized.CollectionDeleteErrorAlertDescription);
        }
    }

    /// <summary>
    /// The alert is owned by the main window when the app runs with a classic desktop lifetime;
    /// otherwise a null owner is passed.
    /// </summary>
    private static async Task ShowAlertAsync(string title, string description)
    {
        Window? mainWindow = null;

        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            mainWindow = desktop.MainWindow;
        }

        await AlertDialog.Create(title, description)
            .WithButtonWithReturnValue(AlertButtonStyle.Secondary, Localized.CollectionAlertOK, true)
            .ShowDialog<bool>(mainWindow);
    }
}
