// Stand-in for UnityEngine.Graphics: copies between textures (pixels are copied; nothing is drawn).
namespace UnityEngine
{
    public static class Graphics
    {
        // Scales the source's pixels (nearest) into the destination, or into the active render texture.
        public static void Blit(Texture source, RenderTexture dest)
        {
            RenderTexture target = dest != null ? dest : RenderTexture.active;
            if (target == null) return;
            Color32[] to = target.Pixels;
            Color32[] from = source != null ? source.Pixels : null;
            for (int y = 0; y < target.height; y++)
            for (int x = 0; x < target.width; x++)
            {
                Color32 c = default;
                if (from != null && from.Length > 0)
                {
                    int sx = x * source.width / target.width, sy = y * source.height / target.height;
                    c = from[sy * source.width + sx];
                }
                to[y * target.width + x] = c;
            }
        }

        /// <summary>
        /// The material is ignored in this stub, unlike Unity, which draws the source through the
        /// material's shader.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat) => Blit(source, dest);

        public static void SetRenderTarget(RenderTexture rt) => RenderTexture.active = rt;

        public static void CopyTexture(Texture src, Texture dst)
        {
            Color32[] from = src.Pixels, to = dst.Pixels;
            if (from == null || to == null) return;
            System.Array.Copy(from, to, System.Math.Min(from.Length, to.Length));
        }
    }
}
