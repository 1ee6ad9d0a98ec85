namespace IXVEVO.TouchpointAnalyticsClient.Commons.HttpInterface
{
    /// <summary>A part of the service that talks to the cloud.</summary>
    public interface IHttpInterface
    {
        /// <summary>Does the pending work with the cloud (for an uploader: sends what still waits).</summary>
        void WebWorker();
    }
}
