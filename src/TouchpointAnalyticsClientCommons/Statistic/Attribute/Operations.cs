using System.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Statistic.Attribute
{
    /// <summary>The smallest value of the evaluation.</summary>
    public sealed class Minimum : StatisticsAttribute
    {
        public Minimum(string attributeId) : base(attributeId, values => values.Min())
        {
        }
    }

    /// <summary>The largest value of the evaluation.</summary>
    public sealed class Maximum : StatisticsAttribute
    {
        public Maximum(string attributeId) : base(attributeId, values => values.Max())
        {
        }
    }

    /// <summary>The mean of the values of the evaluation.</summary>
    public sealed class Average : StatisticsAttribute
    {
        public Average(string attributeId) : base(attributeId, values => values.Average())
        {
        }
    }

    /// <summary>The total of the values of the evaluation.</summary>
    public sealed class Sum : StatisticsAttribute
    {
        public Sum(string attributeId) : base(attributeId, values => values.Sum())
        {
        }
    }
}
