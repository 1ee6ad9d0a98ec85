namespace IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication
{
    /// <summary>The server of the graphics provider app (one per process).</summary>
    public class GraphicsProviderCommunicationServer : CommunicationServer
    {
        public static GraphicsProviderCommunicationServer ProcessInstance { get; } = new GraphicsProviderCommunicationServer();

        private GraphicsProviderCommunicationServer() : base("service.externalApps.graphicsProviderPort")
        {
        }
    }
}
