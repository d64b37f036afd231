// Stand-in for UnityEngine.GL: low-level drawing; nothing is drawn.
namespace UnityEngine
{
    public static class GL
    {
        public const int QUADS = 7;

        public static void PushMatrix()
        {
        }

        public static void PopMatrix()
        {
        }

        public static void LoadPixelMatrix()
        {
        }

        public static void LoadPixelMatrix(float left, float right, float bottom, float top)
        {
        }

        public static void Begin(int mode)
        {
        }

        public static void End()
        {
        }

        public static void Vertex3(float x, float y, float z)
        {
        }

        public static void Vertex(Vector3 v)
        {
        }

        public static void TexCoord2(float x, float y)
        {
        }

        public static void Color(Color c)
        {
        }

        /// <summary>
        /// Unlike Unity, only the active RenderTexture's pixels are filled; depth is ignored and,
        /// with no target, no screen is cleared.
        /// </summary>
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f)
        {
            RenderTexture rt = RenderTexture.active;
            if (!clearColor || rt == null) return;
            Color32[] pixels = rt.Pixels;
            Color32 c = backgroundColor;
            for (int i = 0; i < pixels.Length; i++) pixels[i] = c;
        }
    }
}
