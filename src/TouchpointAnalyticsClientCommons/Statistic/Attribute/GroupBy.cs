namespace IXVEVO.TouchpointAnalyticsClient.Commons.Statistic.Attribute
{
    /// <summary>
    /// Groups the evaluations by the property's value: the property (under its JSON name) becomes
    /// a key of every evaluation instead of a statistic.
    /// </summary>
    public sealed class GroupBy : StatisticsAttribute
    {
        public GroupBy() : base(null, null)
        {
        }
    }
}
