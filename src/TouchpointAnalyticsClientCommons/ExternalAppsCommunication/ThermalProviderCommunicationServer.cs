namespace IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication
{
    /// <summary>The server of the thermal provider app (one per process).</summary>
    public class ThermalProviderCommunicationServer : CommunicationServer
    {
        public static ThermalProviderCommunicationServer ProcessInstance { get; } = new ThermalProviderCommunicationServer();

        private ThermalProviderCommunicationServer() : base("service.externalApps.thermalProviderPort")
        {
        }
    }
}
