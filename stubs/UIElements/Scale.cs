// Stand-in for UI Toolkit's UnityEngine.UIElements.Scale: the scale style.
using System;

namespace UnityEngine.UIElements
{
    public struct Scale : IEquatable<Scale>
    {
        public Vector3 value { get; set; }

        public Scale(Vector2 scale) { value = new Vector3(scale.x, scale.y, 1); }
        public Scale(Vector3 scale) { value = scale; }

        public static Scale None() => new Scale(new Vector3(1, 1, 1));

        public static bool operator ==(Scale a, Scale b) => a.Equals(b);
        public static bool operator !=(Scale a, Scale b) => !a.Equals(b);
        public bool Equals(Scale other) => value == other.value;
        public override bool Equals(object obj) => obj is Scale other && Equals(other);
        public override int GetHashCode() => value.GetHashCode();
    }
}
