// Stand-in plug-in for the V2 monitor framework (MonitorGroupV2Orchestrator): samples this machine's
// physical memory from /proc/meminfo (Linux/Mono, where the stand-ins run) and gives its total and the
// minimum/average/maximum available memory of the samples as data class "7.50".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2;
using IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2.Triggers;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects.Attributes;

namespace SampleMonitors
{
    public class SystemMemorySample : Sample
    {
        public long TotalKB { get; set; }

        public long AvailableKB { get; set; }
    }

    [DataClassKey("7.50")]
    public class SystemMemoryDataClass : MonitorDataClass
    {
        public long TotalMB { get; set; }

        public long MinAvailableMB { get; set; }

        public long AvgAvailableMB { get; set; }

        public long MaxAvailableMB { get; set; }

        public int SampleCount { get; set; }
    }

    public class SystemMemoryMonitor : Monitor<SystemMemorySample, SystemMemoryDataClass, TriggerEventData>
    {
        protected override SystemMemorySample CollectSample(TriggerEventData triggerEventData)
        {
            // lines like "MemAvailable:    8123456 kB"
            var values = File.ReadLines("/proc/meminfo")
                .Select(line => line.Split(':'))
                .Where(parts => parts.Length == 2)
                .ToDictionary(parts => parts[0].Trim(), parts => long.Parse(parts[1].Trim().Split(' ')[0]));
            return new SystemMemorySample { TotalKB = values["MemTotal"], AvailableKB = values["MemAvailable"] };
        }

        protected override SystemMemoryDataClass GetDataClass(List<SystemMemorySample> samples, TriggerEventData triggerEventData)
        {
            if (samples.Count == 0)
            {
                // an event group takes no samples: the memory at the event
                samples = new List<SystemMemorySample> { CollectSample(triggerEventData) };
            }
            return new SystemMemoryDataClass
            {
                DateTime = triggerEventData.Time,
                TotalMB = samples.Last().TotalKB / 1024,
                MinAvailableMB = samples.Min(s => s.AvailableKB) / 1024,
                AvgAvailableMB = (long)samples.Average(s => s.AvailableKB) / 1024,
                MaxAvailableMB = samples.Max(s => s.AvailableKB) / 1024,
                SampleCount = samples.Count,
            };
        }
    }
}
