/*
 * Decides how many units of each material an inventory may hold and how much of a requested change
 * fits. Each material is looked up in two tables: Limits holds fixed caps, and Groups places
 * materials in tiers 0 to 4. Limit chooses the cap, either the fixed one or, with steps on, a
 * per-tier value built from BASE_LIMIT and a caller-supplied step array. Settle and AcceptChange
 * then apply a change against a given cap. Clamp and the material overload of AcceptChange call
 * Limit without steps, so they use the fixed cap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

// Material inventory caps. Without steps a material is held to its fixed
// limit (unlimited if it has none); with steps on, a grouped material's cap
// starts at BASE_LIMIT and grows by STEP_ROOM per step of its group.
public static class MaterialCaps
{
    public const string FLAG = "material_limit_v1";

    public const int BASE_LIMIT = 200;  // floor from which steps build
    public const int STEP_ROOM = 20;    // headroom added per step
    /// <summary>
    /// Upper bound on a tier's step count, so a stepped cap never exceeds 200 + 20 × 90 = 2000.
    /// </summary>
    public const int MAX_STEPS = 90;
    /// <summary>
    /// Equals the number of arrays passed to BuildGroups below, which produces the tier indices 0
    /// to 4.
    /// </summary>
    public const int GROUP_COUNT = 5;

    /// <summary>
    /// These fixed caps apply when steps are off, and also for materials outside Groups. A material
    /// missing from this table is unlimited (int.MaxValue) unless steps apply. h_stone,
    /// temper_catalyst, temper_essence and temper_residue are in no tier, so they keep their cap
    /// here even with steps on.
    /// </summary>
    public static readonly IReadOnlyDictionary<material.material_translation, int> Limits =
        new Dictionary<material.material_translation, int>() {
        { material.material_translation.h_stone,             20 },
        { material.material_translation.temper_catalyst,      20 },
        { material.material_translation.temper_essence,      50 },
        { material.material_translation.temper_residue,      100 },
        { material.material_translation.shard_jw_a,         300 },
        { material.material_translation.shard_jw_b,         200 },
        { material.material_translation.shard_jw_c,         100 },
        { material.material_translation.shard_cjw_a,       300 },
        { material.material_translation.shard_cjw_b,       200 },
        { material.material_translation.shard_cjw_c,       100 },
        { material.material_translation.soul_ash,           200 },
    };

    // TIER 1
    public static readonly IReadOnlyDictionary<material.material_translation, int> Groups =
        BuildGroups(
            new[] {
                material.material_translation.b_bar,                material.material_translation.bat_blood,
                material.material_translation.blue_spore,           material.material_translation.brain,
                material.material_translation.c_ingot,              material.material_translation.copper_ore,
                material.material_translation.cornflower,           material.material_translation.ectoplasm,
                material.material_translation.eventA,               material.material_translation.eventB,
                material.material_translation.flax_fibre,           material.material_translation.hemp_cloth,
                material.material_translation.hemp_fibre,           material.material_translation.herb_extract_1, material.material_translation.honey,
                material.material_translation.i_ore,                material.material_translation.linen_cloth,
                material.material_translation.marigold,             material.material_translation.nightshade,
                material.material_translation.red_spore,            material.material_translation.s_ingot,
                material.material_translation.sea_holly,            material.material_translation.slime_core,   material.material_translation.snake_egg,       material.material_translation.soul,
                material.material_translation.spider_venom,         material.material_translation.stock_east_rookie,
                material.material_translation.stock_harbour_fields, material.material_translation.stock_west_trail, material.material_translation.t_ore,
                material.material_translation.tita_ore,             material.material_translation.tita_sbar,
                material.material_translation.worm,                 material.material_translation.soul_ash,     material.material_translation.soul_draught_grey,
            },
            // T2
            new[] {
                material.material_translation.agave_cloth, material.material_translation.agave_fibre, material.material_translation.ancsto_block,
                material.material_translation.aut_leaf,     material.material_translation.c_bar,       material.material_translation.cave_moss,     material.material_translation.chromium_ore,
                material.material_translation.crys_ball,    material.material_translation.desert_aloe,
                material.material_translation.enc_sand,     material.material_translation.gold_ingot,
                material.material_translation.gold_nugg,    material.material_translation.granite_rock,
                material.material_translation.grn_mush,     material.material_translation.jute_cloth, material.material_translation.jute_fibre,
                material.material_translation.leaf,         material.material_translation.mangan_ingot,
                material.material_translation.manganese_ore,
                material.material_translation.moonflower,   material.material_translation.nettle_cloth, material.material_translation.nettle_fibre, material.material_translation.r_mask, material.material_translation.r_staff, material.material_translation.ramie_cloth,
                material.material_translation.ramie_fibre,  material.material_translation.ring_pro,
                material.material_translation.s_water,      material.material_translation.sco_tail,
                material.material_translation.shard_cjw_a,
                material.material_translation.shard_cjw_b,
                material.material_translation.shard_jw_a,   material.material_translation.shard_jw_b,
                material.material_translation.shr_skull,    material.material_translation.stock_desert, material.material_translation.stock_east_hell,
                material.material_translation.stock_west_shore,
                material.material_translation.tentacles,    material.material_translation.yarrow, material.material_translation.soul_draught_green,
            },
            // T3
            new[] {
              material.material_translation.anc_ore,       material.material_translation.andes_rock,
              material.material_translation.aurora_orb,    material.material_translation.azure_star,
              material.material_translation.bism_ingot,    material.material_translation.bronz_ing,
              material.material_translation.cha_bone,      material.material_translation.cobalt_bar,
              material.material_translation.cobalt_ore,    material.material_translation.cotton_cloth, material.material_translation.cotton_fibre,
              material.material_translation.demo_coin,     material.material_translation.eyeball,
              material.material_translation.fire_lily,     material.material_translation.fire_orb, material.material_translation.frost_cloth,
              material.material_translation.frost_fibre,
              material.material_translation.frozen_hand,   material.material_translation.g_horn,
              material.material_translation.g_tooth,       material.material_translation.glimmer_cloth, material.material_translation.glimmer_fibre, material.material_translation.herb_extract_2, material.material_translation.holy_coin,
              material.material_translation.hybrid_arm,    material.material_translation.hybrid_caterpillar,
              material.material_translation.hybrid_intestine,    material.material_translation.i_bracelet,
              material.material_translation.krotax_egg,    material.material_translation.mag_eyeball, material.material_translation.meat_bone,
              material.material_translation.mountain_arnica,
              material.material_translation.nervous_system,    material.material_translation.pur_cape,
              material.material_translation.sharp_fangs,  material.material_translation.silkgrass_cloth,
              material.material_translation.silkgrass_fibre,  material.material_translation.silver_bar,
              material.material_translation.silver_ore,   material.material_translation.snow_crocus,
              material.material_translation.stock_east_crypt, material.material_translation.stock_east_high, material.material_translation.stock_rynthia_town,
              material.material_translation.tongue,        material.material_translation.winterberry, material.material_translation.soul_draught_blue,
            },
            // T4
            new[] {
                material.material_translation.bloody_heart,
                material.material_translation.bloody_ribcage,    material.material_translation.costal_cartilage,
                material.material_translation.crimson_meat,    material.material_translation.e_stone, material.material_translation.frost_lichen, material.material_translation.glowcap, material.material_translation.half_bone,
                material.material_translation.herb_extract_3,    material.material_translation.hybrid_brain,
                material.material_translation.hybrid_eye,    material.material_translation.hybrid_tentacle,
                material.material_translation.cyrolin_cross,    material.material_translation.m_cube, material.material_translation.m_ore,
                material.material_translation.runite_ore,    material.material_translation.runite_sbar,
                material.material_translation.rynthia_amulet,    material.material_translation.shadow_cloth,
                material.material_translation.shadow_fibre,    material.material_translation.star_cloth, material.material_translation.star_fibre, material.material_translation.stock_rynthia_peak, material.material_translation.stock_rynthia_south,
                material.material_translation.third_eye, material.material_translation.soul_draught_purple,
            },
            // T5
            new[] {
              material.material_translation.agony_urn,
              material.material_translation.antimo_ingo,    material.material_translation.ash_dust,
              material.material_translation.b_necklace,    material.material_translation.basalt_fragment,
              material.material_translation.bleeding_heart,    material.material_translation.bone_splinter, material.material_translation.crypt_fragment,
              material.material_translation.drag_ore,    material.material_translation.ember_cloth, material.material_translation.ember_core, material.material_translation.ember_fibre,
              material.material_translation.f_shards,    material.material_translation.finger_tip, material.material_translation.fireweed,
              material.material_translation.grave_claw,    material.material_translation.grave_cloth,
              material.material_translation.grave_fibre,    material.material_translation.hell_core, material.material_translation.herb_extract_4,
              material.material_translation.lalaz_ore,    material.material_translation.lava_shell,
              material.material_translation.magm_drag,    material.material_translation.magma_scale, material.material_translation.palladium_ing,
              material.material_translation.phantom_shroud,
              material.material_translation.shard_cjw_c, material.material_translation.shard_jw_c,    material.material_translation.sodalite_stone, material.material_translation.stock_abyss, material.material_translation.stock_cemetery, material.material_translation.stock_volcano,
              material.material_translation.tomb_dust,
              material.material_translation.turq_ore,    material.material_translation.void_cloth, material.material_translation.void_fibre, material.material_translation.wolfsbane, material.material_translation.soul_draught_orange,
            }
        );

    /// <summary>
    /// Assigns each material the index of the array it appears in. Dictionary.Add throws on a
    /// repeated key, so listing a material in two tiers, or twice in one, makes MaterialCaps'
    /// static initialization fail, and every later use of the class then throws
    /// TypeInitializationException.
    /// </summary>
    static Dictionary<material.material_translation, int> BuildGroups(params material.material_translation[][] groups)
    {
        var map = new Dictionary<material.material_translation, int>();
        for (int group = 0; group < groups.Length; group++)
            foreach (var key in groups[group])
                map.Add(key, group);
        return map;
    }

    /// <summary>
    /// Returns the tier index 0 to 4, or -1 for a material in no tier;
    /// MaterialBoxes.IsBundleMaterial tests for -1 to exclude ungrouped materials.
    /// </summary>
    public static int Group(material.material_translation key)
        => Groups.TryGetValue(key, out var group) ? group : -1;

    /// <summary>
    /// Holds all six shard materials. Each has a fixed cap in Limits and also sits in a tier, and
    /// IsShard lets Limit withhold steps from them.
    /// </summary>
    static readonly HashSet<material.material_translation> ShardSet = new HashSet<material.material_translation>() {
        material.material_translation.shard_jw_a, material.material_translation.shard_jw_b, material.material_translation.shard_jw_c,
        material.material_translation.shard_cjw_a, material.material_translation.shard_cjw_b, material.material_translation.shard_cjw_c,
    };

    public static bool IsShard(material.material_translation key) => ShardSet.Contains(key);

    // With steps on, a grouped material's cap rises by STEP_ROOM per step of
    // its group (up to MAX_STEPS); shards get no steps.
    public static int Limit(material.material_translation key, bool on = false, int[] steps = null)
    {
        // With steps on, any grouped material takes the stepped cap and its Limits entry is
        // ignored. For example, shard_jw_a, fixed at 300, gets exactly BASE_LIMIT 200 with steps
        // on. Ungrouped materials fall through to the fixed cap either way.
        if (on && Groups.TryGetValue(key, out var group))
        {
            // The step count is zero for shards, for a null array, or for a tier past the array's
            // end; otherwise steps[group] is clamped to 0..MAX_STEPS. With steps = {0, 0, 5}, a
            // tier-2 material gets 200 + 20 × 5 = 300. steps[2] = 120 is held to 90, giving 2000,
            // and -3 becomes 0, giving 200.
            var lifted = IsShard(key) || steps == null || group >= steps.Length ? 0 : Math.Max(0, Math.Min(MAX_STEPS, steps[group]));
            return BASE_LIMIT + STEP_ROOM * lifted;
        }
        // int.MaxValue stands for no cap; AcceptChange computes limit - balance in long so this
        // value does not wrap.
        return Limits.TryGetValue(key, out var cap) ? cap : int.MaxValue;
    }

    /// <summary>
    /// Uses only the fixed cap (steps off) and clamps to 0..cap, working in long so a large amount
    /// cannot wrap; the cast back is exact because the cap itself is an int.
    /// </summary>
    public static int Clamp(material.material_translation key, long amount)
        => (int)Math.Max(0L, Math.Min(Limit(key), amount));

    // A gain never lifts a holding past the cap, nor trims one already above it.
    public static int Settle(int limit, long before, long change)
    {
        // Computed in long, so before + change cannot overflow even near int.MaxValue.
        var settled = before + change;
        // A gain is capped at the larger of the cap and the prior holding. With limit 200, before
        // 190 and change 30, the result is 200. With before 250 and change 10, it stays at 250
        // rather than rising or being cut to 200. Losses pass through uncapped.
        if (change > 0)
            settled = Math.Min(Math.Max(before, limit), settled);
        // The final clamp holds the result to 0..int.MaxValue, so a loss larger than the holding
        // ends at 0 (before 50 and change -80 give 0).
        return (int)Math.Max(0L, Math.Min((long)int.MaxValue, settled));
    }

    // The room a gain actually clears: a positive change pours in only up to
    // the cap, less the reserved room, and never pulls an overfull holding
    // down to it.
    public static int AcceptChange(int limit, int balance, int change, int reserved = 0)
        => change <= 0 ? Settle(limit, balance, change) - balance
            : Settle(limit, balance, Math.Max(0L, Math.Min(change, limit - (long)balance - reserved))) - balance;

    /// <summary>
    /// Resolves the fixed cap with steps off and passes it to the int-limit overload. For limit
    /// 200, balance 150, reserved 20 and change 50, that overload lets only 200 - 150 - 20 = 30
    /// through and returns 30. An overfull balance of 250 gives 0, and a loss returns the amount
    /// actually removed (balance 50, change -80 returns -50).
    /// </summary>
    public static int AcceptChange(material.material_translation key, int balance, int change, int reserved = 0)
        => AcceptChange(Limit(key), balance, change, reserved);
}
