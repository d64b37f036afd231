using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.ComponentModel.DataAnnotations;
using UnityEngine.Scripting;
using OpenAPIDateConverter = UnityEngine.Purchasing.PaymentProviderService.Client.OpenAPIDateConverter;

namespace UnityEngine.Purchasing.PaymentProviderService.Models
{
    /// <summary>
    /// Link-out session registration request with player&#39;s identity information.
    /// </summary>
    [Preserve]
    [DataContract(Name = "link-out-session-register-request")]
    internal class LinkOutSessionRegisterRequest
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LinkOutSessionRegisterRequest" /> class.
        /// </summary>
        /// <param name="identity">identity (required).</param>
        /// <param name="deviceInfo">deviceInfo.</param>
        [Preserve]
        public LinkOutSessionRegisterRequest(PlayerIdentity identity, DeviceInfo deviceInfo = default(DeviceInfo))
        {
            // Identity is required but not checked for null here. With EmitDefaultValue true, a
            // null Identity is still written, as JSON null. DeviceInfo is left out of the JSON
            // entirely when null.
            this.Identity = identity;
            this.DeviceInfo = deviceInfo;
        }

        /// <summary>
        /// Gets or Sets Identity
        /// </summary>
        [Preserve]
        [DataMember(Name = "identity", IsRequired = true, EmitDefaultValue = true)]
        public PlayerIdentity Identity { get; }

        /// <summary>
        /// Gets or Sets DeviceInfo
        /// </summary>
        [Preserve]
        [DataMember(Name = "deviceInfo", EmitDefaultValue = false)]
        public DeviceInfo DeviceInfo { get; }
    }
}
