/*
 * Collects a monitor's properties into one StatisticGroup. Properties without statistics
 * attributes become plain keys, and the rest become StatisticElements built from the property and
 * its attributes.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Statistic;
using System.Reflection;

namespace IXVEVO.TouchpointAnalyticsClient.Service.Monitors.Statistic
{
    public class StatisticCreator
    {
        private readonly StatisticGroup _statisticGroup = new StatisticGroup();

        public void AddProperty(PropertyInfo prop, Commons.Statistic.Attribute.StatisticsAttribute[] operation)
        {
            AddProperty(prop.Name, prop, operation);
        }

        /// <summary>
        /// serializableName and isSampleCountProperty are used only in the key case. A statistic is
        /// built from prop and its attributes alone, so the name passed in does not reach it.
        /// </summary>
        public void AddProperty(string serializableName, PropertyInfo prop, Commons.Statistic.Attribute.StatisticsAttribute[] operation,bool isSampleCountProperty = false)
        {
            if (operation.Length == 0)
            {
                _statisticGroup.AddKey(serializableName, isSampleCountProperty);
                return;
            }

            StatisticElement stat = new StatisticElement(prop, operation);
            _statisticGroup.AddStatistic(stat);
        }

        public StatisticGroup StatisticGroup
        {
            get { return _statisticGroup; }
        }
    }
}
