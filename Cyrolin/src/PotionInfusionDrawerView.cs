/*
 * Builds and refreshes a UI Toolkit drawer for one potion infusion recipe. The drawer shows a hero
 * ring, three material steppers, the chosen bag potion with a picker, a value preview, and an
 * infuse action that stays locked while any problem remains. Select seeds the material amounts and
 * calls Build. Build recreates every element, and Refresh repaints them from the owner's inventory
 * and knowledge, falling back to a full Build when that knowledge changes. An infusion runs
 * TryBuild, then BeginRequest, then Complete. An extraction started by MakeExtracts is tracked
 * through chat notice and station work events until a matching result or a timer closes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assets.SimpleLocalization;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>Server-authoritative potion infusion view: recipe hero ring, material rows, bag potion,
/// and one infuse action.</summary>
public sealed class PotionInfusionDrawerView
{
    /// <summary>
    /// Build and ShowEmpty clear this element completely, so every element reference held below is
    /// only valid until the next rebuild.
    /// </summary>
    private readonly VisualElement root;
    /// <summary>
    /// Read on each use rather than cached, so Pending and Extracting can tell when the controlled
    /// hero has changed since a request began.
    /// </summary>
    private readonly Func<ObjectHelper> owner;
    /// <summary>
    /// Wired to the infuse button; the view never sends the infusion itself, it only validates and
    /// reports through TryBuild, BeginRequest and Complete.
    /// </summary>
    private readonly Action submit;
    private Label value;
    private Label range;
    private Label stone;
    private Label status;
    public PotionInfusionRecipe Recipe { get; private set; }
    private Label potionName;
    private Button extract;
    private Button heroEmblem;
    private PotionInfusionPresentation.FragmentRing heroRing;
    /// <summary>
    /// False whenever the owner, its player or the "alchemy_v1" flag is missing, which turns off
    /// the extract section, the extract cost and the alchemy level check.
    /// </summary>
    private bool Alchemy =>
        owner()?.PlayerGeneral?.FeatureOn("alchemy_v1") == true;
    private const int DefaultExtractAmount = 10;
    private Label extractStock;
    private float panelScale;
    private string nameMeta;
    private string nameText;
    private string hintText;
    private PotionInfusionData Knowledge => owner()?.PlayerGeneral?.potionInfusionData;
    private string chargeMeta;
    private Label potionHint;
    private VisualElement fill;
    /// <summary>
    /// False with no recipe, so callers can test it before Recipe is set.
    /// </summary>
    private bool Learned => Recipe != null && PotionInfusionPresentation.Known(Knowledge, Recipe);
    /// <summary>
    /// Chosen amount per material type, seeded from recipe.materials by Select and kept by Change
    /// between MinimumAmount(optimal) and the optimal amount.
    /// </summary>
    private readonly Dictionary<material.material_translation, int> amounts = new();
    private readonly List<InventoryItem> potionResults = new();
    /// <summary>
    /// Mirrors the picker rows in order; RefreshPotionChoices compares it against the current
    /// potion list to choose between a full rebuild and an in-place tile update.
    /// </summary>
    private readonly List<(int uid, int item, string look)> potionChoices = new();
    /// <summary>
    /// Deduplicates by unique id across the bag and equipped lists while Potions collects them.
    /// </summary>
    private readonly HashSet<int> potionIds = new();
    /// <summary>
    /// The five slot arrays below hold one entry per recipe material; a slot whose material is not
    /// yet revealed keeps nulls, and Refresh skips it.
    /// </summary>
    private readonly Label[] amountLabels = new Label[3];
    private readonly Label[] stockLabels = new Label[3];
    private readonly VisualElement[] materialRows = new VisualElement[3];
    private readonly Button[] minus = new Button[3];
    private readonly Button[] plus = new Button[3];
    private VisualElement potionSlotHost;
    private string slotLook;
    private VisualElement focusGrid;
    private VisualElement picker;
    private VisualElement tip;
    private InventoryItem selectedPotion;
    /// <summary>
    /// Set by SlotPress; each call reports whether the last pointer-down landed on the potion tile
    /// and then resets that flag.
    /// </summary>
    private Func<bool> potionSlotPress;
    private ItemPopupHost itemPopup;
    /// <summary>
    /// Bitmask from KnowledgeState recorded at Build time; Refresh rebuilds when the current mask
    /// differs.
    /// </summary>
    private int knowledgeState;
    private Button infuse;
    private Button lockedInfuse;
    private Button potionButton;
    /// <summary>
    /// infuseReason is the current lock text (empty means infusion is allowed);
    /// requestedInfuseReason is shown in the status after the locked button is pressed and is
    /// dropped once the lock reason changes.
    /// </summary>
    private string infuseReason, requestedInfuseReason;
    /// <summary>
    /// Stored as a function so Refresh produces the text when it draws; null means no infusion
    /// message.
    /// </summary>
    private Func<string> message;
    internal Func<string> AttemptStatus => message;
    private Func<string> extractMessage;
    // Remembered so a result arriving after the screen closed or hero changed is not replayed.
    private PlayerGeneral extractResultPlayer;
    /// <summary>
    /// Tier of the watched extraction; station work is matched against ExtractStationKindBase plus
    /// this tier, and a result is shown only while the open recipe has the same tier.
    /// </summary>
    private int extractTier;
    /// <summary>
    /// Reading this has side effects: if the hero changed since BeginRequest, the pending attempt,
    /// its message, the picker and the tip are dropped, so a new hero never inherits a locked
    /// panel.
    /// </summary>
    public bool Pending
    {
        get
        {
            if (pendingPlayer is not null && !ReferenceEquals(pendingPlayer, owner()?.PlayerGeneral))
            {
                pendingPlayer = null;
                message = null;
                DismissPicker();
                DismissTip();
            }
            return pendingPlayer is not null;
        }
    }
    private PlayerGeneral pendingPlayer;
    private float pendingStartedAt;
    /// <summary>
    /// Compared against Time.realtimeSinceStartup, so the limit runs in real seconds and ignores
    /// time scale.
    /// </summary>
    private const float AttemptTimeoutSeconds = 15f;
    /// <summary>
    /// Quality is derived from the current amounts and then turned into the buff value; 0 with no
    /// recipe.
    /// </summary>
    public float Value => Recipe?.ComputeValue(Recipe.ComputeQuality(amounts)) ?? 0f;
    private int potionUid;
    /// <summary>
    /// Until set, FindPotion takes the first potion it finds; afterwards it only matches the
    /// remembered potionUid.
    /// </summary>
    private bool potionSelectionInitialized;
    private PlayerGeneral potionOwner;
    private int extractAmount = DefaultExtractAmount;
    private readonly Button[] extractAmountButtons = new Button[3];
    /// <summary>
    /// One button per entry; 0 is labelled "All" and is passed unchanged to the amount command.
    /// </summary>
    private static readonly int[] ExtractAmounts = { 10, 50, 0 };
    /// <summary>
    /// -1 never equals a real unique id, so Build forces PotionName to recompute after a rebuild.
    /// </summary>
    private int nameUid = -1;
    private int selectedPotionCharges = -1;
    private static readonly Func<string> ExtractingStatus = () => PotionInfusionPresentation.Text("alchemy.making",
        "Making extracts. Each one takes a few seconds.");
    private const string ExtractResultPrefix = "server.alchemy.extract.";
    private const string ExtractNoneKey = ExtractResultPrefix + "none";
    /// <summary>
    /// Example: a tier 3 extraction is reported by the alchemy table as station work kind 9003.
    /// </summary>
    private const int ExtractStationKindBase = 9000;
    private const string StationResultPrefix = "server.station.";
    /// <summary>
    /// After the station reports the end of the extraction, a closing notice has this long to
    /// arrive before CheckRequestTimers closes the watch itself.
    /// </summary>
    private const float ExtractEndGraceSeconds = 2f;
    private PlayerGeneral extractPlayer;
    private PlayerInventory extractInventory;
    private bool extractStationStarted, extractStationEnded;
    private float extractStationEndedAt;
    private string extractStationStopKey;
    /// <summary>
    /// Reading this stops the watch and clears the message when the watched player has been
    /// destroyed (Unity's null check) or is no longer the owner's player.
    /// </summary>
    private bool Extracting
    {
        get
        {
            if (extractPlayer is not null
                && (!extractPlayer || !ReferenceEquals(extractPlayer, owner()?.PlayerGeneral)))
            {
                StopExtractWatch();
                message = null;
            }
            return extractPlayer is not null;
        }
    }
    /// <summary>
    /// Starts on the empty placeholder; nothing is built until Select supplies a recipe.
    /// </summary>
    public PotionInfusionDrawerView(
        VisualElement root, Func<ObjectHelper> owner, Action submit, float panelScale = 1f)
    {
        this.root = root;
        this.owner = owner;
        this.submit = submit;
        this.panelScale = panelScale;
        ShowEmpty();
    }

    /// <summary>
    /// Below scale 1 the root takes the compact class and the hero ring and emblem get a
    /// touch-sized minimum; otherwise those minimums go back to the Null keyword so the stylesheet
    /// decides. Build calls this again because it recreates all the controls.
    /// </summary>
    public void SetPanelScale(float scale)
    {
        panelScale = scale;
        float controlScale = UiScale.TouchFloor(scale);
        bool compact = scale < 1f;
        root.EnableInClassList("infusion-compact", compact);
        if (heroRing != null)
        {
            StyleLength microScale = compact
                ? new StyleLength(controlScale) : new StyleLength(StyleKeyword.Null);
            heroRing.style.minWidth = heroRing.style.minHeight = microScale;
            heroEmblem.style.minWidth = heroEmblem.style.minHeight = microScale;
        }
        foreach (VisualElement row in materialRows)
            if (row != null)
                row.style.minHeight = controlScale;
        // plus entries are assigned in the same places as minus entries, so checking minus covers
        // both.
        for (int i = 0; i < minus.Length; i++)
        {
            if (minus[i] == null) continue;
            minus[i].style.width = minus[i].style.minHeight = controlScale;
            plus[i].style.width = plus[i].style.minHeight = controlScale;
        }
        if (infuse != null) infuse.style.minHeight = controlScale;
        if (lockedInfuse != null) lockedInfuse.style.minHeight = controlScale;
        if (potionButton != null) potionButton.style.minHeight = controlScale;
        if (extract != null) extract.style.minHeight = controlScale;
        foreach (Button button in extractAmountButtons)
        {
            if (button == null) continue;
            button.style.minWidth = controlScale;
            button.style.minHeight = controlScale;
        }
    }

    /// <summary>
    /// Ignored while an attempt is pending, so the in-flight recipe and amounts stay on screen;
    /// otherwise the amounts reset to the recipe's own values.
    /// </summary>
    public void Select(PotionInfusionRecipe recipe)
    {
        if (Pending || recipe == null)
        {
            return;
        }
        Recipe = recipe;
        amounts.Clear();
        foreach (var pair in recipe.materials)
        {
            amounts[pair.Key] = pair.Value;
        }
        message = null;
        Build();
    }

    /// <summary>
    /// Nulls the overlay and hero references so later toggles and SetPanelScale do not touch
    /// removed elements.
    /// </summary>
    public void ShowEmpty()
    {
        DisposeItemPopup();
        root.Clear();
        Recipe = null;
        picker = null;
        tip = null;
        heroRing = null;
        heroEmblem = null;
        VisualElement empty = PotionInfusionPresentation.Box(root, "infusion-empty");
        PotionInfusionPresentation.Label(empty,
            PotionInfusionPresentation.Text("book.choose", "Select a learned recipe."),
            "infusion-muted");
    }

    /// <summary>
    /// Full rebuild of the panel for Recipe; it records knowledgeState first so the following
    /// Refresh does not immediately rebuild again.
    /// </summary>
    public void Build()
    {
        if (Recipe == null)
        {
            ShowEmpty();
            return;
        }
        DisposeItemPopup();
        root.Clear();
        tip = picker = null;
        knowledgeState = KnowledgeState();

        VisualElement hero = PotionInfusionPresentation.Box(root, "infusion-hero");
        heroRing = new PotionInfusionPresentation.FragmentRing(Knowledge, Recipe, 4f)
        {
            name = "hero-ring"
        };
        heroRing.AddToClassList("infusion-ring");
        hero.Add(heroRing);
        // The emblem toggles the tier tip open and closed.
        heroEmblem = PotionInfusionPresentation.Button(heroRing, "", "hero-emblem",
            () => { if (tip == null) ShowTip(); else DismissTip(); });
        heroEmblem.AddToClassList("infusion-hero-emblem");
        PotionInfusionPresentation.Icon(heroEmblem,
            PotionInfusionPresentation.Emblem(Knowledge, Recipe));
        if (!Learned) hero.AddToClassList("infusion-hero-unlearned");
        VisualElement copy = PotionInfusionPresentation.Box(hero, "infusion-hero-copy");
        PotionInfusionPresentation.Label(copy,
            PotionInfusionPresentation.DisplayName(Knowledge, Recipe),
            "infusion-hero-name infusion-bold", "drawer-recipe-name");
        // A recipe with any known scroll part counts as discovered: it shows the buff and range
        // and the gold cost instead of only the source text.
        bool discovered = Learned || PotionInfusionPresentation.Parts(Knowledge, Recipe) > 0;
        PotionInfusionPresentation.Label(copy, discovered
            ? PotionInfusionPresentation.BuffName(Recipe.buffType) + " · " + PotionInfusionPresentation.Range(Recipe)
            : PotionInfusionPresentation.Source(Recipe.tier), "infusion-muted");
        if (!Learned)
            PotionInfusionPresentation.Label(copy,
                PotionInfusionPresentation.Status(Knowledge, Recipe) + " · " + MissingHint(),
                "infusion-gold infusion-hero-status");

        // Material names and the required stone stay on one side while the chosen potion has its
        // own shelf on the other.
        VisualElement focus = focusGrid = PotionInfusionPresentation.Box(root, "infusion-focus-grid");
        VisualElement left = PotionInfusionPresentation.Box(focus, "infusion-focus-col");
        for (int slot = 0; slot < 3; slot++) BuildMaterial(left, slot);
        VisualElement catalystRow = PotionInfusionPresentation.Box(left, "infusion-catalyst-row");
        stone = PotionInfusionPresentation.Label(catalystRow, "", "infusion-stone infusion-muted", "infusion-stone");

        #region Herb extract production — Alchemy v1

        // The extract references are cleared before deciding whether the section exists, so
        // Refresh's null checks skip extract controls that this build did not create.
        Array.Clear(extractAmountButtons, 0, extractAmountButtons.Length);
        extract = null; extractStock = null; nameUid = -1;
        // The extract section is built only with alchemy on and a tier AlchemyRules accepts.
        if (Alchemy && AlchemyRules.ValidTier(Recipe.tier))
        {
            left.AddToClassList("infusion-alchemy-col");
            VisualElement extractRow = PotionInfusionPresentation.Box(left, "infusion-extract-row");
            extract = PotionInfusionPresentation.Control(
                extractRow, PotionInfusionPresentation.Text("alchemy.make", "Make extracts"),
                "btn-extract", MakeExtracts, "infusion-extract");
            bool amountChoice = owner()?.PlayerGeneral?.FeatureOn("alchemy_extract_amount_v1") == true;
            if (amountChoice)
            {
                extract.AddToClassList("infusion-extract-compact");
                for (int i = 0; i < ExtractAmounts.Length; i++)
                {
                    // Copied into a per-iteration local so each button's callback keeps its own
                    // amount.
                    int amount = ExtractAmounts[i];
                    extractAmountButtons[i] = PotionInfusionPresentation.Control(
                        extractRow,
                        amount == 0 ? PotionInfusionPresentation.Text("all", "All") : amount.ToString(),
                        "extract-amount-" + amount, () => SelectExtractAmount(amount), "infusion-extract-amount");
                }
                extractAmountButtons[extractAmountButtons.Length - 1].AddToClassList("infusion-extract-all");
                // Re-highlights the amount chosen before the rebuild; extractAmount survives
                // Build.
                SelectExtractAmount(extractAmount);
            }
            // With amount buttons filling the extract row, the stock count moves to the catalyst
            // row.
            extractStock = PotionInfusionPresentation.Label(amountChoice ? catalystRow : extractRow, "",
                "infusion-muted infusion-extract-stock", "extract-stock");
            PotionInfusionPresentation.Label(left,
                PotionInfusionPresentation.Text("alchemy.risk", "A failed infusion loses the gold, materials and extracts."),
                "infusion-small infusion-muted infusion-risk", "alchemy-risk");
        }

        #endregion

        VisualElement right = PotionInfusionPresentation.Box(focus, "infusion-focus-col infusion-focus-right");
        // A press on the potion tile opens the item popup when a potion is selected; any other
        // press toggles the picker. potionSlotPress is called first, so its flag is reset on every
        // press.
        potionButton = PotionInfusionPresentation.Control(right, "",
            "slot-card-potion", () =>
            {
                if (potionSlotPress() && selectedPotion != null)
                    ShowItem(selectedPotion.itemUniqueID, potionSlotHost);
                else ShowPotions();
            }, "infusion-potion");
        potionButton.style.height = new StyleLength(StyleKeyword.Auto);
        potionButton.style.paddingTop = potionButton.style.paddingBottom = 4;
        potionSlotHost = PotionInfusionPresentation.Box(potionButton, "infusion-potion-slot", "slot-card-potion-slot");
        // The slot ignores picking so the button receives the press; SlotPress decides by bounds
        // whether it hit the tile.
        potionSlotHost.pickingMode = PickingMode.Ignore;
        potionSlotHost.style.flexShrink = 0;
        potionSlotPress = SlotPress(potionButton, () => potionSlotHost);
        // Forces RefreshPotionSlot to rebuild the tile into the new host even when the potion is
        // unchanged.
        slotLook = null;
        potionName = PotionInfusionPresentation.Label(potionButton, "", "infusion-potion-name", "slot-card-potion-name");
        potionHint = PotionInfusionPresentation.Label(potionButton,
            PotionInfusionPresentation.Text("book.change", "Change"), "infusion-potion-hint");
        VisualElement preview = PotionInfusionPresentation.Box(right, "infusion-preview");
        // The value preview is shown only for learned recipes.
        preview.style.display = Learned ? DisplayStyle.Flex : DisplayStyle.None;
        value = PotionInfusionPresentation.Label(preview, "", "infusion-result-value infusion-bold", "infusion-value");
        fill = PotionInfusionPresentation.Box(PotionInfusionPresentation.Box(preview, "infusion-range"), "infusion-range-fill");
        range = PotionInfusionPresentation.Label(preview, "", "infusion-muted", "infusion-quality");
        status = PotionInfusionPresentation.Label(right, "", "infusion-status", "status-message");

        VisualElement actions = PotionInfusionPresentation.Box(right, "infusion-actions");
        VisualElement cost = PotionInfusionPresentation.Box(actions, "infusion-cost");
        if (!discovered) cost.style.display = DisplayStyle.None;
        PotionInfusionPresentation.Icon(cost,
            list_of_resourcesDB.instance?.getSpriteFromAllAtlas("quest_gold_reward_icon"));
        PotionInfusionPresentation.Label(cost, discovered
            ? AlchemyRules.GoldCost(Recipe, Alchemy).ToString("N0") : "", "infusion-gold", "gold-cost-label");
        string infusionButtonLabel =
            PotionInfusionPresentation.Text("infuse", "Infuse");
        // Only one of the infuse and locked buttons is displayed at a time; Refresh swaps them by
        // whether infuseReason is empty.
        infuse = PotionInfusionPresentation.Control(actions, infusionButtonLabel, "btn-infuse", submit,
            "infusion-primary ll-btn-main");
        lockedInfuse = PotionInfusionPresentation.Control(actions, "", "btn-infuse-locked", () =>
        {
            // Copying the reason makes Refresh show it in the status line until the reason
            // changes.
            requestedInfuseReason = infuseReason;
            Refresh();
        }, "infusion-primary infusion-action-locked ll-btn-locked");
        VisualElement lockMarker = PotionInfusionPresentation.Box(lockedInfuse,
            "infusion-action-lock", "infusion-action-lock");
        lockMarker.pickingMode = PickingMode.Ignore;
        AtlasIcon.Set(lockMarker,
            list_of_resourcesDB.instance?.getCachedSpriteFromUi2Atlas("inventory_pilot_lock"), fallback: true);
        Label lockedLabel = PotionInfusionPresentation.Label(lockedInfuse, infusionButtonLabel);
        lockedLabel.pickingMode = PickingMode.Ignore;

        // Sizes the new controls for the current scale, then Refresh fills their text and enabled
        // states.
        SetPanelScale(panelScale);
        Refresh();
    }

    /// <summary>
    /// Picks the lowest part number from 1 to the tier's part count that is not yet known. Example:
    /// three parts with parts 1 and 3 known gives "Find part 2 of 3"; when none is missing or the
    /// tier has no parts, FirstOrDefault yields 0 and the scroll hint is used.
    /// </summary>
    private string MissingHint()
    {
        int parts = PotionInfusionScrolls.PartCount(Recipe.tier);
        int part = Enumerable.Range(1, parts).FirstOrDefault(
            p => Knowledge?.HasKnownPart(PotionInfusionPresentation.PartItem(Recipe, p)) != true);
        return part > 0
            ? PotionInfusionPresentation.Format("book.findpart", "Find part {0} of {1}", part, parts)
            : PotionInfusionPresentation.Text("book.findscroll", "Find a recipe scroll");
    }

    /// <summary>
    /// Bit 0 is set when learned and bit n when part n is known. Example: not learned with parts 1
    /// and 3 known gives 0b1010, which is 10.
    /// </summary>
    private int KnowledgeState()
    {
        int state = Learned ? 1 : 0;
        PotionInfusionData knowledge = Knowledge;
        for (int part = 1, parts = PotionInfusionScrolls.PartCount(Recipe.tier); part <= parts; part++)
            if (knowledge?.HasKnownPart(PotionInfusionPresentation.PartItem(Recipe, part)) == true)
                state |= (1 << part);
        return state;
    }

    /// <summary>
    /// An unrevealed slot shows "Unknown", a part hint and "? / ?", and leaves its labels and
    /// buttons null; a revealed slot gets the material name, stock label and the minus and plus
    /// steppers.
    /// </summary>
    private void BuildMaterial(VisualElement host, int slot)
    {
        amountLabels[slot] = stockLabels[slot] = null;
        minus[slot] = plus[slot] = null;
        VisualElement row = materialRows[slot] = PotionInfusionPresentation.Box(
            host, "infusion-material-row", "infusion-material-" + slot);
        if (slot == 0) row.AddToClassList("infusion-material-first");
        VisualElement info = PotionInfusionPresentation.Box(row, "infusion-material-info");
        if (!PotionInfusionPresentation.Revealed(Knowledge, Recipe, slot))
        {
            row.AddToClassList("infusion-material-missing");
            PotionInfusionPresentation.Label(info,
                PotionInfusionPresentation.Text("book.unknown", "Unknown"), "infusion-muted",
                "recipe-material-" + slot);
            int part = PotionInfusionPresentation.PartForSlot(Recipe, slot);
            PotionInfusionPresentation.Label(info, part > 0
                ? PotionInfusionPresentation.Format("book.findpart", "Find part {0} of {1}",
                    part, PotionInfusionScrolls.PartCount(Recipe.tier))
                : PotionInfusionPresentation.Text("book.findscroll", "Find a recipe scroll"),
                "infusion-small infusion-gold");
            PotionInfusionPresentation.Label(row, "? / ?", "infusion-amount infusion-muted",
                "infusion-amount-" + slot);
            return;
        }
        PotionInfusionPresentation.Label(info,
            PotionInfusionPresentation.MaterialName(Recipe.materialTypes[slot]), "", "recipe-material-" + slot);
        stockLabels[slot] = PotionInfusionPresentation.Label(info, "", "infusion-small infusion-muted");
        minus[slot] = PotionInfusionPresentation.Control(row, "−", "infusion-minus-" + slot, () => Change(slot, -1), "infusion-step");
        amountLabels[slot] = PotionInfusionPresentation.Label(row, "", "infusion-amount", "infusion-amount-" + slot);
        plus[slot] = PotionInfusionPresentation.Control(row, "+", "infusion-plus-" + slot, () => Change(slot, 1), "infusion-step");
        minus[slot].tooltip = PotionInfusionPresentation.Text("book.less", "Use one less");
        plus[slot].tooltip = PotionInfusionPresentation.Text("book.more", "Use one more");
    }

    /// <summary>
    /// The picker closes first so the tip is the only overlay. The body is the part-0 item
    /// description for a learned recipe whose tier has no parts, the full buff, materials and stone
    /// text for other learned recipes, the description of the highest known part when only parts
    /// are known, and otherwise the tier's source text.
    /// </summary>
    private void ShowTip()
    {
        DismissPicker();
        tip = PotionInfusionPresentation.Box(root, "infusion-tip", "hero-tip");
        tip.pickingMode = PickingMode.Ignore;
        VisualElement head = PotionInfusionPresentation.Box(tip, "infusion-tip-head");
        PotionInfusionPresentation.Label(head,
            PotionInfusionPresentation.DisplayName(Knowledge, Recipe), "infusion-tip-title infusion-bold");
        PotionInfusionPresentation.Label(head,
            PotionInfusionPresentation.Format("book.tier", "Tier {0}", Recipe.tier), "infusion-gold");
        string body = PotionInfusionPresentation.Source(Recipe.tier);
        int parts = PotionInfusionScrolls.PartCount(Recipe.tier);
        if (Learned && parts == 0)
        {
            body = LocalizationManager.Localize("item.desc." + PotionInfusionPresentation.PartItem(Recipe, 0));
        }
        else if (Learned)
        {
            body = PotionInfusionPresentation.BuffName(Recipe.buffType) + " +" + PotionInfusionPresentation.Range(Recipe)
                + "\n" + PotionInfusionPresentation.Text("book.materials", "Materials") + ": "
                + string.Join(", ", Enumerable.Range(0, 3).Select(i =>
                    PotionInfusionPresentation.MaterialName(Recipe.materialTypes[i]) + " x" + Recipe.materialOptimalAmounts[i]))
                + ".\n" + StoneText() + ".";
        }
        else if (PotionInfusionPresentation.Parts(Knowledge, Recipe) > 0)
        {
            // Last with a predicate selects the highest-numbered part the hero knows.
            int last = Enumerable.Range(1, parts).Last(
                p => Knowledge?.HasKnownPart(PotionInfusionPresentation.PartItem(Recipe, p)) ?? false);
            body = LocalizationManager.Localize("item.desc." + PotionInfusionPresentation.PartItem(Recipe, last));
        }
        // Localized descriptions may contain "<br>", which is turned into a newline before display
        // with rich text on.
        PotionInfusionPresentation.Label(tip, body.Replace("<br>", "\n"), "infusion-tip-body", "hero-tip-body")
            .enableRichText = true;
        if (Learned || PotionInfusionPresentation.Parts(Knowledge, Recipe) > 0)
            PotionInfusionPresentation.Label(tip, PotionInfusionPresentation.Source(Recipe.tier),
                "infusion-tip-body infusion-muted infusion-tip-foot");
    }

    /// <summary>
    /// Highlights the button whose amount matches; an amount not in ExtractAmounts leaves none
    /// highlighted.
    /// </summary>
    private void SelectExtractAmount(int amount)
    {
        extractAmount = amount;
        for (int i = 0; i < extractAmountButtons.Length; i++)
            extractAmountButtons[i]?.EnableInClassList("ll-tab-selected", ExtractAmounts[i] == amount);
    }

    /// <summary>
    /// Acts as a toggle: while an extraction is watched, a press stops both the local world-craft
    /// feedback and the server-side extraction. Otherwise it starts one, provided nothing is
    /// pending and alchemy is on.
    /// </summary>
    private void MakeExtracts()
    {
        PlayerGeneral player = owner()?.PlayerGeneral;
        if (player && Extracting)
        {
            // Pressing the same active action stops both the request and the visible work.
            player.PlayerInventory?.StopWorldCraft(ProfessionSkill.Alchemy);
            player.CmdStopExtracts();
            return;
        }
        if (Pending || Recipe == null || !player || !Alchemy) return;
        message = null;
        extractMessage = null;
        // The watch subscribes to notices and station work before the command is sent, so replies
        // to this request reach its handlers.
        WatchExtractResult(player);
        Refresh();
        player.PlayerInventory?.UseWorldCraftFeedback();
        // The amount flag selects between the command with an explicit amount and the older
        // tier-only command.
        if (player.FeatureOn("alchemy_extract_amount_v1"))
        {
            player.CmdMakeExtractsAmount(Recipe.tier, extractAmount);
        }
        else player.CmdMakeExtracts(Recipe.tier);
    }

    // Keep the watch alive until its exact station-end notice or unambiguous local abort closes
    // the wait.
    private void WatchExtractResult(PlayerGeneral player)
    {
        // Ends any earlier watch so handlers are never subscribed twice.
        StopExtractWatch();
        extractPlayer = player;
        // Falls back to the owner's inventory when the player has no PlayerInventory; without
        // either, station work events are not followed.
        extractInventory = player.PlayerInventory ?? owner()?.Inventory?.PlayerInventory;
        extractStationStarted = extractStationEnded = false;
        extractStationEndedAt = 0f;
        extractStationStopKey = null;
        // A stale locked-infuse reason would otherwise hide the extraction status.
        requestedInfuseReason = null;
        extractTier = Recipe.tier;
        player.ChatNoticeReceived += OnExtractNotice;
        player.ChatNoticeVarsReceived += OnExtractNoticeVars;
        if (extractInventory != null)
            extractInventory.StationWorkReceived += OnExtractStationWork;
    }

    /// <summary>
    /// Unsubscribes from the same player and inventory the watch subscribed to; a second call does
    /// nothing because extractPlayer is already null.
    /// </summary>
    public void StopExtractWatch()
    {
        if (extractPlayer is null) return;
        extractPlayer.ChatNoticeReceived -= OnExtractNotice;
        extractPlayer.ChatNoticeVarsReceived -= OnExtractNoticeVars;
        if (extractInventory != null)
            extractInventory.StationWorkReceived -= OnExtractStationWork;
        extractPlayer = null;
        extractInventory = null;
        extractStationStarted = extractStationEnded = false;
        extractStationEndedAt = 0f;
        extractStationStopKey = null;
    }

    /// <summary>
    /// Only alchemy table events count. For this tier's kind, starting marks the work as started,
    /// and stopping after a start records the end time and stop key so a notice or the grace timer
    /// can close the wait. Stopping before any start, or a different kind stopping, ends the watch
    /// at once.
    /// </summary>
    private void OnExtractStationWork(
        CraftingStations.Station station, int kind, bool working, CraftingStations.Stop stop)
    {
        if (!Extracting || station != CraftingStations.Station.AlchemyTable) return;
        if (kind == ExtractStationKindBase + extractTier)
        {
            if (working)
            {
                extractStationStarted = true;
                extractStationEnded = false;
                extractStationStopKey = null;
            }
            else if (extractStationStarted)
            {
                extractStationEnded = true;
                extractStationEndedAt = Time.realtimeSinceStartup;
                extractStationStopKey = CraftingStations.StopKey(stop);
            }
            else { StopExtractWatch(); if (Recipe != null && potionName != null) Refresh(); }
        }
        else if (!working) { StopExtractWatch(); if (Recipe != null && potionName != null) Refresh(); }
    }

    private void OnExtractNotice(string key) => OnExtractNoticeVars(key, null);

    // Late results from another hero, tier, or outcome must not replace the current screen.
    private void OnExtractNoticeVars(string key, string[] vars)
    {
        if (!IsExtractClosingNotice(key) || !Extracting) return;
        // A result for this attempt belongs to this device even if the wait closes first.
        extractResultPlayer = extractPlayer;
        requestedInfuseReason = null;
        StopExtractWatch();
        int tier = extractTier;
        extractMessage = key == ExtractNoneKey
            ? () => PotionInfusionPresentation.Format("alchemy.extract.none",
                  "No usable Tier {0} herbs.", tier)
              + "\n" + PotionInfusionPresentation.Text("alchemy.extract.hint",
                  "Gather them, or raise Alchemy and Herbalism.")
            : () => vars == null
                ? ArmoryLocalizationHelper.LocalizeWithFallback(key, key)
                : string.Format(ArmoryLocalizationHelper.LocalizeWithFallback(key, key), vars);
        if (Recipe != null && potionName != null) Refresh();
    }

    /// <summary>
    /// Extraction result keys always close the wait. Station result keys and the protocol mismatch
    /// key close it only before the station reported a start, or when they equal the stop key
    /// recorded at the end of the work.
    /// </summary>
    private bool IsExtractClosingNotice(string key)
    {
        if (string.IsNullOrEmpty(key)) return false;
        if (key.StartsWith(ExtractResultPrefix, StringComparison.Ordinal)) return true;
        if (!key.StartsWith(StationResultPrefix, StringComparison.Ordinal)
            && key != "ui.playerstats.protocolmismatch") return false;
        return !extractStationStarted || key == extractStationStopKey;
    }

    /// <summary>
    /// Periodic tick; the potion selection is refreshed only when CheckRequestTimers did not stop
    /// early.
    /// </summary>
    internal void TickStation()
    {
        if (CheckRequestTimers()) UpdatePotionSelection(owner());
    }

    // An infusion or extraction request otherwise has no time limit if its authoritative result
    // is delayed or lost. Release it locally so the hero is never stranded.
    private bool CheckRequestTimers()
    {
        // Reading Pending and Extracting first applies their hero-change resets before any timing
        // is checked.
        bool wasPending = Pending, wasExtracting = Extracting;
        if (Recipe == null) return false;
        if (wasPending && Time.realtimeSinceStartup - pendingStartedAt >= AttemptTimeoutSeconds)
        {
            Complete(() => PotionInfusionPresentation.Text("attempt.timeout",
                "No answer from the server. Try again."));
            return false;
        }
        if (wasExtracting && extractStationEnded
            && Time.realtimeSinceStartup - extractStationEndedAt >= ExtractEndGraceSeconds)
        {
            string stopKey = extractStationStopKey;
            // Keeps the stop message tied to the hero that ran the extraction.
            extractResultPlayer = extractPlayer;
            StopExtractWatch();
            if (!string.IsNullOrEmpty(stopKey))
                extractMessage = () => ArmoryLocalizationHelper.LocalizeWithFallback(stopKey, stopKey);
        }
        return true;
    }

    /// <summary>
    /// Repaints the built panel. It runs the timers, rebuilds on a knowledge change, updates the
    /// potion selection and open picker, then sets material, stone, extract, preview, lock and
    /// status text. It must only run after Build has created the controls it writes to.
    /// </summary>
    public void Refresh()
    {
        if (!CheckRequestTimers()) return;
        // Learning or gaining a scroll piece changes the panel's material reveal shape. Rebuild at
        // that boundary.
        if (knowledgeState != KnowledgeState())
        {
            Build();
            return;
        }
        ObjectHelper helper = owner();
        bool pending = Pending;
        bool extracting = Extracting;
        UpdatePotionSelection(helper);
        if (picker != null) RefreshPotionChoices(Potions());
        InventoryItem potion = selectedPotion;
        // PotionName runs before the hint line because it also sets hintText.
        potionName.text = potion == null
            ? PotionInfusionPresentation.Text("tap.to.select.potion", "Tap to select potion") : PotionName(potion);
        potionHint.text = potion == null ? PotionInfusionPresentation.Text("book.change", "Change") : hintText;
        RefreshPotionSlot(potion);
        potionButton.SetEnabled(!pending);
        for (int i = 0; i < 3; i++)
        {
            if (amountLabels[i] == null) continue;
            material.material_translation key = (material.material_translation)Recipe.materialTypes[i];
            int optimal = Recipe.materialOptimalAmounts[i];
            // A material absent from MaterialsList counts as 0 held.
            int stock = helper?.Inventory?.MaterialsList?.FirstOrDefault(m => m.Material_name == key)?.Amount_held ?? 0;
            amountLabels[i].text = amounts[key] + " / " + optimal;
            stockLabels[i].text = PotionInfusionPresentation.Format("book.own", "Own {0}", stock);
            // Minus stays enabled above MinimumAmount(optimal) and plus below optimal, so the
            // steppers cannot leave the range Change clamps to.
            minus[i].SetEnabled(!pending && amounts[key] > PotionInfusionRecipe.MinimumAmount(optimal));
            plus[i].SetEnabled(!pending && amounts[key] < optimal);
        }
        int catalystUid = CatalystUid();
        // The stone line is empty until the recipe is learned or a part is known, and gets a
        // "Missing" suffix when a required stone is not in the bag.
        stone.text = Learned || PotionInfusionPresentation.Parts(Knowledge, Recipe) > 0
            ? StoneText() + (Recipe.RequiresCatalyst() && catalystUid == 0 ? " · " + PotionInfusionPresentation.Text("book.missing", "Missing") : "") : "";
        if (extract != null)
        {
            extract.text = extracting ? ProfessionsView.T("craft.stop", "Stop")
                : PotionInfusionPresentation.Text("alchemy.make", "Make extracts");
            extract.SetEnabled(!pending);
        }
        // Amount choices are frozen while an extraction runs so the label matches the running
        // request.
        foreach (Button button in extractAmountButtons) button?.SetEnabled(!pending && !extracting);
        if (extractStock != null)
            extractStock.text = PotionInfusionPresentation.Format("book.own", "Own {0}", Held(AlchemyRules.Extract(Recipe.tier)));
        value.text = PotionInfusionPresentation.BuffName(Recipe.buffType) + " +" + Value.ToString("0.0") + "%";
        float quality = Recipe.ComputeQuality(amounts);
        // Maps quality 0.5 to an empty bar and 1.0 to a full one. Example: quality 0.75 gives
        // (0.75 - 0.5) × 200 = 50%.
        fill.style.width = Length.Percent((quality - .5f) * 200);
        range.text = Recipe.buffDurationMax + " s";
        string problem = Problem();
        // While pending, the lock reason is the "sent" text, so infusion stays locked whatever
        // Problem reports.
        infuseReason = pending
            ? PotionInfusionPresentation.Text("infusion.attempt.sent",
                "Infusion attempt sent...")
            : problem;
        bool locked = infuseReason.Length > 0;
        infuse.SetEnabled(!locked);
        infuse.style.display = locked ? DisplayStyle.None : DisplayStyle.Flex;
        lockedInfuse.style.display = locked ? DisplayStyle.Flex : DisplayStyle.None;
        // Once the lock reason changes, the old requested reason is no longer shown.
        if (requestedInfuseReason != infuseReason) requestedInfuseReason = null;
        // Status priority: the requested lock reason, then the infusion message, then the
        // running-extraction text, then an extraction result for this tier and hero, and finally
        // the problem text for learned recipes only.
        status.text = requestedInfuseReason ?? message?.Invoke()
                      ?? (extracting ? PotionInfusionPresentation.Text("alchemy.making",
                              "Making extracts. Each one takes a few seconds.")
                          : extractMessage != null && extractTier == Recipe.tier
                            && ReferenceEquals(extractResultPlayer, helper?.PlayerGeneral)
                            ? extractMessage()
                            : (Learned ? problem : ""));
        status.style.display = status.text.Length == 0 ? DisplayStyle.None : DisplayStyle.Flex;
    }

    /// <summary>
    /// A new hero resets the selection so its first potion is picked; the bag list is searched
    /// before equipped items, and potionUid becomes 0 when nothing matches.
    /// </summary>
    private void UpdatePotionSelection(ObjectHelper helper)
    {
        PlayerGeneral player = helper?.PlayerGeneral;
        if (!ReferenceEquals(potionOwner, player)) { potionOwner = player; potionSelectionInitialized = false; }
        Inventory inventory = helper?.Inventory;
        ItemDatabase database = helper?.ItemDatabase;
        selectedPotion = inventory != null && database != null
            ? FindPotion(inventory.InventoryList, database) ?? FindPotion(inventory.EquippedList, database)
            : null;
        potionUid = selectedPotion?.itemUniqueID ?? 0;
        potionSelectionInitialized = true;
    }

    /// <summary>
    /// After initialization with uid 0 this returns null, so the slot stays empty until the picker
    /// or NextPotion sets a uid or the hero changes.
    /// </summary>
    private InventoryItem FindPotion(List<InventoryItem> items, ItemDatabase database)
    {
        if (items == null || potionSelectionInitialized && potionUid == 0) return null;
        foreach (InventoryItem item in items)
            if (item != null && (!potionSelectionInitialized || item.itemUniqueID == potionUid)
                && IsPotion(item, database)) return item;
        return null;
    }

    /// <summary>
    /// Only HP and MP potions qualify; an id missing from the database does not.
    /// </summary>
    private static bool IsPotion(InventoryItem potion, ItemDatabase database)
    {
        Item item = database.FetchItemByID(potion.itemID);
        return item != null && (item.useAs == Item.UseAs.HPPotion || item.useAs == Item.UseAs.MPPotion);
    }

    /// <summary>
    /// Only the bag list is searched for the stone; 0 means none is held.
    /// </summary>
    private int CatalystUid() =>
        owner()?.Inventory?.InventoryList?.FirstOrDefault(i => i != null && i.itemID == Recipe.catalystItemId)?.itemUniqueID ?? 0;

    /// <summary>
    /// Reuses the same list object on every call, so a caller must finish with the result before
    /// calling again.
    /// </summary>
    private List<InventoryItem> Potions()
    {
        potionResults.Clear();
        potionIds.Clear();
        Inventory inventory = owner()?.Inventory;
        ItemDatabase database = owner()?.ItemDatabase;
        if (inventory == null || database == null) return potionResults;
        AddPotions(inventory.InventoryList, database);
        AddPotions(inventory.EquippedList, database);
        return potionResults;
    }

    private void AddPotions(List<InventoryItem> items, ItemDatabase database)
    {
        if (items == null) return;
        for (int i = 0; i < items.Count; i++)
        {
            InventoryItem item = items[i];
            if (item != null && IsPotion(item, database) && potionIds.Add(item.itemUniqueID)) potionResults.Add(item);
        }
    }
    private string Problem() => Problem(out _);

    /// <summary>
    /// Checks run in a fixed order and the first failure wins: feature flag, tier open, discovery,
    /// alchemy level, potion, stone, gold, materials, extracts. missingMaterials is set only by the
    /// last two. An empty string means infusion may proceed.
    /// </summary>
    internal string Problem(out bool missingMaterials)
    {
        missingMaterials = false;
        if (Recipe == null) return "";
        ObjectHelper helper = owner();
        if (helper?.PlayerGeneral?.FeatureOn("potion_infusion_v1") != true)
        {
            return PotionInfusionPresentation.Text("book.notavailable",
                "Potion infusion is not available yet.");
        }
        bool alchemy = Alchemy;
        if (!AlchemyRules.Open(Recipe, alchemy))
        {
            return PotionInfusionPresentation.Text("book.tier.locked",
                "This recipe is not available yet.");
        }
        // PlayerGeneral is known to be non-null here, since a missing player fails the feature
        // check above.
        if (helper.PlayerGeneral.potionInfusionData?.HasDiscovered(Recipe.ID) != true)
        {
            return PotionInfusionPresentation.Text("book.choose", "Select a learned recipe.");
        }
        if (alchemy && HeroAlchemyLevel() < AlchemyRules.LevelForTier(Recipe.tier)) return AlchemyLevelText();
        if (potionUid == 0)
        {
            return PotionInfusionPresentation.Text("select.a.potion.before.infusing",
                "Select a potion before infusing.");
        }
        if (Recipe.RequiresCatalyst() && CatalystUid() == 0)
        {
            return PotionInfusionPresentation.Text("book.needstone",
                "Missing required stone.");
        }
        if ((helper.Inventory?.PlayerInventory?.Gold ?? 0) < AlchemyRules.GoldCost(Recipe, alchemy))
        {
            return PotionInfusionPresentation.Text("book.needgold", "Not enough gold.");
        }
        foreach (var pair in amounts)
        {
            if (Held(pair.Key) < pair.Value)
            {
                missingMaterials = true;
                return PotionInfusionPresentation.Text("book.needmaterials",
                    "Missing required materials.");
            }
        }
        // Infusion needs DefaultExtractAmount extracts of the tier, independent of the amount
        // chosen for making them.
        if (alchemy && Held(AlchemyRules.Extract(Recipe.tier)) < DefaultExtractAmount)
        {
            missingMaterials = true;
            return PotionInfusionPresentation.Text("alchemy.needextracts", "Not enough herb extracts.");
        }
        return "";
    }

    private int HeroAlchemyLevel() =>
        ProfessionsModel.SkillRow("alchemy", owner()?.PlayerGeneral?.Professions).Level;

    public string AlchemyLevelText() => PotionInfusionPresentation.Format("alchemy.level.need",
        "Tier {0} needs Alchemy {1}. You have {2}.", Recipe.tier,
        AlchemyRules.LevelForTier(Recipe.tier), HeroAlchemyLevel())
        + "\n" + PotionInfusionPresentation.Text("alchemy.level.hint",
            "Level up: make extracts, infuse lower tiers.");

    private int Held(material.material_translation key) =>
        owner()?.Inventory?.MaterialsList?.FirstOrDefault(m => m.Material_name == key)?.Amount_held ?? 0;

    /// <summary>
    /// PotionName also sets hintText to the charge count, or "Change" when charges are -1.
    /// </summary>
    private string PotionName(InventoryItem potion)
    {
        // Refresh reads this every pass, so cache the result against the slot's own inputs.
        if (potion.itemUniqueID == nameUid && ReferenceEquals(potion.meta_data, nameMeta))
            return nameText;
        nameUid = potion.itemUniqueID;
        nameMeta = potion.meta_data;
        int charges = SelectedPotionCharges;
        nameText = CraftingData.Local("item.name." + potion.itemID);
        hintText = charges >= 0
            ? PotionInfusionPresentation.Format("alchemy.charges", "{0} charges", charges)
            : PotionInfusionPresentation.Text("book.change", "Change");
        return nameText;
    }

    /// <summary>
    /// -1 means no charge count applies: alchemy is off or no potion is selected. The parsed value
    /// is cached until the metadata reference changes.
    /// </summary>
    public int SelectedPotionCharges
    {
        get
        {
            if (!Alchemy || selectedPotion == null) return -1;
            string meta = selectedPotion.meta_data;
            if (!ReferenceEquals(meta, chargeMeta)) { chargeMeta = meta; selectedPotionCharges = AlchemyRules.ChargesLeft(meta); }
            return selectedPotionCharges;
        }
    }

    /// <summary>
    /// A closed tier gives the locked text. Without alchemy the line names the required stone or
    /// says none is needed; with alchemy it lists the tier's extract, the DefaultExtractAmount
    /// count and the required Alchemy level.
    /// </summary>
    private string StoneText()
    {
        if (!AlchemyRules.Open(Recipe, Alchemy))
            return PotionInfusionPresentation.Text("book.tier.locked",
                "This recipe is not available yet.");
        if (!Alchemy)
        {
            return Recipe.RequiresCatalyst()
                ? CraftingData.Local("item.name." + Recipe.catalystItemId) + " ×1"
                : PotionInfusionPresentation.Text("book.nostone", "No stone required");
        }
        return PotionInfusionPresentation.Format("alchemy.cost",
            "{0} ×{1} · Alchemy {2}", PotionInfusionPresentation.MaterialName(
                (int)AlchemyRules.Extract(Recipe.tier)),
            DefaultExtractAmount, AlchemyRules.LevelForTier(Recipe.tier));
    }

    /// <summary>
    /// Ignored while pending or for a hidden slot. Example: with an optimal amount of 5, pressing
    /// plus at 5 stays at 5.
    /// </summary>
    private void Change(int slot, int delta)
    {
        if (Pending || Recipe == null || !PotionInfusionPresentation.Revealed(Knowledge, Recipe, slot)) return;
        var key = (material.material_translation)Recipe.materialTypes[slot];
        int optimal = Recipe.materialOptimalAmounts[slot];
        amounts[key] = Mathf.Clamp(amounts[key] + delta, PotionInfusionRecipe.MinimumAmount(optimal), optimal);
        message = null;
        Refresh();
    }

    /// <summary>
    /// Cycles through the bag potions and then equipped ones. A current uid not in the list gives
    /// index -1, so the first potion is chosen; with three potions and the current one at index 2,
    /// it wraps to index 0.
    /// </summary>
    public void NextPotion()
    {
        if (Pending) return;
        List<InventoryItem> candidates = Potions();
        if (candidates.Count == 0) return;
        int index = candidates.FindIndex(p => p.itemUniqueID == potionUid);
        potionUid = candidates[(index + 1) % candidates.Count].itemUniqueID;
        potionSelectionInitialized = true;
        potionOwner = owner()?.PlayerGeneral;
        message = null;
        extractMessage = null;
        Refresh();
    }

    /// <summary>
    /// Sets the amount without updating the highlighted amount button.
    /// </summary>
    public void MakeExtracts(int amount) { extractAmount = amount; MakeExtracts(); }

    public void DismissTip() { tip?.RemoveFromHierarchy(); tip = null; }
    public IReadOnlyDictionary<material.material_translation, int> Amounts => amounts;
    public InventoryItem SelectedPotion => selectedPotion;
    public bool IsExtracting => Extracting;
    public bool IsLearned => Learned;
    public string ProblemText => Recipe == null ? "" : Problem();
    public string StoneLine => Recipe == null ? "" : StoneText();
    public bool HasCatalyst => Recipe?.catalystItemId > 0 && CatalystUid() != 0;
    /// <summary>
    /// Empty when neither an infusion message nor an extraction status applies.
    /// </summary>
    public string StatusLine => StationStatus?.Invoke() ?? "";

    /// <summary>
    /// Uses the same order as the panel's status line, without the lock reason and problem text; an
    /// extraction result shows only for the same tier and hero.
    /// </summary>
    internal Func<string> StationStatus =>
        AttemptStatus ?? (Extracting ? ExtractingStatus
            : extractMessage != null && Recipe != null
              && extractTier == Recipe.tier
              && ReferenceEquals(extractResultPlayer, owner()?.PlayerGeneral)
                ? extractMessage : null);

    /// <summary>
    /// Refreshes first so timers, selection and problems are current. On success it returns the
    /// potion uid, the recipe's material types, the counts in that same order, and the stone uid (0
    /// when none).
    /// </summary>
    public bool TryBuild(out int potion, out int[] types, out int[] counts, out int catalyst)
    {
        potion = 0;
        types = counts = null;
        catalyst = 0;
        if (Recipe == null || Pending) return false;
        Refresh();
        if (Problem().Length != 0 || !Recipe.AmountsAreValid(amounts)) return false;
        potion = potionUid;
        types = Recipe.materialTypes.ToArray();
        counts = types.Select(t => amounts[(material.material_translation)t]).ToArray();
        catalyst = CatalystUid();
        return true;
    }

    /// <summary>
    /// Pending then stays true until Complete, the timeout, or a change of hero; the picker closes
    /// so the selection cannot change mid-attempt.
    /// </summary>
    public void BeginRequest()
    {
        pendingPlayer = owner()?.PlayerGeneral; pendingStartedAt = Time.realtimeSinceStartup; DismissPicker();
        message = () => PotionInfusionPresentation.Text("infusion.attempt.sent",
            "Infusion attempt sent...");
        Refresh();
    }
    /// <summary>
    /// Does nothing while pending, so the "sent" text is not cleared during an attempt.
    /// </summary>
    public void ClearMessage()
    {
        if (Pending) return;
        requestedInfuseReason = null;
        message = null;
    }
    /// <summary>
    /// True while the picker, the tip, or the item popup is showing.
    /// </summary>
    public bool HasOverlay => picker != null || tip != null
        || (itemPopup?.IsOpen ?? false);
    /// <summary>
    /// Closes one layer per call: the item popup first, then the picker and tip.
    /// </summary>
    public void DismissOverlay()
    {
        if (itemPopup?.IsOpen ?? false) itemPopup.Hide();
        else { DismissPicker(); DismissTip(); }
    }
    // Success and failure both arrive as server localization keys.
    public void Complete(Func<string> result)
    {
        // Clearing pendingPlayer before Refresh unlocks the controls; the result stays in message
        // until something else clears it.
        requestedInfuseReason = null;
        pendingPlayer = null;
        message = result;
        Refresh();
    }
    /// <summary>
    /// Also hides the item popup and clears the choice cache so the next picker rebuilds its rows.
    /// </summary>
    public void DismissPicker()
    {
        itemPopup?.Hide();
        if (picker != null)
        {
            picker.RemoveFromHierarchy();
            focusGrid.RemoveFromClassList("infusion-picking");
            picker = null;
        }
        potionChoices.Clear();
    }
    /// <summary>
    /// Returns true only when the press outside the picker closed it; presses in the panel while
    /// the popup is open leave the picker alone.
    /// </summary>
    public bool DismissPickerOutside(VisualElement target)
    {
        if (picker == null || target == picker || picker.Contains(target)) return false;
        if ((itemPopup?.IsOpen ?? false) && root.Contains(target)) return false;
        DismissPicker(); return true;
    }
    /// <summary>
    /// Toggles the picker; opening it closes the tip and puts the focus grid in picking mode.
    /// </summary>
    private void ShowPotions()
    {
        if (Pending) return;
        if (picker != null) { DismissPicker(); return; }
        DismissTip();
        focusGrid.AddToClassList("infusion-picking");
        picker = PotionInfusionPresentation.Box(focusGrid, "infusion-potion-picker",
            "infusion-potion-picker");
        var scroll = new ScrollView
        {
            horizontalScrollerVisibility = ScrollerVisibility.Hidden
        };
        scroll.AddToClassList("ll-scroll-narrow");
        picker.Add(scroll);
        scroll.style.flexGrow = 1;
        // Row visibility is recomputed on scroll and whenever the viewport or content changes
        // size.
        scroll.verticalScroller.valueChanged += offset => ShowWholePotionRows(scroll, offset);
        scroll.contentViewport.RegisterCallback<GeometryChangedEvent>(_ =>
            ShowWholePotionRows(scroll, scroll.scrollOffset.y));
        scroll.contentContainer.RegisterCallback<GeometryChangedEvent>(_ =>
            ShowWholePotionRows(scroll, scroll.scrollOffset.y));
        potionChoices.Clear();
        List<InventoryItem> potions = Potions();
        if (potions.Count == 0) NoPotions(scroll);
        else RefreshPotionChoices(potions);
        var back = PotionInfusionPresentation.Control(picker,
            PotionInfusionPresentation.Text("book.back", "Back"), "infusion-potion-back", DismissPicker);
        // Sized here because SetPanelScale does not track the back button.
        back.style.minHeight = UiScale.TouchFloor(panelScale);
    }

    /// <summary>Rows not wholly inside the viewport are hidden but keep their place in the layout.</summary>
    private static void ShowWholePotionRows(ScrollView scroll, float offset)
    {
        // Half-pixel tolerance on each side. Example: offset 100 and viewport height 300 show only
        // rows lying between 99.5 and 400.5. Non-button children such as the empty label are left
        // as they are.
        float bottom = offset + scroll.contentViewport.layout.height;
        foreach (VisualElement child in scroll.contentContainer.Children())
        {
            if (!(child is Button)) continue;
            bool visible = child.layout.yMin >= offset - .5f && child.layout.yMax <= bottom + .5f;
            child.style.visibility = visible ? Visibility.Visible : Visibility.Hidden;
        }
    }

    private void NoPotions(VisualElement host)
    {
        PotionInfusionPresentation.Label(host,
            PotionInfusionPresentation.Text("book.nopotions", "No potions in your bag."), "infusion-muted",
            "infusion-potion-empty");
    }

    /// <summary>
    /// The same potions in the same order, matched by uid and item id, only have changed tiles
    /// replaced; any other difference rebuilds every row.
    /// </summary>
    private void RefreshPotionChoices(List<InventoryItem> potions)
    {
        if (picker == null) return;
        bool rebuild = potionChoices.Count != potions.Count;
        for (int i = 0; !rebuild && i < potions.Count; i++)
            rebuild = potionChoices[i].uid != potions[i].itemUniqueID || potionChoices[i].item != potions[i].itemID;
        var scroll = picker.Q<ScrollView>();
        if (!rebuild)
        {
            for (int i = 0; i < potions.Count; i++)
            {
                string look = SlotLook(potions[i]);
                if (look == potionChoices[i].look) continue;
                potionChoices[i] = (potionChoices[i].uid, potionChoices[i].item, look);
                var button = scroll.Q<Button>("infusion-potion-" + potions[i].itemUniqueID);
                var host = "infusion-potion-slot-" + potions[i].itemUniqueID;
                button?.Q(host)?.RemoveFromHierarchy();
                if (button != null) ItemSlot(button, potions[i], host);
            }
            return;
        }
        scroll.Clear();
        potionChoices.Clear();
        if (potions.Count == 0) { NoPotions(scroll); return; }
        foreach (InventoryItem potion in potions)
        {
            int uid = potion.itemUniqueID;
            string slotName = "infusion-potion-slot-" + uid;
            potionChoices.Add((uid, potion.itemID, SlotLook(potion)));
            // slotPress and button are declared before the callback so it captures the variables
            // assigned just after it.
            Func<bool> slotPress = null;
            Button button = null;
            button = PotionInfusionPresentation.Control(scroll, "", "infusion-potion-" + uid,
                () =>
                {
                    // A press on the tile opens its popup without changing the selection; a press
                    // elsewhere selects the potion unless an attempt is pending.
                    if (slotPress()) { ShowItem(uid, button.Q(slotName)); return; }
                    if (Pending) return;
                    potionUid = uid;
                    message = null;
                    DismissPicker();
                    Refresh();
                });
            button.AddToClassList("infusion-potion-choice");
            button.EnableInClassList("ll-tab-selected", potion.itemUniqueID == potionUid);
            PotionInfusionPresentation.Label(button, CraftingData.Local("item.name." + potion.itemID));
            button.style.flexDirection = FlexDirection.RowReverse;
            ItemSlot(button, potion, slotName);
            slotPress = SlotPress(button, () => button.Q(slotName));
        }
    }

    /// <summary>
    /// Builds an inventory tile sized like bag slots at the panel's pixel scale. The tile and all
    /// its children ignore picking and focus, so the enclosing row receives the press.
    /// </summary>
    private Button ItemSlot(VisualElement parent, InventoryItem potion, string name)
    {
        ObjectHelper helper = owner();
        Button button = InventoryGridView.BuildTile(potion, name,
            id => helper?.ItemDatabase?.FetchItemByID(id),
            id => helper?.Inventory?.locked_items_UID?.Contains(id) == true);
        button.AddToClassList("items-bag-tile");
        button.style.width = button.style.minWidth = button.style.maxWidth =
            InventoryBackpackView.SlotSide(ItemsUiFlags.InventoryTileScale(true), root.panel?.scaledPixelsPerPoint ?? 0f);
        button.style.flexShrink = 0;
        button.style.marginRight = 12;
        InventoryTilePresentation.ApplyFlow(button, false, false, false, null);
        button.focusable = false;
        // The tile and its children are passive; the row takes the press.
        button.pickingMode = PickingMode.Ignore;
        button.Query<VisualElement>().ForEach(e =>
        {
            e.pickingMode = PickingMode.Ignore;
            e.focusable = false;
        });
        parent.Add(button);
        return button;
    }

    /// <summary>
    /// The tile is rebuilt only when the potion's look string changes, and the host is hidden when
    /// no potion is selected.
    /// </summary>
    private void RefreshPotionSlot(InventoryItem potion)
    {
        string look = SlotLook(potion);
        if (look == slotLook) return;
        slotLook = look;
        potionSlotHost.Clear();
        potionSlotHost.style.display = potion == null ? DisplayStyle.None : DisplayStyle.Flex;
        if (potion != null) ItemSlot(potionSlotHost, potion, "slot-card-potion-tile");
    }

    /// <summary>
    /// The trickle-down pointer-down handler runs before the row's click, recording whether the
    /// press landed inside the slot's bounds. The returned function reads that flag once and resets
    /// it.
    /// </summary>
    private static Func<bool> SlotPress(VisualElement row, Func<VisualElement> slot)
    {
        bool onSlot = false;
        row.RegisterCallback<PointerDownEvent>(e =>
        {
            VisualElement target = slot();
            onSlot = target != null && target.worldBound.Contains(e.position);
        }, TrickleDown.TrickleDown);
        return () =>
        {
            bool result = onSlot;
            onSlot = false;
            return result;
        };
    }

    /// <summary>
    /// Joins every input that affects the tile's appearance, including lock state, slot layout
    /// flags and pixel scale, so comparing two strings shows whether a tile must be rebuilt; null
    /// for no potion.
    /// </summary>
    private string SlotLook(InventoryItem potion)
    {
        if (potion == null) return null;
        ObjectHelper helper = owner();
        bool locked = helper?.Inventory?.locked_items_UID?.Contains(potion.itemUniqueID) == true;
        return string.Join("|", potion.itemUniqueID, potion.itemID, potion.quality, potion.itemUpgrade,
            potion.enchants, potion.itemDurability,
            potion.itemMods != null ? string.Join(",", potion.itemMods) : string.Empty,
            potion.meta_data, locked,
            // A layout toggle that keeps itemID must rebuild inside the potion selection drawer
            // exactly as it must at the slot cards.
            ItemsUiFlags.SlotSize, ItemsUiFlags.DetailedSlots,
            root.panel?.scaledPixelsPerPoint);
    }

    /// <summary>
    /// Looks the potion up again by uid so the popup uses the current item, and returns without
    /// showing anything when the potion, its source element or its database entry is missing.
    /// </summary>
    private void ShowItem(int uid, VisualElement source)
    {
        InventoryItem potion = Potions().Find(p => p.itemUniqueID == uid);
        if (potion == null || source == null) return;
        ObjectHelper helper = owner();
        Item item = helper?.ItemDatabase?.FetchItemByID(potion.itemID);
        if (item == null) return;
        // The popup host is created on first use and reused until DisposeItemPopup.
        itemPopup ??= new ItemPopupHost(root);
        itemPopup.Show(ItemQuickData.Build(item, potion, helper.Inventory), source, root);
    }

    private void DisposeItemPopup()
    {
        // Called before each rebuild, because the host is tied to the root's old content.
        itemPopup?.Dispose();
        itemPopup = null;
    }
}
