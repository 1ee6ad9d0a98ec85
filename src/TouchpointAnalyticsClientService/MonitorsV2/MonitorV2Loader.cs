using System.Collections.Generic;
using IXVEVO.TouchpointAnalyticsClient.API.Providers;
using IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2;

namespace IXVEVO.TouchpointAnalyticsClient.Service.MonitorsV2
{
    /// <summary>Loads the V2 monitors of the signed plug-ins of the plug-in folder.</summary>
    class MonitorV2Loader : DefaultProviderLoader
    {
        /// <summary>
        /// Returns the loader's IMonitor instances. The orchestrator treats a null result as no
        /// monitors.
        /// </summary>
        public List<IMonitor> LoadClasses()
        {
            return LoadInstances<IMonitor>();
        }
    }
}
