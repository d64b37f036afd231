/*
 * Translates boss jewel powers to and from the item modifier numbers 57 to 66, finds the single
 * boss power on an inventory copy, maps mob numbers to powers, and looks up per-power pair
 * numbers, amounts and cooldowns. Mod and Power(int) are inverses across that range through the
 * offset 56: modifier 60 reads back as power value 4, and power value 4 writes 60.
 */
using System;

public static class BossJewelry
{
    public const int FIRST_MOD = 57;
    public const int LAST_MOD = 66;

    public static bool IsMod(int mod) =>
        mod >= FIRST_MOD && mod <= LAST_MOD;

    // None maps to 0, which is not an item modifier.
    public static int Mod(BossJewelPower power) =>
        power == BossJewelPower.None ? 0 : 56 + (int)power;

    public static BossJewelPower Power(int mod) =>
        IsMod(mod) ? (BossJewelPower)(mod - 56) : BossJewelPower.None;

    // A copy carries at most one boss modifier — a second one makes it inert.
    public static BossJewelPower Power(InventoryItem copy)
    {
        // A null copy and a null modifier list both yield None.
        if (copy?.itemMods == null) return BossJewelPower.None;
        var found = BossJewelPower.None;
        // Modifiers outside 57 to 66 are skipped, so mods [12, 59] give power value 3.
        foreach (int mod in copy.itemMods) {
            if (!IsMod(mod)) continue;
            if (found != BossJewelPower.None) return BossJewelPower.None;
            found = Power(mod);
        }
        return found;
    }

    /// <summary>
    /// Several mobs share a power (two for Volcano, three for Cemetery), and any mob not listed
    /// gives None.
    /// </summary>
    public static BossJewelPower FromMob(int mob) => mob switch {
        101 => BossJewelPower.Dohat,
        102 => BossJewelPower.Zhixhe,
        103 => BossJewelPower.Utuxl,
        99 => BossJewelPower.Dalgak,
        100 => BossJewelPower.Tolgith,
        57 => BossJewelPower.Abelot,
        58 => BossJewelPower.Alainon,
        305 => BossJewelPower.Abyss,
        315 or 369 => BossJewelPower.Volcano,
        325 or 345 or 346 => BossJewelPower.Cemetery,
        _ => BossJewelPower.None,
    };

    /// <summary>
    /// ring picks the first number, and the other number is always 101 higher. Dalgak and Tolgith
    /// share 2208/2309, and None throws.
    /// </summary>
    public static int Pair(BossJewelPower power, bool ring) =>
        power switch {
            BossJewelPower.Dohat => ring ? 2206 : 2307,
            BossJewelPower.Zhixhe => ring ? 2207 : 2308,
            BossJewelPower.Utuxl => ring ? 2210 : 2311,
            BossJewelPower.Dalgak or
            BossJewelPower.Tolgith => ring ? 2208 : 2309,
            BossJewelPower.Abelot => ring ? 2213 : 2314,
            BossJewelPower.Alainon => ring ? 2214 : 2315,
            BossJewelPower.Volcano => ring ? 2216 : 2317,
            BossJewelPower.Cemetery => ring ? 2217 : 2318,
            BossJewelPower.Abyss => ring ? 2218 : 2319,
            _ => throw new ArgumentOutOfRangeException(nameof(power)),
        };

    /// <summary>
    /// This is true only when the definition's restrictions include seasonal_item, and a null
    /// definition gives false.
    /// </summary>
    public static bool MayDrop(Item definition) =>
        definition != null && Array.IndexOf(
            definition.restrictions,
            Item.Restrictions.seasonal_item) >= 0;

    public static bool IsAttack(BossJewelPower power) =>
        power == BossJewelPower.Dohat || power == BossJewelPower.Zhixhe ||
        power == BossJewelPower.Utuxl || power == BossJewelPower.Volcano ||
        power == BossJewelPower.Cemetery;

    /// <summary>
    /// Dalgak, Abelot, Alainon and any value not listed fall to the default of 2.
    /// </summary>
    public static float Amount(BossJewelPower power) =>
        power switch {
            BossJewelPower.Dohat or
            BossJewelPower.Cemetery => 8,
            BossJewelPower.Zhixhe => 6,
            BossJewelPower.Utuxl => 14,
            BossJewelPower.Volcano => 12,
            BossJewelPower.Tolgith or
            BossJewelPower.Abyss => 3,
            BossJewelPower.None => 0,
            _ => 2,
        };

    /// <summary>
    /// None, Cemetery, Dalgak, Abelot and Alainon all fall to the default of 10.
    /// </summary>
    public static float Cooldown(BossJewelPower power) =>
        power switch {
            BossJewelPower.Dohat => 4,
            BossJewelPower.Zhixhe or
            BossJewelPower.Volcano => 6,
            BossJewelPower.Utuxl => 8,
            BossJewelPower.Tolgith => 12,
            BossJewelPower.Abyss => 15,
            _ => 10,
        };
}
