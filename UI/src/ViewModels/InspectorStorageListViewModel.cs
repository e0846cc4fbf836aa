/*
 * Builds the inspector's storage rows for the current item selection by matching each item's
 * storage entries against the known storages. SetStoragesForItems keeps the selection, rebuilds
 * InspectorStorageViewModels and then calls UpdateCurrentLocation, which reads that kept selection
 * and the storage list's selected storage to flag one row as current. UpdateStorage later recolors
 * the rows of a storage whose online state changed. For a single-item selection each row gets a
 * callback that resolves the storage root and opens the item's path in the native file browser,
 * logging any failure.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Domain.Models;
using Domain.Types;
using Avalonia.Media;
using UI.Helpers;
using UI.ViewModels.WebApp.Models;
using BusinessLogic.Interfaces;
using FenleNex.Win.SharedDependencies.Utilities.CQRS;
using BusinessLogic.Features.Storages;
using FenleNex.Win.SharedDependencies.Utilities.FileSystem;
using FenleNex.Win.SharedDependencies.Utilities.Option;
using Microsoft.Extensions.Logging;

namespace UI.ViewModels;

/// <summary>
/// Represents a list of storages for a selected item for the inspector
/// </summary>
public partial class InspectorStorageListViewModel : ViewModelBase
{
    /// <summary>
    /// Optional; when null, rows get no reveal callback and RevealInFileManagerAsync returns at
    /// once.
    /// </summary>
    private readonly IQueryHandler<GetStorageRootCommand, Option<StorageRoot>>? _getStorageRoot;
    private readonly ILogger<InspectorViewModel>? _logger;
    private readonly StorageListViewModel _storageListViewModel;
    private readonly IPostHogService _postHogService;
    /// <summary>
    /// Selection last passed to SetStoragesForItems; UpdateCurrentLocation and UpdateStorage read
    /// it, so they act on that selection until it is set again.
    /// </summary>
    private ObservableCollection<ItemViewModel>? _itemViewModels;

    [ObservableProperty]
    private ObservableCollection<InspectorStorageViewModel>? _inspectorStorageViewModels;

    public InspectorStorageListViewModel(
        StorageListViewModel storageListViewModel,
        IPostHogService postHogService,
        IQueryHandler<GetStorageRootCommand, Option<StorageRoot>>? getStorageRoot = null,
        ILogger<InspectorViewModel>? logger = null)
    {
        _getStorageRoot = getStorageRoot;
        _logger = logger;
        _storageListViewModel = storageListViewModel;
        _postHogService = postHogService;
    }

    public void SetStoragesForItems(ObservableCollection<ItemViewModel>? itemViewModels)
    {
        _itemViewModels = itemViewModels;

        // Empty selection, or a first item with no storage entries, or no known storages, all
        // clear the list to empty rather than null. Only the first item's StorageItems is checked
        // here; for the rest of the selection a missing list counts as empty.
        if (_itemViewModels is not { Count: > 0 } ||
           _itemViewModels[0].ItemModel.StorageItems == null ||
           _storageListViewModel.Storages == null)
        {
            InspectorStorageViewModels = new ObservableCollection<InspectorStorageViewModel>();
            return;
        }

        var inspectorStorageViewModels = new ObservableCollection<InspectorStorageViewModel>();
        var isSingleItemSelection = _itemViewModels.Count == 1;
        var singleItem = isSingleItemSelection ? _itemViewModels[0] : null;

        // One item keeps its entries as they are, so one storage can give several rows with
        // different paths; several items are merged to the first entry per StorageId, e.g. items A
        // and B both on storage 3 give a single storage-3 row.
        var storageItemModelsToAdd = isSingleItemSelection
            ? _itemViewModels[0].ItemModel.StorageItems!
            : _itemViewModels.SelectMany(itemViewModel => itemViewModel.ItemModel.StorageItems ?? Enumerable.Empty<StorageItemModel>())
                                          .GroupBy(storageItemModel => storageItemModel.StorageId)
                                          .Select(group => group.First());

        foreach (var storageItemModel in storageItemModelsToAdd)
        {
            // An entry whose storage is not in the known list is skipped, so there can be fewer
            // rows than entries.
            var storageViewModel = _storageListViewModel
                .Storages
                .FirstOrDefault(svm => svm.Id == storageItemModel.StorageId);

            if (storageViewModel is null)
                continue;

            bool isMissing = storageItemModel.FileState == FileState.MISSING;

            // The reveal lambda below captures this entry so each row's callback opens its own
            // occurrence.
            var occurrence = storageItemModel;

            // Path, tooltip and navigation identifier are filled only for a single item, since a
            // merged row stands for items whose paths may differ; the label falls back from
            // DisplayLabel to Name to empty, and the reveal callback also needs the root handler.
            inspectorStorageViewModels.Add(
                new InspectorStorageViewModel(
                    storageViewModel.DisplayLabel ?? storageViewModel.Name ?? string.Empty,
                    isSingleItemSelection ? storageItemModel.NormalizedItemPath.ToString() : string.Empty,
                    storageViewModel.IconForegroundBrush,
                    storageViewModel.TextForegroundBrush,
                    storageItemModel.StorageId,
                    isMissing,
                    _postHogService,
                    isSingleItemSelection ? storageItemModel.NormalizedItemPath.ToString() : null,
                    isSingleItemSelection
                        ? WebAppItemIdentifier.New(_itemViewModels[0].Id, storageItemModel.StorageId, storageItemModel.NormalizedItemPath)
                        : null,
                    storageViewModel.IsOnline,
                    singleItem is not null && _getStorageRoot is not null
                        ? () => RevealInFileManagerAsync(singleItem, storageViewModel, occurrence)
                        : null));
        }

        // The whole collection is replaced; fresh rows start with IsCurrent false, so
        // UpdateCurrentLocation must run after it.
        InspectorStorageViewModels = inspectorStorageViewModels;
        UpdateCurrentLocation();
    }

    /// <summary>
    /// Resolves the storage's root, builds the platform path for this occurrence and opens it only
    /// if a file or folder exists there; a missing root or a path that does not exist ends without
    /// any message.
    /// </summary>
    private async Task RevealInFileManagerAsync(
        ItemViewModel item,
        StorageViewModel storage,
        StorageItemModel occurrence)
    {
        if (_getStorageRoot is null)
        {
            return;
        }

        try
        {
            var result = await _getStorageRoot
                .Handle(new GetStorageRootCommand(storage.Identifier), CancellationToken.None);

            if (result is not Some<StorageRoot>(var storageRoot))
            {
                return;
            }

            var platformPath = item.ItemModel.CreateBrowsablePlatformPath(storageRoot, occurrence);
            var fileExists = File.Exists(platformPath);
            var folderExists = Directory.Exists(platformPath);

            if (!fileExists && !folderExists)
            {
                return;
            }

            // The native file browser call runs on a thread-pool thread so the UI thread is not
            // held while it opens.
            await Task.Run(() => FileFolderHelper.ShowItemsInNativeFileBrowser([platformPath.Value]));
        }
        catch (Exception ex)
        {
            // Any exception, from the handler, the path checks or the file browser, is logged and
            // swallowed, so the awaiting command completes normally.
            _logger?.LogError(ex, "Failed to show the Inspector occurrence in the file manager");
        }
    }

    /// <summary>
    /// Updates the current location based on the selected item and storage.
    /// A location is only marked as current if more than one storage is present for this item.
    /// </summary>
    public void UpdateCurrentLocation()
    {
        if (InspectorStorageViewModels is null)
        {
            return;
        }

        // Only a single-item selection can mark a row as current; with none or several items every
        // row ends up false.
        var singleItem = _itemViewModels is { Count: 1 } ? _itemViewModels[0] : null;
        var selectedStorage = _storageListViewModel.SelectedStorage;
        var hasMultipleStorages = InspectorStorageViewModels.Count > 1;

        foreach (var vm in InspectorStorageViewModels)
        {
            // A row is current only when it matches both the selected storage and the item's own
            // storage and path, e.g. an item on storages 1 and 2 with storage 2 selected and its
            // StorageId 2 marks the storage-2 row whose ItemPath is the item's path; with one row
            // nothing is marked.
            vm.IsCurrent = hasMultipleStorages
                && singleItem is not null
                && selectedStorage is not null
                && vm.StorageId == selectedStorage.Id
                && vm.StorageId == singleItem.StorageId
                && vm.ItemPath == $"{singleItem.NormalizedItemPath}";
        }
    }

    public void UpdateStorage(StorageId storageId, bool isOnline)
    {
        // Same conditions as SetStoragesForItems plus existing rows; when no list was built
        // nothing is updated.
        if (_itemViewModels is not { Count: > 0 } ||
           _itemViewModels[0].ItemModel.StorageItems == null ||
           _storageListViewModel.Storages == null ||
           InspectorStorageViewModels == null)
        {
            return;
        }

        // Every row for this storage changes, which for a single item can be several rows; brushes
        // come from UIDefines rather than from the storage's own view model.
        foreach (var inspectorStorageViewModel in InspectorStorageViewModels.Where(inspectorStorageViewModel => inspectorStorageViewModel.StorageId == storageId))
        {
            inspectorStorageViewModel.IsOnline = isOnline;
            inspectorStorageViewModel.SetIconColor(UIDefines.GetIconForegroundBrush(isOnline), UIDefines.GetTextForegroundBrush(isOnline));
        }
    }
}
