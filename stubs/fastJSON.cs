// Stand-in for the fastJSON library, which no registry here serves: the calls the plug-in makes,
// handed on to Newtonsoft.Json. Public fields and properties are written and read; a list or
// dictionary field is replaced on read, never appended to.
using Newtonsoft.Json;

namespace fastJSON
{
    public static class JSON
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ObjectCreationHandling = ObjectCreationHandling.Replace
        };

        public static T ToObject<T>(string json) => JsonConvert.DeserializeObject<T>(json, Settings);
        public static string ToJSON(object obj) => JsonConvert.SerializeObject(obj, Formatting.None, Settings);
        public static string ToNiceJSON(object obj) => JsonConvert.SerializeObject(obj, Formatting.Indented, Settings);
    }

    public sealed class Reflection
    {
        public delegate object GenericGetter(object obj);
    }
}
