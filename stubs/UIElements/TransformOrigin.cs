// Stand-in for UI Toolkit's UnityEngine.UIElements.TransformOrigin: the transform-origin style.
using System;

namespace UnityEngine.UIElements
{
    public struct TransformOrigin : IEquatable<TransformOrigin>
    {
        public Length x { get; set; }
        public Length y { get; set; }
        public float z { get; set; }

        public TransformOrigin(Length x, Length y) : this(x, y, 0f) { }
        public TransformOrigin(Length x, Length y, float z) { this.x = x; this.y = y; this.z = z; }

        public static bool operator ==(TransformOrigin a, TransformOrigin b) => a.Equals(b);
        public static bool operator !=(TransformOrigin a, TransformOrigin b) => !a.Equals(b);
        public bool Equals(TransformOrigin other) => x == other.x && y == other.y && z == other.z;
        public override bool Equals(object obj) => obj is TransformOrigin other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
    }
}
