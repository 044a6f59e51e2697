/*
 * Wraps log4net behind a small ILog interface. The first GetLogger call configures this assembly's
 * logger repository once, with a single console appender on standard error, and every logger is
 * created in that repository. Because the appender threshold is Info, Debug messages are dropped.
 */
using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper
{
    public interface ILog
    {
        void Debug(object message, System.Exception exception = null);

        void DebugFormat(string format, params object[] args);

        void Info(object message, System.Exception exception = null);

        void Warn(object message, System.Exception exception = null);

        void Error(object message, System.Exception exception = null);
    }

    public static class LogManager
    {
        /// <summary>
        /// Lazy&lt;T&gt; runs Configure only once, even when several static LOG fields are
        /// initialised at the same time from different threads.
        /// </summary>
        private static readonly Lazy<log4net.Repository.ILoggerRepository> Repository = new Lazy<log4net.Repository.ILoggerRepository>(Configure);

        public static ILog GetLogger(Type type)
        {
            return new Logger(log4net.LogManager.GetLogger(Repository.Value.Name, type));
        }

        private static log4net.Repository.ILoggerRepository Configure()
        {
            log4net.Repository.ILoggerRepository repository = log4net.LogManager.GetRepository(typeof(LogManager).Assembly);
            log4net.Layout.PatternLayout layout = new log4net.Layout.PatternLayout("%date %-5level %logger - %message%newline%exception");
            // Writing to standard error keeps log lines out of the JSON lines that Program writes
            // to standard output.
            log4net.Appender.ConsoleAppender appender = new log4net.Appender.ConsoleAppender { Target = log4net.Appender.ConsoleAppender.ConsoleError, Layout = layout, Threshold = log4net.Core.Level.Info };
            // log4net appenders apply property values only after ActivateOptions, so this call
            // must come after the properties are set.
            appender.ActivateOptions();
            log4net.Config.BasicConfigurator.Configure(repository, appender);
            return repository;
        }

        /// <summary>
        /// Forwards each call unchanged to the log4net logger for the requested type.
        /// </summary>
        private class Logger : ILog
        {
            private readonly log4net.ILog _log;

            public Logger(log4net.ILog log)
            {
                _log = log;
            }

            public void Debug(object message, System.Exception exception = null) => _log.Debug(message, exception);

            public void DebugFormat(string format, params object[] args) => _log.DebugFormat(format, args);

            public void Info(object message, System.Exception exception = null) => _log.Info(message, exception);

            public void Warn(object message, System.Exception exception = null) => _log.Warn(message, exception);

            public void Error(object message, System.Exception exception = null) => _log.Error(message, exception);
        }
    }
}
