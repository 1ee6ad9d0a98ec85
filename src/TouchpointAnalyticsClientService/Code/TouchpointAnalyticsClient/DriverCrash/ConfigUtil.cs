using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;

namespace TouchpointAnalyticsClientService.Code.TouchpointAnalyticsClient.DriverCrash
{
    /// <summary>The driver-crash watcher's settings: configuration keys service.driverCrash.timerInterval and retryCount.</summary>
    public class ConfigUtil
    {
        private const int DEFAULT_TIMER_INTERVAL_MINUTES = 30;

        public static ConfigUtil Instance { get; } = new ConfigUtil();

        /// <summary>Minutes between two looks for new minidumps (the default when not configured or not positive).</summary>
        public int TimerInterval
        {
            get
            {
                var minutes = TaConfigurationFile.Instance.ReadInt("service.driverCrash.timerInterval");
                return minutes.HasValue && minutes.Value > 0 ? minutes.Value : DEFAULT_TIMER_INTERVAL_MINUTES;
            }
        }

        /// <summary>How many times the watcher looks for minidumps; 0 (also when not configured) blocks it.</summary>
        public int RetryCount
        {
            get
            {
                var count = TaConfigurationFile.Instance.ReadInt("service.driverCrash.retryCount");
                return count.HasValue && count.Value > 0 ? count.Value : 0;
            }
        }
    }
}
