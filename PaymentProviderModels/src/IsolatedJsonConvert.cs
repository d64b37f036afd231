using System;
using System.IO;
using Newtonsoft.Json;

namespace UnityEngine.Purchasing.PaymentProviderService.Http
{
    /// <summary>
    /// Reads JSON with its own serializer settings, so a game's JsonConvert.DefaultSettings
    /// cannot change how responses are read.
    /// </summary>
    internal static class IsolatedJsonConvert
    {
        static readonly JsonSerializerSettings Settings = new JsonSerializerSettings();

        /// <summary>
        /// Deserializes the JSON string into an instance of the given type.
        /// </summary>
        /// <param name="json">The JSON string to deserialize.</param>
        /// <param name="type">The type to deserialize into.</param>
        /// <returns>The deserialized object.</returns>
        public static object DeserializeObject(string json, Type type)
        {
            using (var reader = new JsonTextReader(new StringReader(json)))
            {
                return JsonSerializer.Create(Settings).Deserialize(reader, type);
            }
        }
    }
}
