// Stand-in for UI Toolkit's UnityEngine.UIElements.ManipulatorActivationFilter: the button and modifiers that start a manipulator.
namespace UnityEngine.UIElements
{
    public struct ManipulatorActivationFilter
    {
        public MouseButton button { get; set; }
        public EventModifiers modifiers { get; set; }
        public int clickCount { get; set; }

        public bool Matches(IMouseEvent e) => e != null && Matches(e.button, e.modifiers, e.clickCount);

        internal bool Matches(int eventButton, EventModifiers eventModifiers, int eventClickCount) =>
            (int)button == eventButton && (eventModifiers & modifiers) == modifiers && (clickCount == 0 || eventClickCount >= clickCount);
    }
}
