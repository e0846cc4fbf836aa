// Stand-in for the maker's Utilities library, which cannot be had: only the members the project calls.
#nullable enable
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

// ───────────────────────── CQRS ─────────────────────────
namespace FenleNex.Win.SharedDependencies.Utilities.CQRS
{
    public interface ICommand { }
    public interface ICommand<out TResult> { }
    public interface IQuery<out TResult> { }

    public interface ICommandHandler<in TCommand> where TCommand : ICommand
    {
        Task Handle(TCommand command, CancellationToken cancellationToken = default);
    }
    public interface ICommandHandler<in TCommand, TResult> where TCommand : ICommand<TResult>
    {
        Task<TResult> Handle(TCommand command, CancellationToken cancellationToken = default);
    }
    public interface IQueryHandler<in TQuery, TResult> where TQuery : IQuery<TResult>
    {
        Task<TResult> Handle(TQuery query, CancellationToken cancellationToken = default);
    }
}

// ───────────────────────── Mediator ─────────────────────────
namespace FenleNex.Win.SharedDependencies.Utilities.Mediator.Interfaces
{
    public interface INotification { }

    public interface INotificationHandler<in TNotification> where TNotification : INotification
    {
        Task Handle(TNotification notification, CancellationToken cancellationToken = default);
    }

    public interface INotificationBus
    {
        Task PublishAsync<TNotification>(TNotification notification, CancellationToken cancellationToken = default)
            where TNotification : INotification;
    }
}

namespace FenleNex.Win.SharedDependencies.Utilities.Mediator
{
    using FenleNex.Win.SharedDependencies.Utilities.Mediator.Interfaces;

    public static class MediatorServiceCollectionExtensions          // class name is free
    {
        /// Registers INotificationBus (singleton) and the NotificationProcessor (hosted background consumer).
        public static IServiceCollection AddMediator(this IServiceCollection services) => services;

        /// Registers THandler as a *singleton* INotificationHandler<TNotification>. Must work before or after AddMediator.
        public static IServiceCollection AddNotificationHandler<THandler, TNotification>(this IServiceCollection services)
            where THandler : class, INotificationHandler<TNotification>
            where TNotification : INotification => services;
    }

    /// Name is fixed: its logger category "FenleNex.Win.SharedDependencies.Utilities.Mediator.NotificationProcessor"
    /// is filtered in 004_UI/src/DependencyInjection/DependencyInjection.cs:232.
    public sealed class NotificationProcessor { }
}

// ───────────────────────── Option ─────────────────────────
namespace FenleNex.Win.SharedDependencies.Utilities.Option
{
    public abstract record Option<T>
    {
        // Instance methods (NOT extensions): two callers use them without importing this namespace.
        public Option<TResult> Map<TResult>(Func<T, TResult> map) => throw new NotImplementedException();
        public Option<TResult> MapOptional<TResult>(Func<T, Option<TResult>> bind) => throw new NotImplementedException();
        public T Reduce(T whenNone) => throw new NotImplementedException();
        public Task<T> ReduceAsync(Func<Task<T>> whenNone) => throw new NotImplementedException();
    }
    public sealed record Some<T>(T Value) : Option<T>;
    public sealed record None<T> : Option<T>;

    public static class Option
    {
        public static Option<T> Some<T>(T value) => value is null ? new None<T>() : new Some<T>(value);   // null ⇒ None
        public static Option<T> None<T>() => new None<T>();
    }

    public static class OptionExtensions                              // name fixed by `using static` in ItemJobsService.cs:11
    {
        public static IEnumerable<T> Choose<T>(this IEnumerable<Option<T>> options) => throw new NotImplementedException();
    }
}

// ───────────────────────── Result ─────────────────────────
namespace FenleNex.Win.SharedDependencies.Utilities.Result
{
    public abstract record Result<TSuccess, TFailure>
    {
        public static Result<TSuccess, TFailure> Success(TSuccess value) => throw new NotImplementedException();
        public static Result<TSuccess, TFailure> Failure(TFailure failure) => throw new NotImplementedException();
    }
}

// ───────────────────────── JobProcessing ─────────────────────────
namespace FenleNex.Win.SharedDependencies.Utilities.JobProcessing
{
    using FenleNex.Win.SharedDependencies.Utilities.Mediator.Interfaces;
    using FenleNex.Win.SharedDependencies.Utilities.Result;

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

    public abstract class JobDefinition<TPayload, TFailure> : IJobDefinition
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
    }

    public interface IJob
    {
        JobIdentifier Identifier { get; }
        IJobDefinition JobDefinition { get; }
        Type JobType { get; }
        IReadOnlyCollection<JobIdentifier> Dependencies { get; }
    }

    /// Immutable snapshot of a job in one state; a state change produces a new snapshot.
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
        IReadOnlyCollection<IJob> GetAllJobs();
        Task<JobIdentifier> AddJob<TJobDefinition>(TJobDefinition jobDefinition) where TJobDefinition : IJobDefinition;
        Task<IReadOnlyCollection<JobIdentifier>> AddJobs(IEnumerable<IJobDefinition> jobDefinitions);
        Task<bool> CancelJobAsync(JobIdentifier jobIdentifier);
        Task<IReadOnlyCollection<JobIdentifier>> CancelJobsAsync(IEnumerable<JobIdentifier> jobIdentifiers);
        Task CancelAllJobsAsync();
        Task RemoveJobsAsync(IEnumerable<JobIdentifier> jobIdentifiers);
        IDisposable SubscribeProcessingState(Action<bool> onProcessingStateChanged);
    }

    public interface IJobSelector<TJobDefinition> where TJobDefinition : IJobDefinition
    {
        void Pause();
        void Resume();
        void UpdateFilter(Func<TJobDefinition, bool> filter, Func<TJobDefinition, int> priority);
    }

    public static class JobProcessingServiceCollectionExtensions      // class name is free
    {
        public static IServiceCollection AddJobProcessing(this IServiceCollection services) => services;
        public static IServiceCollection AddJobProcessorFor<TJobDefinition>(this IServiceCollection services, int concurrency)
            where TJobDefinition : class, IJobDefinition => services;
    }
}

// ───────────────────────── Settings ─────────────────────────
namespace FenleNex.Win.SharedDependencies.Utilities.Settings.Interfaces
{
    public interface ISettingsProvider
    {
        void Initialize(string applicationName);
        void AddSupportedSetting(string key, object? defaultValue);
        T? GetValue<T>(string key);
        void SetValue<T>(string key, T value);
        void DeleteValue(string key);
    }
}
namespace FenleNex.Win.SharedDependencies.Utilities.Settings
{
    using FenleNex.Win.SharedDependencies.Utilities.Settings.Interfaces;

    public class RegistrySettings : ISettingsProvider
    {
        public RegistrySettings() { }
        public void Initialize(string applicationName) { }
        public void AddSupportedSetting(string key, object? defaultValue) { }
        public T? GetValue<T>(string key) => default;
        public void SetValue<T>(string key, T value) { }
        public void DeleteValue(string key) { }
    }

    public static class ApplicationInfo
    {
        public static Version? ApplicationVersion => Assembly.GetEntryAssembly()?.GetName().Version;
        public static string EntryAssemblyLocation => Assembly.GetEntryAssembly()?.Location ?? "";
        public static string ExecutingAssemblyLocation => Assembly.GetExecutingAssembly().Location;
    }
}

// ───────────────────────── Logging ─────────────────────────
namespace FenleNex.Win.SharedDependencies.Utilities.Logging
{
    public interface IAbstractLogger { }                               // name is free
    public interface IAbstractLogger<out TCategory> : IAbstractLogger { }
    public static class AbstractLoggerFactory
    {
        public static IAbstractLogger<T> Create<T>(ILogger<T> logger) => throw new NotImplementedException();
    }
}
namespace FenleNex.Win.SharedDependencies.Utilities.Logging.Adapters
{
    public sealed class Log4NetProvider : ILoggerProvider
    {
        public Log4NetProvider(Action<log4net.Repository.Hierarchy.Hierarchy> configure) { }
        public ILogger CreateLogger(string categoryName) => throw new NotImplementedException();
        public void Dispose() { }
    }
}

// ───────────────────────── Http / Formatting / FileSystem / Metrics ─────────────────────────
namespace FenleNex.Win.SharedDependencies.Utilities.Http
{
    public sealed class VanityRedirectHelper
    {
        public static VanityRedirectHelper Instance { get; } = new();
        public string BuyLicenseUrl(string source) => throw new NotImplementedException();
        public string AddActivationsUrl(string productKey, string source) => throw new NotImplementedException();
        public string ExtendUrl(string productKey, string source) => throw new NotImplementedException();
    }
    public sealed class AcknowledgementsUrlHelper
    {
        public AcknowledgementsUrlHelper(string applicationName, string version) { }
        public string AcknowledgementsUrl() => throw new NotImplementedException();
    }
}
namespace FenleNex.Win.SharedDependencies.Utilities.Formatting
{
    public static class VersionFormattingExtensions                    // class name is free
    {
        public static string ToFriendlyString(this Version version, bool includeRevision) => throw new NotImplementedException();
    }
}
namespace FenleNex.Win.SharedDependencies.Utilities.FileSystem
{
    public static class FileFolderHelper
    {
        public static void ShowItemsInNativeFileBrowser(string[] paths) { }
        public static void ShowUrlInWindowsDefaultBrowser(string url) { }
    }
}
namespace FenleNex.Win.SharedDependencies.Utilities.Metrics
{
    public sealed class MetricHelper
    {
        public static MetricHelper Instance { get; } = new();
        public Task InitializeMetrics(string applicationName, string applicationVersion, string server) => Task.CompletedTask;
        public void SendMessages(string eventName, Dictionary<string, object>? properties = null) { }
    }
}

// ───────────────────────── Hardware.StorageIdentification ─────────────────────────
namespace FenleNex.Win.SharedDependencies.Utilities.Hardware.StorageIdentification
{
    public enum IdentificationOutcome
    {
        NotApplicable, Unreachable, TransientError,
        Success,                     // AddOrUpdateStorageCommandHandler.cs:69
        VolumeIdentity = Success,    // StorageService.cs:131      (recommended alias, see spec)
        Resolved = Success,          // PostHogServiceExtensions.cs:33
    }
    public sealed record StorageIdentity(string? Identifier);          // type name is free
    public sealed record StorageIdentityResult(
        IdentificationOutcome Outcome,
        StorageIdentity? Identity,
        string? Detail,
        IReadOnlyDictionary<string, string> Evidence);
    public interface IStorageIdentificationService
    {
        Task<StorageIdentityResult> IdentifyAsync(string path, CancellationToken cancellationToken = default);
    }
    public sealed class StorageIdentificationService : IStorageIdentificationService
    {
        public Task<StorageIdentityResult> IdentifyAsync(string path, CancellationToken cancellationToken = default)
            => Task.FromResult(new StorageIdentityResult(IdentificationOutcome.NotApplicable, null, null, new Dictionary<string, string>()));
    }
}

// ───────────────────────── SentryHelper ─────────────────────────
namespace FenleNex.Win.SharedDependencies.Utilities.SentryHelper
{
    using FenleNex.Win.SharedDependencies.Utilities.Logging;

    public class SentryAttachment
    {
        public SentryAttachment() { FileName = string.Empty; }
        public SentryAttachment(string fileName) { FileName = fileName; }
        public string FileName { get; protected set; }
    }

    public class SentryHelper
    {
        public SentryHelper(IAbstractLogger logger) { }
        public static void SendSavedCrashReports(string crashReportsFolderPath) { }
        public static void RemoveLoggingAttachments(string folderPath) { }
        public static global::Sentry.SentryEvent? ShowDialog<TAttachment>(
            global::Sentry.SentryEvent sentryEvent,
            Func<bool, List<string>?> showFeedbackDialog,
            Func<Func<List<string>>, List<string>> uiThreadDispatcher,
            string? crashReportsFolderPath,
            Action restartApplication,
            string? accountEmailAddress,
            string? releaseType)
            where TAttachment : SentryAttachment, new() => sentryEvent;
    }
}

// ───────────────────────── namespaces that are imported but contribute nothing ─────────────────────────
namespace FenleNex.Win.SharedDependencies.Utilities.Guard { internal static class NamespacePlaceholder { } }
namespace FenleNex.Win.SharedDependencies.Utilities.Collection { internal static class NamespacePlaceholder { } }
namespace FenleNex.Win.SharedDependencies.Utilities.Extensions { internal static class NamespacePlaceholder { } }
namespace FenleNex.Win.SharedDependencies.Utilities.ExtensionMethods.EnumerableThings { internal static class NamespacePlaceholder { } }
namespace FenleNex.Utilities { internal static class NamespacePlaceholder { } }
