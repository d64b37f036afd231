/*
 * Resolves inventory item ids to the material they hold and how many units they carry, under two
 * id schemes: the fixed All table, and cloth bundle ids computed as BUNDLE_ITEM_BASE plus the
 * material's enum value. TryGetMaterial and SizeOf both test the bundle range first and then scan
 * All. Whether a material can be bundled depends on MaterialCaps.Group plus a list of exclusions.
 * The cloth checks read craftingRecipesDatabase.TailoringGrades.
 */
using System;
using System.Linq;
using Mirror;
using UnityEngine;
using UnityEngine.UIElements;

// Material boxes: stacks of one material under a single item id, plus cloth
// bundles whose item ids are derived from the material itself.
public static class MaterialBoxes {
    public const int BOX_SIZE = 10;
    public const int UI_CATEGORY = 12;
    public const int BUNDLE_ITEM_BASE = 30000; // raw ids for cloth bundles
    public const int BUNDLE_CLOTH = 1;
    public const string BUNDLES_FLAG = "bundles_v1";

    // [item id, material, size]
    public static readonly (int id, material.material_translation mat, int size)[] All = new (int, material.material_translation, int)[] {
        (4100, material.material_translation.shard_jw_a,     BOX_SIZE)
      , (4101, material.material_translation.shard_jw_b,     BOX_SIZE)
      , (4102, material.material_translation.shard_jw_c,     BOX_SIZE)
      , (4103, material.material_translation.bloody_ribcage, BOX_SIZE)
      , (4104, material.material_translation.costal_cartilage, BOX_SIZE)
      , (4105, material.material_translation.rynthia_amulet,  BOX_SIZE)
      , (4106, material.material_translation.e_stone,         BOX_SIZE)
      , (4107, material.material_translation.h_stone,         BOX_SIZE)
      , (4108, material.material_translation.temper_residue,  BOX_SIZE)
      , (4109, material.material_translation.temper_essence,  BOX_SIZE)
      , (4110, material.material_translation.slime_core,      BOX_SIZE)
      , (4111, material.material_translation.honey,           BOX_SIZE)
      , (4112, material.material_translation.snake_egg,       BOX_SIZE)
      , (4113, material.material_translation.s_water,         BOX_SIZE)
      , (4114, material.material_translation.crys_ball,       BOX_SIZE)
      , (4115, material.material_translation.shr_skull,       BOX_SIZE)
      , (4116, material.material_translation.grn_mush,        BOX_SIZE)
      , (4117, material.material_translation.sco_tail,        BOX_SIZE)
      , (4118, material.material_translation.enc_sand,        BOX_SIZE)
      , (4119, material.material_translation.g_tooth,         BOX_SIZE)
      , (4120, material.material_translation.g_horn,          BOX_SIZE)
      , (4121, material.material_translation.fire_orb,        BOX_SIZE)
      , (4122, material.material_translation.mag_eyeball,     BOX_SIZE)
      , (4123, material.material_translation.eyeball,         BOX_SIZE)
      , (4124, material.material_translation.i_bracelet,      BOX_SIZE)
      , (4125, material.material_translation.pur_cape,        BOX_SIZE)
      , (4126, material.material_translation.shard_jw_a,      1)
      , (4127, material.material_translation.shard_jw_b,      1)
      , (4128, material.material_translation.shard_jw_c,      1)};

    /// <summary>
    /// Returns false only for g_horn and the three shard_jw materials; every other material counts
    /// as craftable, including ones absent from All.
    /// </summary>
    public static bool IsCraftable(material.material_translation held)
    {
        return held != material.material_translation.g_horn
            && held != material.material_translation.shard_jw_a
            && held != material.material_translation.shard_jw_b
            && held != material.material_translation.shard_jw_c;
    }

    // ---- cloth bundles ------------------------------------------------------

    // Smallest pack level across the group's cloth lines.
    public static int PackLevel(int group)
    {
        // Starts at int.MaxValue so that any matching grade lowers it; a group with no cloth line
        // in TailoringGrades returns int.MaxValue, not zero.
        int pack = int.MaxValue;
        foreach (var grade in craftingRecipesDatabase.TailoringGrades)
            if (MaterialCaps.Group(grade.Cloth) == group)
                pack = Math.Min(pack, grade.Level);
        return pack;
    }

    public static bool IsBundleCloth(material.material_translation cloth, int group)
    {
        // A negative group is rejected first, so an ungrouped cloth (Group returns -1) never
        // matches; the cloth must then also appear as some grade's Cloth.
        if (group < 0 || MaterialCaps.Group(cloth) != group)
            return false;
        foreach (var grade in craftingRecipesDatabase.TailoringGrades)
            if (grade.Cloth == cloth)
                return true;
        return false;
    }

    public static bool TryGetMaterial(int itemID, out material.material_translation material)
    {
        // Bundle ids are checked before the table, and the two ranges cannot clash because All
        // uses ids 4100 to 4128 and bundles start at 30000.
        if (TryGetBundle(itemID, out material))
            return true;
        // The shard_jw materials appear twice in All, as 4100–4102 with size 10 and as 4126–4128
        // with size 1, so a material alone does not identify an entry; lookups go by id.
        foreach (var b in All)
            if (b.id == itemID) { material = b.mat; return true; }
        // On a miss the out value is eventA, which is not a found material; only the return value
        // says whether the lookup succeeded.
        material = global::material.material_translation.eventA;
        return false;
    }

    public static int SizeOf(int itemID)
    {
        if (TryGetBundle(itemID, out _))
            return BOX_SIZE;
        foreach (var b in All)
            if (b.id == itemID) return b.size;
        return 0;
    }

    /// <summary>
    /// Built once from every enum value that passes IsBundleMaterial; Distinct drops the repeats
    /// Enum.GetValues yields when several names share one underlying value.
    /// </summary>
    public static readonly material.material_translation[] Bundles =
        ((material.material_translation[])Enum.GetValues(typeof(material.material_translation)))
            .Where(IsBundleMaterial).Distinct().ToArray();

    /// <summary>
    /// The emblem test is a range over the enum's underlying values, so it excludes every member
    /// numbered from t_emblem to s_emblem, not only those two.
    /// </summary>
    private static bool IsBundleMaterial(material.material_translation m)
        => MaterialCaps.Group(m) >= 0
        && m != material.material_translation.g_horn
        && m != material.material_translation.eventA
        && m != material.material_translation.eventB
        && m != material.material_translation.shard_jw_a
        && m != material.material_translation.shard_jw_b
        && m != material.material_translation.shard_jw_c
        && m != material.material_translation.shard_cjw_a
        && m != material.material_translation.shard_cjw_b
        && m != material.material_translation.shard_cjw_c
        && !(m >= material.material_translation.t_emblem
             && m <= material.material_translation.s_emblem);

    public static int BundleItemId(material.material_translation m)
        => IsBundleMaterial(m) ? BUNDLE_ITEM_BASE + (int)m : -1;

    public static bool TryGetBundle(int itemID, out material.material_translation material)
    {
        // The out value is written before validation, so it holds a cast result even when false is
        // returned. Id 4100 casts to a negative value and fails the range test. Only ids 30000 to
        // 30999 whose material passes IsBundleMaterial succeed, so BundleItemId output for a
        // material valued 1000 or more is rejected here.
        material = (global::material.material_translation)(itemID - BUNDLE_ITEM_BASE);
        return itemID >= BUNDLE_ITEM_BASE && itemID < BUNDLE_ITEM_BASE + 1000 && IsBundleMaterial(material);
    }

}
