using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.ComponentModel.DataAnnotations;
using UnityEngine.Scripting;
using OpenAPIDateConverter = UnityEngine.Purchasing.PaymentProviderService.Client.OpenAPIDateConverter;

namespace UnityEngine.Purchasing.PaymentProviderService.Models
{
    /// <summary>
    /// The player placing the order
    /// </summary>
    [Preserve]
    [DataContract(Name = "player")]
    internal class Player
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Player" /> class.
        /// </summary>
        /// <param name="locale">A RFC 5645 string describing the player&#39;s preferred language for the game (required).</param>
        /// <param name="identity">identity (required).</param>
        /// <param name="playerId">A project-scope player ID..</param>
        /// <param name="displayName">A player&#39;s visible name that may be shown to other players. May be null or undefined..</param>
        [Preserve]
        public Player(string locale, PlayerIdentity identity, string playerId = default(string), string displayName = default(string))
        {
            // Locale and identity come first as the required parameters and are always written,
            // even when null. PlayerId and displayName are omitted when null. The properties have
            // no setters, so when this type is read from JSON Newtonsoft fills them through these
            // constructor parameters matched by name. Renaming a parameter would leave its
            // property at its default.
            this.PlayerId = playerId;
            this.DisplayName = displayName;
            this.Locale = locale;
            this.Identity = identity;
        }

        /// <summary>
        /// A project-scope player ID.
        /// </summary>
        /// <value>A project-scope player ID.</value>
        [Preserve]
        [DataMember(Name = "playerId", EmitDefaultValue = false)]
        public string PlayerId { get; }

        /// <summary>
        /// A player&#39;s visible name that may be shown to other players. May be null or undefined.
        /// </summary>
        /// <value>A player&#39;s visible name that may be shown to other players. May be null or undefined.</value>
        [Preserve]
        [DataMember(Name = "displayName", EmitDefaultValue = false)]
        public string DisplayName { get; }

        /// <summary>
        /// A RFC 5645 string describing the player&#39;s preferred language for the game
        /// </summary>
        /// <value>A RFC 5645 string describing the player&#39;s preferred language for the game</value>
        [Preserve]
        [DataMember(Name = "locale", IsRequired = true, EmitDefaultValue = true)]
        public string Locale { get; }

        /// <summary>
        /// Gets or Sets Identity
        /// </summary>
        [Preserve]
        [DataMember(Name = "identity", IsRequired = true, EmitDefaultValue = true)]
        public PlayerIdentity Identity { get; }
    }
}
