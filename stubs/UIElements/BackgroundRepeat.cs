// Stand-in for UI Toolkit's UnityEngine.UIElements.BackgroundRepeat: how a background repeats on each axis.
using System;

namespace UnityEngine.UIElements
{
    public struct BackgroundRepeat : IEquatable<BackgroundRepeat>
    {
        public Repeat x { get; set; }
        public Repeat y { get; set; }

        public BackgroundRepeat(Repeat repeatX, Repeat repeatY) { x = repeatX; y = repeatY; }

        public static bool operator ==(BackgroundRepeat a, BackgroundRepeat b) => a.Equals(b);
        public static bool operator !=(BackgroundRepeat a, BackgroundRepeat b) => !a.Equals(b);
        public bool Equals(BackgroundRepeat other) => x == other.x && y == other.y;
        public override bool Equals(object obj) => obj is BackgroundRepeat other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(x, y);
    }
}
