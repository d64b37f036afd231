using System;
using UnityEngine;

/// <summary>
/// The daily mood vote: the reply shape and the state the client shows.
/// </summary>
public static class DailyMoodRules
{
    public const string FLAG = "daily_mood_vote_v1";
    public const string SWITCH = "daily_mood_vote";

    public const int Hidden = -1;
    public const int CanVote = 0;
    public const int VotedUp = 1;
    public const int VotedDown = 2;

    // Streak days and the reward id reached at each.
    public static readonly (int days, int rewardId)[] Ladder =
    {
        (20,  178),
        (50,  179),
        (100, 180),
        (200, 181),
    };

    [Serializable]
    public sealed class Reply
    {
        public bool ok;
        public bool eligible;
        public string error;
        public string vote;
        public int days;
        public int next;
    }

    public static Reply Parse(string json)
    {
        try
        {
            // Null or empty input returns null without calling the parser. Malformed JSON that
            // throws ArgumentException also returns null, and State turns that into Hidden.
            return string.IsNullOrEmpty(json)
                ? null
                : JsonUtility.FromJson<Reply>(json);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// The tri-state the panel shows. A null or failed read hides the stat
    /// rather than faking a vote, and an ineligible character sees nothing.
    /// </summary>
    public static int State(Reply reply)
    {
        if (reply == null || !reply.ok) return Hidden;
        // A recorded vote is shown even when eligible is false. Any vote text other than "up" or
        // "down" counts as no vote.
        if (reply.vote == "up") return VotedUp;
        if (reply.vote == "down") return VotedDown;
        return reply.eligible ? CanVote : Hidden;
    }
}
