// Stand-in for UnityEngine.AudioDataLoadState.
namespace UnityEngine
{
    public enum AudioDataLoadState
    {
        Unloaded,
        Loading,
        Loaded,
        Failed
    }
}
