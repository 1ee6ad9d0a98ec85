/*
 * Computes how long to wait before aggregation starts or before a transfer, based on the
 * configured type; enum values not handled by the switches throw ArgumentOutOfRangeException.
 */
using System;
using IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2.Enums;

namespace IXVEVO.TouchpointAnalyticsClient.Service.MonitorsV2 {
    internal class DelayFinder {

        private static Random _random = new Random();

        public static TimeSpan ForAggregationType(AggregationType aggregationType) {
            DateTime now = DateTime.Now;
            switch(aggregationType) {
                case AggregationType.NONE:
                    return TimeSpan.Zero;
                case AggregationType.HOURLY:
                    // Time left until the next full hour in local time: at 14:20:30 this is
                    // 15:00:00 - 14:20:30 = 39 min 30 s.
                    return now.Date.AddHours(now.Hour + 1) - now;
                case AggregationType.TWICE_DAILY:
                    // Waits until local noon before 12:00 and until the next midnight otherwise;
                    // at 13:00 the delay is 11 hours.
                    return now.Hour < 12
                        ? now.Date.AddHours(12) - now
                        : now.Date.AddDays(1) - now;
                default:
                    throw new ArgumentOutOfRangeException($"Unknown {nameof(AggregationType)}: {aggregationType}");
            }
        }

        public static TimeSpan ForTransferType(TransferType transferType) {
            switch(transferType) {
                case TransferType.IMMEDIATE:
                    return TimeSpan.Zero;
                case TransferType.ONCE_PER_HOUR:
                    // Uniform random delay from 0 up to 3,599,999 ms, because Random.Next excludes
                    // its upper bound of 3,600,000.
                    return TimeSpan.FromMilliseconds(_random.Next((int)Math.Floor((TimeSpan.FromHours(1).TotalMilliseconds))));
                default:
                    throw new ArgumentOutOfRangeException($"Unknown {nameof(TransferType)}: {transferType}");
            }
        }
    }

}
