using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Helper
{
    public class DeviceInformationHelper
    {
        /// <summary>How long after a start or resume the machine is left to settle before sampling.</summary>
        private static readonly TimeSpan SettleTime = TimeSpan.FromMinutes(2);

        /// <summary>When the machine last resumed from suspend (set by the power event handler).</summary>
        internal static DateTime LastResumeTime { get; set; } = DateTime.MinValue;

        public bool CanCollectDataOnRestartOrResume(string monitor)
        {
            var sinceStart = TimeSpan.FromMilliseconds(Environment.TickCount & int.MaxValue);
            return sinceStart >= SettleTime && DateTime.Now - LastResumeTime >= SettleTime;
        }
    }
}
