using System;
using IXVEVO.TouchpointAnalyticsClient.Commons.Statistic;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Monitoring
{
    /// <summary>
    /// A V1 monitor plug-in with the statistics of its data class. Serialised as it stands into the
    /// monitor's .agg file after each aggregation (MonitorKeeper.Save) and read back by ObjectCreator.
    /// </summary>
    public class Monitor
    {
        public Monitor(Type type)
        {
            Type = type;
        }

        /// <summary>The plug-in type (not part of the aggregation content).</summary>
        [JsonIgnore]
        public Type Type { get; }

        /// <summary>The name (Description) of the monitor group the monitor runs in.</summary>
        public string MonitorGroup { get; set; }

        /// <summary>The statistics of the monitor's data class and the result of the last aggregation.</summary>
        public StatisticSummary Summary { get; set; }
    }
}
