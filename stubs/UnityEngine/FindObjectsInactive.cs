// Stand-in for UnityEngine.FindObjectsInactive: whether the Find calls include inactive objects.
namespace UnityEngine
{
    public enum FindObjectsInactive
    {
        Exclude,
        Include
    }
}
