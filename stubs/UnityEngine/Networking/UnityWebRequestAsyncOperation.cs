// Stand-in for UnityEngine.Networking.UnityWebRequestAsyncOperation: a sent web request, done when answered.
namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }
}
