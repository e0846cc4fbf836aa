// Stands in for the maker's Utilities library (FenleNex.Win.SharedDependencies.Utilities): job processing types and registration.
using FenleNex.Win.SharedDependencies.Utilities.Mediator.Interfaces;
using FenleNex.Win.SharedDependencies.Utilities.Result;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;

namespace FenleNex.Win.SharedDependencies.Utilities.JobProcessing;

public interface IJobPayload { }
public interface IJobFailure { }
public sealed record NoJobPayload : IJobPayload { public static NoJobPayload Instance { get; } = new(); }
public sealed record NoJobFailure : IJobFailure { public static NoJobFailure Instance { get; } = new(); }

public readonly record struct JobIdentifier(Guid Value)
{
    public static JobIdentifier New() => new(Guid.NewGuid());
    public override string ToString() => Value.ToString();
}

public interface IJobDefinition
{
    JobIdentifier Identifier { get; }
    IReadOnlyCollection<JobIdentifier> Dependencies { get; }
}

/// <summary>Lets the job manager run a definition without knowing its payload and failure types.</summary>
internal interface IExecutableJobDefinition
{
    /// <summary>Runs the job and gives its final state: Completed on success, Failed on failure.</summary>
    Task<IJob> ExecuteToFinalStateAsync(CancellationToken cancellationToken);
}

/// <summary>A unit of work; it runs only after every job it depends on has completed.</summary>
public abstract class JobDefinition<TPayload, TFailure> : IJobDefinition, IExecutableJobDefinition
    where TPayload : IJobPayload
    where TFailure : IJobFailure
{
    protected JobDefinition(params JobIdentifier[] dependencies)
    {
        Identifier = JobIdentifier.New();
        Dependencies = dependencies ?? [];
    }

    public JobIdentifier Identifier { get; }
    public IReadOnlyCollection<JobIdentifier> Dependencies { get; }
    public abstract Task<Result<TPayload, TFailure>> ExecuteAsync(CancellationToken cancellationToken);

    async Task<IJob> IExecutableJobDefinition.ExecuteToFinalStateAsync(CancellationToken cancellationToken)
    {
        var result = await ExecuteAsync(cancellationToken).ConfigureAwait(false);
        return result.IsSuccess ? new CompletedJob(this, result.Value!) : new FailedJob(this, result.Error!);
    }
}

public interface IJob
{
    JobIdentifier Identifier { get; }
    IJobDefinition JobDefinition { get; }
    Type JobType { get; }
    IReadOnlyCollection<JobIdentifier> Dependencies { get; }
}

/// <summary>Immutable snapshot of a job in one state; a state change produces a new snapshot.</summary>
public abstract record Job(IJobDefinition JobDefinition) : IJob
{
    public JobIdentifier Identifier => JobDefinition.Identifier;
    public Type JobType => JobDefinition.GetType();
    public IReadOnlyCollection<JobIdentifier> Dependencies => JobDefinition.Dependencies;
}
public sealed record WaitingJob(IJobDefinition JobDefinition) : Job(JobDefinition);
public sealed record QueuedJob(IJobDefinition JobDefinition) : Job(JobDefinition);
public sealed record RunningJob(IJobDefinition JobDefinition) : Job(JobDefinition);
public sealed record CompletedJob(IJobDefinition JobDefinition, IJobPayload Payload) : Job(JobDefinition);
public sealed record FailedJob(IJobDefinition JobDefinition, IJobFailure Failure) : Job(JobDefinition);
public sealed record FaultedJob(IJobDefinition JobDefinition, Exception Exception) : Job(JobDefinition);
public sealed record CanceledJob(IJobDefinition JobDefinition) : Job(JobDefinition);
public sealed record BlockedJob(IJobDefinition JobDefinition) : Job(JobDefinition);

public abstract record JobNotification : INotification
{
    public abstract IReadOnlyCollection<IJob> Jobs { get; }
}
public sealed record JobAddedNotification(IReadOnlyCollection<IJob> AddedJobs) : JobNotification { public override IReadOnlyCollection<IJob> Jobs => AddedJobs; }
public sealed record JobRemovedNotification(IReadOnlyCollection<IJob> RemovedJobs) : JobNotification { public override IReadOnlyCollection<IJob> Jobs => RemovedJobs; }
public sealed record JobCompletedNotification(CompletedJob CompletedJob) : JobNotification { public override IReadOnlyCollection<IJob> Jobs => [CompletedJob]; }
public sealed record JobFailedNotification(FailedJob FailedJob) : JobNotification { public override IReadOnlyCollection<IJob> Jobs => [FailedJob]; }
public sealed record JobFaultedNotification(FaultedJob FaultedJob) : JobNotification { public override IReadOnlyCollection<IJob> Jobs => [FaultedJob]; }
public sealed record JobCanceledNotification(CanceledJob CanceledJob) : JobNotification { public override IReadOnlyCollection<IJob> Jobs => [CanceledJob]; }
public sealed record JobBlockedNotification(BlockedJob BlockedJob) : JobNotification { public override IReadOnlyCollection<IJob> Jobs => [BlockedJob]; }

public interface IJobManager
{
    /// <summary>A snapshot of every job the manager holds, in the order they were added.</summary>
    IReadOnlyCollection<IJob> GetAllJobs();
    Task<JobIdentifier> AddJob<TJobDefinition>(TJobDefinition jobDefinition) where TJobDefinition : IJobDefinition;
    Task<IReadOnlyCollection<JobIdentifier>> AddJobs(IEnumerable<IJobDefinition> jobDefinitions);
    Task<bool> CancelJobAsync(JobIdentifier jobIdentifier);
    /// <summary>Cancels the jobs that are still active and gives the identifiers of those that ended canceled.</summary>
    Task<IReadOnlyCollection<JobIdentifier>> CancelJobsAsync(IEnumerable<JobIdentifier> jobIdentifiers);
    Task CancelAllJobsAsync();
    Task RemoveJobsAsync(IEnumerable<JobIdentifier> jobIdentifiers);
    /// <summary>Calls back with true while jobs are active and false when none are; once at once with the current state.</summary>
    IDisposable SubscribeProcessingState(Action<bool> onProcessingStateChanged);
}

/// <summary>Decides which queued job of one type runs next.</summary>
public interface IJobSelector<TJobDefinition> where TJobDefinition : IJobDefinition
{
    /// <summary>Starts no new job of this type until <see cref="Resume"/>; running jobs finish.</summary>
    void Pause();
    void Resume();
    /// <summary>Jobs passing the filter go first, lowest priority value first; the rest follow in arrival order.</summary>
    void UpdateFilter(Func<TJobDefinition, bool> filter, Func<TJobDefinition, int> priority);
}

public static class JobProcessingServiceCollectionExtensions
{
    /// <summary>Registers the singleton <see cref="IJobManager"/>; jobs start as soon as they are added.</summary>
    public static IServiceCollection AddJobProcessing(this IServiceCollection services)
    {
        services.TryAddSingleton<IJobManager>(sp => new JobManager(sp.GetServices<JobProcessor>(),
            sp.GetRequiredService<INotificationBus>(), sp.GetRequiredService<ILogger<JobManager>>()));
        return services;
    }

    /// <summary>Registers a processor running at most <paramref name="concurrency"/> jobs of this type at once, and its selector.</summary>
    public static IServiceCollection AddJobProcessorFor<TJobDefinition>(this IServiceCollection services, int concurrency)
        where TJobDefinition : class, IJobDefinition
    {
        services.AddSingleton<JobSelector<TJobDefinition>>();
        services.AddSingleton<IJobSelector<TJobDefinition>>(sp => sp.GetRequiredService<JobSelector<TJobDefinition>>());
        services.AddSingleton(sp => new JobProcessor(typeof(TJobDefinition), concurrency,
            sp.GetRequiredService<JobSelector<TJobDefinition>>()));
        return services;
    }
}
