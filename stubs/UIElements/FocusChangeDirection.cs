// Stand-in for UI Toolkit's UnityEngine.UIElements.FocusChangeDirection: which way a focus change goes.
using System;

namespace UnityEngine.UIElements
{
    public class FocusChangeDirection : IDisposable
    {
        public static FocusChangeDirection unspecified { get; } = new FocusChangeDirection(-1);
        public static FocusChangeDirection none { get; } = new FocusChangeDirection(0);

        readonly int value;

        protected FocusChangeDirection(int value) { this.value = value; }

        public static implicit operator int(FocusChangeDirection direction) => direction?.value ?? 0;

        public void Dispose() { }

        public override string ToString() => value.ToString();
    }
}
