// Stand-in for UI Toolkit's UnityEngine.UIElements.PointerEventBase: the base of the pointer events: pointer, button, position and modifiers.
namespace UnityEngine.UIElements
{
    public abstract class PointerEventBase<T> : EventBase<T>, IPointerEvent where T : PointerEventBase<T>, new()
    {
        public int pointerId { get; protected set; }
        public string pointerType { get; protected set; } = PointerType.mouse;
        public bool isPrimary { get; protected set; } = true;
        public int button { get; protected set; }
        public Vector3 position { get; protected set; }
        public Vector3 localPosition => currentTarget is VisualElement ve ? (Vector3)ve.WorldToLocal(position) : position;
        public float deltaTime { get; protected set; }
        public EventModifiers modifiers { get; protected set; }
        public bool shiftKey => (modifiers & EventModifiers.Shift) != 0;
        public bool ctrlKey => (modifiers & EventModifiers.Control) != 0;
        public bool commandKey => (modifiers & EventModifiers.Command) != 0;
        public bool altKey => (modifiers & EventModifiers.Alt) != 0;
        public bool actionKey => ctrlKey || commandKey;

        /// <summary>
        /// Copies only these seven fields, whereas Unity's version also copies others such as
        /// pressedButtons, clickCount and deltaPosition.
        /// </summary>
        public static T GetPooled(IPointerEvent pointerEvent)
        {
            var e = GetPooled();
            e.pointerId = pointerEvent.pointerId;
            e.pointerType = pointerEvent.pointerType;
            e.isPrimary = pointerEvent.isPrimary;
            e.button = pointerEvent.button;
            e.position = pointerEvent.position;
            e.deltaTime = pointerEvent.deltaTime;
            e.modifiers = pointerEvent.modifiers;
            return e;
        }

        // A mouse event with the given button at a panel position (used by the stand-in's mouse).
        internal static T Make(Vector2 panelPosition, int button)
        {
            var e = GetPooled();
            e.pointerId = PointerId.mousePointerId;
            e.position = panelPosition;
            e.button = button;
            return e;
        }
    }
}
