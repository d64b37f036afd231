// Stand-in for UI Toolkit's UnityEngine.UIElements.StyleBackground: a background-image style value, or a keyword.
using System;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// In this stub, value and keyword are independent: setting value keeps any keyword already
    /// held, whereas Unity's setter also resets keyword to Undefined.
    /// </summary>
    public struct StyleBackground : IStyleValue<Background>, IEquatable<StyleBackground>
    {
        public Background value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleBackground(Background v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackground(Texture2D v) : this(Background.FromTexture2D(v)) { }
        public StyleBackground(Sprite v) : this(Background.FromSprite(v)) { }
        public StyleBackground(StyleKeyword keyword) { value = default; this.keyword = keyword; }

        public static implicit operator StyleBackground(Background v) => new StyleBackground(v);
        public static implicit operator StyleBackground(Texture2D v) => new StyleBackground(v);
        public static implicit operator StyleBackground(StyleKeyword keyword) => new StyleBackground(keyword);
        public static bool operator ==(StyleBackground a, StyleBackground b) => a.Equals(b);
        public static bool operator !=(StyleBackground a, StyleBackground b) => !a.Equals(b);
        public bool Equals(StyleBackground other) => keyword == other.keyword && value == other.value;
        public override bool Equals(object obj) => obj is StyleBackground other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
    }
}
