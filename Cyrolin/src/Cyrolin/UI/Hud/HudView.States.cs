/*
 * Helper objects for HudView's UI Toolkit elements. They cover dropdown menu styling, label text
 * fitting, party and emote buttons, popup placement tests, custom color binding, the status panel,
 * scroll restore, quest detail placement, and the joystick and d-pad controls. Each object keeps
 * references to the elements it works on, and usually to the owning view. Its methods are handed
 * to element callbacks or to scheduled work, so they run later from UI events. PointerTrackerState
 * owns at most one captured pointer and passes its positions to a move delegate. JoystickState and
 * DpadState each turn a world point into a movement vector reported through the view's
 * MovementChanged; a release reports zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace Cyrolin.UI.Hud
{
    public sealed partial class HudView : IDisposable
    {
        private sealed partial class DropdownMenuStyler
        {
            public DropdownField field;

            public HudView view;

            /// <summary>
            /// Finds the popup by the unity-base-dropdown class anywhere in the field's panel. It
            /// returns without doing anything when the field is in no panel or no popup exists yet.
            /// </summary>
            internal void StyleMenu()
            {
                IPanel panel = field.panel;
                VisualElement menu;
                if (panel == null)
                {
                    menu = null;
                }
                else
                {
                    menu = UQueryExtensions.Q(panel.visualTree, null, "unity-base-dropdown");
                }

                if (menu == null)
                {
                    return;
                }

                menu.AddToClassList("ll-v3-dropdown-menu");
                UiPalette.Attach(menu);
                VisualElement outer;
                VisualElement content;
                float itemHeight;
                // Stylesheets named "_components" on the chain from view.Root upward are copied
                // onto the menu so their rules apply to it. The Contains check keeps repeated
                // passes from adding a sheet twice.
                for (VisualElement ancestor = view.Root; ancestor != null; ancestor = ancestor.parent)
                {
                    int index = 0;
                    StyleSheet sheet;
                    while (index < ancestor.styleSheets.count)
                    {
                        sheet = ancestor.styleSheets[index];
                        if (sheet != null && sheet.name == "_components")
                        {
                            if (!menu.styleSheets.Contains(sheet))
                            {
                                menu.styleSheets.Add(sheet);
                            }
                        }

                        index++;
                    }
                }
                // The minimum width is the larger of the field's width and the content width plus
                // the outer container's left and right borders. For example, a field 200 wide with
                // content 220 and borders of 2 each gives 224. The NaN check skips this until the
                // content has been laid out.
                outer = UQueryExtensions.Q(menu, null, "unity-base-dropdown__container-outer");
                content = UQueryExtensions.Q(menu, null, "unity-scroll-view__content-container");
                if (outer != null && content != null)
                {
                    if (!float.IsNaN(content.layout.width))
                    {
                        outer.style.minWidth = Mathf.Max(field.worldBound.width, content.layout.width + outer.resolvedStyle.borderLeftWidth + outer.resolvedStyle.borderRightWidth);
                    }
                }
                // Items are at least 48 tall. 49 divided by the pixel scale wins only when the
                // scale is below about 1.02; a scale of 0.5 gives 98. The 0.01 floor prevents
                // division by zero.
                itemHeight = Mathf.Max(48f, 49f / Mathf.Max(0.01f, menu.scaledPixelsPerPoint));
                // ToList copies the query results before the loop writes styles to the items.
                foreach (VisualElement item in UQueryExtensions.Query<VisualElement>(menu, null, "unity-base-dropdown__item").ToList())
                {
                    item.style.height = item.style.minHeight = itemHeight;
                }
            }

            /// <summary>
            /// Runs StyleMenu on the next scheduler tick and again on the tick after it. A popup
            /// that is created or laid out after the first pass still gets styled. The Contains
            /// check on stylesheets keeps the second pass from adding duplicates.
            /// </summary>
            internal void ScheduleStyle()
            {
                field.schedule.Execute(new Action(() =>
                {
                    StyleMenu();
                    field.schedule.Execute(new Action(StyleMenu));
                    return;
                }));
            }

            /// <summary>
            /// A pointer press and a navigation submit can both open the dropdown, so both schedule
            /// the styling.
            /// </summary>
            internal void OnPointerDown(PointerDownEvent evt)
            {
                ScheduleStyle();
            }

            internal void OnNavigationSubmit(NavigationSubmitEvent evt)
            {
                ScheduleStyle();
            }
        }
        /// <summary>
        /// Shrinks a label's font until its widest single word fits within width.
        /// </summary>
        private sealed class LabelFitState
        {
            public Label label;

            public float width;

            public LabelFitState()
            {
            }

            internal void FitText()
            {
                float fontSize = ((VisualElement)label).resolvedStyle.fontSize;
                // Nothing is done while the font size is unresolved, the text is empty, or width
                // is not positive. The negated comparison also rejects a NaN width.
                if (float.IsNaN(fontSize) || fontSize <= 0f || !(width > 0f) || string.IsNullOrEmpty(((TextElement)label).text))
                {
                    return;
                }
                float widest = 0f;
                float fitted;
                // Words are measured one at a time because text can only wrap between words, so
                // the widest word sets the limit.
                foreach (string word in ((TextElement)label).text.Split(' ', StringSplitOptions.None))
                {
                    widest = Mathf.Max(widest, ((TextElement)label).MeasureTextSize(word, 0f, VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined).x);
                }
                // Allows 1% overflow before shrinking.
                if (float.IsNaN(widest) || widest <= width * 1.01f)
                {
                    return;
                }
                // Scales the font by the width ratio with a 4% margin. For example, font 20, width
                // 100 and widest word 125 give 20 × 100 × 0.96 / 125 = 15.36.
                fitted = fontSize * width * 0.96f / widest;
                // A fitted size below 11 leaves the font unchanged, so the text is never shrunk
                // that small.
                if (fitted >= 11f)
                {
                    MenuTextStyles.SetFontSize(label, fitted / UiScale.TextFactor, 0f);
                }
            }

            internal void OnGeometryChanged(GeometryChangedEvent evt)
            {
                FitText();
            }
        }
        private sealed class PartyActionState
        {
            public HudView view;
            public VisualElement panel;
            public int index;
            public HudPartyMember member;

            public PartyActionState()
            {
            }

            /// <summary>
            /// Adds one action button for the member at row index. The element name joins id and
            /// index, so each row's buttons stay distinct. A click does not act directly: it stores
            /// the member name and the action id, switches the open panel to party-confirm and
            /// re-renders.
            /// </summary>
            internal void AddAction(string id, string label, float offset, float width = 54f, bool enabled = true)
            {
                Button button = view.SimpleButton(panel, string.Concat("hud-party-", id, "-", index.ToString()), label, new Action(() =>
                {
                    view.selectedMember = member.name;
                    view.pendingParty = id;
                    view.OpenPanel = "party-confirm";
                    view.Render();
                    return;
                }), "hud-popup-action");
                // Buttons share y 0 and height 54. Only the horizontal offset and width vary,
                // starting from PartyActionX.
                HudView.Place(button, PartyActionX + offset, 0f, width, 54f);
                MenuTextStyles.SetFontSize(button, 20f, 0f);
                ((VisualElement)button).style.paddingLeft = (StyleLength)0f;
                ((VisualElement)button).style.unityTextAlign = (StyleEnum<TextAnchor>)TextAnchor.MiddleCenter;
                ((VisualElement)button).SetEnabled(enabled);
                // The transfer action shows no text, only a 24-unit crown icon inset 15 units
                // inside the button.
                if (id == "transfer")
                {
                    ((TextElement)button).text = "";
                    view.Icon(button, "hud_v3_crown", 15f, 15f, 24f, 24f);
                }
            }
        }
        private sealed class PartyActionHandler
        {
            public string id;

            public PartyActionState state;

            public PartyActionHandler()
            {
            }

            /// <summary>
            /// Sets the same view state as the click handler built in AddAction. It takes id from
            /// this object and the member from the shared state.
            /// </summary>
            internal void Confirm()
            {
                state.view.selectedMember = state.member.name;
                state.view.pendingParty = id;
                state.view.OpenPanel = "party-confirm";
                state.view.Render();
            }
        }
        /// <summary>
        /// One per emote button. The emote index is passed to EmoteAction and PreviewEmote and
        /// compared with the view's emoteFocusIndex.
        /// </summary>
        private sealed class EmoteButtonState
        {
            public int emote;

            public string emoteId;

            public string emoteFallback;

            public HudView view;

            public EmoteButtonState()
            {
            }

            internal void OnClicked()
            {
                // The emote panel is closed before the request is sent.
                view.CloseEmotes();
                view.Request(HudView.EmoteAction(emote));
            }

            internal string LocalizedLabel()
            {
                // Looks up the key ui.hud.emote. followed by emoteId, and uses emoteFallback when
                // no translation is found.
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.emote." + emoteId, emoteFallback);
            }

            internal void OnPointerDown(PointerDownEvent evt)
            {
                view.PreviewEmote(emote);
            }

            /// <summary>
            /// On release, the preview returns to the focused emote unless this button holds focus.
            /// A preview triggered by a press therefore sticks only on the focused button. With no
            /// focus, PreviewEmote receives -1.
            /// </summary>
            internal void OnPointerUp(PointerUpEvent evt)
            {
                if (view.emoteFocusIndex != emote)
                {
                    view.PreviewEmote(view.emoteFocusIndex);
                }
            }

            internal void OnPointerCancel(PointerCancelEvent evt)
            {
                if (view.emoteFocusIndex != emote)
                {
                    view.PreviewEmote(view.emoteFocusIndex);
                }
            }

            internal void OnFocusIn(FocusInEvent evt)
            {
                view.emoteFocusIndex = emote;
                view.PreviewEmote(emote);
            }

            /// <summary>
            /// Clears focus only when the index still points at this emote. This means it never
            /// wipes an index that another button has already set.
            /// </summary>
            internal void OnFocusOut(FocusOutEvent evt)
            {
                if (view.emoteFocusIndex == emote)
                {
                    view.emoteFocusIndex = -1;
                    view.PreviewEmote(-1);
                }
            }
        }
        /// <summary>
        /// Tests candidate rectangles of the given size against the viewport and two obstacle
        /// lists. Hard rects always block; soft rects block only on request.
        /// </summary>
        private sealed class PlacementState
        {
            public Vector2 viewport;

            public List<Rect> hard;

            public List<Rect> soft;

            public float[] xs;

            public Vector2 size;

            public PlacementState()
            {
            }

            internal bool Fits(Rect r, bool avoidItems)
            {
                // The viewport edges allow 0.01 of slack. Hard rects are tested against r grown by
                // 1 unit on every side. With r spanning x 10 to 30, a hard rect starting at 30.5
                // overlaps the grown 9 to 31 box, while one starting at 31 does not. Soft rects
                // use r itself.
                return r.x >= 0f && r.y >= 0f && r.xMax <= viewport.x + 0.01f && r.yMax <= viewport.y + 0.01f && !Enumerable.Any<Rect>((IEnumerable<Rect>)hard, new Func<Rect, bool>(new Rect(r.x - 1f, r.y - 1f, r.width + 2f, r.height + 2f).Overlaps)) && (!avoidItems || !Enumerable.Any<Rect>((IEnumerable<Rect>)soft, new Func<Rect, bool>(r.Overlaps)));
            }

            internal IEnumerable<Rect> RowCandidates(float y)
            {
                // Lazily yields one candidate per entry in xs, all on row y and all of size size.
                return Enumerable.Select<float, Rect>((IEnumerable<float>)xs, new Func<float, Rect>((float x) =>
                {
                    return new Rect(x, y, size.x, size.y);
                }));
            }
        }
        private sealed class CustomColorBinding
        {
            public VisualElement element;

            public CustomStyleProperty<Color> property;

            public CustomColorBinding()
            {
            }

            /// <summary>
            /// Copies the resolved custom color into the background. When the property is absent,
            /// the background is left as it was.
            /// </summary>
            internal void Apply()
            {
                Color color;
                if (element.customStyle.TryGetValue(property, out color))
                {
                    element.style.backgroundColor = (StyleColor)color;
                }
            }

            /// <summary>
            /// Re-applies whenever custom styles resolve again, for example after a class or
            /// stylesheet change.
            /// </summary>
            internal void OnCustomStyleResolved(CustomStyleResolvedEvent evt)
            {
                Apply();
            }
        }
        private sealed class StatusPanelState
        {
            public float valueScale;

            public HudView view;

            public VisualElement s;

            public Button vip;

            public Label player;

            public Button outlaw;

            public Label rebirth;

            public VisualElement header;

            public VisualElement nameStrip;

            public StatusPanelState()
            {
            }

            internal Label ValueCaption(VisualElement row, string name, string value, int size)
            {
                // Scales the requested size by valueScale, so size 20 with valueScale 0.9 gives
                // 18.
                return HudView.Caption(row, name, value, size * valueScale, true);
            }

            internal void AddIcon(VisualElement row, string art, float size)
            {
                VisualElement icon = view.Icon(row, art, 0f, 0f, size, size);
                // Relative positioning keeps the icon in the row's flow. No shrink keeps it
                // square; the 3-unit right margin separates it from the next item.
                icon.style.position = (StyleEnum<Position>)Position.Relative;
                icon.style.flexShrink = (StyleFloat)0f;
                icon.style.marginRight = (StyleLength)3f;
            }

            internal void OnVipClicked()
            {
                view.ToggleVipDetail(s);
            }

            internal void OnKarmaClicked()
            {
                view.Request("karma-info");
            }

            /// <summary>
            /// Re-runs the floor checks after every layout change of the button. The width check is
            /// given the player label for vip and null for outlaw.
            /// </summary>
            internal void OnVipGeometryChanged(GeometryChangedEvent evt)
            {
                view.FloorTapHeight(vip);
                view.FloorTapWidth(vip, player);
            }

            internal void OnOutlawGeometryChanged(GeometryChangedEvent evt)
            {
                view.FloorTapHeight(outlaw);
                view.FloorTapWidth(outlaw, null);
            }

            internal void OnHeaderGeometryChanged(GeometryChangedEvent evt)
            {
                if (float.IsNaN(((VisualElement)rebirth).layout.xMax) || float.IsNaN(header.layout.width))
                {
                    return;
                }

                // The strip's right offset becomes negative only when the rebirth label ends past
                // the header. A header 300 wide with rebirth ending at 320 gives -20; ending at
                // 280 gives 0. Unresolved layouts are skipped.
                nameStrip.style.right = (StyleLength)Mathf.Min(0f, header.layout.width - ((VisualElement)rebirth).layout.xMax);
            }

            internal void OnExpClicked()
            {
                // A click passes true to ShowExpDetail, while mouse hover passes false.
                view.ShowExpDetail(s, true);
            }

            internal void OnExpPointerEnter(PointerEnterEvent e)
            {
                // Only mouse hover shows or hides the detail. Touch and pen reach it only through
                // the click.
                if (((PointerEventBase<PointerEnterEvent>)e).pointerType == PointerType.mouse)
                {
                    view.ShowExpDetail(s, false);
                }
            }

            internal void OnExpPointerLeave(PointerLeaveEvent e)
            {
                if (((PointerEventBase<PointerLeaveEvent>)e).pointerType == PointerType.mouse)
                {
                    view.HideExpDetail(s);
                }
            }

            internal void OnVipChanged()
            {
                // The view is marked dirty before RefreshVip runs.
                view.vipDirty = true;
                view.RefreshVip(s);
            }
        }
        private sealed class ExpNumbersState
        {
            public Label numbers;

            public StatusPanelState status;

            public ExpNumbersState()
            {
            }

            internal void OnGeometryChanged(GeometryChangedEvent evt)
            {
                // Refits the numbers label through the view each time its geometry changes.
                status.view.FitExpNumbersText(numbers);
            }
        }
        private sealed class ScrollRestoreState
        {
            public ScrollView scroll;

            public float saved;

            public ScrollRestoreState()
            {
            }

            internal void OnGeometryChanged(GeometryChangedEvent e)
            {
                // Waits until the content is taller than the viewport; before that there is
                // nothing to scroll.
                if (((VisualElement)scroll).contentContainer.layout.height <= scroll.contentViewport.layout.height)
                {
                    return;
                }

                ((CallbackEventHandler)scroll).UnregisterCallback<GeometryChangedEvent>(new EventCallback<GeometryChangedEvent>(OnGeometryChanged), TrickleDown.NoTrickleDown);
                // Only the vertical offset is restored; the horizontal offset is set to 0.
                scroll.scrollOffset = new Vector2(0f, saved);
                ((VisualElement)scroll).userData = (object)true;
            }
        }
        /// <summary>
        /// Values shared by both side states of one quest detail placement: preferred width, view
        /// and inputs.
        /// </summary>
        private sealed class QuestDetailState
        {
            public float preferred;

            public HudView view;

            public QuestDetailInputs input;

            public QuestDetailState()
            {
            }
        }
        /// <summary>
        /// Placement values for one side of a quest detail panel. The left flag decides which edge
        /// of a rect is used and which direction of clamp applies.
        /// </summary>
        private sealed class QuestDetailSideState
        {
            public string direction;

            public bool left;

            public float outer;

            public float edge;

            public QuestDetailState detail;

            public QuestDetailSideState()
            {
            }

            internal float EdgeOf(Rect r)
            {
                // Keeps an 8-unit gap. For a rect spanning x 100 to 200, left gives 208 and
                // otherwise 92.
                return left ? r.xMax + 8f : r.xMin - 8f;
            }

            internal float ClampOuter(float bound)
            {
                // Left keeps the larger of outer and bound; the other side keeps the smaller.
                return left ? Mathf.Max(outer, bound) : Mathf.Min(outer, bound);
            }

            internal QuestDetailCandidate Candidate(float bound)
            {
                // The candidate starts at the preferred width with this side's direction and edge,
                // and uses the given bound as its outer limit. QuestDetailSideWidth receives it
                // before it is returned.
                QuestDetailCandidate candidate = new QuestDetailCandidate()
                {
                    direction = direction,
                    width = detail.preferred,
                    edge = edge,
                    outer = bound
                };
                detail.view.QuestDetailSideWidth(detail.input, candidate);
                return candidate;
            }
        }
        private sealed class QuestDetailStyleWriter
        {
            public List<string> changes;

            public VisualElement panel;

            public QuestDetailStyleWriter()
            {
            }

            /// <summary>
            /// Skips the write only when the old value is a plain pixel length exactly equal to the
            /// new one. Keywords such as auto, and other units such as percent, are always
            /// rewritten. Every write is recorded in changes as the name, the old value and the new
            /// value.
            /// </summary>
            internal void Write(string name, StyleLength old, float value, Action<float> write)
            {
                if (old.keyword == StyleKeyword.Undefined)
                {
                    if (old.value.unit == LengthUnit.Pixel)
                    {
                        if (old.value.value.Equals(value))
                        {
                            return;
                        }
                    }
                }

                changes.Add(name + ":" + HudView.QuestDetailLength(old) + "->" + HudView.QuestDetailFloat(value));
                write.Invoke(value);
            }

            internal void SetWidth(float v)
            {
                panel.style.width = (StyleLength)v;
            }

            internal void SetLeft(float v)
            {
                panel.style.left = (StyleLength)v;
            }

            internal void SetTop(float v)
            {
                panel.style.top = (StyleLength)v;
            }
        }
        private sealed class JoystickState
        {
            public bool hasPress;

            public VisualElement ring;

            public VisualElement knob;

            public VisualElement host;

            public Vector2 center;

            public HudView view;

            public JoystickState()
            {
            }

            internal void UpdateVisibility()
            {
                // The controls show while pressed, or always when the hide-when-released setting
                // is off. The ring is drawn at 0.45 opacity and the knob fully opaque.
                bool shown = hasPress || !UserConfigs.HideJoystickWhenReleased;
                ring.style.opacity = (StyleFloat)(shown ? 0.45f : 0f);
                knob.style.opacity = (StyleFloat)(float)(shown ? 1 : 0);
            }

            internal void OnAttach(AttachToPanelEvent evt)
            {
                // Subscribes on attach and unsubscribes on detach, so a joystick removed from the
                // panel stops reacting to the setting.
                UserConfigs.HideJoystickChanged += new Action(UpdateVisibility);
                UpdateVisibility();
            }

            internal void OnDetach(DetachFromPanelEvent evt)
            {
                UserConfigs.HideJoystickChanged -= new Action(UpdateVisibility);
            }

            internal void MoveTo(Vector2 point)
            {
                Vector2 local = VisualElementExtensions.WorldToLocal(host, point);
                // The first move of a press fixes the center. The 132-unit ring is centered there,
                // offset by half its size, 66.
                if (!hasPress)
                {
                    hasPress = true;
                    // When the stored joy_STF value is 1, which is the default, the press point
                    // becomes the center. Otherwise the center is the fixed resting point 66,66.
                    center = PlayerPrefs.GetInt("joy_STF", 1) == 1 ? local : new Vector2(66f, 66f);
                    HudView.Place(ring, center.x - 66f, center.y - 66f, 132f, 132f);
                    UpdateVisibility();
                }

                // The travel range comes from a stored value that defaults to PartyHeaderHeight
                // and is clamped to between 10 and 80.
                float range = Mathf.Clamp(PlayerPrefs.GetFloat("joy_MovRange", PartyHeaderHeight), 10f, 80f);
                Vector2 offset = Vector2.ClampMagnitude(local - center, range);
                if (PlayerPrefs.GetInt("joy_STF", 1) == 1 && PlayerPrefs.GetInt("joy_MB", 0) == 1)
                {
                    // When both stored flags are 1, the center follows the finger by the distance
                    // the finger passed beyond the range. With center 66,66, range 40 and the
                    // finger at 166,66, the offset is 40,0 and the center moves to 126,66.
                    center += local - center - offset;
                    HudView.Place(ring, center.x - 66f, center.y - 66f, 132f, 132f);
                }
                // The 62-unit knob is centered on center plus offset, hence the 31 subtracted.
                HudView.Place(knob, center.x - 31f + offset.x, center.y - 31f + offset.y, 62f, 62f);
                Action<Vector2> handler = view.MovementChanged;
                if (!object.ReferenceEquals(handler, null))
                {
                    // Y is negated because UI coordinates grow downward. Dividing by range gives a
                    // length of at most 1, so offset 20,-40 with range 40 reports 0.5,1.
                    handler(new Vector2(offset.x, -offset.y) / range);
                }
            }

            internal void Reset()
            {
                hasPress = false;
                center = new Vector2(66f, 66f);
                // The ring at 0,0 and the knob at 35 (66 minus 31) both sit around the resting
                // center 66,66.
                HudView.Place(ring, 0f, 0f, 132f, 132f);
                HudView.Place(knob, 35f, 35f, 62f, 62f);
                UpdateVisibility();
            }
        }
        private sealed class DpadState
        {
            public VisualElement host;

            public (Vector2, VisualElement)[] arms;

            public Vector2 value;

            public HudView view;

            public DpadState()
            {
            }

            internal (Vector2, VisualElement) CreateArm((Vector2, float, float, float) spec)
            {
                // Each spec gives a direction, then the 44-unit arm's x and y, then the chevron's
                // rotation angle.
                VisualElement arm = HudView.Node(host, "dpad-arm", "hud-dpad-arm");
                HudView.Place(arm, spec.Item2, spec.Item3, 44f, 44f);
                HudView.Node(arm, "dpad-chevron", "hud-dpad-chevron").style.rotate = (StyleRotate)new Rotate((Angle)spec.Item4);
                return new ValueTuple<Vector2, VisualElement>(spec.Item1, arm);
            }

            internal void UpdateArms()
            {
                foreach ((Vector2, VisualElement) arm in arms)
                {
                    // An arm lights when its direction's dot product with value exceeds 0.1. With
                    // arm directions 1,0 and 0,1, a value of 0.7,0.7 lights both arms.
                    arm.Item2.EnableInClassList("hud-dpad-on", Vector2.Dot(arm.Item1, value) > 0.1f);
                }
            }

            internal void MoveTo(Vector2 point)
            {
                Vector2 local = VisualElementExtensions.WorldToLocal(host, point);
                // Converts the point to coordinates centered on the 132-unit host with y up, so
                // local 100,30 becomes 34,36. The previous value is also passed to DpadDirection.
                value = HudView.DpadDirection(new Vector2(local.x - 66f, 66f - local.y), value, 132f);
                UpdateArms();
                Action<Vector2> handler = view.MovementChanged;
                if (!object.ReferenceEquals(handler, null))
                {
                    handler(value);
                }
            }

            internal void Reset()
            {
                value = Vector2.zero;
                UpdateArms();
            }
        }
        private sealed class PointerTrackerState
        {
            public Action clear;

            public HudView view;

            public int owner;

            public VisualElement host;

            public Action<Vector2> move;

            public PointerTrackerState()
            {
            }

            /// <summary>
            /// Ends the current press. It clears the control, reports zero movement, then releases
            /// capture.
            /// </summary>
            internal void Release()
            {
                clear.Invoke();
                Action<Vector2> handler = view.MovementChanged;
                if (!object.ReferenceEquals(handler, null))
                {
                    handler(Vector2.zero);
                }
                int pointerId = owner;
                // Owner is reset before capture is released. A capture-out event raised by the
                // release then no longer matches owner and does not enter Release again.
                owner = -1;
                if (pointerId >= 0 && PointerCaptureHelper.HasPointerCapture((IEventHandler)host, pointerId))
                {
                    PointerCaptureHelper.ReleasePointer((IEventHandler)host, pointerId);
                }
            }

            internal void OnPointerDown(PointerDownEvent e)
            {
                // Ignored when combat is not allowed, when a pointer is already tracked, or for
                // any button other than the primary one. Owner -1 means no pointer is tracked.
                if (!view.CombatAllowed() || owner >= 0 || ((PointerEventBase<PointerDownEvent>)e).button != 0)
                {
                    return;
                }
                owner = ((PointerEventBase<PointerDownEvent>)e).pointerId;
                // Capture keeps move and up events for this pointer arriving even after it leaves
                // the host.
                PointerCaptureHelper.CapturePointer((IEventHandler)host, owner);
                move.Invoke((Vector2)((PointerEventBase<PointerDownEvent>)e).position);
                ((EventBase)e).StopPropagation();
            }

            internal void OnPointerMove(PointerMoveEvent e)
            {
                if (((PointerEventBase<PointerMoveEvent>)e).pointerId == owner)
                {
                    move.Invoke((Vector2)((PointerEventBase<PointerMoveEvent>)e).position);
                }
            }

            internal void OnPointerUp(PointerUpEvent e)
            {
                if (((PointerEventBase<PointerUpEvent>)e).pointerId == owner)
                {
                    Release();
                }
            }

            internal void OnPointerCancel(PointerCancelEvent e)
            {
                if (((PointerEventBase<PointerCancelEvent>)e).pointerId == owner)
                {
                    Release();
                }
            }

            internal void OnPointerCaptureOut(PointerCaptureOutEvent e)
            {
                // Losing capture ends the press just as a release does.
                if (((PointerCaptureEventBase<PointerCaptureOutEvent>)e).pointerId == owner)
                {
                    Release();
                }
            }

            internal void OnDetach(DetachFromPanelEvent e)
            {
                // Detaching while a pointer is tracked releases it, so the reported movement
                // returns to zero.
                if (owner >= 0)
                {
                    Release();
                }
            }
        }
        /// <summary>
        /// Each value has a matching flag that records whether it has been set.
        /// </summary>
        private struct WorldBox
        {
            public bool hasWidth;

            public bool hasScale;

            public bool hasOrigin;

            public bool hasAt;

            public float width;

            public float scale;

            public float origin;

            public Vector2 at;
        }
    }
}
