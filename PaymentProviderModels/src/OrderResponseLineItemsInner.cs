using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.ComponentModel.DataAnnotations;
using UnityEngine.Scripting;
using OpenAPIDateConverter = UnityEngine.Purchasing.PaymentProviderService.Client.OpenAPIDateConverter;

namespace UnityEngine.Purchasing.PaymentProviderService.Models
{
    /// <summary>
    /// OrderResponseLineItemsInner
    /// </summary>
    [Preserve]
    [DataContract(Name = "order_response_lineItems_inner")]
    internal class OrderResponseLineItemsInner
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="OrderResponseLineItemsInner" /> class.
        /// </summary>
        /// <param name="sku">sku.</param>
        /// <param name="catalogListingId">catalogListingId.</param>
        /// <param name="productType">productType.</param>
        [Preserve]
        public OrderResponseLineItemsInner(string sku = default(string), string catalogListingId = default(string), string productType = default(string))
        {
            // All three fields are optional and null when absent. Nothing here requires a line
            // item to carry either a sku or a catalogListingId.
            this.Sku = sku;
            this.CatalogListingId = catalogListingId;
            this.ProductType = productType;
        }

        /// <summary>
        /// Gets or Sets Sku
        /// </summary>
        [Preserve]
        [DataMember(Name = "sku", EmitDefaultValue = false)]
        public string Sku { get; }

        /// <summary>
        /// Gets or Sets CatalogListingId
        /// </summary>
        [Preserve]
        [DataMember(Name = "catalogListingId", EmitDefaultValue = false)]
        public string CatalogListingId { get; }

        /// <summary>
        /// Gets or Sets ProductType
        /// </summary>
        [Preserve]
        [DataMember(Name = "productType", EmitDefaultValue = false)]
        public string ProductType { get; }
    }
}
