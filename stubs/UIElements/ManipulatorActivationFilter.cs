// Stand-in for UI Toolkit's UnityEngine.UIElements.ManipulatorActivationFilter: the button and modifiers that start a manipulator.
namespace UnityEngine.UIElements
{
    public struct ManipulatorActivationFilter
    {
        public MouseButton button { get; set; }
        public EventModifiers modifiers { get; set; }

        public bool Matches(IMouseEvent e) => e != null && Matches(e.button, e.modifiers);

        internal bool Matches(int eventButton, EventModifiers eventModifiers) =>
            (int)button == eventButton && (eventModifiers & modifiers) == modifiers;
    }
}
