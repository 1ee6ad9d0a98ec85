/*
 * Writes the upload payload by hand. Each data class becomes a one-property object keyed by its
 * class id, and the unit sits beside the list under "unit". The converter is write-only: reading
 * an Event from JSON throws.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    /// <summary>
    /// What is uploaded: {"unit": ..., "events": [{"&lt;ClassID&gt;": {...}}, ...]}.
    /// </summary>
    [JsonConverter(typeof(EventConverter))]
    public class Event
    {
        public Unit Unit { get; set; }

        public List<DataClass> DataClasses { get; set; } = new List<DataClass>();

        private class EventConverter : JsonConverter
        {
            public override bool CanRead => false;

            public override bool CanConvert(Type objectType) => objectType == typeof(Event);

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                var evt = (Event)value;
                var events = new JArray();
                foreach (var dataClass in evt.DataClasses)
                {
                    // The body goes through the caller's serializer, so its settings and
                    // converters apply. ClassID is removed because the key already carries it: a
                    // class marked [DataClassKey("X")] is written as {"X": {"V": "1.0",
                    // "DateTime": ...}}.
                    var data = JObject.FromObject(dataClass, serializer);
                    data.Remove("ClassID");
                    events.Add(new JObject { { dataClass.ClassID, data } });
                }
                new JObject
                {
                    { "unit", evt.Unit == null ? null : JObject.FromObject(evt.Unit, serializer) },
                    { "events", events },
                }.WriteTo(writer);
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }
        }
    }
}
