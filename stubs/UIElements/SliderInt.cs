// Stand-in for UI Toolkit's UnityEngine.UIElements.SliderInt: an int slider.
namespace UnityEngine.UIElements
{
    public class SliderInt : BaseSlider<int>
    {
        public static readonly new string ussClassName = "unity-slider-int";

        public SliderInt() : this(null) { }

        public SliderInt(int start, int end, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0f)
            : this(null, start, end, direction, pageSize) { }

        public SliderInt(string label, int start = 0, int end = 10, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0f)
            : base(label, start, end, direction, pageSize)
        {
            AddToClassList(ussClassName);
        }
    }
}
