using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Entities.Configuration
{
    /// <summary>
    /// How the network's proxy authenticates the service: with the logged-on user's credentials
    /// (cloud.proxy.userAuth) or with the computer's (cloud.proxy.computerAuth); 1 = yes.
    /// </summary>
    public static class Proxy
    {
        public static bool IsEnableUserAuthProxy()
        {
            return TaConfigurationFile.Instance.ReadInt("cloud.proxy.userAuth") == 1;
        }

        public static bool IsEnableComputerAuthProxy()
        {
            return TaConfigurationFile.Instance.ReadInt("cloud.proxy.computerAuth") == 1;
        }
    }
}
