// Stand-in for UI Toolkit's UnityEngine.UIElements.Rotate: the rotate style (an angle about an axis).
using System;

namespace UnityEngine.UIElements
{
    public struct Rotate : IEquatable<Rotate>
    {
        public Angle angle { get; set; }
        public Vector3 axis { get; set; }

        public Rotate(Angle angle) { this.angle = angle; axis = new Vector3(0, 0, 1); }
        public Rotate(Angle angle, Vector3 axis) { this.angle = angle; this.axis = axis; }

        public static Rotate None() => new Rotate(Angle.None());

        public static bool operator ==(Rotate a, Rotate b) => a.Equals(b);
        public static bool operator !=(Rotate a, Rotate b) => !a.Equals(b);
        public bool Equals(Rotate other) => angle == other.angle && axis == other.axis;
        public override bool Equals(object obj) => obj is Rotate other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(angle, axis);
    }
}
