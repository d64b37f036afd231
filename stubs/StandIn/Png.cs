// Part of the stand-ins (not an outside API): reads PNG files for Texture2D.LoadImage.
// Pixels are row by row from the bottom, as textures keep them.
using System;
using System.IO;
using System.IO.Compression;
using UnityEngine;

namespace StandIn
{
    internal static class Png
    {
        static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        internal static bool IsPng(byte[] data) => data != null && data.Length > 8 && data.AsSpan(0, 8).SequenceEqual(Signature);

        internal static bool TryDecode(byte[] data, out int width, out int height, out Color32[] pixels)
        {
            width = height = 0;
            pixels = null;
            if (!IsPng(data)) return false;
            int bitDepth = 0, colorType = 0, interlace = 0;
            byte[] palette = null, alpha = null;
            var idat = new MemoryStream();
            int pos = 8;
            while (pos + 8 <= data.Length)
            {
                int len = ReadInt(data, pos);
                string type = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                int body = pos + 8;
                if (len < 0 || body + len > data.Length) return false;
                switch (type)
                {
                    case "IHDR":
                        width = ReadInt(data, body);
                        height = ReadInt(data, body + 4);
                        bitDepth = data[body + 8];
                        colorType = data[body + 9];
                        interlace = data[body + 12];
                        break;
                    case "PLTE":
                        palette = data.AsSpan(body, len).ToArray();
                        break;
                    case "tRNS":
                        alpha = data.AsSpan(body, len).ToArray();
                        break;
                    case "IDAT":
                        idat.Write(data, body, len);
                        break;
                }
                if (type == "IEND") break;
                pos = body + len + 4;
            }
            // Interlaced (Adam7) PNGs make this decode return false, unlike Unity's
            // Texture2D.LoadImage, which reads them.
            if (width <= 0 || height <= 0 || interlace != 0) return false;
            int channels = colorType switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
            if (channels == 0) return false;
            int bitsPerPixel = channels * bitDepth;
            int stride = (width * bitsPerPixel + 7) / 8;
            int bpp = Math.Max(1, bitsPerPixel / 8);
            var raw = new byte[(stride + 1) * height];
            idat.Position = 0;
            using (var z = new ZLibStream(idat, CompressionMode.Decompress))
            {
                int read = 0, n;
                while (read < raw.Length && (n = z.Read(raw, read, raw.Length - read)) > 0) read += n;
                if (read < raw.Length) return false;
            }
            var prev = new byte[stride];
            var line = new byte[stride];
            pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
            {
                int off = y * (stride + 1);
                byte filter = raw[off];
                Array.Copy(raw, off + 1, line, 0, stride);
                Unfilter(filter, line, prev, bpp);
                int row = (height - 1 - y) * width;
                for (int x = 0; x < width; x++) pixels[row + x] = Pixel(line, x, colorType, bitDepth, palette, alpha);
                (prev, line) = (line, prev);
            }
            return true;
        }

        static int ReadInt(byte[] d, int i) => (d[i] << 24) | (d[i + 1] << 16) | (d[i + 2] << 8) | d[i + 3];

        static void Unfilter(byte filter, byte[] line, byte[] prev, int bpp)
        {
            for (int i = 0; i < line.Length; i++)
            {
                int a = i >= bpp ? line[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                int add = filter switch
                {
                    1 => a,
                    2 => b,
                    3 => (a + b) / 2,
                    4 => Paeth(a, b, c),
                    _ => 0
                };
                line[i] = (byte)(line[i] + add);
            }
        }

        static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }

        // Sample i of a line, scaled to 0..255.
        static byte Sample(byte[] line, int i, int bitDepth)
        {
            if (bitDepth == 8) return line[i];
            if (bitDepth == 16) return line[i * 2];
            int perByte = 8 / bitDepth;
            int shift = 8 - bitDepth * (i % perByte + 1);
            return (byte)((line[i / perByte] >> shift) & ((1 << bitDepth) - 1));
        }

        static byte Scale(byte v, int bitDepth) => bitDepth >= 8 ? v : (byte)(v * 255 / ((1 << bitDepth) - 1));

        static Color32 Pixel(byte[] line, int x, int colorType, int bitDepth, byte[] palette, byte[] alpha)
        {
            switch (colorType)
            {
                case 0:
                {
                    byte g = Scale(Sample(line, x, bitDepth), bitDepth);
                    return new Color32(g, g, g, 255);
                }
                case 2:
                    return new Color32(Sample(line, x * 3, bitDepth), Sample(line, x * 3 + 1, bitDepth), Sample(line, x * 3 + 2, bitDepth), 255);
                case 3:
                {
                    int i = Sample(line, x, bitDepth);
                    if (palette == null || i * 3 + 2 >= palette.Length) return new Color32(0, 0, 0, 255);
                    byte a = alpha != null && i < alpha.Length ? alpha[i] : (byte)255;
                    return new Color32(palette[i * 3], palette[i * 3 + 1], palette[i * 3 + 2], a);
                }
                case 4:
                {
                    byte g = Sample(line, x * 2, bitDepth);
                    return new Color32(g, g, g, Sample(line, x * 2 + 1, bitDepth));
                }
                default:
                    return new Color32(Sample(line, x * 4, bitDepth), Sample(line, x * 4 + 1, bitDepth),
                        Sample(line, x * 4 + 2, bitDepth), Sample(line, x * 4 + 3, bitDepth));
            }
        }
    }
}
