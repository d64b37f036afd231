using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.ComponentModel.DataAnnotations;
using UnityEngine.Scripting;
using OpenAPIDateConverter = UnityEngine.Purchasing.PaymentProviderService.Client.OpenAPIDateConverter;

namespace UnityEngine.Purchasing.PaymentProviderService.Models
{
    /// <summary>
    /// OrderRequestRedirectUrls
    /// </summary>
    [Preserve]
    [DataContract(Name = "order_request_redirectUrls")]
    internal class OrderRequestRedirectUrls
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="OrderRequestRedirectUrls" /> class.
        /// </summary>
        /// <param name="successUrl">successUrl (required).</param>
        /// <param name="cancelUrl">cancelUrl.</param>
        [Preserve]
        public OrderRequestRedirectUrls(string successUrl, string cancelUrl = default(string))
        {
            // SuccessUrl is required and always written, even when null. CancelUrl is omitted when
            // null. Neither value is checked for URL form here.
            this.SuccessUrl = successUrl;
            this.CancelUrl = cancelUrl;
        }

        /// <summary>
        /// Gets or Sets SuccessUrl
        /// </summary>
        [Preserve]
        [DataMember(Name = "successUrl", IsRequired = true, EmitDefaultValue = true)]
        public string SuccessUrl { get; }

        /// <summary>
        /// Gets or Sets CancelUrl
        /// </summary>
        [Preserve]
        [DataMember(Name = "cancelUrl", EmitDefaultValue = false)]
        public string CancelUrl { get; }
    }
}
