/*
 * Maps items to a set family and slot and turns a player's equipped items into set bonuses. Id
 * produces each piece's id, either from per-class item arrays for the earlier families or
 * arithmetically from FIRST_NEW_ID. On the first TryGet, BuildIndex inverts every (family, class,
 * slot) id into family*SLOT_COUNT+slot. Resolve counts distinct slots per family and marks at most
 * two families as bonus holders. Sum then reads that list and adds tier cells from
 * LevelHundredSetNumbers into the caller's dictionary, while SourceKey only names where a piece
 * drops.
 */
using System;
using System.Collections.Generic;

// Level-100 sets: which items belong to which family and slot, and what the
// equipped pieces add up to.
public static class LevelHundredSets
{
    /// <summary>
    /// Families from Abyssal on get 32 consecutive ids each, 4 classes times 8 slots. Abyssal for
    /// Hunter (class index 2) in slot 3 is 31000 + 0 + 16 + 3 = 31019, and the next family starts
    /// at 31032.
    /// </summary>
    public const int FIRST_NEW_ID = 31000;
    /// <summary>
    /// Must match the 11 rows of Bonus, Penalty and FullMultiplier, which Sum indexes by family.
    /// </summary>
    public const int FAMILY_COUNT = 11;
    /// <summary>
    /// Also the width of each family's slot bitmask in Resolve and the divisor that splits index
    /// values in TryGet.
    /// </summary>
    public const int SLOT_COUNT = 8;
    const int MAX_BONUS_FAMILIES = 2;

    /// <summary>
    /// The position in this array is the class index used by Id; any class not listed makes
    /// ClassIndex throw.
    /// </summary>
    static readonly PlayerStats.PlayerClass[] CLASSES =
    {
        PlayerStats.PlayerClass.Warrior, PlayerStats.PlayerClass.Wizard,
        PlayerStats.PlayerClass.Hunter, PlayerStats.PlayerClass.Paladin
    };
    /// <summary>
    /// A Paladin's slot s reads this position in the old set array, so slot 1 reads element 7 and
    /// slots 2 to 7 read elements 1 to 6.
    /// </summary>
    static readonly int[] PALADIN_OLD_INDEX = { 0, 7, 1, 2, 3, 4, 5, 6 };

    /// <summary>
    /// Maps a source item id to family*SLOT_COUNT+slot; stays null until the first TryGet builds
    /// it.
    /// </summary>
    static Dictionary<int, int> byId;

    // Which of the 8 pieces a familiar class wears as which source id.
    public static int Id(L100Family f, PlayerStats.PlayerClass c, L100Slot s)
    {
        // Resolved before the branch, so an unsupported class throws even for families that use
        // the item arrays.
        int ci = ClassIndex(c);
        // Only families ordered at or after Abyssal get computed ids; earlier families take the id
        // stored in their class's array.
        if (f >= L100Family.Abyssal)
            return FIRST_NEW_ID + ((int)f - (int)L100Family.Abyssal) * 32 + ci * 8 + (int)s;
        var old = OldSet(f, c);
        return old[c == PlayerStats.PlayerClass.Paladin
            ? PALADIN_OLD_INDEX[(int)s] : (int)s];
    }

    /// <summary>
    /// Decodes an item into its family and slot through the index. The lookup uses
    /// PvpEquipment.SourceItemId(itemId), not the raw id.
    /// </summary>
    public static bool TryGet(int itemId, out L100Family f, out L100Slot s)
    {
        if (byId == null) byId = BuildIndex();
        int v;
        if (byId.TryGetValue(PvpEquipment.SourceItemId(itemId), out v))
        {
            // An index value of 59 gives family 7 and slot 3.
            f = (L100Family)(v / SLOT_COUNT);
            s = (L100Slot)(v % SLOT_COUNT);
            return true;
        }
        // On a miss the outs still hold real values, Cave and Weapon, so callers must check the
        // returned bool.
        f = L100Family.Cave;
        s = L100Slot.Weapon;
        return false;
    }

    /// <summary>
    /// Sum adds Penalty cells only for these three families.
    /// </summary>
    public static bool IsCorrupted(L100Family f)
    {
        return f == L100Family.Bloodpact || f == L100Family.Ironhex || f == L100Family.Feverbrand;
    }

    /// <summary>
    /// One row of Resolve's result. Because it is a struct, any change must be written back into
    /// the list.
    /// </summary>
    public struct Active
    {
        public L100Family Family;
        /// <summary>
        /// Distinct slots worn, from 1 to 8.
        /// </summary>
        public int Pieces;
        public bool Full;
        /// <summary>
        /// Resolve sets this on at most two entries, and Sum adds Bonus cells only when it is true.
        /// </summary>
        public bool BonusOn;
    }

    // Counts the equipped pieces of each family.
    public static System.Collections.Generic.List<Active> Resolve(
        System.Collections.Generic.IEnumerable<int> equippedIds)
    {
        // One bitmask per family with bit s for slot s, so two items in the same slot count once.
        int[] pieces = new int[FAMILY_COUNT];
        if (equippedIds != null) foreach (int id in equippedIds)
        {
            L100Family f;
            L100Slot s;
            // Parked items and items outside every set are ignored.
            if (PvpEquipment.IsParked(id) || !TryGet(id, out f, out s)) continue;
            pieces[(int)f] |= 1 << (int)s;
        }
        var result = new System.Collections.Generic.List<Active>();
        for (int i = 0; i < FAMILY_COUNT; i++)
        {
            int n = BitCount(pieces[i]);
            // Families with no piece get no entry, so the list can be empty.
            if (n == 0) continue;
            result.Add(new Active { Family = (L100Family)i, Pieces = n, Full = n >= SLOT_COUNT });
        }
        // Ties go to the later family. Only the strongest two get their bonus.
        result.Sort((a, b) => a.Pieces != b.Pieces ? b.Pieces.CompareTo(a.Pieces)
                                                   : b.Family.CompareTo(a.Family));
        // Walks the sorted list. With counts 5, 3 and 2, the first two entries get BonusOn and the
        // third does not.
        for (int i = 0; i < result.Count && i < MAX_BONUS_FAMILIES; i++)
        {
            // Because of the sort, every later entry also has fewer than two pieces, so the loop
            // can stop here.
            if (result[i].Pieces < 2) break;
            // The list indexer returns a copy of the struct, so setting BonusOn and storing the
            // copy back at i is what changes the list.
            var a = result[i];
            a.BonusOn = true;
            result[i] = a;
        }
        return result;
    }

    // Each entry's MAIN becomes the wearer's own line.
    public static string MainStat(PlayerStats.PlayerClass c)
    {
        // Wizard and Paladin use INT; Warrior, Hunter and any other class use STR.
        return (c == PlayerStats.PlayerClass.Wizard || c == PlayerStats.PlayerClass.Paladin) ? "INT" : "STR";
    }

    // Everything the total sheet shows for the sets: each tier reached at
    // two, four and eight pieces.
    public static void Sum(System.Collections.Generic.List<Active> active, PlayerStats.PlayerClass c,
        System.Collections.Generic.Dictionary<string, float> into, out float fullMultiplier)
    {
        // Stays 1 when no family is full or when either argument is null.
        fullMultiplier = 1f;
        if (active == null || into == null) return;
        string main = MainStat(c);
        foreach (var a in active)
        {
            int family = (int)a.Family;
            // Tier count from pieces: 8 gives 3, 4 to 7 give 2, 2 or 3 give 1, and fewer give 0.
            int scaled = a.Pieces >= SLOT_COUNT ? 3 : a.Pieces >= 4 ? 2 : a.Pieces >= 2 ? 1 : 0;
            // Tiers add cumulatively, so 4 pieces add the tier-0 and tier-1 cells together.
            for (int i = 0; i < scaled; i++)
            {
                if (a.BonusOn) AddInto(LevelHundredSetNumbers.Bonus[family, i], main, into);
                // Penalties apply to corrupted families whether or not their bonus is on.
                if (IsCorrupted(a.Family)) AddInto(LevelHundredSetNumbers.Penalty[family, i], main, into);
            }
            // If several entries are full, the one later in the list sets the multiplier.
            if (a.Full) fullMultiplier = LevelHundredSetNumbers.FullMultiplier[family];
        }
    }

    // Where a piece comes from: a monster family, a boss or a named place.
    public static string SourceKey(L100Family f, L100Slot s)
    {
        // Weapon, OffHand and Chest share one source; every other slot takes the second key in
        // each pair below.
        bool weapon = s == L100Slot.Weapon || s == L100Slot.OffHand || s == L100Slot.Chest;
        switch (f)
        {
            case L100Family.Cave:
                // Cave splits three ways: the weapon group gives cave3, Gloves and Boots give
                // cave2, and the rest give cave1.
                string tag = !weapon ? ((s == L100Slot.Gloves || s == L100Slot.Boots) ? "cave2" : "cave1") : "cave3";
                return "ui.l100.src." + tag;
            case L100Family.Onyx: return "ui.l100.src.abyss";
            case L100Family.Uclese: return "ui.l100.src.cemetery";
            case L100Family.Palladium: return "ui.l100.src.volcano";
            case L100Family.Abyssal:
            // Each family from Abyssal on shares its source keys with one corrupted family.
            case L100Family.Bloodpact: return weapon ? "ui.l100.src.bonemaster" : "ui.l100.src.abyss_cemetery";
            case L100Family.Cinderborn:
            case L100Family.Feverbrand: return weapon ? "ui.l100.src.volcano_warden" : "ui.l100.src.volcano_abyss";
            case L100Family.Gravebound:
            case L100Family.Ironhex: return weapon ? "ui.l100.src.cemetery_warden" : "ui.l100.src.cemetery_volcano";
            // Any family not listed above maps to elites for every slot.
            default: return "ui.l100.src.elites";
        }
    }

    /// <summary>
    /// Adds each source value onto into, renaming MAIN to the given stat; a null source adds
    /// nothing.
    /// </summary>
    static void AddInto(Dictionary<string, float> source, string main,
        System.Collections.Generic.Dictionary<string, float> into)
    {
        if (source == null) return;
        foreach (var kv in source)
        {
            string key = kv.Key == "MAIN" ? main : kv.Key;
            float v;
            // A missing key leaves v at 0, so the first addition stores the value itself and later
            // additions accumulate.
            into.TryGetValue(key, out v);
            into[key] = v + kv.Value;
        }
    }

    static int ClassIndex(PlayerStats.PlayerClass c)
    {
        int i = Array.IndexOf(CLASSES, c);
        // Only the four classes in CLASSES have set ids.
        if (i < 0) throw new ArgumentOutOfRangeException("c", c, "Level-100 sets need Warrior, Wizard, Hunter or Paladin");
        return i;
    }

    /// <summary>
    /// Returns one class's array for an earlier family. The class default branch serves Paladin,
    /// and any family other than Uclese, Onyx or Cave gets SET_C.
    /// </summary>
    static int[] OldSet(L100Family f, PlayerStats.PlayerClass c)
    {
        switch (c)
        {
            case PlayerStats.PlayerClass.Warrior:
                switch (f)
                {
                    case L100Family.Uclese: return ItemDatabase.War_Lvl_100_SET_D;
                    case L100Family.Onyx: return ItemDatabase.War_Lvl_100_SET_A;
                    case L100Family.Cave: return ItemDatabase.War_Lvl_100_SET_B;
                    default: return ItemDatabase.War_Lvl_100_SET_C;
                }
            case PlayerStats.PlayerClass.Wizard:
                switch (f)
                {
                    case L100Family.Uclese: return ItemDatabase.Wiz_Lvl_100_SET_D;
                    case L100Family.Onyx: return ItemDatabase.Wiz_Lvl_100_SET_A;
                    case L100Family.Cave: return ItemDatabase.Wiz_Lvl_100_SET_B;
                    default: return ItemDatabase.Wiz_Lvl_100_SET_C;
                }
            case PlayerStats.PlayerClass.Hunter:
                switch (f)
                {
                    case L100Family.Uclese: return ItemDatabase.Hun_Lvl_100_SET_D;
                    case L100Family.Onyx: return ItemDatabase.Hun_Lvl_100_SET_A;
                    case L100Family.Cave: return ItemDatabase.Hun_Lvl_100_SET_B;
                    default: return ItemDatabase.Hun_Lvl_100_SET_C;
                }
            default:
                switch (f)
                {
                    case L100Family.Uclese: return ItemDatabase.Pal_Lvl_100_SET_D;
                    case L100Family.Onyx: return ItemDatabase.Pal_Lvl_100_SET_A;
                    case L100Family.Cave: return ItemDatabase.Pal_Lvl_100_SET_B;
                    default: return ItemDatabase.Pal_Lvl_100_SET_C;
                }
        }
    }

    /// <summary>
    /// Runs Id for all 11*4*8 = 352 combinations and stores family*SLOT_COUNT+slot under each id.
    /// Families run in ascending order, so an id shared across families ends with the higher
    /// family's entry.
    /// </summary>
    static Dictionary<int, int> BuildIndex()
    {
        var d = new Dictionary<int, int>();
        for (int f = 0; f < FAMILY_COUNT; f++)
            for (int cls = 0; cls < CLASSES.Length; cls++)
                for (int s = 0; s < SLOT_COUNT; s++)
                {
                    // Last writer wins.
                    d[Id((L100Family)f, CLASSES[cls], (L100Slot)s)] = f * SLOT_COUNT + s;
                }
        return d;
    }

    /// <summary>
    /// Each pass clears the lowest set bit, so the mask 0b1011 takes three passes and returns 3.
    /// </summary>
    static int BitCount(int mask)
    {
        int n = 0;
        while (mask != 0) { mask &= mask - 1; ++n; }
        return n;
    }
}
