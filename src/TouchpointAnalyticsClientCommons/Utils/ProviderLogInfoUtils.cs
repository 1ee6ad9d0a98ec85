/*
 * Wraps a provider's name for logging and is built only through an explicit cast from Provider; a
 * null provider or a null name yields "<unknown provider>".
 */
using IXVEVO.TouchpointAnalyticsClient.API.Providers;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>What the logs say of a provider.</summary>
    public class ProviderLogInfoUtils
    {
        private ProviderLogInfoUtils(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public static explicit operator ProviderLogInfoUtils(Provider provider)
        {
            return new ProviderLogInfoUtils(provider?.Name ?? "<unknown provider>");
        }
    }
}
