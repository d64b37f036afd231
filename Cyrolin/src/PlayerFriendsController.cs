/*
 * Keeps a local copy of the player's friends, friend requests and the server each friend is on,
 * rebuilt from server replies. TargetRxFriendList fills the online and offline lists and
 * TargetRxFriendDetail fills the requests and servers; each replaces what it held. Request replies
 * pass through a guard that ReplyToFriendRequest opens and TargetFriendRequestComplete or
 * AbandonFriendRequest closes. Each rebuild and each completed request raises a revision counter,
 * so a reader holding an older value knows to redraw.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;

/// <summary>Client-side cache of the player's friends, friend requests and friend servers.</summary>
public class PlayerFriendsController : NetworkBehaviour
{
    PlayerGeneral PlayerGeneral;
    readonly FriendRequestGuard friendRequestGuard = new FriendRequestGuard();
    readonly List<string> onlineFriends = new List<string>();
    readonly List<string> offlineFriends = new List<string>();
    readonly List<string> pendingIn = new List<string>();
    readonly List<string> pendingOut = new List<string>();
    readonly Dictionary<string, string> friendServers = new Dictionary<string, string>();
    /// <summary>
    /// Raised by every friend-list reply, every detail reply and every completed request;
    /// FriendDetailsRevision is raised only by detail replies.
    /// </summary>
    public int FriendsRevision { get; private set; }
    public int FriendDetailsRevision { get; private set; }
    public bool IsFriendRequestPending(string friend) => friendRequestGuard.IsPending(friend);

    /// <summary>
    /// Sends one explicit Friends-panel decision.  Repeated clicks/commands are no-ops until
    /// the matching server target reply arrives or the request is abandoned.
    /// </summary>
    public bool ReplyToFriendRequest(string friend, bool accept) {
        // If the guard refuses this friend, no command is sent and false is returned, so a second
        // click is dropped.
        if (!friendRequestGuard.TryBegin(friend)) {
            return false;
        }
        if (accept) {
            CmdAcceptFriend(friend);
        } else {
            CmdDeclineFriend(friend);
        }
        return true;
    }
    /// <summary>
    /// Closes the guard entry without raising FriendsRevision, unlike a server-confirmed
    /// completion.
    /// </summary>
    public bool AbandonFriendRequest(string friend) => friendRequestGuard.Complete(friend);
    public IReadOnlyList<string> OnlineFriends => onlineFriends;
    public IReadOnlyList<string> OfflineFriends => offlineFriends;
    public IReadOnlyList<string> PendingIn => pendingIn;
    public IReadOnlyList<string> PendingOut => pendingOut;
    /// <summary>
    /// Gives an empty string for a null name or a friend missing from the last detail reply.
    /// </summary>
    public string FriendServer(string friend) => friend != null && friendServers.TryGetValue(friend, out string server) ? server : string.Empty;

    void Awake() { this.PlayerGeneral = GetComponent<PlayerGeneral>(); }

    [Command]
    public void CmdaddFriend(string friend) { }
    [Command]
    public void CmdGetFriends() { }
    [Command]
    public void CmdDeleteFriends(string friend) { }
    [Command]
    public void CmdAcceptFriend(string friend) { }
    [Command]
    public void CmdDeclineFriend(string friend) { }

    [TargetRpc]
    public void TargetFriendRequestComplete(NetworkConnection target, string friend) {
        // Only a reply that closes an open entry raises the revision; a repeat reply, or one for
        // an abandoned request, changes nothing.
        if (friendRequestGuard.Complete(friend)) {
            FriendsRevision++;
        }
    }

    [TargetRpc]
    public void TargetConfirmFriendAdded(NetworkConnection target, string mashPotato) {
        // Other clients' copies and blank payloads are ignored.
        if (!isLocalPlayer || string.IsNullOrWhiteSpace(mashPotato)) return;
        var helpers = this.PlayerGeneral?.ObjectHelper;
        helpers?.NotificationHandler?.UpdateInfo(mashPotato);
        helpers?.IRC_engine?.inject_all_chats(mashPotato);
    }

    // Splits the server's '+'-joined friend list into online/offline halves.
    [TargetRpc]
    public void TargetRxFriendList(NetworkConnection target, string mashPotato) {
        onlineFriends.Clear();
        offlineFriends.Clear();
        // Any section past the second also counts as offline, because only index 0 is online. For
        // "a,b+c", a and b are online and c is offline.
        string[] sections = mashPotato.Split('+'); // [0]=online friends, [1]=offline friends
        for (int i = 0; i < sections.Length; i++)
        {
            string[] names = sections[i].Split(',');
            foreach (string friend in names) {
                // Empty names from stray or trailing commas are skipped; an empty payload leaves
                // both lists empty.
                if (friend == "") continue;
                if (i == 0) onlineFriends.Add(friend); else offlineFriends.Add(friend);
            }
        }
        FriendsRevision++;
    }

    [TargetRpc]
    public void TargetRxFriendDetail(NetworkConnection target, string requestsJson, string detailJson) {
        // All three collections are cleared first, so a reply with blank or unreadable JSON
        // empties them.
        pendingIn.Clear();
        pendingOut.Clear();
        friendServers.Clear();
        if (!string.IsNullOrWhiteSpace(requestsJson)) {
            try {
            FriendRequests requests = JsonUtility.FromJson<FriendRequests>(requestsJson);
                if (requests?.pending_in != null)
                    foreach (string name in requests.pending_in) {
                        if (!string.IsNullOrEmpty(name)
                            // Muted players are not listed as incoming requests.
                            && this.PlayerGeneral?.ObjectHelper?.IRC_UI?.IsMuted(name) != true)
                            pendingIn.Add(name);
                    }
                if (requests?.pending_out != null)
                    foreach (string name in requests.pending_out) if (!string.IsNullOrEmpty(name)) pendingOut.Add(name);
            } catch (System.ArgumentException) { }
        }
        if (!string.IsNullOrWhiteSpace(detailJson)) {
            try {
            // JsonUtility cannot read a top-level array, so detailJson, a JSON array, is wrapped
            // as the items field.
            FriendDetails details = JsonUtility.FromJson<FriendDetails>("{\"items\":" + detailJson + "}");
                if (details?.items != null)
                    foreach (FriendDetail detail in details.items)
                        if (detail != null && !string.IsNullOrEmpty(detail.name)) friendServers[detail.name] = detail.server ?? string.Empty;
            } catch (System.ArgumentException) { }
        }
        FriendDetailsRevision++;
        FriendsRevision++;
    }

    public void RemoveFriend(string friend) { CmdDeleteFriends(friend); }

    // Pre-fills the chat input with "/w <friend> " and switches to the chat panel.
    public void whispToPlayer(string friend) {
        // If Instance is still null after TryOpen, the draft is skipped, but _s_chat(true) is
        // still called.
        ChatPanelController.TryOpen(this.PlayerGeneral.ObjectHelper.IRC_UI);
        ChatPanelController.Instance?.SetDraft("/w " + friend + " ", false);
        this.PlayerGeneral.ObjectHelper._s_chat(true);
    }

    // Friend detail items and the combined TargetRxFriendDetail envelope.
    [System.Serializable] private sealed class FriendDetail { public string name; public string server; }
    /// <summary>
    /// Field names must match the JSON keys for JsonUtility to fill them.
    /// </summary>
    [System.Serializable] private sealed class FriendDetails { public FriendDetail[] items; }
    [System.Serializable] private sealed class FriendRequests { public string[] pending_in; public string[] pending_out; }
}
