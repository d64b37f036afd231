// Stand-in for UI Toolkit's UnityEngine.UIElements.Translate: the translate style.
using System;

namespace UnityEngine.UIElements
{
    public struct Translate : IEquatable<Translate>
    {
        public Length x { get; set; }
        public Length y { get; set; }
        public float z { get; set; }

        public Translate(Length x, Length y) : this(x, y, 0f) { }
        public Translate(Length x, Length y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Translate None() => new Translate(0f, 0f);

        public static bool operator ==(Translate a, Translate b) => a.Equals(b);
        public static bool operator !=(Translate a, Translate b) => !a.Equals(b);
        public bool Equals(Translate other) => x == other.x && y == other.y && z == other.z;
        public override bool Equals(object obj) => obj is Translate other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
    }
}
