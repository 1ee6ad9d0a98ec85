using System;
using System.Collections.Generic;
using IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2.Triggers;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2
{
    /// <summary>
    /// A V2 monitor, as a monitor group drives it: opened, sampled when a sample trigger fires, asked for its
    /// data class when an aggregation or event trigger fires, closed. Implement it through <see cref="Monitor{TSample, TDataClass, TTriggerData}"/>.
    /// </summary>
    public interface IMonitor
    {
        string Name { get; }

        /// <summary>The type of the data class the monitor gives (its [DataClassKey] is the class id groups name).</summary>
        Type DataClassType { get; }

        void Open();

        void Close();

        /// <summary>One sample now; null when the monitor has none for this trigger.</summary>
        Sample CollectSample(TriggerEventData triggerEventData);

        /// <summary>The data class made from the samples taken since the last one; null when there is none.</summary>
        MonitorDataClass GetDataClass(List<Sample> samples, TriggerEventData triggerEventData);
    }
}
