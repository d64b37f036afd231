// Part of the stand-ins (not an outside API): writes a baseline JPEG for Texture2D.EncodeToJPG. One
// quantisation table (scaled by quality) and fixed-length Huffman codes serve all three components.
using System;
using System.IO;
using UnityEngine;

namespace StandIn
{
    internal static class Jpeg
    {
        static readonly int[] ZigZag = MakeZigZag();

        static int[] MakeZigZag()
        {
            var order = new int[64];
            int i = 0;
            for (int s = 0; s < 15; s++)
            {
                for (int k = 0; k <= s; k++)
                {
                    int r = s % 2 == 0 ? s - k : k, c = s - r;
                    if (r < 8 && c < 8) order[i++] = r * 8 + c;
                }
            }
            return order;
        }

        internal static byte[] Encode(int width, int height, Color32[] pixels, int quality)
        {
            quality = Mathf.Clamp(quality, 1, 100);
            int scale = quality < 50 ? 5000 / quality : 200 - quality * 2;
            var quant = new int[64];
            for (int v = 0; v < 8; v++)
            for (int u = 0; u < 8; u++)
                quant[v * 8 + u] = Mathf.Clamp(((8 + (u + v) * 6) * scale + 50) / 100, 1, 255);

            var o = new MemoryStream();
            void Marker(int m, byte[] body)
            {
                o.WriteByte(0xFF);
                o.WriteByte((byte)m);
                o.WriteByte((byte)((body.Length + 2) >> 8));
                o.WriteByte((byte)(body.Length + 2));
                o.Write(body, 0, body.Length);
            }
            o.WriteByte(0xFF);
            o.WriteByte(0xD8);
            var dqt = new byte[65];
            for (int i = 0; i < 64; i++) dqt[1 + i] = (byte)quant[ZigZag[i]];
            Marker(0xDB, dqt);
            Marker(0xC0, new byte[] { 8, (byte)(height >> 8), (byte)height, (byte)(width >> 8), (byte)width, 3, 1, 0x11, 0, 2, 0x11, 0, 3, 0x11, 0 });
            // DC: 12 categories, 4-bit codes. AC: 162 run/size symbols, 8-bit codes.
            var dht = new MemoryStream();
            dht.WriteByte(0x00);
            for (int len = 1; len <= 16; len++) dht.WriteByte((byte)(len == 4 ? 12 : 0));
            for (int s = 0; s < 12; s++) dht.WriteByte((byte)s);
            dht.WriteByte(0x10);
            for (int len = 1; len <= 16; len++) dht.WriteByte((byte)(len == 8 ? 162 : 0));
            var acSymbols = new int[162];
            int n = 0;
            acSymbols[n++] = 0x00;
            acSymbols[n++] = 0xF0;
            for (int run = 0; run < 16; run++)
            for (int size = 1; size <= 10; size++)
                acSymbols[n++] = (run << 4) | size;
            var acCode = new int[256];
            for (int i = 0; i < 162; i++)
            {
                dht.WriteByte((byte)acSymbols[i]);
                acCode[acSymbols[i]] = i;
            }
            Marker(0xC4, dht.ToArray());
            Marker(0xDA, new byte[] { 3, 1, 0x00, 2, 0x00, 3, 0x00, 0, 63, 0 });

            int bitBuf = 0, bitCount = 0;
            void Bits(int value, int count)
            {
                for (int i = count - 1; i >= 0; i--)
                {
                    bitBuf = (bitBuf << 1) | ((value >> i) & 1);
                    if (++bitCount < 8) continue;
                    o.WriteByte((byte)bitBuf);
                    if (bitBuf == 0xFF) o.WriteByte(0);
                    bitBuf = 0;
                    bitCount = 0;
                }
            }
            int Category(int v)
            {
                v = Math.Abs(v);
                int c = 0;
                while (v > 0)
                {
                    c++;
                    v >>= 1;
                }
                return c;
            }
            void Value(int v, int cat) => Bits(v >= 0 ? v : v + (1 << cat) - 1, cat);

            var block = new float[64];
            var tmp = new float[64];
            var prevDc = new int[3];
            for (int by = 0; by < height; by += 8)
            for (int bx = 0; bx < width; bx += 8)
            for (int comp = 0; comp < 3; comp++)
            {
                for (int y = 0; y < 8; y++)
                for (int x = 0; x < 8; x++)
                {
                    int px = Math.Min(bx + x, width - 1), py = Math.Min(by + y, height - 1);
                    Color32 c = pixels[(height - 1 - py) * width + px];
                    float v = comp == 0 ? 0.299f * c.r + 0.587f * c.g + 0.114f * c.b
                        : comp == 1 ? -0.168736f * c.r - 0.331264f * c.g + 0.5f * c.b + 128f
                        : 0.5f * c.r - 0.418688f * c.g - 0.081312f * c.b + 128f;
                    block[y * 8 + x] = v - 128f;
                }
                Dct(block, tmp);
                int dc = (int)Math.Round(block[0] / quant[0]);
                int diff = dc - prevDc[comp];
                prevDc[comp] = dc;
                int cat = Category(diff);
                Bits(cat, 4);
                Value(diff, cat);
                int zeros = 0;
                for (int i = 1; i < 64; i++)
                {
                    int q = (int)Math.Round(block[ZigZag[i]] / quant[ZigZag[i]]);
                    q = Mathf.Clamp(q, -1023, 1023);
                    if (q == 0)
                    {
                        zeros++;
                        continue;
                    }
                    while (zeros > 15)
                    {
                        Bits(acCode[0xF0], 8);
                        zeros -= 16;
                    }
                    int size = Category(q);
                    Bits(acCode[(zeros << 4) | size], 8);
                    Value(q, size);
                    zeros = 0;
                }
                if (zeros > 0) Bits(acCode[0x00], 8);
            }
            if (bitCount > 0) Bits(0x7F, 8 - bitCount);
            o.WriteByte(0xFF);
            o.WriteByte(0xD9);
            return o.ToArray();
        }

        // 2D DCT-II of an 8x8 block in place (rows, then columns).
        static void Dct(float[] b, float[] tmp)
        {
            for (int pass = 0; pass < 2; pass++)
            {
                float[] src = pass == 0 ? b : tmp, dst = pass == 0 ? tmp : b;
                for (int line = 0; line < 8; line++)
                for (int k = 0; k < 8; k++)
                {
                    double sum = 0;
                    for (int i = 0; i < 8; i++)
                        sum += src[pass == 0 ? line * 8 + i : i * 8 + line] * Math.Cos((2 * i + 1) * k * Math.PI / 16);
                    dst[pass == 0 ? line * 8 + k : k * 8 + line] = (float)(sum * (k == 0 ? Math.Sqrt(0.125) : 0.5));
                }
            }
        }
    }
}
