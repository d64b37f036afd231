/*
 * Builds the player-stats screen's UI Toolkit elements: plain, framed and localized labels and
 * buttons, icons and text measurements. Frame and Close switch a button between the framed look
 * and the close look. Framed elements pick a frame sprite again each time their custom styles
 * resolve. Localized text is bound to a LocalizedVisualTree scope and bound again on every attach
 * to a panel, with the binding held in a weak table keyed by the element. Text sizes are kept in
 * one static cache shared by all callers, and an entry is stored only when font, size and panel
 * scale are known.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

public static class PlayerStatsV3UI
{
    /// <summary>
    /// Counts calls that reached MeasureTextSize, i.e. cache misses, including ones whose result
    /// was not cached because the key was unresolved.
    /// </summary>
    internal static int TextMeasures;

    public static string Localize(string key, string fallback)
    {
        return ArmoryLocalizationHelper.LocalizeWithFallback(key, fallback);
    }

    /// <summary>
    /// Returns a cached size when an equal key exists. Otherwise it measures, counts the miss and
    /// stores the size only if the key is resolved. At 2048 entries the whole cache is emptied
    /// rather than trimmed, so memory stays bounded at the cost of re-measuring.
    /// </summary>
    public static Vector2 Measure(TextElement element, string text, float width = 0f, VisualElement.MeasureMode mode = VisualElement.MeasureMode.Undefined)
    {
        var key = new MeasureKey(element, text, width, mode);
        Vector2 measured;
        if (measures.TryGetValue(key, out measured)) return measured;
        measured = element.MeasureTextSize(text, width, mode, 0f, VisualElement.MeasureMode.Undefined);
        TextMeasures++;
        if (key.IsResolved)
        {
            if (measures.Count >= 2048) measures.Clear();
            measures[key] = measured;
        }
        return measured;
    }

    public static VisualElement Element(string name, string classes)
    {
        var element = new VisualElement { name = name };
        // Splits on single spaces, so "a b" adds two classes.
        foreach (var cls in classes.Split(' ')) element.AddToClassList(cls);
        return element;
    }

    public static Label Label(string text, string cls = "")
    {
        // Ignoring picking lets pointer events pass through the label to whatever lies under it.
        var label = new Label(text) { pickingMode = PickingMode.Ignore };
        if (cls.Length > 0) label.AddToClassList(cls);
        return label;
    }

    public static Button Button(string text, string name, Action action)
    {
        var button = new Button(action) { text = text, name = name };
        button.AddToClassList("v3-button");
        // A "×" caption turns the button into a close button. Any other text gets the gold button
        // frame, because asset "button" sets v3-gold-frame.
        if (text == "×") Close(button); else Frame(button, "button");
        return button;
    }

    public static Label LocalizedLabel(Assets.SimpleLocalization.LocalizedVisualTree scope, Func<string> resolve, string cls = "")
    {
        // The resolver runs once here for the initial text, then again through the binding
        // whenever the scope applies it.
        var label = Label(resolve(), cls);
        Bind(scope, label, resolve);
        return label;
    }

    public static Button LocalizedButton(Assets.SimpleLocalization.LocalizedVisualTree scope, Func<string> resolve, string name, Action action)
    {
        var button = Button(resolve(), name, action);
        Bind(scope, button, resolve);
        return button;
    }

    /// <summary>
    /// Does nothing when scope or label is null. The first call for a label creates a TextBinding
    /// and registers one attach callback. Later calls only overwrite Scope and Resolve in that
    /// binding, so the single callback always uses the newest pair and callbacks never pile up on a
    /// label.
    /// </summary>
    public static void Bind(Assets.SimpleLocalization.LocalizedVisualTree scope, TextElement label, Func<string> resolve)
    {
        if (scope == null || label == null) return;
        TextBinding retained;
        if (!Bindings.TryGetValue(label, out retained))
        {
            retained = new TextBinding();
            Bindings.Add(label, retained);
            // The lambda reads retained's fields at event time, not the values captured at
            // registration.
            label.RegisterCallback<AttachToPanelEvent>(_ => retained.Scope.Bind(label, retained.Resolve));
        }
        retained.Scope = scope;
        retained.Resolve = resolve;
        scope.Bind(label, resolve);
    }

    /// <summary>
    /// Close-styled buttons are sent to Close, and ll-btn buttons have every frame class and inline
    /// background removed. Every other element is framed, with the gold variant only when asset is
    /// "button".
    /// </summary>
    public static void Frame(VisualElement element, string asset = "panel")
    {
        if (element is Button frameButton && frameButton.ClassListContains("v3-close"))
        {
            Close(frameButton);
            return;
        }
        if (element is Button row && row.ClassListContains("ll-btn"))
        {
            row.RemoveFromClassList("v3-framed");
            row.RemoveFromClassList("v3-frame");
            row.RemoveFromClassList("v3-gold-frame");
            row.style.backgroundImage = StyleKeyword.Null;
            row.style.backgroundColor = StyleKeyword.Null;
            return;
        }
        // v3-framed marks an element that already has the style-resolved callback, so calling
        // Frame twice registers it only once.
        var firstAttach = !element.ClassListContains("v3-framed");
        element.AddToClassList("v3-framed");
        element.AddToClassList("v3-frame");
        element.EnableInClassList("v3-gold-frame", asset == "button");
        // A clear inline colour keeps a solid background from covering the frame sprite. On PC,
        // RefreshFrame replaces it with Null.
        element.style.backgroundColor = Color.clear;
        if (firstAttach) element.RegisterCallback<CustomStyleResolvedEvent>(_ => RefreshFrame(element));
        RefreshFrame(element);
    }

    /// <summary>
    /// Runs on every CustomStyleResolvedEvent and once from Frame. The early return covers elements
    /// whose v3-framed class was later removed, for example by Close, since the callback stays
    /// registered.
    /// </summary>
    private static void RefreshFrame(VisualElement element)
    {
        if (!element.ClassListContains("v3-framed")) return;
        // Under a ps-pc ancestor no sprite is used: the image is forced to none and the colour
        // goes back to the style sheet.
        if (IsPc(element))
        {
            element.style.backgroundImage = StyleKeyword.None;
            element.style.backgroundColor = StyleKeyword.Null;
            return;
        }
        var fillVar = new CustomStyleProperty<Color>("--ps-v3-fill");
        var canvasVar = new CustomStyleProperty<Color>("--ui-background");
        var selectedVar = new CustomStyleProperty<Color>("--ui-selected");
        var fill = "normal";
        // The fill variant comes from comparing --ps-v3-fill with the theme colours. Equal to
        // --ui-background gives "canvas", equal to --ui-selected gives "selected", and anything
        // else or an unset fill gives "normal".
        if (element.customStyle.TryGetValue(fillVar, out var value))
        {
            if (element.customStyle.TryGetValue(canvasVar, out var canvas) && value == canvas) fill = "canvas";
            else if (element.customStyle.TryGetValue(selectedVar, out var selected) && value == selected) fill = "selected";
        }
        var asset = element.ClassListContains("v3-gold-frame") ? "button" : "panel";
        // Example: a gold-framed element whose fill equals --ui-selected gets sprite
        // "player_stats_v3_button_selected".
        InventoryGridView.SetUi2Sprite(element, "player_stats_v3_" + asset + "_" + fill);
    }

    /// <summary>
    /// Returns 0 for a null element or empty text.
    /// </summary>
    public static float TextHeight(TextElement text, float width)
    {
        if (text == null || string.IsNullOrEmpty(text.text)) return 0f;
        // Width is only a wrap constraint when white-space is Normal and width is positive.
        // Otherwise the text is measured unconstrained on one line.
        var wraps = text.resolvedStyle.whiteSpace == WhiteSpace.Normal && width > 0f;
        // Rounded up so layout never clips. A measured height of 17.2 becomes 18.
        return Mathf.Ceil(Measure(text, text.text, wraps ? width : 0f, wraps ? VisualElement.MeasureMode.Exactly : VisualElement.MeasureMode.Undefined).y);
    }

    /// <summary>
    /// Checks the element itself first, then each ancestor up to the root.
    /// </summary>
    public static bool IsPc(VisualElement element)
    {
        for (var current = element; current != null; current = current.parent)
            if (current.ClassListContains("ps-pc")) return true;
        return false;
    }

    public static void Close(Button button)
    {
        // Removing the frame classes makes any registered RefreshFrame callback return early, so
        // the close button keeps no frame sprite.
        button.RemoveFromClassList("v3-framed");
        button.RemoveFromClassList("v3-frame");
        button.RemoveFromClassList("v3-gold-frame");
        button.AddToClassList("v3-close");
        // The caption is cleared, so the button shows no text and its label comes from the
        // localized tooltip.
        button.text = string.Empty;
        button.tooltip = Localize("ui.beta.close", "Close");
        InventoryPresentation.BindFlowClose(button, null, 52f);
    }

    public static VisualElement Icon(string sprite)
    {
        var icon = Element("", "v3-icon");
        icon.pickingMode = PickingMode.Ignore;
        AtlasIcon.SetUi2(icon, sprite);
        return icon;
    }

    /// <summary>Ключ спрайта характеристики.</summary>
    public static string StatIcon(PlayerStatKey key)
    {
        switch (key)
        {
            case PlayerStatKey.Str: return "stat_strength";
            case PlayerStatKey.Dex: return "stat_dexterity";
            case PlayerStatKey.Int: return "stat_intelligence";
            case PlayerStatKey.Sta: return "stat_stamina";
            case PlayerStatKey.Wis: return "stat_wisdom";
            case PlayerStatKey.Def: return "stat_defense_attribute";
            case PlayerStatKey.Mdef: return "stat_magic_defense_attribute";
            case PlayerStatKey.Agi: return "stat_agility";
            case PlayerStatKey.PhysicalDamage: return "stat_physical_damage";
            case PlayerStatKey.MagicalDamage: return "stat_magical_damage";
            case PlayerStatKey.CritChance: return "stat_critical_chance";
            case PlayerStatKey.CritDamage: return "stat_critical_damage";
            case PlayerStatKey.Dodge: return "stat_dodge_chance";
            case PlayerStatKey.AttackSpeed: return "stat_attack_speed";
            case PlayerStatKey.CastSpeed: return "stat_casting_speed";
            case PlayerStatKey.CooldownReduction: return "stat_cooldown_reduction";
            case PlayerStatKey.SkillRange: return "stat_skill_range";
            case PlayerStatKey.AttackRange: return "stat_attack_range";
            case PlayerStatKey.PhysicalDefense: return "stat_physical_defense";
            case PlayerStatKey.MagicalDefense: return "stat_magical_defense";
            case PlayerStatKey.Reflect: return "stat_reflect_damage";
            case PlayerStatKey.MaxHp: return "stat_health";
            case PlayerStatKey.MaxMp: return "stat_mana";
            case PlayerStatKey.HpRegen: return "stat_health_regeneration";
            case PlayerStatKey.MpRegen: return "stat_mana_regeneration";
            case PlayerStatKey.HpOnKill: return "stat_health_on_kill";
            case PlayerStatKey.MpOnKill: return "stat_mana_on_kill";
            case PlayerStatKey.MoveSpeed: return "stat_movement_speed";
            case PlayerStatKey.DropBonus: return "stat_item_drop_chance";
            case PlayerStatKey.GoldBonus: return "stat_gold_drop_bonus";
            case PlayerStatKey.ExpBonus: return "stat_experience_bonus";
            // Members not listed fall back to "stat_" plus the lowercased name, so an unlisted
            // member named Foo maps to "stat_foo".
            default: return "stat_" + key.ToString().ToLowerInvariant();
        }
    }

    public static string AttributeLabel(PlayerStatKey key)
    {
        if (key == PlayerStatKey.Def) return Localize("ui.playerstats.attr.name.def", "Physical defense");
        if (key == PlayerStatKey.Mdef) return Localize("ui.playerstats.attr.name.mdef", "Magical defense");
        // Def and Mdef use dedicated keys. Any other key looks up "ui.stat.name." plus its
        // lowercased name, with the raw name as fallback, so Str becomes "ui.stat.name.str" or
        // "Str".
        return Localize("ui.stat.name." + key.ToString().ToLowerInvariant(), key.ToString());
    }

    public static string StatLabel(PlayerStatCatalogEntry entry)
    {
        // The catalog's fallback stays in use except for the keys listed below, which get fixed
        // English names.
        var fallback = entry.LabelFallback;
        switch (entry.Key)
        {
            case PlayerStatKey.Str: fallback = "Strength"; break;
            case PlayerStatKey.Dex: fallback = "Dexterity"; break;
            case PlayerStatKey.Int: fallback = "Intelligence"; break;
            case PlayerStatKey.Sta: fallback = "Stamina"; break;
            case PlayerStatKey.Wis: fallback = "Wisdom"; break;
            case PlayerStatKey.PhysicalDefense: fallback = "Total physical defense"; break;
            case PlayerStatKey.MagicalDefense: fallback = "Total magical defense"; break;
            case PlayerStatKey.Def: fallback = "Physical defense attribute"; break;
            case PlayerStatKey.Mdef: fallback = "Magical defense attribute"; break;
            case PlayerStatKey.Agi: fallback = "Agility"; break;
            case PlayerStatKey.MaxHp: fallback = "Maximum health"; break;
            case PlayerStatKey.MaxMp: fallback = "Maximum mana"; break;
            case PlayerStatKey.HpRegen: fallback = "Health regeneration"; break;
            case PlayerStatKey.MpRegen: fallback = "Mana regeneration"; break;
            case PlayerStatKey.HpOnKill: fallback = "Health on kill"; break;
            case PlayerStatKey.MpOnKill: fallback = "Mana on kill"; break;
            case PlayerStatKey.ExpBonus: fallback = "Experience bonus"; break;
        }
        var raw = entry.Key.ToString().ToLowerInvariant();
        // These keys always read from "ui.playerstats.full.", whatever their block or LabelKey.
        var reconciled = entry.Key == PlayerStatKey.MaxHp || entry.Key == PlayerStatKey.MaxMp
            || entry.Key == PlayerStatKey.HpRegen || entry.Key == PlayerStatKey.MpRegen
            || entry.Key == PlayerStatKey.HpOnKill || entry.Key == PlayerStatKey.MpOnKill
            || entry.Key == PlayerStatKey.ExpBonus || entry.Key == PlayerStatKey.Def
            || entry.Key == PlayerStatKey.Mdef || entry.Key == PlayerStatKey.PhysicalDefense
            || entry.Key == PlayerStatKey.MagicalDefense;
        // The key is chosen in order. First the full set (MaxHp gives "ui.playerstats.full.maxhp",
        // fallback "Maximum health"). Then entries in the Attributes block (Str gives
        // "ui.stat.name.str", fallback "Strength"). Otherwise the entry's own LabelKey is used.
        return Localize(reconciled ? "ui.playerstats.full." + raw
            : entry.Block == PlayerStatBlock.Attributes ? "ui.stat.name." + raw
            : entry.LabelKey, fallback);
    }

    /// <summary>
    /// Holds everything that can change a measured size: text, width, mode, resolved font settings,
    /// panel scale and the global text factor. A change to any of them misses the cache.
    /// </summary>
    private readonly struct MeasureKey : IEquatable<MeasureKey>
    {
        private readonly string text;
        private readonly float width;
        private readonly float fontSize;
        private readonly float letterSpacing;
        private readonly float wordSpacing;
        private readonly float pixels;
        private readonly float factor;
        private readonly VisualElement.MeasureMode mode;
        private readonly WhiteSpace whiteSpace;
        private readonly FontStyle fontStyle;
        private readonly UnityEngine.Object font;
        private readonly UnityEngine.Object fontAsset;

        public MeasureKey(TextElement element, string text, float width, VisualElement.MeasureMode mode)
        {
            var style = element.resolvedStyle;
            this.text = text;
            this.width = width;
            this.mode = mode;
            this.fontSize = style.fontSize;
            this.letterSpacing = style.letterSpacing;
            this.wordSpacing = style.wordSpacing;
            this.whiteSpace = style.whiteSpace;
            this.fontStyle = style.unityFontStyleAndWeight;
            this.fontAsset = style.unityFontDefinition.fontAsset;
            // The font is recorded only when no font asset is set, preferring the font
            // definition's font over unityFont, so exactly one source identifies the typeface.
            this.font = fontAsset != null ? null : (style.unityFontDefinition.font != null ? style.unityFontDefinition.font : style.unityFont);
            // Detached elements record 0, which makes the key unresolved.
            this.pixels = element.panel != null ? element.panel.scaledPixelsPerPoint : 0;
            this.factor = UiScale.TextFactor;
        }

        public bool Equals(MeasureKey other)
        {
            // Fonts compare by reference, so two different objects for the same font count as
            // different keys.
            return string.Equals(text, other.text)
                && width.Equals(other.width)
                && mode == other.mode
                && fontSize.Equals(other.fontSize)
                && letterSpacing.Equals(other.letterSpacing)
                && wordSpacing.Equals(other.wordSpacing)
                && whiteSpace == other.whiteSpace
                && fontStyle == other.fontStyle
                && pixels.Equals(other.pixels)
                && factor.Equals(other.factor)
                && ReferenceEquals(font, other.font)
                && ReferenceEquals(fontAsset, other.fontAsset);
        }

        public bool IsResolved
        {
            // Only keys with a positive font size, a panel scale and a known font may be cached.
            // Sizes measured before styles resolve are returned but never stored.
            get { return fontSize > 0f && pixels > 0f && (font != null || fontAsset != null); }
        }

        public override bool Equals(object other)
        {
            return other is MeasureKey key && Equals(key);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var fontId = fontAsset != null ? fontAsset.GetInstanceID() : font != null ? font.GetInstanceID() : 0;
                // The hash uses only part of the fields that Equals compares. Equal keys therefore
                // still hash alike, and the fields left out are checked by Equals.
                return (((((text != null ? text.GetHashCode() : 0) * 31 + width.GetHashCode()) * 31 + fontSize.GetHashCode()) * 31 + (int)mode) * 31 + pixels.GetHashCode()) * 31 + fontId;
            }
        }
    }

    /// <summary>
    /// Shared by every element and caller. It is cleared as a whole in Measure when it reaches 2048
    /// entries.
    /// </summary>
    private static readonly Dictionary<MeasureKey, Vector2> measures = new Dictionary<MeasureKey, Vector2>();

    /// <summary>
    /// A mutable holder, so the attach callback registered once in Bind sees later changes to Scope
    /// and Resolve.
    /// </summary>
    private sealed class TextBinding
    {
        public Assets.SimpleLocalization.LocalizedVisualTree Scope;
        public Func<string> Resolve;
    }

    /// <summary>
    /// The weak table lets a binding live only as long as its element, and each element has at most
    /// one binding.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<TextElement, TextBinding> Bindings =
        new System.Runtime.CompilerServices.ConditionalWeakTable<TextElement, TextBinding>();
}
