using System.Collections.Generic;
using Assets.SimpleLocalization;

/// <summary>
/// A party member as the server reports it: name, level and the three bar fractions.
/// </summary>
[System.Serializable]
public class PartyClient
{
    /// <summary>
    /// Health fraction at or below which a roster member counts as close to death.
    /// </summary>
    public const float LOW_HEALTH = 0.25f;

    /// <summary>
    /// How long party and raid notice lines stay shown.
    /// </summary>
    public const float RAID_NOTICE_SECONDS = 10f;

    public string PlayerName;
    public int PlayerLevel;
    public int rebirths;
    public int tier;
    public float PlayerExp;
    public float PlayerHP;
    public float PlayerMP;
    public bool isLeader;

    /// <summary>A nonzero fraction at or below the line: dead members (fraction 0) are not a
    /// warning.</summary>
    public static bool IsLowHealth(float hp) => hp > 0f && hp <= LOW_HEALTH;

    public PartyClient(string playername, int level, int rebirths, float exp_percent, float hp_percent, float mp_percent, bool leader, int tier = 0)
    {
        PlayerName = playername;
        PlayerLevel = level;
        this.rebirths = rebirths;
        this.tier = tier;
        PlayerExp = exp_percent;
        PlayerHP = hp_percent;
        PlayerMP = mp_percent;
        isLeader = leader;
    }
}

/// <summary>
/// Turns every roster broadcast into the few lines worth logging: who joined, who left, who leads.
/// The first sight of the party is at most one greeting, afterwards only the change is said, and a
/// roster unchanged from the last one says nothing.
/// Pure: the caller decides what is new and where the lines go.
/// </summary>
public static class PartyRosterNotices
{
    /// <summary>Most lines one broadcast may queue; a raid keeps only one.</summary>
    public const int MAX_LINES = 3;
    /// <summary>
    /// Lines for the change between two rosters. Members are matched by name. The leader line
    /// stays silent when the client handed the lead to <paramref name="handedTo"/>.
    /// </summary>
    public static List<string> Diff(List<PartyClient> oldRoster, List<PartyClient> newRoster, string selfName, bool raid = false, string handedTo = null)
    {
        var lines = new List<string>();
        // A null new roster gives no lines.
        if (newRoster == null) return lines;

        if (oldRoster == null || oldRoster.Count == 0)
        {
            // first roster: only a leader of a fresh two member party greets the joiner
            if (newRoster.Count == 2 && Leader(newRoster) == selfName)
            {
                foreach (var member in newRoster)
                    if (member.PlayerName != selfName)
                        lines.Add(string.Format(LocalizationManager.Localize("ui.party.member.joined"), member.PlayerName));
            }
            return lines;
        }

        foreach (var member in newRoster)
        {
            // Names are matched exactly, and the client's own name is never announced.
            if (member.PlayerName != selfName && Find(oldRoster, member.PlayerName) == null)
                lines.Add(string.Format(LocalizationManager.Localize("ui.party.member.joined"), member.PlayerName));
        }
        foreach (var member in oldRoster)
        {
            if (member.PlayerName != selfName && Find(newRoster, member.PlayerName) == null)
                lines.Add(string.Format(LocalizationManager.Localize("ui.party.member.left"), member.PlayerName));
        }

        string oldLeader = Leader(oldRoster), newLeader = Leader(newRoster);
        // The hand-off target is compared ignoring case, while members are matched
        // case-sensitively. It only counts when this client led before.
        bool handoff = oldLeader == selfName && string.Equals(newLeader, handedTo, System.StringComparison.OrdinalIgnoreCase);
        // A roster without a leader says nothing about the lead.
        if (newLeader != null && newLeader != oldLeader && !handoff)
            lines.Add(newLeader == selfName ? LocalizationManager.Localize("ui.party.leader.self")
                : string.Format(LocalizationManager.Localize("server.party.leaderchanged"), newLeader));

        int max = raid ? 1 : MAX_LINES;
        // The oldest lines are dropped. Joins come first and the leader line last, so a raid keeps
        // the leader line if there is one, otherwise the last leave.
        if (lines.Count > max) lines.RemoveRange(0, lines.Count - max);
        return lines;
    }

    /// <summary>Whether any member disappeared, the trigger for holding the join queue.</summary>
    public static bool SomeoneLeft(List<PartyClient> oldRoster, List<PartyClient> newRoster, string selfName)
    {
        // If either roster is null, no one counts as having left.
        if (oldRoster == null || newRoster == null) return false;
        foreach (var member in oldRoster)
            if (member.PlayerName != selfName && Find(newRoster, member.PlayerName) == null)
                return true;
        return false;
    }

    private static PartyClient Find(List<PartyClient> roster, string name)
    {
        // When names repeat, the first member with that name is returned.
        foreach (var member in roster) if (member.PlayerName == name) return member;
        return null;
    }

    private static string Leader(List<PartyClient> roster)
    {
        foreach (var member in roster) if (member.isLeader) return member.PlayerName;
        return null;
    }

    /// <summary>
    /// Holds roster lines until the log accepts them; a batch in which someone left holds the
    /// queue until the next room change.
    /// </summary>
    public sealed class Queue
    {
        private readonly List<string> lines = new List<string>();
        private bool waitsForRoom;
        private bool roomSinceRoster;

        /// <summary>Queues a batch, keeping the last MAX_LINES. A batch with a leaver switches the
        /// wait on, unless a room change came since the last roster.</summary>
        public void Add(List<string> newLines, bool someoneLeft)
        {
            bool roomed = roomSinceRoster;
            // Every roster uses up the room flag, even one that produces no lines.
            roomSinceRoster = false;
            if (newLines.Count == 0) return;
            lines.AddRange(newLines);
            // The oldest queued lines are dropped first.
            if (lines.Count > MAX_LINES) lines.RemoveRange(0, lines.Count - MAX_LINES);
            // Once on, the wait stays on until RoomChanged. A leave right after a room change does
            // not hold the queue.
            waitsForRoom |= someoneLeft && !roomed;
        }

        /// <summary>A room change releases a held queue; otherwise it is remembered for the next
        /// roster.</summary>
        public void RoomChanged()
        {
            // Releasing a held queue uses up this room change, so it does not also count for the
            // next roster.
            if (waitsForRoom) { waitsForRoom = false; return; }
            roomSinceRoster = true;
        }

        public void Clear() { lines.Clear(); waitsForRoom = roomSinceRoster = false; }
        /// <summary>Releases the oldest line while the log accepts lines, which leaves the rest
        /// queued.</summary>
        public void Flush(System.Func<string, bool> add)
        {
            // While the queue is held nothing is released, but new batches still queue, capped at
            // MAX_LINES.
            while (!waitsForRoom && lines.Count > 0)
            {
                // A refused line stays first and is offered again on the next Flush.
                if (!add(lines[0])) break;
                lines.RemoveAt(0);
            }
        }
    }
}
