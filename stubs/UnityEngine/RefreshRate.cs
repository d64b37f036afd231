// Stand-in for UnityEngine.RefreshRate: a display's refresh rate as a fraction.
namespace UnityEngine
{
    public struct RefreshRate
    {
        public uint numerator;
        public uint denominator;

        public double value => denominator == 0 ? 0.0 : (double)numerator / denominator;
    }
}
