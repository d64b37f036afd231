// Stand-in for UnityEngine.Networking.DownloadHandlerAudioClip: makes an AudioClip of the downloaded sound.
namespace UnityEngine.Networking
{
    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly string m_Name;
        AudioClip m_Clip;

        /// <summary>
        /// The audioType argument is ignored here, unlike Unity, which decodes the downloaded data
        /// by that type.
        /// </summary>
        public DownloadHandlerAudioClip(string url, AudioType audioType)
        {
            m_Name = System.IO.Path.GetFileNameWithoutExtension(url ?? "");
        }

        public DownloadHandlerAudioClip(System.Uri uri, AudioType audioType) : this(uri?.ToString(), audioType) { }

        public bool streamAudio { get; set; }

        public AudioClip audioClip => m_Clip ??= m_Data != null ? AudioClip.FromFile(m_Name, m_Data) : null;

        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.audioClip;
    }
}
