using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using log4net;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Statistic
{
    /// <summary>
    /// The statistics of a V1 monitor and the result of its last aggregation, serialised into the
    /// .agg file: {"Timestamp": start of the period, "Evaluations": [...]}.
    /// </summary>
    public class StatisticSummary
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(StatisticSummary));
        private static readonly string[] TimeFormat = { "yyyyMMddTHHmmss" };

        // AggregationType values of the monitor groups (NotAligned, Hour, HalfHour)
        private const int AggregationHour = 1;
        private const int AggregationHalfHour = 2;

        private readonly List<StatisticGroup> _groups;

        public StatisticSummary(List<StatisticGroup> groups)
        {
            _groups = groups ?? new List<StatisticGroup>();
        }

        /// <summary>Start of the aggregated period ("yyyyMMddTHHmmss").</summary>
        public string Timestamp { get; private set; }

        /// <summary>The evaluations of the last aggregation (see StatisticGroup).</summary>
        public JArray Evaluations { get; private set; } = new JArray();

        /// <summary>
        /// Aggregates the sample packets ({"OperationID": n, "Sample": [items]}) of one aggregation period.
        /// </summary>
        /// <param name="samples">The packets, in sampling order.</param>
        /// <param name="minSamplePoints">Fewer packets than this: nothing is aggregated.</param>
        /// <param name="aggregateTime">Start of the period ("yyyyMMddTHHmmss").</param>
        /// <param name="value">The period as {"StartTime", "EndTime"}: its start stands in for a missing aggregateTime.</param>
        /// <param name="maxAllowedSample">Most packets one aggregation uses (the latest ones); 0 or less: all.</param>
        /// <param name="aggType">The group's AggregationType: each evaluation is stamped with the aligned period of its first item.</param>
        /// <returns>True when the evaluations were made.</returns>
        public bool Process(object[] samples, int minSamplePoints, string aggregateTime, object value, int maxAllowedSample, int aggType)
        {
            var packets = (samples ?? new object[0]).Select(ItemsOf).Where(items => items != null).ToList();
            if (packets.Count == 0 || packets.Count < minSamplePoints)
            {
                LOG.Info($"Not enough samples to aggregate: [{packets.Count}], minimum [{minSamplePoints}].");
                return false;
            }

            if (maxAllowedSample > 0 && packets.Count > maxAllowedSample)
            {
                LOG.Info($"[{packets.Count}] samples found, the latest [{maxAllowedSample}] are aggregated.");
                packets = packets.Skip(packets.Count - maxAllowedSample).ToList();
            }

            DateTime start = StartOf(aggregateTime, value);
            var evaluations = new JArray(_groups.SelectMany(g => g.Evaluate(packets, sampledAt => TimeUtils.FormatDateTime(Align(sampledAt ?? start, aggType)))));
            if (evaluations.Count == 0)
            {
                LOG.Info("The samples hold no items to aggregate.");
                return false;
            }

            Timestamp = TimeUtils.FormatDateTime(start);
            Evaluations = evaluations;
            return true;
        }

        private static JArray ItemsOf(object sample)
        {
            try
            {
                var packet = sample as JObject ?? JObject.FromObject(sample);
                return packet["Sample"] as JArray;
            }
            catch (Exception e)
            {
                LOG.Warn("Sample packet ignored. Reason: " + e.Message);
                return null;
            }
        }

        private static DateTime StartOf(string aggregateTime, object value)
        {
            if (!string.IsNullOrEmpty(aggregateTime))
            {
                try
                {
                    return TimeUtils.ParseDateTime(aggregateTime, TimeFormat);
                }
                catch (FormatException)
                {
                    LOG.Warn($"Invalid aggregation time [{aggregateTime}].");
                }
            }
            var period = value as IDictionary;
            if (period != null && period.Contains("StartTime") && period["StartTime"] is DateTime)
            {
                return (DateTime)period["StartTime"];
            }
            return DateTime.Now;
        }

        /// <summary>The start of the period holding the time, aligned as the monitor group aligns its periods.</summary>
        private static DateTime Align(DateTime time, int aggType)
        {
            var minute = new DateTime(time.Year, time.Month, time.Day, time.Hour, time.Minute, 0, time.Kind);
            switch (aggType)
            {
                case AggregationHour:
                    return minute.AddMinutes(-time.Minute);
                case AggregationHalfHour:
                    return minute.AddMinutes(-(time.Minute % 30));
                default:
                    return minute;
            }
        }
    }
}
