using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;

namespace TouchpointAnalyticsClientAPI.Code.Cloud.Utils
{
    public static class ShouldHelper
    {
        /// <summary>The user's consent to collect data (registry value ProcessData).</summary>
        public static bool ShouldCollect()
        {
            return TaInstallerUtils.ReadRegistryFlag(null, "ProcessData") ?? false;
        }
    }
}
