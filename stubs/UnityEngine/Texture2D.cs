// Stand-in for UnityEngine.Texture2D: an image held as pixels (row by row from the bottom); PNG in, JPEG out.
using System;
using StandIn;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public class Texture2D : Texture
    {
        int m_Width, m_Height;
        /// <summary>
        /// Every format is kept as Color32, eight bits a channel, so half and float formats hold no
        /// more precision than RGBA32.
        /// </summary>
        Color32[] m_Pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            format = textureFormat;
            Reinitialize(width, height);
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear) : this(width, height, textureFormat, mipCount > 1, linear) { }

        /// <summary>
        /// The graphics format and flags are ignored, giving an RGBA32 texture without mipmaps,
        /// where Unity uses the given format.
        /// </summary>
        public Texture2D(int width, int height, GraphicsFormat format, TextureCreationFlags flags) : this(width, height, TextureFormat.RGBA32, false) { }

        public override int width
        {
            get => m_Width;
            set => throw new NotSupportedException("Texture2D size is set by Reinitialize.");
        }

        public override int height
        {
            get => m_Height;
            set => throw new NotSupportedException("Texture2D size is set by Reinitialize.");
        }

        public TextureFormat format { get; private set; }

        internal override Color32[] Pixels => m_Pixels;

        static Texture2D Filled(Color32 c, string name)
        {
            var t = new Texture2D(4, 4) { name = name };
            for (int i = 0; i < t.m_Pixels.Length; i++) t.m_Pixels[i] = c;
            return t;
        }

        static Texture2D s_White;
        public static Texture2D whiteTexture => s_White ? s_White : s_White = Filled(new Color32(255, 255, 255, 255), "UnityWhite");

        public bool Reinitialize(int width, int height)
        {
            m_Width = Math.Max(0, width);
            m_Height = Math.Max(0, height);
            m_Pixels = new Color32[m_Width * m_Height];
            return true;
        }

        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            this.format = format;
            return Reinitialize(width, height);
        }

        public bool Resize(int width, int height) => Reinitialize(width, height);

        int Index(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Repeat)
            {
                x = ((x % m_Width) + m_Width) % m_Width;
                y = ((y % m_Height) + m_Height) % m_Height;
            }
            else
            {
                x = Mathf.Clamp(x, 0, m_Width - 1);
                y = Mathf.Clamp(y, 0, m_Height - 1);
            }
            return y * m_Width + x;
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < m_Width && y < m_Height) m_Pixels[y * m_Width + x] = color;
        }

        public void SetPixels(Color[] colors) => SetPixels(0, 0, m_Width, m_Height, colors);

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            // There is no length check: too short an array fails with IndexOutOfRangeException
            // here, whereas Unity reports its own error.
            for (int j = 0; j < blockHeight; j++)
            for (int i = 0; i < blockWidth; i++)
                m_Pixels[(y + j) * m_Width + x + i] = colors[j * blockWidth + i];
        }

        public Color32[] GetPixels32() => (Color32[])m_Pixels.Clone();

        public void SetPixels32(Color32[] colors) => SetPixels32(0, 0, m_Width, m_Height, colors);

        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors)
        {
            for (int j = 0; j < blockHeight; j++)
                Array.Copy(colors, j * blockWidth, m_Pixels, (y + j) * m_Width + x, blockWidth);
        }

        // Nothing to upload: the pixels are the texture.
        public void Apply()
        {
        }

        /// <summary>
        /// Both flags are ignored; unlike Unity, makeNoLongerReadable does not free the pixels.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false)
        {
        }

        // Copies a block of the active render texture (or of the screen, which shows nothing: black).
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            Texture from = RenderTexture.active;
            Color32[] src = from != null ? from.Pixels : null;
            for (int j = 0; j < (int)source.height; j++)
            for (int i = 0; i < (int)source.width; i++)
            {
                int sx = (int)source.x + i, sy = (int)source.y + j, dx = destX + i, dy = destY + j;
                if (dx < 0 || dy < 0 || dx >= m_Width || dy >= m_Height) continue;
                Color32 c = new Color32(0, 0, 0, 255);
                if (src != null && sx >= 0 && sy >= 0 && sx < from.width && sy < from.height) c = src[sy * from.width + sx];
                m_Pixels[dy * m_Width + dx] = c;
            }
        }

        // Reads a PNG file's pixels and takes its size.
        public bool LoadImage(byte[] data, bool markNonReadable = false)
        {
            // Only PNG is decoded here, while Unity's LoadImage also takes JPG.
            if (!Png.TryDecode(data, out int w, out int h, out Color32[] pixels)) return false;
            m_Width = w;
            m_Height = h;
            m_Pixels = pixels;
            return true;
        }

        public byte[] EncodeToJPG(int quality = 75) => Jpeg.Encode(m_Width, m_Height, m_Pixels, quality);
    }
}
