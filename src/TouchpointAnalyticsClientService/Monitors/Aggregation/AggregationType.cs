/*
 * Aggregation alignment: none, hourly or half-hourly, stored as 0 to 2.
 */
namespace IXVEVO.TouchpointAnalyticsClient.Service.Monitors.Aggregation
{
    public enum AggregationType
    {
        NotAligned = 0,
        Hour = 1,
        HalfHour = 2
    }
}
