// Stand-in for UnityEngine.Event: an immediate-mode GUI input event.
namespace UnityEngine
{
    public class Event
    {
        public Event() { }

        /// <summary>
        /// delta is not copied, unlike Unity's copy constructor, which duplicates the whole event.
        /// </summary>
        public Event(Event other)
        {
            type = other.type;
            keyCode = other.keyCode;
            character = other.character;
            modifiers = other.modifiers;
            mousePosition = other.mousePosition;
            button = other.button;
        }

        public static Event current { get; set; }

        public EventType type { get; set; }

        public KeyCode keyCode { get; set; }

        public char character { get; set; }

        public EventModifiers modifiers { get; set; }

        public Vector2 mousePosition { get; set; }

        public Vector2 delta { get; set; }

        public int button { get; set; }

        public bool shift => (modifiers & EventModifiers.Shift) != 0;

        public bool control => (modifiers & EventModifiers.Control) != 0;

        public bool alt => (modifiers & EventModifiers.Alt) != 0;

        public bool command => (modifiers & EventModifiers.Command) != 0;

        public void Use() => type = EventType.Used;
    }
}
