// Stand-in for UnityEngine.Networking.DownloadHandler: receives a web response's body.
using System;
using System.Text;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        internal byte[] m_Data;

        public bool isDone { get; internal set; }

        public string error { get; internal set; }

        public virtual byte[] data => m_Data;

        public virtual string text
        {
            get
            {
                byte[] d = data;
                if (d == null) return null;
                int skip = d.Length >= 3 && d[0] == 0xEF && d[1] == 0xBB && d[2] == 0xBF ? 3 : 0;
                return Encoding.UTF8.GetString(d, skip, d.Length - skip);
            }
        }

        // Called on a worker thread with the whole body; a handler that writes a file writes it here.
        internal virtual void Receive(byte[] body, bool success) => m_Data = body;

        // Called on the frame loop when the request is over.
        internal virtual void Complete()
        {
            isDone = true;
        }

        internal virtual void Abort()
        {
        }

        public virtual void Dispose()
        {
        }
    }
}
