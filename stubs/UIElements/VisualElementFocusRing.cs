// Stand-in for UI Toolkit's UnityEngine.UIElements.VisualElementFocusRing: the tab order of the focusable
// elements under a root (positive tabIndex first, then tree order).
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public class VisualElementFocusRing
    {
        readonly VisualElement root;

        public VisualElementFocusRing(VisualElement root)
        {
            this.root = root;
        }

        public FocusChangeDirection GetFocusChangeDirection(Focusable currentFocusable, EventBase e)
        {
            if (e is NavigationMoveEvent move)
            {
                if (move.direction == NavigationMoveEvent.Direction.Next) return VisualElementFocusChangeDirection.right;
                if (move.direction == NavigationMoveEvent.Direction.Previous) return VisualElementFocusChangeDirection.left;
            }
            if (e is KeyDownEvent key && key.keyCode == KeyCode.Tab)
                return key.shiftKey ? VisualElementFocusChangeDirection.left : VisualElementFocusChangeDirection.right;
            return FocusChangeDirection.none;
        }

        public Focusable GetNextFocusable(Focusable currentFocusable, FocusChangeDirection direction)
        {
            var ring = Ring();
            if (ring.Count == 0) return null;
            int at = currentFocusable is VisualElement ve ? ring.IndexOf(ve) : -1;
            if (direction == VisualElementFocusChangeDirection.right)
                return ring[at < 0 ? 0 : (at + 1) % ring.Count];
            if (direction == VisualElementFocusChangeDirection.left)
                return ring[at < 0 ? ring.Count - 1 : (at - 1 + ring.Count) % ring.Count];
            return currentFocusable;
        }

        List<VisualElement> Ring()
        {
            var all = new List<VisualElement>();
            Collect(root, all);
            return all.Where(e => e.tabIndex > 0).OrderBy(e => e.tabIndex).Concat(all.Where(e => e.tabIndex == 0)).ToList();
        }

        static void Collect(VisualElement e, List<VisualElement> into)
        {
            if (e.resolvedStyle.display == DisplayStyle.None) return;
            if (e.canGrabFocus && e.tabIndex >= 0) into.Add(e);
            foreach (var child in e.hierarchy.Children()) Collect(child, into);
        }
    }
}
