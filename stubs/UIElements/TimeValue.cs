// Stand-in for UI Toolkit's UnityEngine.UIElements.TimeValue: a duration of a transition.
using System;

namespace UnityEngine.UIElements
{
    public struct TimeValue : IEquatable<TimeValue>
    {
        /// <summary>
        /// This stub has no unit, unlike Unity's TimeValue, which also carries seconds or
        /// milliseconds.
        /// </summary>
        public float value { get; set; }

        public TimeValue(float value) { this.value = value; }

        public static implicit operator TimeValue(float value) => new TimeValue(value);
        public static bool operator ==(TimeValue a, TimeValue b) => a.Equals(b);
        public static bool operator !=(TimeValue a, TimeValue b) => !a.Equals(b);
        public bool Equals(TimeValue other) => value == other.value;
        public override bool Equals(object obj) => obj is TimeValue other && Equals(other);
        public override int GetHashCode() => value.GetHashCode();
    }
}
