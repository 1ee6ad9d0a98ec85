using System;
using System.Diagnostics;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using log4net;
using log4net.Core;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public static class EventLogUtils
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(EventLogUtils));
        private const string DefaultSource = "TouchpointAnalyticsClientService";

        /// <summary>
        /// Writes an entry of <paramref name="type"/> to the Windows Application event log under
        /// <paramref name="source"/>, with the event code as its id; the message also goes to the
        /// service log at <paramref name="logType"/>.
        /// </summary>
        public static void WriteEntryInEvents(string message, EventLogEntryType type, WindowsEventCodes code, string source = DefaultSource, EventLogEntryType logType = EventLogEntryType.Information)
        {
            var level = logType == EventLogEntryType.Error ? Level.Error : logType == EventLogEntryType.Warning ? Level.Warn : Level.Info;
            LOG.Logger.Log(typeof(EventLogUtils), level, $"[{source}:{code}] {message}", null);
            try
            {
                if (!EventLog.SourceExists(source))
                {
                    EventLog.CreateEventSource(source, "Application");
                }
                EventLog.WriteEntry(source, message, type, (int)code);
            }
            catch (Exception e)
            {
                LOG.Debug($"Unable to write to the event log ({source}): {e.Message}");
            }
        }
    }
}
