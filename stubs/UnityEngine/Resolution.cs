// Stand-in for UnityEngine.Resolution: a screen mode.
namespace UnityEngine
{
    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public int refreshRate { get; set; }

        public RefreshRate refreshRateRatio => new RefreshRate { numerator = (uint)refreshRate, denominator = 1 };

        // The display it belongs to; there is one.
        public int displayIndex => 0;

        public override string ToString() => width + " x " + height + " @ " + refreshRate + "Hz";
    }
}
