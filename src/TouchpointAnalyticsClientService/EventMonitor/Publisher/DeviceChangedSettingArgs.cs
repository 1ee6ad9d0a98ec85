/*
 * Publisher args for DeviceChangedPublisher, filled by Json.NET through the private setters marked
 * with JsonProperty. An absent numeric key stays 0, which the publisher treats as "use the
 * default", and absent events or guids stay null.
 */
using Newtonsoft.Json;
using System;

namespace IXVEVO.TouchpointAnalyticsClient.Service.EventMonitor.Publisher
{
    class DeviceChangedSettingArgs
    {
        [JsonProperty("events")]
        public string Events { get; private set; }

        [JsonProperty("guids")]
        public Guid[] GUIDs { get; private set; }

        [JsonProperty("updatefreq")]
        public int UpdateFrequency { get; private set; }

        [JsonProperty("removedwithinsec")]
        public int RemoveEventPollingInterval { get; private set; }

        [JsonProperty("detectedwithinsec")]
        public int DetectedEventPollingInterval { get; private set; }

    }

}
