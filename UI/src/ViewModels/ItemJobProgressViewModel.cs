/*
 * Base for footer progress over item-level jobs. Receive queues notifications, and a one-second
 * dispatcher timer applies them in batches instead of one by one. Applying a batch maintains a map
 * from each active job to its item and a set of the items in the current batch. ItemsLeftCount and
 * TotalItemsCount are derived from these, and Progress and CountText follow from those two counts.
 * Subclasses decide which job definitions count and how pausing reaches the job system.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Threading;
using BusinessLogic.Jobs;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Domain.Models;
using Localization;
using FenleNex.Win.SharedDependencies.Utilities.JobProcessing;
using FenleNex.Win.SharedDependencies.Utilities.Option;

namespace UI.ViewModels;

public abstract partial class ItemJobProgressViewModel : ViewModelBase
{
    /// <summary>
    /// Filled by Receive and drained by ApplyPendingUpdates on timer ticks.
    /// </summary>
    private readonly ConcurrentQueue<JobNotification> _pendingUpdates = new();
    private readonly DispatcherTimer _updateTimer;
    /// <summary>
    /// Several jobs can point at one item, so items left are counted as distinct values of this
    /// map.
    /// </summary>
    private readonly Dictionary<JobIdentifier, ItemId> _activeItemJobs = [];
    /// <summary>
    /// An item stays here after its jobs leave the map, which is how it counts as processed. The
    /// set is cleared once no item is left, so the next batch's total starts from zero.
    /// </summary>
    private readonly HashSet<ItemId> _batchItemIds = [];

    protected ItemJobProgressViewModel()
    {
        _updateTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(1000)
        };

        _updateTimer.Tick += (_, _) => ApplyPendingUpdates();
    }

    public abstract string ActivityLabel { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CountText))]
    [NotifyPropertyChangedFor(nameof(ItemsProcessedCount))]
    [NotifyPropertyChangedFor(nameof(Progress))]
    private int _itemsLeftCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CountText))]
    [NotifyPropertyChangedFor(nameof(ItemsProcessedCount))]
    [NotifyPropertyChangedFor(nameof(Progress))]
    private int _totalItemsCount;

    public int ItemsProcessedCount => TotalItemsCount - ItemsLeftCount;

    /// <summary>
    /// Guards against a zero total. For example, 1 of 3 processed gives about 33.3.
    /// </summary>
    public double Progress => TotalItemsCount > 0
        ? (double)ItemsProcessedCount / TotalItemsCount * 100
        : 0;

    public string CountText => string.Format(Localized.FooterProcessingItemsLeft, ItemsProcessedCount, TotalItemsCount);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PauseButtonText))]
    private JobState _state;

    public string PauseButtonText => State == JobState.Paused
        ? Localized.FooterProcessingResume
        : Localized.FooterProcessingPause;

    public void Receive(JobNotification notification)
    {
        // Notifications with no tracked job are dropped before queuing, so they never start the
        // timer.
        if (!notification.Jobs.Any(job => Tracks(job.JobDefinition)))
        {
            return;
        }

        _pendingUpdates.Enqueue(notification);
        _updateTimer.Start();
    }

    protected abstract bool Tracks(IJobDefinition definition);

    [RelayCommand]
    public void TogglePause()
    {
        // Any state other than Paused, including Hidden, toggles to Paused.
        var isPaused = State != JobState.Paused;

        SetPaused(isPaused);

        State = isPaused
            ? JobState.Paused
            : JobState.Running;
    }
    
    protected abstract void SetPaused(bool isPaused);
    
    private void ApplyPendingUpdates()
    {
        // A tick with nothing queued stops the timer, so it only keeps running while updates
        // arrive.
        if (_pendingUpdates.IsEmpty)
        {
             _updateTimer.Stop();
            return;
        }

        while (_pendingUpdates.TryDequeue(out var notification))
        {
            var jobs = notification.Jobs.Where(job => Tracks(job.JobDefinition));

            switch (notification)
            {
                case JobAddedNotification:
                    foreach (var job in jobs)
                    {
                        if (job.TryGetItemId() is Some<ItemId>(var itemId))
                        {
                            _activeItemJobs[job.Identifier] = itemId;
                            _batchItemIds.Add(itemId);
                        }
                    }

                    break;
                // Unless another of its jobs is still active, a removed job's item leaves the
                // batch entirely. This lowers both the total and the count left instead of
                // counting the item as processed.
                case JobRemovedNotification:
                    foreach (var job in jobs)
                    {
                        _activeItemJobs.Remove(job.Identifier);

                        if (job.TryGetItemId() is Some<ItemId>(var itemId) && !_activeItemJobs.ContainsValue(itemId))
                        {
                            _batchItemIds.Remove(itemId);
                        }
                    }

                    break;
                // Any other notification drops the job from the map but keeps its item in the
                // batch, so the item counts as processed. For example, with items 1, 2 and 3
                // added, such a notification for item 1 gives 2 left of 3 (33.3%). A removal for
                // item 2 then gives 1 left of 2 (50%).
                default:
                    foreach (var job in jobs)
                    {
                        _activeItemJobs.Remove(job.Identifier);
                    }

                    break;
            }
        }

        // If notifications were queued during the drain, the timer restarts so they apply on the
        // next tick.
        _updateTimer.Stop();
        if (!_pendingUpdates.IsEmpty)
        {
            _updateTimer.Start();
        }

        ItemsLeftCount = _activeItemJobs.Values.Distinct().Count();

        if (ItemsLeftCount == 0)
        {
            _batchItemIds.Clear();
        }

        TotalItemsCount = _batchItemIds.Count;

        // A pause is kept while items remain, but once none are left the view becomes Hidden
        // whatever the previous state.
        State = ItemsLeftCount > 0
            ? State == JobState.Paused ? JobState.Paused : JobState.Running
            : JobState.Hidden;
    }
}
