/*
 * Two internal monitor kinds, one for device changes and one for display changes.
 */
namespace IXVEVO.TouchpointAnalyticsClient.Service.EventMonitor.Enums
{
    enum MonitorType
    {
        PnPDeviceChanged,
        DisplayChanged
    }
}
