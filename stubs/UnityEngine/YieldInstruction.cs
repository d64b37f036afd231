// Stand-in for UnityEngine.YieldInstruction: base of the objects a coroutine yields to wait.
namespace UnityEngine
{
    public class YieldInstruction
    {
    }
}
