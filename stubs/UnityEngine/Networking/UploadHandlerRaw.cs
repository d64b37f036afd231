// Stand-in for UnityEngine.Networking.UploadHandlerRaw: sends the given bytes.
namespace UnityEngine.Networking
{
    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) => m_Data = data;
    }
}
