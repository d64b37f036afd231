/*
 * Places standard menu windows at a fixed 1480 by 780 point size centred on a safe area, registers
 * each one in a weak per-element table of presentation states, and reveals a window only once its
 * layout has settled. A single backdrop component is created lazily and kept across scene loads.
 * It owns its own UIDocument, whose shade is sorted half a step below the front window's panel,
 * stops pointer input that misses a window, and shows a spinner while a build or reveal runs long.
 * Each LateUpdate it advances any queued build, then refreshes every registered window to show,
 * shelve or hide it, and fades the shade out once no window is in front. Callers register windows
 * through Place, PlacePixels or ApplyBounds, and bracket content rebuilds with the disposable from
 * BeginBuild or QueueBuild. Header helpers wrap title labels in an icon identity and keep a help
 * button right after the title.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyrolin.UI.Hud;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Sizes and places standard menu windows and drives the shared backdrop
/// that shades the screen behind them while they build and reveal.
/// </summary>
public static class PanelWindowSizing
{
    public const float HeaderHeight = 48f;
    /// <summary>
    /// The fixed window size that Size writes; TryReveal also compares the settled layout against
    /// these two values, within one device pixel.
    /// </summary>
    internal const float WindowWidth = 1480f;
    private const float WINDOW_HEIGHT = 780f;
    /// <summary>
    /// Grace period after a build ends, a window is removed or the shade starts closing; the shade
    /// and the build start time outlive the change by this long.
    /// </summary>
    private const float SWITCH_SECONDS = 0.18f;
    /// <summary>
    /// Overload that binds the button to OpenHelpTopic; topicId is captured now and looked up only
    /// when the button is pressed.
    /// </summary>
    public static UnityEngine.UIElements.Button HeaderHelp(
        UnityEngine.UIElements.Label title, string topicId)
    {
        return HeaderHelp(title, () => OpenHelpTopic(topicId));
    }

    /// <summary>
    /// Adds a help button right after the header title; pressing it runs
    /// the given action.
    /// </summary>
    public static UnityEngine.UIElements.Button HeaderHelp(
        UnityEngine.UIElements.Label title, System.Action open)
    {
        // The button is inserted beside the title inside the title's parent, so an unparented
        // title has nowhere to take it and gets null.
        if (title == null || title.parent == null || open == null) return null;
        // There is one button per label, kept in a weak table. A repeated call reuses that button
        // together with the action it was built with, so a different open passed later is not
        // attached.
        if (!HelpButtons.TryGetValue(title, out var button))
        {
            button = new UnityEngine.UIElements.Button(open) {
                name = HELP_BUTTON};
            // The button cannot receive focus.
            button.focusable = false;
            button.AddToClassList("ll-panel-help");
            // The glyph ignores picking, so a press on the "?" reaches the button underneath it.
            var glyph = new UnityEngine.UIElements.Label("?") {
                pickingMode = PickingMode.Ignore};
            glyph.AddToClassList("ll-font-bold");
            glyph.AddToClassList("ll-panel-help-glyph");
            button.Add(glyph);
            HelpButtons.Add(title, button);
        }
        // The tooltip is localized again on every call, so a later call picks up the current
        // language.
        button.tooltip = ArmoryLocalizationHelper.LocalizeWithFallback(
            "ui.window.help", "Help");
        // HeaderIdentity can later move the title into a wrapper and calls PlaceHelp again, so the
        // button follows the title.
        PlaceHelp(title, button);
        return button;
    }

    public static void OpenHelpTopic(string topicId)
    {
        // With no current controller or no tutorial popup, nothing happens.
        var controller = ObjectHelper.Current;
        if (controller == null || controller.tutorialPopup == null) return;
        controller.tutorialPopup.ShowHelpTopic(topicId);
    }

    /// <summary>
    /// Keeps the button immediately after the title in the title's current parent, and gives it the
    /// header sheet once that sheet has been found.
    /// </summary>
    private static void PlaceHelp(UnityEngine.UIElements.Label title,
        UnityEngine.UIElements.Button button)
    {
        var header = title.parent;
        if (header == null) return;
        var sheet = HeaderSheet();
        if (sheet != null && !button.styleSheets.Contains(sheet))
            button.styleSheets.Add(sheet);
        // When the button is already right after the title, the method stops here instead of
        // removing and re-inserting it.
        if (button.parent == header &&
            header.IndexOf(button) == header.IndexOf(title) + 1)
            return;
        // The button is removed before the index is read, because removing it can shift the title.
        // For example, with the button at 0 and the title at 1, removal moves the title to 0 and
        // the button is re-inserted at 1.
        button.RemoveFromHierarchy();
        header.Insert(header.IndexOf(title) + 1, button);
    }

    public static IDisposable BeginBuild(PanelSettings source)
    {
        // Constructing WindowBuild raises the build depth and shows the shade at once; disposing
        // it ends that build.
        return new WindowBuild(Backdrop(), source);
    }

    /// <summary>
    /// Begins building a modal of unknown cost. The backdrop and loading
    /// state are shown first; construction runs a couple of frames later.
    /// </summary>
    public static IDisposable QueueBuild(
        PanelSettings source, System.Action construct)
    {
        // The construct action runs from LateUpdate no earlier than two frames after this call.
        // Disposing the returned object first, or queuing another build, cancels it and releases
        // its build depth.
        return Backdrop().QueueBuild(source, construct);
    }

    internal static void KeeperChanged()
    {
        // Changing the version makes NeedsCheck true for every window once, so the next Refresh
        // reruns HiddenByKeeper and IsVisible even for windows that are not visible.
        keeperVersion++;
    }

    /// <summary>
    /// One deferred construct action. It holds one level of the owner's build depth from QueueBuild
    /// until it runs or is disposed.
    /// </summary>
    private sealed class PendingWindowBuild : IDisposable
    {
        private WindowBackdrop owner;
        private readonly System.Action construct;
        /// <summary>
        /// The field initializer records the frame in which the request was made.
        /// </summary>
        private readonly int requestedFrame = Time.frameCount;

        public PendingWindowBuild(WindowBackdrop owner, System.Action construct)
        {
            this.owner = owner;
            this.construct = construct;
        }

        public void Advance()
        {
            // Waits out the request frame and the one after it. A request made in frame 10 returns
            // in frames 10 and 11 and constructs in frame 12.
            if (Time.frameCount <= requestedFrame + 1) return;
            // The finally block releases the build depth even when construct throws; the exception
            // still propagates out of LateUpdate.
            try
            {
                construct();
            }
            finally
            {
                Dispose();
            }
        }

        public void Dispose()
        {
            // Clearing owner before calling back makes any second Dispose, such as from a
            // replacing QueueBuild or from OnDestroy, do nothing, so the depth drops exactly once.
            if (owner == null) return;
            var ended = owner;
            owner = null;
            ended.EndPendingBuild(this);
        }
    }

    /// <summary>
    /// Keeps modal content and its temporary occluding backdrop present while
    /// a controller clears and rebuilds its contents.
    /// </summary>
    private sealed class WindowBuild : IDisposable
    {
        private WindowBackdrop owner;

        public WindowBuild(WindowBackdrop owner, PanelSettings source)
        {
            this.owner = owner;
            // The build begins in the constructor; Dispose ends it once, and clearing owner makes
            // a repeat Dispose a no-op.
            owner.BeginBuild(source);
        }

        public void Dispose()
        {
            if (owner == null) return;
            owner.EndBuild();
            owner = null;
        }
    }

    /// <summary>
    /// Per-window reveal state: keeps the window hidden and unpickable until
    /// its layout has settled, then lets it fade in.
    /// </summary>
    private sealed class WindowPresentation
    {
        /// <summary>
        /// Both classes are put on while the window waits for its reveal and are removed together
        /// when TryReveal succeeds.
        /// </summary>
        private const string ENTER_CLASS = "ll-window-enter";
        private const string WAITING_CLASS = "ll-window-waiting";
        public readonly VisualElement Window;
        /// <summary>
        /// The element whose ancestor chain decides visibility and which receives focus. It is the
        /// same as Window for Place, and it is the inner window when ApplyBounds registers a frame.
        /// </summary>
        private readonly VisualElement visibilityRoot;
        /// <summary>
        /// The window's picking mode from before any presentation touched it. It is taken from
        /// PickingModes, which stores one value per element the first time it is asked.
        /// </summary>
        private readonly PickingMode visiblePickingMode;
        public PanelSettings Settings;
        public bool Visible;
        /// <summary>
        /// Ordering value taken from MenuEscape; a higher value is newer. It picks the front window
        /// and decides which window may take focus.
        /// </summary>
        public long OpenOrder;
        private WindowBackdrop owner;
        private IPanel panel;
        private IVisualElementScheduledItem reveal;
        public bool AtOnce;
        private Rect sampledLayout;
        private float sampledScale;
        private int geometryFrame;
        private double revealStartedAt;
        private int layoutPasses;
        /// <summary>
        /// Set at reveal and cleared on the first later frame whose resolved visibility is Visible.
        /// While it is set, IsVisible ignores hidden visibility inside the window's own subtree.
        /// </summary>
        private bool releasingVisibility;
        private int revealFrame;
        private IPanel seenPanel;
        /// <summary>
        /// Snapshot taken by MarkChecked and compared by NeedsCheck.
        /// </summary>
        private StyleEnum<DisplayStyle> seenDisplay;
        private StyleEnum<Visibility> seenVisibility;
        private DisplayStyle seenResolvedDisplay;
        private Visibility seenOuterVisibility;
        private int seenKeeper;
        /// <summary>
        /// Set by Refresh when an ancestor parks the window at zero opacity, and cleared by
        /// TryUnshelve or Hide.
        /// </summary>
        public bool Shelved;
        private IVisualElementScheduledItem focusAfterReveal;
        /// <summary>
        /// Polls every panel tick until focus lands inside the window or a stop condition below
        /// pauses the poll.
        /// </summary>
        private void ScheduleFocusAfterReveal()
        {
            focusAfterReveal?.Pause();
            focusAfterReveal = Window.schedule.Execute(FocusAfterReveal).Every(0);
        }

        private void FocusAfterReveal()
        {
            // Polling stops for good once the window is gone, hidden or not yet revealed, or once
            // a newer visible window exists, so this window never takes focus from a newer one.
            if (!Ready || !Visible || Window.panel == null ||
                owner.HasNewerWindow(OpenOrder))
            {
                focusAfterReveal.Pause();
                return;
            }
            // While the window or its root still resolves as hidden, the poll keeps running
            // without pausing and tries again on the next tick.
            if (Window.resolvedStyle.visibility == Visibility.Hidden ||
                visibilityRoot.resolvedStyle.visibility == Visibility.Hidden)
                return;
            if (!IsVisible() || !visibilityRoot.enabledInHierarchy)
            {
                focusAfterReveal.Pause();
                return;
            }
            // While the bug report panel is shown, focus waits instead of moving.
            if (BugReportPanelController.Instance != null &&
                BugReportPanelController.Instance.IsShown) return;
            var current = visibilityRoot.focusController?
                .focusedElement as VisualElement;
            // Focus is already inside the window, so polling ends.
            if (current == visibilityRoot ||
                (current != null && visibilityRoot.Contains(current)))
            {
                focusAfterReveal.Pause();
                return;
            }
            // A root that cannot take focus is made focusable with tabIndex -1, which keeps it out
            // of tab navigation.
            if (!visibilityRoot.focusable)
            {
                visibilityRoot.focusable = true;
                visibilityRoot.tabIndex = -1;
            }
            // After this call the next tick finds focus inside the root and pauses the poll.
            visibilityRoot.Focus();
        }

        /// <summary>
        /// True from a successful TryReveal until Hide; Shelve leaves it set.
        /// </summary>
        public bool Ready { get; private set; }
        /// <summary>
        /// Start time used for the spinner's delay and limit: the open build's start when one is
        /// open or still held, otherwise the moment Show ran.
        /// </summary>
        public double StartedAt { get; private set; }
        private int sampledFrame = -1;
        private int lastLayoutFrame = -1;
        /// <summary>
        /// Starts dirty, so the first Refresh examines the window.
        /// </summary>
        private bool dirty = true;

        public WindowPresentation(VisualElement window,
            VisualElement visibilityRoot)
        {
            Window = window;
            // Read from the static Hosted table, so a SetHosted call made before the window is
            // first placed still applies.
            Hosted = PanelWindowSizing.IsHosted(window);
            this.visibilityRoot = visibilityRoot;
            visiblePickingMode = PickingModes.GetValue(
                window, _ => new OriginalPickingMode(_)).Value;
            // A window that is not hosted starts hidden and unpickable until TryReveal releases
            // it.
            if (!Hosted)
            {
                window.pickingMode = PickingMode.Ignore;
                window.AddToClassList(ENTER_CLASS);
                window.AddToClassList("ll-window-waiting");
            }
            // Only motion and size animate. Native picking and clipping
            // cannot be crossfaded, so waiting for an unrelated transition
            // could expose a menu that the new frame has already hidden.
            window.style.transitionProperty =
                new List<StylePropertyName> { "opacity", "scale" };
            // A window placed before it reaches a panel registers with the backdrop here once it
            // attaches.
            window.RegisterCallback<AttachToPanelEvent>(_ => {
                dirty = true;
                Attach();
            });
            if (visibilityRoot != window)
                visibilityRoot.RegisterCallback<GeometryChangedEvent>(
                    _ => dirty = true);
            // Layout, not picking, decides whether it is shown
            window.RegisterCallback<GeometryChangedEvent>(evt => {
                dirty = true;
                geometryFrame = sampledFrame = Time.frameCount;
                sampledLayout = evt.newRect;
                sampledScale = Window.panel.scaledPixelsPerPoint;
            });
            // Detaching clears panel, so attaching again passes the guard in Attach and registers
            // the window anew.
            window.RegisterCallback<DetachFromPanelEvent>(_ => {
                if (owner != null) owner.Remove(this);
                owner = null;
                panel = null;
                Hide();
            });
        }

        /// <summary>
        /// Registers the window with the backdrop under the PanelSettings of the UIDocument whose
        /// root is or contains it. When no document matches, or its settings are null, panel stays
        /// unrecorded and a later Attach tries again.
        /// </summary>
        public void Attach()
        {
            // Already registered on this panel.
            if (Window.panel == null || panel == Window.panel) return;
            foreach (var document in UnityEngine.Object.FindObjectsByType<UIDocument>(
                FindObjectsSortMode.None))
            {
                var root = document.rootVisualElement;
                if (root == null || (root != Window && !root.Contains(Window)))
                    continue;
                Settings = document.panelSettings;
                if (Settings == null) return;
                panel = Window.panel;
                // Backdrop() may create the backdrop object here.
                owner = Backdrop(); owner.Add(this);
                BugReportPanelController.PlacementTreeChanged(Window);
                return;
            }
        }

        /// <summary>Anything that could have changed the answer.</summary>
        public bool NeedsCheck()
        {
            // A visible window is examined on every Refresh; a hidden one only when something
            // differs from the snapshot MarkChecked last took.
            return Visible || dirty || seenKeeper != PanelWindowSizing.keeperVersion
                || seenPanel != visibilityRoot.panel
                || seenDisplay != visibilityRoot.style.display
                || seenVisibility != visibilityRoot.style.visibility
                || seenResolvedDisplay != visibilityRoot.resolvedStyle.display
                || seenOuterVisibility != OuterVisibility();
        }

        public bool Hosted { get; private set; }
        /// <summary>
        /// A hosted window leaves backdrop management. Hide resets it, the transition duration
        /// drops to zero and the waiting classes come off, so it shows as soon as its host shows
        /// it. Unhosting returns the duration to the stylesheet.
        /// </summary>
        public void SetHosted(bool hosted)
        {
            if (Hosted == hosted) return;
            // Hosted is set before Hide, so when hosting is turned on, Hide does not put the
            // waiting classes back.
            Hosted = hosted; Hide();
            if (hosted)
            {
                Window.style.transitionDuration = new List<TimeValue> {
                    new TimeValue(0) };
                Window.RemoveFromClassList(WAITING_CLASS);
                Window.RemoveFromClassList(ENTER_CLASS);
            }
            else Window.style.transitionDuration = StyleKeyword.Null;
            MarkDirty();
        }
        public void MarkDirty()
        {
            dirty = true;
            // Refreshes at once when registered; otherwise the flag waits for the next check.
            if (owner != null) owner.Refresh();
        }

        private Visibility OuterVisibility()
        {
            // A detached window has no parent, so the root is read instead.
            var element = Window.parent ?? visibilityRoot;
            return element.resolvedStyle.visibility;
        }

        public void MarkChecked()
        {
            dirty = false;
            seenKeeper = PanelWindowSizing.keeperVersion;
            seenPanel = visibilityRoot.panel;
            seenDisplay = visibilityRoot.style.display;
            seenVisibility = visibilityRoot.style.visibility;
            seenResolvedDisplay = visibilityRoot.resolvedStyle.display;
            seenOuterVisibility = OuterVisibility();
        }

        /// <summary>
        /// Restarts the reveal. The window stays classed as waiting and unpickable while TryReveal
        /// runs on every panel tick.
        /// </summary>
        public void Show(long order)
        {
            PanelWindowSizing.revealPasses++;
            Visible = true; OpenOrder = order;
            BugReportPanelController.PlacementTreeChanged(Window);
            releasingVisibility = false;
            Ready = false;
            // Setting geometryFrame to the current frame means a layout sampled before Show cannot
            // count as stable in this frame.
            sampledFrame = -1; geometryFrame = Time.frameCount;
            revealStartedAt = Time.realtimeSinceStartupAsDouble;
            layoutPasses = 0; lastLayoutFrame = -1;
            // Inside an open or held build, the spinner's clock continues from the build's start
            // rather than restarting here.
            StartedAt = owner.BuildStartedAt ??
                Time.realtimeSinceStartupAsDouble;
            Window.AddToClassList(ENTER_CLASS);
            Window.AddToClassList(WAITING_CLASS);
            Window.pickingMode = PickingMode.Ignore;
            focusAfterReveal?.Pause();
            reveal?.Pause();
            reveal = Window.schedule.Execute(TryReveal).Every(0);
        }

        /// <summary>
        /// Reveals once the layout matches the fixed size and the inline left and top, was sampled
        /// on an earlier frame, has not changed since, the scale is unchanged and no build is open,
        /// or once the reveal times out.
        /// </summary>
        private void TryReveal()
        {
            // While the window is not visible, the sample is dropped and no layout pass is
            // counted.
            if (!Visible || !IsVisible()) { sampledFrame = -1; return; }
            // layoutPasses counts the distinct frames on which this ran while visible.
            if (lastLayoutFrame != Time.frameCount)
            {
                lastLayoutFrame = Time.frameCount;
                layoutPasses++;
            }
            // A missed layout edge cannot retain loading forever. The second
            // pass or 500 ms local timeout recovers while the backdrop remains.
            var timedOut = layoutPasses >= 2 ||
                Time.realtimeSinceStartupAsDouble - revealStartedAt >= 0.5;
            var layout = Window.layout;
            var scale = Window.panel.scaledPixelsPerPoint;
            // One device pixel in points; at scale 2 the tolerance is 0.5 points. The Max guards
            // against dividing by zero.
            var deviceTolerance = 1f / Mathf.Max(scale, 0.001f);
            // A window resized after Place, such as by PlaceCraftWindow, fails this test and can
            // only be revealed through the timeout.
            var expectedLayout = Mathf.Abs(layout.width - WindowWidth) <= deviceTolerance &&
                Mathf.Abs(layout.height - WINDOW_HEIGHT) <= deviceTolerance &&
                Mathf.Abs(layout.x - Window.style.left.value.value) <= deviceTolerance &&
                Mathf.Abs(layout.y - Window.style.top.value.value) <= deviceTolerance;
            var stable = !owner.Building && expectedLayout &&
                sampledFrame >= 0 && sampledFrame < Time.frameCount &&
                geometryFrame < Time.frameCount &&
                layout == sampledLayout &&
                Mathf.Approximately(scale, sampledScale);
            if (timedOut || stable)
            {
                Ready = true;
                // AtOnce makes this one reveal use a zero-length transition and is then cleared.
                Window.style.transitionDuration = AtOnce
                    ? (StyleList<TimeValue>)new List<TimeValue> { new TimeValue(0) }
                    : StyleKeyword.Null;
                AtOnce = false;
                releasingVisibility = true;
                revealFrame = Time.frameCount;
                Window.RemoveFromClassList(WAITING_CLASS);
                Window.RemoveFromClassList(ENTER_CLASS);
                // Picking is restored to the mode the window had before presentation.
                Window.pickingMode = visiblePickingMode;
                reveal.Pause();
                BugReportPanelController.PlacementPresentationChanged();
                ScheduleFocusAfterReveal();
            }
            else
            {
                // A sample is kept only when the layout looked right; otherwise the next frame
                // cannot be stable.
                sampledFrame = expectedLayout ? Time.frameCount : -1;
                sampledLayout = layout; sampledScale = scale;
            }
        }

        /// <summary>
        /// True when an ancestor of the visibility root, outside the window's own subtree, has an
        /// inline opacity value of 0 or below. Opacity from stylesheets is not consulted.
        /// </summary>
        public bool HiddenByKeeper()
        {
            PanelWindowSizing.ancestorWalks++;
            for (var current = visibilityRoot; current != null; current = current.parent)
            {
                if (current != Window && !Window.Contains(current) &&
                    current.style.opacity.keyword == StyleKeyword.Undefined &&
                    current.style.opacity.value <= 0f)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Unlike Hide, this keeps Ready, the classes and picking as they are, so TryUnshelve can
        /// restore the window without a second reveal.
        /// </summary>
        public void Shelve()
        {
            Visible = false;
            reveal?.Pause();
            focusAfterReveal?.Pause();
            BugReportPanelController.PlacementPresentationChanged();
        }

        /// <summary>Restores a shelved window that had already finished its reveal.</summary>
        public bool TryUnshelve(long order)
        {
            // A window that never finished its reveal returns false, and Refresh then runs a full
            // Show instead.
            if (!Ready || !Shelved) return false;
            Shelved = false;
            Visible = true; OpenOrder = order;
            BugReportPanelController.PlacementPresentationChanged();
            return true;
        }

        /// <summary>
        /// Resets every reveal state. Picking goes back to the original mode, not Ignore, and Show
        /// sets Ignore again when the window is next shown.
        /// </summary>
        public void Hide()
        {
            PanelWindowSizing.hideCalls++;
            Shelved = false;
            AtOnce = false;
            Visible = false;
            Ready = false;
            reveal?.Pause();
            releasingVisibility = false;
            BugReportPanelController.PlacementPresentationChanged();
            focusAfterReveal?.Pause();
            if (!Hosted)
            {
                Window.AddToClassList(ENTER_CLASS);
                Window.AddToClassList(WAITING_CLASS);
            }
            Window.pickingMode = visiblePickingMode;
        }

        /// <summary>Uitoolkit's own display answer. Exactly what drives picking.</summary>
        public bool IsVisible()
        {
            // An element detached from the window's panel, or a window with no settings from
            // Attach, is never visible.
            if (Window.panel == null || visibilityRoot.panel != Window.panel ||
                Settings == null)
                return false;
            // Once a later frame resolves the window as Visible, the hand-off from the reveal is
            // over and the exemption below stops.
            if (releasingVisibility && Time.frameCount > revealFrame &&
                Window.resolvedStyle.visibility == Visibility.Visible)
                releasingVisibility = false;
            PanelWindowSizing.ancestorWalks++;
            for (var current = visibilityRoot; current != null; current = current.parent)
            {
                // An inline display value is taken as set. Otherwise the resolved display is used,
                // so a stylesheet's display none also hides the window, as does an inline
                // visibility of Hidden anywhere in the chain.
                if (current.style.display == DisplayStyle.None ||
                    (current.style.display.keyword != StyleKeyword.Undefined &&
                        current.resolvedStyle.display == DisplayStyle.None) ||
                    current.style.visibility == Visibility.Hidden)
                    return false;
                // The new surface remains the hit-test target while it
                // crossfades over its predecessor. Everything beneath it stays
                // mounted until that hand-off completes.
                if ((Window.ClassListContains(WAITING_CLASS) || releasingVisibility) &&
                    (current == Window || Window.Contains(current)))
                    continue;
                // Resolved hidden visibility hides the window, except inside its own subtree while
                // it is waiting or releasing.
                if (current.resolvedStyle.visibility == Visibility.Hidden)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Walks from the window's parent up to, but not including, the panel's visual tree. It
        /// makes each container unpickable, so only the window itself takes pointer input.
        /// </summary>
        public void PrepareAncestors()
        {
            for (var current = Window.parent;
                current != null && current != Window.panel.visualTree;
                current = current.parent)
            {
                current.pickingMode = PickingMode.Ignore;
                var color = current.resolvedStyle.backgroundColor;
                // Only partly transparent, dark backgrounds are cleared: rgba(0,0,0,0.5) is, while
                // opaque black, fully transparent and lighter colours are left as they are.
                if (color.a > 0f && color.a < 1f &&
                    color.r <= 0.15f && color.g <= 0.15f && color.b <= 0.2f)
                    current.style.backgroundColor = Color.clear;
            }
        }
    }

    /// <summary>
    /// Draws the full-screen occluder after UIDocument's post-update menu input.
    /// The windows remain pickable; the shade and clicks that miss a window do not.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    private sealed class WindowBackdrop : MonoBehaviour
    {
        /// <summary>
        /// The spinner appears only after a build or reveal is this old, except during a queued
        /// build, which shows it immediately.
        /// </summary>
        private const double LOADING_DELAY_SECONDS = 0.15;
        /// <summary>
        /// After this long the spinner is hidden, the shade stops taking pointer input and one
        /// warning is logged for that start time.
        /// </summary>
        private const double LOADING_LIMIT_SECONDS = 3.0;
        private readonly List<WindowPresentation> windows =
            new List<WindowPresentation>();
        /// <summary>
        /// Original clearColor of each source panel that renders to a texture, kept so it can be
        /// restored on release or destroy.
        /// </summary>
        private readonly Dictionary<PanelSettings, bool> textureClears =
            new Dictionary<PanelSettings, bool>();
        private double timeoutLoggedFor = -1;

        private VisualElement loadingIndicator;
        /// <summary>
        /// Depth of nested BeginBuild calls, including each pending queued build.
        /// </summary>
        private int buildDepth;
        private PendingWindowBuild pendingBuild;
        private double? buildStartedAt;
        /// <summary>
        /// BuildStartedAt stays available until this time, so a window shown right after a build
        /// ends still uses the build's start time.
        /// </summary>
        private double buildHoldUntil;
        private UIDocument document;
        private PanelSettings settings;
        private VisualElement backdrop;
        /// <summary>
        /// Earliest time the shade may be released; pushed forward by builds, removals and closing.
        /// </summary>
        private float hideAt;
        private bool tearingDown;
        private bool closing;
        private bool released;
        /// <summary>
        /// What EnsureDocument last copied from a source panel; when nothing differs, the copy is
        /// skipped.
        /// </summary>
        private PanelSettings applied;
        private RenderTexture appliedTexture;
        private int appliedDisplay;
        private PanelScaleMode appliedMode;
        private float appliedScale;
        private float appliedOrder;

        public bool HasNewerWindow(long order)
        {
            return windows.Exists(entry => entry.Visible && entry.OpenOrder > order);
        }

        public IDisposable QueueBuild(PanelSettings source, System.Action construct)
        {
            // A previous queued build is disposed: its construct never runs and its depth is
            // released.
            pendingBuild?.Dispose();
            BeginBuild(source);
            pendingBuild = new PendingWindowBuild(this, construct);
            // With pendingBuild set, this shows the spinner at once.
            RefreshLoading(null);
            return pendingBuild;
        }

        public void EndPendingBuild(PendingWindowBuild request)
        {
            if (pendingBuild == request) pendingBuild = null;
            EndBuild();
        }

        public bool Building { get { return buildDepth > 0; } }

        public double? BuildStartedAt
        {
            get
            {
                // Gives null once no build is open and the hold after the last EndBuild has
                // passed.
                if (!Building && Time.realtimeSinceStartupAsDouble > buildHoldUntil)
                    return null;
                return buildStartedAt;
            }
        }

        public void BeginBuild(PanelSettings source)
        {
            // Only the outermost BeginBuild records the start time.
            if (buildDepth++ == 0)
                buildStartedAt = Time.realtimeSinceStartupAsDouble;
            closing = false;
            released = false;
            // Without a source the document is not created, so the first build with no document
            // and no source shows no shade.
            if (source != null) EnsureDocument(source);
            if (backdrop == null) return;
            // The shade is shown at once rather than on the next Refresh, and it picks input so
            // clicks cannot reach the old content during the rebuild.
            backdrop.style.display = DisplayStyle.Flex;
            backdrop.pickingMode = PickingMode.Position;
            hideAt = Time.realtimeSinceStartup + SWITCH_SECONDS;
        }

        public void EndBuild()
        {
            buildDepth--;
            // Both the hold and the shade's release time are pushed SWITCH_SECONDS past the end of
            // the build.
            buildHoldUntil = Time.realtimeSinceStartupAsDouble + SWITCH_SECONDS;
            hideAt = Time.realtimeSinceStartup + SWITCH_SECONDS;
            Refresh();
        }

        private void CreateLoadingIndicator()
        {
            // The spinner lives in the backdrop element and is rotated by RefreshLoading.
            var root = document.rootVisualElement;
            // The backdrop document carries none of the window sheets; the
            // spinner needs the tokens, components and patterns.
            foreach (var sheet in ItemsWindowController.WindowSheets())
            {
                if (sheet != null && (sheet.name == "_tokens" ||
                    sheet.name == "_components" || sheet.name == "_patterns") &&
                    !root.styleSheets.Contains(sheet))
                    root.styleSheets.Add(sheet);
            }
            // UiPalette.Attach is applied to the backdrop's root as well.
            UiPalette.Attach(root);
            loadingIndicator = new VisualElement { name = "standard-window-loading",
                pickingMode = PickingMode.Ignore };
            loadingIndicator.AddToClassList("ll-spinner-icon");
            loadingIndicator.AddToClassList("ll-window-loading");
            backdrop.Add(loadingIndicator);
        }

        private void RefreshLoading(WindowPresentation active)
        {
            // Loading means a queued build is pending, otherwise that the front window is not yet
            // Ready, otherwise, with no front window, that a build is open.
            var building = pendingBuild != null ||
                (active != null ? !active.Ready : Building);
            var startedAt = pendingBuild != null
                ? BuildStartedAt
                : active != null ? (double?)active.StartedAt : BuildStartedAt;
            var started = startedAt ?? Time.realtimeSinceStartupAsDouble;
            var elapsed = Time.realtimeSinceStartupAsDouble - started;
            // For example, a front window shown 0.2 s ago and not yet Ready shows the spinner; at
            // 3 s it is hidden again and the warning below is logged.
            var show = pendingBuild != null ||
                (building && elapsed >= LOADING_DELAY_SECONDS);
            if (building && elapsed >= LOADING_LIMIT_SECONDS)
            {
                show = false;
                if (backdrop != null)
                    backdrop.pickingMode = PickingMode.Ignore;
                // The warning is keyed by start time, so each stalled build or reveal logs once.
                if (timeoutLoggedFor != started)
                {
                    timeoutLoggedFor = started;
                    Debug.LogWarning("[WARNING][" +
                        nameof(PanelWindowSizing) + "][" + nameof(RefreshLoading) +
                        "] window " + (active != null ? active.Window.name
                            : "build") + " not ready after 3s");
                }
            }
            if (loadingIndicator != null)
            {
                loadingIndicator.style.display = show
                    ? DisplayStyle.Flex : DisplayStyle.None;
                // Turns 300 degrees per second of real time; at 1.5 s the angle is 450 % 360 = 90
                // degrees.
                if (show)
                    loadingIndicator.style.rotate = new Rotate(
                        Angle.Degrees((float)(Time.realtimeSinceStartupAsDouble *
                            300.0 % 360.0)));
            }
            // The start time is cleared once no build remains and either the front window has
            // adopted that start or, with no front window, the shade's release time has passed.
            if (!Building && !building &&
                ((active != null && active.StartedAt == buildStartedAt) ||
                    (active == null && Time.realtimeSinceStartup >= hideAt)))
                buildStartedAt = null;
        }

        /// <summary>
        /// DefaultExecutionOrder(10000) runs this after LateUpdates with a lower order. The pending
        /// build advances first, so content built in this frame is seen by the Refresh that
        /// follows.
        /// </summary>
        private void LateUpdate()
        {
            pendingBuild?.Advance();
            Refresh();
        }

        /// <summary>
        /// Whether any of this module's own windows is visible and revealed.
        /// </summary>
        public bool AnyVisible()
        {
            // Destroy() leaves the native document object reachable for a frame.
            if (this == null || tearingDown) return false;
            // Only windows that are both Visible and Ready count.
            for (int i = 0; i < windows.Count; i++)
                if (windows[i].Visible && windows[i].Ready) return true;
            return false;
        }

        /// <summary>
        /// Restores the clear flags of every source panel, destroys the instantiated settings copy
        /// and clears the static reference, so Backdrop() creates a fresh owner next time.
        /// </summary>
        private void OnDestroy()
        {
            tearingDown = true;
            pendingBuild?.Dispose();
            RestoreTextureClears();
            if (settings != null) Destroy(settings);
            if (backdropOwner == this) backdropOwner = null;
        }

        /// <summary>
        /// Takes the newest visible, revealed window and returns its bounds only when it is a craft
        /// or profession window. worldBound is scaled by the panel scale, so at scale 2 a 100 by 50
        /// bound becomes 200 by 100.
        /// </summary>
        public Rect ProfessionWindowPixels()
        {
            WindowPresentation owner = null;
            foreach (WindowPresentation entry in windows)
            {
                if (entry.Visible && entry.Ready && entry.IsVisible() &&
                    (owner == null || entry.OpenOrder > owner.OpenOrder))
                    owner = entry;
            }
            if (owner == null || (!owner.Window.ClassListContains("ll-world-craft") &&
                owner.Window.name != "prof-window")) return default(Rect);
            Rect bound = owner.Window.worldBound;
            float scale = owner.Settings.scale;
            return new Rect(bound.position * scale, bound.size * scale);
        }

        public void Add(WindowPresentation window)
        {
            // The window is added without a duplicate check; Present creates one presentation per
            // element, and Attach only reaches here when its panel changes.
            windows.Add(window);
            if (headerStyles == null)
            {
                foreach (var sheet in ItemsWindowController.WindowSheets())
                {
                    if (sheet != null && sheet.name == "_window-sizing")
                    {
                        headerStyles = sheet; break;
                    }
                }
            }
            // The "_window-sizing" sheet is added to each window once.
            if (headerStyles != null &&
                !window.Window.styleSheets.Contains(headerStyles))
                window.Window.styleSheets.Add(headerStyles);
            // A future themed backdrop opts in without touching this call site.
            PopupBackdropSkin.Apply(window.Window);
            Refresh();
        }

        public void Remove(WindowPresentation window)
        {
            windows.Remove(window);
            // Pushing hideAt keeps the shade for SWITCH_SECONDS after a window leaves.
            hideAt = Time.realtimeSinceStartup + SWITCH_SECONDS;
            Refresh();
        }

        internal void Refresh()
        {
            // Destroy() keeps the native document object reachable until its
            // deferred teardown. A queued retarget observer can call here in
            // that interval even though the component is already inactive.
            if (this == null || tearingDown || !isActiveAndEnabled) return;
            // front becomes the newest visible window without the ll-world-craft class; only such
            // a window raises the shade.
            WindowPresentation front = null;
            foreach (var window in windows)
            {
                // A hosted window is shelved rather than hidden, so it keeps Ready, and it is
                // skipped for every other check.
                if (window.Hosted)
                {
                    if (window.Visible || window.Ready) window.Shelve();
                    window.MarkChecked();
                    continue;
                }
                if (!window.NeedsCheck()) continue;
                var keeperHidden = window.HiddenByKeeper();
                // NextOpenOrder() is evaluated before TryUnshelve runs, so it is called for every
                // window that is not yet visible. When unshelving fails, Show uses
                // CurrentOpenOrder.
                if (!keeperHidden && window.IsVisible()) {
                    window.PrepareAncestors();
                    if (!window.Visible &&
                        !window.TryUnshelve(MenuEscape.NextOpenOrder()))
                        window.Show(MenuEscape.CurrentOpenOrder);
                    // A craft window never replaces the current front; otherwise the higher open
                    // order wins.
                    front = window.Window.ClassListContains("ll-world-craft")
                        ? front
                        : (front == null
                            || window.OpenOrder > front.OpenOrder
                        ? window : front);
                }
                else if (keeperHidden)
                {
                    // A parked root is not dismissal. Release its final keeper
                    // frame, preserve its open order, and recover it only on a
                    // local visible observation.
                    if (window.Visible || window.Ready)
                    {
                        window.Shelved = true;
                        window.Shelve();
                    }
                }
                else window.Hide();
                // Visible windows are examined on every Refresh anyway, so only the others need a
                // new snapshot.
                if (!window.Visible) window.MarkChecked();
            }
            if (front != null)
            {
                // When the document cannot be made, for example because the component is inactive
                // or the front window has no settings, only the spinner state is updated.
                if (!EnsureDocument(front.Settings)) {
                    RefreshLoading(front);
                    return;
                }
                closing = false;
                released = false;
                ShowShade();
            }
            else if (backdrop != null)
            {
                // Closing begins once per close and never during a build.
                if (!closing && !Building)
                {
                    closing = true;
                    hideAt = Time.realtimeSinceStartup + SWITCH_SECONDS;
                    // The host surface must be invisible and non-targetable
                    // while the retained shade fades out.
                    if (settings.clearColor)
                    {
                        settings.clearColor = false;
                        ShadeWrite();
                    }
                    if (HudRuntimeController.MenuOwnsInput(settings))
                        SetShadePicking(PickingMode.Ignore);
                }
                // After the grace period the shade is hidden, the source clears are restored and
                // the target texture is dropped. Resetting applied forces the next EnsureDocument
                // to copy everything again.
                if (!Building && !released && Time.realtimeSinceStartup >= hideAt)
                {
                    released = true;
                    HideShade();
                    RestoreTextureClears();
                    if (settings.targetTexture != null)
                    {
                        settings.targetTexture = null;
                        ShadeWrite();
                    }
                    UiDepthClear.ApplyClearRule(settings);
                    applied = null;
                }
            }
            RefreshLoading(front);
        }

        private static void ShadeWrite()
        {
            PanelWindowSizing.shadeWrites++;
        }

        /// <summary>
        /// Each setter writes only on a change, and ShadeWrite counts the writes that really
        /// happen.
        /// </summary>
        private void ShowShade()
        {
            if (backdrop.style.display.value != DisplayStyle.Flex)
            {
                backdrop.style.display = DisplayStyle.Flex;
                ShadeWrite();
            }
            SetShadePicking(PickingMode.Position);
        }

        private void HideShade()
        {
            SetShadePicking(PickingMode.Ignore);
            if (backdrop.style.display.value != DisplayStyle.None)
            {
                backdrop.style.display = DisplayStyle.None;
                ShadeWrite();
            }
        }

        private void SetShadePicking(PickingMode mode)
        {
            if (backdrop.pickingMode == mode) return;
            backdrop.pickingMode = mode;
            ShadeWrite();
        }

        /// <summary>
        /// Lazily builds the backdrop's own UIDocument from a copy of the first source settings,
        /// then keeps the copy in step with the current source. The sort order is set half a step
        /// below the source's, so 10 becomes 9.5.
        /// </summary>
        private bool EnsureDocument(PanelSettings source)
        {
            if (this == null || tearingDown || !isActiveAndEnabled ||
                source == null) return false;
            if (document == null)
            {
                if (headerStyles == null)
                {
                    foreach (var sheet in ItemsWindowController.WindowSheets())
                    {
                        if (sheet != null && sheet.name == "_window-sizing")
                        {
                            headerStyles = sheet; break;
                        }
                    }
                }
                // Working on an Instantiate copy leaves the source settings untouched; DontSave
                // keeps the copy out of saved assets.
                settings = Instantiate(source);
                UiDepthClear.ApplyClearRule(settings);
                settings.name = "Standard window backdrop settings";
                settings.hideFlags = HideFlags.DontSave;
                document = gameObject.AddComponent<UIDocument>();
                document.panelSettings = settings;
                // The root ignores picking, so only the backdrop element can catch input.
                document.rootVisualElement.pickingMode = PickingMode.Ignore;
                if (headerStyles != null)
                    document.rootVisualElement.styleSheets.Add(headerStyles);
                PopupBackdropSkin.Apply(document.rootVisualElement);
                backdrop = new VisualElement { name = "standard-window-backdrop",
                    pickingMode = PickingMode.Ignore };
                backdrop.style.display = DisplayStyle.None;
                backdrop.AddToClassList("ll-window-backdrop");
                // Clicks and wheel input that land on the shade go no further.
                backdrop.RegisterCallback<PointerDownEvent>(evt => evt.StopPropagation());
                backdrop.RegisterCallback<PointerUpEvent>(evt => evt.StopPropagation());
                backdrop.RegisterCallback<ClickEvent>(evt => evt.StopPropagation());
                backdrop.RegisterCallback<MouseDownEvent>(evt => evt.StopPropagation());
                backdrop.RegisterCallback<MouseUpEvent>(evt => evt.StopPropagation());
                backdrop.RegisterCallback<WheelEvent>(evt => evt.StopPropagation());
                document.rootVisualElement.Add(backdrop);
                CreateLoadingIndicator();
            }
            // When the source and its target, display, scale mode, scale and order all match the
            // last copy, nothing is written.
            if (document != null && applied == source &&
                appliedTexture == source.targetTexture &&
                appliedDisplay == source.targetDisplay && appliedMode == source.scaleMode &&
                Mathf.Approximately(appliedScale, source.scale) &&
                Mathf.Approximately(appliedOrder, source.sortingOrder - .5f)) return true;
            settings.targetTexture = source.targetTexture;
            settings.targetDisplay = source.targetDisplay;
            if (settings.targetTexture == null && settings.targetDisplay == 0)
                UiDepthClear.Ensure(source);
            UiDepthClear.ApplyClearRule(settings);
            settings.scaleMode = source.scaleMode;
            settings.scale = source.scale;
            settings.sortingOrder = source.sortingOrder - .5f;
            applied = source; appliedTexture = source.targetTexture;
            appliedDisplay = source.targetDisplay; appliedMode = source.scaleMode;
            appliedScale = source.scale; appliedOrder = source.sortingOrder - .5f;
            // For a source that renders to a texture, the shade panel takes over the clear the
            // source did, using the source's saved flag and colour, and the source stops clearing.
            settings.clearColor = false;
            if (source.targetTexture != null)
            {
                // Screen positions are passed through unchanged as panel positions.
                settings.SetScreenToPanelSpaceFunction(point => point);
                // Only the first value seen is saved, so later syncs never store the false written
                // below.
                if (!textureClears.TryGetValue(source, out bool clearColor))
                {
                    clearColor = source.clearColor;
                    textureClears.Add(source, clearColor);
                }
                settings.clearColor = clearColor;
                settings.colorClearValue = source.colorClearValue;
                source.clearColor = false;
            }
            return true;
        }

        private void RestoreTextureClears()
        {
            foreach (var saved in textureClears)
            {
                if (saved.Key != null) saved.Key.clearColor = saved.Value;
            }
            // A source destroyed in the meantime is skipped.
            textureClears.Clear();
        }
    }
    /// <summary>
    /// Weak tables keyed by element, so each entry goes away with its element.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<
        VisualElement, WindowPresentation> Presentations =
        new System.Runtime.CompilerServices.ConditionalWeakTable<VisualElement,
            WindowPresentation>();
    /// <summary>
    /// Holds each element's picking mode as first seen, before any presentation changed it.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<
        VisualElement, OriginalPickingMode> PickingModes =
        new System.Runtime.CompilerServices.ConditionalWeakTable<VisualElement,
            OriginalPickingMode>();
    private sealed class OriginalPickingMode
    {
        public readonly PickingMode Value;
        public OriginalPickingMode(VisualElement window)
        { Value = window.pickingMode; }
    }

    private sealed class HostedWindow
    {
        public bool Hosted;
    }

    /// <summary>
    /// A plain list, pruned of detached entries whenever TrackImmediate runs.
    /// </summary>
    private static readonly System.Collections.Generic.List<VisualElement>
        immediateWindows = new System.Collections.Generic.List<VisualElement>();
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<
        VisualElement, HostedWindow> Hosted =
        new System.Runtime.CompilerServices.ConditionalWeakTable<VisualElement,
            HostedWindow>();

    public static void SetHosted(VisualElement window, bool hosted)
    {
        if (window == null) return;
        // The flag is stored even before the window has a presentation; the presentation's
        // constructor reads it later.
        Hosted.GetValue(window, _ => new HostedWindow()).Hosted = hosted;
        if (Presentations.TryGetValue(window, out var presentation))
            presentation.SetHosted(hosted);
    }
    internal static bool IsHosted(VisualElement window)
    {
        return window != null && Hosted.TryGetValue(window, out var flag) &&
            flag.Hosted;
    }

    public static bool IsWindowHosted(VisualElement window)
    {
        return IsHosted(window);
    }

    /// <summary>
    /// The topmost crafting or profession window in pixel space, or an empty
    /// rectangle.
    /// </summary>
    public static Rect ProfessionWindowPixels()
    {
        return backdropOwner != null
            ? backdropOwner.ProfessionWindowPixels()
            : default(Rect);
    }

    /// <summary>
    /// Whether a standard window or a tracked immediate window is on screen.
    /// </summary>
    public static bool AnyWindowVisible()
    {
        // windowChecks counts every call.
        windowChecks++;
        if (backdropOwner != null && backdropOwner.AnyVisible()) return true;
        // Immediate windows count only while OnScreen finds them drawn.
        for (int i = 0; i < immediateWindows.Count; i++)
            if (OnScreen(immediateWindows[i])) return true;
        return false;
    }

    /// <summary>
    /// True only when one of this file's standard windows is visible; windows
    /// placed immediately are excluded.
    /// </summary>
    public static bool AnyStandardWindowVisible()
    {
        return backdropOwner != null && backdropOwner.AnyVisible();
    }

    /// <summary>
    /// The window's open order while it is visible, otherwise 0.
    /// </summary>
    public static long GetOpenOrder(VisualElement window)
    {
        // An unregistered or hidden window reports 0.
        if (window == null || !Presentations.TryGetValue(window, out var p)
            || !p.Visible) return 0;
        return p.OpenOrder;
    }

    /// <summary>
    /// The sorting order of the panel that hosts the window, or 0.
    /// </summary>
    public static float GetSortingOrder(VisualElement window)
    {
        // The settings come from Attach, so a window not yet attached reports 0.
        if (window == null || !Presentations.TryGetValue(window, out var p)
            || p.Settings == null) return 0f;
        return p.Settings.sortingOrder;
    }

    /// <summary>
    /// Makes the window's next reveal complete without a transition.
    /// </summary>
    public static void EnterAtOnce(VisualElement window)
    {
        // Has an effect only on a registered window. Hide clears the flag, so a hide between this
        // call and the reveal cancels it.
        if (window != null && Presentations.TryGetValue(window, out var p))
            p.AtOnce = true;
    }

    /// <summary>
    /// Whether an ordinary visible window has completed its layout-backed reveal.
    /// A window missing from the registry is not waiting on this invariant.
    /// </summary>
    public static bool Revealed(VisualElement window)
    {
        // A null or unregistered window counts as revealed, so callers waiting on it do not block.
        return window == null || !Presentations.TryGetValue(window, out var presentation ) ||
            (presentation.Visible && presentation.Ready);
    }

    /// <summary>
    /// Remembers a directly placed window so AnyWindowVisible can see it.
    /// </summary>
    internal static void TrackImmediate(VisualElement window)
    {
        // A window not yet attached to a panel is not tracked.
        if (window == null || window.panel == null) return;
        // Detached entries are pruned back to front, so RemoveAt leaves the indexes still to visit
        // unchanged.
        for (int i = immediateWindows.Count - 1; i >= 0; i--)
            if (immediateWindows[i] == null || immediateWindows[i].panel == null) immediateWindows.RemoveAt(i);
        if (!immediateWindows.Contains(window)) immediateWindows.Add(window);
    }

    /// <summary>
    /// Drawn means a non-empty world bound and no ancestor with resolved display none, hidden
    /// visibility or opacity at or below 0; opacities along the chain are checked one by one, not
    /// multiplied.
    /// </summary>
    public static bool OnScreen(VisualElement element)
    {
        if (element == null || element.panel == null) return false;
        var bound = element.worldBound;
        if (bound.width <= 0 || bound.height <= 0) return false;
        for (var current = element; current != null; current = current.parent)
        {
            if (current.resolvedStyle.display == DisplayStyle.None
                || current.resolvedStyle.visibility != Visibility.Visible
                || current.resolvedStyle.opacity <= 0f) return false;
        }
        return true;
    }

    private static WindowBackdrop backdropOwner;
    private static WindowBackdrop Backdrop()
    {
        if (backdropOwner != null) return backdropOwner;
        backdropOwner = new GameObject("StandardWindowBackdrop")
            .AddComponent<WindowBackdrop>();
        // The backdrop is kept across scene loads only in play mode.
        if (Application.isPlaying) UnityEngine.Object.DontDestroyOnLoad(
            backdropOwner.gameObject);
        return backdropOwner;
    }

    /// <summary>
    /// keeperVersion is compared by NeedsCheck; the other fields are counters raised at their call
    /// sites.
    /// </summary>
    private static int keeperVersion, ancestorWalks, hideCalls, revealPasses;
    /// <summary>Counts real shade writes.</summary>
    private static int shadeWrites;
    /// <summary>Window visibility reads; retained refreshes should leave it unchanged.</summary>
    private static int windowChecks;
    private static void Present(VisualElement window, VisualElement visibilityRoot)
    {
        // One presentation per element. The visibility root passed in the first call is kept,
        // while Attach runs on every call.
        Presentations.GetValue(window, _ => new WindowPresentation(window, visibilityRoot))
            .Attach();
    }

    /// <summary>The vertical extent used by standard menu chrome and the pointer barrier.</summary>
    public static float StandardHeight { get { return WINDOW_HEIGHT; } }

    /// <summary>
    /// Cached "_window-sizing" sheet. While no such sheet is found it stays null, and each lookup
    /// searches WindowSheets again.
    /// </summary>
    private static StyleSheet headerStyles;

    /// <summary>
    /// Share of the safe width and the vertical margin used by PlaceCraftWindow.
    /// </summary>
    public const float CRAFT_WINDOW_SHARE = 0.5f;
    public const float CRAFT_WINDOW_MARGIN = 16f;

    /// <summary>
    /// The drag header shared by every standard window.
    /// </summary>
    public static float Header(VisualElement header,
        float closeSide = HeaderHeight)
    {
        // The header is at least HeaderHeight tall: a closeSide of 40 gives 48, while 56 gives 56.
        var minHeight = Mathf.Max(HeaderHeight, closeSide);
        if (header == null) return minHeight;
        // Called only to fill the headerStyles cache.
        HeaderSheet();
        if (headerStyles != null && !header.styleSheets.Contains(headerStyles))
            header.styleSheets.Add(headerStyles);
        AttachHeaderIdentities(header);
        header.AddToClassList("ll-window-header");
        header.style.minHeight = minHeight;
        return minHeight;
    }

    private static StyleSheet HeaderSheet()
    {
        if (headerStyles != null) return headerStyles;
        foreach (var sheet in ItemsWindowController.WindowSheets())
        {
            if (sheet != null && sheet.name == "_window-sizing")
            { headerStyles = sheet; break; }
        }
        return headerStyles;
    }

    /// <summary>
    /// Discovers existing header labels and wraps each in the canonical identity
    /// without changing its binding. Re-entrancy is guarded because adding the
    /// icon raises a geometry pass back through the same header.
    /// </summary>
    private sealed class HeaderScope
    {
        public bool Applying;
    }

    /// <summary>
    /// The callback is registered once per root, so identities are reapplied on every geometry
    /// change of that root.
    /// </summary>
    public static void AttachHeaderIdentities(VisualElement root)
    {
        if (root == null) return;
        if (!HeaderScopes.TryGetValue(root, out var scope))
        {
            scope = new HeaderScope();
            HeaderScopes.Add(root, scope);
            root.RegisterCallback<GeometryChangedEvent>(_ =>
                AttachHeaderIdentities(root));
        }
        // Guards against the geometry pass that this method's own changes raise.
        if (scope.Applying) return;
        scope.Applying = true;
        try
        {
            // Identity wrappers that no longer hold a title label are removed along with whatever
            // they still contain.
            foreach (var identity in root.Query<VisualElement>(null,
                "ll-panel-identity").ToList())
            {
                if (identity.Q<Label>(null,
                    "ll-panel-identity-title") == null)
                    identity.RemoveFromHierarchy();
            }
            foreach (var header in GameMenuCatalog.PanelHeaders)
            {
                // An empty scope means the root itself, a scope equal to the root's name also
                // means the root, and any other scope is the first descendant with that name.
                var scoped = string.IsNullOrEmpty(header.scope)
                    ? root
                    : root.name == header.scope
                        ? root
                        : root.Q(header.scope);
                if (scoped == null) continue;
                // With descendant set, labels are matched by class name; otherwise by element
                // name.
                var labels = header.descendant
                    ? scoped.Query<Label>(null, header.selector).ToList()
                    : scoped.Query<Label>(header.selector).ToList();
                foreach (var title in labels)
                    HeaderIdentity(title, header.menuId);
            }
        }
        finally
        {
            scope.Applying = false;
        }
    }

    /// <summary>
    /// Idempotent: when the title's parent already is an identity wrapper, that wrapper is reused
    /// and only refreshed.
    /// </summary>
    public static void HeaderIdentity(Label title, string menuId)
    {
        if (title == null || title.parent == null) return;
        var identity = title.parent;
        if (!identity.ClassListContains("ll-panel-identity"))
        {
            var parent = title.parent;
            identity = new VisualElement {
                name = title.name + "-identity", pickingMode = PickingMode.Ignore };
            identity.AddToClassList("ll-panel-identity");
            // An absolutely placed title hands its position and size to the wrapper and itself
            // becomes relative with automatic offsets and size.
            if (title.style.position.value == Position.Absolute)
            {
                identity.style.position = title.style.position;
                identity.style.left = title.style.left;
                identity.style.top = title.style.top;
                identity.style.width = title.style.width;
                identity.style.height = title.style.height;
                title.style.position = Position.Relative;
                title.style.left = title.style.top = StyleKeyword.Auto;
                title.style.width = title.style.height = StyleKeyword.Auto;
            }
            // The wrapper takes the title's index before the title moves into it, so the header's
            // order is kept.
            parent.Insert(parent.IndexOf(title), identity);
            identity.Add(new VisualElement { name = "panel-identity-icon",
                pickingMode = PickingMode.Ignore });
            identity.Add(title);
        }
        HeaderSheet();
        if (headerStyles != null &&
            !identity.styleSheets.Contains(headerStyles))
            identity.styleSheets.Add(headerStyles);
        identity.userData = menuId;
        title.AddToClassList("ll-panel-identity-title");
        // The icon is looked up again, so a wrapper missing its icon gets one back at index 0.
        var icon = identity.Q("panel-identity-icon");
        if (icon == null)
        {
            icon = new VisualElement { name = "panel-identity-icon",
                pickingMode = PickingMode.Ignore };
            identity.Insert(0, icon);
        }
        icon.AddToClassList("ll-panel-identity-icon");
        var sprite = GameMenuCatalog.HeaderIcon(menuId);
        // The background image is written only when the sprite differs; a null sprite clears it.
        if (icon.style.backgroundImage.value.sprite != sprite)
            icon.style.backgroundImage = sprite == null
                ? new StyleBackground(StyleKeyword.None)
                : new StyleBackground(sprite);
        // Moves the help button inside the wrapper, right after the title.
        if (HelpButtons.TryGetValue(title, out var help)) PlaceHelp(title, help);
    }

    private static readonly
        System.Runtime.CompilerServices.ConditionalWeakTable<Label,
            UnityEngine.UIElements.Button> HelpButtons =
        new System.Runtime.CompilerServices.ConditionalWeakTable<Label,
            UnityEngine.UIElements.Button>();

    private static readonly
        System.Runtime.CompilerServices.ConditionalWeakTable<VisualElement,
            HeaderScope> HeaderScopes =
        new System.Runtime.CompilerServices.ConditionalWeakTable<VisualElement,
            HeaderScope>();

    public static float HeaderIdentityWidth(Label title, float minimum)
    {
        if (title == null) return minimum;
        // Measures the text with no width or height limit, adds 4 and rounds up, then fixes the
        // title to that width. A 120.3 point text gives 125, and the result is the larger of
        // minimum and 169.
        var measured = Mathf.Ceil(title.MeasureTextSize(title.text ?? string.Empty, 0f,
            VisualElement.MeasureMode.Undefined, 0f,
            VisualElement.MeasureMode.Undefined).x + 4f);
        title.style.width = measured;
        return Mathf.Max(minimum, 44f + measured);
    }

    /// <summary>
    /// Marks the element as a window and attaches the menu text styles.
    /// </summary>
    public static bool Apply(VisualElement overlay, Vector2 canvas)
    {
        MenuTextStyles.Attach(overlay);
        overlay.AddToClassList("ll-window");
        // Returns false in every case.
        return false;
    }

    /// <summary>The global window tokens' OUTER intent, for sizing bounded
    /// content to the overlay as given — before <see cref="Apply"/> claims it.</summary>
    public static float Outer(VisualElement overlay)
    {
        // Reads the "--window-outer" custom property as resolved on the overlay, falling back to
        // 32.
        return Token(overlay, "outer", 32f);
    }

    public const string HELP_BUTTON = "panel-help";

    public static void ApplyBounds(VisualElement window, Rect safe, Vector2 canvas)
    {
        // Needs a parent to insert the frame into and a canvas with both axes positive.
        if (window == null || window.parent == null ||
            canvas.x <= 0 || canvas.y <= 0) return;
        VisualElement frame;
        // The window is wrapped once in a frame element that takes its old place. Later calls
        // reuse that frame.
        if (!Frames.TryGetValue(window, out frame))
        {
            frame = new VisualElement { name = window.name + "-window",
                pickingMode = PickingMode.Ignore };
            frame.AddToClassList("ll-window-panel");
            window.parent.Insert(window.parent.IndexOf(window), frame);
            frame.Add(window);
            Frames.Add(window, frame);
        }
        // The frame is sized and registered, while the inner window serves as the visibility root.
        Place(frame, window, safe, canvas);
        window.AddToClassList("ui-pc-window");
    }

    /// <summary>
    /// Fixed size, centred on the safe area.
    /// </summary>
    public static void Place(VisualElement window, Rect safe, Vector2 canvas)
    {
        Place(window, window, safe, canvas);
    }

    public static void PlaceCraftWindow(VisualElement window, Rect safe,
        Vector2 canvas,
        float height = WINDOW_HEIGHT)
    {
        // Standard placement first, which also clears ll-world-craft; the class is set again
        // below.
        Place(window, safe, canvas);
        float width = safe.width * CRAFT_WINDOW_SHARE;
        float extent = Mathf.Max(0f, safe.height - CRAFT_WINDOW_MARGIN * 2f);
        window.style.width = width;
        if (height > 0f) window.style.height = Mathf.Min(height, extent);
        else
        {
            window.style.height = StyleKeyword.Auto;
            window.style.maxHeight = extent;
        }
        // The right edge sits on safe.xMax and the translate is vertical only. With a safe rect of
        // 1920 by 1000 at the origin, the width is 960, left is 960 and the height is min(780,
        // 968).
        window.style.left = safe.xMax - width;
        window.style.translate = new Translate(0f, Length.Percent(-50f));
        window.EnableInClassList("ll-world-craft", true);
    }

    /// <summary>
    /// Marks a button as locked and draws a lock icon in its corner.
    /// </summary>
    public static void CraftLock(Button button, bool locked, bool top = false)
    {
        // The lock is created once and removed when unlocked; top is used only when it is created.
        button.EnableInClassList("craft-locked", locked);
        var lock_ = button.Q("craft-lock");
        if (locked && lock_ == null)
        {
            lock_ = new VisualElement { name = "craft-lock",
                pickingMode = PickingMode.Ignore };
            lock_.AddToClassList("craft-lock-solid");
            lock_.style.position = Position.Absolute;
            lock_.style.width = lock_.style.height = 24f;
            lock_.style.right = 4f;
            if (top) lock_.style.top = 4f;
            else lock_.style.bottom = 4f;
            AtlasIcon.Set(lock_, list_of_resourcesDB.instance?
                .getCachedSpriteFromUi2Atlas("inventory_pilot_lock"), true);
            button.Add(lock_);
        }
        else if (!locked) lock_?.RemoveFromHierarchy();
    }

    /// <summary>
    /// The first layout of a locked button, taken while it carries ll-fit-probe, is the width its
    /// label and lock glyph need; a later, narrower layout gets that width back as its minimum.
    /// </summary>
    public static void RescueClippedLockedContent(Button button, ref GeometryChangedEvent first, GeometryChangedEvent evt)
    {
        // first is the caller's stored event. It is captured only while the button carries
        // ll-fit-probe, and events before that are ignored.
        if (first == null)
        {
            if (button.ClassListContains("ll-fit-probe")) first = evt;
            return;
        }
        // Only a narrower later layout gets the minimum width; wider ones leave it unchanged.
        if (evt.newRect.width < first.newRect.width) button.style.minWidth = first.newRect.width;
    }

    /// <summary>
    /// Not retained-window geometry: a direct old-UITK modal or bounded
    /// document sampled after one frame of controller ownership.
    /// </summary>
    public static void PlaceImmediate(VisualElement window, Rect safe, Vector2 canvas)
    { Size(window, safe, canvas); TrackImmediate(window); }

    private static void Place(VisualElement window, VisualElement visibilityRoot,
        Rect safe, Vector2 canvas)
    {
        Size(window, safe, canvas);
        // Special windows can return to the fixed centre after having been
        // repositioned or resized.
        window?.EnableInClassList("ll-world-craft", false);
        // Registration needs a live canvas, just as Size does.
        if (window != null && canvas.x > 0 && canvas.y > 0)
            Present(window, visibilityRoot);
    }

    private static void Size(VisualElement window, Rect safe, Vector2 canvas)
    {
        // canvas is the design size on scene load; on a resize both axes must
        // already be live, or the remaining-height formula goes negative.
        if (window == null || canvas.x <= 0 || canvas.y <= 0) return;
        // Apply's result is not used here.
        Apply(window, canvas);
        window.AddToClassList("ll-window-panel");
        window.style.position = Position.Absolute;
        window.style.width = WindowWidth;
        window.style.height = WINDOW_HEIGHT;
        // Clears the limits so constraints from earlier placements, such as a craft window's
        // maxHeight, do not carry over.
        window.style.minWidth = window.style.minHeight = 0f;
        window.style.maxWidth = window.style.maxHeight = StyleKeyword.None;
        window.style.right = window.style.bottom = StyleKeyword.Auto;
        // Centre on the SAFE zone, not the full canvas: the top band belongs
        // to the pointer bar, so "centred" means centred in what remains.
        window.style.translate = new Translate(Length.Percent(-50f),
            Length.Percent(-50f));
        window.style.left = safe.center.x;
        // Flips a safe-rect y measured from the bottom into a top-based position: with a canvas
        // 1080 high and a safe rect from 0 to 1000, the centre is 500 and top becomes 580.
        window.style.top = canvas.y - safe.center.y;
    }

    /// <summary>
    /// Places a window from screen-pixel coordinates, converted to canvas
    /// points by the given scale, so a restored window and a freshly opened
    /// one land at the same place.
    /// </summary>
    public static void PlacePixels(VisualElement window, Rect safe,
        Vector2 pixels, float scale)
    {
        // Converts both the safe rect and the canvas from pixels to points; at scale 2, 3840 by
        // 2160 pixels becomes a 1920 by 1080 canvas.
        Place(window, new Rect(safe.position / scale, safe.size / scale),
            pixels / scale);
    }

    /// <summary>
    /// Detaches a LIVE window from ApplyBounds' frame: reparents it back to
    /// its own grandparent (exactly where ApplyBounds took it from) and
    /// removes the frame without recreating the element — the fields the
    /// caller cached stay valid. No-op when no frame exists.
    /// </summary>
    public static void ClearBounds(VisualElement window)
    {
        VisualElement frame;
        // A window without a frame is left as it is.
        if (window == null || !Frames.TryGetValue(window, out frame)) return;
        if (frame.parent != null)
            frame.parent.Insert(frame.parent.IndexOf(frame), window);
        frame.RemoveFromHierarchy();
        Frames.Remove(window);
        window.RemoveFromClassList("ui-pc-window");
    }

    /// <summary>
    /// Maps each wrapped window to the frame that ApplyBounds created for it.
    /// </summary>
    private static readonly
        System.Runtime.CompilerServices.ConditionalWeakTable<VisualElement,
        VisualElement> Frames =
        new System.Runtime.CompilerServices.ConditionalWeakTable<VisualElement,
        VisualElement>();

    private static float Token(VisualElement overlay, string name, float fallback)
    {
        // The property name is "--window-" plus name; until the style resolves it, the fallback is
        // returned.
        float? resolved = overlay.customStyle.TryGetValue(
            new CustomStyleProperty<float>("--window-" + name), out var value)
            ? value : (float?)null;
        return resolved ?? fallback;
    }
}
