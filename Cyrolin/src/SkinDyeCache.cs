/*
 * Makes recoloured copies of sprites. Each source texture's sprites are packed with a 2-pixel
 * border into a grid sheet. Every colour found in a lookup table, built from the palette and the
 * three dye names, is swapped, and new sprites are cut from the result. Prepare groups sprites by
 * texture and passes each group to PreparePage, which packs the sheet or reuses a packing from a
 * shared Sources, then recolours it through a GPU bake when allowed and available or a per-pixel
 * CPU loop otherwise. Glowing caches make six pages per sheet, one per glow phase, and ordinary
 * ones make one. The textures and sprites it creates belong to the cache and are destroyed when
 * the last holder calls Dispose.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

public sealed class SkinDyeCache : IDisposable
{
    /// <summary>
    /// Main, accent and metal dye names, in the order they are passed to SkinDye.Lut.
    /// </summary>
    readonly string[] dyes;
    static readonly int KeysId = Shader.PropertyToID("_Keys");
    static readonly int ValuesId = Shader.PropertyToID("_Values");
    static readonly int CountId = Shader.PropertyToID("_Count");
    static readonly int SourceSizeId = Shader.PropertyToID("_SourceSize");
    /// <summary>
    /// Maps each prepared source sprite to its dyed copies, one per page in the matching entry of
    /// textures.
    /// </summary>
    readonly Dictionary<Sprite, Sprite[]> sprites = new Dictionary<Sprite, Sprite[]>();
    /// <summary>
    /// One array per prepared sheet: six glow-phase pages when glow is set, otherwise one.
    /// </summary>
    readonly List<Texture2D[]> textures = new List<Texture2D[]>();
    readonly bool glow;
    /// <summary>
    /// Holder count: the constructor counts as one, Retain adds one, and Dispose frees resources
    /// only when the count reaches zero.
    /// </summary>
    int references = 1;
    /// <summary>
    /// Static switch and counters shared by every cache; GPU baking is tried only while UseGpuBake
    /// is true, and the counters tally per-step outcomes across all caches.
    /// </summary>
    public static bool UseGpuBake;
    public static bool LastBakeUsedGpu;
    public static int GpuBakeCount;
    public static int CpuFallbackCount;
    const string BAKE_SHADER = "Hidden/Cyrolin/SkinDyeBake";
    /// <summary>
    /// Larger tables skip the GPU path; the same value also serves as the opaque alpha written into
    /// LUT texels.
    /// </summary>
    const int GPU_MAX_KEYS = 255;
    static Material bakeMaterial;
    /// <summary>
    /// Set after the first lookup, so a missing shader is searched for and reported only once.
    /// </summary>
    static bool bakeMaterialTried;

    /// <summary>
    /// Layout of one source texture's sprites in a packed grid: From holds each sprite's padded
    /// source region, To the corner of its cell, Rects the sprite's exact rectangle inside the
    /// sheet, and Pixels a cached packed copy for CPU dyeing.
    /// </summary>
    internal sealed class PackedSheet
    {
        public Texture2D Source;
        public Color32[] Pixels;
        public int Width;
        public int Height;
        public readonly Dictionary<Sprite, Rect> Rects = new Dictionary<Sprite, Rect>();
        public readonly List<RectInt> From = new List<RectInt>();
        public readonly List<Vector2Int> To = new List<Vector2Int>();
    }

    public SkinDyeCache(string main, string accent, string metal, bool exotic)
    {
        dyes = new[] { main, accent, metal };
        glow = exotic;
    }

    public SkinDyeCache Retain()
    {
        references++;
        return this;
    }

    public void Prepare(Sprite[] source, string paletteKey, Sources shared = null)
    {
        // A null array or an unknown palette key leaves the cache unchanged, so Get keeps
        // returning the originals.
        if (source == null || !SkinDyeTable.Palettes.TryGetValue(paletteKey, out var palette)) return;
        var pages = new Dictionary<Texture2D, List<Sprite>>();
        foreach (var sprite in source)
        {
            // Sprites already prepared are skipped, so calling Prepare again with overlapping
            // arrays adds only the new ones.
            if (sprite == null || sprites.ContainsKey(sprite)) continue;
            if (!pages.TryGetValue(sprite.texture, out var page)) pages[sprite.texture] = page = new List<Sprite>();
            page.Add(sprite);
        }
        foreach (var entry in pages) PreparePage(entry.Key, entry.Value, palette, shared);
    }

    void PreparePage(Texture2D source, List<Sprite> page, SkinDye.Colour[] palette, Sources shared)
    {
        // A shared layout is reused only when its key sprite matches and it holds as many sprites
        // as this page; otherwise a fresh one is packed and replaces the shared entry.
        if (shared == null || !shared.Pages.TryGetValue(page[0], out var packed) || packed.Rects.Count != page.Count)
        {
            packed = Pack(source, page);
            if (shared != null) shared.Pages[page[0]] = packed;
        }
        // Set on every use because both the GPU bake and the pixel copy read from it.
        packed.Source = source;
        var pages = Recolour(packed, palette);
        textures.Add(pages);
        foreach (var sprite in page)
        {
            var dyed = new Sprite[pages.Length];
            for (var i = 0; i < dyed.Length; i++)
            {
                // sprite.pivot is measured from the untrimmed rect, so subtracting
                // textureRectOffset makes it relative to the trimmed rect before normalising;
                // pivot (16,16), offset (4,2) and size (24,28) give (0.5,0.5).
                var pivot = (sprite.pivot - sprite.textureRectOffset) / sprite.textureRect.size;
                dyed[i] = Sprite.Create(pages[i], packed.Rects[sprite], pivot, sprite.pixelsPerUnit, 0, SpriteMeshType.FullRect);
                dyed[i].name = sprite.name + " dye " + i;
            }
            sprites.Add(sprite, dyed);
        }
    }

    static PackedSheet Pack(Texture2D source, List<Sprite> page)
    {
        var sizes = 0;
        var tallest = 0;
        // The grid is roughly square: 5 sprites give 3 columns and ceil(5/3) = 2 rows.
        var columns = Mathf.CeilToInt(Mathf.Sqrt(page.Count));
        foreach (var sprite in page)
        {
            var rect = sprite.textureRect;
            // Every cell is sized to the widest and tallest sprite plus 2 pixels of border on each
            // side; fractional rect edges are widened outward by Floor and Ceil.
            sizes = Mathf.Max(sizes, Mathf.CeilToInt(rect.xMax) - Mathf.FloorToInt(rect.xMin) + 4);
            tallest = Mathf.Max(tallest, Mathf.CeilToInt(rect.yMax) - Mathf.FloorToInt(rect.yMin) + 4);
        }

        var packed = new PackedSheet { Width = columns * sizes, Height = Mathf.CeilToInt(page.Count / (float)columns) * tallest };
        for (var i = 0; i < page.Count; i++)
        {
            var source_rect = page[i].textureRect;
            var left = Mathf.FloorToInt(source_rect.xMin) - 2;
            var bottom = Mathf.FloorToInt(source_rect.yMin) - 2;
            // Sprite i goes to column i % columns and row i / columns; with 3 columns, sprite 4
            // lands at (1*sizes, 1*tallest).
            var x = i % columns * sizes;
            var y = i / columns * tallest;
            var width = Mathf.CeilToInt(source_rect.xMax) - left + 2;
            var height = Mathf.CeilToInt(source_rect.yMax) - bottom + 2;
            packed.From.Add(new RectInt(left, bottom, width, height));
            packed.To.Add(new Vector2Int(x, y));
            // The sprite sits 2 pixels plus any fractional part of xMin into its cell; for xMin
            // 10.5, left is 8 and the rect starts at x + 2.5.
            packed.Rects.Add(page[i], new Rect(x + source_rect.xMin - left, y + source_rect.yMin - bottom, source_rect.width, source_rect.height));
        }
        return packed;
    }

    static Color32[] PackedPixels(PackedSheet packed)
    {
        // Built once per layout and cached; callers clone it before changing any pixels.
        if (packed.Pixels != null) return packed.Pixels;
        var source = packed.Source;
        var pixels = new Color32[packed.Width * packed.Height];
        var sourcePixels = Read(source);
        for (var i = 0; i < packed.From.Count; i++)
        {
            var from = packed.From[i];
            var to = packed.To[i];
            for (var y = 0; y < from.height; y++)
            {
                for (var x = 0; x < from.width; x++)
                {
                    var sourceX = from.x + x;
                    var sourceY = from.y + y;
                    // Border pixels that fall outside the source texture are skipped and stay
                    // transparent black.
                    if (sourceX < 0 || sourceY < 0 || sourceX >= source.width || sourceY >= source.height) continue;
                    pixels[(to.y + y) * packed.Width + to.x + x] = sourcePixels[sourceY * source.width + sourceX];
                }
            }
        }
        return packed.Pixels = pixels;
    }

    /// <summary>
    /// Reads pixels through a GPU blit and ReadPixels, so the source texture need not be
    /// CPU-readable; the active target is restored and temporary objects are released even on
    /// failure.
    /// </summary>
    internal static Color32[] Read(Texture source)
    {
        var old = RenderTexture.active;
        var target = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        Texture2D readback = null;
        try
        {
            Graphics.Blit(source, target);
            RenderTexture.active = target;
            readback = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false, false) { name = "Skin dye readback" };
            readback.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0);
            readback.Apply();
            return readback.GetPixels32();
        }
        finally
        {
            RenderTexture.active = old;
            RenderTexture.ReleaseTemporary(target);
            if (readback != null) DestroyOwned(readback);
        }
    }

    Texture2D[] Recolour(PackedSheet packed, SkinDye.Colour[] palette)
    {
        // If any step throws, the pages made so far are destroyed before the exception is
        // rethrown.
        var pages = new Texture2D[glow ? 6 : 1];
        try
        {
            for (var step = 0; step < pages.Length; step++) pages[step] = RecolourStep(packed, palette, step);
        }
        catch
        {
            foreach (var page in pages) if (page != null) DestroyOwned(page);
            throw;
        }
        return pages;
    }

    Texture2D RecolourStep(PackedSheet packed, SkinDye.Colour[] palette, int step)
    {
        // Non-glow caches pass -1 as the phase.
        var lut = SkinDye.Lut(palette, dyes, glow ? SkinDye.GlowPhase(step) : -1);
        Texture2D bakedPage = null;
        // Any exception from the GPU path is logged and treated like a null result, so the step
        // falls through to the CPU path.
        try { bakedPage = Bake(packed, lut); }
        catch (Exception exception) { Debug.LogWarning("[WARNING][SkinDyeCache][Bake] GPU bake failed, CPU dye path: " + exception.Message); }
        // Holds only the most recent step, so after a six-step glow sheet it reflects the last
        // phase.
        LastBakeUsedGpu = bakedPage != null;
        if (bakedPage != null)
        {
            GpuBakeCount++;
            bakedPage.name = "Skin dye " + step;
            return bakedPage;
        }
        CpuFallbackCount++;
        // Cloned because the packed pixels are cached on the layout and reused by every step.
        var pixels = (Color32[])PackedPixels(packed).Clone();
        for (var i = 0; i < pixels.Length; i++)
        {
            var pixel = pixels[i];
            // Colours are keyed by 24-bit RGB: r 0x12, g 0x34, b 0x56 give 0x123456. Fully
            // transparent and unmapped pixels are left as they are, and alpha is always kept.
            if (pixel.a == 0 || !lut.TryGetValue(pixel.r << 16 | pixel.g << 8 | pixel.b, out var mapped)) continue;
            pixels[i] = new Color32((byte)(mapped >> 16), (byte)(mapped >> 8), (byte)mapped, pixel.a);
        }

        var page = new Texture2D(packed.Width, packed.Height, TextureFormat.RGBA32, false, false) { name = "Skin dye " + step };
        try
        {
            page.filterMode = FilterMode.Point;
            page.wrapMode = TextureWrapMode.Clamp;
            page.SetPixels32(pixels);
            // Applying with makeNoLongerReadable drops the page's CPU copy.
            page.Apply(false, true);
            return page;
        }
        catch
        {
            DestroyOwned(page);
            throw;
        }
    }

    static Material BakeMaterial()
    {
        // A null material from a failed first attempt is returned on every later call, which keeps
        // the CPU path.
        if (bakeMaterialTried) return bakeMaterial;
        bakeMaterialTried = true;
        var shader = Shader.Find(BAKE_SHADER);
        if (shader != null && shader.isSupported) bakeMaterial = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
        else Debug.LogWarning("[WARNING][SkinDyeCache][Bake] " + BAKE_SHADER + " missing or unsupported: CPU dye path");
        return bakeMaterial;
    }

    static Texture2D Bake(PackedSheet packed, Dictionary<int, int> lut)
    {
        // Returning null sends the caller to the CPU path when GPU baking is off, the table has
        // more than 255 entries, there is no source, the colour space is linear, or
        // render-texture-to-texture copies are unsupported.
        if (!UseGpuBake || lut.Count > GPU_MAX_KEYS || packed.Source == null || QualitySettings.activeColorSpace != ColorSpace.Gamma
            || (SystemInfo.copyTextureSupport & CopyTextureSupport.RTToTexture) == 0) return null;
        var material = BakeMaterial();
        if (material == null) return null;

        var keys = new List<int>(lut.Keys);
        keys.Sort();
        // An empty table still gets one-texel textures, since a texture cannot be zero wide;
        // _Count stays 0.
        var size = Mathf.Max(1, keys.Count);
        var sourceTexels = new Color32[size];
        var dyedTexels = new Color32[size];
        for (var i = 0; i < keys.Count; i++)
        {
            var key = keys[i];
            var value = lut[key];
            // Keys and values are written in ascending key order at matching indices, so texel i
            // of the values texture is the dye for texel i of the keys texture.
            sourceTexels[i] = new Color32((byte)(key >> 16), (byte)(key >> 8), (byte)key, GPU_MAX_KEYS);
            dyedTexels[i] = new Color32((byte)(value >> 16), (byte)(value >> 8), (byte)value, GPU_MAX_KEYS);
        }

        Texture2D keysTexture = null, valuesTexture = null, output = null;
        RenderTexture target = null, oldTarget = RenderTexture.active;
        // quadDrawn marks a PushMatrix that still needs popping in finally; completed keeps output
        // alive only when it is returned.
        var quadDrawn = false;
        var completed = false;
        try
        {
            keysTexture = LutTexture(sourceTexels);
            valuesTexture = LutTexture(dyedTexels);
            output = new Texture2D(packed.Width, packed.Height, UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_UNorm, UnityEngine.Experimental.Rendering.TextureCreationFlags.DontInitializePixels);
            output.filterMode = FilterMode.Point;
            output.wrapMode = TextureWrapMode.Clamp;
            output.Apply(false, true);
            target = RenderTexture.GetTemporary(new RenderTextureDescriptor(packed.Width, packed.Height, UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_UNorm, 0));

            // The material is static and shared, so its textures are unbound again in finally.
            material.mainTexture = packed.Source;
            material.SetTexture(KeysId, keysTexture);
            material.SetTexture(ValuesId, valuesTexture);
            material.SetFloat(CountId, keys.Count);
            material.SetVector(SourceSizeId, new Vector4(packed.Source.width, packed.Source.height, 0, 0));
            Graphics.SetRenderTarget(target);
            GL.Clear(false, true, new Color(0, 0, 0, 0));
            GL.PushMatrix();
            quadDrawn = true;
            // The pixel matrix makes vertex positions sheet pixels.
            GL.LoadPixelMatrix(0, packed.Width, 0, packed.Height);
            // If the pass fails to bind, null is returned, and finally pops the matrix and
            // releases everything.
            if (!material.SetPass(0))
            {
                Debug.LogWarning("[WARNING][SkinDyeCache][Bake] " + BAKE_SHADER + " pass did not bind: CPU dye path");
                return null;
            }
            GL.Begin(GL.QUADS);
            try
            {
                for (var i = 0; i < packed.From.Count; i++)
                {
                    var from = packed.From[i];
                    var to = packed.To[i];
                    // Texture coordinates are in source pixels, not 0 to 1; each quad maps the
                    // padded From region onto its cell at To, the same layout PackedPixels builds
                    // on the CPU.
                    GL.TexCoord2(from.xMin, from.yMin); GL.Vertex3(to.x, to.y, 0);
                    GL.TexCoord2(from.xMin, from.yMax); GL.Vertex3(to.x, to.y + from.height, 0);
                    GL.TexCoord2(from.xMax, from.yMax); GL.Vertex3(to.x + from.width, to.y + from.height, 0);
                    GL.TexCoord2(from.xMax, from.yMin); GL.Vertex3(to.x + from.width, to.y, 0);
                }
            }
            finally { GL.End(); }
            GL.PopMatrix();
            quadDrawn = false;
            // Copies the result into a regular texture so the temporary target can be released.
            Graphics.CopyTexture(target, output);
            completed = true;
            return output;
        }
        finally
        {
            if (quadDrawn) GL.PopMatrix();
            RenderTexture.active = oldTarget;
            if (target != null) RenderTexture.ReleaseTemporary(target);
            material.mainTexture = null;
            material.SetTexture(KeysId, null);
            material.SetTexture(ValuesId, null);
            if (keysTexture != null) DestroyOwned(keysTexture);
            if (valuesTexture != null) DestroyOwned(valuesTexture);
            if (!completed && output != null) DestroyOwned(output);
        }
    }

    static Texture2D LutTexture(Color32[] texels)
    {
        var texture = new Texture2D(texels.Length, 1, TextureFormat.RGBA32, false, false) { name = "Skin dye LUT" };
        try
        {
            texture.filterMode = FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.SetPixels32(texels);
            texture.Apply(false, true);
            return texture;
        }
        catch { DestroyOwned(texture); throw; }
    }

    /// <summary>
    /// MaxDiff holds the largest red, green, blue and alpha differences, in that order.
    /// </summary>
    public struct ParityResult { public bool GpuRan; public int Steps, Pixels, DiffPixels; public int[] MaxDiff; }

    /// <summary>
    /// Dyes the same sheet twice, once with GPU baking forced on and once off, then compares every
    /// page pixel by pixel. GpuRan is true only when every step of the first run was baked on the
    /// GPU. The global flag is restored and both caches are disposed even on failure.
    /// </summary>
    public static ParityResult CompareGpuCpu(Sprite[] sheet, string paletteKey, string main, string accent, string metal, bool glow)
    {
        var result = new ParityResult { MaxDiff = new int[4] };
        var old = UseGpuBake;
        var gpu = new SkinDyeCache(main, accent, metal, glow);
        var cpu = new SkinDyeCache(main, accent, metal, glow);
        try
        {
            UseGpuBake = true;
            var baked = GpuBakeCount;
            var fallback = CpuFallbackCount;
            gpu.Prepare(sheet, paletteKey);
            // Counter deltas separate this run's steps from earlier bakes.
            var gpuSteps = GpuBakeCount - baked;
            var cpuSteps = CpuFallbackCount - fallback;
            UseGpuBake = false;
            cpu.Prepare(sheet, paletteKey);
            // An unknown palette, an empty sheet or a mismatched page count throws instead of
            // reporting an empty match.
            if (gpu.textures.Count == 0 || gpu.textures.Count != cpu.textures.Count) throw new ArgumentException("nothing to bake for " + paletteKey);
            foreach (var page in gpu.textures) result.Steps += page.Length;
            result.GpuRan = gpuSteps == result.Steps && cpuSteps == 0;
            for (var p = 0; p < gpu.textures.Count; p++)
            {
                for (var s = 0; s < gpu.textures[p].Length; s++)
                {
                    var a = Read(gpu.textures[p][s]);
                    var b = Read(cpu.textures[p][s]);
                    if (a.Length != b.Length) throw new InvalidOperationException("GPU and CPU page sizes differ");
                    result.Pixels += a.Length;
                    for (var i = 0; i < a.Length; i++)
                    {
                        var dr = Math.Abs(a[i].r - b[i].r);
                        var dg = Math.Abs(a[i].g - b[i].g);
                        var db = Math.Abs(a[i].b - b[i].b);
                        var da = Math.Abs(a[i].a - b[i].a);
                        if ((dr | dg | db | da) == 0) continue;
                        result.DiffPixels++;
                        result.MaxDiff[0] = Math.Max(result.MaxDiff[0], dr);
                        result.MaxDiff[1] = Math.Max(result.MaxDiff[1], dg);
                        result.MaxDiff[2] = Math.Max(result.MaxDiff[2], db);
                        result.MaxDiff[3] = Math.Max(result.MaxDiff[3], da);
                    }
                }
            }
            return result;
        }
        finally
        {
            UseGpuBake = old;
            gpu.Dispose();
            cpu.Dispose();
        }
    }

    public Sprite Get(Sprite source, int step)
    {
        // With glow, step picks the phase page and must be 0 to 5; without glow, step is ignored.
        // Null or unprepared sprites come back unchanged.
        return source != null && sprites.TryGetValue(source, out var dyed) ? dyed[glow ? step : 0] : source;
    }

    static void DestroyOwned(UnityEngine.Object value)
    {
        // In play mode the object is destroyed with Destroy; outside play mode DestroyImmediate is
        // used.
        if (Application.isPlaying) UnityEngine.Object.Destroy(value);
        else UnityEngine.Object.DestroyImmediate(value);
    }

    public void Dispose()
    {
        // Earlier holders only lower the count; the last one destroys the dyed sprites and
        // textures.
        if (--references > 0) return;
        foreach (var page in sprites.Values) for (var i = 0; i < page.Length; i++) DestroyOwned(page[i]);
        foreach (var frames in textures) for (var i = 0; i < frames.Length; i++) DestroyOwned(frames[i]);
        sprites.Clear();
        textures.Clear();
    }

    /// <summary>
    /// Packed layouts shared between caches and keyed by a page's first sprite, so caches dyeing
    /// the same sheet reuse one layout and its cached pixel copy.
    /// </summary>
    public sealed class Sources
    {
        internal readonly Dictionary<Sprite, PackedSheet> Pages = new Dictionary<Sprite, PackedSheet>();

        public void Clear() { Pages.Clear(); }
    }
}
