using System;
using System.Collections.Generic;
using UnityEngine;

// Guard for add-friend requests: serialises sends per friend and checks whether
// the friend already has an incoming request pending.
public sealed class FriendRequestGuard
{
    /// <summary>
    /// Case-insensitive, so differently cased spellings of one name share one slot.
    /// </summary>
    readonly HashSet<string> pending = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    // Serialises a send per friend.
    public bool TryBegin(string friend)
    {
        // Add fails while the name is pending, so a second send is refused until Complete. Names
        // failing IsStoredName never enter.
        return NicknameRules.IsStoredName(friend) && pending.Add(friend);
    }

    public bool IsPending(string friend)
    {
        return friend != null && pending.Contains(friend);
    }

    /// <summary>
    /// Must follow every successful TryBegin, or that friend stays blocked.
    /// </summary>
    public bool Complete(string friend)
    {
        return friend != null && pending.Remove(friend);
    }

    public static bool HasIncoming(string json, string friend)
    {
        if (!NicknameRules.IsStoredName(friend) || string.IsNullOrWhiteSpace(json))
        {
            return false;
        }
        try
        {
            Requests r = JsonUtility.FromJson<Requests>(json);
            if (r == null || r.pending_in == null)
            {
                return false;
            }
            // pending_in holds whatever case the sender typed, so the match ignores case.
            for (int i = 0; i < r.pending_in.Length; i++)
            {
                if (string.Equals(r.pending_in[i], friend, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }
        catch (ArgumentException)
        {
            // Malformed JSON fails closed: no incoming claim to act on.
        }
        return false;
    }

    [Serializable]
    sealed class Requests
    {
        public string[] pending_in;
    }
}
