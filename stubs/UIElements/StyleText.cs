// Part of the UI Toolkit stand-in (UnityEngine.UIElements): reads style declarations written as text
// (UXML style attributes and USS rules) into style values.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// This class reads only part of what Unity's USS reads, and any declaration it cannot read is
    /// dropped with no message. Named colours are limited to the few listed in TryColor, whereas
    /// Unity knows the CSS colour keywords. background-image accepts only none here, not url() or
    /// resource(). Rotation strips only the deg unit, so grad, rad and turn values fail, although
    /// Unity accepts them. Parse reads only lengths, floats, ints, colours, backgrounds,
    /// translations, rotations, scales and enums. Properties of any other style type can only be
    /// set to initial here, while Unity parses their values.
    /// </summary>
    internal static class StyleText
    {
        internal static readonly PropertyInfo[] properties = typeof(IStyle).GetProperties();
        static readonly Dictionary<string, PropertyInfo> byName = properties.ToDictionary(p => p.Name);

        static readonly Dictionary<string, string[]> shorthands = new Dictionary<string, string[]>
        {
            ["margin"] = new[] { "marginTop", "marginRight", "marginBottom", "marginLeft" },
            ["padding"] = new[] { "paddingTop", "paddingRight", "paddingBottom", "paddingLeft" },
            ["border-width"] = new[] { "borderTopWidth", "borderRightWidth", "borderBottomWidth", "borderLeftWidth" },
            ["border-color"] = new[] { "borderTopColor", "borderRightColor", "borderBottomColor", "borderLeftColor" },
            ["border-radius"] = new[] { "borderTopLeftRadius", "borderTopRightRadius", "borderBottomRightRadius", "borderBottomLeftRadius" },
        };

        // "a: b; c: d" into a list of (property, value).
        public static List<KeyValuePair<string, string>> Declarations(string block)
        {
            var list = new List<KeyValuePair<string, string>>();
            foreach (var part in (block ?? "").Split(';'))
            {
                int colon = part.IndexOf(':');
                if (colon <= 0) continue;
                list.Add(new KeyValuePair<string, string>(part.Substring(0, colon).Trim(), part.Substring(colon + 1).Trim()));
            }
            return list;
        }

        public static void Apply(IStyle target, string property, string value)
        {
            if (shorthands.TryGetValue(property, out var sides))
            {
                var v = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (v.Length == 0) return;
                string[] four = v.Length == 1 ? new[] { v[0], v[0], v[0], v[0] }
                    : v.Length == 2 ? new[] { v[0], v[1], v[0], v[1] }
                    : v.Length == 3 ? new[] { v[0], v[1], v[2], v[1] } : v;
                for (int i = 0; i < 4; i++) Set(target, sides[i], four[i]);
                return;
            }
            if (property == "flex")
            {
                var v = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (v.Length > 0) Set(target, "flexGrow", v[0]);
                if (v.Length > 1) Set(target, "flexShrink", v[1]);
                if (v.Length > 2) Set(target, "flexBasis", v[2]);
                return;
            }
            if (property == "-unity-font-style") property = "-unity-font-style-and-weight";
            Set(target, Camel(property), value);
        }

        static void Set(IStyle target, string name, string text)
        {
            if (!byName.TryGetValue(name, out var p)) return;
            var v = Parse(p.PropertyType, text.Trim());
            if (v != null) p.SetValue(target, v);
        }

        // "-unity-text-align" -> "unityTextAlign", "flex-direction" -> "flexDirection".
        internal static string Camel(string kebab)
        {
            var parts = kebab.Trim('-').Split('-');
            return parts[0] + string.Concat(parts.Skip(1).Select(Title));
        }

        static string Title(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);

        // "flex-start" -> "FlexStart": an enum value's name.
        internal static string Pascal(string kebab) => string.Concat(kebab.Split('-').Select(Title));

        static object Parse(Type t, string text)
        {
            if (text == "initial") return Activator.CreateInstance(t, StyleKeyword.Initial);
            if (t == typeof(StyleLength))
            {
                if (text == "auto") return new StyleLength(StyleKeyword.Auto);
                if (text == "none") return new StyleLength(StyleKeyword.None);
                return TryLength(text, out var l) ? new StyleLength(l) : null;
            }
            if (t == typeof(StyleFloat)) return TryNumber(text, out var f) ? new StyleFloat(f) : null;
            if (t == typeof(StyleInt)) return TryNumber(text, out var i) ? new StyleInt((int)i) : null;
            if (t == typeof(StyleColor)) return TryColor(text, out var c) ? new StyleColor(c) : null;
            if (t == typeof(StyleBackground)) return text == "none" ? new StyleBackground(StyleKeyword.None) : null;
            if (t == typeof(StyleTranslate))
            {
                var v = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (v.Length == 0 || !TryLength(v[0], out var x)) return null;
                Length y = 0;
                if (v.Length > 1 && !TryLength(v[1], out y)) return null;
                return new StyleTranslate(new Translate(x, y));
            }
            if (t == typeof(StyleRotate))
                return TryNumber(text.Replace("deg", ""), out var a) ? new StyleRotate(new Rotate(a)) : null;
            if (t == typeof(StyleScale))
            {
                var v = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (v.Length == 0 || !TryNumber(v[0], out var x)) return null;
                float y = x;
                if (v.Length > 1 && !TryNumber(v[1], out y)) return null;
                return new StyleScale(new Scale(new Vector2(x, y)));
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(StyleEnum<>))
            {
                var enumType = t.GetGenericArguments()[0];
                return Enum.TryParse(enumType, Pascal(text), true, out var e) ? Activator.CreateInstance(t, e) : null;
            }
            return null;
        }

        internal static bool TryNumber(string text, out float value) =>
            float.TryParse(text.Replace("px", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out value);

        static bool TryLength(string text, out Length length)
        {
            length = default;
            if (text.EndsWith("%"))
            {
                if (!TryNumber(text.TrimEnd('%'), out var p)) return false;
                length = Length.Percent(p);
                return true;
            }
            if (!TryNumber(text, out var px)) return false;
            length = new Length(px);
            return true;
        }

        public static bool TryColor(string text, out Color color)
        {
            color = default;
            text = text.Trim().ToLowerInvariant();
            if (text.StartsWith("#"))
            {
                var h = text.Substring(1);
                if (h.Length == 3 || h.Length == 4) h = string.Concat(h.Select(ch => new string(ch, 2)));
                if (h.Length != 6 && h.Length != 8) return false;
                if (!uint.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var n)) return false;
                if (h.Length == 6) n = (n << 8) | 0xff;
                color = new Color(((n >> 24) & 0xff) / 255f, ((n >> 16) & 0xff) / 255f, ((n >> 8) & 0xff) / 255f, (n & 0xff) / 255f);
                return true;
            }
            if (text.StartsWith("rgb"))
            {
                int open = text.IndexOf('('), close = text.IndexOf(')');
                if (open < 0 || close < open) return false;
                var v = text.Substring(open + 1, close - open - 1).Split(',');
                if (v.Length < 3) return false;
                var n = new float[4] { 0, 0, 0, 1 };
                for (int i = 0; i < v.Length && i < 4; i++)
                    if (!TryNumber(v[i].Trim(), out n[i])) return false;
                color = new Color(n[0] / 255f, n[1] / 255f, n[2] / 255f, n[3]);
                return true;
            }
            switch (text)
            {
                case "white": color = new Color(1, 1, 1, 1); return true;
                case "black": color = new Color(0, 0, 0, 1); return true;
                case "red": color = new Color(1, 0, 0, 1); return true;
                case "green": color = new Color(0, 1, 0, 1); return true;
                case "blue": color = new Color(0, 0, 1, 1); return true;
                case "yellow": color = new Color(1, 0.92f, 0.016f, 1); return true;
                case "gray":
                case "grey": color = new Color(0.5f, 0.5f, 0.5f, 1); return true;
                case "clear":
                case "transparent": color = new Color(0, 0, 0, 0); return true;
            }
            return false;
        }
    }
}
