// Stand-in for UI Toolkit's UnityEngine.UIElements.Length: a size in pixels or percent, or auto/none.
using System;

namespace UnityEngine.UIElements
{
    public struct Length : IEquatable<Length>
    {
        // 0 = a number, 1 = auto, 2 = none
        int mode;

        public float value { get; set; }
        public LengthUnit unit { get; set; }

        public Length(float value) : this(value, LengthUnit.Pixel) { }
        public Length(float value, LengthUnit unit) { this.value = value; this.unit = unit; mode = 0; }

        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
        public static Length Pixels(float value) => new Length(value, LengthUnit.Pixel);
        public static Length Auto() => new Length { mode = 1 };
        public static Length None() => new Length { mode = 2 };
        internal bool IsAuto() => mode == 1;
        internal bool IsNone() => mode == 2;

        public static implicit operator Length(float value) => new Length(value);
        public static bool operator ==(Length a, Length b) => a.Equals(b);
        public static bool operator !=(Length a, Length b) => !a.Equals(b);
        public bool Equals(Length other) => mode == other.mode && unit == other.unit && value == other.value;
        public override bool Equals(object obj) => obj is Length other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(value, unit, mode);
        public override string ToString() => mode == 1 ? "auto" : mode == 2 ? "none" : unit == LengthUnit.Percent ? value + "%" : value + "px";
    }
}
