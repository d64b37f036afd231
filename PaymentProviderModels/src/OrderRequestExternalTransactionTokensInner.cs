using System;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.ComponentModel.DataAnnotations;
using UnityEngine.Scripting;
using OpenAPIDateConverter = UnityEngine.Purchasing.PaymentProviderService.Client.OpenAPIDateConverter;

namespace UnityEngine.Purchasing.PaymentProviderService.Models
{
    /// <summary>
    /// OrderRequestExternalTransactionTokensInner
    /// </summary>
    [Preserve]
    [DataContract(Name = "order_request_externalTransactionTokens_inner")]
    internal class OrderRequestExternalTransactionTokensInner
    {
        /// <summary>
        /// Defines Store
        /// </summary>
        [Preserve]
        [JsonConverter(typeof(StringEnumConverter))]
        public enum StoreOptions
        {
            /// <summary>
            /// Enum Apple for value: apple
            /// </summary>
            [EnumMember(Value = "apple")]
            Apple = 1,

            /// <summary>
            /// Enum Google for value: google
            /// </summary>
            [EnumMember(Value = "google")]
            Google = 2
        }

        /// <summary>
        /// Gets or Sets Store
        /// </summary>
        [Preserve]
        [DataMember(Name = "store", IsRequired = true, EmitDefaultValue = true)]
        [JsonConverter(typeof(StringEnumConverter))]
        public StoreOptions Store { get; }

        /// <summary>
        /// Defines Type
        /// </summary>
        [Preserve]
        [JsonConverter(typeof(StringEnumConverter))]
        public enum TypeOptions
        {
            /// <summary>
            /// Enum Acquisition for value: acquisition
            /// </summary>
            [EnumMember(Value = "acquisition")]
            Acquisition = 1,

            /// <summary>
            /// Enum Services for value: services
            /// </summary>
            [EnumMember(Value = "services")]
            Services = 2,

            /// <summary>
            /// Enum LinkOut for value: linkOut
            /// </summary>
            [EnumMember(Value = "linkOut")]
            LinkOut = 3
        }

        /// <summary>
        /// Gets or Sets Type
        /// </summary>
        [Preserve]
        [DataMember(Name = "type", EmitDefaultValue = false)]
        [JsonConverter(typeof(StringEnumConverter))]
        public TypeOptions Type { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="OrderRequestExternalTransactionTokensInner" /> class.
        /// </summary>
        /// <param name="store">store (required).</param>
        /// <param name="token">token (required).</param>
        /// <param name="type">type.</param>
        [Preserve]
        public OrderRequestExternalTransactionTokensInner(StoreOptions store, string token, TypeOptions type = default(TypeOptions))
        {
            // Store is required and always written. The enum members start at 1, so
            // default(StoreOptions) is 0, which names no option, and it is still emitted.
            this.Store = store;
            // Token is required and always written, even when null. It is not checked here.
            this.Token = token;
            // Type defaults to default(TypeOptions), which is 0 and names no member. With
            // EmitDefaultValue false, a default Type leaves "type" out of the JSON, while
            // Acquisition, Services and LinkOut are written as their lowercase strings.
            this.Type = type;
        }

        /// <summary>
        /// Gets or Sets Token
        /// </summary>
        [Preserve]
        [DataMember(Name = "token", IsRequired = true, EmitDefaultValue = true)]
        public string Token { get; }
    }
}
