/*
 * Wraps Json.NET to read JSON into a given type and to write any object as JSON, dropping
 * reference loops rather than throwing.
 */
using Newtonsoft.Json;

namespace BrariVo.Domain.Common
{
    public static class Helpers
    {
        public static T DeserializeFromJson<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        public static string ToJSON(this object value)
        {
            return JsonConvert.SerializeObject(value, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore });
        }
    }
}
