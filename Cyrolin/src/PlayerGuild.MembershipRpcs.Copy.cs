using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text;
using System.Collections;
using System.Globalization;

/// <summary>
/// Client half of the server-owned guild membership authority. The listener
/// retains the last server-derived snapshot, rejects stale deliveries by
/// generation and sequence, and exposes no account or membership update API.
/// </summary>

public partial class PlayerGuild : NetworkBehaviour
{
    [TargetRpc]
    public void TargetGuildMembershipState(
        NetworkConnection target, int requestId, string account,
        long sessionGeneration, long mutationGeneration,
        long membershipGeneration, long readSequence, long deliverySequence,
        string state, string completionCode, string json) { }

    [TargetRpc]
    public void TargetGuildMembershipMutation(
        NetworkConnection target, string account, long sessionGeneration,
        long mutationGeneration, long membershipGeneration, long readSequence,
        long deliverySequence, long mutationSequence, string action,
        string state, string completionCode, string legacyReply) { }

    [TargetRpc]
    public void TargetGuildRelationsResult(
        NetworkConnection target, int requestId, string action,
        string operationId, string completionCode, string json)
    {
    }
}
