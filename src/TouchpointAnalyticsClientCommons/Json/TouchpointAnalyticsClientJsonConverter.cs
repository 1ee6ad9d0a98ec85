using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Json
{
    public static class TouchpointAnalyticsClientJsonConverter
    {
        /// <summary>The objects of a JSON array (or the one object the text holds).</summary>
        public static List<JObject> ParseJObjectList(string json)
        {
            var token = JToken.Parse(json);
            return token is JArray array ? array.Children<JObject>().ToList() : new List<JObject> { (JObject)token };
        }
    }
}
