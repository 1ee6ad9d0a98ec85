/*
 * Moves the buffered error-level log events of this run into a timestamped file in the common data
 * folder. Each event becomes one line, followed by its exception text when there is one.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using log4net;
using log4net.Appender;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.CriticalEvent
{
    /// <summary>
    /// Keeps the error-level events of this run (the log configuration gathers them in the memory
    /// appender "CriticalEvents") in a file of the data folder.
    /// </summary>
    public class TACriticalEventHelper
    {
        public void CommitEvents()
        {
            // With no appender of that name, events is null and nothing is written.
            var appender = LogManager.GetRepository().GetAppenders().OfType<MemoryAppender>().FirstOrDefault(a => a.Name == "CriticalEvents");
            // PopAllEvents empties the appender, so each event is written only once, and a later
            // call writes only newer events.
            var events = appender?.PopAllEvents();
            if (events == null || events.Length == 0) return;

            var text = new StringBuilder();
            foreach (var loggingEvent in events)
            {
                text.AppendLine($"{loggingEvent.TimeStamp:yyyy-MM-dd HH:mm:ss} {loggingEvent.Level} {loggingEvent.LoggerName} - {loggingEvent.RenderedMessage}");
                if (loggingEvent.ExceptionObject != null) text.AppendLine(loggingEvent.ExceptionObject.ToString());
            }
            Directory.CreateDirectory(TouchpointAnalyticsClientConstants.CommonDataFolderPath);
            // The name has one-second resolution, so two commits in the same second append to the
            // same file.
            File.AppendAllText(Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, $"CriticalEvents_{DateTime.Now:yyyyMMddTHHmmss}.log"), text.ToString());
        }
    }
}
