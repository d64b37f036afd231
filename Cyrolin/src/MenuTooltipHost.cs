/*
 * Shows one delayed hover tooltip at a time across all UI Toolkit panels, for desktop layouts
 * only. Install creates a persistent host, and Update re-scans the active UIDocuments once per
 * ScanSeconds, giving each panel one overlay layer that holds a tooltip label, and watching its
 * root for pointer events. A mouse entering an element with a qualifying tooltip owner schedules
 * ShowPending after the hover delay, which fills and places that panel's label. Leaving that
 * owner, any pointer press, or the owner becoming detached or hidden cancels the pending show and
 * hides the label. The pending and shown owner fields are shared by all panels, so a new hover
 * always replaces the previous one.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UnityEngine.UIElements;

// One menu tooltip host per UI Toolkit panel.
//
// The host reconciles one surface per screen panel, so every current and
// future menu panel is covered with no per-screen code. Only mouse pointers
// open tooltips; any pointer press closes them. The surface layer ignores
// picking, so it never blocks the controls underneath.
// Self-contained by design: nothing outside this file knows the host exists.
[DefaultExecutionOrder(-900)]
public sealed class MenuTooltipHost : MonoBehaviour
{
    // Desktop dwell time before a tooltip opens.
    public const float HoverDelaySeconds = 0.6f;

    /// <summary>
    /// TooltipOwner only accepts an element carrying HintClass or LockedClass, so any other tooltip
    /// never shows here.
    /// </summary>
    public const string TextName = "menu-tooltip-text";
    public const string HintClass = "ll-hover-hint";
    public const string LockedClass = "ll-btn-locked";
    const string LayerName = "menu-tooltip-host";
    /// <summary>
    /// MaxWidth caps the label and sets the wrap width in EstimatedHeight, Gap separates the label
    /// from its owner, and Edge is the minimum margin from the panel border.
    /// </summary>
    const float MaxWidth = 460f;
    const float Gap = 6f;
    const float Edge = 4f;
    const float ScanSeconds = 1f;

    const float BaseFontSize = 18f;
    const float FrameWidth = 18f;    // padding 8/8 plus borders 1/1
    const float FrameHeight = 14f;   // padding 6/6 plus borders 1/1
    const float LineHeight = 1.3f;
    /// <summary>
    /// Estimated glyph width as a fraction of font size; at 18 px one character is counted as about
    /// 11.16 px.
    /// </summary>
    const float CharacterWidth = 0.62f;

    /// <summary>
    /// These tokens are read in ApplyPalette once the label's custom styles resolve; a token that
    /// is not found leaves that color unchanged.
    /// </summary>
    static readonly CustomStyleProperty<Color> SurfaceToken =
        new CustomStyleProperty<Color>("--ui-surface");
    static readonly CustomStyleProperty<Color> TextToken =
        new CustomStyleProperty<Color>("--ui-text");
    static readonly CustomStyleProperty<Color> BorderToken =
        new CustomStyleProperty<Color>("--ui-border-strong");

    /// <summary>
    /// The full-panel overlay and its label, one per panel.
    /// </summary>
    sealed class Surface
    {
        public VisualElement Layer;
        public Label Text;
    }

    /// <summary>
    /// Holds at most one surface per panel; stale is a reused buffer because keys cannot be removed
    /// while the dictionary is being enumerated.
    /// </summary>
    readonly Dictionary<IPanel, Surface> surfaces = new();
    readonly List<IPanel> stale = new();
    /// <summary>
    /// Only one of these owners is active at a time, whichever panel it is on.
    /// </summary>
    IVisualElementScheduledItem pending;
    VisualElement pendingOwner;
    VisualElement shownOwner;
    /// <summary>
    /// Starts at zero, so the first Update scans at once.
    /// </summary>
    float nextScan;

    // Installed only outside the phone layout.
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void Install()
    {
        // On the phone layout Wanted is false, so no host is created.
        if (!Wanted(UiScale.Phone)) return;
        var go = new GameObject("menu tooltip host");
        DontDestroyOnLoad(go);
        go.AddComponent<MenuTooltipHost>();
    }

    // Hover tooltips are a desktop feature.
    public static bool Wanted(bool phone) => !phone;

    void OnDestroy()
    {
        // Layers already gone from their panel are skipped; the rest are removed so no overlay
        // outlives the host.
        Cancel();
        foreach (var surface in surfaces.Values)
            if (surface.Layer != null && surface.Layer.panel != null)
                surface.Layer.RemoveFromHierarchy();
        surfaces.Clear();
    }

    void Update()
    {
        // If the layout turns into phone while running, the tooltip is hidden and no scan runs.
        if (!Wanted(UiScale.Phone)) { Hide(); return; }
        // Checked every frame: a detached owner, or one that no longer resolves to itself (tooltip
        // cleared, class removed, now hidden), closes the tooltip.
        if (shownOwner != null && (shownOwner.panel == null ||
            TooltipOwner(shownOwner) != shownOwner))
            Hide();

        if (pendingOwner != null && (pendingOwner.panel == null ||
            TooltipOwner(pendingOwner) != pendingOwner))
            Cancel();

        // Unscaled time keeps scanning going while Time.timeScale is zero.
        if (Time.unscaledTime < nextScan) return;
        nextScan = Time.unscaledTime + ScanSeconds;
        Scan();
    }

    // Drops surfaces whose panel went away and attaches one to each new document panel.
    void Scan()
    {
        // A surface is stale when its layer is null or no longer sits in the panel it is keyed by.
        stale.Clear();
        foreach (var pair in surfaces)
            if (pair.Value.Layer == null || pair.Value.Layer.panel != pair.Key) stale.Add(pair.Key);
        foreach (var panel in stale) surfaces.Remove(panel);

        // Documents reported by UiDepthClear.Owns are skipped; several documents sharing one panel
        // get a single surface through the ContainsKey check.
        foreach (var doc in FindObjectsByType<UIDocument>(FindObjectsSortMode.None))
        {
            if (UiDepthClear.Owns(doc)) continue;
            var root = doc != null && doc.isActiveAndEnabled ? doc.rootVisualElement : null;
            var panel = root?.panel;
            if (panel != null && !surfaces.ContainsKey(panel)) Attach(panel);
        }
    }

    void Attach(IPanel panel)
    {
        // Stretches over the whole panel and ignores picking, so pointer events still reach the
        // controls below.
        var layer = new VisualElement { name = LayerName, pickingMode = PickingMode.Ignore };
        layer.style.position = Position.Absolute;
        layer.style.right = 0f;
        layer.style.bottom = 0f;
        layer.style.top = 0f;
        layer.style.left = 0f;
        var text = CreateText();
        layer.Add(text);
        // Added last, it draws above the content present at attach time; ShowPending brings it to
        // the front again before each show.
        panel.visualTree.Add(layer);
        surfaces[panel] = new Surface { Layer = layer, Text = text };

        // Enter and leave events do not bubble, so the root listens in the trickle-down phase to
        // see them with each entered or left element as evt.target.
        panel.visualTree.RegisterCallback<PointerEnterEvent>(OnEnter, TrickleDown.TrickleDown);
        panel.visualTree.RegisterCallback<PointerLeaveEvent>(OnLeave, TrickleDown.TrickleDown);
        panel.visualTree.RegisterCallback<PointerDownEvent>(OnDown, TrickleDown.TrickleDown);
    }

    internal static Label CreateText()
    {
        var label = new Label
        {
            name = TextName,
            pickingMode = PickingMode.Ignore,
            enableRichText = false,
        };
        label.style.position = Position.Absolute;
        label.style.maxWidth = MaxWidth;
        label.style.whiteSpace = WhiteSpace.Normal;
        label.style.borderTopLeftRadius =
        label.style.borderTopRightRadius = 6f;
        label.style.borderBottomLeftRadius =
        label.style.borderBottomRightRadius = 6f;
        label.style.borderLeftWidth = label.style.borderRightWidth = 1f;
        label.style.borderTopWidth = label.style.borderBottomWidth = 1f;
        label.style.paddingLeft = label.style.paddingRight = 8f;
        label.style.paddingTop = label.style.paddingBottom = 6f;
        // Starts hidden; Show switches it to Flex and Hide back to None.
        label.style.display = DisplayStyle.None;
        UiPalette.Attach(label);
        label.RegisterCallback<CustomStyleResolvedEvent>(ApplyPalette);
        MenuTextStyles.SetFontSize(label, BaseFontSize, 16f);
        return label;
    }

    static void ApplyPalette(CustomStyleResolvedEvent evt)
    {
        if (evt.target is not Label label) return;
        if (label.customStyle.TryGetValue(SurfaceToken, out var surface))
            label.style.backgroundColor = surface;
        if (label.customStyle.TryGetValue(TextToken, out var text))
            label.style.color = text;
        if (label.customStyle.TryGetValue(BorderToken, out var border))
            label.style.borderLeftColor = label.style.borderRightColor =
            label.style.borderTopColor = label.style.borderBottomColor = border;
    }

    // Marks an element as a hint so its tooltip is shown by the host.
    // Returns the element for chaining.
    public static T Ask<T>(T element, bool on = true) where T : VisualElement
    {
        // A null element is returned as null; passing false removes the hint class.
        element?.EnableInClassList(HintClass, on);
        return element;
    }

    // Nearest ancestor with a tooltip, if it carries the hint or locked class and is visible.
    internal static VisualElement TooltipOwner(VisualElement element)
    {
        // The first node up the chain with a non-empty tooltip decides the result: if it lacks
        // both classes or is hidden, null is returned and tooltips further up are not considered.
        for (var node = element; node != null; node = node.parent)
        {
            if (string.IsNullOrEmpty(node.tooltip)) continue;
            if (!(node.ClassListContains(HintClass) || node.ClassListContains(LockedClass)) ||
                Hidden(node)) return null;
            return node;
        }
        return null;
    }

    // Hidden means display:none, visibility:hidden or fully transparent on this element
    // or any ancestor, or a disabled ancestor.
    internal static bool Hidden(VisualElement element)
    {
        for (var node = element; node != null; node = node.parent)
        {
            var resolved = node.resolvedStyle;
            if (resolved.display == DisplayStyle.None ||
                resolved.visibility == Visibility.Hidden || resolved.opacity <= 0f) return true;
            // Being disabled only counts for ancestors, so a disabled element can still own a
            // tooltip.
            if (node != element && !node.enabledSelf) return true;
        }
        return false;
    }

    internal static bool Show(Label text, VisualElement hovered, Vector2 panelSize)
    {
        var owner = TooltipOwner(hovered);
        // Either null input leaves the label hidden and returns false, which ShowPending uses to
        // leave shownOwner empty.
        if (text == null || owner == null) { Hide(text); return false; }
        text.text = owner.tooltip;
        text.style.display = DisplayStyle.Flex;
        Place(text, owner.worldBound, panelSize);
        return true;
    }

    internal static void Hide(Label text)
    {
        if (text == null) return;
        text.text = "";
        text.style.display = DisplayStyle.None;
    }

    static void Place(Label text, Rect target, Vector2 panelSize)
    {
        var fontSize = Mathf.Max(16f, BaseFontSize * UiScale.TextFactor);
        // The width is only used to keep the label inside the panel: 20 characters at 18 px give
        // 20 × 18 × 0.62 + 20 = 243.2.
        var width = Mathf.Min(MaxWidth, text.text.Length * fontSize * CharacterWidth + 20f);
        var height = EstimatedHeight(text.text, fontSize);
        // Left-aligned with the owner but kept between Edge and panel width minus width minus
        // Edge.
        var left = Mathf.Clamp(target.xMin, Edge, Mathf.Max(Edge, panelSize.x - width - Edge));
        var top = target.yMax + Gap;
        // Placed Gap below the owner; if that passes the bottom margin it moves above the owner,
        // never above Edge.
        if (top + height > panelSize.y - Edge)
            top = Mathf.Max(Edge, target.yMin - height - Gap);
        text.style.left = left;
        text.style.top = top;
    }

    // Estimates the wrapped height with a wrap width of MaxWidth - FrameWidth.
    // Each manual line break starts a new line; one spare line is added when any line wraps.
    internal static float EstimatedHeight(string value, float fontSize)
    {
        const float wrapWidth = MaxWidth - FrameWidth;
        // At 18 px the wrap width is 460 − 18 = 442, so 442 / 11.16 gives 39 characters per line.
        var charsPerLine = Mathf.Max(1f, Mathf.Floor(wrapWidth / (fontSize * CharacterWidth)));
        var lines = 0;
        var lineChars = 0;
        var wrapped = false;
        // Runs one step past the end so the last segment is counted; an empty string still counts
        // as one line.
        for (var index = 0; index <= value.Length; index++)
        {
            if (index < value.Length && value[index] != '\n') { lineChars += 1; continue; }
            var wraps = Mathf.Max(1, Mathf.CeilToInt(lineChars / charsPerLine));
            wrapped |= wraps > 1;
            lines += wraps;
            lineChars = 0;
        }
        // Example at 18 px: "abc\n" plus 50 characters gives 1 + ceil(50/39) = 3 lines, plus the
        // spare line = 4, and 4 × 18 × 1.3 + 14 = 107.6.
        if (wrapped) lines += 1;
        return lines * fontSize * LineHeight + FrameHeight;
    }

    /// <summary>
    /// Pen and touch pointers never open tooltips.
    /// </summary>
    static bool Mouse(string pointerType) => pointerType == PointerType.mouse;

    void OnEnter(PointerEnterEvent evt)
    {
        if (!Wanted(UiScale.Phone) || !Mouse(evt.pointerType)) return;
        var owner = TooltipOwner(evt.target as VisualElement);
        if (owner == null) { Cancel(); Hide(); return; }
        // Moving between children of the same owner leaves the running delay or the shown tooltip
        // alone.
        if (owner == shownOwner || (owner == pendingOwner && pending != null)) return;

        Cancel();
        Hide();
        pendingOwner = owner;
        // Runs once after 600 ms on the owner's own scheduler.
        pending = owner.schedule.Execute(ShowPending).StartingIn((long)(HoverDelaySeconds * 1000f));
    }

    void OnLeave(PointerLeaveEvent evt)
    {
        if (!Wanted(UiScale.Phone) || !Mouse(evt.pointerType)) return;
        // Leaving a child of the owner is ignored; only leaving the pending or shown owner itself
        // closes.
        if (evt.target is not VisualElement element || (element != pendingOwner && element != shownOwner)) return;
        Cancel();
        Hide();
    }

    /// <summary>
    /// Unlike enter and leave, any pointer type closes here, touch included.
    /// </summary>
    void OnDown(PointerDownEvent evt) { Cancel(); Hide(); }

    // A detached control leaves nothing open.
    void ShowPending()
    {
        // The pending state is cleared first, so an early return still leaves nothing scheduled.
        pending = null;
        var owner = pendingOwner;
        pendingOwner = null;
        if (owner == null || owner.panel == null) return;
        // An owner on a panel the scan has not reached yet shows nothing.
        if (!surfaces.TryGetValue(owner.panel, out var surface) || surface.Text == null) return;
        surface.Layer.BringToFront();
        var size = surface.Layer.layout.size;
        // Before the first layout pass the layer's size can be zero, so the panel root's size is
        // used instead.
        if (!(size.x > 0f && size.y > 0f)) size = surface.Layer.panel?.visualTree.layout.size ?? size;
        // The owner may have been hidden during the delay; then Show fails and shownOwner stays
        // null.
        shownOwner = Show(surface.Text, owner, size) ? owner : null;
    }

    void Hide()
    {
        // The shown label's panel is not tracked, so every surface's label is hidden.
        foreach (var surface in surfaces.Values) Hide(surface.Text);
        shownOwner = null;
    }

    void Cancel()
    {
        // Pausing keeps the scheduled ShowPending from running.
        if (pending != null) pending.Pause();
        pending = null;
        pendingOwner = null;
    }
}
