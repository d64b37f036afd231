// Stand-in for UGUI's UnityEngine.EventSystems.RaycastResult: a UI object hit by a pointer ray.
namespace UnityEngine.EventSystems
{
    public struct RaycastResult
    {
    }
}
