/*
 * Builds and runs a pet shop screen in UI Toolkit. Category tabs filter a catalog into a list of
 * selectable tiles, and the chosen pet gets a details panel with an animated preview. The buy
 * button passes the pet's item ID to the purchase callback, and close, cancel and confirm are
 * reported to the route callback as strings. The host supplies the catalog, balance and
 * confirmation state through the public setters. Data flows from Render to ShowPet, then
 * RequestPreview, SetPreviewFrames, Animate and DrawFrame; a 50 ms scheduled tick re-runs Animate.
 * Preview sheets are held one pet at a time, and a version counter drops loads that arrive late.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UIElements;

public sealed class PetsShopView : IDisposable
{
    /// <summary>
    /// Source for tab icons, gem icons, pet thumbnails and the biome backgrounds.
    /// </summary>
    readonly list_of_resourcesDB resources;
    /// <summary>
    /// Receives the selected ItemID from the buy button, but only while no confirmation overlay is
    /// showing.
    /// </summary>
    readonly Action<int> purchase;
    /// <summary>
    /// Receives the strings "close", "cancel" and "confirm" from the matching buttons.
    /// </summary>
    readonly Action<string> route;
    /// <summary>
    /// Unfiltered items from the last SetCatalog; Render filters this by the current category each
    /// time.
    /// </summary>
    readonly List<Item> catalog = new List<Item>();
    /// <summary>
    /// Keyed by category id (0, 1, 3, 6, 7); the keys also serve as the set of valid categories in
    /// SetCatalog and SelectCategory.
    /// </summary>
    readonly Dictionary<int, Button> tabs = new Dictionary<int, Button>();
    /// <summary>
    /// Keyed by direction index 0 to 3, which DirectionName reads as Down, Right, Left, Up.
    /// </summary>
    readonly Dictionary<int, Button> directions = new Dictionary<int, Button>();
    readonly Dictionary<PixelPetAnimation.State, Button> clips = new Dictionary<PixelPetAnimation.State, Button>();
    /// <summary>
    /// Matches "gem", "gems", "gema" or "gemas" as whole words in any case, with an optional
    /// leading number and whitespace captured as "amount"; in "Spend 1,500 gems?" the match is
    /// "1,500 gems" with amount "1,500".
    /// </summary>
    static readonly Regex GemMention = new Regex("(?:(?<amount>[0-9][0-9.,]*)\\s+)?\\b(?:gems?|gemas?)\\b", RegexOptions.IgnoreCase);
    /// <summary>
    /// previewPet is the item ID whose sheet is currently requested, 0 when none is held;
    /// previewVersion rises on every release so callbacks from older requests are ignored.
    /// </summary>
    int previewPet, previewVersion;
    /// <summary>
    /// Zoom is clamped to 1..2 in steps of .25, giving the levels 1, 1.25, 1.5, 1.75 and 2.
    /// </summary>
    public const float MaximumPreviewScale = 2f;
    const float PreviewScaleStep = .25f;
    float previewScale = 1f;
    /// <summary>
    /// ItemID the buy label was last bound for; -1 forces RefreshAction to rebind.
    /// </summary>
    int actionId = -1;
    IVisualElementScheduledItem animation;
    public float PreviewScale
    {
        get { return previewScale; }
    }
    /// <summary>
    /// Null when the filtered list is empty; Render otherwise keeps it inside the current filter.
    /// </summary>
    Item selected;
    /// <summary>
    /// Loaded sprite sheet for the previewed pet, or null while loading or when no pet is shown.
    /// </summary>
    Sprite[] frames;
    /// <summary>
    /// Union of every frame's extent around its pivot, so DrawFrame sizes the art the same for all
    /// frames of one sheet.
    /// </summary>
    Rect frameBounds;
    /// <summary>
    /// Current category id; 0 means All and shows every catalog item.
    /// </summary>
    int ability;
    int direction;
    /// <summary>
    /// One price shared by every pet in the catalog.
    /// </summary>
    int price;
    bool autoRotate = true;
    /// <summary>
    /// Negative follows Time.unscaledTime; zero or more freezes animation at that time, as set by
    /// SetAnimationTime.
    /// </summary>
    float fixedTime = -1;
    float panelScale = 1f;
    public static readonly string[] Biomes = {"grass", "snow", "cave", "lava", "dungeon"};
    public static readonly string[] TabIconNames = {"ui_pet_516", "4000", "statistics_trade", "29010", "menu_v3_quests"};
    readonly Sprite[] biomeSprites;
    PetLight stageLight, buyLight;
    Image art, background, backgroundNext;
    Button zoomOut, zoomIn;
    /// <summary>
    /// biome is recomputed in Animate from the time cycle plus biomeStep, which each portrait click
    /// raises by one.
    /// </summary>
    int biome, biomeStep;
    /// <summary>
    /// Each background holds for 6 seconds and fades into the next during its last .4 seconds.
    /// </summary>
    const float BiomeSeconds = 6f, BiomeFade = .4f;
    bool reducedMotion, confirmation;
    /// <summary>
    /// True while the zoom buttons sit inside the direction pad instead of their own column.
    /// </summary>
    bool compactPreview;
    PixelPetAnimation pixel;
    /// <summary>
    /// Clip asked for by the user; the Clip property reports what the animation is actually
    /// playing.
    /// </summary>
    PixelPetAnimation.State clip;
    /// <summary>
    /// NaN marks that no tick has run yet, so the next Animate uses a delta of 0.
    /// </summary>
    float clipTime = float.NaN;
    /// <summary>
    /// Seconds spent with a finished clip; after one second Animate replays Summon.
    /// </summary>
    float hidden;
    bool paused;

    public bool Paused
    {
        get { return paused; }
        // Pausing releases the preview sheet and stops the tick; resuming restarts the tick and
        // requests the sheet again when a pet is selected. The equality check keeps repeated sets
        // from releasing or requesting twice.
        set
        {
            if(paused == value)
                return;
            paused = value;
            if(paused)
            {
                animation?.Pause();
                ReleasePreview();
            }
            else
            {
                animation?.Resume();
                if(selected != null)
                    RequestPreview();
            }
        }
    }

    public int SelectedId
    {
        // 0 when nothing is selected; UpdateCatalog passes this back as the selection to keep.
        get { return selected == null ? 0 : selected.ItemID; }
    }

    public VisualElement Root
    {
        get;
    }

    public int Direction
    {
        get { return direction; }
    }

    public int Frame
    {
        get;
        private set;
    }

    public Sprite CurrentSprite
    {
        get { return art.sprite; }
    }

    public bool AutoRotate
    {
        get { return autoRotate; }
    }

    public string Biome
    {
        get { return Biomes[biome]; }
    }

    public PixelPetAnimation.State Clip
    {
        // Reports Walk whenever the pet has no frame-based animation.
        get { return pixel == null ? PixelPetAnimation.State.Walk : pixel.Current; }
    }

    public bool Confirmation
    {
        get { return confirmation; }
    }

    public static string Text(string key, string fallback)
    {
        return ArmoryLocalizationHelper.LocalizeWithFallback(key, fallback);
    }

    /// <summary>
    /// Maps a category id to its localized name with an English fallback; any id other than 0, 1,
    /// 3, 6 or 7 is shown as "Utility".
    /// </summary>
    public static string Ability(int id)
    {
        switch(id)
        {
            case 7:
                return Text("ui.pets.shop.category." + id, "Quests");
            case 6:
                return Text("ui.pets.shop.category." + id, "Teleport");
            case 3:
                return Text("ui.pets.shop.category." + id, "Store");
            case 1:
                return Text("ui.pets.shop.category." + id, "Bank");
            case 0:
                return Text("ui.pets.shop.category." + id, "All");
            default:
                return Text("ui.pets.shop.category." + id, "Utility");
        }
    }

    /// <summary>
    /// Returns the first misc_data entry, or -1 when there is none; an item with -1 matches no tab
    /// and appears only under All.
    /// </summary>
    public static int AbilityOf(Item item)
    {
        return item == null || item.misc_data == null || item.misc_data.Length == 0 ? -1 : item.misc_data[0];
    }

    /// <summary>
    /// Legacy loot pets are always labeled Appearance; other items get their category name, or an
    /// empty string when they have none.
    /// </summary>
    public static string Trait(Item item)
    {
        int value = AbilityOf(item);
        if(MinionRules.IsLegacyLootPet(item))
            return Text("ui.items.appearance", "Appearance");
        return value >= 0 ? Ability(value) : "";
    }

    static void Visible(VisualElement e, bool show)
    {
        e.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
    }

    /// <summary>
    /// Makes a label that ignores clicks and shows its text literally, filled from text() now and
    /// also handed to CollectionText.Set with the same function.
    /// </summary>
    static Label Label(Func<string> text, string style)
    {
        var element = new Label(text()) { pickingMode = PickingMode.Ignore };
        element.enableRichText = false;
        CollectionText.Set(element, text);
        element.AddToClassList(style);
        return element;
    }

    static VisualElement Box(string style)
    {
        VisualElement element = new VisualElement { pickingMode = PickingMode.Ignore };
        element.AddToClassList(style);
        return element;
    }

    static void Art(VisualElement element, Sprite sprite)
    {
        PixelPetShopArt.Set(element, sprite, false);
    }

    void Set(string name, Func<string> text)
    {
        CollectionText.Set(Root.Q<Label>(name), text);
    }

    /// <summary>
    /// Walks from the element up through its parents and returns true if any of them carries one of
    /// the three item names; the constructor uses this to leave those buttons unstyled.
    /// </summary>
    static bool IsItemControl(VisualElement element)
    {
        for(VisualElement current = element; current != null;
            current = current.parent)
            if(current.name == "Items/Card" || current.name == "Items/Info" ||
               current.name == "Items/ActionLayer")
                return true;
        return false;
    }

    /// <summary>
    /// Selected buttons get the "button" sprite and the rest the "panel" sprite; backgroundImage is
    /// then cleared.
    /// </summary>
    static void Chrome(Button button, bool selected = false)
    {
        InventoryPresentation.Sprite(button, selected ? "button" : "panel");
        button.style.backgroundImage = StyleKeyword.None;
    }

    /// <summary>
    /// Wires every static control once. It finds petsShop under the host, binds localized text, and
    /// builds the tabs, direction buttons and clip handlers. It then adds the background layers,
    /// lights and the 50 ms tick, styles the buttons and hides the overlay. All named elements must
    /// already exist under the host.
    /// </summary>
    public PetsShopView(VisualElement host, list_of_resourcesDB assets,
        Action<int> buy, Action<string> action)
    {
        Root = host.Q("petsShop");
        resources = assets;
        purchase = buy;
        route = action;
        CollectionText.Initialize(Root, RefreshLocalizedControls);
        CollectionCaptions.PetsShop(Root);
        // Turns rich text off on every template label, so tags inside localized strings show as
        // plain text.
        foreach(Label label in Root.Query<Label>().ToList())
            label.enableRichText = false;
        Set("pets-title", () => Text("ui.pets.shop", "Pet shop"));
        Set("pets-currency", () => Text("ui.gem_shop.gems", "Gems"));
        Set("pets-footer", () => Text("ui.pets.shop.footer", "Choose a pet to buy"));
        Set("pets-empty", () => catalog.Count == 0
            ? Text("ui.pets.shop.all.owned", "You own every pet")
            : Text("ui.pets.shop.empty",
                "No companions in this category. Choose another category."));
        Root.Q<Button>("pets-close").clicked += () => route("close");
        CollectionText.Tooltip(Root.Q<Button>("pets-close"),
            () => Text("ui.pets.shop.back", "Back to cosmetics"));
        foreach(string icon in new[]
        {
            "pets-gem", "pets-buy-gem", "pets-confirm-gem"
        })
            Art(Root.Q(icon), resources.getSpriteFromAllAtlas("7701"));
        // Tab i shows category order[i] with icons[i]; the last tab also gets "pets-tab-last".
        int[] order = {0, 1, 3, 6, 7};
        Sprite[] icons =
        {
            resources.get_pet_ui_sprites(TabIconNames[0])[0],
            resources.getSpriteFromAllAtlas(TabIconNames[1]),
            resources.getCachedSpriteFromUi2Atlas(TabIconNames[2]),
            resources.getSpriteFromAllAtlas(TabIconNames[3]),
            resources.getCachedSpriteFromUi2Atlas(TabIconNames[4])
        };
        for(int i = 0; i < order.Length; i++)
        {
            // Copied into a loop-local so each tab's lambda captures its own category id.
            int id = order[i];
            var tab = new Button(() => SelectCategory(id))
            {
                name = "pets-tab-" + id
            };
            tab.AddToClassList("pets-tab");
            if(i == order.Length - 1)
                tab.AddToClassList("pets-tab-last");
            VisualElement icon = Box("pets-tab-icon");
            Art(icon, icons[i]);
            tab.Add(icon);
            tab.Add(Label(() => Ability(id), "pets-tab-label"));
            Root.Q("pets-tabs").Add(tab);
            tabs.Add(id, tab);
        }
        // Clicks are ignored while the confirmation overlay is up or when nothing is selected.
        Root.Q<Button>("pets-buy").clicked += () =>
        {
            if(selected != null && !confirmation)
                purchase(selected.ItemID);
        };
        Root.Q<Button>("pets-cancel").clicked += () => route("cancel");
        Root.Q<Button>("pets-confirm").clicked += () => route("confirm");
        CollectionText.Set(Root.Q<Button>("pets-cancel"),
            () => Text("ui.collections.cancel", "Cancel"));
        // While confirming, Tab switches focus between cancel and confirm, or keeps it on cancel
        // when confirm is disabled. Stopping the event keeps focus from leaving the dialog.
        Root.RegisterCallback<KeyDownEvent>(evt =>
        {
            if(!confirmation || evt.keyCode != KeyCode.Tab)
                return;
            var cancel = Root.Q<Button>("pets-cancel");
            var confirm = Root.Q<Button>("pets-confirm");
            if(Root.focusController.focusedElement == cancel &&
               confirm.enabledInHierarchy)
                confirm.Focus();
            else
                cancel.Focus();
            evt.PreventDefault();
            evt.StopPropagation();
        });
        // Buttons are laid out in two pairs, [↑ →] and [← ↓]; sequence maps each slot to a
        // direction index, so ↑ is 3 (Up), → is 1, ← is 2 and ↓ is 0 (Down).
        string[] joystick = {"↑", "→", "←", "↓"};
        int[] sequence = {3, 1, 2, 0};
        VisualElement pair = null;
        for(int i = 0; i < 4; i++)
        {
            // A new pair row starts at every even index, so pair is set before any button is added
            // to it.
            if(i % 2 == 0)
            {
                pair = Box("pets-direction-pair");
                Root.Q("pets-directions").Add(pair);
            }
            int value = sequence[i];
            // Choosing a direction turns auto-rotate off for good, because nothing in this class
            // sets it back to true. The preview redraws right away at the frozen or live time.
            Button button = new Button(() =>
            {
                direction = value;
                autoRotate = false;
                Animate(fixedTime >= 0 ? fixedTime : Time.unscaledTime);
            }) { name = "pets-direction-" + value, text = joystick[i], tooltip = DirectionName(value) };
            button.AddToClassList("pets-direction-button");
            if(i % 2 == 0)
                button.AddToClassList("pets-direction-first");
            CollectionText.Tooltip(button, () => DirectionName(value));
            pair.Add(button);
            directions.Add(value, button);
        }
        zoomOut = Root.Q<Button>("pets-scale-minus");
        zoomIn = Root.Q<Button>("pets-scale-plus");
        zoomOut.clicked += () => ChangePreviewScale(-PreviewScaleStep);
        zoomIn.clicked += () => ChangePreviewScale(PreviewScaleStep);
        // Sets the initial enabled state of the zoom buttons and the scale label before any zoom.
        RefreshPreviewScale();
        string[] clipIds = {"walk", "idle", "bored", "summon", "unsummon"};
        string[] clipNames = {"Walk", "Idle", "Bored", "Summon", "Unsummon"};
        PixelPetAnimation.State[] states =
        {
            PixelPetAnimation.State.Walk, PixelPetAnimation.State.Idle,
            PixelPetAnimation.State.BoredEnter, PixelPetAnimation.State.Summon,
            PixelPetAnimation.State.Unsummon
        };
        // Clip buttons come from the template by id. Walk uses the key "ui.pets.walk" and the
        // others "ui.pets.clip.<id>"; a click is ignored unless CanPreview allows the clip, and
        // otherwise restarts it from the beginning.
        for(int i = 0; i < states.Length; i++)
        {
            PixelPetAnimation.State state = states[i];
            string key = i == 0 ? "ui.pets.walk" : "ui.pets.clip." + clipIds[i];
            string english = clipNames[i];
            Button button = Root.Q<Button>("pets-clip-" + clipIds[i]);
            button.clicked += () =>
            {
                if(!CanPreview(state))
                    return;
                clip = state;
                Restart();
                Animate(fixedTime >= 0 ? fixedTime : Time.unscaledTime);
            };
            CollectionText.Set(button, () => Text(key, english));
            clips.Add(state, button);
        }
        // Indexed the same way as Biomes.
        biomeSprites = Biomes.Select(b => resources.get_pet_preview_background(b)).ToArray();
        // Layer appends in call order, so the next background stacks over the current one and the
        // pet frame sits on top.
        background = Layer("pets-background");
        backgroundNext = Layer("pets-background-next");
        art = Layer("pets-frame");
        // Re-fits the preview whenever the art area is resized.
        Root.Q("pets-art").RegisterCallback<GeometryChangedEvent>(_ => DrawFrame());
        // Starts from the HUD setting or the saved preference; SetReducedMotion can override it
        // later.
        reducedMotion = Cyrolin.UI.Hud.HudRuntimeController.ReducedMotion ||
                        PrefsCache.GetInt("ui.gemShop.reduceMotion", 0) != 0;
        Button portrait = Root.Q<Button>("pets-portrait");
        CollectionText.Tooltip(portrait, () => Text("ui.pets.background.next", "Next background"));
        // Moves the background one biome ahead of the time cycle and redraws at once.
        portrait.clicked += () =>
        {
            biomeStep++;
            Animate(fixedTime >= 0 ? fixedTime : Time.unscaledTime);
        };
        // Variant 2 also paints the glow and floor shadow behind the stage; variant 3 paints only
        // the sweeping stripes. Inserting at index 0 puts each light behind its parent's other
        // children.
        stageLight = new PetLight(new Color(.31f, .7f, 1f), 2);
        buyLight = new PetLight(new Color(1f, .76f, .28f), 3);
        Root.Q("pets-stage").Insert(0, stageLight);
        Root.Q("pets-buy").Insert(0, buyLight);
        // Every 50 ms, redraws unless the view is paused or the root is hidden.
        animation = Root.schedule.Execute(() =>
        {
            if(!Paused && Root.resolvedStyle.display != DisplayStyle.None)
                Animate(fixedTime >= 0 ? fixedTime : Time.unscaledTime);
        }).Every(50);
        // Runs after the tabs and direction buttons exist, so they get chrome too. Item controls,
        // the portrait and close are skipped, and buy always gets the selected look.
        foreach(Button button in Root.Query<Button>().ToList())
            if(!IsItemControl(button) &&
               button.name != "pets-portrait" && button.name != "pets-close")
                Chrome(button, button.ClassListContains("selected") ||
                    button.name == "pets-buy");
        // Placeholder header layout until SetViewport passes the real scale and dpi.
        LayoutClose(0, 0);
        // Hides the overlay; because confirmation starts false, focus is not moved to buy here.
        ShowConfirmation(false, "");
    }

    /// <summary>
    /// A null items leaves the catalog empty. An unknown category falls back to All. select is
    /// matched by ItemID; when it is 0 or missing, Render picks the first pet in the filter.
    /// </summary>
    public void SetCatalog(IEnumerable<Item> items, int cost, int category = 0, int select = 0)
    {
        catalog.Clear();
        if(items != null)
            catalog.AddRange(items);
        price = cost;
        ability = tabs.ContainsKey(category) ? category : 0;
        selected = catalog.FirstOrDefault(x => x.ItemID == select);
        Render();
    }

    /// <summary>
    /// Skips the rebuild when the price and the ItemIDs in order are unchanged; otherwise keeps the
    /// current category and selection. items must not be null here, since ToList is called on it.
    /// </summary>
    public void UpdateCatalog(IEnumerable<Item> items, int cost)
    {
        var next = items.ToList();
        if(price == cost && catalog.Select(item => item.ItemID)
            .SequenceEqual(next.Select(item => item.ItemID)))
            return;
        SetCatalog(next, cost, ability, SelectedId);
    }

    /// <summary>
    /// Rebinds the buy label and price only when the selected ID changes; the price uses "N0" in
    /// the current culture, so 1500 shows as "1,500" under English settings.
    /// </summary>
    void RefreshAction()
    {
        int id = SelectedId;
        if(actionId == id)
            return;
        actionId = id;
        Set("pets-buy-label", () => Text("ui.buy", "Buy") +
            " " + Name(selected));
        Set("pets-price", () => price.ToString("N0"));
        Visible(Root.Q("pets-price"), true);
        Visible(Root.Q("pets-buy-gem"), true);
    }

    public void SetBalance(long gems)
    {
        Set("pets-balance", () => gems.ToString("N0"));
    }

    /// <summary>
    /// An unknown id selects All. Clearing the selection makes Render pick the first pet of the new
    /// category.
    /// </summary>
    public void SelectCategory(int id)
    {
        if(!tabs.ContainsKey(id))
            id = 0;
        ability = id;
        selected = null;
        Render();
    }

    /// <summary>
    /// An id not in the catalog leaves selected null, so Render falls back to the first filtered
    /// pet.
    /// </summary>
    public void SelectPet(int id)
    {
        selected = catalog.FirstOrDefault(x => x.ItemID == id);
        Render();
    }

    /// <summary>
    /// A value of zero or more freezes the preview at that time; a negative one returns it to the
    /// live clock.
    /// </summary>
    public void SetAnimationTime(float seconds)
    {
        fixedTime = seconds;
        Animate(seconds >= 0 ? seconds : Time.unscaledTime);
    }

    /// <summary>
    /// Animate(0) redraws at once. If the clock was running, the jump back to 0 makes the delta
    /// negative, so the clip restarts.
    /// </summary>
    public void SetReducedMotion(bool reduced)
    {
        reducedMotion = reduced;
        Animate(0);
    }

    /// <summary>
    /// safe is in screen pixels with its origin at the bottom left, so top comes from height minus
    /// yMax; with height 1080, yMax 1040 and scale 2, top is 20 panel units. The buy button is
    /// never shorter than 64.
    /// </summary>
    public void SetViewport(float width, float height, float scale,
        Rect safe, float dpi)
    {
        panelScale = scale > 0 ? scale : 1;
        Root.style.left = safe.xMin / scale;
        Root.style.right = (width - safe.xMax) / scale;
        Root.style.top = (height - safe.yMax) / scale;
        Root.style.bottom = safe.yMin / scale;
        Root.RemoveFromClassList("pets-phone");
        PanelWindowSizing.Place(Root.Q("pets-panel"),
            new Rect(Vector2.zero, safe.size / scale), safe.size / scale);
        LayoutClose(scale, dpi);
        float touch = UiScale.TouchFloor(panelScale);
        Root.EnableInClassList("pets-readable-phone",
            panelScale < 1f);
        Root.Q<Button>("pets-buy").style.height = Mathf.Max(64, touch);
        Root.Q("pets-tabs").style.minHeight = touch;
        LayoutPreviewControls(touch);
    }

    /// <summary>
    /// Not applied in the "pets-book" layout. Sizes every preview control to the touch floor.
    /// </summary>
    void LayoutPreviewControls(float touch)
    {
        if(Root.ClassListContains("pets-book"))
            return;
        foreach(Button direction in Root.Query<Button>(null, "pets-direction-button").ToList())
            direction.style.width = direction.style.minHeight = touch;
        zoomOut.style.width = zoomOut.style.height = touch;
        zoomIn.style.width = zoomIn.style.height = touch;
        foreach(Button clip in Root.Query<Button>(null, "pets-clip").ToList())
            clip.style.minHeight = clip.style.minWidth = touch;
        // Below a .8 panel scale, the zoom buttons move into the direction pad's two pair rows and
        // their column is hidden; this is redone only when the mode flips.
        bool compact = panelScale < .8f;
        if(compact != compactPreview)
        {
            compactPreview = compact;
            VisualElement pad = Root.Q("pets-directions");
            VisualElement column = Root.Q(null, "pets-scale-controls");
            (compact ? pad[0] : column).Add(zoomOut);
            (compact ? pad[1] : column).Add(zoomIn);
            column.style.display = compact ? DisplayStyle.None : DisplayStyle.Flex;
            Root.EnableInClassList("pets-preview-compact", compact);
            UpdateDirectionControls();
        }
        // With touch 44, compact mode gives a walk width of 148 and a stage minimum of 120;
        // otherwise 104 and 180.
        Root.Q(null, "pets-walk").style.width = (compact ? 3 : 2) * touch + 16;
        Root.Q("pets-stage").style.minHeight = compact ? touch * 2 + 32 : touch * 3 + 48;
    }

    void LayoutClose(float scale, float dpi)
    {
        Button close = Root.Q<Button>("pets-close");
        PanelWindowSizing.Header(Root.Q(null, "pets-header"),
            InventoryPresentation.LayoutClose(close, scale, dpi, 52f));
        // Clears any left margin so the header sizing controls the close button's position.
        close.style.marginLeft = StyleKeyword.Null;
    }

    /// <summary>
    /// Filters by category, keeps the selection if it is still in the filter or else takes the
    /// first pet, and restyles the tabs. The list is then rebuilt from scratch, and ShowPet updates
    /// the details and preview.
    /// </summary>
    void Render()
    {
        var filtered = catalog.Where(i =>
            ability == 0 || AbilityOf(i) == ability).ToList();
        if(selected == null || !filtered.Contains(selected))
            selected = filtered.FirstOrDefault();
        foreach(var pair in tabs)
        {
            pair.Value.EnableInClassList("selected", pair.Key == ability);
            Chrome(pair.Value, pair.Key == ability);
        }
        Set("pets-category", () => CollectionText.Format("ui.pets.category.heading",
            "Companions · {0}", Ability(ability)));
        Set("pets-count", () => filtered.Count + " " +
            Text("ui.pets.available", "available"));
        // The pager is always hidden; every filtered pet goes into the scroll list.
        Visible(Root.Q("pets-pager"), false);
        ScrollView list = Root.Q<ScrollView>("pets-list");
        // Unbinds the old tiles' text from CollectionText before they are cleared away.
        CollectionText.Unbind(list);
        list.contentContainer.Clear();
        foreach(Item item in filtered)
            list.Add(CreatePetTile(item, "pet-" + item.ItemID,
                item == selected, () => SelectPet(item.ItemID)));
        // Tells an empty catalog (every pet owned) apart from an empty category.
        Set("pets-empty", () => catalog.Count == 0
            ? Text("ui.pets.shop.all.owned", "You own every pet")
            : Text("ui.pets.shop.empty",
                "No companions in this category. Choose another category."));
        Visible(list, filtered.Count > 0);
        Visible(Root.Q("pets-empty"), filtered.Count == 0);
        Visible(Root.Q("pets-details"), selected != null);
        ShowPet(selected);
    }

    /// <summary>
    /// Builds one list row: a thumbnail plus name and trait labels, with choose run on click and
    /// chrome matching isSelected.
    /// </summary>
    public Button CreatePetTile(Item item, string name, bool isSelected, Action choose)
    {
        Button row = new Button(choose) { name = name };
        row.AddToClassList("pets-row");
        row.EnableInClassList("selected", isSelected);
        VisualElement art = Box("pets-row-icon");
        Art(art, Thumbnail(item));
        row.Add(art);
        VisualElement copy = Box("pets-row-copy");
        Label title;
        copy.Add(title = Label(() => Name(item), "pets-row-name"));
        CollectionText.Tooltip(title, () => Name(item));
        copy.Add(Label(() => Trait(item), "pets-row-trait"));
        row.Add(copy);
        Chrome(row, isSelected);
        return row;
    }

    /// <summary>
    /// Sets the selection directly without checking the catalog. A null pet hides the details and
    /// releases the preview sheet.
    /// </summary>
    public void ShowPet(Item item)
    {
        selected = item;
        Visible(Root.Q("pets-details"), selected != null);
        if(selected == null)
        {
            ReleasePreview();
            return;
        }
        Set("pets-name", () => Name(selected));
        CollectionText.Tooltip(Root.Q("pets-name"), () => Name(selected));
        Set("pets-trait", () => selected == null ? "" : Trait(selected));
        // Turns <br> into newlines, then removes any remaining tags: "Fast<br><b>loyal</b>"
        // becomes "Fast" and "loyal" on two lines.
        Set("pets-description", () => selected == null ? ""
           : Regex.Replace(Text("item.desc." + selected.ItemID, "")
                .Replace("<br>", "\n"), "<[^>]*>", ""));
        // Forces RefreshAction to rebind even when the same pet is shown again.
        actionId = -1;
        RefreshAction();
        if(!Paused)
            RequestPreview();
    }

    /// <summary>
    /// Needs a non-null selection. It does nothing if that pet's sheet is already requested. The
    /// thumbnail is shown while the sheet loads.
    /// </summary>
    void RequestPreview()
    {
        if(previewPet == selected.ItemID)
            return;
        ReleasePreview();
        int pet = selected.ItemID;
        art.sprite = Thumbnail(selected);
        SetPreviewFrames(null);
        previewPet = pet;
        // Read after ReleasePreview raised the version, so a later release or request makes this
        // callback's result be ignored.
        int version = previewVersion;
        PetSheetLoader.Request(pet, loaded =>
        {
            if(version == previewVersion && loaded != null)
                SetPreviewFrames(loaded);
        });
    }

    /// <summary>
    /// A frame-based animation is built only when the pet has a catalog descriptor and the sheet
    /// holds at least its frame count; otherwise DrawFrame uses the fixed four-by-four layout. The
    /// clip resets to Walk with no previous tick.
    /// </summary>
    void SetPreviewFrames(Sprite[] loaded)
    {
        frames = loaded;
        PixelPetCatalog.Pet descriptor = PixelPetCatalog.Find(selected.ItemID);
        pixel = descriptor != null && frames != null &&
            frames.Length >= descriptor.Frames
            ? new PixelPetAnimation(descriptor) : null;
        clip = PixelPetAnimation.State.Walk;
        clipTime = float.NaN;
        Restart();
        frameBounds = new Rect();
        // For a 32x32 frame with pivot (16, 0), the extent is -16..16 across and 0..32 up; all
        // frames are merged into one rectangle.
        if(frames != null && frames.Length > 0)
        {
            float left = float.MaxValue, bottom = float.MaxValue;
            float right = float.MinValue, top = float.MinValue;
            foreach(Sprite item in frames)
            {
                left = Mathf.Min(left, -item.pivot.x);
                bottom = Mathf.Min(bottom, -item.pivot.y);
                right = Mathf.Max(right, item.rect.width - item.pivot.x);
                top = Mathf.Max(top, item.rect.height - item.pivot.y);
            }
            frameBounds = Rect.MinMaxRect(left, bottom, right, top);
        }
        Animate(fixedTime >= 0 ? fixedTime : Time.unscaledTime);
    }

    /// <summary>
    /// Always raises the version and clears the frames and art, even when nothing is held; the
    /// loader is told to release only when a pet ID is recorded.
    /// </summary>
    void ReleasePreview()
    {
        previewVersion++;
        frames = null;
        pixel = null;
        art.sprite = null;
        if(previewPet == 0)
            return;
        PetSheetLoader.Release(previewPet);
        previewPet = 0;
    }

    Image Layer(string name)
    {
        Image image = new Image
        {
            name = name,
            pickingMode = PickingMode.Ignore,
            scaleMode = ScaleMode.StretchToFill
        };
        image.style.position = Position.Absolute;
        Root.Q("pets-art").Add(image);
        return image;
    }

    /// <summary>
    /// Returns the first sprite of "ui_pet_&lt;ItemID&gt;", or null when that set is missing or
    /// empty.
    /// </summary>
    Sprite Thumbnail(Item item)
    {
        Sprite[] frames = resources.get_pet_ui_sprites("ui_pet_" + item.ItemID);
        return frames == null || frames.Length == 0 ? null : frames[0];
    }

    /// <summary>
    /// Falls back to the generic "Companion" text when there is no item or no localized name.
    /// </summary>
    string Name(Item item)
    {
        return item != null ? Text("item.name." + item.ItemID,
            Text("ui.pets.companion", "Companion"))
            : Text("ui.pets.companion", "Companion");
    }

    /// <summary>
    /// Clears the hidden timer and replays the chosen clip from its start; BoredEnter is started
    /// with a second argument of 2, every other clip with 0.
    /// </summary>
    void Restart()
    {
        hidden = 0;
        if(pixel != null)
            pixel.Play(clip,
                clip == PixelPetAnimation.State.BoredEnter ? 2 : 0);
    }

    /// <summary>
    /// d must be 0 to 3, matching the fallback names.
    /// </summary>
    string DirectionName(int d)
    {
        string[] names = {"Down", "Right", "Left", "Up"};
        return Text("ui.pets.direction." + d, names[d]);
    }

    /// <summary>
    /// Walk is always allowed. Idle needs a frame-based animation, and the other clips also need it
    /// to report rest clips.
    /// </summary>
    bool CanPreview(PixelPetAnimation.State state)
    {
        return state == PixelPetAnimation.State.Walk ||
            pixel != null && (state == PixelPetAnimation.State.Idle ||
            pixel.HasRestClips);
    }

    /// <summary>
    /// Drives one tick: background cycle and crossfade, auto-rotation, the clip advance, then the
    /// button states, labels, lights and frame layout.
    /// </summary>
    void Animate(float seconds)
    {
        bool motion = !reducedMotion;
        // At 13 seconds the cycle is 2, so biome is (2 + biomeStep) % 5. At 5.8 seconds the fade
        // is (5.8 - 5.6) / .4 = .5, and the next background is half visible.
        int cycle = motion ? Mathf.FloorToInt((seconds + .00001f) / BiomeSeconds) : 0;
        biome = (cycle + biomeStep) % Biomes.Length;
        float fade = motion ? (Mathf.Repeat(seconds + .00001f, BiomeSeconds) -
            (BiomeSeconds - BiomeFade)) / BiomeFade : 0;
        background.sprite = biomeSprites[biome];
        backgroundNext.sprite = biomeSprites[(biome + 1) % Biomes.Length];
        backgroundNext.style.opacity = Mathf.Clamp01(fade);
        if(motion && autoRotate)
            direction = new[] { 0, 1, 3, 2 }[Mathf.FloorToInt((seconds + .00001f) / 1.6f) % 4];
        float delta = float.IsNaN(clipTime) ? 0 : seconds - clipTime;
        clipTime = seconds;
        if(pixel != null)
        {
            // A clock that moved back restarts the clip, and reduced motion keeps a walking pet on
            // its first frame.
            if(delta < 0 || (!motion && clip == PixelPetAnimation.State.Walk))
            {
                Restart();
                delta = 0;
            }
            // Once a clip has finished, the pet stays hidden for one second and then plays Summon,
            // while the requested clip is left unchanged.
            if(pixel.Finished && (hidden += delta) >= 1)
            {
                hidden = 0;
                pixel.Play(PixelPetAnimation.State.Summon);
                delta = 0;
            }
            pixel.Advance(delta, clip == PixelPetAnimation.State.Walk, direction);
            art.visible = !pixel.Finished;
            Frame = pixel.Frame - pixel.Range.Start;
        }
        else
        {
            art.visible = true;
            // Sheets without a descriptor cycle four frames every .2 seconds; at .65 seconds Frame
            // is 3.
            Frame = motion ? Mathf.FloorToInt((seconds + .00001f) / .2f) % 4 : 0;
        }
        foreach(var pair in clips)
        {
            Visible(pair.Value, CanPreview(pair.Key));
            pair.Value.EnableInClassList("selected", pair.Key == clip);
            Chrome(pair.Value, pair.Key == clip);
        }
        UpdateDirectionControls();
        foreach(var pair in directions)
        {
            pair.Value.EnableInClassList("selected", pair.Key == direction);
            Chrome(pair.Value, pair.Key == direction);
        }
        Set("pets-direction", () => DirectionName(direction));
        Set("pets-rotation", () => autoRotate && !reducedMotion
            ? Text("ui.pets.rotate.on", "Auto rotate: On")
            : Text("ui.pets.rotate.off", "Auto rotate: Off"));
        stageLight.Time = buyLight.Time = reducedMotion ? 0 : seconds;
        stageLight.MarkDirtyRepaint();
        buyLight.MarkDirtyRepaint();
        DrawFrame();
    }

    void UpdateDirectionControls()
    {
        // The pad stays visible in compact mode even when not walking, because it then holds the
        // zoom buttons.
        bool walking = clip == PixelPetAnimation.State.Walk;
        VisualElement directionPad = Root.Q("pets-directions");
        Visible(directionPad, walking || compactPreview);
        directionPad.EnableInClassList("pets-directions-idle", !walking);
    }

    /// <summary>
    /// Does nothing until the art area has a size. The backgrounds are scaled to a whole multiple
    /// of 384x288 physical pixels, at least 1. In an 800x600 area at panel scale 1, that multiple
    /// is 2, giving 768x576 centered with a 16 and 12 offset.
    /// </summary>
    void DrawFrame()
    {
        Rect area = Root.Q("pets-art").contentRect;
        if(!(area.width > 0 && area.height > 0))
            return;
        float scale = Mathf.Max(1, Mathf.FloorToInt(Mathf.Min(
            area.width * panelScale / 384f, area.height * panelScale / 288f))) / panelScale;
        float width = 384 * scale * previewScale;
        float height = 288 * scale * previewScale;
        foreach(Image layer in new[] { background, backgroundNext })
        {
            VisualElement image = layer;
            image.style.width = width;
            image.style.height = height;
            image.style.left = (area.width - width) / 2;
            image.style.top = (area.height - height) / 2;
        }
        // With 16 or more frames, a sheet without a descriptor is read as four frames per
        // direction row (direction * 4 + Frame); otherwise the animation's frame or the thumbnail
        // is used.
        Sprite frame = frames != null && frames.Length >= 16
            ? pixel == null ? frames[direction * 4 + Frame] : frames[pixel.Frame]
            : art.sprite;
        if(frame == null)
            return;
        art.sprite = frame;
        Vector2 size = frameBounds.width > 0 ? frameBounds.size : frame.rect.size;
        // Fits the sprite bounds into half the area; animated pets are also capped at 1.5
        // background pixels per sprite pixel. With 32x32 bounds in 800x600, fit is 9.375, the cap
        // is 3, and the art is 96x96.
        float fit = Mathf.Min(area.width / size.x, area.height / size.y) / 2;
        float unit = (pixel != null ? Mathf.Min(1.5f * scale, fit) : fit) * previewScale;
        if(unit <= 0 || float.IsNaN(unit))
            return;
        float artWidth = frame.rect.width * unit;
        float artHeight = frame.rect.height * unit;
        art.style.width = artWidth;
        art.style.height = artHeight;
        art.style.left = (area.width - artWidth) / 2;
        art.style.top = (area.height - artHeight) / 2;
    }

    void ChangePreviewScale(float step)
    {
        SetPreviewScale(previewScale + step);
    }

    /// <summary>
    /// Clamped to 1..2, so 2.25 becomes 2; the zoom buttons and label are then updated.
    /// </summary>
    public void SetPreviewScale(float value)
    {
        previewScale = Mathf.Clamp(value, 1f, MaximumPreviewScale);
        RefreshPreviewScale();
        DrawFrame();
    }

    void RefreshPreviewScale()
    {
        zoomOut.SetEnabled(previewScale > 1f);
        zoomIn.SetEnabled(previewScale < MaximumPreviewScale);
        // The label uses the invariant culture, so 1.25 always shows as "1.25x".
        Root.Q<Label>("pets-scale").text = previewScale.ToString("0.##", CultureInfo.InvariantCulture) + "x";
    }

    /// <summary>
    /// Stores the message for later re-renders. Hiding moves focus back to buy only if the overlay
    /// was showing. Showing fills the dialog, clears errors, re-enables confirm and focuses cancel.
    /// </summary>
    public void ShowConfirmation(bool show, string message)
    {
        confirmationText = () => message;
        var wasConfirmation = confirmation;
        confirmation = show;
        Visible(Root.Q("pets-overlay"), show);
        if(!show)
        {
            if(wasConfirmation)
                Root.Q<Button>("pets-buy").Focus();
            return;
        }
        Set("pets-dialog-title", () => Text("ui.pets.buy", "Buy companion"));
        if(selected != null)
        {
            Set("pets-confirm-name", () => Name(selected));
            Art(Root.Q("pets-confirm-art"), Thumbnail(selected));
        }
        Set("pets-confirm-price", () => price.ToString("N0"));
        RenderCurrencyText(Root.Q("pets-confirm-copy"), message);
        SetError("");
        SetPending(false);
        Root.Q<Button>("pets-cancel").Focus();
    }

    Func<string> confirmationText;

    /// <summary>
    /// Replaces the text resolver; it re-renders at once only while the overlay is showing.
    /// </summary>
    public void SetConfirmationText(Func<string> resolve)
    {
        confirmationText = resolve;
        if(confirmation)
            RenderCurrencyText(Root.Q("pets-confirm-copy"), resolve());
    }

    /// <summary>
    /// Handed to CollectionText.Initialize in the constructor; re-renders the confirmation text
    /// through the stored resolver while the overlay is up.
    /// </summary>
    void RefreshLocalizedControls()
    {
        if(confirmation && confirmationText != null)
            RenderCurrencyText(Root.Q("pets-confirm-copy"), confirmationText());
    }

    /// <summary>
    /// While waiting, confirm is disabled, so the Tab handler keeps focus on cancel.
    /// </summary>
    public void SetPending(bool waiting)
    {
        Root.Q<Button>("pets-confirm").SetEnabled(!waiting);
        CollectionText.Set(Root.Q<Button>("pets-confirm"), () => waiting
            ? Text("ui.collections.please.wait", "Please wait")
            : Text("ui.pets.buy", "Buy companion"));
    }

    /// <summary>
    /// An empty or null message hides the error element.
    /// </summary>
    public void SetError(string message)
    {
        RenderCurrencyText(Root.Q("pets-error"), message);
        Visible(Root.Q("pets-error"), !string.IsNullOrEmpty(message));
    }

    /// <summary>
    /// Without any gem mention, the whole message becomes one label. Otherwise the text is split
    /// into word labels and gem chips: "Buy for 250 gems now" gives "Buy", "for", a chip with "250"
    /// and the gem icon, then "now". A mention without a number gets a chip with only the icon.
    /// </summary>
    void RenderCurrencyText(VisualElement target, string message)
    {
        CollectionText.Unbind(target);
        target.Clear();
        message = message ?? "";
        var matches = GemMention.Matches(message);
        if(matches.Count == 0)
        {
            target.Add(Label(() => message, "pets-copy-text"));
            return;
        }
        int offset = 0;
        foreach(Match match in matches)
        {
            AddWords(target, message.Substring(offset, match.Index - offset));
            VisualElement amount = Box("pets-currency-amount");
            if(match.Groups["amount"].Success)
                amount.Add(Label(() => match.Groups["amount"].Value, "pets-copy-value"));
            VisualElement gem = Box("pets-inline-icon");
            gem.AddToClassList("pets-copy-gem");
            Art(gem, resources.getSpriteFromAllAtlas("7701"));
            amount.Add(gem);
            target.Add(amount);
            offset = match.Index + match.Length;
        }
        AddWords(target, message.Substring(offset));
    }

    /// <summary>
    /// Each run of non-whitespace becomes its own label, and the whitespace is dropped.
    /// </summary>
    static void AddWords(VisualElement target, string text)
    {
        foreach(Match word in Regex.Matches(text, "\\S+"))
            target.Add(Label(() => word.Value, "pets-copy-word"));
    }

    /// <summary>
    /// Stops the tick, releases any held sheet, and disposes the text bindings under the root.
    /// </summary>
    public void Dispose()
    {
        animation.Pause();
        ReleasePreview();
        CollectionText.Dispose(Root);
    }

    /// <summary>
    /// Decorative light painted with Painter2D. Animate sets Time and marks it for repaint on each
    /// tick.
    /// </summary>
    sealed class PetLight : VisualElement
    {
        readonly Color color;
        readonly int index;
        public float Time;
        public PetLight(Color tint, int variant)
        {
            color = tint;
            index = variant;
            pickingMode = PickingMode.Ignore;
            AddToClassList("pets-light");
            generateVisualContent += Draw;
        }
        /// <summary>
        /// Draws an ellipse from four cubic Bezier quarters, using .5522848 of each radius as the
        /// usual control-point factor for a round curve.
        /// </summary>
        static void Ellipse(Painter2D p, float x, float y, float rx, float ry)
        {
            p.BeginPath();
            p.MoveTo(new Vector2(x + rx, y));
            p.BezierCurveTo(new Vector2(x + rx, y + ry * .5522848f),
                new Vector2(x + rx * .5522848f, y + ry), new Vector2(x, y + ry));
            p.BezierCurveTo(new Vector2(x - rx * .5522848f, y + ry), new Vector2(x - rx, y + ry * .5522848f), new Vector2(x - rx, y));
            p.BezierCurveTo(new Vector2(x - rx, y - ry * .5522848f), new Vector2(x - rx * .5522848f, y - ry), new Vector2(x, y - ry));
            p.BezierCurveTo(new Vector2(x + rx * .5522848f, y - ry), new Vector2(x + rx, y - ry * .5522848f), new Vector2(x + rx, y));
            p.ClosePath();
        }
        void Draw(MeshGenerationContext ctx)
        {
            float width = contentRect.width, height = contentRect.height;
            if(width <= 0 || height <= 0)
                return;
            Painter2D p = ctx.painter2D;
            // Variant 2 stacks 12 shrinking, faint ellipses so the glow is brightest at its
            // center, then draws a 5-unit-tall shadow with an outline near the stage floor.
            if(index == 2)
            {
                for(int i = 12; i > 0; i--)
                {
                    float scale = i / 12f;
                    p.fillColor = new Color(.45f, .72f, .84f, .013f);
                    Ellipse(p, width * .32f, height * .53f, width * .27f * scale, height * .4f * scale);
                    p.Fill();
                }
                p.fillColor = new Color(.24f, .44f, .57f, .15f);
                Ellipse(p, width * .3f, Mathf.Min(height - 35f, height * .5f + 35f), width * .19f, 5f);
                p.Fill();
                p.strokeColor = new Color(.4f, .59f, .69f, .3f);
                p.lineWidth = .5f;
                p.Stroke();
            }
            // Alpha is .115 for variant 2 and .15 for variant 3. The phase repeats every 6 units
            // of Time, offset per variant, and moves the band from left of the element to twice
            // its width.
            float alpha = .045f + index * .035f;
            float phase = Mathf.Repeat(Time / 6f + index * .09f, 1f);
            float left = Mathf.Lerp(-width - height * .45f, width * 2f, phase);
            for(int i = 0; i < 32; i++)
            {
                float x, stripeWidth;
                Color stripe;
                // The first 24 shapes are tinted stripes whose alpha peaks at the middle and fades
                // to the edges; stripe 0 gets about .04 of alpha. The last 8 are narrow white
                // sparks.
                if(i < 24)
                {
                    x = left + (i - 12) * width / 24f;
                    stripeWidth = width / 24f + .5f;
                    stripe = Color.Lerp(color,
                        Color.HSVToRGB(Mathf.Repeat(i / 24f + phase * .2f, 1), .45f, 1), .65f);
                    stripe.a = alpha * (1 - Mathf.Abs(i - 11.5f) / 12f);
                }
                else
                {
                    int spark = i - 24;
                    x = left + (spark - 4) * 3;
                    stripeWidth = 3;
                    stripe = new Color(1, 1, 1, alpha * (1 - Mathf.Abs(spark - 3.5f) / 4));
                }
                p.fillColor = stripe;
                // Each shape is a parallelogram slanted left by .45 of the height from top to
                // bottom.
                p.BeginPath();
                p.MoveTo(new Vector2(x, 0));
                p.LineTo(new Vector2(x + stripeWidth, 0));
                p.LineTo(new Vector2(x + stripeWidth - height * .45f, height));
                p.LineTo(new Vector2(x - height * .45f, height));
                p.ClosePath();
                p.Fill();
            }
        }
    }
}
