using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.MonitorModels
{
    /// <summary>A message that an event monitor publishes to its subscribers.</summary>
    public abstract class MonitorModel
    {
        /// <summary>What happened (e.g. "detected", "missing", "timetriggered").</summary>
        public string EventType { get; set; }

        /// <summary>When it happened: the time the message was made unless the publisher sets it.</summary>
        public DateTime EventTime { get; set; } = DateTime.Now;

        /// <summary>The publisher that saw it.</summary>
        public string DataSource { get; set; }

        public override string ToString()
        {
            return $"{GetType().Name} [{EventType}] at {EventTime:yyyy-MM-dd HH:mm:ss} from {DataSource ?? "-"}";
        }
    }
}
