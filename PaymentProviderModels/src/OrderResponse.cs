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
    /// Response object containing the newly created order ID. Resource object will also be included if the backend synchronously retrieved it when creating the order (which happens in some cases, depending on payment provider configuration).
    /// </summary>
    [Preserve]
    [DataContract(Name = "order-response")]
    internal class OrderResponse
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="OrderResponse" /> class.
        /// </summary>
        /// <param name="id">The unique ID of a Backend&#39;s order object (required).</param>
        /// <param name="status">Current order status (required).</param>
        /// <param name="createdAt">An ISO 8601 timestamp describing when the order was created (required).</param>
        /// <param name="updatedAt">An ISO 8601 timestamp describing when the order was last updated (required).</param>
        /// <param name="projectId">The project of the game to whom the order is connected.</param>
        /// <param name="environmentId">The environment of the game to whom the order is connected.</param>
        /// <param name="playerId">A project-scope player ID..</param>
        /// <param name="paymentProvider">Payment provider used to carry out the transaction for the order.</param>
        /// <param name="paymentProviderResourceId">The ID of the purchase resource created at the upstream provider (e.g. a Stripe checkout Session ID or Adyen orderref).</param>
        /// <param name="url">Provider URL where the player can complete the payment.</param>
        /// <param name="uiMode">Indicates if embedded info is included or a URL is to be used to present the payment UI (accepted values: &#39;embedded&#39;, &#39;hosted&#39;).</param>
        /// <param name="embeddedInfo">embeddedInfo.</param>
        /// <param name="lineItems">lineItems.</param>
        /// <param name="fulfilledAt">When the order was fulfilled in UTC, if fulfilled..</param>
        /// <param name="revokedAt">When the order was revoked in UTC, if revoked..</param>
        /// <param name="customReferenceId">Merchant-specific ID for the order..</param>
        /// <param name="metadata">metadata.</param>
        [Preserve]
        public OrderResponse(Guid id, string status, DateTime createdAt, DateTime updatedAt, Guid projectId = default(Guid), Guid environmentId = default(Guid), string playerId = default(string), string paymentProvider = default(string), string paymentProviderResourceId = default(string), string url = default(string), string uiMode = default(string), OrderResponseEmbeddedInfo embeddedInfo = default(OrderResponseEmbeddedInfo), List<OrderResponseLineItemsInner> lineItems = default(List<OrderResponseLineItemsInner>), DateTime? fulfilledAt = default(DateTime?), DateTime? revokedAt = default(DateTime?), string customReferenceId = default(string), Dictionary<string, string> metadata = default(Dictionary<string, string>))
        {
            // Newtonsoft reads DataMember IsRequired as Required.AllowNull. A response missing id,
            // status, createdAt or updatedAt therefore fails to deserialize, while every other
            // field may be absent.
            this.Id = id;
            // ProjectId and EnvironmentId are Guid values, so an absent field reads as
            // default(Guid) rather than null.
            this.ProjectId = projectId;
            this.EnvironmentId = environmentId;
            // PlayerId and the provider fields are null when the response omits them.
            this.PlayerId = playerId;
            this.PaymentProvider = paymentProvider;
            this.PaymentProviderResourceId = paymentProviderResourceId;
            // Neither Url nor EmbeddedInfo is required, so either may be null. UiMode is a plain
            // string and is not checked against 'embedded' or 'hosted'.
            this.Url = url;
            this.UiMode = uiMode;
            this.EmbeddedInfo = embeddedInfo;
            // LineItems is null, not empty, when the response has no lineItems field.
            this.LineItems = lineItems;
            // Status is a free string, so any value the server sends is kept as is.
            this.Status = status;
            // FulfilledAt and RevokedAt are nullable and stay null when the field is absent or
            // JSON null.
            this.FulfilledAt = fulfilledAt;
            this.RevokedAt = revokedAt;
            this.CustomReferenceId = customReferenceId;
            this.Metadata = metadata;
            // CreatedAt and UpdatedAt are non-nullable DateTime values. An explicit JSON null
            // cannot be converted and fails deserialization.
            this.CreatedAt = createdAt;
            this.UpdatedAt = updatedAt;
        }

        /// <summary>
        /// The unique ID of a Backend&#39;s order object
        /// </summary>
        /// <value>The unique ID of a Backend&#39;s order object</value>
        [Preserve]
        [DataMember(Name = "id", IsRequired = true, EmitDefaultValue = true)]
        public Guid Id { get; }

        /// <summary>
        /// The project of the game to whom the order is connected
        /// </summary>
        /// <value>The project of the game to whom the order is connected</value>
        [Preserve]
        [DataMember(Name = "projectId", EmitDefaultValue = false)]
        public Guid ProjectId { get; }

        /// <summary>
        /// The environment of the game to whom the order is connected
        /// </summary>
        /// <value>The environment of the game to whom the order is connected</value>
        [Preserve]
        [DataMember(Name = "environmentId", EmitDefaultValue = false)]
        public Guid EnvironmentId { get; }

        /// <summary>
        /// A project-scope player ID.
        /// </summary>
        /// <value>A project-scope player ID.</value>
        [Preserve]
        [DataMember(Name = "playerId", EmitDefaultValue = false)]
        public string PlayerId { get; }

        /// <summary>
        /// Payment provider used to carry out the transaction for the order
        /// </summary>
        /// <value>Payment provider used to carry out the transaction for the order</value>
        [Preserve]
        [DataMember(Name = "paymentProvider", EmitDefaultValue = false)]
        public string PaymentProvider { get; }

        /// <summary>
        /// The ID of the purchase resource created at the upstream provider (e.g. a Stripe checkout Session ID or Adyen orderref)
        /// </summary>
        /// <value>The ID of the purchase resource created at the upstream provider (e.g. a Stripe checkout Session ID or Adyen orderref)</value>
        [Preserve]
        [DataMember(Name = "paymentProviderResourceId", EmitDefaultValue = false)]
        public string PaymentProviderResourceId { get; }

        /// <summary>
        /// Provider URL where the player can complete the payment
        /// </summary>
        /// <value>Provider URL where the player can complete the payment</value>
        [Preserve]
        [DataMember(Name = "url", EmitDefaultValue = false)]
        public string Url { get; }

        /// <summary>
        /// Indicates if embedded info is included or a URL is to be used to present the payment UI (accepted values: &#39;embedded&#39;, &#39;hosted&#39;)
        /// </summary>
        /// <value>Indicates if embedded info is included or a URL is to be used to present the payment UI (accepted values: &#39;embedded&#39;, &#39;hosted&#39;)</value>
        [Preserve]
        [DataMember(Name = "uiMode", EmitDefaultValue = false)]
        public string UiMode { get; }

        /// <summary>
        /// Gets or Sets EmbeddedInfo
        /// </summary>
        [Preserve]
        [DataMember(Name = "embeddedInfo", EmitDefaultValue = false)]
        public OrderResponseEmbeddedInfo EmbeddedInfo { get; }

        /// <summary>
        /// Gets or Sets LineItems
        /// </summary>
        [Preserve]
        [DataMember(Name = "lineItems", EmitDefaultValue = false)]
        public List<OrderResponseLineItemsInner> LineItems { get; }

        /// <summary>
        /// Current order status
        /// </summary>
        /// <value>Current order status</value>
        [Preserve]
        [DataMember(Name = "status", IsRequired = true, EmitDefaultValue = true)]
        public string Status { get; }

        /// <summary>
        /// When the order was fulfilled in UTC, if fulfilled.
        /// </summary>
        /// <value>When the order was fulfilled in UTC, if fulfilled.</value>
        [Preserve]
        [DataMember(Name = "fulfilledAt", EmitDefaultValue = false)]
        public DateTime? FulfilledAt { get; }

        /// <summary>
        /// When the order was revoked in UTC, if revoked.
        /// </summary>
        /// <value>When the order was revoked in UTC, if revoked.</value>
        [Preserve]
        [DataMember(Name = "revokedAt", EmitDefaultValue = false)]
        public DateTime? RevokedAt { get; }

        /// <summary>
        /// Merchant-specific ID for the order.
        /// </summary>
        /// <value>Merchant-specific ID for the order.</value>
        [Preserve]
        [DataMember(Name = "customReferenceId", EmitDefaultValue = false)]
        public string CustomReferenceId { get; }

        /// <summary>
        /// Gets or Sets Metadata
        /// </summary>
        [Preserve]
        [DataMember(Name = "metadata", EmitDefaultValue = false)]
        public Dictionary<string, string> Metadata { get; }

        /// <summary>
        /// An ISO 8601 timestamp describing when the order was created
        /// </summary>
        /// <value>An ISO 8601 timestamp describing when the order was created</value>
        [Preserve]
        [DataMember(Name = "createdAt", IsRequired = true, EmitDefaultValue = true)]
        public DateTime CreatedAt { get; }

        /// <summary>
        /// An ISO 8601 timestamp describing when the order was last updated
        /// </summary>
        /// <value>An ISO 8601 timestamp describing when the order was last updated</value>
        [Preserve]
        [DataMember(Name = "updatedAt", IsRequired = true, EmitDefaultValue = true)]
        public DateTime UpdatedAt { get; }
    }
}
