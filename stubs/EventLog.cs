// Stand-in for the Windows Event Log wrapper: each entry goes, with its level and code, to the logger.
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using System;
using System.Diagnostics;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Wrapper
{
    public interface IEventLog
    {
        void LogWindowsEventInformation(string message, WindowsEventCodes code);

        void LogWindowsEventWarning(string message, WindowsEventCodes code);

        void LogWindowsEventError(string message, WindowsEventCodes code);
    }

    public static class EventLogManager
    {
        public static IEventLog GetEventLogWrapper(Type type)
        {
            return new EventLogWrapper(LogManager.GetLogger(type));
        }

        private class EventLogWrapper : IEventLog
        {
            private readonly ILog _log;

            public EventLogWrapper(ILog log)
            {
                _log = log;
            }

            public void LogWindowsEventInformation(string message, WindowsEventCodes code) => _log.Info($"[EventLog {(int)code} {code}] {message}");

            public void LogWindowsEventWarning(string message, WindowsEventCodes code) => _log.Warn($"[EventLog {(int)code} {code}] {message}");

            public void LogWindowsEventError(string message, WindowsEventCodes code) => _log.Error($"[EventLog {(int)code} {code}] {message}");
        }
    }

    public static class EventLogUtils
    {
        private static readonly IEventLog EventLog = EventLogManager.GetEventLogWrapper(typeof(EventLogUtils));

        public static void WriteEntryInEvents(string message, EventLogEntryType type, WindowsEventCodes code)
        {
            if (type == EventLogEntryType.Error)
            {
                EventLog.LogWindowsEventError(message, code);
            }
            else if (type == EventLogEntryType.Warning)
            {
                EventLog.LogWindowsEventWarning(message, code);
            }
            else
            {
                EventLog.LogWindowsEventInformation(message, code);
            }
        }
    }
}
