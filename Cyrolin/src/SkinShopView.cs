/*
 * Builds and runs a skin shop panel, inserted into the given root just after its navigation tabs.
 * SetShown starts or stops it: showing sets the shown flag, runs Refresh and resumes a 50 ms
 * timer, and hiding releases every stage. Refresh reloads the class's sets from SkinShopCatalog
 * and rebuilds the body, keeping the selection by name. Each tick advances the attached stages.
 * About once a second the tick also re-reads sale state, patching the existing set objects in
 * place and redrawing only the info panel and badge. Thumbnail stages start empty and are filled
 * when scrolled into view; the buy button leads to OpenPurchase, which hands the missing piece ids
 * to the buy callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>The skin shop tab: class chips along the top, a try-on scene with the selected set's details,
/// and a strip of set thumbnails. The figure in the scene previews the selected set.</summary>
public sealed class SkinShopView
{
    /// <summary>
    /// The root element passed in; it is used only to toggle the "skinbook-shop" class while the
    /// shop is shown.
    /// </summary>
    private readonly VisualElement window;
    public VisualElement Body { get; }

    private readonly ObjectHelper helper;
    private readonly SkinBookSpriteResolver resolver;
    private readonly Func<PlayerSkinBookData> data;
    private readonly Func<SkinBookClass?> playerClass;
    /// <summary>
    /// Called from OpenPurchase with the set and the piece ids that are still missing, never with
    /// an empty array.
    /// </summary>
    private readonly Action<SkinShopSet, int[]> buy;

    /// <summary>
    /// Holds every stage made through Stage, both thumbnails and the main scene, so ClearStages and
    /// Advance can reach them all. thumbs and thumbStages are parallel lists that share one index
    /// per set.
    /// </summary>
    private readonly List<SkinShopStage> stages = new List<SkinShopStage>();
    private readonly List<Button> thumbs = new List<Button>();
    private readonly List<SkinShopStage> thumbStages = new List<SkinShopStage>();
    private List<SkinShopSet> sets = new List<SkinShopSet>();
    public IReadOnlyList<SkinShopSet> Sets => sets;
    public SkinShopSet Selected { get; private set; }
    public SkinBookClass ShownClass { get; private set; }
    public IReadOnlyList<SkinShopStage> Stages => stages;
    public ScrollView Strip => strip;
    public SkinShopStage MainStage => mainStage;

    /// <summary>
    /// Calls data on every access. When it returns null, an empty PlayerSkinBookData is created
    /// each time in its place.
    /// </summary>
    private PlayerSkinBookData Owned => data() ?? new PlayerSkinBookData();
    private List<SkinLimitedTimeEntry> Entries => Owned.activeLimitedTimeEntries;

    private ScrollView strip;
    private VisualElement info;
    private VisualElement scene;
    private VisualElement clipRow;
    private SkinShopStage mainStage;
    private Label saleBadge;
    /// <summary>
    /// Every time value in this class goes through this replaceable delegate.
    /// </summary>
    public Func<DateTime> Now = () => SkinSaleClock.UtcNow;
    /// <summary>
    /// Time of the last catalog read. Advance compares the clock against it to run UpdateSales
    /// roughly once per second.
    /// </summary>
    private DateTime lastSaleUpdate;
    /// <summary>
    /// Becomes true once ShowClass is used, and from then on Refresh stops following the player's
    /// class.
    /// </summary>
    private bool classChosen;
    private bool shown;
    private readonly IVisualElementScheduledItem animation;
    /// <summary>
    /// While true, Tick skips Advance, but the timer itself keeps running.
    /// </summary>
    public bool Paused;

    public SkinShopView(VisualElement root, ObjectHelper helper, Func<PlayerSkinBookData> data,
        Func<SkinBookClass?> playerClass, Action<SkinShopSet, int[]> buy)
    {
        window = root;
        this.helper = helper;
        this.data = data;
        this.playerClass = playerClass;
        this.buy = buy;
        resolver = new SkinBookSpriteResolver(helper);

        Body = new VisualElement { name = "skinshop-body" };
        Body.AddToClassList("skinshop-body");
        Body.RegisterCallback<GeometryChangedEvent>(_ =>
        {
            // Without a panel the value is 0 and nothing changes. A scale of 0.75 turns compact
            // on, and 1.0 or more turns it off.
            float ppp = Body.panel?.scaledPixelsPerPoint ?? 0;
            if (ppp > 0) Body.EnableInClassList("skinshop-compact", ppp < 1f);
        });
        VisualElement tabs = root.Q("navigation-tabs");
        // Falls back to index 0 when no "navigation-tabs" element exists.
        root.Insert(tabs != null ? root.IndexOf(tabs) + 1 : 0, Body);

        // Ticks every 50 ms and stays paused until SetShown(true) is called.
        animation = Body.schedule.Execute(Tick).Every(50);
        animation.Pause();
    }

    public void SetShown(bool value)
    {
        window.EnableInClassList("skinbook-shop", value);
        if (value)
        {
            // The flag must be set before Refresh, which otherwise returns at once.
            shown = true;
            Refresh();
            animation.Resume();
        }
        else Release();
    }

    public void Refresh()
    {
        if (!shown) return;
        // A null player class becomes the enum's default value.
        if (!classChosen) ShownClass = playerClass().GetValueOrDefault();
        // The selection is kept by name because the catalog returns new set objects. It falls back
        // to the first set, or to null when the list is empty.
        string keep = Selected?.Name;
        lastSaleUpdate = Now();
        sets = SkinShopCatalog.Sets(ShownClass, Owned, lastSaleUpdate, Entries);
        Selected = sets.FirstOrDefault(s => s.Name == keep) ?? sets.FirstOrDefault();
        // Clears the old stages and body before Build adds new ones, so none are left running or
        // attached.
        ClearStages();
        Build();
    }

    public void Release()
    {
        shown = false;
        animation.Pause();
        ClearStages();
    }

    private void ClearStages()
    {
        foreach (SkinShopStage stage in stages) stage.Release();
        stages.Clear();
        thumbs.Clear();
        thumbStages.Clear();
        mainStage = null;
        saleBadge = null;
        Body.Clear();
    }

    public void ShowClass(SkinBookClass value)
    {
        classChosen = true;
        ShownClass = value;
        // Clearing this makes Refresh fall back to the first set of the new class.
        Selected = null;
        Refresh();
    }

    private void Tick(TimerState timer)
    {
        // deltaTime is in milliseconds, so a 50 ms tick advances the stages by 0.05 s.
        if (!Paused) Advance(timer.deltaTime / 1000f);
    }

    /// <summary>Advances every live stage by <paramref name="seconds"/>.</summary>
    public void Advance(float seconds)
    {
        // Nothing runs while hidden or when the catalog was empty, because no main stage exists
        // then.
        if (!shown || mainStage == null) return;
        DateTime now = Now();
        // Uses the absolute value, so a clock that jumps backwards also triggers an update. For
        // example, 0.4 s past the last update to 1.4 s past gives 1.0 and updates.
        if (Math.Abs((now - lastSaleUpdate).TotalSeconds) >= 1.0) UpdateSales(now);
        for (int i = 0; i < stages.Count; i++)
            if (stages[i].panel != null) stages[i].Advance(seconds);
    }

    /// <summary>Once-a-second maintenance: updates sale state and prices in place,
    /// reloads when the server rows change and refreshes the visible badge.</summary>
    private void UpdateSales(DateTime now)
    {
        // When the server rows change, a full Refresh rebuilds everything and sets lastSaleUpdate
        // itself.
        if (LaunchRelease.ApplyServerRows(Entries)) { Refresh(); return; }
        lastSaleUpdate = now;
        List<SkinShopSet> fresh = SkinShopCatalog.Sets(ShownClass, Owned, now, Entries);
        foreach (SkinShopSet set in sets)
        {
            // Sets are matched by name. Sets missing from the new list keep their old values, and
            // new sets are not added until the next Refresh.
            SkinShopSet fresh2 = fresh.FirstOrDefault(s => s.Name == set.Name);
            if (fresh2 == null) continue;
            // EndsIn and PartOwned are left out of this check, so a countdown alone does not
            // rebuild the info panel. The badge still picks up the new EndsIn through UpdateBadge.
            bool changed = set.Price != fresh2.Price || set.OnSale != fresh2.OnSale || set.StartsAt != fresh2.StartsAt
                || set.Owned != fresh2.Owned;
            // Fields are copied onto the existing objects, so Selected and the thumbnails'
            // userData still point at live sets.
            set.Price = fresh2.Price;
            set.OnSale = fresh2.OnSale;
            set.EndsIn = fresh2.EndsIn;
            set.StartsAt = fresh2.StartsAt;
            set.Owned = fresh2.Owned;
            set.PartOwned = fresh2.PartOwned;
            if (set == Selected && changed) BuildInfo();
        }
        UpdateBadge();
    }

    private void Build()
    {
        VisualElement top = new VisualElement();
        top.AddToClassList("skinshop-top");
        VisualElement intro = new VisualElement { pickingMode = PickingMode.Ignore };
        intro.AddToClassList("skinshop-intro");
        intro.Add(SkinShopCatalog.Text(CollectionText.Format("ui.skinshop.tryon.title", "Try a look on your {0}",
            SkinBookPlayerHelper.GetClassName(ShownClass)), "skinshop-intro-title"));
        intro.Add(SkinShopCatalog.Text(CollectionText.Localize("ui.skinshop.tryon.hint",
            "Pick a set below. You see it on your character before you buy."), "skinshop-intro-hint"));
        top.Add(intro);
        // Clicking a chip calls ShowClass, which pins the chosen class and rebuilds.
        top.Add(SkinShopCatalog.ClassChips("skinshop", (SkinBookClass[])Enum.GetValues(typeof(SkinBookClass)),
            ShownClass, playerClass(), ShowClass));
        Body.Add(top);

        VisualElement tryon = new VisualElement();
        tryon.AddToClassList("skinshop-tryon");
        info = new VisualElement { name = "skinshop-info" };
        info.AddToClassList("skinshop-info");
        info.AddToClassList("ll-scroll-v3");
        tryon.Add(info);
        scene = new VisualElement { name = "skinshop-scene" };
        scene.AddToClassList("skinshop-scene");
        tryon.Add(scene);
        Body.Add(tryon);

        strip = new ScrollView(ScrollViewMode.Horizontal) { name = "skinshop-strip" };
        strip.AddToClassList("skinshop-thumbs");
        strip.verticalScrollerVisibility = ScrollerVisibility.Hidden;
        // Each thumbnail starts with an empty stage that ShowVisibleThumbs fills later.
        foreach (SkinShopSet set in sets) strip.Add(Thumb(set));
        strip.horizontalScroller.valueChanged += _ => ShowVisibleThumbs();
        // Visibility is re-checked both on scroll and whenever the viewport's size changes.
        strip.contentViewport.RegisterCallback<GeometryChangedEvent>(_ => ShowVisibleThumbs());
        Body.Add(strip);

        // Runs last because it fills the info and scene elements created above.
        BuildSelected();
    }

    /// <summary>Thumbnails animate only once scrolled into view, so the shop isn't running dozens of stages.</summary>
    private Button Thumb(SkinShopSet set)
    {
        // userData carries the set. ShowVisibleThumbs and Select read it back.
        Button button = new Button(() => Select(set.Name)) { name = "skinshop-thumb-" + set.Name, userData = set };
        button.AddToClassList("skinshop-thumb");
        button.EnableInClassList("selected", set == Selected);
        button.EnableInClassList("owned", set.Owned);
        VisualElement thumbStage = new VisualElement { pickingMode = PickingMode.Ignore };
        thumbStage.AddToClassList("skinshop-thumb-stage");
        SkinShopStage stage = Stage(null, false);
        thumbStage.Add(stage);
        if (set.Owned) thumbStage.Add(SkinShopCatalog.Text("✓", "skinshop-thumb-check"));
        button.Add(thumbStage);
        button.Add(SkinShopCatalog.Text(set.Title, "skinshop-thumb-title"));
        thumbs.Add(button);
        thumbStages.Add(stage);
        return button;
    }

    private void ShowVisibleThumbs()
    {
        if (strip == null) return;
        Rect viewport = strip.contentViewport.worldBound;
        for (int i = 0; i < thumbs.Count; i++)
            if (thumbStages[i].Set == null && thumbs[i].worldBound.Overlaps(viewport))
                thumbStages[i].Show((SkinShopSet)thumbs[i].userData, false);
    }

    private void BuildSelected()
    {
        BuildInfo();
        scene.Clear();
        saleBadge = null;
        // The old main stage is released and removed from stages, so it is neither advanced nor
        // released twice.
        if (mainStage != null) { mainStage.Release(); stages.Remove(mainStage); mainStage = null; }
        if (Selected == null) return;
        mainStage = Stage(Selected, true);
        mainStage.FigureHeight = 0.8f;
        scene.Add(mainStage);
        UpdateBadge();
        scene.Add(SkinShopCatalog.Text(CollectionText.Format("ui.skinshop.tryon.you",
            "Your {0}", SkinBookPlayerHelper.GetClassName(Selected.Class)), "skinshop-scene-you"));

        clipRow = new VisualElement { name = "skinshop-clips" };
        clipRow.AddToClassList("skinshop-clips");
        scene.Add(clipRow);
        // The clip chips are rebuilt whenever the main stage reports new clips.
        mainStage.ClipsChanged = BuildClipButtons;
        BuildClipButtons();
    }

    private void BuildInfo()
    {
        info.Clear();
        if (Selected == null) return;
        ScrollView detail = new ScrollView(ScrollViewMode.Vertical) { name = "skinshop-details" };
        detail.AddToClassList("skinshop-details");
        detail.AddToClassList("ll-scroll-v3-body");
        if (Selected.Seasonal) detail.Add(SkinShopCatalog.Text(Selected.SeasonTitle, "skinshop-featured-title"));
        if (Selected.Featured) detail.Add(SkinShopCatalog.Text(Selected.FeaturedTitle(Now(), Entries), "skinshop-featured-title"));
        detail.Add(SkinShopCatalog.Text(CollectionText.Format("ui.skinbook.set.name", "{0} {1} Set",
            Selected.Title, SkinBookPlayerHelper.GetClassName(Selected.Class)), "skinshop-detail-title"));
        VisualElement subtitle = new VisualElement { pickingMode = PickingMode.Ignore };
        subtitle.AddToClassList("skinshop-detail-sub");
        Label rarity = SkinShopCatalog.Text(SkinCollectionText.Rarity(Selected.Rarity), "skinshop-detail-rarity");
        rarity.AddToClassList(SkinShopCatalog.RarityClass(Selected.Rarity));
        subtitle.Add(rarity);
        subtitle.Add(SkinShopCatalog.Text(SkinShopCatalog.Place(Selected.Biome), "skinshop-detail-theme"));
        detail.Add(subtitle);
        detail.Add(WhatYouGet(Selected));
        Label reason = Reason(Selected);
        if (reason != null) detail.Add(reason);
        // If the player class is null, this always differs and the requirement line is shown.
        if (Selected.Class != playerClass())
        {
            SkinBookClass requiredClass = Selected.Class;
            Label required = CollectionText.Label(() => CollectionText.Format(
                "ui.skinbook.requires.class", "Requires {0} class", SkinBookPlayerHelper.GetClassName(requiredClass)));
            required.AddToClassList("skinshop-unavailable-text");
            detail.Add(required);
        }
        if (Selected.Featured) detail.Add(SkinShopCatalog.Text(Selected.FeaturedLine, "skinshop-featured-line"));
        info.Add(detail);
        info.Add(BuyButton(Selected));
    }

    private void BuildClipButtons()
    {
        if (clipRow == null || mainStage == null) return;
        clipRow.Clear();
        // Distinct drops repeated clip names, giving one chip per name. Clicking a chip jumps the
        // main stage to that clip at 0.
        foreach (string clip in mainStage.Clips.Distinct())
        {
            string captured = clip;
            Button chip = MakeButton(clip, () => mainStage.Jump(captured, 0), "skinshop-clip");
            // A clip named "Idle Wave" gives "skinshop-clip-idle-wave".
            chip.name = "skinshop-clip-" + clip.ToLowerInvariant().Replace(' ', '-');
            clipRow.Add(chip);
        }
    }

    /// <summary>Selects a set by name.</summary>
    public bool Select(string setName)
    {
        // An unknown name returns false and leaves the selection unchanged.
        SkinShopSet set = sets.FirstOrDefault(s => s.Name == setName);
        if (set == null) return false;
        Selected = set;
        // Compares by reference against each thumbnail's stored set.
        foreach (Button button in thumbs) button.EnableInClassList("selected", button.userData == Selected);
        BuildSelected();
        return true;
    }

    private SkinShopStage Stage(SkinShopSet set, bool full)
    {
        SkinShopStage stage = new SkinShopStage(helper);
        stage.Show(set, full);
        stages.Add(stage);
        return stage;
    }

    private static Button MakeButton(string text, Action click, string style)
    {
        Button button = new Button(click) { text = text };
        button.AddToClassList("ll-btn");
        button.AddToClassList("ll-v3-button");
        button.AddToClassList("skinshop-button");
        button.AddToClassList(style);
        return button;
    }

    private VisualElement WhatYouGet(SkinShopSet set)
    {
        VisualElement getRow = new VisualElement { name = "skinshop-get", pickingMode = PickingMode.Ignore };
        getRow.AddToClassList("skinshop-get");
        getRow.Add(SkinShopCatalog.Text(CollectionText.Localize("ui.skinshop.get", "What you get"), "skinshop-get-heading"));
        VisualElement row = new VisualElement { pickingMode = PickingMode.Ignore };
        row.AddToClassList("skinshop-get-row");
        foreach (SkinBookData piece in set.Pieces) row.Add(SkinShopCatalog.PieceSlot(resolver, set, piece, Owned));
        VisualElement lines = new VisualElement { pickingMode = PickingMode.Ignore };
        lines.AddToClassList("skinshop-get-lines");
        lines.Add(SkinShopCatalog.Text(SkinShopCatalog.WhatYouGet(set), "skinshop-get-line"));
        row.Add(lines);
        getRow.Add(row);
        return getRow;
    }

    private Label Reason(SkinShopSet set)
    {
        // Owned or on-sale sets show no reason line. An empty or null reason also yields no label.
        if (set.Owned || set.OnSale) return null;
        string reason = set.Unavailable(Now(), Entries);
        return string.IsNullOrEmpty(reason) ? null : SkinShopCatalog.Text(reason, "skinshop-unavailable-text");
    }

    private void UpdateBadge()
    {
        SkinShopSet set = Selected;
        if (set == null) return;
        // Checked in order: owned; a countdown only when on sale with an end time; coming soon;
        // partly owned; off sale shows SaleLabel. An on-sale set with none of these gets no badge.
        string text = set.Owned ? CollectionText.Localize("ui.skinshop.owned", "Owned")
            : set.EndsIn.HasValue && set.OnSale ? SkinBookCardBuilder.EndsInText(set.EndsIn.Value)
            : set.ComingSoon ? set.SaleLabel
            : set.PartOwned ? CollectionText.Localize("ui.collections.partially.owned", "Partially Owned")
            : !set.OnSale ? set.SaleLabel : null;
        // For seasonal sets the season end replaces every text chosen above.
        if (set.Seasonal) text = set.SeasonEnd(Now());
        // A null text removes any existing badge.
        if (text == null) { saleBadge?.RemoveFromHierarchy(); saleBadge = null; return; }
        if (saleBadge == null)
        {
            saleBadge = SkinShopCatalog.Text(text, "skinshop-badge");
            saleBadge.AddToClassList("skinshop-badge-right");
            scene.Add(saleBadge);
        }
        saleBadge.EnableInClassList("skinshop-badge-season", set.Seasonal);
        saleBadge.text = text;
        saleBadge.EnableInClassList("skinshop-badge-owned", set.Owned);
        bool limitedTime = !set.Owned && set.EndsIn.HasValue && set.OnSale;
        saleBadge.EnableInClassList("skinshop-badge-limited", limitedTime && !set.Lone);
        saleBadge.EnableInClassList("skinshop-badge-new", limitedTime && set.Lone);
        // limitedTime already requires EndsIn.HasValue, so Value is safe here. An end 23.5 hours
        // away counts as the last day, while 24 hours away does not.
        saleBadge.EnableInClassList("skinshop-badge-last", limitedTime && set.EndsIn.Value.TotalHours < 24);
    }

    private Button BuyButton(SkinShopSet set)
    {
        Button button = MakeButton(string.Empty, () => OpenPurchase(set), "skinshop-buy");
        button.name = "skinshop-buy";
        button.RegisterCallback<GeometryChangedEvent>(_ =>
        {
            float ppp = button.panel?.scaledPixelsPerPoint ?? 0;
            // The button is sized to at least 56 points, or to the scale's touch floor when that
            // is larger.
            if (ppp > 0) button.style.minWidth = button.style.minHeight = Mathf.Max(56f, UiScale.TouchFloor(ppp));
        });
        // Owned, off-sale and zero or negative price all give a disabled button showing "Owned" or
        // the sale label, with no price.
        if (set.Owned || !set.OnSale || set.Price <= 0)
        {
            button.SetEnabled(false);
            button.Add(SkinShopCatalog.Text(set.Owned ? CollectionText.Localize("ui.skinshop.owned", "Owned") : set.SaleLabel, "skinshop-buy-text"));
            return button;
        }
        button.Add(SkinShopCatalog.Text(CollectionText.Localize("ui.skinshop.buy.look", "Buy look"), "skinshop-buy-text"));
        // N0 gives group separators without decimals, for example 1500 becomes "1,500" in an
        // English culture.
        button.Add(SkinShopCatalog.Text(set.Price.ToString("N0"), "skinshop-buy-price"));
        button.Add(SkinBookCurrencyHelper.CreateInlineGemIcon());
        bool ableClass = set.Class == playerClass();
        // Enabled only when the sale clock is ready and the set's class matches the player's
        // class. A wrong class also gets the lock styling.
        button.SetEnabled(SkinSaleClock.Ready && ableClass);
        if (!ableClass) PanelWindowSizing.CraftLock(button, true);
        return button;
    }

    /// <summary>Opens the purchase flow for a set.</summary>
    public void OpenPurchase(SkinShopSet set)
    {
        // Repeats the owned, clock and class checks, because this method is public and can be
        // called without the button.
        if (set == null || set.Owned || !SkinSaleClock.Ready || set.Class != playerClass()) return;
        DateTime now = Now();
        // Only the ids that MissingIds reports at this moment are bought. Nothing is invoked when
        // none are missing.
        int[] toBuy = set.MissingIds(Owned, now, Entries).ToArray();
        if (toBuy.Length > 0) buy?.Invoke(set, toBuy);
    }
}
