// Stand-in for UI Toolkit's UnityEngine.UIElements.Angle: an angle with its unit.
using System;

namespace UnityEngine.UIElements
{
    public struct Angle : IEquatable<Angle>
    {
        public float value { get; set; }
        public AngleUnit unit { get; set; }

        public Angle(float value) : this(value, AngleUnit.Degree) { }
        public Angle(float value, AngleUnit unit) { this.value = value; this.unit = unit; }

        public static Angle Degrees(float value) => new Angle(value, AngleUnit.Degree);
        public static Angle None() => new Angle(0f);

        internal float ToDegrees() => unit switch
        {
            AngleUnit.Gradian => value * 360f / 400f,
            AngleUnit.Radian => value * 180f / MathF.PI,
            AngleUnit.Turn => value * 360f,
            _ => value,
        };

        public static implicit operator Angle(float value) => new Angle(value);
        public static bool operator ==(Angle a, Angle b) => a.Equals(b);
        public static bool operator !=(Angle a, Angle b) => !a.Equals(b);
        public bool Equals(Angle other) => value == other.value && unit == other.unit;
        public override bool Equals(object obj) => obj is Angle other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(value, unit);
        /// <summary>
        /// This stub labels the value "deg" whatever its unit is, while Unity's Angle names the
        /// unit it actually holds.
        /// </summary>
        public override string ToString() => value + "deg";
    }
}
