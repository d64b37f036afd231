// Part of the UI Toolkit stand-in (UnityEngine.UIElements): a plain flex layout. Each element gets a
// rectangle from its style (sizes in px or %, margins, padding, borders, absolute offsets, flex direction,
// grow, alignment) and its content (children, or text measured by a fixed glyph size); elements whose
// rectangle changed get a GeometryChangedEvent.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// UI Toolkit lays elements out with flexShrink, flexBasis and flexWrap, but this pass ignores
    /// all three, so children that overflow their parent are neither shrunk nor wrapped onto a new
    /// line.
    /// </summary>
    internal static class LayoutEngine
    {
        // Lays a panel out and sends the geometry events; true when any rectangle changed.
        public static bool Run(RuntimePanel panel)
        {
            var changed = new List<(VisualElement e, Rect old)>();
            var size = panel.Size();
            Place(panel.visualTree, new Rect(0, 0, size.x, size.y), changed);
            foreach (var (e, old) in changed)
                if (e.panel == panel)
                    e.SendEvent(GeometryChangedEvent.GetPooled(old, e.layout));
            return changed.Count > 0;
        }

        static bool Same(float a, float b) => a == b || (float.IsNaN(a) && float.IsNaN(b));

        static void Set(VisualElement e, Rect r, List<(VisualElement, Rect)> changed)
        {
            var old = e.layout;
            if (Same(old.x, r.x) && Same(old.y, r.y) && Same(old.width, r.width) && Same(old.height, r.height)) return;
            e.layout = r;
            e.repaintPending = true;
            changed.Add((e, old));
        }

        static void Hide(VisualElement e, List<(VisualElement, Rect)> changed)
        {
            Set(e, new Rect(0, 0, 0, 0), changed);
            foreach (var c in e.hierarchy.Children()) Hide(c, changed);
        }

        // A length in px or % of a base; NaN when not set (auto, none, null).
        static float Len(StyleLength v, float percentOf)
        {
            if (v.keyword != StyleKeyword.Undefined) return float.NaN;
            return v.value.unit == LengthUnit.Percent ? percentOf * v.value.value / 100f : v.value.value;
        }

        static float Zero(float v) => float.IsNaN(v) ? 0 : v;

        // A negative bound counts as unset, as in UI Toolkit.
        static float Clamp(float v, StyleLength min, StyleLength max, float percentOf)
        {
            float hi = Len(max, percentOf), lo = Len(min, percentOf);
            if (hi >= 0) v = Math.Min(v, hi);
            if (lo >= 0) v = Math.Max(v, lo);
            return Math.Max(0, v);
        }

        static void Place(VisualElement e, Rect r, List<(VisualElement, Rect)> changed)
        {
            Set(e, r, changed);
            var s = e.computedStyle;
            var rs = e.resolvedStyle;
            float bl = Zero(rs.borderLeftWidth), br = Zero(rs.borderRightWidth), bt = Zero(rs.borderTopWidth), bb = Zero(rs.borderBottomWidth);
            float pl = Zero(Len(s.paddingLeft, r.width)) + bl, pr = Zero(Len(s.paddingRight, r.width)) + br;
            float pt = Zero(Len(s.paddingTop, r.width)) + bt, pb = Zero(Len(s.paddingBottom, r.width)) + bb;
            float cw = Math.Max(0, r.width - pl - pr), ch = Math.Max(0, r.height - pt - pb);
            var dir = rs.flexDirection;
            bool row = dir == FlexDirection.Row || dir == FlexDirection.RowReverse;
            var align = rs.alignItems;

            var flow = new List<(VisualElement c, float w, float h, float ml, float mr, float mt, float mb)>();
            foreach (var c in e.hierarchy.Children())
            {
                var cs = c.computedStyle;
                if (c.resolvedStyle.display == DisplayStyle.None) { Hide(c, changed); continue; }
                float ml = Zero(Len(cs.marginLeft, cw)), mr = Zero(Len(cs.marginRight, cw));
                float mt = Zero(Len(cs.marginTop, cw)), mb = Zero(Len(cs.marginBottom, cw));
                if (c.resolvedStyle.position == Position.Absolute)
                {
                    PlaceAbsolute(c, cs, r, new Rect(pl, pt, cw, ch), bl, br, bt, bb, row, rs.justifyContent, align, changed);
                    continue;
                }
                float w = Len(cs.width, cw), h = Len(cs.height, ch);
                var self = c.resolvedStyle.alignSelf;
                bool stretch = (self == Align.Auto ? align : self) == Align.Stretch;
                if (float.IsNaN(w)) w = !row && stretch ? cw - ml - mr : Measure(c, true, cw - ml - mr);
                if (float.IsNaN(h)) h = row && stretch ? ch - mt - mb : Measure(c, false, row ? ch : w);
                w = Clamp(w, cs.minWidth, cs.maxWidth, cw);
                h = Clamp(h, cs.minHeight, cs.maxHeight, ch);
                flow.Add((c, w, h, ml, mr, mt, mb));
            }

            // Free space on the main axis goes to the growing children, then to the justification.
            float used = flow.Sum(f => row ? f.w + f.ml + f.mr : f.h + f.mt + f.mb);
            float free = (row ? cw : ch) - used;
            float grow = flow.Sum(f => Math.Max(0, Zero(f.c.resolvedStyle.flexGrow)));
            if (free > 0 && grow > 0)
            {
                for (int i = 0; i < flow.Count; i++)
                {
                    var f = flow[i];
                    float add = free * Math.Max(0, Zero(f.c.resolvedStyle.flexGrow)) / grow;
                    if (row) f.w += add; else f.h += add;
                    flow[i] = f;
                }
                free = 0;
            }
            var justify = rs.justifyContent;
            // Any justification other than Center, FlexEnd and SpaceBetween packs the children at
            // the start with no gap here, whereas UI Toolkit's SpaceAround spreads the free space
            // around each child.
            float pos = justify == Justify.Center ? free / 2 : justify == Justify.FlexEnd ? free : 0;
            float gap = justify == Justify.SpaceBetween && flow.Count > 1 ? Math.Max(0, free) / (flow.Count - 1) : 0;
            if (dir == FlexDirection.RowReverse || dir == FlexDirection.ColumnReverse) flow.Reverse();

            foreach (var f in flow)
            {
                var self = f.c.resolvedStyle.alignSelf;
                var a = self == Align.Auto ? align : self;
                float x, y;
                if (row)
                {
                    x = pl + pos + f.ml;
                    float room = ch - f.h - f.mt - f.mb;
                    y = pt + f.mt + (a == Align.Center ? room / 2 : a == Align.FlexEnd ? room : 0);
                    pos += f.ml + f.w + f.mr + gap;
                }
                else
                {
                    y = pt + pos + f.mt;
                    float room = cw - f.w - f.ml - f.mr;
                    x = pl + f.ml + (a == Align.Center ? room / 2 : a == Align.FlexEnd ? room : 0);
                    pos += f.mt + f.h + f.mb + gap;
                }
                Place(f.c, new Rect(x, y, f.w, f.h), changed);
            }
        }

        // An absolute element: its offsets count from the parent's border edges, left and right (top and bottom)
        // together give its width (height) when it has none, else it takes its content's size. An axis without
        // offsets places it in the parent's content box by the parent's justification (main axis) or alignment.
        static void PlaceAbsolute(VisualElement c, IStyle cs, Rect r, Rect box, float bl, float br, float bt, float bb,
            bool row, Justify justify, Align align, List<(VisualElement, Rect)> changed)
        {
            float pw = r.width, ph = r.height;
            float left = Len(cs.left, pw), right = Len(cs.right, pw), top = Len(cs.top, ph), bottom = Len(cs.bottom, ph);
            float ml = Zero(Len(cs.marginLeft, pw)), mr = Zero(Len(cs.marginRight, pw));
            float mt = Zero(Len(cs.marginTop, pw)), mb = Zero(Len(cs.marginBottom, pw));
            float w = Len(cs.width, pw), h = Len(cs.height, ph);
            if (float.IsNaN(w)) w = !float.IsNaN(left) && !float.IsNaN(right) ? pw - bl - br - left - right - ml - mr : Measure(c, true, pw);
            w = Clamp(w, cs.minWidth, cs.maxWidth, pw);
            if (float.IsNaN(h)) h = !float.IsNaN(top) && !float.IsNaN(bottom) ? ph - bt - bb - top - bottom - mt - mb : Measure(c, false, w);
            h = Clamp(h, cs.minHeight, cs.maxHeight, ph);
            var self = c.resolvedStyle.alignSelf;
            var a = self == Align.Auto ? align : self;
            float End(bool main) => main ? (justify == Justify.Center ? .5f : justify == Justify.FlexEnd ? 1 : 0)
                : a == Align.Center ? .5f : a == Align.FlexEnd ? 1 : 0;
            float x = !float.IsNaN(left) ? bl + left + ml : !float.IsNaN(right) ? pw - br - right - mr - w
                : box.x + ml + (box.width - w - ml - mr) * End(row);
            float y = !float.IsNaN(top) ? bt + top + mt : !float.IsNaN(bottom) ? ph - bb - bottom - mb - h
                : box.y + mt + (box.height - h - mt - mb) * End(!row);
            Place(c, new Rect(x, y, w, h), changed);
        }

        // The size an element wants on one axis from its content (width: the widest line or child sum;
        // height: the lines of text at the available width, or the children stacked).
        internal static float Measure(VisualElement e, bool width, float available)
        {
            var s = e.computedStyle;
            var rs = e.resolvedStyle;
            float own = width ? Len(s.width, available) : Len(s.height, available);
            if (!float.IsNaN(own)) return own;
            float pad = width
                ? Zero(Len(s.paddingLeft, available)) + Zero(Len(s.paddingRight, available)) + Zero(rs.borderLeftWidth) + Zero(rs.borderRightWidth)
                : Zero(Len(s.paddingTop, available)) + Zero(Len(s.paddingBottom, available)) + Zero(rs.borderTopWidth) + Zero(rs.borderBottomWidth);
            float content = 0;
            if (e is TextElement t && !string.IsNullOrEmpty(t.text))
            {
                var size = t.MeasureTextSize(t.text, width ? 0 : available - pad, width ? VisualElement.MeasureMode.Undefined : VisualElement.MeasureMode.AtMost,
                    0, VisualElement.MeasureMode.Undefined);
                content = width ? size.x : size.y;
            }
            var dir = rs.flexDirection;
            bool row = dir == FlexDirection.Row || dir == FlexDirection.RowReverse;
            float sum = 0, max = 0;
            foreach (var c in e.hierarchy.Children())
            {
                var cs = c.computedStyle;
                if (c.resolvedStyle.display == DisplayStyle.None || c.resolvedStyle.position == Position.Absolute) continue;
                float m = width
                    ? Zero(Len(cs.marginLeft, available)) + Zero(Len(cs.marginRight, available))
                    : Zero(Len(cs.marginTop, available)) + Zero(Len(cs.marginBottom, available));
                float v = Clamp(Measure(c, width, available - pad), width ? cs.minWidth : cs.minHeight, width ? cs.maxWidth : cs.maxHeight, available) + m;
                sum += v;
                max = Math.Max(max, v);
            }
            content = Math.Max(content, row == width ? sum : max);
            return content + pad;
        }
    }
}
