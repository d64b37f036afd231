/*
 * Runs a UI Toolkit overlay for the player's death, in two modes. The death mode shows a penalty
 * message and a respawn, spectate or countdown button, and the revival mode shows a warning with
 * accept and reject buttons. Install builds a child object with its own copy of the shared panel
 * settings, then Bind hooks localization. Most state setters end in Refresh, which rebinds
 * elements on demand through EnsureControls, toggles visibility and window registration, and
 * rewrites texts, icons and button states. RenderMessage splits the penalty text into drop rows,
 * an experience row and message lines. LateUpdate expires the revival reply wait, follows screen
 * and safe-area changes, and keeps the panel below a visible tutorial popup.
 */
using System;
using Assets.SimpleLocalization;
using UnityEngine;
using UnityEngine.UIElements;

public sealed class DeathPanelController : MonoBehaviour
{
    /// <summary>
    /// Metadata lines appended at the end of the penalty text. RenderMessage matches them with an
    /// ordinal prefix check and parses the rest of the line as a positive number.
    /// </summary>
    public const string GoldDropPrefix = "Dropped gold:";
    public const string ItemDropPrefix = "Dropped item:";
    private UIDocument document;
    private PanelSettings ownedSettings;
    /// <summary>
    /// The (-1, -1) start value never equals a real screen size, so the first show always applies a
    /// viewport.
    /// </summary>
    private Vector2 viewportScreenPixels = new Vector2(-1, -1);
    private TutorialPopupController tutorial;
    /// <summary>
    /// This is the sorting order read from the panel settings when a new document is bound.
    /// ApplySortingOrder falls back to it whenever no tutorial popup is visible.
    /// </summary>
    private float normalSortingOrder;
    private VisualElement overlay, window, message, messageRow, tipBlock, tipIcon, messageIcon, actionIcon, rejectIcon, sourceRow, expRow, goldRow, itemRow, itemIcon;
    private Label title, tipTitle, tip, expLabel, expValue, goldLabel, goldValue, itemLabel, itemValue;
    private Button action, reject;
    private string penalty = "";
    private string respawnKey = "ui.death.respawn";
    /// <summary>
    /// Activate clears this before invoking the respawn callback, so one click fires at most once
    /// until SetRespawn or SetRespawnEnabled turns it back on.
    /// </summary>
    public bool RespawnEnabled { get; private set; } = true;
    private Action respawnAction, acceptAction;
    public Func<string> TipIconProvider { get; set; } = () => DeathTipCatalog.Icon(0);
    private Func<string> getTip;
    /// <summary>
    /// The registered flag records whether a UI window is currently registered with
    /// EventSystemManager, so register and unregister calls stay paired. The revivalPending flag
    /// locks both revival buttons while a reply is awaited.
    /// </summary>
    private bool phone, shown, registered, deathVisible, revivalVisible, revivalPending;
    private bool revivalTimedOut;
    // Maximum time to keep the choice locked while waiting for the server reply.
    public const float RevivalReplyWaitSeconds = 10f;
    public const string WaitTimeoutKey = "ui.wait.no.reply";
    /// <summary>
    /// This holds the unscaled time at which a pending revival wait expires. A value of 0 means no
    /// wait is running.
    /// </summary>
    private float revivalDeadline;
    /// <summary>
    /// These are the screen size and safe area seen at the last SetViewport call. LateUpdate and
    /// Refresh compare against them to detect rotation or resizing.
    /// </summary>
    private Rect viewportScreenSafeArea;
    private Vector2 viewportPixels;
    private Rect viewportSafeArea;
    /// <summary>
    /// This is set once a viewport is known, so EnsureControls can reapply it to a freshly bound
    /// element tree.
    /// </summary>
    private bool hasViewport;
    private int countdownSeconds;
    /// <summary>
    /// These cache the last rendered message, mode and language so that RenderMessage rebuilds
    /// labels only when one of them changes.
    /// </summary>
    private string lastMessage, lastLanguage;
    private bool lastRevival;
    public string Penalty => penalty;
    public bool IsShown => shown;

    /// <summary>
    /// Returns null when the layout or the shared panel settings are missing. The settings are
    /// copied so that sorting order 120 and viewport scaling do not touch the shared panel, and
    /// OnDestroy destroys the copy. The tip text and tip icon are read from the player on every
    /// Refresh.
    /// </summary>
    public static DeathPanelController Install(PlayerDeath player, VisualTreeAsset layout)
    {
        if (layout == null)
            return null;
        PanelSettings settings = ObjectHelper.FindSharedPanelSettings();
        if (settings == null)
            return null;
        var gameObject = new GameObject("DeathV3");
        // Parenting to the player means the panel object is destroyed together with the player.
        gameObject.transform.SetParent(player.transform, false);
        var controller = gameObject.AddComponent<DeathPanelController>();
        controller.ownedSettings = UiScale.CreateSettings(settings);
        controller.ownedSettings.sortingOrder = 120;
        var doc = gameObject.AddComponent<UIDocument>();
        doc.panelSettings = controller.ownedSettings;
        doc.visualTreeAsset = layout;
        controller.TipIconProvider = () => player.CurrentDeathTipIcon;
        // Bind must come after panelSettings is assigned, because it reads the sorting order (here
        // 120) as the normal order.
        controller.Bind(doc, () => player.CurrentDeathTip, UiScale.Phone);
        controller.SetTutorial(player.GetComponent<PlayerGeneral>()?.ObjectHelper?.tutorialPopup);
        return controller;
    }

    /// <summary>
    /// Releases the old controls and captures the sorting order only when the document changes. The
    /// handler is removed before it is added, so repeated Bind calls leave exactly one
    /// subscription.
    /// </summary>
    public void Bind(UIDocument target, Func<string> tipProvider, bool isPhone)
    {
        if (document != target)
        {
            ReleaseControls();
            normalSortingOrder = target.panelSettings.sortingOrder;
        }
        document = target;
        getTip = tipProvider;
        phone = isPhone;
        LocalizationManager.LocalizationChanged -= Refresh;
        LocalizationManager.LocalizationChanged += Refresh;
        Refresh();
    }

    private void EnsureControls()
    {
        // The overlay is looked up on every call. If the element is the same as the one bound,
        // nothing happens. Otherwise the tree was rebuilt or removed, so the old callbacks are
        // released and the new element is bound. A null document or a missing element leaves every
        // field null, and Refresh then returns early.
        var current = document != null ? document.rootVisualElement?.Q("death-overlay") : null;
        if (current == overlay)
            return;
        ReleaseControls();
        if (current == null)
            return;
        BindControls(current);
        // Clearing the caches forces the next Refresh to render the message into the new elements.
        lastMessage = null;
        lastLanguage = null;
        if (hasViewport)
            ApplyViewport(viewportPixels, viewportSafeArea);
    }

    private void BindControls(VisualElement current)
    {
        // The action and reject buttons must exist in the layout, because their events are
        // subscribed to directly.
        MenuTextStyles.Attach(document.rootVisualElement);
        overlay = current;
        window = overlay.Q("death-window");
        message = overlay.Q("death-message");
        tipBlock = overlay.Q("death-tip-block");
        message?.AddToClassList("ll-small-dialog-text-container");
        title = overlay.Q<Label>("death-title");
        tipTitle = overlay.Q<Label>("death-tip-title");
        tip = overlay.Q<Label>("death-tip");
        PanelWindowSizing.HeaderIdentity(title, "Death");
        action = overlay.Q<Button>("death-action");
        reject = overlay.Q<Button>("death-reject");
        messageRow = overlay.Q("death-message-row");
        tipIcon = overlay.Q("death-tip-icon");
        messageIcon = overlay.Q("death-message-icon");
        actionIcon = overlay.Q("death-action-icon");
        rejectIcon = overlay.Q("death-reject-icon");
        sourceRow = overlay.Q("death-source-row");
        expRow = overlay.Q("death-exp-row");
        expLabel = overlay.Q<Label>("death-exp-label");
        expValue = overlay.Q<Label>("death-exp-value");
        SetIcon(overlay.Q("death-exp-icon"), "death_v3_experience");
        goldRow = overlay.Q("death-gold-row");
        itemRow = overlay.Q("death-item-row");
        itemIcon = overlay.Q("death-item-icon");
        goldLabel = overlay.Q<Label>("death-gold-label");
        goldValue = overlay.Q<Label>("death-gold-value");
        itemLabel = overlay.Q<Label>("death-item-label");
        itemValue = overlay.Q<Label>("death-item-value");
        SetIcon(overlay.Q("death-gold-icon"), "items_icon_gold");
        SetIcon(rejectIcon, "inventory_pilot_close");
        // The root ignores picking so empty screen space passes input through. The overlay stops
        // pointer down and up events from propagating further.
        document.rootVisualElement.pickingMode = PickingMode.Ignore;
        action.clicked += Activate;
        reject.clicked += Reject;
        overlay.RegisterCallback<CustomStyleResolvedEvent>(StyleChanged);
        action.RegisterCallback<GeometryChangedEvent>(GeometryChanged);
        reject.RegisterCallback<GeometryChangedEvent>(GeometryChanged);
        overlay.RegisterCallback<PointerDownEvent>(StopPointerDown);
        overlay.RegisterCallback<PointerUpEvent>(StopPointerUp);
    }

    /// <summary>
    /// Hides the old overlay so a replaced tree does not stay on screen. Nulling every field lets
    /// EnsureControls detect that a rebind is needed.
    /// </summary>
    private void ReleaseControls()
    {
        if (action != null)
        {
            action.clicked -= Activate;
            action.UnregisterCallback<GeometryChangedEvent>(GeometryChanged);
        }
        if (reject != null)
        {
            reject.clicked -= Reject;
            reject.UnregisterCallback<GeometryChangedEvent>(GeometryChanged);
        }
        if (overlay != null)
        {
            overlay.UnregisterCallback<CustomStyleResolvedEvent>(StyleChanged);
            overlay.UnregisterCallback<PointerDownEvent>(StopPointerDown);
            overlay.UnregisterCallback<PointerUpEvent>(StopPointerUp);
            overlay.style.display = DisplayStyle.None;
        }
        overlay = window = message = messageRow = tipBlock = tipIcon = messageIcon = actionIcon = rejectIcon = null;
        sourceRow = expRow = goldRow = itemRow = itemIcon = null;
        title = tipTitle = tip = expLabel = expValue = goldLabel = goldValue = itemLabel = itemValue = null;
        action = reject = null;
    }

    /// <summary>
    /// Reapplies the dialog style and button sizes once custom USS values resolve, since they can
    /// change padding and text metrics.
    /// </summary>
    private void StyleChanged(CustomStyleResolvedEvent evt)
    {
        if (overlay != null && document != null && document.panelSettings != null)
            SmallDialogStyle.Apply(overlay, document.panelSettings.scale);
        LayoutTargets(document.panelSettings.scale);
    }
    /// <summary>
    /// Button size can change after text or style changes, so the buttons are laid out again on
    /// each geometry change.
    /// </summary>
    private void GeometryChanged(GeometryChangedEvent evt) => LayoutTargets(document.panelSettings.scale);
    private static void StopPointerDown(PointerDownEvent evt) => evt.StopPropagation();
    private static void StopPointerUp(PointerUpEvent evt) => evt.StopPropagation();
    public void SetPenalty(string value)
    {
        // A null value becomes empty, which RenderMessage treats as no message and hides the
        // message row.
        penalty = value ?? "";
        Refresh();
    }
    public void SetRespawn(string key, bool enabled, Action callback, int seconds = 0)
    {
        // The callback is always replaced, but Refresh is skipped when the key, enabled state and
        // seconds all match. For example, a countdown sent 5 and then 4 refreshes twice, while
        // sending 4 again does not.
        bool unchanged = respawnKey == key && RespawnEnabled == enabled && countdownSeconds == seconds;
        respawnKey = key;
        RespawnEnabled = enabled;
        respawnAction = callback;
        countdownSeconds = seconds;
        if (!unchanged)
        {
            Refresh();
        }
    }
    public void SetRespawnEnabled(bool enabled)
    {
        RespawnEnabled = enabled;
        Refresh();
    }
    public void ShowDeath() { deathVisible = true; Refresh(); }
    public void HideDeath() { deathVisible = false; Refresh(); }
    /// <summary>
    /// Clears any pending or timed-out state, so each new offer starts with unlocked buttons.
    /// </summary>
    public void ShowRevival(Action callback)
    {
        acceptAction = callback;
        revivalPending = false;
        revivalTimedOut = false;
        revivalDeadline = 0f;
        revivalVisible = true;
        Refresh();
    }
    /// <summary>
    /// Dropping the accept callback means a late click cannot invoke an old offer.
    /// </summary>
    public void HideRevival()
    {
        revivalVisible = false;
        revivalPending = false;
        revivalTimedOut = false;
        revivalDeadline = 0f;
        acceptAction = null;
        Refresh();
    }

    /// <summary>
    /// Releases the locked choice once the reply deadline has passed and
    /// reports the silence instead of waiting for the panel to close.
    /// </summary>
    public void ExpireRevivalWait(float now)
    {
        // This acts only while a request is pending with a deadline. For example, if the request
        // went out at unscaled time 30, the deadline is 40. A check at 39.9 returns, and a check
        // at 40.0 unlocks the buttons and switches the message to the timeout notice.
        if (!revivalPending || revivalDeadline <= 0f || now < revivalDeadline)
            return;
        revivalPending = false;
        revivalDeadline = 0f;
        revivalTimedOut = true;
        Refresh();
    }

    /// <summary>Localized notice shown once the reply window has passed.</summary>
    public static string WaitTimeoutText() =>
        ArmoryLocalizationHelper.LocalizeWithFallback(
            WaitTimeoutKey,
            "The server did not answer. Try again.");

    public void SetTutorial(TutorialPopupController popup) { tutorial = popup; }

    /// <summary>
    /// EnsureControls runs first so an already present tree gets the viewport now. Otherwise the
    /// values are stored and EnsureControls applies them after binding. The current Screen size is
    /// recorded, not the pixels argument.
    /// </summary>
    public void SetViewport(Vector2 pixels, Rect safePixels, bool isPhone)
    {
        phone = isPhone;
        EnsureControls();
        viewportPixels = pixels;
        viewportSafeArea = safePixels;
        hasViewport = true;
        if (overlay != null)
            ApplyViewport(pixels, safePixels);
        viewportScreenPixels = new Vector2(Screen.width, Screen.height);
        viewportScreenSafeArea = Screen.safeArea;
    }

    private void ApplyViewport(Vector2 pixels, Rect safePixels)
    {
        // ConfigureViewport returns the panel scale, and the insets are converted from pixels to
        // panel units. Screen.safeArea has a bottom-left origin, so the top inset is pixels.y
        // minus yMax. For example, a screen 1080 high with yMax 1020 at scale 2 gives paddingTop
        // 30.
        float scale = UiScale.ConfigureViewport(document.panelSettings, pixels, safePixels);
        overlay.style.left = 0;
        overlay.style.right = 0;
        overlay.style.top = 0;
        overlay.style.bottom = 0;
        // Keep the overlay's footprint inside the safe rect.
        overlay.style.paddingLeft = safePixels.xMin / scale;
        overlay.style.paddingRight = (pixels.x - safePixels.xMax) / scale;
        overlay.style.paddingTop = (pixels.y - safePixels.yMax) / scale;
        overlay.style.paddingBottom = safePixels.yMin / scale;
        SmallDialogStyle.Apply(overlay, scale);
        LayoutTargets(scale);
    }

    private void LayoutTargets(float scale)
    {
        // The negated comparison also rejects NaN, and IsFinite rejects infinity, so only positive
        // finite scales are laid out.
        if (!(scale > 0f) || !float.IsFinite(scale)) return;
        float height = Mathf.Max(56f, UiScale.TouchFloor(scale));
        LayoutTarget(action, scale, height);
        LayoutTarget(reject, scale, height);
        // Centers a 26-unit icon in the button. At the minimum height of 56, the top offset is 15.
        actionIcon.style.top = (height - 26) / 2;
        rejectIcon.style.top = (height - 26) / 2;
    }

    /// <summary>
    /// The width is the larger of the minimum width and the ceiling of the text width plus padding,
    /// borders and 2/scale. For example, text 150, padding 24 and scale 2 give ceil(175) = 175,
    /// which is raised to 184. If a measurement is not finite, the width is left unset.
    /// </summary>
    private static void LayoutTarget(Button button, float scale, float height)
    {
        button.style.height = height;
        float minimumWidth = Mathf.Max(
            184f,
            UiScale.TouchFloor(scale));
        button.style.minWidth = minimumWidth;
        float textWidth = button.MeasureTextSize(button.text, 0, VisualElement.MeasureMode.Undefined,
            0, VisualElement.MeasureMode.Undefined).x;
        var style = button.resolvedStyle;
        float padding = style.paddingLeft + style.paddingRight + style.borderLeftWidth + style.borderRightWidth;
        if (float.IsFinite(textWidth) && float.IsFinite(padding))
            button.style.width = Mathf.Max(minimumWidth, Mathf.Ceil(textWidth + padding + 2 / scale));
    }

    public void Refresh()
    {
        EnsureControls();
        if (overlay == null) return;
        ApplySortingOrder();
        bool revival = revivalVisible;
        bool wasShown = shown;
        shown = revival || deathVisible;
        overlay.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
        // Registration changes only when visibility flips. If EventSystemManager is absent,
        // registered stays unchanged and the call is retried on a later Refresh.
        if (shown != registered && EventSystemManager.Instance != null)
        {
            if (shown) EventSystemManager.Instance.RegisterUIWindow();
            else EventSystemManager.Instance.UnregisterUIWindow();
            registered = shown;
        }
        if (!shown) return;
        // LateUpdate does nothing while the panel is hidden, so a rotation during that time is
        // caught here when the panel is shown again.
        if (!wasShown)
        {
            Vector2 screenPixels = new Vector2(Screen.width, Screen.height);
            Rect screenSafeArea = Screen.safeArea;
            if (viewportScreenPixels != screenPixels ||
                viewportScreenSafeArea != screenSafeArea)
            {
                SetViewport(screenPixels, screenSafeArea, phone);
            }
        }

        overlay.EnableInClassList("death-revival", revival);
        title.text = L(revival ? "ui.death.revival.title" : "ui.death.title");
        tipTitle.text = L("ui.death.tip.title");
        tip.text = getTip();
        SetIcon(tipIcon, TipIconProvider());
        SetIcon(messageIcon, revival ? "stat_physical_defense" : "stat_physical_damage");
        // Revival uses regeneration, disabled respawn uses cooldown, spectate uses wisdom, and any
        // other key falls back to regeneration.
        SetIcon(actionIcon, revival ? "stat_health_regeneration" :
            !RespawnEnabled ? "stat_cooldown_reduction" :
            respawnKey == "ui.death.spectate" ? "stat_wisdom" : "stat_health_regeneration");
        // Revival replaces the tip with the warning.
        tipBlock.style.display = revival ? DisplayStyle.None : DisplayStyle.Flex;
        reject.style.display = revival ? DisplayStyle.Flex : DisplayStyle.None;
        reject.text = L("ui.death.reject");
        reject.SetEnabled(!revivalPending);
        // Only the countdown key is formatted with the remaining seconds. Every other key is
        // localized as it stands.
        action.text = revival ? L("ui.death.accept") :
            respawnKey == "ui.death.countdown" ?
                LocalizationManager.Localize(respawnKey, countdownSeconds) :
                L(respawnKey);
        // In revival mode the button follows the pending lock, and in death mode it follows
        // RespawnEnabled.
        action.SetEnabled(revival ? !revivalPending : RespawnEnabled);
        SmallDialogStyle.Apply(overlay, document.panelSettings.scale);
        LayoutTargets(document.panelSettings.scale);
        string value = revival ?
            (revivalTimedOut ? WaitTimeoutText() :
                L("ui.death.revival.warning")) :
            penalty;
        // The labels are rebuilt only when the text, the mode or the language has changed.
        if (lastMessage != value || lastRevival != revival ||
            lastLanguage != LocalizationManager.Language)
        {
            lastMessage = value;
            lastRevival = revival;
            lastLanguage = LocalizationManager.Language;
            RenderMessage(value, revival);
        }
    }

    /// <summary>
    /// While the tutorial popup is visible, the order becomes min(normal, tutorial - 0.1) so this
    /// panel draws beneath it. For example, normal 120 with tutorial 100 gives 99.9, while tutorial
    /// 200 keeps 120.
    /// </summary>
    private void ApplySortingOrder()
    {
        var tutorialSettings = tutorial != null && tutorial.IsVisible()
            ? tutorial.uiDocument?.panelSettings
            : null;
        document.panelSettings.sortingOrder = tutorialSettings != null
            ? Mathf.Min(normalSortingOrder, tutorialSettings.sortingOrder - 0.1f)
            : normalSortingOrder;
    }

    private void RenderMessage(string value, bool isRevival)
    {
        message.Clear();
        string[] lines = (value ?? "").Split('\n');
        long gold = 0;
        int dropItem = 0;
        int count = lines.Length;
        // Peels metadata lines from the end while at least two lines remain, so the first line is
        // never consumed. For example, "Lost EXP: 50\nDropped gold:1200\nDropped item:7" leaves
        // ["Lost EXP: 50"] with item 7 and gold 1200. A repeated prefix nearer the top overwrites
        // the later one. Revival text is never peeled.
        for (; !isRevival && count > 1; count--)
        {
            string metadata = lines[count - 1];
            if (metadata.StartsWith(GoldDropPrefix, StringComparison.Ordinal) &&
                long.TryParse(metadata.Substring(GoldDropPrefix.Length), out long amount) &&
                amount > 0)
            {
                gold = amount;
            }
            else if (metadata.StartsWith(ItemDropPrefix, StringComparison.Ordinal) &&
                     int.TryParse(metadata.Substring(ItemDropPrefix.Length), out int item) &&
                     item > 0)
            {
                dropItem = item;
            }
            else
            {
                // Peeling stops at the first line that is not valid positive metadata, and every
                // line above it stays as message text.
                break;
            }
        }
        Array.Resize(ref lines, count);
        goldRow.style.display = gold > 0 ? DisplayStyle.Flex : DisplayStyle.None;
        itemRow.style.display = dropItem > 0 ? DisplayStyle.Flex : DisplayStyle.None;
        goldLabel.text = gold > 0 ? L("ui.death.gold.dropped") : "";
        goldValue.text = gold > 0 ? gold.ToString("N0") : "";
        itemLabel.text = dropItem > 0 ? L("ui.death.item.dropped") : "";
        itemValue.text = itemValue.tooltip = dropItem > 0 ? InventoryGridView.PlainItemName(dropItem) : "";
        // The item id is kept in userData, so the atlas icon is looked up only when the dropped
        // item changes.
        if (dropItem > 0 && !Equals(itemIcon.userData, dropItem))
        {
            var items = list_of_resourcesDB.instance;
            AtlasIcon.Set(itemIcon, items != null ? items.getItemIcon(dropItem) : null, true);
            itemIcon.userData = dropItem;
        }
        // Two layouts are recognized: three lines that start with a last-hit header (header, name,
        // experience) and two lines that start with the arena sentence.
        bool lastHit = lines.Length == 3 && (lines[0] == "Last hit by:" ||
            lines[0] == "Last hit done by:");
        bool arena = lines.Length == 2 &&
            lines[0] == "You died like a champion in the Arena";
        string lostLine = lines[lines.Length - 1];
        // The last line moves into the experience row only for a single line or a recognized
        // layout, and only when that line reports experience lost or none lost.
        bool separateExp = !isRevival && (lines.Length == 1 || lastHit || arena) &&
            (lostLine.StartsWith("Lost EXP:", StringComparison.Ordinal) ||
             lostLine == "No EXP Lost");
        int messageLineCount = lines.Length - (separateExp ? 1 : 0);
        bool sourceInline = !string.IsNullOrEmpty(value) && messageLineCount > 0;
        messageRow.style.display = string.IsNullOrEmpty(value) ?
            DisplayStyle.None : DisplayStyle.Flex;
        sourceRow.style.display = sourceInline ? DisplayStyle.Flex : DisplayStyle.None;
        expRow.style.display = separateExp ? DisplayStyle.Flex : DisplayStyle.None;
        expRow.EnableInClassList("death-exp-with-source", sourceInline);
        message.EnableInClassList("death-source-inline", lastHit && separateExp);
        expLabel.text = separateExp ? lostLine.StartsWith("Lost EXP:", StringComparison.Ordinal) ?
            L("ui.death.exp.lost") : L("ui.death.exp.none") : "";
        expValue.text = separateExp && lostLine.StartsWith("Lost EXP:", StringComparison.Ordinal) ?
            lostLine.Substring(9).Trim() : "";
        if (isRevival)
        {
            // The revival text is shown as one plain label, with no source or experience
            // splitting.
            message.Add(new Label(value) { enableRichText = false });
            return;
        }
        for (int i = 0; i < messageLineCount; i++)
        {
            // Only the first line of a recognized layout is replaced with localized text, and all
            // other lines are shown verbatim. For example, ["Last hit by:", "Goblin", "Lost EXP:
            // 50"] renders a localized source label and a name label "Goblin", and the experience
            // row shows 50.
            string text = lastHit && separateExp && i == 0
                ? L(lines[0] == "Last hit by:"
                    ? "ui.death.source.last"
                    : "ui.death.source.lastdone")
                : arena && separateExp && i == 0
                    ? L("ui.death.source.arena")
                    : lines[i];
            var label = new Label(text) { enableRichText = false, tooltip = text };
            label.AddToClassList(lastHit && separateExp
                ? i == 0 ? "death-source-label" : "death-source-name"
                : "death-message-line");
            message.Add(label);
        }
    }

    /// <summary>
    /// The sprite name is kept in userData to skip repeated atlas lookups. A null element is
    /// ignored, and a missing database sets a null sprite.
    /// </summary>
    private static void SetIcon(VisualElement element, string name)
    {
        if (element == null || Equals(element.userData, name)) return;
        var db = list_of_resourcesDB.instance;
        var sprite = db != null ? db.getCachedSpriteFromUi2Atlas(name) : null;
        AtlasIcon.Set(element, sprite, true);
        element.userData = name;
    }

    private void Activate()
    {
        // Clicks while the panel is hidden are ignored.
        if (!shown) return;
        if (revivalVisible)
        {
            // Exactly one request.
            if (revivalPending) return;
            // Keep the choice visible but locked until the reply arrives.
            revivalPending = true;
            // Start the no-reply countdown from when the request is sent.
            revivalTimedOut = false;
            revivalDeadline = Time.unscaledTime + RevivalReplyWaitSeconds;
            acceptAction?.Invoke();
        }
        else
        {
            if (!RespawnEnabled) return;
            // This is cleared before the callback runs, so a callback that re-enables respawn is
            // not overwritten afterwards.
            RespawnEnabled = false;
            respawnAction?.Invoke();
        }
        Refresh();
    }

    private void Reject()
    {
        // Rejecting is allowed only while an offer is visible and no reply is pending.
        if (!shown || !revivalVisible || revivalPending) return;
        HideRevival();
    }

    private void LateUpdate()
    {
        // All per-frame work is skipped while the panel is hidden.
        if (document == null || !shown) return;
        ExpireRevivalWait(Time.unscaledTime);
        Vector2 screenPixels = new Vector2(Screen.width, Screen.height);
        Rect screenSafeArea = Screen.safeArea;
        // When the overlay has left its panel, Refresh rebinds it to the current tree.
        if (overlay == null || overlay.panel == null)
        {
            Refresh();
            return;
        }
        if (screenPixels != viewportScreenPixels || screenSafeArea != viewportScreenSafeArea)
        {
            SetViewport(screenPixels, screenSafeArea, phone);
            Refresh();
            return;
        }

        // Keep this below the tutorial popup when it appears while Death is open.
        ApplySortingOrder();
    }

    /// <summary>
    /// Resets every visibility and revival flag and hides the overlay. The registered flag makes
    /// sure the window is unregistered at most once.
    /// </summary>
    private void OnDisable()
    {
        deathVisible = false;
        revivalVisible = false;
        revivalPending = false;
        revivalTimedOut = false;
        revivalDeadline = 0f;
        acceptAction = null;
        shown = false;
        if (overlay != null) overlay.style.display = DisplayStyle.None;
        if (!registered) return;
        registered = false;
        if (EventSystemManager.Instance != null) EventSystemManager.Instance.UnregisterUIWindow();
    }

    private void OnDestroy()
    {
        // OnDisable runs first so the UI window is unregistered before callbacks are released and
        // the owned settings copy is destroyed.
        OnDisable();
        ReleaseControls();
        LocalizationManager.LocalizationChanged -= Refresh;
        if (ownedSettings != null) Destroy(ownedSettings);
    }

    private static string L(string key) => LocalizationManager.Localize(key);
}
