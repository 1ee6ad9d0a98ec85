using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;

namespace TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.MonitorsV2
{
    /// <summary>The data classes of a V2 monitor waiting to be uploaded, kept in the data folder until taken.</summary>
    public class MonitorCache : SerializedCache
    {
        private const int MaxFileSize = 1024 * 1024;

        private static readonly string CacheFolder = Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "MonitorsV2Cache");

        private MonitorCache(IMonitor monitor)
            : base(Path.Combine(CacheFolder, $"{monitor.Name}.json"), monitor.DataClassType, monitor.Name, MaxFileSize)
        {
        }

        public static MonitorCache ForMonitor(IMonitor monitor)
        {
            return new MonitorCache(monitor);
        }
    }
}
