/*
 * Decides whether new skin sets and pets in a fixed ID range may be used. A skin set counts as
 * released when SetReleased lists it or when a limited-time row for one of its skins has started.
 * TrackSetSkin registers each gated skin, and ApplyAvailability rewrites that skin's availability
 * from those two sets. BeginDefinitions must run before the skins of a fresh definition load are
 * tracked. ClientRows builds a filtered schedule that ends in a clock row, and ApplyServerRows
 * treats every row it is given as started.
 */
using System;
using System.Collections.Generic;
using Mirror;
using Mirror.RemoteCalls;
using UnityEngine;

// Keeps new skin sets and pets unavailable until they are released or their limited-time start has been reached.
public static class LaunchRelease
{
    /// <summary>
    /// The default released set; SetReleased falls back to it only when its set list is null.
    /// </summary>
    public const string ReleasedNewSkinSet = "Void";
    public static readonly string[] ReleasableNewSkinSets = {
        ReleasedNewSkinSet, "Radiant", "Infernal", "Frost", "Storm", "Astral",
        "Plague", "Grave", "Amethyst", "BronzeLegion", "Gilded",
        "IronJarl", "WineGuard"
    };
    /// <summary>
    /// Skin ID of the clock row; ClientRows drops incoming rows with this ID, so its output holds
    /// exactly one.
    /// </summary>
    public const int ServerClockRowId = -1;
    /// <summary>
    /// Inclusive range of gated pet IDs; IDs outside it are always released.
    /// </summary>
    public const int FirstNewPet = 521, LastNewPet = 543;
    public static readonly SortedSet<string> ReleasedSkinSets = new SortedSet<string>(StringComparer.Ordinal) { ReleasedNewSkinSet };
    public static readonly SortedSet<int> ReleasedNewPets = new SortedSet<int>();
    /// <summary>
    /// Sets whose scheduled start has passed; it only grows until BeginDefinitions clears it.
    /// </summary>
    static readonly HashSet<string> StartedSkinSets = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Every skin passed to TrackSetSkin; ApplyStartedSets and SetReleased re-evaluate each of
    /// these.
    /// </summary>
    static readonly List<SkinBookData> GatedSetSkins = new List<SkinBookData>();

    // Marks releasable sets whose rows have started.
    // Returns whether the availability of any tracked skin changed.
    public static bool ApplyStartedSets(List<SkinLimitedTimeEntry> rows, DateTime utcNow)
    {
        if (rows == null) return false;
        // A row counts only when it is non-null, has started, names a known skin, and that skin's
        // set is in ReleasableNewSkinSets; no other set is marked started here.
        foreach (var row in rows)
            if (row != null && row.startDate <= utcNow && SkinBookDefinitions.GetSkin(row.skinId) is SkinBookData skin
                && Array.IndexOf(ReleasableNewSkinSets, skin.skinSetName) >= 0) StartedSkinSets.Add(skin.skinSetName);
        bool changed = false;
        // Uses |= rather than || so every tracked skin is still updated after the first change.
        foreach (var skin in GatedSetSkins) changed |= ApplyAvailability(skin);
        return changed;
    }

    // Copies the rows that have started or whose skin is released.
    // A final clock row carries the server time.
    public static List<SkinLimitedTimeEntry> ClientRows(List<SkinLimitedTimeEntry> rows, DateTime serverUtcNow)
    {
        var visible = new List<SkinLimitedTimeEntry>();
        // Future rows stay out unless their skin is already released; each kept row is a new
        // entry, so edits to the result leave the input rows untouched.
        if (rows != null)
            foreach (var row in rows)
                if (row != null && row.skinId != ServerClockRowId && (row.startDate <= serverUtcNow || IsReleasedSkin(row.skinId)))
                    visible.Add(new SkinLimitedTimeEntry { skinId = row.skinId, startDate = row.startDate, endDate = row.endDate });
        // Appended even for null or empty input, so the result always ends with one clock row
        // whose start and end equal serverUtcNow.
        visible.Add(new SkinLimitedTimeEntry { skinId = ServerClockRowId, startDate = serverUtcNow, endDate = serverUtcNow });
        return visible;
    }

    // Treats every server row as started.
    public static bool ApplyServerRows(List<SkinLimitedTimeEntry> rows) => ApplyStartedSets(rows, DateTime.MaxValue);

    /// <summary>
    /// Example: 520 and 544 are released; 530 only once SetReleased has listed it.
    /// </summary>
    public static bool IsReleasedPet(int itemId) => itemId < FirstNewPet || itemId > LastNewPet || ReleasedNewPets.Contains(itemId);

    /// <summary>
    /// Must run before a new load's skins go to TrackSetSkin, or stale and duplicate entries stay
    /// in the list.
    /// </summary>
    public static void BeginDefinitions() { GatedSetSkins.Clear(); StartedSkinSets.Clear(); }

    public static void TrackSetSkin(SkinBookData skin)
    {
        // Availability is set at once from the current released and started sets, so skins tracked
        // after SetReleased still get the right state.
        GatedSetSkins.Add(skin);
        ApplyAvailability(skin);
    }

    // Releases whole skin sets and individual new pets; without a set list only the default set is released.
    public static void SetReleased(IEnumerable<string> skinSets, IEnumerable<int> petKinds)
    {
        ReleasedSkinSets.Clear();
        // An empty but non-null list leaves no set released, not even the default.
        if (skinSets == null) ReleasedSkinSets.Add(ReleasedNewSkinSet);
        else foreach (string name in skinSets) if (!string.IsNullOrEmpty(name)) ReleasedSkinSets.Add(name);
        ReleasedNewPets.Clear();
        // Pet IDs outside the gated range are dropped, since they are released anyway.
        if (petKinds != null) foreach (int id in petKinds) if (id >= FirstNewPet && id <= LastNewPet) ReleasedNewPets.Add(id);
        foreach (var skin in GatedSetSkins) ApplyAvailability(skin);
    }

    static bool ApplyAvailability(SkinBookData skin)
    {
        // A skin marked Hidden is overwritten with Normal or Unreleased here.
        var next = ReleasedSkinSets.Contains(skin.skinSetName) || StartedSkinSets.Contains(skin.skinSetName)
                 ? SkinAvailability.Normal : SkinAvailability.Unreleased;
        // Reports a change only when the value actually differs.
        if (skin.availability == next) return false;
        skin.availability = next;
        return true;
    }

    /// <summary>
    /// IDs with no skin entry count as released; only Hidden and Unreleased skins are blocked.
    /// </summary>
    public static bool IsReleasedSkin(int itemId) => SkinBookDefinitions.GetSkin(itemId) is not SkinBookData skin || (skin.availability != SkinAvailability.Hidden && skin.availability != SkinAvailability.Unreleased);
    public static bool IsReleasedItem(int itemId) => IsReleasedPet(itemId) && IsReleasedSkin(itemId);
    /// <summary>
    /// Staff bypass both the pet and the skin checks.
    /// </summary>
    public static bool MayUse(int itemId, bool staff) => staff || IsReleasedItem(itemId);
}
