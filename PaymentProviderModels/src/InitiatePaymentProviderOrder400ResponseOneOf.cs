using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.Serialization;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using UnityEngine.Scripting;
using UnityEngine.Purchasing.PaymentProviderService.Http;
using OpenAPIDateConverter = UnityEngine.Purchasing.PaymentProviderService.Client.OpenAPIDateConverter;

namespace UnityEngine.Purchasing.PaymentProviderService.Models
{
    /// <summary>
    /// Holds a 400 error body from order creation as either BasicErrorResponse or
    /// ValidationErrorResponse. Callers read Type to learn which one the wrapped object is before
    /// casting it. The JsonConverter attribute sends all Newtonsoft reads of this class through
    /// FromJson.
    /// </summary>
    [Preserve]
    [JsonConverter(typeof(InitiatePaymentProviderOrder400ResponseOneOfJsonConverter))]
    [DataContract(Name = "InitiatePaymentProviderOrder400ResponseOneOf")]
    internal class InitiatePaymentProviderOrder400ResponseOneOf : IOneOf
    {
        // The actual value that is wrapped by this wrapper.
        private readonly object _Object;

        // An enumeration of string values that maps to the possible types specified in the composed schema.
        private static readonly Dictionary<string, System.Type> TypeLookup = new Dictionary<string, System.Type>
        {
            { "problems/basic", typeof(BasicErrorResponse) },
            { "problems/validation", typeof(ValidationErrorResponse) },
            { "BasicErrorResponse", typeof(BasicErrorResponse) },
            { "ValidationErrorResponse", typeof(ValidationErrorResponse) }
        };

        // An ordered list of all possible types that are specified in the composed schema.
        private static readonly List<System.Type> PossibleTypes = new List<System.Type>
        {
            typeof(BasicErrorResponse),
            typeof(ValidationErrorResponse)
        };

        /// <summary>
        /// Gets the actual type of the composed schema object.
        /// </summary>
        public Type Type { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="InitiatePaymentProviderOrder400ResponseOneOf" /> class.
        /// </summary>
        /// <param name="value">The actual value that is wrapped by this wrapper.</param>
        /// <param name="type">The actual instance's type.</param>
        public InitiatePaymentProviderOrder400ResponseOneOf(object value, Type type)
        {
            // The value is stored as given. Nothing checks that it is an instance of type, so the
            // two can disagree if a caller passes a mismatched pair.
            _Object = value;
            Type = type;
        }

        /// <summary>
        /// Gets the <see cref="Type" /> from the provided type name.
        /// </summary>
        /// <param name="type">The type that represents the type of the schema.</param>
        /// <exception cref="ArgumentException">If the provided type name is invalid.</exception>
        /// <returns>The <see cref="Type"/> that this wrapper should wrap.</returns>
        private static Type GetConcreteType(string type)
        {
            // The match is exact and case-sensitive. Both the problem-path values and the bare
            // class names are accepted. For example, "problems/validation" and
            // "ValidationErrorResponse" both resolve to ValidationErrorResponse, while
            // "Problems/Validation" resolves to nothing.
            if (!TypeLookup.ContainsKey(type))
            {
                // The message lists every accepted key, so an unexpected server value can be
                // compared against all four at once.
                var commaSeparatedKeys = string.Join(", ", TypeLookup.Keys.ToList());
                throw new ArgumentException("Failed to lookup discriminator value for " + type + ". Possible values: " + commaSeparatedKeys);
            }

            // Four keys map onto only two types, so adding a new error shape means adding both its
            // type value and its class name here, and the class to PossibleTypes.
            return TypeLookup[type];
        }

        /// <summary>
        /// Converts the provided <paramref name="jsonString"/> into a concrete type.
        /// </summary>
        /// <param name="jsonString">The JSON string to deserialize.</param>
        /// <exception cref="MissingFieldException">If the discriminator property cannot be found.</exception>
        /// <exception cref="ArgumentException">If the provided json cannot be serialized into any type.</exception>
        /// <returns>An instance of <see cref="InitiatePaymentProviderOrder400ResponseOneOf"/>.</returns>
        public static InitiatePaymentProviderOrder400ResponseOneOf FromJson(string jsonString)
        {
            // A null string yields a null wrapper rather than an exception.
            if (jsonString != null)
            {
                var discriminatorPropertyName = "type";
                if (!string.IsNullOrEmpty(discriminatorPropertyName))
                {
                    // Determine the value of the discriminator property.
                    JObject jobj = JObject.Parse(jsonString);
                    // A body without a "type" property is rejected here before any shape is tried.
                    // It surfaces as MissingFieldException, not as a lookup failure.
                    if (!jobj.ContainsKey(discriminatorPropertyName))
                    {
                        throw new MissingFieldException(nameof(InitiatePaymentProviderOrder400ResponseOneOf), discriminatorPropertyName);
                    }

                    // The token is turned into text before lookup. A non-string value, such as a
                    // number, is looked up by its text form and will normally match no key.
                    var discriminatorValue = jobj[discriminatorPropertyName].ToString();
                    // The original string is deserialized again, not the parsed JObject. The
                    // chosen type therefore sees every field of the body, including "type" itself.
                    return DeserializeIntoActualObject(discriminatorValue, jsonString);
                }
                else
                {
                    return DeserializeIntoActualObject(jsonString);
                }
            }

            return null;
        }

        /// <summary>
        /// Deserialize the provided <paramref name="jsonString"/> into a concrete type.
        /// </summary>
        /// <param name="discriminatorValue">The discriminator value.</param>
        /// <param name="jsonString">The JSON string to deserialize.</param>
        /// <exception cref="InvalidDataException">If the provided JSON string's type is invalid.</exception>
        /// <returns>An instance of <see cref="InitiatePaymentProviderOrder400ResponseOneOf"/>.</returns>
        private static InitiatePaymentProviderOrder400ResponseOneOf DeserializeIntoActualObject(string discriminatorValue, string jsonString)
        {
            // An unknown discriminator value throws ArgumentException from inside this call.
            var concreteType = GetConcreteType(discriminatorValue);

            if (concreteType == null)
            {
                var commaSeparatedKeys = string.Join(", ", TypeLookup.Keys.ToList());
                throw new InvalidDataException("Failed to lookup discriminator value for " + discriminatorValue + ". Possible values: " + commaSeparatedKeys);
            }

            // The wrapper's Type comes from the discriminator lookup, not from the runtime class
            // of the deserialized object.
            return new InitiatePaymentProviderOrder400ResponseOneOf(IsolatedJsonConvert.DeserializeObject(jsonString, concreteType), concreteType);
        }

        /// <summary>
        /// Attempts to deserialize the JSON string into any of the possible types.
        /// </summary>
        /// <param name="jsonString">The JSON string to deserialize.</param>
        /// <exception cref="ResponseDeserializationException">If the deserialization was not possible for any type, or the JSON string can be deserialized into multiple types.</exception>
        /// <returns>An instance of <see cref="InitiatePaymentProviderOrder400ResponseOneOf"/>.</returns>
        private static InitiatePaymentProviderOrder400ResponseOneOf DeserializeIntoActualObject(string jsonString)
        {
            // Every possible type is tried. A result is accepted only when exactly one of them
            // deserializes without throwing.
            var successfulMatches = new List<(object deserializedObject, Type targetType)>();
            foreach (var possibleType in PossibleTypes)
            {
                try
                {
                    // Any exception, of whatever kind, counts as a non-match for this type.
                    var deserializedObject = IsolatedJsonConvert.DeserializeObject(jsonString, possibleType);
                    successfulMatches.Add((deserializedObject, possibleType));
                }
                catch (Exception)
                {
                    // one of the oneOfs does not match the json.
                }
            }

            // No matching type is an error rather than a null result.
            if (successfulMatches.Count() == 0)
            {
                throw new ResponseDeserializationException($"Could not deserialize into any of possible types. Possible types are: {string.Join(", ", PossibleTypes)}");
            }

            // Two successful matches are also an error. If the JSON fits both shapes, neither is
            // chosen.
            if (successfulMatches.Count() > 1)
            {
                throw new ResponseDeserializationException(
                    $"Could not deserialize; type is ambiguous. Possible types are: {string.Join(", ", successfulMatches.Select(p => p.targetType))}");
            }

            return new InitiatePaymentProviderOrder400ResponseOneOf(successfulMatches.First().deserializedObject, successfulMatches.First().targetType);
        }
    }
}
