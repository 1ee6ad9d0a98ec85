/*
 * Fixes the event ids of the service's Windows event log entries, grouped by hundreds: 1000s for
 * general and status entries, 1100s for service errors, 1200 for external app communication, 1300s
 * for event monitor groups, 1400 for the system state monitor and 1500s for the scheduler.
 */
namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    /// <summary>Event ids of the entries the service writes to the Windows event log.</summary>
    public enum WindowsEventCodes
    {
        Generic = 1000,
        GenericApplicationError = 1001,
        ServiceStatusChange = 1002,
        DataFolderAccessError = 1003,
        ERROR_SERVICE_UNHANDLED_EXCEPTION = 1100,
        ERROR_SERVICE_TA_INTERFACE = 1101,
        SERVICE_STARTED_WITH_INVALID_MONITOR_GROUP = 1102,
        ERROR_EXTERNAL_APP_COMMUNICATION = 1200,
        ERROR_EVENT_MONITOR_GROUP = 1300,
        EventMonitorInfo = 1301,
        SystemStateMonitor_StartFailed = 1400,
        Scheduler_CreateDataFolderFailed = 1500,
        Scheduler_DriverCrashMonitor_Blocked = 1501,
        Scheduler_DriverCrashMonitor_InitWatcherFailed = 1502,
        Scheduler_DriverCrashMonitor_BeginExecFailed = 1503,
    }
}
