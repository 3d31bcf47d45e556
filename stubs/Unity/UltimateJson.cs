// Stand-in for the UltimateJson asset: hands the work on to Newtonsoft.Json (public fields).
using Newtonsoft.Json;

namespace UltimateJson
{
    public static class JsonObject
    {
        /// <summary>Writes the fields of obj's runtime type.</summary>
        public static string Serialise(object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }

        public static T Deserialise<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
