// Stand-in for UI Toolkit's UnityEngine.UIElements.PointerManipulator: a manipulator driven by pointer events.
namespace UnityEngine.UIElements
{
    public abstract class PointerManipulator : MouseManipulator
    {
        protected bool CanStartManipulation(IPointerEvent e)
        {
            if (e == null) return false;
            // Only button and modifiers are matched here, whereas Unity's filters also check
            // clickCount.
            foreach (var activator in activators)
                if (activator.Matches(e.button, e.modifiers))
                {
                    currentActivator = activator;
                    return true;
                }
            return false;
        }

        protected bool CanStopManipulation(IPointerEvent e) => e != null && e.button == (int)currentActivator.button;
    }
}
