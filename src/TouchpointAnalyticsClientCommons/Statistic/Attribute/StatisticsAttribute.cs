using System;
using System.Collections.Generic;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Statistic.Attribute
{
    /// <summary>
    /// Base of every statistics attribute of a monitor data class property. The attribute id is the
    /// key that the aggregated value gets in the uploaded event (e.g. "8").
    /// Every concrete statistics attribute derives directly from this class.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public abstract class StatisticsAttribute : System.Attribute
    {
        private readonly Func<IList<double>, double> _operation;

        /// <param name="attributeId">Key of the result in the upload (null when the attribute makes no result).</param>
        /// <param name="operation">Aggregates the property values of one evaluation (null when there is none).</param>
        protected StatisticsAttribute(string attributeId, Func<IList<double>, double> operation)
        {
            AttributeId = attributeId;
            _operation = operation;
        }

        public string AttributeId { get; }

        /// <summary>True when the attribute aggregates values (GroupBy does not).</summary>
        internal bool IsOperation => _operation != null;

        internal double Calculate(IList<double> values)
        {
            return _operation(values);
        }
    }
}
