// Stand-in for UI Toolkit's UnityEngine.UIElements.BaseSlider<T>: a labelled value kept between a low and a high value.
using System;

namespace UnityEngine.UIElements
{
    public abstract class BaseSlider<TValueType> : BaseField<TValueType> where TValueType : IComparable<TValueType>
    {
        public static readonly new string ussClassName = "unity-base-slider";
        public static readonly new string inputUssClassName = ussClassName + "__input";
        public static readonly string dragContainerUssClassName = ussClassName + "__drag-container";

        TValueType low, high;

        /// <summary>
        /// No drag manipulator is added here, so pointer presses and drags on the tracker never
        /// move the value, unlike Unity's slider; direction, pageSize and inverted are only stored
        /// and change neither layout nor classes.
        /// </summary>
        internal BaseSlider(string label, TValueType start, TValueType end, SliderDirection direction, float pageSize)
            : base(label, new VisualElement())
        {
            AddToClassList(ussClassName);
            visualInput.AddToClassList(inputUssClassName);
            var drag = new VisualElement { isPart = true };
            drag.AddToClassList(dragContainerUssClassName);
            var tracker = new VisualElement { isPart = true, pickingMode = PickingMode.Ignore };
            tracker.AddToClassList(ussClassName + "__tracker");
            var dragger = new VisualElement { isPart = true, pickingMode = PickingMode.Ignore };
            dragger.AddToClassList(ussClassName + "__dragger");
            drag.hierarchy.Add(tracker);
            drag.hierarchy.Add(dragger);
            visualInput.hierarchy.Add(drag);
            low = start;
            high = end;
            this.direction = direction;
            this.pageSize = pageSize;
        }

        public TValueType lowValue
        {
            get => low;
            set { low = value; SetValueWithoutNotify(rawValue); }
        }

        public TValueType highValue
        {
            get => high;
            set { high = value; SetValueWithoutNotify(rawValue); }
        }

        public SliderDirection direction { get; set; }
        public virtual float pageSize { get; set; }
        public bool inverted { get; set; }

        TValueType Clamp(TValueType v)
        {
            TValueType min = low.CompareTo(high) <= 0 ? low : high, max = low.CompareTo(high) <= 0 ? high : low;
            return v.CompareTo(min) < 0 ? min : v.CompareTo(max) > 0 ? max : v;
        }

        public override TValueType value
        {
            get => base.value;
            set => base.value = Clamp(value);
        }

        public override void SetValueWithoutNotify(TValueType newValue) => base.SetValueWithoutNotify(Clamp(newValue));
    }
}
