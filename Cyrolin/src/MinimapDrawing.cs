using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The minimap picture, built into its own texture: the map cut around the hero, blown up by a
/// whole zoom step and with a dot for every visible marker, with the hero always in the middle,
/// on a dark plate. The picture is only drawn again when the map, the hero's map pixel, the zoom
/// or the dots changed since the last drawing.
/// </summary>
public sealed class MinimapDrawing : IDisposable
{
    /// <summary>Map picture pixels per world unit.</summary>
    public const float PixelsPerUnit = 6.25f;
    /// <summary>Picture width per zoom step.</summary>
    public const int ZoomStepPixels = 77;
    public const float RedrawsPerSecond = 10f;
    private const int DotPixels = 2;                                // core size of a dot, in map pixels
    private const int HeroPixels = 3;                               // core size of the hero, in map pixels

    private Texture2D mapSource;
    private int mapWidth;
    private int mapHeight;
    private Texture2D drawnSource;
    private int drawnHeroX;
    private int drawnHeroY;
    private int drawnZoom;
    private bool drawnValid;
    private int columnsWidth;
    private int columnsZoom;

    public Texture2D Texture { get; private set; }
    public int Uploads { get; private set; }

    private Color32[] pixels = Array.Empty<Color32>();
    private Color32[] map = Array.Empty<Color32>();
    private List<DotInput> dots = new List<DotInput>();
    private List<DotInput> drawnDots = new List<DotInput>();
    private int[] columns = Array.Empty<int>();

    /// <summary>
    /// A plate coloured texture one zoom step wide is uploaded at once, so there is something to
    /// show before the first Redraw.
    /// </summary>
    public MinimapDrawing() { Resize(ZoomStepPixels, ZoomStepPixels, true); }

    /// <summary>The zoom step a picture width is drawn in, at least 1.</summary>
    public static int ZoomFor(int width) => Mathf.Max(1, Mathf.RoundToInt(width / (float)ZoomStepPixels));

    /// <summary>The texture is replaced when its size changes. Dots are gathered from every
    /// visible marker except the hero's own. Returns whether the texture is new, so the caller
    /// shows it for the first time; pixelsChanged tells whether the picture was drawn again.</summary>
    public bool Redraw(int width, int height, Vector2 hero, SpriteRenderer heroMarker, MinimapPicture current, out bool pixelsChanged)
    {
        // ZoomFor examples: width 154 gives zoom 2, width 115 gives 1, width 116 gives 2, and
        // width 30 is held at 1.
        bool replaced = Texture == null || Texture.width != width || Texture.height != height;
        if (replaced)
        {
            // No plate upload happens here, because drawnValid false forces the full redraw below
            // in the same call.
            Resize(width, height, false);
            drawnValid = false;
        }

        var picture = current == null ? null : current.picture;
        if (picture != mapSource)
        {
            mapSource = picture;
            // The pixels are copied once per picture change rather than on every redraw.
            // GetPixels32 needs a readable texture.
            map = picture == null ? new Color32[0] : picture.GetPixels32();
            mapWidth = picture == null ? 0 : picture.width;
            mapHeight = picture == null ? 0 : picture.height;
            drawnValid = false;
        }

        int zoom = ZoomFor(width);
        var worldMin = current == null ? Vector2.zero : current.worldMin;
        // For example, hero.x 10.3 with worldMin.x 2 gives 8.3 × 6.25 = 51.875, so map column 51.
        int heroX = Mathf.FloorToInt((hero.x - worldMin.x) * PixelsPerUnit);
        int heroY = Mathf.FloorToInt((hero.y - worldMin.y) * PixelsPerUnit);

        dots.Clear();
        var all = MinimapMarker.All;
        for (int i = 0; i < all.Count; i++)
        {
            var marker = all[i];
            if (!marker.Visible || marker.IsFor(heroMarker)) continue;
            var at = marker.transform.position;
            AddDot(width, height, zoom, at.x - hero.x, at.y - hero.y, DotPixels, marker.Colour);
        }

        // what picture pixels depend on: the map, the hero's map pixel, the zoom and the dots
        pixelsChanged = !drawnValid || drawnSource != picture || drawnHeroX != heroX || drawnHeroY != heroY || drawnZoom != zoom || !SameDots();
        // Nothing has changed, so there is no upload and Uploads stays the same.
        if (!pixelsChanged) return replaced;

        // recorded only now that a redraw is committed: the redraw above measures "the zoom
        // changed" and "a dot changed" by comparing with the drawn copies, so recording them
        // before the early return would make both invisible to it
        drawnValid = true;
        drawnSource = picture;
        drawnHeroX = heroX;
        drawnHeroY = heroY;
        drawnZoom = zoom;
        // The lists are swapped instead of copied. The old drawn list becomes the scratch list
        // that the next call clears.
        var copied = drawnDots;
        drawnDots = dots;
        dots = copied;

        if (columnsWidth != width || columnsZoom != zoom || columns.Length != width)
        {
            if (columns.Length != width) columns = new int[width];
            // Holds each screen column's offset in map pixels from the hero. At width 154 and zoom
            // 2, column 0 is FloorDiv(-77, 2) = -39.
            for (int x = 0; x < width; x++) columns[x] = FloorDiv(x - width / 2, zoom);
            columnsWidth = width;
            columnsZoom = zoom;
        }

        int top = height / 2;
        int y = 0;
        while (y < height)
        {
            // FloorDiv rounds down, so at zoom 2 the row offset -3 gives -2, where plain -3 / 2
            // would give -1.
            int dy = FloorDiv(y - top, zoom), mapY = heroY + dy;
            int rowStart = y * width;
            // every screen row with the same map row is the same picture row, drawn once and
            // copied. Rows that leave the map are filled with the plate colour
            int rowEnd = y + 1;
            while (rowEnd < height && FloorDiv(rowEnd - top, zoom) == dy) rowEnd++;
            if (mapY < 0 || mapY >= mapHeight)
            {
                Array.Fill(pixels, Plate, rowStart, width);
            }
            else
            {
                int mapRow = mapY * mapWidth;
                int x = 0;
                while (x < width)
                {
                    int dx = columns[x], runEnd = x + 1;
                    while (runEnd < width && columns[runEnd] == dx) runEnd++;
                    int mapX = heroX + dx;
                    var colour = Plate;
                    if (mapX >= 0 && mapX < mapWidth)
                    {
                        var pixel = map[mapRow + mapX];
                        // Transparent map pixels let the plate show through.
                        if (pixel.a != 0) colour = pixel;
                    }
                    for (; x < runEnd; x++) pixels[rowStart + x] = colour;
                }
            }
            // The finished row is copied into the other screen rows of its group.
            for (int target = y + 1; target < rowEnd; target++) Array.Copy(pixels, rowStart, pixels, target * width, width);
            y = rowEnd;
        }

        // dots above the map and below the hero, markers first and the hero's own dot never drawn
        for (int i = 0; i < drawnDots.Count; i++)
        {
            var dot = drawnDots[i];
            Dot(width, height, zoom, dot.x, dot.y, dot.size, dot.colour);
        }
        int heroSize = HeroPixels * zoom;
        // The hero is drawn last and centred, 3 × zoom pixels wide, so it covers any dot under it.
        Dot(width, height, zoom, width / 2 - heroSize / 2, height / 2 - heroSize / 2, heroSize, Hero);

        Texture.SetPixels32(pixels);
        Texture.Apply(false);
        Uploads++;
        return replaced;
    }

    private bool SameDots()
    {
        if (dots.Count != drawnDots.Count) return false;
        for (int i = 0; i < dots.Count; i++)
        {
            var a = dots[i]; var b = drawnDots[i];
            // Order counts: the same dots in a different order are treated as a change.
            if (a.x != b.x || a.y != b.y || a.size != b.size || a.colour.r != b.colour.r || a.colour.g != b.colour.g || a.colour.b != b.colour.b || a.colour.a != b.colour.a) return false;
        }
        return true;
    }

    /// <summary>Map pixels offsets become screen coordinates, a dot is its core plus the dark
    /// edge a zoom step around it, lined up to its map pixel. Dots entirely off the texture are
    /// left out.</summary>
    private void AddDot(int width, int height, int zoom, float dx, float dy, int core, Color32 colour)
    {
        // For example, width 154, zoom 2 and dx 1 unit: round(6.25) = 6, giving 6 × 2 = 12, then x
        // = 77 + 12 - 2 = 87.
        int x = width / 2 + Mathf.RoundToInt(dx * PixelsPerUnit) * zoom - core * zoom / 2;
        int y = height / 2 + Mathf.RoundToInt(dy * PixelsPerUnit) * zoom - core * zoom / 2;
        int size = core * zoom;
        // The cull test includes the edge ring, which is one zoom step wide.
        if (x + size + zoom <= 0 || y + size + zoom <= 0 || x - zoom >= width || y - zoom >= height) return;
        dots.Add(new DotInput { x = x, y = y, size = size, colour = colour });
    }

    private void Dot(int width, int height, int zoom, int cx, int cy, int size, Color32 colour)
    {
        // The loop runs from -zoom so the dark edge is drawn a zoom step around the core on every
        // side.
        for (int y = -zoom; y < size + zoom; y++)
        {
            int row = cy + y;
            if (row < 0 || row >= height) continue;
            for (int x = -zoom; x < size + zoom; x++)
            {
                int column = cx + x;
                if (column < 0 || column >= width) continue;
                bool edge = x < 0 || y < 0 || x >= size || y >= size;
                pixels[row * width + column] = edge ? Edge : colour;
            }
        }
    }

    /// <summary>Division rounding down, so negative positions (the hero walks both ways) end on
    /// the right picture pixel.</summary>
    private static int FloorDiv(int value, int by) => value < 0 ? -(((-value) + by - 1) / by) : value / by;

    /// <summary>A new size is a new texture; when uploadPlate is set, the whole texture is set to
    /// the plate colour and uploaded at once.</summary>
    private void Resize(int width, int height, bool uploadPlate = true)
    {
        // The old texture is destroyed before it is replaced. Only pixels follows the new size;
        // map and columns do not.
        Release();
        var texture = new Texture2D(width, height, TextureFormat.RGBA32, false) { name = "HUD minimap" };
        texture.filterMode = FilterMode.Point;   // exact doubling steps, not smeared pixels
        texture.wrapMode = TextureWrapMode.Clamp;
        Texture = texture;
        pixels = new Color32[width * height];
        if (!uploadPlate) return;
        for (int i = 0; i < pixels.Length; i++) pixels[i] = Plate;
        Texture.SetPixels32(pixels);
        Texture.Apply(false);
        Uploads++;
    }

    /// <summary>Play mode destroys the texture, edit mode destroys it immediately or Unity logs an
    /// error. Dispose destroys it too so a replaced drawing leaks none.</summary>
    public void Dispose() => Release();
    private void Release()
    {
        if (Texture == null) return;
        if (Application.isPlaying) UnityEngine.Object.Destroy(Texture);
        else UnityEngine.Object.DestroyImmediate(Texture);
        Texture = null;
    }

    private static readonly Color32 Plate = new Color32(16, 20, 30, 255);   // dark plate behind the map
    private static readonly Color32 Edge = new Color32(12, 12, 16, 255);    // dot outline
    private static readonly Color32 Hero = new Color32(255, 255, 255, 255); // hero, white

    private struct DotInput { public int x, y, size; public Color32 colour; }
}
