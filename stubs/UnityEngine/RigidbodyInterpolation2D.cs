// Stand-in for UnityEngine.RigidbodyInterpolation2D: how a 2D body is smoothed between physics steps.
namespace UnityEngine
{
    public enum RigidbodyInterpolation2D
    {
        None,
        Interpolate,
        Extrapolate
    }
}
