using System;
using UnityEngine;

/// <summary>Pending point allocation model. Pending values never change the server total; only
/// <see cref="BuildCommandArrays"/>' commands leave the client. Nothing is cleared before
/// <see cref="CompleteSave"/> reports acceptance, so a rejected spend keeps the pending values
/// (reclamped) for retry.</summary>
public sealed class PointsSpendModel
{
    public SpendModelState State { get; private set; }

    /// <summary>
    /// Eight spendable stats, indices 0 to 7, matching IsValidStat.
    /// </summary>
    private readonly int[] _pendingLevel = new int[8];
    private readonly int[] _pendingRebirth = new int[8];
    /// <summary>
    /// -1 means no stat was edited since the last Discard.
    /// </summary>
    private int _lastEditedLevelStat = -1;
    private int _lastEditedRebirthStat = -1;
    private float _saveStartedAt;

    /// <summary>
    /// Level and rebirth pending points are summed together. 1001 needs confirmation; exactly 1000
    /// does not.
    /// </summary>
    public const int LARGE_SPEND_THRESHOLD = 1000;

    public int PendingLevel(int stat) => IsValidStat(stat) ? _pendingLevel[stat] : 0;
    public int PendingRebirth(int stat) => IsValidStat(stat) ? _pendingRebirth[stat] : 0;
    public int TotalPending(int stat) => PendingLevel(stat) + PendingRebirth(stat);

    public bool HasPending()
    {
        for (int i = 0; i < _pendingLevel.Length; i++)
            if (_pendingLevel[i] != 0 || _pendingRebirth[i] != 0) return true;
        return false;
    }

    private int TotalPendingAll()
    {
        int sum = 0;
        for (int i = 0; i < _pendingLevel.Length; i++) sum += _pendingLevel[i] + _pendingRebirth[i];
        return sum;
    }

    public bool NeedsConfirm() => TotalPendingAll() > LARGE_SPEND_THRESHOLD;

    public int SetPendingLevel(int stat, int amount, int freeLevelPoints)
    {
        if (!IsValidStat(stat)) { Debug.LogWarning($"[WARNING][PointsSpendModel][SetPendingLevel] stat {stat} is not spendable, ignored"); return 0; }
        // Example: 10 free with 6 pending on other stats gives a maximum of 4, so a request for 7
        // becomes 4. Negative amounts become 0, and a pool already overspent elsewhere allows 0.
        int allowedMax = Mathf.Max(0, freeLevelPoints - SumExcluding(_pendingLevel, stat));
        int limited = Mathf.Clamp(amount, 0, allowedMax);
        _pendingLevel[stat] = limited;
        // Marked as last edited even when the clamp leaves 0.
        _lastEditedLevelStat = stat;
        return limited;
    }

    public int SetPendingRebirth(int stat, int amount, int freeRebirthPoints)
    {
        if (!IsValidStat(stat)) { Debug.LogWarning($"[WARNING][PointsSpendModel][SetPendingRebirth] stat {stat} is not spendable, ignored"); return 0; }
        int allowedMax = Mathf.Max(0, freeRebirthPoints - SumExcluding(_pendingRebirth, stat));
        int limited = Mathf.Clamp(amount, 0, allowedMax);
        _pendingRebirth[stat] = limited;
        _lastEditedRebirthStat = stat;
        return limited;
    }

    /// <summary>Fill one stat with the whole level pool.</summary>
    public int AddAllLevel(int stat, int freeLevelPoints) => SetPendingLevel(stat, freeLevelPoints, freeLevelPoints);

    /// <summary>Fill one stat with the whole rebirth pool.</summary>
    public int AddAllRebirth(int stat, int freeRebirthPoints) => SetPendingRebirth(stat, freeRebirthPoints, freeRebirthPoints);

    public void Discard()
    {
        Array.Clear(_pendingLevel, 0, _pendingLevel.Length);
        Array.Clear(_pendingRebirth, 0, _pendingRebirth.Length);
        _lastEditedLevelStat = -1;
        _lastEditedRebirthStat = -1;
    }

    /// <summary>Pool shrank (another session spent): cut pending down to what still fits.
    /// The last-edited stat is clamped first, so its amount survives when the pool can still
    /// hold it; the other stats yield.</summary>
    public void Reclamp(int freeLevelPoints, int freeRebirthPoints)
    {
        ReclampPool(_pendingLevel, freeLevelPoints, _lastEditedLevelStat);
        ReclampPool(_pendingRebirth, freeRebirthPoints, _lastEditedRebirthStat);
    }

    private static void ReclampPool(int[] pending, int freeBudget, int preferredFirst)
    {
        // A preferred index of -1 means no stat gets first claim.
        if (preferredFirst >= 0 && preferredFirst < pending.Length)
            pending[preferredFirst] = Mathf.Clamp(pending[preferredFirst], 0,
                Mathf.Max(0, freeBudget - SumExcluding(pending, preferredFirst)));
        for (int i = 0; i < pending.Length; i++)
        {
            if (i == preferredFirst) continue;
            pending[i] = Mathf.Clamp(pending[i], 0, Mathf.Max(0, freeBudget - SumExcluding(pending, i)));
        }
    }

    private static int SumExcluding(int[] pending, int excludeStat)
    {
        int sum = 0;
        for (int i = 0; i < pending.Length; i++)
            if (i != excludeStat) sum += pending[i];
        return sum;
    }

    private static bool IsValidStat(int stat) => stat >= 0 && stat < 8;

    /// <summary>Builds the 9-slot spend command arrays from the pending values; the last slot stays zero.</summary>
    public void BuildCommandArrays(out int[] levelStats, out int[] rebirthStats)
    {
        // Nine slots, the last always zero; the eight pending values fill slots 0 to 7.
        const int SHEET_SLOTS = 9;
        levelStats = new int[SHEET_SLOTS];
        rebirthStats = new int[SHEET_SLOTS];
        Array.Copy(_pendingLevel, levelStats, _pendingLevel.Length);
        Array.Copy(_pendingRebirth, rebirthStats, _pendingRebirth.Length);
    }

    /// <summary>
    /// Only state changes here; pending values stay until CompleteSave.
    /// </summary>
    public void BeginSave(float now)
    {
        State = SpendModelState.Saving;
        _saveStartedAt = now;
    }

    public void CompleteSave(bool accepted, int freeLevelPoints, int freeRebirthPoints)
    {
        // Returns to Idle either way. Rejection reclamps against the pools passed in, which should
        // be the fresh server values.
        State = SpendModelState.Idle;
        if (accepted) Discard();
        else Reclamp(freeLevelPoints, freeRebirthPoints);
    }

    /// <summary>Leaves Saving after 10 seconds without an answer so the state never gets stuck.</summary>
    public bool CheckTimedOut(float now)
    {
        // Example: a save started at 5.0 times out at 15.0. Pending values are kept, and a late
        // CompleteSave still applies.
        if (State != SpendModelState.Saving || now - _saveStartedAt < 10f) return false;
        State = SpendModelState.Idle;
        return true;
    }

    /// <summary>Preview total: the given inputs with the pending level and rebirth points of the
    /// stat added, run through the regular stat formula.</summary>
    public float PreviewTotal(int stat, StatAllocation.StatTotalInputs baseInputs)
    {
        // Example: 3 pending level and 2 pending rebirth points add 3 and 2 to the inputs before
        // the formula runs.
        baseInputs.levelPoints += PendingLevel(stat);
        baseInputs.rebirthPoints += PendingRebirth(stat);
        return StatAllocation.TotalStat(stat, baseInputs);
    }
}
