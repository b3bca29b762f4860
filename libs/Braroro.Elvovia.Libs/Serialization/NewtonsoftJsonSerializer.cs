using System;
using Newtonsoft.Json;

namespace Braroro.Elvovia.Libs.Serialization
{
    public class NewtonsoftJsonSerializer : IJsonSerializer
    {
        /// <summary>
        /// Untyped values, such as a parameter's value, keep date-like strings as strings.
        /// </summary>
        private static readonly JsonSerializerSettings settings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };

        public string Serialize(object value) => JsonConvert.SerializeObject(value, settings);

        public object Deserialize(string json, Type type) => JsonConvert.DeserializeObject(json, type, settings);
    }
}
