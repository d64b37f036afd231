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
    /// Link-out session registration response.
    /// </summary>
    [Preserve]
    [DataContract(Name = "link-out-session-register-response")]
    internal class LinkOutSessionRegisterResponse
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LinkOutSessionRegisterResponse" /> class.
        /// </summary>
        /// <param name="linkOutSessionId">The id of the linked out session..</param>
        [Preserve]
        public LinkOutSessionRegisterResponse(Guid linkOutSessionId = default(Guid))
        {
            // A Guid is a value type, so a missing linkOutSessionId reads as default(Guid). With
            // EmitDefaultValue false, that default is also left out if this object is serialized
            // again.
            this.LinkOutSessionId = linkOutSessionId;
        }

        /// <summary>
        /// The id of the linked out session.
        /// </summary>
        /// <value>The id of the linked out session.</value>
        [Preserve]
        [DataMember(Name = "linkOutSessionId", EmitDefaultValue = false)]
        public Guid LinkOutSessionId { get; }
    }
}
