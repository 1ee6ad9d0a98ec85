using IXVEVO.TouchpointAnalyticsClient.API.Providers;
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using System.Collections.Generic;
using System.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Service.Providers
{
    /// <summary>
    /// We need to remove the providers that does not have the
    /// con configuration file because otherwise there would be providers executing
    /// Whe should start the provider when the first configuration file is received from a configuration channel
    /// </summary>
    class ServiceProvidersLoader : DefaultProviderLoader
    {
        protected override List<Provider> InternalLoadClasses()
        {
            var providers = base.InternalLoadClasses();
            
            // Drops providers without a service module or without an integer at
            // service.providers.{Name}.sampleFrequency. Only the presence of that value is
            // checked, so zero or negative frequencies stay.
            providers.RemoveAll(provider => provider.ServiceModule == null
                                            || !TaConfigurationFile.Instance.ReadInt($"service.providers.{provider.Name}.sampleFrequency").HasValue);
            return providers;
        }
    }
}
