using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2.Enums
{
    /// <summary>How a V2 monitor group runs: samples aggregated on aggregation triggers, or data classes made on event triggers.</summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum MonitorGroupType
    {
        AGGREGATION,
        EVENT,
        /// <summary>The configuration's name of an aggregation group.</summary>
        SAMPLED = AGGREGATION,
    }

    /// <summary>When an aggregation group starts: at once, at the next full hour, or at the next noon or midnight.</summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum AggregationType
    {
        NONE,
        HOURLY,
        TWICE_DAILY,
    }

    /// <summary>When a group's data classes are uploaded: at once, or at a random time within the hour.</summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum TransferType
    {
        IMMEDIATE,
        ONCE_PER_HOUR,
    }
}
