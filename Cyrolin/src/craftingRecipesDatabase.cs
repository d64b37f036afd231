/*
 * Holds a Unity component's crafting data: static tables for smelting, weaving, satchels,
 * expansions, cooking stock, soul draughts and treats, plus the recipe objects the component
 * builds at load. Most lookups turn a recipe or item id into a row index, either by offsetting
 * from a base id or by a linear scan, and return -1 when there is no match. Awake fills
 * craftingRecipes_list. SetRecipeBars, SetHookSmithing and SetEssenceAlchemy then change fields on
 * recipes in that list, so they only have an effect after Awake has run. Some static tables read
 * other tables while they are being initialized, so their order in the file matters. The
 * feature-gated getters return an empty array when their switch is off.
 */
using System.Collections.Generic;
using UnityEngine;
using static craftingType;

public class craftingRecipesDatabase : MonoBehaviour
{
    /// <summary>
    /// Durations in whole seconds for one smelt and one kit craft. They are not used within this
    /// class.
    /// </summary>
    public const int SMELT_SECONDS = 5;
    public const int KIT_SECONDS = 5;
    /// <summary>
    /// Worked arithmetic on these three values: 0.6 + 20 × 0.0175 = 0.95, so 20 per-level steps
    /// above the starting chance reach the cap exactly.
    /// </summary>
    public const double SMELT_CHANCE_AT_NEEDED = 0.6;
    public const double SMELT_CHANCE_PER_LEVEL = 0.0175;
    public const double SMELT_CHANCE_MAX = 0.95;
    /// <summary>
    /// String keys; only their text matters to code that compares them, and nothing in this class
    /// reads them.
    /// </summary>
    public const string SMELT_FLAG = "smelt_v1";
    /// <summary>
    /// Base of the smelt recipe ids: grade g gets id 9100 + g, so the 17 grades use 9100 to 9116.
    /// SmeltGrade reverses this mapping.
    /// </summary>
    public const int SMELT_RECIPE_ID = 9100;
    /// <summary>
    /// Batch limits for smelting (10) and cooking (50). Nothing in this class enforces them.
    /// </summary>
    public const int SMELT_MAX_BATCH = 10;
    public const int COOK_MAX_BATCH = 50;
    public const string COOK_BATCH_FLAG = "cook_batch_50";
    public const string CRAFT_ORDER_AMOUNT_FLAG = "craft_order_amount_v1";
    public const string TAILORING_FLAG = "tailoring_v1";
    public const string REMOVED_ORDERS_FLAG = "tradepost_removed_orders_v1";
    public const int WEAVE_SECONDS = 5;
    public const double WEAVE_CHANCE_AT_NEEDED = 0.6;
    public const double WEAVE_CHANCE_PER_LEVEL = 0.0175;
    public const double WEAVE_CHANCE_MAX = 0.95;
    public const int WEAVE_RECIPE_ID = 9300;
    /// <summary>
    /// Not read within this class.
    /// </summary>
    public const int FIBRE_LIVE_PER_MAP = 3;
    public const string SATCHEL_CLIENT_BUILD_FIELD = "satchel_min_client_build";
    public const string SATCHEL_CRAFT_FLAG = "satchel_craft_v1";
    public const string SATCHEL_USE_FLAG = "satchel_use_v1";
    /// <summary>
    /// Each satchel kind in Satchels has limits of 30, 60 and 90, which rise in steps of this size.
    /// </summary>
    public const int SATCHEL_STEPS_PER_KIND = 30;
    /// <summary>
    /// The Expansions table repeats these ids as literals (29810, 29811), and MinionExpansions
    /// looks up the bag row through BAG_EXPANSION_ITEM. Changing either constant without changing
    /// the table makes ExpansionIndex return -1.
    /// </summary>
    public const int BAG_EXPANSION_ITEM = 29810;
    public const int BANK_EXPANSION_ITEM = 29811;
    /// <summary>
    /// The upper bound ExpansionSlots applies, whatever room the road limit leaves.
    /// </summary>
    public const int EXPANSION_SLOTS = 10;
    public const int AWAKENING_EXPANSION_ITEM = 29812;
    public const int MINION_BANK_EXPANSION_ITEM = 29813;
    public const string MINION_BANK_EXPANSION_RETIRED_FLAG = "minion_bank_expansion_retired_v1";
    public const int MINION_CAGE_ITEM = 29814;
    public const int MINION_CAGED_ITEM = 29815;
    public const int MINION_CAGE_LEVEL = 30;
    public const string COOKING_FLAG = "cooking_v1";
    public const int WORK_MEAL_ITEM = 29816;
    public const string MEAL_FLAG = "cooking_meals";

    /// <summary>
    /// Filled by Awake and searched by FetchCraftingRecipe_by_ID. The Set* toggles change the
    /// recipe objects stored here in place, so anyone holding one of these objects sees the change.
    /// </summary>
    public List<craftingRecipe> craftingRecipes_list = new List<craftingRecipe>();

    /// <summary>Mining constants for every grade, looked up by smelt recipe id.
    /// Columns: the server's suffix, the ore, the bar, the level, then the mining
    /// and the smelting XP.</summary>
    public static readonly IReadOnlyList<(string Suffix, material.material_translation Ore, material.material_translation Bar,
                                          int Level, int MiningXp, int SmeltFlatXp)> MiningGrades =
    System.Array.AsReadOnly(new[]
    {
        ("39_starting_zone", material.material_translation.t_ore, material.material_translation.b_bar,
            1, 2, 11),
        ("18_harbour", material.material_translation.i_ore, material.material_translation.s_ingot,
            2, 3, 26),
        ("7_S1", material.material_translation.tita_ore, material.material_translation.tita_sbar,
            8, 4, 37),
        ("6_newbie_cave", material.material_translation.copper_ore, material.material_translation.c_ingot,
            10, 5, 44),
        ("9_windmill", material.material_translation.chromium_ore, material.material_translation.c_bar,
            12, 7, 55),
        ("3_cave_passage", material.material_translation.gold_nugg, material.material_translation.gold_ingot,
            14, 8, 66),
        ("2_big_laby_cave", material.material_translation.granite_rock, material.material_translation.ancsto_block,
            16, 10, 80),
        ("5_desert_dungeon", material.material_translation.manganese_ore, material.material_translation.mangan_ingot,
            18, 12, 99),
        ("19_obs", material.material_translation.silver_ore, material.material_translation.silver_bar,
            20, 15, 121),
        ("8_snow_labyrinth_novendors", material.material_translation.cobalt_ore, material.material_translation.cobalt_bar,
            22, 18, 146),
        ("21_v2_new_rynthia", material.material_translation.andes_rock, material.material_translation.bronz_ing,
            24, 24, 194),
        ("22_v2_new_rynth_cave1", material.material_translation.anc_ore, material.material_translation.bism_ingot,
            28, 44, 332),
        ("23_v2_new_rynth_cave2", material.material_translation.runite_ore, material.material_translation.runite_sbar,
            36, 123, 866),
        ("24_v2_new_rynth_cave3", material.material_translation.m_ore, material.material_translation.m_cube,
            48, 510, 3391),
        ("volcano_open_world", material.material_translation.drag_ore, material.material_translation.magm_drag,
            64, 1752, 12762),
        ("cemetery_open_world", material.material_translation.turq_ore, material.material_translation.antimo_ingo,
            74, 4717, 34347),
        ("abyss_open_world", material.material_translation.lalaz_ore, material.material_translation.palladium_ing,
            84, 18020, 119804),
    });

    // The older smelting XP, indexed by grade.
    private static readonly int[] LegacySmeltingXp =
    {
        5, 15, 20, 25, 30, 41, 51, 61, 71, 86, 117, 203, 528, 2068, 7753, 20875, 73105,
    };

    /// <summary>Smelting XP for a grade: the current table for round 3, the legacy one otherwise.</summary>
    public static int SmeltingXpForClient(int grade, bool round3)
    {
        // Both tables are indexed by the same grade, so they must stay the same length (17 rows
        // each). Nothing checks the range; a grade outside 0..16 throws. Example: grade 2 gives 37
        // when round3 is true and 20 from the legacy table.
        return round3 ? MiningGrades[grade].SmeltFlatXp : LegacySmeltingXp[grade];
    }

    // The ore, plus one t_ore unless the ore is t_ore itself.
    public static Dictionary<material.material_translation, int> SmeltingIngredients(
        material.material_translation ore)
    {
        // The ore always goes in first. Example: copper_ore gives {copper_ore: 1, t_ore: 1}, while
        // t_ore alone gives {t_ore: 1}.
        var ingredients = new Dictionary<material.material_translation, int> { { ore, 1 } };
        // Without this check, smelting t_ore would call Add with a key that is already present,
        // and Dictionary.Add throws on a duplicate key.
        if (ore != material.material_translation.t_ore)
            ingredients.Add(material.material_translation.t_ore, 1);
        return ingredients;
    }

    /// <summary>
    /// Builds one metalwork recipe per MiningGrades row, with id SMELT_RECIPE_ID + g, the grade's
    /// level as the required level, and the bar as output. Example: grade 3 becomes recipe 9103,
    /// using copper_ore plus t_ore, needing level 10 and producing c_ingot.
    /// </summary>
    private static IReadOnlyList<craftingRecipe> BuildSmeltRecipes()
    {
        var recipes = new List<craftingRecipe>();
        for (int g = 0; g < MiningGrades.Count; g++)
            recipes.Add(new craftingRecipe(SMELT_RECIPE_ID + g,
                SmeltingIngredients(MiningGrades[g].Ore), 0, 0,
                profession.metalwork, MiningGrades[g].Level, MiningGrades[g].Bar, 0));
        // Returned as a read-only wrapper, so callers cannot add or remove smelt recipes.
        return recipes.AsReadOnly();
    }

    /// <summary>
    /// Static field initializers run in textual order. This line must stay below MiningGrades, or
    /// BuildSmeltRecipes would read a table that has not been assigned yet. These recipe objects
    /// are separate from craftingRecipes_list.
    /// </summary>
    public static readonly IReadOnlyList<craftingRecipe> SmeltRecipes = BuildSmeltRecipes();

    /// <summary>Grade index for a smelt recipe id, -1 if it isn't one.</summary>
    public static int SmeltGrade(int recipeId) =>
        recipeId >= SMELT_RECIPE_ID && recipeId < SMELT_RECIPE_ID + MiningGrades.Count
            ? recipeId - SMELT_RECIPE_ID : -1;

    /// <summary>Tailoring grades: suffix, fibre, cloth, level and the two XP values.</summary>
    public static readonly IReadOnlyList<(string Suffix, material.material_translation Fibre, material.material_translation Cloth,
                                          int Level, int MiningXp, int WeaveXp)> TailoringGrades =
    System.Array.AsReadOnly(new[]
    {
        ("7_S1",    material.material_translation.flax_fibre,    material.material_translation.linen_cloth,    1,  7,  9),
        ("6_newbie_cave", material.material_translation.hemp_fibre, material.material_translation.hemp_cloth,   10,  8, 17),
        ("9_windmill", material.material_translation.nettle_fibre,material.material_translation.nettle_cloth,  12, 10, 21),
        ("3_cave_passage", material.material_translation.jute_fibre,material.material_translation.jute_cloth,   14, 12, 26),
        ("2_big_laby_cave", material.material_translation.ramie_fibre,material.material_translation.ramie_cloth,16, 15, 31),
        ("5_desert_dungeon", material.material_translation.agave_fibre,material.material_translation.agave_cloth,18, 18, 38),
        ("19_obs",  material.material_translation.cotton_fibre,  material.material_translation.cotton_cloth,  20, 22, 47),
        ("8_snow_labyrinth_novendors", material.material_translation.frost_fibre, material.material_translation.frost_cloth, 22, 27, 57),
        ("21_v2_new_rynthia", material.material_translation.silkgrass_fibre, material.material_translation.silkgrass_cloth, 24, 37, 76),
        ("22_v2_new_rynth_cave1", material.material_translation.glimmer_fibre, material.material_translation.glimmer_cloth, 28, 68, 130),
        ("23_v2_new_rynth_cave2", material.material_translation.shadow_fibre, material.material_translation.shadow_cloth, 36, 188, 340),
        ("24_v2_new_rynth_cave3", material.material_translation.star_fibre, material.material_translation.star_cloth, 48, 787, 1334),
        ("volcano_open_world", material.material_translation.ember_fibre, material.material_translation.ember_cloth, 64, 2680, 4998),
        ("cemetery_open_world", material.material_translation.grave_fibre, material.material_translation.grave_cloth, 74, 7214, 13453),
        ("abyss_open_world", material.material_translation.void_fibre, material.material_translation.void_cloth, 84, 27804, 47105),
    });

    /// <summary>Grade index for a weaving recipe id, -1 if it isn't one.</summary>
    public static int WeaveGrade(int recipeId) =>
        recipeId >= WEAVE_RECIPE_ID && recipeId < WEAVE_RECIPE_ID + TailoringGrades.Count
            ? recipeId - WEAVE_RECIPE_ID : -1;

    // Satchels — item FIRST_SATCHEL_ITEM + index: kind, limit, level, cloth and ore costs.
    public const int FIRST_SATCHEL_ITEM = 29830;
    /// <summary>
    /// Fifteen rows, three per kind 0 to 4, each with limits 30, 60 and 90. The row index is the
    /// item id minus FIRST_SATCHEL_ITEM (29830 to 29844), so inserting a row shifts the item id of
    /// every row after it.
    /// </summary>
    public static readonly IReadOnlyList<(int Kind, int Limit, int CapacityLevel, material.material_translation Cloth, int ClothAmount,
                                          material.material_translation Ore, int OreAmount)> Satchels =
        System.Array.AsReadOnly(new[]
        {
            (0,  30,  1, material.material_translation.linen_cloth,     19, material.material_translation.tita_ore,      55),
            (0,  60, 11, material.material_translation.hemp_cloth,      37, material.material_translation.copper_ore,    110),
            (0,  90, 21, material.material_translation.hemp_cloth,      55, material.material_translation.copper_ore,    164),
            (1,  30, 12, material.material_translation.nettle_cloth,    19, material.material_translation.chromium_ore,  55),
            (1,  60, 22, material.material_translation.ramie_cloth,     37, material.material_translation.granite_rock,  110),
            (1,  90, 32, material.material_translation.agave_cloth,     55, material.material_translation.manganese_ore, 164),
            (2,  30, 20, material.material_translation.cotton_cloth,    19, material.material_translation.silver_ore,    55),
            (2,  60, 30, material.material_translation.silkgrass_cloth, 37, material.material_translation.andes_rock,    110),
            (2,  90, 40, material.material_translation.glimmer_cloth,   55, material.material_translation.anc_ore,        164),
            (3,  30, 36, material.material_translation.shadow_cloth,    19, material.material_translation.runite_ore,    55),
            (3,  60, 48, material.material_translation.star_cloth,      37, material.material_translation.m_ore,         110),
            (3,  90, 56, material.material_translation.star_cloth,      55, material.material_translation.m_ore,         164),
            (4,  30, 64, material.material_translation.ember_cloth,     19, material.material_translation.drag_ore,      55),
            (4,  60, 74, material.material_translation.grave_cloth,     37, material.material_translation.turq_ore,      110),
            (4,  90, 84, material.material_translation.void_cloth,      55, material.material_translation.lalaz_ore,     164),
        });

    // Expansion items (29810 bag, 29811 bank): level, price, size and materials.
    public static readonly IReadOnlyList<(int Item, bool Rynthia, int Level, int Price, int Size,
                                          IReadOnlyDictionary<material.material_translation, int> Materials)> Expansions =
        System.Array.AsReadOnly(new (int Item, bool Rynthia, int Level, int Price, int Size,
                                     IReadOnlyDictionary<material.material_translation, int> Materials)[]
        {
            (29810, true,  30, 15500, 60,
             new Dictionary<material.material_translation, int>
             {
                 { material.material_translation.cotton_cloth, 146 }, { material.material_translation.frost_cloth, 146 },
                 { material.material_translation.fire_lily,    172 }, { material.material_translation.silver_bar,  181 },
                 { material.material_translation.cobalt_bar,    181 },
             }),
            (29811, false, 20, 7500,  80,
             new Dictionary<material.material_translation, int>
             {
                 { material.material_translation.nettle_cloth, 146 }, { material.material_translation.jute_cloth,  146 },
                 { material.material_translation.yarrow,       172 }, { material.material_translation.c_bar,        181 },
                 { material.material_translation.gold_ingot,   181 },
             }),
        });

    /// <summary>The awakening expansion (29812), priced on its own and built from the
    /// bag expansion's materials.</summary>
    public static readonly IReadOnlyList<(int Item, bool Rynthia, int Level, int Price,
                                          IReadOnlyDictionary<material.material_translation, int> Materials)> MinionExpansions =
        System.Array.AsReadOnly(new[]
        {
            (29812, false, 30, 155000, Expansions[ExpansionIndex(BAG_EXPANSION_ITEM)].Materials),
        });

    /// <summary>
    /// The cage recipe costs three s_ingot.
    /// </summary>
    public static readonly IReadOnlyDictionary<material.material_translation, int> MINION_CAGE_COST =
        new Dictionary<material.material_translation, int> { { material.material_translation.s_ingot, 3 } };

    /// <summary>
    /// Maps by offset rather than by searching: 29830 gives 0, 29844 gives 14, and 29845 gives -1.
    /// </summary>
    public static int SatchelIndex(int itemId) =>
        itemId >= FIRST_SATCHEL_ITEM && itemId < FIRST_SATCHEL_ITEM + Satchels.Count
            ? itemId - FIRST_SATCHEL_ITEM : -1;

    /// <summary>
    /// Linear search on the Item column; returns the first matching index, or -1.
    /// </summary>
    public static int MinionExpansionIndex(int itemId)
    {
        for (int i = 0; i < MinionExpansions.Count; i++)
            if (MinionExpansions[i].Item == itemId) return i;
        return -1;
    }

    /// <summary>
    /// Linear search on the Item column. The MinionExpansions initializer calls this while the
    /// class is being initialized, so Expansions must be declared above MinionExpansions. Otherwise
    /// this would read a table that has not been assigned yet, and a -1 result would make the
    /// indexer throw.
    /// </summary>
    public static int ExpansionIndex(int itemId)
    {
        for (int i = 0; i < Expansions.Count; i++)
            if (Expansions[i].Item == itemId) return i;
        return -1;
    }

    /// <summary>Bag slots the road still allows, at most EXPANSION_SLOTS and never below zero.</summary>
    public static int ExpansionSlots(int size, int roadLimit) => System.Math.Max(0, System.Math.Min(EXPANSION_SLOTS, roadLimit - size));

    /// <summary>
    /// CookingProduct reads this tuple by position (Item2 to Item6), so reordering its fields
    /// silently changes the cooking row it returns.
    /// </summary>
    public static readonly (int Item, int Level, material.material_translation Protein, int ProteinAmount,
                            material.material_translation Herb, int HerbAmount) WorkMeal =
        (29816, 30, material.material_translation.stock_rynthia_town, 3, material.material_translation.mountain_arnica, 1);

    public const int DRAUGHT_RECIPE_ID = 9400;
    public const int DRAUGHT_ASH = 1;

    /// <summary>
    /// IsHerbOf compares these values as integers (Grey 0 to Orange 4), so reordering the enum
    /// changes which herbs match which colour.
    /// </summary>
    public enum StockColour { Grey, Green, Blue, Purple, Orange }

    /// <summary>
    /// Fourteen stock rows. IsStockOf scans this table and stops at the first row whose Material
    /// matches, so each material should appear once.
    /// </summary>
    private static readonly IReadOnlyList<(string Name, material.material_translation Material, int Limit, int XP, StockColour Colour)>
        _stockRecipes = System.Array.AsReadOnly(new[]
    {
        ("Harbour Fields", material.material_translation.stock_harbour_fields,  1,  21,   StockColour.Grey),
        ("East Rookie",    material.material_translation.stock_east_rookie,     2,  24,   StockColour.Grey),
        ("West Trail",     material.material_translation.stock_west_trail,      8,  33,   StockColour.Grey),
        ("West Shore",     material.material_translation.stock_west_shore,    12,  41,   StockColour.Green),
        ("East Hell",      material.material_translation.stock_east_hell,     14,  51,   StockColour.Green),
        ("Desert",         material.material_translation.stock_desert,        18,  62,   StockColour.Green),
        ("East Crypt",     material.material_translation.stock_east_crypt,    20,  71,   StockColour.Blue),
        ("East High",      material.material_translation.stock_east_high,     22,  73,   StockColour.Blue),
        ("Rynthia Town",   material.material_translation.stock_rynthia_town,  24, 125,   StockColour.Blue),
        ("Rynthia South",  material.material_translation.stock_rynthia_south, 36, 293,   StockColour.Purple),
        ("Rynthia Peak",   material.material_translation.stock_rynthia_peak,  48, 732,   StockColour.Purple),
        ("Volcano",        material.material_translation.stock_volcano,       64, 1712,  StockColour.Orange),
        ("Cemetery",       material.material_translation.stock_cemetery,      74, 3745,  StockColour.Orange),
        ("Abyss",          material.material_translation.stock_abyss,         84, 10572, StockColour.Orange),
    });

    /// <summary>
    /// One draught row per StockColour, listed in enum order.
    /// </summary>
    private static readonly IReadOnlyList<(StockColour Colour, material.material_translation Material, int Level, int XP, int Rate)>
        _draughtRecipes = System.Array.AsReadOnly(new[]
    {
        (StockColour.Grey,   material.material_translation.soul_draught_grey,   1, 105, 100),
        (StockColour.Green,  material.material_translation.soul_draught_green, 12, 205, 250),
        (StockColour.Blue,   material.material_translation.soul_draught_blue,  20, 355, 500),
        (StockColour.Purple, material.material_translation.soul_draught_purple, 36, 1465, 1000),
        (StockColour.Orange, material.material_translation.soul_draught_orange, 64, 8560, 2000),
    });

    /// <summary>
    /// The two item ids here match WAKE_TREAT_ITEM and TRAINING_TREAT_ITEM below. The last column
    /// is the amount of soul_ash that CookingProduct reports.
    /// </summary>
    private static readonly IReadOnlyList<(int Item, int Level, material.material_translation Material, int Amount, int Ash)> _treatRecipes =
        System.Array.AsReadOnly(new[]
    {
        (29818, 40, material.material_translation.stock_rynthia_south, 3, 1),
        (29819, 50, material.material_translation.stock_rynthia_peak,  4, 2),
    });

    /// <summary>
    /// When enabled is false, this returns an empty array rather than null, so callers can iterate
    /// the result without checking.
    /// </summary>
    public static IReadOnlyList<(int Item, int Level, material.material_translation Material, int Amount, int Ash)
        > TreatRecipes(bool enabled) => enabled ? _treatRecipes : System.Array.Empty<(int, int, material.material_translation, int, int)>();

    /// <summary>
    /// Equal to the Item literals in _treatRecipes. TreatIndex finds rows by those literals, so
    /// both places must change together.
    /// </summary>
    public const int WAKE_TREAT_ITEM = 29818;
    public const int TRAINING_TREAT_ITEM = 29819;
    public const int TREAT_MIN_CLIENT_BUILD = 400298;
    public const string TREAT_FLAG = "cooking_treats";
    public const float WAKE_TREAT_HITS_SHARE = 0.5f;
    public const float TRAINING_TREAT_BONUS = 0.25f;
    public const float TRAINING_TREAT_SECONDS = 1800f;

    /// <summary>Index in _treatRecipes by output item, -1 if it isn't one.</summary>
    public static int TreatIndex(int itemId)
    {
        for (int i = 0; i < _treatRecipes.Count; i++)
            if (_treatRecipes[i].Item == itemId) return i;
        return -1;
    }

    /// <summary>The success chance raised by the meal bonus, capped at the lower of max
    /// and 99%, and never below the chance itself.</summary>
    public static double WorkMealChance(double chance, double max)
    {
        // A chance of zero or below comes back unchanged, so the meal cannot make an impossible
        // craft possible.
        if (chance <= 0) return chance;
        // The result never exceeds 99%, even when the caller's max is higher.
        double maxValue = System.Math.Min(max, 0.99);
        // Examples: chance 0.6 with max 0.95 gives 0.63. Chance 0.94 gives min(0.95, 0.97) = 0.95.
        // Chance 0.97 gives max(0.97, 0.95) = 0.97, because the outer Max keeps a chance already
        // above the cap.
        return System.Math.Max(chance, System.Math.Min(maxValue, chance + WORK_MEAL_BONUS));
    }

    /// <summary>
    /// Declared below WorkMealChance but still usable there, because a const is fixed when the code
    /// compiles rather than by initialization order.
    /// </summary>
    public const double WORK_MEAL_BONUS = 0.03;
    public const int WORK_MEAL_SECONDS = 1800;

    /// <summary>The cooking row for the meal or a treat: level, main ingredient and amount,
    /// second ingredient and amount (soul ash for the treats).</summary>
    public static bool CookingProduct(int itemId, bool enabled,
        out (int Level, material.material_translation Protein, int Amount,
            material.material_translation Herb, int HerbAmount) row)
    {
        // The out value is default on every false return, so callers must check the returned bool
        // before reading row.
        row = default;
        // When the switch is off, even valid item ids return false.
        if (!enabled) return false;
        if (itemId == WORK_MEAL_ITEM)
        {
            // Copies WorkMeal by position: level 30, three stock_rynthia_town and one
            // mountain_arnica.
            row = (WorkMeal.Item2, WorkMeal.Item3, WorkMeal.Item4, WorkMeal.Item5, WorkMeal.Item6);
            return true;
        }

        // Any item that is neither the meal nor a listed treat ends here with -1 and returns
        // false.
        int t = TreatIndex(itemId);
        if (t < 0) return false;
        var treat = _treatRecipes[t];
        // Treats always use soul_ash as the second ingredient. Example: 29819 gives (50,
        // stock_rynthia_peak, 4, soul_ash, 2).
        row = (treat.Level, treat.Material, treat.Amount, material.material_translation.soul_ash, treat.Ash);
        return true;
    }

    // Recipes that take one bar while the recipe-bars switch is on.
    public static readonly IReadOnlyList<(int Recipe, material.material_translation Bar)> RecipeBars =
        System.Array.AsReadOnly(new[]
    {
        (9001, material.material_translation.b_bar),      (9002, material.material_translation.s_ingot),
        (9003, material.material_translation.tita_sbar), (9004, material.material_translation.bism_ingot),
        (2200, material.material_translation.b_bar),      (2210, material.material_translation.b_bar),
    });

    // Metalwork levels the hook recipes need while hook smithing is on.
    public static readonly IReadOnlyList<(int Recipe, int Level)> HookSmithingLevels =
        System.Array.AsReadOnly(new[]
    {
        (9001, 1), (9002, 2), (9003, 8), (9004, 28),
    });

    /// <summary>
    /// Adds or removes the bar ingredient on each recipe in RecipeBars, changing the recipe objects
    /// stored in craftingRecipes_list. A recipe that is not in the list is skipped, so a call
    /// before Awake changes nothing and returns false.
    /// </summary>
    public bool SetRecipeBars(bool on)
    {
        bool changed = false;
        foreach (var (recipeId, bar) in RecipeBars)
        {
            craftingRecipe recipe = FetchCraftingRecipe_by_ID(recipeId);
            if (recipe == null) continue;
            // Turning the switch off removes the bar's entry whatever its amount. changed becomes
            // true only when Remove actually found the key.
            if (!on)
            {
                changed |= recipe.materials_required.Remove(bar);
            }
            else if (!recipe.materials_required.TryGetValue(bar, out int amount) || amount != 1)
            {
                // Turning it on writes an amount of 1 only when the bar is absent or set to a
                // different amount. That keeps repeated calls from reporting a change.
                recipe.materials_required[bar] = 1;
                changed = true;
            }
        }
        // True when at least one recipe was modified, so repeating a call with the same argument
        // returns false.
        return changed;
    }

    // The two temper essence recipes.
    public static bool IsEssenceRecipe(int recipeId) => recipeId == 2200 || recipeId == 2210;

    /// <summary>
    /// Turning it on gives hook recipes 9001 to 9004 the metalwork profession and the levels in
    /// HookSmithingLevels. Turning it off resets them to profession.none and level 0. Recipes not
    /// in the list are skipped.
    /// </summary>
    public bool SetHookSmithing(bool on)
    {
        bool changed = false;
        profession required = on ? profession.metalwork : profession.none;
        foreach (var (recipeId, level) in HookSmithingLevels)
        {
            craftingRecipe recipe = FetchCraftingRecipe_by_ID(recipeId);
            int requiredLevel = on ? level : 0;
            // A recipe is written, and changed is set, only when its profession or level differs
            // from the target.
            if (recipe != null && (recipe.profession_required != required || recipe.profession_level_required != requiredLevel))
            {
                recipe.profession_required = required;
                recipe.profession_level_required = requiredLevel;
                changed = true;
            }
        }
        return changed;
    }

    /// <summary>
    /// Same pattern as SetHookSmithing for recipes 2200 and 2210: alchemy at level 48 when on, and
    /// none at 0 when off.
    /// </summary>
    public bool SetEssenceAlchemy(bool on)
    {
        bool changed = false;
        profession required = on ? profession.alchemy : profession.none;
        int requiredLevel = on ? ESSENCE_ALCHEMY_LEVEL : 0;
        // Scans the whole list instead of fetching by id, so every entry whose id passes
        // IsEssenceRecipe is updated, including any repeated id.
        foreach (craftingRecipe recipe in craftingRecipes_list)
        {
            if (!IsEssenceRecipe(recipe.ID)) continue;
            if (recipe.profession_required != required || recipe.profession_level_required != requiredLevel)
            {
                recipe.profession_required = required;
                recipe.profession_level_required = requiredLevel;
                changed = true;
            }
        }
        return changed;
    }

    /// <summary>
    /// Inclusive ranges covering six ids: 3300 to 3302 and 3350 to 3352.
    /// </summary>
    public static bool IsRetiredJewel(int itemID) =>
        (itemID >= 3300 && itemID <= 3302) || (itemID >= 3350 && itemID <= 3352);

    public const string RECIPE_BARS_FLAG = "recipe_bars_v1";
    public const string CRAFT_PRICE_FLAG = "craft_price_v1";
    public const string ESSENCE_ALCHEMY_FLAG = "essence_alchemy_v1";

    // Minimum client build per feature.
    public const int MEAL_MIN_CLIENT_BUILD = 400299;
    public const int TAILORING_MIN_CLIENT_BUILD = 400292;

    public const int ESSENCE_ALCHEMY_LEVEL = 48;
    public const string HOOKS_FORGE_FLAG = "hooks_forge_v1";

    public const int STOCK_RECIPE_ID = 9200;
    public const int STOCK_COST = 2;
    public const int STOCK_SECONDS = 5;
    public const int STOCK_LIMIT = 200;

    /// <summary>
    /// When disabled, returns an empty array; IsStockOf below reads _stockRecipes directly and
    /// ignores this switch.
    /// </summary>
    public static IReadOnlyList<(string Name, material.material_translation Material, int Limit, int XP, StockColour Colour)
        > StockRecipes(bool enabled) => enabled ? _stockRecipes : System.Array.Empty<(string, material.material_translation, int, int, StockColour)>();

    public static IReadOnlyList<(StockColour Colour, material.material_translation Material, int Level, int XP, int Rate)
        > DraughtRecipes(bool enabled) => enabled ? _draughtRecipes : System.Array.Empty<(StockColour, material.material_translation, int, int, int)>();

    // The colour ladders — the one source for every client resolver.
    public static bool IsStockOf(material.material_translation stock, StockColour colour)
    {
        // A material that is not in the table returns false for every colour. For a listed
        // material, the first matching row decides the result.
        foreach (var entry in _stockRecipes)
            if (entry.Material == stock) return entry.Colour == colour;
        return false;
    }

    public static bool IsHerbOf(material.material_translation herb, StockColour colour)
    {
        // A herb that is not listed in AlchemyRules.Herbs returns false. For a listed herb, the
        // check compares the numeric value from MaterialCaps.Group with the StockColour's numeric
        // value.
        foreach (var h in AlchemyRules.Herbs)
            if (h.Item == herb) return (int)MaterialCaps.Group(herb) == (int)colour;
        return false;
    }

    /// <summary>
    /// Unity calls Awake when the component loads. Each call appends recipes to the list without
    /// clearing it, and FetchCraftingRecipe_by_ID returns the first match for an id.
    /// </summary>
    private void Awake()
    {
        // Recipes 2200 and 2210 both produce temper_essence and start with profession.none at
        // level 0. SetEssenceAlchemy later changes those two fields.
        craftingRecipes_list.Add(new craftingRecipe(2200, new Dictionary<material.material_translation, int>
        {
            { material.material_translation.bloody_ribcage, 4 }, { material.material_translation.costal_cartilage, 3 },
            { material.material_translation.rynthia_amulet, 3 }, { material.material_translation.e_stone, 2 },
            { material.material_translation.h_stone, 1 }, { material.material_translation.temper_catalyst, 1 },
        }, 0, 100, profession.none, 0, material.material_translation.temper_essence, 2));
        craftingRecipes_list.Add(new craftingRecipe(2210, new Dictionary<material.material_translation, int>
        {
            { material.material_translation.temper_residue, 25 },
        }, 0, 0, profession.none, 0, material.material_translation.temper_essence, 2));

        // The four lure recipes 9001 to 9004 are built by CreateLureRecipe. Their ids are the ones
        // that RecipeBars and HookSmithingLevels refer to.
        craftingRecipes_list.Add(craftingRecipe.CreateLureRecipe(9001, new Dictionary<material.material_translation, int>
        {
            { material.material_translation.slime_core, 25 }, { material.material_translation.honey, 20 },
            { material.material_translation.snake_egg, 18 },
        }, 1000, 5, 1, 11, 10));
        craftingRecipes_list.Add(craftingRecipe.CreateLureRecipe(9002, new Dictionary<material.material_translation, int>
        {
            { material.material_translation.s_water, 35 }, { material.material_translation.crys_ball, 30 },
            { material.material_translation.shr_skull, 38 }, { material.material_translation.grn_mush, 35 },
        }, 5000, 30, 2, 11, 10));
        craftingRecipes_list.Add(craftingRecipe.CreateLureRecipe(9003, new Dictionary<material.material_translation, int>
        {
            { material.material_translation.sco_tail, 35 }, { material.material_translation.enc_sand, 40 },
            { material.material_translation.g_tooth, 35 }, { material.material_translation.g_horn, 35 },
            { material.material_translation.fire_orb, 40 },
        }, 15000, 55, 3, 11, 10));
        craftingRecipes_list.Add(craftingRecipe.CreateLureRecipe(9004, new Dictionary<material.material_translation, int>
        {
            { material.material_translation.mag_eyeball, 50 }, { material.material_translation.eyeball, 40 },
            { material.material_translation.i_bracelet, 45 }, { material.material_translation.pur_cape, 50 },
        }, 50000, 90, 4, 11, 10));

        // Creates one recipe for each material box that MaterialBoxes.IsCraftable accepts. The
        // box's item id serves as both the recipe id and the output.
        foreach (var (boxItem, boxMaterial, boxAmount) in MaterialBoxes.All)
        {
            if (!MaterialBoxes.IsCraftable(boxMaterial)) continue;
            // The single ingredient is the box's material in the amount the MaterialBoxes.All
            // entry gives.
            craftingRecipes_list.Add(new craftingRecipe(boxItem,
                new Dictionary<material.material_translation, int> { { boxMaterial, boxAmount } },
                0, 0, profession.none, 0, boxItem, 12));
        }
    }

    /// <summary>
    /// Linear search that returns the first recipe with a matching ID, or null when none matches.
    /// Callers in this class skip null results.
    /// </summary>
    public craftingRecipe FetchCraftingRecipe_by_ID(int recipe_id)
    {
        for (int i = 0; i < craftingRecipes_list.Count; i++)
            if (craftingRecipes_list[i].ID == recipe_id) return craftingRecipes_list[i];
        return null;
    }
}
