using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.ComponentModel.DataAnnotations;
using UnityEngine.Scripting;
using OpenAPIDateConverter = UnityEngine.Purchasing.PaymentProviderService.Client.OpenAPIDateConverter;

namespace UnityEngine.Purchasing.PaymentProviderService.Models
{
    /// <summary>
    /// OrderResponseEmbeddedInfo
    /// </summary>
    [Preserve]
    [DataContract(Name = "order_response_embeddedInfo")]
    internal class OrderResponseEmbeddedInfo
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="OrderResponseEmbeddedInfo" /> class.
        /// </summary>
        /// <param name="clientSecret">A client-side secret enabling embedding the payment UI in an SDK (required).</param>
        /// <param name="publishableKey">The request-appropriate publishable resource identifier..</param>
        [Preserve]
        public OrderResponseEmbeddedInfo(string clientSecret, string publishableKey = default(string))
        {
            // ClientSecret is required, so a body without clientSecret fails to deserialize.
            // PublishableKey is null when absent.
            this.ClientSecret = clientSecret;
            this.PublishableKey = publishableKey;
        }

        /// <summary>
        /// A client-side secret enabling embedding the payment UI in an SDK
        /// </summary>
        /// <value>A client-side secret enabling embedding the payment UI in an SDK</value>
        [Preserve]
        [DataMember(Name = "clientSecret", IsRequired = true, EmitDefaultValue = true)]
        public string ClientSecret { get; }

        /// <summary>
        /// The request-appropriate publishable resource identifier.
        /// </summary>
        /// <value>The request-appropriate publishable resource identifier.</value>
        [Preserve]
        [DataMember(Name = "publishableKey", EmitDefaultValue = false)]
        public string PublishableKey { get; }
    }
}
