/*
 * Drives the inspector panel. It owns four child view models and listens on the default
 * weak-reference messenger for selection, sidebar and item-property messages. A selection change
 * replaces ItemViewModels, using null when nothing is selected, and then pushes that collection to
 * each child through RefreshSections. A repeated single-item selection flagged to preserve the
 * inspector only swaps the item and recomputes the storage location. Property changes to a
 * selected item re-run the full refresh, and sidebar changes only recompute the location.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using BusinessLogic.Features.Metadata;
using BusinessLogic.Features.Storages;
using BusinessLogic.Features.Tags;
using BusinessLogic.Interfaces;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using FenleNex.Win.SharedDependencies.Utilities.CQRS;
using FenleNex.Win.SharedDependencies.Utilities.Option;
using Domain.Models;
using Localization;
using UI.Helpers;
using UI.Messages.Items;
using UI.Messages.Sidebar;
using UI.ViewModels.Interfaces;

namespace UI.ViewModels;

public partial class InspectorViewModel : ViewModelBase, IRecipient<SelectedItemViewModelsChangedMessage>,
    IRecipient<SelectedSidebarListItemChangedMessage>, IRecipient<ItemViewModelPropertiesChangedMessage>
{
    private readonly IPostHogService _postHogService;

    /// <summary>
    /// Null means nothing is selected; Receive never stores an empty collection here, so HasNoItems
    /// and HasItems stay opposites. Assigning a new collection also raises change notifications for
    /// the derived flags and the title.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNoItems))]
    [NotifyPropertyChangedFor(nameof(HasItems))]
    [NotifyPropertyChangedFor(nameof(HasSingleItem))]
    [NotifyPropertyChangedFor(nameof(HasMultipleItems))]
    [NotifyPropertyChangedFor(nameof(SelectedItemsTitle))]
    private ObservableCollection<ItemViewModel>? _itemViewModels;

    public InspectorTagsViewModel InspectorTagsViewModel { get; }
    public InspectorStorageListViewModel InspectorStorageListViewModel { get; }
    public InspectorThumbnailViewModel InspectorThumbnailViewModel { get; }
    public InspectorEditableMetadataFieldValuesViewModel InspectorEditableMetadataFieldValuesViewModel { get; }
    public bool HasNoItems => ItemViewModels == null;
    public bool HasItems => ItemViewModels?.Count > 0;
    public bool HasSingleItem => ItemViewModels?.Count == 1;
    public bool HasMultipleItems => ItemViewModels?.Count > 1;
    /// <summary>
    /// A single item yields its name, and three items yield the localized format string filled with
    /// 3. Null gives a null title.
    /// </summary>
    public string? SelectedItemsTitle =>
        ItemViewModels?.Count switch
        {
            null or < 1 => null,
            1 => ItemViewModels[0].Name,
            _ => string.Format(Localized.InspectorItemsSelected, ItemViewModels.Count)
        };
    public SolidColorBrush MetadataFieldIconSolidColorBrush => UIDefines.Neutral300SolidColorBrush;

    public InspectorViewModel(
        StorageListViewModel storageListViewModel,
        IPostHogService postHogService,
        ICommandHandler<AddOrUpdateItemTagsCommand, IEnumerable<ItemTagModel>> addOrUpdateItemTagsCommandHandler,
        ICommandHandler<DeleteItemTagsCommand> deleteItemTagsCommandHandler,
        ICommandHandler<AddOrUpdateMetadataFieldValuesCommand, IEnumerable<MetadataFieldValueModel>>
            addOrUpdateMetadataFieldValuesCommandHandler,
        ICommandHandler<DeleteMetadataFieldValuesCommand> deleteMetadataFieldValuesCommandHandler,
        IClipViewerService clipViewerService,
        IQueryHandler<GetStorageRootCommand, Option<StorageRoot>>? getStorageRoot = null,
        ILogger<InspectorViewModel>? logger = null)
    {
        _postHogService = postHogService;

        // The children start empty and only receive items when RefreshSections passes them the
        // shared ItemViewModels reference.
        InspectorThumbnailViewModel = new InspectorThumbnailViewModel();
        InspectorStorageListViewModel = new InspectorStorageListViewModel(storageListViewModel, postHogService, getStorageRoot, logger);
        InspectorTagsViewModel = new InspectorTagsViewModel(
            addOrUpdateItemTagsCommandHandler,
            deleteItemTagsCommandHandler,
            clipViewerService);
        InspectorEditableMetadataFieldValuesViewModel = new InspectorEditableMetadataFieldValuesViewModel(
            addOrUpdateMetadataFieldValuesCommandHandler,
            deleteMetadataFieldValuesCommandHandler,
            clipViewerService);

        // Without these registrations no Receive method runs. Weak references mean the messenger
        // does not keep this view model alive.
        WeakReferenceMessenger.Default.Register<SelectedItemViewModelsChangedMessage>(this);
        WeakReferenceMessenger.Default.Register<SelectedSidebarListItemChangedMessage>(this);
        WeakReferenceMessenger.Default.Register<ItemViewModelPropertiesChangedMessage>(this);
    }

    public void Receive(SelectedItemViewModelsChangedMessage message)
    {
        // ToList builds a list once, so the count checks and indexing below work on one stable
        // sequence.
        var newItemViewModels = message.Value?.ToList();
        if (message.PreserveInspector &&
            ItemViewModels is { Count: 1 } &&
            newItemViewModels is { Count: 1 } &&
            ItemViewModels[0].Id == newItemViewModels[0].Id)
        {
            // Replacing the element raises a collection change, not a property change.
            // RefreshSections is skipped, so the tags, metadata and thumbnail children keep their
            // current state.
            ItemViewModels[0] = newItemViewModels[0];
            InspectorStorageListViewModel.UpdateCurrentLocation();
            return;
        }

        // An empty or null selection becomes null rather than an empty collection, which keeps
        // HasNoItems true for it.
        ItemViewModels = newItemViewModels is not null && newItemViewModels.Count > 0
            ? new ObservableCollection<ItemViewModel>(newItemViewModels)
            : null;
        RefreshSections();
    }

    public void Receive(SelectedSidebarListItemChangedMessage message)
        => InspectorStorageListViewModel.UpdateCurrentLocation();

    public void Receive(ItemViewModelPropertiesChangedMessage message)
    {
        // Items are matched by Id, so changes to items that are not selected are ignored.
        if (ItemViewModels?.FirstOrDefault(itemViewModel => itemViewModel.Id == message.Value.Id) is not null)
            RefreshSections();
    }

    /// <summary>
    /// The attribute generates MetaDataFieldValueClickedCommand for binding. For example, a field
    /// named Rating sends "Rating_metadata_field__clicked".
    /// </summary>
    [RelayCommand]
    public void MetaDataFieldValueClicked(string metadataField)
        => _postHogService.SendMetaDataMetric($"{metadataField}_metadata_field__clicked");

    private void RefreshSections()
    {
        // This is raised explicitly because item-property messages refresh without assigning a new
        // collection. In that case the generated setter, which only notifies on a changed
        // reference, would stay silent.
        OnPropertyChanged(nameof(ItemViewModels));
        // Every child receives the same collection reference, including null when nothing is
        // selected.
        InspectorStorageListViewModel.SetStoragesForItems(ItemViewModels);
        InspectorThumbnailViewModel.SetThumbnailsForItems(ItemViewModels);
        InspectorTagsViewModel.SetTagsForItems(ItemViewModels);
        InspectorEditableMetadataFieldValuesViewModel.SetMetadataFieldValuesForItems(ItemViewModels);
    }
}
