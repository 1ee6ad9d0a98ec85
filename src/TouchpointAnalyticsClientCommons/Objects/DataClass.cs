using System;
using System.Reflection;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects.Attributes;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    /// <summary>A record of collected data, identified by its class id and version.</summary>
    public abstract class DataClass
    {
        [JsonProperty("V")]
        public virtual string ClassVersion => "1.0";

        public virtual string ClassID => GetType().GetCustomAttribute<DataClassKey>()?.value;

        public DateTime DateTime { get; set; } = DateTime.Now;
    }

    /// <summary>A data class collected by a monitor of a monitor group.</summary>
    public abstract class MonitorDataClass : DataClass
    {
        public string GroupName { get; set; }

        public string GroupVersion { get; set; }
    }
}
