/*
 * Drives the difficulty panel's UI Toolkit tree. Bind looks up the panel root, caches its named
 * elements, builds the tier and band buttons, and wires the slider and button handlers. Refresh
 * keeps its last arguments, clamps the requested tier, checks whether it is locked, and then
 * redraws the tier labels, navigation, band text, resistance bar and status line before passing
 * the result to the presentation object. RefreshLanguage and TickPresentation reuse those stored
 * arguments to redraw. Step, band and arrow buttons only set StepSlider.value, so tier changes
 * reach the caller through the stepChanged callback given to Bind.
 */
using System;
using System.Globalization;
using Assets.SimpleLocalization;
using UnityEngine;
using UnityEngine.UIElements;

public sealed class DifficultyPanelView
{
    /// <summary>
    /// One button per band of ten tiers; button i starts at tier i*10+1.
    /// </summary>
    private readonly Button[] bandButtons = new Button[5];
    /// <summary>
    /// Eleven buttons, because the first page shows tier 0 as well as ten more tiers (0–10); later
    /// pages use only stepPageSize of them.
    /// </summary>
    private readonly Button[] stepButtons = new Button[11];
    /// <summary>
    /// Either 10 or 5. It is set by UpdateStepNavigation, and TickPresentation compares it with the
    /// current layout to spot a width change.
    /// </summary>
    private int stepPageSize = 10;

    private Label selectedStepLabel;
    private Label acceptedStepLabel;
    private Label unlockedStepLabel;
    private Label lockReasonLabel;
    private VisualElement lockRow;
    private VisualElement lockIcon;
    private Label bandElementLabel;
    private VisualElement bandIcon;
    private Label behaviourLabel;
    private VisualElement resistanceRow;
    private Label resistanceLabel;
    private Label resistanceValue;
    private Label statusLabel;
    private Button closeButton;
    private Button ConfirmButton { get; set; }
    private Button previousButton;
    private Button nextButton;
    private DifficultyPanelPresentation presentation;
    private LocalizedVisualTree localization;
    /// <summary>
    /// The last Refresh arguments are kept so a language change or a page-size change can redraw
    /// without the caller.
    /// </summary>
    private int currentStep;
    private DifficultyState currentState;
    private bool currentWaiting;
    private string currentStatusKey;
    /// <summary>
    /// Tier shown on step button 0: it is 0 on the first page, otherwise one more than a multiple
    /// of stepPageSize.
    /// </summary>
    private int firstDisplayedStep;

    public VisualElement Root { get; private set; }
    public SliderInt StepSlider { get; private set; }
    public bool Hidden => presentation == null || presentation.Hidden();

    public void TickPresentation()
    {
        if (presentation == null || presentation.Hidden()) return;
        // When tier paging is on and a resize changes the page size, the buttons are re-laid for
        // the same clamped tier. For example, narrowing the panel below the width threshold
        // switches from 10 to 5 buttons.
        if (currentState != null && Root != null && DifficultyTable.LateTiersOn && StepPageSize() != stepPageSize)
            UpdateStepNavigation(DifficultyTable.ClampSelectable(currentStep));
        presentation?.Tick();
    }

    public void ConfigurePresentation(float density, Rect safe, Vector2 size) => presentation?.Configure(density, safe, size);

    /// <summary>
    /// Returns false if the document, its root, or the panel root element is missing. Callers must
    /// pass the same delegate instances to the later Unbind.
    /// </summary>
    public bool Bind(UIDocument document, EventCallback<ChangeEvent<int>> stepChanged, Action closeClicked, Action confirmClicked)
    {
        if (document == null || document.rootVisualElement == null)
        {
            Debug.LogWarning("[WARNING][HUD][DifficultyPanelView][Bind] UIDocument or its root is missing.");
            return false;
        }

        // Removes handlers from the previously cached controls before CacheReferences replaces
        // them, so a rebind does not register twice. It also disposes the old presentation.
        Unbind(stepChanged, closeClicked, confirmClicked);
        var root = document.rootVisualElement.Q<VisualElement>("difficulty-panel-root");
        // Localization is tied to a root element, so it is rebuilt only when the found root
        // differs from the one already held.
        if (!ReferenceEquals(Root, root))
        {
            localization?.Dispose();
            localization = null;
        }
        Root = root;
        if (Root == null)
        {
            Debug.LogWarning("[WARNING][HUD][DifficultyPanelView][Bind] difficulty-panel-root was not found in DifficultyPanel.uxml.");
            return false;
        }
        // The document root lets pointer events through. Root itself only picks while visible (see
        // SetVisible).
        document.rootVisualElement.pickingMode = PickingMode.Ignore;

        CacheReferences();
        PanelWindowSizing.HeaderIdentity(Root.Q<Label>("difficulty-title"), "Difficulty");
        if (StepSlider != null) StepSlider.RegisterValueChangedCallback(stepChanged);
        if (previousButton != null) previousButton.clicked += PreviousStep;
        if (nextButton != null) nextButton.clicked += NextStep;
        if (closeButton != null) closeButton.clicked += closeClicked;
        if (ConfirmButton != null) ConfirmButton.clicked += confirmClicked;
        presentation = new DifficultyPanelPresentation(Root);
        if (localization == null) localization = new LocalizedVisualTree(Root, RefreshLanguage);
        return true;
    }

    /// <summary>
    /// Removing a handler only works with the delegate instances that Bind added. Before the first
    /// Bind every field is null, so nothing is removed.
    /// </summary>
    public void Unbind(EventCallback<ChangeEvent<int>> stepChanged, Action closeClicked, Action confirmClicked)
    {
        if (StepSlider != null) StepSlider.UnregisterValueChangedCallback(stepChanged);
        if (previousButton != null) previousButton.clicked -= PreviousStep;
        if (nextButton != null) nextButton.clicked -= NextStep;
        if (closeButton != null) closeButton.clicked -= closeClicked;
        if (ConfirmButton != null) ConfirmButton.clicked -= confirmClicked;
        presentation?.Dispose();
        presentation = null;
    }

    public void DisposeLocalization()
    {
        localization?.Dispose();
        localization = null;
    }

    public bool LanguageStale { get; set; }

    /// <summary>
    /// Called by the localization tree when the language changes. While hidden, the redraw is
    /// deferred by setting LanguageStale instead.
    /// </summary>
    private void RefreshLanguage()
    {
        if (Hidden)
        {
            LanguageStale = true;
            return;
        }

        LanguageStale = false;
        ApplyLocalization();
        // Redraws with the stored arguments, so localized formats such as the active tier pick up
        // the new language.
        if (currentState != null) Refresh(currentStep, currentState, currentWaiting, currentStatusKey);
    }

    /// <summary>
    /// Dereferences Root, so it needs a successful Bind first.
    /// </summary>
    public void ApplyLocalization()
    {
        DifficultyPanelController.SetText(Root.Q<Label>("difficulty-title"), "ui.difficulty.title", "Difficulty");
        DifficultyPanelController.SetText(Root.Q<Label>("difficulty-step-label"), "ui.difficulty.preview_tier", "Selected tier");
        DifficultyPanelController.SetText(Root.Q<Label>("difficulty-band-label"), "ui.difficulty.band.label", "Monster element");
        DifficultyPanelController.SetText(Root.Q<Label>("difficulty-behaviour-label"), "ui.difficulty.behaviour.label", "Monster behaviour");
        DifficultyPanelController.SetText(Root.Q<Label>("difficulty-reward-title"), "ui.difficulty.reward.title", "Rewards at selected tier");
        DifficultyPanelController.SetText(Root.Q<Label>("difficulty-reward-exp-label"), "ui.difficulty.reward.exp", "Tier EXP (before buffs)");
        DifficultyPanelController.SetText(Root.Q<Label>("difficulty-reward-drop-label"), "ui.difficulty.reward.drop_rate", "Drop rate");
        DifficultyPanelController.SetText(Root.Q<Label>("difficulty-reward-quality-label"), "ui.difficulty.reward.quality", "Your drop quality cap");
        DifficultyPanelController.SetText(ConfirmButton, "ui.difficulty.confirm", "Confirm change");
    }

    public void SetVisible(bool visible)
    {
        if (Root == null) return;
        Root.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        Root.pickingMode = visible ? PickingMode.Position : PickingMode.Ignore;
        if (!visible) presentation?.Hide();
    }

    /// <summary>
    /// Uses SetValueWithoutNotify, so moving the slider from code does not fire the stepChanged
    /// callback.
    /// </summary>
    public void SetStep(int step)
    {
        if (StepSlider != null) StepSlider.SetValueWithoutNotify(DifficultyTable.ClampSelectable(step));
    }

    public void SetConfirmEnabled(bool enabled)
    {
        if (ConfirmButton != null) ConfirmButton.SetEnabled(enabled);
    }

    public string ConfirmLockReason => presentation?.ConfirmLockReason;
    public bool ExplainConfirmLock() => presentation != null && presentation.ExplainConfirmLock();
    /// <summary>
    /// Checks run in order and the first hit sets the reason. First, the tier's own rebirth
    /// requirement is above the player's rebirths. Second, the tier is above the server's unlocked
    /// tier, which gives the quest status text. Third, the tier is past the selectable limit for
    /// this life, which asks for rebirths+1. Otherwise the reason is empty.
    /// </summary>
    public bool IsLocked(int step, DifficultyState state, out string reason)
    {
        var requiredRebirth = DifficultyTable.RequiredRebirth(step);
        if (requiredRebirth > DifficultyPanelController.GetPlayerRebirths())
        {
            reason = string.Format(CultureInfo.InvariantCulture, DifficultyPanelController.Localize("ui.difficulty.lock.rebirth", "Needs rebirth {0}"), requiredRebirth);
            return true;
        }

        var unlocked = GetAcceptedUnlocked(state);
        if (step > unlocked)
        {
            reason = DifficultyPanelDetails.TierQuestStatus(step, out _, true);
            return true;
        }

        var rebirths = DifficultyPanelController.GetPlayerRebirths();
        if (step > DifficultyTable.SelectableLimit(unlocked, rebirths, DifficultyPanelController.GetTierClaimedThisLife()))
        {
            reason = string.Format(CultureInfo.InvariantCulture, DifficultyPanelController.Localize("ui.difficulty.lock.rebirth", "Needs rebirth {0}"), rebirths + 1);
            return true;
        }

        reason = string.Empty;
        return false;
    }

    /// <summary>
    /// A state without a server value counts as current; otherwise its TableVersion must equal 7.
    /// </summary>
    public bool IsTableVersionCurrent(DifficultyState state) => !state.HasServerValue || state.TableVersion == 7;

    /// <summary>
    /// Does nothing, not even storing the arguments, until Root is bound. The raw requested tier is
    /// stored, but every update uses the clamped one.
    /// </summary>
    public void Refresh(int requestedStep, DifficultyState state, bool waitingForEcho, string statusOverrideKey)
    {
        if (Root == null) return;
        currentStep = requestedStep;
        currentState = state;
        currentWaiting = waitingForEcho;
        currentStatusKey = statusOverrideKey;
        if (StepSlider != null && StepSlider.highValue != DifficultyTable.PanelCap) StepSlider.highValue = DifficultyTable.PanelCap;
        var step = DifficultyTable.ClampSelectable(requestedStep);
        // The lock is computed once and shared by UpdateStep and the presentation, so both show
        // the same lock state and reason.
        var locked = IsLocked(step, state, out var lockReason);

        UpdateStep(step, state, locked, lockReason);
        UpdateBand(step);
        DifficultyPanelDetails.Refresh(Root, step, state);
        UpdateResistance(step);
        UpdateStatus(state, waitingForEcho, statusOverrideKey);
        presentation?.Refresh(step, state, locked, waitingForEcho, statusOverrideKey);
    }

    /// <summary>
    /// Any element not found leaves its field null, and most updates then skip it. The confirm lock
    /// reveal gets its sprite here but starts hidden.
    /// </summary>
    private void CacheReferences()
    {
        StepSlider = Root.Q<SliderInt>("difficulty-step-slider");
        selectedStepLabel = Root.Q<Label>("difficulty-selected-step");
        acceptedStepLabel = Root.Q<Label>("difficulty-accepted-step");
        unlockedStepLabel = Root.Q<Label>("difficulty-unlocked-step");
        lockRow = Root.Q<VisualElement>("difficulty-lock-row");
        lockIcon = Root.Q<VisualElement>("difficulty-lock-icon");
        lockReasonLabel = Root.Q<Label>("difficulty-lock-reason");
        bandElementLabel = Root.Q<Label>("difficulty-band-element");
        bandIcon = Root.Q<VisualElement>("difficulty-band-icon");
        behaviourLabel = Root.Q<Label>("difficulty-behaviour");
        resistanceRow = Root.Q<VisualElement>("difficulty-resistance-row");
        resistanceLabel = Root.Q<Label>("difficulty-resistance-label");
        resistanceValue = Root.Q<Label>("difficulty-resistance-value");
        statusLabel = Root.Q<Label>("difficulty-status");
        closeButton = Root.Q<Button>("difficulty-close-button");
        ConfirmButton = Root.Q<Button>("difficulty-confirm-button");
        DifficultyPanelController.ApplySprite(lockIcon, "lock-closed");
        var lockReveal = Root.Q("difficulty-confirm-lock");
        DifficultyPanelController.ApplySprite(lockReveal, "lock-closed");
        if (lockReveal != null) lockReveal.style.display = DisplayStyle.None;
        previousButton = Root.Q<Button>("difficulty-previous-button");
        nextButton = Root.Q<Button>("difficulty-next-button");
        if (StepSlider != null) StepSlider.highValue = DifficultyTable.PanelCap;
        BuildBandNavigation();
        BuildStepNavigation();
    }

    private void UpdateStep(int step, DifficultyState state, bool locked, string lockReason)
    {
        if (selectedStepLabel != null) selectedStepLabel.text = step.ToString(CultureInfo.InvariantCulture);
        if (acceptedStepLabel != null) acceptedStepLabel.text = state.HasServerValue
            ? DifficultyPanelController.FormatLocalized("ui.difficulty.server_value", "Active tier: {0}", GetAcceptedStep(state))
            : DifficultyPanelController.Localize("ui.difficulty.server_value.none", "Waiting for the server value...");
        // Reads state.Unlocked only when a server value exists; otherwise it shows 0.
        var unlocked = GetAcceptedUnlocked(state);
        if (unlockedStepLabel != null) unlockedStepLabel.text = DifficultyPanelController.FormatLocalized("ui.difficulty.unlocked", "Highest unlocked tier: {0}", unlocked);
        if (lockReasonLabel != null) lockReasonLabel.text = lockReason;
        if (lockRow != null) lockRow.style.display = locked ? DisplayStyle.Flex : DisplayStyle.None;
        // The lock icon sprite is reapplied only while the tier is locked.
        if (locked) DifficultyPanelController.ApplySprite(lockIcon, "lock-closed");
        UpdateStepNavigation(step);
        UpdateBandNavigation(step, state);
    }

    /// <summary>
    /// Each button reads firstDisplayedStep when clicked, so the same eleven buttons serve every
    /// page without being rebuilt.
    /// </summary>
    private void BuildStepNavigation()
    {
        var box = Root.Q("difficulty-step-buttons");
        box.Clear();
        for (var i = 0; i < stepButtons.Length; i++)
        {
            // A C# for loop shares one loop variable across iterations, so each lambda needs its
            // own copy of the index.
            var offset = i;
            var button = new Button(() => StepSlider.value = firstDisplayedStep + offset) { name = "difficulty-step-choice-" + i };
            button.AddToClassList("dv-button");
            button.AddToClassList("dv-step-choice");
            stepButtons[i] = button;
            box.Add(button);
        }
    }

    /// <summary>
    /// Falls back to 10 while the panel scale or layout width is unknown (before the first layout
    /// pass). Otherwise it returns 10 when the width fits 13 touch-sized targets plus 176 points,
    /// else 5. For example, if TouchFloor gave 48, widths below 800 would give 5.
    /// </summary>
    private int StepPageSize()
    {
        var scale = Root.panel?.scaledPixelsPerPoint ?? 0f;
        var width = Root.layout.width;
        if (scale <= 0f || !float.IsFinite(width) || width <= 0f) return 10;
        var floor = UiScale.TouchFloor(scale);
        return width >= 13f * floor + 176f ? 10 : 5;
    }

    private void UpdateStepNavigation(int step)
    {
        var pages = DifficultyTable.LateTiersOn;
        Root.EnableInClassList("dv-tier-pages", pages);
        // Without paging the size stays 10, and only the slider and the −/+ buttons are used.
        stepPageSize = pages ? StepPageSize() : 10;
        Root.EnableInClassList("dv-compact-steps", pages && stepPageSize == 5);
        // With a size of 10: tier 7 gives 0, tier 15 gives (14/10)*10+1 = 11, tier 20 also gives
        // 11, and tier 21 gives 21. With a size of 5, tier 7 gives (6/5)*5+1 = 6.
        firstDisplayedStep = step <= stepPageSize ? 0 : ((step - 1) / stepPageSize) * stepPageSize + 1;
        if (pages)
        {
            // The first page shows tiers 0 to stepPageSize (11 buttons at size 10). Later pages
            // show stepPageSize buttons, such as 11–20.
            var visible = firstDisplayedStep == 0 ? stepPageSize + 1 : stepPageSize;
            for (var i = 0; i < stepButtons.Length; i++)
            {
                var button = stepButtons[i];
                button.style.display = i < visible ? DisplayStyle.Flex : DisplayStyle.None;
                var displayedStep = firstDisplayedStep + i;
                button.text = displayedStep.ToString(CultureInfo.InvariantCulture);
                button.EnableInClassList("is-selected", displayedStep == step);
                DifficultyPanelPresentation.Frame(button, displayedStep == step ? "button" : "panel");
            }
        }
        // With paging, previous is enabled off the first page, and next is enabled while the
        // page's last tier (firstDisplayedStep+stepPageSize-1) is below PanelCap. Without paging,
        // the arrows step one tier within 0..PanelCap.
        previousButton.SetEnabled(pages ? firstDisplayedStep > 0 : step > 0);
        nextButton.SetEnabled(pages ? firstDisplayedStep + stepPageSize - 1 < DifficultyTable.PanelCap : step < DifficultyTable.PanelCap);
        // Disabled arrows are hidden in paging mode but still take up space, so the row does not
        // shift.
        previousButton.style.visibility = pages && !previousButton.enabledSelf ? Visibility.Hidden : Visibility.Visible;
        nextButton.style.visibility = pages && !nextButton.enabledSelf ? Visibility.Hidden : Visibility.Visible;
        previousButton.text = pages ? "‹" : "−";
        nextButton.text = pages ? "›" : "+";
        previousButton.tooltip = pages ? DifficultyPanelController.Localize("ui.difficulty.pages.previous", "Previous tiers") : "";
        nextButton.tooltip = pages ? DifficultyPanelController.Localize("ui.difficulty.pages.next", "Next tiers") : "";
    }

    /// <summary>
    /// If the container is missing, bandButtons stays null and UpdateBandNavigation skips each
    /// entry. Band i covers first to first+9; for example, i=2 gives 21–30.
    /// </summary>
    private void BuildBandNavigation()
    {
        var box = Root.Q<VisualElement>("difficulty-bands");
        if (box == null) return;
        box.Clear();
        for (var i = 0; i < bandButtons.Length; i++)
        {
            // The click lambda captures this per-iteration local, so each band jumps to its own
            // first tier.
            var first = i * 10 + 1;
            var button = new Button(() => { if (StepSlider != null) StepSlider.value = first; }) { name = "difficulty-band-" + i };
            button.AddToClassList("dv-button");
            if (i == 4) button.AddToClassList("last");
            button.AddToClassList("difficulty-band-button");
            var icon = new VisualElement { name = "band-icon", pickingMode = PickingMode.Ignore };
            icon.AddToClassList("difficulty-band-button-icon");
            var copy = new VisualElement { pickingMode = PickingMode.Ignore };
            copy.AddToClassList("difficulty-band-button-copy");
            var name = new Label { name = "band-name", pickingMode = PickingMode.Ignore };
            name.AddToClassList("ll-body-copy");
            name.AddToClassList("difficulty-band-button-name");
            var range = new Label(first + "–" + (first + 9)) { pickingMode = PickingMode.Ignore };
            range.AddToClassList("ll-body-copy");
            range.AddToClassList("difficulty-band-button-range");
            copy.Add(name);
            copy.Add(range);
            button.Add(icon);
            button.Add(copy);
            var lockBadge = new VisualElement { name = "band-lock", pickingMode = PickingMode.Ignore };
            lockBadge.AddToClassList("dv-band-lock");
            button.Add(lockBadge);
            DifficultyPanelController.ApplySprite(lockBadge, "lock-closed");
            bandButtons[i] = button;
            box.Add(button);
        }
    }

    private void UpdateBandNavigation(int step, DifficultyState state)
    {
        for (var i = 0; i < bandButtons.Length; i++)
        {
            var button = bandButtons[i];
            if (button == null) continue;
            var first = i * 10 + 1;
            var mix = DifficultyTable.IsMixStep(first);
            var element = DifficultyTable.BandElement(first);
            // C# integer division truncates toward zero, so tier 0 gives (-1)/10 = 0 and selects
            // band 0. Tier 37 selects band 3, and tier 75 gives 7, which is capped to the last
            // band, 4.
            var selected = Math.Min(bandButtons.Length - 1, (step - 1) / 10) == i;
            button.EnableInClassList("is-selected", selected);
            // A band's lock and tooltip reflect its first tier only.
            var locked = IsLocked(first, state, out var reason);
            button.EnableInClassList("is-locked", locked);
            button.Q("band-lock").style.display = locked ? DisplayStyle.Flex : DisplayStyle.None;
            MenuTooltipHost.Ask(button, locked).tooltip = reason;
            DifficultyPanelPresentation.Frame(button, selected ? "button" : "panel");
            DifficultyPanelController.SetText(button.Q<Label>("band-name"), DifficultyPanelController.GetElementKey(element, mix), DifficultyPanelController.GetElementFallback(element, mix));
            DifficultyPanelController.ApplySprite(button.Q<VisualElement>("band-icon"), DifficultyPanelController.GetElementSprite(element, mix));
            // The last band's range is rewritten to end at PanelCap rather than first+9, since it
            // covers all tiers above 41.
            if (i == bandButtons.Length - 1) button.Q<Label>(className: "difficulty-band-button-range").text = first + "–" + DifficultyTable.PanelCap;
        }
    }

    /// <summary>
    /// The behaviour text joins three paragraphs: behaviour for the element, text for the tier's
    /// personal phase (empty fallback), and the common rules.
    /// </summary>
    private void UpdateBand(int step)
    {
        var element = DifficultyTable.BandElement(step);
        var mix = DifficultyTable.IsMixStep(step);
        if (bandElementLabel != null) bandElementLabel.text = DifficultyPanelController.Localize(DifficultyPanelController.GetElementKey(element, mix), DifficultyPanelController.GetElementFallback(element, mix));
        if (behaviourLabel != null) behaviourLabel.text = DifficultyPanelController.Localize(DifficultyPanelController.GetBehaviourKey(element, mix), DifficultyPanelController.GetBehaviourFallback(element, mix)) + "\n\n" + DifficultyPanelController.Localize("ui.difficulty.personal.phase" + PersonalElementRules.Phase(step).ToString(), "") + "\n\n" + DifficultyPanelController.Localize("ui.difficulty.personal.common", "Elemental clouds chase only you. Linked clouds fire a beam between them: do not cross it.\nBig storm clouds chase longer and hit harder.\nResistance lowers this damage. One hit never takes over 35% of your health.");
        DifficultyPanelController.ApplySprite(bandIcon, DifficultyPanelController.GetElementSprite(element, mix));
    }

    /// <summary>
    /// The row is hidden on mix tiers and when no equipped resistance is reported for the band's
    /// element.
    /// </summary>
    private void UpdateResistance(int step)
    {
        var element = DifficultyTable.BandElement(step);
        if (DifficultyTable.IsMixStep(step)
            || !DifficultyPanelController.TryGetEquippedResistance(element, out var resistance))
        {
            if (resistanceRow != null) resistanceRow.style.display = DisplayStyle.None;
            return;
        }

        if (resistanceRow != null) resistanceRow.style.display = DisplayStyle.Flex;
        var elementName = DifficultyPanelController.Localize(DifficultyPanelController.GetElementKey(element, false), DifficultyPanelController.GetElementFallback(element, false));
        if (resistanceLabel != null) resistanceLabel.text = string.Format(CultureInfo.InvariantCulture, DifficultyPanelController.Localize("ui.difficulty.resistance.label", "Your {0} resistance"), elementName);
        // The shown value is capped at 0.80. For example, 0.6 shows 60% and fills the bar to
        // 0.6/0.8 = 75%; 0.95 shows 80% with a full bar.
        resistance = Mathf.Min(resistance, 0.80f);
        if (resistanceValue != null) resistanceValue.text = DifficultyPanelController.FormatNumber(resistance * 100d) + "%";
        DifficultyPanelController.ApplySprite(Root.Q<VisualElement>("difficulty-resistance-icon"), DifficultyPanelController.GetElementSprite(element, false));
        var fill = Root.Q<VisualElement>("difficulty-resistance-fill");
        if (fill != null) fill.style.width = Length.Percent(Mathf.Clamp01(resistance / 0.80f) * 100f);
        DifficultyPanelController.SetText(Root.Q<Label>("difficulty-resistance-help"), "ui.difficulty.resistance.help", "Elemental damage resistance caps at 80%.");
    }

    /// <summary>
    /// Priority goes to waiting for an echo, then the override key, then ready or version mismatch
    /// from the table version. An override key other than timeout or accepted falls back to the
    /// refusal text. The accepted tier fills any {0} in the chosen text.
    /// </summary>
    private void UpdateStatus(DifficultyState state, bool waitingForEcho, string statusOverrideKey)
    {
        var key = waitingForEcho ? "ui.difficulty.status.waiting" : statusOverrideKey;
        var fallback = waitingForEcho ? "Waiting for server..." : null;
        if (string.IsNullOrEmpty(key))
        {
            var current = IsTableVersionCurrent(state);
            key = current ? "ui.difficulty.status.ready" : "ui.difficulty.status.version_mismatch";
            fallback = current ? "Outside town the change returns you to town. Changes have a 30-second cooldown." : "The difficulty table version does not match the server.";
        }
        else if (fallback == null)
        {
            fallback = key == "ui.difficulty.status.timeout" ? "No server reply. Try again."
                : key == "ui.difficulty.change.accepted" ? "Tier {0} is active." : "The difficulty change was refused.";
        }
        if (statusLabel != null) statusLabel.text = string.Format(CultureInfo.InvariantCulture, DifficultyPanelController.Localize(key, fallback), GetAcceptedStep(state));
    }

    /// <summary>
    /// With paging, this jumps to the start of the previous page. At size 10, page 21 goes to 11
    /// and page 11 goes to 1, which UpdateStepNavigation then shows as the first page (0–10).
    /// </summary>
    private void PreviousStep() => StepSlider.value = DifficultyTable.LateTiersOn ? Mathf.Max(0, firstDisplayedStep - stepPageSize)
        : DifficultyTable.ClampSelectable(StepSlider.value - 1);
    /// <summary>
    /// With paging, the first page jumps to stepPageSize+1 (11 at size 10, 6 at size 5), and later
    /// pages to firstDisplayedStep+stepPageSize. Without paging, it moves one clamped tier.
    /// </summary>
    private void NextStep() => StepSlider.value = DifficultyTable.LateTiersOn
        ? (firstDisplayedStep == 0 ? stepPageSize + 1 : firstDisplayedStep + stepPageSize)
          : DifficultyTable.ClampSelectable(StepSlider.value + 1);

    /// <summary>
    /// Without a server value the accepted tier is 0; either way it passes through ClampSelectable.
    /// </summary>
    private static int GetAcceptedStep(DifficultyState state) => DifficultyTable.ClampSelectable(state.HasServerValue ? state.Step : 0);

    /// <summary>
    /// The unlocked tier is kept within 0..PanelCap, and it is 0 until the server sends a value.
    /// </summary>
    private static int GetAcceptedUnlocked(DifficultyState state) => Math.Max(0, Math.Min(DifficultyTable.PanelCap, state.HasServerValue ? state.Unlocked : 0));
}
