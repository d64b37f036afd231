// Stand-in for UnityEngine.ISerializationCallbackReceiver: told before its data is copied and after a copy is made.
namespace UnityEngine
{
    public interface ISerializationCallbackReceiver
    {
        void OnBeforeSerialize();

        void OnAfterDeserialize();
    }
}
