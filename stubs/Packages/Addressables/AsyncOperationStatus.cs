// Stand-in for Addressables' UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus: how a load ended.
namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus
    {
        None,
        Succeeded,
        Failed,
    }
}
