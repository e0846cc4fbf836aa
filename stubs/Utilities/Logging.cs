// Stands in for the maker's Utilities library (FenleNex.Win.SharedDependencies.Utilities): logging adapters.
using System.Reflection;
using log4net;
using log4net.Core;
using log4net.Repository.Hierarchy;
using Microsoft.Extensions.Logging;

namespace FenleNex.Win.SharedDependencies.Utilities.Logging
{
    /// <summary>The logger the maker's libraries take; it forwards to a Microsoft.Extensions.Logging logger.</summary>
    public interface IAbstractLogger : Microsoft.Extensions.Logging.ILogger
    {
        void LogDebug(string message, params object?[] args) => LoggerExtensions.LogDebug(this, message, args);
        void LogInformation(string message, params object?[] args) => LoggerExtensions.LogInformation(this, message, args);
        void LogWarning(string message, params object?[] args) => LoggerExtensions.LogWarning(this, message, args);
        void LogError(string message, params object?[] args) => LoggerExtensions.LogError(this, message, args);
        void LogError(Exception? exception, string message, params object?[] args) => LoggerExtensions.LogError(this, exception, message, args);
    }

    public interface IAbstractLogger<out TCategory> : IAbstractLogger { }

    public static class AbstractLoggerFactory
    {
        public static IAbstractLogger<T> Create<T>(ILogger<T> logger) => new AbstractLogger<T>(logger);

        private sealed class AbstractLogger<T>(ILogger<T> logger) : IAbstractLogger<T>
        {
            public IDisposable? BeginScope<TState>(TState state) where TState : notnull => logger.BeginScope(state);
            public bool IsEnabled(LogLevel logLevel) => logger.IsEnabled(logLevel);
            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) =>
                logger.Log(logLevel, eventId, state, exception, formatter);
        }
    }
}

namespace FenleNex.Win.SharedDependencies.Utilities.Logging.Adapters
{
    /// <summary>Writes Microsoft.Extensions.Logging output to log4net's default repository.</summary>
    public sealed class Log4NetProvider : ILoggerProvider
    {
        private readonly Hierarchy _hierarchy;

        /// <param name="configure">Adds the appenders; called once with the default repository.</param>
        public Log4NetProvider(Action<Hierarchy> configure)
        {
            _hierarchy = (Hierarchy)LogManager.GetRepository(Assembly.GetEntryAssembly() ?? typeof(Log4NetProvider).Assembly);
            configure(_hierarchy);
            _hierarchy.Root.Level = Level.All;
            _hierarchy.Configured = true;
        }

        public Microsoft.Extensions.Logging.ILogger CreateLogger(string categoryName) => new Log4NetLogger(_hierarchy.GetLogger(categoryName));

        public void Dispose() => _hierarchy.ResetConfiguration();

        private sealed class Log4NetLogger(log4net.Core.ILogger logger) : Microsoft.Extensions.Logging.ILogger
        {
            public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

            public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None && logger.IsEnabledFor(ToLevel(logLevel));

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
            {
                if (IsEnabled(logLevel))
                    logger.Log(typeof(Log4NetLogger), ToLevel(logLevel), formatter(state, exception), exception);
            }

            private static Level ToLevel(LogLevel logLevel) => logLevel switch
            {
                LogLevel.Trace => Level.Trace,
                LogLevel.Debug => Level.Debug,
                LogLevel.Information => Level.Info,
                LogLevel.Warning => Level.Warn,
                LogLevel.Error => Level.Error,
                _ => Level.Fatal
            };
        }
    }
}
