// Stand-in for UI Toolkit's UnityEngine.UIElements.StylePropertyName: the name of a style property (transitions).
using System;

namespace UnityEngine.UIElements
{
    public struct StylePropertyName : IEquatable<StylePropertyName>
    {
        readonly string name;

        public StylePropertyName(string name) { this.name = name; }

        public static implicit operator StylePropertyName(string name) => new StylePropertyName(name);
        public static bool operator ==(StylePropertyName a, StylePropertyName b) => a.Equals(b);
        public static bool operator !=(StylePropertyName a, StylePropertyName b) => !a.Equals(b);
        public bool Equals(StylePropertyName other) => name == other.name;
        public override bool Equals(object obj) => obj is StylePropertyName other && Equals(other);
        public override int GetHashCode() => name?.GetHashCode() ?? 0;
        public override string ToString() => name;
    }
}
