using System;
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
    /// Request to initiate an order.
    /// </summary>
    [Preserve]
    [DataContract(Name = "order-request")]
    internal class OrderRequest
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="OrderRequest" /> class.
        /// </summary>
        /// <param name="player">player (required).</param>
        /// <param name="currency">currency (required).</param>
        /// <param name="skus">Array of SKUs to purchase..</param>
        /// <param name="catalogListingIds">Array of catalog listing IDs to purchase..</param>
        /// <param name="country">country.</param>
        /// <param name="paymentProvider">paymentProvider.</param>
        /// <param name="uiMode">User interface rendering method in frontend. Provides a hint for the endpoint to generate the appropriate order access method(s). Defaults to &#39;hosted&#39;. When &#39;embedded&#39; is selected, the response will include the necessary information to present the payment UI in the game. (default to "hosted").</param>
        /// <param name="externalTransactionTokens">Platform-generated transaction tokens and associated platform information..</param>
        /// <param name="redirectUrls">redirectUrls.</param>
        /// <param name="customReferenceId">Merchant-specific ID for the order; will be included in the orders webhook for easier synchronization..</param>
        /// <param name="linkOutSessionId">Id of the link-out session generated during external payment session registration (only applicable to &#39;linkOut&#39; orders).</param>
        /// <param name="metadata">Arbitrary key-value pairs stored alongside the order and included in the order&#39;s webhook payload..</param>
        /// <param name="deviceInfo">deviceInfo.</param>
        [Preserve]
        public OrderRequest(Player player, string currency, List<string> skus = default(List<string>), List<string> catalogListingIds = default(List<string>), string country = default(string), string paymentProvider = default(string), string uiMode = "hosted", List<OrderRequestExternalTransactionTokensInner> externalTransactionTokens = default(List<OrderRequestExternalTransactionTokensInner>), OrderRequestRedirectUrls redirectUrls = default(OrderRequestRedirectUrls), string customReferenceId = default(string), Guid linkOutSessionId = default(Guid), Dictionary<string, string> metadata = default(Dictionary<string, string>), DeviceInfo deviceInfo = default(DeviceInfo))
        {
            // Player and currency are the required fields and are always written, even when null.
            // No argument is checked here.
            this.Player = player;
            // Skus and catalogListingIds are both optional. This code neither requires one of them
            // nor prevents sending both. A null list is omitted from the JSON, while an empty list
            // is written as [].
            this.Skus = skus;
            this.CatalogListingIds = catalogListingIds;
            this.Currency = currency;
            // Country and paymentProvider are omitted from the JSON when null.
            this.Country = country;
            this.PaymentProvider = paymentProvider;
            // UiMode defaults to "hosted" only when the argument is left out. For example, new
            // OrderRequest(player, "USD") sends "uiMode":"hosted", but passing null explicitly
            // drops the field from the JSON.
            this.UiMode = uiMode;
            // The token list is omitted when null and written as [] when empty.
            this.ExternalTransactionTokens = externalTransactionTokens;
            // RedirectUrls is omitted when null. When present, it always carries successUrl.
            this.RedirectUrls = redirectUrls;
            this.CustomReferenceId = customReferenceId;
            // LinkOutSessionId is a Guid value, so leaving it at default(Guid) omits it from the
            // JSON. Only a non-default id is ever sent.
            this.LinkOutSessionId = linkOutSessionId;
            // Metadata is omitted when null. Keys and values are plain strings, with no limits
            // checked here.
            this.Metadata = metadata;
            // DeviceInfo is omitted when null.
            this.DeviceInfo = deviceInfo;
        }

        /// <summary>
        /// Gets or Sets Player
        /// </summary>
        [Preserve]
        [DataMember(Name = "player", IsRequired = true, EmitDefaultValue = true)]
        public Player Player { get; }

        /// <summary>
        /// Array of SKUs to purchase.
        /// </summary>
        /// <value>Array of SKUs to purchase.</value>
        [Preserve]
        [DataMember(Name = "skus", EmitDefaultValue = false)]
        public List<string> Skus { get; }

        /// <summary>
        /// Array of catalog listing IDs to purchase.
        /// </summary>
        /// <value>Array of catalog listing IDs to purchase.</value>
        [Preserve]
        [DataMember(Name = "catalogListingIds", EmitDefaultValue = false)]
        public List<string> CatalogListingIds { get; }

        /// <summary>
        /// Gets or Sets Currency
        /// </summary>
        [Preserve]
        [DataMember(Name = "currency", IsRequired = true, EmitDefaultValue = true)]
        public string Currency { get; }

        /// <summary>
        /// Gets or Sets Country
        /// </summary>
        [Preserve]
        [DataMember(Name = "country", EmitDefaultValue = false)]
        public string Country { get; }

        /// <summary>
        /// Gets or Sets PaymentProvider
        /// </summary>
        [Preserve]
        [DataMember(Name = "paymentProvider", EmitDefaultValue = false)]
        public string PaymentProvider { get; }

        /// <summary>
        /// User interface rendering method in frontend. Provides a hint for the endpoint to generate the appropriate order access method(s). Defaults to &#39;hosted&#39;. When &#39;embedded&#39; is selected, the response will include the necessary information to present the payment UI in the game.
        /// </summary>
        /// <value>User interface rendering method in frontend. Provides a hint for the endpoint to generate the appropriate order access method(s). Defaults to &#39;hosted&#39;. When &#39;embedded&#39; is selected, the response will include the necessary information to present the payment UI in the game.</value>
        [Preserve]
        [DataMember(Name = "uiMode", EmitDefaultValue = false)]
        public string UiMode { get; }

        /// <summary>
        /// Platform-generated transaction tokens and associated platform information.
        /// </summary>
        /// <value>Platform-generated transaction tokens and associated platform information.</value>
        [Preserve]
        [DataMember(Name = "externalTransactionTokens", EmitDefaultValue = false)]
        public List<OrderRequestExternalTransactionTokensInner> ExternalTransactionTokens { get; }

        /// <summary>
        /// Gets or Sets RedirectUrls
        /// </summary>
        [Preserve]
        [DataMember(Name = "redirectUrls", EmitDefaultValue = false)]
        public OrderRequestRedirectUrls RedirectUrls { get; }

        /// <summary>
        /// Merchant-specific ID for the order; will be included in the orders webhook for easier synchronization.
        /// </summary>
        /// <value>Merchant-specific ID for the order; will be included in the orders webhook for easier synchronization.</value>
        [Preserve]
        [DataMember(Name = "customReferenceId", EmitDefaultValue = false)]
        public string CustomReferenceId { get; }

        /// <summary>
        /// Id of the link-out session generated during external payment session registration (only applicable to &#39;linkOut&#39; orders)
        /// </summary>
        /// <value>Id of the link-out session generated during external payment session registration (only applicable to &#39;linkOut&#39; orders)</value>
        [Preserve]
        [DataMember(Name = "linkOutSessionId", EmitDefaultValue = false)]
        public Guid LinkOutSessionId { get; }

        /// <summary>
        /// Arbitrary key-value pairs stored alongside the order and included in the order&#39;s webhook payload.
        /// </summary>
        /// <value>Arbitrary key-value pairs stored alongside the order and included in the order&#39;s webhook payload.</value>
        [Preserve]
        [DataMember(Name = "metadata", EmitDefaultValue = false)]
        public Dictionary<string, string> Metadata { get; }

        /// <summary>
        /// Gets or Sets DeviceInfo
        /// </summary>
        [Preserve]
        [DataMember(Name = "deviceInfo", EmitDefaultValue = false)]
        public DeviceInfo DeviceInfo { get; }
    }
}
