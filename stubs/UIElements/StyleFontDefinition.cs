// Stand-in for UI Toolkit's UnityEngine.UIElements.StyleFontDefinition: a font-definition style value, or a keyword.
using System;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// In this stub, value and keyword are independent: setting value keeps any keyword, whereas
    /// Unity's setter also resets keyword to Undefined.
    /// </summary>
    public struct StyleFontDefinition : IStyleValue<FontDefinition>, IEquatable<StyleFontDefinition>
    {
        public FontDefinition value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleFontDefinition(FontDefinition v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFontDefinition(StyleKeyword keyword) { value = default; this.keyword = keyword; }

        public static implicit operator StyleFontDefinition(FontDefinition v) => new StyleFontDefinition(v);
        public static implicit operator StyleFontDefinition(StyleKeyword keyword) => new StyleFontDefinition(keyword);
        public static bool operator ==(StyleFontDefinition a, StyleFontDefinition b) => a.Equals(b);
        public static bool operator !=(StyleFontDefinition a, StyleFontDefinition b) => !a.Equals(b);
        public bool Equals(StyleFontDefinition other) => keyword == other.keyword && Equals(value, other.value);
        public override bool Equals(object obj) => obj is StyleFontDefinition other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }
}
