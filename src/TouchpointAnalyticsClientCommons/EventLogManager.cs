/*
 * Gives callers an IEventLog that writes Windows event log errors and warnings through
 * EventLogUtils. Every entry carries the requesting type's short name as its source.
 */
using System;
using System.Diagnostics;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Commons.Wrapper;

namespace IXVEVO.TouchpointAnalyticsClient.Commons
{
    public static class EventLogManager
    {
        /// <summary>An event log writer whose entries name the given type as their source.</summary>
        public static IEventLog GetEventLogWrapper(Type type)
        {
            // Type.Name has no namespace, so two types with the same name in different namespaces
            // share one event source.
            return new EventLogWrapper(type.Name);
        }

        private class EventLogWrapper : IEventLog
        {
            private readonly string _source;

            public EventLogWrapper(string source)
            {
                _source = source;
            }

            public void LogWindowsEventError(string message, WindowsEventCodes code)
            {
                EventLogUtils.WriteEntryInEvents(message, EventLogEntryType.Error, code, _source, EventLogEntryType.Error);
            }

            public void LogWindowsEventWarning(string message, WindowsEventCodes code)
            {
                EventLogUtils.WriteEntryInEvents(message, EventLogEntryType.Warning, code, _source, EventLogEntryType.Warning);
            }
        }
    }
}
