// Stands in for the maker's Utilities library (FenleNex.Win.SharedDependencies.Utilities): the job manager, its processors and selectors.
using System.Collections.Concurrent;
using FenleNex.Win.SharedDependencies.Utilities.Mediator.Interfaces;
using Microsoft.Extensions.Logging;

namespace FenleNex.Win.SharedDependencies.Utilities.JobProcessing;

/// <summary>The manager's record of one job: its current snapshot and, while it runs, its cancellation.</summary>
internal sealed class JobEntry(IJobDefinition definition, JobProcessor processor, long sequence)
{
    public readonly IJobDefinition Definition = definition;
    public readonly JobProcessor Processor = processor;
    public readonly long Sequence = sequence;
    public IJob State = new WaitingJob(definition);
    public CancellationTokenSource? Cancellation;
    public Task? Run;
    public int PendingDependencies;
    public bool IsActive => State is WaitingJob or QueuedJob or RunningJob;
}

internal interface IJobSelector
{
    bool IsPaused { get; }
    event Action? Resumed;
    JobEntry Pick(IReadOnlyList<JobEntry> queued);
}

internal sealed class JobSelector<TJobDefinition> : IJobSelector<TJobDefinition>, IJobSelector
    where TJobDefinition : IJobDefinition
{
    private volatile bool _paused;
    private volatile Tuple<Func<TJobDefinition, bool>, Func<TJobDefinition, int>>? _filter;

    public bool IsPaused => _paused;
    public event Action? Resumed;

    public void Pause() => _paused = true;

    public void Resume()
    {
        _paused = false;
        Resumed?.Invoke();
    }

    public void UpdateFilter(Func<TJobDefinition, bool> filter, Func<TJobDefinition, int> priority) => _filter = Tuple.Create(filter, priority);

    public JobEntry Pick(IReadOnlyList<JobEntry> queued)
    {
        var filter = _filter;
        JobEntry? best = null, bestInFilter = null;
        var bestPriority = 0;
        foreach (var entry in queued)
        {
            var job = (TJobDefinition)entry.Definition;
            if (filter != null && filter.Item1(job))
            {
                var priority = filter.Item2(job);
                if (bestInFilter == null || priority < bestPriority || (priority == bestPriority && entry.Sequence < bestInFilter.Sequence))
                    (bestInFilter, bestPriority) = (entry, priority);
            }
            else if (best == null || entry.Sequence < best.Sequence)
                best = entry;
        }
        return bestInFilter ?? best!;
    }
}

/// <summary>Runs the jobs of one definition type, at most <see cref="Concurrency"/> at a time.</summary>
internal sealed class JobProcessor(Type jobType, int concurrency, IJobSelector selector)
{
    public readonly Type JobType = jobType;
    public readonly int Concurrency = concurrency;
    public readonly IJobSelector Selector = selector;
    public readonly List<JobEntry> Queued = [];
    public int Running;
}

/// <summary>
/// Holds every job, moves it through Waiting → Queued → Running → a final state, and publishes one
/// "added" notification per call and one final notification per job, each after the state changed.
/// </summary>
internal sealed class JobManager : IJobManager
{
    private readonly Lock _lock = new();
    private readonly List<JobEntry> _entries = [];
    private readonly Dictionary<JobIdentifier, JobEntry> _byId = [];
    private readonly Dictionary<JobIdentifier, List<JobEntry>> _dependents = [];
    private readonly Dictionary<Type, JobProcessor> _processors = [];
    private readonly List<Action<bool>> _subscribers = [];
    // Notifications and state callbacks, queued under the lock so they go out in the order the states changed.
    private readonly ConcurrentQueue<Func<Task>> _outbox = new();
    private readonly SemaphoreSlim _outboxGate = new(1, 1);
    private readonly INotificationBus _notificationBus;
    private readonly ILogger<JobManager> _logger;
    private long _sequence;
    private int _activeCount;
    private bool _processing;

    public JobManager(IEnumerable<JobProcessor> processors, INotificationBus notificationBus, ILogger<JobManager> logger)
    {
        _notificationBus = notificationBus;
        _logger = logger;
        foreach (var processor in processors)
        {
            _processors[processor.JobType] = processor;
            processor.Selector.Resumed += () => { lock (_lock) Schedule(); };
        }
    }

    public IReadOnlyCollection<IJob> GetAllJobs()
    {
        lock (_lock) return _entries.Select(entry => entry.State).ToArray();
    }

    public async Task<JobIdentifier> AddJob<TJobDefinition>(TJobDefinition jobDefinition) where TJobDefinition : IJobDefinition
    {
        await AddJobs([jobDefinition]).ConfigureAwait(false);
        return jobDefinition.Identifier;
    }

    public async Task<IReadOnlyCollection<JobIdentifier>> AddJobs(IEnumerable<IJobDefinition> jobDefinitions)
    {
        var definitions = jobDefinitions.ToList();
        lock (_lock)
        {
            var added = definitions.Select(definition => new JobEntry(definition, GetProcessor(definition), _sequence++)).ToList();
            foreach (var entry in added)
            {
                _entries.Add(entry);
                _byId[entry.Definition.Identifier] = entry;
                _activeCount++;
            }

            var blocked = new List<JobEntry>();
            foreach (var entry in added)
            {
                foreach (var dependency in entry.Definition.Dependencies)
                {
                    if (!_byId.TryGetValue(dependency, out var dependencyEntry) || !dependencyEntry.IsActive && dependencyEntry.State is not CompletedJob)
                        blocked.Add(entry);
                    else if (dependencyEntry.IsActive)
                    {
                        entry.PendingDependencies++;
                        if (!_dependents.TryGetValue(dependency, out var list)) _dependents[dependency] = list = [];
                        list.Add(entry);
                    }
                }
                if (entry.PendingDependencies == 0 && !blocked.Contains(entry)) Enqueue(entry);
            }

            IReadOnlyCollection<IJob> states = added.Select(entry => entry.State).ToArray();
            Publish(new JobAddedNotification(states));
            foreach (var entry in blocked.Distinct().Where(entry => entry.State is WaitingJob)) Finish(entry, new BlockedJob(entry.Definition));
            Schedule();
        }
        await FlushAsync().ConfigureAwait(false);
        return definitions.Select(definition => definition.Identifier).ToArray();
    }

    public async Task<bool> CancelJobAsync(JobIdentifier jobIdentifier) =>
        (await CancelJobsAsync([jobIdentifier]).ConfigureAwait(false)).Count > 0;

    public async Task<IReadOnlyCollection<JobIdentifier>> CancelJobsAsync(IEnumerable<JobIdentifier> jobIdentifiers)
    {
        var canceled = new List<JobIdentifier>();
        var running = new List<JobEntry>();
        lock (_lock)
        {
            foreach (var identifier in jobIdentifiers.Distinct())
            {
                if (!_byId.TryGetValue(identifier, out var entry)) continue;
                if (entry.State is RunningJob)
                    running.Add(entry);
                else if (entry.IsActive)
                {
                    entry.Processor.Queued.Remove(entry);
                    Finish(entry, new CanceledJob(entry.Definition));
                    canceled.Add(identifier);
                }
            }
        }
        await FlushAsync().ConfigureAwait(false);

        foreach (var entry in running) entry.Cancellation!.Cancel();
        await Task.WhenAll(running.Select(entry => entry.Run!)).ConfigureAwait(false);
        lock (_lock) canceled.AddRange(running.Where(entry => entry.State is CanceledJob).Select(entry => entry.Definition.Identifier));
        return canceled;
    }

    public Task CancelAllJobsAsync()
    {
        List<JobIdentifier> active;
        lock (_lock) active = _entries.Where(entry => entry.IsActive).Select(entry => entry.Definition.Identifier).ToList();
        return CancelJobsAsync(active);
    }

    public async Task RemoveJobsAsync(IEnumerable<JobIdentifier> jobIdentifiers)
    {
        var identifiers = jobIdentifiers.ToHashSet();
        await CancelJobsAsync(identifiers).ConfigureAwait(false);
        lock (_lock)
        {
            var removed = _entries.Where(entry => identifiers.Contains(entry.Definition.Identifier) && !entry.IsActive).ToList();
            if (removed.Count == 0) return;
            foreach (var entry in removed)
            {
                _byId.Remove(entry.Definition.Identifier);
                _dependents.Remove(entry.Definition.Identifier);
            }
            var removedSet = removed.ToHashSet();
            _entries.RemoveAll(removedSet.Contains);
            Publish(new JobRemovedNotification(removed.Select(entry => entry.State).ToArray()));
        }
        await FlushAsync().ConfigureAwait(false);
    }

    public IDisposable SubscribeProcessingState(Action<bool> onProcessingStateChanged)
    {
        lock (_lock)
        {
            _subscribers.Add(onProcessingStateChanged);
            var processing = _processing;
            _outbox.Enqueue(() => Notify([onProcessingStateChanged], processing));
        }
        _ = FlushAsync();
        return new Subscription(() => { lock (_lock) _subscribers.Remove(onProcessingStateChanged); });
    }

    private JobProcessor GetProcessor(IJobDefinition definition) =>
        _processors.TryGetValue(definition.GetType(), out var processor)
            ? processor
            : _processors.Values.FirstOrDefault(candidate => candidate.JobType.IsInstanceOfType(definition))
              ?? throw new InvalidOperationException($"No job processor is registered for {definition.GetType().Name}.");

    /// <summary>Caller holds the lock.</summary>
    private void Enqueue(JobEntry entry)
    {
        entry.State = new QueuedJob(entry.Definition);
        entry.Processor.Queued.Add(entry);
    }

    /// <summary>Starts queued jobs wherever a processor has a free slot and is not paused. Caller holds the lock.</summary>
    private void Schedule()
    {
        foreach (var processor in _processors.Values)
        {
            while (!processor.Selector.IsPaused && processor.Running < processor.Concurrency && processor.Queued.Count > 0)
            {
                var entry = processor.Selector.Pick(processor.Queued);
                processor.Queued.Remove(entry);
                processor.Running++;
                entry.State = new RunningJob(entry.Definition);
                entry.Cancellation = new CancellationTokenSource();
                entry.Run = Task.Run(() => RunAsync(entry));
            }
        }
    }

    private async Task RunAsync(JobEntry entry)
    {
        IJob final;
        try
        {
            final = await ((IExecutableJobDefinition)entry.Definition).ExecuteToFinalStateAsync(entry.Cancellation!.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (entry.Cancellation!.IsCancellationRequested)
        {
            final = new CanceledJob(entry.Definition);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Job {JobType} {Identifier} faulted", entry.Definition.GetType().Name, entry.Definition.Identifier);
            final = new FaultedJob(entry.Definition, exception);
        }

        lock (_lock)
        {
            entry.Processor.Running--;
            Finish(entry, final);
            Schedule();
        }
        await FlushAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Puts the job in its final state, queues its notification and releases or blocks the jobs waiting on it.
    /// Caller holds the lock.
    /// </summary>
    private void Finish(JobEntry entry, IJob final)
    {
        entry.State = final;
        _activeCount--;
        Publish(final switch
        {
            CompletedJob job => new JobCompletedNotification(job),
            FailedJob job => new JobFailedNotification(job),
            FaultedJob job => new JobFaultedNotification(job),
            CanceledJob job => new JobCanceledNotification(job),
            _ => new JobBlockedNotification((BlockedJob)final)
        });

        if (!_dependents.Remove(entry.Definition.Identifier, out var dependents)) return;
        foreach (var dependent in dependents.Where(dependent => dependent.State is WaitingJob))
        {
            if (final is not CompletedJob)
                Finish(dependent, new BlockedJob(dependent.Definition));
            else if (--dependent.PendingDependencies == 0)
                Enqueue(dependent);
        }
    }

    /// <summary>Queues a notification, and a processing-state callback when the manager turns busy or idle. Caller holds the lock.</summary>
    private void Publish(JobNotification notification)
    {
        _outbox.Enqueue(() => _notificationBus.PublishAsync(notification));
        if (_activeCount > 0 == _processing) return;
        _processing = _activeCount > 0;
        var (subscribers, processing) = (_subscribers.ToArray(), _processing);
        _outbox.Enqueue(() => Notify(subscribers, processing));
    }

    private Task Notify(IEnumerable<Action<bool>> subscribers, bool processing)
    {
        foreach (var subscriber in subscribers)
        {
            try { subscriber(processing); }
            catch (Exception exception) { _logger.LogError(exception, "A processing state subscriber failed"); }
        }
        return Task.CompletedTask;
    }

    /// <summary>Sends what the outbox holds, in order; when another caller is already sending, that caller sends it.</summary>
    private async Task FlushAsync()
    {
        while (!_outbox.IsEmpty && _outboxGate.Wait(0))
        {
            try
            {
                while (_outbox.TryDequeue(out var send)) await send().ConfigureAwait(false);
            }
            finally
            {
                _outboxGate.Release();
            }
        }
    }

    private sealed class Subscription(Action dispose) : IDisposable
    {
        public void Dispose() => dispose();
    }
}
