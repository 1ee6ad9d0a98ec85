/*
 * One trigger entry: a type name plus its settings, kept as a raw string for the trigger to
 * interpret.
 */
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Service.MonitorsV2.Confs
{
    class TriggerConf
    {
        [JsonProperty("type")]
        public string Type { get; set; }
        [JsonProperty("settings")]
        public string Settings { get; set; }
    }
}
