/*
 * Takes a snapshot of one player's crafting state and answers the crafting screen's questions
 * about recipes from it. The state covers feature flags, held materials, profession levels and XP,
 * gold and free bag slots. From it the code decides which rows show, what each row costs, why it
 * can't be made and what success chance and XP to display. ReadRecipeAvailability fills only flags
 * and materials, and Read adds levels, gold and slots, then calls SelectDraughtIngredients, which
 * must run before draught costs are asked for. Extra recipe rows for the loom, weaving, broth,
 * draughts, treats and the meal are built once as static lists in fixed ID ranges, and the Is…
 * predicates test those ranges. The Same… methods, the visibility masks and Key let a caller
 * compare two snapshots.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Assets.SimpleLocalization;
using UnityEngine;

public sealed partial class CraftingData
{
    /// <summary>
    /// Loom rows fall into these steps. LoomStep returns one of the first four values, or -1 for an
    /// ID outside the loom, and LoomSteps is the number of steps.
    /// </summary>
    public const int ClothStep = 0;
    public const int SatchelsStep = 1;
    public const int BundlesStep = 2;
    public const int RoomStep = 3;
    public const int LoomSteps = 4;
    /// <summary>
    /// Satchel progress for each track, copied from the player in ReadLoom and clamped to 0..90.
    /// LoomSummary indexes it by a satchel recipe's Item1 and SameLoomRecipes compares it element
    /// by element. Entries the player's array doesn't reach stay 0.
    /// </summary>
    private readonly int[] satchelSteps = new int[5];
    /// <summary>
    /// These six flags are written together by ReadLoom, and LoomFlagsMatch checks them against the
    /// same feature names.
    /// </summary>
    public bool LoomOrders;
    public bool LoomSatchels;
    public bool LoomBundles;
    public bool LoomRoom;
    public bool LoomMinionRoom;
    public bool MinionBankExpansionRetired;
    /// <summary>
    /// The regular expansion entry for the bank expansion item. The separate minion-bank loom row
    /// borrows its level (Item3), material costs (Item6) and gold fee (Item4).
    /// </summary>
    internal static readonly (int, bool, int, int, int, IReadOnlyDictionary<material.material_translation, int>) LegacyMinionBankRecipe =
        craftingRecipesDatabase.Expansions[craftingRecipesDatabase.ExpansionIndex(craftingRecipesDatabase.BANK_EXPANSION_ITEM)];
    /// <summary>
    /// Rows are appended in a fixed order: satchels, bundles, expansions, minion expansions and
    /// then the single minion-bank row. Satchel IDs are 29830 plus their position, so the third
    /// satchel is 29832, and each costs its two listed materials. Bundle rows get no fixed costs,
    /// because Requirements works them out per snapshot through BundleCosts.
    /// </summary>
    public static readonly IReadOnlyList<craftingRecipe> LoomRows = craftingRecipesDatabase.Satchels
        .Select((r, i) => LoomRow(29830 + i, r.Item3, new Dictionary<material.material_translation, int> { [r.Item4] = r.Item5, [r.Item6] = r.Item7 }))
        .Concat(MaterialBoxes.Bundles.Select(m => LoomRow(MaterialBoxes.BundleItemId(m), MaterialBoxes.PackLevel(MaterialCaps.Group(m)), null)))
        .Concat(craftingRecipesDatabase.Expansions.Select(r => LoomRow(r.Item1, r.Item3, r.Item6)))
        .Concat(craftingRecipesDatabase.MinionExpansions.Select(r => LoomRow(r.Item1, r.Item3, r.Item5)))
        .Append(LoomRow(craftingRecipesDatabase.MINION_BANK_EXPANSION_ITEM, LegacyMinionBankRecipe.Item3, LegacyMinionBankRecipe.Item6)).ToArray();
    /// <summary>
    /// Hero level. RecipeProblem compares it with player_level_required.
    /// </summary>
    public int Level;
    public int FreeSlots;
    public bool InfusionsEnabled;
    public bool SmeltOn;
    public bool MiningRound3On;
    public bool TailoringOn;
    public bool WorldCraftOn;
    /// <summary>
    /// The nullable levels stay null when Read finds no professions object. Most checks then treat
    /// a null level as 0 through GetValueOrDefault.
    /// </summary>
    public int? TailoringLevel;
    public long TailoringXp;
    public bool RecipeBarsOn;
    public int? MiningLevel;
    public int? SmithingLevel;
    public int? CookingLevel;
    public bool CookingOn;
    public bool CookBatchOn;
    public bool CraftOrderAmountOn;
    public bool MealRunning;
    public bool TreatsOn;
    public bool MealsOn;
    public bool StationsOn;
    public bool EssenceAtTable;
    public bool BoxesGone;
    public bool HooksAtForge;
    public int? AlchemyLevel;
    public long CookingXp;
    public long SmithingXp;
    /// <summary>
    /// Tier reached by the player. It feeds ProfessionRules.CappedXp and TierHint.
    /// </summary>
    public int HighestTier;
    public PotionInfusionData InfusionKnowledge;
    /// <summary>
    /// RecipeStats always prints this as the XP figure.
    /// </summary>
    public const int CurrentProfessionXp = 0;
    public const int GuaranteedSuccessPercent = 100;
    /// <summary>
    /// The number of cooking steps. CookingStep returns 0, 1 or 2.
    /// </summary>
    public const int CookingSteps = 3;
    public long Gold;
    /// <summary>
    /// The item ID doubles as the crafted result, and the profession is always tailoring. The costs
    /// are copied into a new dictionary, and a null argument gives an empty one.
    /// </summary>
    private static craftingRecipe LoomRow(int id, int level, IEnumerable<KeyValuePair<material.material_translation, int>> costs = null)
        => new craftingRecipe
        {
            ID = id,
            ItemID_crafted_result = id,
            profession_required = craftingType.profession.tailoring,
            profession_level_required = level,
            materials_required = costs?.ToDictionary(pair => pair.Key, pair => pair.Value) ?? new Dictionary<material.material_translation, int>()
        };
    /// <summary>
    /// The checks run in order, so an ID is given the first step it matches. Weaving grades come
    /// first and map to ClothStep. Expansions, minion expansions and the minion-bank item all share
    /// RoomStep, and anything else gives -1.
    /// </summary>
    public static int LoomStep(int id)
    {
        if (craftingRecipesDatabase.WeaveGrade(id) >= 0) return ClothStep;
        if (craftingRecipesDatabase.SatchelIndex(id) >= 0) return SatchelsStep;
        if (MaterialBoxes.TryGetBundle(id, out _)) return BundlesStep;
        return craftingRecipesDatabase.ExpansionIndex(id) >= 0
            || craftingRecipesDatabase.MinionExpansionIndex(id) >= 0
            || id == craftingRecipesDatabase.MINION_BANK_EXPANSION_ITEM ? RoomStep : -1;
    }
    /// <summary>
    /// Only steps above ClothStep count, so weaving rows (0) and unknown IDs (-1) are not loom
    /// items.
    /// </summary>
    public static bool IsLoomItem(int id) => LoomStep(id) > ClothStep;
    public static bool IsLoomItem(craftingRecipe recipe) => recipe != null && IsLoomItem(recipe.ID);
    /// <summary>
    /// Any step other than 0, 1 or 2, including -1, is named as the room step.
    /// </summary>
    public static string LoomStepName(int step) => step switch
    {
        ClothStep => Text("loom.cloth", "Cloth"),
        SatchelsStep => Text("loom.satchels", "Satchels"),
        BundlesStep => Text("loom.bundles", "Bundles"),
        _ => Text("loom.room", "Room")
    };
    /// <summary>
    /// LoomOrders gates every loom row. The guarded RoomStep arm comes first, so the minion-bank
    /// item needs LoomMinionRoom and must not be retired. Other minion expansions follow
    /// LoomMinionRoom, regular expansions follow LoomRoom, and cloth and unknown IDs are never
    /// enabled.
    /// </summary>
    private bool LoomItemEnabled(int id)
        => LoomOrders && (LoomStep(id) switch
        {
            SatchelsStep => LoomSatchels,
            BundlesStep => LoomBundles,
            RoomStep when id == craftingRecipesDatabase.MINION_BANK_EXPANSION_ITEM => LoomMinionRoom && !MinionBankExpansionRetired,
            RoomStep => craftingRecipesDatabase.MinionExpansionIndex(id) >= 0 ? LoomMinionRoom : LoomRoom,
            _ => false
        });
    /// <summary>
    /// Bundle rows also need at least ten of the packed material held. Other loom rows depend only
    /// on the flags.
    /// </summary>
    public bool ShowsLoomItem(craftingRecipe r)
        => LoomItemEnabled(r.ID) && (!MaterialBoxes.TryGetBundle(r.ID, out var bundle) || Held(bundle) >= 10);
    /// <summary>
    /// Returns false when there is no previous snapshot. Held materials are not compared here,
    /// because bundle stock is covered by SameBundleRows.
    /// </summary>
    public bool SameLoomRecipes(CraftingData previous)
        => previous != null && LoomOrders == previous.LoomOrders && LoomSatchels == previous.LoomSatchels
        && LoomBundles == previous.LoomBundles && LoomRoom == previous.LoomRoom && LoomMinionRoom == previous.LoomMinionRoom
        && MinionBankExpansionRetired == previous.MinionBankExpansionRetired && satchelSteps.SequenceEqual(previous.satchelSteps);
    // Bundle recipes can appear and disappear together, so the list only needs
    // refreshing when their stock is crossing the ten needed for packing.
    public bool SameBundleRows(CraftingData previous)
        => LoomBundles == previous.LoomBundles && (!LoomBundles || MaterialBoxes.Bundles.All(m => BundleListCount(m) == previous.BundleListCount(m)));
    /// <summary>
    /// Any count under ten maps to 0, so a change from 3 to 7 compares equal. From ten upward the
    /// exact count is compared, so a change from 12 to 13 compares different.
    /// </summary>
    private int BundleListCount(material.material_translation material)
    {
        var held = Held(material);
        return held < 10 ? 0 : held;
    }
    /// <summary>
    /// Returns 0 for a recipe that isn't a bundle.
    /// </summary>
    public int BundleHeld(craftingRecipe recipe)
        => MaterialBoxes.TryGetBundle(recipe.ID, out var material) ? Held(material) : 0;
    /// <summary>
    /// Returns -1 for a recipe that isn't a bundle.
    /// </summary>
    public static int BundleGroup(craftingRecipe recipe)
        => MaterialBoxes.TryGetBundle(recipe.ID, out var material) ? MaterialCaps.Group(material) : -1;
    /// <summary>
    /// When order amounts are on there is no cap. Otherwise a bundle allows up to 10 per order and
    /// every other loom row allows 1.
    /// </summary>
    public int LoomMaxQuantity(craftingRecipe recipe) => CraftOrderAmountOn ? int.MaxValue : MaterialBoxes.TryGetBundle(recipe.ID, out _) ? 10 : 1;
    /// <summary>
    /// Chooses the cloth added to a bundle. It takes the most-held tailoring grade in the packed
    /// material's group, after setting aside ten of the packed material for the bundle itself. For
    /// example, with packed A held at 15 (counted as 5) and B held at 8, B is chosen. Because of
    /// the &lt;= test, a tie keeps the grade that comes first in TailoringGrades. If no grade
    /// shares the group, the packed material itself is returned.
    /// </summary>
    public material.material_translation BundleCloth(material.material_translation packed)
    {
        var group = MaterialCaps.Group(packed);
        var best = packed;
        var bestHeld = int.MinValue;
        foreach (var grade in craftingRecipesDatabase.TailoringGrades)
        {
            if (MaterialCaps.Group(grade.Item3) != group) continue;
            var held = Held(grade.Item3) - (grade.Item3 == packed ? 10 : 0);
            if (held <= bestHeld) continue;
            bestHeld = held;
            best = grade.Item3;
        }
        return best;
    }
    /// <summary>
    /// The iterator is lazy, so each enumeration calls BundleCloth against Materials at that
    /// moment. If the cloth is the packed material, a single cost of 11 is produced; otherwise the
    /// costs are 10 packed plus 1 cloth.
    /// </summary>
    private IEnumerable<KeyValuePair<material.material_translation, int>> BundleCosts(material.material_translation packed)
    {
        var cloth = BundleCloth(packed);
        yield return new KeyValuePair<material.material_translation, int>(packed, 10 + (cloth == packed ? 1 : 0));
        if (cloth != packed) yield return new KeyValuePair<material.material_translation, int>(cloth, 1);
    }
    /// <summary>
    /// The caller must pass a loom room, satchel or bundle row. The final branch reads
    /// MinionExpansions for any ID that is neither the minion-bank item nor a regular expansion.
    /// </summary>
    public string LoomSummary(craftingRecipe r)
    {
        var satchel = craftingRecipesDatabase.SatchelIndex(r.ID);
        if (satchel >= 0)
        {
            // The track is Item1 and the limit is Item2.
            var step = satchelSteps[craftingRecipesDatabase.Satchels[satchel].Item1];
            if (step >= craftingRecipesDatabase.Satchels[satchel].Item2) return Text("loom.satchel.trade", "Past your limit. Make it to trade.");
            // Every step adds 20 slots starting from 200. For example, step 2 with a limit of 5
            // reads "Step 3 of 5 · 240 → 260".
            var slot = 200 + step * 20;
            return string.Format(Text("loom.satchel.step", "Step {0} of {1} · {2} → {3}"), step + 1, craftingRecipesDatabase.Satchels[satchel].Item2, slot, slot + 20);
        }
        if (MaterialBoxes.TryGetBundle(r.ID, out var packed))
            return $"{10} × {Local("material.name." + ((int)packed))} + {1} × {Local("material.name." + ((int)BundleCloth(packed)))}" + " → 1 × " + Name(r);
        var expansion = craftingRecipesDatabase.ExpansionIndex(r.ID);
        var minion = craftingRecipesDatabase.MinionExpansionIndex(r.ID);
        var fee = r.ID == craftingRecipesDatabase.MINION_BANK_EXPANSION_ITEM ? LegacyMinionBankRecipe.Item4
            : expansion >= 0 ? craftingRecipesDatabase.Expansions[expansion].Item4 : craftingRecipesDatabase.MinionExpansions[minion].Item4;
        return string.Format(Text("loom.room.fee.slot", "Costs gold when you use it: {0:N0} per slot"), fee);
    }
    /// <summary>
    /// Expansions whose Item2 is true add bag slots and the rest add bank slots. The minion-bank
    /// item is captioned Minions, and every remaining row falls to the awakening caption.
    /// </summary>
    public static string LoomEffectCaption(craftingRecipe r)
        => craftingRecipesDatabase.SatchelIndex(r.ID) >= 0 ? Text("loom.material.room", "Per material")
        : MaterialBoxes.TryGetBundle(r.ID, out _) ? Text("loom.caption.bundle", "In the Bundle")
        : craftingRecipesDatabase.ExpansionIndex(r.ID) >= 0 ? craftingRecipesDatabase.Expansions[craftingRecipesDatabase.ExpansionIndex(r.ID)].Item2 ? Text("loom.caption.bag", "Bag slots") : Text("loom.caption.bank", "Bank slots")
        : r.ID == craftingRecipesDatabase.MINION_BANK_EXPANSION_ITEM ? Text("loom.caption.minion.bank", "Minions") : Text("loom.caption.awakening", "Awakening slots");
    /// <summary>
    /// Minion expansions add 1 and every other room row adds 10.
    /// </summary>
    public string LoomEffect(craftingRecipe r)
        => craftingRecipesDatabase.SatchelIndex(r.ID) >= 0 ? "+" + 20
        : MaterialBoxes.TryGetBundle(r.ID, out _) ? "×" + 10
        : "+" + (craftingRecipesDatabase.MinionExpansionIndex(r.ID) >= 0 ? 1 : 10);
    /// <summary>
    /// Returns "" when nothing blocks the order. The checks run in order: enabled flags, then the
    /// per-order cap, then the tailoring level, with a null level counted as 0.
    /// </summary>
    private string LoomProblem(craftingRecipe r, int quantity, bool hudNotice) => !LoomItemEnabled(r.ID) ? Text("loom.unavailable", "This recipe is unavailable.")
        : quantity > LoomMaxQuantity(r) ? Maximum(LoomMaxQuantity(r))
        : TailoringLevel.GetValueOrDefault() < r.profession_level_required ? WithTierHint(string.Format(Text("make.needs.level", "Needs level {0}"), r.profession_level_required), r.profession_level_required, hudNotice) : "";
    /// <summary>
    /// This must mirror the expressions in ReadLoom, so that a snapshot can be checked against the
    /// live player without being read again. A null player expects every flag to be false, and
    /// satchels need both satchel_craft_v1 and material_limit_v1.
    /// </summary>
    public bool LoomFlagsMatch(PlayerGeneral player) => LoomOrders == (player?.FeatureOn("loom_orders_v1") ?? false)
        && LoomSatchels == (player?.FeatureOn("satchel_craft_v1") == true && player.FeatureOn("material_limit_v1"))
        && LoomBundles == (player?.FeatureOn("bundles_v1") ?? false) && LoomRoom == (player?.FeatureOn("loom_room_v1") ?? false)
        && LoomMinionRoom == (player?.FeatureOn("loom_minion_room_v1") ?? false)
        && MinionBankExpansionRetired == (player?.FeatureOn("minion_bank_expansion_retired_v1") ?? false);
    /// <summary>
    /// Only indexes present in both arrays are copied, and each is clamped to 0..90, so {-3, 120}
    /// becomes {0, 90}. When the player has no steps array, the current entries are kept.
    /// </summary>
    private void ReadLoom(PlayerGeneral player)
    {
        LoomOrders = player?.FeatureOn("loom_orders_v1") ?? false;
        LoomSatchels = player?.FeatureOn("satchel_craft_v1") == true && player.FeatureOn("material_limit_v1");
        LoomBundles = player?.FeatureOn("bundles_v1") ?? false;
        LoomRoom = player?.FeatureOn("loom_room_v1") ?? false;
        LoomMinionRoom = player?.FeatureOn("loom_minion_room_v1") ?? false;
        MinionBankExpansionRetired = player?.FeatureOn("minion_bank_expansion_retired_v1") ?? false;
        var steps = player?.Professions?.SatchelSteps;
        if (steps == null) return;
        for (var i = 0; i < satchelSteps.Length && i < steps.Length; i++) satchelSteps[i] = Math.Max(0, Math.Min(steps[i], 90));
    }
    /// <summary>
    /// Returns an empty array for a material with no entry in the map.
    /// </summary>
    public static material.material_translation[] StockParts(material.material_translation stock)
        => StockMaterials.TryGetValue(stock, out var parts) ? parts : Array.Empty<material.material_translation>();
    /// <summary>
    /// Maps each broth material to the ingredients it can be cooked from. StockIngredients indexes
    /// this map directly and reads parts[0] and parts[1], so every StockRows result needs an entry
    /// with at least two parts. e_stone is listed under two stocks.
    /// </summary>
    private static readonly Dictionary<material.material_translation, material.material_translation[]> StockMaterials = new Dictionary<material.material_translation, material.material_translation[]>
    {
        [material.material_translation.stock_harbour_fields] = new[] { material.material_translation.slime_core, material.material_translation.worm, material.material_translation.honey, material.material_translation.snake_egg },
        [material.material_translation.stock_west_trail] = new[] { material.material_translation.blue_spore, material.material_translation.red_spore, material.material_translation.brain, material.material_translation.ectoplasm, material.material_translation.soul },
        [material.material_translation.stock_west_shore] = new[] { material.material_translation.tentacles, material.material_translation.s_water, material.material_translation.crys_ball, material.material_translation.r_staff, material.material_translation.grn_mush, material.material_translation.ring_pro },
        [material.material_translation.stock_desert] = new[] { material.material_translation.leaf, material.material_translation.aut_leaf, material.material_translation.sco_tail, material.material_translation.enc_sand },
        [material.material_translation.stock_east_rookie] = new[] { material.material_translation.spider_venom, material.material_translation.bat_blood },
        [material.material_translation.stock_east_hell] = new[] { material.material_translation.shr_skull, material.material_translation.r_mask },
        [material.material_translation.stock_east_crypt] = new[] { material.material_translation.g_tooth, material.material_translation.g_horn, material.material_translation.fire_orb, material.material_translation.cha_bone },
        [material.material_translation.stock_east_high] = new[] { material.material_translation.mag_eyeball, material.material_translation.eyeball, material.material_translation.i_bracelet, material.material_translation.pur_cape },
        [material.material_translation.stock_rynthia_town] = new[] { material.material_translation.aurora_orb, material.material_translation.frozen_hand, material.material_translation.hybrid_arm, material.material_translation.nervous_system, material.material_translation.meat_bone, material.material_translation.azure_star, material.material_translation.hybrid_intestine, material.material_translation.hybrid_caterpillar, material.material_translation.krotax_egg, material.material_translation.sharp_fangs, material.material_translation.tongue },
        [material.material_translation.stock_rynthia_south] = new[] { material.material_translation.cyrolin_cross, material.material_translation.rynthia_amulet, material.material_translation.bloody_ribcage, material.material_translation.crimson_meat, material.material_translation.e_stone },
        [material.material_translation.stock_rynthia_peak] = new[] { material.material_translation.costal_cartilage, material.material_translation.hybrid_eye, material.material_translation.e_stone },
        [material.material_translation.stock_abyss] = new[] { material.material_translation.f_shards, material.material_translation.hell_core, material.material_translation.agony_urn, material.material_translation.finger_tip, material.material_translation.sodalite_stone },
        [material.material_translation.stock_volcano] = new[] { material.material_translation.magma_scale, material.material_translation.ash_dust, material.material_translation.basalt_fragment, material.material_translation.ember_core, material.material_translation.lava_shell },
        [material.material_translation.stock_cemetery] = new[] { material.material_translation.grave_claw, material.material_translation.phantom_shroud, material.material_translation.bone_splinter, material.material_translation.crypt_fragment, material.material_translation.tomb_dust },
    };
    /// <summary>
    /// One row per tailoring grade, with ID 9300 plus the grade's position. Each row costs one unit
    /// of the grade's Item2, and its remaining constructor arguments come from Item4 and Item3.
    /// </summary>
    public static readonly IReadOnlyList<craftingRecipe> WeaveRows = craftingRecipesDatabase.TailoringGrades.Select((grade, index) => new craftingRecipe(9300 + index, new Dictionary<material.material_translation, int> { [grade.Item2] = 1 }, 0, 0, craftingType.profession.tailoring, grade.Item4, grade.Item3, 0)).ToList();
    /// <summary>
    /// Bit i is set when weave row i shows. For example, rows 0 and 2 showing give 5. A caller can
    /// compare the masks of two snapshots.
    /// </summary>
    public int WeaveVisibility()
    {
        var mask = 0;
        for (var i = 0; i < WeaveRows.Count; i++) if (ShowsWeave(WeaveRows[i])) mask |= 1 << i;
        return mask;
    }
    public static bool IsWeave(craftingRecipe recipe) => recipe != null && craftingRecipesDatabase.WeaveGrade(recipe.ID) >= 0;
    // A weave row shows while its fibre is held.
    public bool ShowsWeave(craftingRecipe r) => Held(craftingRecipesDatabase.TailoringGrades[craftingRecipesDatabase.WeaveGrade(r.ID)].Fibre) > 0;
    /// <summary>
    /// The shown XP is the amount by which ProfessionRules.CappedXp raises the current XP, or the
    /// raw gain when the current XP is unknown. The flag is true when the gain is positive but
    /// nothing would be added.
    /// </summary>
    public static (long, bool) AlchemyXpShown(long? currentXp, long gain, int highestTier)
    {
        var shown = currentXp.HasValue ? ProfessionRules.CappedXp(currentXp.Value, gain, highestTier) - currentXp.Value : gain;
        return (shown, shown <= 0 && gain > 0);
    }
    /// <summary>
    /// The tests run in order, and the first match decides. Weaving and loom rows are tailoring,
    /// then cooking, then alchemy. Smithing covers metalwork, lures, and temper essence made as a
    /// material (ItemID -1). Everything else is General.
    /// </summary>
    public static CraftingProfession Profession(craftingRecipe recipe)
        => IsWeave(recipe) || IsLoomItem(recipe) ? CraftingProfession.Tailoring
        : IsCooking(recipe.ID) ? CraftingProfession.Cooking
        : recipe.profession_required == craftingType.profession.alchemy ? CraftingProfession.Alchemy
        : recipe.profession_required == craftingType.profession.metalwork || recipe.IsLureRecipe() || (recipe.ItemID_crafted_result == -1 && recipe.material_crafted_result == material.material_translation.temper_essence) ? CraftingProfession.Smithing
        : CraftingProfession.General;
    /// <summary>
    /// Only tailoring and cooking use the shared profession-name keys. For example, Smithing looks
    /// up ui.crafting.v3.profession.smithing, with "Smithing" as the fallback.
    /// </summary>
    public static string ProfessionName(CraftingProfession profession)
        => profession == CraftingProfession.Tailoring ? Local("ui.prof.name.tailoring")
        : profession == CraftingProfession.Cooking ? Local("ui.prof.name.cooking")
        : Text("profession." + profession.ToString().ToLowerInvariant(), profession.ToString());
    /// <summary>
    /// Success shows 100 only when the recipe is available and the hero level meets the need;
    /// otherwise it shows 0. For example, (10, 12, true) gives "Hero Lv. 12 · 0% success · 0 XP".
    /// </summary>
    public static string RecipeStats(int heroLevel, int neededLevel, bool available)
        => (neededLevel > 0 ? string.Format(Text("hero.level", "Hero Lv. {0}"), neededLevel) : Text("profession.no.level", "No level needed"))
        + " · " + string.Format(Text("success", "{0}% success"), available && heroLevel >= neededLevel ? GuaranteedSuccessPercent : 0)
        + " · " + CurrentProfessionXp + " XP";
    public static bool IsSmelt(craftingRecipe r) => r != null && craftingRecipesDatabase.SmeltGrade(r.ID) >= 0;
    // A smelting row shows while its ore is held.
    public bool ShowsSmelt(craftingRecipe r) => Held(craftingRecipesDatabase.MiningGrades[craftingRecipesDatabase.SmeltGrade(r.ID)].Ore) > 0;
    /// <summary>
    /// Builds the same kind of bitmask as WeaveVisibility, over the database's smelting recipes.
    /// </summary>
    public int SmeltRows()
    {
        var mask = 0;
        for (var i = 0; i < craftingRecipesDatabase.SmeltRecipes.Count; i++) if (ShowsSmelt(craftingRecipesDatabase.SmeltRecipes[i])) mask |= 1 << i;
        return mask;
    }
    /// <summary>
    /// Chances are shown through WorkMealHud.Percent with the same 0.95 ceiling that SuccessChance
    /// is given.
    /// </summary>
    private static int ShownChance(double chance, double max) => WorkMealHud.Percent(chance, max);
    public string SmeltStats(craftingRecipe r)
    {
        var neededLevel = r.profession_level_required;
        // Both Mining and Smithing must be known and at least the needed level, or the chance
        // shows 0. The chance itself is computed from the Smithing level only.
        var shownChance = SmithingLevel.HasValue && MiningLevel.HasValue && SmithingLevel >= neededLevel && MiningLevel >= neededLevel
            ? ShownChance(ProfessionRules.SuccessChance(SmithingLevel.Value, neededLevel, .6, .0175, .95), .95) : 0;
        var xp = SmeltXp(r, out var atLimit);
        return atLimit
            ? string.Format(Text("smelt.stats.limit", "Smithing Lv. {0} · {1}% success · Level limit"), neededLevel, shownChance)
            : string.Format(Text("smelt.stats", "Smithing Lv. {0} · {1}% success · {2} XP"), neededLevel, shownChance, xp);
    }
    /// <summary>
    /// The gain depends on MiningRound3On. atLimit means a positive gain would add no XP under the
    /// tier cap. With no Smithing level, the raw gain is returned.
    /// </summary>
    public long SmeltXp(craftingRecipe r, out bool atLimit)
    {
        var gain = craftingRecipesDatabase.SmeltingXpForClient(craftingRecipesDatabase.SmeltGrade(r.ID), MiningRound3On);
        var shown = SmithingLevel.HasValue ? ProfessionRules.CappedXp(SmithingXp, gain, HighestTier) - SmithingXp : gain;
        atLimit = shown <= 0 && gain > 0;
        return shown;
    }
    public string SmeltXpLine(craftingRecipe r)
    {
        var shown = SmeltXp(r, out var atLimit);
        return atLimit
            ? Text("smelt.xp.limit", "At your Smithing limit: no XP")
            : string.Format(Text("smelt.xp", "+{0} Smithing XP per bar"), shown);
    }
    /// <summary>
    /// Only ores other than t_ore also use coal when an attempt fails. The 5 seconds per try is
    /// fixed in the text.
    /// </summary>
    public static string SmeltConsume(craftingRecipe r, int amount)
    {
        var ore = craftingRecipesDatabase.MiningGrades[craftingRecipesDatabase.SmeltGrade(r.ID)].Item2;
        return ore != material.material_translation.t_ore
            ? string.Format(Text("smelt.consume.both", "{0} tries, {1} s each. A fail uses 1 {2} + 1 {3}."), amount, 5, Local("material.name." + ((int)ore)), Local("material.name." + ((int)material.material_translation.coal)))
            : string.Format(Text("smelt.consume", "{0} tries, {1} s each. A fail still uses its ore."), amount, 5);
    }
    /// <summary>
    /// Draught IDs are 9400 plus the colour value (see DraughtRows), so this range check and the
    /// index in DraughtIngredients rely on the colour values running 0..Count-1.
    /// </summary>
    public static bool IsDraught(int id) => id >= 9400 && id < 9400 + DraughtRows.Count;
    public static bool IsDraught(craftingRecipe recipe) => recipe != null && IsDraught(recipe.ID);
    // Stocks sit next to Draughts but use a disjoint range, so existing
    // Draughts and their order keep their established item IDs.
    public static bool IsStock(int id) => id >= 9200 && id < 9200 + StockRows.Count;
    /// <summary>
    /// Treat IDs come straight from the database instead of from a fixed range.
    /// </summary>
    public static bool IsTreat(int id) => craftingRecipesDatabase.TreatIndex(id) >= 0;
    /// <summary>
    /// The single work meal in MealRows.
    /// </summary>
    public static bool IsMeal(int id) => id == 29816;
    public static bool IsCooking(int id) => IsStock(id) || IsDraught(id) || IsTreat(id) || IsMeal(id);
    public static bool IsCooking(craftingRecipe recipe) => recipe != null && IsCooking(recipe.ID);
    public static bool IsEssence(craftingRecipe recipe) => recipe != null && craftingRecipesDatabase.IsEssenceRecipe(recipe.ID);
    public static bool IsBox(craftingRecipe recipe) => recipe != null && MaterialBoxes.TryGetMaterial(recipe.ItemID_crafted_result, out _);
    /// <summary>
    /// Timed recipes get their own batch caps in MaxBatch, and with WorldCraftOn they need slots
    /// and materials for only one attempt in RecipeProblem.
    /// </summary>
    public static bool IsTimed(craftingRecipe recipe) => IsSmelt(recipe) || IsWeave(recipe) || IsCooking(recipe) || IsLoomItem(recipe);
    /// <summary>
    /// Visibility depends on whether a material key exists in Materials, not on whether its amount
    /// is positive. A draught needs both soul_ash and its own result to be present. Recipes of any
    /// other kind give false.
    /// </summary>
    public bool ShowsCookingRecipe(craftingRecipe recipe)
        => IsStock(recipe.ID) ? ShowsStock(recipe)
        : IsDraught(recipe) ? CookingOn && Materials.ContainsKey(material.material_translation.soul_ash) && Materials.ContainsKey(recipe.material_crafted_result)
        : IsTreat(recipe.ID) ? CookingOn && TreatsOn : IsMeal(recipe.ID) && CookingOn && MealsOn;
    public bool ShowsStock(craftingRecipe recipe) => CookingOn && Materials.ContainsKey(recipe.material_crafted_result);
    public int StockVisibility()
    {
        if (!CookingOn) return 0;
        var mask = 0;
        for (var index = 0; index < StockRows.Count; index++) if (ShowsStock(StockRows[index])) mask |= 1 << index;
        return mask;
    }
    /// <summary>
    /// Picks the two most-held parts, and a tie keeps the earlier part because each swap needs a
    /// strict greater. The second result is replaced by the first when half the first's count
    /// (integer division) beats the second's count. For example, with A=10, B=3 and C=4, second
    /// becomes C, and since 5 &gt; 4 the result is (A, A), which Requirements turns into two of A.
    /// With C=6 it would be (A, C).
    /// </summary>
    public (material.material_translation, material.material_translation) StockIngredients(craftingRecipe recipe)
    {
        var parts = StockMaterials[recipe.material_crafted_result];
        var first = parts[0];
        var second = parts[1];
        if (Held(second) > Held(first)) (first, second) = (second, first);
        for (var index = 2; index < parts.Length; index++)
        {
            var next = parts[index];
            if (Held(next) > Held(first)) (first, second) = (next, first);
            else if (Held(next) > Held(second)) second = next;
        }
        return (first, Held(first) / 2 > Held(second) ? first : second);
    }
    /// <summary>
    /// A snapshot with cooking off matches any other. Otherwise each broth row's chosen pair must
    /// be equal.
    /// </summary>
    public bool SameStockIngredients(CraftingData other)
        => !CookingOn || StockRows.All(row => StockIngredients(row) == other.StockIngredients(row));
    /// <summary>
    /// Returns 0 without cooking or a soul_ash entry. Bit i is set when draught row i's result is a
    /// key in Materials.
    /// </summary>
    public int DraughtVisibility()
    {
        if (!CookingOn || !Materials.ContainsKey(material.material_translation.soul_ash)) return 0;
        var mask = 0;
        for (var i = 0; i < DraughtRows.Count; i++) if (Materials.ContainsKey(DraughtRows[i].material_crafted_result)) mask |= 1 << i;
        return mask;
    }
    /// <summary>
    /// Holds no entries until SelectDraughtIngredients fills it. Until then, DraughtIngredients has
    /// nothing to return.
    /// </summary>
    private (material.material_translation, material.material_translation)[] draughtIngredients = NoDraughtIngredients;
    private static readonly (material.material_translation, material.material_translation)[] NoDraughtIngredients = Array.Empty<(material.material_translation, material.material_translation)>();
    /// <summary>
    /// The pairs are stored in the order of the database rows, and DraughtIngredients reads them
    /// back by ID minus 9400. If there are no rows, the previous array is kept. For each colour,
    /// the code takes the most-held broth of that colour and the most-held herb in that colour's
    /// group. OrderByDescending is stable, so ties keep the earlier entry, and First needs at least
    /// one broth and one herb of each colour.
    /// </summary>
    public void SelectDraughtIngredients()
    {
        var rows = craftingRecipesDatabase.DraughtRecipes(CookingOn);
        if (rows.Count == 0) return;
        draughtIngredients = new (material.material_translation, material.material_translation)[rows.Count];
        for (var i = 0; i < rows.Count; i++)
        {
            var colour = rows[i].Item1;
            draughtIngredients[i] = (
                craftingRecipesDatabase.StockRecipes(true).Where(row => row.Item5 == colour).Select(row => row.Item2).OrderByDescending(Held).First(),
                AlchemyRules.Herbs.Where(row => MaterialCaps.Group(row.Item) == (int)colour).Select(row => row.Item).OrderByDescending(Held).First()
            );
        }
    }
    public bool SameDraughtIngredients(CraftingData other)
        => draughtIngredients.SequenceEqual(other.draughtIngredients);
    /// <summary>
    /// Gives false whenever either snapshot has cooking off.
    /// </summary>
    public bool SameDraughtIngredients(CraftingData other, craftingRecipe recipe)
        => CookingOn && other.CookingOn && DraughtIngredients(recipe) == other.DraughtIngredients(recipe);
    public (material.material_translation, material.material_translation) DraughtIngredients(craftingRecipe recipe)
        => draughtIngredients[recipe.ID - 9400];
    /// <summary>
    /// IDs are 9200 plus the row's position. MakeStats and CookingStats read the XP back by the
    /// same offset from Item4.
    /// </summary>
    public static readonly IReadOnlyList<craftingRecipe> StockRows = craftingRecipesDatabase.StockRecipes(true).Select((row, index) => new craftingRecipe
    {
        ID = 9200 + index,
        material_crafted_result = row.Item2,
        profession_required = craftingType.profession.cooking,
        profession_level_required = row.Item3
    }).ToList();
    /// <summary>
    /// The ID comes from the colour. Item4 is read back as XP and Item5 as minion points.
    /// </summary>
    public static readonly IReadOnlyList<craftingRecipe> DraughtRows = craftingRecipesDatabase.DraughtRecipes(true).Select(row => new craftingRecipe
    {
        ID = 9400 + (int)row.Item1,
        material_crafted_result = row.Item2,
        profession_required = craftingType.profession.cooking,
        profession_level_required = row.Item3
    }).ToList();
    /// <summary>
    /// A treat's ID is also its crafted item ID.
    /// </summary>
    public static readonly IReadOnlyList<craftingRecipe> TreatRows = craftingRecipesDatabase.TreatRecipes(true).Select(row => new craftingRecipe
    {
        ID = row.Item1, ItemID_crafted_result = row.Item1, profession_required = craftingType.profession.cooking, profession_level_required = row.Item2
    }).ToList();
    public static readonly IReadOnlyList<craftingRecipe> MealRows = new[] { new craftingRecipe
    {
        ID = 29816, ItemID_crafted_result = 29816,
        profession_required = craftingType.profession.cooking, profession_level_required = craftingRecipesDatabase.WorkMeal.Item2
    } };
    /// <summary>
    /// The checks run in order: a bundle uses BundleCosts. A broth row costs two of one part or one
    /// each of two parts. Database cooking products cost their two listed materials. A draught with
    /// cooking on costs one soul ash plus its selected pair. Everything else uses the recipe's own
    /// materials_required.
    /// </summary>
    public IEnumerable<KeyValuePair<material.material_translation, int>> Requirements(craftingRecipe recipe)
    {
        if (MaterialBoxes.TryGetBundle(recipe.ID, out var packed)) return BundleCosts(packed);
        if (IsStock(recipe.ID))
        {
            var (first, second) = StockIngredients(recipe);
            return first == second
                ? new[] { new KeyValuePair<material.material_translation, int>(first, 2) }
                : new[] { new KeyValuePair<material.material_translation, int>(first, 1), new KeyValuePair<material.material_translation, int>(second, 1) };
        }
        if (craftingRecipesDatabase.CookingProduct(recipe.ID, true, out var treat))
            return new[] { new KeyValuePair<material.material_translation, int>(treat.Item2, treat.Item3), new KeyValuePair<material.material_translation, int>(treat.Item4, treat.Item5) };
        if (!(IsDraught(recipe) && CookingOn)) return recipe.materials_required;
        var (colourMaterial, herb) = DraughtIngredients(recipe);
        return new[]
        {
            new KeyValuePair<material.material_translation, int>(material.material_translation.soul_ash, 1),
            new KeyValuePair<material.material_translation, int>(colourMaterial, 1),
            new KeyValuePair<material.material_translation, int>(herb, 1)
        };
    }
    /// <summary>
    /// The tuple holds the skill, needed level, shown chance, shown XP, an at-limit flag and a last
    /// flag that only essence and lure rows set. Recipes that are not essence, lure, smelting,
    /// weaving or loom are read as cooking rows, so callers pass only those kinds.
    /// </summary>
    public (ProfessionSkill, int, int, long, bool, bool) MakeStats(craftingRecipe r)
    {
        var neededLevel = r.profession_level_required;
        if (IsEssence(r)) return (ProfessionSkill.Alchemy, neededLevel, 0, 0, false, true);
        if (r.IsLureRecipe()) return (ProfessionSkill.Smithing, neededLevel, 0, 0, false, true);
        if (IsSmelt(r))
        {
            var shownChance = SmithingLevel.HasValue && MiningLevel.HasValue && SmithingLevel >= neededLevel && MiningLevel >= neededLevel
                ? ShownChance(ProfessionRules.SuccessChance(SmithingLevel.Value, neededLevel, .6, .0175, .95), .95) : 0;
            var xp = SmeltXp(r, out var atLimit);
            return (ProfessionSkill.Smithing, neededLevel, shownChance, xp, atLimit, false);
        }
        if (IsWeave(r) || IsLoomItem(r))
        {
            var level = TailoringLevel.GetValueOrDefault();
            var chance = ProfessionRules.SuccessChance(level, neededLevel, .6, .0175, .95);
            if (IsLoomItem(r))
            {
                // Loom chances are rounded directly, not passed through ShownChance, so a chance
                // of 0.6 shows 60. Only satchels use the chance, and other loom rows show 100 and
                // no XP.
                var loomChance = level < neededLevel ? 0 : (int)Math.Round(100 * chance);
                return (ProfessionSkill.Tailoring, neededLevel, craftingRecipesDatabase.SatchelIndex(r.ID) >= 0 ? loomChance : GuaranteedSuccessPercent, 0, false, false);
            }
            var shownChance = level < neededLevel ? 0 : ShownChance(chance, .95);
            // The weave XP gain is the grade's Item6.
            var gain = craftingRecipesDatabase.TailoringGrades[craftingRecipesDatabase.WeaveGrade(r.ID)].Item6;
            var shown = TailoringLevel.HasValue ? ProfessionRules.CappedXp(TailoringXp, gain, HighestTier) - TailoringXp : gain;
            return (ProfessionSkill.Tailoring, neededLevel, shownChance, shown, shown <= 0 && gain > 0, false);
        }
        var cookingLevel = CookingLevel.GetValueOrDefault();
        var cookingShownChance = cookingLevel < neededLevel ? 0
            : ShownChance(ProfessionRules.SuccessChance(cookingLevel, neededLevel, .6, .0175, .95), .95);
        // Broth XP comes from its row and treats and meals give none. Every other recipe reaching
        // this point is read as a draught.
        var cookingGain = IsStock(r.ID) ? craftingRecipesDatabase.StockRecipes(true)[r.ID - 9200].Item4
            : IsTreat(r.ID) || IsMeal(r.ID) ? 0
            : craftingRecipesDatabase.DraughtRecipes(true)[r.ID - 9400].Item4;
        var cookingShown = CookingLevel.HasValue ? ProfessionRules.CappedXp(CookingXp, cookingGain, HighestTier) - CookingXp : cookingGain;
        return (ProfessionSkill.Cooking, neededLevel, cookingShownChance, cookingShown, cookingShown <= 0 && cookingGain > 0, false);
    }
    /// <summary>
    /// Broth is step 0, draughts 1, and treats and meals 2. Anything else also falls to 0.
    /// </summary>
    public static int CookingStep(craftingRecipe r)
        => IsStock(r.ID) ? 0
        : IsDraught(r) ? 1 : !(IsTreat(r.ID) || IsMeal(r.ID)) ? 0 : 2;
    public static bool InCookingStep(craftingRecipe r, int step) => CookingStep(r) == step;
    /// <summary>
    /// Any step other than 0 or 1 is named as treats and meals.
    /// </summary>
    public static string CookingStepName(int step)
        => step == 1 ? Text("step.draughts", "Soul Draughts")
        : step == 0 ? Text("step.stock", "Broth")
        : Text("step.treats", "Treats and meals");
    /// <summary>
    /// IDs 29818 and 29819 are the two treats that get their own purpose text, and any other treat
    /// gets "".
    /// </summary>
    public static string Purpose(craftingRecipe r)
        => r == null ? ""
        : IsStock(r.ID) ? Text("purpose.stock", "Base for a Soul Draught or a meal.")
        : IsDraught(r) ? Text("purpose.draught", "Trains a Minion.")
        : r.ID == 29818 ? Text("purpose.wake", "Wakes a knocked-out Minion.")
        : r.ID == 29819 ? Text("purpose.train", "One Minion stat trains faster.")
        : IsMeal(r.ID) ? Text("purpose.meal", "More profession success.") : "";
    /// <summary>
    /// The value and caption are always set, to "" when no case applies and the method returns
    /// false. Essence and lure rows are checked first and show the hero level, with at least 1.
    /// </summary>
    public static bool Effect(craftingRecipe r, out string value, out string caption)
    {
        value = caption = "";
        if (r == null) return false;
        if (IsEssence(r) || r.IsLureRecipe()) { value = Math.Max(1, r.player_level_required).ToString(); caption = Text("make.hero", "Hero level"); return true; }
        if (IsMeal(r.ID)) { value = "+" + WorkMealHud.Points; caption = string.Format(Text("make.effect.success.points", "Success points, {0} min"), WorkMealHud.Minutes); return true; }
        if (r.ID == 29818) { value = ProfessionsModel.Percent(.5); caption = Text("make.effect.wake", "Health on wake"); return true; }
        if (r.ID == 29819) { value = "+" + ProfessionsModel.Percent(.25); caption = string.Format(Text("make.effect.training", "Training, {0} min"), 30); return true; }
        return false;
    }
    /// <summary>
    /// Returns 0 for non-draughts and whenever cooking is off.
    /// </summary>
    public int DraughtMinionPoints(craftingRecipe r) => IsDraught(r) && CookingOn ? craftingRecipesDatabase.DraughtRecipes(true)[r.ID - 9400].Item5 : 0;
    /// <summary>
    /// Follows the same chance and XP rules as the cooking branch of MakeStats, formatted as one
    /// line.
    /// </summary>
    public string CookingStats(craftingRecipe recipe)
    {
        var neededLevel = recipe.profession_level_required;
        var level = CookingLevel.GetValueOrDefault();
        var shownChance = level < neededLevel ? 0 : ShownChance(ProfessionRules.SuccessChance(level, neededLevel, .6, .0175, .95), .95);
        var gain = IsStock(recipe.ID) ? craftingRecipesDatabase.StockRecipes(true)[recipe.ID - 9200].Item4
            : IsTreat(recipe.ID) || IsMeal(recipe.ID) ? 0
            : craftingRecipesDatabase.DraughtRecipes(true)[recipe.ID - 9400].Item4;
        var shown = CookingLevel.HasValue ? ProfessionRules.CappedXp(CookingXp, gain, HighestTier) - CookingXp : gain;
        return string.Format(Text("stock.stats", "Cooking Lv. {0} · {1}% success · {2} XP"), neededLevel, shownChance, shown);
    }
    /// <summary>
    /// Loom rows use LoomMaxQuantity. Other timed rows are unlimited with order amounts on;
    /// otherwise cooking with CookBatchOn allows 50 and the rest allow 10. Untimed recipes allow 1
    /// with order amounts on. Without them, material results (ItemID -1) are unlimited and items
    /// allow 10.
    /// </summary>
    public int MaxBatch(craftingRecipe r)
    {
        if (IsLoomItem(r)) return LoomMaxQuantity(r);
        if (IsTimed(r)) return CraftOrderAmountOn ? int.MaxValue : IsCooking(r) && CookBatchOn ? 50 : 10;
        return CraftOrderAmountOn ? 1 : r.ItemID_crafted_result == -1 ? int.MaxValue : 10;
    }
    /// <summary>
    /// Starts at int.MaxValue and takes the lowest of the limits from materials, gold and free
    /// slots. For example, needing 3 of a material with 10 held gives 3, and 100 gold each with 250
    /// held lowers it to 2. Requirements of zero are skipped, which keeps the division defined. A
    /// long is used because Gold is long.
    /// </summary>
    internal int AffordableQuantity(craftingRecipe recipe)
    {
        if (recipe == null) return 0;
        long quantity = int.MaxValue;
        foreach (var requirement in Requirements(recipe))
            if (requirement.Value > 0) quantity = Math.Min(quantity, Held(requirement.Key) / requirement.Value);
        if (recipe.gold_required > 0) quantity = Math.Min(quantity, Gold / recipe.gold_required);
        if (recipe.ItemID_crafted_result != -1) quantity = Math.Min(quantity, FreeSlots);
        return (int)Math.Max(0, quantity);
    }
    /// <summary>
    /// With order amounts on, the picker offers at least 1 even when nothing is affordable.
    /// </summary>
    internal int PickerLimit(craftingRecipe recipe)
        => CraftOrderAmountOn ? Math.Max(1, AffordableQuantity(recipe)) : MaxBatch(recipe);
    /// <summary>
    /// With order amounts on, one unit is validated in full first. A larger quantity is then
    /// checked only against PickerLimit, so a shortfall at that size reads as a maximum message.
    /// </summary>
    internal string SelectionProblem(craftingRecipe recipe, int quantity, bool hudNotice = false)
        => !CraftOrderAmountOn || quantity <= 0 || recipe == null ? RecipeProblem(recipe, quantity, hudNotice)
        : RecipeProblem(recipe, 1, hudNotice) is var one && one != "" ? one
        : quantity <= PickerLimit(recipe) ? "" : Maximum(PickerLimit(recipe));
    public static string Maximum(int maximum) => string.Format(Text("maximum.count", "Maximum {0} per craft."), maximum);
    /// <summary>
    /// Gives "" when the needed level is within the skill cap of the tier reached. Otherwise it
    /// names the tier that unlocks that level.
    /// </summary>
    public static string TierHint(int neededLevel, int highestTier)
        => neededLevel <= ProfessionRules.SkillCap(highestTier) ? ""
        : string.Format(Text("tier.first", "Reach tier {0} first."), ProfessionRules.TierForLevel(neededLevel));
    public string TierHint(int neededLevel) => TierHint(neededLevel, HighestTier);
    /// <summary>
    /// A HUD notice shows only the hint. Otherwise the hint follows the reason, joined by ". " or
    /// by a space if the reason already ends in a full stop. For example, "Needs level 40" becomes
    /// "Needs level 40. Reach tier 3 first."
    /// </summary>
    public static string WithTierHint(string reason, int neededLevel, int highestTier, bool hudNotice)
    {
        var hint = TierHint(neededLevel, highestTier);
        return hint == "" ? reason : hudNotice ? hint : reason + (reason.EndsWith(".") ? " " : ". ") + hint;
    }
    private string WithTierHint(string reason, int neededLevel, bool hudNotice)
        => WithTierHint(reason, neededLevel, HighestTier, hudNotice);
    /// <summary>
    /// Every key gets the ui.crafting.v3. prefix, and the English text is used when it has no
    /// translation.
    /// </summary>
    public static string Text(string key, string fallback) => ArmoryLocalizationHelper.LocalizeWithFallback("ui.crafting.v3." + key, fallback);
    /// <summary>
    /// Line breaks become spaces and then every remaining tag is stripped. For example,
    /// "Iron&lt;br&gt;&lt;b&gt;Bar&lt;/b&gt;" becomes "Iron Bar".
    /// </summary>
    public static string Local(string key) => Regex.Replace(LocalizationManager.Localize(key).Replace("<br>", " "), @"<[^>]+>", "");
    /// <summary>
    /// The tests run in order, and the first match decides. Temper essence counts only as a
    /// material result that is not a lure. Anything else falls back to the recipe's UI category as
    /// text, which CategoryName then matches.
    /// </summary>
    public static string Category(craftingRecipe r)
        => IsWeave(r) ? "weave"
        : IsStock(r.ID) ? "stock"
        : IsTreat(r.ID) ? "treat"
        : IsMeal(r.ID) ? "meal"
        : IsDraught(r) ? "draught"
        : IsSmelt(r) ? "smelt"
        : r.ItemID_crafted_result == -1 && !r.IsLureRecipe() && r.material_crafted_result == material.material_translation.temper_essence ? "essence"
        : r.UI_category.ToString();
    /// <summary>
    /// An id with no match is labelled with the generic category text followed by the id.
    /// </summary>
    public static string CategoryName(string id)
        => id == "weave" ? Text("weave", "Weave")
        : id == "stock" ? Text("stock", "Broth")
        : id == "draught" ? Local("ui.prof.name.cooking")
        : id == "treat" ? Text("treats", "Treats")
        : id == "meal" ? Text("meals", "Meals")
        : id == "smelt" ? Text("smelt", "Smelt")
        : id == "essence" ? Local("material.name." + ((int)material.material_translation.temper_essence))
        : id == "2" ? Text("jewels", "Jewels")
        : id == "11" ? Text("hooks", "Fishing hooks")
        : id == ((int)CraftingHubCategory.MaterialBoxes).ToString() ? Text("boxes", "Material boxes")
        : Text("category", "Category") + " " + id;
    public static string Name(craftingRecipe r) => r.ItemID_crafted_result == -1 ? (r.IsLureRecipe() ? FishingLocalization.Hook(r.lure_crafted_result) : Local("material.name." + ((int)r.material_crafted_result)))
        : Local("item.name." + r.ItemID_crafted_result);
    /// <summary>
    /// Only the meal keeps its own description, with the failure note added. All other cooking rows
    /// show the note alone.
    /// </summary>
    public static string Description(craftingRecipe r)
        => IsMeal(r.ID) ? Local("item.desc." + r.ID) + " " + Text("draught.consume", "A failed attempt uses the materials.")
        : IsCooking(r) ? Text("draught.consume", "A failed attempt uses the materials.")
        : r.ItemID_crafted_result == -1
            ? r.IsLureRecipe() ? FishingLocalization.HookHint(r.lure_crafted_result) : Local("material.desc." + ((int)r.material_crafted_result))
            : Local("item.desc." + r.ItemID_crafted_result);
    /// <summary>
    /// Essence recipes are told apart by whether temper_residue is among their inputs. Every other
    /// recipe gets "".
    /// </summary>
    public static string Variant(craftingRecipe r) => Category(r) == "essence" ? (r.materials_required.ContainsKey(material.material_translation.temper_residue) ? Text("residue", "From residue") : Text("materials", "From materials")) : "";
    public static Sprite Icon(craftingRecipe r)
        => r.ItemID_crafted_result == -1 ? r.IsLureRecipe() ? list_of_resourcesDB.instance.getSpriteFromAllAtlas("fishing_hook_" + r.lure_crafted_result) : list_of_resourcesDB.instance.getItemIcon(r.material_crafted_result)
        : list_of_resourcesDB.instance.getItemIcon(r.ItemID_crafted_result);
    /// <summary>
    /// Filled from the inventory by ReadRecipeAvailability. Cooking visibility tests whether a key
    /// is present here, while costs and counts use Held.
    /// </summary>
    public readonly Dictionary<material.material_translation, int> Materials = new Dictionary<material.material_translation, int>();
    /// <summary>
    /// Returns 0 for a material that isn't present.
    /// </summary>
    public int Held(material.material_translation key) => Materials.TryGetValue(key, out var amount) ? amount : 0;
    /// <summary>
    /// Also true when no mining grades exist, since All holds on an empty sequence.
    /// </summary>
    public bool HasNoOre() => craftingRecipesDatabase.MiningGrades.All(grade => Held(grade.Item2) <= 0);
    public string Problem(craftingRecipe r, int quantity) => RecipeProblem(r, quantity, false);
    /// <summary>
    /// The checks run in order and the first failure is returned. An empty string means the recipe
    /// can be made at this quantity.
    /// </summary>
    private string RecipeProblem(craftingRecipe r, int quantity, bool hudNotice)
    {
        if (r == null) return Text("empty", "No recipes available.");
        if (quantity <= 0) return Text("quantity.error", "Enter a whole quantity above zero.");
        var recipeIsTimed = IsTimed(r);
        var maximum = MaxBatch(r);
        if (quantity > maximum) return Maximum(maximum);
        if (IsLoomItem(r)) { var loomProblem = LoomProblem(r, quantity, hudNotice); if (loomProblem != "") return loomProblem; }
        if (IsWeave(r))
        {
            if (!ShowsWeave(r) || !TailoringLevel.HasValue) return Text("materials.error", "Not enough materials.");
            // Weaving with an unknown Tailoring level already stopped at the line above, so this
            // comparison always has a value.
            if (TailoringLevel < r.profession_level_required) return WithTierHint(Text("level.error", "Required level:") + " " + r.profession_level_required, r.profession_level_required, hudNotice);
        }
        if (IsSmelt(r))
        {
            if (!SmeltOn) return Text("smelt.off", "Smelting is not available now.");
            // In C#, comparing a null level gives false, so an unknown Mining or Smithing level
            // does not block here.
            if (MiningLevel < r.profession_level_required || SmithingLevel < r.profession_level_required) return WithTierHint(string.Format(Text("smelt.level", "Needs Mining and Smithing level {0}."), r.profession_level_required), r.profession_level_required, hudNotice);
        }
        if (IsCooking(r))
        {
            // Treats need TreatsOn and meals need MealsOn. Broth and draughts need their result
            // material present as a key in Materials.
            if (!(CookingOn && (IsTreat(r.ID) ? TreatsOn : IsMeal(r.ID) ? MealsOn : Materials.ContainsKey(r.material_crafted_result)))) return Text("draught.off", "Cooking is unavailable.");
            if (CookingLevel.GetValueOrDefault() < r.profession_level_required) return WithTierHint(string.Format(Text("draught.level", "Needs Cooking level {0}."), r.profession_level_required), r.profession_level_required, hudNotice);
        }
        if (r.profession_required == craftingType.profession.alchemy && AlchemyLevel.GetValueOrDefault() < r.profession_level_required) return WithTierHint(string.Format(Text("alchemy.level", "Needs Alchemy level {0}."), r.profession_level_required), r.profession_level_required, hudNotice);
        if (r.IsLureRecipe() && r.profession_required == craftingType.profession.metalwork && SmithingLevel.GetValueOrDefault() < r.profession_level_required) return WithTierHint(string.Format(Text("smithing.level", "Needs Smithing level {0}."), r.profession_level_required), r.profession_level_required, hudNotice);
        if (Level < r.player_level_required) return Text("level.error", "Required level:") + " " + r.player_level_required;
        if ((long)r.gold_required * quantity > Gold) return Text("gold.error", "Not enough gold.");
        // With WorldCraftOn, a timed order needs bag space and materials for one attempt only. For
        // example, 5 broths needing 1 of a material pass with 1 held, but without the flag they
        // need 5.
        var neededSlots = recipeIsTimed && WorldCraftOn ? 1 : quantity;
        if (r.ItemID_crafted_result != -1 && FreeSlots < neededSlots) return Text("bag.error", "Not enough inventory space.");
        foreach (var requirement in Requirements(r))
            if ((long)requirement.Value * neededSlots > Held(requirement.Key)) return Text("materials.error", "Not enough materials.");
        // The two overflow checks work in long, so the totals that later go into int amounts stay
        // within int range.
        if ((long)r.gold_required * quantity > int.MaxValue) return Text("quantity.large", "Quantity is too large.");
        foreach (var requirement in Requirements(r))
            if ((long)requirement.Value * quantity > int.MaxValue) return Text("quantity.large", "Quantity is too large.");
        return "";
    }
    /// <summary>
    /// Each flag below is false for a null player. Where two features are listed, both must be on.
    /// </summary>
    public static bool CookingShown(PlayerGeneral player) => player?.FeatureOn("cooking_v1") ?? false;
    public static bool TailoringShown(PlayerGeneral player) => player?.FeatureOn("tailoring_v1") == true && player.FeatureOn("world_craft_feedback_v1");
    public static bool EssenceShown(PlayerGeneral player) => player?.FeatureOn("essence_alchemy_v1") == true && player.FeatureOn("crafting_stations_v1");
    public static bool BoxesHidden(PlayerGeneral player) => player?.FeatureOn("tailoring_v1") ?? false;
    public static bool HooksShown(PlayerGeneral player) => player?.FeatureOn("hooks_forge_v1") == true && player.FeatureOn("crafting_stations_v1");
    public static bool MenuGone(PlayerGeneral player) => EssenceShown(player) && HooksShown(player) && BoxesHidden(player);
    /// <summary>
    /// A null owner or player gives all flags false and no materials. Levels, gold and slots stay
    /// at their defaults here.
    /// </summary>
    internal static CraftingData ReadRecipeAvailability(ObjectHelper owner)
    {
        var player = owner?.PlayerGeneral;
        var data = new CraftingData
        {
            InfusionsEnabled = player?.FeatureOn("potion_infusion_v1") ?? false,
            InfusionKnowledge = player?.potionInfusionData,
            CookingOn = CookingShown(player),
            CookBatchOn = player?.FeatureOn("cook_batch_50") ?? false,
            CraftOrderAmountOn = player?.FeatureOn("craft_order_amount_v1") ?? false,
            TreatsOn = player?.FeatureOn("cooking_treats") ?? false,
            WorldCraftOn = player?.FeatureOn("world_craft_feedback_v1") ?? false,
            TailoringOn = TailoringShown(player),
            MealsOn = player?.FeatureOn("cooking_meals") ?? false,
            StationsOn = player?.FeatureOn("crafting_stations_v1") ?? false,
            EssenceAtTable = EssenceShown(player),
            BoxesGone = BoxesHidden(player),
            HooksAtForge = HooksShown(player),
            SmeltOn = player?.FeatureOn("smelt_v1") ?? false,
            RecipeBarsOn = player?.FeatureOn("recipe_bars_v1") ?? false,
            MiningRound3On = CodeSwitches.MiningRound3On
        };
        var materials = owner?.Inventory?.MaterialsList;
        // A material listed twice keeps its last amount.
        if (materials != null) foreach (var material in materials) data.Materials[material.Material_name] = material.Amount_held;
        data.ReadLoom(player);
        return data;
    }
    /// <summary>
    /// The owner, its PlayerStats and its Inventory.PlayerInventory are used without null checks.
    /// Without a professions object, levels stay null and XP stays 0.
    /// </summary>
    public static CraftingData Read(ObjectHelper owner)
    {
        var data = ReadRecipeAvailability(owner);
        data.Level = owner.PlayerStats.PlayerLevel;
        data.Gold = owner.Inventory.PlayerInventory.Gold;
        data.FreeSlots = owner.Inventory.PlayerInventory.inventoryFreeSpaces();
        data.MealRunning = WorkMealHud.Running;
        data.TailoringLevel = owner.PlayerGeneral?.Professions?.Level(ProfessionSkill.Tailoring);
        var professions = owner.PlayerGeneral?.Professions;
        if (professions != null)
        {
            data.CookingLevel = professions.Level(ProfessionSkill.Cooking);
            data.CookingXp = professions.Get(ProfessionSkill.Cooking).Xp;
            data.MiningLevel = professions.Level(ProfessionSkill.Mining);
            data.SmithingLevel = professions.Level(ProfessionSkill.Smithing);
            data.SmithingXp = professions.Get(ProfessionSkill.Smithing).Xp;
            data.HighestTier = owner.PlayerGeneral.ProfessionHighestTier;
            data.TailoringXp = professions.Get(ProfessionSkill.Tailoring).Xp;
            data.AlchemyLevel = professions.Level(ProfessionSkill.Alchemy);
        }
        // Runs last because it reads CookingOn and Materials, which the read above has already
        // filled.
        data.SelectDraughtIngredients();
        return data;
    }
    /// <summary>
    /// Joins level, gold, free slots and every held material in dictionary order, for example
    /// "12:500:8:coal=5". Flags and profession levels are not part of it.
    /// </summary>
    public string Key() => Level + ":" + Gold + ":" + FreeSlots + ":" + string.Join(",", Materials.Select(m => m.Key + "=" + m.Value));
}
