/*
 * Runs the armory panel, a UI Toolkit window where the local player picks a loadout slot and saves
 * worn gear into it, equips, renames, re-icons, clears, unlocks or shares it. One instance is kept
 * as a singleton. Enabling the object binds the document's elements and builds the native view,
 * and disabling releases them again. Toggle only shows or hides an already bound panel. Each
 * action sends a command through the local player and marks a pending action with a spinner, which
 * ShowEquipResult, OnLoadoutSyncReceived, OnShareBuildResultReceived or the spinner timeout later
 * clear. Opening the panel re-checks the bank when its last sync is over a minute old, and sharing
 * starts a 30-second cooldown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Assets.SimpleLocalization;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UIElements;

public class ArmoryPanelController : MonoBehaviour
{
    public static ArmoryPanelController Instance { get; private set; }
    /// <summary>
    /// Compares against Time.timeAsDouble, so the cooldown runs on scaled game time, and an expiry
    /// of 0 always reads as inactive.
    /// </summary>
    bool IsShareCooldownActive => Time.timeAsDouble < _shareCooldownExpiresAt;

    private void Awake()
    {
        // A second copy destroys its whole GameObject, so the first registered panel stays the one
        // static callers reach.
        if (Instance != null && Instance != this) { Destroy(gameObject); return; }
        Instance = this;
        // The tooltip helper is made here and not in InitializeUI, because ReleaseDocumentBindings
        // nulls it and InitializeUI only recreates it when it is missing.
        _tooltipHelper = new ArmoryTooltipHelper(this, _objectHelper);
    }

    private void OnEnable()
    {
        // If InitializeUI fails, _isInitialized stays false and the panel is not shown; the object
        // stays active but empty.
        InitializeUI();
        if (!_isInitialized) return;
        _shown = true; _nativeView.Root.style.display = DisplayStyle.Flex; KeptWindow.Show(_nativeView.Root.parent);
        // Setting _bankSyncedAt to -999 makes every enable count as a stale bank. At unscaledTime
        // 10, 10 - (-999) = 1009 is not under 60, so OnShown syncs the bank again.
        _bankSyncedAt = -999f; OnShown();
    }

    private void OnDisable()
    {
        // Disabling tears down all document bindings and the owned panel settings. The next
        // OnEnable therefore rebuilds everything through InitializeUI.
        if (_shareCooldownCoroutine != null) StopCoroutine(_shareCooldownCoroutine);
        _shareCooldownCoroutine = null;
        _vipShop = null;
        _tooltipHelper?.StopAndRestore();
        _bankSyncHelper?.CancelPendingSync();
        // Falls back to looking the root up in the document when the native view was never built,
        // so a half-initialized panel is still hidden.
        var root = _nativeView?.Root ?? _uiDocument?.rootVisualElement?.Q<VisualElement>("armory-root");
        if (root != null) root.style.display = DisplayStyle.None;
        CleanupEventHandlers();
    }

    private void OnDestroy()
    {
        if (_shareCooldownCoroutine != null) StopCoroutine(_shareCooldownCoroutine);
        _bankSyncHelper?.CancelPendingSync();
        _spinnerHelper?.Cleanup();
        _tooltipHelper?.StopAndRestore();
        if (Instance == this) Instance = null;
    }
    
    public bool IsShown => gameObject.activeSelf && _shown;
    /// <summary>
    /// True when the panel is bound but was hidden through Hide, which keeps the object active and
    /// its bindings alive.
    /// </summary>
    public bool IsBuilt => gameObject.activeSelf && _isInitialized && !_shown;

    public void Toggle() { if (IsShown) Hide(); else Show(); }

    private void Show()
    {
        _shown = true;
        // Activating the object runs OnEnable, which does the full show, so this path returns
        // right away to avoid showing twice.
        if (!gameObject.activeSelf) { gameObject.SetActive(true); return; }
        if (!_isInitialized) InitializeUI();
        if (!_isInitialized) return;
        _nativeView.Root.style.display = DisplayStyle.Flex; KeptWindow.Show(_nativeView.Root.parent); OnShown();
    }

    private void Hide()
    {
        // Unlike OnDisable, this keeps every binding and only stops the cooldown routine and
        // pending helpers, so the next Show can reuse the built view.
        _shown = false;
        if (_shareCooldownCoroutine != null) StopCoroutine(_shareCooldownCoroutine);
        _shareCooldownCoroutine = null;
        _vipShop = null;
        _tooltipHelper?.StopAndRestore();
        _bankSyncHelper?.CancelPendingSync();
        KeptWindow.Hide(_nativeView?.Root?.parent);
    }

    private void OnShown()
    {
        Debug.Log("[INFO][ArmoryPanelController][OnShown] armory_opened");
        // The bank counts as verified only if the helper has synced and that sync is younger than
        // BANK_RESYNC_SECONDS of unscaled time.
        bool bankVerified = _bankSyncHelper != null && _bankSyncHelper.HasSyncedBank && Time.unscaledTime - _bankSyncedAt < BANK_RESYNC_SECONDS;
        // Fast path: nothing arrived while hidden and the bank is fresh, so the view is left as it
        // was and only the cooldown display, which Hide stopped, is restarted.
        if (bankVerified && !_changedWhileHidden) { RestartShareCooldown(); return; }
        _changedWhileHidden = false;
        // A full reopen drops the selection, so RefreshUI shows the sets overview instead of a
        // slot that may no longer match the data.
        _selectedSlot = -1;
        ArmoryLoadoutStatusHelper.RevalidateLoadoutStatuses(null);
        if (!bankVerified)
        {
            _nativeView.SetFeedback(() => L("ui.armory.bank.checking", "Checking bank..."));
            // Refreshes once before the sync attempt so the "Checking bank" state shows at once.
            // The helper also gets RefreshUI to call when its sync progresses.
            RefreshUI();
            // The sync time is recorded only when the helper reports that the attempt started or
            // succeeded. Otherwise the next open tries again.
            if (_bankSyncHelper?.TrySyncBankOnPanelOpen(_objectHelper, _spinnerHelper, RefreshUI) == true) _bankSyncedAt = Time.unscaledTime;
        }
        RefreshUI();
        RestartShareCooldown();
    }

    private void RestartShareCooldown()
    {
        // A cooldown still running from before a hide gets a new display routine. An expired one
        // is cleared, and the buttons are re-enabled unless a spinner is up.
        if (IsShareCooldownActive) _shareCooldownCoroutine = StartCoroutine(ShareCooldownRoutine());
        else { _shareCooldownExpiresAt = 0; if (_shareCooldownLabel != null) _shareCooldownLabel.text = ""; ApplyActionState(_spinnerHelper == null || !_spinnerHelper.IsVisible); }
    }

    private IEnumerator ShareCooldownRoutine()
    {
        _shareButton?.SetEnabled(false);
        while (IsShareCooldownActive)
        {
            // The label shows whole seconds rounded up each frame. With 12.3 s left it reads 13,
            // and it shows 1 until the cooldown really ends.
            if (_shareCooldownLabel != null) _shareCooldownLabel.text = string.Format(L("ui.armory.cooldown", "Cooldown: {0}s"), Mathf.CeilToInt((float)(_shareCooldownExpiresAt - Time.timeAsDouble)));
            yield return null;
        }
        _shareCooldownExpiresAt = 0;
        if (_shareCooldownLabel != null) _shareCooldownLabel.text = "";
        _shareCooldownCoroutine = null;
        // Re-enables share through ApplyActionState, but only if no action spinner is visible at
        // that moment.
        ApplyActionState(_spinnerHelper == null || !_spinnerHelper.IsVisible);
    }

    private void Update()
    {
        // Escape closes the panel only while the VIP shop opened from here is not showing, and
        // only if MenuEscape grants this window the key.
        if (IsShown && _vipShop == null && MenuEscape.MayTakeBack && Input.GetKeyDown(KeyCode.Escape) && MenuEscape.TryTakeEscape(this, EscapeLayer.Window)) Toggle();
    }

    public void RefreshUI()
    {
        if (!_isInitialized) return;
        // A refresh while hidden is only recorded, so the next OnShown does a full rebuild instead
        // of the fast path.
        if (!_shown) { _changedWhileHidden = true; return; }
        PlayerGeneral player = ArmoryIconHelper.FindLocalPlayer(_objectHelper);
        // Fresh armory data from the local player replaces the cached copy. If there is no player,
        // the last data given to UpdateArmoryData is kept.
        if (player != null && player.armoryData != null) _armoryData = player.armoryData;
        _nativeView.BankVerified = _bankSyncHelper?.HasSyncedBank == true;
        _nativeView.CheckingBank = _bankSyncHelper?.IsWaitingForBankSync == true;
        // The selection is copied before the rebuild and applied again afterwards. If it no longer
        // fits, say slot 4 with only 3 slots now, the detail panel is cleared and the sets
        // overview is shown.
        int selectedSlot = _selectedSlot;
        RebuildSlotList();
        ArmoryIconHelper.UpdateGemCountLabel(_gemCountLabel, player);
        if (_armoryData == null || _armoryData.slots == null || _armoryData.slots.Count == 0) { _selectedSlot = -1; UpdateDetailPanel(null); return; }
        if (selectedSlot >= 0 && selectedSlot < _armoryData.slots.Count) SelectSlot(selectedSlot);
        else { UpdateDetailPanel(null); _nativeView.ShowSets(); }
    }

    public void UpdateArmoryData(ArmoryPlayerData data)
    {
        // Null input becomes empty data, so RefreshUI never sees a null _armoryData from this
        // path.
        _armoryData = data ?? new ArmoryPlayerData();
        RefreshUI();
    }

    public static void RevalidateLoadoutStatuses(bool bankListReceived = false)
    {
        // Loadout statuses are rechecked even when no panel exists. The instance part runs only
        // when one does.
        ArmoryLoadoutStatusHelper.RevalidateLoadoutStatuses(null); if (Instance == null) return;
        // When the server's bank list has arrived, the bank helper finishes its sync using the
        // spinner helper before the refresh reads its state.
        if (bankListReceived) Instance._bankSyncHelper?.CompleteSync(Instance._spinnerHelper);
        if (Instance._isInitialized) Instance.RefreshUI();
    }

    private static string L(string key, string fallback) => ArmoryLocalizationHelper.LocalizeWithFallback(key, fallback);

    public void ShowEquipResult(ArmoryEquipResult result, string missingSlots)
    {
        _actionPending = false; _pendingAction = null; _spinnerHelper?.StopFeedback();
        ArmoryLoadoutSlot targetSlot = _armoryData?.GetSlot(_selectedSlot);
        // The level warning set by OnEquipClicked is read once and cleared. It is prepended only
        // when the equip did not fully succeed.
        bool levelWarning = _levelWarning && result != ArmoryEquipResult.Success; _levelWarning = false;
        // The message is built as a function, so the view can rebuild it in the current language
        // instead of keeping a fixed string.
        Func<string> presentation = () =>
        {
            string text = levelWarning ? ArmoryLocalizationHelper.GetLevelRestrictionMessage() + "\n" : "";
            return text + (result == ArmoryEquipResult.Success ? ArmoryLocalizationHelper.LocalizeWithFallback("ui.armory.equip.success", "Loadout equipped successfully.")
                 : result == ArmoryEquipResult.Partial ? (string.IsNullOrWhiteSpace(missingSlots) ? ArmoryLocalizationHelper.LocalizeWithFallback("ui.armory.equip.partial", "Loadout equipped partially.") : string.Format(L("ui.armory.equip.missing.items", "Missing: {0}"), MissingItemNames(targetSlot, missingSlots)))
                 : result == ArmoryEquipResult.EmptyLoadout ? L("ui.armory.equip.empty", "This loadout is empty.")
                 : result == ArmoryEquipResult.InventoryFull ? ArmoryLocalizationHelper.LocalizeWithFallback("ui.armory.equip.inventoryfull", "Inventory is full. Free up space before equipping this loadout.")
                 : result == ArmoryEquipResult.Restricted ? (missingSlots == "wrong_class" ? ArmoryLocalizationHelper.GetWrongClassMessage() : ArmoryLocalizationHelper.GetSetRefusalMessage(missingSlots) ?? ArmoryLocalizationHelper.GetServerRestrictionMessage())
                 : ArmoryLocalizationHelper.LocalizeWithFallback("ui.armory.equip.failed", "Failed to equip loadout."));
        };
        _nativeView?.ShowLocalizedMessage(presentation);
    }

    /// <summary>
    /// Turns a comma list from the server into item names. For "3:x, 7", the token "3:x" parses 3
    /// and, if the slot has metadata with slotIndex 3 and itemId above 0, becomes that item's name;
    /// "7" with no match stays "7".
    /// </summary>
    static string MissingItemNames(ArmoryLoadoutSlot slot, string missingSlots)
    {
        List<string> names = new List<string>();
        foreach (string raw in missingSlots.Split(','))
        {
            string s = raw.Trim(); int colon = s.IndexOf(':');
            ArmorySnapshotItem meta = null;
            // Only the part before a colon is parsed as the gear slot number, and a token that
            // does not parse is shown as raw text.
            if (slot?.itemMetadata != null && int.TryParse(colon < 0 ? s : s.Substring(0, colon), out int gear))
                foreach (var value in slot.itemMetadata) { if (value != null && value.slotIndex == gear && value.itemId > 0) { meta = value; break; } }
            names.Add(meta != null ? TradePostRules.ItemName(meta.itemId) : s);
        }
        return string.Join(", ", names);
    }

    public void OnShareBuildResultReceived()
    {
        _actionPending = false;
        _pendingAction = null;
        _spinnerHelper?.StopFeedback();
    }

    public void OnLoadoutSyncReceived()
    {
        // ReportDone runs before _actionPending is cleared because it checks that flag. The
        // spinner stays up if the bank sync is still waiting.
        ReportDone(); _actionPending = false; if (_bankSyncHelper?.IsWaitingForBankSync != true) _spinnerHelper?.StopFeedback();
    }

    private void ReportDone()
    {
        string action = _pendingAction; _pendingAction = null;
        // Equipping and sharing get their own result messages, so only save, clear, purchase and
        // name/icon changes report here. A sync that arrives with no action pending shows nothing.
        if (!_actionPending || action == null || action == "equipping" || action == "sharing") return;
        // The last branch covers "saving.identity", whose key becomes
        // "ui.armory.done.saving.identity".
        string fallback = action == "saving" ? "Set saved." : action == "clearing" ? "Set cleared." :
            action == "purchasing" ? "Slot unlocked." : "Name and icon saved.";
        ArmoryLocalizationHelper.ShowWarning(_objectHelper, L("ui.armory.done." + action, fallback), false);
    }


    private void OnSpinnerTimedOut()
    {
        // The timeout message appears only while an action is still unanswered. A result that
        // arrived first has already cleared the flag.
        if (!_actionPending) return;
        _actionPending = false;
        _pendingAction = null;
        _nativeView?.ShowLocalizedMessage(() => L("ui.armory.feedback.noanswer", "The server did not answer. Check the set and try again."));
    }
    
    #region UI Initialization and Cleanup

    private void InitializeUI()
    {
        if (_uiDocument == null) { Debug.LogError("[ERROR][" + gameObject.scene.name + "][ArmoryPanelController][InitializeUI] UIDocument is null."); return; }
        var root = _uiDocument.rootVisualElement?.Q<VisualElement>("armory-root");
        // Returns early only when already built against the same armory-root. A changed or
        // reloaded document tree falls through and is rebound.
        if (_isInitialized && root != null && _nativeView?.Root == root) return;
        // Old handlers and helpers are released before rebinding, so buttons are never subscribed
        // twice.
        if (_nativeView != null || _isInitialized) ReleaseDocumentBindings();
        // A private copy of the document's panel settings is made once and scaled for this panel.
        // ReleaseDocumentSettings puts the original back.
        if (_ownedSettings == null && _uiDocument.panelSettings != null)
        {
            _sourceSettings = _uiDocument.panelSettings;
            _ownedSettings = UiScale.CreateSettings(_sourceSettings); _ownedSettings.name = "ArmoryPanelSettings";
            ConfigurePanel(_ownedSettings, UiScale.Phone ? ItemsUiHost.PhoneDensity() : UiScale.Factor);
            _uiDocument.panelSettings = _ownedSettings;
        }
        _selectedSlot = -1;
        root = _uiDocument.rootVisualElement; if (root.Q<VisualElement>("armory-root") == null) { Debug.LogError("[ERROR][" + gameObject.scene.name + "][ArmoryPanelController][InitializeUI] armory-root not found."); return; }
        _slotList = root.Q<VisualElement>("slot-list"); _gearGrid = root.Q<VisualElement>("gear-grid"); _statsRow = root.Q<VisualElement>("armory-stats-row");
        _loadoutNameField = root.Q<TextField>("loadout-name-field"); _gemCountLabel = root.Q<Label>("gem-count"); _shareCooldownLabel = root.Q<Label>("share-cooldown");
        _closeButton = root.Q<Button>("btn-close"); _saveButton = root.Q<Button>("btn-save"); _equipButton = root.Q<Button>("btn-equip"); _clearButton = root.Q<Button>("btn-clear"); _shareButton = root.Q<Button>("btn-share");
        // The native view reports slot clicks, purchase clicks, icon changes and close back into
        // this controller through these callbacks.
        _nativeView = new ArmoryNativeView(_uiDocument, _objectHelper, OnSlotSelected, OnPurchaseSlotClicked); _nativeView.ChangeIcon = OnIconChanged; _nativeView.Close = OnCloseClicked;
        // Both senders look the local player up again on each call, so a player that changed or
        // left is not held by the closure.
        _sendSaveLoadout = index => ArmoryIconHelper.FindLocalPlayer(_objectHelper)?.CmdSaveLoadout(index);
        _sendEquipLoadout = index => ArmoryIconHelper.FindLocalPlayer(_objectHelper)?.CmdEquipLoadout(index);
        VisualElement spinner = root.Q<VisualElement>("armory-spinner"); Label spinnerLabel = spinner?.Q<Label>(null, "spinner-label"); VisualElement spinnerIcon = spinner?.Q<VisualElement>(null, "spinner-icon");
        // Without the slot list, gear grid or name field, setup stops before _isInitialized is
        // set, and callers treat the panel as unbuilt.
        if (_slotList == null || _gearGrid == null || _loadoutNameField == null) { Debug.LogError("[ERROR][" + gameObject.scene.name + "][ArmoryPanelController][InitializeUI] Required elements missing."); return; }
        if (_closeButton != null) _closeButton.clicked += OnCloseClicked;
        if (_saveButton != null) _saveButton.clicked += OnSaveClicked;
        if (_equipButton != null) _equipButton.clicked += OnEquipClicked;
        if (_clearButton != null) _clearButton.clicked += OnClearClicked;
        if (_shareButton != null) _shareButton.clicked += OnShareClicked;
        // The handlers are kept in fields so ReleaseDocumentBindings can unregister the same
        // delegate instances.
        _loadoutNameFocusOutHandler = evt => OnRenameSubmitted();
        _loadoutNameKeyDownHandler = evt => {
            // Escape while the field holds the keyboard cancels the edit. Stopping propagation
            // keeps the key from reaching other handlers.
            if (evt.keyCode == KeyCode.Escape && MenuEscape.TextFieldOwnsKeyboard) { AbandonRenameEdit(); evt.StopPropagation(); return; }
            if (evt.keyCode != KeyCode.Return && evt.keyCode != KeyCode.KeypadEnter) return;
            OnRenameSubmitted(); evt.StopPropagation();
        };
        _loadoutNameField.RegisterCallback(_loadoutNameFocusOutHandler);
        _loadoutNameField.RegisterCallback(_loadoutNameKeyDownHandler);
        // The spinner helper calls ApplyActionState with false while feedback shows and with true
        // when it ends, locking and unlocking the controls.
        _spinnerHelper = new ArmorySpinnerHelper(spinner, spinnerLabel, spinnerIcon, enabled => ApplyActionState(enabled));
        _spinnerHelper.ConfigureFeedback(this, gameObject.scene.name);
        _spinnerHelper.TimedOut = OnSpinnerTimedOut;
        _actionPending = false;
        _bankSyncHelper = new ArmoryBankSyncHelper(); _bankSyncHelper.Configure(this, gameObject.scene.name);
        _tooltipHelper = _tooltipHelper ?? new ArmoryTooltipHelper(this, _objectHelper);
        _tooltipHelper.SetObjectHelper(_objectHelper);
        _isInitialized = true;
        _nativeView.Root.style.display = DisplayStyle.Flex;
    }

    public static void ConfigurePanel(PanelSettings settings, float density) { ItemsUiHost.ConfigurePhonePanel(settings, density); }

    private void CleanupEventHandlers() { ReleaseDocumentBindings(); ReleaseDocumentSettings(); }

    private void ReleaseDocumentBindings()
    {
        if (_closeButton != null) _closeButton.clicked -= OnCloseClicked;
        if (_saveButton != null) _saveButton.clicked -= OnSaveClicked;
        if (_equipButton != null) _equipButton.clicked -= OnEquipClicked;
        if (_clearButton != null) _clearButton.clicked -= OnClearClicked;
        if (_shareButton != null) _shareButton.clicked -= OnShareClicked;
        if (_loadoutNameField != null)
        {
            if (_loadoutNameFocusOutHandler != null) _loadoutNameField.UnregisterCallback(_loadoutNameFocusOutHandler);
            if (_loadoutNameKeyDownHandler != null) _loadoutNameField.UnregisterCallback(_loadoutNameKeyDownHandler);
        }
        _tooltipHelper?.StopAndRestore();
        _tooltipHelper = null;
        _bankSyncHelper?.CancelPendingSync();
        _spinnerHelper?.Cleanup();
        // Disposes the native view and nulls every cached element, helper and sender, so nothing
        // from the old document tree survives a rebind.
        _nativeView?.Dispose(); _nativeView = null; _slotCards.Clear();
        _bankSyncHelper = null; _spinnerHelper = null; _vipShop = null; _sendSaveLoadout = null; _sendEquipLoadout = null;
        _slotList = null; _gearGrid = null; _statsRow = null; _loadoutNameField = null; _gemCountLabel = null; _shareCooldownLabel = null;
        _closeButton = null; _saveButton = null; _equipButton = null; _clearButton = null; _shareButton = null;
        _loadoutNameFocusOutHandler = null; _loadoutNameKeyDownHandler = null;
        // Cleared last so the next OnEnable or Show rebuilds through InitializeUI.
        _isInitialized = false;
    }

    private void ReleaseDocumentSettings()
    {
        if (_ownedSettings != null)
        {
            // The original settings go back on the document before the owned copy is destroyed, so
            // the document never points at a destroyed asset.
            if (_uiDocument != null) _uiDocument.panelSettings = _sourceSettings;
            Destroy(_ownedSettings);
            _ownedSettings = null; _sourceSettings = null;
        }
    }

    private void OnCloseClicked() => Hide();

    private void RebuildSlotList()
    {
        _nativeView?.SetData(_armoryData);
    }

    private void OnSlotSelected(int index)
    {
        // Clears any earlier message when the player picks a slot by hand. RefreshUI calls
        // SelectSlot directly and keeps the message.
        _nativeView?.ShowMessage("");
        SelectSlot(index);
    }

    private void SelectSlot(int index)
    {
        if (index < 0) { _selectedSlot = -1; UpdateDetailPanel(null); return; }
        // An index past the data is ignored and the current selection stays. Only a negative index
        // clears it.
        if (_armoryData == null || _armoryData.slots == null || index >= _armoryData.slots.Count) return;
        _selectedSlot = index;
        for (int i = 0; i < _slotCards.Count; i++) ArmorySlotController.SetSelected(_slotCards[i], i == _selectedSlot);
        UpdateDetailPanel(_armoryData.GetSlot(_selectedSlot));
    }

    private void UpdateDetailPanel(ArmoryLoadoutSlot slot)
    {
        bool unlocked = slot != null && slot.isUnlocked;
        bool feedback = _spinnerHelper != null && _spinnerHelper.IsVisible;
        // Editing controls need an unlocked slot and no running action. Share also needs the
        // cooldown over, and equip needs a saved set.
        bool enabled = unlocked && !feedback;
        _loadoutNameField.SetEnabled(enabled);
        _saveButton?.SetEnabled(enabled);
        _clearButton?.SetEnabled(enabled);
        _shareButton?.SetEnabled(enabled && !IsShareCooldownActive);
        UpdateEquipAction(slot, enabled);
        // maxLength is lifted so the field can show the stored display name. Length limits are
        // checked in SubmitIdentity instead.
        _loadoutNameField.maxLength = -1; ShowStoredName(slot);
        _nativeView?.ShowSlot(slot);
    }

    private void ShowStoredName(ArmoryLoadoutSlot slot) => _loadoutNameField.SetValueWithoutNotify(slot == null ? string.Empty : FieldName(slot));

    /// <summary>
    /// The slot index is clamped into the preset table: a negative index uses the first preset and
    /// one past the end uses the last.
    /// </summary>
    private static string PresetName(ArmoryLoadoutSlot slot) => ArmoryConstants.PRESET_NAMES[Mathf.Clamp(slot.slotIndex, 0, ArmoryConstants.PRESET_NAMES.Length - 1)];

    /// <summary>
    /// A blank stored name falls back to the slot's preset name. Either way it passes through
    /// ArmorySetIdentity.DisplayName before display.
    /// </summary>
    private static string FieldName(ArmoryLoadoutSlot slot) => ArmorySetIdentity.DisplayName(string.IsNullOrWhiteSpace(slot.loadoutName) ? PresetName(slot) : slot.loadoutName);

    /// <summary>
    /// Inspects the slot's items against the bank state. OnEquipClicked uses the Bank count to
    /// decide whether a platinum VIP check applies.
    /// </summary>
    private ArmoryEquipmentAdapter.Availability Availability(ArmoryLoadoutSlot slot) => ArmoryEquipmentAdapter.Inspect(slot, _objectHelper, _bankSyncHelper?.HasSyncedBank == true, _bankSyncHelper?.IsWaitingForBankSync == true);

    private void UpdateEquipAction(ArmoryLoadoutSlot slot, bool enabled) { if (_equipButton != null) _equipButton.SetEnabled(enabled && ArmoryEquipmentAdapter.HasSaved(slot)); }

    private void OnSaveClicked()
    {
        ArmoryLoadoutSlot slot = _armoryData?.GetSlot(_selectedSlot);
        if (slot == null || !slot.isUnlocked || (_spinnerHelper?.IsVisible ?? false)) return;
        // The slot index is captured at click time, so a confirmation accepted later still saves
        // to that slot even if the selection changed.
        int index = slot.slotIndex; Action save = () => SaveWornToSlot(index);
        // Only a slot that already holds a saved set asks before overwriting. An empty slot saves
        // at once.
        if (ArmoryEquipmentAdapter.HasSaved(slot)) _nativeView.ConfirmLocalized(() => L("ui.armory.overwrite.title", "Overwrite saved set?"), () => string.Format(L("ui.armory.overwrite.message", "Replace all saved items in “{0}” with your worn items?"), ArmorySetIdentity.DisplayName(slot.loadoutName)), save, () => L("ui.armory.overwrite", "Overwrite"));
        else save();
    }

    private void SaveWornToSlot(int index)
    {
        // Checks again because the confirm dialog may be accepted after the slot locked or another
        // action started.
        ArmoryLoadoutSlot slot = _armoryData?.GetSlot(index); if (slot == null || !slot.isUnlocked || (_spinnerHelper?.IsVisible ?? false)) return;
        if (ArmoryIconHelper.FindLocalPlayer(_objectHelper) == null) return;
        _sendSaveLoadout(index); Feedback("saving", "Saving...");
    }

    private void OnEquipClicked()
    {
        ArmoryLoadoutSlot slot = _armoryData?.GetSlot(_selectedSlot);
        if (slot == null || !slot.isUnlocked || (_spinnerHelper?.IsVisible ?? false) || !ArmoryEquipmentAdapter.HasSaved(slot)) return;
        PlayerGeneral player = ArmoryIconHelper.FindLocalPlayer(_objectHelper);
        if (player == null || _selectedSlot < 0) return;
        if (!ValidateEquipRestrictions(player)) return;
        // When any item of the set would come from the bank, a player without platinum VIP gets
        // the upgrade prompt and nothing is sent.
        if (Availability(_armoryData?.GetSlot(_selectedSlot)).Bank > 0 && !ArmoryUidResolver.IsPlatinumVip(player)) { _nativeView?.ShowPlatinumRequired(OpenVipShop); return; }
        // The level or rebirth check does not block equipping. It is only stored so
        // ShowEquipResult can explain a failed or partial result.
        _levelWarning = HasLevelOrRebirthMismatch(player, _selectedSlot);
        _sendEquipLoadout(_selectedSlot);
        Feedback("equipping", "Equipping...");
    }

    private void OpenVipShop()
    {
        var shop = _objectHelper?.GetComponentInChildren<ShopController>(true);
        if (shop?.View == null) { _nativeView?.ShowLocalizedMessage(() => L("ui.armory.vip.unavailable", "VIP shop is unavailable. Please try again later.")); return; }
        // The armory root is hidden while the shop shows. LateUpdate notices when the shop view
        // hides and brings the armory back.
        shop.Open("vip"); shop.View.SetVipTier(2); _vipShop = shop;
        _nativeView.Root.style.display = DisplayStyle.None;
    }

    private void LateUpdate()
    {
        // The name field is filled without change events, so a language switch re-applies the
        // stored, localized name. The field starts null, so the first frame always applies it.
        if (_language != LocalizationManager.Language) { _language = LocalizationManager.Language; if (_isInitialized) ShowStoredName(_armoryData?.GetSlot(_selectedSlot)); }
        if (_vipShop == null || _vipShop.View == null || _vipShop.View.Root.style.display.value != DisplayStyle.None) return;
        // Restores and refreshes the panel once the VIP shop view's root is set to display None.
        _vipShop = null; _nativeView.Root.style.display = DisplayStyle.Flex; RefreshUI();
    }

    private bool ValidateEquipRestrictions(PlayerGeneral player)
    {
        // Checks run in a fixed order: dead, in combat, trade-locked (local or remote), then PK.
        // Only the first failure is shown, and a null stats, inventory or account object skips its
        // check.
        if (player.PlayerStats != null && player.PlayerStats.CurrentHP <= 0) { _nativeView?.ShowLocalizedMessage(ArmoryLocalizationHelper.GetDeathRestrictionMessage); return false; }
        if (player.IsInCombat) { _nativeView?.ShowLocalizedMessage(ArmoryLocalizationHelper.GetCombatRestrictionMessage); return false; }
        if (player.PlayerInventory != null && (player.PlayerInventory.trade_locked || player.PlayerInventory.remote_trade_locked))
        { _nativeView?.ShowLocalizedMessage(ArmoryLocalizationHelper.GetTradingRestrictionMessage); return false; }
        if (player.PlayerAccountInfo != null && player.PlayerAccountInfo.isPlayerPK) { _nativeView?.ShowLocalizedMessage(ArmoryLocalizationHelper.GetPkRestrictionMessage); return false; }
        return true;
    }

    private bool HasLevelOrRebirthMismatch(PlayerGeneral player, int slotIndex)
    {
        if (_armoryData == null || _objectHelper == null || _objectHelper.ItemDatabase == null) return false;
        if (player.PlayerStats == null) return false;
        ArmoryLoadoutSlot slot = _armoryData.GetSlot(slotIndex);
        if (slot == null || slot.itemUids == null) return false;
        int level = player.PlayerStats.PlayerLevel;
        int rebirths = player.PlayerStats.Total_rebirths;
        // Returns true on the first resolvable item whose item level is above the player's, or
        // that needs more rebirths at its quality than the player has. Empty uids and items that
        // no longer resolve are skipped.
        for (int i = 0; i < slot.itemUids.Length; i++)
        {
            int uid = slot.itemUids[i];
            if (uid <= 0) continue;
            InventoryItem invItem = ArmoryUidResolver.ResolvePlayerItemByUid(player, uid);
            if (invItem == null) continue;
            Item itemData = _objectHelper.ItemDatabase.FetchItemByID(invItem.itemID);
            if (itemData == null) continue;
            if (itemData.ItemLevel > level) return true;
            if (rebirths < TierRewardRules.RebirthRequiredToEquip(itemData, invItem.quality)) return true;
        }
        return false;
    }

    private void OnClearClicked()
    {
        if (_selectedSlot < 0) return;
        int index = _selectedSlot;
        // The slot index is captured before the dialog, so confirming later clears the slot chosen
        // at click time. Worn gear is not touched.
        _nativeView.ConfirmLocalized(() => L("ui.armory.clear.title", "Clear saved set"), () => L("ui.armory.clear.message", "Clear this saved set? Your worn equipment stays equipped."), () => { var player = ArmoryIconHelper.FindLocalPlayer(_objectHelper); if (player != null) { player.CmdClearLoadout(index); Feedback("clearing", "Clearing..."); } }, () => L("ui.armory.clear.set", "Clear set"));
    }

    private void OnPurchaseSlotClicked(int index)
    {
        PlayerAccountInfo gemOwner = ArmoryIconHelper.FindLocalPlayer(_objectHelper)?.PlayerAccountInfo;
        // The gem check is skipped if the account info can't be found, leaving the decision to the
        // server. The same 565 value is shown as the price in the dialog and on the buy button.
        if (gemOwner != null && gemOwner.PlayerIAPcurrency < 565) { _nativeView.ShowLocalizedMessage(() => L("ui.items.expand.no_gems", "Not enough gems")); return; }
        // The message shows the slot 1-based, so index 2 reads as slot 3.
        _nativeView.ConfirmLocalized(() => L("ui.armory.unlock.title", "Unlock saved set"), () => string.Format(L("ui.armory.unlock.message", "Purchase slot {0} for {1} gems"), index + 1, 565), () =>
        {
            PlayerGeneral p = ArmoryIconHelper.FindLocalPlayer(_objectHelper);
            if (p != null) { p.CmdPurchaseSlot(index); Feedback("purchasing", "Purchasing..."); }
        }, () => string.Format(L("ui.armory.buy", "Buy {0}"), 565), purchase: true);
    }

    private void OnShareClicked()
    {
        PlayerGeneral player = ArmoryIconHelper.FindLocalPlayer(_objectHelper);
        if (player == null) return;
        player.CmdShareBuild();
        Feedback("sharing", "Sharing...");
        if (_shareCooldownCoroutine != null) StopCoroutine(_shareCooldownCoroutine);
        // The cooldown starts when the command is sent, not when a result comes back, and a second
        // share resets it to a full 30 seconds.
        _shareCooldownExpiresAt = Time.timeAsDouble + 30d;
        _shareCooldownCoroutine = StartCoroutine(ShareCooldownRoutine());
    }

    private void AbandonRenameEdit()
    {
        if (_loadoutNameField == null) return;
        ShowStoredName(_armoryData?.GetSlot(_selectedSlot));
        _loadoutNameField.Blur();
        // Resets Unity input for one frame, so the Escape that cancelled the edit is not also
        // taken by Update as a close request.
        Input.ResetInputAxes();
    }

    private void OnRenameSubmitted()
    {
        ArmoryLoadoutSlot slot = _armoryData?.GetSlot(_selectedSlot);
        if (slot == null || !slot.isUnlocked) return;
        if (_spinnerHelper?.IsVisible ?? false) return;
        string name = (_loadoutNameField.value ?? string.Empty).Trim();
        // An emptied field restores the preset name instead of sending a blank name. A name equal
        // to the current display name sends nothing.
        if (name.Length == 0) name = PresetName(slot);
        if (name == FieldName(slot)) return;
        for (int i = 0; i < name.Length; i++)
        {
            char c = name[i];
            // Only ASCII letters, digits, space, underscore and hyphen are allowed. The c >= 128
            // test rejects non-ASCII letters that char.IsLetterOrDigit would accept, such as "é".
            if (c >= 128 || (!char.IsLetterOrDigit(c) && c != ' ' && c != '_' && c != '-'))
            { _loadoutNameField.SetValueWithoutNotify(FieldName(slot)); _nativeView.ShowLocalizedMessage(() => L("ui.armory.name.letters", "Use only A-Z, 0-9, spaces, - and _ in a set name.")); return; }
        }
        // A rename keeps the set's current icon, and OnIconChanged keeps its current name, so each
        // change sends both parts together.
        SubmitIdentity(slot, name, ArmorySetIdentity.Icon(slot.loadoutName));
    }

    private void OnIconChanged(int icon)
    {
        ArmoryLoadoutSlot slot = _armoryData?.GetSlot(_selectedSlot);
        if (slot != null && slot.isUnlocked) SubmitIdentity(slot, ArmorySetIdentity.Name(slot.loadoutName), icon);
    }

    private void SubmitIdentity(ArmoryLoadoutSlot slot, string name, int icon)
    {
        // If encoding fails, the message depends on whether an icon is set, since the texts give a
        // 19-character limit with an icon and a 24-character limit without one.
        if (!ArmorySetIdentity.TryEncode(name, icon, out string stored)) { _nativeView.ShowLocalizedMessage(() => icon > 0 ? L("ui.armory.name.icon.limit", "Rename this set to 19 characters or fewer before you choose an icon.") : L("ui.armory.name.limit", "Use 24 characters or fewer for this set name.")); return; }
        // Nothing is sent when the encoded value matches what the slot already stores.
        if (stored == slot.loadoutName) return;
        PlayerGeneral player = ArmoryIconHelper.FindLocalPlayer(_objectHelper); if (player == null) return;
        player.CmdRenameLoadout(slot.slotIndex, stored);
        Feedback("saving.identity", "Saving name and icon...");
    }

    private void ApplyActionState(bool enabled)
    {
        // Buttons and the name field are enabled only for an unlocked selected slot. Header,
        // chooser and detail head follow the enabled flag alone.
        ArmoryLoadoutSlot slot = _armoryData?.GetSlot(_selectedSlot); bool unlocked = slot?.isUnlocked == true;
        _saveButton?.SetEnabled(enabled && unlocked); _clearButton?.SetEnabled(enabled && unlocked); _shareButton?.SetEnabled(enabled && unlocked && !IsShareCooldownActive);
        _loadoutNameField?.SetEnabled(enabled && unlocked); UpdateEquipAction(slot, enabled && unlocked);
        // Disabling also closes any open dialog, so a confirmation can't be accepted while an
        // action is running.
        if (_nativeView != null) { _nativeView.Root.Q("armory-header").SetEnabled(enabled); _nativeView.Root.Q("armory-chooser").SetEnabled(enabled); _nativeView.Root.Q("detail-head").SetEnabled(enabled); if (!enabled) _nativeView.CloseDialog(); }
    }

    /// <summary>
    /// Marks the action as pending under its key for ReportDone, shows the localized text in the
    /// view and starts the spinner. The spinner's timeout then leads to OnSpinnerTimedOut.
    /// </summary>
    private void Feedback(string key, string fallback) { Func<string> text = () => L("ui.armory.feedback." + key, fallback); _actionPending = true; _pendingAction = key; _nativeView?.SetFeedback(text); _spinnerHelper?.StartFeedback(text()); }
    #endregion

    #region Private Fields
    [Header("UI References")]
    [FormerlySerializedAs("uiDocument")]
    [SerializeField]
    private UIDocument _uiDocument;
    [FormerlySerializedAs("ObjectHelper")]
    [SerializeField]
    private ObjectHelper _objectHelper;
    private VisualElement _slotList;
    private ArmoryNativeView _nativeView;
    private PanelSettings _sourceSettings;
    /// <summary>
    /// Copy of _sourceSettings made in InitializeUI. It belongs to this panel and is destroyed in
    /// ReleaseDocumentSettings.
    /// </summary>
    private PanelSettings _ownedSettings;
    private VisualElement _gearGrid;
    private VisualElement _statsRow;
    private TextField _loadoutNameField;
    private Label _gemCountLabel;
    private Label _shareCooldownLabel;
    private Button _closeButton;
    private Button _saveButton;
    private Button _equipButton;
    private Button _clearButton;
    private Button _shareButton;
    private EventCallback<FocusOutEvent> _loadoutNameFocusOutHandler;
    private EventCallback<KeyDownEvent> _loadoutNameKeyDownHandler;
    private Coroutine _shareCooldownCoroutine;
    /// <summary>
    /// Expiry time in Time.timeAsDouble seconds. A value of 0 means no cooldown.
    /// </summary>
    private double _shareCooldownExpiresAt;
    private ArmoryTooltipHelper _tooltipHelper;
    private ArmorySpinnerHelper _spinnerHelper;
    private ArmoryBankSyncHelper _bankSyncHelper;
    private bool _isInitialized;
    private Action<int> _sendSaveLoadout;
    private Action<int> _sendEquipLoadout;
    private ShopController _vipShop;
    /// <summary>
    /// True from Feedback until a result, sync or timeout clears it. ReportDone and
    /// OnSpinnerTimedOut act only while it is set.
    /// </summary>
    private bool _actionPending;
    /// <summary>
    /// Key of the running action, such as "saving" or "clearing", used to pick the done message.
    /// </summary>
    private string _pendingAction;
    /// <summary>
    /// Set when an equip is sent with items above the player's level or rebirths, and read once by
    /// ShowEquipResult.
    /// </summary>
    private bool _levelWarning;
    private string _language;
    /// <summary>
    /// Tracks whether the panel is meant to be visible, separately from the object's active state,
    /// since Hide keeps the object active.
    /// </summary>
    private bool _shown;
    private readonly List<VisualElement> _slotCards = new List<VisualElement>(10);
    private ArmoryPlayerData _armoryData = new ArmoryPlayerData();
    /// <summary>
    /// Index into _armoryData.slots, or -1 when no slot is selected.
    /// </summary>
    private int _selectedSlot = -1;
    /// <summary>
    /// Starts true so the first OnShown does a full rebuild instead of the fast path.
    /// </summary>
    private bool _changedWhileHidden = true;
    /// <summary>
    /// Unscaled time of the last bank sync started on open. -999 marks it stale.
    /// </summary>
    private float _bankSyncedAt = -999f;
    private const float BANK_RESYNC_SECONDS = 60f;
    #endregion
}
