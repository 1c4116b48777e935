// Stand-in for the maker's LT.Utils library, which no registry serves: only the JSON helpers that
// DrameRia calls, handing the work on to Newtonsoft.Json.
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace LT.Utils.Json
{
    public static class JsonExtensions
    {
        /// <summary>
        /// Serializes obj; with every flag false the JSON is compact, keeps null members and
        /// keeps member names as written.
        /// </summary>
        public static string ToJson(this object obj, bool indented, bool ignoreNull, bool camelCase)
        {
            var settings = new JsonSerializerSettings
            {
                Formatting = indented ? Formatting.Indented : Formatting.None,
                NullValueHandling = ignoreNull ? NullValueHandling.Ignore : NullValueHandling.Include
            };
            if (camelCase) settings.ContractResolver = new CamelCasePropertyNamesContractResolver();
            return JsonConvert.SerializeObject(obj, settings);
        }
    }

    public static class JsonUtil
    {
        public static T ToObject<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
