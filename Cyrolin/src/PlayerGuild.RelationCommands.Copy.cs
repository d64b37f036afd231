/*
 * Declares the guild membership, relation and statistics commands that clients send to the server
 * through Mirror. Each is marked requiresAuthority false, so Mirror accepts it from any client
 * connection and not only from the one that owns this object. Each body is empty, so an arriving
 * call changes nothing on the server.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Firebase.Auth;
using Mirror;
using UnityEngine;
using TMPro;
using Newtonsoft.Json;
using UnityEngine.Events;
using Newtonsoft.Json.Serialization;

public partial class PlayerGuild : NetworkBehaviour
{
    [Command(requiresAuthority = false)]
    private void CmdRequestGuildMembership(int requestId) { }

    [Command(requiresAuthority = false)]
    private void CmdRequestGuildRelations(int requestId) { }

    [Command(requiresAuthority = false)]
    private void CmdDeclareGuildFoe(int targetGuildId, string operationId, int requestId) { }

    [Command(requiresAuthority = false)]
    private void CmdRequestGuildAlly(int targetGuildId, int requestId) { }

    [Command(requiresAuthority = false)]
    private void CmdAcceptGuildAlly(int invitingGuildId, long invitationId, int requestId) { }

    [Command(requiresAuthority = false)]
    private void CmdRemoveGuildAlly(int otherGuildId, long invitationId, int requestId) { }

    [Command(requiresAuthority = false)]
    private void CmdRequestGuildStatsOverview(int timeframeCode, int currencyCode) { }

    [Command(requiresAuthority = false)]
    private void CmdRequestGuildStatsMemberTable(int timeframeCode, bool hideZero) { }

    [Command(requiresAuthority = false)]
    private void CmdRequestGuildStatsMemberDetail(string accountId, int timeframeCode) { }
}
