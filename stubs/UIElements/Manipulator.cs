// Stand-in for UI Toolkit's UnityEngine.UIElements.Manipulator: registers its callbacks on the element it is set on.
namespace UnityEngine.UIElements
{
    public abstract class Manipulator : IManipulator
    {
        VisualElement targetElement;

        public VisualElement target
        {
            get => targetElement;
            set
            {
                if (targetElement != null) UnregisterCallbacksFromTarget();
                targetElement = value;
                if (targetElement != null) RegisterCallbacksOnTarget();
            }
        }

        protected abstract void RegisterCallbacksOnTarget();
        protected abstract void UnregisterCallbacksFromTarget();
    }
}
