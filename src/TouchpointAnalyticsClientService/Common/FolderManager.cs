namespace IXVEVO.TouchpointAnalyticsClient.Service.Common
{
    /// <summary>Names of the service's folders.</summary>
    public static class FolderManager
    {
        /// <summary>Folder of TransferInterfaceFolder where uploads that failed wait for the next retry.</summary>
        public const string FOLDER_RETRY_MONITOR_LATER = "Retry-Monitor-Later";
    }
}
