// Stand-in for UnityEngine.RenderTexture: a texture that cameras and Blit write into; holds pixels.
using System.Collections.Generic;

namespace UnityEngine
{
    public class RenderTexture : Texture
    {
        static readonly List<RenderTexture> s_Pool = new List<RenderTexture>();
        Color32[] m_Pixels;
        int m_Width, m_Height;

        public RenderTexture(int width, int height, int depth)
            : this(width, height, depth, RenderTextureFormat.Default, RenderTextureReadWrite.Default) { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
            : this(width, height, depth, format, RenderTextureReadWrite.Default) { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            // The readWrite argument is ignored in this stub, whereas Unity uses it to choose
            // linear or sRGB color conversion.
            m_Width = width;
            m_Height = height;
            this.depth = depth;
            this.format = format;
        }

        public RenderTexture(RenderTextureDescriptor desc) : this(desc.width, desc.height, desc.depthBufferBits, desc.colorFormat) { }

        public static RenderTexture active { get; set; }

        public override int width
        {
            get => m_Width;
            set
            {
                m_Width = value;
                m_Pixels = null;
            }
        }

        public override int height
        {
            get => m_Height;
            set
            {
                m_Height = value;
                m_Pixels = null;
            }
        }

        public int depth { get; set; }

        public RenderTextureFormat format { get; set; }

        public int antiAliasing { get; set; } = 1;

        public RenderTextureDescriptor descriptor => new RenderTextureDescriptor(m_Width, m_Height, format, depth);

        internal override Color32[] Pixels
        {
            get
            {
                if (m_Pixels == null || m_Pixels.Length != m_Width * m_Height) m_Pixels = new Color32[m_Width * m_Height];
                return m_Pixels;
            }
        }

        public bool Create() => true;

        public void Release() => m_Pixels = null;

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0,
            RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            for (int i = 0; i < s_Pool.Count; i++)
            {
                RenderTexture rt = s_Pool[i];
                // This stub reuses a pooled texture when only width, height and format match, so
                // the texture keeps its old depth and the depthBuffer argument is ignored; Unity
                // also matches depth.
                if (rt && rt.m_Width == width && rt.m_Height == height && rt.format == format)
                {
                    s_Pool.RemoveAt(i);
                    rt.m_Pixels = null;
                    return rt;
                }
            }
            return new RenderTexture(width, height, depthBuffer, format, readWrite);
        }

        public static RenderTexture GetTemporary(RenderTextureDescriptor desc)
            => GetTemporary(desc.width, desc.height, desc.depthBufferBits, desc.colorFormat);

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp && !s_Pool.Contains(temp)) s_Pool.Add(temp);
        }
    }
}
