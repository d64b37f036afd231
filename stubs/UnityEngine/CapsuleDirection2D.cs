// Stand-in for UnityEngine.CapsuleDirection2D: the axis of a 2D capsule.
namespace UnityEngine
{
    public enum CapsuleDirection2D
    {
        Vertical,
        Horizontal
    }
}
