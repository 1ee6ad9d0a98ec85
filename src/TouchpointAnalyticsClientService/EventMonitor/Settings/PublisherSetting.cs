/*
 * Per-publisher settings: "subscriber" is the model type name matched against subscriber generic
 * arguments, "args" holds raw JSON parsed by the publisher, and "allowedSubscribers" is a list of
 * names.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

#nullable enable

namespace IXVEVO.TouchpointAnalyticsClient.Service.EventMonitor.Settings
{
    public class PublisherSetting
    {
        [JsonProperty("subscriber")]
        public readonly string? MonitorModel;

        [JsonProperty("args")]
        public readonly object? Arguments;

        [JsonProperty("allowedSubscribers")]
        public readonly List<string>? AllowedSubscribers;
    }
}
