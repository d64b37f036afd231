/*
 * Builds and keeps current a UI Toolkit crafting panel with two layouts: a menu with profession
 * tabs, category and recipe lists paged to the measured height, and station layouts (forge, loom,
 * cooking fire, alchemy table) with step tabs, a tile grid and a make card. Nearly every state
 * change ends in Render, which rebuilds tabs, lists, the detail panel and the work strip from the
 * current CraftingData snapshot; Refresh and RefreshCosts swap in new snapshots. A craft runs
 * Confirm, then an optional dialog, then StartSelectedCraft or StartCraft, which sets pending and
 * calls the submit delegate; the host answers through Complete, CompleteMaxBatch or ExpirePending.
 * Alchemy extracts and infusions go through a shared drawer logic object that TickAlchemy polls.
 * Rebind copies the state into a fresh view and disposes this one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assets.SimpleLocalization;
using UnityEngine;
using UnityEngine.UIElements;

// Crafting panel built with UI Toolkit: the menu's lists and the station floors.
public sealed class CraftingView : IDisposable
{
    /// <summary>
    /// Every enum value in declaration order. A tab is built for each in the constructor,
    /// RenderTabs hides those without recipes, and the fallback profession is the first in this
    /// order that has recipes.
    /// </summary>
    private static readonly CraftingProfession[] Professions =
        (CraftingProfession[])Enum.GetValues(typeof(CraftingProfession));
    /// <summary>
    /// Loaded once for the type and shared by every view. The known-recipe list and count, the
    /// infusion tier buttons and the "Known {0} of {1}" total are all derived from this list.
    /// </summary>
    static readonly System.Collections.Generic.List<PotionInfusionRecipe> Infusions =
        PotionInfusionRecipeDatabase.GetAllRecipes();
    /// <summary>
    /// Lowest craft quantity. It also serves as the constant one in the paging arithmetic of Page
    /// and StationGrid.
    /// </summary>
    const int MinQuantity = 1;
    /// <summary>
    /// Tier chosen on the alchemy extract step. Besides the detail card it also picks the icon and
    /// name of the work strip while extraction runs.
    /// </summary>
    int extractTier = 1;

    /// <summary>
    /// Colour group filter on the loom's bundle step; -1 shows every colour. Changing loom step or
    /// draining the chosen colour puts it back to -1.
    /// </summary>
    int loomBundleGroup = -1;

    // The bundle colour filter is offered from this many rows on.
    const int BundleFilterFrom = 4;

    /// <summary>
    /// Index of the forge's fishing hooks step. It is only offered while the snapshot has
    /// HooksAtForge; RenderTabs and ShowForgeStep fall back to step 0 otherwise.
    /// </summary>
    public const int ForgeHookStep = 2;

    int forgeStep;

    /// <summary>
    /// Holds the four step buttons made in the constructor; RenderTabs shows only the first
    /// StepCount of them.
    /// </summary>
    VisualElement stationSteps;
    /// <summary>
    /// Value of GatheringFeel.OwnItemsStarted taken when a craft starts. ResolveStatus subtracts it
    /// from the current value to count items made during timed station work.
    /// </summary>
    int stationItemsBase;
    int cookingStep;
    int loomStep;
    int alchemyStep;
    int alchemyRecipeId;
    int alchemyPage;
    /// <summary>
    /// The shown* fields hold what TickAlchemy last rendered, so a tick with no change in any of
    /// them returns without rebuilding the panel.
    /// </summary>
    bool alchemyShown;
    bool shownPending;
    bool shownExtracting;
    bool shownAlchemy;
    bool shownCatalyst;
    Func<string> shownStatus;
    string shownLanguage;
    PotionInfusionRecipe shownRecipe;
    int shownPotion;
    int shownPotionItem;
    int shownPotionCharges;
    int shownKnown;
    int shownTier;
    long? shownXp;
    CraftingData shownData;

    /// <summary>
    /// Set when the player asks for the full window during station work. It suppresses AtWork, so
    /// RenderWork shows the panel instead of the strip; starting a new craft or extract batch
    /// clears it.
    /// </summary>
    bool windowAtWork;
    readonly LocalizedVisualTree _localization;
    /// <summary>
    /// Submit delegate receiving the recipe ID and the amount; StartCraft calls it last, after
    /// pending is set and the view re-rendered.
    /// </summary>
    readonly Action<int, int> craft;
    readonly Action close;
    /// <summary>
    /// Every recipe source joined once in the constructor; AvailableFor filters it on each call.
    /// </summary>
    readonly List<craftingRecipe> catalog;
    CraftingProfession profession;
    PotionInfusionRecipe selectedInfusion;
    /// <summary>
    /// Set by SubmitOrStop and cleared in Complete. While set, CompleteMaxBatch ends a batch
    /// instead of continuing it, and Complete reports "Stopped." when the host gave no text or
    /// reason.
    /// </summary>
    bool stopRequested;
    /// <summary>
    /// True after ExpirePending timed out an untimed craft; ResolveStatus then hides the
    /// selection's problem line under the result.
    /// </summary>
    bool ordinaryCraftTimedOut;
    craftingRecipe selected;
    /// <summary>
    /// Snapshot of the open confirmation: recipe, quantity, gold and sorted requirements.
    /// RefreshCosts compares them with new data, and the dialog's confirm callback checks recipe
    /// and quantity before starting.
    /// </summary>
    craftingRecipe confirmationRecipe;
    int confirmationQuantity;
    int confirmationGold;
    KeyValuePair<material.material_translation, int>[] confirmationMaterials;
    /// <summary>
    /// Time.unscaledTime at StartCraft; ExpirePending measures the timeout from it.
    /// </summary>
    float pendingSince;
    int pendingLevel;
    craftingRecipe pendingRecipe;
    int categoryPage;
    int recipePage;
    /// <summary>
    /// Rounded pixel height of the recipe column, not a row count; OnRecipeGeometry re-pages the
    /// lists only when it changes.
    /// </summary>
    int lastRows;
    /// <summary>
    /// True from StartCraft until Complete. It locks choices, turns the submit button into Stop
    /// where stopping is possible, and drives the status text.
    /// </summary>
    bool pending;
    bool confirmationOpen;
    bool disposed;
    VisualElement tabs;
    VisualElement categories;
    VisualElement recipes;
    VisualElement detail;
    VisualElement overlay;
    VisualElement header;
    Label stationLevel;
    Label status;
    Label balance;
    Button salvageButton;
    ItemPopupHost itemPopup;
    /// <summary>
    /// Last safe area and viewport given to SetSafeArea; equal values skip placing the panel again.
    /// </summary>
    Rect safeArea;
    Vector2 viewport;
    bool desktop;
    PanelSettings desktopSettings;
    int infusionTier = 1;
    /// <summary>
    /// Starts as an empty snapshot, so the constructor's first Render works before any Refresh
    /// arrives.
    /// </summary>
    CraftingData data = new CraftingData();
    /// <summary>
    /// Preferred starting category. The constructor keeps it only when an available recipe has it,
    /// otherwise it takes the first available recipe's category.
    /// </summary>
    string category = "essence";
    string result = "";
    string refusal = "";
    /// <summary>
    /// Seconds a pending craft may wait for an answer; StartCraft sets it for each craft, 80 in
    /// order-amount mode for untimed recipes, otherwise SmeltDeadline.
    /// </summary>
    float pendingTimeout = 15f;
    /// <summary>
    /// Result text the host reported for the pending craft. Complete and ResolveStatus combine it
    /// with the refusal text; it is cleared when a craft starts.
    /// </summary>
    string smeltResult = "";
    int quantity = 1;
    /// <summary>
    /// Minimum size in pixels of buttons and fields. LayoutTouchTargets raises it on a scaled-down
    /// desktop panel, and SetStation resets it to TargetPixels.
    /// </summary>
    float minimumTargetHeight = 52f;

    public const int EssenceStep = 2;
    bool AlchemyStation => StationMode == CraftingStations.Station.AlchemyTable;
    bool EssenceStepShown => AlchemyStation && alchemyStep == CraftingView.EssenceStep && data.EssenceAtTable;
    /// <summary>
    /// Fetched again on every access, so a null result (logic not ready) has to be handled by each
    /// caller.
    /// </summary>
    static PotionInfusionDrawerView AlchemyLogic =>
        PotionInfusionPanelController.StationLogic();
    PotionInfusionData Knowledge => ObjectHelper.Current?.PlayerGeneral?.potionInfusionData;
    int AlchemyLevel => ProfessionsModel.SkillRow("alchemy", ObjectHelper.Current?.PlayerGeneral?.Professions).Level;
    int HerbalismLevel => ProfessionsModel.SkillRow("herbalism", ObjectHelper.Current?.PlayerGeneral?.Professions).Level;
    /// <summary>
    /// Null when the player has no profession data, 0 when professions exist but list no alchemy
    /// skill, otherwise that skill's XP. The null and 0 cases reach AlchemyXpShown and
    /// TickAlchemy's change test as different values.
    /// </summary>
    long? AlchemyXpNow
    {
        get
        {
            var profession = ObjectHelper.Current?.PlayerGeneral?.Professions;
            if (profession == null) return null;
            if (profession.Skills != null)
                foreach (var skill in profession.Skills)
                    if (skill != null && skill.Skill == (int)ProfessionSkill.Alchemy) return skill.Xp;
            return 0;
        }
    }
    /// <summary>
    /// Zero when no player data exists yet.
    /// </summary>
    int HighestTierNow => ObjectHelper.Current?.PlayerGeneral?.ProfessionHighestTier ?? 0;
    /// <summary>
    /// Keeps the order of Infusions; a null knowledge object yields an empty list because the
    /// comparison with true fails.
    /// </summary>
    List<PotionInfusionRecipe> KnownInfusions => Infusions
        .Where(r => Knowledge?.HasDiscovered(r.ID) == true).ToList();
    /// <summary>
    /// Tiers one to four that AlchemyRules accepts; the extract step's tiles follow this array.
    /// </summary>
    static int[] ExtractTiers => Enumerable.Range(1, 4).Where(AlchemyRules.ValidTier).ToArray();
    /// <summary>
    /// Ignored after disposal, while the drawer logic is working, or for the step already shown;
    /// during an ordinary pending craft it only shows the lock warning. It resets paging, quantity
    /// and Max, picks the first available recipe (used on the essence step), closes popups and
    /// redraws.
    /// </summary>
    void SelectAlchemyStep(int step)
    {
        if (disposed || AlchemyLogic?.Pending == true || alchemyStep == step) return;
        if (pending)
        {
            ExplainCraftLock();
            return;
        }
        alchemyStep = step;
        alchemyPage = 0;
        recipePage = 0;
        quantity = MinQuantity;
        maxSelected = false;
        result = "";
        selected = Available.FirstOrDefault();
        Dismiss();
        Render();
    }
    /// <summary>
    /// Step 0 lists extract tiers; any other step lists known infusions. RenderStationGrid calls it
    /// only when the essence step is not shown.
    /// </summary>
    void RenderAlchemyCards()
    {
        var logic = AlchemyLogic;
        if (alchemyStep == 0)
        {
            var tiers = ExtractTiers;
            LabelLine(recipes, "recipes-label",
                () => CraftingData.Text("recipes", "Recipes"));
            StationGrid(tiers.Length, ref alchemyPage, (i, grid) =>
            {
                var tier = tiers[i];
                var extract = AlchemyRules.Extract(tier);
                // A tile is locked when either skill is below the tier's lowest herb level; a
                // missing mark only appears on unlocked tiles with no usable herb held.
                bool locked = ExtractLocked(tier, AlchemyLevel, HerbalismLevel);
                StationTile(grid, "extract-" + tier, tile =>
                    MaterialSlot(tile, list_of_resourcesDB.instance?.getItemIcon(extract),
                        "recipe-icon st-slot", GridSlot),
                    ExtractLevel(tier), locked,
                    !locked && ExtractMissing(tier), extractTier == tier, () =>
                    {
                        // Tier changes are refused while an extraction or infusion is pending.
                        if (AlchemyWorkPending) return;
                        extractTier = tier;
                        // Choosing a tier starts the amount at 10 and clears Max;
                        // RenderExtractDetails then clamps it to the held herb count.
                        quantity = 10;
                        maxSelected = false;
                        // Keeps the drawer logic's recipe in the chosen tier before the panel
                        // redraws.
                        SelectRecipeOfTier(tier);
                        Render();
                    });
            }, change =>
            {
                alchemyPage += change;
                Render();
            });
            return;
        }
        var known = KnownInfusions;
        LabelLine(recipes, "recipes-label", () => string.Format(
            CraftingData.Text("alchemy.known", "Known {0} of {1}"), known.Count, Infusions.Count));
        // With nothing learned, only the prompt is shown and no grid or pager is built.
        if (known.Count == 0)
        {
            Text(recipes, () => CraftingData.Text("alchemy.none", "Find recipe scrolls to learn potions."),
                "description");
            return;
        }
        StationGrid(known.Count, ref alchemyPage, (i, grid) =>
        {
            var recipe = known[i];
            // The tile's level badge and lock come from the tier's level; an unlocked recipe gets
            // the missing mark when extracts or materials are short.
            int level = AlchemyRules.LevelForTier(recipe.tier);
            StationTile(grid, "infusion-" + recipe.ID, tile =>
                MaterialSlot(tile, PotionInfusionPresentation.Emblem(Knowledge, recipe),
                    "recipe-icon st-slot", GridSlot),
                level, AlchemyLevel < level, AlchemyLevel >= level && InfusionMissing(recipe),
                alchemyRecipeId == recipe.ID, () =>
                {
                    if (AlchemyLogic?.Pending == true) return;
                    alchemyRecipeId = recipe.ID;
                    logic?.Select(recipe);
                    Render();
                });
        }, change =>
        {
            alchemyPage += change;
            Render();
        });
    }
    /// <summary>
    /// True when no held herb of the tier passes both the alchemy and herbalism level checks.
    /// </summary>
    bool ExtractMissing(int tier)
    {
        int pick = AlchemyRules.PickHerb(tier, data.Held,
            level => AlchemyLevel >= level && HerbalismLevel >= level);
        return pick < 0;
    }
    /// <summary>
    /// Lowest level among herbs that serve the tier. At least one herb must serve it, because Min
    /// on an empty sequence throws.
    /// </summary>
    public static int ExtractLevel(int tier) =>
        AlchemyRules.Herbs.Where(h => h.Serves(tier)).Min(h => h.Level);
    /// <summary>
    /// Both skills must reach that level; e.g. with a tier needing 20, alchemy 25 and herbalism 18
    /// is locked.
    /// </summary>
    public static bool ExtractLocked(int tier, int alchemy, int herbalism)
    {
        return alchemy < ExtractLevel(tier) || herbalism < ExtractLevel(tier);
    }
    /// <summary>
    /// Three steps give the card a herb in every case: a held herb both skills can use, else any
    /// held herb of the tier, else the first herb that serves the tier.
    /// </summary>
    public static AlchemyRules.Herb DetailHerb(int tier, Func<material.material_translation, int> held,
        int alchemy, int herbalism)
    {
        int pick = AlchemyRules.PickHerb(tier, held, l => alchemy >= l && herbalism >= l);
        if (pick < 0) pick = AlchemyRules.PickHerb(tier, held, _ => true);
        if (pick < 0) return AlchemyRules.Herbs.First(h => h.Serves(tier));
        return AlchemyRules.Herbs[pick];
    }
    /// <summary>
    /// Zero when either skill is below the herb's level; otherwise the success chance from
    /// ProfessionRules, turned into a percentage by WorkMealHud.Percent with the same cap value.
    /// </summary>
    public static int ExtractChance(int herbLevel, int alchemy, int herbalism) =>
        alchemy < herbLevel || herbalism < herbLevel ? 0
            : WorkMealHud.Percent(ProfessionRules.SuccessChance(
                alchemy, herbLevel, 0.6, 0.0175, 0.95), 0.95);
    bool InfusionMissing(PotionInfusionRecipe recipe)
    {
        return InfusionShort(recipe, data.Held);
    }
    /// <summary>
    /// Short when fewer than 10 extracts of the recipe's tier are held, or any listed material is
    /// held below its amount; null materials leave only the extract test.
    /// </summary>
    public static bool InfusionShort(PotionInfusionRecipe recipe, Func<material.material_translation, int> held)
    {
        if (held(AlchemyRules.Extract(recipe.tier)) < 10) return true;
        var materials = recipe.materials;
        return materials != null && materials.Any(m => held(m.Key) < m.Value);
    }
    /// <summary>
    /// Points the drawer logic at the first infusion of the given tier in Infusions order. It
    /// leaves a pending recipe, or one already of that tier, alone.
    /// </summary>
    void SelectRecipeOfTier(int tier)
    {
        var logic = AlchemyLogic;
        if (logic == null || logic.Pending) return;
        if (logic.Recipe != null && logic.Recipe.tier == tier) return;
        var recipe = Infusions.FirstOrDefault(r => r.tier == tier);
        if (recipe != null) logic.Select(recipe);
    }
    /// <summary>
    /// Without drawer logic only a notice is shown; step 0 builds the extract card and any other
    /// step the infusion card.
    /// </summary>
    void RenderAlchemyDetails()
    {
        var logic = AlchemyLogic;
        if (logic == null)
        {
            Text(detail, () => PotionInfusionPresentation.Text("book.notavailable", "Potion infusion is not available yet."),
                "description");
            return;
        }
        if (alchemyStep == 0)
        {
            RenderExtractDetails(logic);
            return;
        }
        RenderInfusionStep(logic);
    }
    /// <summary>
    /// Builds the extract card: pick decides whether a usable herb is held, DetailHerb chooses
    /// which herb to show, and the chance and XP come from that herb.
    /// </summary>
    void RenderExtractDetails(PotionInfusionDrawerView logic)
    {
        int tier = extractTier;
        SelectRecipeOfTier(tier);
        var extract = AlchemyRules.Extract(tier);
        int pick = AlchemyRules.PickHerb(tier, data.Held,
            level => AlchemyLevel >= level && HerbalismLevel >= level);
        var herb = DetailHerb(tier, data.Held, AlchemyLevel, HerbalismLevel);
        int chance = ExtractChance(herb.Level, AlchemyLevel, HerbalismLevel);
        AlchemyMakeCard(list_of_resourcesDB.instance?.getItemIcon(extract),
            CraftingData.Local("material.name." + (int)extract), herb.Level, chance,
            herb.ExtractXp, null, WorkMealHud.Running, null,
            SkillName(ProfessionSkill.Alchemy) + " + " + SkillName(ProfessionSkill.Herbalism));
        bool extracting = logic.IsExtracting;
        // The largest batch is the held count of the shown herb.
        int most = data.Held(herb.Item);
        string status = pick < 0 ? string.Format(
            PotionInfusionPresentation.Text("alchemy.extract.none", "No usable Tier {0} herbs."), tier) : "";
        // e.g. 25 herbs held and quantity 10 keeps 10; 0 held still gives 1, because the upper
        // bound is at least MinQuantity.
        quantity = Mathf.Clamp(quantity, MinQuantity, Math.Max(MinQuantity, most));
        StationNeeds(new List<KeyValuePair<material.material_translation, long>>
        {
            new KeyValuePair<material.material_translation, long>(herb.Item, Math.Max(MinQuantity, quantity))
        });
        // Local copy of the drawer logic's pending flag; the view's own pending field is not used
        // on this card.
        bool pending = logic.Pending;
        string running = logic.StatusLine;
        // The button stops a running extraction, starts one when a usable herb is held and nothing
        // is pending, and otherwise stays locked with the no-herb status.
        AlchemyAction(pending ? CraftingData.Text("pending", "Crafting…")
                : extracting ? ProfessionsView.T("craft.stop", "Stop")
                : CraftingData.Text("step.extracts", "Make extracts"),
            extracting || (status == "" && !pending),
            Math.Max(MinQuantity, most),
            showAmount: !extracting,
            submit: () =>
            {
                // Typed but uncommitted text in the amount field is applied before the batch size
                // is read.
                if (!extracting)
                    Root.Q<QuantityField>("craft-quantity")?.Commit();
                // Zero is sent both to stop a running extraction and when Max is selected;
                // otherwise the clamped quantity is sent.
                int batch = extracting || maxSelected ? 0 : quantity;
                maxSelected = false;
                // Clearing this lets RenderWork replace the window with the work strip once
                // extraction starts.
                windowAtWork = false;
                logic.MakeExtracts(batch);
                RenderWork();
            },
            status: running != "" ? running : status,
            refusal: pending || extracting ? null : status,
            pickMax: () =>
            {
                // Max toggles and is refused while alchemy work is running; turning it on sets the
                // amount to the held herb count.
                if (AlchemyWorkPending) return;
                maxSelected = !maxSelected;
                if (maxSelected) quantity = Math.Max(MinQuantity, most);
                RenderDetails();
            });
    }
    /// <summary>
    /// Shows the remembered known recipe or the first known one, and keeps alchemyRecipeId and the
    /// drawer logic in step with it unless the logic is pending.
    /// </summary>
    void RenderInfusionStep(PotionInfusionDrawerView logic)
    {
        var known = KnownInfusions;
        var recipe = known.FirstOrDefault(r => r.ID == alchemyRecipeId) ?? known.FirstOrDefault();
        if (recipe == null)
        {
            Text(detail, () => CraftingData.Text("alchemy.none", "Find recipe scrolls to learn potions."),
                "description");
            return;
        }
        if (alchemyRecipeId != recipe.ID || logic.Recipe != recipe)
        {
            alchemyRecipeId = recipe.ID;
            if (!logic.Pending) logic.Select(recipe);
        }
        var name = PotionInfusionPresentation.DisplayName(Knowledge, recipe);
        int needed = AlchemyRules.LevelForTier(recipe.tier);
        // Zero when the player's alchemy level is below the tier's level; otherwise the success
        // chance rounded to a whole percent.
        int chance = AlchemyLevel < needed ? 0 : (int)System.Math.Round(100d *
            ProfessionRules.SuccessChance(
                AlchemyLevel, needed, 0.6, 0.0175, 0.95));
        var emblem = PotionInfusionPresentation.Emblem(Knowledge, recipe);
        // The extra line joins buff name, value with one decimal and maximum duration in seconds.
        AlchemyMakeCard(emblem, name, needed, chance,
            AlchemyRules.InfusionXp(recipe.tier),
            PotionInfusionPresentation.BuffName(recipe.buffType) + " +" +
                logic.Value.ToString("0.0") + "% · " + recipe.buffDurationMax + " s", false, logic);
        // Material amounts come from the logic's Amounts table, 0 for a type it does not list, and
        // the tier's 10 extracts are appended last.
        var needs = recipe.materialTypes
            .Select(t => new KeyValuePair<material.material_translation, int>(
                (material.material_translation)t,
                logic.Amounts.TryGetValue((material.material_translation)t, out int amount) ? amount : 0))
            .ToList();
        needs.Add(new KeyValuePair<material.material_translation, int>(
            AlchemyRules.Extract(recipe.tier), 10));
        StationNeeds(needs.Select(pair => new KeyValuePair<material.material_translation, long>(
            pair.Key, pair.Value)).ToList());
        bool pendingInfusion = logic.Pending;
        bool missingRefusal;
        // The logic's problem text, with a flag saying whether it is a missing-materials refusal.
        string reason = logic.Problem(out missingRefusal);
        bool lacks = !pendingInfusion && missingRefusal;
        // Priority: the logic's attempt status when set; then the problem, if not pending and not
        // a missing-materials case; then the logic's status line.
        string status = logic.AttemptStatus?.Invoke() ??
            (!pendingInfusion && reason != "" && !lacks ? reason : logic.StatusLine);
        // Submit only when nothing is pending and there is no problem; a missing-materials refusal
        // passes the short names so the button says so.
        AlchemyAction(pendingInfusion ? CraftingData.Text("pending", "Crafting…") :
                PotionInfusionPresentation.Text("infuse", "Infuse"),
            !pendingInfusion && reason == "", 1, false,
            PotionInfusionPanelController.StationInfuse, status,
            AlchemyRules.GoldCost(recipe, true),
            lacks ? MissingNames(needs, reason) : null,
            pendingInfusion ? null : reason);
    }
    /// <summary>
    /// Names every need held below its amount; when none is short, the logic's own problem text is
    /// returned instead.
    /// </summary>
    string MissingNames(List<KeyValuePair<material.material_translation, int>> needs, string problem)
    {
        var missing = needs.Where(n => data.Held(n.Key) < n.Value)
            .Select(n => CraftingData.Local("material.name." + (int)n.Key)).ToList();
        return missing.Count == 0 ? problem : string.Format(
            CraftingData.Text("alchemy.missing", "Missing: {0}"), string.Join(", ", missing));
    }
    /// <summary>
    /// Builds the head with icon and name, then level, success and XP stats; the meal mark goes on
    /// the chance stat, and the potion cell is added below the head text when potion logic is
    /// given.
    /// </summary>
    void AlchemyMakeCard(Sprite icon, string name, int needed, int chance, long xp,
        string extra = null, bool meal = false, PotionInfusionDrawerView potionLogic = null,
        string levelSkills = null)
    {
        var card = StationHead(top => MaterialSlot(top, icon,
                "result-icon st-result", HeadSlot),
            () => name, extra == null ? (Func<string>)null : () => extra, out var copy);
        string skill = SkillName(ProfessionSkill.Alchemy);
        MakeStat(card, "level", () => needed.ToString(), () =>
            string.Format(CraftingData.Text("make.level", "{0} level"), levelSkills ?? skill));
        var stat = MakeStat(card, "chance", () => chance + "%",
            () => CraftingData.Text("make.success", "Success"));
        if (meal) MealMark(stat);
        MakeStat(card, "xp", () => AlchemyXpValue(xp),
            () => AlchemyXpCaption(xp, skill));
        if (potionLogic != null) AlchemyPotionCell(potionLogic, copy.parent);
    }
    /// <summary>
    /// When AlchemyXpShown reports the level limit the value reads "0", otherwise the shown gain
    /// with group separators.
    /// </summary>
    string AlchemyXpValue(long gain)
    {
        var shown = CraftingData.AlchemyXpShown(AlchemyXpNow, gain, HighestTierNow);
        return shown.Item2 ? "0" : "+" + shown.Item1.ToString("N0");
    }
    string AlchemyXpCaption(long gain, string skill)
    {
        return CraftingData.AlchemyXpShown(AlchemyXpNow, gain, HighestTierNow).Item2
            ? CraftingData.Text("make.limit", "At your level limit")
            : string.Format(CraftingData.Text("make.xp", "{0} XP"), skill);
    }
    /// <summary>
    /// Shows the potion the infusion will use, or a red prompt when none is selected; Change steps
    /// the logic to its next potion and redraws.
    /// </summary>
    void AlchemyPotionCell(PotionInfusionDrawerView logic, VisualElement host)
    {
        var potion = logic.SelectedPotion;
        var cell = Element(host, "alchemy-potion", "make-potion");
        MaterialSlot(cell, potion == null ? null :
            list_of_resourcesDB.instance.getItemIcon(potion.itemID), "material-icon st-need-slot",
            NeedSlot);
        var copy = Element(cell, "copy", "material-copy");
        // The label's name is replaced so it can be found again and marked red when there is no
        // potion.
        Text(copy, () => potion == null ? PotionInfusionPresentation.Text(
            "select.a.potion.before.infusing", "Select a potion before infusing.") :
            CraftingData.Local("item.name." + potion.itemID), "material-name").name =
            "alchemy-potion-name";
        var name = copy.Q<Label>("alchemy-potion-name");
        name?.EnableInClassList("bad", potion == null);
        if (potion != null)
        {
            // A negative charge count is shown as no infusion.
            int charges = logic.SelectedPotionCharges;
            Text(copy, () => charges < 0 ? PotionInfusionPresentation.Text(
                "alchemy.noinfusion", "No infusion") :
                PotionInfusionPresentation.Format("alchemy.charges", "{0} charges", charges),
                "make-purpose").name = "alchemy-potion-state";
        }
        Plain(cell, "alchemy-potion-change", () => CraftingData.Text("alchemy.change", "Change"), () =>
        {
            logic.NextPotion();
            Render();
        }, "make-potion-change ll-btn ll-v3-button");
    }
    /// <summary>
    /// Shared foot for both alchemy cards. It clamps the amount to 1..maxAmount; a locked button
    /// with missing names reads "Missing materials", and pressing a locked button warns with those
    /// names, else the refusal, else the status.
    /// </summary>
    void AlchemyAction(string buttonText, bool canSubmit, int maxAmount, bool showAmount,
        Action submit, string status, int gold = 0, string missingNames = null, string refusal = null,
        Action pickMax = null)
    {
        quantity = Mathf.Clamp(quantity, MinQuantity, Math.Max(MinQuantity, maxAmount));
        bool missing = !canSubmit && !string.IsNullOrEmpty(missingNames);
        string reason = missing ? missingNames : refusal ?? status;
        var action = StationAction(
            () => missing ? MissingMaterialsText() : buttonText,
            () =>
            {
                if (canSubmit) submit();
                else if (!string.IsNullOrEmpty(reason))
                    ArmoryLocalizationHelper.ShowWarning(ObjectHelper.Current, reason, false);
            },
            showAmount, quantity, maxAmount, value =>
            {
                // Manual entry clears a Max selection.
                if (AlchemyWorkPending) return;
                maxSelected = false;
                quantity = Mathf.Clamp(value, MinQuantity, Math.Max(MinQuantity, maxAmount));
                RenderDetails();
            }, () => status ?? "", gold, showAmount ? pickMax : null);
        // The status line turns red only when it shows the card's own refusal, the button is
        // locked and no infusion or extraction is running.
        bool ownRefusal = refusal == null || status == refusal;
        this.status.EnableInClassList("bad", ownRefusal && !canSubmit &&
            AlchemyLogic?.Pending != true && AlchemyLogic?.IsExtracting != true);
        action.EnableInClassList("ll-btn-main", canSubmit);
        action.EnableInClassList("ll-btn-locked", !canSubmit);
        PanelWindowSizing.CraftLock(action, !canSubmit);
    }
    /// <summary>
    /// Polled by the host. It ticks the drawer logic, gathers every value the alchemy cards show,
    /// and returns without rendering when all equal what was drawn last. The status delegate,
    /// recipe and snapshot are compared by reference, so any new CraftingData object forces a
    /// redraw.
    /// </summary>
    public void TickAlchemy()
    {
        if (!AlchemyStation || disposed) return;
        var logic = AlchemyLogic;
        if (logic == null) return;
        logic.TickStation();
        bool pending = logic.Pending;
        bool extracting = logic.IsExtracting;
        Func<string> status = logic.StationStatus;
        var recipe = logic.Recipe;
        bool alchemy = ObjectHelper.Current?.PlayerGeneral?.FeatureOn("alchemy_v1") == true;
        bool catalyst = logic.HasCatalyst;
        var potion = logic.SelectedPotion;
        int potionId = potion?.itemUniqueID ?? -1;
        int potionItem = potion?.itemID ?? -1;
        int potionCharges = logic.SelectedPotionCharges;
        int known = KnownInfusionCount();
        int tier = HighestTierNow;
        long? xp = AlchemyXpNow;
        string language = LocalizationManager.Language;
        if (alchemyShown && pending == shownPending && extracting == shownExtracting
            && ReferenceEquals(status, shownStatus) && ReferenceEquals(recipe, shownRecipe) && alchemy == shownAlchemy
            && catalyst == shownCatalyst && potionId == shownPotion
            && potionItem == shownPotionItem && potionCharges == shownPotionCharges
            && known == shownKnown && ReferenceEquals(data, shownData) && xp == shownXp && tier == shownTier
            && language == shownLanguage) return;
        // The shown status, recipe and potion values below are read from the logic again after
        // Render, which can select a different recipe, so the next tick compares against what was
        // drawn.
        Render();
        alchemyShown = true;
        shownPending = pending;
        shownExtracting = extracting;
        shownStatus = logic.StationStatus;
        shownRecipe = logic.Recipe;
        shownAlchemy = alchemy;
        shownCatalyst = logic.HasCatalyst;
        shownPotion = logic.SelectedPotion?.itemUniqueID ?? -1;
        shownPotionItem = logic.SelectedPotion?.itemID ?? -1;
        shownPotionCharges = logic.SelectedPotionCharges;
        shownKnown = known;
        shownData = data;
        shownXp = xp;
        shownTier = tier;
        shownLanguage = language;
    }
    /// <summary>
    /// Same count as KnownInfusions.Count without building a list, for the per-tick comparison.
    /// </summary>
    int KnownInfusionCount()
    {
        var knowledge = Knowledge;
        if (knowledge == null) return 0;
        int count = 0;
        for (int i = 0; i < Infusions.Count; i++)
            if (knowledge.HasDiscovered(Infusions[i].ID)) count++;
        return count;
    }
    /// <summary>
    /// A batch object exists from StartSelectedCraft until Complete or CancelMaxBatch.
    /// </summary>
    internal bool MaxBatchActive => maxBatch != null;
    internal bool MaxBatchReady => maxBatch?.Ready == true;
    /// <summary>
    /// Max is offered only when the recipe costs gold or at least one material, since only those
    /// limit what can be afforded.
    /// </summary>
    bool CanSelectMax => selected != null && (selected.gold_required > 0 ||
        data.Requirements(selected).Any(pair => pair.Value > 0));
    /// <summary>
    /// Turning Max on sets the amount to what can be afforded, capped by the picker limit and at
    /// least 1; e.g. limit 50 and 12 affordable gives 12, 0 affordable gives 1.
    /// </summary>
    void PickMax()
    {
        if (ExplainCraftLock()) return;
        maxSelected = !maxSelected;
        if (maxSelected)
            quantity = Math.Max(MinQuantity, Math.Min(MaxQuantity, data.AffordableQuantity(selected)));
        result = "";
        RenderDetails();
    }
    /// <summary>
    /// In order-amount mode, untimed crafts of more than one go through a batch limited to the
    /// typed amount; outside that mode a batch is used only when Max is selected. Anything else
    /// starts a single craft, and a batch whose first send fails is dropped.
    /// </summary>
    void StartSelectedCraft(craftingRecipe recipe, int amount)
    {
        bool ordered = data.CraftOrderAmountOn && !CraftingData.IsTimed(recipe) && amount > 1;
        if (!(data.CraftOrderAmountOn ? ordered : maxSelected))
        {
            StartCraft(recipe, amount);
            return;
        }
        maxBatch = new CraftingMaxBatch();
        if (ordered) maxBatch.LimitTo(amount);
        if (!SendMaxBatch(recipe)) maxBatch = null;
    }
    /// <summary>
    /// Sends the next part of a batch: the amount is the smaller of the recipe's batch limit and
    /// what can be afforded. It returns false when that is below 1 or the selection has a problem,
    /// otherwise whatever the batch's TrySend returns.
    /// </summary>
    bool SendMaxBatch(craftingRecipe recipe)
    {
        int craftLimit = data.MaxBatch(recipe);
        int affordable = data.AffordableQuantity(recipe);
        int amount = Math.Min(craftLimit, affordable);
        if (amount < 1) return false;
        if (data.Problem(recipe, amount) != "") return false;
        return maxBatch.TrySend(affordable, craftLimit, value =>
        {
            // Outside order-amount mode the picker shows the amount actually sent.
            if (!data.CraftOrderAmountOn) quantity = value;
            StartCraft(recipe, value);
        });
    }
    /// <summary>
    /// The batch continues (the result is stored, not shown) only when it is active, no stop was
    /// asked, the reason is empty or "satchel_failed", and the batch accepts the answer. With a
    /// known attempted count, acceptance needs it to equal the in-flight count; otherwise it needs
    /// success or a satchel failure. Any other answer ends the craft through Complete.
    /// </summary>
    internal void CompleteMaxBatch(bool success, string reason, int attempted)
    {
        if (maxBatch != null && !stopRequested && (reason == "" || reason == "satchel_failed")
            && maxBatch.Accept(attempted >= 0
                ? attempted == maxBatch.InFlight : success || reason == "satchel_failed"))
        {
            lastMaxSuccess = success;
            lastMaxReason = reason;
            return;
        }
        Complete(success, reason);
    }
    /// <summary>
    /// Between sends, a failed next send finishes with the last stored batch result.
    /// </summary>
    internal void AdvanceMaxBatch()
    {
        if (!MaxBatchReady || SendMaxBatch(pendingRecipe)) return;
        Complete(lastMaxSuccess, lastMaxReason);
    }
    /// <summary>
    /// ended is read before cancelling; only a batch that was waiting between sends is completed
    /// here, since an in-flight part still expects its answer.
    /// </summary>
    internal void CancelMaxBatch()
    {
        bool ended = MaxBatchReady;
        maxBatch?.Cancel();
        maxBatch = null;
        // Stopping clears a Max selection.
        maxSelected = false;
        if (ended) Complete(lastMaxSuccess, lastMaxReason);
    }
    /// <summary>
    /// On the phone floor the head result slot takes the material box row height.
    /// </summary>
    float HeadTapSlot => Root.ClassListContains("craft-floor")
        ? MaterialBoxRowHeight : HeadSlot;
    bool Station => StationMode != CraftingStations.Station.Menu;
    /// <summary>
    /// Tiles per station page; e.g. 45 recipes make 3 pages, the last with 5 tiles.
    /// </summary>
    public const int StationGridCells = 20;
    const string NoChanceValue = "—";
    const float GridSlot = 88f;
    const float HeadSlot = 88f;
    const float NeedSlot = 56f;
    const float MaterialBoxRowHeight = 92f;
    const float TargetPixels = 52f;
    const float MaterialSlotSize = 40f;
    const float RowMaterialSlotSize = 24f;
    VisualElement workStrip;
    Label workText;
    internal const float StripSlot = 56f;

    /// <summary>
    /// The class string is split on spaces, so several classes can be passed at once.
    /// </summary>
    static VisualElement Box(VisualElement parent, string name, string classes)
    {
        var element = new VisualElement { name = name };
        foreach (var item in classes.Split(' ')) element.AddToClassList(item);
        parent.Add(element);
        return element;
    }

    /// <summary>
    /// The click is dropped after disposal; the title is bound through the localization tree, so it
    /// is evaluated again on each refresh.
    /// </summary>
    Button Plain(VisualElement parent, string name, Func<string> title, Action action, string classes)
    {
        var button = new Button(() =>
        {
            if (!disposed) action();
        }) { name = name };
        foreach (var item in classes.Split(' ')) button.AddToClassList(item);
        parent.Add(button);
        _localization.Bind(button, title);
        return button;
    }

    /// <summary>
    /// Returns the inner label, not the wrapping box, so callers such as AddBundleFilter add to the
    /// label row; the text is upper-cased on every refresh.
    /// </summary>
    VisualElement LabelLine(VisualElement parent, string name, Func<string> text)
    {
        var box = Box(parent, name, "minions-window st-label");
        var label = MinionKit.LabelLine("");
        box.Add(label);
        _localization.Bind(label.Q<Label>(null, "mk-tab-text"), () => text().ToUpperInvariant());
        return label;
    }

    /// <summary>
    /// The level badge appears only for a positive level. Locked tiles get the craft lock and never
    /// the missing mark, which only unlocked tiles with short materials receive.
    /// </summary>
    Button StationTile(VisualElement grid, string id, Action<VisualElement> picture, int level,
        bool locked, bool missing, bool chosen, Action choose, object row = null)
    {
        var tile = Plain(grid, "recipe-" + id, () => "", choose, "recipe st-tile craft-btn");
        tile.userData = row;
        picture(tile);
        if (level > 0)
        {
            var levelLabel = new Label(level.ToString())
            { name = "recipe-level", pickingMode = PickingMode.Ignore };
            levelLabel.AddToClassList("st-level");
            tile.Add(levelLabel);
        }
        tile.EnableInClassList("craft-pc-selected", chosen);
        tile.EnableInClassList("st-tile-locked", locked);
        if (locked) PanelWindowSizing.CraftLock(tile, true);
        else if (missing)
        {
            var mark = new Label("!") { name = "recipe-missing", pickingMode = PickingMode.Ignore };
            mark.AddToClassList("st-missing-mark");
            tile.Add(mark);
        }
        return tile;
    }

    // Only the forge shows the mining hint.
    internal static bool MiningHintAt(CraftingStations.Station station)
    {
        return station == CraftingStations.Station.Forge;
    }

    // Pages a station's recipe tiles.
    void StationGrid(int count, ref int page, Action<int, VisualElement> build, Action<int> turn)
    {
        var list = Box(recipes, "list", "st-grid");
        int pages = Math.Max(MinQuantity, (count + StationGridCells - 1) / StationGridCells);
        page = Mathf.Clamp(page, 0, pages - 1);
        for (int i = page * StationGridCells; i < Math.Min(count, (page + 1) * StationGridCells); i++)
            build(i, list);
        if (pages <= 1) return;
        // A ref parameter cannot be captured by the lambdas, so the clamped page is copied into
        // current.
        int current = page;
        var pager = Box(recipes, "pager", "pager st-pager");
        Plain(pager, "recipes-prev", () => "‹", () =>
        {
            if (ExplainCraftLock()) return;
            if (current > 0) turn(-1);
        }, "ll-btn ll-v3-button st-square").EnableInClassList("st-dim", current == 0);
        Text(pager, () => (current + 1) + " / " + pages, "muted");
        Plain(pager, "recipes-next", () => "›", () =>
        {
            if (ExplainCraftLock()) return;
            if (current < pages - 1) turn(1);
        }, "ll-btn ll-v3-button st-square").EnableInClassList("st-dim", current >= pages - 1);
    }

    /// <summary>
    /// Checks the per-craft requirements, i.e. for a quantity of one, not the chosen quantity.
    /// </summary>
    bool MissingMaterial(craftingRecipe recipe)
    {
        return data.Requirements(recipe).Any(pair => data.Held(pair.Key) < pair.Value);
    }
    /// <summary>
    /// On the alchemy table outside the essence step the cards replace this grid; otherwise a
    /// label, the optional colour filter and one tile per available recipe are built.
    /// </summary>
    void RenderStationGrid()
    {
        if (AlchemyStation && !EssenceStepShown)
        {
            RenderAlchemyCards();
            return;
        }
        var line = LabelLine(recipes, "recipes-label",
            () => CraftingData.Text("recipes", "Recipes"));
        if (ShowingBundles)
            AddBundleFilter(line);
        var shown = Available.ToList();
        StationGrid(shown.Count, ref recipePage, (i, grid) =>
        {
            var recipe = shown[i];
            bool thin = BelowRecipeLevel(recipe);
            StationTile(grid, recipe.ID.ToString(), tile =>
                ResultSlot(tile, recipe, "recipe-icon st-slot", GridSlot, chipCount: ShowingBundles),
                recipe.profession_level_required, thin, MissingMaterial(recipe), selected == recipe,
                () =>
                {
                    // Choosing a tile is refused while locked and resets amount, Max and the last
                    // result.
                    if (ExplainCraftLock()) return;
                    selected = recipe;
                    quantity = MinQuantity;
                    maxSelected = false;
                    result = "";
                    RenderLists();
                    RenderDetails();
                }, recipe);
        }, change =>
        {
            recipePage += change;
            Render();
        });
    }

    /// <summary>
    /// Alchemy steps other than essences use their own cards; everything else builds the head card,
    /// stats, needs and foot from the selected recipe.
    /// </summary>
    void RenderStationDetail()
    {
        if (AlchemyStation && !EssenceStepShown)
        {
            RenderAlchemyDetails();
            return;
        }
        if (selected == null)
        {
            // On the Loom's bundle step with nothing to pack, ask for materials.
            Text(detail, () => IsLoom && loomStep == 2
                ? CraftingData.Text("loom.no.material", "Bring materials to pack.")
                : CraftingData.Text("empty", "No recipes available."), "description");
            // Only the forge passes MiningHintAt, so the hint is shown there whenever nothing is
            // selected.
            if (MiningHintAt(StationMode)
                && (StationMode == CraftingStations.Station.Forge || data.HasNoOre()))
                AppendMiningHint(detail);
            if (result != "")
            {
                var feedback = Box(detail, "craft-feedback", "craft-feedback");
                status = Text(feedback, ResolveStatus, "status");
                status.name = "craft-status";
            }
            return;
        }
        var recipe = selected; // a lambda kept on a view outlives `selected`
        bool loom = CraftingData.IsLoomItem(recipe);
        var card = StationHead(top => ResultSlot(top, recipe, "result-icon st-result",
                HeadTapSlot, tappable: true),
            () => CraftingData.Name(recipe), () => HeadLine(recipe), out var copy);
        // With a recipe selected the hint appears only when the snapshot reports no ore.
        if (MiningHintAt(StationMode) && data.HasNoOre()) AppendMiningHint(copy);
        MakeStat(card, "level", () => data.MakeStats(recipe).Item2.ToString(),
            () => CraftingData.Text("make.needed", "Needs level"));
        // The tuple's items are used as: skill, needed level, chance, XP gain, at-level-limit
        // flag, and a flag that replaces the chance with a dash.
        var makeStats = data.MakeStats(recipe);
        // Loom items on any step but 1 are captioned as never failing, as are recipes whose last
        // MakeStats flag is set.
        bool neverFails = makeStats.Item6 || loom && CraftingData.LoomStep(recipe.ID) != 1;
        var chance = MakeStat(card, "chance", () => makeStats.Item6 ? NoChanceValue :
            data.MakeStats(recipe).Item3 + "%",
            () => neverFails ? CraftingData.Text("loom.never.fails", "Never fails")
                : CraftingData.Text("make.success", "Success"));
        // The meal mark only goes on a real, positive success chance while the meal runs.
        if (!loom && !makeStats.Item6 && makeStats.Item3 > 0 && WorkMealHud.Running) MealMark(chance);
        // The third stat is the loom effect for loom items, else the recipe's effect when it has
        // one, else the XP gain.
        if (loom) MakeStat(card, "effect", () => data.LoomEffect(recipe),
            () => CraftingData.LoomEffectCaption(recipe));
        else if (CraftingData.Effect(recipe, out string effect, out string effectCaption))
            MakeStat(card, "effect", () => effect, () => effectCaption);
        else MakeStat(card, "xp", () => data.MakeStats(recipe).Item5 ? "0" :
            "+" + data.MakeStats(recipe).Item4.ToString("N0"), () => XpCaption(recipe));
        // Needs are scaled by the amount in long before multiplying, so large per-craft amounts
        // times large quantities cannot overflow int.
        StationNeeds(data.Requirements(recipe).Select(pair =>
            new KeyValuePair<material.material_translation, long>(pair.Key,
                (long)pair.Value * Math.Max(MinQuantity, quantity))).ToList());
        string problem = data.SelectionProblem(recipe, quantity);
        bool submitLocked = !CanSubmit(problem);
        // The amount row appears only when more than one can be chosen; the gold shown is the
        // per-craft gold times the quantity.
        var action = StationAction(() => StationActionText(recipe), SubmitOrStop,
            MaxQuantity > MinQuantity, quantity, MaxQuantity, ChangeQuantity,
            ResolveStatus, (long)recipe.gold_required * Math.Max(0, quantity),
            CanSelectMax ? PickMax : (Action)null);
        SetCraftLock(action, submitLocked);
        // Red after a failed craft, or while the button is locked with nothing pending and no
        // result shown.
        status.EnableInClassList("bad", result == "failed" || submitLocked && !pending && result == "");
    }

    /// <summary>
    /// Lures show their per-craft output; item results show the purpose line; material results add
    /// the held count of the output material.
    /// </summary>
    string HeadLine(craftingRecipe recipe)
    {
        string purpose = CraftingData.IsLoomItem(recipe) ? data.LoomSummary(recipe)
            : CraftingData.IsEssence(recipe) ? CraftingData.Variant(recipe)
            : CraftingData.Purpose(recipe);
        if (recipe.IsLureRecipe()) return CraftingData.Text("output", "Output per craft:") + " " +
            Math.Max(MinQuantity, recipe.lure_amount_crafted).ToString();
        if (recipe.ItemID_crafted_result != -1) return purpose;
        string held = string.Format(Craft("ui.minions.cage.youhave", "You have {0}"),
            data.Held(recipe.material_crafted_result).ToString("N0"));
        return string.IsNullOrEmpty(purpose) ? held : purpose + " · " + held;
    }

    /// <summary>
    /// Returns the stats row; copy gives callers the text block so they can add lines such as the
    /// mining hint.
    /// </summary>
    VisualElement StationHead(Action<VisualElement> picture, Func<string> name, Func<string> line, out VisualElement copy)
    {
        var card = Box(detail, "make-card", "make-card");
        var top = Box(card, "make-top", "make-top");
        picture(top);
        copy = Box(top, "make-copy", "make-copy");
        Text(copy, name, "make-name heading");
        if (line != null) Text(copy, line, "make-purpose");
        return Box(card, "make-stats", "make-stats");
    }

    void MealMark(VisualElement box)
    {
        Icon(box, WorkMealHud.Icon, "make-meal");
    }

    VisualElement MakeStat(VisualElement parent, string id, Func<string> value, Func<string> caption)
    {
        var box = Element(parent, "make-stat-" + id, "make-stat");
        Text(box, value, "make-stat-value").name = "make-stat-" + id + "-value";
        Text(box, caption, "make-stat-caption").name = "make-stat-" + id + "-caption";
        return box;
    }

    /// <summary>
    /// The enum name in lower case is the key ProfessionsView.Name looks up.
    /// </summary>
    static string SkillName(ProfessionSkill skill)
    {
        return ProfessionsView.Name(skill.ToString().ToLowerInvariant());
    }

    /// <summary>
    /// Builds the heading and one tappable cell per need; more than two needs add st-many.
    /// </summary>
    void StationNeeds(List<KeyValuePair<material.material_translation, long>> needs)
    {
        LabelLine(detail, "materials-heading",
            () => CraftingData.Text("needs", "Needs"));
        var list = Box(detail, "materials", "materials");
        list.EnableInClassList("st-many", needs.Count > 2);
        // Overflowing needs are tightened; on the phone floor a second
        // overflow packs them four to a row.
        void Fit()
        {
            // Nothing to do when empty or when the last cell ends within half a pixel of the
            // list's bottom.
            if (list.childCount == 0 || list[list.childCount - 1].worldBound.yMax <= list.worldBound.yMax + 0.5f) return;
            if (!list.ClassListContains("st-tight"))
            {
                list.AddToClassList("st-tight");
                // On the phone floor the check runs again after the tight layout applies, so a
                // second overflow can switch to four per row.
                if (Root.ClassListContains("craft-floor")) list.schedule.Execute(Fit);
            }
            else if (Root.ClassListContains("craft-floor"))
                list.AddToClassList("st-four");
        }
        foreach (var pair in needs)
        {
            var key = pair.Key;
            long needed = pair.Value;
            // short_ compares the held count with the total need for the chosen amount.
            bool short_ = data.Held(key) < needed;
            var cell = Box(list, "material-cell", "material-cell");
            var tile = Plain(cell, "material-" + (int)key, () => "",
                () => ShowMaterial(key), "material craft-btn");
            tile.EnableInClassList("st-missing", short_);
            MaterialSlot(tile, list_of_resourcesDB.instance.getItemIcon(key),
                "material-icon st-need-slot", NeedSlot);
            var copy = Box(tile, "copy", "material-copy");
            MaterialName(copy, key);
            var amounts = Box(copy, "amounts", "st-amounts");
            // Each cell gets a need line, a held line and a held/needed line built from the same
            // two numbers.
            Text(amounts, () => string.Format(
                Craft("ui.smith.gate.kit.short", "Needs {0}"), needed.ToString("N0")), "st-need muted");
            Text(amounts, () => string.Format(
                Craft("ui.minions.cage.youhave", "You have {0}"),
                data.Held(key).ToString("N0")), "amount st-held").EnableInClassList("bad", short_);
            Text(amounts, () => data.Held(key).ToString("N0") + " / " + needed.ToString("N0"),
                    "amount st-short").EnableInClassList("bad", short_);
        }
        // Fit runs on every geometry change of the list.
        list.RegisterCallback<GeometryChangedEvent>(_ => Fit());
    }

    /// <summary>
    /// "Missing materials" replaces the action text only when nothing is pending and the problem is
    /// exactly the materials message.
    /// </summary>
    string StationActionText(craftingRecipe recipe)
    {
        string problem = data.SelectionProblem(recipe, quantity);
        return pending || !MaterialsProblem(problem) ? ActionText() : MissingMaterialsText();
    }

    static string MissingMaterialsText()
    {
        return CraftingData.Text("missing.materials", "Missing materials");
    }

    /// <summary>
    /// Matches the localized materials error text, so it is compared in the current language.
    /// </summary>
    static bool MaterialsProblem(string problem)
    {
        return !string.IsNullOrEmpty(problem)
            && problem == CraftingData.Text("materials.error", "Not enough materials.");
    }

    /// <summary>
    /// The materials message is dropped here, so only other problems reach a station's status line.
    /// </summary>
    string StationProblemLine()
    {
        string problem = selected == null ? "" : data.SelectionProblem(selected, quantity);
        return MaterialsProblem(problem) ? "" : problem;
    }

    /// <summary>
    /// Builds the foot: status, optional gold, amount row, optional Max button, and returns the
    /// submit button for the caller to lock.
    /// </summary>
    Button StationAction(Func<string> text, Action submit, bool amountRow, int amount, int most,
        Action<int> setAmount, Func<string> statusText, long gold, Action pickMax = null)
    {
        var foot = Box(detail, "craft-foot", "st-foot");
        var feedback = Box(foot, "craft-feedback", "craft-feedback");
        status = Text(feedback, statusText, "status");
        status.name = "craft-status";
        if (gold > 0)
        {
            var goldRow = Box(feedback, "craft-gold", "gold-info");
            Icon(goldRow, list_of_resourcesDB.instance.getItemIcon(7700), "gold-icon");
            Text(goldRow, () => gold.ToString("N0"), "muted");
        }
        // The feedback area is marked empty only when there is no gold and the status text is
        // empty at build time.
        feedback.EnableInClassList("st-empty", gold <= 0 && string.IsNullOrEmpty(statusText()));
        var action = Box(foot, "action", "craft-action");
        // amount is the value captured when the foot was built, and each press re-renders, so
        // bounds are checked against 1 and most with a warning at either end.
        void Change(int change)
        {
            if (ExplainCraftLock()) return;
            if (change < 0 && amount <= 1 || change > 0 && amount >= most)
            {
                ArmoryLocalizationHelper.ShowWarning(ObjectHelper.Current, change < 0
                    ? string.Format(ProfessionsView.T("craft.minimum", "Minimum quantity: {0}"), MinQuantity)
                    : string.Format(ProfessionsView.T("craft.max", "Maximum quantity: {0}"), most), false);
                return;
            }
            setAmount(amount + change);
        }
        if (amountRow)
        {
            Plain(action, "craft-minus", () => "−", () => Change(-1), "ll-btn ll-v3-button st-square").EnableInClassList("st-dim", amount <= 1);
            // A delayed field reports a value only when editing ends, not on each keystroke.
            var amountField = new QuantityField
            {
                name = "craft-quantity", value = amount, isDelayed = true
            };
            amountField.AddToClassList("quantity");
            amountField.RegisterValueChangedCallback(evt =>
            {
                if (ExplainCraftLock()) return;
                // Typed values are clamped to 1..most before being passed on.
                setAmount(Mathf.Clamp(evt.newValue, MinQuantity, most));
            });
            action.Add(amountField);
            Plain(action, "craft-plus", () => "+", () => Change(1), "ll-btn ll-v3-button st-square").EnableInClassList("st-dim", amount >= most);
        }
        if (pickMax != null) Plain(action, "craft-max", () => CraftingData.Text("max", "Max"), pickMax,
            "ll-btn ll-v3-button st-max").EnableInClassList("ll-tab-selected", maxSelected);
        return Plain(action, "craft-submit", text, submit, "craft-primary ll-btn ll-v3-button");
    }

    /// <summary>
    /// At a station, true while a craft that waits at the station is pending with world crafting
    /// on, or while an extraction runs, unless the player chose the full window.
    /// </summary>
    public bool AtWork => !windowAtWork && Station && ((pending && data.WorldCraftOn
        && WaitsAtStation(pendingRecipe)) || AlchemyExtracting);
    public void ShowWindowAtWork()
    {
        windowAtWork = true;
        RenderWork();
    }
    /// <summary>
    /// Timed crafts, essences moved to the table and hooks moved to the forge are worked at the
    /// station.
    /// </summary>
    bool WaitsAtStation(craftingRecipe recipe)
    {
        return CraftingData.IsTimed(recipe) || EssenceMoved(recipe) || HooksMoved(recipe);
    }

    public string WorkStoppedBy => refusal ?? "";

    public string WorkResultLine => result == "" ? "" : ResolveStatus();
    bool AlchemyExtracting => AlchemyStation && AlchemyLogic?.IsExtracting == true;

    /// <summary>
    /// While AtWork and attached, Root is hidden and a strip is added to Root's parent; otherwise
    /// the strip is removed. The strip's icon and name are fixed when built, and only its line is
    /// updated afterwards.
    /// </summary>
    void RenderWork()
    {
        bool show = AtWork && Root.parent != null;
        Root.style.display = show ? DisplayStyle.None : DisplayStyle.Flex;
        if (!show)
        {
            // Without a strip there is nothing to tear down.
            if (workStrip == null) return;
            _localization.Unbind(workStrip);
            workStrip.RemoveFromHierarchy();
            workStrip = null;
            workText = null;
            return;
        }
        if (workStrip == null)
        {
            workStrip = Box(Root.parent, "craft-work-strip", "crafting craft-pc st-strip");
            workStrip.EnableInClassList("craft-pc-readable", Root.ClassListContains("craft-pc-readable"));
            // During extraction the strip shows the extract of the current tier, otherwise the
            // pending recipe's result.
            if (AlchemyExtracting)
                MaterialSlot(workStrip, list_of_resourcesDB.instance?.getItemIcon(
                    AlchemyRules.Extract(extractTier)), "st-strip-slot", StripSlot);
            else ResultSlot(workStrip, pendingRecipe, "st-strip-slot", StripSlot);
            string stripName = AlchemyExtracting
                ? CraftingData.Local("material.name." + (int)AlchemyRules.Extract(extractTier))
                : CraftingData.Name(pendingRecipe);
            Text(workStrip, () => stripName, "st-strip-name heading");
            workText = Text(workStrip, WorkLine, "st-strip-count muted");
            Plain(workStrip, "craft-work-stop", () => ProfessionsView.T("craft.stop", "Stop"),
                StopWork, "ll-btn ll-v3-button st-strip-stop");
        }
        workText.text = WorkLine();
    }
    // Updates the work strip's line without rebuilding it.
    public void RefreshWork()
    {
        if (workText == null) return;
        string line = WorkLine();
        if (workText.text != line) workText.text = line;
    }

    string WorkLine()
    {
        // Extraction shows the drawer logic's line, a pending craft the resolved status, otherwise
        // empty.
        return AlchemyExtracting ? AlchemyLogic.StatusLine
            : pending ? ResolveStatus() : "";
    }

    /// <summary>
    /// Extraction stops by asking for a batch of zero; other work stops through SubmitOrStop, whose
    /// stop branch runs while CanStop holds.
    /// </summary>
    void StopWork()
    {
        if (AlchemyExtracting) AlchemyLogic.MakeExtracts(0);
        else if (CanStop) SubmitOrStop();
    }


    public VisualElement Root { get; }
    /// <summary>
    /// Bundle recipes of the profession with at least 10 held, the same count the tile chip shows.
    /// </summary>
    IEnumerable<craftingRecipe> BundleRows => AvailableFor(profession)
        .Where(r => CraftingData.BundleGroup(r) >= 0
            && data.BundleHeld(r) >= 10);
    /// <summary>
    /// Useful only with more than BundleFilterFrom rows in more than one colour; e.g. five rows all
    /// green give false.
    /// </summary>
    bool BundleFilterUseful()
    {
        var rows = BundleRows.ToList();
        return rows.Count > BundleFilterFrom
            && rows.Select(CraftingData.BundleGroup).Distinct().Count() > 1;
    }
    /// <summary>
    /// On the bundle step, rows of the chosen colour (or all) ordered by held count, most first;
    /// otherwise the profession's filtered recipes.
    /// </summary>
    IEnumerable<craftingRecipe> Available => ShowingBundles
        ? BundleRows.Where(r => loomBundleGroup < 0 || CraftingData.BundleGroup(r) == loomBundleGroup)
            .OrderByDescending(data.BundleHeld)
        : AvailableFor(profession);
    /// <summary>
    /// A recipe passes when it belongs to the profession and every visibility rule holds. In the
    /// mode whose numeric value is zero, station recipes are left out while stations are on; in any
    /// other mode only AtStation's recipes pass, and the cooking fire also filters by step.
    /// </summary>
    IEnumerable<craftingRecipe> AvailableFor(CraftingProfession skill)
    {
        return catalog.Where(r => ProfessionOf(r) == skill
            && (Station || !data.BoxesGone || !CraftingData.IsBox(r))
            && !PvpEquipment.IsParked(r.ItemID_crafted_result)
            && !OrbRewardRules.IsHidden(r.ItemID_crafted_result)
            && !craftingRecipesDatabase.IsRetiredJewel(r.ItemID_crafted_result)
            && (!CraftingData.IsSmelt(r) || data.ShowsSmelt(r))
            && (!CraftingData.IsWeave(r) || data.ShowsWeave(r))
            && (!CraftingData.IsLoomItem(r) || (IsLoom && data.ShowsLoomItem(r)))
            && (!CraftingData.IsCooking(r) || data.ShowsCookingRecipe(r))
            && ((int)StationMode == 0 ? (!data.StationsOn || !AtStationOf(r)) : AtStation(r))
            && (!IsCookingFire || CookingStepHas(r)));
    }
    bool EssenceMoved(craftingRecipe r) => data.EssenceAtTable && CraftingData.IsEssence(r);
    bool HooksMoved(craftingRecipe r) => data.HooksAtForge && r != null && r.IsLureRecipe();
    /// <summary>
    /// Hooks are listed at the forge only on the hooks step and only when the snapshot moves hooks
    /// there.
    /// </summary>
    bool ForgeHooksShown => StationMode == CraftingStations.Station.Forge
        && forgeStep == CraftingView.ForgeHookStep && data.HooksAtForge;
    /// <summary>
    /// Refused while locked or outside the forge; the hooks step falls back to 0 without
    /// HooksAtForge, and choosing the current step does nothing.
    /// </summary>
    public void ShowForgeStep(int step)
    {
        if (disposed || ChoicesLocked || StationMode != CraftingStations.Station.Forge) return;
        if (step == CraftingView.ForgeHookStep && !data.HooksAtForge) step = 0;
        if (forgeStep == step) return;
        forgeStep = step;
        recipePage = 0;
        quantity = 1;
        maxSelected = false;
        result = "";
        selected = Available.FirstOrDefault();
        Dismiss();
        Render();
    }
    CraftingProfession ProfessionOf(craftingRecipe r)
    {
        // Essences are made at the Alchemy Table.
        return EssenceMoved(r) ? CraftingProfession.Alchemy : CraftingData.Profession(r);
    }
    /// <summary>
    /// True for recipes that belong to some station, which the menu hides while stations are on.
    /// </summary>
    bool AtStationOf(craftingRecipe r)
    {
        return CraftingData.IsSmelt(r) || CraftingData.IsWeave(r) || CraftingData.IsCooking(r)
            || ProfessionOf(r) == CraftingProfession.Alchemy || HooksMoved(r);
    }

    public CraftingStations.Station StationMode { get; private set; }
    /// <summary>
    /// Called for forge step 1 instead of switching the view itself.
    /// </summary>
    public Action<CraftingStations.Station, int> OpenStationStep { get; set; }
    /// <summary>
    /// The loom matches a recipe's loom step to the current step; the alchemy table lists recipes
    /// only on the essence step; other modes list none.
    /// </summary>
    bool AtStation(craftingRecipe r) => StationMode switch
    {
        CraftingStations.Station.Forge => ForgeHooksShown ? HooksMoved(r) : CraftingData.IsSmelt(r),
        CraftingStations.Station.Loom => CraftingData.LoomStep(r.ID) == loomStep,
        CraftingStations.Station.CookingFire => CraftingData.IsCooking(r),
        CraftingStations.Station.AlchemyTable => EssenceStepShown && EssenceMoved(r),
        _ => false,
    };
    /// <summary>
    /// The forge and any other station default to smithing.
    /// </summary>
    static CraftingProfession StationProfession(CraftingStations.Station station) => station switch
    {
        CraftingStations.Station.Loom => CraftingProfession.Tailoring,
        CraftingStations.Station.CookingFire => CraftingProfession.Cooking,
        CraftingStations.Station.AlchemyTable => CraftingProfession.Alchemy,
        _ => CraftingProfession.Smithing,
    };
    // The Loom's third step lists the bundles of every colour.
    bool ShowingBundles => IsLoom && loomStep == 2;
    bool IsLoom => StationMode == CraftingStations.Station.Loom;
    bool IsCookingFire => StationMode == CraftingStations.Station.CookingFire;
    /// <summary>
    /// The loom has 4 steps with orders and 1 without; the cooking fire, alchemy with essences and
    /// the forge with hooks have 3; the rest 2. e.g. alchemy without essences gives 2, since
    /// &amp;&amp; binds tighter than ||.
    /// </summary>
    int StepCount() => IsLoom ? (data.LoomOrders ? 4 : 1)
        : IsCookingFire || AlchemyStation
            && data.EssenceAtTable || StationMode == CraftingStations.Station.Forge
            && data.HooksAtForge ? 3 : 2;
    const int CookingSteps = 3;
    static int CookingStepOf(craftingRecipe r) => CraftingData.CookingStep(r);
    bool CookingStepHas(craftingRecipe r) => CraftingData.InCookingStep(r, cookingStep);
    /// <summary>
    /// Resets paging, amount, Max and result, and selects the first recipe of the new step.
    /// </summary>
    void SelectCookingStep(int step)
    {
        if (step == cookingStep) return;
        cookingStep = step;
        recipePage = 0;
        quantity = 1;
        maxSelected = false;
        result = "";
        selected = Available.FirstOrDefault();
        Dismiss();
        Render();
    }
    public const float PendingTimeout = 15f;
    /// <summary>
    /// Same resets as the cooking step, plus the colour filter.
    /// </summary>
    private void SelectLoomStep(int step)
    {
        if (loomStep == step) return;
        loomStep = step;
        // Each step starts with every colour shown.
        loomBundleGroup = -1;
        recipePage = 0;
        quantity = MinQuantity;
        maxSelected = false;
        result = "";
        selected = Available.FirstOrDefault();
        Dismiss();
        Render();
    }
    /// <summary>
    /// Seconds added per item in SmeltDeadline on top of a fixed five.
    /// </summary>
    public const float SmeltStorageWait = 60f;
    bool maxSelected;
    CraftingMaxBatch maxBatch;
    bool lastMaxSuccess;
    string lastMaxReason;
    /// <summary>
    /// Refused while locked or during alchemy work. It resets all step indexes and the colour
    /// filter, toggles the station classes, gives stations the base touch size, picks the station's
    /// profession or keeps the current one in the menu, and redraws.
    /// </summary>
    public void SetStation(CraftingStations.Station station)
    {
        if (disposed || ChoicesLocked || AlchemyWorkPending) return;
        StationMode = station;
        cookingStep = 0;
        forgeStep = 0;
        loomStep = 0;
        loomBundleGroup = -1;
        Root.EnableInClassList("craft-station", station != CraftingStations.Station.Menu);
        Root.EnableInClassList("craft-loom", IsLoom);
        if (Station)
        {
            Root.RemoveFromClassList("craft-pc-compact-details");
            minimumTargetHeight = TargetPixels;
        }
        Dismiss();
        SetProfession(station == CraftingStations.Station.Menu
            ? profession : StationProfession(station));
        Render();
        _localization.Refresh();
    }

    const float RecipeRowText = 124f;

    /// <summary>
    /// Names come from the loom or cooking tables; the alchemy and forge steps use fixed labels
    /// keyed by their step index.
    /// </summary>
    static string StepName(CraftingStations.Station station, int step)
    {
        if (station == CraftingStations.Station.Loom)
            return CraftingData.LoomStepName(step);
        if (station == CraftingStations.Station.CookingFire)
            return CraftingData.CookingStepName(step);
        if (station == CraftingStations.Station.AlchemyTable)
            return step == CraftingView.EssenceStep
                ? CraftingData.Local("material.name." + 193)
                : step == 0 ? CraftingData.Text("step.extracts", "Make extracts")
                : CraftingData.Text("step.infuse", "Infuse a potion");
        return step == CraftingView.ForgeHookStep ? CraftingData.Text("hooks", "Fishing hooks")
            : step == 0 ? CraftingData.Text("smelt", "Smelt")
            : CraftingData.Text("step.kits", "Make kits");
    }

    /// <summary>
    /// Infusions count only when enabled and present; while stations are on they are not offered in
    /// the menu.
    /// </summary>
    bool HasInfusionRecipes => data.InfusionsEnabled && Infusions.Count > 0 && (!data.StationsOn || StationMode != CraftingStations.Station.Menu);
    bool HasRecipes(CraftingProfession skill) =>
        skill == CraftingProfession.Alchemy && HasInfusionRecipes ||
        AvailableFor(skill).Any();

    public Action<int> OpenInfusion { get; set; }
    public Action OpenSalvageBag { get; set; }
    public Action<ProfessionSkill> StopOrder { get; set; }
    /// <summary>
    /// The world layout keeps locked buttons enabled so a tap can explain the lock, and changes
    /// several status and layout choices.
    /// </summary>
    bool WorldLayout => data.WorldCraftOn && (IsCookingFire || IsLoom || CraftingData.IsTimed(selected)
        || ShowingInfusions || AlchemyStation);
    /// <summary>
    /// True while a craft is pending or the confirmation dialog is open.
    /// </summary>
    bool ChoicesLocked => pending || confirmationOpen;
    int MaterialsPerLine => !MenuTextStyles.PhoneFloorOn(Root) ? 3 : 2;
    bool ShowingInfusions => profession == CraftingProfession.Alchemy && selected == null;

    /// <summary>
    /// Builds the header, step tabs, profession tabs and the three body columns, registers focus,
    /// key and geometry handlers, selects a first recipe and renders.
    /// </summary>
    public CraftingView(VisualElement host, craftingRecipesDatabase database,
        Action<int, int> submit, Action dismiss)
    {
        Root = host.Q("crafting");
        _localization = new LocalizedVisualTree(Root);
        craft = submit;
        close = dismiss;
        // The concatenation order decides the order recipes appear in every list.
        catalog = database.craftingRecipes_list.Concat(craftingRecipesDatabase.SmeltRecipes)
            .Concat(CraftingData.WeaveRows).Concat(CraftingData.LoomRows)
            .Concat(CraftingData.DraughtRows).Concat(CraftingData.StockRows)
            .Concat(CraftingData.TreatRows).Concat(CraftingData.MealRows).ToList();
        Root.AddToClassList("craft-phone");

        var header = Element(Root, "header", "craft-header");
        this.header = header;
        var name = Text(header, () => StationMode == CraftingStations.Station.Menu ? CraftingData.Text("title", "Crafting") : CraftingStationVisual.Name(StationMode), "title");
        PanelWindowSizing.HeaderIdentity(name, "Crafting");
        PanelWindowSizing.HeaderHelp(name, "tutorial_crafting");
        stationLevel = Text(header, StationLevelText, "craft-station-level");
        stationLevel.style.display = DisplayStyle.None;
        salvageButton = new Button(() =>
        {
            if (!disposed && !ExplainCraftLock()) OpenSalvageBag?.Invoke();
        }) { name = "craft-salvage" };
        // The salvage button is sized to the touch minimum current at construction.
        salvageButton.style.minHeight = salvageButton.style.minWidth = minimumTargetHeight;
        header.Add(salvageButton);
        Fill(salvageButton, false);
        salvageButton.AddToClassList("craft-salvage");
        Icon(salvageButton, list_of_resourcesDB.instance.getCachedSpriteFromUi2Atlas("temper_mark_forge_rune"),
            "craft-salvage-icon");
        Text(salvageButton, () => CraftingData.Text("salvage.bag", "Salvage in bag"), "craft-salvage-label");

        var bank = Element(header, "craft-balance", "craft-balance");
        Icon(bank, list_of_resourcesDB.instance.getItemIcon(7700), "gold-icon");
        balance = Text(bank, () => data.Gold.ToString("N0"), "balance-value");

        stationSteps = Element(header, "station-steps", "craft-steps");
        for (int i = 0; i < 4; i++)
        {
            // A copy of the loop variable, so each closure keeps its own step.
            int index = i;
            Plain(stationSteps, "station-step-" + i, () => StepName(StationMode, index), () =>
            {
                if (AlchemyStation) SelectAlchemyStep(index);
                else if (IsCookingFire) SelectCookingStep(index);
                else if (IsLoom)
                {
                    if (!ExplainCraftLock()) SelectLoomStep(index);
                }
                else if (!disposed && !ExplainCraftLock())
                {
                    // Forge step 1 is handed to the host; other forge steps switch in place.
                    if (index == 1) OpenStationStep?.Invoke(StationMode, index);
                    else ShowForgeStep(index);
                }
            }, "ll-btn ll-v3-button ll-tab-button")
            .EnableInClassList("ll-tab-selected", i == 0);
        }
        stationSteps.style.display = DisplayStyle.None;
        var closeSlot = Element(header, "closeSlot", "close-slot");
        var closeButton = new Button(() => { if (!disposed) close(); }) { name = "craft-close" };
        closeSlot.Add(closeButton);
        InventoryPresentation.BindFlowClose(closeButton, header, TargetPixels);

        tabs = Element(Root, "professions", "craft-professions");
        foreach (var skill in Professions)
        {
            var tab = Button(tabs, "profession-" + skill, () => CraftingData.ProfessionName(skill),
                () => SelectProfession(skill), false);
            tab.AddToClassList("ll-btn"); tab.AddToClassList("ll-v3-button");
            tab.AddToClassList("ll-tab-button");
            tab.userData = skill;
        }

        var body = Element(Root, "body", "craft-body");
        categories = Element(body, "categories", "category-column");
        recipes = Element(body, "recipes", "recipe-column");
        detail = Element(body, "detail", "craft-detail");
        // Registered in the trickle-down phase so Tab is caught before focus moves.
        Root.RegisterCallback<KeyDownEvent>(ContainConfirmationKeys, TrickleDown.TrickleDown);
        Root.RegisterCallback<FocusInEvent>(ContainConfirmationFocus);
        Root.RegisterCallback<BlurEvent>(RestoreConfirmationFocus, TrickleDown.TrickleDown);
        Root.RegisterCallback<GeometryChangedEvent>(OnRootGeometry);
        recipes.RegisterCallback<GeometryChangedEvent>(OnRecipeGeometry);
        ItemsUiFlags.DetailedSlotsChanged += OnSlotViewChanged;

        // A recipe of the preferred category wins, else the first available one.
        selected = Available.FirstOrDefault(r => CraftingData.Category(r) == category) ?? Available.FirstOrDefault();
        if (selected != null) category = CraftingData.Category(selected);
        Render();
    }

    /// <summary>
    /// The new view's constructor renders once with an empty snapshot; the initializer then copies
    /// this view's state, including the shared batch object. This view is disposed, and
    /// EnableDesktop's Render draws the copied state.
    /// </summary>
    public CraftingView Rebind(VisualElement host, craftingRecipesDatabase database, PanelSettings settings)
    {
        var view = new CraftingView(host, database, craft, close)
        {
            selected = selected, category = category, quantity = quantity, pending = pending,
            profession = profession, infusionTier = infusionTier, selectedInfusion = selectedInfusion,
            OpenInfusion = OpenInfusion, OpenSalvageBag = OpenSalvageBag,
            StopOrder = StopOrder, StationMode = StationMode,
            OpenStationStep = OpenStationStep,
            stationItemsBase = stationItemsBase,
            stopRequested = stopRequested, cookingStep = cookingStep, forgeStep = forgeStep,
            loomStep = loomStep, loomBundleGroup = loomBundleGroup, ordinaryCraftTimedOut = ordinaryCraftTimedOut,
            maxSelected = maxSelected, maxBatch = maxBatch,
            lastMaxSuccess = lastMaxSuccess, lastMaxReason = lastMaxReason,
            result = result, refusal = refusal, pendingSince = pendingSince,
            pendingTimeout = pendingTimeout, pendingLevel = pendingLevel,
            smeltResult = smeltResult, pendingRecipe = pendingRecipe,
            categoryPage = categoryPage, recipePage = recipePage,
            data = data
        };
        Dispose();
        view.Root.EnableInClassList("craft-station", view.StationMode != CraftingStations.Station.Menu);
        view.Root.EnableInClassList("craft-loom", view.IsLoom);
        view.EnableDesktop(settings);
        return view;
    }

    /// <summary>
    /// Phone layouts get craft-short below 390 pixels and craft-tall from 440; heights in between
    /// get neither.
    /// </summary>
    void OnRootGeometry(GeometryChangedEvent evt)
    {
        Root.EnableInClassList("craft-short", !desktop && Root.contentRect.height < 390);
        Root.EnableInClassList("craft-tall", !desktop && Root.contentRect.height >= 440);
        OnRecipeGeometry(evt);
    }

    /// <summary>
    /// Re-paging happens only when the column's rounded height changed.
    /// </summary>
    void OnRecipeGeometry(GeometryChangedEvent evt)
    {
        int rows = Rows();
        if (rows != lastRows)
        {
            lastRows = rows;
            RenderLists();
        }
    }

    /// <summary>
    /// Switches to the desktop class set, removes phone classes and backgrounds, keeps the settings
    /// for scale checks, and redraws.
    /// </summary>
    public void EnableDesktop(PanelSettings settings)
    {
        desktop = true;
        desktopSettings = settings;
        Root.RemoveFromClassList("craft-phone");
        Root.RemoveFromClassList("craft-short");
        Root.RemoveFromClassList("craft-tall");
        Root.AddToClassList("craft-pc");
        foreach (var element in new[] { Root, categories, recipes, detail, Root.Q("craft-balance") })
            element.style.backgroundImage = StyleKeyword.None;
        Render();
    }

    /// <summary>
    /// Reads a float custom style property from Root, or the fallback when it is not resolved.
    /// </summary>
    float PcToken(string name, float fallback)
    {
        return Root.customStyle.TryGetValue(new CustomStyleProperty<float>(name), out float value)
            ? value : fallback;
    }

    /// <summary>
    /// Refused after disposal, while locked, for the current profession or one without recipes.
    /// </summary>
    public void SelectProfession(CraftingProfession next)
    {
        if (disposed || ExplainCraftLock() || next == profession || !HasRecipes(next)) return;
        Dismiss();
        SetProfession(next);
        Render();
    }

    /// <summary>
    /// Alchemy with infusions selects no recipe, which makes ShowingInfusions true; other
    /// professions take the first available recipe and its category.
    /// </summary>
    void SetProfession(CraftingProfession next)
    {
        profession = next;
        selected = next == CraftingProfession.Alchemy && HasInfusionRecipes ? null : Available.FirstOrDefault();
        category = selected != null ? CraftingData.Category(selected) : "";
        selectedInfusion = null;
        infusionTier = MinQuantity;
        recipePage = categoryPage = 0;
        quantity = MinQuantity;
        maxSelected = false;
        result = "";
    }

    /// <summary>
    /// Tabs are always refreshed; lists only when tabs changed or the profession is alchemy,
    /// details only when tabs changed or infusions are shown.
    /// </summary>
    public void RefreshInfusions()
    {
        if (disposed) return;
        if (!data.InfusionsEnabled) selectedInfusion = null;
        bool changedTabs = RenderTabs();
        if (!changedTabs && profession != CraftingProfession.Alchemy) return;
        RenderLists();
        if (changedTabs || ShowingInfusions) RenderDetails();
    }

    /// <summary>
    /// Takes a new snapshot. At a station the lists and details are rebuilt; in the menu the layout
    /// is kept and only details are rebuilt when loom rows, bundle cloth or the picker limit
    /// changed, then colours and locks are updated in place.
    /// </summary>
    public void Refresh(CraftingData snapshot)
    {
        var previous = data;
        data = snapshot;
        // Loom orders switched off while on a later step: back to the first.
        if (IsLoom && !data.LoomOrders && loomStep != 0)
        {
            SelectLoomStep(0);
            return;
        }
        if (Station)
        {
            if (IsLoom && !pending) RefreshLoomSelection();
            RenderLists();
            RenderDetails();
            _localization.Refresh();
            RefreshConfirmation();
            return;
        }
        bool changedLoom = false;
        if (ShowingBundles && !data.SameBundleRows(previous))
        {
            changedLoom = RefreshLoomSelection();
            RenderLists();
        }
        // A bundle recipe's cloth count changing in the new snapshot needs a detail rebuild.
        bool cloth = selected != null && MaterialBoxes.TryGetBundle(
            selected.ID, out var kind) && previous.BundleCloth(kind) != data.BundleCloth(kind);
        // In order-amount mode a changed picker limit changes the amount bounds shown.
        bool ordered = selected != null && !pending
            && (previous.CraftOrderAmountOn || data.CraftOrderAmountOn)
            && previous.PickerLimit(selected) != data.PickerLimit(selected);
        if (changedLoom || cloth || ordered) RenderDetails();
        _localization.Refresh();
        RefreshConfirmation();

        // Show which choices are still possible without changing layout.
        foreach (var tile in recipes.Query<Button>(null, "recipe").ToList())
            if (tile.userData is craftingRecipe previewRecipe)
                tile.Q<Label>(null, "recipe-stats").EnableInClassList("bad", BelowRecipeLevel(previewRecipe));

        if (selected == null) return;
        // Each material amount turns red when held is below the per-craft need times the quantity.
        foreach (var pair in data.Requirements(selected))
        {
            long needed = (long)pair.Value * Math.Max(0, quantity);
            var amount = detail.Q<Button>("material-" + (int)pair.Key)?.Q<Label>(null, "amount");
            amount?.EnableInClassList("bad", data.Held(pair.Key) < needed);
        }
        var problem = data.SelectionProblem(selected, quantity);
        status.EnableInClassList("bad", problem != "");
        SetCraftLock(detail.Q<Button>("craft-submit"), !CanSubmit(problem));
    }

    /// <summary>
    /// Ends a craft or batch: clears Max after a batch or in order-amount mode, drops the batch and
    /// pending state, records the result and redraws. For cooking, bundle and weave crafts with
    /// host text, the reason is kept even on success so ResolveStatus appends it.
    /// </summary>
    public void Complete(bool success, string reason = "")
    {
        if (maxBatch != null || data.CraftOrderAmountOn) maxSelected = false;
        maxBatch = null;
        bool materialsChanged = (CraftingData.IsCooking(pendingRecipe) || PendingBundle
            || CraftingData.IsWeave(pendingRecipe))
            && !string.IsNullOrEmpty(smeltResult);
        // A stop with no host text and no reason reports "Stopped.".
        if (stopRequested && string.IsNullOrEmpty(smeltResult) && string.IsNullOrEmpty(reason))
            smeltResult = ProfessionsView.T("craft.stopped", "Stopped.");
        stopRequested = false;
        pending = false;
        pendingRecipe = null;
        if (IsLoom)
            RefreshLoomSelection();
        result = success ? "complete" : "failed";
        refusal = success && !materialsChanged ? "" : reason ?? "";
        Render();
        _localization.Refresh();
    }

    /// <summary>
    /// No timeout while a batch waits between sends. After more than pendingTimeout seconds an
    /// untimed craft fails with "timeout" and a timed one with "unconfirmed"; e.g. an untimed
    /// order-amount craft gives up after 80 seconds.
    /// </summary>
    public void ExpirePending(float now)
    {
        if (!pending || MaxBatchReady) return;
        if (now - pendingSince <= pendingTimeout) return;
        ordinaryCraftTimedOut = !CraftingData.IsTimed(pendingRecipe);
        Complete(false, ordinaryCraftTimedOut ? "timeout" : "unconfirmed");
    }

    public bool Pending => pending;
    internal bool AlchemyWorkPending
    {
        get { var logic = AlchemyLogic; return AlchemyStation && (logic?.IsExtracting == true || logic?.Pending == true); }
    }

    /// <summary>
    /// Outside a batch, an answer counts when nothing is pending, when both it and the pending
    /// recipe are plain crafts (negative smelt and weave grades, not loom or cooking, pending not
    /// timed), or when the IDs match.
    /// </summary>
    public bool AnswersPending(int recipe)
    {
        // During a Max batch only the answer for the batch in flight counts.
        if (MaxBatchActive)
            return pendingRecipe?.ID == recipe && !MaxBatchReady;
        return !pending || pendingRecipe == null
            || craftingRecipesDatabase.SmeltGrade(recipe) < 0
                && craftingRecipesDatabase.WeaveGrade(recipe) < 0
                && !CraftingData.IsLoomItem(recipe) && !CraftingData.IsCooking(recipe)
                && !CraftingData.IsTimed(pendingRecipe)
            || recipe == pendingRecipe.ID;
    }
    public void SetSmeltResult(string text, int made = -1)
    {
        // Stored while nothing is pending or when the pending craft is a smelt or weave.
        if (!pending || CraftingData.IsSmelt(pendingRecipe) || CraftingData.IsWeave(pendingRecipe)) smeltResult = text ?? "";
    }
    public void SetBundleResult(string text)
    {
        if (PendingBundle) smeltResult = text ?? "";
    }
    internal bool PendingBundle => pending && CraftingData.IsLoomItem(pendingRecipe)
        && MaterialBoxes.TryGetBundle(pendingRecipe.ID, out _);
    public void SetCookingResult(string text, bool stock)
    {
        // Stored only when the pending cooking recipe's stock flag matches the report's.
        if (pending && CraftingData.IsCooking(pendingRecipe)
            && CraftingData.IsStock(pendingRecipe.ID) == stock) smeltResult = text;
    }
    /// <summary>
    /// The timeout length in seconds, not a point in time.
    /// </summary>
    public float PendingDeadline => pendingTimeout;
    /// <summary>
    /// Dismiss runs when no confirmation is open (closing any item popup), or when the dialog's
    /// recipe is no longer selected or available, or its gold or sorted requirements differ from
    /// the snapshot taken in Confirm.
    /// </summary>
    public void RefreshCosts(CraftingData snapshot)
    {
        if (disposed) return;
        data = snapshot;
        if (!confirmationOpen || selected != confirmationRecipe
            || !Available.Contains(confirmationRecipe) || confirmationGold != confirmationRecipe.gold_required
            || !data.Requirements(confirmationRecipe).OrderBy(pair => pair.Key)
                .SequenceEqual(confirmationMaterials)) Dismiss();
        Render();
    }
    /// <summary>
    /// Skipped while locked; details are rebuilt only when the profession or loom selection
    /// changed.
    /// </summary>
    public void RefreshLists()
    {
        if (disposed || ChoicesLocked) return;
        bool profile = RenderTabs();
        if (IsLoom) profile |= RefreshLoomSelection();
        RenderLists();
        if (profile) RenderDetails();
    }

    // Keeps the selection among what the current Loom step lists.
    bool RefreshLoomSelection()
    {
        // A filter can be opened with rows under it and then drain whilst it
        // stays open: show every colour again rather than an empty picker.
        if (ShowingBundles && loomBundleGroup >= 0
            && (!BundleFilterUseful() || !BundleRows.Any(r => CraftingData.BundleGroup(r) == loomBundleGroup)))
        {
            loomBundleGroup = -1;
            recipePage = 0;
        }
        // A selection still listed is kept unchanged.
        if (selected != null && Available.Contains(selected)) return false;
        selected = Available.FirstOrDefault();
        quantity = MinQuantity;
        maxSelected = false;
        recipePage = 0;
        return true;
    }

    static string Craft(string key, string fallback)
    {
        return ArmoryLocalizationHelper.LocalizeWithFallback(key, fallback);
    }

    /// <summary>
    /// Maps the stored refusal code to text; the box codes read differently at the loom, and any
    /// unknown code falls to the generic failure.
    /// </summary>
    string RefusalText()
    {
        switch (refusal)
        {
            case "gold": return Craft("ui.craft.no.gold", "You do not have enough gold.");
            case "level": return string.Format(
                Craft("ui.craft.level", "This recipe needs level {0}."), pendingLevel);
            case "bag": return Craft("ui.craft.bag.full", "Your bag has no free slot for the crafted item.");
            case "materials": return Craft("ui.craft.materials", "You do not have the materials for this recipe.");
            case "timeout": return Craft("ui.craft.timeout", "Craft result unconfirmed.");
            case "unconfirmed": return CraftingData.Text("smelt.unconfirmed", "No answer yet. Check your materials.");
            case "cap": return Craft("server.material.cap.full", "This material is full. Use some first.");
            case "busy": return Craft("server.smelt.busy", "Smelting is already running.");
            case "weave_busy": return Craft("server.weave.busy", "Weaving is already running.");
            case "station_busy": return Craft("server.station.busy",
                "Finish or stop your current work first.");
            case "far": return Craft("server.station.far", "Go to the right station to craft this.");
            case "moved": return Craft(CraftingStations.StopKey(CraftingStations.Stop.Moved),
                "You moved. Crafting stopped.");
            case "damaged": return Craft(CraftingStations.StopKey(CraftingStations.Stop.Damaged),
                "You took damage. Crafting stopped.");
            case "dead": return Craft(CraftingStations.StopKey(CraftingStations.Stop.Dead),
                "You died. Crafting stopped.");
            case "station_stopped": return Craft(CraftingStations.StopKey(CraftingStations.Stop.Pressed), "Crafting stopped.");
            case "box_busy": return IsLoom ? CraftingData.Text("storage.busy",
                "Storage busy. Try again.")
                : Craft("server.material_box.busy", "Another box is in prep. Try again soon.");
            case "box_refused": return IsLoom ? CraftingData.Text("storage.refused",
                "Storage refused. Try again.")
                : Craft("server.material_box.refused", "This box action was refused. Nothing changed.");
            case "satchel_failed": return Craft("server.satchel.failed", "Craft failed. Materials lost.");
            case "unavailable": return CraftingData.Text("loom.unavailable", "This recipe is unavailable.");
            default: return CraftingData.Text("failed", "Craft failed. Check your materials.");
        }
    }

    /// <summary>
    /// Returns true only when the floor class had to change, which the caller uses to decide on a
    /// redraw.
    /// </summary>
    bool SyncPhoneFloor()
    {
        bool floor = MenuTextStyles.PhoneFloorOn(Root);
        if (Root.ClassListContains("craft-floor") == floor) return false;
        Root.EnableInClassList("craft-floor", floor);
        return true;
    }

    /// <summary>
    /// RenderDetails calls this again through Render, but the second SyncPhoneFloor finds the class
    /// already matching and returns false, so the recursion stops.
    /// </summary>
    public void SetSafeArea(Rect safe, Vector2 viewport)
    {
        if (SyncPhoneFloor()) Render();
        if (LayoutTouchTargets()) RenderLists();
        // Stations on a scaled-down desktop panel use the readable layout.
        float scale = desktopSettings != null ? desktopSettings.scale : 1f;
        // Readable only at a station on a desktop panel with a scale between 0 and 1.
        bool readable = Station && desktop && scale > 0f && scale < 1f;
        Root.EnableInClassList("craft-pc-readable", readable);
        workStrip?.EnableInClassList("craft-pc-readable", readable);
        if (safeArea == safe && this.viewport == viewport) return;
        safeArea = safe;
        this.viewport = viewport;
        PanelWindowSizing.Place(Root, safe, viewport);
        // Placing can change whether the phone floor applies, so check again.
        if (SyncPhoneFloor()) Render();
    }

    /// <summary>
    /// The target is the base size divided by the panel scale, rounded up and never below the base;
    /// e.g. scale 0.8 gives 65. Stations and an unchanged target return false; otherwise every
    /// existing button except the close box and slot tiles is resized.
    /// </summary>
    bool LayoutTouchTargets()
    {
        float scale = desktopSettings != null ? desktopSettings.scale : 1f;
        float target = desktop && scale > 0 ? Mathf.Max(TargetPixels, Mathf.Ceil(TargetPixels / scale))
            : TargetPixels;
        if (Station || minimumTargetHeight == target) return false;
        minimumTargetHeight = target;
        Root.EnableInClassList("craft-pc-compact-details", target > TargetPixels);
        // The close box and slot tiles keep their own size.
        Root.Query<Button>().ForEach(button =>
        {
            if (button.name == "craft-close" || button.ClassListContains("items-bag-tile")) return;
            button.style.minHeight = minimumTargetHeight;
            // Station steps keep their own width.
            if (button.parent == stationSteps) return;
            button.style.minWidth = minimumTargetHeight;
        });
        var result = detail.Q("result");
        if (result != null) result.style.minHeight = minimumTargetHeight;
        var icon = detail.Q<Button>(null, "result-icon");
        if (icon != null) SizeSlot(icon, ResultSlotSize);
        var quantity = Root.Q<QuantityField>("craft-quantity");
        if (quantity != null)
        {
            quantity.style.minHeight = minimumTargetHeight;
            quantity.style.minWidth = minimumTargetHeight;
        }
        return true;
    }

    /// <summary>
    /// Pixel height of the recipe column, compared by OnRecipeGeometry.
    /// </summary>
    int Rows()
    {
        return Mathf.RoundToInt(recipes.contentRect.height);
    }

    /// <summary>
    /// Usable height is the column height minus its heading (32 when the heading has no finite
    /// height yet); before layout it is estimated from Root or set to 296. e.g. 400 − 32 = 368,
    /// reserving 56 with 52-pixel rows gives floor(312 / 52) = 6 rows.
    /// </summary>
    int PhoneRows(float reserved, VisualElement column = null, float rowHeight = TargetPixels)
    {
        column = column ?? recipes;
        var heading = column.Q<Label>(null, "column-heading");
        float available = column.contentRect.height;
        if (available > 0 && heading != null)
        {
            float headingHeight = heading.resolvedStyle.height;
            if (!(headingHeight > 0) || !float.IsFinite(headingHeight)) headingHeight = 32;
            available -= headingHeight;
        }
        else
        {
            available = Root.contentRect.height > 0
                ? Root.contentRect.height - 104 - Mathf.Max(0, Root.Q("craft-close").style.height.value.value - 48)
                : 296;
        }
        return Math.Max(1, Mathf.FloorToInt((available - reserved) / rowHeight));
    }

    /// <summary>
    /// The balance is updated first, then tabs (which can change profession), lists, details and
    /// the work strip in that order.
    /// </summary>
    void Render()
    {
        balance.text = data.Gold.ToString("N0");
        RenderTabs();
        if (IsLoom) RefreshLoomSelection();
        RenderLists();
        RenderDetails();
        RenderWork();
    }

    /// <summary>
    /// Returns true when an empty profession was swapped for the first profession with recipes; at
    /// a station it returns false after hiding the menu parts.
    /// </summary>
    bool RenderTabs()
    {
        bool station = StationMode != CraftingStations.Station.Menu;
        tabs.style.display = station ? DisplayStyle.None : DisplayStyle.Flex;
        stationSteps.style.display = station
            && (StationMode == CraftingStations.Station.Forge || AlchemyStation
                || IsCookingFire || IsLoom && data.LoomOrders)
            ? DisplayStyle.Flex : DisplayStyle.None;
        // A step that is no longer offered falls back to the first step.
        if (alchemyStep == CraftingView.EssenceStep && !data.EssenceAtTable) alchemyStep = 0;
        if (forgeStep == CraftingView.ForgeHookStep && !data.HooksAtForge) forgeStep = 0;
        // The highlighted step is the one belonging to the current station kind.
        int step = AlchemyStation ? alchemyStep : IsCookingFire ? cookingStep
                : IsLoom ? loomStep : forgeStep;
        int steps = StepCount();
        foreach (var b in stationSteps.Children())
        {
            b.style.display = stationSteps.IndexOf(b) < steps ? DisplayStyle.Flex : DisplayStyle.None;
            b.EnableInClassList("ll-tab-selected", b.name == "station-step-" + step);
        }
        string worktableLevel = StationLevelText();
        stationLevel.text = worktableLevel;
        stationLevel.style.display = worktableLevel.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;
        categories.style.display = station ? DisplayStyle.None : DisplayStyle.Flex;
        Root.Q("craft-balance").style.display = station ? DisplayStyle.None : DisplayStyle.Flex;
        if (station)
        {
            salvageButton.style.display = DisplayStyle.None;
            return false;
        }
        var previous = profession;
        if (!station && !ChoicesLocked && !HasRecipes(profession))
        {
            var fallback = Professions.FirstOrDefault(HasRecipes);
            if (fallback != profession) SetProfession(fallback);
        }
        foreach (Button tab in tabs.Children())
        {
            var skill = (CraftingProfession)tab.userData;
            tab.style.display = HasRecipes(skill) ? DisplayStyle.Flex : DisplayStyle.None;
            tab.EnableInClassList("ll-tab-selected", profession == skill);
            SetCraftLock(tab, pending);
        }
        return previous != profession;
    }

    /// <summary>
    /// In order-amount mode the amount is clamped to the picker limit before the panel is rebuilt.
    /// </summary>
    void RenderDetails()
    {
        // The current picker must affect minimum, maximum and default quantity.
        if (!pending && !ShowingInfusions && selected != null && data.CraftOrderAmountOn)
            quantity = Mathf.Clamp(quantity, MinQuantity, MaxQuantity);
        if (viewport.x > 0) SetSafeArea(safeArea, viewport);
        _localization.Unbind(detail);
        detail.Clear();

        // Stations and the menu build different detail panels.
        if (Station)
            RenderStationDetail();
        else
            RenderMenuDetails();
        RenderWork();
    }
    /// <summary>
    /// Menu detail: infusion details when alchemy shows infusions, an empty note when nothing is
    /// selected, else the result header, description, material list and action row.
    /// </summary>
    void RenderMenuDetails()
    {
        if (ShowingInfusions)
        {
            RenderInfusionDetails();
            return;
        }

        if (selected == null)
        {
            Text(detail, () => CraftingData.Text("empty", "No recipes available."), "description");
            if (result != "")
            {
                var feedback = Element(detail, "craft-feedback", "craft-feedback");
                status = Text(feedback, ResolveStatus, "status");
                status.name = "craft-status";
            }
            return;
        }

        var bundleResult = Element(detail, "result", "result");
        bundleResult.style.minHeight = minimumTargetHeight;
        ResultSlot(bundleResult, selected, "result-icon", ResultSlotSize, tappable: true);
        var resultCopy = Element(bundleResult, "result-title", "result-title");
        Text(resultCopy, () => CraftingData.Name(selected), "heading");
        // The subtitle is the smelt XP line, cooking stats, a level line (worded for the world
        // layout), the hook label or the variant, in that order of checks.
        Text(resultCopy, () => CraftingData.IsSmelt(selected)
            ? data.SmeltXpLine(selected)
            : CraftingData.IsCooking(selected) ? data.CookingStats(selected)
            : selected.player_level_required > 0
                ? WorldLayout ? string.Format(Craft("ui.craft.level", "This recipe needs level {0}."), selected.player_level_required)
                    : CraftingData.Text("level", "Level") + " " + data.Level + " / " + selected.player_level_required
            : selected.IsLureRecipe() ? CraftingData.Text("hook.output", "Fishing supplies")
            : CraftingData.Variant(selected), "muted");
        if (!WorldLayout)
            Button(bundleResult, "craft-details", () => CraftingData.Text("details", "Details"), Details);

        if (!CraftingData.IsTimed(selected))
        {
            // A description that would overflow its box is hidden.
            var description = Text(detail, () => CraftingData.Description(selected), "description");
            description.RegisterCallback<GeometryChangedEvent>(_ =>
            {
                float width = description.contentRect.width;
                // The text is measured at the label's width with unbounded height and compared
                // with its box, with half a pixel of tolerance.
                if (width > 0 && description.MeasureTextSize(description.text, width,
                        VisualElement.MeasureMode.AtMost, 0, VisualElement.MeasureMode.Undefined).y
                    > description.contentRect.height + 0.5f)
                    description.style.display = DisplayStyle.None;
            });
        }

        MaterialList(detail, selected);
        BuildAction();
    }

    void AppendMiningHint(VisualElement host)
    {
        Text(host, () => ProfessionsView.Does("mining", false), "make-purpose").name = "station-mining-hint";
    }

    /// <summary>
    /// At the level limit the caption says so, otherwise it names the skill; draughts that grant
    /// minion points append them.
    /// </summary>
    string XpCaption(craftingRecipe recipe)
    {
        var stats = data.MakeStats(recipe);
        string line = stats.Item5 ? CraftingData.Text("make.limit", "At your level limit")
            : string.Format(CraftingData.Text("make.xp", "{0} XP"), SkillName(stats.Item1));
        int minionPoints = data.DraughtMinionPoints(recipe);
        return minionPoints <= 0 ? line : line + " · " + string.Format(
            CraftingData.Text("make.minion", "+{0} Minion"), minionPoints.ToString("N0"));
    }

    /// <summary>
    /// Empty in the menu and when the profession's level is unknown.
    /// </summary>
    string StationLevelText()
    {
        if (StationMode == CraftingStations.Station.Menu) return "";
        var (skill, level) = profession == CraftingProfession.Cooking ? (ProfessionSkill.Cooking, data.CookingLevel)
            : profession == CraftingProfession.Tailoring ? (ProfessionSkill.Tailoring, data.TailoringLevel)
            : profession == CraftingProfession.Smithing ? (ProfessionSkill.Smithing, data.SmithingLevel)
            : profession == CraftingProfession.Alchemy ? (ProfessionSkill.Alchemy, AlchemyLevel)
            : (ProfessionSkill.Alchemy, (int?)null);
        return level == null ? "" : string.Format(CraftingData.Text("station.level", "{0} {1}"),
            SkillName(skill), level.Value);
    }

    void MaterialList(VisualElement detail, craftingRecipe selected)
    {
        var materialsHeading = Element(detail, "materials-heading", "materials-heading");
        Text(materialsHeading, () => CraftingData.Text("requirements", "Materials"), "heading");
        if (!CraftingData.IsTimed(selected))
            Text(materialsHeading, () => CraftingData.Text("held", "Held / Needed"), "muted right");
        var list = Element(detail, "materials", "materials");
        foreach (var pair in data.Requirements(selected))
        {
            var key = pair.Key;
            // Totals use long and a quantity of at least zero.
            long needed = (long)pair.Value * Math.Max(0, quantity);
            var cell = Element(list, "material-cell", "material-cell");
            var tile = Button(cell, "material-" + (int)key, () => "", () => ShowMaterial(key), false);
            tile.AddToClassList("material");
            tile.style.backgroundImage = StyleKeyword.None;
            MaterialSlot(tile, list_of_resourcesDB.instance.getItemIcon(key), "material-icon",
                CraftingData.IsTimed(selected) ? TargetPixels : MaterialSlotSize);
            var copy = Element(tile, "copy", "material-copy");
            MaterialName(copy, key);
            Text(copy, () => CraftingData.IsTimed(selected)
                ? string.Format(ProfessionsView.T("craft.cost", "Needs {0} · You have {1}"), needed, data.Held(key)) : data.Held(key).ToString("N0") + " / " + needed.ToString("N0"), "amount").EnableInClassList("bad", data.Held(key) < needed);
        }
    }

    void MaterialName(VisualElement parent, material.material_translation key)
    {
        // The label is assigned after the first binding call, so the lambda sets the tooltip only
        // on later refreshes and the line after assignment sets the first one.
        Label name = null;
        name = Text(parent, () =>
        {
            string local = CraftingData.Local("material.name." + (int)key);
            if (name != null) name.tooltip = local;
            return local;
        }, "material-name ll-ellipsis-allowed");
        name.tooltip = name.text;
        name.pickingMode = PickingMode.Position;
        MenuTooltipHost.Ask(name, true);
    }

    /// <summary>
    /// Builds feedback and action rows for the menu. The status label starts empty and is bound to
    /// ResolveStatus only after the submit button exists; any earlier gold row is removed and a new
    /// one inserted right after the status.
    /// </summary>
    void BuildAction()
    {
        var feedback = Element(detail, "craft-feedback", "craft-feedback");
        var action = Element(detail, "action", "craft-action");
        status = Text(feedback, () => "", "status");
        status.name = "craft-status";
        // In the world layout the status line may shrink.
        if (WorldLayout)
        {
            status.style.flexShrink = 1;
            status.style.minWidth = 0;
        }

        if (MaxQuantity > MinQuantity)
        {
            var minus = Button(action, "craft-minus", () => "−", () => TapQuantity(-1));
            SetCraftLock(minus, pending || quantity <= MinQuantity);
            var field = new QuantityField { name = "craft-quantity", value = quantity };
            field.AddToClassList("quantity");
            field.isDelayed = true;
            field.style.minHeight = minimumTargetHeight;
            field.style.minWidth = minimumTargetHeight;
            field.RegisterValueChangedCallback(evt => ChangeQuantity(evt.newValue));
            // In the world layout a pending craft leaves the field enabled but read-only;
            // elsewhere it is disabled.
            field.isReadOnly = pending && WorldLayout;
            field.SetEnabled(!pending || WorldLayout);
            action.Add(field);
            var plus = Button(action, "craft-plus", () => "+", () => TapQuantity(1));
            SetCraftLock(plus, pending || quantity >= MaxQuantity);
        }

        if (CanSelectMax)
            Plain(action, "craft-max", () => CraftingData.Text("max", "Max"), PickMax, "ll-btn ll-v3-button st-max").EnableInClassList("ll-tab-selected", maxSelected);

        string problem = data.SelectionProblem(selected, quantity);
        var submit = Button(action, "craft-submit", ActionText, SubmitOrStop);
        submit.AddToClassList("craft-primary");
        Fill(submit, true);
        SetCraftLock(submit, !CanSubmit(problem));
        _localization.Bind(status, ResolveStatus);
        status.EnableInClassList("bad", problem != "");
        Root.Q("craft-gold")?.RemoveFromHierarchy();
        if (selected.gold_required > 0)
        {
            var goldRow = Button(status.parent, "craft-gold", () => "", () => Popup(() => CraftingData.Local("item.name.7700"),
                () => CraftingData.Local("item.desc.7700") + "\n\n" + string.Format(ProfessionsView.T("craft.cost", "Needs {0} · You have {1}"), ((long)selected.gold_required * Math.Max(0, quantity)).ToString("N0"), data.Gold.ToString("N0"))), false);
            goldRow.AddToClassList("gold-info");
            Icon(goldRow, list_of_resourcesDB.instance.getItemIcon(7700), "gold-icon");
            Text(goldRow, () => ((long)selected.gold_required * Math.Max(0, quantity)).ToString("N0"), "muted");
            status.parent.Insert(status.parent.IndexOf(status) + 1, goldRow);
        }
    }
    /// <summary>
    /// Upper amount bound from the snapshot for the selected recipe.
    /// </summary>
    int MaxQuantity => data.PickerLimit(selected);
    /// <summary>
    /// In the world layout a locked button stays enabled and gets the lock mark, so a tap can warn;
    /// otherwise it is simply disabled.
    /// </summary>
    void SetCraftLock(Button button, bool locked)
    {
        button.SetEnabled(WorldLayout || !locked);
        PanelWindowSizing.CraftLock(button, WorldLayout && locked);
        // At a station the submit button shows its lock through classes.
        if (Station && button.name == "craft-submit")
        {
            button.EnableInClassList("ll-btn-main", !locked);
            button.EnableInClassList("ll-btn-locked", locked);
        }
    }

    /// <summary>
    /// Warns only in the world layout while pending; an open confirmation locks choices without a
    /// warning.
    /// </summary>
    bool ExplainCraftLock()
    {
        if (pending && WorldLayout)
            ArmoryLocalizationHelper.ShowWarning(
                ObjectHelper.Current, CraftingData.Text("pending", "Crafting…"), false);
        return ChoicesLocked;
    }

    /// <summary>
    /// Steps the amount by one, warning instead at 1 or at MaxQuantity.
    /// </summary>
    void TapQuantity(int change)
    {
        if (ExplainCraftLock()) return;
        if (change < 0 && quantity <= MinQuantity || change > 0 && quantity >= MaxQuantity)
        {
            string limit = change < 0 ? string.Format(ProfessionsView.T("craft.minimum", "Minimum quantity: {0}"), MinQuantity)
                : string.Format(ProfessionsView.T("craft.max", "Maximum quantity: {0}"), MaxQuantity);
            ArmoryLocalizationHelper.ShowWarning(ObjectHelper.Current, limit, false);
            return;
        }
        ChangeQuantity(quantity + change);
    }

    /// <summary>
    /// Stopping is possible for a batch, or for work that waits at the station with world crafting
    /// on, and only once per craft.
    /// </summary>
    bool CanStop => pending && !stopRequested && (MaxBatchActive
        || data.WorldCraftOn && WaitsAtStation(pendingRecipe));
    bool CanSubmit(string problem)
    {
        return pending ? CanStop : problem == "";
    }

    string ActionText()
    {
        return CanStop ? ProfessionsView.T("craft.stop", "Stop")
            : !pending ? CraftingData.IsSmelt(selected) ? CraftingData.Text("smelt", "Smelt")
            : CraftingData.IsWeave(selected) ? CraftingData.Text("weave", "Weave")
            : CraftingData.Text("craft", "Craft")
            : CraftingData.Text("pending", "Crafting…");
    }

    /// <summary>
    /// Stop branch: finishing is read before the batch is cancelled. A stop order goes out only
    /// when work was not waiting between batch sends, with the skill chosen from the pending
    /// recipe's kind.
    /// </summary>
    void SubmitOrStop()
    {
        if (CanStop)
        {
            bool finishing = MaxBatchReady;
            stopRequested = true;
            CancelMaxBatch();
            if (!finishing && data.WorldCraftOn && WaitsAtStation(pendingRecipe))
                StopOrder?.Invoke(
                    CraftingData.IsSmelt(pendingRecipe) || HooksMoved(pendingRecipe) ? ProfessionSkill.Smithing
                    : EssenceMoved(pendingRecipe) ? ProfessionSkill.Alchemy
                    : CraftingData.IsWeave(pendingRecipe) || CraftingData.IsLoomItem(pendingRecipe) ? ProfessionSkill.Tailoring
                    : ProfessionSkill.Cooking);
            RenderDetails();
        }
        else
        {
            if (ExplainCraftLock()) return;
            Confirm();
        }
    }

    /// <summary>
    /// Called only when not locked; it clears Max and the last result, and RenderDetails applies
    /// any clamping.
    /// </summary>
    void ChangeQuantity(int value)
    {
        if (disposed || ChoicesLocked) return;
        quantity = value;
        maxSelected = false;
        result = "";
        RenderDetails();
    }

    /// <summary>
    /// Updates the selected highlight in place instead of rebuilding the list, then rebuilds the
    /// details.
    /// </summary>
    void RefreshRecipeSelection()
    {
        recipes.Query<Button>(null, "recipe")
            .ForEach(button =>
            {
                bool active = ShowingInfusions
                    ? button.userData == (object)selectedInfusion : button.userData == selected;
                button.EnableInClassList("craft-pc-selected", active);
            });
        RenderDetails();
    }

    /// <summary>
    /// Clears both columns and their bindings first; stations build their grid, the menu builds
    /// paged categories and recipes.
    /// </summary>
    void RenderLists()
    {
        _localization.Unbind(categories);
        _localization.Unbind(recipes);
        categories.Clear();
        recipes.Clear();
        // A station shows its recipe grid instead of the menu's lists.
        if (Station)
        {
            RenderStationGrid();
            return;
        }
        bool infusions = profession == CraftingProfession.Alchemy && HasInfusionRecipes;
        var groups = Available.GroupBy(CraftingData.Category).ToList();
        // Tier buttons follow the first appearance of each tier in Infusions.
        var tiers = infusions ? Infusions.Select(recipe => recipe.tier).Distinct().ToArray() : Array.Empty<int>();
        // One category id uses the compact material-box rows.
        bool compact = !ShowingInfusions && category == "12";
        recipes.EnableInClassList("craft-material-box-rows", compact);
        if (ShowingInfusions && !infusions && groups.Count == 0) return;
        Text(categories, () => CraftingData.Text("categories", "Categories"), "column-heading");
        Text(recipes, () => CraftingData.IsTimed(selected)
            ? CraftingData.Text("recipes", "Recipes") : CraftingData.Text("recipe.summary", "Recipes · Materials held / needed"), "column-heading");
        // Infusion tiers take the first indexes of the category list, and recipe groups follow
        // them.
        Page(categories, tiers.Length + groups.Count, ref categoryPage, (i, listHost) =>
        {
            if (i < tiers.Length)
            {
                AddInfusionTier(listHost, tiers[i]);
                return;
            }
            var group = groups[i - tiers.Length];
            var first = group.First();
            var category = Button(listHost, "category-" + group.Key, () => "",
                () => SelectCategory(group.Key, first), true);
            category.AddToClassList("category");
            Icon(category, CraftingData.Icon(first), "category-icon");
            Text(category, () => CraftingData.CategoryName(group.Key), "category-name");
            Fill(category, !ShowingInfusions && this.category == group.Key);
            SetCraftLock(category, pending);
        }, true);
        // The salvage bag is offered for the first profession only.
        bool bagHere = (int)profession == 0 && OpenSalvageBag != null;
        salvageButton.style.display = bagHere ? DisplayStyle.Flex : DisplayStyle.None;
        Root.Q("craft-balance").style.marginLeft = bagHere ? new StyleLength(12f) : new StyleLength(StyleKeyword.Null);
        SetCraftLock(salvageButton, ChoicesLocked);
        if (ShowingInfusions)
        {
            if (infusions) RenderInfusionRecipes();
            return;
        }
        var shown = groups.FirstOrDefault(group => group.Key == category)?.ToList();
        if (shown == null || shown.Count == 0) return;
        bool smeltCards = CraftingData.IsSmelt(selected);
        // Smelting rows are 108 pixels; compact rows are the box row height times the text factor,
        // at least the touch size; others depend on the most materials any shown recipe needs.
        float rowHeight = smeltCards ? 108f
            : compact ? Math.Max(minimumTargetHeight, MaterialBoxRowHeight * UiScale.TextFactor)
            : RecipeRowHeight(RecipeRowText, shown.Max(r => data.Requirements(r).Count()));
        Page(recipes, shown.Count, ref recipePage, (i, listHost) =>
        {
            var recipe = shown[i];
            var tile = Button(listHost, "recipe-" + recipe.ID, () => "", () =>
            {
                if (ExplainCraftLock()) return;
                // Choose only; execution requires the confirmation dialog.
                selected = recipe;
                quantity = MinQuantity;
                maxSelected = false;
                result = "";
                RefreshRecipeSelection();
            }, true);
            tile.AddToClassList("recipe");
            tile.userData = recipe;
            var resultTap = TapTarget(tile, "recipe-result", () => ShowResult(recipe));
            ResultSlot(resultTap, recipe, "recipe-icon", MaterialSlotSize);
            var copy = Element(tile, "recipe-copy", "recipe-copy");
            Text(copy, () => CraftingData.Name(recipe), "recipe-name");
            if (CraftingData.Variant(recipe) != "")
                Text(copy, () => CraftingData.Variant(recipe), "muted");
            Text(copy, () => CraftingData.IsCooking(recipe) ? data.CookingStats(recipe)
                : CraftingData.IsSmelt(recipe) ? data.SmeltStats(recipe)
                : CraftingData.RecipeStats(data.Level, recipe.player_level_required, true),
                "recipe-stats").EnableInClassList("bad", BelowRecipeLevel(recipe));
            // Smelting rows show no material strip.
            if (!smeltCards) AddRecipeMaterials(compact ? tile : copy, data.Requirements(recipe));
            tile.style.height = StyleKeyword.Auto;
            tile.style.minHeight = rowHeight;
            Fill(tile, selected == recipe);
            SetCraftLock(tile, pending);
        }, false, rowHeight);
    }

    /// <summary>
    /// Adds the colour button to the label row only when the filter is useful; the offered groups
    /// are sorted.
    /// </summary>
    void AddBundleFilter(VisualElement line)
    {
        if (!BundleFilterUseful()) return;
        var groups = BundleRows
            .Select(CraftingData.BundleGroup).Distinct().OrderBy(group => group).ToArray();
        Plain(line, "loom-bundle-filter",
                () => BundleGroupTitle(loomBundleGroup) + " ▾",
                () =>
                {
                    if (ExplainCraftLock()) return;
                    ShowBundleFilter(groups);
                }, "ll-btn ll-v3-button st-filter");
    }

    /// <summary>
    /// Popup returns the dialog, so the choices go between the title and the action row; -1 is the
    /// first choice and means all colours.
    /// </summary>
    void ShowBundleFilter(int[] groups)
    {
        var overlay = Popup(
            () => CraftingData.Text("loom.bundle.color", "Color"), null);
        var choices = new VisualElement { name = "loom-bundle-choices" };
        choices.AddToClassList("loom-bundle-choices");
        overlay.Insert(1, choices);
        foreach (int group in new[] { -1 }.Concat(groups))
        {
            var button = Button(choices, "loom-bundle-group-" + group,
                () => "", () =>
                {
                    if (ExplainCraftLock()) return;
                    loomBundleGroup = group;
                    result = "";
                    selected = null;
                    RefreshLoomSelection();
                    Dismiss();
                    Render();
                    Root.Q<Button>("loom-bundle-filter")?.Focus();
                }, false);
            button.AddToClassList("ll-btn");
            button.AddToClassList("ll-v3-button");
            button.EnableInClassList("ll-tab-selected", group == loomBundleGroup);
            // For "all" the grid itself is the swatch, so only the named
            // bands are drawn here.
            if (group >= 0) button.Add(BundleBand(group));
            Text(button, () => BundleGroupTitle(group), "loom-bundle-name");
        }
        // Focus starts on the currently chosen colour.
        choices.Q<Button>("loom-bundle-group-" + loomBundleGroup)?.Focus();
    }

    // The same tint a bundled cloth's tile carries in the bag.
    static VisualElement BundleBand(int group)
    {
        var band = new VisualElement { name = "loom-bundle-band", pickingMode = PickingMode.Ignore };
        band.AddToClassList("loom-bundle-band");
        band.style.width = band.style.height = MaterialSlotSize;
        InventoryTilePresentation.ApplyMaterialBand(band, group);
        return band;
    }

    /// <summary>
    /// Groups 0 to 4 have colour names; any other value, including -1, reads as all colours.
    /// </summary>
    static string BundleGroupTitle(int group) => group switch
    {
        0 => Craft("minion.colour.grey", "Grey"),
        1 => Craft("minion.colour.green", "Green"),
        2 => Craft("minion.colour.blue", "Blue"),
        3 => Craft("minion.colour.purple", "Purple"),
        4 => Craft("minion.colour.orange", "Orange"),
        _ => CraftingData.Text("loom.bundle.all.colors", "All colors"),
    };

    // Marks a recipe whose level requirement the player does not meet yet.
    bool BelowRecipeLevel(craftingRecipe recipe)
    {
        // Each recipe kind is checked against its own skill, a missing level counting as 0;
        // smelting needs both smithing and mining, and the final case compares only the player
        // level.
        if (EssenceMoved(recipe))
            return data.AlchemyLevel.GetValueOrDefault() < recipe.profession_level_required || data.Level < recipe.player_level_required;
        if (HooksMoved(recipe))
            return data.SmithingLevel.GetValueOrDefault() < recipe.profession_level_required || data.Level < recipe.player_level_required;
        if (CraftingData.IsSmelt(recipe))
            return data.SmithingLevel.GetValueOrDefault() < recipe.profession_level_required
                || data.MiningLevel.GetValueOrDefault() < recipe.profession_level_required;
        if (CraftingData.IsWeave(recipe) || CraftingData.IsLoomItem(recipe))
            return data.TailoringLevel.GetValueOrDefault() < recipe.profession_level_required;
        if (CraftingData.IsCooking(recipe))
            return data.CookingLevel.GetValueOrDefault() < recipe.profession_level_required;
        return data.Level < recipe.player_level_required;
    }

    /// <summary>
    /// Selects the category and its first recipe, clears the infusion choice and resets paging,
    /// amount, Max and result.
    /// </summary>
    void SelectCategory(string id, craftingRecipe first)
    {
        if (ExplainCraftLock()) return;
        category = id;
        selected = first;
        selectedInfusion = null;
        recipePage = 0;
        quantity = MinQuantity;
        maxSelected = false;
        result = "";
        Render();
    }

    /// <summary>
    /// Choosing a tier clears category and selection, which switches the alchemy view to infusions
    /// of that tier.
    /// </summary>
    void AddInfusionTier(VisualElement list, int tier)
    {
        var button = Button(list, "infusion-tier-" + tier,
            () => PotionInfusionPresentation.Format("book.tier", "Tier {0}", tier), () =>
              {
                  if (ChoicesLocked) return;
                  infusionTier = tier;
                  SelectCategory("", null);
              });
        button.AddToClassList("category");
        Fill(button, ShowingInfusions && infusionTier == tier);
        button.SetEnabled(!pending);
    }

    /// <summary>
    /// Row height follows the tier's most materials; DefaultIfEmpty keeps Max from throwing on an
    /// empty tier.
    /// </summary>
    void RenderInfusionRecipes()
    {
        var shown = Infusions.Where(recipe => recipe.tier == infusionTier).ToList();
        float rowHeight = RecipeRowHeight(RecipeRowText,
            shown.Select(recipe => recipe.materials.Count).DefaultIfEmpty(0).Max());
        Page(recipes, shown.Count, ref recipePage, (i, list) =>
        {
            var recipe = shown[i];
            var knowledge = data.InfusionKnowledge;
            bool learned = PotionInfusionPresentation.Known(knowledge, recipe);
            var tile = Button(list, "infusion-recipe-" + recipe.ID, () => "", () =>
              {
                  if (ChoicesLocked) return;
                  selectedInfusion = recipe;
                  RefreshRecipeSelection();
              }, true);
            tile.AddToClassList("recipe");
            tile.userData = recipe;
            Icon(tile, PotionInfusionPresentation.Emblem(knowledge, recipe), "recipe-icon");
            var copy = Element(tile, "recipe-copy", "recipe-copy");
            Text(copy, () => PotionInfusionPresentation.DisplayName(knowledge, recipe), "recipe-name");
            Text(copy, () => recipe.Available
                ? PotionInfusionPresentation.Status(knowledge, recipe)
                : PotionInfusionPresentation.Text("book.tier.locked", "This recipe is not available yet."), "muted");
            Text(copy, () => CraftingData.RecipeStats(data.Level, 0, learned && recipe.Available),
                "recipe-stats");
            // Materials are listed only for learned recipes.
            if (learned)
                AddRecipeMaterials(copy, recipe.materials, true);
            else
                Text(copy, () => CraftingData.Text("infusion.hidden", "Learn the recipe to see its materials."), "muted");
            tile.style.height = StyleKeyword.Auto;
            tile.style.minHeight = rowHeight;
            Fill(tile, selectedInfusion == recipe);
            tile.SetEnabled(!pending);
        }, false, rowHeight);
    }

    /// <summary>
    /// Shows the chosen recipe's name and source, then a button that opens the infusion book at its
    /// ID, or 0 with none chosen.
    /// </summary>
    void RenderInfusionDetails()
    {
        if (!data.InfusionsEnabled)
        {
            Text(detail, () => PotionInfusionPresentation.Text("book.notavailable",
                "Potion infusion is not available yet."), "description");
            return;
        }
        var recipe = selectedInfusion;
        if (recipe != null)
        {
            Text(detail, () => PotionInfusionPresentation.DisplayName(data.InfusionKnowledge, recipe),
                "heading");
            Text(detail, () => PotionInfusionPresentation.Source(recipe.tier), "description");
        }
        if (OpenInfusion == null) return;
        Button(detail, "craft-infusion-book", () => ArmoryLocalizationHelper.LocalizeWithFallback(
            "ui.game_menu.PotionInfusion.name", "Potion infusion"),
            () => OpenInfusion(recipe?.ID ?? 0));
    }

    /// <summary>
    /// A new line starts every MaterialsPerLine materials; e.g. five materials at three per line
    /// give lines of 3 and 2. Infusion amounts go through MinimumAmount first.
    /// </summary>
    void AddRecipeMaterials(VisualElement copy, System.Collections.Generic.IEnumerable<
        System.Collections.Generic.KeyValuePair<material.material_translation, int>> materials,
        bool infusion = false)
    {
        VisualElement line = null;
        int index = 0;
        foreach (var pair in materials)
        {
            if (index++ % MaterialsPerLine == 0)
                line = Element(copy, "recipe-materials", "recipe-materials");
            var materialId = pair.Key;
            int needed = infusion ? PotionInfusionRecipe.MinimumAmount(pair.Value) : pair.Value;
            var slot = TapTarget(line, "recipe-material", () => ShowMaterial(materialId));
            MaterialSlot(slot, list_of_resourcesDB.instance.getItemIcon(materialId), "recipe-material-icon",
                RowMaterialSlotSize);
            Text(slot, () => ShortCount(data.Held(materialId)) + " / " + needed.ToString("N0"),
                "recipe-amount");
        }
    }

    // Short form such as "2.4k"; the dialog keeps exact amounts.
    internal static string ShortCount(int value)
    {
        // Values truncate to one decimal rather than round: 2,450 gives "2.4k", 1,250,000 gives
        // "1.2m", and 999 stays "999".
        if (value < 1000) return value.ToString("N0");
        if (value >= 1000000) return (Math.Floor(value / 100000d) / 10d).ToString("0.#") + "m";
        return (Math.Floor(value / 100d) / 10d).ToString("0.#") + "k";
    }

    /// <summary>
    /// A plain tap area: the default button class is removed, it never takes focus, and it is sized
    /// to the touch minimum.
    /// </summary>
    Button TapTarget(VisualElement parent, string cls, Action action)
    {
        var button = new Button(() => { if (!disposed) action(); }) { name = cls, focusable = false };
        button.RemoveFromClassList(UnityEngine.UIElements.Button.ussClassName);
        button.AddToClassList(cls);
        button.style.height = button.style.minHeight = button.style.minWidth = minimumTargetHeight;
        parent.Add(button);
        return button;
    }

    float RecipeRowHeight(float text, int materials)
    {
        // Text height times the text factor plus one touch row per line of materials, at least one
        // line; e.g. 124 + 2 × 52 = 228 for four materials at three per line and factor 1.
        return text * UiScale.TextFactor + Math.Max(MinQuantity, (materials + MaterialsPerLine - 1) / MaterialsPerLine) * minimumTargetHeight;
    }

    /// <summary>
    /// Works out rows per page from the measured height, recomputing with the pager's height
    /// reserved when the items overflow, then builds one page. pages rounds up, e.g. 13 items at 5
    /// rows give 3 pages.
    /// </summary>
    void Page(VisualElement parent, int count, ref int page, Action<int, VisualElement> build, bool isCategory, float recipeHeight = 0)
    {
        var list = parent;
        int rows;
        if (!desktop)
        {
            // Phone categories use the base touch size; recipe rows add 4 pixels of spacing.
            float rowHeight = isCategory ? TargetPixels : Mathf.Max(minimumTargetHeight, recipeHeight) + 4f;
            rows = PhoneRows(0, parent, rowHeight);
            if (count > rows)
                rows = PhoneRows(minimumTargetHeight + 4f, parent, rowHeight);
            // On the phone the items go into a nested list element; on the desktop straight into
            // the column.
            list = Element(parent, "list", "craft-list");
        }
        else
        {
            // Desktop sizes come from custom style tokens, never below the touch minimum.
            float height = isCategory ? Math.Max(minimumTargetHeight, PcToken("--craftpc-row-number", 56))
                : Math.Max(minimumTargetHeight, recipeHeight);
            float gap = PcToken("--craftpc-row-gap-number", 4f);
            float heading = parent.Q<Label>(null, "column-heading")?.resolvedStyle.height ?? 0;
            float available = parent.contentRect.height - Mathf.Max(PcToken("--craftpc-column-heading-number", 36), float.IsFinite(heading) ? heading : 0);
            rows = Math.Max(MinQuantity, Mathf.FloorToInt(available / (height + gap)));
            if (count > rows) rows = Math.Max(MinQuantity, Mathf.FloorToInt((available - Mathf.Max(minimumTargetHeight, PcToken("--craftpc-pager-number", TargetPixels))) / (height + gap)));
        }
        int pages = Math.Max(MinQuantity, (count + rows - MinQuantity) / rows);
        page = Math.Min(page, pages - MinQuantity);
        for (int i = page * rows; i < Math.Min(count, (page + MinQuantity) * rows); i++)
            build(i, list);
        if (pages <= MinQuantity) return;

        var pager = Element(parent, "pager", "pager");
        int current = page;
        var previous = Button(pager, isCategory ? "categories-prev" : "recipes-prev", () => "‹",
            () => { if (ExplainCraftLock()) return; if (isCategory) categoryPage--; else recipePage--; Render(); });
        Text(pager, () => (current + MinQuantity) + " / " + pages, "muted");
        var next = Button(pager, isCategory ? "categories-next" : "recipes-next", () => "›",
            () => { if (ExplainCraftLock()) return; if (isCategory) categoryPage++; else recipePage++; Render(); });
        if (WorldLayout)
        {
            // Hidden arrows keep their space, so the page label stays centred.
            previous.style.visibility = current > 0 ? Visibility.Visible : Visibility.Hidden;
            next.style.visibility = current < pages - MinQuantity
                ? Visibility.Visible : Visibility.Hidden;
            SetCraftLock(previous, pending);
            SetCraftLock(next, pending);
        }
        else
        {
            // Outside the world layout the arrows are disabled at the ends and while pending.
            previous.SetEnabled(!pending && current > 0);
            next.SetEnabled(!pending && current < pages - MinQuantity);
        }
    }

    void ShowMaterial(material.material_translation key)
    {
        // Same inspection popup as the bag's tiles, shown over this panel.
        itemPopup = itemPopup ?? new ItemPopupHost(Root);
        // Held counts above int range are capped for the material object.
        itemPopup.Show(ItemQuickData.BuildMaterial(
            new material(key, Math.Min(int.MaxValue, data.Held(key)))),
            (VisualElement)Root.Q("result") ?? Root, Root);
    }

    void Details()
    {
        ShowResult(selected);
    }

    /// <summary>
    /// Items open the bag's item popup, other material outputs the material popup, and lures a text
    /// popup with level and output.
    /// </summary>
    void ShowResult(craftingRecipe recipe)
    {
        // The crafted item is looked up in the same catalogue the bag uses, so the
        // popup shows exactly what granting it would add.
        if (recipe.ItemID_crafted_result != -1)
        {
            var item = ObjectHelper.Current.ItemDatabase.FetchItemByID(recipe.ItemID_crafted_result);
            var crafted = new InventoryItem(recipe.ItemID_crafted_result, 0,
                new List<int>(), 0, 0, 0, 0, 0, "");
            Dismiss();
            itemPopup = itemPopup ?? new ItemPopupHost(Root);
            itemPopup.Show(ItemQuickData.Build(item, crafted, ObjectHelper.Current.Inventory),
                (VisualElement)Root.Q("result") ?? Root, Root);
            return;
        }

        // Material results open the material's own description.
        if (!recipe.IsLureRecipe()) { Dismiss(); ShowMaterial(recipe.material_crafted_result); return; }
        // The description adds cooking stats or the level line, then the per-craft output.
        Popup(() => CraftingData.Name(recipe),
            () => CraftingData.Description(recipe) + "\n\n" + (CraftingData.IsCooking(recipe)
                ? data.CookingStats(recipe)
                : CraftingData.Text("level", "Level") + " " + data.Level + " / " + recipe.player_level_required) + "\n" + CraftingData.Text("output", "Output per craft:") + " " + Math.Max(1, recipe.lure_amount_crafted));
    }

    /// <summary>
    /// Applies typed text, leaves the field, recomputes a Max amount and checks the selection.
    /// Station work starts at once; anything else opens a dialog whose confirm re-checks before
    /// starting.
    /// </summary>
    void Confirm()
    {
        if (disposed || ChoicesLocked) return;
        int typed = Root.Q<QuantityField>("craft-quantity")?.Commit() ?? quantity;
        if (quantity != typed) ChangeQuantity(typed);
        Root.focusController?.focusedElement?.Blur();
        // With Max on, the amount becomes what is affordable now, capped by the picker limit and
        // at least 1.
        if (maxSelected) quantity = Math.Max(MinQuantity, Math.Min(MaxQuantity, data.AffordableQuantity(selected)));
        string problem = data.SelectionProblem(selected, quantity, WorldLayout);
        if (problem != "")
        {
            // Only the world layout explains a refused start; elsewhere the status line already
            // shows the problem.
            if (WorldLayout)
                ArmoryLocalizationHelper.ShowWarning(ObjectHelper.Current, problem, false);
            return;
        }
        var recipe = selected;
        int amount = quantity;
        // Work at a station starts without a confirmation dialog.
        if (WaitsAtStation(recipe) && data.WorldCraftOn)
        {
            StartSelectedCraft(recipe, amount);
            return;
        }
        Popup(() => CraftingData.Text("craft", "Craft") + " " + (maxSelected
                ? CraftingData.Name(recipe) + " (" + CraftingData.Text("max", "Max") + ")" : amount + " × " + CraftingData.Name(recipe)) + "?", () =>
            {
                // Re-checked each time the text is refreshed.
                string reason = data.SelectionProblem(recipe, amount);
                return reason != "" ? reason
                    : CraftingData.IsCooking(recipe) ? string.Join("\n", data.Requirements(recipe)
                    .Select(pair => (pair.Value * amount) + " × " + CraftingData.Local("material.name." + (int)pair.Key))) + "\n\n" + CraftingData.Description(recipe)
                    : CraftingData.Description(recipe) + "\n\n" + (CraftingData.IsSmelt(recipe) ? CraftingData.SmeltConsume(recipe, amount)
                    : CraftingData.Text("consume", "Consumes the materials shown for this quantity."));
            }, () =>
            {
                // The dialog must still be open for the same recipe and amount, nothing pending
                // and no problem, or the press does nothing.
                if (disposed || pending || !confirmationOpen || confirmationRecipe != recipe
                    || confirmationQuantity != amount || data.SelectionProblem(recipe, amount) != "") return;
                StartSelectedCraft(recipe, amount);
            });
        // This snapshot is set after Popup, whose Dismiss call clears it.
        confirmationRecipe = recipe;
        confirmationQuantity = amount;
        confirmationGold = recipe.gold_required;
        confirmationMaterials = data.Requirements(recipe).OrderBy(pair => pair.Key).ToArray();
        confirmationOpen = true;
        RefreshConfirmation();
        SetConfirmationLock();
        // Focus starts on the back button so Enter does not start a craft.
        overlay.Q<Button>("craft-back").Focus();
    }

    /// <summary>
    /// Cooking, weaving, loom and smelting recipes use the profession level, others the player
    /// level.
    /// </summary>
    public static int PendingLevel(craftingRecipe recipe)
    {
        return CraftingData.IsCooking(recipe) || CraftingData.IsWeave(recipe) || CraftingData.IsLoomItem(recipe)
            || CraftingData.IsSmelt(recipe) ? recipe.profession_level_required : recipe.player_level_required;
    }

    /// <summary>
    /// Pending and the timeout are set before Render, so the redraw already shows the lock and
    /// status; the host is called last.
    /// </summary>
    void StartCraft(craftingRecipe recipe, int amount)
    {
        // Items made at this station are counted from here.
        stationItemsBase = GatheringFeel.OwnItemsStarted;
        ordinaryCraftTimedOut = false;
        windowAtWork = false;
        pending = true;
        pendingSince = Time.unscaledTime;
        pendingLevel = PendingLevel(recipe);
        pendingRecipe = recipe;
        smeltResult = "";
        pendingTimeout = data.CraftOrderAmountOn && !CraftingData.IsTimed(recipe) ? 80
            : SmeltDeadline(recipe, amount, data.MaxBatch(recipe));
        Dismiss();
        Render();
        craft(recipe.ID, amount);
    }

    /// <summary>
    /// The dialog's craft button stays enabled only while nothing is pending and the saved
    /// selection has no problem.
    /// </summary>
    void RefreshConfirmation()
    {
        if (!confirmationOpen) return;
        overlay.Q<Button>("craft-confirm").SetEnabled(!pending
            && data.SelectionProblem(confirmationRecipe, confirmationQuantity) == "");
    }

    /// <summary>
    /// Disables everything behind the dialog, including the close box.
    /// </summary>
    void SetConfirmationLock()
    {
        tabs.SetEnabled(!confirmationOpen);
        categories.SetEnabled(!confirmationOpen);
        recipes.SetEnabled(!confirmationOpen);
        detail.SetEnabled(!confirmationOpen);
        Root.Q("craft-close").SetEnabled(!confirmationOpen);
    }

    /// <summary>
    /// Tab and Shift+Tab cycle only over enabled dialog buttons; e.g. with two buttons, Shift+Tab
    /// from index 0 goes to (0 − 1 + 2) % 2 = 1. Focus outside the dialog gives index −1, so Tab
    /// lands on the first button.
    /// </summary>
    void ContainConfirmationKeys(KeyDownEvent evt)
    {
        if (!confirmationOpen || evt.keyCode != KeyCode.Tab) return;
        var focusable = overlay.Query<Button>().ToList().Where(button =>
            button.enabledInHierarchy).ToArray();
        int index = Array.FindIndex(focusable, button => button == Root.focusController.focusedElement);
        if (focusable.Length > 0)
            focusable[(index + (evt.shiftKey ? -1 : 1) + focusable.Length) % focusable.Length].Focus();
        evt.PreventDefault();
        evt.StopPropagation();
    }

    /// <summary>
    /// Focus moving outside the open dialog is pulled back to the back button.
    /// </summary>
    void ContainConfirmationFocus(FocusInEvent evt)
    {
        if (confirmationOpen && !overlay.Contains(evt.target as VisualElement))
            overlay.Q<Button>("craft-back").Focus();
    }

    /// <summary>
    /// Only focus lost to nothing is restored, and only while this panel owns input selection; the
    /// element keeps focus if it is still enabled in the dialog.
    /// </summary>
    void RestoreConfirmationFocus(BlurEvent evt)
    {
        if (!confirmationOpen || evt.relatedTarget != null || !OwnsInputSelection()) return;
        var target = evt.target as VisualElement;
        (overlay.Contains(target) && target.enabledInHierarchy ? target : overlay.Q<Button>("craft-back")).Focus();
    }

    bool OwnsInputSelection()
    {
        // Without an event system the panel counts as owner; a selection in progress counts as not
        // owning; otherwise the selected object must be nothing or a panel handler of this panel.
        var eventSystem = UnityEngine.EventSystems.EventSystem.current;
        if (eventSystem == null) return true;
        if (eventSystem.alreadySelecting) return false;
        var selected = eventSystem.currentSelectedGameObject;
        return selected == null || selected.TryGetComponent(out PanelEventHandler handler)
            && handler.panel == Root.panel;
    }

    /// <summary>
    /// Replaces any open popup with a new overlay. Without confirm there is only a Back button;
    /// with it, Cancel and Craft. It returns the dialog element, not the overlay.
    /// </summary>
    VisualElement Popup(Func<string> title, Func<string> body, Action confirm = null)
    {
        Dismiss();
        overlay = Element(Root, "craft-overlay", "craft-overlay");
        var dialog = Element(overlay, "craft-dialog", "craft-dialog");
        Text(dialog, title, "title dialog-title");
        if (body != null) Text(dialog, body, "description dialog-body");
        var actions = Element(dialog, "dialog-actions", "dialog-actions");
        Button(actions, "craft-back", () => confirm == null
            ? CraftingData.Text("back", "Back") : CraftingData.Text("cancel", "Cancel"), () => Dismiss());
        if (confirm != null) Fill(Button(actions, "craft-confirm",
            () => CraftingData.Text("craft", "Craft"), confirm), true);
        foreach (var child in actions.Children()) child.style.minWidth = StyleKeyword.Null;
        return dialog;
    }

    /// <summary>
    /// Returns whether anything was open. The confirmation snapshot is cleared in every case;
    /// closing a confirmation unlocks the panel, redraws and puts focus back on the submit button.
    /// </summary>
    public bool Dismiss()
    {
        bool closedItemPopup = itemPopup?.IsOpen ?? false;
        itemPopup?.Hide();
        confirmationRecipe = null;
        confirmationQuantity = 0;
        confirmationMaterials = null;
        if (overlay == null) return closedItemPopup;
        bool wasConfirmation = confirmationOpen;
        confirmationOpen = false;
        _localization.Unbind(overlay);
        overlay.RemoveFromHierarchy();
        overlay = null;
        if (wasConfirmation)
        {
            SetConfirmationLock();
            if (IsLoom && !pending) RefreshLoomSelection();
            Render();
            if (!pending) Root.Q<Button>("craft-submit")?.Focus();
        }
        return true;
    }

    // A recipe that outputs a real item shows it in a bag-style slot tile;
    // material outputs show the material's icon and amount.
    void ResultSlot(VisualElement parent, craftingRecipe r, string cls, float size,
        bool tappable = false, bool chipCount = false)
    {
        // Item results use a bag tile looked up in the item catalogue; material and lure results
        // use a count tile, lures showing their output count.
        var tile = r.ItemID_crafted_result != -1
                && ObjectHelper.Current?.ItemDatabase != null
            ? PlaceSlot(parent, NotOwned(InventoryGridView.BuildTile(
                new InventoryItem(r.ItemID_crafted_result, 0, new List<int>(), 0, 0, 0, 0, 0, ""), "craft-slot",
                ObjectHelper.Current.ItemDatabase.FetchItemByID)), cls, size, false)
            : MaterialSlot(parent, CraftingData.Icon(r), cls, size,
                r.IsLureRecipe() ? r.lure_amount_crafted : MinQuantity);
        if (chipCount) BundleCountChip(tile);
        if (!tappable) return;
        // Tappable slots get pointer picking back, which PlaceSlot turned off.
        tile.pickingMode = PickingMode.Position;
        tile.clickable = new Clickable(() => { if (!disposed) ShowResult(r); });
    }

    // Catalogue items are not owned, so they take the inspection tile style.
    static Button NotOwned(Button tile)
    {
        tile.AddToClassList("inspection-item-tile");
        return tile;
    }

    // The count a bundled cloth's tile shows in the bag, over the same art, so
    // the recipe picker and the bag agree on what one click will take.
    static void BundleCountChip(Button tile)
    {
        // The default count label is replaced by a fixed "x10" chip, matching the threshold in
        // BundleRows.
        tile.Q<Label>(null, "items-tile-count")?.RemoveFromHierarchy();
        var chip = new Label { name = "loom-bundle-count", text = "x" + 10,
            pickingMode = PickingMode.Ignore };
        chip.AddToClassList("loom-bundle-count");
        tile.Add(chip);
    }

    // Desktop inherits a small PanelSettings scale; keep the slot usable.
    float ResultSlotSize => Mathf.Max(minimumTargetHeight, desktop
        ? PcToken("--craftpc-result-icon-number", 64) : 48);

    // Material outcomes use a bag-style count tile; a count of one shows no number.
    static Button MaterialSlot(VisualElement parent, Sprite icon, string cls, float size, int count = 1)
    {
        // A count of one or less shows no number.
        var tile = InventoryGridView.BuildCountTile("craft-slot", icon, count, "craft-slot/count");
        if (count <= MinQuantity) tile.Q<Label>(null, "items-tile-count")?.RemoveFromHierarchy();
        return PlaceSlot(parent, tile, cls, size, true);
    }

    /// <summary>
    /// The tile and all its children ignore the pointer, so taps reach the button the slot sits in.
    /// </summary>
    static Button PlaceSlot(VisualElement parent, Button tile, string cls, float size, bool material)
    {
        tile.AddToClassList("items-bag-tile");
        foreach (var c in cls.Split(' ')) tile.AddToClassList(c);
        SizeSlot(tile, size);
        tile.style.flexShrink = 0;
        tile.focusable = false;
        tile.pickingMode = PickingMode.Ignore;
        tile.Query<VisualElement>().ForEach(e => e.pickingMode = PickingMode.Ignore);
        parent.Add(tile);
        InventoryTilePresentation.ApplyFlow(tile, true, material);
        return tile;
    }

    static void SizeSlot(VisualElement tile, float size)
    {
        tile.style.minWidth = tile.style.minHeight = size;
        tile.style.height = tile.style.width = size;
    }

    /// <summary>
    /// Skipped while locked, so a slot view change does not rebuild under an open dialog or pending
    /// craft.
    /// </summary>
    void OnSlotViewChanged()
    {
        if (!disposed && !ChoicesLocked) Render();
    }

    static VisualElement Element(VisualElement parent, string name, string cls)
    {
        var element = new VisualElement { name = name };
        element.AddToClassList(cls);
        parent.Add(element);
        return element;
    }

    Label Text(VisualElement parent, System.Func<string> value, string cls)
    {
        // The name joins the parent name and the first class; the text is bound, so it refreshes
        // with the language.
        var label = new Label { name = parent.name + "/" + cls.Split(' ')[0], pickingMode = PickingMode.Ignore };
        foreach (var c in cls.Split(' ')) label.AddToClassList(c);
        parent.Add(label);
        _localization.Bind(label, value);
        return label;
    }

    static VisualElement Icon(VisualElement parent, Sprite sprite, string cls)
    {
        var icon = Element(parent, "icon", cls);
        icon.pickingMode = PickingMode.Ignore;
        AtlasIcon.Set(icon, sprite, true);
        return icon;
    }

    /// <summary>
    /// The click is dropped after disposal; framed buttons get the crafting frame.
    /// </summary>
    Button Button(VisualElement parent, string name, System.Func<string> title, Action action, bool framed = true)
    {
        var button = new Button(() => { if (!disposed) action(); }) { name = name };
        button.style.minHeight = minimumTargetHeight;
        button.style.minWidth = minimumTargetHeight;
        parent.Add(button);
        _localization.Bind(button, title);
        if (framed) Fill(button, false);
        return button;
    }

    // Clears the default background and applies the crafting button frame.
    static void Fill(Button b, bool selected)
    {
        b.style.backgroundImage = StyleKeyword.None;
        b.AddToClassList("craft-btn");
        b.EnableInClassList("craft-pc-selected", selected);
    }

    // How long to wait for a craft's report: timed crafts add time per item.
    public static float SmeltDeadline(craftingRecipe recipe, int amount, int maximum = 10)
    {
        // Timed crafts add five seconds plus SmeltStorageWait per item, with the item count
        // clamped to 1..maximum; e.g. 3 items give 15 + 3 × 65 = 210 seconds, an untimed craft 15.
        return PendingTimeout + (CraftingData.IsTimed(recipe)
            ? Mathf.Clamp(amount, 1, maximum)
                * (5 + SmeltStorageWait)
            : 0);
    }

    // Joins a batch's counts with the reason it stopped, if any.
    public static string CombineBatchResult(string counts, string refusalText)
    {
        // e.g. "3 made" and "Bag full" give "3 made Bag full"; empty counts return the refusal
        // text or "".
        return string.IsNullOrEmpty(counts) ? refusalText ?? ""
            : string.IsNullOrEmpty(refusalText) ? counts : counts + " " + refusalText;
    }

    /// <summary>
    /// Priority: timed station progress, the pending text, the station problem line, host text plus
    /// refusal, the unconfirmed message, the no-selection result, the selection's problem, the
    /// refusal, the result, then the no-gold note.
    /// </summary>
    string ResolveStatus()
    {
        // Timed station work counts the items made so far.
        if (pending && StationMode != CraftingStations.Station.Menu
            && data.WorldCraftOn && CraftingData.IsTimed(pendingRecipe))
        {
            // e.g. base 40, now 42 and quantity 5 give "Item 2 of 5"; the count stays between 1
            // and the quantity.
            int made = Mathf.Clamp(GatheringFeel.OwnItemsStarted - stationItemsBase, MinQuantity,
                Math.Max(MinQuantity, quantity));
            return string.Format(CraftingData.IsSmelt(pendingRecipe) ? CraftingData.Text("station.bar.of", "Bar {0} of {1}") : CraftingData.Text("station.item.of", "Item {0} of {1}"), made, Math.Max(MinQuantity, quantity));
        }
        if (pending)
            return CraftingData.IsTimed(pendingRecipe) && data.WorldCraftOn ? "" : CraftingData.Text("pending", "Crafting…");
        // At a station the needs list already shows missing materials.
        if (Station && result == "")
            return StationProblemLine();
        if (result != "" && smeltResult != "")
        {
            string extra = refusal == "bag" && IsLoom ? Craft(
                "ui.inventory.full", "Inventory Full").TrimEnd('.') + "." : refusal == "" ? "" : RefusalText();
            return CombineBatchResult(smeltResult, extra);
        }
        if (result == "failed" && refusal == "unconfirmed") return RefusalText();
        if (selected == null) return result == "failed" ? RefusalText()
            : result == "" ? "" : CraftingData.Text(result, "Craft complete.");
        // After a timed-out ordinary craft the selection's problem is not shown.
        string problem = result != "" && ordinaryCraftTimedOut ? "" : data.SelectionProblem(selected, quantity);
        if (problem != "") return problem;
        if (result == "failed") return RefusalText();
        return result != "" ? CraftingData.Text(result, "Craft complete.")
            : WorldLayout || selected.gold_required != 0 ? "" : CraftingData.Text("free", "No gold required");
    }

    /// <summary>
    /// Runs once: clears click handlers, unregisters every handler the constructor added, removes
    /// the work strip and releases the popup and localization tree. Root stays in the tree.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        Root.Query<Button>().ForEach(button => button.clickable = null);
        Root.UnregisterCallback<GeometryChangedEvent>(OnRootGeometry);
        recipes.UnregisterCallback<GeometryChangedEvent>(OnRecipeGeometry);
        ItemsUiFlags.DetailedSlotsChanged -= OnSlotViewChanged;
        Root.UnregisterCallback<KeyDownEvent>(ContainConfirmationKeys, TrickleDown.TrickleDown);
        Root.UnregisterCallback<FocusInEvent>(ContainConfirmationFocus);
        Root.UnregisterCallback<BlurEvent>(RestoreConfirmationFocus, TrickleDown.TrickleDown);
        workStrip?.RemoveFromHierarchy();
        itemPopup?.Dispose();
        _localization.Dispose();
    }

    /// <summary>
    /// An integer field that can apply its typed text before a craft reads the value.
    /// </summary>
    sealed class QuantityField : IntegerField
    {
        // Commits typed text that has not been submitted yet.
        public int Commit()
        {
            // Empty text leaves the current value unchanged.
            if (!string.IsNullOrEmpty(text)) value = StringToValue(text);
            return value;
        }
    }
}
