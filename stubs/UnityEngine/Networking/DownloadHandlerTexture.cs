// Stand-in for UnityEngine.Networking.DownloadHandlerTexture: makes a Texture2D of the downloaded image.
namespace UnityEngine.Networking
{
    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        Texture2D m_Texture;

        public DownloadHandlerTexture() { }

        /// <summary>
        /// The readable argument is ignored here. In Unity, false leaves the texture's pixels
        /// unreadable from scripts.
        /// </summary>
        public DownloadHandlerTexture(bool readable) { }

        public Texture2D texture
        {
            get
            {
                if (m_Texture == null && m_Data != null)
                {
                    var tex = new Texture2D(2, 2);
                    if (tex.LoadImage(m_Data)) m_Texture = tex;
                    else error = "Failed to decode the image";
                }
                return m_Texture;
            }
        }

        public static Texture2D GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerTexture)?.texture;
    }
}
