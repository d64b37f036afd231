/*
 * Holds the bestiary's display rules: which materials count as monster drops, how a drop chance in
 * basis points maps to a rarity tier and to its wording or translation key, and when a monster, a
 * drop or a material source may be shown. Everything is static and stateless; callers pass kill
 * counts, found flags or chances and get back booleans, tiers or strings.
 */
using System.Collections.Generic;

/// <summary>Display thresholds and the rarity wording, in one place.</summary>
public static class BestiaryRules
{
    /// <summary>Mythic drops stay hidden below this many kills.</summary>
    public const int MYTHIC_REVEAL_KILLS = 25;

    /// <summary>The materials that monsters drop. Everything else is not dropped by monsters.</summary>
    public static readonly HashSet<material.material_translation> MonsterDropMaterials = new HashSet<material.material_translation>
    {
        material.material_translation.slime_core,
        material.material_translation.worm,
        material.material_translation.honey,
        material.material_translation.snake_egg,
        material.material_translation.spider_venom,
        material.material_translation.bat_blood,
        material.material_translation.blue_spore,
        material.material_translation.red_spore,
        material.material_translation.brain,
        material.material_translation.ectoplasm,
        material.material_translation.soul,
        material.material_translation.tentacles,
        material.material_translation.s_water,
        material.material_translation.crys_ball,
        material.material_translation.r_staff,
        material.material_translation.shr_skull,
        material.material_translation.r_mask,
        material.material_translation.grn_mush,
        material.material_translation.ring_pro,
        material.material_translation.leaf,
        material.material_translation.shard_jw_a,
        material.material_translation.shard_jw_b,
        material.material_translation.aut_leaf,
        material.material_translation.sco_tail,
        material.material_translation.enc_sand,
        material.material_translation.g_tooth,
        material.material_translation.g_horn,
        material.material_translation.fire_orb,
        material.material_translation.cha_bone,
        material.material_translation.mag_eyeball,
        material.material_translation.eyeball,
        material.material_translation.i_bracelet,
        material.material_translation.pur_cape,
        material.material_translation.holy_coin,
        material.material_translation.demo_coin,
        material.material_translation.aurora_orb,
        material.material_translation.frozen_hand,
        material.material_translation.hybrid_arm,
        material.material_translation.nervous_system,
        material.material_translation.meat_bone,
        material.material_translation.azure_star,
        material.material_translation.hybrid_intestine,
        material.material_translation.hybrid_caterpillar,
        material.material_translation.krotax_egg,
        material.material_translation.sharp_fangs,
        material.material_translation.tongue,
        material.material_translation.cyrolin_cross,
        material.material_translation.e_stone,
        material.material_translation.rynthia_amulet,
        material.material_translation.bloody_ribcage,
        material.material_translation.crimson_meat,
        material.material_translation.costal_cartilage,
        material.material_translation.hybrid_eye,
        material.material_translation.half_bone,
        material.material_translation.h_stone,
        material.material_translation.hybrid_tentacle,
        material.material_translation.third_eye,
        material.material_translation.bloody_heart,
        material.material_translation.hybrid_brain,
        material.material_translation.f_shards,
        material.material_translation.hell_core,
        material.material_translation.agony_urn,
        material.material_translation.finger_tip,
        material.material_translation.sodalite_stone,
        material.material_translation.b_necklace,
        material.material_translation.lava_shell,
        material.material_translation.ash_dust,
        material.material_translation.ember_core,
        material.material_translation.basalt_fragment,
        material.material_translation.magma_scale,
        material.material_translation.grave_claw,
        material.material_translation.tomb_dust,
        material.material_translation.phantom_shroud,
        material.material_translation.crypt_fragment,
        material.material_translation.bone_splinter,
        material.material_translation.shard_jw_c,
    };

    /// <summary>The one rarity vocabulary, so a catalogue entry and a counter row can
    /// never quote different thresholds.</summary>
    public enum Rarity
    {
        /// <summary>
        /// Basis points are hundredths of a percent, so 10000 means certain and the percentages
        /// here match the MIN_BASIS_POINTS constants below.
        /// </summary>
        Common,    // ≥20%
        Uncommon,  // ≥5%
        Rare,      // ≥1%
        VeryRare,  // ≥0.2%
        Mythic,    // below that
    }

    /// <summary>
    /// RarityOf tests these from the highest down, so each bound is inclusive and the checks must
    /// stay in descending order.
    /// </summary>
    public const int COMMON_MIN_BASIS_POINTS = 2000;
    public const int UNCOMMON_MIN_BASIS_POINTS = 500;
    public const int RARE_MIN_BASIS_POINTS = 100;
    public const int VERY_RARE_MIN_BASIS_POINTS = 20;

    public static Rarity RarityOf(float chanceInBasisPoints)
    {
        // Example: 150 basis points fails the 2000 and 500 checks and passes 100, giving Rare;
        // 19.9 falls through every check to Mythic. Zero, negatives and NaN (every comparison with
        // NaN is false) also end as Mythic.
        if (chanceInBasisPoints >= COMMON_MIN_BASIS_POINTS) return Rarity.Common;
        if (chanceInBasisPoints >= UNCOMMON_MIN_BASIS_POINTS) return Rarity.Uncommon;
        if (chanceInBasisPoints >= RARE_MIN_BASIS_POINTS) return Rarity.Rare;
        if (chanceInBasisPoints >= VERY_RARE_MIN_BASIS_POINTS) return Rarity.VeryRare;
        return Rarity.Mythic;
    }

    public static string Word(float chanceInBasisPoints)
    {
        // Gives fixed English text; for a localized label, pass the tier to Key instead.
        return WordOf(RarityOf(chanceInBasisPoints));
    }

    public static string WordOf(Rarity rarity)
    {
        switch (rarity)
        {
            case Rarity.Common: return "Common";
            case Rarity.Uncommon: return "Uncommon";
            case Rarity.Rare: return "Rare";
            case Rarity.VeryRare: return "Very rare";
            // The default branch also catches any integer cast to Rarity outside the declared
            // values, so a word is always returned.
            default: return "Mythic";
        }
    }

    /// <summary>Translation key for one rarity word.</summary>
    public static string Key(Rarity rarity)
    {
        switch (rarity)
        {
            case Rarity.Common: return "ui.bestiary.rarity.common";
            case Rarity.Uncommon: return "ui.bestiary.rarity.uncommon";
            case Rarity.Rare: return "ui.bestiary.rarity.rare";
            case Rarity.VeryRare: return "ui.bestiary.rarity.veryrare";
            // As in WordOf, any undefined value falls to the mythic key.
            default: return "ui.bestiary.rarity.mythic";
        }
    }

    /// <summary>A monster is revealed once the player has killed one.</summary>
    public static bool IsRevealed(int kills)
    {
        // Zero or negative kill counts keep the monster hidden.
        return kills > 0;
    }

    /// <summary>Whether a drop entry may show: only once it has been found.</summary>
    public static bool IsDropRevealed(bool found)
    {
        return found;
    }

    /// <summary>Mythic entries stay hidden until MYTHIC_REVEAL_KILLS kills.</summary>
    public static bool IsRarityRevealed(Rarity rarity, int kills)
    {
        // Non-mythic tiers always show; a Mythic one needs MYTHIC_REVEAL_KILLS kills, so 24 kills
        // keep it hidden and 25 reveal it.
        return rarity != Rarity.Mythic || kills >= MYTHIC_REVEAL_KILLS;
    }

    /// <summary>A material source shows once the monster is revealed and its rarity is.</summary>
    public static bool IsMaterialSourceRevealed(Rarity rarity, int kills)
    {
        // Both conditions must hold: with zero kills even a Common source stays hidden, and a
        // Mythic source needs 25 kills.
        return IsRevealed(kills) && IsRarityRevealed(rarity, kills);
    }

    /// <summary>True for materials that monsters drop.</summary>
    public static bool DropsFromMonsters(material.material_translation kind)
    {
        // A plain set lookup; any material not listed in MonsterDropMaterials returns false.
        return MonsterDropMaterials.Contains(kind);
    }
}
