/*
 * Builds the UI Toolkit element tree for the smithing side of the enchant and upgrade panel. It
 * covers a two-button tab strip, a smith page with a target slot, three mod buttons and a grid of
 * action cards, a work-plan card, and a crafting-styled kit-making screen with its own header.
 * Each Build method creates elements once, stores them in fields for later refresh code, wires
 * button clicks to handlers such as SetSmithMode, PickSmithAction and UseSmithKit, and leaves each
 * container hidden. Element names embed action and kit numbers so the labels can be looked up by
 * name. LayoutSmithControls later applies minimum touch sizes from one side length.
 */
using System;
using Assets.SimpleLocalization;
using UnityEngine;
using UnityEngine.UIElements;

public sealed partial class EnchantUpgradePanelController : MonoBehaviour
{
    private const float SmithReplyWait = 30f;
    private const float SmithCompactWidth = 1200f;
    private const float SmithCompactHeight = 650f;
    private const double SmithAskAbove = 0.25;
    private bool smith;

    private InventoryItem smithTarget;
    private SmithRequest smithPending;
    private SmithOutcome smithResult;
    private string smithNotice;
    private PlayerInventory smithPlayer;
    private PlayerGeneral smithGeneral;
    /// <summary>
    /// These element fields are filled by the Build methods below and stay null until those run.
    /// </summary>
    private VisualElement smithTabs, smithPage, smithSlotEl, smithMods;
    private VisualElement smithResultBox, smithActionGrid;
    private Button tabNpc, tabSmith, smithBack;
    private Label smithFacts, smithState, smithModsHeading, smithNoticeLabel, smithOutcomeLabel;
    private VisualElement smithPlanCard;
    private Label smithKitLine;
    private VisualElement smithPlanStats, smithPlanFooter;
    private Button smithUse, smithKitChange, smithAgain;
    private bool smithMaking;
    private int smithGrade;
    private VisualElement smithTop, smithMake, kitHeader, smithGradeRow, smithPlan, kitMealIcon;
    private Button tabUseKit, tabMakeKit, tabHooks;
    private Button smithMakeButton, kitLess, kitMore, kitMax;
    private Label forgeLevel, kitTitle, kitsLabel, barLabel, barWhy, smithMakeNotice;
    private IntegerField kitQuantityField;
    private bool kitMealRunning, smithGradePicked;
    private const float KitRowSlot = 64f, KitHeadSlot = 88f, KitBarSlot = 64f, KitCostSlot = 56f, SmithActionSlot = 56f;
    private const float KitBarSlotSmall = 80f, KitCostSlotSmall = 48f, KitTouchPixels = 52f;
    private int kitsRemaining;
    private int smithKitUid;
    private Button confirmKit;
    private bool atForge, fromBagKit;
    private VisualElement kitStrip;
    private Label kitStripCount;
    private bool kitWork;
    private uint kitWorkRevision;

    private LocalizedVisualTree localization;
    private ObjectHelper helper;
    private UIDocument document;
    private PanelSettings settings;
    private float normalSortingOrder;
    private bool ownsSettings, shown, registered, upgrade, confirming;
    private Request pending;
    /// <summary>
    /// True only after BuildSmithMake has created smithMake and something has added the
    /// "craft-pc-readable" class to it; before that it is false.
    /// </summary>
    private bool KitPageSmall => smithMake != null && smithMake.ClassListContains("craft-pc-readable");
    /// <summary>
    /// Falls back to false when the helper, its inventory or the player inventory is missing, so
    /// the kit feature reads as off rather than throwing.
    /// </summary>
    private bool SmithKits => helper != null && helper.Inventory != null
        && (helper.Inventory.PlayerInventory?.SmithKitsServerOn ?? false);
    public bool SmithMode => smith;
    /// <summary>
    /// Same null fallback as SmithKits, but keyed on the smithing flag; BuildSmithTabs starts the
    /// tab strip hidden regardless.
    /// </summary>
    private bool SmithTabVisible => helper != null && helper.Inventory != null
        && (helper.Inventory.PlayerInventory?.SmithingServerOn ?? false);
    /// <summary>
    /// True while the shared busy flag is set or a smith request is still awaiting its outcome.
    /// </summary>
    private bool AnyBusy => busy || smithPending != null;
    private bool selectedBound;
    private PlayerInventory resultPlayer;
    private PlayerInventory.ShardUpgradeResult displayedResult;
    private string validationReason;
    private string upgradeLockMetadata;
    private bool upgradeTargetLocked;
    private InventoryItem material, target;

    private InventoryItem viewing;
    private bool viewingSlot;
    private ItemQuickView quick;
    private VisualElement quickCard, quickBounds;

    private Coroutine sending;

    private VisualElement root, window, work, grid, materialSlot, targetSlot, confirmLayer, confirmMaterial;
    private VisualElement confirmTarget;
    private ScrollView bag;
    private Label title, notice, reconnectNotice, empty, info, warning, chance, outcome;
    private Label confirmTitle, confirmChance, confirmInfo, confirmRisk, confirmOutcome;
    private Button action;
    private VisualElement shardSummary, shardDetails;
    private int shownShard;
    private ItemDetailsPanel itemDetails;
    private int viewWidth, viewHeight;
    private bool viewPhone;
    private Rect viewSafe;
    private float viewScale;
    private const float ReplyWindow = 2f;
    private const float SilentRefusalWait = 10f;
    private const float DonorDeleteWait = 32f;

    #region ui

    /// <summary>
    /// Creates the NPC and smith tab buttons, which call SetSmithMode with false and true. The
    /// strip starts with display None.
    /// </summary>
    private void BuildSmithTabs(VisualElement header)
    {
        smithTabs = Element(header, "eu-tabs", "eu-tabs");
        tabNpc = Button(smithTabs, "", "eu-tab-npc", () => SetSmithMode(false));
        tabNpc.AddToClassList("eu-tab");
        tabSmith = Button(smithTabs, "", "eu-tab-smith", () => SetSmithMode(true));
        tabSmith.AddToClassList("eu-tab");
        smithTabs.style.display = DisplayStyle.None;
    }

    /// <summary>
    /// Assembles the smith page: the top row with the target slot and mod buttons, the action grid,
    /// the work-plan card and the kit-making screen. The page starts hidden.
    /// </summary>
    private void BuildSmithPage(VisualElement main)
    {
        smithPage = Element(main, "eu-smith", "eu-page");

        smithTop = Element(smithPage, "eu-smith-top", "eu-smith-top");
        // Tapping the slot opens the item view for the current smithTarget, passing true.
        smithSlotEl = Slot(smithTop, "eu-smith-slot", () => View(smithTarget, true));
        var copy = Element(smithTop, "eu-smith-top-copy", "eu-smith-top-copy");
        smithFacts = Label(copy, "", "eu-smith-facts"); smithFacts.name = "eu-smith-facts";
        smithModsHeading = Label(copy, "", "eu-smith-heading"); smithModsHeading.name = "eu-smith-mods-heading";
        smithMods = Element(copy, "eu-smith-mods", "eu-smith-mods");
        // Copying k into slot gives each lambda its own index. Capturing k directly would make all
        // three buttons pass 3, the loop's final value.
        for (var k = 0; k < 3; k++) {
            var slot = k;
            Button(smithMods, "", "eu-smith-mod-" + k, () => PickSmithSlot(slot)).AddToClassList("eu-smith-mod");
        }

        smithActionGrid = Element(smithPage, "eu-smith-actions", "eu-smith-actions");
        // Places two action cards per row, so SmithActions needs an even length. For example, i =
        // 2 builds row "eu-smith-row-1" with entries 2 and 3.
        for (var i = 0; i < SmithActions.Length; i += 2) {
            var row = Element(smithActionGrid, "eu-smith-row-" + (i / 2), "eu-smith-row");
            BuildSmithActionCard(row, SmithActions[i]);
            BuildSmithActionCard(row, SmithActions[i + 1]);
        }

        // The work plan must be built before the class lists below are set, because it is what
        // assigns smithNoticeLabel and smithOutcomeLabel; in the other order those would still be
        // null.
        BuildSmithWorkPlan();
        // BuildSmithMake parents its content under smithPage, so it has to run after smithPage
        // exists.
        BuildSmithMake();

        smithFacts.AddToClassList("eu-smith-body");
        smithNoticeLabel.AddToClassList("eu-smith-body");
        foreach (var label in new[] { smithFacts, smithModsHeading, smithOutcomeLabel, smithNoticeLabel })
            label.AddToClassList("eu-smith-readable");
        smithPage.style.display = DisplayStyle.None;
    }

    /// <summary>
    /// Builds one clickable action card whose children are purely visual. The enum value becomes
    /// the numeric suffix in every element name, e.g. "eu-smith-do-3".
    /// </summary>
    private void BuildSmithActionCard(VisualElement row, SmithAction action)
    {
        var number = (int)action;
        var touch = SmithButton(row, "eu-smith-do-" + number, () => PickSmithAction(action));
        touch.AddToClassList("eu-smith-do");
        // SmithButton has already added the card to the row, so childCount is 1 for the first card
        // and 2 for the second. Only the second card in a row gets the spacing class.
        if (row.childCount > 1) touch.AddToClassList("eu-smith-do-spaced");
        var kit = Element(touch, "eu-smith-kit-" + number, "eu-smith-kit-host");
        // Ignoring picking on the inner elements lets taps land on the enclosing button, so
        // PickSmithAction fires wherever the card is touched.
        kit.pickingMode = PickingMode.Ignore;
        var column = Element(touch, "", "eu-smith-action-copy");
        column.pickingMode = PickingMode.Ignore;
        // Each card gets five labels, named "eu-smith-{part}-{number}" so refresh code can address
        // them individually.
        foreach (var part in new[] { "name", "cost", "gate", "effect", "next" })
            AddSmithActionLabel(column, part, action);
    }

    /// <summary>
    /// Creates a button with the shared button style classes, appends it to the parent and returns
    /// it.
    /// </summary>
    private static Button SmithButton(VisualElement parent, string name, Action click)
    {
        var b = new Button(click) { name = name };
        b.AddToClassList("ll-btn");
        b.AddToClassList("ll-v3-button");
        parent.Add(b); return b;
    }

    /// <summary>
    /// Builds the plan card: heading, three stat tiles, outcome label, result box and a footer. The
    /// footer holds state, kit and notice text plus the change-kit, back, again and use buttons.
    /// </summary>
    private void BuildSmithWorkPlan()
    {
        smithPlanCard = Element(smithPage, "eu-smith-plan", "eu-smith-plan");
        var head = Element(smithPlanCard, "eu-smith-plan-head", "eu-smith-plan-head");
        var planTitle = Label(head, "", "eu-smith-plan-heading");
        planTitle.name = "eu-smith-plan-heading";
        planTitle.AddToClassList("eu-smith-readable");
        smithPlanStats = Element(smithPlanCard, "eu-smith-plan-stats", "eu-smith-plan-stats");
        // Each stat tile gets a value and a caption label, named for example
        // "eu-smith-stat-corrupt-value".
        foreach (var part in new[] { "success", "corrupt", "change" }) {
            var stat = Element(smithPlanStats, "eu-smith-stat-" + part, "eu-smith-stat");
            Label(stat, "", "eu-smith-stat-value").name = "eu-smith-stat-" + part + "-value";
            var caption = Label(stat, "", "eu-smith-stat-caption");
            caption.name = "eu-smith-stat-" + part + "-caption";
            caption.AddToClassList("eu-smith-readable");
        }
        smithOutcomeLabel = Label(smithPlanCard, "", "eu-smith-outcome"); smithOutcomeLabel.name = "eu-smith-outcome";
        smithResultBox = Element(smithPlanCard, "eu-smith-result", "eu-smith-result");
        smithPlanFooter = Element(smithPlanCard, "eu-smith-plan-footer", "eu-smith-plan-footer");
        var copy = Element(smithPlanFooter, "eu-smith-plan-details", "eu-smith-plan-details");
        copy.name = "eu-smith-plan-details";
        smithState = Label(copy, "", "eu-smith-state"); smithState.name = "eu-smith-state";
        smithState.AddToClassList("eu-smith-readable");
        smithKitLine = Label(copy, "", "eu-smith-kit-line"); smithKitLine.name = "eu-smith-kit-line";
        smithKitLine.AddToClassList("eu-smith-readable");
        smithNoticeLabel = Label(copy, "", "eu-smith-notice"); smithNoticeLabel.name = "eu-smith-notice";
        // All four footer buttons are created here; this method sets none of their visibility.
        smithKitChange = SmithButton(smithPlanFooter, "eu-smith-kit-change", CycleSmithKit);
        smithBack = SmithButton(smithPlanFooter, "eu-smith-back", DismissSmithResult);
        smithAgain = SmithButton(smithPlanFooter, "eu-smith-again", UseAnotherSmithKit);
        smithAgain.AddToClassList("ll-btn-main");
        smithUse = SmithButton(smithPlanFooter, "eu-smith-use", UseSmithKit);
    }

    /// <summary>
    /// Builds the kit-making screen from the crafting panel's class vocabulary so crafting styles
    /// apply. It has kit cards on the left, a detail plan on the right, and quantity and make
    /// controls at the foot.
    /// </summary>
    private void BuildSmithMake()
    {
        smithMake = Element(smithPage, "eu-smith-make", "crafting");
        foreach (var c in new[] { "craft-pc", "craft-station", "st-kits" }) smithMake.AddToClassList(c);
        // The crafting stylesheets are copied only when the helper provides a crafting layout;
        // otherwise the screen relies on inherited styles alone.
        if (helper?.CraftingLayout != null)
            foreach (var sheet in helper.CraftingLayout.stylesheets) smithMake.styleSheets.Add(sheet);
        BuildKitHeader();
        var body = Element(smithMake, "eu-kit-body", "craft-body");
        var cards = Element(body, "eu-kit-cards", "recipe-column");
        // The out line element is not needed here; only the label is kept.
        kitsLabel = KitLabelLine(cards, "eu-kit-cards-label", out _);
        foreach (var row in KitActions) {
            // kit is a per-iteration copy, so each card's lambda passes its own KitActions entry
            // to PickKitToMake.
            var kit = row; var number = (int)row;
            var card = PlainButton(cards, "eu-smith-make-" + number, () => PickKitToMake(kit),
                "recipe craft-btn st-kit-row");
            Element(card, "eu-kit-card-slot-" + number, "st-kit-slot").pickingMode = PickingMode.Ignore;
            var cardCopy = Element(card, "eu-smith-make-copy-" + number, "recipe-copy");
            cardCopy.pickingMode = PickingMode.Ignore;
            KitText(cardCopy, "eu-smith-make-name-" + number, "st-kit-name heading");
            var line = Element(cardCopy, "eu-smith-make-line-" + number, "st-kit-line");
            line.pickingMode = PickingMode.Ignore;
            var lockIcon = Element(line, "eu-smith-make-lock-" + number, "craft-lock-solid");
            lockIcon.AddToClassList("st-kit-lock");
            lockIcon.pickingMode = PickingMode.Ignore;
            KitText(line, "eu-smith-make-sub-" + number, "st-kit-note muted");
        }
        smithPlan = Element(body, "eu-kit-plan", "craft-detail");
        var detail = smithPlan;
        var work = Element(detail, "eu-kit-card", "make-card");
        var top = Element(work, "eu-kit-top", "make-top");
        Element(top, "eu-kit-plan-slot", "st-kit-head").pickingMode = PickingMode.Ignore;
        var copy = Element(top, "eu-kit-plan-copy", "make-copy");
        KitText(copy, "eu-kit-plan-name", "make-name heading");
        KitText(copy, "eu-kit-plan-made", "make-purpose");
        var stats = Element(work, "eu-kit-plan-stats", "make-stats");
        foreach (var part in new[] { "tier", "lock", "chance" }) {
            var stat = Element(stats, "eu-kit-stat-" + part, "make-stat");
            // Only the chance tile gets an extra row, so its value and the hidden meal icon sit
            // side by side while the caption stays below in the tile.
            var holder = part == "chance"
                ? Element(stat, "eu-kit-chance-row", "st-kit-chance") : stat;
            KitText(holder, "eu-kit-stat-" + part + "-value", "make-stat-value");
            if (part == "chance") {
                kitMealIcon = Element(holder, "eu-kit-meal-icon", "make-meal");
                kitMealIcon.pickingMode = PickingMode.Ignore;
                kitMealIcon.style.display = DisplayStyle.None;
            }
            KitText(stat, "eu-kit-stat-" + part + "-caption", "make-stat-caption");
        }
        // barReason is the label-line element around barLabel, and barWhy is appended inside that
        // same line.
        barLabel = KitLabelLine(detail, "eu-kit-bar-label", out var barReason);
        barWhy = KitText(barReason, "eu-kit-bar-why", "st-bar-why");
        smithGradeRow = Element(detail, "eu-kit-grades", "st-grid");
        smithGradeRow.AddToClassList("st-bar-grid");
        var cost = Element(detail, "eu-kit-cost", "material");
        cost.AddToClassList("st-kit-cost");
        Element(cost, "eu-kit-cost-slot", "st-kit-cost-slot").pickingMode = PickingMode.Ignore;
        var amounts = Element(cost, "eu-kit-cost-copy", "material-copy");
        KitText(amounts, "eu-kit-cost-name", "material-name");
        var numbers = Element(amounts, "eu-kit-cost-amounts", "st-amounts");
        KitText(numbers, "eu-kit-cost-need", "st-need muted");
        KitText(numbers, "eu-kit-cost-have", "amount");
        var foot = Element(detail, "eu-kit-foot", "st-foot");
        var feedback = Element(foot, "eu-kit-feedback", "craft-feedback");
        smithMakeNotice = KitText(feedback, "eu-kit-status", "status");
        var messages = Element(foot, "eu-kit-action", "craft-action");
        kitLess = PlainButton(messages, "eu-kit-minus", () => ChangeKitQuantity(-1),
            "ll-btn ll-v3-button st-square");
        kitLess.text = "−";
        // isDelayed makes the field report a value only when the edit is committed, not on every
        // keystroke. It starts at 1.
        kitQuantityField = new IntegerField { name = "eu-kit-quantity-value", value = 1, isDelayed = true };
        kitQuantityField.AddToClassList("quantity");
        kitQuantityField.RegisterValueChangedCallback(evt => SetKitQuantity(evt.newValue, false));
        messages.Add(kitQuantityField);
        kitMore = PlainButton(messages, "eu-kit-plus", () => ChangeKitQuantity(1),
            "ll-btn ll-v3-button st-square");
        kitMore.text = "+";
        // Max sets the quantity to MostKits(), passing true where typed input passes false.
        kitMax = PlainButton(messages, "eu-kit-max", () => SetKitQuantity(MostKits(), true),
            "ll-btn ll-v3-button st-max");
        smithMakeButton = PlainButton(messages, "eu-kit-make", MakeOrStopKits,
            "craft-primary ll-btn ll-v3-button");
        smithMake.style.display = DisplayStyle.None;
    }

    /// <summary>
    /// Builds the crafting-style header: title with help link, forge level label, three step tabs
    /// and a close button.
    /// </summary>
    private void BuildKitHeader()
    {
        kitHeader = Element(smithMake, "eu-kit-header", "craft-header");
        kitTitle = KitText(kitHeader, "eu-kit-title", "title");
        PanelWindowSizing.HeaderIdentity(kitTitle, "Crafting");
        PanelWindowSizing.HeaderHelp(kitTitle, () => PanelWindowSizing.OpenHelpTopic("tutorial_smith"));
        forgeLevel = KitText(kitHeader, "eu-station-level", "craft-station-level");
        var tabs = Element(kitHeader, "eu-smith-kit-tabs", "craft-steps");
        tabUseKit = PlainButton(tabs, "eu-smith-tab-use", ForgeSmelt, "ll-btn ll-v3-button ll-tab-button");
        // This tab already carries the selected class and its click does nothing, since it
        // represents the screen being shown.
        tabMakeKit = PlainButton(tabs, "eu-smith-tab-make", () => { }, "ll-btn ll-v3-button ll-tab-button ll-tab-selected");
        tabHooks = PlainButton(tabs, "eu-smith-tab-hooks", ForgeHooks, "ll-btn ll-v3-button ll-tab-button");
        var close = Element(kitHeader, "eu-kit-close-slot", "close-slot");
        // The close button calls Close, and BindFlowClose receives the header and KitTouchPixels,
        // 52.
        var screenClose = new Button(Close) { name = "eu-kit-close" };
        close.Add(screenClose);
        InventoryPresentation.BindFlowClose(screenClose, kitHeader, KitTouchPixels);
    }

    /// <summary>
    /// Splits the space-separated class string and adds each class. For example, "craft-primary
    /// ll-btn ll-v3-button" adds three classes.
    /// </summary>
    private static Button PlainButton(VisualElement parent, string name, Action click, string classes)
    {
        var button = new Button(click) { name = name };
        foreach (var cssClass in classes.Split(' '))
            button.AddToClassList(cssClass);
        parent.Add(button);
        return button;
    }

    /// <summary>
    /// Labels made here show text literally, with rich text off, and ignore picking so they never
    /// absorb taps meant for a parent button.
    /// </summary>
    private static Label KitText(VisualElement parent, string name, string classes)
    {
        var label = new Label { name = name, enableRichText = false, pickingMode = PickingMode.Ignore };
        foreach (var cssClass in classes.Split(' '))
            label.AddToClassList(cssClass);
        parent.Add(label);
        return label;
    }

    /// <summary>
    /// Wraps a MinionKit label line in a styled container. It hands back the inner label found by
    /// the "mk-tab-text" class, and returns the line itself through the out parameter.
    /// </summary>
    private static Label KitLabelLine(VisualElement parent, string name, out VisualElement line)
    {
        var window = Element(parent, name, "minions-window");
        window.AddToClassList("st-label");
        line = MinionKit.LabelLine("");
        window.Add(line);
        // Q returns null if the line contains no label with that class.
        return line.Q<Label>(className: "mk-tab-text");
    }

    /// <summary>
    /// Names each card label "eu-smith-{part}-{number}" and makes it non-pickable so the card
    /// button receives the click.
    /// </summary>
    private static void AddSmithActionLabel(VisualElement card, string part, SmithAction action)
    {
        var label = Label(card, "", "eu-smith-" + part);
        label.name = "eu-smith-" + part + "-" + (int)action;
        MarkSmithActionText(label, part);
        label.pickingMode = PickingMode.Ignore;
    }
    /// <summary>
    /// Every action label gets the readable class; only the name label also gets the body class.
    /// </summary>
    private static void MarkSmithActionText(Label label, string part)
    {
        label.AddToClassList("eu-smith-readable");
        if (part == "name") label.AddToClassList("eu-smith-body");
    }

    /// <summary>
    /// Applies side as the minimum touch size across the smith controls, then lays out help, the
    /// quick card and the pages. Tabs are at least 120 wide, so side 56 gives 120 by 56, while side
    /// 140 gives 140 by 140.
    /// </summary>
    private void LayoutSmithControls(float side)
    {
        foreach (var child in smithTabs.Children()) {
            child.style.minWidth = Mathf.Max(side, 120f);
            child.style.minHeight = side;
        }
        foreach (var child in smithMods.Children()) SetSmithTouch(child, side);
        foreach (var grid in smithActionGrid.Children())
            foreach (var button in grid.Children()) SetSmithTouch(button, side);
        SetSmithTouch(smithBack, side);
        if (smithKitChange != null) SetSmithTouch(smithKitChange, side);
        // The again and use buttons keep a floor of 150 by 64. For example, side 56 still yields
        // 150 by 64.
        if (smithAgain != null) {
            smithAgain.style.minWidth = Mathf.Max(side, 150f);
            smithAgain.style.minHeight = Mathf.Max(side, 64f);
        }
        if (smithUse != null) {
            smithUse.style.minWidth = Mathf.Max(side, 150f);
            smithUse.style.minHeight = Mathf.Max(side, 64f);
        }
        SetSmithTouch(smithSlotEl, side);
        LayoutSmithHelp(side);
        LayoutSmithQuickCard(side);
        LayoutSmithPages();
    }

    /// <summary>
    /// Compact when either safe-area dimension is at or below the limits. A 1280 by 600 safe area
    /// is compact because 600 ≤ 650, though 1280 &gt; 1200.
    /// </summary>
    private bool SmithCompact => viewSafe.width <= SmithCompactWidth || viewSafe.height <= SmithCompactHeight;
    #endregion
}
