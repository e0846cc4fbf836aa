// Stands in for the maker's Utilities library (FenleNex.Win.SharedDependencies.Utilities): mediator (notification bus).
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading.Channels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace FenleNex.Win.SharedDependencies.Utilities.Mediator.Interfaces
{
    public interface INotification { }

    public interface INotificationHandler<in TNotification> where TNotification : INotification
    {
        Task Handle(TNotification notification, CancellationToken cancellationToken = default);
    }

    public interface INotificationBus
    {
        /// <summary>Queues the notification for the <see cref="NotificationProcessor"/> and returns at once.</summary>
        Task PublishAsync<TNotification>(TNotification notification, CancellationToken cancellationToken = default)
            where TNotification : INotification;
    }
}

namespace FenleNex.Win.SharedDependencies.Utilities.Mediator
{
    using FenleNex.Win.SharedDependencies.Utilities.Mediator.Interfaces;

    public static class MediatorServiceCollectionExtensions
    {
        /// <summary>Registers the singleton <see cref="INotificationBus"/> and the hosted <see cref="NotificationProcessor"/>.</summary>
        public static IServiceCollection AddMediator(this IServiceCollection services)
        {
            services.TryAddSingleton<NotificationBus>();
            services.TryAddSingleton<INotificationBus>(sp => sp.GetRequiredService<NotificationBus>());
            services.AddHostedService(sp => new NotificationProcessor(sp.GetRequiredService<NotificationBus>(), sp,
                sp.GetRequiredService<ILogger<NotificationProcessor>>()));
            return services;
        }

        /// <summary>Registers THandler as a singleton handler of TNotification (and of notifications derived from it).</summary>
        public static IServiceCollection AddNotificationHandler<THandler, TNotification>(this IServiceCollection services)
            where THandler : class, INotificationHandler<TNotification>
            where TNotification : INotification
        {
            services.AddSingleton<INotificationHandler<TNotification>, THandler>();
            return services;
        }
    }

    internal sealed class NotificationBus : INotificationBus
    {
        internal readonly Channel<INotification> Queue =
            Channel.CreateUnbounded<INotification>(new UnboundedChannelOptions { SingleReader = true });

        public Task PublishAsync<TNotification>(TNotification notification, CancellationToken cancellationToken = default)
            where TNotification : INotification
        {
            Queue.Writer.TryWrite(notification);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Delivers queued notifications one at a time, in the order they were published, to every handler registered
    /// for the notification's type or a type it derives from. Handlers are resolved at delivery; a handler's
    /// exception is logged and the remaining handlers still run.
    /// </summary>
    public sealed class NotificationProcessor : BackgroundService
    {
        private static readonly ConcurrentDictionary<Type, (Type Service, MethodInfo Handle)[]> Targets = new();
        private readonly NotificationBus _bus;
        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger<NotificationProcessor> _logger;

        internal NotificationProcessor(NotificationBus bus, IServiceProvider serviceProvider, ILogger<NotificationProcessor> logger)
        {
            _bus = bus;
            _serviceProvider = serviceProvider;
            _logger = logger;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            await foreach (var notification in _bus.Queue.Reader.ReadAllAsync(stoppingToken))
            {
                foreach (var (service, handle) in Targets.GetOrAdd(notification.GetType(), GetTargets))
                {
                    IEnumerable<object?> handlers;
                    try
                    {
                        handlers = _serviceProvider.GetServices(service);
                    }
                    catch (Exception exception)
                    {
                        _logger.LogError(exception, "Could not resolve the handlers of {Notification}", notification.GetType().Name);
                        continue;
                    }

                    foreach (var handler in handlers)
                    {
                        try
                        {
                            await ((Task)handle.Invoke(handler, [notification, stoppingToken])!).ConfigureAwait(false);
                        }
                        catch (Exception exception)
                        {
                            _logger.LogError(exception is TargetInvocationException { InnerException: { } inner } ? inner : exception,
                                "{Handler} failed to handle {Notification}", handler?.GetType().Name, notification.GetType().Name);
                        }
                    }
                }
            }
        }

        /// <summary>The handler interfaces for the type itself, then its base classes and interfaces that are notifications.</summary>
        private static (Type, MethodInfo)[] GetTargets(Type notificationType)
        {
            var types = new List<Type>();
            for (var type = notificationType; type != null && typeof(INotification).IsAssignableFrom(type); type = type.BaseType)
                types.Add(type);
            types.AddRange(notificationType.GetInterfaces().Where(typeof(INotification).IsAssignableFrom));

            return types.Select(type => typeof(INotificationHandler<>).MakeGenericType(type))
                        .Select(service => (service, service.GetMethod(nameof(INotificationHandler<INotification>.Handle))!))
                        .ToArray();
        }
    }
}
