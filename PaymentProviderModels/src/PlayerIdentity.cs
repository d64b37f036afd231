using System.Runtime.Serialization;
using UnityEngine.Scripting;

namespace UnityEngine.Purchasing.PaymentProviderService.Models
{
    /// <summary>
    /// The identity of the player placing the order
    /// </summary>
    [Preserve]
    [DataContract(Name = "player-identity")]
    internal class PlayerIdentity
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PlayerIdentity" /> class.
        /// </summary>
        [Preserve]
        public PlayerIdentity()
        {
        }
    }
}
