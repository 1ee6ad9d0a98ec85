using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using IXVEVO.TouchpointAnalyticsClient.Commons.Statistic.Attribute;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Statistic
{
    /// <summary>
    /// A monitor data class property with the operations (statistics attributes) that aggregate its values.
    /// </summary>
    public class StatisticElement
    {
        private readonly StatisticsAttribute[] _operations;

        public StatisticElement(PropertyInfo property, StatisticsAttribute[] operations)
        {
            Name = property.GetCustomAttribute<JsonPropertyAttribute>()?.PropertyName ?? property.Name;
            _operations = (operations ?? new StatisticsAttribute[0]).Where(o => o.IsOperation).ToArray();
        }

        /// <summary>The property's name in the sampled JSON.</summary>
        internal string Name { get; }

        /// <summary>
        /// The statistic of one evaluation from its (packet index, item) pairs:
        /// {"NrOfSampledPackets": n, "Operation": [{"Operation": {"AttributeId": id}, "Result": r}, ...]},
        /// or null when no item holds a number for the property.
        /// </summary>
        internal JObject Evaluate(IList<Tuple<int, JObject>> items)
        {
            var values = new List<double>();
            var packets = new HashSet<int>();
            foreach (var item in items)
            {
                double? value = ToNumber(item.Item2[Name]);
                if (value == null) continue;
                values.Add(value.Value);
                packets.Add(item.Item1);
            }
            if (values.Count == 0) return null;

            var results = new JArray(_operations.Select(o => new JObject
            {
                { "Operation", new JObject { { "AttributeId", o.AttributeId } } },
                { "Result", Math.Round(o.Calculate(values), 3) }
            }));
            return new JObject { { "NrOfSampledPackets", packets.Count }, { "Operation", results } };
        }

        private static double? ToNumber(JToken token)
        {
            if (token == null) return null;
            switch (token.Type)
            {
                case JTokenType.Integer:
                case JTokenType.Float:
                    return token.Value<double>();
                case JTokenType.String:
                    double parsed;
                    return double.TryParse(token.Value<string>(), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) ? parsed : (double?)null;
                default:
                    return null;
            }
        }
    }
}
