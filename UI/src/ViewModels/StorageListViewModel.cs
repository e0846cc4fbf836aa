/*
 * Keeps the list of storage locations shown in the UI and turns user actions on it into
 * business-logic commands and queries. InitializeAsync fills the list through the all-storages
 * query and then queries each storage's online state. Adding uses a folder picker, deleting walks
 * through up to two confirmation dialogs, and scanning runs through a command whose enabled state
 * depends on per-storage and global job state. Job notifications are queued from Receive and
 * applied in batches by a one-second dispatcher timer. Selection changes and deletions are
 * announced to other view models through WeakReferenceMessenger, and display labels are recomputed
 * after each list change so that duplicate labels stay distinguishable.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using BusinessLogic.Features.Storages;
using BusinessLogic.Jobs;
using UI.Messages.Sidebar;
using UI.Messages.Storages;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Domain.Exceptions;
using Domain.Models;
using Localization;
using Microsoft.Extensions.Logging;
using Settings;
using FenleNex.Win.SharedDependencies.Utilities.CQRS;
using FenleNex.Win.SharedDependencies.Utilities.JobProcessing;
using FenleNex.Win.SharedDependencies.Utilities.Option;
using UI.Alerts;
using UI.Common;
using UI.ViewModels.WebApp.Models;

namespace UI.ViewModels;

public partial class StorageListViewModel : ViewModelBase, IDisposable
{
    private readonly IQueryHandler<GetAllStoragesQuery, IEnumerable<StorageModel>> _getAllStoragesQueryHandler;

    private readonly IQueryHandler<GetStorageStateCommand, bool> _getStorageStateCommandHandler;

    private readonly ISettings _settings;

    private readonly ICancellableOperation _addStorageOperation;

    private readonly ICommandHandler<AddOrUpdateStorageCommand, StorageModel> _addOrUpdateStorageCommandHandler;

    private readonly ICommandHandler<DeleteStorageCommand> _deleteStorageCommandHandler;

    private readonly ILogger<StorageListViewModel> _logger;
    private readonly ICommandHandler<ScanForChangesCommand> _scanForChangesCommandHandler;

    /// <summary>
    /// Filled by Receive and drained only by ApplyPendingJobUpdates; a concurrent queue lets
    /// notifications be enqueued while a tick is dequeuing.
    /// </summary>
    private readonly ConcurrentQueue<JobNotification> _pendingUpdates = new();
    private readonly ICancellableOperation _selectedStorageOperation;
    private readonly IJobManager _jobManager;
    private readonly ICancellableOperation _loadStoragesOperation;
    /// <summary>
    /// Batches job notifications: Receive starts it, and each tick drains everything queued so far,
    /// so a burst of notifications within one second causes a single pass over the storages.
    /// </summary>
    private readonly DispatcherTimer _updateTimer = new()
                                                    {
                                                        Interval = TimeSpan.FromMilliseconds(1000)
                                                    };

    /// <summary>
    /// Assigning a new collection runs OnStoragesChanging and OnStoragesChanged, which move the
    /// CollectionChanged handler that keeps IsEmptyStateVisible current.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmptyStateVisible))]
    private ObservableCollection<StorageViewModel>? _storages;

    [ObservableProperty]
    private StorageViewModel? _selectedStorage;

    /// <summary>
    /// One-shot target set by SelectLocation and consumed and cleared by the next
    /// OnSelectedStorageChanged, so it travels with exactly one selection message.
    /// </summary>
    private WebAppItemIdentifier? _nextRevealTarget;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAddOrUpdateStorageButtonEnabled))]
    private bool _isAddingStorage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAddOrUpdateStorageButtonEnabled))]
    [NotifyPropertyChangedFor(nameof(IsSpinnerVisible))]
    [NotifyPropertyChangedFor(nameof(IsEmptyStateVisible))]
    private bool _isLoadingStorages;

    public StorageListViewModel(
        IQueryHandler<GetAllStoragesQuery, IEnumerable<StorageModel>> getAllStoragesQueryHandler,
        ICommandHandler<AddOrUpdateStorageCommand, StorageModel> addOrUpdateStorageCommandHandler,
        ICommandHandler<DeleteStorageCommand> deleteStorageCommandHandler,
        IQueryHandler<GetStorageStateCommand, bool> getStorageStateCommandHandler,
        ICommandHandler<ScanForChangesCommand> scanForChangesCommandHandler,
        IJobManager jobManager,
        Func<ICancellableOperation> cancellableOperationFactory,
        ILogger<StorageListViewModel> logger,
        ISettings settings
    )
    {
        _getAllStoragesQueryHandler = getAllStoragesQueryHandler;
        _addOrUpdateStorageCommandHandler = addOrUpdateStorageCommandHandler;
        _deleteStorageCommandHandler = deleteStorageCommandHandler;
        _getStorageStateCommandHandler = getStorageStateCommandHandler;
        _scanForChangesCommandHandler = scanForChangesCommandHandler;
        _jobManager = jobManager;
        _settings = settings;
        _logger = logger;
        // The factory is invoked once per kind of work, so loading, adding and selecting each hold
        // their own operation; only the selection operation is ever cancelled explicitly.
        _loadStoragesOperation = cancellableOperationFactory.Invoke();
        _addStorageOperation = cancellableOperationFactory.Invoke();
        _selectedStorageOperation = cancellableOperationFactory.Invoke();
        // The handler is attached here, but the timer is started only by Receive and
        // ApplyPendingJobUpdates.
        _updateTimer.Tick += (_, _) => ApplyPendingJobUpdates();
        // Assigning through the property, rather than the field, runs OnStoragesChanged, which
        // subscribes to the collection.
        Storages = new ObservableCollection<StorageViewModel>();
    }

    /// <summary>
    /// The job-manager term raises no change notification of its own; ApplyPendingJobUpdates raises
    /// one when a drained notification contains a scan or add-items job.
    /// </summary>
    public bool IsAddOrUpdateStorageButtonEnabled => !IsAddingStorage
                                                     && !IsLoadingStorages
                                                     && !_jobManager.HasActiveScanOrAddOrUpdateItemsJobs;

    public bool IsSpinnerVisible => IsLoadingStorages;

    /// <summary>
    /// With a null collection, Count compares as null, which is not equal to 0, so the empty state
    /// stays hidden.
    /// </summary>
    public bool IsEmptyStateVisible => !IsLoadingStorages && Storages?.Count == 0;

    /// <summary>
    /// CanExecute for ScanForChangesCommand: a null storage, an offline one, one already loading,
    /// or any global scan or add-items job disables it. It is re-evaluated only when
    /// NotifyCanExecuteChanged is raised here or in ApplyPendingJobUpdates.
    /// </summary>
    private bool _canScanForChanges(StorageViewModel? storageViewModel)
        => storageViewModel is { IsOnline: true, IsLoading: false }
           && !_jobManager.HasActiveScanOrAddOrUpdateItemsJobs;

    private void Storages_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged(nameof(IsEmptyStateVisible));
    }

    public async Task InitializeAsync()
    {
        await LoadStoragesAsync();
    }

    /// <summary>
    /// Clearing the selection first cancels the selection operation and sends no message; the list
    /// is then emptied, and no awaits happen, so this completes synchronously.
    /// </summary>
    public async Task DeinitializeAsync()
    {
        Deselect();
        Storages?.Clear();
    }

    /// <summary>
    /// Appends to the current collection without clearing it. Each storage is added on the UI
    /// thread before its online state is queried, so it appears in the list at once and receives
    /// its state afterwards, one storage at a time.
    /// </summary>
    private async Task LoadStoragesAsync()
    {
        await _loadStoragesOperation.RunAsync(async ct =>
                                              {
                                                  try
                                                  {
                                                      IsLoadingStorages = true;

                                                      var storageModels = await _getAllStoragesQueryHandler.Handle(new GetAllStoragesQuery(), ct);
                                                      // An early return still passes through finally, so
                                                      // the loading flag is reset.
                                                      if (storageModels is null)
                                                      {
                                                          return;
                                                      }

                                                      foreach (var storageModel in storageModels)
                                                      {
                                                          var storageViewModel = new StorageViewModel(storageModel);
                                                          await Dispatcher.UIThread.InvokeAsync(() => Storages?.Add(storageViewModel));

                                                          bool isOnline = await _getStorageStateCommandHandler.Handle(
                                                              new GetStorageStateCommand(storageViewModel.Identifier), ct);
                                                          await Dispatcher.UIThread.InvokeAsync(() => storageViewModel.SetOnline(isOnline));
                                                      }

                                                      // Labels are recomputed once, after every storage
                                                      // has been added, not per item.
                                                      await Dispatcher.UIThread.InvokeAsync(RecalculateDisplayLabels);
                                                  }
                                                  catch (OperationCanceledException) { }
                                                  catch (Exception e)
                                                  {
                                                      _logger.LogError(e, "Failed to load storages");
                                                  }
                                                  finally
                                                  {
                                                      IsLoadingStorages = false;
                                                  }
                                              });
    }

    /// <summary>
    /// Needs a classic desktop lifetime with a main window to get a storage provider; otherwise it
    /// logs and returns without changing any state.
    /// </summary>
    [RelayCommand]
    public async Task AddOrUpdateStorageAsync()
    {
        IStorageProvider? storageProvider = null;
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            storageProvider = desktop.MainWindow?.StorageProvider;
        }

        if (storageProvider is null)
        {
            _logger.LogError("Storage provider is not available.");
            return;
        }

        var options = new FolderPickerOpenOptions { Title = Localized.AddLocationDialogTitle };
        var folder = await storageProvider.OpenFolderPickerAsync(options);
        // A dismissed picker, an empty selection, or an item without a local file-system path all
        // return before the adding flag is touched.
        if (folder is null)
        {
            return;
        }

        // Only the first chosen folder is used.
        var folderPath = folder.FirstOrDefault()?.TryGetLocalPath();
        if (string.IsNullOrEmpty(folderPath))
        {
            return;
        }

        await _addStorageOperation.RunAsync(async ct =>
                                            {
                                                try
                                                {
                                                    // Set on the UI thread because the flag feeds
                                                    // IsAddOrUpdateStorageButtonEnabled, which is bound
                                                    // to the button.
                                                    await Dispatcher.UIThread.InvokeAsync(() => IsAddingStorage = true);

                                                    var addStorageResult = await _addOrUpdateStorageCommandHandler.Handle(new AddOrUpdateStorageCommand(folderPath), ct);

                                                    // The identifier from the returned model, not the
                                                    // folder path, is used to query whether the storage
                                                    // is online.
                                                    bool isOnline = await _getStorageStateCommandHandler.Handle(
                                                        new GetStorageStateCommand(addStorageResult.Identifier), ct);

                                                    // Post queues the list update without waiting for it
                                                    // to run.
                                                    Dispatcher.UIThread.Post(() =>
                                                                             {
                                                                                 var newStorageViewModel = new StorageViewModel(addStorageResult);
                                                                                 newStorageViewModel.SetOnline(isOnline);

                                                                                 // Matching is by Id. When the command returned a
                                                                                 // storage already in the list, the existing view
                                                                                 // model is kept and only its online state is
                                                                                 // refreshed, and the new one is discarded. Either
                                                                                 // way the matched entry becomes selected, which runs
                                                                                 // OnSelectedStorageChanged.
                                                                                 var existingStorageViewModel = Storages?.FirstOrDefault(svm => svm.Id == newStorageViewModel.Id);
                                                                                 if (existingStorageViewModel is null)
                                                                                 {
                                                                                     Storages?.Add(newStorageViewModel);
                                                                                     SelectedStorage = newStorageViewModel;
                                                                                 }
                                                                                 else
                                                                                 {
                                                                                     existingStorageViewModel.SetOnline(isOnline);
                                                                                     SelectedStorage = existingStorageViewModel;
                                                                                 }

                                                                                 RecalculateDisplayLabels();
                                                                             });
                                                }
                                                catch (OperationCanceledException) { }
                                                catch (Exception e)
                                                {
                                                    _logger.LogError(e, "Failed to add or update storage");
                                                }
                                                finally
                                                {
                                                    await Dispatcher.UIThread.InvokeAsync(() => IsAddingStorage = false);
                                                }
                                            });
    }

    /// <summary>
    /// Removal from the list happens after the delete command succeeds, and also after a
    /// VectorStoreException. A DataAccessException only shows an alert and leaves the list
    /// unchanged, and other exceptions leave the command.
    /// </summary>
    [RelayCommand]
    private async Task DeleteStorageAsync(StorageViewModel storage)
    {
        if (storage == null)
        {
            return;
        }

        // Shared by the success and vector-store paths: removes the entry, clears the selection,
        // renumbers labels and announces the deletion, all posted to the UI thread.
        void DeleteStorage() => Dispatcher.UIThread.Post(() =>
                                                         {
                                                             Storages?.Remove(storage);
                                                             SelectedStorage = null;
                                                             RecalculateDisplayLabels();

                                                             WeakReferenceMessenger.Default.Send(new StorageDeletedMessage());
                                                         });

        try
        {
            // The first prompt is skipped once the suppression setting is on; the dialog is given
            // the callback that turns that setting on.
            if (!_settings.SuppressRemoveStorageConfirmation)
            {
                var mainWindow = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
                bool shouldRemove = await RemovalConfirmation.ShowAsync(Localized.RemoveStorageConfirmationTitle, Localized.RemoveStorageConfirmationDescription,
                    () => _settings.SetSuppressRemoveStorageConfirmation(true), mainWindow);

                if (!shouldRemove)
                {
                    return;
                }
            }

            // A second prompt appears only when this storage has active cancellable jobs, and
            // their count is formatted into the description. For example, 3 jobs fill the
            // placeholder with 3.
            var activeJobs = _jobManager.GetActiveCancellableJobsForStorage(storage.Id);
            if (activeJobs.Count > 0)
            {
                Window? currentDialogWindow = null;
                if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
                {
                    currentDialogWindow = desktop.MainWindow;
                }

                bool shouldDelete = await FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.AlertDialog.AlertDialog
                    .Create(
                        Localized.DeleteStorageWithActiveJobsAlertHeader,
                        string.Format(Localized.DeleteStorageWithActiveJobsAlertDescription, activeJobs.Count))
                    .WithButtonWithReturnValue(
                        FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.AlertDialog.Types.AlertButtonStyle.Primary,
                        Localized.DeleteStorageAlertDelete,
                        true)
                    .WithButtonWithReturnValue(
                        FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.AlertDialog.Types.AlertButtonStyle.Secondary,
                        Localized.DeleteStorageAlertCancel,
                        false)
                    .ShowDialog<bool>(currentDialogWindow);

                if (!shouldDelete)
                {
                    return;
                }
            }

            // Reached only when neither prompt was declined; the command is given no cancellation
            // token.
            await _deleteStorageCommandHandler.Handle(new DeleteStorageCommand(storage.Id));

            DeleteStorage();
        }
        catch (VectorStoreException)
        {
            // Identical local helpers in both catch blocks show a single-button alert owned by the
            // main window, or with no owner when there is no desktop lifetime.
            async Task ShowAlert(string title, string description)
            {
                Window? currentDialogWindow = null;
                if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
                {
                    currentDialogWindow = desktop.MainWindow;
                }

                await FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.AlertDialog.AlertDialog.Create(title, description)
                    .WithButtonWithReturnValue(
                        FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.AlertDialog.Types.AlertButtonStyle.Primary,
                        Localized.DeleteStorageAlertOK,
                        true)
                    .ShowDialog<bool>(currentDialogWindow);
            }

            // The entry is removed before the alert is shown, so the list no longer contains it
            // while the user reads the error.
            DeleteStorage();

            await ShowAlert(Localized.DeleteStorageVectorStoreErrorAlertTitle, Localized.DeleteStorageVectorStoreErrorAlertDescription);
        }
        catch (DataAccessException)
        {
            async Task ShowAlert(string title, string description)
            {
                Window? currentDialogWindow = null;
                if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
                {
                    currentDialogWindow = desktop.MainWindow;
                }

                await FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.AlertDialog.AlertDialog.Create(title, description)
                    .WithButtonWithReturnValue(
                        FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.AlertDialog.Types.AlertButtonStyle.Primary,
                        Localized.DeleteStorageAlertOK,
                        true)
                    .ShowDialog<bool>(currentDialogWindow);
            }

            await ShowAlert(Localized.DeleteStorageDataAccessErrorAlertTitle, Localized.DeleteStorageDataAccessErrorAlertDescription);
        }
    }

    /// <summary>
    /// The generated ScanForChangesCommand calls _canScanForChanges with the command parameter.
    /// </summary>
    [RelayCommand(CanExecute = nameof(_canScanForChanges))]
    private async Task ScanForChangesAsync(StorageViewModel? storage)
    {
        if (storage is null)
        {
            return;
        }

        try
        {
            // The loading flag is set before raising CanExecuteChanged, so the re-evaluation sees
            // IsLoading true and disables scanning for this storage while it runs.
            storage.SetLoadingState(true);
            ScanForChangesCommand.NotifyCanExecuteChanged();

            // Awaited without a cancellation token, so a started scan cannot be cancelled from
            // here.
            await _scanForChangesCommandHandler.Handle(new ScanForChangesCommand(storage.StorageModel));
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error scanning storage for changes {StorageId}", storage.Id);
        }
        finally
        {
            // Runs on success and on failure, so the storage never stays marked as loading and the
            // command is re-enabled when the other conditions allow it.
            storage.SetLoadingState(false);
            ScanForChangesCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Stores the target, then triggers a selection message. Selecting the storage that is already
    /// selected would not raise a property change, so the handler is called directly to still
    /// deliver the new target.
    /// </summary>
    internal void SelectLocation(StorageViewModel storage, WebAppItemIdentifier? target)
    {
        _nextRevealTarget = target;
        if (SelectedStorage == storage)
        {
            OnSelectedStorageChanged(storage);
        }
        else
        {
            SelectedStorage = storage;
        }
    }

    public void Deselect()
    {
        SelectedStorage = null;
    }

    /// <summary>
    /// Looks the storage up by Identifier, not by Id. Dispatcher.UIThread.Invoke waits until
    /// SetOnline has run on the UI thread. None is returned when the storage is not in the list or
    /// the list is null.
    /// </summary>
    public Option<StorageViewModel> UpdateStorageState(StorageIdentifier storageIdentifier, bool isOnline)
    {
        var storageViewModel = Storages?.FirstOrDefault(svm => svm.Identifier == storageIdentifier);
        if (storageViewModel is null)
        {
            return Option.None<StorageViewModel>();
        }

        Dispatcher.UIThread.Invoke(() => storageViewModel.SetOnline(isOnline));

        return Option.Some(storageViewModel);
    }

    public void Receive(JobNotification notification)
    {
        // The notification is only queued here; it takes effect on the next timer tick.
        _pendingUpdates.Enqueue(notification);
        _updateTimer.Start();
    }

    /// <summary>
    /// Drains the whole queue and collects the affected storage ids into a set, so each storage is
    /// updated once per tick. For example, three notifications touching storage A and one touching
    /// B give two SetRunningJobsState calls. Each storage's running state is read from the job
    /// manager, not from the notifications.
    /// </summary>
    private void ApplyPendingJobUpdates()
    {
        // A tick with nothing queued stops the timer, so it runs only while there is work.
        if (_pendingUpdates.IsEmpty)
        {
            _updateTimer.Stop();
            return;
        }

        var affectedStorageIds = new HashSet<StorageId>();
        bool needsScanRecalculation = false;

        while (_pendingUpdates.TryDequeue(out var notification))
        {
            foreach (var storageId in notification.Jobs
                                                  .Where(job => job.IsStorageRelatedJob)
                                                  .SelectMany(job => job.GetRelatedStorageIds()))
            {
                affectedStorageIds.Add(storageId);
            }

            // Accumulates across all drained notifications; one scan or add-items job anywhere is
            // enough to re-evaluate the scan command and the add button.
            needsScanRecalculation |= notification.Jobs.Any(job => job.JobDefinition is ScanJob or AddOrUpdateItemsJob);
        }

        foreach (var storageId in affectedStorageIds)
        {
            var storage = Storages?.FirstOrDefault(storage => storage.Id == storageId);
            storage?.SetRunningJobsState(_jobManager.HasActiveJobsForStorage(storageId));
        }

        if (needsScanRecalculation)
        {
            ScanForChangesCommand.NotifyCanExecuteChanged();
            OnPropertyChanged(nameof(IsAddOrUpdateStorageButtonEnabled));
        }

        // Restarts only when notifications arrived after the drain loop ended, and they are
        // handled on the next tick.
        _updateTimer.Stop();
        if (!_pendingUpdates.IsEmpty)
        {
            _updateTimer.Start();
        }
    }

    /// <summary>
    /// Disposes the three cancellable operations from the factory.
    /// </summary>
    public void Dispose()
    {
        _loadStoragesOperation.Dispose();

        _addStorageOperation.Dispose();

        _selectedStorageOperation.Dispose();
    }

    /// <summary>
    /// A label held by exactly one storage is shown unchanged. A shared label gets a 1-based suffix
    /// appended directly in collection order. For example, labels Docs, Docs and Music become
    /// Docs1, Docs2 and Music. Removing an entry renumbers the rest on the next call.
    /// </summary>
    private void RecalculateDisplayLabels()
    {
        if (Storages is null)
        {
            return;
        }

        var storagesByLabel = Storages.GroupBy(storageViewModel => storageViewModel.Label);

        foreach (var group in storagesByLabel)
        {
            var groupList = group.ToList();
            if (groupList.Count == 1)
            {
                groupList[0].DisplayLabel = groupList[0].Label;
            }
            else
            {
                for (int i = 0; i < groupList.Count; i++)
                {
                    groupList[i].DisplayLabel = $"{groupList[i].Label}{i + 1}";
                }
            }
        }
    }

    /// <summary>
    /// Subscribes the new collection so that adds and removals refresh IsEmptyStateVisible, and
    /// raises the property once for the swap itself.
    /// </summary>
    partial void OnStoragesChanged(ObservableCollection<StorageViewModel>? value)
    {
        if (value is not null)
        {
            value.CollectionChanged += Storages_CollectionChanged;
        }

        OnPropertyChanged(nameof(IsEmptyStateVisible));
    }

    /// <summary>
    /// Detaches the handler from the incoming collection before OnStoragesChanged attaches it, so
    /// the collection never holds the handler twice.
    /// </summary>
    partial void OnStoragesChanging(ObservableCollection<StorageViewModel>? value)
    {
        if (value is not null)
        {
            value.CollectionChanged -= Storages_CollectionChanged;
        }
    }

    /// <summary>
    /// Takes and clears the one-shot reveal target, then cancels any earlier selection work before
    /// starting new work. A null selection sends no message.
    /// </summary>
    partial void OnSelectedStorageChanged(StorageViewModel? value)
    {
        var storageViewModel = value;
        var target = _nextRevealTarget;
        _nextRevealTarget = null;

        _selectedStorageOperation.Cancel();

        if (storageViewModel is null)
        {
            return;
        }

        // The returned task is not awaited, and failures are caught and logged inside the
        // delegate. The message is sent on the UI thread only if this run was not cancelled and
        // the storage is still selected, so a stale selection is never announced when selection
        // changes quickly.
        _selectedStorageOperation.RunAsync(ct =>
        {
            try
            {
                Dispatcher.UIThread.Invoke(() =>
                {
                    if (!ct.IsCancellationRequested && SelectedStorage == storageViewModel)
                    {
                        WeakReferenceMessenger.Default.Send(new SelectedStorageChangedMessage(storageViewModel, target));
                    }
                });
            }
            catch (OperationCanceledException) { }
            catch (Exception e)
            {
                _logger.LogError(e, "Failed to select storage {StorageId}", storageViewModel.Id);
            }

            return Task.CompletedTask;
        });
    }
}
