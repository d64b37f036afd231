using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Parses <c>&lt;sprite="atlas" index=N&gt;</c> rich-text sprite tags into
/// pre-built segments and renders them as UI Toolkit elements.
/// </summary>
public static class UIToolkitSpriteTagFormatter
{
    // The atlas name is captured so it can be resolved to a sprite.
    static readonly Regex s_SpriteTagRegex = new Regex(
        "<sprite\\s*=\\s*\"?(?<atlas>[A-Za-z0-9_]+)\"?\\s+index\\s*=\\s*\"?(?<index>\\d+)\"?\\s*>",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// One piece of parsed output. Text pieces have a null Icon, a null AtlasName and Index -1.
    /// Icon pieces have null Text.
    /// </summary>
    public readonly struct Segment
    {
        public readonly bool IsIcon;
        public readonly string Text;     // valid when IsIcon == false
        public readonly Sprite Icon;     // valid when IsIcon == true; may be null
        public readonly string AtlasName;
        public readonly int Index;

        public Segment(string text)
        {
            IsIcon = false;
            Text = text;
            Icon = null;
            AtlasName = null;
            Index = -1;
        }

        public Segment(string atlasName, int index, Sprite icon)
        {
            IsIcon = true;
            Text = null;
            Icon = icon;
            AtlasName = atlasName;
            Index = index;
        }
    }

    /// <summary>
    /// Splits <paramref name="input"/> on sprite tags. Tags get IsIcon=true with a
    /// Sprite (null when the atlas/index pair is unknown); everything else is plain text.
    /// </summary>
    public static IReadOnlyList<Segment> Parse(string input)
    {
        // Null or empty input yields an empty list, so RenderInto leaves the target with no
        // children.
        var result = new List<Segment>();
        if (string.IsNullOrEmpty(input))
            return result;

        // The cursor is the end of the last consumed tag. Only a non-empty gap becomes a text
        // segment, so back-to-back tags add no empty text pieces.
        int cursor = 0;
        foreach (Match match in s_SpriteTagRegex.Matches(input))
        {
            if (match.Index > cursor)
                result.Add(new Segment(input.Substring(cursor, match.Index - cursor)));

            string atlas = match.Groups["atlas"].Value;
            // The pattern's \d accepts any number of digits and non-ASCII digits. Parsing can
            // still fail on those or on values above int.MaxValue.
            if (int.TryParse(match.Groups["index"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int index))
            {
                // null is a legal Sprite value here — it just means the atlas
                // key is not known to this build.
                Sprite sprite = ResolveSprite(atlas, index);
                result.Add(new Segment(atlas, index, sprite));
            }
            else
            {
                // Matched the tag shape but the index is not a valid integer;
                // preserve the original text rather than dropping it.
                result.Add(new Segment(match.Value));
            }

            // Skips past the whole tag so its characters are never emitted as text.
            cursor = match.Index + match.Length;
        }

        // Adds the trailing text. With no tags at all, the whole input becomes one text segment.
        if (cursor < input.Length)
            result.Add(new Segment(input.Substring(cursor)));

        return result;
    }

    static Sprite ResolveSprite(string atlasName, int index)
    {
        if (list_of_resourcesDB.instance == null)
        {
            // Only the first lookup without a database is logged. The flag is never cleared, so
            // later misses return null silently.
            if (!s_WarnedNullDb)
            {
                s_WarnedNullDb = true;
                Debug.LogWarning("[WARNING][NoScene][UIToolkitSpriteTagFormatter][ResolveSprite] list_of_resourcesDB.instance is null");
            }
            return null;
        }

        // A known pair whose lookup returns null also falls through to the unknown path and is
        // logged.
        return ResolveKnownSprite(atlasName, index) ?? ResolveUnknownSprite(atlasName, index);
    }

    static Sprite ResolveKnownSprite(string atlasName, int index)
    {
        // Compared lowercased to match the regex's IgnoreCase, so "UI_Icons" resolves the same
        // way.
        if (atlasName.ToLowerInvariant() == "ui_icons")
        {
            if (index == 0)
                return list_of_resourcesDB.instance.getSpriteFromAllAtlas(GOLD_SPRITE);
            if (index == 1)
                return list_of_resourcesDB.instance.getItemIcon(7701);
        }
        return null;
    }

    static Sprite ResolveUnknownSprite(string atlasName, int index)
    {
        // Keyed on the lowercased atlas, so differently cased tags share one warning. Each pair is
        // logged once.
        var warningKey = (atlasName.ToLowerInvariant(), index);
        if (!s_WarnedUnknown.Contains(warningKey))
        {
            s_WarnedUnknown.Add(warningKey);
            Debug.LogWarning($"[WARNING][NoScene][UIToolkitSpriteTagFormatter][ResolveSprite] unknown_atlas_pair atlas={atlasName} index={index}");
        }
        return null;
    }

    const string GOLD_SPRITE = "quest_gold_reward_icon";

    static bool s_WarnedNullDb;
    static readonly HashSet<(string atlas, int index)> s_WarnedUnknown = new HashSet<(string, int)>();

    /// <summary>
    /// Clears <paramref name="target"/> and appends one child per segment: a rich-text
    /// label for text, an image element for a resolved icon, and a "[?]" label for an
    /// unresolved one.
    /// </summary>
    public static void RenderInto(VisualElement target, string input, string textClass = null, string iconClass = null)
    {
        if (target == null)
            return;

        // Existing children are removed, so repeated calls replace the content rather than
        // appending to it.
        target.Clear();
        target.style.flexDirection = FlexDirection.Row;
        // Wrapping lets long text and icons flow onto further lines instead of overflowing one
        // row.
        target.style.flexWrap = Wrap.Wrap;
        target.style.alignItems = Align.Center;

        foreach (var seg in Parse(input))
            AppendSegment(target, seg, textClass, iconClass);
    }

    static void AppendSegment(VisualElement parent, Segment seg, string textClass, string iconClass)
    {
        if (!seg.IsIcon)
        {
            var label = new Label(seg.Text);
            label.enableRichText = true;
            label.pickingMode = PickingMode.Ignore;
            if (textClass != null) label.AddToClassList(textClass);
            parent.Add(label);
            return;
        }

        if (seg.Icon != null)
        {
            var icon = new VisualElement();
            icon.pickingMode = PickingMode.Ignore;
            icon.style.backgroundImage = new StyleBackground(seg.Icon);
            if (iconClass != null) icon.AddToClassList(iconClass);
            parent.Add(icon);
            return;
        }

        // Unresolved icon: render a "[?]" text marker.
        var placeholder = new Label("[?]");
        placeholder.pickingMode = PickingMode.Ignore;
        placeholder.enableRichText = false;
        // The placeholder takes the text class so it sizes and colours like the surrounding text.
        if (textClass != null) placeholder.AddToClassList(textClass);
        parent.Add(placeholder);
    }

    /// <summary>Strips sprite tags, leaving the plain text.</summary>
    public static string StripSpriteTags(string input)
    {
        if (string.IsNullOrEmpty(input))
            return input;
        // Unlike Parse, this removes every tag-shaped match, including ones whose index would not
        // parse.
        return s_SpriteTagRegex.Replace(input, string.Empty);
    }
}
