// Stand-in for UnityEngine.WaitForFixedUpdate: a coroutine resumes on the next frame.
namespace UnityEngine
{
    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }
}
