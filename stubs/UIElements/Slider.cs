// Stand-in for UI Toolkit's UnityEngine.UIElements.Slider: a float slider.
namespace UnityEngine.UIElements
{
    public class Slider : BaseSlider<float>
    {
        public static readonly new string ussClassName = "unity-slider";

        public Slider() : this(null) { }

        public Slider(float start, float end, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0f)
            : this(null, start, end, direction, pageSize) { }

        public Slider(string label, float start = 0f, float end = 10f, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0f)
            : base(label, start, end, direction, pageSize)
        {
            AddToClassList(ussClassName);
        }
    }
}
