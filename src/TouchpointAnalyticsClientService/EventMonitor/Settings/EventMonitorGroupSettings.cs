/*
 * Shape of one entry in the "eventMonitorGroup" configuration list: a group name plus publisher
 * entries, each pairing a MonitorType with its PublisherSetting. Every field may be null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using IXVEVO.TouchpointAnalyticsClient.Service.EventMonitor.Enums;

#nullable enable
namespace IXVEVO.TouchpointAnalyticsClient.Service.EventMonitor.Settings
{
    internal class MonitorGroupSetting
    {
        [JsonProperty("name")]
        public string? MonitorGroupName;

        [JsonProperty("publishers")]
        public readonly List<MonitorSetting>? Publishers;
    }

    internal class MonitorSetting
    {
        [JsonProperty("type")]
        public readonly MonitorType Type;

        [JsonProperty("setting")]
        public readonly PublisherSetting? Setting;
    }
}
