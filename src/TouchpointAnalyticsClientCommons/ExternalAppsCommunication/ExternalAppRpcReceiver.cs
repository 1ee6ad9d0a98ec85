namespace IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication
{
    /// <summary>Receives the external apps' calls to the service.</summary>
    public class ExternalAppRpcReceiver : CommunicationServer
    {
        public ExternalAppRpcReceiver() : base("service.externalApps.rpcReceiverPort")
        {
        }
    }
}
