// Stand-in for UI Toolkit's UnityEngine.UIElements.VisualElement: an element of the UI tree with its name,
// classes, inline style, children, panel, enabled state, layout rectangle and scheduler.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public partial class VisualElement : Focusable, ITransform
    {
        public enum MeasureMode
        {
            Undefined,
            Exactly,
            AtMost
        }

        internal static readonly string disabledUssClassName = "unity-disabled";

        readonly List<VisualElement> children = new List<VisualElement>();
        readonly List<string> classes = new List<string>();
        readonly InlineStyle inlineStyle = new InlineStyle();
        VisualElement hierarchyParent;
        IPanel elementPanel;
        ResolvedStyle resolved;
        CustomStyle custom;
        ElementScheduler scheduler;
        bool enabledSelfValue = true;
        string elementName = "";

        // Set on the parts a control makes for itself (a field's input, a scroll view's viewport...).
        internal bool isPart;
        internal Dictionary<string, string> customProperties;
        internal int styleVersion = -1;
        internal IStyle styleCache;
        internal bool repaintPending;

        public VisualElement()
        {
            layout = new Rect(0, 0, float.NaN, float.NaN);
        }

        public string name
        {
            get => elementName;
            set { elementName = value; StyleSheetRules.version++; }
        }

        public object userData { get; set; }
        public string tooltip { get; set; }
        public PickingMode pickingMode { get; set; }
        public UsageHints usageHints { get; set; }
        public Action<MeshGenerationContext> generateVisualContent { get; set; }

        public IStyle style => inlineStyle;
        internal IStyle computedStyle => StyleSheetRules.Compute(this, inlineStyle);
        public IResolvedStyle resolvedStyle => resolved ??= new ResolvedStyle(this);
        public ICustomStyle customStyle => custom ??= new CustomStyle(this);
        public VisualElementStyleSheetSet styleSheets => new VisualElementStyleSheetSet(this);
        internal List<StyleSheet> sheetList;
        public IVisualElementScheduler schedule => scheduler ??= new ElementScheduler(this);

        // ---- hierarchy ----

        public Hierarchy hierarchy => new Hierarchy(this);
        internal List<VisualElement> ownChildren => children;
        public VisualElement parent => hierarchyParent;
        public virtual VisualElement contentContainer => this;
        public IPanel panel => elementPanel;

        public int childCount => contentContainer == this ? children.Count : contentContainer.childCount;
        public VisualElement this[int key] => contentContainer == this ? children[key] : contentContainer[key];
        public IEnumerable<VisualElement> Children() => contentContainer == this ? children.ToArray() : contentContainer.Children();
        public VisualElement ElementAt(int index) => this[index];
        public int IndexOf(VisualElement element) => contentContainer == this ? children.IndexOf(element) : contentContainer.IndexOf(element);

        /// <summary>
        /// When contentContainer is null the child is dropped silently here, while Unity throws
        /// InvalidOperationException.
        /// </summary>
        public void Add(VisualElement child)
        {
            if (contentContainer == this) HierarchyInsert(children.Count, child);
            else contentContainer?.Add(child);
        }

        public void Insert(int index, VisualElement element)
        {
            if (contentContainer == this) HierarchyInsert(index, element);
            else contentContainer?.Insert(index, element);
        }

        public void Remove(VisualElement element)
        {
            if (contentContainer == this) HierarchyRemove(element);
            else contentContainer?.Remove(element);
        }

        public void RemoveAt(int index) => Remove(this[index]);

        public void Clear()
        {
            if (contentContainer == this) HierarchyClear();
            else contentContainer?.Clear();
        }

        public void RemoveFromHierarchy() => hierarchyParent?.HierarchyRemove(this);

        // True when child is this element or below it.
        public bool Contains(VisualElement child)
        {
            for (var e = child; e != null; e = e.hierarchyParent)
                if (e == this) return true;
            return false;
        }

        public T GetFirstAncestorOfType<T>() where T : class
        {
            for (var e = hierarchyParent; e != null; e = e.hierarchyParent)
                if (e is T found) return found;
            return null;
        }

        public void BringToFront()
        {
            if (hierarchyParent == null) return;
            hierarchyParent.children.Remove(this);
            hierarchyParent.children.Add(this);
        }

        public void SendToBack()
        {
            if (hierarchyParent == null) return;
            hierarchyParent.children.Remove(this);
            hierarchyParent.children.Insert(0, this);
        }

        public void PlaceBehind(VisualElement sibling) => PlaceBeside(sibling, 0);
        public void PlaceInFront(VisualElement sibling) => PlaceBeside(sibling, 1);

        /// <summary>
        /// Unity's PlaceBehind and PlaceInFront throw on a null sibling or one that isn't a
        /// sibling. This stub instead returns quietly on a null or parentless sibling, and first
        /// moves this element into the sibling's parent when their parents differ.
        /// </summary>
        void PlaceBeside(VisualElement sibling, int offset)
        {
            if (sibling == null || sibling.hierarchyParent == null) return;
            var list = sibling.hierarchyParent.children;
            if (hierarchyParent != sibling.hierarchyParent) sibling.hierarchyParent.HierarchyInsert(0, this);
            list.Remove(this);
            list.Insert(list.IndexOf(sibling) + offset, this);
        }

        internal void HierarchyInsert(int index, VisualElement child)
        {
            if (child == null) throw new ArgumentNullException(nameof(child));
            if (child == this || child.Contains(this)) throw new InvalidOperationException("Cannot add an element to itself or to one of its children.");
            if (child.hierarchyParent == this)
            {
                int at = children.IndexOf(child);
                children.RemoveAt(at);
                if (at < index) index--;
                children.Insert(Math.Min(index, children.Count), child);
                return;
            }
            child.RemoveFromHierarchy();
            StyleSheetRules.version++;
            children.Insert(Math.Min(index, children.Count), child);
            child.hierarchyParent = this;
            if (elementPanel != null) child.SetPanel(elementPanel);
        }

        internal void HierarchyRemove(VisualElement child)
        {
            if (child == null || child.hierarchyParent != this) return;
            if (child.elementPanel != null) child.SetPanel(null);
            children.Remove(child);
            child.hierarchyParent = null;
            StyleSheetRules.version++;
        }

        internal void HierarchyClear()
        {
            foreach (var child in children.ToArray()) HierarchyRemove(child);
        }

        // Moves this element and everything under it into a panel (or out of it), sending
        // DetachFromPanelEvent before leaving and AttachToPanelEvent after joining.
        internal void SetPanel(IPanel newPanel)
        {
            var old = elementPanel;
            if (old == newPanel) return;
            if (old != null) SendToSubtree(this, e => e.SendEvent(DetachFromPanelEvent.GetPooled()));
            if (old != null && newPanel == null) (old.focusController?.focusedElement as VisualElement)?.BlurIfUnder(this);
            SetPanelQuietly(this, newPanel);
            if (newPanel != null) SendToSubtree(this, e => e.SendEvent(AttachToPanelEvent.GetPooled()));
        }

        void BlurIfUnder(VisualElement root)
        {
            if (root.Contains(this)) Blur();
        }

        static void SetPanelQuietly(VisualElement e, IPanel p)
        {
            e.elementPanel = p;
            if (p == null) e.layout = new Rect(0, 0, float.NaN, float.NaN);
            foreach (var child in e.children) SetPanelQuietly(child, p);
        }

        static void SendToSubtree(VisualElement e, Action<VisualElement> send)
        {
            send(e);
            foreach (var child in e.children.ToArray()) SendToSubtree(child, send);
        }

        // ---- classes ----

        public void AddToClassList(string className)
        {
            if (string.IsNullOrEmpty(className) || classes.Contains(className)) return;
            classes.Add(className);
            StyleSheetRules.version++;
        }

        public void RemoveFromClassList(string className)
        {
            if (classes.Remove(className)) StyleSheetRules.version++;
        }

        public void ToggleInClassList(string className) => EnableInClassList(className, !ClassListContains(className));

        public void EnableInClassList(string className, bool enable)
        {
            if (enable) AddToClassList(className);
            else RemoveFromClassList(className);
        }

        public bool ClassListContains(string cls) => classes.Contains(cls);
        public IEnumerable<string> GetClasses() => classes.ToArray();

        // ---- enabled, visible, focus ----

        public bool enabledSelf => enabledSelfValue;
        public bool enabledInHierarchy => enabledSelfValue && (hierarchyParent == null || hierarchyParent.enabledInHierarchy);

        public void SetEnabled(bool value)
        {
            enabledSelfValue = value;
            EnableInClassList(disabledUssClassName, !value);
        }

        public bool visible
        {
            get => resolvedStyle.visibility == Visibility.Visible;
            set => style.visibility = value ? Visibility.Visible : Visibility.Hidden;
        }

        public override FocusController focusController => elementPanel?.focusController;

        public override bool canGrabFocus => focusable && elementPanel != null && enabledInHierarchy && visible && IsDisplayed();

        internal bool IsDisplayed()
        {
            for (var e = this; e != null; e = e.hierarchyParent)
                if (e.resolvedStyle.display == DisplayStyle.None) return false;
            return true;
        }

        // ---- layout and coordinates ----

        public Rect layout { get; internal set; }

        public Rect contentRect
        {
            get
            {
                var s = resolvedStyle;
                float l = s.paddingLeft + s.borderLeftWidth, t = s.paddingTop + s.borderTopWidth;
                return new Rect(l, t, layout.width - l - s.paddingRight - s.borderRightWidth,
                    layout.height - t - s.paddingBottom - s.borderBottomWidth);
            }
        }

        internal bool ContainsPoint(Vector2 localPoint) =>
            localPoint.x >= 0 && localPoint.y >= 0 && localPoint.x <= layout.width && localPoint.y <= layout.height;

        // The element's top-left corner in panel coordinates (layout offsets and translations).
        internal Vector2 WorldOrigin()
        {
            float x = 0, y = 0;
            for (var e = this; e != null; e = e.hierarchyParent)
            {
                var r = e.layout;
                var t = e.resolvedStyle.translate;
                x += (float.IsNaN(r.x) ? 0 : r.x) + t.x;
                y += (float.IsNaN(r.y) ? 0 : r.y) + t.y;
            }
            return new Vector2(x, y);
        }

        /// <summary>
        /// Only the summed offsets and translations place the box, and width and height are the raw
        /// layout size. Scale and rotation, which Unity applies, have no effect.
        /// </summary>
        public Rect worldBound
        {
            get
            {
                var o = WorldOrigin();
                return new Rect(o.x, o.y, layout.width, layout.height);
            }
        }

        /// <summary>
        /// This is only a translation, whereas Unity's world transform also carries each ancestor's
        /// rotation and scale.
        /// </summary>
        public Matrix4x4 worldTransform
        {
            get
            {
                var o = WorldOrigin();
                return Matrix4x4.Translate(new Vector3(o.x, o.y, 0));
            }
        }

        public float scaledPixelsPerPoint => elementPanel?.scaledPixelsPerPoint ?? 1f;

        public ITransform transform => this;

        Vector3 ITransform.position
        {
            get => resolvedStyle.translate;
            set => style.translate = new Translate(value.x, value.y, value.z);
        }

        Quaternion ITransform.rotation
        {
            get => Quaternion.Euler(0, 0, resolvedStyle.rotate.angle.ToDegrees());
            set => style.rotate = new Rotate(value.eulerAngles.z);
        }

        Vector3 ITransform.scale
        {
            get => resolvedStyle.scale.value;
            set => style.scale = new Scale(value);
        }

        /// <summary>
        /// This is a translation only, whereas Unity's matrix also includes rotation and scale.
        /// </summary>
        Matrix4x4 ITransform.matrix => Matrix4x4.Translate(resolvedStyle.translate);

        // ---- drawing ----

        public void MarkDirtyRepaint() => repaintPending = true;
    }
}
