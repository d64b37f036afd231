using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The backdrop for UI Toolkit rich-text item links.
///
/// The backdrop is painted by a <b>second label behind the text</b>,
/// inserted as the chat label's previous sibling. It shows the same line
/// with every glyph made transparent and each item link's name wrapped in
/// <c>&lt;mark=#04111CE0&gt;</c>, so only the marks are visible.
///
/// When the chat label wraps, link names too long to fit on a line are
/// shortened with an ellipsis in both labels so the marks stay aligned.
/// </summary>
public static class ItemLinkChips
{
    /// <summary>USS class for the backdrop label.</summary>
    public const string CLASS = "chat-link-chips";

    const string ELLIPSIS = "…"; // U+2026
    // Makes the backdrop's own text invisible so only its marks show.
    const string CLEAR = "<alpha=#00>";
    /// <summary>
    /// Full alpha is restored only to open the mark. CLEAR then hides the name's glyphs again, so
    /// the mark shows while the text inside it stays transparent.
    /// </summary>
    const string OPEN = "<alpha=#FF><mark=#04111CE0>" + CLEAR;

    /// <summary>
    /// A noparse block matches whole before any tag inside it, and Backdrop keeps it, so its tags
    /// stay literal text. Colour and alpha tags are removed because one left in would override
    /// CLEAR and show glyphs.
    /// </summary>
    static readonly Regex Colour = new Regex(@"<noparse>.*?</noparse>|</?color[^<>]*>|</?alpha[^<>]*>", RegexOptions.Singleline | RegexOptions.CultureInvariant);
    /// <summary>
    /// The code must be exactly eight ASCII letters or digits. The lazy name stops at the first
    /// closing link tag, and Singleline lets a name span line breaks.
    /// </summary>
    static readonly Regex ItemLink = new Regex("<link=\"itemref@(?<code>[A-Za-z0-9]{8})\">(?<text>.*?)</link>", RegexOptions.Singleline | RegexOptions.CultureInvariant);

    sealed class ChipState
    {
        public Label Chips;
        public string Source;

        /// <summary>Source the fitted text was computed for; null when it must be redone.</summary>
        public string FittedSource;

        /// <summary>Measure and backdrop last computed for Source. The widths
        /// start at -1 to mean "not computed yet".</summary>
        public float FittedWidth = -1f;
        public float FittedFontSize = -1f;
        public string FittedText;
        public string LastBackdrop;
    }

    /// <summary>Per-label state, released together with the label.</summary>
    static readonly ConditionalWeakTable<Label, ChipState> States = new ConditionalWeakTable<Label, ChipState>();

    /// <summary>
    /// Build a chat line's backdrop. Colour and alpha tags are stripped
    /// (noparse blocks are kept), the whole line is made transparent and
    /// each item link's name is drawn on a mark.
    /// </summary>
    public static string Backdrop(string shown)
    {
        string kept = Colour.Replace(shown ?? string.Empty, m => m.Value.StartsWith("<noparse>", System.StringComparison.Ordinal) ? m.Value : string.Empty);
        // For example, `<link="itemref@AB12cd34">Sword</link>` becomes OPEN + "Sword</mark>". The
        // link tags themselves are dropped from the backdrop.
        return CLEAR + ItemLink.Replace(kept, link => OPEN + link.Groups["text"].Value + "</mark>");
    }

    /// <summary>
    /// Install the backdrop beneath a chat label, or hide it once the label
    /// carries no link.
    /// </summary>
    public static void Sync(Label label)
    {
        VisualElement host = label?.parent;
        if (host == null) return;

        // The backdrop sits as the label's previous sibling so it is drawn
        // before the text. A previous pass may already have inserted it.
        int textIndex = host.IndexOf(label);
        Label holder = textIndex > 0 ? host[textIndex - 1] as Label : null;
        // A previous sibling is reused only when it carries CLASS. Any other element there is left
        // alone and a new backdrop is inserted before the label.
        if (holder != null && !holder.ClassListContains(CLASS)) holder = null;

        string source = label.text ?? string.Empty;
        if (source.IndexOf("<link=\"itemref@", System.StringComparison.Ordinal) < 0)
        {
            if (holder != null) holder.style.display = DisplayStyle.None;
            // Clearing the fit makes text that later carries links measure again instead of
            // reusing a fit made for old text.
            ItemLinkChips.ChipState released;
            if (States.TryGetValue(label, out released))
            {
                released.Source = source;
                released.FittedSource = null;
                released.FittedText = null;
            }
            return;
        }

        ChipState state = States.GetOrCreateValue(label);

        if (holder == null)
        {
            // Ignoring picking leaves pointer events to the text above. Rich text must be on for
            // the alpha and mark tags to apply, and the emoji setting is copied so glyph widths
            // match.
            holder = new Label
            {
                enableRichText = true,
                emojiFallbackSupport = label.emojiFallbackSupport,
                pickingMode = PickingMode.Ignore
            };
            holder.AddToClassList(CLASS);
            holder.style.position = Position.Absolute;
            // Clip the backdrop to its own box.
            holder.style.overflow = Overflow.Hidden;
            // Inserting at the label's own index pushes the label up by one, leaving the backdrop
            // directly before it.
            host.Insert(textIndex, holder);
            state.Chips = holder;

            // Re-place the backdrop whenever the label's layout changes.
            label.RegisterCallback<GeometryChangedEvent>(_ => Place(label, state));
        }
        else
        {
            state.Chips = holder;
        }

        if (!string.Equals(state.Source, source, System.StringComparison.Ordinal)
            && !string.Equals(state.FittedText, source, System.StringComparison.Ordinal))
        {
            state.Source = source;
            // A different line needs a new measure; an identical line keeps
            // the previous one and skips MeasureTextSize entirely.
            state.FittedSource = null;
            state.FittedText = null;
        }

        holder.style.display = DisplayStyle.Flex;
        Place(label, state);
    }

    static void Place(Label label, ChipState state)
    {
        Label chips = state.Chips;
        // Offsets are copied from the label, so they hold only while both share a parent.
        if (chips == null || chips.parent != label.parent) return;

        string source = state.Source ?? string.Empty;
        if (source.IndexOf("<link=\"itemref@", System.StringComparison.Ordinal) < 0) return;

        // Before the first layout pass there is nothing to align with yet.
        Rect layout = label.layout;
        if (float.IsNaN(layout.width) || layout.width <= 0f)
        {
            // The backdrop text is still written, so it is ready when the GeometryChanged callback
            // places it after layout.
            SetBackdrop(chips, state, source);
            return;
        }

        IResolvedStyle resolved = label.resolvedStyle;
        IResolvedStyle parentResolved = label.parent.resolvedStyle;
        // Absolute children are offset from the parent's padding edge, so
        // step in by the parent's border.
        chips.style.left = layout.x - parentResolved.borderLeftWidth;
        chips.style.top = layout.y - parentResolved.borderTopWidth;
        chips.style.width = layout.width;
        chips.style.height = layout.height;

        chips.style.paddingLeft = resolved.paddingLeft;
        chips.style.paddingRight = resolved.paddingRight;
        chips.style.paddingTop = resolved.paddingTop;
        chips.style.paddingBottom = resolved.paddingBottom;

        // Only what shapes a line; colour is not copied.
        chips.style.fontSize = resolved.fontSize;
        chips.style.unityFontDefinition = resolved.unityFontDefinition;
        chips.style.unityFont = resolved.unityFont;
        chips.style.unityFontStyleAndWeight = resolved.unityFontStyleAndWeight;
        chips.style.unityTextAlign = resolved.unityTextAlign;
        chips.style.letterSpacing = resolved.letterSpacing;
        chips.style.wordSpacing = resolved.wordSpacing;
        chips.style.whiteSpace = resolved.whiteSpace;
        // Copying white-space and text overflow makes both labels wrap and truncate at the same
        // points.
        chips.style.textOverflow = resolved.textOverflow;

        // When the label wraps, shorten any link too wide for a line of its own.
        string placed = source;
        // Only normal white-space wraps. MeasureTextSize also needs a positive font size and an
        // attached panel.
        if (resolved.whiteSpace == WhiteSpace.Normal && resolved.fontSize > 0f && label.panel != null)
        {
            float available = label.contentRect.width;
            // This is the fallback while the content rect is not ready: a layout width of 300 with
            // padding 8 and 8 gives 284.
            if (float.IsNaN(available) || available <= 0f) available = layout.width - resolved.paddingLeft - resolved.paddingRight;
            if (available > 0f)
            {
                // Re-fit when the text changes, when the width moves by half a pixel or more, or
                // when the font size moves by 0.01 or more. Smaller jitter reuses the cached text.
                if (state.FittedSource != source || Mathf.Abs(state.FittedWidth - available) >= 0.5f || Mathf.Abs(state.FittedFontSize - resolved.fontSize) >= 0.01f)
                {
                    state.FittedText = FitOversizedLinks(label, source, available);
                    state.FittedSource = source;
                    state.FittedWidth = available;
                    state.FittedFontSize = resolved.fontSize;
                }

                placed = state.FittedText ?? source;
            }
        }

        // The shortened names go into the chat label too, so both labels lay out the same
        // characters. Writing only on change avoids a needless relayout.
        if (!string.Equals(label.text, placed, System.StringComparison.Ordinal)) label.text = placed;
        SetBackdrop(chips, state, placed);
    }

    /// <summary>
    /// Write the backdrop for the shown text, touching the label only when it changed.
    /// </summary>
    static void SetBackdrop(Label chips, ChipState state, string display)
    {
        string backdrop = ItemLinkChips.Backdrop(display);
        // Checking chips.text as well rewrites a backdrop whose text was changed elsewhere.
        if (!string.Equals(state.LastBackdrop, backdrop, System.StringComparison.Ordinal)
            || !string.Equals(chips.text, backdrop, System.StringComparison.Ordinal))
        {
            state.LastBackdrop = backdrop;
            chips.text = backdrop;
        }
    }

    static float MeasureWidth(Label label, string fragment) =>
        label.MeasureTextSize(fragment, 0f, VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined).x;

    static string FitOversizedLinks(Label label, string source, float maxWidth)
    {
        // A link no wider than the block is left exactly as it is.
        if (string.IsNullOrEmpty(source) || maxWidth <= 0f) return source;
        // This leaves one pixel of slack under the available width, never going below 1. For
        // example, 284 gives 283.
        float limit = Mathf.Max(1f, maxWidth - 1f);
        int cursor = 0;
        System.Text.StringBuilder builder = null;
        foreach (Match match in ItemLink.Matches(source))
        {
            string fragment = match.Value;
            float width = MeasureWidth(label, fragment);
            if (float.IsNaN(width) || width <= 0f || width <= limit) continue;
            string clipped = ClipSingleLink(label, match.Groups["code"].Value, match.Groups["text"].Value, limit);
            if (string.Equals(clipped, fragment, System.StringComparison.Ordinal)) continue;
            // The builder is made only once a link actually changes. Otherwise the same source
            // string is returned.
            if (builder == null) builder = new System.Text.StringBuilder(source.Length);
            builder.Append(source, cursor, match.Index - cursor);
            builder.Append(clipped);
            cursor = match.Index + match.Length;
        }

        if (builder == null) return source;
        builder.Append(source, cursor, source.Length - cursor);
        return builder.ToString();
    }

    /// <summary>
    /// Shorten one link's NAME to the longest cut point whose link still fits,
    /// found by binary search over that name's cut points. Tags still open at
    /// the cut are closed after the ellipsis so they cannot escape
    /// <c>&lt;link&gt;</c>.
    /// </summary>
    static string ClipSingleLink(Label label, string code, string inner, float limit)
    {
        List<string> openTags = new List<string>();
        // Indices that complete a display element; a cut at one of these never
        // splits a surrogate pair or a sprite tag.
        List<(int End, string Closers)> steps = new List<(int End, string Closers)>(inner.Length);

        int i = 0;
        while (i < inner.Length)
        {
            if (inner[i] == '<')
            {
                int gt = inner.IndexOf('>', i + 1);
                // A '<' with no later '>' falls through and counts as an ordinary character.
                if (gt > i)
                {
                    string tag = inner.Substring(i + 1, gt - i - 1);
                    // A sprite is one display element, so the whole tag forms a single cut point.
                    if (tag.StartsWith("sprite", System.StringComparison.OrdinalIgnoreCase))
                    {
                        i = gt + 1;
                        steps.Add((i, CloseTags(openTags)));
                        continue;
                    }

                    if (tag.StartsWith("/", System.StringComparison.Ordinal))
                    {
                        string openTag = "<" + tag + ">";
                        // Removes the most recently opened matching tag, ignoring case. A closer
                        // with no opener changes nothing.
                        for (int j = openTags.Count - 1; j >= 0; j--)
                        {
                            if (string.Equals(openTags[j], openTag, System.StringComparison.OrdinalIgnoreCase))
                            {
                                openTags.RemoveAt(j);
                                break;
                            }
                        }
                    }
                    else if (!tag.EndsWith("/", System.StringComparison.Ordinal))
                    {
                        // The tag name ends at '=' or a space, so "size=120%" records "</size>".
                        int name = tag.IndexOfAny(new[] { '=', ' ' });
                        string tagName = name > 0 ? tag.Substring(0, name) : tag;
                        // <space> is not tracked as an open tag.
                        if (!string.Equals(tagName, "space", System.StringComparison.OrdinalIgnoreCase))
                        {
                            openTags.Add("</" + tagName + ">");
                        }
                    }

                    i = gt + 1;
                    continue;
                }
            }

            // A surrogate pair advances two chars so no cut splits it. A lone surrogate counts as
            // one char.
            int next = char.IsHighSurrogate(inner[i]) && i + 1 < inner.Length && char.IsLowSurrogate(inner[i + 1]) ? i + 2 : i + 1;
            char c = inner[i];
            i = next;

            // A cut never ends on a space or a no-break space.
            switch (c)
            {
                case ' ':
                case '\u00A0':
                    break;
                default:
                    steps.Add((i, CloseTags(openTags)));
                    break;
            }
        }

        // With fewer than two cut points nothing is shorter than the full name, so the link is
        // returned unchanged.
        if (steps.Count < 2) return "<link=\"itemref@" + code + "\">" + inner + "</link>";

        string prefix = "<link=\"itemref@" + code + "\">";
        string Candidate(int stepIndex)
        {
            (int End, string Closers) step = steps[stepIndex];
            // Closers come after the ellipsis and before the closing link tag, which keeps them
            // inside the link.
            return prefix + inner.Substring(0, step.End) + ELLIPSIS + step.Closers + "</link>";
        }

        // Search every cut short of the full name for the longest one that
        // fits; if none fits, the shortest is used.
        int low = 0, high = steps.Count - 2, best = -1;
        while (low <= high)
        {
            int mid = (low + high) / 2;
            float width = MeasureWidth(label, Candidate(mid));
            // The search assumes width grows with the cut. A NaN width counts as too wide.
            if (!float.IsNaN(width) && width <= limit) { best = mid; low = mid + 1; }
            else high = mid - 1;
        }

        // With no fitting cut the shortest is returned, and it can still be wider than the limit.
        return Candidate(best < 0 ? 0 : best);
    }

    static string CloseTags(List<string> openTags)
    {
        if (openTags.Count == 0) return string.Empty;

        System.Text.StringBuilder builder = new System.Text.StringBuilder(openTags.Count * 8);
        // Reverse order closes the innermost tag first. With b then i open, this gives "</i></b>".
        for (int i = openTags.Count - 1; i >= 0; i--) builder.Append(openTags[i]);
        return builder.ToString();
    }
}
