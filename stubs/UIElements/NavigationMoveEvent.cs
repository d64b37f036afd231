// Stand-in for UI Toolkit's UnityEngine.UIElements.NavigationMoveEvent: a move of the focus (arrows, Tab) sent to the focused element.
namespace UnityEngine.UIElements
{
    public sealed class NavigationMoveEvent : NavigationEventBase<NavigationMoveEvent>
    {
        public enum Direction
        {
            None,
            Left,
            Up,
            Right,
            Down,
            Next,
            Previous
        }

        public Direction direction { get; private set; }
        public Vector2 move { get; private set; }

        public static NavigationMoveEvent GetPooled(Direction direction, EventModifiers modifiers = EventModifiers.None)
        {
            var e = GetPooled();
            e.direction = direction;
            e.modifiers = modifiers;
            e.move = direction switch
            {
                Direction.Left => new Vector2(-1, 0),
                Direction.Right => new Vector2(1, 0),
                Direction.Up => new Vector2(0, 1),
                Direction.Down => new Vector2(0, -1),
                _ => new Vector2(0, 0),
            };
            return e;
        }
    }
}
