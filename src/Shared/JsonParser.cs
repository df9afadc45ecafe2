using System.Activities;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UiPath.Shared
{
    public static class JsonParser
    {
        public static string SerializeObject(object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        /// <summary>
        /// Reads the values of the workflow's in and in/out arguments from a JSON object, each as
        /// the type of its argument property. No JSON or no DynamicActivity gives no inputs.
        /// </summary>
        public static Dictionary<string, object> DeserializeArguments(DynamicActivity activity, string json)
        {
            var arguments = new Dictionary<string, object>();
            if (activity == null || string.IsNullOrWhiteSpace(json))
                return arguments;

            var values = JObject.Parse(json);
            foreach (var property in activity.Properties)
            {
                var isInput = typeof(InArgument).IsAssignableFrom(property.Type) || typeof(InOutArgument).IsAssignableFrom(property.Type);
                if (isInput && values.TryGetValue(property.Name, out JToken value))
                    arguments[property.Name] = value.ToObject(property.Type.GetGenericArguments()[0]);
            }

            return arguments;
        }
    }
}
