/*
 * Runs one shared UI Toolkit modal that shows either a caller-supplied "direct" confirmation or
 * the nickname-change confirmation driven by ObjectHelper state, and a strip for the current
 * queued notice. Start builds its own UIDocument and PanelSettings. Bind wires buttons, Escape and
 * Tab handling and localization. SetViewport sizes padding and text from the panel scale and safe
 * area. LateUpdate compares a snapshot of owner state (RefreshKeyChanged/RememberRefreshKey) and
 * calls Refresh when anything differs; RefreshConfirmation rebuilds the dialog only when content,
 * language or generation changes. Action handlers clear the direct callbacks before invoking them,
 * so a callback may reopen the popup, and the one-time returning-hero message is shown and
 * recorded from here.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Assets.SimpleLocalization;
using Cyrolin.UI.Hud;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UIElements;

/// <summary>Shared destructive, upgrade and nickname-confirmation surfaces for V3.</summary>
public sealed class SharedPopupController : MonoBehaviour
{
    /// <summary>
    /// Plain data a resolver returns on every Refresh while a direct surface is open.
    /// SamePresentation compares it field by field with the last applied copy to decide whether the
    /// dialog must be rebuilt.
    /// </summary>
    public sealed class Content
    {
        /// <summary>
        /// Each null or empty text hides its label through SetLabel; a non-empty one shows it.
        /// </summary>
        public string Title, Message, Subject, Detail, Caution;
        /// <summary>
        /// A non-empty Price shows the price row unless ConfirmGem moves it into an unlocked
        /// confirm button; Currency "gem" selects the item icon, and any other value selects the
        /// gold sprite.
        /// </summary>
        public string Price, Currency, PriceLabel;
        /// <summary>
        /// When FeatureKey and FeatureSource are both non-null, a ComingSoonView is added to the
        /// content and the confirm button is hidden.
        /// </summary>
        public string FeatureKey;
        /// <summary>
        /// Compared by delegate equality, so passing the same delegate each time avoids a rebuild
        /// on every refresh.
        /// </summary>
        public Func<string> FeatureSource;
        /// <summary>
        /// Used only when both keys are set; Title and Message then serve as the fallbacks for the
        /// lookup.
        /// </summary>
        public string TitleKey, MessageKey;
        /// <summary>
        /// KeepOpenOnAccept keeps the direct callbacks after accept; ConfirmFirst orders confirm
        /// before cancel; HideConfirm hides confirm; SingleAction switches to the returning-hero
        /// layout (close and cancel hidden, confirm focused); FixedPageLayout toggles the
        /// popup-fixed-page class.
        /// </summary>
        public bool KeepOpenOnAccept, ConfirmFirst, HideConfirm, SingleAction, FixedPageLayout;
        /// <summary>
        /// Null Confirm or Cancel falls back to localized "Confirm"/"Cancel". Secondary is shown
        /// only when it is non-empty and a secondary callback was passed.
        /// </summary>
        public string Confirm, Secondary, Cancel;
        public Sprite Icon;
        /// <summary>
        /// ConfirmGem with a price moves the price inside the confirm button. ConfirmLocked
        /// disables confirm, shows a lock instead of the gem and makes InvokeAction ignore accept
        /// for direct surfaces.
        /// </summary>
        public bool ConfirmGem, ConfirmLocked;
    }

    /// <summary>
    /// Start needs both Layout and SharedSettings; without either it returns and no popup is built.
    /// </summary>
    public VisualTreeAsset Layout;
    public PanelSettings SharedSettings;
    private ObjectHelper owner;
    private UIDocument document;
    /// <summary>
    /// Copy created in Start and destroyed in OnDestroy; LateUpdate reconfigures it when the screen
    /// or safe area changes, and only while it exists.
    /// </summary>
    private PanelSettings ownedSettings;
    private VisualElement root, overlay, dialog, notice;
    private Button confirm, secondary, cancel, close;
    private Label confirmText, confirmValue;
    private VisualElement confirmGem;
    private NicknameView nicknameView;
    private ComingSoonView comingSoon;
    private string shownNickname;
    /// <summary>
    /// One reused instance holding the fields last applied to the UI; written only by
    /// RememberPresentation.
    /// </summary>
    private readonly Content presentedContent = new Content();
    /// <summary>
    /// False forces the next active Refresh to rebuild the dialog even if the content compares
    /// equal.
    /// </summary>
    private bool presentationValid;
    /// <summary>
    /// Set to -1 when dismissed, which marks that no direct generation is on screen.
    /// </summary>
    private int shownRevision = -1;
    /// <summary>
    /// A negative value makes LayoutClose fall back to Screen.dpi on phones.
    /// </summary>
    private float _captureDpi = -1f;
    private bool shownDirect;
    private bool closeLayoutValid;
    /// <summary>
    /// Inputs of the last close-button layout; LayoutClose skips its work while closeLayoutValid is
    /// set and this tuple is unchanged.
    /// </summary>
    private (IPanel panel, Vector3 lossyScale, float panelDpi, float userScale, float captureDpi) closeLayoutInputs;

    /// <summary>
    /// Content last bound to localization, compared by reference so the same object is not rebound.
    /// </summary>
    private Content localizedContent;
    /// <summary>
    /// Non-null means a direct surface is active; it takes precedence over the nickname
    /// confirmation.
    /// </summary>
    private Func<Content> directContent;
    private Action directAccept, directCancel, directSecondary;
    private LocalizedVisualTree localization;
    private string displayedLanguage;
    /// <summary>
    /// Every 60th frame an open direct popup re-resolves its content even when no key changed.
    /// </summary>
    private const int ContentRecheckFrames = 60;
    /// <summary>
    /// Starting at int.MinValue makes the first RefreshKeyChanged differ from revision, so the
    /// first LateUpdate refreshes.
    /// </summary>
    private int keyRevision = int.MinValue;
    /// <summary>
    /// Generation counter incremented by each ShowWithSecondary, so showing again always looks new
    /// to RefreshConfirmation.
    /// </summary>
    private int revision;
    public UnityEngine.UIElements.VisualElement Root => root;
    public bool IsShown => shown;
    /// <summary>
    /// shown mirrors whether the overlay is active and is updated at the end of
    /// RefreshConfirmation; submitted means accept was already sent and disables confirm and
    /// secondary.
    /// </summary>
    private bool shown, submitted;
    /// <summary>
    /// Number of LateUpdate frames that still force a Refresh after a layout change; each change
    /// sets it to 2.
    /// </summary>
    private int settleFrames;
    /// <summary>
    /// EventSystem selection captured when the popup appears and restored when it hides.
    /// </summary>
    private GameObject previousSelection;
    private Vector2 viewport;
    private Rect safeArea;
    private float viewportScale;
    /// <summary>
    /// Target heights in physical screen pixels, turned into panel units by dividing by the panel
    /// scale.
    /// </summary>
    public const float MinActionScreenPixels = 52f;
    public const float MinActionTextScreenPixels = 14f;
    /// <summary>
    /// Snapshot written by RememberRefreshKey and compared by RefreshKeyChanged; the nickname
    /// fields matter only while a nickname view or confirmation is open.
    /// </summary>
    private bool keyNicknameRetryBlocked, keyDirect, keyHudOwnsNotices, keyNicknameOpen, keyConfirmationOpen, keyGateActive, keyPending, keyFailed, keyAgreed;
    private bool keyInitial;
    private int keyCredits;
    private float keyScale;
    private string keyLanguage, keyInput, keyReply, keyConfirmation;
    private GameObject keyPlayer;
    private HudNoticeQueue.Notice keyNotice;

    /// <summary>
    /// Cached delegate, so directContent == returningHeroCopy identifies the returning-hero popup.
    /// </summary>
    private Func<Content> returningHeroCopy;
    /// <summary>
    /// Player the returning-hero message was shown for in this session; reset when the local player
    /// changes.
    /// </summary>
    private PlayerGeneral returningHeroUpdateShownFor;

    /// <summary>First goal for a returning player: tier after a rebirth, otherwise points, then Kings’ Graveyard.</summary>
    public static string ReturningHeroGoalKey(int level, int rebirths) =>
        rebirths > 0 ? "ui.returninghero.goal.tier"
        : level < 100 ? "ui.returninghero.goal.points" : "ui.returninghero.goal.graveyard";

    /// <summary>
    /// English copy used when the key has no translation; any key other than tier or graveyard gets
    /// the points text. For example level 120 with 0 rebirths yields the graveyard key and its
    /// sentence.
    /// </summary>
    private static string ReturningHeroGoalFallback(string key) =>
        key == "ui.returninghero.goal.tier"
        ? "First goal: pick your tier in Menu → Tier progression. Then talk to Warden Halvek in Cyrolin Harbour to start the World Hunt."
        : key == "ui.returninghero.goal.graveyard"
        ? "First goal: Kings' Graveyard is new. Its door is in Zombie Hall."
        : "First goal: spend your points and choose your skills. Then open Quests and do your next quest.";
    /// <summary>
    /// Tracks whether the popup-returning-hero class is applied, so UpdateReturningHeroLayout acts
    /// only on transitions.
    /// </summary>
    private bool returningHeroLayout;
    public const string ReturningHeroTitleKey = "ui.returninghero.title.cyrolin3";
    /// <summary>The text is held at this physical height on its native WebGL canvas; the panel resolution fills it.</summary>
    private const float ReturningHeroTextScreenPixels = 16f;

    /// <summary>Text and controls derive from the resolution Unity will use at this popup's panel.</summary>
    private void ApplyReturningHeroText(float pixelsPerUnit)
    {
        // Physical target divided by panel pixels per unit, rounded up: with pixelsPerUnit 0.5, 16
        // / 0.5 gives 32.
        var fontSize = Mathf.Ceil(ReturningHeroTextScreenPixels / pixelsPerUnit);
        foreach (var name in new[] { "popup-title", "popup-message", "popup-detail" })
        {
            var label = root.Q<Label>(name);
            // Each label keeps at least its designed size scaled by TextFactor: 34 for the title,
            // 20 for message and detail.
            var designedSize = name == "popup-title" ? 34f : 20f;
            label.style.fontSize = Mathf.Max(fontSize, designedSize * UiScale.TextFactor);
        }
        MenuTextStyles.SetFontSize(confirm, 20f, fontSize);
    }

    private void UpdateReturningHeroLayout(bool active)
    {
        // Returning on no change keeps every Refresh from re-running SetViewport.
        if (returningHeroLayout == active) return;
        returningHeroLayout = active;
        dialog.EnableInClassList("popup-returning-hero", active);
        // StyleKeyword.Null removes the inline display, so the stylesheet decides visibility
        // again.
        close.style.display = cancel.style.display = active
            ? new StyleEnum<DisplayStyle>(DisplayStyle.None)
            : new StyleEnum<DisplayStyle>(StyleKeyword.Null);
        // SetViewport reads returningHeroLayout, already updated above, so it applies or skips the
        // hero text sizes.
        SetViewport(safeArea, viewport);
        if (active) return;
        // Leaving the layout clears the inline font sizes that ApplyReturningHeroText set,
        // returning the labels to stylesheet sizes.
        foreach (var name in new[] { "popup-title", "popup-message", "popup-detail" })
            root.Q<Label>(name).style.fontSize = StyleKeyword.Null;
    }

    /// <summary>
    /// Two-action form of ShowWithSecondary, with no secondary callback.
    /// </summary>
    public static bool Show(ObjectHelper helper, Func<Content> resolve, Action accept = null, Action cancel = null) =>
        ShowWithSecondary(helper, resolve, accept, null, cancel);

    /// <summary>Shows a three-action surface: accept, neutral secondary, then cancel.</summary>
    public static bool ShowWithSecondary(ObjectHelper helper, Func<Content> resolve, Action accept,
        Action secondary, Action cancel = null)
    {
        // Returns false and changes nothing when the helper has no popup component or no resolver
        // is given.
        var popup = helper != null ? helper.GetComponent<SharedPopupController>() : null;
        if (popup == null || resolve == null) return false;
        // Read before Dismiss, because the Refresh inside Dismiss hides an open popup and clears
        // previousSelection.
        var wasShown = popup.shown;
        var previousSelection = popup.previousSelection;
        // Dismiss invokes the previous surface's cancel callback, so replacing an open popup
        // counts as cancelling it.
        popup.Dismiss();
        popup.directContent = resolve;
        popup.directAccept = accept;
        popup.directCancel = cancel;
        popup.directSecondary = secondary;
        // Direct surfaces need their own generation so a rejected retry still
        // re-appears and refreshes.
        ++popup.revision;
        popup.submitted = false;
        // Shows the popup; on the hidden-to-visible step it captures the current selection.
        popup.Refresh();
        // When replacing an open popup, the selection from before the first popup is restored, so
        // closing later returns focus there instead of to whatever was selected in between.
        if (wasShown) popup.previousSelection = previousSelection;
        // True means the request was stored; the popup may still be hidden, for example before
        // Bind, which is why TryShowReturningHeroUpdate also checks shown.
        return true;
    }

    /// <summary>A cosmetic coming-soon Preview surface. The callback supplies localized shared copy at presentation time.</summary>
    public static bool ShowComingSoon(ObjectHelper helper, string key, Func<string> source)
    {
        if (source == null) return false;
        // Content with only the feature fields: a ComingSoonView fills the body and the confirm
        // button is hidden.
        return Show(helper, () => new Content { FeatureKey = key, FeatureSource = source }, null, null);
    }

    private void ReleaseComingSoon()
    {
        // Dispose and detach; both are no-ops when no view exists.
        comingSoon?.Dispose();
        comingSoon?.RemoveFromHierarchy();
        comingSoon = null;
    }

    /// <summary>
    /// Clears the direct surface, refreshes (which hides it unless a nickname confirmation is open)
    /// and only then invokes the old cancel callback, so that callback may show a new popup.
    /// </summary>
    public void Dismiss()
    {
        // Captured first because the fields are cleared before the callback runs.
        var cancel = directCancel;
        directContent = null;
        directAccept = directCancel = directSecondary = null;
        submitted = false;
        presentationValid = false;
        // Together with presentationValid = false, forces a full rebuild the next time anything is
        // shown.
        shownRevision = -1;
        Refresh();
        cancel?.Invoke();
    }

    /// <summary>
    /// Lets a caller mark accept as in flight; RefreshConfirmation clears it again when a new
    /// generation appears.
    /// </summary>
    public void SetPending(bool pending)
    {
        submitted = pending;
        Refresh();
    }

    private void Start()
    {
        if (Layout == null || SharedSettings == null) return;
        var helper = GetComponent<ObjectHelper>();
        if (helper == null) return;
        // Own the popup layer separately: an opaque Mailbox beneath it must not
        // hide the Nickname prompt, while any normal menu remains behind it.
        ownedSettings = UiScale.CreateSettings(SharedSettings);
        // Raised sorting order puts this panel in front of panels using lower orders.
        ownedSettings.sortingOrder = 500f;
        // Child object holding the UIDocument, destroyed with this controller.
        var scene = new GameObject("SharedPopupsV3");
        scene.transform.SetParent(transform, false);
        document = scene.AddComponent<UIDocument>();
        document.panelSettings = ownedSettings;
        document.visualTreeAsset = Layout;
        // ConfigurePanel uses only the width.
        ConfigurePanel(ownedSettings, Screen.width, Screen.height);
        Bind(helper, document);
        // Same safe-area source that LateUpdate compares against, so the first frame does not
        // count as a change.
        SetViewport(MailboxController.KeyboardSafeArea(), new Vector2(Screen.width, Screen.height));
    }

    /// <summary>
    /// True only for the exact document this controller bound; the `is var` pattern always matches,
    /// so the null check does the filtering.
    /// </summary>
    public static bool Owns(UIDocument candidate) =>
        candidate != null
        && candidate.GetComponentInParent<SharedPopupController>() is var popup
        && popup != null && popup.document == candidate;
    /// <summary>
    /// Scale for a full-screen viewport, treating the whole screen as safe area.
    /// </summary>
    public static float LegacyScale(float width, float height) => UiScale.ScaleForViewport(new Vector2(width, height), new Rect(0, 0, width, height));

    public static void ConfigurePanel(PanelSettings settings, int width, int height) =>
        UiScale.ConfigureMenu(settings, width);

    /// <summary>
    /// May run again with another document; when the shared-popups element changes, the previous
    /// coming-soon view and localization are released.
    /// </summary>
    public void Bind(ObjectHelper helper, UIDocument target)
    {
        var scene = target.rootVisualElement.Q("shared-popups");
        if (root != scene)
        {
            ReleaseComingSoon();
            localization?.Dispose();
            localization = new LocalizedVisualTree(scene, RefreshLocalizedPresentation);
            localizedContent = null;
        }
        // Forces the next Refresh to rebuild the dialog and lay out the close button again.
        presentationValid = closeLayoutValid = false;
        owner = helper;
        document = target;
        root = scene;
        MenuTextStyles.Attach(target.rootVisualElement);
        // The document root ignores the pointer, so only picking child elements catch clicks.
        target.rootVisualElement.pickingMode = PickingMode.Ignore;
        overlay = root.Q("popup-overlay");
        dialog = root.Q("popup-dialog");
        notice = root.Q("popup-notice");
        PanelWindowSizing.HeaderIdentity(root.Q<Label>("popup-title"), "MyAccount");
        var newConfirm = root.Q<Button>("popup-confirm");
        // The inner confirm labels are created only when the confirm button instance changes;
        // rebinding the same tree reuses them.
        var createConfirmText = confirm != newConfirm;
        confirm = newConfirm;
        secondary = root.Q<Button>("popup-secondary");
        cancel = root.Q<Button>("popup-cancel");
        close = root.Q<Button>("popup-close");
        confirm.AddToClassList("ll-btn"); confirm.AddToClassList("ll-v3-button"); confirm.AddToClassList("ll-btn-main");
        secondary.AddToClassList("ll-btn"); secondary.AddToClassList("ll-v3-button");
        cancel.AddToClassList("ll-btn"); cancel.AddToClassList("ll-v3-button");
        if (createConfirmText)
        {
            confirmText = new Label { name = "popup-confirm-text", pickingMode = PickingMode.Ignore };
            confirmGem = new VisualElement { name = "popup-confirm-gem", pickingMode = PickingMode.Ignore };
            confirmValue = new Label { name = "popup-confirm-value", pickingMode = PickingMode.Ignore };
            confirmText.AddToClassList("popup-confirm-text"); confirmGem.AddToClassList("popup-currency"); confirmValue.AddToClassList("popup-confirm-text");
        }
        // A fresh NicknameView each Bind, given the current owner and root.
        nicknameView = new NicknameView(owner, root);
        confirm.clicked += () => InvokeAction(true);
        secondary.clicked += InvokeSecondary;
        cancel.clicked += () => InvokeAction(false);
        close.clicked += () => InvokeAction(false);
        close.tooltip = L("ui.autogen.Cancel", "Cancel");
        root.RegisterCallback<KeyDownEvent>(evt =>
        {
            if (!shown) return; // never swallow gameplay keys while hidden
            if (evt.keyCode == KeyCode.Escape)
            {
                if (MenuEscape.TryTakeEscape(this, EscapeLayer.Popup))
                {
                    InvokeAction(false); // same semantics as the close button / Cancel
                    Input.ResetInputAxes(); // don't let Escape also exit the game this frame
                    evt.StopPropagation();
                }
                return;
            }
            if (evt.keyCode != KeyCode.Tab) return;
            // Tab cycle order: close first, then buttons in confirm's parent in their current
            // order, keeping only enabled, displayed ones.
            var actions = new[] { close }
                .Concat(confirm.parent.Children().OfType<Button>())
                .Where(b => b.enabledInHierarchy && b.style.display.value != DisplayStyle.None).ToArray();
            // -1 when focus is on none of them.
            var index = Array.FindIndex(actions, b => b == root.focusController.focusedElement);
            // Index wraps both ways: with 3 actions and focus at 0, Shift+Tab gives (0 - 1 + 3) %
            // 3 = 2; with nothing focused, Tab gives 0 and Shift+Tab gives 1.
            if (actions.Length != 0)
                actions[(index + (evt.shiftKey ? -1 : 1) + actions.Length) % actions.Length].Focus();
            // Prevents the default navigation so focus moves only once and stays in the popup.
            evt.PreventDefault();
            evt.StopPropagation();
        }, TrickleDown.NoTrickleDown);
        // Escape arbitration: active while shown, cancels like the close button, and ranks by this
        // document's sorting order.
        MenuEscape.Register(this, EscapeLayer.Popup,
            () => shown, () => { InvokeAction(false); Input.ResetInputAxes(); },
            () => MenuEscape.SortingOrderOf(document),
            null);
        // Provisional full-screen viewport; Start follows with the keyboard safe area.
        SetViewport(new Rect(0, 0, Screen.width, Screen.height), new Vector2(Screen.width, Screen.height));
        // Two forced refresh frames let resolved styles and panel metrics settle after binding.
        settleFrames = 2;
        Refresh();
    }

    /// <summary>Aligns its ultra-wide panel with the safe aspect rectangle, not a centered virtual cutoff.</summary>
    public void SetViewport(Rect area, Vector2 pixels)
    {
        safeArea = area;
        viewport = pixels;
        closeLayoutValid = false;
        // Values are stored before Bind so later calls can reuse them.
        if (root == null) return;
        var scale = document.panelSettings.scale;
        viewportScale = scale;
        nicknameView?.SetViewport(scale);
        // Safe-area gaps in pixels divided by the panel scale give panel units: with xMin 40 and
        // scale 2, left is 20 and left padding 44.
        var left = area.xMin / scale;
        var right = (pixels.x - area.xMax) / scale;
        // The gap from yMax to the screen height becomes top padding and yMin becomes bottom
        // padding, so area is read with y growing upward.
        var bottom = (pixels.y - area.yMax) / scale;
        var top = area.yMin / scale;
        root.style.left = root.style.right = root.style.top = root.style.bottom = 0;
        foreach (var edge in new[] { overlay, root.Q("nickname-overlay") })
        {
            if (edge == null) continue;
            edge.style.paddingLeft = 24 + left;
            edge.style.paddingRight = 24 + right;
            edge.style.paddingTop = 24 + bottom;
            edge.style.paddingBottom = 24 + top;
        }
        notice.style.top = 24 + bottom;
        notice.style.marginLeft = left;
        notice.style.marginRight = right;
        // Shrinks dialog and notice when the panel scale exceeds the scale of a 2400x1080
        // reference, capped at 1: a reference of 1.5 at scale 2 gives 0.75.
        var compact = Mathf.Min(1f, LegacyScale(2400, 1080) / scale);
        dialog.style.scale = new Scale(new Vector3(compact, compact, 1));
        notice.style.scale = new Scale(new Vector3(compact, compact, 1));
        var small = SmallDialogStyle.IsSmallPhone(scale);
        if (!small) SmallDialogStyle.Clear(dialog ?? root);
        // Touch floor for the effective scale, never below 64 units.
        var minimum = Mathf.Max(64f, UiScale.TouchFloor(scale * compact));
        confirm.style.minHeight = secondary.style.minHeight = cancel.style.minHeight = minimum;
        // Physical text size over the effective scale, rounded up: 14 / (1 × 0.75) = 18.67 gives
        // 19. Small phones use 16 pixels.
        var text = Mathf.Ceil((small ? ReturningHeroTextScreenPixels : MinActionTextScreenPixels) / (scale * compact));
        MenuTextStyles.SetFontSize(confirm, Mathf.Max(20, text), text);
        MenuTextStyles.SetFontSize(secondary, Mathf.Max(20, text), text);
        // Hero layout recomputes its labels and confirm size with the same effective scale,
        // overriding the confirm size set just above.
        if (returningHeroLayout) ApplyReturningHeroText(scale * compact);
        MenuTextStyles.SetFontSize(cancel, Mathf.Max(20, text), text);
        if (small) SmallDialogStyle.Apply(dialog ?? root, scale);
        // Top-center origin keeps the scaled notice anchored to the top.
        notice.style.transformOrigin = new TransformOrigin(Length.Percent(50), Length.Percent(0), 0);
        settleFrames = 2;
    }

    private void Update()
    {
        // Polls Escape through the legacy input as well as the KeyDownEvent; TryTakeEscape decides
        // which registered layer handles it.
        if (shown && Input.GetKeyDown(KeyCode.Escape)
            && MenuEscape.TryTakeEscape(this, EscapeLayer.Popup))
        {
            InvokeAction(false);
            Input.ResetInputAxes();
        }
    }

    private void LateUpdate()
    {
        var keyboardSafeArea = MailboxController.KeyboardSafeArea();
        // Checked only when Start created ownedSettings; a size or keyboard safe-area change
        // reconfigures the panel.
        var viewportChanged = ownedSettings != null && (viewport.x != Screen.width
            || viewport.y != Screen.height || safeArea != keyboardSafeArea);
        if (viewportChanged)
        {
            ConfigurePanel(ownedSettings, Screen.width, Screen.height);
            SetViewport(keyboardSafeArea, new Vector2(Screen.width, Screen.height));
        }
        // A shown notice's age is wall time unscaled by Time.timeScale; it advances
        // only while the popup root is actually presented.
        if (root != null && root.panel != null && root.visible
            && root.resolvedStyle.display != DisplayStyle.None
            && owner != null && owner.NotificationHandler != null
            && !owner.NotificationHandler.HudOwnsNotices)
        {
            // The step is capped at 0.25 s, so a long frame stall ages the notice by at most a
            // quarter second.
            owner.NotificationHandler.Notices.Advance(Mathf.Min(
                Time.unscaledDeltaTime, 0.25f));
        }
        if (root == null || owner == null) return;
        // RefreshKeyChanged records the new key when it differs, and Refresh records it again
        // afterwards.
        if (viewportChanged || settleFrames > 0 || RefreshKeyChanged())
        {
            if (settleFrames > 0) settleFrames--;
            Refresh();
        }
        // Direct models may resolve after their activation frame; rebuild an open popup
        // without requiring an unrelated canvas event.
        else if (shown && directContent != null && Time.frameCount % ContentRecheckFrames == 0) Refresh();
        // Runs every frame once bound, whether or not anything refreshed.
        TryShowReturningHeroUpdate();
    }

    /// <summary>One-time new-vs-returning prompt, checked each frame once the world is ready.</summary>
    private void TryShowReturningHeroUpdate()
    {
        // Null while there is no local player object.
        var player = owner.LocalPlayerObject != null ? owner.PlayerGeneral : null;
        if (player != returningHeroUpdateShownFor)
        {
            // A player change closes a returning-hero popup left from the previous player.
            if (returningHeroCopy != null && directContent == returningHeroCopy)
                Dismiss();
            returningHeroUpdateShownFor = null;
        }
        // Every guard must pass: loaded player marked ready, bound and hidden popup, no nickname
        // flow, world ready, level 1 or more, not a new hero, message not yet completed, minions
        // enabled.
        if (player == null || player == returningHeroUpdateShownFor
            || !player.server_load_finish || !(player._tutorialProgress?.ReturningHeroUpdateReady == true)
            || root.panel == null || shown || owner.NicknameOpen
            || owner.NicknameGateActive || !owner.WorldReadyForReturningHeroUpdate
            || player.PlayerStats == null || player.PlayerStats.PlayerLevel < 1
            || player.HasCompletedTutorial("tutorial_new_hero")
            || TutorialPopupController.IsNewHero(player.PlayerStats, false)
            || player.HasCompletedTutorial("tutorial_returning_hero_update")
            || !owner.MinionsEnabled) return;
        // Persist only after the only fallible presentation dependency has accepted it.
        returningHeroCopy ??= CreateReturningHeroCopy;
        // Show can return true without displaying, so shown is checked before the message is
        // recorded as completed.
        if (!Show(owner, returningHeroCopy, null, null) || !shown) return;
        returningHeroUpdateShownFor = player;
        player.MarkTutorialComplete("tutorial_returning_hero_update");
    }

    /// <summary>Shared V3 copy.</summary>
    private Content CreateReturningHeroCopy()
    {
        // Without stats the goal key uses level 0 and 0 rebirths, giving the points goal.
        var stats = owner.PlayerGeneral != null ? owner.PlayerGeneral.PlayerStats : null;
        var goal = ReturningHeroGoalKey(stats != null ? stats.PlayerLevel : 0, stats != null ? stats.Total_rebirths : 0);
        return new Content
        {
            Title = L(ReturningHeroTitleKey, "Welcome back to Cyrolin 3.0"),
            Message = L("ui.returninghero.stats", "Stats and skills: your stat points came back once. Spend them in Character → Points. Then choose new skills in Skills.")
                + "\n\n" + L("ui.returninghero.items", "Items: your gear below level 100 and your jewelry are kept. The old level-100 set was removed. Old market listings are back in your bag."),
            Detail = L("ui.returninghero.pets", "Pets: each eligible pet is now a Minion of the same kind. Open Menu (next to your health bar) → Minions. Bank, sell, travel and quest pets are free Services now: tap Services (the bank chest) on the game screen.")
                + "\n\n" + L(goal, ReturningHeroGoalFallback(goal)),
            Confirm = L("ui.beta.close", "Close"), ConfirmFirst = true, SingleAction = true
        };
    }

    /// <summary>
    /// Localization callback: invalidating the presentation makes the next Refresh rebuild with the
    /// new text.
    /// </summary>
    private void RefreshLocalizedPresentation()
    {
        presentationValid = false;
        Refresh();
    }

    private bool RefreshKeyChanged()
    {
        // Nickname fields are compared only while the nickname view or confirmation is open; an
        // expired reply reports a change on every call while open.
        var hud = owner.NotificationHandler;
        var hudNotices = hud != null && hud.HudOwnsNotices;
        var nicknameOpen = owner.NicknameOpen;
        var confirmationOpen = owner.NicknameConfirmationOpen;
        // Committed by Refresh/RememberRefreshKey: rejections, retry-blocked flips,
        // first nickname contact, and world-object invalidation.
        var committedNotice = hud != null && !hudNotices ? hud.Notices.Current : null;
        // Notice counts only while the HUD does not own notices, matching what RefreshNotice
        // shows; the scale reads as 0 without a document.
        var changed = keyDirect != (directContent != null) || keyRevision != revision
            || keyLanguage != LocalizationManager.Language || keyPlayer != owner.LocalPlayerObject
            || keyNicknameOpen != nicknameOpen || keyConfirmationOpen != confirmationOpen
            || keyGateActive != owner.NicknameGateActive || keyHudOwnsNotices != hudNotices
            || keyNotice != committedNotice
            || keyScale != (document != null && document.panelSettings != null ? document.panelSettings.scale : 0f)
            || (nicknameOpen || confirmationOpen) && (owner.NicknameReplyExpired
                || keyNicknameRetryBlocked != owner.NicknameRetryBlocked
                || keyPending != owner.NicknameRequestPending || keyFailed != owner.NicknameRequestFailed
                || keyAgreed != owner.NicknameAgreed || keyInitial != owner.NicknameInitial
                || keyCredits != owner.NicknameCredits || keyInput != owner.NicknameInput
                || keyReply != owner.NicknameReply || keyConfirmation != owner.NicknameConfirmation);
        if (changed) RememberRefreshKey();
        return changed;
    }

    private void RememberRefreshKey()
    {
        // Mirrors RefreshKeyChanged; nickname strings are stored as null while both nickname
        // surfaces are closed.
        var hud = owner.NotificationHandler;
        var hudNotices = hud != null && hud.HudOwnsNotices;
        var nicknameOpen = owner.NicknameOpen;
        var confirmationOpen = owner.NicknameConfirmationOpen;
        keyDirect = directContent != null;
        keyRevision = revision;
        keyLanguage = LocalizationManager.Language;
        keyPlayer = owner.LocalPlayerObject;
        keyNicknameOpen = nicknameOpen;
        keyConfirmationOpen = confirmationOpen;
        keyGateActive = owner.NicknameGateActive;
        keyHudOwnsNotices = hudNotices;
        keyNotice = hud != null && !hudNotices ? hud.Notices.Current : null;
        keyScale = document != null && document.panelSettings != null ? document.panelSettings.scale : 0f;
        keyNicknameRetryBlocked = (nicknameOpen || confirmationOpen) && owner.NicknameRetryBlocked;
        keyPending = owner.NicknameRequestPending;
        keyFailed = owner.NicknameRequestFailed;
        keyAgreed = owner.NicknameAgreed;
        keyInitial = owner.NicknameInitial;
        keyCredits = owner.NicknameCredits;
        keyInput = nicknameOpen || confirmationOpen ? owner.NicknameInput : null;
        keyReply = nicknameOpen || confirmationOpen ? owner.NicknameReply : null;
        keyConfirmation = nicknameOpen || confirmationOpen ? owner.NicknameConfirmation : null;
    }

    public void Refresh()
    {
        // Nothing happens before Bind or after Unbind, since root is null then.
        if (root == null || owner == null) return;
        // A panel scale changed elsewhere triggers a relayout before anything else is drawn.
        if (!Mathf.Approximately(viewportScale, document.panelSettings.scale))
            SetViewport(safeArea, viewport);
        // Language change is detected here and passed on, so RefreshConfirmation rebuilds text.
        var language = displayedLanguage != LocalizationManager.Language;
        displayedLanguage = LocalizationManager.Language;
        if (language || !presentationValid) close.tooltip = L("ui.autogen.Cancel", "Cancel");
        owner.NotificationHandler?.RefreshLocalizedText();
        // Relayout of the close button, skipped when its inputs are unchanged.
        LayoutClose();
        nicknameView?.Refresh();
        RefreshConfirmation(language);
        RefreshNotice();
        // Small-phone styling is reapplied only while the popup is visible.
        if (shown) SmallDialogStyle.Apply(dialog ?? root, document.panelSettings.scale);
        RememberRefreshKey();
    }

    private void RefreshConfirmation(bool languageChanged)
    {
        var directActive = directContent != null;
        // The nickname confirmation applies only when no direct surface is active.
        var nickname = !directActive && owner.NicknameConfirmationOpen;
        var active = directActive || nickname;
        if (active && !shown)
        {
            // Remember the selection only on the hidden-to-visible transition.
            previousSelection = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
        }
        SetDisplay(overlay, active);
        if (active)
        {
            // The resolver runs on every active Refresh, so it should be cheap and reflect current
            // state.
            var content = directActive ? directContent() : NicknameContent();
            // Direct surfaces validate the token supplied by the current resolved content.
            // The latest nickname reply remains observed for sequencing only.
            var changed = !shown || shownDirect != directActive || shownRevision != revision
                || (!directActive && shownNickname != owner.NicknameConfirmation);
            // A new generation drops any earlier SetPending or accept state.
            if (changed) submitted = false;
            // Rebuild when the generation, language or designed presentation changes.
            if (changed || languageChanged || !presentationValid || !SamePresentation(content))
            {
                PresentConfirmation(content);
                RememberPresentation(content);
                presentationValid = true;
                // Focus and settle once per generation; an identical polling frame must not
                // steal focus back after a state change.
                if (changed)
                {
                    (content.SingleAction ? confirm : cancel).Focus();
                    // Two more forced refresh frames let the rebuilt layout settle.
                    settleFrames = 2;
                }
            }
            shownDirect = directActive;
            shownNickname = directActive ? null : owner.NicknameConfirmation;
            shownRevision = revision;
            // Message is rewritten each Refresh so the pending state responds immediately.
            if (nickname) SetLabel("popup-message", owner.NicknameRequestPending ? L("ui.difficulty.status.waiting", "Waiting for server...") : content.Message);
            RefreshActions(nickname, content);
        }
        else
        {
            submitted = false;
            presentationValid = false;
            shownNickname = null;
            // The popup is shared: reset the returning-hero and fixed-page layouts before
            // a later dialog reuses it.
            UpdateReturningHeroLayout(false);
            dialog.RemoveFromClassList("popup-fixed-page");
            ReleaseComingSoon();
            BindPreparedLocalization(null);
            // Focus left on a hidden button inside the overlay is removed.
            if (root.focusController?.focusedElement is VisualElement focused && overlay.Contains(focused))
                focused.Blur();
        }
        // True only on the visible-to-hidden step, so the selection is restored once.
        var hidden = shown && !active;
        shown = active;
        if (hidden)
        {
            var restore = previousSelection;
            previousSelection = null;
            // Restored only if that object is still active in the hierarchy.
            if (restore != null && restore.activeInHierarchy && EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(restore);
        }
    }

    private void PresentConfirmation(Content content)
    {
        // An earlier coming-soon view is removed before the content is rebuilt, so at most one
        // exists.
        ReleaseComingSoon();
        UpdateReturningHeroLayout(content.SingleAction);
        dialog.EnableInClassList("popup-fixed-page", content.FixedPageLayout);
        // Localized lookups need both keys; otherwise plain Title and Message are shown as given.
        var localized = content.TitleKey != null && content.MessageKey != null;
        SetLabel("popup-title", localized ? L(content.TitleKey, content.Title) : content.Title);
        SetLabel("popup-message", localized ? L(content.MessageKey, content.Message) : content.Message);
        SetLabel("popup-subject", content.Subject); SetLabel("popup-detail", content.Detail); SetLabel("popup-caution", content.Caution);
        SetLabel("popup-price-label", content.PriceLabel);
        SetLabel("popup-value", content.Price);
        // Price row hides without a price, or when an unlocked gem price is shown inside the
        // confirm button; a locked gem price stays in the row.
        root.Q("popup-price").style.display = string.IsNullOrEmpty(content.Price)
            || (content.ConfirmGem && !content.ConfirmLocked) ? DisplayStyle.None : DisplayStyle.Flex;
        var icon = root.Q("popup-icon");
        AtlasIcon.Set(icon, content.Icon);
        icon.style.display = content.Icon != null ? DisplayStyle.Flex : DisplayStyle.None;
        // The currency icon is set only when there is a price to show.
        if (!string.IsNullOrEmpty(content.Price))
        {
            // Gems use the item icon; other prices use the gold sprite.
            if (content.Currency == "gem")
                AtlasIcon.Set(root.Q("popup-currency"), owner.list_of_resourcesDB?.getItemIcon(7701), true);
            else SetSprite(root.Q("popup-currency"), "items_icon_gold");
        }
        var contentRoot = root.Q("popup-content");
        if (content.FeatureKey != null && content.FeatureSource != null)
            contentRoot.Add(comingSoon = new ComingSoonView(content.FeatureKey, content.FeatureSource));
        // Marked here: content only changes in this method.
        VisualElement visible = null;
        // Last child whose inline display is not None gets popup-last; elements hidden only by
        // stylesheet still count.
        for (var i = 0; i < contentRoot.childCount; i++)
            if (contentRoot[i].style.display.value != DisplayStyle.None) visible = contentRoot[i];
        for (var i = 0; i < contentRoot.childCount; i++)
            contentRoot[i].EnableInClassList("popup-last", contentRoot[i] == visible);
        // Localized content is rebound with refresh forced, since the labels were just rewritten.
        BindPreparedLocalization(localized ? content : null, true);
        ApplyAction(confirm, content.Confirm ?? L("ui.confirm", "Confirm"), true);
        // Gem row only when a price exists; without one ConfirmGem has no effect on the button.
        var gemConfirm = content.ConfirmGem && !string.IsNullOrEmpty(content.Price);
        confirm.EnableInClassList("popup-gem-row", gemConfirm);
        confirm.EnableInClassList("ll-btn-main", !content.ConfirmLocked);
        confirm.EnableInClassList("ll-btn-locked", content.ConfirmLocked);
        if (gemConfirm)
        {
            if (confirmText.parent == null)
            {
                confirm.Add(confirmText);
                confirm.Add(confirmGem);
                confirm.Add(confirmValue);
            }
            // The button label moves into confirmText because the button's own text is cleared.
            confirmText.text = confirm.text;
            confirm.text = "";
            confirmValue.text = content.Price;
            // A locked action has no numeral; it shows a lock icon instead of the gem.
            confirmValue.style.display = content.ConfirmLocked ? DisplayStyle.None : DisplayStyle.Flex;
            // Locked order is lock, text, hidden value; unlocked order is text, gem, value.
            if (content.ConfirmLocked)
            {
                confirmGem.SendToBack();
                AtlasIcon.Set(confirmGem, owner.list_of_resourcesDB?.getCachedSpriteFromUi2Atlas("inventory_pilot_lock"));
            }
            else
            {
                confirmText.SendToBack();
                AtlasIcon.Set(confirmGem, owner.list_of_resourcesDB?.getItemIcon(7701), true);
            }
        }
        else if (confirmText.parent != null)
        {
            confirmText.RemoveFromHierarchy();
            confirmGem.RemoveFromHierarchy();
            confirmValue.RemoveFromHierarchy();
        }
        ApplyAction(secondary, content.Secondary, false);
        ApplyAction(cancel, content.Cancel ?? L("ui.autogen.Cancel", "Cancel"), false);
        var primary = content.ConfirmFirst ? confirm : cancel;
        // The first action is sent to the front of the row only when not already there.
        if (confirm.parent[0] != primary) primary.SendToBack();
        // With a secondary action, cancel goes last.
        if (!string.IsNullOrEmpty(content.Secondary)) cancel.BringToFront();
        // popup-first marks whichever of confirm or cancel leads the row.
        confirm.EnableInClassList("popup-first", content.ConfirmFirst);
        cancel.EnableInClassList("popup-first", !content.ConfirmFirst);
        // UI Toolkit can retain a stale text and sprite raster; repaint the whole overlay subtree.
        overlay.MarkDirtyRepaint();
        // Marks every overlay element for repaint, not only the root.
        foreach (var element in overlay.Query<VisualElement>().ToList()) element.MarkDirtyRepaint();
    }

    private void RefreshActions(bool nick, Content content)
    {
        var waiting = nick && owner.NicknameRequestPending;
        // A coming-soon view or HideConfirm hides confirm; otherwise it is enabled only when
        // unlocked, not submitted and no nickname request is waiting.
        var confirmCommitted = comingSoon != null || content.HideConfirm;
        confirm.style.display = confirmCommitted ? DisplayStyle.None : DisplayStyle.Flex;
        confirm.SetEnabled(!confirmCommitted && !content.ConfirmLocked && !submitted && !waiting);
        // Secondary needs both a callback and a label, and is disabled once accept has been
        // submitted.
        var secondaryCommitted = directSecondary != null && !string.IsNullOrEmpty(content.Secondary);
        secondary.style.display = secondaryCommitted ? DisplayStyle.Flex : DisplayStyle.None;
        secondary.SetEnabled(secondaryCommitted && !submitted);
        // Cancel is disabled only while a nickname request is waiting.
        cancel.SetEnabled(!waiting);
        // Close follows cancel's enabled state, updated only when the two differ.
        if (close.enabledSelf != cancel.enabledSelf) InventoryPresentation.SetCloseEnabled(close, cancel.enabledSelf);
    }

    private bool SamePresentation(Content content)
    {
        // HideConfirm is not compared because RefreshActions reads it from the current content on
        // every Refresh.
        return presentedContent.Title == content.Title
            && presentedContent.Message == content.Message
            && presentedContent.Subject == content.Subject
            && presentedContent.Detail == content.Detail
            && presentedContent.Caution == content.Caution
            && presentedContent.Price == content.Price
            && presentedContent.Currency == content.Currency
            && presentedContent.PriceLabel == content.PriceLabel
            && presentedContent.FeatureKey == content.FeatureKey
            && presentedContent.FeatureSource == content.FeatureSource
            && presentedContent.TitleKey == content.TitleKey
            && presentedContent.MessageKey == content.MessageKey
            && presentedContent.Confirm == content.Confirm
            && presentedContent.Secondary == content.Secondary
            && presentedContent.Cancel == content.Cancel
            && presentedContent.ConfirmFirst == content.ConfirmFirst
            && presentedContent.KeepOpenOnAccept == content.KeepOpenOnAccept
            && presentedContent.SingleAction == content.SingleAction
            && presentedContent.FixedPageLayout == content.FixedPageLayout
            && presentedContent.Icon == content.Icon
            && presentedContent.ConfirmGem == content.ConfirmGem
            && presentedContent.ConfirmLocked == content.ConfirmLocked;
    }

    private void RememberPresentation(Content content)
    {
        // Copies the same fields SamePresentation compares, so the next equal content skips a
        // rebuild.
        presentedContent.FeatureKey = content.FeatureKey;
        presentedContent.FeatureSource = content.FeatureSource;
        presentedContent.Title = content.Title;
        presentedContent.Message = content.Message;
        presentedContent.Subject = content.Subject;
        presentedContent.Detail = content.Detail;
        presentedContent.Caution = content.Caution;
        presentedContent.Price = content.Price;
        presentedContent.Currency = content.Currency;
        presentedContent.PriceLabel = content.PriceLabel;
        presentedContent.TitleKey = content.TitleKey;
        presentedContent.MessageKey = content.MessageKey;
        presentedContent.Confirm = content.Confirm;
        presentedContent.Secondary = content.Secondary;
        presentedContent.Cancel = content.Cancel;
        presentedContent.ConfirmFirst = content.ConfirmFirst;
        presentedContent.KeepOpenOnAccept = content.KeepOpenOnAccept;
        presentedContent.SingleAction = content.SingleAction;
        presentedContent.FixedPageLayout = content.FixedPageLayout;
        presentedContent.Icon = content.Icon;
        presentedContent.ConfirmGem = content.ConfirmGem;
        presentedContent.ConfirmLocked = content.ConfirmLocked;
    }

    /// <summary>Shows the current queued notice while the HUD does not own notices.</summary>
    private void RefreshNotice()
    {
        // Shows the queued notice only while the HUD does not own notices.
        var hud = owner.NotificationHandler;
        var committed = hud != null && !hud.HudOwnsNotices ? hud.Notices.Current : null;
        SetDisplay(notice, committed != null);
        if (committed == null) return;
        var gem = root.Q("popup-notice-gem");
        // The gem icon appears only when the text equals the localized not-enough-gems message.
        var gemNotice = committed.Text == LocalizationManager.Localize("ui.iap.not.enoughgems");
        gem.style.display = gemNotice ? DisplayStyle.Flex : DisplayStyle.None;
        if (gemNotice) AtlasIcon.Set(gem, owner.list_of_resourcesDB?.getSpriteFromAllAtlas("7701"), true);
        SetLabel("popup-notice-text", committed.Text);
        // Opacity goes back to full each time a notice is shown.
        notice.style.opacity = 1f;
    }

    /// <summary>Replaces currency sprite tags with their words.</summary>
    public static string CurrencyWords(string text)
    {
        // The gems word is the formatted amount string with an empty number, trimmed: "{0} gems"
        // gives "gems".
        var gems = string.Format(L("ui.shop.gem.amount", "{0} gems"), "").Trim();
        // Each sprite tag with a one-digit index becomes a word: index 0 gives Gold, any other
        // digit the gems word. "Cost 5<sprite index=1>" gives "Cost 5 gems".
        return Regex.Replace(text ?? "", "<sprite[^>]*index=(\\d)[^>]*>",
            m => " " + (m.Groups[1].Value == "0" ? L("ui.collections.gold", "Gold") : gems));
    }

    private void BindPreparedLocalization(Content content, bool refresh = false)
    {
        // Skip rebinding the same content unless a refresh is requested.
        if (ReferenceEquals(localizedContent, content) && !refresh) return;
        // Previous bindings are removed first, including when content is null.
        foreach (var name in new[] { "popup-title", "popup-message", "popup-confirm", "popup-cancel" })
            localization.Unbind(root.Q(name));
        localizedContent = content;
        if (content == null) return;
        localization.Bind(root.Q<Label>("popup-title"), content.TitleKey, content.Title);
        localization.Bind(root.Q<Label>("popup-message"), content.MessageKey, content.Message);
        localization.Bind(confirm, "ui.confirm", "Confirm");
        localization.Bind(cancel, "ui.autogen.Cancel", "Cancel");
    }

    /// <summary>
    /// Subject is the nickname awaiting confirmation; SetLabel strips only size tags from it.
    /// </summary>
    private Content NicknameContent() => new Content
    {
        Title = L("ui.popup.nickname.title", "Change nickname"),
        Message = L("ui.autogen.Areyousureyouwanttoc", "Are you sure you want to change your nickname to:"),
        Subject = owner.NicknameConfirmation,
    };

    private void InvokeSecondary()
    {
        // Refreshes first so the checks use the current visible state.
        Refresh();
        if (!shown || submitted || !secondary.enabledSelf) return;
        var action = directSecondary;
        // Callbacks are cleared and the popup hidden before the secondary runs, and the cancel
        // callback is not invoked.
        directContent = null;
        directAccept = directCancel = directSecondary = null;
        Refresh();
        action?.Invoke();
    }

    public void InvokeAction(bool accept)
    {
        Refresh();
        // Cancel is accepted even after submit; accept is ignored after submit or for a locked
        // direct surface.
        if (!shown || (accept && (submitted || directContent != null && presentedContent.ConfirmLocked))) return;
        if (directContent != null)
        {
            var action = accept ? directAccept : directCancel;
            if (accept) submitted = true; // guards only the accept action
            // Content is resolved again to read KeepOpenOnAccept; cancel always clears the
            // surface.
            if (!accept || !directContent.Invoke().KeepOpenOnAccept)
            {
                directContent = null; directAccept = directCancel = directSecondary = null;
            }
            // Hides or updates the popup before the callback runs.
            Refresh();
            // Re-entrancy: `action` may call Show() and rebind this very popup,
            // so refresh again afterwards.
            action?.Invoke(); Refresh(); return;
        }
        if (owner.NicknameConfirmationOpen)
        {
            // Disabled also while the request is waiting: a second checkNewNick() would spend the
            // confirmation/retry state a second time before the first response has resolved.
            if (owner.NicknameRequestPending) return;
            if (accept)
            {
                // Marks the request as sent before checkNewNick starts it, which disables confirm.
                submitted = true;
                owner.checkNewNick();
            }
            else owner.CancelNicknameConfirmation();
        }
        Refresh();
    }

    private void SetLabel(string name, string text)
    {
        // Subject keeps tags other than size; every other label goes through Plain.
        var label = root.Q<Label>(name);
        // V3 supplies plain labels; the subject only drops legacy <size> tags.
        label.text = name == "popup-subject" ? System.Text.RegularExpressions.Regex.Replace(text ?? "", "</?size[^>]*>", "") : Plain(text);
        // Empty text hides the label; any text shows it.
        label.style.display = string.IsNullOrEmpty(text) ? DisplayStyle.None : DisplayStyle.Flex;
    }

    public static void SetDisplay(VisualElement surface, bool visible) =>
        surface.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;

    private void SetSprite(VisualElement target, string name)
    {
        // Cached atlas sprites are shared and never destroyed here.
        AtlasIcon.Set(target, owner.list_of_resourcesDB?.getCachedSpriteFromUi2Atlas(name), true);
    }

    private static void ApplyAction(Button target, string label, bool positive)
    {
        // Every tag is stripped; positive marks confirm, negative secondary and cancel.
        target.text = Plain(label);
        target.EnableInClassList("popup-positive", positive); target.EnableInClassList("popup-negative", !positive);
    }

    /// <summary>
    /// Turns br tags into newlines, then removes every remaining tag: "A&lt;br/&gt;B
    /// &lt;b&gt;C&lt;/b&gt;" becomes "A\nB C".
    /// </summary>
    private static string Plain(string value) => Regex.Replace(Regex.Replace(value ?? "", @"<\s*br\s*/?\s*>", "\n", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant), "<[^>]*>", "");
    private static string L(string key, string fallback)
    {
        var value = LocalizationManager.Localize(key);
        // Falls back when the lookup is empty or returns the key itself.
        return string.IsNullOrEmpty(value) || value == key ? fallback : value;
    }

    private void LayoutClose()
    {
        // Only phones use a captured or reported DPI; otherwise the panel path decides.
        var pageDpi = UiScale.Phone ? (_captureDpi >= 0f ? _captureDpi : Screen.dpi) : 0f;
        // NaN, zero, negative and infinite values all become 0, letting the panel path decide.
        if (!(pageDpi > 0) || float.IsInfinity(pageDpi)) pageDpi = 0;
        // Tuple equality compares the panel reference and the numbers, so any change reruns the
        // layout.
        var inputs = (panel: close.panel, lossyScale: close.parent.worldTransform.lossyScale,
            panelDpi: close.panel?.scaledPixelsPerPoint ?? 0f, userScale: document.panelSettings.scale,
            captureDpi: pageDpi);
        if (closeLayoutValid && closeLayoutInputs == inputs) return;
        closeLayoutValid = true;
        closeLayoutInputs = inputs;
        // The row's minimum height comes from the close-button layout at the 52-pixel target.
        close.parent.style.minHeight = InventoryPresentation.LayoutCloseInPanel(
            close, pageDpi, MinActionScreenPixels, reservePixels: true);
        close.style.marginLeft = StyleKeyword.Null;
    }

    public void Unbind()
    {
        // Dismiss runs while root is still set, so its Refresh can hide the popup before root is
        // cleared.
        MenuEscape.Unregister(this);
        Dismiss();
        nicknameView?.ReleaseInput();
        localization?.Dispose();
        localization = null;
        localizedContent = null;
        // With root null, Refresh and LateUpdate do nothing until Bind runs again.
        root = null;
        shown = false;
        presentationValid = closeLayoutValid = false;
        shownNickname = null;
    }

    private void OnDisable()
    {
        // Disabling runs the active surface's cancel callback and hides the whole root.
        Dismiss();
        nicknameView?.ReleaseInput();
        if (root != null) root.style.display = DisplayStyle.None;
    }

    private void OnEnable()
    {
        // Re-shows the root and refreshes only if the popup was bound before.
        if (root != null)
        {
            root.style.display = DisplayStyle.Flex;
            Refresh();
        }
    }

    private void OnDestroy()
    {
        MenuEscape.Unregister(this);
        Dismiss();
        nicknameView?.ReleaseInput();
        localization?.Dispose();
        // Destroys the settings copy created in Start; the shared settings are left untouched.
        if (ownedSettings != null) Destroy(ownedSettings);
    }
}
