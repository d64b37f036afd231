using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Section of <see cref="PlayerStatsCache"/> reported by its Changed event.</summary>
public enum PlayerStatsCacheSection
{
    Sheet,

    Elements,

    SkillBuffs,

    SpendResult,

    Core,

    ScrollBuffs,

    Points,

    Training,

    Vitals,

    Header,

    Account
}

/// <summary>Session-cached stat data for the local player. <see cref="Changed"/> names the section
/// that was updated and carries no other payload.</summary>
public sealed class PlayerStatsCache
{
    /// <summary>
    /// A subscription released and re-acquired within 3 seconds keeps the server channel open.
    /// </summary>
    private const float UNSUBSCRIBE_DEBOUNCE_SECONDS = 3f;

    /// <summary>
    /// Created on first access of Instance.
    /// </summary>
    private static PlayerStatsCache _instance;

    /// <summary>Set when a delta arrived without a base; cleared once a subscribe request goes out.</summary>
    private bool _resyncPending;
    /// <summary>True once a full sheet arrived since the last subscribe.</summary>
    private bool _hasCurrentSheet;
    private bool _subscribed;

    // Sheet entries and their source lines, indexed by stat key minus one.
    private readonly StatSheetEntry[] _sheetEntries = new StatSheetEntry[31];
    /// <summary>
    /// Parallel to _sheetEntries and addressed with the same index, so both arrays must keep the
    /// same length. Key byte 1 maps to index 0 and byte 31 to index 30; byte 0 or above 31 is out
    /// of range.
    /// </summary>
    private readonly StatSourceLine[][] _sheetSourcesByKey = new StatSourceLine[31][];
    /// <summary>
    /// Overwritten by every accepted sheet message, full or delta.
    /// </summary>
    public PlayerStatKey SheetMainDamage { get; private set; }
    /// <summary>
    /// A rejected message changes nothing and raises no event. A full message replaces the whole
    /// sheet; a delta overwrites only the keys it lists.
    /// </summary>
    public void IngestSheet(StatSheetDto dto)
    {
        if (dto == null || !AcceptDelta(_sheetState, new PanelMessageHeader(dto.protocol, dto.seq, dto.full))) return;
        if (dto.full)
        {
            // Keys absent from a full payload read as empty afterwards, not as their previous
            // values.
            Array.Clear(_sheetEntries, 0, _sheetEntries.Length);
            Array.Clear(_sheetSourcesByKey, 0, _sheetSourcesByKey.Length);
            _hasCurrentSheet = true;
        }
        var entries = dto.entries;
        if (entries != null)
            for (int i = 0; i < entries.Length; i++)
            {
                var entry = entries[i];
                // An out-of-range key skips only that entry; the rest of the payload still
                // applies.
                int keyIndex = (byte)entry.key - 1;
                if (keyIndex < 0 || keyIndex >= _sheetEntries.Length)
                {
                    Debug.LogWarning($"[WARNING][PlayerStatsCache][IngestSheet] entry key {entry.key} out of range, skipped");
                    continue;
                }
                _sheetEntries[keyIndex] = entry;
                // Each entry keeps its own copy of its source range, so later changes to
                // dto.sources do not reach the cache.
                _sheetSourcesByKey[keyIndex] = SliceSources(dto.sources, entry.sourceStart, entry.sourceCount);
            }
        SheetMainDamage = dto.mainDamage;
        Changed?.Invoke(PlayerStatsCacheSection.Sheet);
    }

    /// <summary>
    /// Returns true with a default entry for an in-range key that was never received; callers must
    /// inspect the entry itself.
    /// </summary>
    public bool TryGetSheetEntry(PlayerStatKey key, out StatSheetEntry entry)
    {
        int keyIndex = (byte)key - 1;
        if (keyIndex < 0 || keyIndex >= _sheetEntries.Length)
        {
            entry = default;
            return false;
        }
        entry = _sheetEntries[keyIndex];
        return true;
    }

    /// <summary>
    /// Never returns null: unknown keys and unfilled slots both yield an empty array.
    /// </summary>
    public StatSourceLine[] GetSheetSources(PlayerStatKey key)
    {
        int keyIndex = (byte)key - 1;
        return keyIndex >= 0 && keyIndex < _sheetSourcesByKey.Length
            ? _sheetSourcesByKey[keyIndex] ?? Array.Empty<StatSourceLine>()
            : Array.Empty<StatSourceLine>();
    }

    /// <summary>
    /// ushort + byte is computed as int, so start + count cannot overflow. Example: start 4, count
    /// 3, 5 sources gives a clamped length of 1 (index 4 only).
    /// </summary>
    private static StatSourceLine[] SliceSources(StatSourceLine[] sources, ushort start, byte count)
    {
        if (sources == null || count == 0 || start >= sources.Length) return Array.Empty<StatSourceLine>();
        int length = count;
        if (start + count > sources.Length)
        {
            Debug.LogWarning($"[WARNING][PlayerStatsCache][SliceSources] range [{start},{start + count}) exceeds length {sources.Length}, clamped");
            length = sources.Length - start;
        }
        var slice = new StatSourceLine[length];
        Array.Copy(sources, start, slice, 0, length);
        return slice;
    }

    public float[] ElementDamage { get; private set; }
    public float[] ElementResistance { get; private set; }
    public float ElementResistCap { get; private set; }
    /// <summary>Source lines received together with the element arrays. Null until the first payload.</summary>
    public ElementSourceLine[] ElementSources { get; private set; }
    /// <summary>
    /// Element payloads are always treated as full, so they never trigger a resync, yet their seq
    /// must still rise. The arrays are stored by reference, not copied.
    /// </summary>
    public void IngestElements(ElementSheetDto dto)
    {
        if (dto == null || !AcceptDelta(_elementsState, new PanelMessageHeader(dto.protocol, dto.seq, true))) return;
        ElementDamage = dto.damage;
        ElementResistance = dto.resistance;
        ElementResistCap = dto.resistCap;
        ElementSources = dto.sources;
        Changed?.Invoke(PlayerStatsCacheSection.Elements);
    }

    /// <summary>Server-side buff timers.</summary>
    public BuffTimersDto SkillBuffs { get; private set; }

    /// <summary>Client time at which <see cref="SkillBuffs"/> was received.</summary>
    public float SkillBuffsReceivedAt { get; private set; }

    /// <summary>
    /// Gated like a full snapshot. receivedAt is stored with the payload and is only as meaningful
    /// as the clock the caller passes.
    /// </summary>
    public void IngestSkillBuffs(BuffTimersDto dto, float receivedAt)
    {
        if (dto == null || !AcceptDelta(_skillBuffsState,
            new PanelMessageHeader(dto.protocol, dto.seq, true))) return;
        SkillBuffs = dto;
        SkillBuffsReceivedAt = receivedAt;
        Changed?.Invoke(PlayerStatsCacheSection.SkillBuffs);
    }

    /// <summary>Last stat-spend acknowledgement. A protocol mismatch is flagged instead of stored.</summary>
    public StatSpendResultDto LastSpendResult { get; private set; }

    /// <summary>
    /// There is no seq gating here, only a protocol check. A mismatch keeps the previous
    /// LastSpendResult and raises no event.
    /// </summary>
    public void IngestSpendResult(StatSpendResultDto dto)
    {
        if (dto == null) return;
        // The protocol value 1 also appears in AcceptDelta and RaiseSubscribeRequested; a version
        // change must update all three.
        if (dto.protocol != 1)
        {
            ProtocolMismatch = true;
            Debug.LogWarning($"[WARNING][PlayerStatsCache][IngestSpendResult] protocol {dto.protocol} != {1}, ignored");
            return;
        }
        ProtocolMismatch = false;
        LastSpendResult = dto;
        Changed?.Invoke(PlayerStatsCacheSection.SpendResult);
    }

    /// <summary>
    /// Clears data only; sequence state lives in the SectionSyncState objects, which Reset clears
    /// separately.
    /// </summary>
    private void ResetPanelSections()
    {
        Array.Clear(_sheetEntries, 0, _sheetEntries.Length);
        Array.Clear(_sheetSourcesByKey, 0, _sheetSourcesByKey.Length);
        SheetMainDamage = PlayerStatKey.None;
        ElementDamage = null;
        ElementResistance = null;
        ElementSources = null;
        ElementResistCap = 0f;
        SkillBuffs = null;
        SkillBuffsReceivedAt = 0f;
        LastSpendResult = null;
    }

    // ---------- core stat block (Core section) ----------
    public float[] Core { get; } = new float[61];

    /// <summary>
    /// Longer arrays are accepted and only the first 61 values copied. Short ones leave the
    /// previous values intact. Core is never reallocated, so a held reference sees every update.
    /// </summary>
    public void IngestCore(float[] statHash)
    {
        if (statHash == null || statHash.Length < 61)
        {
            Debug.LogWarning("[WARNING][PlayerStatsCache][IngestCore] statHash missing or short, ignored");
            return;
        }
        Array.Copy(statHash, Core, 61);
        Changed?.Invoke(PlayerStatsCacheSection.Core);
    }

    // ---------- buff snapshot (ScrollBuffs section) ----------
    public PlayerBuffData ScrollBuffs { get; private set; }

    /// <summary>
    /// No checks; null is stored and announced like any snapshot.
    /// </summary>
    public void NotifyScrollBuffs(PlayerBuffData data)
    {
        ScrollBuffs = data;
        Changed?.Invoke(PlayerStatsCacheSection.ScrollBuffs);
    }

    // ---------- spent and free points (Points section) ----------
    public int[] LevelPointsSpent { get; private set; }
    public int[] RebirthPointsSpent { get; private set; }
    public int FreeLevelPoints { get; private set; }
    public int FreeRebirthPoints { get; private set; }

    /// <summary>
    /// No validation; the arrays are stored by reference and may be null.
    /// </summary>
    public void IngestPoints(int[] levelStats, int freeLevel, int[] rebirthStats, int freeRebirth)
    {
        LevelPointsSpent = levelStats;
        RebirthPointsSpent = rebirthStats;
        FreeLevelPoints = freeLevel;
        FreeRebirthPoints = freeRebirth;
        Changed?.Invoke(PlayerStatsCacheSection.Points);
    }

    // ---------- training (Training section) ----------
    public float[] TrainingStatEffects { get; private set; }
    public long[] TrainingExp { get; private set; }
    public int[] TrainingFunnelBasisPoints { get; private set; }

    public void IngestTraining(float[] statEffects, long[] trainingExp, int[] funnelBasisPoints)
    {
        TrainingStatEffects = statEffects;
        TrainingExp = trainingExp;
        TrainingFunnelBasisPoints = funnelBasisPoints;
        Changed?.Invoke(PlayerStatsCacheSection.Training);
    }

    // ---------- character vitals (Vitals section) ----------
    public float CurrentHp { get; private set; }
    public float MaxHp { get; private set; }
    public float CurrentMp { get; private set; }
    public float MaxMp { get; private set; }

    public void SetVitals(float currentHp, float maxHp, float currentMp, float maxMp)
    {
        CurrentHp = currentHp;
        MaxHp = maxHp;
        CurrentMp = currentMp;
        MaxMp = maxMp;
        Changed?.Invoke(PlayerStatsCacheSection.Vitals);
    }

    // ---------- Character header identity ----------
    public string PlayerClassName { get; private set; }
    public string PlayerDisplayName { get; private set; }
    public int PlayerLevel { get; private set; }
    public int TotalRebirths { get; private set; }

    /// <summary>
    /// Each header setter raises its own Header event, so setting all four fields fires four
    /// notifications.
    /// </summary>
    public void SetPlayerDisplayName(string name)
    {
        PlayerDisplayName = name;
        Changed?.Invoke(PlayerStatsCacheSection.Header);
    }

    public void SetPlayerClass(string className)
    {
        PlayerClassName = className;
        Changed?.Invoke(PlayerStatsCacheSection.Header);
    }

    public void SetPlayerLevel(int level)
    {
        PlayerLevel = level;
        Changed?.Invoke(PlayerStatsCacheSection.Header);
    }

    public void SetTotalRebirths(int rebirths)
    {
        TotalRebirths = rebirths;
        Changed?.Invoke(PlayerStatsCacheSection.Header);
    }

    public struct PlayerStatsDifficultySnapshot
    {
        public int step;
        public int unlocked;
        public int kills;
        public int qualityLimit;
        public int tableVersion;
    }

    public int DifficultyStep { get; private set; }
    public int DifficultyUnlocked { get; private set; }
    public int DifficultyKills { get; private set; }
    public int DifficultyQualityLimit { get; private set; }
    public int DifficultyTableVersion { get; private set; }

    /// <summary>
    /// Difficulty changes are announced as Header, so Header listeners must re-read these fields as
    /// well.
    /// </summary>
    public void SetDifficultyState(PlayerStatsDifficultySnapshot state)
    {
        DifficultyStep = state.step;
        DifficultyUnlocked = state.unlocked;
        DifficultyKills = state.kills;
        DifficultyQualityLimit = state.qualityLimit;
        DifficultyTableVersion = state.tableVersion;
        Changed?.Invoke(PlayerStatsCacheSection.Header);
    }

    // ---------- account statistics (Account section) ----------
    public PlayerStatisticsData Account { get; private set; }
    public DateTime AccountUpdatedUtc { get; private set; }
    public void NotifyAccountStats(PlayerStatisticsData data, DateTime updatedUtc)
    {
        Account = data;
        AccountUpdatedUtc = updatedUtc;
        Changed?.Invoke(PlayerStatsCacheSection.Account);
    }

    /// <summary>Clears the session-scoped sections so a new login never shows the previous
    /// character's data.</summary>
    private void ResetSessionSections()
    {
        Array.Clear(Core, 0, Core.Length);
        ScrollBuffs = null;
        LevelPointsSpent = null;
        RebirthPointsSpent = null;
        FreeLevelPoints = 0;
        FreeRebirthPoints = 0;
        TrainingStatEffects = null;
        TrainingExp = null;
        TrainingFunnelBasisPoints = null;
        CurrentHp = 0f;
        MaxHp = 0f;
        CurrentMp = 0f;
        MaxMp = 0f;
        PlayerDisplayName = null;
        PlayerClassName = null;
        PlayerLevel = 0;
        TotalRebirths = 0;
        DifficultyStep = 0;
        DifficultyUnlocked = 0;
        DifficultyKills = 0;
        DifficultyQualityLimit = 0;
        DifficultyTableVersion = 0;
        Account = null;
        AccountUpdatedUtc = default;
    }

    // ---------- shared ----------
    public static PlayerStatsCache Instance => _instance ??= new PlayerStatsCache();

    /// <summary>
    /// Raised synchronously after the section's fields are updated, so handlers can read the new
    /// values at once.
    /// </summary>
    public event Action<PlayerStatsCacheSection> Changed;

    /// <summary>Raised with the panel protocol version when the cache wants the server to start sending.</summary>
    public event Action<int> SubscribeRequested;

    /// <summary>Raised when the unsubscribe delay expires with no owner left.</summary>
    public event Action UnsubscribeRequested;

    /// <summary>
    /// Each delta section tracks its own base and sequence, so one section's resync does not reset
    /// the others.
    /// </summary>
    private readonly SectionSyncState _sheetState = new SectionSyncState("Sheet");
    private readonly SectionSyncState _elementsState = new SectionSyncState("Elements");
    private readonly SectionSyncState _skillBuffsState = new SectionSyncState("SkillBuffs");
    private readonly HashSet<object> _subscriptionOwners = new HashSet<object>();
    /// <summary>
    /// Negative means no unsubscribe is pending. All times come from Time.unscaledTime, so pausing
    /// or time scale does not stretch the windows.
    /// </summary>
    private float _pendingUnsubscribeAt = -1f;
    /// <summary>
    /// Negative infinity lets the first request pass the one-second throttle.
    /// </summary>
    private float _lastSubscribeRequestAt = float.NegativeInfinity;

    /// <summary>True while the last panel message carried a different protocol version; such
    /// messages are not interpreted.</summary>
    public bool ProtocolMismatch { get; private set; }

    /// <summary>Apply protocol, seq, and base gating as one accept/reject decision for a delta section.
    /// A base-missing delta cannot be painted — drop it and request a resync.</summary>
    private bool AcceptDelta(SectionSyncState state, PanelMessageHeader header)
    {
        // Protocol is checked first so a mismatched message never touches sequence state or
        // triggers a resync.
        if (header.Protocol != 1)
        {
            ProtocolMismatch = true;
            Debug.LogWarning($"[WARNING][PlayerStatsCache][AcceptDelta] {state.Name} protocol {header.Protocol} != {1}, ignored");
            return false;
        }
        ProtocolMismatch = false;
        // A delta with no base is dropped and requests a fresh full snapshot.
        if (!header.Full && !state.HasBase)
        {
            Debug.LogWarning($"[WARNING][PlayerStatsCache][AcceptDelta] {state.Name} delta arrived with no base, requesting resubscribe");
            RequestResync();
            return false;
        }
        // A full snapshot is also dropped when its seq is not above LastSeq; only Reset lowers
        // LastSeq. Example: LastSeq 7 drops seq 7 and 5 but accepts 8.
        if (state.HasBase && header.Seq <= state.LastSeq)
        {
            Debug.LogWarning($"[WARNING][PlayerStatsCache][AcceptDelta] {state.Name} stale/out-of-order seq={header.Seq} last={state.LastSeq}, dropped");
            return false;
        }
        state.LastSeq = header.Seq;
        state.HasBase = true;
        _resyncPending = false;
        return true;
    }

    /// <summary>Ask the server for the current full snapshot. Coalesced: at most one resubscribe per
    /// second so a string of bad deltas cannot turn into a request storm.</summary>
    private void RequestResync()
    {
        // The flag stays set when throttled, so Tick sends the request later. Example: last
        // request at 10.2; a resync at 10.9 waits and Tick at 11.2 sends it.
        _resyncPending = true;
        TryResync(Time.unscaledTime);
    }

    private void TryResync(float now)
    {
        if (!_resyncPending) return;
        if (now - _lastSubscribeRequestAt < 1f) return;
        _subscribed = true; // a resync after debounce expiry must be able to re-request
        RaiseSubscribeRequested(now);
    }

    /// <summary>True while subscribed and a full sheet has arrived since subscribing.</summary>
    public bool HasCurrentSheet => _subscribed && _hasCurrentSheet;

    /// <summary>Reference-counted subscription used by runtime UI. Null owners are ignored; the first
    /// owner subscribes and the last release starts the 3-second unsubscribe window.</summary>
    public void AcquireSubscription(object owner)
    {
        // A duplicate owner is ignored, so acquiring twice and releasing once fully releases that
        // owner.
        if (owner == null || !_subscriptionOwners.Add(owner)) return;
        Subscribe();
    }

    public void ReleaseSubscription(object owner)
    {
        if (owner != null && _subscriptionOwners.Remove(owner) && _subscriptionOwners.Count == 0)
            Unsubscribe(Time.unscaledTime);
    }

    private void RaiseSubscribeRequested(float now)
    {
        // Subscribe, Resubscribe and resyncs all stamp this time, so they share one throttle
        // window.
        _lastSubscribeRequestAt = now;
        _resyncPending = false;
        SubscribeRequested?.Invoke(1);
    }

    public void Subscribe() { Subscribe(Time.unscaledTime); }
    public void Subscribe(float now)
    {
        // resupport within the grace keeps the channel - no unsub/sub flicker at the boundary
        _pendingUnsubscribeAt = -1f;
        // An early return keeps _hasCurrentSheet, so a quick re-acquire still counts the existing
        // sheet as current.
        if (_subscribed) return;
        _hasCurrentSheet = false;
        _subscribed = true;
        RaiseSubscribeRequested(now);
    }

    /// <summary>Reconnect/login path: requests again unless a request went out less than a second ago.</summary>
    public void Resubscribe(float now)
    {
        // Unlike Subscribe, this does not clear _hasCurrentSheet.
        if (now - _lastSubscribeRequestAt < 1f) return;
        _pendingUnsubscribeAt = -1f;
        _subscribed = true;
        RaiseSubscribeRequested(now);
    }

    public void Unsubscribe(float now)
    {
        // Ignored while owners remain or when not subscribed. A repeat call restarts the 3-second
        // window.
        if (!_subscribed || _subscriptionOwners.Count > 0) return;
        _pendingUnsubscribeAt = now + UNSUBSCRIBE_DEBOUNCE_SECONDS;
    }

    /// <summary>
    /// Must be called regularly; deferred resyncs and expired unsubscribes happen only here.
    /// </summary>
    public void Tick(float now)
    {
        // a pending resubscribe's throttle can expire while the cache is still subscribed - pump it here
        TryResync(now);
        if (_pendingUnsubscribeAt < 0f || now < _pendingUnsubscribeAt) return;
        _pendingUnsubscribeAt = -1f;
        _subscribed = false;
        _hasCurrentSheet = false;
        UnsubscribeRequested?.Invoke();
    }

    // Clears all cached data, sequence state and subscription state.
    public void Reset()
    {
        // Owners are dropped without UnsubscribeRequested being raised. Only the Sheet section is
        // announced; listeners of other sections are not told their data was cleared.
        _subscriptionOwners.Clear();
        _hasCurrentSheet = false;
        ResetPanelSections();
        ResetSessionSections();
        ProtocolMismatch = false;
        _sheetState.Reset();
        _elementsState.Reset();
        _skillBuffsState.Reset();
        _resyncPending = false;
        _subscribed = false;
        _pendingUnsubscribeAt = -1f;
        _lastSubscribeRequestAt = float.NegativeInfinity;
        Changed?.Invoke(PlayerStatsCacheSection.Sheet);
    }

    /// <summary>
    /// LastSeq is meaningful only while HasBase is true.
    /// </summary>
    private sealed class SectionSyncState
    {
        public readonly string Name;
        public int LastSeq;
        public bool HasBase;

        public SectionSyncState(string name)
        {
            Name = name;
        }

        public void Reset()
        {
            LastSeq = 0;
            HasBase = false;
        }
    }

    private readonly struct PanelMessageHeader
    {
        public readonly int Protocol;
        public readonly int Seq;
        public readonly bool Full;

        public PanelMessageHeader(int protocol, int seq, bool full)
        {
            Protocol = protocol;
            Seq = seq;
            Full = full;
        }
    }
}
