/*
 * Loads the items of the current sidebar selection into the clip viewer's web view and applies
 * sort requests. A selection message enters LoadSidebarItemsAsync, which takes a new navigation
 * version; each later await compares its captured version with _navigationVersion and stops once a
 * newer navigation, DeinitializeAsync or disposal has happened. LoadSidebarItemsCoreAsync resets
 * the scope state, sends begin and cancel transition bridge messages, clears and re-sorts the web
 * view under _sortSemaphore, then queries items and passes them to LoadItemViewModelsAsync. That
 * method builds view models on a worker thread, fills the store, and applies search and the
 * section layout on the UI thread. _sortSemaphore keeps a clear and a sort from interleaving
 * across navigation, sort requests, the web app's RestoreSortAsync callback and DeinitializeAsync.
 */
using Avalonia.Threading;
using BusinessLogic.Features.Items;
using CommunityToolkit.Mvvm.Messaging;
using Domain.Constants;
using Domain.Models;
using Domain.Types;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using FenleNex.Win.SharedDependencies.Utilities;
using FenleNex.Win.SharedDependencies.Utilities.CQRS;
using UI.Common;
using UI.Messages.ClipViewer;
using UI.Messages.Items;
using UI.Messages.Sidebar;
using UI.Models.Toolbar;
using UI.ViewModels.ClipViewer.Dtos;
using UI.ViewModels.Interfaces;
using UI.ViewModels.WebApp.Mappings;
using UI.ViewModels.WebApp.Models;
using System.Linq;

namespace UI.ViewModels.ClipViewer
{
    /// <summary>
    /// Registers itself with the messenger in the constructor and must be disposed to unregister
    /// and to detach the web app's RestoreSortAsync callback.
    /// </summary>
    public class ClipViewerService : IRecipient<SelectedSidebarListItemChangedMessage>, IRecipient<ClipViewerSortRequestedMessage>, IRecipient<ClipViewerSortStateRequestMessage>, IClipViewerService, IDisposable
    {
        #region Dependencies

        private readonly IQueryHandler<GetItemsForStoragesQuery, IEnumerable<ItemModel>> _getItemsForStoragesQuery;
        private readonly IQueryHandler<GetItemsByIdsQuery, IEnumerable<ItemModel>> _getItemsByIdsQuery;
        private readonly ClipViewerWebApp _clipViewerWebApp;
        private readonly IClipViewerStore _clipViewerStore;
        private readonly IClipViewerSearchService _clipViewerSearchService;
        /// <summary>
        /// Optional; when null, every search step falls back to
        /// _clipViewerSearchService.ReapplySearchAsync.
        /// </summary>
        private readonly SearchViewModel? _searchViewModel;
        /// <summary>
        /// Runs the item query and load for a selection; cancelled at the start of each full load
        /// and in DeinitializeAsync.
        /// </summary>
        private readonly ICancellableOperation _selectedSidebarListItemChangedOperation;
        /// <summary>
        /// Runs per-item updates; also cancelled on each full load, so pending updates for the old
        /// scope are dropped.
        /// </summary>
        private readonly ICancellableOperation _updateItemViewModelsOperation;
        private readonly IMessenger _messenger;
        private readonly ILogger<ClipViewerService> _logger;

        #endregion

        #region Fields

        /// <summary>
        /// Allows one holder at a time, so a sort cannot run while a navigation is clearing the web
        /// view, and the reverse.
        /// </summary>
        private readonly SemaphoreSlim _sortSemaphore = new(1, 1);
        /// <summary>
        /// Sorting is keyed by Name at first, with all three flags false until a navigation or sort
        /// request changes them.
        /// </summary>
        private ClipViewerSortState _sortState = new(false, ClipViewerSortKey.Name, false, false);
        /// <summary>
        /// Incremented by every LoadSidebarItemsAsync and DeinitializeAsync call; work that
        /// captured an older value treats itself as stale.
        /// </summary>
        private int _navigationVersion;
        /// <summary>
        /// Version whose begin transition was sent but not yet ended or cancelled; null when no
        /// transition is open.
        /// </summary>
        private int? _activeTransition;
        /// <summary>
        /// Set only after a storage load completes, so the reveal fast path never relies on a
        /// half-loaded scope.
        /// </summary>
        private StorageViewModel? _displayedStorage;
        /// <summary>
        /// Sidebar item whose loading indicator is on; switched off when a different item takes
        /// over.
        /// </summary>
        private ISidebarListItem? _loadingSidebarItem;
        private bool _displayedAllItems;
        /// <summary>
        /// Search state and revision saved when the user leaves "all items", used to resume it on
        /// return and cleared once "all items" has loaded again.
        /// </summary>
        private (SearchViewModel.BrowsingSearchState State, long Revision)? _allItemsSearch;
        private bool _isDisposed;
        /// <summary>
        /// At most one of these two is non-null; they choose the flat section and whether hidden
        /// items are shown.
        /// </summary>
        private CollectionViewModel? _selectedCollectionItem;
        private MediaFilterViewModel? _selectedMediaFilter;

        #endregion

        #region Constructors

        public ClipViewerService(
            IQueryHandler<GetItemsForStoragesQuery, IEnumerable<ItemModel>> getItemsForStoragesQuery,
            IQueryHandler<GetItemsByIdsQuery, IEnumerable<ItemModel>> getItemsByIdsQuery,
            ClipViewerWebApp clipViewerWebApp,
            IClipViewerStore clipViewerStore,
            IClipViewerSearchService clipViewerSearchService,
            Func<ICancellableOperation> cancellableOperationFactory,
            IMessenger messenger,
            ILogger<ClipViewerService>? logger = null,
            SearchViewModel? searchViewModel = null)
        {
            _getItemsForStoragesQuery = getItemsForStoragesQuery;
            _getItemsByIdsQuery = getItemsByIdsQuery;
            _clipViewerWebApp = clipViewerWebApp;
            _clipViewerStore = clipViewerStore;
            _clipViewerSearchService = clipViewerSearchService;
            _searchViewModel = searchViewModel;
            // Two separate operations, so item updates and scope loads can be cancelled
            // independently.
            _selectedSidebarListItemChangedOperation = cancellableOperationFactory();
            _updateItemViewModelsOperation = cancellableOperationFactory();
            _messenger = messenger;
            _logger = logger ?? NullLogger<ClipViewerService>.Instance;

            _messenger.Register<SelectedSidebarListItemChangedMessage>(this);
            _messenger.Register<ClipViewerSortRequestedMessage>(this);
            _messenger.Register<ClipViewerSortStateRequestMessage>(this);
            // Lets the web app ask for the current sort to be re-applied through the same
            // semaphore path.
            _clipViewerWebApp.RestoreSortAsync = ApplySortAsync;
        }

        #endregion

        #region IRecipient<>

        public void Receive(ClipViewerSortStateRequestMessage message)
        {
            // Replies synchronously with the current state, so a requester can get it without
            // waiting for the next change message.
            message.Reply(_sortState);
        }

        /// <summary>
        /// Exceptions are caught and logged here because this handler is async void and nothing
        /// awaits it.
        /// </summary>
        public async void Receive(ClipViewerSortRequestedMessage message)
        {
            try
            {
                // Sort requests are honoured only while "all items" is shown. A request with an
                // undefined key is ignored; a missing key or direction keeps the current one.
                if (_isDisposed || !_sortState.IsAllItems)
                    return;

                // Guards against a key cast from an out-of-range number.
                if (message.Value is { } key && !Enum.IsDefined(key))
                    return;

                // Example: Name ascending, message with no key and IsDescending true gives Name
                // descending with HasExplicitSort set.
                var sortState = _sortState with
                {
                    Key = message.Value ?? _sortState.Key,
                    IsDescending = message.IsDescending ?? _sortState.IsDescending,
                    HasExplicitSort = true
                };

                // A request that leaves the state unchanged publishes nothing and does not
                // re-sort.
                if (sortState == _sortState)
                    return;

                _sortState = sortState;
                // Listeners see the new state at once; the actual sort may then wait on the
                // semaphore behind a navigation.
                PublishSortState();
                await ApplySortAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to apply the requested clip viewer sort");
            }
        }

        private async Task ApplySortAsync()
        {
            await _sortSemaphore.WaitAsync();
            try
            {
                // Checked after acquiring, because disposal can happen while this call is queued
                // on the semaphore.
                if (!_isDisposed)
                    await _clipViewerWebApp.SortItemsAsync(_sortState);
            }
            finally
            {
                _sortSemaphore.Release();
            }
        }

        private void PublishSortState()
        {
            _messenger.Send(new ClipViewerSortStateChangedMessage(_sortState));
        }

        /// <summary>
        /// Async void handler; failures are logged so they do not escape unobserved.
        /// </summary>
        public async void Receive(SelectedSidebarListItemChangedMessage message)
        {
            try
            {
                await LoadSidebarItemsAsync(message.Value, message.RevealTarget);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to load the selected sidebar scope");
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Takes a fast path when the same storage is already displayed and the reveal target is
        /// already in the store: the target is made visible to search and revealed without
        /// reloading. Otherwise a full reload runs.
        /// </summary>
        internal async Task LoadSidebarItemsAsync(ISidebarListItem? sidebarListItem, WebAppItemIdentifier? revealTarget = null)
        {
            // Example: version 4 becomes 5; an older call still awaiting sees 5 != 4 and stops.
            var navigationVersion = ++_navigationVersion;
            // Turns off the spinner of a previous, different item that was still loading.
            if (!ReferenceEquals(_loadingSidebarItem, sidebarListItem))
                _loadingSidebarItem?.SetLoadingState(false);
            _loadingSidebarItem = sidebarListItem;

            try
            {
                if (!_isDisposed &&
                    revealTarget is not null &&
                    _displayedStorage is not null &&
                    ReferenceEquals(_displayedStorage, sidebarListItem) &&
                    _clipViewerStore.FindItemViewModels([revealTarget]).Count > 0)
                {
                    if (_searchViewModel is not null)
                    {
                        // The predicate lets the search stop as soon as this navigation is
                        // superseded or the service disposed.
                        await _searchViewModel.EnsureLocationTargetVisibleAsync(
                            revealTarget,
                            CancellationToken.None,
                            () => !_isDisposed && navigationVersion == _navigationVersion);
                    }

                    if (!_isDisposed && navigationVersion == _navigationVersion)
                    {
                        await RevealItemAsync(revealTarget);
                        // Returning still runs the finally block, which finishes the reveal.
                        return;
                    }
                }
                else
                    await LoadSidebarItemsCoreAsync(sidebarListItem, revealTarget, navigationVersion);
            }
            finally
            {
                // Only the latest navigation clears the loading state and sends
                // finishLocationReveal; a superseded call leaves both to the newer one.
                if (navigationVersion == _navigationVersion)
                {
                    sidebarListItem?.SetLoadingState(false);
                    _loadingSidebarItem = null;
                    if (revealTarget is not null)
                        await _clipViewerWebApp.WebAppViewModel.InvokeBridgeMessageAsync("finishLocationReveal", null);
                }

                // Ends the transition only if it is still this navigation's; a newer navigation
                // would already have cancelled and replaced it.
                if (_activeTransition == navigationVersion)
                {
                    _activeTransition = null;
                    await SendTransitionAsync("endLocationTransition", navigationVersion);
                }
            }
        }

        private async Task LoadSidebarItemsCoreAsync(ISidebarListItem? sidebarListItem, WebAppItemIdentifier? revealTarget, int navigationVersion)
        {
            // Stops any load or update still running for the previous selection before the state
            // below is reset.
            _selectedSidebarListItemChangedOperation.Cancel();
            _updateItemViewModelsOperation.Cancel();

            // Cleared until the new load completes, so the reveal fast path cannot match a scope
            // that is still loading.
            _displayedStorage = null;
            var isAllItems = sidebarListItem is MediaFilterViewModel { FilterValue: MediaFilterType.ALLITEMS };
            // Leaving "all items": its search state is snapshotted for a later resume.
            if (_displayedAllItems && !isAllItems && _searchViewModel is not null)
            {
                _allItemsSearch = (_searchViewModel.CaptureBrowsingState(), _searchViewModel.BrowsingRevision);
                _displayedAllItems = false;
            }
            _selectedCollectionItem = sidebarListItem as CollectionViewModel;
            _selectedMediaFilter = sidebarListItem as MediaFilterViewModel;
            // Sort requests are accepted only while this flag is set, so it is published before
            // any loading.
            _sortState = _sortState with { IsAllItems = isAllItems };
            PublishSortState();

            await _sortSemaphore.WaitAsync();
            try
            {
                // An open transition from an earlier navigation is cancelled even if this
                // navigation turns out to be stale.
                if (_activeTransition is { } previousTransition)
                {
                    _activeTransition = null;
                    await SendTransitionAsync("cancelLocationTransition", previousTransition);
                }

                if (_isDisposed || navigationVersion != _navigationVersion)
                    return;

                if (sidebarListItem is not null)
                {
                    // Begins the transition, waits 120 ms, then rechecks, so a navigation
                    // superseded during the pause stops before clearing.
                    _activeTransition = navigationVersion;
                    await SendTransitionAsync("beginLocationTransition", navigationVersion);
                    await Task.Delay(120);
                    if (_isDisposed || navigationVersion != _navigationVersion)
                        return;
                }

                // Reveal navigations use the location-navigation clear; plain navigations use a
                // full clear.
                if (revealTarget is not null)
                    await _clipViewerWebApp.WebAppViewModel.ClearForLocationNavigationAsync();
                else
                    await _clipViewerWebApp.WebAppViewModel.ClearAsync();
                // Re-applies the current sort to the emptied view while the semaphore is still
                // held.
                await _clipViewerWebApp.SortItemsAsync(_sortState);
            }
            finally
            {
                _sortSemaphore.Release();
            }

            // Rechecked after the semaphore is released, since another navigation may have started
            // meanwhile.
            if (_isDisposed || navigationVersion != _navigationVersion)
                return;

            // A null selection leaves the view cleared with no items loaded.
            if (sidebarListItem is null)
                return;

            _clipViewerStore.ClearItemViewModels();

            await _selectedSidebarListItemChangedOperation.RunAsync(async cancellationToken =>
            {
                try
                {
                    var storageViewModels = _messenger.Send(new AssociatedStoragesForSelectedListItemRequestMessage()).Response;
                    // Deferred sequence: it is enumerated once by the storage query and again for
                    // the storage ids below.
                    var storageModels = storageViewModels.Select(storageViewModel => storageViewModel.StorageModel);

                    IEnumerable<ItemModel>? itemModels;
                    // Collections load by their item ids; every other selection loads by its
                    // associated storages.
                    if (sidebarListItem is CollectionViewModel collection)
                        itemModels = await _getItemsByIdsQuery.Handle(new GetItemsByIdsQuery(collection.ItemIds), cancellationToken);
                    else
                        itemModels = await _getItemsForStoragesQuery.Handle(new GetItemsForStoragesQuery(storageModels), cancellationToken);
                    cancellationToken.ThrowIfCancellationRequested();

                    // The scope-specific search step runs inside the UI-thread part of the load.
                    await LoadItemViewModelsAsync(storageModels.Select(storageModel => storageModel.Id), itemModels ?? [], cancellationToken,
                        () => ApplyScopeSearchAsync(revealTarget, isAllItems, navigationVersion, cancellationToken));
                    if (_isDisposed || cancellationToken.IsCancellationRequested || navigationVersion != _navigationVersion)
                        return;

                    // Display state is recorded only after a load that was neither cancelled nor
                    // superseded.
                    _displayedStorage = sidebarListItem as StorageViewModel;
                    _displayedAllItems = isAllItems;
                    // The saved "all items" search has been resumed or replaced by now, so it is
                    // dropped.
                    if (isAllItems)
                        _allItemsSearch = null;
                    if (revealTarget is not null)
                        await RevealItemAsync(revealTarget);
                }
                catch (OperationCanceledException)
                {
                }
            });
        }

        private Task RevealItemAsync(WebAppItemIdentifier identifier)
        {
            // The payload is the identifier's string form encoded as a JSON string.
            return _clipViewerWebApp.WebAppViewModel.InvokeBridgeMessageAsync(
                "revealItem",
                System.Text.Json.JsonSerializer.Serialize(identifier.ToString()));
        }

        private Task SendTransitionAsync(string message, int version)
        {
            // The version is sent as a JSON number, so the web side can match begin, cancel and
            // end messages for one navigation.
            return _clipViewerWebApp.WebAppViewModel.InvokeBridgeMessageAsync(
                message,
                System.Text.Json.JsonSerializer.Serialize(version));
        }

        /// <summary>
        /// Picks the search step: plain reapply without a SearchViewModel; make the reveal target
        /// visible when it is in the store; resume the saved state when returning to "all items";
        /// otherwise force the current browsing state.
        /// </summary>
        private Task ApplyScopeSearchAsync(WebAppItemIdentifier? revealTarget, bool isAllItems, int version, CancellationToken cancellationToken)
        {
            if (_searchViewModel is null)
                return _clipViewerSearchService.ReapplySearchAsync();

            if (revealTarget is not null && _clipViewerStore.FindItemViewModels([revealTarget]).Count > 0)
            {
                return _searchViewModel.EnsureLocationTargetVisibleAsync(
                    revealTarget,
                    cancellationToken,
                    () => !_isDisposed && version == _navigationVersion);
            }

            return isAllItems && _allItemsSearch is { } allItemsSearch
                ? _searchViewModel.ResumeBrowsingStateAsync(allItemsSearch.State, allItemsSearch.Revision)
                : _searchViewModel.ApplyCurrentBrowsingStateAsync(force: true);
        }

        /// <summary>
        /// Entry point for adding items outside navigation; it uses the current navigation version
        /// and the plain search reapply.
        /// </summary>
        public Task AddOrUpdateItemViewModelsAsync(IEnumerable<StorageId> storageIds, IEnumerable<ItemModel> itemModels, CancellationToken cancellationToken = default)
        {
            return LoadItemViewModelsAsync(storageIds, itemModels, cancellationToken, _clipViewerSearchService.ReapplySearchAsync);
        }

        private async Task LoadItemViewModelsAsync(
            IEnumerable<StorageId> storageIds,
            IEnumerable<ItemModel> itemModels,
            CancellationToken cancellationToken,
            Func<Task> applySearchAsync)
        {
            // Set for constant-time storage lookups in the worker loop.
            var storageIdSet = storageIds.ToHashSet();
            // Captured so results are discarded if a navigation starts while they are being built.
            var navigationVersion = _navigationVersion;
            // The hidden filter shows only hidden items; every other scope shows only items that
            // are not hidden.
            var showHiddenItems = _selectedMediaFilter?.FilterValue == MediaFilterType.HIDDEN;

            // One view model is made per item per storage in the set, keyed by Identifier, so a
            // repeated key overwrites. Example: an item stored in A and B with set {A} yields one
            // view model. The worker is started with CancellationToken.None; staleness is checked
            // after it finishes.
            var viewModels = await Task.Run(() =>
            {
                var result = new Dictionary<WebAppItemIdentifier, ItemViewModel>();
                foreach (var item in itemModels.Where(item => item.IsHidden == showHiddenItems))
                {
                    foreach (var storageItem in item.StorageItems)
                    {
                        if (!storageIdSet.Contains(storageItem.StorageId))
                            continue;

                        var itemViewModel = new ItemViewModel(item, new StorageItemViewModel(storageItem), AppInfo.ThumbnailsFolderPath);
                        result[itemViewModel.Identifier] = itemViewModel;
                    }
                }
                return result;
            }, CancellationToken.None);
            if (cancellationToken.IsCancellationRequested || navigationVersion != _navigationVersion)
                return;

            foreach (var (itemIdentifier, itemViewModel) in viewModels)
                _clipViewerStore.AddOrUpdateItemViewModel(itemIdentifier, itemViewModel);

            // Search, section building and the web view update run on the UI thread, after one
            // more staleness check.
            await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                if (cancellationToken.IsCancellationRequested || navigationVersion != _navigationVersion)
                    return;

                await applySearchAsync();
                // A cancellation during search surfaces as OperationCanceledException to the
                // caller.
                cancellationToken.ThrowIfCancellationRequested();

                var storageViewModels = _messenger.Send(new AssociatedStoragesForSelectedListItemRequestMessage()).Response;
                var (sections, sectionResolver) = BuildSections(storageViewModels);

                // The whole store is sent, not only the new items.
                await _clipViewerWebApp.WebAppViewModel.UpdateAsync(
                    sections,
                    _clipViewerStore.ItemViewModels.ToList(),
                    sectionResolver,
                    itemViewModel =>
                    new ClipViewerDataDto(itemViewModel.GetThumbnailUris()));

                // When items are selected, the store refreshes its selection, and listeners get a
                // copied list so later store changes don't alter the message.
                if (_clipViewerStore.SelectedItemViewModels.Any())
                {
                    _clipViewerStore.UpdateSelectedItemViewModels();
                    _messenger.Send(new SelectedItemViewModelsChangedMessage(new List<ItemViewModel>(_clipViewerStore.SelectedItemViewModels)));
                }
            });
        }

        /// <summary>
        /// A flat scope gives one section that every item maps to; otherwise each associated
        /// storage gives a section, and items are placed by their StorageId.
        /// </summary>
        private (IReadOnlyList<SectionDescriptor> Sections, Func<ItemViewModel, SectionId> SectionResolver) BuildSections(IReadOnlyCollection<StorageViewModel> storageViewModels)
        {
            if (GetFlatSection() is { } sidebarSection)
            {
                return (
                    [sidebarSection],
                    _ => sidebarSection.Id);
            }

            var sections = storageViewModels.Select(storageViewModel => storageViewModel.ToSectionDescriptor()).ToList();
            return (sections, itemViewModel => SectionId.FromStorage(itemViewModel.StorageId));
        }

        /// <summary>
        /// A selected collection wins; the "all items" and hidden filters get fixed section ids
        /// with flat layout and their own icons; any other filter or a storage gives null, which
        /// means per-storage sections.
        /// </summary>
        private SectionDescriptor? GetFlatSection() =>
            _selectedCollectionItem?.ToSectionDescriptor() ??
            (_selectedMediaFilter is not null
                ? _selectedMediaFilter.FilterValue switch
                {
                    MediaFilterType.ALLITEMS => new SectionDescriptor(
                        new SectionId("mediaFilter:allItems"),
                        _selectedMediaFilter.Name,
                        SectionKind.AllItems,
                        isOnline: true,
                        """<svg width="28" height="20" viewBox="0 0 28 20" fill="none" xmlns="http://www.w3.org/2000/svg"><g transform="translate(1.2 -2.431224) scale(1.6)" clip-path="url(#clip0_2297_3494)"><path d="M5.73828 13.4297C5.23047 13.4297 4.85156 13.3008 4.60156 13.043C4.35156 12.7891 4.22656 12.3965 4.22656 11.8652L6.07812 10.2246C6.18359 10.1387 6.29102 10.0723 6.40039 10.0254C6.50977 9.97852 6.61914 9.95508 6.72852 9.95508C6.8457 9.95508 6.96094 9.97852 7.07422 10.0254C7.1875 10.0684 7.29688 10.1387 7.40234 10.2363L8.31055 11.0566L10.5723 9.04688C10.6855 8.94531 10.8047 8.87109 10.9297 8.82422C11.0547 8.77734 11.1855 8.75391 11.3223 8.75391C11.459 8.75391 11.5918 8.7793 11.7207 8.83008C11.8496 8.88086 11.9668 8.95508 12.0723 9.05273L14.791 11.6016V11.8945C14.791 12.4102 14.6641 12.7949 14.4102 13.0488C14.1562 13.3027 13.7773 13.4297 13.2734 13.4297H5.73828ZM7.94727 9.17578C7.60742 9.17578 7.31836 9.05469 7.08008 8.8125C6.8418 8.57031 6.72266 8.2793 6.72266 7.93945C6.72266 7.60742 6.8418 7.32227 7.08008 7.08398C7.31836 6.8418 7.60742 6.7207 7.94727 6.7207C8.16992 6.7207 8.37305 6.77734 8.55664 6.89062C8.74414 7 8.89258 7.14844 9.00195 7.33594C9.11133 7.51953 9.16602 7.7207 9.16602 7.93945C9.16602 8.2793 9.04492 8.57031 8.80273 8.8125C8.56445 9.05469 8.2793 9.17578 7.94727 9.17578ZM2.49805 11.1152C1.84961 11.1152 1.35547 10.9492 1.01562 10.6172C0.679688 10.2812 0.511719 9.79102 0.511719 9.14648V3.55078C0.511719 2.90625 0.679688 2.41797 1.01562 2.08594C1.35547 1.75 1.84961 1.58203 2.49805 1.58203H10.4902C11.1348 1.58203 11.625 1.75 11.9609 2.08594C12.3008 2.42188 12.4707 2.91016 12.4707 3.55078V4.91016H11.1699V3.68555C11.1699 3.41602 11.1016 3.21484 10.9648 3.08203C10.8281 2.94922 10.6328 2.88281 10.3789 2.88281H2.60352C2.3457 2.88281 2.14844 2.94922 2.01172 3.08203C1.87891 3.21484 1.8125 3.41602 1.8125 3.68555V9.01172C1.8125 9.28516 1.87891 9.48828 2.01172 9.62109C2.14844 9.75 2.3457 9.81445 2.60352 9.81445H4.10352V11.1152H2.49805ZM5.50977 13.957C4.86133 13.957 4.36719 13.7891 4.02734 13.4531C3.69141 13.1211 3.52344 12.6328 3.52344 11.9883V6.39258C3.52344 5.74805 3.69141 5.25977 4.02734 4.92773C4.36719 4.5918 4.86133 4.42383 5.50977 4.42383H13.502C14.1465 4.42383 14.6387 4.5918 14.9785 4.92773C15.3184 5.26367 15.4883 5.75195 15.4883 6.39258V11.9883C15.4883 12.6328 15.3184 13.1211 14.9785 13.4531C14.6387 13.7891 14.1465 13.957 13.502 13.957H5.50977ZM5.61523 12.6504H13.3906C13.6445 12.6504 13.8398 12.584 13.9766 12.4512C14.1133 12.3223 14.1816 12.123 14.1816 11.8535V6.52734C14.1816 6.25781 14.1133 6.05664 13.9766 5.92383C13.8398 5.79102 13.6445 5.72461 13.3906 5.72461H5.61523C5.36133 5.72461 5.16602 5.79102 5.0293 5.92383C4.89258 6.05664 4.82422 6.25781 4.82422 6.52734V11.8535C4.82422 12.123 4.89258 12.3223 5.0293 12.4512C5.16602 12.584 5.36133 12.6504 5.61523 12.6504Z" fill="currentColor"/></g><defs><clipPath id="clip0_2297_3494"><rect width="16" height="16" fill="white"/></clipPath></defs></svg>""",
                        SectionLayout.Flat),
                    MediaFilterType.HIDDEN => new SectionDescriptor(
                        new SectionId("utility:hidden"),
                        _selectedMediaFilter.Name,
                        SectionKind.Hidden,
                        isOnline: true,
                        SectionIcons.Hidden,
                        SectionLayout.Flat),
                    _ => null
                }
                : null);

        /// <summary>
        /// Applies the update to every view model with this item id (one per storage) and pushes
        /// each one to the web view with its section.
        /// </summary>
        public async Task UpdateItemViewModelsAsync(ItemId itemId, Action<ItemViewModel> update, bool sendMessage = true)
        {
            await _updateItemViewModelsOperation.RunAsync(async cancellationToken =>
            {
                try
                {
                    // Materialised, so the loop works on a fixed list across the awaits below.
                    foreach (var itemViewModel in _clipViewerStore.ItemViewModels.Where(itemViewModel =>
                    {
                        return itemViewModel.Id == itemId;
                    }).ToList())
                    {
                        update(itemViewModel);

                        var sidebarSection = GetFlatSection();
                        if (sidebarSection is null)
                        {
                            // Without a flat section the storage's section is needed; if the
                            // storage lookup fails, the return ends the whole run, so later
                            // matches are not pushed.
                            if (_messenger.Send(new StorageByIdRequestMessage(itemViewModel.StorageId)).Response is not FenleNex.Win.SharedDependencies.Utilities.Option.Some<StorageViewModel>(var storageViewModel))
                                return;

                            sidebarSection = storageViewModel.ToSectionDescriptor();
                        }

                        await _clipViewerWebApp.WebAppViewModel.AddOrUpdateItemAsync(
                            itemViewModel,
                            sidebarSection,
                            item => new ClipViewerDataDto(item.GetThumbnailUris()),
                            cancellationToken);
                        // Callers can set sendMessage to false to push to the web view without
                        // notifying listeners.
                        if (sendMessage)
                            _messenger.Send(new ItemViewModelPropertiesChangedMessage(itemViewModel));
                    }
                }
                catch (OperationCanceledException)
                {
                }
            });
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Bumping the version first makes all in-flight work stale, then state is reset,
        /// operations cancelled, and the view cleared under the semaphore.
        /// </summary>
        public async Task DeinitializeAsync()
        {
            _navigationVersion++;
            _displayedStorage = null;
            _displayedAllItems = false;
            _allItemsSearch = null;
            _loadingSidebarItem?.SetLoadingState(false);
            _loadingSidebarItem = null;
            _sortState = _sortState with { IsAllItems = false };
            PublishSortState();
            _selectedSidebarListItemChangedOperation.Cancel();
            _updateItemViewModelsOperation.Cancel();
            await _sortSemaphore.WaitAsync();
            try
            {
                if (_activeTransition is { } activeTransition)
                {
                    _activeTransition = null;
                    await SendTransitionAsync("cancelLocationTransition", activeTransition);
                }

                await _clipViewerWebApp.WebAppViewModel.ClearAsync();
            }
            finally
            {
                _sortSemaphore.Release();
            }
            // The store is emptied only after the web view has been cleared.
            _clipViewerStore.ClearItemViewModels();
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Repeated calls do nothing; the flag is set first so pending continuations see it and
        /// stop before touching the web view.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
                return;

            _isDisposed = true;
            _selectedSidebarListItemChangedOperation.Dispose();
            _updateItemViewModelsOperation.Dispose();

            _messenger.Unregister<SelectedSidebarListItemChangedMessage>(this);
            _messenger.Unregister<ClipViewerSortRequestedMessage>(this);
            _messenger.Unregister<ClipViewerSortStateRequestMessage>(this);
            _clipViewerWebApp.RestoreSortAsync = null;
        }

        #endregion
    }
}
