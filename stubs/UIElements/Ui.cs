// Part of the stand-ins (not an outside API): the screen, mouse and keyboard of the UI Toolkit stand-in.
// Show() prints the visible part of every panel as indented text; Click, Press/Release, Link, Type and Key deliver a
// click, a held press, a tap on a link in a text, typed text or a key press the way a user would; Tap points the
// mouse at a place in the world.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.UIElements.Experimental;

namespace StandIn
{
    public static class Ui
    {
        // Every visible panel, lowest sorting order first: one line per shown element (type, #name, "text",
        // = value), indented by depth. Unnamed plain containers and the inner parts of controls are skipped.
        public static string Show()
        {
            var sb = new StringBuilder();
            foreach (var panel in UIElementsRuntimeUtility.SortedPanels())
            {
                UIElementsRuntimeUtility.UpdatePanel(panel);
                var body = new StringBuilder();
                foreach (var child in panel.visualTree.hierarchy.Children()) Print(child, 1, body);
                if (body.Length == 0) continue;
                sb.Append("panel ").Append(panel.panelSettings.name).Append(" (order ")
                  .Append(panel.panelSettings.sortingOrder.ToString(CultureInfo.InvariantCulture)).Append(")\n");
                sb.Append(body);
            }
            return sb.ToString();
        }

        static bool Shown(VisualElement e)
        {
            var s = e.resolvedStyle;
            return s.display != DisplayStyle.None && s.visibility != Visibility.Hidden && s.opacity > 0f;
        }

        static void Print(VisualElement e, int depth, StringBuilder sb)
        {
            if (e.resolvedStyle.display == DisplayStyle.None || e.resolvedStyle.opacity <= 0f) return;
            bool line = e.resolvedStyle.visibility != Visibility.Hidden && !e.isPart
                && !(string.IsNullOrEmpty(e.name) && (e.GetType() == typeof(VisualElement) || e.GetType() == typeof(TemplateContainer)));
            if (line)
            {
                sb.Append(' ', depth * 2).Append(e.GetType().Name);
                if (!string.IsNullOrEmpty(e.name)) sb.Append(" #").Append(e.name);
                Describe(e, sb);
                if (!e.enabledInHierarchy) sb.Append(" (disabled)");
                if (e.focusController != null && e.focusController.focusedElement == e) sb.Append(" (focused)");
                sb.Append('\n');
            }
            // A control's own parts are described on its line and print no line of their own.
            foreach (var child in e.hierarchy.Children()) Print(child, line ? depth + 1 : depth, sb);
        }

        static void Describe(VisualElement e, StringBuilder sb)
        {
            switch (e)
            {
                case TextElement t:
                    if (!string.IsNullOrEmpty(t.text)) sb.Append(" \"").Append(Oneline(t.PlainText(t.text))).Append('"');
                    break;
                case TextField f:
                    Label(f.label, sb);
                    sb.Append(" = \"").Append(f.isPasswordField ? new string(f.maskChar, f.value.Length) : Oneline(f.value)).Append('"');
                    if (string.IsNullOrEmpty(f.value) && !string.IsNullOrEmpty(f.textEdition.placeholder))
                        sb.Append(" (placeholder \"").Append(f.textEdition.placeholder).Append("\")");
                    break;
                case Toggle t:
                    Label(t.label, sb);
                    if (!string.IsNullOrEmpty(t.text)) sb.Append(" \"").Append(t.text).Append('"');
                    sb.Append(" = ").Append(t.value ? "on" : "off");
                    break;
                case DropdownField d:
                    Label(d.label, sb);
                    sb.Append(" = \"").Append(d.text).Append("\" of [").Append(string.Join(", ", d.choices.Select(d.ListItemText))).Append(']');
                    break;
                case BaseField<int> i:
                    Label(i.label, sb);
                    sb.Append(" = ").Append(i.value.ToString(CultureInfo.InvariantCulture));
                    if (i is SliderInt si) sb.Append(" (").Append(si.lowValue).Append("..").Append(si.highValue).Append(')');
                    break;
                case BaseField<float> f:
                    Label(f.label, sb);
                    sb.Append(" = ").Append(f.value.ToString(CultureInfo.InvariantCulture));
                    if (f is Slider s) sb.Append(" (").Append(s.lowValue.ToString(CultureInfo.InvariantCulture)).Append("..")
                        .Append(s.highValue.ToString(CultureInfo.InvariantCulture)).Append(')');
                    break;
            }
        }

        static void Label(string label, StringBuilder sb)
        {
            if (!string.IsNullOrEmpty(label)) sb.Append(" label \"").Append(Oneline(label)).Append('"');
        }

        static string Oneline(string s) => (s ?? "").Replace("\r", "").Replace("\n", "\\n");

        // The shown element with that name, searching the topmost panel first; null when there is none. A name in
        // quotes is the shown text of an element instead ("Join"); a second text in quotes picks, of the elements
        // showing it, the one nearest to the element showing the first ("#trade" "Join": the Join beside #trade).
        public static VisualElement Find(string name)
        {
            Match quoted = Quoted.Match(name);
            if (!quoted.Success) return Find(e => e.name == name);
            var found = Find(Showing(quoted.Groups[1].Value));
            if (found == null || !quoted.Groups[2].Success) return found;
            Func<VisualElement, bool> near = Showing(quoted.Groups[2].Value);
            for (var a = found.parent; a != null; a = a.parent)
            {
                var beside = a.Query<VisualElement>().Where(e => near(e) && ShownInTree(e)).First();
                if (beside != null) return beside;
            }
            return null;
        }

        static readonly Regex Quoted = new Regex("^\"([^\"]+)\"(?:\\s+\"([^\"]+)\")?$");

        static Func<VisualElement, bool> Showing(string text) =>
            e => e is TextElement t && !string.IsNullOrEmpty(t.text) && Oneline(t.PlainText(t.text)) == text;

        static VisualElement Find(Func<VisualElement, bool> match)
        {
            foreach (var panel in UIElementsRuntimeUtility.SortedPanels().Reverse())
            {
                UIElementsRuntimeUtility.UpdatePanel(panel);
                var found = panel.visualTree.Query<VisualElement>().Where(match).ToList().LastOrDefault(ShownInTree);
                if (found != null) return found;
            }
            return null;
        }

        // Visibility is inherited (a child may show itself again); display and opacity hide everything below.
        static bool ShownInTree(VisualElement e)
        {
            if (e.resolvedStyle.visibility != Visibility.Visible) return false;
            for (var a = e; a != null; a = a.parent)
                if (a.resolvedStyle.display == DisplayStyle.None || a.resolvedStyle.opacity <= 0f) return false;
            return true;
        }

        static VisualElement s_Pressed;
        static Vector2 s_PressedAt;

        // A left click on the named element: pointer down, up and click at its centre. Returns an error text, or
        // null when delivered.
        public static string Click(string name) => Press(name) ?? Release();

        // A left press on the named element, held until Release: pointer down at its centre. A press moves the
        // focus to the nearest focusable element.
        public static string Press(string name)
        {
            var e = Find(name);
            if (e == null) return "no shown element named '" + name + "'";
            if (!e.enabledInHierarchy) return "'" + name + "' is disabled";
            Press(e);
            return null;
        }

        static void Press(VisualElement e)
        {
            var target = e;
            while (target.pickingMode == PickingMode.Ignore && target.parent != null) target = target.parent;
            var r = e.worldBound;
            var at = new Vector2(r.x + (float.IsNaN(r.width) ? 0 : r.width / 2), r.y + (float.IsNaN(r.height) ? 0 : r.height / 2));

            var down = PointerDownEvent.Make(at, 0);
            target.SendEvent(down);
            if (!down.focusIgnored)
            {
                Focusable focus = null;
                for (var a = target; a != null && focus == null; a = a.parent)
                    if (a.canGrabFocus) focus = a;
                if (focus != null) focus.Focus();
                else (target.focusController?.focusedElement)?.Blur();
            }
            s_Pressed = target;
            s_PressedAt = at;
        }

        // Lets the press go: pointer up and click on the pressed element. With a link id the release is over that
        // <link> of the pressed text, which hears it first.
        public static string Release(string linkId = null, string linkText = null)
        {
            var target = s_Pressed;
            if (target == null) return "nothing is pressed";
            s_Pressed = null;
            var holder = target.panel?.GetCapturingElement(PointerId.mousePointerId) ?? target;
            var up = PointerUpEvent.Make(s_PressedAt, 0);
            holder.SendEvent(up);
            if (linkId != null && target.panel != null) target.SendEvent(PointerUpLinkTagEvent.GetPooled(up, linkId, linkText));
            target.panel?.ReleasePointer(PointerId.mousePointerId);
            if (target.panel != null) target.SendEvent(ClickEvent.Make(s_PressedAt, 0));
            Settle(target);
            return null;
        }

        // A tap on the <link="ID"> of a shown text (the topmost): a click on the text, released over the link.
        public static string Link(string id)
        {
            var tag = new Regex("<link=\"?" + Regex.Escape(id) + "\"?>(.*?)</link>", RegexOptions.Singleline);
            var e = (TextElement)Find(t => t is TextElement text && text.text != null && tag.IsMatch(text.text));
            if (e == null) return "no shown link '" + id + "'";
            Press(e);
            return Release(id, e.PlainText(tag.Match(e.text).Groups[1].Value));
        }

        // A tap on the world at this point: the mouse goes over it as the main camera shows it, and the start
        // presses the button.
        public static string Tap(Vector2 world)
        {
            var camera = Camera.main;
            if (camera == null) return "no camera shows the world";
            Vector3 screen = camera.WorldToScreenPoint(world);
            Input.mousePosition = new Vector3(screen.x, screen.y, 0f);
            return null;
        }

        // Typing text into the named field: it takes the focus and its value becomes the text (a ChangeEvent
        // follows). Works on text, number, toggle ("on"/"off"), slider and dropdown fields.
        public static string Type(string name, string text)
        {
            var e = Find(name);
            if (e == null) return "no shown element named '" + name + "'";
            if (!e.enabledInHierarchy) return "'" + name + "' is disabled";
            if (e.canGrabFocus) e.Focus();
            var inv = CultureInfo.InvariantCulture;
            switch (e)
            {
                case TextField f:
                    if (f.isReadOnly) return "'" + name + "' is read-only";
                    if (!f.multiline) text = text.Replace("\n", "");
                    if (f.maxLength >= 0 && text.Length > f.maxLength) text = text.Substring(0, f.maxLength);
                    f.SendEvent(InputEvent.GetPooled(f.value, text));
                    f.value = text;
                    f.SelectRange(text.Length, text.Length);
                    break;
                case TextValueField<int> n:
                    n.TypeText(text);
                    break;
                case Toggle t:
                    t.value = text == "on" || text == "true" || text == "1";
                    break;
                case SliderInt si:
                    if (!int.TryParse(text, NumberStyles.Integer, inv, out var iv)) return "not a whole number: " + text;
                    si.value = iv;
                    break;
                case Slider s:
                    if (!float.TryParse(text, NumberStyles.Float, inv, out var fv)) return "not a number: " + text;
                    s.value = fv;
                    break;
                case DropdownField d:
                    int index = d.choices.FindIndex(c => c == text || d.ListItemText(c) == text);
                    if (index < 0) return "'" + text + "' is not a choice of '" + name + "'";
                    d.index = index;
                    break;
                case INotifyValueChanged<string> s:
                    s.value = text;
                    break;
                default:
                    return "'" + name + "' takes no text";
            }
            Settle(e);
            return null;
        }

        // A key press and release. It goes to the named element, else to the shown focused element (the one focused
        // last, else the topmost), else to the root of the topmost panel; Enter, Escape, Tab and the arrows also send the navigation events (submit, cancel,
        // move), and Tab moves the focus unless a callback ignored the event.
        public static string Key(KeyCode key, string name = null, EventModifiers modifiers = EventModifiers.None)
        {
            VisualElement target;
            if (name != null)
            {
                target = Find(name);
                if (target == null) return "no shown element named '" + name + "'";
            }
            else
            {
                target = UIElementsRuntimeUtility.SortedPanels().Reverse().Select(p => p.focusController).Prepend(FocusController.Latest)
                    .Select(f => f?.focusedElement as VisualElement).FirstOrDefault(f => f?.panel != null && ShownInTree(f))
                    ?? UIElementsRuntimeUtility.SortedPanels().LastOrDefault(p => p.visualTree.hierarchy.Children().Any(Shown))?.visualTree;
                if (target == null) return "no panel is shown";
            }
            char c = Character(key, (modifiers & EventModifiers.Shift) != 0);
            var down = KeyDownEvent.GetPooled(c, key, modifiers);
            target.SendEvent(down);
            EventBase nav = key switch
            {
                KeyCode.Return or KeyCode.KeypadEnter => NavigationSubmitEvent.GetPooled(),
                KeyCode.Escape => NavigationCancelEvent.GetPooled(),
                KeyCode.Tab => NavigationMoveEvent.GetPooled((modifiers & EventModifiers.Shift) != 0
                    ? NavigationMoveEvent.Direction.Previous : NavigationMoveEvent.Direction.Next, modifiers),
                KeyCode.LeftArrow => NavigationMoveEvent.GetPooled(NavigationMoveEvent.Direction.Left, modifiers),
                KeyCode.RightArrow => NavigationMoveEvent.GetPooled(NavigationMoveEvent.Direction.Right, modifiers),
                KeyCode.UpArrow => NavigationMoveEvent.GetPooled(NavigationMoveEvent.Direction.Up, modifiers),
                KeyCode.DownArrow => NavigationMoveEvent.GetPooled(NavigationMoveEvent.Direction.Down, modifiers),
                _ => null,
            };
            if (!down.isDefaultPrevented && target is TextField field && !field.isReadOnly && target.panel != null)
                EditText(field, key, c);
            if (nav != null && !down.isDefaultPrevented && target.panel != null)
            {
                target.SendEvent(nav);
                if (nav is NavigationMoveEvent move && !move.focusIgnored && !move.isDefaultPrevented
                    && (move.direction == NavigationMoveEvent.Direction.Next || move.direction == NavigationMoveEvent.Direction.Previous))
                {
                    var ring = new VisualElementFocusRing(target.panel.visualTree);
                    var next = ring.GetNextFocusable(target.focusController?.focusedElement, ring.GetFocusChangeDirection(target, move));
                    next?.Focus();
                }
            }
            if (target.panel != null) target.SendEvent(KeyUpEvent.GetPooled(c, key, modifiers));
            Settle(target);
            return null;
        }

        // What a key does to the text of a focused text field: a character is added, Backspace removes one.
        static void EditText(TextField field, KeyCode key, char c)
        {
            string text = field.value;
            if (key == KeyCode.Backspace && text.Length > 0) text = text.Substring(0, text.Length - 1);
            else if (c != '\0' && c != '\t' && (c != '\n' || field.multiline)
                && (field.maxLength < 0 || text.Length < field.maxLength)) text += c;
            if (text == field.value) return;
            field.SendEvent(InputEvent.GetPooled(field.value, text));
            field.value = text;
            field.SelectRange(text.Length, text.Length);
        }

        static char Character(KeyCode key, bool shift)
        {
            if (key >= KeyCode.A && key <= KeyCode.Z)
            {
                char c = (char)('a' + (key - KeyCode.A));
                return shift ? char.ToUpperInvariant(c) : c;
            }
            if (key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9) return (char)('0' + (key - KeyCode.Alpha0));
            return key switch
            {
                KeyCode.Space => ' ',
                KeyCode.Return or KeyCode.KeypadEnter => '\n',
                KeyCode.Tab => '\t',
                _ => '\0',
            };
        }

        // Lays the panel out again so the geometry events of the change are sent before the next command.
        static void Settle(VisualElement e)
        {
            if (e.panel is RuntimePanel panel) UIElementsRuntimeUtility.UpdatePanel(panel);
        }
    }
}
