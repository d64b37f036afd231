using Mirror;

// A player's guild id and name, synced to clients for the nameplate.
public sealed class PlayerGuildNameplate : NetworkBehaviour
{
        /// <summary>
        /// SyncVars are written on the server and copied to clients.
        /// </summary>
        [SyncVar] public int GuildId;
        [SyncVar] public string GuildName;
}
