/*
 * Aggregates footer job activity. It holds the download, media-processing and media-analysis child
 * view models and listens for their State changes. It combines these with the indexing flag into
 * IsBusy and a single ActivityState, which drives HasActivity and ButtonText. UpdateActivityState
 * runs once at construction and again whenever a child's State or IsIndexing changes. Indexing is
 * the one input read by request, through RefreshIndexing. IsOpen is a plain toggle flag.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using BusinessLogic.Jobs;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FenleNex.Win.SharedDependencies.Utilities.JobProcessing;

namespace UI.ViewModels;

public partial class JobManagerViewModel : ViewModelBase
{
    private readonly IJobManager _jobManager;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasActivity))]
    [NotifyPropertyChangedFor(nameof(ButtonText))]
    private JobManagerActivityState _activityState;

    [ObservableProperty]
    private bool _isOpen;

    [ObservableProperty]
    private bool _isVisible;

    [ObservableProperty]
    private bool _isIndexing;

    [ObservableProperty]
    private bool _isBusy;

    public ImageTextEmbeddingsModelDownloadJobViewModel ImageTextEmbeddingsModelDownloadJobViewModel { get; }

    public ItemRelatedJobsViewModel ItemRelatedJobsViewModel { get; }

    public AnalyzingMediaJobsViewModel AnalyzingMediaJobsViewModel { get; }

    public bool HasActivity => ActivityState != JobManagerActivityState.Ready;

    public string ButtonText => ActivityState switch
    {
        JobManagerActivityState.MultipleActivities => Localization.Localized.FooterActivityInProgress,
        JobManagerActivityState.DownloadingVisualModel => Localization.Localized.FooterActivityDownloadingVisualModel,
        JobManagerActivityState.Indexing => Localization.Localized.FooterActivityIndexing,
        JobManagerActivityState.Paused => Localization.Localized.FooterActivityPaused,
        JobManagerActivityState.ProcessingMedia => Localization.Localized.FooterActivityProcessingMedia,
        JobManagerActivityState.AnalyzingMedia => Localization.Localized.FooterActivityAnalyzingMedia,
        _ => Localization.Localized.FooterActivityReady
    };

    public JobManagerViewModel(
        ImageTextEmbeddingsModelDownloadJobViewModel imageTextEmbeddingsModelDownloadJobViewModel,
        ItemRelatedJobsViewModel itemRelatedJobsViewModel,
        AnalyzingMediaJobsViewModel analyzingMediaJobsViewModel,
        IJobManager jobManager)
    {
        _jobManager = jobManager;
        ImageTextEmbeddingsModelDownloadJobViewModel = imageTextEmbeddingsModelDownloadJobViewModel;
        ItemRelatedJobsViewModel = itemRelatedJobsViewModel;
        AnalyzingMediaJobsViewModel = analyzingMediaJobsViewModel;

        // The handler filters these events down to State changes.
        ImageTextEmbeddingsModelDownloadJobViewModel.PropertyChanged += OnChildJobPropertyChanged;
        ItemRelatedJobsViewModel.PropertyChanged += OnChildJobPropertyChanged;
        AnalyzingMediaJobsViewModel.PropertyChanged += OnChildJobPropertyChanged;

        // Computes the initial summary from whatever states the children already hold.
        UpdateActivityState();
    }

    public void RefreshIndexing()
    {
        // No child pushes indexing, so this must be called to refresh it. The generated change
        // handler then recomputes the summary.
        IsIndexing = _jobManager.HasActiveScanOrAddOrUpdateItemsJobs;
    }

    private void UpdateActivityState()
    {
        var isDownloading = ImageTextEmbeddingsModelDownloadJobViewModel.State == JobState.Running;
        var itemRelatedState = ItemRelatedJobsViewModel.State;
        var analyzingState = AnalyzingMediaJobsViewModel.State;

        var isProcessingMedia = itemRelatedState == JobState.Running;
        var isAnalyzingMedia = analyzingState == JobState.Running;
        var isAnyPaused = itemRelatedState == JobState.Paused || analyzingState == JobState.Paused;

        // Paused children do not count as busy.
        IsBusy = IsIndexing || isDownloading || isProcessingMedia || isAnalyzingMedia;

        // Arm order matters. Any two of indexing, downloading, processing and analyzing yield
        // MultipleActivities, and a single running activity names itself. Paused appears only when
        // nothing runs and indexing is off, and indexing alone yields Indexing. For example,
        // without indexing, processing running and analysis paused gives ProcessingMedia, because
        // the running arms come before the paused arm.
        ActivityState = IsIndexing switch
        {
             var _ when isDownloading && isProcessingMedia => JobManagerActivityState.MultipleActivities,
            true when isDownloading => JobManagerActivityState.MultipleActivities,
            true when isProcessingMedia => JobManagerActivityState.MultipleActivities,
            true when isAnalyzingMedia => JobManagerActivityState.MultipleActivities,
            false when isProcessingMedia && isAnalyzingMedia => JobManagerActivityState.MultipleActivities,
            false when isDownloading && isAnalyzingMedia => JobManagerActivityState.MultipleActivities,
            _ when isDownloading => JobManagerActivityState.DownloadingVisualModel,
            _ when isProcessingMedia => JobManagerActivityState.ProcessingMedia,
            _ when isAnalyzingMedia => JobManagerActivityState.AnalyzingMedia,
            false when isAnyPaused => JobManagerActivityState.Paused,
            _ when IsIndexing => JobManagerActivityState.Indexing,
            _ => JobManagerActivityState.Ready
        };
    }

    private void OnChildJobPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // nameof yields just "State", so this also matches the download view model's State, which
        // UpdateActivityState reads as well.
        if (e.PropertyName == nameof(ItemJobProgressViewModel.State))
        {
            UpdateActivityState();
        }
    }

    [RelayCommand]
    public void ToggleOpen()
    {
        IsOpen = !IsOpen;
    }

    partial void OnIsIndexingChanged(bool value)
    {
        UpdateActivityState();
    }
}
