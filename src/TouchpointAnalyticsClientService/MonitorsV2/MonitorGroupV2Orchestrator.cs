using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects.Attributes;
using IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2;
using IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2.Enums;
using IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2.Triggers;
using IXVEVO.TouchpointAnalyticsClient.Service.MonitorsV2.Confs;
using log4net;
using log4net.Repository.Hierarchy;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Service.MonitorsV2
{
    class MonitorGroupV2Orchestrator
    {
        private readonly List<MonitorGroup> _monitorGroups;

        private static readonly ILog LOG = LogManager.GetLogger(typeof(MonitorGroupV2Orchestrator));

        public MonitorGroupV2Orchestrator()
        {
            // Begin and Stop iterate this list, so it is never null, even when nothing loads.
            _monitorGroups = LoadGroups() ?? new List<MonitorGroup>();
        }

        public void Begin()
        {
            // Groups start in configuration order. If one group's Begin throws, the groups after
            // it are not started.
            _monitorGroups.ForEach(group => group.Begin());
        }

        public void Stop()
        {
            _monitorGroups.ForEach(group => group.Stop());
        }

        private string ClassIdForMonitor(IMonitor monitor)
        {
            return monitor.DataClassType.GetCustomAttribute<DataClassKey>().value;
        }

        private Trigger GetTriggerForConf(TriggerConf conf)
        {
            // Type names match exactly and are case-sensitive. An unknown type throws, and
            // LoadGroups then drops the whole group.
            return conf.Type switch
            {
                "powermodechange" => new PowerModeChangeTrigger(conf.Settings),
                "time" => new TimeTrigger(conf.Settings),
                _ => throw new Exception("Unknown trigger type: " + conf.Type),
            };
        }

        private List<MonitorGroup> LoadGroups()
        {
            // Monitors are keyed by their DataClassKey value. Two monitors with the same key make
            // ToDictionary throw, and that fails the constructor.
            var groups = new List<MonitorGroup>();

            // try loading all the monitors
            var monitors = new MonitorV2Loader().LoadClasses()?.ToDictionary(ClassIdForMonitor) ?? new Dictionary<string, IMonitor>();

            // loop through all the group configs and load that group with the proper settings and monitors
            var configGroups = TaConfigurationFile.Instance.ReadList<MonitorGroupConf>("monitorGroupV2") ?? new List<MonitorGroupConf>();

            foreach (var groupConf in configGroups)
            {
                var group = new MonitorGroup(groupConf.Name, groupConf.Version, groupConf.Type, groupConf.Aggregation, groupConf.Transfer, groupConf.MinSamples);

                // pull all the monitor implementations listed in the conf and add them to the group
                foreach (var monitorClassId in groupConf.Monitors ?? Enumerable.Empty<string>())
                {
                    // The same IMonitor instance is handed to every group that lists its class ID.
                    if (monitors.TryGetValue(monitorClassId, out var monitor))
                        group.AddMonitor(monitor);
                    else
                        LOG.WarnFormat("[MONITOR GROUP {0}] Unable to find monitor for class IDs {1}", groupConf.Name, monitorClassId);
                }

                // base on the group type, read triggers independantly
                try {
                // If the trigger list for the group's type is null, Select throws. The group is
                // then dropped like one with an unknown trigger type, even if some triggers were
                // already added to it. A group of an unknown type is still kept, with no triggers.
                if (groupConf.Type == MonitorGroupType.SAMPLED)
                {
                    groupConf.AggregationTriggers.Select(GetTriggerForConf).ToList().ForEach(group.AddAggregationTrigger);
                    groupConf.SampleTriggers.Select(GetTriggerForConf).ToList().ForEach(group.AddSampleTrigger);
                }
                else if (groupConf.Type == MonitorGroupType.EVENT)
                {
                    groupConf.EventTriggers.Select(GetTriggerForConf).ToList().ForEach(group.AddEventTrigger);
                }
                else
                {
                    LOG.WarnFormat("Unknown monitor group type: {0}", groupConf.Type);
                }
                } catch (Exception e) { LOG.WarnFormat("[MONITOR GROUP {0}] Not started: {1}", groupConf.Name, e.Message); continue; }

                // Only groups whose triggers were all built get here.
                groups.Add(group);
            }

            return groups;
        }
    }
}
