using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2.Helpers
{
    public static class ReflectionHelper
    {
        /// <summary>True when a base class of <paramref name="type"/> is a construction of the generic class <paramref name="genericClass"/> (e.g. Monitor&lt;,,&gt;).</summary>
        public static bool IsSubClassOfGeneric(Type type, Type genericClass)
        {
            for (var baseType = type?.BaseType; baseType != null; baseType = baseType.BaseType)
            {
                if (baseType.IsGenericType && baseType.GetGenericTypeDefinition() == genericClass)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
