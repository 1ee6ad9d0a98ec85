using System;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using log4net;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Handler
{
    /// <summary>
    /// Spreads the scheduled client runs: when the configuration gives service.throttle.delayMinutes,
    /// a run that comes due on the scheduler's timer is moved once by that delay, never past the last hour of its day.
    /// </summary>
    public class ThrottleServiceHandler
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(ThrottleServiceHandler));
        private const string DELAY_KEY = "service.throttle.delayMinutes";

        /// <summary>The time of the run this handler moved last; that run is not moved again.</summary>
        private DateTime? _movedTo;

        /// <summary>True when the configuration gives a throttle delay.</summary>
        public bool Enable => DelayMinutes > 0;

        private static int DelayMinutes => TaConfigurationFile.Instance.ReadInt(DELAY_KEY) ?? 0;

        /// <summary>
        /// Moves <paramref name="scheduled"/> by the throttle delay when <paramref name="includeThrottleDelay"/>; true when it moved it.
        /// A run already moved once, or one the delay would push past <paramref name="lastHour"/> of its day, is left to run.
        /// </summary>
        public bool ScheduleNextTimeRequired(ref DateTime scheduled, int lastHour, bool includeThrottleDelay)
        {
            var delay = DelayMinutes;
            if (!includeThrottleDelay || delay <= 0)
            {
                return false;
            }
            if (_movedTo.HasValue && scheduled >= _movedTo.Value)
            {
                LOG.InfoFormat("Run moved to {0:yyyy-MM-dd HH:mm:ss} by the throttle is due now", _movedTo.Value);
                _movedTo = null;
                return false;
            }
            var moved = scheduled.AddMinutes(delay);
            if (moved > scheduled.Date.AddHours(lastHour))
            {
                LOG.InfoFormat("Throttle delay of {0} min would pass {1}:00, not moving the run", delay, lastHour);
                return false;
            }
            LOG.InfoFormat("Throttle moves the run from {0:yyyy-MM-dd HH:mm:ss} to {1:yyyy-MM-dd HH:mm:ss}", scheduled, moved);
            scheduled = moved;
            _movedTo = moved;
            return true;
        }
    }
}
