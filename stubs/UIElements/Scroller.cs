// Stand-in for UI Toolkit's UnityEngine.UIElements.Scroller: a scroll bar (a slider between two arrow buttons);
// a new value raises valueChanged.
using System;

namespace UnityEngine.UIElements
{
    public class Scroller : VisualElement
    {
        public static readonly string ussClassName = "unity-scroller";

        float current;

        public Scroller() : this(0, 0, null) { }

        public Scroller(float lowValue, float highValue, Action<float> valueChanged, SliderDirection direction = SliderDirection.Vertical)
        {
            AddToClassList(ussClassName);
            slider = new Slider(lowValue, highValue, direction) { isPart = true };
            slider.RegisterCallback<ChangeEvent<float>>(e => value = e.newValue);
            lowButton = new RepeatButton(() => value -= Math.Max(1f, slider.pageSize), 250, 30) { isPart = true };
            highButton = new RepeatButton(() => value += Math.Max(1f, slider.pageSize), 250, 30) { isPart = true };
            hierarchy.Add(lowButton);
            hierarchy.Add(slider);
            hierarchy.Add(highButton);
            this.direction = direction;
            this.valueChanged = valueChanged;
        }

        public event Action<float> valueChanged;

        public Slider slider { get; }
        public RepeatButton lowButton { get; }
        public RepeatButton highButton { get; }
        /// <summary>
        /// Setting direction only stores it here, whereas Unity's setter also passes it to the
        /// slider and switches the element's layout and direction classes.
        /// </summary>
        public SliderDirection direction { get; set; }

        public float lowValue
        {
            get => slider.lowValue;
            set { slider.lowValue = value; this.value = current; }
        }

        public float highValue
        {
            get => slider.highValue;
            set { slider.highValue = value; this.value = current; }
        }

        public float value
        {
            get => current;
            set
            {
                float min = Math.Min(lowValue, highValue), max = Math.Max(lowValue, highValue);
                float v = Math.Clamp(value, min, max);
                slider.SetValueWithoutNotify(v);
                if (v == current) return;
                current = v;
                valueChanged?.Invoke(v);
            }
        }
    }
}
