/*
 * Holds the fixed numbers for the level-100 sets as static tables indexed by family position and
 * tier. Bonus and Penalty are 11-by-3 grids, and LevelHundredSets.Sum adds their tiers
 * cumulatively. A family at 8 pieces therefore adds all three cells, so the first Bonus row gives
 * MOVE_SPD and GOLD 4+4+7 = 15 each. A MAIN key is renamed to the wearer's stat when added.
 * Penalty rows are empty except the three at positions 7 to 9, whose middle tier is the smallest
 * in magnitude. DropChance falls in four steps: ten keys at 0.032, six at 0.006, six at 0.0016 and
 * two at 0.0004.
 */
using System.Collections.Generic;

// Numbers for the level-100 sets.
public static class LevelHundredSetNumbers
{
    /// <summary>
    /// Builds a dictionary from alternating key and value arguments. D() yields an empty one, the
    /// loop bound skips a trailing unpaired argument, and a repeated key keeps its last value.
    /// </summary>
    private static Dictionary<string, float> D(params object[] keyValues)
    {
        var dict = new Dictionary<string, float>();
        // Values must be boxed floats such as 4f, because the (float) cast unboxes. An int literal
        // like 4 would throw InvalidCastException, and so would a key that is not a string.
        for (int i = 0; i + 1 < keyValues.Length; i += 2) dict[(string)keyValues[i]] = (float)keyValues[i + 1];
        return dict;
    }

    /// <summary>
    /// One value per family, in the same row order as Bonus and Penalty, with 11 entries to match
    /// FAMILY_COUNT.
    /// </summary>
    public static readonly float[] PiecePct = { 0.9f, 1f, 1f, 1f, 1.1f, 1.1f, 1.1f, 1.25f, 1.25f, 1.25f, 1.2f };
    /// <summary>
    /// Sum reads this at the family's index and hands it out as fullMultiplier only when the family
    /// reaches Full. The value is 1.5 for most rows, 1.25 for the first and 1.75 for the last.
    /// </summary>
    public static readonly float[] FullMultiplier = { 1.25f, 1.5f, 1.5f, 1.5f, 1.5f, 1.5f, 1.5f, 1.5f, 1.5f, 1.5f, 1.75f };

    // Family, tier. MAIN is resolved to the wearer's own stat by the caller.
    public static readonly Dictionary<string, float>[,] Bonus = new Dictionary<string, float>[,]
    {
        { D("MOVE_SPD",4f,"GOLD",4f), D("MOVE_SPD",4f,"GOLD",4f),
          D("MOVE_SPD",7f,"GOLD",7f) },
        { D("ATK_SPD",6f,"MOVE_SPD",4f), D("ATK_SPD",6f,"MOVE_SPD",4f),
          D("ATK_SPD",13f,"MOVE_SPD",7f) },
        { D("DEF",25f,"MDEF",25f,"REFLECT",2.5f), D("DEF",25f,"MDEF",25f,"REFLECT",2.5f),
          D("DEF",50f,"MDEF",50f,"REFLECT",5f) },
        { D("MAIN",25f), D("MAIN",25f), D("MAIN",50f) },
        { D("CRIT_CHANCE",2f,"CRIT_DMG",10f), D("CRIT_CHANCE",2f,"CRIT_DMG",10f),
          D("CRIT_CHANCE",4f,"CRIT_DMG",20f) },
        { D("CDR",4f,"CAST_SPD",4f), D("CDR",4f,"CAST_SPD",4f),
          D("CDR",7f,"CAST_SPD",7f) },
        { D("STA",40f,"HP_REGEN",1f,"HP_ON_KILL",0.12f), D("STA",40f,"HP_REGEN",1f,"HP_ON_KILL",0.12f),
          D("STA",70f,"HP_REGEN",3f,"HP_ON_KILL",0.26f) },
        { D("CRIT_DMG",10f,"HP_ON_KILL",0.12f), D("CRIT_DMG",10f,"HP_ON_KILL",0.12f),
          D("CRIT_DMG",20f,"HP_ON_KILL",0.26f) },
        { D("STA",60f,"DODGE",4f,"REFLECT",1.5f), D("STA",60f,"DODGE",4f,"REFLECT",1.5f),
          D("STA",130f,"DODGE",7f,"REFLECT",12f) },
        { D("CDR",6f,"CAST_SPD",5f), D("CDR",6f,"CAST_SPD",5f),
          D("CDR",13f,"CAST_SPD",10f) },
        { D("STR",10f,"DEX",10f,"INT",10f,"WIS",10f,"STA",10f,"AGI",10f,
            "ATK_SPD",2.5f,"CDR",2.5f,"CRIT_DMG",2.5f),
          D("STR",10f,"DEX",10f,"INT",10f,"WIS",10f,"STA",10f,"AGI",10f,
            "ATK_SPD",2.5f,"CDR",2.5f,"CRIT_DMG",2.5f),
          D("STR",30f,"DEX",30f,"INT",30f,"WIS",30f,"STA",30f,"AGI",30f,
            "ATK_SPD",5f,"CDR",5f,"CRIT_DMG",5f) }
    };

    // Family, tier. Only the corrupted sets carry a penalty.
    public static readonly Dictionary<string, float>[,] Penalty = new Dictionary<string, float>[,]
    {
        { D(), D(), D() }, { D(), D(), D() }, { D(), D(), D() }, { D(), D(), D() },
        { D(), D(), D() }, { D(), D(), D() }, { D(), D(), D() },
        { D("PCT_DEF",-17.5f,"PCT_MDEF",-17.5f), D("PCT_DEF",-15f,"PCT_MDEF",-15f),
          D("PCT_DEF",-17.5f,"PCT_MDEF",-17.5f) },
        { D("CRIT_DMG",-17.5f,"CRIT_CHANCE",-3.5f), D("CRIT_DMG",-15f,"CRIT_CHANCE",-3f),
          D("CRIT_DMG",-17.5f,"CRIT_CHANCE",-3.5f) },
        { D("PCT_MAX_HP",-10.5f), D("PCT_MAX_HP",-9f), D("PCT_MAX_HP",-10.5f) },
        { D(), D(), D() }
    };

    // Per-monster chance.
    public static readonly Dictionary<string, float> DropChance =
        new Dictionary<string, float>
    {
        { "DROP.CAVE.CAVE1", 0.032f },
        { "DROP.CAVE.CAVE2", 0.032f },
        { "DROP.CAVE.CAVE3", 0.032f },
        { "DROP.CAVE.CAVEBOSS", 0.032f },
        { "DROP.ONYX.MONSTER", 0.032f },
        { "DROP.ONYX.BOSS", 0.032f },
        { "DROP.UCLESE.MONSTER", 0.032f },
        { "DROP.UCLESE.BOSS", 0.032f },
        { "DROP.PALLADIUM.MONSTER", 0.032f },
        { "DROP.PALLADIUM.BOSS", 0.032f },
        { "DROP.ABYSSAL.MONSTER", 0.006f },
        { "DROP.ABYSSAL.BOSS", 0.006f },
        { "DROP.CINDERBORN.MONSTER", 0.006f },
        { "DROP.CINDERBORN.BOSS", 0.006f },
        { "DROP.GRAVEBOUND.MONSTER", 0.006f },
        { "DROP.GRAVEBOUND.BOSS", 0.006f },
        { "DROP.BLOODPACT.MONSTER", 0.0016f },
        { "DROP.BLOODPACT.BOSS", 0.0016f },
        { "DROP.IRONHEX.MONSTER", 0.0016f },
        { "DROP.IRONHEX.BOSS", 0.0016f },
        { "DROP.FEVERBRAND.MONSTER", 0.0016f },
        { "DROP.FEVERBRAND.BOSS", 0.0016f },
        { "DROP.SOVEREIGN.ELITE", 0.0004f },
        { "DROP.SOVEREIGN.STALKER", 0.0004f }
    };

    /// <summary>
    /// Each key maps to nine values by position. Rows 2216 to 2218 and 2317 to 2319 fill the same
    /// positions, the second group with larger numbers, such as 472 against 540 in the first slot.
    /// </summary>
    public static readonly Dictionary<int, float[]> JewelStats = new Dictionary<int, float[]>
    {
        { 2216, new float[] { 472,   6.30f, 0,    0,   0,   0,   0,   0,   0 } },
        { 2217, new float[] { 0,     6.75f, 506,  0,   0,   0,   0,   0,   0 } },
        { 2218, new float[] { 0,     0,     0,    562, 338, 562, 562, 0,   0 } },
        { 2317, new float[] { 540,   7.20f, 0,    0,   0,   0,   0,   0,   0 } },
        { 2318, new float[] { 0,     7.65f, 574,  0,   0,   0,   0,   0,   0 } },
        { 2319, new float[] { 0,     0,     0,    675, 405, 675, 675, 0,   0 } }
    };
}
