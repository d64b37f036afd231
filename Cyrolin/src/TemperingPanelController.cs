/*
 * Drives a UI Toolkit panel where the local player spends temper essence to raise one modifier
 * tier on an eligible equippable item. Static entry points (OpenFromLiveInventory,
 * TryOpenFromTemperingNpc, ForwardTemperAttemptResult) reach the single live controller through
 * _instance, which Awake sets. Setup binds the tree, sorts the payload's equipped and inventory
 * items into eligible and ineligible rail entries, renders the rail and selects one entry;
 * SelectItem then fills the header, modifier rows, cost hint and call-to-action state. The CTA
 * sends CmdTemperItem and marks a request in flight until OnTemperAttemptResult arrives or a
 * ten-second coroutine clears it. HoldTempering checks the tempering_v1 feature flag on open and
 * before each attempt, and hides the panel when the feature is off.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Assets.SimpleLocalization;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.EventSystems;

// Tempering UI controller. Reads the live Inventory snapshot, builds a
// rail of temper-eligible items (useAs in the equippable slot set, at least
// one modifier, item level at or above the floor), and renders the selected
// item's modifier tiers, cost and warnings.
public class TemperingPanelController : MonoBehaviour
{
    private const string SCRIPT_NAME = "TemperingPanelController";
    /// <summary>
    /// Base PlayerPrefs key for the one-time consent modal; ResolveConsentPrefKey appends the local
    /// player's nickname when one is known, so each account on a device keeps its own seen flag.
    /// </summary>
    private const string CONSENT_SEEN_PREF_KEY = "temper_consent_seen";
    /// <summary>
    /// Rows below this index show the item's regular mods; rows from here up to
    /// TOTAL_MOD_SLOT_COUNT show elemental mods, offset by this count into the elemental id array.
    /// </summary>
    private const int NORMAL_MOD_SLOT_COUNT = 3;
    /// <summary>
    /// Length of every per-row binding array and of a default token's tiers array; server slot
    /// indices are range-checked against it before they index either.
    /// </summary>
    private const int TOTAL_MOD_SLOT_COUNT = 6;
    /// <summary>
    /// Essence spent per attempt, used for the cost label, for the haveEssence check in
    /// RefreshActionState, and as the local decrement when the server returns no remaining count.
    /// </summary>
    private const int TEMPER_COST_QTY = 1;
    /// <summary>
    /// How long a request may stay in flight before SpinnerSafetyRoutine clears the flag, refreshes
    /// the CTA and shows a timeout toast.
    /// </summary>
    private const float SPINNER_SAFETY_SECONDS = 10f;
    /// <summary>
    /// Flash and pulse durations are milliseconds, cast to long for schedule.ExecuteLater when the
    /// temporary classes are removed.
    /// </summary>
    private const float FLASH_DURATION_MS = 1100f;
    private const float PIP_PULSE_DURATION_MS = 360f;
    /// <summary>
    /// Each search keystroke restarts this delay, so the rail rebuilds once after typing pauses
    /// rather than on every character.
    /// </summary>
    private const int SEARCH_DEBOUNCE_MS = 200;
    /// <summary>
    /// Eligibility floor on the item data's level: an item with mods at level 89 goes to the
    /// ineligible list with BelowLevelFloor, at level 90 it qualifies.
    /// </summary>
    private const int MIN_TEMPERABLE_ITEM_LEVEL = 90;

    /// <summary>
    /// The one live controller, set in Awake; the static open, toast and result methods go through
    /// it and log a warning or fall back when it is null.
    /// </summary>
    private static TemperingPanelController _instance;

    /// <summary>
    /// Falls back to GetComponent in Awake and TryBindUiElements when left empty in the inspector.
    /// </summary>
    [SerializeField]
    private UIDocument uiDocument;

    private VisualElement _root;
    /// <summary>
    /// True only after TryBindUiElements found every required element; Setup and
    /// OnTemperAttemptResult stop early while false, and OnDisable clears it so the next enable
    /// binds again.
    /// </summary>
    private bool _uiBindingsAreValid;
    /// <summary>
    /// Guards RegisterEvents and UnregisterEvents so no handler is added twice, which would make
    /// one click fire twice.
    /// </summary>
    private bool _eventsRegistered;

    private Label _title;
    private VisualElement _headerEssenceIcon;
    private Label _headerEssenceQty;
    private VisualElement _headerEssenceTap;
    private Button _closeButton;

    private VisualElement _essenceTooltipModal;
    private VisualElement _essenceTooltipBackdrop;
    private VisualElement _essenceTooltipContent;
    private Label _essenceTooltipTitle;
    private Label _essenceTooltipDesc;

    private VisualElement _emptyCard;
    private Label _emptyTitle;
    private Label _emptyHint;

    private VisualElement _contentRow;
    private VisualElement _railEquippedSection;
    private VisualElement _railListEquipped;
    private Label _railHeaderEquipped;
    private VisualElement _railInventorySection;
    private VisualElement _railListInventory;
    private Label _railHeaderInventory;
    private VisualElement _railIneligibleSection;
    private Label _railHeaderIneligible;
    private VisualElement _railListIneligible;
    private Label _railNoMatches;
    private TextField _railSearchInput;
    private Button _railFilterAll;
    private Button _railFilterWeapons;
    private Button _railFilterArmor;
    private Button _railFilterJewelry;
    private Button _railFilterShowMaxed;

    private VisualElement _itemIconWrap;
    private VisualElement _itemIcon;
    private Label _itemName;
    private Label _itemBadge;
    private VisualElement _itemBoundIcon;
    private Label _itemEnchant;
    private Label _itemHits;
    private Button _itemInfoBtn;

    private VisualElement _costCard;
    private VisualElement _costIcon;
    private VisualElement _costPillTap;
    private Label _costQty;
    private Label _costHint;
    private VisualElement _fullyTemperedRow;
    private Label _warningLine;
    private Label _fullyTemperedLabel;
    private Button _ctaButton;

    private VisualElement _bindConfirmModal;
    private Label _bindConfirmTitle;
    private Label _bindConfirmBody;
    private Button _bindConfirmCancelBtn;
    private Button _bindConfirmOkBtn;

    private Label _footerNotice;
    private Button _footerInfoBtn;

    /// <summary>
    /// Timeout coroutine for the current request; null when none is running, so StopSpinnerSafety
    /// can be called freely.
    /// </summary>
    private Coroutine _spinnerSafetyRoutine;

    private VisualElement _consentModal;
    private Label _consentTitle;
    private Label _consentBody;
    private Button _consentOkBtn;

    private ArmoryTooltipHelper _tooltipHelper;
    /// <summary>
    /// Set by Setup and never null afterwards because a null argument becomes an empty payload;
    /// heldTemperEssence is mutated locally after each result.
    /// </summary>
    private TemperingPanelPayload _payload;
    /// <summary>
    /// Set just before CmdTemperItem is sent and cleared by a result, by the timeout, or by Setup;
    /// while set the CTA stays disabled and new clicks are ignored.
    /// </summary>
    private bool _temperInFlight;
    /// <summary>
    /// Set only by OpenFromLiveInventory, after Setup has reset it; makes the essence count be
    /// re-read from the live materials list and lets feature-flag changes re-check the gate.
    /// </summary>
    private bool _openedFromLiveInventory;
    /// <summary>
    /// Rebuilt only when the bound root changes; its callback RefreshLocalizedText redraws text
    /// that is not covered by individual Bind calls.
    /// </summary>
    private LocalizedVisualTree _localization;
    private VisualElement _localizedRoot;

    /// <summary>
    /// Desktop layout is used whenever the UIDocument has panel settings; the phone and pc classes
    /// are only considered when this is false.
    /// </summary>
    private bool UseDesktop => uiDocument != null && uiDocument.panelSettings != null;
    private bool _desktopCapture = false;
    // Derives the pixel->UI ratio the panel should size against: capture
    // path from the texture and its safe area, overlay path from the real
    // Screen. Zero means not ready; the caller keeps the last good layout.
    private (Vector2 captureSize, Rect safeArea, float scale) _desktopInputs;

    /// <summary>
    /// Reads a float custom USS property from the temper-panel element, returning fallback when the
    /// stylesheet does not define it.
    /// </summary>
    private float DesktopToken(string name, float fallback)
    {
        return _root.Q("temper-panel").customStyle.TryGetValue(new CustomStyleProperty<float>(name), out float value) ? value : fallback;
    }

    /// <summary>
    /// Runs only in desktop mode with a visible root after ApplyV3Chrome has added temper-desktop;
    /// LayoutDesktop returns early on unchanged inputs, so this per-frame call is cheap.
    /// </summary>
    private void LateUpdate()
    {
        if (!UseDesktop || _root == null || _root.style.display.value == DisplayStyle.None) return;
        if (_root.Q("temper-panel").ClassListContains("temper-desktop")) LayoutDesktop();
    }

    /// <summary>
    /// Scale is pixel width over resolved UI width: a 1920 px render target with a 960-unit root
    /// gives 2. The capture path uses the whole texture as safe area; the screen path uses
    /// Screen.safeArea.
    /// </summary>
    private void LayoutDesktop()
    {
        var target = uiDocument.panelSettings.targetTexture;
        float px = target != null ? target.width : Screen.width;
        float py = target != null ? target.height : Screen.height;
        float uiW = _root.resolvedStyle.width;
        // Before the first layout pass the width is 0 or NaN; returning here avoids a zero or NaN
        // scale and leaves the cache untouched, so the next frame tries again.
        if (uiW <= 0f || float.IsNaN(uiW)) return;
        float scale = px / uiW;
        var safe = target != null ? new Rect(0f, 0f, px, py) : Screen.safeArea;
        var inputs = (new Vector2(px, py), safe, scale);
        var current = _desktopInputs;
        // All three inputs must match for the early return; any change such as a resize or a new
        // safe area re-places the panel.
        if (current.Item1 == inputs.Item1 && current.Item2 == inputs.Item2 && current.Item3 == inputs.Item3) return;
        _desktopInputs = inputs;
        var panel = _root.Q("temper-panel");
        panel.RemoveFromClassList("temper-desktop-small");
        PanelWindowSizing.PlacePixels(panel, safe, new Vector2(px, py), scale);
    }
    /// <summary>
    /// Forces one close-button layout before any cached inputs exist.
    /// </summary>
    private void Start()
    {
        LayoutV3Close(true);
    }

    private void Update()
    {
        // While visible, the close button is re-laid each frame (cheap when inputs are unchanged),
        // and Escape is taken through MenuEscape so only one window layer consumes the key.
        if (_root == null || _root.style.display.value == DisplayStyle.None) return;
        LayoutV3Close(false);
        if (MenuEscape.MayTakeBack && Input.GetKeyDown(KeyCode.Escape) && MenuEscape.TryTakeEscape(this, EscapeLayer.Window))
        {
            OnBackPressed();
        }
    }

    /// <summary>
    /// Each press closes one layer, in this order: bind confirmation, essence tooltip, consent,
    /// details popup, and finally the panel itself.
    /// </summary>
    private void OnBackPressed()
    {
        // Prefer dismissing confirmation or info modals over the main panel.
        if (_bindConfirmModal != null && _bindConfirmModal.style.display.value != DisplayStyle.None)
        {
            HideBindConfirmModal();
            return;
        }

        if (_essenceTooltipModal != null && _essenceTooltipModal.style.display.value != DisplayStyle.None)
        {
            CloseV3Essence();
            return;
        }

        if (_consentModal != null && _consentModal.style.display.value != DisplayStyle.None)
        {
            // Escape on the consent modal counts as acknowledgment and stores the seen flag just
            // as the OK button does.
            OnConsentOkClicked();
            return;
        }

        if (_v3Details != null && _v3Details.IsOpen)
        {
            HideV3Details();
        }
        else
        {
            OnCloseClicked();
        }
    }

    /// <summary>
    /// Called from every Setup. The pc class needs a non-desktop, non-phone screen at least 2500 px
    /// wide: a 2560 px screen gets temper-pc, a 1920 px one does not.
    /// </summary>
    private void ApplyV3Chrome()
    {
        var panel = _root.Q("temper-panel");

        RenderTexture captureTarget = uiDocument.panelSettings.targetTexture;
        int uiWidth = captureTarget != null ? captureTarget.width : Screen.width;
        bool phone = !UseDesktop && UiScale.Phone;
        panel.EnableInClassList("temper-pc", !UseDesktop && !phone && uiWidth >= 2500);
        // The class check makes the phone reparenting run once per panel: the rail control bar
        // moves directly after the search input and the warning line moves to the top of the cost
        // card.
        if (phone && !panel.ClassListContains("temper-phone"))
        {
            panel.AddToClassList("temper-phone");
            var searchInput = _root.Q("temper-rail-search-input");
            searchInput.parent.Insert(searchInput.parent.IndexOf(searchInput) + 1, _root.Q(null, "temper-rail-control-bar"));
            _root.Q("temper-cost-card").Insert(0, _root.Q("temper-warning-line"));
        }

        if (UseDesktop)
        {
            panel.AddToClassList("temper-desktop");
            LayoutDesktop();
        }
        // Panel typography comes from MenuTextStyles.
        MenuTextStyles.Attach(_root);

        // Card button classes go on every button except the close button, and only off desktop;
        // buttons whose parent is the rail control bar stay plain.
        _root.Query<Button>((string)null, (string)null).ForEach(button =>
        {
            if (button == _closeButton) return;
            bool card = !UseDesktop && !((VisualElement)button).parent.ClassListContains("temper-rail-control-bar");
            ((VisualElement)button).EnableInClassList("ll-btn", card);
            ((VisualElement)button).EnableInClassList("ll-v3-button", card);
        });

        // On phones the footer button shows only a question mark; RefreshLocalizedText repeats the
        // same choice after a language change.
        _footerInfoBtn.text = phone ? "?" : LocalizationManager.Localize("ui.temper.v3.about");
        _itemInfoBtn.text = LocalizationManager.Localize("ui.temper.v3.details");

        foreach (string key in new[] { "modifier", "current", "next", "tier" })
        {
            _root.Q<Label>("temper-column-" + key).text = LocalizationManager.Localize("ui.temper.v3." + key);
        }

        // Forced so the close button is placed again even when the cached inputs have not changed.
        LayoutV3Close(true);

        var closeButton = _root.Q<Button>("temper-essence-close");
        closeButton.text = LocalizationManager.Localize("ui.temper.v3.close");
        // Removing before adding leaves exactly one subscription across repeated Setup calls.
        closeButton.clicked -= CloseV3Essence;
        closeButton.clicked += CloseV3Essence;

        // Hides any notice left from an earlier session and pauses its auto-hide timer so it
        // cannot fire on a later notice.
        var notice = _root.Q("temper-notice");
        notice.style.display = DisplayStyle.None;
        _v3NoticeTimer?.Pause();
    }

    /// <summary>
    /// Adapts the ClickEvent dismiss handler to a parameterless call for Button.clicked and the
    /// back handler.
    /// </summary>
    private void CloseV3Essence()
    {
        OnEssenceTooltipDismissRequested(null);
    }
    private float _closeCaptureDpi;
    private Rect? _closeCaptureSafe;
    private Button _v3CloseButton;
    /// <summary>
    /// Last inputs LayoutV3Close applied: width, height, safe area, dpi, device scale, phone flag
    /// and whether the resource database singleton exists; equal inputs skip the relayout.
    /// </summary>
    private (float, float, Rect, float, float, bool, bool) _v3CloseInputs;

    /// <summary>
    /// Places the close button and sizes the header around it. With a returned margin of 52 and
    /// device scale 2, the header's right group gets a right margin of 52 + 8 + 0.5 = 60.5 and the
    /// header a minimum height of 52.
    /// </summary>
    private void LayoutV3Close(bool force)
    {
        if (_root == null || _closeButton == null) return;
        var captureTarget = uiDocument != null && uiDocument.panelSettings != null ? uiDocument.panelSettings.targetTexture : null;
        float w = captureTarget != null ? captureTarget.width : Screen.width;
        float h = captureTarget != null ? captureTarget.height : Screen.height;
        bool phone = !UseDesktop && UiScale.Phone;
        // Dpi is only passed on phones; the capture path uses the stored capture dpi and the
        // screen path uses Screen.dpi.
        float dpi = phone ? (captureTarget != null ? _closeCaptureDpi : Screen.dpi) : 0f;
        // NaN, zero, negative and infinite dpi all collapse to 0, which is passed to LayoutClose
        // as the no-dpi value.
        if (!(dpi > 0f) || float.IsInfinity(dpi)) dpi = 0f;
        Rect safe = captureTarget != null ? (_closeCaptureSafe ?? new Rect(0f, 0f, w, h)) : Screen.safeArea;
        float deviceScale = V3DeviceScale(w, h);
        // Including the resource-database flag in the key makes the layout run again when that
        // singleton appears or goes away.
        var inputs = (w, h, safe, dpi, deviceScale, phone, list_of_resourcesDB.instance != null);
        // A new close button instance, as after rebinding to a new root, also forces a relayout.
        if (!force && _v3CloseButton == _closeButton && inputs.Equals(_v3CloseInputs)) return;
        _v3CloseButton = _closeButton; _v3CloseInputs = inputs;
        float rightMargin = InventoryPresentation.LayoutClose(_closeButton, deviceScale, dpi, 52f);
        _root.Q(null, "temper-header").style.minHeight = Mathf.Max(UseDesktop ? 56 : 48, rightMargin);
        _root.Q(null, "temper-header-right").style.marginRight = rightMargin + 8f + 1f / deviceScale;
        // Safe-area padding applies only on phones. Safe-area y grows upward, so top padding is h
        // - yMax: with h 2400 and yMax 2300 at device scale 2 the top padding is 50 units, and
        // bottom padding is yMin / scale.
        if (!phone) return;
        var panel = _root.Q("temper-panel");
        panel.style.paddingLeft = safe.xMin / deviceScale;
        panel.style.paddingRight = (w - safe.xMax) / deviceScale;
        panel.style.paddingTop = (h - safe.yMax) / deviceScale;
        panel.style.paddingBottom = safe.yMin / deviceScale;
    }

    /// <summary>
    /// Measures pixels per UI unit through the close button's parent: pixel size over visual-tree
    /// size, times the parent's world-to-layout ratio, taking the smaller axis. A 1920 px target
    /// over a 960-wide tree with an unscaled parent gives 2.
    /// </summary>
    private float V3DeviceScale(float width, float height)
    {
        VisualElement visualTree = _root.panel?.visualTree;
        var parent = ((VisualElement)_closeButton).parent;
        if (visualTree != null && parent != null)
        {
            float across = width / visualTree.layout.width, down = height / visualTree.layout.height;
            float scale = Mathf.Min(across * parent.worldBound.width / parent.layout.width,
                down * parent.worldBound.height / parent.layout.height);
            // NaN, zero and infinity fail this test and fall through to UiScale.ScaleForViewport,
            // which also covers a detached element or missing parent.
            if (scale > 0f && !float.IsInfinity(scale)) return scale;
        }

        return UiScale.ScaleForViewport(new Vector2(width, height), new Rect(0f, 0f, width, height));
    }

    /// <summary>
    /// Joins the parts with " · ": the equipped header text only for equipped entries, then the
    /// bound or tradeable badge, then the enchant name when one resolves.
    /// </summary>
    private string V3Metadata(RailEntry entry)
    {
        string equipped = entry.isEquipped ? LocalizationManager.Localize("ui.temper.rail.header.equipped") + " · " : "";
        string bound = LocalizationManager.Localize(IsEffectivelyBound(entry)
            ? "ui.temper.header.badge.bound" : "ui.temper.header.badge.tradeable");
        string enchant = ArmoryModTextHelper.ResolveEnchantName(entry.item.enchants);
        return equipped + bound + (string.IsNullOrEmpty(enchant) ? "" : " · " + enchant);
    }

    /// <summary>
    /// Hides the host's existing children rather than removing them, drops any earlier tile and
    /// adds a fresh one. A rail tile's click selects its item before opening details; the header
    /// tile only opens details.
    /// </summary>
    private void InstallV3Tile(VisualElement host, RailEntry entry)
    {
        foreach (var child in host.Children()) child.style.display = DisplayStyle.None;
        host.Q<Button>("temper-v3-tile")?.RemoveFromHierarchy();
        var tile = InventoryGridView.BuildTile(entry.item, "temper-v3-tile",
            _ => entry.itemData,
            uid => ItemsGameData.Inventory?.locked_items_UID?.Contains(uid) == true,
            _ => entry.isEquipped);
        tile.clicked += () =>
        {
            if (host != _itemIconWrap) SelectItem(entry.item.itemUniqueID);
            ShowV3Details(entry);
        };
        tile.AddToClassList("items-bag-tile");
        // Reads the --temper-tile size token, e.g. "64px" parsed as 64 with the invariant culture,
        // sets the tile width, lets ApplyFlow size the rest and copies the tile height onto the
        // host. Missing, non-positive or infinite values leave the layout alone.
        void LayoutTile()
        {
            string tileToken;
            if (!_root.Q("temper-panel").customStyle.TryGetValue(new CustomStyleProperty<string>("--temper-tile"), out tileToken)) return;
            if (!float.TryParse(tileToken.Replace("px", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out float size)
                || !(size > 0f) || float.IsInfinity(size)) return;
            // InventoryGridView.Season is global; it is set to the payload season only while the
            // tile is laid out and restored in finally even if ApplyFlow throws.
            int season = InventoryGridView.Season;
            try
            {
                InventoryGridView.Season = _payload.currentSeason;
                tile.style.width = size;
                InventoryTilePresentation.ApplyFlow(tile, false, false, false, (bool?)null, 0f);
                host.style.height = tile.style.height;
            }
            finally { InventoryGridView.Season = season; }
        }
        // The geometry callback is registered at once; the DetailedSlotsChanged subscription is
        // added on attach. Both are removed on detach, so rebuilt rail rows do not leave handlers
        // on the static event.
        EventCallback<GeometryChangedEvent> onGeometry = _ => LayoutTile();
        host.RegisterCallback<GeometryChangedEvent>(onGeometry);
        Action onSlotView = LayoutTile;
        tile.RegisterCallback<AttachToPanelEvent>(_ => ItemsUiFlags.DetailedSlotsChanged += onSlotView);
        tile.RegisterCallback<DetachFromPanelEvent>(_ =>
        {
            host.UnregisterCallback<GeometryChangedEvent>(onGeometry);
            ItemsUiFlags.DetailedSlotsChanged -= onSlotView;
        });
        host.Add(tile);
        // Immediate layout for when styles are already resolved; otherwise the geometry callback
        // does it once layout runs.
        LayoutTile();
    }

    /// <summary>
    /// Disposes any open popup first so at most one details popup exists.
    /// </summary>
    private void ShowV3Details(RailEntry entry)
    {
        HideV3Details();
        _v3Details = new ItemPopupHost(_root);
        RenderV3Details(entry);
    }

    // ==== Temper attempt result ====

    // Applies a server temper result to the selected item: updates the held
    // essence, the token tiers and bound flag, and refreshes the rows.
    public void OnTemperAttemptResult(
        bool success,
        int slotIndex,
        int newTier,
        bool bound,
        string errorCode,
        int itemUid,
        int remainingEssence)
    {
        // Cleared before the bindings check so even a result that cannot be rendered unlocks
        // further attempts and stops the timeout.
        _temperInFlight = false;
        StopSpinnerSafety();
        if (!_uiBindingsAreValid)
            return;

        // A negative count means the server sent none; only non-negative counts are applied here.
        if (remainingEssence >= 0)
            UpdateHeldEssenceAfterSuccess(remainingEssence);

        // -1 is treated as the current selection. Any other uid that differs means the player
        // switched items, so only the button state is refreshed and no token is touched.
        if (itemUid != -1 && itemUid != _selectedItemUid)
        {
            RefreshActionState();
            return;
        }

        // The selection can drop out of the eligible list after a new Setup; then only the button
        // state is refreshed.
        var entry = FindEligibleByUid(_selectedItemUid);
        if (entry == null)
        {
            RefreshActionState();
            return;
        }

        if (!success)
        {
            // Failures leave the token unchanged; the error code picks a localized toast, with a
            // generic text for unknown codes.
            ShowToast(() => ResolveFailureToast(errorCode), isError: true);
            RefreshActionState();
            return;
        }

        SeasonalItemToken token = entry.token;
        // The range check keeps an out-of-range slot from indexing the tiers array; the bound flag
        // and tier sum are still updated. E.g. slot 2 with new tier 2 sets tiers[2] = 2 and the
        // sum is recomputed.
        if (slotIndex >= 0 && slotIndex < TOTAL_MOD_SLOT_COUNT)
            token.tiers[slotIndex] = newTier;
        token.bound = bound ? 1 : 0;
        entry.tierSum = SeasonalItemTokenReader.TierSum(token);
        // The token is serialized back into meta_data only when it was parsed from the item or a
        // season is known, so a default token built for season 0 does not replace the item's
        // metadata.
        if (entry.tokenParsedOk || _payload.currentSeason != 0)
            entry.item.meta_data = JsonUtility.ToJson(token);

        if (_v3Details != null)
            RenderV3Details(entry);
        RenderItemHeader(entry);
        RenderModRows(entry);
        RefreshRailRowInPlace(entry);
        // With a negative count this is the only essence update, and outside live-inventory mode
        // it subtracts one locally; with a count it reapplies the same value.
        UpdateHeldEssenceAfterSuccess(remainingEssence);

        // Flash and pulse share the same bounds as the tier write, so an invalid slot gets no
        // animation.
        if (slotIndex >= 0 && slotIndex < TOTAL_MOD_SLOT_COUNT)
        {
            FlashModRow(slotIndex);
            PulsePip(slotIndex);
        }

        // Three is the top tier (UpdateTierChevron clamps to 3), so this toast marks a modifier
        // reaching it.
        if (newTier >= 3)
            ShowToast(() => LocalizationManager.Localize("ui.temper.toast.redlanded"), isError: false);

        // Both toasts use the same in-panel notice label while the panel is visible, so the bound
        // toast replaces the tier toast that was just shown.
        if (bound)
        {
            ShowToast(() => LocalizationManager.Localize("ui.temper.toast.bound"), isError: false);
            FlashBoundBadge();
        }
    }

    // Routes a temper result to the live controller; logs and drops it when
    // there is none.
    public static void ForwardTemperAttemptResult(
        bool success,
        int slotIndex,
        int newTier,
        bool bound,
        string errorCode,
        int itemUid,
        int remainingEssence)
    {
        if (_instance == null)
        {
            Debug.LogWarning($"[WARNING][{nameof(TemperingPanelController)}][{nameof(ForwardTemperAttemptResult)}] Controller instance was not found.");
            return;
        }

        _instance.OnTemperAttemptResult(success, slotIndex, newTier, bound, errorCode, itemUid, remainingEssence);
    }

    // ==== Open / Open-from-live-inventory / Open-from-Tempering-NPC ====

    public static void OpenFromLiveInventory()
    {
        if (_instance == null)
        {
            Debug.LogWarning($"[WARNING][{nameof(TemperingPanelController)}][{nameof(OpenFromLiveInventory)}] Controller instance was not found.");
            return;
        }

        // Stops here while the feature flag is off; HoldTempering has already closed the panel and
        // shown the notice.
        if (HoldTempering())
            return;

        var helper = ObjectHelper.Current;
        if (helper == null || helper.Inventory == null || helper.ItemDatabase == null)
        {
            Debug.LogWarning($"[WARNING][{nameof(TemperingPanelController)}][{nameof(OpenFromLiveInventory)}] ObjectHelper/Inventory/ItemDatabase unavailable.");
            ShowToast(() => LocalizationManager.Localize("ui.temper.toast.unavailable"), isError: true);
            return;
        }

        int heldEssence = 0;
        var materials = helper.Inventory.MaterialsList;
        if (materials != null)
        {
            var essence = materials.Find(m => m != null && m.Material_name == material.material_translation.temper_essence);
            if (essence != null) heldEssence = essence.Amount_held;
        }

        var pg = ResolveLocalPlayerGeneral();
        int seasonNow = pg != null ? pg.seasonalCurrentSeason : 0;

        _instance.Setup(new TemperingPanelPayload
        {
            equippedItems = helper.Inventory.EquippedList,
            inventoryItems = helper.Inventory.InventoryList,
            itemDatabase = helper.ItemDatabase,
            heldTemperEssence = heldEssence,
            currentSeason = seasonNow,
            weeklyQuestOnCooldown = false,
            weeklyQuestCooldownResetDisplay = string.Empty
        });
        // Set after Setup because Setup resets this flag to false.
        _instance._openedFromLiveInventory = true;
    }

    /// <summary>
    /// Adds a season gate on top of OpenFromLiveInventory: an inactive seasonal track or a season
    /// of 0 or less shows the unavailable toast instead.
    /// </summary>
    public static void TryOpenFromTemperingNpc()
    {
        if (_instance == null)
        {
            Debug.LogWarning($"[WARNING][{nameof(TemperingPanelController)}][{nameof(TryOpenFromTemperingNpc)}] Controller instance was not found.");
            return;
        }

        if (HoldTempering())
            return;

        var pg = ResolveLocalPlayerGeneral();
        if (pg == null)
        {
            Debug.LogWarning($"[WARNING][{nameof(TemperingPanelController)}][{nameof(TryOpenFromTemperingNpc)}] Local PlayerGeneral unavailable.");
            return;
        }

        if (!pg.seasonalItemTrackActive || pg.seasonalCurrentSeason <= 0)
        {
            Debug.Log($"[INFO][{nameof(TemperingPanelController)}][{nameof(TryOpenFromTemperingNpc)}] Gated off — seasonalItemTrackActive={pg.seasonalItemTrackActive} seasonalCurrentSeason={pg.seasonalCurrentSeason}");
            ShowToast(() => LocalizationManager.Localize("ui.temper.toast.unavailable"), isError: true);
            return;
        }

        OpenFromLiveInventory();
    }

    /// <summary>
    /// When the feature turns on, the held coming-soon notice is dismissed. The second check calls
    /// HoldTempering for its side effect: if the feature went off while the live panel was open,
    /// the panel is hidden and the notice shown.
    /// </summary>
    private void OnFeatureStateChanged()
    {
        if (FeatureStateReader.IsOn(ResolveLocalPlayerGeneral()?.enabledFeatures, "tempering_v1"))
            DismissHeldNotice();
        if (_openedFromLiveInventory && _root != null && _root.style.display.value != DisplayStyle.None && HoldTempering())
            return;
    }

    /// <summary>
    /// Dismisses the shared popup only if it still contains the notice element recorded here, so an
    /// unrelated popup shown since is left open; the reference is cleared either way.
    /// </summary>
    private void DismissHeldNotice()
    {
        var notices = ObjectHelper.Current != null
            ? ObjectHelper.Current.GetComponent<SharedPopupController>()
            : null;
        if (_heldNotice != null && notices != null && notices.Root != null && notices.Root.Contains(_heldNotice))
            notices.Dismiss();
        _heldNotice = null;
    }

    private VisualElement _heldNotice;

    /// <summary>
    /// True tells the caller to stop. When the flag is off, the panel and its details, timeout and
    /// modals are closed and the coming-soon popup is shown; the notice element is recorded only
    /// when this call newly showed it.
    /// </summary>
    private static bool HoldTempering()
    {
        if (FeatureStateReader.IsOn(ResolveLocalPlayerGeneral()?.enabledFeatures, "tempering_v1"))
        {
            _instance?.DismissHeldNotice();
            return false;
        }

        if (_instance != null)
        {
            _instance.HideV3Details();
            _instance.StopSpinnerSafety();
            foreach (var modal in new[] { _instance._bindConfirmModal, _instance._consentModal, _instance._essenceTooltipModal })
                if (modal != null) modal.style.display = DisplayStyle.None;
            _instance.SetPanelVisible(false);
            _instance._openedFromLiveInventory = false;
        }
        bool newlyShown = SharedPopupController.ShowComingSoon(
            ObjectHelper.Current, "tempering_v1", () => ResolveLocalPlayerGeneral()?.enabledFeatures);
        if (newlyShown && _instance != null)
            _instance._heldNotice = ObjectHelper.Current.GetComponent<SharedPopupController>().Root?.Q("coming-soon");
        return true;
    }

    /// <summary>
    /// Resets transient state, binds the tree, applies chrome and static labels, resets search and
    /// filters, then rebuilds the rail lists before choosing a selection. The rail must be built
    /// before SelectItem so the selected row exists to highlight.
    /// </summary>
    public void Setup(TemperingPanelPayload payload)
    {
        HideV3Details();

        StopSpinnerSafety();
        _temperInFlight = false;
        _openedFromLiveInventory = false;
        if (_bindConfirmModal != null) _bindConfirmModal.style.display = DisplayStyle.None;
        if (_essenceTooltipModal != null) _essenceTooltipModal.style.display = DisplayStyle.None;

        // A null payload becomes an empty one, so later code can read _payload without null
        // checks.
        _payload = payload ?? new TemperingPanelPayload();

        // Binding is retried here when an earlier attempt failed.
        if (!_uiBindingsAreValid)
            _uiBindingsAreValid = TryBindUiElements();

        if (!_uiBindingsAreValid)
        {
            Debug.LogError($"[ERROR][{nameof(TemperingPanelController)}][{nameof(Setup)}] Required UI bindings are invalid; aborting Setup.");
            return;
        }

        RegisterEvents();
        ApplyV3Chrome();
        AssignSprite(_headerEssenceIcon, ResolveTemperEssenceSprite());
        _headerEssenceQty.text = _payload.heldTemperEssence.ToString();

        _localization.Bind(_title, () => LocalizationManager.Localize("ui.temper.panel.title"));
        _localization.Bind(_railHeaderEquipped, () => LocalizationManager.Localize("ui.temper.rail.header.equipped"));
        _localization.Bind(_railHeaderInventory, () => LocalizationManager.Localize("ui.temper.rail.header.inventory"));
        _localization.Bind(_railHeaderIneligible, () => LocalizationManager.Localize("ui.temper.rail.header.ineligible"));
        _localization.Bind(_railFilterAll, () => LocalizationManager.Localize("ui.temper.rail.filter.all"));
        _localization.Bind(_railFilterWeapons, () => LocalizationManager.Localize("ui.temper.rail.filter.weapons"));
        _localization.Bind(_railFilterArmor, () => LocalizationManager.Localize("ui.temper.rail.filter.armor"));
        _localization.Bind(_railFilterJewelry, () => LocalizationManager.Localize("ui.temper.rail.filter.jewelry"));
        _localization.Bind(_railFilterShowMaxed, () => LocalizationManager.Localize("ui.temper.rail.filter.showmaxed"));
        _localization.Bind(_railNoMatches, () => LocalizationManager.Localize("ui.temper.rail.nomatches"));
        _localization.Bind(_costHint, () => LocalizationManager.Localize("ui.temper.cost.hint"));
        _localization.Bind(_footerNotice, () => LocalizationManager.Localize("ui.temper.v3.limit"));
        _localization.Bind(_ctaButton, () => LocalizationManager.Localize("ui.temper.cta.label"));

        // A pending debounce is paused and the field is cleared without notification, so neither
        // an old query nor the reset itself triggers a rebuild.
        _searchDebounceSchedule?.Pause();
        _railSearchFilter = string.Empty;
        _railSearchInput.SetValueWithoutNotify(string.Empty);
        _railSearchInput.textEdition.placeholder = LocalizationManager.Localize("ui.temper.rail.search.placeholder");
        _railSearchInput.textEdition.hidePlaceholderOnFocus = true;

        _slotFilter = SlotFamilyFilter.All;
        _railFilterAll.EnableInClassList("ll-toggle-pill--active", true);
        _railFilterWeapons.EnableInClassList("ll-toggle-pill--active", false);
        _railFilterArmor.EnableInClassList("ll-toggle-pill--active", false);
        _railFilterJewelry.EnableInClassList("ll-toggle-pill--active", false);

        _showFullyTempered = false;
        _railFilterShowMaxed.EnableInClassList("ll-toggle-pill--active", false);

        BuildEligibilityLists();
        RenderRail();

        // With no eligible items the empty card replaces the content row, but the consent modal
        // and panel are still shown.
        if (_eligibleRail.Count == 0)
        {
            ShowEmptyState();
            MaybeShowConsentModal();
            SetPanelVisible(true);
            return;
        }

        HideEmptyState();

        // A preselected uid is used only when positive and eligible; otherwise the first eligible
        // entry in collection order, which lists equipped items first and is not the sorted rail
        // order.
        int preselected = _payload.preselectedItemUid;
        int chosenUid = preselected > 0 && FindEligibleByUid(preselected) != null
            ? preselected
            : _eligibleRail[0].item.itemUniqueID;
        SelectItem(chosenUid);

        MaybeShowConsentModal();
        SetPanelVisible(true);
    }

    /// <summary>
    /// Callback from LocalizedVisualTree; returns before the first Setup. Rebuilds the rail and
    /// redraws text that is assigned directly, then re-renders the selected item's sections and the
    /// details popup if open.
    /// </summary>
    private void RefreshLocalizedText()
    {
        if (_payload == null) return;
        RenderRail();
        _railSearchInput.textEdition.placeholder = LocalizationManager.Localize("ui.temper.rail.search.placeholder");
        bool phone = !UseDesktop && UiScale.Phone;
        _footerInfoBtn.text = phone ? "?" : LocalizationManager.Localize("ui.temper.v3.about");
        _footerInfoBtn.tooltip = LocalizationManager.Localize("ui.temper.v3.about");
        _itemInfoBtn.text = LocalizationManager.Localize("ui.temper.v3.details");
        foreach (string key in new[] { "modifier", "current", "next", "tier" })
        {
            _root.Q<Label>("temper-column-" + key).text = LocalizationManager.Localize("ui.temper.v3." + key);
        }
        _root.Q<Button>("temper-essence-close").text = LocalizationManager.Localize("ui.temper.v3.close");

        var selected = FindEligibleByUid(_selectedItemUid);
        if (selected != null)
        {
            RenderItemHeader(selected);
            RenderModRows(selected);
            RenderCost();
            RefreshActionState();
            if (_v3Details != null)
                RenderV3Details(selected);
        }
    }

    /// <summary>
    /// Binds the empty-state text and swaps the empty card in for the content row; HideEmptyState
    /// reverses the swap.
    /// </summary>
    private void ShowEmptyState()
    {
        _localization.Bind(_emptyTitle, () => LocalizationManager.Localize("ui.temper.empty.title"));
        _localization.Bind(_emptyHint, () => LocalizationManager.Localize("ui.temper.v3.empty"));
        _emptyCard.style.display = DisplayStyle.Flex;
        _contentRow.style.display = DisplayStyle.None;
    }

    private void HideEmptyState()
    {
        _emptyCard.style.display = DisplayStyle.None;
        _contentRow.style.display = DisplayStyle.Flex;
    }

    // ==== Eligibility + rail rendering ====

    private void BuildEligibilityLists()
    {
        _eligibleRail.Clear();
        _ineligibleRail.Clear();

        var itemDatabase = _payload.itemDatabase;

        CollectFromList(_payload.equippedItems, isEquipped: true, itemDatabase);
        CollectFromList(_payload.inventoryItems, isEquipped: false, itemDatabase);
    }

    /// <summary>
    /// Skips null instances, ids unknown to the database and useAs values outside EligibleUseAs;
    /// those appear in neither list. An item needs at least one mod and level 90 or more to be
    /// eligible.
    /// </summary>
    private void CollectFromList(List<InventoryItem> source, bool isEquipped, ItemDatabase itemDatabase)
    {
        if (source == null) return;

        for (int i = 0; i < source.Count; i++)
        {
            InventoryItem instance = source[i];
            if (instance == null) continue;

            Item itemData = itemDatabase != null ? itemDatabase.FetchItemByID(instance.itemID) : null;
            if (itemData == null) continue;
            if (!EligibleUseAs.Contains(itemData.useAs)) continue;

            var entry = new RailEntry
            {
                item = instance,
                itemData = itemData,
                isEquipped = isEquipped
            };

            var mods = instance.itemMods;
            int modCount = mods != null ? mods.Count : 0;

            if (modCount >= 1 && itemData.ItemLevel >= MIN_TEMPERABLE_ITEM_LEVEL)
            {
                // Only eligible entries get a token and tier sum; ineligible entries keep a null
                // token and a sum of 0.
                entry.token = ResolveToken(instance, out bool parsedOk);
                entry.tokenParsedOk = parsedOk;
                entry.tierSum = SeasonalItemTokenReader.TierSum(entry.token);
                _eligibleRail.Add(entry);
            }
            else
            {
                // A missing mod takes precedence: a level 80 item with no mods is reported as
                // NeedsAtLeastOneMod, not BelowLevelFloor.
                entry.ineligibleReason = modCount < 1
                    ? IneligibleReason.NeedsAtLeastOneMod
                    : IneligibleReason.BelowLevelFloor;
                _ineligibleRail.Add(entry);
            }
        }
    }

    /// <summary>
    /// Linear scan of eligible entries only; ineligible uids and -1 return null, which callers
    /// treat as no selection.
    /// </summary>
    private RailEntry FindEligibleByUid(int uid)
    {
        for (int i = 0; i < _eligibleRail.Count; i++)
        {
            if (_eligibleRail[i].item.itemUniqueID == uid)
                return _eligibleRail[i];
        }
        return null;
    }

    /// <summary>
    /// Rebuilds all three rail lists from the cached entries. Old rows are unbound from
    /// localization before clearing so their bindings do not outlive the elements.
    /// </summary>
    private void RenderRail()
    {
        _localization.Unbind(_railListEquipped);
        _localization.Unbind(_railListInventory);
        _localization.Unbind(_railListIneligible);
        _railListEquipped.Clear();
        _railListInventory.Clear();
        _railListIneligible.Clear();

        var filteredEquipped = FilterEligible(isEquipped: true);
        var filteredInventory = FilterEligible(isEquipped: false);
        // Sorting copies produced by FilterEligible leaves _eligibleRail in collection order.
        filteredEquipped.Sort(CompareByTemperThenLevel);
        filteredInventory.Sort(CompareByTemperThenLevel);

        for (int i = 0; i < filteredEquipped.Count; i++)
            _railListEquipped.Add(BuildRailRow(filteredEquipped[i], ineligible: false));
        for (int i = 0; i < filteredInventory.Count; i++)
            _railListInventory.Add(BuildRailRow(filteredInventory[i], ineligible: false));

        _railEquippedSection.style.display = DisplayStyle.None;
        _railInventorySection.style.display = DisplayStyle.None;

        var filteredIneligible = new List<RailEntry>();
        for (int i = 0; i < _ineligibleRail.Count; i++)
        {
            var entry = _ineligibleRail[i];
            if (!MatchesSlotFilter(entry)) continue;
            if (!MatchesSearch(entry)) continue;
            filteredIneligible.Add(entry);
        }
        // Ineligible rows have no tier sum, so they sort by item level only, highest first.
        filteredIneligible.Sort((a, b) => b.itemData.ItemLevel.CompareTo(a.itemData.ItemLevel));

        _railIneligibleSection.style.display = DisplayStyle.None;
        for (int i = 0; i < filteredIneligible.Count; i++)
            _railListIneligible.Add(BuildRailRow(filteredIneligible[i], ineligible: true));

        // The no-matches label shows only when nothing is visible and a search or slot filter is
        // active. The show-maxed toggle is not counted, so a rail where every item is maxed stays
        // empty without the label.
        bool anyRowVisible =
            filteredEquipped.Count > 0 ||
            filteredInventory.Count > 0 ||
            filteredIneligible.Count > 0;
        bool hasActiveFilter =
            !string.IsNullOrWhiteSpace(_railSearchFilter) ||
            _slotFilter != SlotFamilyFilter.All;
        _railNoMatches.style.display = !anyRowVisible && hasActiveFilter
            ? DisplayStyle.Flex
            : DisplayStyle.None;
    }

    private List<RailEntry> FilterEligible(bool isEquipped)
    {
        var result = new List<RailEntry>();
        for (int i = 0; i < _eligibleRail.Count; i++)
        {
            var entry = _eligibleRail[i];
            if (entry.isEquipped != isEquipped) continue;
            // Hide maxed items unless the "Show fully tempered" pill is active.
            if (!_showFullyTempered && entry.tierSum >= 5) continue;
            if (!MatchesSlotFilter(entry)) continue;
            if (!MatchesSearch(entry)) continue;
            result.Add(entry);
        }
        return result;
    }

    private bool MatchesSlotFilter(RailEntry entry)
    {
        if (_slotFilter == SlotFamilyFilter.All) return true;
        var family = ResolveSlotFamily(entry.itemData.useAs);
        return family == _slotFilter;
    }

    /// <summary>
    /// Right and left hand map to Weapons, neck and ring to Jewelry, and every other value,
    /// including helmet, belt, chest, gloves, pants and boots, to Armor.
    /// </summary>
    private static SlotFamilyFilter ResolveSlotFamily(Item.UseAs useAs)
    {
        switch (useAs)
        {
            case Item.UseAs.RightHand:
            case Item.UseAs.LeftHand:
                return SlotFamilyFilter.Weapons;
            case Item.UseAs.Neck:
            case Item.UseAs.Ring:
                return SlotFamilyFilter.Jewelry;
            default:
                return SlotFamilyFilter.Armor;
        }
    }

    /// <summary>
    /// Case-insensitive substring match on the localized name, so search follows the current
    /// language; an empty or whitespace-only query matches everything. The query is not trimmed.
    /// </summary>
    private bool MatchesSearch(RailEntry entry)
    {
        if (string.IsNullOrWhiteSpace(_railSearchFilter)) return true;
        string name = ResolveItemName(entry.item.itemID);
        return name.IndexOf(_railSearchFilter, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// E.g. an entry with tier sum 3 at level 90 sorts before one with sum 2 at level 100.
    /// </summary>
    private static int CompareByTemperThenLevel(RailEntry a, RailEntry b)
    {
        // Descending temper sum, then descending item level.
        if (a.tierSum != b.tierSum) return b.tierSum.CompareTo(a.tierSum);
        return b.itemData.ItemLevel.CompareTo(a.itemData.ItemLevel);
    }

    /// <summary>
    /// Each row is a Button; ineligible rows are disabled, get a reason hint and no click handler
    /// or pip row. The row, pip row and badge are stored on the entry so RefreshRailRowInPlace can
    /// update them later.
    /// </summary>
    private VisualElement BuildRailRow(RailEntry entry, bool ineligible)
    {
        var row = new Button();
        row.SetEnabled(!ineligible);
        row.AddToClassList("ll-list-row");
        row.AddToClassList("temper-rail-row");
        if (ineligible)
            row.AddToClassList("temper-rail-row--ineligible");
        else if (entry.item.itemUniqueID == _selectedItemUid)
            row.AddToClassList("ll-list-row--selected");

        var icon = new VisualElement();
        icon.AddToClassList("temper-rail-icon-wrap");
        InstallV3Tile(icon, entry);
        row.Add(icon);

        var info = new VisualElement();
        info.AddToClassList("temper-rail-info");

        var name = new Label();
        _localization.Bind(name, () => ResolveItemName(entry.item.itemID));
        name.AddToClassList("ll-stat-line__value");
        name.AddToClassList("temper-rail-name");
        info.Add(name);

        var meta = new Label(V3Metadata(entry));
        meta.name = "temper-rail-meta";
        _localization.Bind(meta, () => V3Metadata(entry));
        meta.AddToClassList("temper-rail-meta");
        info.Add(meta);

        if (ineligible)
        {
            string hintKey = entry.ineligibleReason == IneligibleReason.BelowLevelFloor
                ? "ui.temper.rail.ineligible.hint.level"
                : "ui.temper.rail.ineligible.hint";
            var hint = new Label();
            _localization.Bind(hint, () => LocalizationManager.Localize(hintKey));
            hint.AddToClassList("ll-body-copy");
            info.Add(hint);
        }
        else
        {
            var pipRow = new VisualElement();
            pipRow.AddToClassList("temper-rail-pip-row");
            var countLabel = new Label();
            // Tier sum 1 uses the singular key; 0 and 2 or more use the plural key, with the sum
            // as the format argument.
            _localization.Bind(countLabel, () => LocalizationManager.Localize(
                entry.tierSum == 1 ? "ui.temper.v3.hit" : "ui.temper.v3.hits", entry.tierSum));
            countLabel.AddToClassList("ll-body-copy");
            countLabel.AddToClassList("temper-rail-badge");
            pipRow.Add(countLabel);
            row.Add(pipRow);
            entry.railPipRow = pipRow;
            entry.railBadge = countLabel;
        }

        // Inserted at index 1 so the order is icon, info, then the pip row for eligible rows.
        row.Insert(1, info);

        if (!ineligible)
        {
            // The uid is copied into a local so the handler selects this row's item.
            int uid = entry.item.itemUniqueID;
            ((Button)row).clicked += () => SelectItem(uid);
        }

        entry.row = row;
        return row;
    }

    // ==== Selection + right-column rendering ====

    private int _selectedItemUid = -1;

    /// <summary>
    /// Bound when the token marks the item bound for the current season, or when its quality makes
    /// it untradeable.
    /// </summary>
    private bool IsEffectivelyBound(RailEntry entry)
    {
        return SeasonalItemTokenReader.IsBound(entry.item, _payload.currentSeason) || !Inventory.IsItemTradeableByQuality(entry.item, entry.itemData);
    }

    /// <summary>
    /// Updates the badge, metadata and tile without rebuilding the rail, so the row keeps its
    /// position until the next RenderRail even if its new tier sum would sort it elsewhere. Rows
    /// without a pip row (ineligible) are skipped.
    /// </summary>
    private void RefreshRailRowInPlace(RailEntry entry)
    {
        if (entry == null || entry.row == null || entry.railPipRow == null || entry.railBadge == null) return;

        entry.railBadge.text = LocalizationManager.Localize(
            entry.tierSum == 1 ? "ui.temper.v3.hit" : "ui.temper.v3.hits", entry.tierSum);
        entry.row.Q<Label>("temper-rail-meta").text = V3Metadata(entry);
        InstallV3Tile(entry.row.Q(null, "temper-rail-icon-wrap"), entry);
    }

    /// <summary>
    /// Moves the highlight, closes the details popup and renders the right column. An uid that is
    /// not eligible is still stored but nothing is rendered.
    /// </summary>
    private void SelectItem(int itemUid)
    {
        var prev = FindEligibleByUid(_selectedItemUid);
        if (prev != null && prev.row != null)
            prev.row.RemoveFromClassList("ll-list-row--selected");

        _selectedItemUid = itemUid;
        HideV3Details();
        var entry = FindEligibleByUid(itemUid);
        if (entry == null) return;

        if (entry.row != null)
            entry.row.AddToClassList("ll-list-row--selected");

        RenderItemHeader(entry);
        RenderModRows(entry);
        RenderCost();
        RefreshActionState();
    }

    /// <summary>
    /// Fills the header from the entry: tile, name, bound or tradeable badge with a lock icon when
    /// bound, enchant name only when one resolves, and the hit count.
    /// </summary>
    private void RenderItemHeader(RailEntry entry)
    {
        InstallV3Tile(_itemIconWrap, entry);

        _ = entry.item.itemMods.Count;

        _itemName.text = ResolveItemName(entry.item.itemID);

        bool bound = IsEffectivelyBound(entry);
        _itemBadge.text = LocalizationManager.Localize(
            bound ? "ui.temper.header.badge.bound" : "ui.temper.header.badge.tradeable");
        _itemBoundIcon.style.display = bound ? DisplayStyle.Flex : DisplayStyle.None;
        if (bound) AssignSprite(_itemBoundIcon, ResolveLockSprite());

        string enchantName = ArmoryModTextHelper.ResolveEnchantName(entry.item.enchants);
        if (!string.IsNullOrEmpty(enchantName))
        {
            _itemEnchant.text = enchantName;
            _itemEnchant.style.display = DisplayStyle.Flex;
        }
        else
        {
            _itemEnchant.style.display = DisplayStyle.None;
        }

        int tierSum = entry.tierSum;
        _itemHits.text = LocalizationManager.Localize(
            tierSum == 1 ? "ui.temper.v3.hit" : "ui.temper.v3.hits", tierSum);
    }

    /// <summary>
    /// Rebuilds the popup content from fresh item data and reopens its info section if it was open;
    /// with no popup open nothing is shown.
    /// </summary>
    private void RenderV3Details(RailEntry entry)
    {
        var popup = _v3Details;
        bool wasInfoOpen = popup != null && popup.IsInfoOpen;
        _v3Details?.Show(ItemQuickData.Build(entry.itemData, entry.item, ObjectHelper.Current?.Inventory), _itemInfoBtn, _root);
        if (wasInfoOpen) _v3Details.OpenInfo();
    }

    private void LayoutV3Details()
    {
    }

    /// <summary>
    /// Disposing and nulling lets callers use _v3Details != null as the popup-is-open test.
    /// </summary>
    private void HideV3Details()
    {
        _v3Details?.Dispose();
        _v3Details = null;
    }
    private ItemPopupHost _v3Details;
    private IVisualElementScheduledItem _v3NoticeTimer;

    /// <summary>
    /// One label serves every notice: a new notice pauses the previous hide timer and rebinds the
    /// text, so each message stays for the full 2.5 seconds.
    /// </summary>
    private void ShowV3Notice(Func<string> text)
    {
        var notice = _root.Q<Label>("temper-notice");
        if (notice == null) return;
        _v3NoticeTimer?.Pause();
        _localization.Bind(notice, text);
        notice.style.display = DisplayStyle.Flex;
        _v3NoticeTimer = notice.schedule.Execute(() => notice.style.display = DisplayStyle.None).StartingIn(2500);
    }

    /// <summary>
    /// Fills six reused rows. Rows 0-2 show when the item has that many mods, rows 3-5 when the
    /// elemental id array is long enough. The description comes from a tier-0 lookup and the value
    /// from a lookup at the current tier; a failed lookup blanks the row but keeps it shown.
    /// </summary>
    private void RenderModRows(RailEntry entry)
    {
        var token = entry.token;
        bool fullyTempered = entry.tierSum >= 5;
        // Eligible entries always have a token, default or parsed, so this read is safe for any
        // entry this method receives.
        int[] eo = ItemElementalReader.ToElementalModIds(token.elem);

        for (int slot = 0; slot < TOTAL_MOD_SLOT_COUNT; slot++)
        {
            bool normalSlot = slot < NORMAL_MOD_SLOT_COUNT;
            bool haveSlot = normalSlot
                ? (entry.item.itemMods != null && slot < entry.item.itemMods.Count)
                : (slot - NORMAL_MOD_SLOT_COUNT) < eo.Length;
            if (!haveSlot)
            {
                _modRow[slot].style.display = DisplayStyle.None;
                continue;
            }

            _modRow[slot].style.display = DisplayStyle.Flex;

            int modId = normalSlot
                ? entry.item.itemMods[slot]
                : eo[slot - NORMAL_MOD_SLOT_COUNT];
            int tier = token.tiers[slot];

            int quality = entry.item.quality;

            if (!ArmoryModTextHelper.TryResolveModValueAndDescription(
                    modId,
                    entry.itemData.ItemLevel,
                    quality,
                    0,
                    out _,
                    out string modDescriptionPrefix))
            {
                _modName[slot].text = string.Empty;
                _modValue[slot].text = string.Empty;
                UpdateTierChevron(_modTierIcon[slot], _modTierCount[slot], 0);
                _modNext[slot].text = string.Empty;
                continue;
            }

            if (!ArmoryModTextHelper.TryResolveModValueAndDescription(
                    modId,
                    entry.itemData.ItemLevel,
                    quality,
                    tier,
                    out float currentValue,
                    out _))
            {
                _modName[slot].text = string.Empty;
                _modValue[slot].text = string.Empty;
                UpdateTierChevron(_modTierIcon[slot], _modTierCount[slot], 0);
                _modNext[slot].text = string.Empty;
                continue;
            }

            _modName[slot].text = modDescriptionPrefix;
            _modValue[slot].text = FormatModValue(currentValue);
            UpdateTierChevron(_modTierIcon[slot], _modTierCount[slot], tier);

            // Rows are reused across items, so earlier delta and maxed classes are removed before
            // the new state is applied.
            _modNext[slot].RemoveFromClassList("temper-delta--yellow");
            _modNext[slot].RemoveFromClassList("temper-delta--orange");
            _modNext[slot].RemoveFromClassList("temper-delta--red");
            _modNext[slot].RemoveFromClassList("temper-mod-next--maxed");
            // A modifier at tier 3 or above shows a dash with the maxed style; a maxed item shows
            // a plain dash on every row.
            if (tier >= 3)
            {
                _modNext[slot].text = "—";
                _modNext[slot].AddToClassList("temper-mod-next--maxed");
            }
            else if (fullyTempered)
            {
                _modNext[slot].text = "—";
            }
            else
            {
                // Otherwise the value one tier up is shown, falling back to the current value if
                // that lookup fails, colored by the next tier: current tier 1 gives tier 2 and the
                // orange class.
                if (!ArmoryModTextHelper.TryResolveModValueAndDescription(
                        modId,
                        entry.itemData.ItemLevel,
                        quality,
                        tier + 1,
                        out float nextValue,
                        out _))
                {
                    nextValue = currentValue;
                }

                _modNext[slot].text = FormatModValue(nextValue);
                _modNext[slot].AddToClassList(TierDeltaClassFor(tier + 1));
            }
        }
    }

    /// <summary>
    /// Renders the cost label and rebinds the hint to the entry selected now. Subscribing to
    /// smithing state changes lets the hint redraw when skill or server state changes.
    /// </summary>
    private void RenderCost()
    {
        AssignSprite(_costIcon, ResolveTemperEssenceSprite());
        _costQty.text = LocalizationManager.Localize("ui.temper.v3.cost", TEMPER_COST_QTY);
        if (_localization != null && _costHint != null)
        {
            var inventory = ObjectHelper.Current?.Inventory;
            TrackSmithingState(inventory != null ? inventory.PlayerInventory : null);
            var eligible = FindEligibleByUid(_selectedItemUid);
            _localization.Bind(_costHint, () => FormatCostHint(ObjectHelper.Current?.Inventory, eligible));
        }
    }

    /// <summary>
    /// Keeps at most one detach callback on the hint label and one subscription on the player
    /// inventory, swapping them when either object changes.
    /// </summary>
    private void TrackSmithingState(PlayerInventory player)
    {
        if (_trackedCostHint != _costHint)
        {
            if (_trackedCostHint != null)
                _trackedCostHint.UnregisterCallback<DetachFromPanelEvent>(OnCostHintDetached);
            _trackedCostHint = _costHint;
            if (_trackedCostHint != null)
                _trackedCostHint.RegisterCallback<DetachFromPanelEvent>(OnCostHintDetached);
        }
        if (_trackedSmithingPlayer == player) return;
        if (_trackedSmithingPlayer != null)
            _trackedSmithingPlayer.SmithingStateChanged -= OnSmithingStateChanged;
        _trackedSmithingPlayer = player;
        if (_trackedSmithingPlayer != null)
            _trackedSmithingPlayer.SmithingStateChanged += OnSmithingStateChanged;
    }

    /// <summary>
    /// Once the hint label leaves the panel, both subscriptions are dropped so the inventory event
    /// no longer holds this controller.
    /// </summary>
    private void OnCostHintDetached(DetachFromPanelEvent _)
    {
        if (_trackedSmithingPlayer != null)
        {
            _trackedSmithingPlayer.SmithingStateChanged -= OnSmithingStateChanged;
            _trackedSmithingPlayer = null;
        }
        if (_trackedCostHint != null)
        {
            _trackedCostHint.UnregisterCallback<DetachFromPanelEvent>(OnCostHintDetached);
            _trackedCostHint = null;
        }
    }

    private void OnSmithingStateChanged()
    {
        // Unity's overloaded == makes this true for a destroyed controller; the handler then
        // unsubscribes itself instead of rendering.
        if (this == null || _root == null || _costHint == null)
        {
            if (_trackedSmithingPlayer != null)
            {
                _trackedSmithingPlayer.SmithingStateChanged -= OnSmithingStateChanged;
                _trackedSmithingPlayer = null;
            }
            return;
        }
        RenderCost();
    }

    private PlayerInventory _trackedSmithingPlayer;
    private Label _trackedCostHint;

    /// <summary>
    /// Without a selection, or when the smithing server is off, returns the bar cost line or the
    /// generic hint. Otherwise adds a success-chance line: a chance of 0.755 renders as "75.5", 0.5
    /// as "50". Skill is floored at 1.
    /// </summary>
    private static string FormatCostHint(Inventory inventory, RailEntry entry)
    {
        if (entry == null) return LocalizationManager.Localize("ui.temper.cost.hint");
        string barLine = PlayerInventory.SmithBarCostLine(inventory, SmithAction.Temper, entry.item, entry.itemData);
        PlayerInventory pi = inventory != null ? inventory.PlayerInventory : null;
        if (pi == null || !pi.SmithingServerOn)
            return barLine ?? LocalizationManager.Localize("ui.temper.cost.hint");
        int skill = Math.Max(1, pi.SmithingLevel);
        int needed = SmithingRules.NeededLevel(SmithAction.Temper, SmithingRules.ItemTier(entry.itemData, entry.item.quality));
        string pct = (SmithingRules.SuccessChance(SmithAction.Temper, skill, needed, true) * 100d)
            .ToString("0.#", CultureInfo.InvariantCulture);
        const string fallback = "Chance of success: {0}%. Failed tries lose the essence and bar.";
        string chanceLine = string.Format(ArmoryLocalizationHelper.LocalizeWithFallback("ui.temper.cost.chance_loss", fallback), pct);
        return string.IsNullOrEmpty(barLine) ? chanceLine : barLine + "\n" + chanceLine;
    }

    /// <summary>
    /// Priority order: no selection hides the CTA; a maxed item hides the cost card; then weekly
    /// cooldown, missing essence, bind risk, bound and plain states. The CTA is enabled only in the
    /// last three and only while no request is in flight.
    /// </summary>
    private void RefreshActionState()
    {
        var entry = FindEligibleByUid(_selectedItemUid);

        if (entry == null)
        {
            _costCard.style.display = DisplayStyle.Flex;
            _fullyTemperedRow.style.display = DisplayStyle.None;
            _ctaButton.style.display = DisplayStyle.None;
            _warningLine.text = string.Empty;
            _costQty.RemoveFromClassList("ll-stat-negative");
            return;
        }

        int tierSum = entry.tierSum;
        bool fullyTempered = tierSum >= 5;
        bool isBound = IsEffectivelyBound(entry);
        bool haveEssence = _payload.heldTemperEssence >= TEMPER_COST_QTY;

        if (fullyTempered)
        {
            _costCard.style.display = DisplayStyle.None;
            _fullyTemperedRow.style.display = DisplayStyle.Flex;
            _fullyTemperedLabel.text = LocalizationManager.Localize("ui.temper.state.fullytempered");
            return;
        }

        _costCard.style.display = DisplayStyle.Flex;
        _fullyTemperedRow.style.display = DisplayStyle.None;
        _ctaButton.style.display = DisplayStyle.Flex;
        // The header count turns negative-styled when essence is below the cost and is cleared
        // otherwise.
        _headerEssenceQty.EnableInClassList("ll-stat-negative", !haveEssence);
        _warningLine.RemoveFromClassList("temper-warning-line--bindrisk");
        // Applies to an unbound item at tier sum 4, one below the maxed threshold; OnCtaClicked
        // asks for confirmation in the same case.
        bool bindRiskWarning = !isBound && tierSum == 4;

        if (_payload.weeklyQuestOnCooldown)
        {
            _warningLine.text = LocalizationManager.Localize(
                "ui.temper.warning.cooldown", _payload.weeklyQuestCooldownResetDisplay);
            _costQty.RemoveFromClassList("ll-stat-negative");
            _ctaButton.SetEnabled(false);
            return;
        }

        if (!haveEssence)
        {
            _warningLine.text = string.Empty;
            _costQty.AddToClassList("ll-stat-negative");
            _ctaButton.SetEnabled(false);
            return;
        }

        if (bindRiskWarning)
        {
            _warningLine.text = LocalizationManager.Localize("ui.temper.warning.bindrisk");
            _warningLine.AddToClassList("temper-warning-line--bindrisk");
            _costQty.RemoveFromClassList("ll-stat-negative");
            _ctaButton.SetEnabled(!_temperInFlight);
            return;
        }

        if (isBound)
        {
            _warningLine.text = LocalizationManager.Localize("ui.temper.warning.bound");
            _costQty.RemoveFromClassList("ll-stat-negative");
            _ctaButton.SetEnabled(!_temperInFlight);
        }
        else
        {
            _warningLine.text = string.Empty;
            _costQty.RemoveFromClassList("ll-stat-negative");
            _ctaButton.SetEnabled(!_temperInFlight);
        }
    }

    // ==== Temper request ====

    private void OnCtaClicked()
    {
        if (_temperInFlight || _selectedItemUid <= 0)
            return;

        var entry = FindEligibleByUid(_selectedItemUid);
        if (entry != null && !IsEffectivelyBound(entry) && entry.tierSum == 4)
        {
            ShowBindConfirmModal(entry);
            return;
        }

        BeginTemperAttempt();
    }

    private void ShowBindConfirmModal(RailEntry entry)
    {
        _localization.Bind(_bindConfirmTitle, () => LocalizationManager.Localize("ui.temper.bindconfirm.title"));
        _localization.Bind(_bindConfirmBody, () => LocalizationManager.Localize(
            "ui.temper.bindconfirm.body", ResolveItemName(entry.item.itemID)));
        _localization.Bind(_bindConfirmCancelBtn, () => LocalizationManager.Localize("ui.temper.bindconfirm.cancel"));
        _localization.Bind(_bindConfirmOkBtn, () => LocalizationManager.Localize("ui.temper.bindconfirm.ok"));
        _bindConfirmModal.style.display = DisplayStyle.Flex;
    }

    private void HideBindConfirmModal()
    {
        _bindConfirmModal.style.display = DisplayStyle.None;
    }

    private void OnBindConfirmCancelClicked()
    {
        HideBindConfirmModal();
    }

    private void OnBindConfirmOkClicked()
    {
        HideBindConfirmModal();
        BeginTemperAttempt();
    }

    /// <summary>
    /// Re-checks the feature gate and the guards, then sets the in-flight flag, disables the CTA
    /// and restarts the timeout before sending the command, so repeat clicks are ignored until a
    /// result or timeout.
    /// </summary>
    private void BeginTemperAttempt()
    {
        if (HoldTempering())
            return;

        if (_temperInFlight || _selectedItemUid <= 0)
            return;

        var pg = ResolveLocalPlayerGeneral();
        if (pg == null)
        {
            ShowToast(() => LocalizationManager.Localize("ui.temper.toast.unavailable"), isError: true);
            return;
        }

        _temperInFlight = true;
        _ctaButton.SetEnabled(false);
        StopSpinnerSafety();
        _spinnerSafetyRoutine = StartCoroutine(SpinnerSafetyRoutine());
        pg.CmdTemperItem(_selectedItemUid);
    }

    /// <summary>
    /// Fires only when no result arrived within SPINNER_SAFETY_SECONDS; OnTemperAttemptResult and
    /// StopSpinnerSafety stop it otherwise.
    /// </summary>
    private IEnumerator SpinnerSafetyRoutine()
    {
        yield return new WaitForSeconds(SPINNER_SAFETY_SECONDS);
        Debug.LogWarning($"[WARNING][{gameObject.scene.name}][{nameof(TemperingPanelController)}][{nameof(SpinnerSafetyRoutine)}] cmd_timeout — force_clearing_cta");
        _temperInFlight = false;
        RefreshActionState();
        ShowToast(() => LocalizationManager.Localize("ui.temper.toast.timeout"), isError: true);
    }

    private void StopSpinnerSafety()
    {
        if (_spinnerSafetyRoutine == null)
            return;

        StopCoroutine(_spinnerSafetyRoutine);
        _spinnerSafetyRoutine = null;
    }

    /// <summary>
    /// Uses the server count when given; otherwise re-reads the live materials list for
    /// live-inventory opens, or subtracts the cost locally, never below zero: 3 becomes 2, 0 stays
    /// 0.
    /// </summary>
    private void UpdateHeldEssenceAfterSuccess(int remainingEssence)
    {
        if (remainingEssence >= 0)
        {
            _payload.heldTemperEssence = remainingEssence;
        }
        else if (_openedFromLiveInventory)
        {
            var helper = ObjectHelper.Current;
            var essence = helper != null && helper.Inventory != null
                ? helper.Inventory.MaterialsList?.Find(m => m != null && m.Material_name == material.material_translation.temper_essence)
                : null;
            _payload.heldTemperEssence = essence != null ? essence.Amount_held : 0;
        }
        else
        {
            _payload.heldTemperEssence = Mathf.Max(0, _payload.heldTemperEssence - TEMPER_COST_QTY);
        }

        _headerEssenceQty.text = _payload.heldTemperEssence.ToString();
        RenderCost();
        RefreshActionState();
    }

    private void FlashModRow(int slotIndex)
    {
        var row = _modRow[slotIndex];
        if (row == null) return;
        row.AddToClassList("temper-mod-row--flash");
        // Removes the flash class after FLASH_DURATION_MS; adding it again within that time simply
        // keeps the class.
        row.schedule.Execute(() => row.RemoveFromClassList("temper-mod-row--flash")).ExecuteLater((long)FLASH_DURATION_MS);
    }

    private void PulsePip(int slotIndex)
    {
        // Bounds-checked so an invalid slot index yields no animation instead of an exception.
        var icon = slotIndex >= 0 && slotIndex < _modTierIcon.Length ? _modTierIcon[slotIndex] : null;
        if (icon == null) return;
        icon.AddToClassList("temper-pip--pulse");
        icon.schedule.Execute(() => icon.RemoveFromClassList("temper-pip--pulse")).ExecuteLater((long)PIP_PULSE_DURATION_MS);
    }

    private void FlashBoundBadge()
    {
        if (_itemBoundIcon == null) return;
        _itemBoundIcon.AddToClassList("temper-item-bound-icon--flash");
        _itemBoundIcon.schedule.Execute(() => _itemBoundIcon.RemoveFromClassList("temper-item-bound-icon--flash")).ExecuteLater((long)FLASH_DURATION_MS);
    }

    /// <summary>
    /// Unknown or empty error codes fall back to the generic failure text.
    /// </summary>
    private static string ResolveFailureToast(string errorCode)
    {
        if (!string.IsNullOrEmpty(errorCode) && ErrorCodeLocalizationKeys.TryGetValue(errorCode, out string key))
            return LocalizationManager.Localize(key);
        return LocalizationManager.Localize("ui.temper.toast.failed_generic");
    }

    /// <summary>
    /// Shows the message in the panel's notice label while the panel is displayed, playing an error
    /// sound for errors; otherwise routes it to the notification handler for 2.5 seconds.
    /// Visibility is read from resolvedStyle.
    /// </summary>
    private static void ShowToast(Func<string> message, bool isError = false)
    {
        if (_instance != null && _instance._root != null && _instance._root.resolvedStyle.display != DisplayStyle.None)
        {
            if (isError)
                ObjectHelper.Current?.trigger_SFX_UI("ui_error");
            _instance.ShowV3Notice(message);
            return;
        }

        var helper = ObjectHelper.Current;
        if (helper != null && helper.NotificationHandler != null)
        {
            if (isError)
                helper.NotificationHandler.UpdateLocalizedWarningsTimed(message, 2.5f);
            else
                helper.NotificationHandler.UpdateLocalizedInfoTimed(message, 2.5f);
        }
    }

    private static PlayerGeneral ResolveLocalPlayerGeneral()
    {
        return ArmoryIconHelper.FindLocalPlayer(ObjectHelper.Current);
    }

    // ==== Consent / info modal ====

    private void MaybeShowConsentModal()
    {
        _localization.Bind(_consentTitle, () => LocalizationManager.Localize("ui.temper.consent.title"));
        _localization.Bind(_consentBody, () => LocalizationManager.Localize("ui.temper.consent.body"));
        _localization.Bind(_consentOkBtn, () => LocalizationManager.Localize("ui.temper.consent.ok"));

        bool seen = PlayerPrefs.GetInt(ResolveConsentPrefKey(), 0) == 1;
        _consentModal.style.display = seen ? DisplayStyle.None : DisplayStyle.Flex;
    }

    private void OnConsentOkClicked()
    {
        // Save flushes PlayerPrefs so the flag survives a crash before a normal save.
        PlayerPrefs.SetInt(ResolveConsentPrefKey(), 1);
        PlayerPrefs.Save();
        _consentModal.style.display = DisplayStyle.None;
    }

    /// <summary>
    /// Deletes the base key and the key for the current player only; keys stored under other
    /// nicknames stay.
    /// </summary>
    public static void ResetConsentSeen()
    {
        PlayerPrefs.DeleteKey(CONSENT_SEEN_PREF_KEY);
        PlayerPrefs.DeleteKey(ResolveConsentPrefKey());
        PlayerPrefs.Save();
    }

    /// <summary>
    /// With a nickname the key is temper_consent_seen_ followed by that nickname; without a local
    /// player or nickname it is the base key.
    /// </summary>
    private static string ResolveConsentPrefKey()
    {
        var pg = ArmoryIconHelper.FindLocalPlayer(ObjectHelper.Current);
        var account = pg != null ? pg.GetComponent<PlayerAccountInfo>() : null;
        string nickname = account != null ? account.PlayerNickname : null;
        return !string.IsNullOrEmpty(nickname) ? CONSENT_SEEN_PREF_KEY + "_" + nickname : CONSENT_SEEN_PREF_KEY;
    }

    /// <summary>
    /// Reuses the consent modal as an about screen; pressing OK there also writes the seen flag.
    /// </summary>
    private void OnFooterInfoClicked()
    {
        _localization.Bind(_consentTitle, () => LocalizationManager.Localize("ui.temper.consent.title"));
        _localization.Bind(_consentBody, () => LocalizationManager.Localize("ui.temper.consent.body"));
        _localization.Bind(_consentOkBtn, () => LocalizationManager.Localize("ui.temper.consent.ok"));
        _consentModal.style.display = DisplayStyle.Flex;
    }

    private void OnItemInfoClicked()
    {
        var entry = FindEligibleByUid(_selectedItemUid);
        if (entry != null)
            ShowV3Details(entry);
    }

    /// <summary>
    /// The header essence tap and the cost pill open the same tooltip, whose texts are keyed by a
    /// fixed material id.
    /// </summary>
    private void OnEssenceTooltipRequested(ClickEvent evt)
    {
        int essenceId = 193;
        _localization.Bind(_essenceTooltipTitle, () => LocalizationManager.Localize($"material.name.{essenceId}"));
        _localization.Bind(_essenceTooltipDesc, () => LocalizationManager.Localize($"material.desc.{essenceId}"));
        _essenceTooltipModal.style.display = DisplayStyle.Flex;
    }

    /// <summary>
    /// Registered on both the backdrop and the content, so a click anywhere on the tooltip closes
    /// it.
    /// </summary>
    private void OnEssenceTooltipDismissRequested(ClickEvent evt)
    {
        _essenceTooltipModal.style.display = DisplayStyle.None;
    }

    /// <summary>
    /// Parses the temper token for the current season. If that fails, returns a default token with
    /// six zero tiers, unbound, that still carries the item's elemental block so elemental rows can
    /// render.
    /// </summary>
    private SeasonalItemToken ResolveToken(InventoryItem item, out bool parsedOk)
    {
        if (SeasonalItemTokenReader.TryParseTemper(item.meta_data, _payload.currentSeason, out SeasonalItemToken parsed))
        {
            parsedOk = true;
            return parsed;
        }

        parsedOk = false;
        ItemElementalBlock elemental = null;
        if (ItemElementalReader.TryParse(item.meta_data, out ItemElementalBlock block))
            elemental = block;

        return new SeasonalItemToken
        {
            v = 1,
            season = _payload.currentSeason,
            type = "temper",
            tiers = new int[TOTAL_MOD_SLOT_COUNT],
            bound = 0,
            elem = elemental
        };
    }

    /// <summary>
    /// Unsubscribes from the static feature event and disposes the localization tree so neither
    /// outlives this object.
    /// </summary>
    private void OnDestroy()
    {
        FeatureStateReader.Changed -= OnFeatureStateChanged;
        _localization?.Dispose();
    }

    /// <summary>
    /// Registers the instance and hides the panel until an open call runs Setup.
    /// </summary>
    private void Awake()
    {
        _instance = this;
        if (uiDocument == null)
            uiDocument = GetComponent<UIDocument>();

        _uiBindingsAreValid = TryBindUiElements();
        _tooltipHelper = new ArmoryTooltipHelper(this, ObjectHelper.Current);
        SetPanelVisible(false);
    }

    /// <summary>
    /// Binding runs again because OnDisable cleared it; the remove-then-add keeps one feature
    /// subscription, and the immediate check applies the current flag state.
    /// </summary>
    private void OnEnable()
    {
        FeatureStateReader.Changed -= OnFeatureStateChanged;
        FeatureStateReader.Changed += OnFeatureStateChanged;
        _uiBindingsAreValid = TryBindUiElements();
        if (_uiBindingsAreValid) RegisterEvents();
        OnFeatureStateChanged();
    }

    /// <summary>
    /// Stops every timer, coroutine and handler, and marks bindings invalid so OnEnable binds from
    /// scratch.
    /// </summary>
    private void OnDisable()
    {
        FeatureStateReader.Changed -= OnFeatureStateChanged;
        HideV3Details();
        _v3NoticeTimer?.Pause();
        StopSpinnerSafety();
        _searchDebounceSchedule?.Pause();
        if (_uiBindingsAreValid) UnregisterEvents();
        _uiBindingsAreValid = false;
    }

    /// <summary>
    /// Indexed by slot 0-5 and filled in TryBindUiElements; AllModSlotBindingsPresent requires
    /// every entry.
    /// </summary>
    private readonly VisualElement[] _modRow = new VisualElement[TOTAL_MOD_SLOT_COUNT];
    private readonly Label[] _modName = new Label[TOTAL_MOD_SLOT_COUNT];
    private readonly Label[] _modValue = new Label[TOTAL_MOD_SLOT_COUNT];
    private readonly VisualElement[] _modTierIcon = new VisualElement[TOTAL_MOD_SLOT_COUNT];
    private readonly Label[] _modTierCount = new Label[TOTAL_MOD_SLOT_COUNT];
    private readonly Label[] _modNext = new Label[TOTAL_MOD_SLOT_COUNT];

    /// <summary>
    /// Rebuilt on each Setup; the same entry objects back the rail rows, the selection and result
    /// updates.
    /// </summary>
    private readonly List<RailEntry> _eligibleRail = new List<RailEntry>();
    private readonly List<RailEntry> _ineligibleRail = new List<RailEntry>();

    /// <summary>
    /// Items whose useAs is outside this set are dropped before eligibility and appear in neither
    /// rail list.
    /// </summary>
    private static readonly HashSet<Item.UseAs> EligibleUseAs = new HashSet<Item.UseAs>
    {
        Item.UseAs.RightHand, Item.UseAs.LeftHand,
        Item.UseAs.Helmet, Item.UseAs.Belt,
        Item.UseAs.Chest, Item.UseAs.Gloves,
        Item.UseAs.Pants, Item.UseAs.Boots,
        Item.UseAs.Neck, Item.UseAs.Ring
    };

    /// <summary>
    /// Maps server error codes to localization keys; any code not listed gets the generic failure
    /// text.
    /// </summary>
    private static readonly Dictionary<string, string> ErrorCodeLocalizationKeys = new Dictionary<string, string>
    {
        { "ERR_FEATURE_DISABLED", "ui.temper.err.feature_disabled" },
        { "ERR_SEASON_UNKNOWN", "ui.temper.err.season_unknown" },
        { "ERR_TEMPER_BUSY", "ui.temper.err.temper_busy" },
        { "ERR_ITEM_NOT_FOUND", "ui.temper.err.item_not_found" },
        { "ERR_ITEM_IN_TRADE", "ui.temper.err.item_in_trade" },
        { "ERR_ITEM_NOT_EQUIPPABLE", "ui.temper.err.item_not_equippable" },
        { "ERR_ITEM_LEVEL_TOO_LOW", "ui.temper.err.item_level_too_low" },
        { "ERR_ITEM_NO_MODS", "ui.temper.err.item_no_mods" },
        { "ERR_ITEM_MAXED", "ui.temper.err.item_maxed" },
        { "ERR_NOT_ENOUGH_MATERIALS", "ui.temper.err.not_enough_materials" },
        { "ERR_TEMPER_FAILED", "ui.temper.err.temper_failed" },
        { "ERR_NOT_ENOUGH_BARS", "ui.temper.err.not_enough_bars" },
        { "ERR_BAR_MISSING", "ui.temper.err.bar_missing" },
        { "ERR_SKILLS_LOADING", "ui.temper.err.skills_loading" },
        { "ERR_ITEM_LOCKED", "ui.temper.err.item_locked" },
        { "ERR_ITEM_EQUIPPED", "ui.temper.err.item_equipped" }
    };

    /// <summary>
    /// Mutable per-item record: a result changes token and tierSum in place, and the row references
    /// let the rail update without a rebuild.
    /// </summary>
    private sealed class RailEntry
    {
        public InventoryItem item;
        public Item itemData;
        public bool isEquipped;
        public IneligibleReason ineligibleReason;
        public SeasonalItemToken token;
        public int tierSum;
        public bool tokenParsedOk;
        public VisualElement row;
        public VisualElement railPipRow;
        public Label railBadge;
    }

    // ==== Window close / shared popup helpers ====

    private void OnCloseClicked()
    {
        HideV3Details();
        StopSpinnerSafety();
        SetPanelVisible(false);
    }

    private void SetPanelVisible(bool visible)
    {
        if (_root == null) return;
        _root.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
    }

    // ==== Modifier rows ====
    // Rows 0-2 show regular mods, rows 3-5 elemental mods (ItemElementalReader).

    private void UpdateTierChevron(VisualElement icon, Label countLabel, int tier)
    {
        if (icon == null || countLabel == null) return;
        var chip = icon.parent;
        int clamped = Mathf.Clamp(tier, 0, 3);
        if (chip != null) chip.style.display = DisplayStyle.Flex;

        if (clamped <= 0)
        {
            icon.style.display = DisplayStyle.None;
            icon.style.backgroundImage = StyleKeyword.Null;
            countLabel.text = "0";
            if (chip != null) chip.AddToClassList("temper-tier-chip--empty");
            return;
        }

        icon.style.display = DisplayStyle.Flex;
        AssignSprite(icon, ResolveTemperTierSprite(clamped));
        countLabel.text = clamped.ToString();
        if (chip != null) chip.RemoveFromClassList("temper-tier-chip--empty");
    }

    private static Sprite ResolveTemperTierSprite(int tier)
    {
        if (list_of_resourcesDB.instance == null) return null;
        switch (Mathf.Clamp(tier, 1, 3))
        {
            case 1: return list_of_resourcesDB.instance.getCachedSpriteFromUi2Atlas("temper_tier1");
            case 2: return list_of_resourcesDB.instance.getCachedSpriteFromUi2Atlas("temper_tier2");
            case 3: return list_of_resourcesDB.instance.getCachedSpriteFromUi2Atlas("temper_tier3");
            default: return null;
        }
    }

    /// <summary>
    /// Tiers outside 1-3 have no delta class.
    /// </summary>
    private static string TierDeltaClassFor(int tier)
    {
        switch (tier)
        {
            case 1: return "temper-delta--yellow";
            case 2: return "temper-delta--orange";
            case 3: return "temper-delta--red";
            default: return string.Empty;
        }
    }

    /// <summary>
    /// A missing localization key falls back to "Item #" plus the id.
    /// </summary>
    private static string ResolveItemName(int itemId)
    {
        try { return LocalizationManager.Localize("item.name." + itemId); }
        catch (KeyNotFoundException) { return "Item #" + itemId; }
    }

    /// <summary>
    /// Up to two decimals in the current culture: 12.345 gives "12.35", 12 gives "12".
    /// </summary>
    private static string FormatModValue(float value)
    {
        return value.ToString("0.##");
    }

    private static Sprite ResolveTemperEssenceSprite()
    {
        if (list_of_resourcesDB.instance == null) return null;
        return list_of_resourcesDB.instance.getItemIcon(material.material_translation.temper_essence);
    }

    private static Sprite ResolveLockSprite()
    {
        return list_of_resourcesDB.instance != null
            ? list_of_resourcesDB.instance.getCachedSpriteFromUi2Atlas("inventory_pilot_lock")
            : null;
    }

    private static Sprite ResolveInfoSprite()
    {
        return list_of_resourcesDB.instance != null
            ? list_of_resourcesDB.instance.getSpriteFromUi2Atlas("question")
            : null;
    }

    /// <summary>
    /// A null sprite leaves the existing background unchanged.
    /// </summary>
    private static void AssignSprite(VisualElement element, Sprite sprite)
    {
        if (element == null || sprite == null) return;
        element.style.backgroundImage = new StyleBackground(sprite);
        element.style.unityBackgroundScaleMode = ScaleMode.ScaleToFit;
    }

    private bool AllModSlotBindingsPresent()
    {
        for (int i = 0; i < TOTAL_MOD_SLOT_COUNT; i++)
        {
            if (_modRow[i] == null || _modName[i] == null || _modValue[i] == null || _modNext[i] == null ||
                _modTierIcon[i] == null || _modTierCount[i] == null)
                return false;
        }

        return true;
    }

    // ==== Panel open / setup ====

    private bool TryBindUiElements()
    {
        if (uiDocument == null)
            uiDocument = GetComponent<UIDocument>();
        if (uiDocument == null)
        {
            Debug.LogWarning($"[WARNING][{nameof(TemperingPanelController)}][{nameof(TryBindUiElements)}] UIDocument is missing.");
            return false;
        }

        _root = uiDocument.rootVisualElement;
        if (_root == null)
        {
            Debug.LogWarning($"[WARNING][{nameof(TemperingPanelController)}][{nameof(TryBindUiElements)}] UIDocument rootVisualElement is null.");
            return false;
        }

        _title = _root.Q<Label>("temper-title");
        PanelWindowSizing.HeaderIdentity(_title, "Crafting");
        _headerEssenceIcon = _root.Q<VisualElement>("temper-header-essence-icon");
        _headerEssenceQty = _root.Q<Label>("temper-header-essence-qty");
        _headerEssenceTap = _root.Q<VisualElement>("temper-header-essence-tap");
        _closeButton = _root.Q<Button>("temper-close-btn");

        _essenceTooltipModal = _root.Q<VisualElement>("temper-essence-tooltip-modal");
        _essenceTooltipBackdrop = _root.Q<VisualElement>("temper-essence-tooltip-backdrop");
        _essenceTooltipContent = _root.Q<VisualElement>("temper-essence-tooltip-content");
        _essenceTooltipTitle = _root.Q<Label>("temper-essence-tooltip-title");
        _essenceTooltipDesc = _root.Q<Label>("temper-essence-tooltip-desc");

        _emptyCard = _root.Q<VisualElement>("temper-empty-card");
        _emptyTitle = _root.Q<Label>("temper-empty-title");
        _emptyHint = _root.Q<Label>("temper-empty-hint");

        _contentRow = _root.Q<VisualElement>("temper-content-row");
        _railEquippedSection = _root.Q<VisualElement>("temper-rail-equipped-section");
        _railListEquipped = _root.Q<VisualElement>("temper-rail-list-equipped");
        _railHeaderEquipped = _root.Q<Label>("temper-rail-header-equipped");
        _railInventorySection = _root.Q<VisualElement>("temper-rail-inventory-section");
        _railListInventory = _root.Q<VisualElement>("temper-rail-list-inventory");
        _railHeaderInventory = _root.Q<Label>("temper-rail-header-inventory");
        _railIneligibleSection = _root.Q<VisualElement>("temper-rail-ineligible-section");
        _railHeaderIneligible = _root.Q<Label>("temper-rail-header-ineligible");
        _railListIneligible = _root.Q<VisualElement>("temper-rail-list-ineligible");
        _railNoMatches = _root.Q<Label>("temper-rail-no-matches");
        _railSearchInput = _root.Q<TextField>("temper-rail-search-input");
        _railFilterAll = _root.Q<Button>("temper-rail-filter-all");
        _railFilterWeapons = _root.Q<Button>("temper-rail-filter-weapons");
        _railFilterArmor = _root.Q<Button>("temper-rail-filter-armor");
        _railFilterJewelry = _root.Q<Button>("temper-rail-filter-jewelry");
        _railFilterShowMaxed = _root.Q<Button>("temper-rail-filter-showmaxed");

        _itemIconWrap = _root.Q<VisualElement>("temper-item-icon-wrap");
        _itemIcon = _root.Q<VisualElement>("temper-item-icon");
        _itemName = _root.Q<Label>("temper-item-name");
        _itemBadge = _root.Q<Label>("temper-item-badge");
        _itemBoundIcon = _root.Q<VisualElement>("temper-item-bound-icon");
        _itemEnchant = _root.Q<Label>("temper-item-enchant");
        _itemHits = _root.Q<Label>("temper-item-hits");
        _itemInfoBtn = _root.Q<Button>("temper-item-info-btn");

        for (int i = 0; i < TOTAL_MOD_SLOT_COUNT; i++)
        {
            _modRow[i] = _root.Q<VisualElement>($"temper-mod-row-{i}");
            _modName[i] = _root.Q<Label>($"temper-mod-name-{i}");
            _modValue[i] = _root.Q<Label>($"temper-mod-value-{i}");
            _modNext[i] = _root.Q<Label>($"temper-mod-next-{i}");
            _modTierIcon[i] = _root.Q<VisualElement>($"temper-mod-{i}-tier-icon");
            _modTierCount[i] = _root.Q<Label>($"temper-mod-{i}-tier-count");
        }
        _costCard = _root.Q<VisualElement>("temper-cost-card");
        _costIcon = _root.Q<VisualElement>("temper-cost-icon");
        _costPillTap = _root.Q<VisualElement>("temper-cost-pill-tap");
        _costQty = _root.Q<Label>("temper-cost-qty");
        _costHint = _root.Q<Label>("temper-cost-hint");
        _fullyTemperedRow = _root.Q<VisualElement>("temper-fullytempered-row");
        _warningLine = _root.Q<Label>("temper-warning-line");
        _fullyTemperedLabel = _root.Q<Label>("temper-fully-tempered-label");
        _ctaButton = _root.Q<Button>("temper-cta");

        _bindConfirmModal = _root.Q<VisualElement>("temper-bindconfirm-modal");
        _bindConfirmTitle = _root.Q<Label>("temper-bindconfirm-title");
        _bindConfirmBody = _root.Q<Label>("temper-bindconfirm-body");
        _bindConfirmCancelBtn = _root.Q<Button>("temper-bindconfirm-cancel");
        _bindConfirmOkBtn = _root.Q<Button>("temper-bindconfirm-ok");

        _footerNotice = _root.Q<Label>("temper-footer-notice");
        _footerInfoBtn = _root.Q<Button>("temper-footer-info-btn");

        _consentModal = _root.Q<VisualElement>("temper-consent-modal");
        _consentTitle = _root.Q<Label>("temper-consent-title");
        _consentBody = _root.Q<Label>("temper-consent-body");
        _consentOkBtn = _root.Q<Button>("temper-consent-ok");

        bool bound =
            _title != null && _closeButton != null &&
            _contentRow != null &&
            _railListEquipped != null && _railListInventory != null && _railListIneligible != null &&
            _railSearchInput != null &&
            _railFilterAll != null && _railFilterWeapons != null && _railFilterArmor != null &&
            _railFilterJewelry != null && _railFilterShowMaxed != null && _railNoMatches != null &&
            _itemIconWrap != null && _itemIcon != null && _itemName != null &&
            _ctaButton != null && _warningLine != null &&
            _fullyTemperedLabel != null &&
            _consentModal != null &&
            _railHeaderEquipped != null && _railHeaderInventory != null && _railHeaderIneligible != null &&
            _costCard != null && _costHint != null && _fullyTemperedRow != null &&
            _footerNotice != null && _headerEssenceQty != null &&
            _itemInfoBtn != null &&
            _footerInfoBtn != null &&
            _consentTitle != null && _consentBody != null && _consentOkBtn != null &&
            _itemBadge != null && _itemBoundIcon != null && _itemEnchant != null && _itemHits != null &&
            AllModSlotBindingsPresent() &&
            _bindConfirmModal != null && _bindConfirmTitle != null && _bindConfirmBody != null &&
            _bindConfirmCancelBtn != null && _bindConfirmOkBtn != null &&
            _headerEssenceTap != null && _costPillTap != null &&
            _essenceTooltipModal != null && _essenceTooltipBackdrop != null && _essenceTooltipContent != null &&
            _essenceTooltipTitle != null && _essenceTooltipDesc != null;

        if (!bound)
            Debug.LogWarning($"[WARNING][{nameof(TemperingPanelController)}][{nameof(TryBindUiElements)}] One or more required UI elements were not found.");

        if (bound && _localizedRoot != _root)
        {
            _localization?.Dispose();
            _localizedRoot = _root;
            _localization = new LocalizedVisualTree(_root, RefreshLocalizedText);
        }

        return bound;
    }

    /// <summary>
    /// Skipped while already registered or while bindings are invalid, so every handler is attached
    /// exactly once.
    /// </summary>
    private void RegisterEvents()
    {
        if (_eventsRegistered || !_uiBindingsAreValid)
            return;

        _closeButton.clicked += OnCloseClicked;
        _ctaButton.clicked += OnCtaClicked;
        _itemInfoBtn.clicked += OnItemInfoClicked;
        _footerInfoBtn.clicked += OnFooterInfoClicked;
        _consentOkBtn.clicked += OnConsentOkClicked;
        _bindConfirmCancelBtn.clicked += OnBindConfirmCancelClicked;
        _bindConfirmOkBtn.clicked += OnBindConfirmOkClicked;
        _railSearchInput.RegisterValueChangedCallback(OnRailSearchChanged);
        _railFilterAll.clicked += OnRailFilterAllClicked;
        _railFilterWeapons.clicked += OnRailFilterWeaponsClicked;
        _railFilterArmor.clicked += OnRailFilterArmorClicked;
        _railFilterJewelry.clicked += OnRailFilterJewelryClicked;
        _railFilterShowMaxed.clicked += OnRailFilterShowMaxedClicked;
        _headerEssenceTap.RegisterCallback<ClickEvent>(OnEssenceTooltipRequested);
        _costPillTap.RegisterCallback<ClickEvent>(OnEssenceTooltipRequested);
        _essenceTooltipBackdrop.RegisterCallback<ClickEvent>(OnEssenceTooltipDismissRequested);
        _essenceTooltipContent.RegisterCallback<ClickEvent>(OnEssenceTooltipDismissRequested);

        _eventsRegistered = true;
    }

    private void UnregisterEvents()
    {
        if (!_eventsRegistered)
            return;

        _closeButton.clicked -= OnCloseClicked;
        _ctaButton.clicked -= OnCtaClicked;
        _itemInfoBtn.clicked -= OnItemInfoClicked;
        _footerInfoBtn.clicked -= OnFooterInfoClicked;
        _consentOkBtn.clicked -= OnConsentOkClicked;
        _bindConfirmCancelBtn.clicked -= OnBindConfirmCancelClicked;
        _bindConfirmOkBtn.clicked -= OnBindConfirmOkClicked;
        _railSearchInput.UnregisterValueChangedCallback(OnRailSearchChanged);
        _railFilterAll.clicked -= OnRailFilterAllClicked;
        _railFilterWeapons.clicked -= OnRailFilterWeaponsClicked;
        _railFilterArmor.clicked -= OnRailFilterArmorClicked;
        _railFilterJewelry.clicked -= OnRailFilterJewelryClicked;
        _railFilterShowMaxed.clicked -= OnRailFilterShowMaxedClicked;
        _headerEssenceTap.UnregisterCallback<ClickEvent>(OnEssenceTooltipRequested);
        _costPillTap.UnregisterCallback<ClickEvent>(OnEssenceTooltipRequested);
        _essenceTooltipBackdrop.UnregisterCallback<ClickEvent>(OnEssenceTooltipDismissRequested);
        _essenceTooltipContent.UnregisterCallback<ClickEvent>(OnEssenceTooltipDismissRequested);

        _eventsRegistered = false;
    }

    /// <summary>
    /// The first change creates the scheduled item; later changes pause it, and ExecuteLater
    /// restarts the delay. Three keys typed 100 ms apart give one rebuild 200 ms after the last.
    /// </summary>
    private void OnRailSearchChanged(ChangeEvent<string> evt)
    {
        if (_searchDebounceSchedule == null)
            _searchDebounceSchedule = _railSearchInput.schedule.Execute(ApplyDebouncedSearch);
        else
            _searchDebounceSchedule.Pause();

        _searchDebounceSchedule.ExecuteLater(SEARCH_DEBOUNCE_MS);
    }

    private void ApplyDebouncedSearch()
    {
        // The query is read when the timer fires, not from the event, so the latest text is used.
        _railSearchFilter = _railSearchInput.value ?? string.Empty;
        RenderRail();
    }

    private void OnRailFilterAllClicked()
    {
        SetSlotFilter(SlotFamilyFilter.All);
    }

    private void OnRailFilterWeaponsClicked()
    {
        SetSlotFilter(SlotFamilyFilter.Weapons);
    }

    private void OnRailFilterArmorClicked()
    {
        SetSlotFilter(SlotFamilyFilter.Armor);
    }

    private void OnRailFilterJewelryClicked()
    {
        SetSlotFilter(SlotFamilyFilter.Jewelry);
    }

    /// <summary>
    /// Toggles only the maxed visibility; the slot filter and search stay as they are.
    /// </summary>
    private void OnRailFilterShowMaxedClicked()
    {
        _showFullyTempered = !_showFullyTempered;
        _railFilterShowMaxed.EnableInClassList("ll-toggle-pill--active", _showFullyTempered);
        RenderRail();
    }

    /// <summary>
    /// Exactly one slot pill is marked active; the show-maxed pill is independent.
    /// </summary>
    private void SetSlotFilter(SlotFamilyFilter filter)
    {
        _slotFilter = filter;
        _railFilterAll.EnableInClassList("ll-toggle-pill--active", filter == SlotFamilyFilter.All);
        _railFilterWeapons.EnableInClassList("ll-toggle-pill--active", filter == SlotFamilyFilter.Weapons);
        _railFilterArmor.EnableInClassList("ll-toggle-pill--active", filter == SlotFamilyFilter.Armor);
        _railFilterJewelry.EnableInClassList("ll-toggle-pill--active", filter == SlotFamilyFilter.Jewelry);
        RenderRail();
    }

    private enum SlotFamilyFilter { All, Weapons, Armor, Jewelry }
    private SlotFamilyFilter _slotFilter = SlotFamilyFilter.All;
    private string _railSearchFilter = string.Empty;
    private bool _showFullyTempered = false;
    private IVisualElementScheduledItem _searchDebounceSchedule;
    private enum IneligibleReason { NeedsAtLeastOneMod, BelowLevelFloor }
}
