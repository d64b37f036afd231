/*
 * Plain data carriers for guild and town state. They cover serializable rows for a town ownership
 * overview, immutable results for guild identity requests and membership mutations, and a
 * membership snapshot read from a parsed JSON object. The PlayerGuild nested types add member
 * rows, Mirror-synchronized lists of logs, bonuses and kill entries, and private request records.
 * None of these types does more than copy constructor arguments or JSON values into fields. The
 * generation and sequence numbers they carry are filled in by callers and only stored here.
 */
using System;
using Mirror;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;

/// <summary>
/// Public fields on a [Serializable] class are what Unity's serializer binds by name, so renaming
/// one changes the key expected on the wire.
/// </summary>
[Serializable]
public class TownRowWire
{
    public string town;
    public int guildId;
    public string guildName;
    public string server;
    public long claimedAtMs;
    public double shield;
    public long shieldAtMs;
    public bool shieldKnown;
}

[Serializable]
public class TownsOverviewWire
{
    public TownRowWire[] rows;
}

/// <summary>
/// Every property is get-only and set only by the internal constructor, so an instance cannot
/// change after it is built.
/// </summary>
public sealed class GuildIdentityClientResult
{
    public int requestId { get; }
    public string action { get; }
    public string account { get; }
    public long sessionGeneration { get; }
    public long mutationGeneration { get; }
    public long membershipGeneration { get; }
    public long membershipReadSequence { get; }
    public long identityReadSequence { get; }
    public string completionCode { get; }
    public string json { get; }

    /// <summary>
    /// Arguments map by position: read goes to membershipReadSequence and sequence goes to
    /// identityReadSequence. Swapping two long arguments at a call site still compiles.
    /// </summary>
    internal GuildIdentityClientResult(
        int id, string operation, string actor, long session, long mutation,
        long membership, long read, long sequence, string code, string body)
    {
        this.requestId = id;
        this.action = operation;
        this.account = actor;
        this.sessionGeneration = session;
        this.mutationGeneration = mutation;
        this.membershipGeneration = membership;
        this.membershipReadSequence = read;
        this.identityReadSequence = sequence;
        this.completionCode = code;
        this.json = body;
    }

}

public sealed class GuildMembershipClientSnapshot
{
    public bool success { get; }
    public long player_id { get; }
    public int current_guild_id { get; }
    public int? role { get; }
    public int former_guild_id { get; }
    public long join_allowed_at { get; }
    public long server_utc { get; }

    /// <summary>
    /// Each key is read with an explicit JToken cast, so a missing key or a JSON null in any
    /// non-nullable field makes construction throw instead of defaulting.
    /// </summary>
    internal GuildMembershipClientSnapshot(JObject json)
    {
        this.success = (bool)json["success"];
        this.player_id = (long)json["player_id"];
        this.current_guild_id = (int)json["current_guild_id"];
        // Only role accepts JSON null, which becomes a null int?. The Type check still needs the
        // key to be present, because a missing key yields a null token.
        this.role = json["role"].Type == JTokenType.Null ? (int?)null : (int)json["role"];
        this.former_guild_id = (int)json["former_guild_id"];
        this.join_allowed_at = (long)json["join_allowed_at"];
        this.server_utc = (long)json["server_utc"];
    }
}

public sealed class GuildMembershipMutationResult
{
    public string account { get; }
    public long sessionGeneration { get; }
    public long mutationGeneration { get; }
    public long membershipGeneration { get; }
    public long readSequence { get; }
    public long deliverySequence { get; }
    public long mutationSequence { get; }
    public string action { get; }
    public string state { get; }
    public string completionCode { get; }
    public string legacyReply { get; }

    /// <summary>
    /// The long arguments are stored by position in session, mutation, membership, read, delivery
    /// and then sequence order, and a call site must keep that order.
    /// </summary>
    internal GuildMembershipMutationResult(
        string actor, long session, long mutation, long membership, long read,
        long delivery, long sequence, string operation, string status, string code, string reply)
    {
        this.account = actor;
        this.sessionGeneration = session;
        this.mutationGeneration = mutation;
        this.membershipGeneration = membership;
        this.readSequence = read;
        this.deliverySequence = delivery;
        this.mutationSequence = sequence;
        this.action = operation;
        this.state = status;
        this.completionCode = code;
        this.legacyReply = reply;
    }

}

public partial class PlayerGuild : NetworkBehaviour
{
    [Serializable]
    public class GuildMembersInfo
    {
        public string is_online;

        public long member_level;

        public int member_rebirth;

        public string member_name;

        public string member_role;

        public string member_class;

        public string member_last_online;

        public string member_server;

        /// <summary>
        /// The parameterless form keeps member_server non-null for instances created by a
        /// serializer, while the other strings start as null.
        /// </summary>
        public GuildMembersInfo()
        {
            member_server = string.Empty;
        }

        /// <summary>
        /// member_server defaults to empty and an explicit null is also turned into empty, so that
        /// field is never null after either constructor. The other strings are stored as given.
        /// </summary>
        public GuildMembersInfo(string is_online, long member_level, int member_rebirth, string member_name, string member_role, string member_class, string member_last_online, string member_server = "")
        {
            this.is_online = is_online;
            this.member_level = member_level;
            this.member_rebirth = member_rebirth;
            this.member_name = member_name;
            this.member_role = member_role;
            this.member_class = member_class;
            this.member_last_online = member_last_online;
            this.member_server = member_server ?? string.Empty;
        }
    }

    /// <summary>
    /// The empty subclass gives a concrete type to the SyncList of Guild.logs that Mirror can use
    /// as a synchronized field. The next two classes repeat this for bonuses and kill entries.
    /// </summary>
    [Serializable]
    public class SyncListGuildLogs : SyncList<Guild.logs>
    {
    }

    [Serializable]
    public class SyncListGuildBonuses : SyncList<Guild.bonuses>
    {
    }

    [Serializable]
    public class SyncListGuildKillLog : SyncList<Guild.GuildKillLogEntry>
    {
    }

    /// <summary>
    /// Mutable record that keeps the requesting NetworkIdentity and NetworkConnection alongside the
    /// guild, role and id list being queried.
    /// </summary>
    private sealed class ClientIdentityRead
    {
        public int Id;
        public int Guild;
        public int Role;
        public int[] Ids;
        public string Name;
        public string Action;
        public NetworkIdentity Identity;
        public NetworkConnection Connection;
    }

    /// <summary>
    /// FoesDone and AlliesDone are separate flags, so the foe part and the ally part of one request
    /// are tracked on their own.
    /// </summary>
    private sealed class ClientRelationRequest
    {
        public string Actor;
        public string Action;
        public string Token;
        public int Guild;
        public long Generation;
        public bool FoesDone;
        public bool AlliesDone;
    }

    private sealed class ClientPaidRelation
    {
        public int Guild;
        public int Target;
        public string Token;
    }
}
