// Stand-in for UI Toolkit's UnityEngine.UIElements.ScrollView: a viewport showing part of its content
// container; the scroll offset (the scrollers' values) moves the content.
using System;

namespace UnityEngine.UIElements
{
    public class ScrollView : VisualElement
    {
        public static readonly string ussClassName = "unity-scroll-view";

        readonly VisualElement content;
        ScrollViewMode viewMode;

        public ScrollView() : this(ScrollViewMode.Vertical) { }

        public ScrollView(ScrollViewMode scrollViewMode)
        {
            AddToClassList(ussClassName);
            contentViewport = new VisualElement { name = "unity-content-viewport", isPart = true };
            contentViewport.AddToClassList(ussClassName + "__content-viewport");
            contentViewport.style.flexGrow = 1;
            contentViewport.style.overflow = Overflow.Hidden;
            content = new VisualElement { name = "unity-content-container", isPart = true };
            content.AddToClassList(ussClassName + "__content-container");
            contentViewport.hierarchy.Add(content);
            hierarchy.Add(contentViewport);
            horizontalScroller = new Scroller(0, 0, _ => UpdateContent(), SliderDirection.Horizontal) { name = "unity-horizontal-scroller", isPart = true };
            verticalScroller = new Scroller(0, 0, _ => UpdateContent(), SliderDirection.Vertical) { name = "unity-vertical-scroller", isPart = true };
            horizontalScroller.style.display = DisplayStyle.None;
            // Both scrollers stay hidden, and the two visibility settings are never read, whereas
            // Unity shows scroll bars as those settings and the content size require.
            verticalScroller.style.display = DisplayStyle.None;
            hierarchy.Add(horizontalScroller);
            hierarchy.Add(verticalScroller);
            contentViewport.RegisterCallback<GeometryChangedEvent>(_ => UpdateRanges());
            content.RegisterCallback<GeometryChangedEvent>(_ => UpdateRanges());
            mode = scrollViewMode;
        }

        public override VisualElement contentContainer => content;
        public VisualElement contentViewport { get; }
        public Scroller horizontalScroller { get; }
        public Scroller verticalScroller { get; }
        public ScrollerVisibility horizontalScrollerVisibility { get; set; }
        public ScrollerVisibility verticalScrollerVisibility { get; set; }
        /// <summary>
        /// No wheel handler reads this value here, whereas Unity's ScrollView scrolls by it on
        /// mouse wheel events.
        /// </summary>
        public float mouseWheelScrollSize { get; set; } = 18f;

        public ScrollViewMode mode
        {
            get => viewMode;
            set
            {
                viewMode = value;
                content.style.flexDirection = value == ScrollViewMode.Horizontal ? FlexDirection.Row : FlexDirection.Column;
            }
        }

        public Vector2 scrollOffset
        {
            get => new Vector2(horizontalScroller.value, verticalScroller.value);
            set
            {
                UpdateRanges();
                horizontalScroller.value = value.x;
                verticalScroller.value = value.y;
            }
        }

        // Scrolls the least needed so that child is inside the viewport.
        public void ScrollTo(VisualElement child)
        {
            // A null child or one outside the content returns quietly here, whereas Unity throws
            // ArgumentNullException or ArgumentException.
            if (child == null || !content.Contains(child)) return;
            UpdateRanges();
            var r = content.WorldToLocal(child.worldBound);
            var view = contentViewport.layout;
            var offset = scrollOffset;
            if (r.y < offset.y) offset.y = r.y;
            else if (r.yMax > offset.y + view.height) offset.y = r.yMax - view.height;
            if (r.x < offset.x) offset.x = r.x;
            else if (r.xMax > offset.x + view.width) offset.x = r.xMax - view.width;
            scrollOffset = offset;
        }

        void UpdateRanges()
        {
            float w = content.layout.width - contentViewport.layout.width, h = content.layout.height - contentViewport.layout.height;
            horizontalScroller.highValue = float.IsNaN(w) ? 0 : Math.Max(0, w);
            verticalScroller.highValue = float.IsNaN(h) ? 0 : Math.Max(0, h);
        }

        void UpdateContent() => content.transform.position = new Vector3(-horizontalScroller.value, -verticalScroller.value, 0);
    }
}
