namespace IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2
{
    /// <summary>One measurement taken by a V2 monitor; its data class is made from its samples.</summary>
    public abstract class Sample
    {
    }
}
