// Part of the UI Toolkit stand-in (UnityEngine.UIElements): the panel of one PanelSettings asset. Every
// UIDocument using those settings puts its root into the panel's tree, ordered by the document's sortingOrder.
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    internal sealed class RuntimePanel : IRuntimePanel
    {
        public RuntimePanel(PanelSettings settings)
        {
            panelSettings = settings;
            focusController = new FocusController(this);
            visualTree = new VisualElement { name = (settings != null ? settings.name : "") + "-container", pickingMode = PickingMode.Ignore };
            visualTree.SetPanel(this);
        }

        public PanelSettings panelSettings { get; }
        public VisualElement visualTree { get; }
        public FocusController focusController { get; }
        public float scaledPixelsPerPoint => panelSettings != null ? panelSettings.ScaleFactor() : 1f;

        internal readonly List<UIDocument> documents = new List<UIDocument>();

        // The panel's size in points: the screen size over the scale.
        internal Vector2 Size()
        {
            float w = Screen.width > 0 ? Screen.width : 1920, h = Screen.height > 0 ? Screen.height : 1080;
            float s = scaledPixelsPerPoint;
            return new Vector2(w / s, h / s);
        }

        internal void AddDocument(UIDocument document, VisualElement root)
        {
            documents.Remove(document);
            int at = 0;
            while (at < documents.Count && documents[at].sortingOrder <= document.sortingOrder) at++;
            documents.Insert(at, document);
            if (root.parent == visualTree) visualTree.HierarchyRemove(root);
            int index = 0;
            for (int i = 0; i < at; i++)
                if (documents[i].rootElementIfAny?.parent == visualTree) index++;
            visualTree.HierarchyInsert(index, root);
        }

        internal void RemoveDocument(UIDocument document, VisualElement root)
        {
            documents.Remove(document);
            if (root != null && root.parent == visualTree) visualTree.HierarchyRemove(root);
        }

        // The topmost displayed, visible and pickable element under a point.
        public VisualElement Pick(Vector2 point) => Pick(visualTree, point);

        static VisualElement Pick(VisualElement e, Vector2 point)
        {
            var s = e.resolvedStyle;
            if (s.display == DisplayStyle.None) return null;
            var children = e.hierarchy.Children() as VisualElement[];
            for (int i = children.Length - 1; i >= 0; i--)
            {
                var hit = Pick(children[i], point);
                if (hit != null) return hit;
            }
            if (e.pickingMode == PickingMode.Ignore || s.visibility == Visibility.Hidden) return null;
            return e.worldBound.Contains(point) ? e : null;
        }
    }
}
