// Stands in for the CodeBetter.Json library the web views call (a JSON serializer shipped as a
// binary with the device firmware): only the two members the views use, handing on to
// Newtonsoft.Json.
using System.IO;
using Newtonsoft.Json;

namespace CodeBetter.Json
{
    /// <summary>
    /// Turns objects into JSON text and back; public fields and properties are written by name.
    /// </summary>
    public static class Converter
    {
        public static string Serialize(object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        /// <summary>
        /// Reads one JSON value of type T from the stream.
        /// </summary>
        public static T Deserialize<T>(Stream json)
        {
            using (StreamReader reader = new StreamReader(json))
            using (JsonTextReader jsonReader = new JsonTextReader(reader))
            {
                return new JsonSerializer().Deserialize<T>(jsonReader);
            }
        }
    }
}
