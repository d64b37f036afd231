// Part of the UI Toolkit stand-in (UnityEngine.UIElements): the open list of a DropdownField, put over the
// panel's tree. An item (named by its text) picks that choice; a press outside or Escape closes it.
namespace UnityEngine.UIElements
{
    internal static class DropdownPopup
    {
        public static void Open(DropdownField field)
        {
            var root = field.panel?.visualTree;
            if (root == null) return;
            var overlay = new VisualElement { name = "unity-dropdown-overlay", focusable = true };
            overlay.AddToClassList("unity-base-dropdown");
            overlay.style.position = Position.Absolute;
            overlay.style.left = 0;
            overlay.style.top = 0;
            overlay.style.right = 0;
            overlay.style.bottom = 0;
            var list = new VisualElement();
            list.AddToClassList("unity-base-dropdown__container-outer");
            list.style.position = Position.Absolute;
            var at = field.worldBound;
            list.style.left = float.IsNaN(at.x) ? 0 : at.x;
            list.style.top = float.IsNaN(at.yMax) ? 0 : at.yMax;
            overlay.Add(list);
            for (int i = 0; i < field.choices.Count; i++)
            {
                int index = i;
                string shown = field.ListItemText(field.choices[i]);
                var item = new VisualElement { name = shown };
                item.AddToClassList("unity-base-dropdown__item");
                item.AddToClassList("unity-dropdown__item");
                item.EnableInClassList("unity-base-dropdown__item--selected", i == field.index);
                item.Add(new Label(shown) { pickingMode = PickingMode.Ignore });
                item.AddManipulator(new Clickable(() =>
                {
                    overlay.RemoveFromHierarchy();
                    field.index = index;
                    field.Focus();
                }));
                list.Add(item);
            }
            overlay.RegisterCallback<PointerDownEvent>(e =>
            {
                if (e.target == overlay) overlay.RemoveFromHierarchy();
            });
            overlay.RegisterCallback<NavigationCancelEvent>(_ => overlay.RemoveFromHierarchy());
            root.hierarchy.Add(overlay);
            overlay.Focus();
        }
    }
}
