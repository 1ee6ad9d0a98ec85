/*
 * Numeric service command codes; entries above the marker comment are older commands.
 */
namespace IXVEVO.TouchpointAnalyticsClient.Service
{
    public enum TaServiceCommand
    {
        PrintNextExection = 150,
        // OldCommands above 
        CleanAndExecuteNow = 200,
        ExecuteNow = 201,
        DownloadConfigAndUploadFailedFiles = 202
    }
}
