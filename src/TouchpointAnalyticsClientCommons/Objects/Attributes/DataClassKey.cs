using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects.Attributes
{
    /// <summary>The class id of a data class, as the configuration and the cloud name it.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class DataClassKey : Attribute
    {
        public readonly string value;

        public DataClassKey(string value)
        {
            this.value = value;
        }
    }
}
