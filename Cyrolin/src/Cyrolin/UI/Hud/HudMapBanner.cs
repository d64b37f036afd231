using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Cyrolin.UI.Hud
{
    // The centre-top banner for the active map and, when the player crosses
    // into another area of it, the area's name.
    public sealed class HudMapBanner
    {
        /// <summary>
        /// Total run is FadeIn + Hold + FadeOut = 3 s. Animate stops the tick once t passes it.
        /// </summary>
        public const float FadeIn = 0.5f;
        public const float Hold = 2f;
        public const float FadeOut = 0.5f;
        // A reconnect lands in the same scene, which must not read as a fresh
        // spawn and announce the map again.
        public const float ReconnectSeconds = 60f;
        // An area change names itself only once ten seconds have passed since
        // the last name was shown.
        public const float AreaSeconds = 10f;
        /// <summary>
        /// Also feeds the height estimate used before the label is laid out: 28 × 1.4 = 39.2.
        /// </summary>
        public const float TextSize = 28f;
        /// <summary>
        /// On a root 1080 high the default top is 0.32 × 1080 = 345.6.
        /// </summary>
        public const float TopPercent = 0.32f;

        // The gap the banner keeps below a shortcut widget it yields to.
        public const float ShortcutClearance = 8f;
        // The banner never reaches the bottom edge of the root.
        private const float BottomMargin = 8f;

        /// <summary>
        /// Static, like _lastSeen, so a newly built banner still knows the last scene and does not
        /// announce it again.
        /// </summary>
        private static string _lastScene;
        private readonly VisualElement _root;
        private readonly Label _label;
        private readonly IVisualElementScheduledItem _tick;
        // Silhouette rectangles of the shortcut widgets, read from the live
        // hierarchy.
        private readonly List<Rect> _shortcutRects = new List<Rect>(8);
        private VisualElement _widgets;
        private string _current;
        private string _currentPlace;
        private static float _lastSeen = float.NegativeInfinity;
        private float _shownAt = float.NegativeInfinity;
        private float _placeShownAt = float.NegativeInfinity;
        /// <summary>
        /// NaN means nothing written yet and forces the next PlaceNow to write the top.
        /// </summary>
        private float _appliedTop = float.NaN;
        private float _hiddenAt;
        private bool _paused;

        public HudMapBanner(VisualElement root)
        {
            _root = root;
            // Ignoring picks lets taps fall through to the widgets under the banner.
            _label = new Label { name = "hud-map-banner", pickingMode = PickingMode.Ignore };
            // A map name containing angle brackets shows as typed instead of as markup.
            _label.enableRichText = false;
            _label.AddToClassList("hud-map-banner");
            IStyle style = _label.style;
            style.position = Position.Absolute;
            // Stretching to both edges of the root is what lets MiddleCenter centre the text.
            style.left = 0f;
            style.right = 0f;
            style.top = Length.Percent(TopPercent * 100f);
            style.unityTextAlign = TextAnchor.MiddleCenter;
            style.whiteSpace = WhiteSpace.Normal;
            InventoryPresentation.Palette(_label, "text", "--color-text-cream", null);
            style.unityFontStyleAndWeight = FontStyle.Bold;
            style.unityTextOutlineColor = Color.black;
            style.unityTextOutlineWidth = 1f;
            style.opacity = 0f;
            style.display = DisplayStyle.None;
            MenuTextStyles.SetFontSize(_label, TextSize, TextSize);
            root.Add(_label);
            // The root's size and the label's own height both change the computed top, and the
            // label's height grows when its text wraps.
            root.RegisterCallback<GeometryChangedEvent>(OnGeometryChanged);
            _label.RegisterCallback<GeometryChangedEvent>(OnGeometryChanged);
            // About 30 updates a second. It stays paused until Show resumes it.
            _tick = _label.schedule.Execute(Animate).Every(33);
            _tick.Pause();
        }

        // Drive the banner from one scene and one map name.
        public void Refresh(string scene, string place, string name, bool visible)
        {
            float now = Time.realtimeSinceStartup;
            // Hide and show pause the clock rather than spend it: a pop-over
            // closing mid-animation must not have eaten the title silently.
            if (!visible)
            {
                _label.style.display = DisplayStyle.None;
                // Only a running animation is paused. With none running there is nothing to resume
                // later.
                if (_tick.isActive)
                {
                    _tick.Pause();
                    _paused = true;
                    _hiddenAt = now;
                }
                // While hidden, scene and place are not read. A change is picked up on the next
                // visible call.
                return;
            }
            if (_paused)
            {
                // Shift the start by the hidden span so t resumes where it stopped. Shown at 10,
                // hidden at 11 and visible again at 20 gives a start of 19, so t is still 1.
                _shownAt += now - _hiddenAt;
                _paused = false;
                _tick.Resume();
            }
            if (scene == _current)
            {
                // Staying in a scene keeps the shared stamp fresh, so only a gap over
                // ReconnectSeconds re-announces it.
                if (!string.IsNullOrEmpty(scene)) { _lastSeen = now; }
            }
            else
            {
                _current = scene;
                // Recording the place with the scene makes the area check below see no change on
                // this same call.
                _currentPlace = place;
                // Entered runs first and always updates the shared stamps, even when the name is
                // empty and nothing shows.
                if (Entered(scene, now) && !string.IsNullOrEmpty(name))
                {
                    Show(name, now);
                    // Restarting the area clock here keeps a crossing within ten seconds of the
                    // map title silent.
                    _placeShownAt = now;
                }
            }
            if (scene == _current && place != _currentPlace)
            {
                _currentPlace = place;
                // The place is taken even when its name is not shown, so a skipped crossing is
                // never replayed.
                if (AreaDue(now, _placeShownAt) && !string.IsNullOrEmpty(name))
                {
                    Show(name, now);
                    _placeShownAt = now;
                }
            }
            // A call that starts nothing leaves the label hidden.
            if (_tick.isActive) { _label.style.display = DisplayStyle.Flex; }
        }

        // A scene's first appearance, or after `ReconnectSeconds` away from it.
        // 'Last Seen' is shared across instances.
        internal static bool Entered(string scene, float now)
        {
            // An empty scene never counts and leaves the shared stamps untouched.
            if (string.IsNullOrEmpty(scene)) { return false; }
            // Example: last seen at 100 s in the same scene, back at 161 s gives entered. Back at
            // 150 s does not.
            bool entered = scene != _lastScene || now - _lastSeen > ReconnectSeconds;
            _lastScene = scene;
            _lastSeen = now;
            return entered;
        }

        // Whether the area inside a map is due a step, judged against the time
        // the area line was last shown, so a flicker cannot step at all until
        // ten seconds have passed since the last step.
        internal static bool AreaDue(float now, float lastShown)
        {
            // Inclusive, so exactly ten seconds is due. The initial negative infinity makes the
            // first crossing due.
            return now - lastShown >= AreaSeconds;
        }

        private void Show(string name, float now)
        {
            _label.text = name;
            _shownAt = now;
            // Forces the top to be written for the new text even if it moved less than half a
            // point.
            _appliedTop = float.NaN;
            _tick.Resume();
            // Placing before the first tick avoids a frame drawn at a stale position.
            PlaceNow();
        }

        // Fades in over `FadeIn`, stays opaque for `Hold`, and eases out over
        // the last `FadeOut` seconds.
        internal static float Opacity(float t)
        {
            // A negative t, or one at or past the 3 s end, gives 0.
            if (t < 0f || t >= FadeIn + Hold + FadeOut) { return 0f; }
            if (t < FadeIn) { return t / FadeIn; }
            if (t < FadeIn + Hold) { return 1f; }
            // Example: t = 2.75 s gives 1 − 0.25 / 0.5 = 0.5.
            return 1f - ((t - FadeIn - Hold) / FadeOut);
        }

        private void Animate()
        {
            // Placing on every tick follows widgets that move while the banner is up.
            PlaceNow();
            float t = Time.realtimeSinceStartup - _shownAt;
            _label.style.opacity = Opacity(t);
            // The end is reached only when opacity has already fallen to 0, so hiding causes no
            // visible jump.
            if (t < FadeIn + Hold + FadeOut) { return; }
            _tick.Pause();
            _label.style.display = DisplayStyle.None;
        }

        private void OnGeometryChanged(GeometryChangedEvent evt)
        {
            // The shortcut widgets' rectangles arrive on their first layout
            // pass; before that the default top stands.
            if (_tick.isActive) { PlaceNow(); }
        }

        // The root's own box is the reference frame a `%` top resolves
        // against, so a height read against the root needs no conversion. The
        // shortcut silhouettes are re-read from the live hierarchy on every
        // pass; the top is written only when it moves by more than half a point.
        private void PlaceNow()
        {
            // Without a panel the layout numbers carry no meaning.
            if (_root == null || _root.panel == null) { return; }
            float rootHeight = _root.layout.height;
            // Before the first layout pass the height is NaN or 0, and the last written top stays.
            if (float.IsNaN(rootHeight) || rootHeight <= 0f) { return; }
            // The cached lookup is redone when the widget host is detached or no longer under the
            // root.
            if (_widgets == null || _widgets.panel == null || !_root.Contains(_widgets))
                _widgets = _root.Q("hud-widgets");
            _shortcutRects.Clear();
            if (_widgets != null)
            {
                // Only direct children of "hud-widgets" are considered.
                int count = _widgets.childCount;
                for (int i = 0; i < count; i++)
                {
                    VisualElement child = _widgets[i];
                    if (!IsShortcutWidget(child.name)) { continue; }
                    // A hidden widget does not push the banner down.
                    if (child.resolvedStyle.display == DisplayStyle.None
                        || child.resolvedStyle.visibility == Visibility.Hidden) { continue; }
                    Rect world = child.worldBound;
                    if (float.IsNaN(world.width) || float.IsNaN(world.height)
                        || world.width <= 0f || world.height <= 0f) { continue; }
                    // Converted into root-local space, the same frame the banner's top is written
                    // in.
                    _shortcutRects.Add(_root.WorldToLocal(world));
                }
            }
            float bannerHeight = _label.layout.height;
            if (float.IsNaN(bannerHeight) || bannerHeight <= 0f) { bannerHeight = TextSize * 1.4f; }
            float top = ComputeTop(rootHeight, bannerHeight, _shortcutRects);
            // The half-point threshold keeps sub-point jitter from rewriting the style every tick
            // and re-firing the label's geometry callback.
            if (float.IsNaN(_appliedTop) || Mathf.Abs(top - _appliedTop) > 0.5f)
            {
                _appliedTop = top;
                _label.style.top = top;
            }
        }

        // The shortcut widgets the banner yields to, read from the scene
        // hierarchy: named "shortcut-*", plus open-chat, quests and pet.
        private static bool IsShortcutWidget(string name)
        {
            // Names match exactly, case-sensitive.
            return !string.IsNullOrEmpty(name)
                   && (name == "open-chat" || name == "quests" || name == "pet"
                       || name.StartsWith("shortcut-", StringComparison.Ordinal));
        }

        // The banner's top offset in root height: TopPercent of the root,
        // clamped so the block stays inside the HUD root, and pushed down only
        // as far as needed to clear every shortcut silhouette along its own
        // clearance strip. A settle loop re-tests a move until a fixed point or
        // eight passes, so a scene whose strips tile the band cannot strand the
        // block between widgets.
        internal static float ComputeTop(float rootHeight, float bannerHeight,
            IReadOnlyList<Rect> shortcuts)
        {
            // Example: a root of 1080 with a banner of 39.2 gives 1080 − 39.2 − 8 = 1032.8. A root
            // shorter than that gives 0.
            float maxTop = Mathf.Max(0f, rootHeight - bannerHeight - BottomMargin);
            float top = Mathf.Min(rootHeight * TopPercent, maxTop);
            if (shortcuts == null || shortcuts.Count == 0) { return top; }
            bool moved = true;
            // A later push can make an earlier widget overlap again, so each pass re-tests them
            // all.
            int attempts = 8;
            while (moved && attempts-- > 0)
            {
                moved = false;
                float bottom = top + bannerHeight;
                for (int i = 0; i < shortcuts.Count; i++)
                {
                    Rect w = shortcuts[i];
                    if (w.width <= 0f || w.height <= 0f) { continue; }
                    // Skip widgets wholly above the banner, clearance included, or wholly below
                    // it.
                    if (w.yMax + ShortcutClearance <= top || w.yMin >= bottom) { continue; }
                    float clear = w.yMax + ShortcutClearance;
                    // The top only ever moves down and never past maxTop. A widget that would
                    // force it further stays overlapped.
                    if (clear > maxTop || clear <= top) { continue; }
                    // Example: top 345.6 with a widget spanning 330–360 gives a new top of 360 + 8
                    // = 368.
                    top = clear;
                    bottom = top + bannerHeight;
                    moved = true;
                }
            }
            return top;
        }
    }
}
