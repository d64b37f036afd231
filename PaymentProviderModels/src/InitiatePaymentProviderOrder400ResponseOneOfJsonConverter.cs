using System;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using UnityEngine.Scripting;
using UnityEngine.Purchasing.PaymentProviderService.Http;
using OpenAPIDateConverter = UnityEngine.Purchasing.PaymentProviderService.Client.OpenAPIDateConverter;

namespace UnityEngine.Purchasing.PaymentProviderService.Models
{
    /// <summary>
    /// A read-only Newtonsoft converter for the 400 error wrapper. It turns the current JSON object
    /// into text and hands it to FromJson.
    /// </summary>
    [Preserve]
    internal class InitiatePaymentProviderOrder400ResponseOneOfJsonConverter : JsonConverter
    {
        /// <summary>
        /// Writes the JSON representation of the specified object.
        /// </summary>
        /// <param name="writer">The JSON writer.</param>
        /// <param name="value">The value.</param>
        /// <param name="serializer">The JSON serializer.</param>
        /// <exception cref="NotImplementedException">Whenever this json converter is used to serialize an object.</exception>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Writing the wrapper through this converter always throws; only reading is supported.
            throw new NotImplementedException();
        }

        /// <summary>
        /// Reads the JSON representation of the specified object.
        /// </summary>
        /// <param name="reader">The JSON reader.</param>
        /// <param name="objectType">Type of the object.</param>
        /// <param name="existingValue">The existing value of object being read.</param>
        /// <param name="serializer">The JSON serializer.</param>
        /// <exception cref="ArgumentException">If an unknown token was encountered or the passed json cannot be deserialized into any of possible types.</exception>
        /// <returns>An instance of <see cref="InitiatePaymentProviderOrder400ResponseOneOf"/>.</returns>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            switch (reader.TokenType)
            {
                case JsonToken.Null:
                    // A JSON null token yields a null wrapper without calling FromJson.
                    return null;

                default:
                    // JObject.Load requires the reader to be positioned on an object, so an array
                    // or primitive throws here before FromJson runs. The object is written back
                    // without indentation and then parsed a second time inside FromJson.
                    return InitiatePaymentProviderOrder400ResponseOneOf.FromJson(JObject.Load(reader).ToString(Newtonsoft.Json.Formatting.None));
            }
        }

        /// <summary>
        /// Determines if the given type can be converted by this instance.
        /// </summary>
        /// <param name="objectType">The type of the object.</param>
        /// <returns>Returns true if the type is supported, false otherwise.</returns>
        public override bool CanConvert(Type objectType)
        {
            // Only the exact wrapper type is claimed, not subclasses.
            return objectType == typeof(InitiatePaymentProviderOrder400ResponseOneOf);
        }
    }
}
