using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Statistic
{
    /// <summary>
    /// The keys and statistics of one monitor data class: the sampled items are grouped by the values
    /// of the keys (one evaluation per distinct combination) and each statistic runs per group.
    /// </summary>
    public class StatisticGroup
    {
        private readonly List<string> _keys = new List<string>();
        private readonly List<string> _sampleCountKeys = new List<string>();
        private readonly List<StatisticElement> _statistics = new List<StatisticElement>();

        /// <summary>
        /// Adds a key (the property's JSON name). A sample count key groups nothing: it gets the
        /// number of samples the evaluation was found in.
        /// </summary>
        public void AddKey(string key, bool isSampleCount)
        {
            var keys = isSampleCount ? _sampleCountKeys : _keys;
            if (!keys.Contains(key)) keys.Add(key);
        }

        public void AddStatistic(StatisticElement statistic)
        {
            if (_statistics.All(s => s.Name != statistic.Name)) _statistics.Add(statistic);
        }

        /// <summary>
        /// One evaluation per distinct key combination of the items of the packets:
        /// {"GroupKeys", "SampleCountProperty", "TimeStamp": {"Timestamp"}, "Statistics"}.
        /// </summary>
        /// <param name="packets">The "Sample" item arrays, in sampling order.</param>
        /// <param name="timestamp">The evaluation's timestamp from the sampling time of its first item (null when unknown).</param>
        internal IEnumerable<JObject> Evaluate(IList<JArray> packets, Func<DateTime?, string> timestamp)
        {
            var groups = new Dictionary<string, List<Tuple<int, JObject>>>();
            var order = new List<string>();
            for (int p = 0; p < packets.Count; p++)
            {
                foreach (var item in packets[p].OfType<JObject>())
                {
                    var signature = GroupKeys(item).ToString(Formatting.None);
                    if (!groups.ContainsKey(signature))
                    {
                        groups[signature] = new List<Tuple<int, JObject>>();
                        order.Add(signature);
                    }
                    groups[signature].Add(Tuple.Create(p, item));
                }
            }

            foreach (var signature in order)
            {
                var items = groups[signature];
                int packetCount = items.Select(i => i.Item1).Distinct().Count();
                var sampleCount = new JObject();
                _sampleCountKeys.ForEach(k => sampleCount[k] = packetCount);

                yield return new JObject
                {
                    { "GroupKeys", GroupKeys(items[0].Item2) },
                    { "SampleCountProperty", sampleCount },
                    { "TimeStamp", new JObject { { "Timestamp", timestamp(SampledAt(items[0].Item2)) } } },
                    { "Statistics", new JArray(_statistics.Select(s => s.Evaluate(items)).Where(s => s != null)) }
                };
            }
        }

        /// <summary>The key values the item holds (keys it lacks or holds as null are left out).</summary>
        private JObject GroupKeys(JObject item)
        {
            var keys = new JObject();
            foreach (var key in _keys)
            {
                var value = item[key];
                if (value != null && value.Type != JTokenType.Null) keys[key] = value.DeepClone();
            }
            return keys;
        }

        /// <summary>When the item was sampled (DataClass.DateTime).</summary>
        private static DateTime? SampledAt(JObject item)
        {
            try
            {
                return item["DateTime"]?.ToObject<DateTime?>();
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
