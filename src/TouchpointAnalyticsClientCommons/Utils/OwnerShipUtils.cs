using System.Collections.Generic;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>
    /// Consent of the providers that collect what belongs to the device owner: the providers
    /// listed in the configuration (ownership.blackListProviders) need a consent of their own.
    /// </summary>
    public static class OwnerShipUtils
    {
        public static List<string> BlackListProviders => TaConfigurationFile.Instance.ReadList<string>("ownership.blackListProviders");

        /// <summary>
        /// The user's consent for the provider (registry ProviderConsent\&lt;provider&gt;) where given,
        /// otherwise the deployer's.
        /// </summary>
        public static bool GetProviderHasConsent(bool hasDeployerConsent, string provider)
        {
            return TaInstallerUtils.ReadRegistryFlag("ProviderConsent", provider) ?? hasDeployerConsent;
        }

        public static bool GetProviderHasConsent(string provider)
        {
            var blackList = BlackListProviders;
            if (blackList == null || !blackList.Contains(provider)) return true;
            return GetProviderHasConsent(TaInstallerUtils.HasDeployerConsent, provider);
        }
    }
}
