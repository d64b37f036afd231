/*
 * Runs a UI Toolkit potion infusion panel as one shared instance that static entry points reach
 * through Resolve, to open it, show a recipe, report scroll progress and pass back attempt
 * results. Bind wires the document's elements lazily, adds a coming-soon view and subscribes to
 * feature changes. RefreshFeatureContent then shows either the recipe content or that view, and
 * creates the book and drawer views once the panel is shown. While shown, LateUpdate re-places the
 * window, throttles drawer refreshes and handles Escape. Changes that arrive while hidden set
 * changedWhileHidden, so the next open rebuilds instead of reusing. Submit turns the drawer's
 * selection into one of two network commands, chosen by feature flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assets.SimpleLocalization;
using Mirror;
using UnityEngine;
using UnityEngine.UIElements;

public class PotionInfusionPanelController : MonoBehaviour
{
    [SerializeField] private UIDocument uiDocument;

    /// <summary>
    /// Shared by every static entry point: set in Awake and OnEnable, found by search in Resolve
    /// when null, and cleared in OnDestroy only if it still points at this object.
    /// </summary>
    private static PotionInfusionPanelController _instance;

    private VisualElement root, overlay, window, recipeContent;
    private ComingSoonView comingSoon;
    private Button close;
    /// <summary>
    /// An attempt result that arrives while neither feature flag is on is held here, together with
    /// the player at that moment, until RefreshFeatureContent next finds the feature enabled.
    /// </summary>
    private bool featureSubscribed, hasDeferredResult;
    private Func<string> deferredResult;
    private PlayerGeneral deferredPlayer;
    private LocalizedVisualTree _localization;
    private PotionInfusionBookView book;
    private PotionInfusionDrawerView drawer;
    private bool shown;
    /// <summary>
    /// Starts true so the first OpenPanel takes the full RefreshFeatureContent path rather than the
    /// reuse path.
    /// </summary>
    private bool changedWhileHidden = true;
    /// <summary>
    /// Unscaled time before which LateUpdate skips drawer refreshes.
    /// </summary>
    private float nextRefresh;
    /// <summary>
    /// The placement fields record the last layout; Place skips relayout while placementValid is
    /// set and window, settings, pixel size, safe area and scale all match.
    /// </summary>
    private bool placementValid;
    private VisualElement placedWindow;
    private PanelSettings placedSettings;
    private Vector2 placedPixels;
    private Rect placedSafe;
    private float placedScale;
    /// <summary>
    /// When set, its text replaces the known-recipes count label in Refresh; HidePanel clears it.
    /// </summary>
    private Func<string> notice;
    /// <summary>
    /// Set on the first OpenPanel after a ReleaseShell; it makes HidePanel hide through KeptWindow
    /// rather than by setting display to none.
    /// </summary>
    private bool kept;
    private PlayerGeneral shownPlayer;
    /// <summary>
    /// attemptId is reused while the same request key is submitted again before a result arrives,
    /// and is cleared when any result comes back.
    /// </summary>
    private string attemptId, attemptKey;
    public static bool IsBuilt
    {
        get
        {
            // True only if the panel has been opened since the last ReleaseShell, is now hidden,
            // and its overlay is still attached to a panel.
            return _instance != null && _instance.kept && !_instance.shown
                && _instance.overlay != null && _instance.overlay.panel != null;
        }
    }

    private void Awake()
    {
        _instance = this;
        Bind();
        // Because shown is still false here, HidePanel only hides the overlay and does not
        // unregister a UI window or stop extracts.
        HidePanel();
    }

    private void OnEnable()
    {
        _instance = this;
        Bind();
    }

    private void OnDisable()
    {
        // OnEnable's Bind subscribes again, since SubscribeFeature runs on both its fast path and
        // its rebuild path.
        HidePanel();
        UnsubscribeFeature();
    }

    private void OnDestroy()
    {
        ReleaseShell();
        if (_instance == this)
        {
            _instance = null;
        }
    }

    private void LateUpdate()
    {
        if (!shown)
        {
            return;
        }

        // Runs every frame but returns early when the cached placement still matches.
        Place();
        if (FeatureAvailable() && drawer != null && Time.unscaledTime >= nextRefresh)
        {
            // At most four drawer refreshes per second, measured in unscaled time so pausing does
            // not stop them.
            nextRefresh = Time.unscaledTime + 0.25f;
            drawer.Refresh();
        }

        // The first Escape only closes an open drawer overlay; a later one hides the panel, and
        // both need MenuEscape to grant the window layer.
        if (Input.GetKeyDown(KeyCode.Escape) && MenuEscape.TryTakeEscape(this, EscapeLayer.Window))
        {
            if (drawer != null && drawer.HasOverlay)
            {
                drawer.DismissOverlay();
                return;
            }

            HidePanel();
        }
    }

    public static void ShowInfusionPanel()
    {
        // With crafting_stations_v1 on, this panel never opens; RefreshFeatureContent also hides
        // it if it is already shown.
        if (StationsOwned())
        {
            return;
        }

        Resolve()?.OpenPanel();
    }

    /// <summary>
    /// Can create the drawer before the panel has ever been shown; placedScale is then 0, and
    /// RefreshFeatureContent later keeps this same drawer because it only creates one when null.
    /// </summary>
    public static PotionInfusionDrawerView StationLogic()
    {
        PotionInfusionPanelController s = Resolve();
        if (s == null || !s.Bind() || !FeatureAvailable())
        {
            return null;
        }

        if (s.drawer == null)
        {
            s.drawer = new PotionInfusionDrawerView(
                s.root.Q("infuse-drawer"), Owner, s.Submit, s.placedScale);
        }
        return s.drawer;
    }

    public static void StationInfuse()
    {
        Resolve()?.Submit();
    }

    private static bool StationsOwned()
    {
        ObjectHelper helper = Owner();
        return helper != null && helper.PlayerGeneral?.FeatureOn("crafting_stations_v1") == true;
    }

    public static void ShowRecipe(int recipeId)
    {
        Resolve()?.OpenRecipe(recipeId, false);
    }

    public static void ScrollLearned(int recipeId, int part, bool complete)
    {
        PotionInfusionPanelController s = Resolve();
        if (s == null || !FeatureAvailable())
        {
            return;
        }

        PotionInfusionRecipe recipe = PotionInfusionRecipeDatabase.GetRecipeById(recipeId);
        if (recipe == null)
        {
            return;
        }

        // The lambda builds its text each time it is read, and the same lambda feeds both the
        // count label and the notification; for example part 2 of a tier whose PartCount is 3
        // gives "Part 2 of 3 added".
        s.notice = () => complete
            ? PotionInfusionPresentation.Text("book.recipelearned", "Recipe learned")
            : PotionInfusionPresentation.Format("book.partadded", "Part {0} of {1} added",
                part, PotionInfusionScrolls.PartCount(recipe.tier));
        s.OpenRecipe(recipeId, true);
        Owner()?.NotificationHandler?.UpdateLocalizedInfo(s.notice);
    }

    public static void RefreshKnowledge()
    {
        if (_instance == null)
        {
            return;
        }

        // While hidden, only mark the change so the next OpenPanel does a full rebuild instead of
        // the reuse path.
        if (!_instance.shown)
        {
            _instance.changedWhileHidden = true;
            return;
        }

        if (FeatureAvailable())
        {
            _instance.Refresh();
        }
    }

    public static void DisableFeature()
    {
        if (_instance == null)
        {
            return;
        }

        _instance.RefreshFeatureContent();
    }

    public static string AlchemyLevelText()
    {
        // Without a drawer recipe there is no tier to describe, so a generic message is returned.
        if (_instance?.drawer?.Recipe == null)
        {
            return PotionInfusionPresentation.Text("alchemy.needlevel", "Your Alchemy level is too low for this tier.");
        }

        return _instance.drawer.AlchemyLevelText();
    }

    public static void ForwardInfusionAttemptResult(bool success, Func<string> message)
    {
        Resolve()?.OnInfusionAttemptResult(success, message);
    }

    public void OnInfusionAttemptResult(bool success, Func<string> message)
    {
        // Cleared first so the next Submit gets a fresh id even if its request key is unchanged.
        attemptId = null;
        if (!FeatureAvailable())
        {
            hasDeferredResult = true;
            deferredResult = message;
            // Only the deferred result for the same owner player is later applied in
            // RefreshFeatureContent.
            deferredPlayer = Owner()?.PlayerGeneral;
            return;
        }

        drawer?.Complete(message);
        if (shown)
        {
            Refresh();
            return;
        }

        changedWhileHidden = true;
    }

    public void HidePanel()
    {
        notice = null;
        drawer?.DismissPicker();
        drawer?.DismissTip();
        if (overlay != null)
        {
            if (kept)
            {
                KeptWindow.Hide(overlay);
            }
            else
            {
                overlay.style.display = DisplayStyle.None;
            }
        }

        // Guarded by shown so each unregister pairs with the RegisterUIWindow in OpenPanel.
        if (shown && EventSystemManager.Instance != null)
        {
            EventSystemManager.Instance.UnregisterUIWindow();
        }
        // Extracts are stopped on close only when the rule constant disallows them continuing and
        // alchemy_v1 is on.
        if (shown && !AlchemyRules.EXTRACTS_CONTINUE_AFTER_CLOSE && Owner()?.PlayerGeneral?.FeatureOn("alchemy_v1") == true)
        {
            Owner().PlayerGeneral.CmdStopExtracts();
        }
        shown = false;
    }

    private void OpenPanel()
    {
        if (StationsOwned())
        {
            return;
        }

        if (!Bind())
        {
            return;
        }

        PlayerGeneral owner = Owner()?.PlayerGeneral;
        // Reuse needs a hidden, already opened panel with no changes recorded since, both views
        // present, the feature on and the same owner; otherwise RefreshFeatureContent rebuilds.
        bool reused = !shown && kept && !changedWhileHidden && book != null
            && drawer != null && FeatureAvailable() && shownPlayer == owner;
        overlay.style.display = DisplayStyle.Flex;
        KeptWindow.Show(overlay);
        kept = true;
        shownPlayer = owner;
        if (!shown)
        {
            drawer?.ClearMessage();
        }
        if (!shown && EventSystemManager.Instance != null)
        {
            EventSystemManager.Instance.RegisterUIWindow();
        }

        if (!shown)
        {
            // Each fresh open forces Place to lay the window out again, even when nothing it
            // compares has changed.
            placementValid = false;
        }
        shown = true;
        Place();
        if (reused)
        {
            // The reuse path skips rebuilding the book and only refreshes the label, selection and
            // drawer.
            Refresh(false);
        }
        else
        {
            changedWhileHidden = false;
            RefreshFeatureContent();
        }
    }

    private void OpenRecipe(int recipeId, bool learned)
    {
        if (!FeatureAvailable())
        {
            return;
        }

        OpenPanel();
        if (!shown || drawer == null)
        {
            return;
        }

        // While an attempt is pending, the drawer selection is left unchanged, so the panel opens
        // but does not jump to the recipe.
        if (drawer.Pending)
        {
            return;
        }

        PotionInfusionRecipe recipe = PotionInfusionRecipeDatabase.GetRecipeById(recipeId);
        if (recipe == null)
        {
            return;
        }
        book.OpenAt(recipeId, learned);
        drawer.Select(recipe);
    }

    private void Choose(PotionInfusionRecipe recipe)
    {
        if (!FeatureAvailable() || drawer == null || drawer.Pending)
        {
            return;
        }

        drawer.Select(recipe);
        book.Select(recipe.ID);
    }

    private void Submit()
    {
        int potion;
        int[] addedReagentIds, addedPectinAmounts;
        // Needs potion_infusion_v1 even when alchemy_v1 is on.
        if (!InfusionOn() || drawer == null)
        {
            return;
        }

        PlayerGeneral player = Owner()?.PlayerGeneral;
        if (player == null || !drawer.TryBuild(out potion, out addedReagentIds, out addedPectinAmounts,
            out int power))
        {
            return;
        }

        Inventory inventory = Owner()?.Inventory;
        // Looks in the equipped list first, then the inventory list, matching by unique id.
        InventoryItem potionItem = inventory?.EquippedList?.Find(
            i => i != null && i.itemUniqueID == potion) ?? inventory?.InventoryList?.Find(
            i => i != null && i.itemUniqueID == potion);
        // Under alchemy_v1 the potion must be found in one of those lists, since its metadata
        // supplies the infusion version.
        if (potionItem == null && player.FeatureOn("alchemy_v1"))
        {
            return;
        }

        drawer.BeginRequest();
        if (!player.FeatureOn("alchemy_v1"))
        {
            player.CmdPotionInfusionAttempt(potion, addedReagentIds, addedPectinAmounts, power);
            return;
        }

        // For example potion 17, reagents [3,5] and pectin [1,0] give "17|3,5|1,0"; resubmitting
        // the same key reuses attemptId.
        string key = potion + "|" + string.Join(",", addedReagentIds) + "|"
            + string.Join(",", addedPectinAmounts);
        if (attemptId == null || attemptKey != key)
        {
            attemptId = Guid.NewGuid().ToString("N");
            attemptKey = key;
        }
        player.CmdAlchemyInfusionAttempt(potion, addedReagentIds, addedPectinAmounts, attemptId,
            AlchemyRules.GoldCost(drawer.Recipe, true), AlchemyRules.InfusionVersion(potionItem?.meta_data));
    }

    private bool Bind()
    {
        if (uiDocument == null)
        {
            uiDocument = GetComponent<UIDocument>();
        }

        // Returns false until the document and its root exist, so callers can retry later.
        if (uiDocument == null || uiDocument.rootVisualElement == null)
        {
            return false;
        }
        // Fast path: the same root and an existing coming-soon view mean the wiring is still in
        // place.
        if (root == uiDocument.rootVisualElement && comingSoon != null)
        {
            SubscribeFeature();
            return true;
        }

        // A new root means the old callbacks, views and placement belong to stale elements, so
        // they are released first.
        ReleaseShell();
        SubscribeFeature();
        root = uiDocument.rootVisualElement;
        root.pickingMode = PickingMode.Ignore;
        overlay = root.Q("potion-infusion-overlay");
        window = root.Q("potion-infusion-panel");
        if (overlay == null || window == null)
        {
            return false;
        }

        // Hiding this parent container hides all recipe content when the feature is off.
        recipeContent = root.Q("infuse-drawer").parent;
        MenuTextStyles.Attach(root);
        comingSoon = new ComingSoonView("potion_infusion_v1", () => Owner()?.PlayerGeneral?.enabledFeatures, "alchemy_v1");
        window.Add(comingSoon);
        VisualElement header = root.Q("infusion-header");
        close = root.Q<Button>("btn-close");
        close.clicked += HidePanel;
        // Registered for the trickle-down phase so a press outside the picker can close it and
        // stop the event before child elements handle it.
        overlay.RegisterCallback<PointerDownEvent>(OnPickerPointerDown, TrickleDown.TrickleDown);
        InventoryPresentation.BindFlowClose(close, header, 52f);
        _localization = new LocalizedVisualTree(root, RefreshText);
        _localization.Bind(root.Q<Label>("title"), "ui.infusion.potion.infusion", "Potion Infusion");
        RefreshFeatureContent();
        RefreshText();
        return true;
    }

    private void OnPickerPointerDown(PointerDownEvent evt)
    {
        // Only left-button presses count, and presses on the close button are ignored so it still
        // works normally.
        if (!shown || evt.button != 0 || !(evt.target is VisualElement target)
            || target == close || close.Contains(target))
        {
            return;
        }

        if (drawer?.DismissPickerOutside(target) == true)
        {
            evt.StopPropagation();
        }
    }

    private void SubscribeFeature()
    {
        // Bind calls this on every fast path, so the flag prevents adding the handler twice.
        if (featureSubscribed)
        {
            return;
        }

        FeatureStateReader.Changed += RefreshFeatureContent;
        featureSubscribed = true;
    }

    private void UnsubscribeFeature()
    {
        if (featureSubscribed)
        {
            FeatureStateReader.Changed -= RefreshFeatureContent;
        }
        featureSubscribed = false;
    }

    private void ReleaseShell()
    {
        placementValid = false;
        placedWindow = null;
        placedSettings = null;
        kept = false;
        changedWhileHidden = true;
        shownPlayer = null;
        UnsubscribeFeature();
        _localization?.Dispose();
        _localization = null;
        comingSoon?.Dispose();
        comingSoon?.RemoveFromHierarchy();
        comingSoon = null;
        if (close != null)
        {
            close.clicked -= HidePanel;
        }
        overlay?.UnregisterCallback<PointerDownEvent>(OnPickerPointerDown, TrickleDown.TrickleDown);
        drawer?.StopExtractWatch();
        // Both views are dropped so they are created again against the next root.
        book = null;
        drawer = null;
    }

    private void RefreshFeatureContent()
    {
        if (comingSoon == null)
        {
            return;
        }
        bool enabled = FeatureAvailable();
        // Hides an open panel once crafting_stations_v1 turns on, matching the refusal in
        // OpenPanel.
        if (StationsOwned() && shown)
        {
            HidePanel();
        }
        comingSoon.Refresh();
        recipeContent.style.display = enabled ? DisplayStyle.Flex : DisplayStyle.None;
        root.Q("progress-total-label").style.display = enabled
            ? DisplayStyle.Flex : DisplayStyle.None;
        if (!enabled)
        {
            drawer?.DismissPicker();
            drawer?.DismissTip();
            return;
        }
        // A result deferred while the feature was off is applied once, and only to the same
        // player.
        if (hasDeferredResult)
        {
            Func<string> result = deferredResult;
            PlayerGeneral player = deferredPlayer;
            hasDeferredResult = false;
            deferredResult = null;
            deferredPlayer = null;
            if (player == Owner()?.PlayerGeneral)
            {
                drawer?.Complete(result);
            }
        }

        // Views are only created while shown, so a hidden panel just records the change.
        if (!shown)
        {
            changedWhileHidden = true;
            return;
        }

        if (book == null)
        {
            book = new PotionInfusionBookView(root.Q("recipe-book"), Choose);
            // A scale of 0 means Place has not run yet, so the book keeps its own default.
            if (placedScale > 0f)
            {
                book.SetPanelScale(placedScale);
            }
        }
        if (drawer == null)
        {
            drawer = new PotionInfusionDrawerView(root.Q("infuse-drawer"), Owner, Submit, placedScale);
        }
        RefreshText();
    }

    /// <summary>
    /// Also run by LocalizedVisualTree when text needs updating; it rebuilds the book and drawer in
    /// full.
    /// </summary>
    private void RefreshText()
    {
        if (root == null)
        {
            return;
        }

        root.Q<Button>("btn-close").tooltip = PotionInfusionPresentation.Text("close", "Close");
        comingSoon?.Refresh();
        if (!FeatureAvailable() || book == null || drawer == null)
        {
            return;
        }

        book.Refresh(Owner()?.PlayerGeneral?.potionInfusionData);
        drawer.Build();
        Refresh();
    }

    private void Refresh(bool rebuildBook = true)
    {
        if (!FeatureAvailable() || book == null || drawer == null)
        {
            return;
        }

        PotionInfusionData knowledge = Owner()?.PlayerGeneral?.potionInfusionData;
        if (rebuildBook)
        {
            book.Refresh(knowledge);
        }
        // For example, 4 discovered recipes out of 12 give "Known 4/12" unless a notice is set.
        root.Q<Label>("progress-total-label").text = notice != null ? notice.Invoke() :
            PotionInfusionPresentation.Format("book.known", "Known {0}/{1}",
                knowledge?.discoveredRecipeIDs?.Count ?? 0, PotionInfusionRecipeDatabase.GetAllRecipes().Count);
        // With nothing selected, it picks the first known recipe, or the first recipe overall if
        // none is known.
        if (drawer.Recipe == null && !drawer.Pending)
        {
            List<PotionInfusionRecipe> all = PotionInfusionRecipeDatabase.GetAllRecipes();
            PotionInfusionRecipe first = all.FirstOrDefault(
                r => PotionInfusionPresentation.Known(knowledge, r)) ?? all.FirstOrDefault();
            if (first != null)
            {
                drawer.Select(first);
                book.Select(first.ID);
            }
        }
        drawer.Refresh();
    }

    private void Place()
    {
        PanelSettings settings = uiDocument.panelSettings;
        if (settings == null || window == null)
        {
            return;
        }

        // The pixel size comes from the target texture when the panel renders into one, otherwise
        // from the screen; with a texture the whole texture counts as the safe area.
        float scale = UiScale.ConfigureMenu(settings, 0f);
        RenderTexture target = settings.targetTexture;
        Vector2 pixels = target == null
            ? new Vector2(Screen.width, Screen.height)
            : new Vector2(target.width, target.height);
        Rect safe = target == null ? Screen.safeArea : new Rect(Vector2.zero, pixels);
        if (placementValid && placedWindow == window && placedSettings == settings
            && placedPixels.Equals(pixels) && placedSafe.Equals(safe)
            && placedScale == scale)
        {
            return;
        }

        PlayerGeneral player = Owner()?.PlayerGeneral;
        if (player?.FeatureOn("world_craft_feedback_v1") == true
            && player.FeatureOn("alchemy_v1"))
        {
            // This path works in scaled UI units: at scale 2 a 1920×1080 safe area at the origin
            // becomes 960×540.
            Rect safeUi = new Rect(
                safe.position / scale,
                safe.size / scale);
            PanelWindowSizing.PlaceCraftWindow(window, safeUi, pixels / scale, 780f);
        }
        else
        {
            PanelWindowSizing.PlacePixels(window, safe, pixels, scale);
        }
        // Below scale 0.8 the compact class is applied, so 0.75 is compact and 0.8 is not.
        window.EnableInClassList("infusion-compact-window", scale < 0.8f);
        // The views only hear about the scale when it changes.
        if (placedScale != scale)
        {
            drawer?.SetPanelScale(scale);
            book?.SetPanelScale(scale);
        }
        placedWindow = window;
        placedSettings = settings;
        placedPixels = pixels;
        placedSafe = safe;
        placedScale = scale;
        placementValid = true;
    }

    private static bool FeatureAvailable()
    {
        // True when either potion_infusion_v1 or alchemy_v1 is on for the current owner.
        return InfusionOn() ||
            Owner()?.PlayerGeneral?.FeatureOn("alchemy_v1") == true;
    }

    private static bool InfusionOn()
    {
        return Owner()?.PlayerGeneral?.FeatureOn(
            "potion_infusion_v1") == true;
    }

    private static ObjectHelper Owner()
    {
        // Falls back to searching the scene when no current ObjectHelper is set, and may still
        // return null.
        return ObjectHelper.Current != null
            ? ObjectHelper.Current
            : FindFirstObjectByType<ObjectHelper>();
    }

    private static PotionInfusionPanelController Resolve()
    {
        if (_instance == null)
        {
            _instance = FindFirstObjectByType<PotionInfusionPanelController>();
        }
        return _instance;
    }
}
