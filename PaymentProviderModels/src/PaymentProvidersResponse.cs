using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.ComponentModel.DataAnnotations;
using UnityEngine.Scripting;
using OpenAPIDateConverter = UnityEngine.Purchasing.PaymentProviderService.Client.OpenAPIDateConverter;

namespace UnityEngine.Purchasing.PaymentProviderService.Models
{
    /// <summary>
    /// Response object containing available payment methods to complete the purchase.
    /// </summary>
    [Preserve]
    [DataContract(Name = "payment-providers-response")]
    internal class PaymentProvidersResponse
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PaymentProvidersResponse" /> class.
        /// </summary>
        /// <param name="providers">Payment methods available to process the provided customer location and order currency (required).</param>
        /// <param name="paymentOptionsPopupEnabled">Flag indicating whether or not the client should present the available payment methods as options to the customer (required).</param>
        [Preserve]
        public PaymentProvidersResponse(List<string> providers, bool paymentOptionsPopupEnabled)
        {
            // Both fields are required, so a body missing either one fails to deserialize.
            // Required here still allows an explicit null, so Providers may be null as well as
            // empty. A JSON null for paymentOptionsPopupEnabled cannot become a bool and throws.
            this.Providers = providers;
            this.PaymentOptionsPopupEnabled = paymentOptionsPopupEnabled;
        }

        /// <summary>
        /// Payment methods available to process the provided customer location and order currency
        /// </summary>
        /// <value>Payment methods available to process the provided customer location and order currency</value>
        [Preserve]
        [DataMember(Name = "providers", IsRequired = true, EmitDefaultValue = true)]
        public List<string> Providers { get; }

        /// <summary>
        /// Flag indicating whether or not the client should present the available payment methods as options to the customer
        /// </summary>
        /// <value>Flag indicating whether or not the client should present the available payment methods as options to the customer</value>
        [Preserve]
        [DataMember(Name = "paymentOptionsPopupEnabled", IsRequired = true, EmitDefaultValue = true)]
        public bool PaymentOptionsPopupEnabled { get; }
    }
}
