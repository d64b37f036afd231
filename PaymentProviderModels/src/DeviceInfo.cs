using System.Runtime.Serialization;
using UnityEngine.Scripting;

namespace UnityEngine.Purchasing.PaymentProviderService.Models
{
    /// <summary>
    /// The device the order is placed from
    /// </summary>
    [Preserve]
    [DataContract(Name = "device-info")]
    internal class DeviceInfo
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceInfo" /> class.
        /// </summary>
        [Preserve]
        public DeviceInfo()
        {
        }
    }
}
