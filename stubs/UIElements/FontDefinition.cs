// Stand-in for UI Toolkit's UnityEngine.UIElements.FontDefinition: a font, given as a Font or a text-core font asset.
using System;
using UnityEngine.TextCore.Text;

namespace UnityEngine.UIElements
{
    public struct FontDefinition : IEquatable<FontDefinition>
    {
        public Font font { get; set; }
        public FontAsset fontAsset { get; set; }

        public static bool operator ==(FontDefinition a, FontDefinition b) => a.Equals(b);
        public static bool operator !=(FontDefinition a, FontDefinition b) => !a.Equals(b);
        public bool Equals(FontDefinition other) => font == other.font && fontAsset == other.fontAsset;
        public override bool Equals(object obj) => obj is FontDefinition other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(font, fontAsset);
    }
}
