// Stand-in for UI Toolkit's UnityEngine.UIElements.VisualElementFocusChangeDirection: focus moves to the previous (left) or next (right) element.
namespace UnityEngine.UIElements
{
    public class VisualElementFocusChangeDirection : FocusChangeDirection
    {
        public static FocusChangeDirection left { get; } = new VisualElementFocusChangeDirection(1);
        public static FocusChangeDirection right { get; } = new VisualElementFocusChangeDirection(2);

        protected VisualElementFocusChangeDirection(int value) : base(value) { }
    }
}
