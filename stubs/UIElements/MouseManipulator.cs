// Stand-in for UI Toolkit's UnityEngine.UIElements.MouseManipulator: a manipulator started by the buttons in its activators.
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public abstract class MouseManipulator : Manipulator
    {
        internal ManipulatorActivationFilter currentActivator;

        public List<ManipulatorActivationFilter> activators { get; } = new List<ManipulatorActivationFilter>();

        protected bool CanStartManipulation(IMouseEvent e)
        {
            foreach (var activator in activators)
                if (activator.Matches(e))
                {
                    currentActivator = activator;
                    return true;
                }
            return false;
        }

        protected bool CanStopManipulation(IMouseEvent e) => e != null && e.button == (int)currentActivator.button;
    }
}
