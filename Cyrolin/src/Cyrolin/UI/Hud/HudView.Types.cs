/*
 * Nested helper types and teardown for HudView. Most of these types are change-detection caches
 * (ValueSnapshot, LiveText, CooldownText, and the Same methods on WorldPlacement and
 * QuestDetailInputs) that record the inputs of the last pass so callers can skip rebuilding text
 * or writing to UI elements when nothing changed. WorldRow, QuestDetailPlacement and
 * QuestDetailCandidate hold per-element working state for world labels and quest-detail
 * positioning. Dispose unregisters the root callbacks and empties the shared collections.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Assets.SimpleLocalization;
using TMPro;
using UnityEngine;
using UnityEngine.UIElements;

namespace Cyrolin.UI.Hud
{
    public sealed partial class HudView : IDisposable
    {
        /// <summary>
        /// Pausing _orbFit and disposing localization come before the disposed guard, so both run
        /// on every call; everything after the guard runs only on the first call.
        /// </summary>
        public void Dispose()
        {
            _orbFit?.Pause();
            localization.Dispose();
            // ResetVitalFeedback and ClearQuestDetailPlacement run while disposed is still false;
            // the flag is set only after them.
            if (disposed) return;
            ResetVitalFeedback();
            ClearQuestDetailPlacement("dispose");
            disposed = true;
            selectedTask = null;
            animation?.Pause();
            // Every pending press in presses is cancelled, but the list itself is not cleared
            // here.
            foreach (var press in presses) { press.Cancel(); }
            // UI Toolkit matches an unregister call by both callback and propagation phase, so
            // each TrickleDown flag must match the one used at registration or the handler stays
            // attached.
            Root.UnregisterCallback<NavigationMoveEvent>(BlockNavigation, TrickleDown.TrickleDown);
            Root.UnregisterCallback<NavigationSubmitEvent>(BlockNavigation, TrickleDown.TrickleDown);
            Root.UnregisterCallback<NavigationCancelEvent>(BlockNavigation, TrickleDown.TrickleDown);
            Root.UnregisterCallback<GeometryChangedEvent>(RefreshEditorScale);
            CancelInput();
            Root.UnregisterCallback<PointerCaptureOutEvent>(TrackLost, TrickleDown.TrickleDown);
            Root.UnregisterCallback<PointerDownEvent>(TrackDown, TrickleDown.TrickleDown);
            Root.UnregisterCallback<PointerUpEvent>(TrackUp, TrickleDown.TrickleDown);
            Root.UnregisterCallback<PointerCancelEvent>(TrackCancel, TrickleDown.TrickleDown);
            Root.UnregisterCallback<KeyDownEvent>(OnKey);
            Root.UnregisterCallback<PointerDownEvent>(OutsideDown, TrickleDown.TrickleDown);
            Root.UnregisterCallback<DetachFromPanelEvent>(OnDetach);
            cooldowns.Clear();
            cooldownTexts.Clear();
            _worldRows.Clear();
            // Clearing Root removes all its child elements after the callbacks and caches above
            // are gone.
            Root.Clear();
        }

        /// <summary>
        /// A rect is usable only with positive width and height and a non-NaN position; a NaN width
        /// also fails, since NaN &gt; 0 is false.
        /// </summary>
        internal static bool IsValidRect(Rect r) => r.width > 0 && r.height > 0 && !float.IsNaN(r.x) && !float.IsNaN(r.y);

        /// <summary>
        /// The press is consumed here so no later handler receives it, and the emote panel then
        /// closes.
        /// </summary>
        void OnEmoteBackdropDown(PointerDownEvent e)
        {
            e.StopPropagation();
            CloseEmotes();
        }

        sealed class InfusionTimer
        {
            public HudInfusion data;
            public Label label;
            /// <summary>
            /// second starts at -1 until a value is stored.
            /// </summary>
            public long second = -1;
        }

        // Begin, Add*, End; End returns whether any value differs from the previous pass.
        sealed class ValueSnapshot
        {
            /// <summary>
            /// Values are compared by position, so callers must add them in the same order on every
            /// pass.
            /// </summary>
            readonly List<Value> values = new List<Value>();
            int cursor;
            bool changed;

            public void Begin() { cursor = 0; changed = false; }
            void Add(Value value)
            {
                // When the cursor reaches past the stored values, the new value is appended and
                // always counts as a change.
                if (cursor == values.Count) { values.Add(value); changed = true; }
                else { var old = values[cursor]; changed |= old.text != value.text || old.reference != value.reference || !old.number.Equals(value.number); values[cursor] = value; }
                cursor++;
            }
            public void Add(string value) => Add(new Value { text = value });
            public void Add(double value) => Add(new Value { number = value });
            /// <summary>
            /// Bools are stored as the numbers 1 and 0.
            /// </summary>
            public void Add(bool value) => Add(value ? 1d : 0d);
            public void Reference(object value) => Add(new Value { reference = value });
            /// <summary>
            /// The length is recorded first, with -1 for null, so a null array differs from an
            /// empty one and the same items split across different arrays do not compare equal.
            /// </summary>
            public void Strings(string[] value) { Add(value == null ? -1d : value.Length); if (value != null) { foreach (var item in value) { Add(item); } } }
            public bool End()
            {
                // Values left over from a longer previous pass are dropped, and a shorter pass
                // counts as a change.
                if (cursor != values.Count) { values.RemoveRange(cursor, values.Count - cursor); changed = true; }
                return changed;
            }

            struct Value { public string text; public object reference; public double number; }
        }

        struct LiveText
        {
            string key;
            string language;
            double a, b, c;
            CultureInfo culture;
            bool built;

            public string Text;

            /// <summary>
            /// Returns true and records the new inputs when anything differs; the caller is
            /// expected to rebuild Text then. Because LiveText is a struct, Stale must be called on
            /// the stored field and not on a copy, or the recorded inputs are lost.
            /// </summary>
            public bool Stale(string key, double a, double b = 0, double c = 0)
            {
                // A culture or language change rebuilds the text even when key and arguments are unchanged.
                var culture = CultureInfo.CurrentCulture;
                var language = LocalizationManager.Language;
                // The culture is compared by reference, so a new CultureInfo instance forces a
                // rebuild even if it is equivalent to the old one.
                if (built && this.key == key && this.a.Equals(a) && this.b.Equals(b) && this.c.Equals(c) && ReferenceEquals(this.culture, culture) && this.language == language) return false;
                built = true; this.key = key; this.a = a; this.b = b; this.c = c; this.culture = culture; this.language = language; LiveTextBuilds++;
                return true;
            }
        }

        sealed class WorldRow
        {
            public VisualElement root;
            public VisualElement name;
            public Label title;
            public Label status;
            public Label debuffs;
            public Label orbCount;
            public int debuffHits;
            public VisualElement orbs;
            public VisualElement orbFill;
            public bool hasContent;
            public string nameValue;
            public string titleValue;
            public Color nameColorValue;
            public Color titleColorValue;
            public int orbCountValue;
            public HudWorldLabelData data;
            /// <summary>
            /// badges and effects start as empty arrays rather than null.
            /// </summary>
            public string[] badges = Array.Empty<string>();
            public string[] effects = Array.Empty<string>();
            public string statusValue;
            public string debuffValue;
            public DisplayStyle statusDisplay;
            public DisplayStyle debuffDisplay;
            public DisplayStyle rowDisplay;
            public DisplayStyle orbDisplay;
            public float orbFillValue;
            public bool placed;
            public WorldPlacement placement;
            public WorldBox rootBox, statusBox, debuffBox, orbBox;
        }

        struct WorldPlacement
        {
            public float width, viewHeight, em, rowHeight, titleHeight, nameHeight, statusHeight, debuffHeight, pixelsPerPoint;
            public Vector2 anchor, statusAnchor, orbAnchor;
            /// <summary>
            /// Every field uses exact float equality, so any layout change, however small, makes
            /// two placements differ.
            /// </summary>
            public bool Same(WorldPlacement other) => width == other.width && viewHeight == other.viewHeight && em == other.em && rowHeight == other.rowHeight && titleHeight == other.titleHeight && nameHeight == other.nameHeight && statusHeight == other.statusHeight && debuffHeight == other.debuffHeight && pixelsPerPoint == other.pixelsPerPoint && anchor.Equals(other.anchor) && statusAnchor.Equals(other.statusAnchor) && orbAnchor.Equals(other.orbAnchor);
        }

        sealed class QuestDetailPlacement
        {
            public readonly VisualElement panel;
            public readonly Label label;
            public readonly HudQuestTask task;
            public QuestDetailInputs scratch = new QuestDetailInputs();
            public readonly Dictionary<VisualElement, string> controlNames = new Dictionary<VisualElement, string>();
            public string sourceText;
            public IVisualElementScheduledItem scheduled;
            public readonly List<QuestDetailCandidate> candidates = new List<QuestDetailCandidate>();
            public readonly List<string> rejections = new List<string>();
            public QuestDetailInputs inputs;
            public int next;
            /// <summary>
            /// sampleFrame is -1 until a sample is taken.
            /// </summary>
            public int sampleFrame = -1;
            public int appliedFrame;
            public bool queued;
            public bool applied;
            public bool complete;
            public bool noFit;
            public bool built;
            public Rect sampleLayout;
            public Rect sampleWorld;
            public Rect sampleContent;
            public string reason;
            public QuestDetailPlacement(VisualElement panel, Label label, HudQuestTask task)
            { this.panel = panel; this.label = label; this.task = task; sourceText = task.name; }
        }

        sealed class QuestDetailInputs
        {
            public string text;
            public int index;
            public float scale, factor, hudScale, grid, horizontal, vertical, fontSize;
            public Vector2 overlayOrigin;
            public Font font;
            public FontDefinition fontDefinition;
            public Rect safe, group, selected;
            public readonly List<Rect> bounds = new List<Rect>();
            public readonly List<string> names = new List<string>();

            public bool Same(QuestDetailInputs other)
            {
                // A null other never matches. Fonts compare by reference; rects, vectors and
                // floats compare through Equals.
                if (other == null || text != other.text || index != other.index || !scale.Equals(other.scale) || !factor.Equals(other.factor) ||
                    !hudScale.Equals(other.hudScale) || !grid.Equals(other.grid) || !overlayOrigin.Equals(other.overlayOrigin) ||
                    !horizontal.Equals(other.horizontal) || !vertical.Equals(other.vertical) || !fontSize.Equals(other.fontSize) || font != other.font ||
                    !fontDefinition.Equals(other.fontDefinition) || !safe.Equals(other.safe) || !group.Equals(other.group) || !selected.Equals(other.selected)) return false;
                // Both lists must match in length before they are compared pair by pair.
                if (names.Count != other.names.Count || bounds.Count != other.bounds.Count) return false;
                for (var i = 0; i < bounds.Count; i++) if (names[i] != other.names[i] || !bounds[i].Equals(other.bounds[i])) return false;
                return true;
            }
        }

        sealed class QuestDetailCandidate
        {
            /// <summary>
            /// source defaults to "own-width-text" unless a candidate sets it.
            /// </summary>
            public string direction, source = "own-width-text", rejection;
            public float width, edge, outer, origin;
            public Vector2 measurement;
            public Rect desired;
            public bool corrected;
        }

        sealed class CooldownText
        {
            NumberFormatInfo format;
            string separator, infinity;
            decimal tenth;
            float largeValue;
            bool positive;

            /// <summary>
            /// Writes the remaining time to one decimal place, or an empty string when remaining is
            /// not positive (NaN included). The label is written only when the rounded value or the
            /// number format changes.
            /// </summary>
            public void Refresh(Label label, float remaining)
            {
                var culture = NumberFormatInfo.CurrentInfo;
                var nextPositive = remaining > 0;
                // Example: 2.34 and 2.31 both round to a tenth of 2.3, so the second call returns
                // early. Values of 1e28 or more are not cast, because decimal cannot hold values
                // much larger than that; they are tracked as the raw float in largeValue instead.
                var nextTenth = nextPositive && remaining < 1e28f ? decimal.Round((decimal)remaining, 1, MidpointRounding.AwayFromZero) : 0m;
                var nextLarge = remaining >= 1e28f ? remaining : 0f;
                // The separator and infinity symbol are checked as well as the NumberFormatInfo
                // reference, so a changed symbol on the same instance still forces a rewrite.
                if (ReferenceEquals(format, culture) && separator == culture.NumberDecimalSeparator && infinity == culture.PositiveInfinitySymbol && positive == nextPositive && tenth == nextTenth && largeValue == nextLarge) return;
                format = culture; separator = culture.NumberDecimalSeparator; infinity = culture.PositiveInfinitySymbol;
                positive = nextPositive; tenth = nextTenth; largeValue = nextLarge;
                var next = positive ? remaining.ToString("0.0", culture) : "";
                // Skipping an identical assignment avoids a needless text change on the label.
                if (label.text != next) label.text = next;
            }
        }
    }
}
