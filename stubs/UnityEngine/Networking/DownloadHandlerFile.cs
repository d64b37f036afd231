// Stand-in for UnityEngine.Networking.DownloadHandlerFile: writes the response body to a file.
using System.IO;

namespace UnityEngine.Networking
{
    public sealed class DownloadHandlerFile : DownloadHandler
    {
        readonly string m_Path;
        readonly bool m_Append;

        public DownloadHandlerFile(string path) : this(path, false) { }

        public DownloadHandlerFile(string path, bool append)
        {
            m_Path = path;
            m_Append = append;
        }

        public bool removeFileOnAbort { get; set; }

        public override byte[] data => null;

        public override string text => null;

        /// <summary>
        /// The whole body is written at once after the transfer, where Unity writes each chunk to
        /// the file as it arrives.
        /// </summary>
        internal override void Receive(byte[] body, bool success)
        {
            string dir = Path.GetDirectoryName(m_Path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            using (var f = new FileStream(m_Path, m_Append ? FileMode.Append : FileMode.Create, FileAccess.Write))
                f.Write(body, 0, body.Length);
        }

        internal override void Abort()
        {
            if (removeFileOnAbort && File.Exists(m_Path)) File.Delete(m_Path);
        }
    }
}
