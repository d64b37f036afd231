/*
 * Keeps a client-side copy of a bestiary: a catalogue of monsters looked up by mob id, per-monster
 * kill counters, and paired treasure lure and material ids. Payload bytes go through ApplyBytes,
 * and ApplyMessage then either replaces everything (a full message) or merges a counters-only
 * delta; each applied change raises Changed. FoundSlots, IsComplete and BookTotals derive
 * discovery progress from the catalogue and kill counts. NewFinds holds how many found slots the
 * latest delta added, and TakeFindNotice rate-limits announcing them. _catalogue and _byMobId must
 * stay in step, because lookups use the dictionary while totals walk the list.
 */
using System.Collections.Generic;
using UnityEngine;

public sealed class BestiaryClientModel
{
    /// <summary>
    /// Keeps arrival order for display and totals; _byMobId holds the same entry objects, so
    /// patching an entry found through the dictionary also changes the list.
    /// </summary>
    readonly List<BestiaryCatalogueEntry> _catalogue =
        new List<BestiaryCatalogueEntry>();
    readonly Dictionary<int, BestiaryCatalogueEntry> _byMobId =
        new Dictionary<int, BestiaryCatalogueEntry>();
    BestiaryData _counters = new BestiaryData();
    /// <summary>
    /// Parallel arrays where index i pairs a lure with a material; readers stop at the shorter
    /// length.
    /// </summary>
    int[] _treasureLures, _treasureMaterials;
    public const int DISCOVERY_VERSION = 3;
    public const float FIND_NOTICE_SECONDS = 30f;
    /// <summary>
    /// Negative infinity lets the first notice pass the 30-second gap check.
    /// </summary>
    float _lastFindNotice = float.NegativeInfinity;

    public bool HasData { get; private set; }
    public bool CanOpenWindow => HasData && _catalogue.Count > 0;
    public IReadOnlyList<BestiaryCatalogueEntry> Catalogue => _catalogue;
    public BestiaryData Counters => _counters;
    public event System.Action Changed;
    public int NewFinds { get; private set; }
    public bool Discovery { get; private set; }
    public BestiaryCatalogueEntry FindMonster(int mobId)
        => _byMobId.TryGetValue(mobId, out var m) ? m : null;
    public BestiaryMonsterRow FindCounters(int mobId) => _counters.Find(mobId);
    public int KillsOf(int mobId) => _counters.Kills(mobId);
    public bool IsRevealed(int mobId)
        => BestiaryRules.IsRevealed(KillsOf(mobId));
    // Each drop and each item is one check.
    // Undiscovered monsters do not reveal item slots or progress.
    public int FoundSlots(int mobId, out int total)
    {
        total = 0;
        var monster = FindMonster(mobId);
        // total stays 0 on this early return, so IsComplete is false for unrevealed monsters and
        // for data older than DISCOVERY_VERSION.
        if (!Discovery || monster == null || !IsRevealed(mobId)) return 0;
        int found = 0;
        // Example: drops [visible, hidden, null] and item ids [5, 0] give total 5 and found 2.
        if (monster.Drops != null) foreach (var drop in monster.Drops)
        { total++; if (drop != null && !drop.Hidden) found++; }
        if (monster.ItemIds != null) foreach (int itemId in monster.ItemIds)
        { total++; if (itemId > 0) found++; }
        return found;
    }
    public bool IsComplete(int mobId)
    { int total; return FoundSlots(mobId, out total) == total && total > 0; }
    /// <summary>
    /// Only revealed monsters count: met counts them, complete counts those with every slot found,
    /// and the return value sums their found slots.
    /// </summary>
    public int BookTotals(out int complete, out int met)
    { int found = 0; complete = met = 0; foreach (var e in _catalogue)
      { if (!IsRevealed(e.MobId)) continue; met++;
        int total, slots = FoundSlots(e.MobId, out total); found += slots;
        if (total > 0 && slots == total) complete++; } return found; }
    public bool TakeFindNotice(float now, bool windowOpen)
    { if (NewFinds <= 0 || windowOpen || now - _lastFindNotice < FIND_NOTICE_SECONDS)
        return false; _lastFindNotice = now; return true; }
    public BestiaryDropEntry[] GetMaterialDrops(int mobId)
        => FindMonster(mobId)?.Drops ?? System.Array.Empty<BestiaryDropEntry>();
    public static BestiaryRules.Rarity ItemRarity(
        BestiaryCatalogueEntry entry, int index)
    {
        var rarities = entry?.ItemRarities;
        // A missing rarity array or an index outside it yields Mythic.
        return rarities == null || index < 0 || index >= rarities.Length
            ? BestiaryRules.Rarity.Mythic
            : (BestiaryRules.Rarity)rarities[index];
    }
    public List<material.material_translation> TreasureMaterials()
    {
        var unique = new List<material.material_translation>();
        if (_treasureMaterials == null) return unique;
        foreach (int id in _treasureMaterials)
        {
            var kind = (material.material_translation)id;
            // Contains removes duplicates while keeping first-seen order.
            if (!unique.Contains(kind)) unique.Add(kind);
        }
        return unique;
    }
    public List<int> TreasureLuresOf(material.material_translation kind)
    {
        var lures = new List<int>();
        if (_treasureLures == null || _treasureMaterials == null) return lures;
        for (int i = 0; i < _treasureMaterials.Length && i < _treasureLures.Length; i++)
            if (_treasureMaterials[i] == (int)kind && !lures.Contains(_treasureLures[i]))
                lures.Add(_treasureLures[i]);
        return lures;
    }

    public bool ApplyBytes(byte[] data)
    {
        if (!BestiaryMessage.TryDeserialize(data, out var message, out string error))
        {
            Debug.LogWarning(
                "[WARNING][BestiaryClientModel][ApplyBytes] Ignored invalid Bestiary payload: "
                + error);
            return false;
        }
        ApplyMessage(message);
        return true;
    }

    public void ApplyMessage(BestiaryMessage message)
    {
        if (message == null) return;
        // Reset on every message, so NewFinds reflects only the gains from the latest
        // counters-only delta.
        NewFinds = 0;
        Discovery = message.Version >= DISCOVERY_VERSION;
        // A lone counter row that leaves the reveal state unchanged cannot change found slots, so
        // it is upserted without recomputing BookTotals and NewFinds stays 0.
        if (message.CountersOnly && IsRepeatCounterDelta(message))
        {
            _counters.Upsert(message.Counters.Rows[0]);
            Changed?.Invoke();
            return;
        }
        if (message.CountersOnly)
        {
            // Snapshot of found slots before merging; the difference after merging becomes
            // NewFinds.
            int oldFound = BookTotals(out _, out _);
            if (message.Catalogue != null) for (int i = 0; i < message.Catalogue.Count; i++)
            {
                var entry = message.Catalogue[i];
                if (entry == null || entry.MobId <= 0) continue;
                // An entry without Stats but with drops or items is a partial patch for a known
                // monster: unknown mob ids are skipped, and ItemRarities is replaced together with
                // ItemIds so ItemRarity indices stay aligned.
                if (entry.Stats == null && (entry.Drops != null || entry.ItemIds != null))
                {
                    if (!_byMobId.TryGetValue(entry.MobId, out var existing)) continue;
                    if (entry.Drops != null) existing.Drops = entry.Drops;
                    if (entry.ItemIds == null) continue;
                    existing.ItemIds = entry.ItemIds;
                    existing.ItemRarities = entry.ItemRarities;
                    continue;
                }
                UpsertCatalogueEntry(entry);
            }
            if (message.Counters?.Rows != null)
                for (int i = 0; i < message.Counters.Rows.Count; i++)
                    _counters.Upsert(message.Counters.Rows[i]);
            // Clamped so a merge that lowers the found count, for example a drop turning hidden,
            // gives 0 rather than a negative.
            NewFinds = System.Math.Max(0, BookTotals(out _, out _) - oldFound);
            Changed?.Invoke();
            return;
        }
        // A full message replaces the catalogue, counters and treasure arrays outright.
        _catalogue.Clear();
        _byMobId.Clear();
        if (message.Catalogue != null)
            for (int i = 0; i < message.Catalogue.Count; i++)
            {
                var entry = message.Catalogue[i];
                if (entry == null || entry.MobId <= 0) continue;
                // Full-message entries always have non-null Drops; partial patches only ever
                // replace Drops with a non-null array.
                entry.Drops ??= System.Array.Empty<BestiaryDropEntry>();
                _catalogue.Add(entry);
                // A repeated mob id adds a second list entry while the dictionary keeps the later
                // one.
                _byMobId[entry.MobId] = entry;
            }
        _counters = message.Counters ?? new BestiaryData();
        _counters.Rows ??= new List<BestiaryMonsterRow>();
        _treasureLures = message.TreasureLures;
        _treasureMaterials = message.TreasureMaterials;
        HasData = true;
        Changed?.Invoke();
    }

    private bool IsRepeatCounterDelta(BestiaryMessage message)
    {
        // Only applies once discovery data is on and the message carries no catalogue entries.
        if (!Discovery || (message.Catalogue != null && message.Catalogue.Count > 0))
            return false;
        var rows = message.Counters?.Rows;
        if (rows == null || rows.Count != 1) return false;
        var row = rows[0];
        // Compares the reveal state from current kills with the reveal state from the row's new
        // kill count.
        return row != null && row.MobId > 0
            && IsRevealed(row.MobId) == BestiaryRules.IsRevealed(row.Kills);
    }

    void UpsertCatalogueEntry(BestiaryCatalogueEntry entry)
    {
        // Replacing in place keeps the monster's position in the list.
        if (_byMobId.ContainsKey(entry.MobId))
        {
            for (int i = 0; i < _catalogue.Count; i++)
                if (_catalogue[i].MobId == entry.MobId) { _catalogue[i] = entry; break; }
        }
        else _catalogue.Add(entry);
        _byMobId[entry.MobId] = entry;
    }

    /// <summary>
    /// Returns to the no-data state, so CanOpenWindow becomes false, and notifies listeners.
    /// </summary>
    public void Clear()
    {
        _catalogue.Clear(); _byMobId.Clear();
        _counters = new BestiaryData();
        _treasureLures = _treasureMaterials = null;
        NewFinds = 0; Discovery = false; HasData = false;
        Changed?.Invoke();
    }
}
