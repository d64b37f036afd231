// Stand-in for UI Toolkit's UnityEngine.UIElements.BackgroundSize: the size of a background image.
using System;

namespace UnityEngine.UIElements
{
    public struct BackgroundSize : IEquatable<BackgroundSize>
    {
        public BackgroundSizeType sizeType { get; set; }
        public Length x { get; set; }
        public Length y { get; set; }

        public BackgroundSize(BackgroundSizeType sizeType) { this.sizeType = sizeType; x = Length.Auto(); y = Length.Auto(); }
        public BackgroundSize(Length sizeX, Length sizeY) { sizeType = BackgroundSizeType.Length; x = sizeX; y = sizeY; }

        public static bool operator ==(BackgroundSize a, BackgroundSize b) => a.Equals(b);
        public static bool operator !=(BackgroundSize a, BackgroundSize b) => !a.Equals(b);
        public bool Equals(BackgroundSize other) => sizeType == other.sizeType && x == other.x && y == other.y;
        public override bool Equals(object obj) => obj is BackgroundSize other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(sizeType, x, y);
    }
}
