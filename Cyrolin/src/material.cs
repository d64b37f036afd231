/// <summary>
/// A stack of one material, as held in Inventory.MaterialsList. The list travels from the server
/// with BinaryFormatter.
/// </summary>
[System.Serializable]
public class material
{
    public material_translation Material_name;
    public int Amount_held;

    public material() { }

    public material(material_translation Material_name, int Amount_held)
    {
        this.Material_name = Material_name;
        this.Amount_held = Amount_held;
    }

    /// <summary>
    /// Every material. The number is the material id used in names, icons and server messages;
    /// ranges are read over it (shards, emblems), so new values go at the end.
    /// </summary>
    public enum material_translation
    {
        // Monster drops and the first materials.
        empty, slime_core, honey, snake_egg, s_water, crys_ball, shr_skull, grn_mush, sco_tail, enc_sand,
        g_tooth, g_horn, fire_orb, mag_eyeball, eyeball, i_bracelet, pur_cape, r_staff, r_mask, ring_pro,
        leaf, aut_leaf, cha_bone, bat_blood, blue_spore, red_spore, brain, soul, ectoplasm, spider_venom,
        worm, tentacles, tongue, demo_coin, holy_coin, frozen_hand, aurora_orb, azure_star, hybrid_arm,
        hybrid_caterpillar, hybrid_intestine, hybrid_brain, hybrid_eye, hybrid_tentacle, krotax_egg,
        meat_bone, nervous_system, sharp_fangs, bloody_heart, bloody_ribcage, costal_cartilage,
        crimson_meat, half_bone, third_eye, cyrolin_cross, rynthia_amulet, e_stone, h_stone, finger_tip,
        hell_core, bleeding_heart, b_necklace, agony_urn, sodalite_stone, f_shards, H_of_ice_skeleton,
        m_cube,

        // Upgrade shards: tradeable from 71, bound from 75, one per plus tier.
        shard_jw_a = 71, shard_jw_b, shard_jw_c, shard_jw_d,
        shard_cjw_a, shard_cjw_b, shard_cjw_c, shard_cjw_d,

        // Tempering and events; the tempering window, crafting and professions name the essence by its id.
        temper_essence = 193, temper_residue, temper_catalyst, eventA, eventB, soul_ash, orb_charge,

        // Emblems; t_emblem to s_emblem is read as a range.
        t_emblem, s_emblem,

        // Further shards.
        shard_fjw_a, shard_fjw_b, shard_fjw_c, shard_fjw_d, shard_pjw_a, shard_pjw_b, shard_pjw_c,
        shard_pjw_d,

        // Ores, rocks and what smelting makes of them.
        t_ore, b_bar, i_ore, s_ingot, tita_ore, tita_sbar, copper_ore, c_ingot, chromium_ore, c_bar,
        gold_nugg, gold_ingot, granite_rock, ancsto_block, manganese_ore, mangan_ingot, silver_ore,
        silver_bar, andes_rock, bronz_ing, cobalt_ore, cobalt_bar, anc_ore, bism_ingot, m_ore,
        runite_ore, runite_sbar, drag_ore, magm_drag, turq_ore, palladium_ing, lalaz_ore, antimo_ingo,
        coal,

        // Fibres and the cloth woven from them.
        flax_fibre, linen_cloth, hemp_fibre, hemp_cloth, jute_fibre, jute_cloth, nettle_fibre,
        nettle_cloth, ramie_fibre, ramie_cloth, agave_fibre, agave_cloth, cotton_fibre, cotton_cloth,
        silkgrass_fibre, silkgrass_cloth, frost_fibre, frost_cloth, glimmer_fibre, glimmer_cloth,
        star_fibre, star_cloth, shadow_fibre, shadow_cloth, ember_fibre, ember_cloth, grave_fibre,
        grave_cloth, void_fibre, void_cloth,

        // Herbs and their extracts.
        cornflower, marigold, nightshade, sea_holly, cave_moss, desert_aloe, moonflower, yarrow,
        fire_lily, mountain_arnica, snow_crocus, winterberry, frost_lichen, glowcap, fireweed, wolfsbane,
        corrosive_herbs, herb_extract_1, herb_extract_2, herb_extract_3, herb_extract_4,

        // Cooking stocks, one for each region.
        stock_harbour_fields, stock_west_trail, stock_east_rookie, stock_desert, stock_east_hell,
        stock_west_shore, stock_east_crypt, stock_east_high, stock_rynthia_town, stock_rynthia_south,
        stock_rynthia_peak, stock_abyss, stock_volcano, stock_cemetery,

        // Soul draughts.
        soul_draught_grey, soul_draught_green, soul_draught_blue, soul_draught_purple,
        soul_draught_orange,

        // Volcano and cemetery drops.
        lava_shell, ash_dust, ember_core, basalt_fragment, magma_scale, grave_claw, tomb_dust,
        phantom_shroud, crypt_fragment, bone_splinter
    }
}
