// Stand-in for UnityEngine.RuntimeAnimatorController: an animator's state machine asset, known by name.
namespace UnityEngine
{
    public class RuntimeAnimatorController : Object
    {
    }
}
