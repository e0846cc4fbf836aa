/*
 * Drives a search box that mixes free text with metadata "pills" and forwards every resulting
 * query to the clip viewer search service. Typing plain text runs a debounced search. Typing '@'
 * opens a picker of metadata fields whose text after the last '@' filters the list, and picking a
 * field turns that fragment into a pill whose chosen value joins the query. BrowsingRevision
 * counts user edits so callers can capture the state, navigate away, and later restore it only if
 * nothing changed meanwhile. The _isConvertingToPill and _isRestoringBrowsingState flags let the
 * view model change SearchText and SearchPills itself without triggering the change handlers' own
 * searches or revision bumps.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Domain.Models;
using Domain.Types;
using ImageTextEmbeddings;
using Localization;
using Settings;
using FenleNex.Win.SharedDependencies.Utilities.SharedResource;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UI.ViewModels.Interfaces;
using UI.Models.Toolbar;

namespace UI.ViewModels
{
    public partial class SearchViewModel : ViewModelBase
    {
        private readonly IClipViewerSearchService _clipViewerSearchService;
        private readonly ISettings? _settings;
        private readonly SharedResource<IImageTextEmbeddingModel> _imageTextEmbeddingModel;
        /// <summary>
        /// Holds the pending debounce delay; cancelling it stops a queued text search, and every
        /// path that searches or restores cancels it first.
        /// </summary>
        private CancellationTokenSource? _cancellationTokenSource;
        private readonly TimeSpan DebounceDelay = TimeSpan.FromMilliseconds(300);
        /// <summary>
        /// While true, OnSearchTextChanged returns before searching, RemovePill skips its own
        /// search, and closing the picker does not strip the '@' fragment, so internal edits do not
        /// each launch a search.
        /// </summary>
        private bool _isConvertingToPill;
        /// <summary>
        /// While true, pill and text changes do not advance BrowsingRevision, so a restore is not
        /// counted as a user edit.
        /// </summary>
        private bool _isRestoringBrowsingState;

        /// <summary>
        /// Advanced by text edits, pill additions and removals, pill value selections and
        /// replacement of the pill collection; compared in ResumeBrowsingStateAsync and
        /// EnsureLocationTargetVisibleAsync to detect edits made since a recorded point.
        /// </summary>
        public long BrowsingRevision { get; private set; }

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasSearchContent))]
        private string _searchText = string.Empty;

        [ObservableProperty]
        private bool _isModelLoading;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasSearchContent))]
        private ObservableCollection<SearchPillViewModel> _searchPills = [];

        [ObservableProperty]
        private bool _isMetadataFieldPickerOpen;

        /// <summary>
        /// Starts with every pillable field; FilterMetadataFields later replaces it with the subset
        /// that has values and matches the filter.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<MetadataFieldDefinition> _availableMetadataFields = new(_pillableMetadataFields);

        private static readonly MetadataFieldDefinition[] _pillableMetadataFields =
        [
            HermesMetadataConstants.Format,
            HermesMetadataConstants.Codec,
            HermesMetadataConstants.HorizontalResolution,
            HermesMetadataConstants.AspectRatio,
            HermesMetadataConstants.FPS,
            HermesMetadataConstants.Model,
            HermesMetadataConstants.LensModel,
            HermesMetadataConstants.ISO,
            HermesMetadataConstants.WhiteBalance,
            HermesMetadataConstants.Tint,
            HermesMetadataConstants.Scene,
            HermesMetadataConstants.Take,
            ProductionMetadataConstants.Production,
            ProductionMetadataConstants.Episode,
            ProductionMetadataConstants.Director,
            ProductionMetadataConstants.ShootDay
        ];

        public SearchViewModel(
            IClipViewerSearchService clipViewerSearchService,
            ISettings settings,
            SharedResource<IImageTextEmbeddingModel> imageTextEmbeddingModel)
        {
            _clipViewerSearchService = clipViewerSearchService;
            _settings = settings;
            _imageTextEmbeddingModel = imageTextEmbeddingModel;
            // Both handlers are attached to the initial collection; OnSearchPillsChanged moves
            // them if the collection object is replaced.
            SearchPills.CollectionChanged += OnBrowsingPillsChanged;
            SearchPills.CollectionChanged += OnSearchPillsCollectionChanged;
            _imageTextEmbeddingModel.LoadingChanged += OnModelLoadingChanged;
        }

        private void OnModelLoadingChanged(bool isLoading)
        {
            // Posts to the UI thread so the bound property is set there whichever thread raises
            // LoadingChanged.
            Avalonia.Threading.Dispatcher.UIThread.Post(() => IsModelLoading = isLoading); 
        }

        /// <summary>
        /// The watermark disappears once any pill is shown, even if the text is empty.
        /// </summary>
        public string SearchWatermark => SearchPills.Count > 0 ? string.Empty : Localized.SearchWatermark;

        public bool HasSearchContent => !string.IsNullOrEmpty(SearchText) || SearchPills.Count > 0;

        private void OnSearchPillsCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged(nameof(HasSearchContent));
            OnPropertyChanged(nameof(SearchWatermark));
        }

        private void OnBrowsingPillsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs args)
        {
            if (!_isRestoringBrowsingState)
                BrowsingRevision++;
        }

        /// <summary>
        /// Snapshots text and pills; ToArray copies each pill's available values so later edits to
        /// the live pill do not alter the snapshot.
        /// </summary>
        public BrowsingSearchState CaptureBrowsingState() =>
            new(
                SearchText,
                SearchPills.Select(pill => new PillState(
                    pill.Text,
                    pill.MetadataField,
                    pill.SelectedValue,
                    pill.AvailableValues.ToArray())).ToArray());

        /// <summary>
        /// If no edit happened since the revision was recorded, the snapshot is restored; otherwise
        /// the user's newer state wins and is simply re-applied. Both paths force the search.
        /// </summary>
        public Task ResumeBrowsingStateAsync(BrowsingSearchState state, long revision) =>
            BrowsingRevision == revision ? RestoreBrowsingStateAsync(state, force: true) : ApplyCurrentBrowsingStateAsync(force: true);

        public async Task RestoreBrowsingStateAsync(BrowsingSearchState state, bool force = false)
        {
            // Cancels any queued debounced search so it cannot run against the state being
            // replaced.
            _cancellationTokenSource?.Cancel();
            _isRestoringBrowsingState = true;
            _isConvertingToPill = true;

            try
            {
                IsMetadataFieldPickerOpen = false;
                // Detaches handlers from the old pills before clearing so discarded pills can no
                // longer raise removals or searches.
                foreach (SearchPillViewModel pill in SearchPills)
                {
                    pill.RemoveRequested -= OnPillRemoveRequested;
                    pill.ValueSelected -= OnPillValueSelected;
                }

                SearchPills.Clear();
                // With _isConvertingToPill set, this assignment only updates the text;
                // OnSearchTextChanged returns before searching.
                SearchText = state.Text;

                foreach (PillState pillState in state.Pills)
                {
                    SearchPillViewModel pill = new(
                        pillState.Text,
                        pillState.MetadataField,
                        pillState.AvailableValues)
                    {
                        SelectedValue = pillState.SelectedValue
                    };

                    pill.RemoveRequested += OnPillRemoveRequested;
                    pill.ValueSelected += OnPillValueSelected;
                    SearchPills.Add(pill);
                }

                OnPropertyChanged(nameof(SearchWatermark));
            }
            finally
            {
                // Flags are reset in finally so an exception cannot leave later edits suppressed.
                _isConvertingToPill = false;
                _isRestoringBrowsingState = false;
            }

            // One search for the whole restored state, run after the flags are cleared.
            await ApplyCurrentBrowsingStateAsync(force);
        }

        public async Task ApplyCurrentBrowsingStateAsync(bool force = false)
        {
            _cancellationTokenSource?.Cancel();
            await _clipViewerSearchService.ApplySearchAsync(new SearchQuery(SearchText, GetSearchPills()), force);
        }

        public async Task EnsureLocationTargetVisibleAsync(
            UI.ViewModels.WebApp.Models.WebAppItemIdentifier identifier,
            CancellationToken cancellationToken,
            Func<bool>? canReveal = null)
        {
            // Records the revision first so a user edit made while awaiting the search prevents
            // the clear below.
            long revision = BrowsingRevision;
            await ApplyCurrentBrowsingStateAsync(force: true);
            cancellationToken.ThrowIfCancellationRequested();
            // The filters are cleared only when revealing is allowed (the default when no callback
            // is given), the user has not edited since, and the service reports the target as not
            // visible. The view then shows the item instead of hiding it behind the active query.
            if ((canReveal?.Invoke() ?? true) &&
                BrowsingRevision == revision &&
                _clipViewerSearchService.IsItemVisible(identifier) == false)
            {
                await ClearForLocationNavigationAsync();
            }
        }

        public Task ClearForLocationNavigationAsync()
        {
            // Restoring an empty state drops all text and pills and runs an unforced search.
            return RestoreBrowsingStateAsync(new BrowsingSearchState(string.Empty, []));
        }

        private void FilterMetadataFields(string filterText)
        {
            // Keeps only fields for which the service has at least one distinct value, then
            // matches the filter case-insensitively against the description or abbreviation. An
            // empty filter, as after typing a bare '@', keeps every field that has values.
            var availableFields = _pillableMetadataFields
                .Select(field => (field, count: _clipViewerSearchService.GetDistinctMetadataFieldValues(field.Name).Count))
                .Where(result => result.count > 0)
                .Select(result => result.field)
                .Where(metadataField => string.IsNullOrEmpty(filterText)
                    || metadataField.Description.Contains(filterText, StringComparison.OrdinalIgnoreCase)
                    || (metadataField.Abbreviation?.Contains(filterText, StringComparison.OrdinalIgnoreCase) == true))
                .ToList();

            // When nothing matches, the previous list stays in place rather than showing an empty
            // picker.
            if (availableFields.Count > 0)
            {
                AvailableMetadataFields = new ObservableCollection<MetadataFieldDefinition>(availableFields);
            }
        }

        [RelayCommand]
        private void SelectMetadataField(MetadataFieldDefinition metadataField)
        {
            // Set before closing the picker so the close handler does not strip the text, and so
            // the replacement below does not search.
            _isConvertingToPill = true;
            IsMetadataFieldPickerOpen = false;

            var values = _clipViewerSearchService.GetDistinctMetadataFieldValues(metadataField.Name);
            var pill = new SearchPillViewModel(
                metadataField.Abbreviation ?? metadataField.Description,
                metadataField.Name,
                values);
            pill.RemoveRequested += OnPillRemoveRequested;
            pill.ValueSelected += OnPillValueSelected;

            // Only one pill per metadata field: picking a field again replaces the earlier pill
            // and its selected value.
            var existing = SearchPills.FirstOrDefault(searchPillViewModel => searchPillViewModel.MetadataField == pill.MetadataField);
            if (existing is not null)
                RemovePill(existing);

            SearchPills.Add(pill);

            // Cuts the text at the last '@', e.g. "red car @fp" leaves "red car ".
            var atIndex = SearchText.LastIndexOf('@');
            var remainingText = atIndex >= 0 ? SearchText[..atIndex] : SearchText;

            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // Skips the update if the pill was removed before the posted work ran.
                if (!SearchPills.Contains(pill))
                    return;

                // Writes the backing field directly so neither OnSearchTextChanged nor the
                // revision counter reacts to this trim.
                _searchText = remainingText;
                OnPropertyChanged(nameof(SearchText));
                OnPropertyChanged(nameof(SearchWatermark));
                _isConvertingToPill = false;

                // Opens the new pill's value list right away when there is something to choose.
                if (pill.HasValues)
                    pill.IsValueSelectorOpen = true;
            }, Avalonia.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Reacts to a remove request raised by the pill itself. Unlike RemovePill it does not
        /// search here, but the collection change still advances BrowsingRevision.
        /// </summary>
        private void OnPillRemoveRequested(SearchPillViewModel pill)
        {
            pill.RemoveRequested -= OnPillRemoveRequested;
            pill.ValueSelected -= OnPillValueSelected;
            SearchPills.Remove(pill);
            OnPropertyChanged(nameof(SearchWatermark));
        }

        private void OnPillValueSelected(SearchPillViewModel pill)
        {
            // Choosing a value is a user edit, and the search runs at once with no debounce.
            if (!_isRestoringBrowsingState)
                BrowsingRevision++;
            _ = _clipViewerSearchService.ApplySearchAsync(new SearchQuery(SearchText, GetSearchPills()));
        }

        [RelayCommand]
        private void ClearSearch()
        {
            _cancellationTokenSource?.Cancel();

            // Suppresses the search that clearing SearchText would otherwise start, so only the
            // single empty query below is sent.
            _isConvertingToPill = true;
            try
            {
                foreach (var pill in SearchPills)
                {
                    pill.RemoveRequested -= OnPillRemoveRequested;
                    pill.ValueSelected -= OnPillValueSelected;
                    // Closes any open value dropdown before its pill leaves the view.
                    pill.IsValueSelectorOpen = false;
                }
                SearchPills.Clear();
                OnPropertyChanged(nameof(SearchWatermark));
                IsMetadataFieldPickerOpen = false;
                SearchText = string.Empty;
            }
            finally
            {
                _isConvertingToPill = false;
            }

            // Sends null text and no pills, the same query shape OnSearchTextChanged uses for
            // empty text.
            _ = _clipViewerSearchService.ApplySearchAsync(new SearchQuery(null, []));
        }

        [RelayCommand]
        private void RemovePill(SearchPillViewModel pill)
        {
            pill.RemoveRequested -= OnPillRemoveRequested;
            pill.ValueSelected -= OnPillValueSelected;
            SearchPills.Remove(pill);
            OnPropertyChanged(nameof(SearchWatermark));
            // During pill conversion SelectMetadataField removes and re-adds pills itself, so no
            // intermediate search is sent.
            if (!_isConvertingToPill)
                _ = _clipViewerSearchService.ApplySearchAsync(new SearchQuery(SearchText, GetSearchPills()));
        }

        [RelayCommand]
        private void RemoveLastPill()
        {
            // Acts only when the text box is empty, so it removes a pill only when there is no
            // text left to delete.
            if (SearchPills.Count > 0 && string.IsNullOrEmpty(SearchText))
            {
                var lastPill = SearchPills[^1];
                lastPill.RemoveRequested -= OnPillRemoveRequested;
                lastPill.ValueSelected -= OnPillValueSelected;
                SearchPills.RemoveAt(SearchPills.Count - 1);
                OnPropertyChanged(nameof(SearchWatermark));
                _ = _clipViewerSearchService.ApplySearchAsync(new SearchQuery(SearchText, GetSearchPills()));
            }
        }

        [RelayCommand]
        private void OnItemDropped(string droppedText) => SearchText = droppedText ?? string.Empty;

        partial void OnSearchTextChanged(string? oldValue, string? newValue)
        {
            // The revision advances even during pill conversion; only restores are excluded.
            if (!_isRestoringBrowsingState)
                BrowsingRevision++;

            if (_isConvertingToPill)
                return;

            // Empty text searches immediately by pills alone and closes the picker.
            if (string.IsNullOrEmpty(newValue))
            {
                _cancellationTokenSource?.Cancel();
                IsMetadataFieldPickerOpen = false;

                _ = _clipViewerSearchService.ApplySearchAsync(new SearchQuery(null, GetSearchPills()));
            }
            else
            {
                _cancellationTokenSource?.Cancel();
                // Each keystroke replaces the token, so only the last one in a burst survives the
                // 300 ms delay.
                _cancellationTokenSource = new CancellationTokenSource();
                
                var atIndex = newValue.LastIndexOf('@');
                if (atIndex >= 0)
                {
                    // An '@' disables the debounce: while the picker is active no text search
                    // runs.
                    _cancellationTokenSource?.Cancel();
                    var filterText = newValue[(atIndex + 1)..];
                    FilterMetadataFields(filterText);
                    IsMetadataFieldPickerOpen = true;
                }
                else
                {
                    IsMetadataFieldPickerOpen = false;

                    // The continuation runs on the captured synchronization context and searches
                    // with the text captured when the change happened, combined with the pills
                    // current at that moment.
                    Task.Delay(DebounceDelay, _cancellationTokenSource.Token).ContinueWith(task =>
                    {
                        if (!task.IsCanceled)
                        {
                                var query = new SearchQuery(newValue, GetSearchPills());
                            _ = _clipViewerSearchService.ApplySearchAsync(query);
                        }
                    }, TaskScheduler.FromCurrentSynchronizationContext());
                }
            }
        }

        partial void OnSearchPillsChanged(ObservableCollection<SearchPillViewModel>? oldValue, ObservableCollection<SearchPillViewModel> newValue)
        {
            // Moves both collection handlers to the new collection so counts and revisions keep
            // tracking the collection actually shown.
            oldValue!.CollectionChanged -= OnSearchPillsCollectionChanged;
            oldValue.CollectionChanged -= OnBrowsingPillsChanged;
            newValue.CollectionChanged += OnSearchPillsCollectionChanged;
            newValue.CollectionChanged += OnBrowsingPillsChanged;
            if (!_isRestoringBrowsingState)
                BrowsingRevision++;
            OnPropertyChanged(nameof(SearchWatermark));
        }

        partial void OnIsMetadataFieldPickerOpenChanged(bool oldValue, bool newValue)
        {
            // When the picker closes without a field being chosen, the leftover '@' fragment is
            // removed from the text.
            if (oldValue && !newValue && !_isConvertingToPill)
            {
                var atIndex = SearchText.LastIndexOf('@');
                if (atIndex >= 0)
                {
                    // The flag makes the later SearchText assignment skip searching.
                    _isConvertingToPill = true;
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        // If another operation has already reset the flag before this posted work
                        // runs, its text is left alone.
                        if (!_isConvertingToPill)
                            return;

                        SearchText = SearchText[..atIndex];
                        OnPropertyChanged(nameof(SearchText));
                        _isConvertingToPill = false;
                    }, Avalonia.Threading.DispatcherPriority.Background);
                }
            }
        }

        private IReadOnlyList<SearchPill> GetSearchPills()
        {
            // Only pills with a selected value become filters; pills still waiting for a choice
            // are ignored.
            List<SearchPill> pills = [];
            pills.AddRange(SearchPills.Where(searchPillViewModel => searchPillViewModel.SelectedValue != null)
                .Select(searchPillViewModel => new SearchPill(searchPillViewModel.MetadataField, searchPillViewModel.SelectedValue!)));
            return pills.AsReadOnly();
        }

        /// <summary>
        /// Plain snapshot of one pill, enough to rebuild it without asking the service for its
        /// values again.
        /// </summary>
        public record PillState(
            string Text,
            string MetadataField,
            string? SelectedValue,
            string[] AvailableValues);

        /// <summary>
        /// Snapshot of the whole search box: free text plus pills in display order.
        /// </summary>
        public record BrowsingSearchState(string Text, PillState[] Pills);
    }
}
