// Stand-in for UnityEngine.FindObjectsSortMode: the order FindObjectsByType returns.
namespace UnityEngine
{
    public enum FindObjectsSortMode
    {
        None,
        InstanceID
    }
}
