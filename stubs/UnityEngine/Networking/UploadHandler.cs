// Stand-in for UnityEngine.Networking.UploadHandler: the body a web request sends.
using System;

namespace UnityEngine.Networking
{
    public class UploadHandler : IDisposable
    {
        internal byte[] m_Data;

        public byte[] data => m_Data;

        public string contentType { get; set; }

        public float progress { get; internal set; }

        public virtual void Dispose()
        {
        }
    }
}
