// Stand-in for UnityEngine.RenderTextureDescriptor: the settings of a render texture.
namespace UnityEngine
{
    public struct RenderTextureDescriptor
    {
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat = RenderTextureFormat.Default, int depthBufferBits = 0)
        {
            this.width = width;
            this.height = height;
            this.colorFormat = colorFormat;
            this.depthBufferBits = depthBufferBits;
            msaaSamples = 1;
        }

        public RenderTextureDescriptor(int width, int height, Experimental.Rendering.GraphicsFormat colorFormat, int depthBufferBits)
            : this(width, height, RenderTextureFormat.ARGB32, depthBufferBits)
        {
            graphicsFormat = colorFormat;
        }

        public Experimental.Rendering.GraphicsFormat graphicsFormat { get; set; }

        public int width { get; set; }
        public int height { get; set; }
        public RenderTextureFormat colorFormat { get; set; }
        public int depthBufferBits { get; set; }
        public int msaaSamples { get; set; }
    }
}
