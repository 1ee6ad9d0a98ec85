using System;
using System.Globalization;
using System.Threading;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2.Triggers
{
    /// <summary>Fires at a fixed interval (first one interval after the first subscription).</summary>
    public class TimeTrigger : Trigger
    {
        private readonly TimeSpan _interval;
        private Timer _timer;

        /// <param name="settings">The interval as TimeSpan text, e.g. "00:01:00".</param>
        public TimeTrigger(string settings)
        {
            _interval = TimeSpan.Parse(settings, CultureInfo.InvariantCulture);
            if (_interval <= TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(settings), settings, "The interval of a time trigger must be positive");
            }
        }

        protected override void Start()
        {
            _timer = new Timer(_ => Fire(new TriggerEventData("time")), null, _interval, _interval);
        }

        protected override void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }
}
