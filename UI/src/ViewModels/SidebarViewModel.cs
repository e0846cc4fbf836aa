/*
 * Keeps one selection across the sidebar's media filters, storages, collections and utilities,
 * using the weak-reference messenger. Selection messages go through HandleSelectionChange, which
 * clears the other lists, records SelectedListItem and sends a
 * SelectedSidebarListItemChangedMessage. Rename, remove and delete messages re-announce the
 * selection or fall back to the All Items filter. Request messages are answered from
 * SelectedListItem and the storage list. InitializeAsync loads storages and then collections
 * before the first filter is selected, and DeinitializeAsync tears them down in the same order.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Domain.Types;
using FenleNex.Win.SharedDependencies.Utilities.Option;
using UI.Messages.Sidebar;
using UI.Messages.Storages;
using UI.ViewModels.Interfaces;
using UI.ViewModels.WebApp.Models;

namespace UI.ViewModels;

public partial class SidebarViewModel : ViewModelBase,
    IRecipient<SelectedMediaFilterChangedMessage>,
    IRecipient<SelectedStorageChangedMessage>,
    IRecipient<NavigateToLocationMessage>,
    IRecipient<SelectedCollectionItemChangedMessage>,
    IRecipient<SelectedUtilityChangedMessage>,
    IRecipient<CollectionItemRenamedMessage>,
    IRecipient<CollectionItemRemovedMessage>,
    IRecipient<StorageDeletedMessage>,
    IRecipient<AssociatedStoragesForSelectedListItemRequestMessage>,
    IRecipient<StorageByIdRequestMessage>
{
    /// <summary>
    /// Becomes true only after every step of InitializeAsync has finished, and false again at the
    /// end of DeinitializeAsync.
    /// </summary>
    [ObservableProperty] private bool _isInitialized;

    public MediaFilterListViewModel MediaFilterListViewModel { get; }
    public StorageListViewModel StorageListViewModel { get; }
    public CollectionsViewModel CollectionsViewModel { get; }
    public UtilitiesViewModel UtilitiesViewModel { get; }

    public StorageViewModel? SelectedStorage => StorageListViewModel.SelectedStorage;
    public MediaFilterViewModel? SelectedMediaFilter => MediaFilterListViewModel.SelectedMediaFilter;
    /// <summary>
    /// Stays null until the first selection. Only a media filter, storage or collection item is
    /// ever assigned here, so a utility is never stored.
    /// </summary>
    public ISidebarListItem? SelectedListItem { get; private set; }

    public SidebarViewModel(MediaFilterListViewModel mediaFilterListViewModel, StorageListViewModel storageListViewModel,
        CollectionsViewModel collectionsViewModel, UtilitiesViewModel utilitiesViewModel)
    {
        MediaFilterListViewModel = mediaFilterListViewModel;
        StorageListViewModel = storageListViewModel;
        CollectionsViewModel = collectionsViewModel;
        UtilitiesViewModel = utilitiesViewModel;

        // The weak-reference messenger holds this recipient weakly, so these registrations do not
        // keep the view model alive.
        WeakReferenceMessenger.Default.Register<SelectedStorageChangedMessage>(this);
        WeakReferenceMessenger.Default.Register<NavigateToLocationMessage>(this);
        WeakReferenceMessenger.Default.Register<SelectedMediaFilterChangedMessage>(this);
        WeakReferenceMessenger.Default.Register<SelectedCollectionItemChangedMessage>(this);
        WeakReferenceMessenger.Default.Register<SelectedUtilityChangedMessage>(this);
        WeakReferenceMessenger.Default.Register<CollectionItemRenamedMessage>(this);
        WeakReferenceMessenger.Default.Register<CollectionItemRemovedMessage>(this);
        WeakReferenceMessenger.Default.Register<StorageDeletedMessage>(this);
        WeakReferenceMessenger.Default.Register<AssociatedStoragesForSelectedListItemRequestMessage>(this);
        WeakReferenceMessenger.Default.Register<StorageByIdRequestMessage>(this);
    }
    
    public void Receive(SelectedMediaFilterChangedMessage message)
    {
        HandleSelectionChange(message.Value);
    }

    public void Receive(SelectedStorageChangedMessage message)
    {
        HandleSelectionChange(message.Value, message.RevealTarget);
    }

public void Receive(NavigateToLocationMessage message)
{
    // Storages can be null before the list is loaded; then there is no match and the navigation
    // request is ignored.
    var targetStorage = StorageListViewModel.Storages?.FirstOrDefault(candidate => candidate.Id == message.StorageId);
    if (targetStorage is not null)
    {
        StorageListViewModel.SelectLocation(targetStorage, message.ItemIdentifier);
    }
}

    public void Receive(SelectedCollectionItemChangedMessage message)
    {
        HandleSelectionChange(message.Value);
    }

    public void Receive(SelectedUtilityChangedMessage message)
    {
        // HandleSelectionChange updates SelectedListItem only for the three types in its switch,
        // so any other selected value leaves the previous item recorded.
        MediaFilterListViewModel.Deselect();
        HandleSelectionChange(message.Value);
    }

    public void Receive(CollectionItemRenamedMessage message)
    {
        // Resends the selection-changed message only when the renamed item is the one currently
        // selected.
        if (SelectedListItem == message.Value)
        {
            WeakReferenceMessenger.Default.Send(new SelectedSidebarListItemChangedMessage(message.Value));
        }
    }

    public void Receive(CollectionItemRemovedMessage message)
    {
        if (SelectedListItem == message.Value)
        {
            // Removing the selected item moves the selection back to the All Items filter.
            MediaFilterListViewModel.Select(MediaFilterType.ALLITEMS);
        }
    }
    
    public void Receive(StorageDeletedMessage message)
    {
        // Every storage deletion resets to All Items, whether or not the deleted storage was the
        // one selected.
        MediaFilterListViewModel.Select(MediaFilterType.ALLITEMS);
    }

    public void Receive(AssociatedStoragesForSelectedListItemRequestMessage message)
    {
        // A selected storage replies with a one-element collection holding itself. A filter or
        // collection replies with the whole storage list, or an empty list if it is not loaded.
        // Anything else, including null, replies with an empty collection.
        switch (SelectedListItem)
        {
            case StorageViewModel storageSourceOfTruth:
                message.Reply(new ObservableCollection<StorageViewModel> { storageSourceOfTruth });
                break;
            case MediaFilterViewModel:
            case CollectionViewModel:
                message.Reply(StorageListViewModel.Storages ?? new ObservableCollection<StorageViewModel>());
                break;
            default:
                message.Reply(new ObservableCollection<StorageViewModel>());
                break;
        }
    }

    public void Receive(StorageByIdRequestMessage message)
    {
        // Takes the first storage whose Id matches.
        var storage = StorageListViewModel.Storages?.FirstOrDefault(storageViewModel => storageViewModel.Id == message.StorageId);
        message.Reply(Option.Some(storage!));
    }

    private void HandleSelectionChange(object selectedItem, WebAppItemIdentifier? revealTarget = null)
    {
        // For example, selecting collection B sets B's IsSelected to true and every other
        // collection's to false, while selecting a storage clears all collections.
        if (selectedItem is ISidebarListItem)
        {
            // The utilities list is cleared unless the new selection is the utility already
            // selected there.
            if (selectedItem != UtilitiesViewModel.SelectedUtility)
            {
                 UtilitiesViewModel.Deselect();
            }
            
            foreach (var collection in CollectionsViewModel.Collections)
            {
                collection.IsSelected = collection == selectedItem;
            }
        }

        // Each case deselects the other lists before recording the item, so only one list shows a
        // selection. The reveal target is passed on only for storages.
        switch (selectedItem)
        {
            case MediaFilterViewModel mediaFilterViewModel:
                StorageListViewModel.Deselect();
                SelectedListItem = mediaFilterViewModel;
                WeakReferenceMessenger.Default.Send(new SelectedSidebarListItemChangedMessage(mediaFilterViewModel));
                break;
            case StorageViewModel storageViewModel:
                MediaFilterListViewModel.Deselect();
                SelectedListItem = storageViewModel;
                WeakReferenceMessenger.Default.Send(new SelectedSidebarListItemChangedMessage(storageViewModel, revealTarget));
                break;
            case CollectionViewModel collectionViewModel:
                MediaFilterListViewModel.Deselect();
                StorageListViewModel.Deselect();
                SelectedListItem = collectionViewModel;
                WeakReferenceMessenger.Default.Send(new SelectedSidebarListItemChangedMessage(collectionViewModel));
                break;
           // Any other type returns without changing SelectedListItem or sending a message.
           default:
               return;
        }
    }

    public async Task InitializeAsync()
    {
        // Both loads are awaited one after the other, so All Items is selected only after storages
        // and collections exist. IsInitialized is set last.
        await StorageListViewModel.InitializeAsync();
        await CollectionsViewModel.InitializeAsync();
        
        MediaFilterListViewModel.Select(MediaFilterType.ALLITEMS);
        
        IsInitialized = true;
    }

    public async Task DeinitializeAsync()
    {
        // Storages and collections are torn down before the filter list is deinitialized and the
        // utility selection is cleared.
        await StorageListViewModel.DeinitializeAsync();
        await CollectionsViewModel.DeinitializeAsync();
        
        MediaFilterListViewModel.Deinitialize();
        UtilitiesViewModel.Deselect();
        
        IsInitialized = false;
    }

    public void SetSelectedListItemLoadingState(bool isLoading)
    {
        // Does nothing when no item has been selected yet.
        SelectedListItem?.SetLoadingState(isLoading);
    }
}
