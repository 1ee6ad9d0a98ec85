namespace IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication
{
    /// <summary>The server through which external apps talk to the service.</summary>
    public class ExternalAppCommunicationServer : CommunicationServer
    {
        public ExternalAppCommunicationServer() : base("service.externalApps.communicationServerPort")
        {
        }
    }
}
