using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The tutorial's place marker (design/TUTORIAL.md §8.1): a gold ring around the controls
/// it points at, with a gold arrowhead that stands off the ring in the direction of the
/// work.
///
/// It lives on the tutorial's own canvas, over the dimming, on purpose: a pointer drawn
/// under the overlay would put its own lesson in shadow. Everything is vertices - the ring
/// is a closed chain of vertices around a rounded rectangle, the arrow is two shapes of
/// three triangles each - so the whole of it is one batch and costs nothing at rest. It
/// never raycasts.
/// </summary>
[RequireComponent(typeof(CanvasRenderer))]
public sealed class TutorialPointerGraphic : MaskableGraphic
{
    /// <summary>Band widths at 1x, in layout units (design/UI_LAYOUT.md §5.3/§5.1).</summary>
    public const float RING_WIDTH = 4f, DARK_WIDTH = 1.5f, GLOW_WIDTH = 9f;
    /// <summary>How far the breathe grows the ring, and the ring's corner radius.</summary>
    public const float RING_GROW = 5f, CORNER_RADIUS = 10f;
    /// <summary>The arrow's length, its head's length and its head's half width.</summary>
    public const float ARROW_LENGTH = 34f, ARROW_HEAD = 18f, ARROW_HALF_WIDTH = 14f;
    public const float ARROW_STEM_HALF = 5f, ARROW_GAP = 6f, ARROW_BOUNCE = 8f;
    public const float SCREEN_MARGIN = 4f;

    public static readonly Color DefaultGold = new(232f / 255f, 196f / 255f, 104f / 255f);
    public static readonly Color DefaultDark = new(6f / 255f, 29f / 255f, 44f / 255f);

    private const int CornerSteps = 8;                              // segments per quarter turn
    /// <summary>
    /// Each corner keeps its own nine points, 0° to 90° inclusive, so 36 in all. The straight sides
    /// are the quads between one corner's last point and the next corner's first: the two points
    /// share a direction but sit on different pivots.
    /// </summary>
    private const int LoopPoints  = 4 * (CornerSteps + 1);          // nine points to each corner

    private static readonly Vector2[] Directions = BuildDirections();

    /// <summary>1 at full size; see PointerScale, at least 0.75.</summary>
    public float Scale = 1f;
    public Color Gold = DefaultGold, Dark = DefaultDark;

    /// <summary>Draws the ring fully round instead of as a rounded rectangle.</summary>
    public bool Round;

    public float Pulse { get; private set; }                        // 0..1, eased
    public float Bounce { get; private set; }                       // 0..1, eased
    public float Brightness { get; private set; } = 1f;             // 0..1

    /// <summary>Which side the arrowhead stands on, in this canvas's space (y up from the centre).</summary>
    public Side ArrowSide { get; private set; }
    public Vector2 ArrowTip { get; private set; }
    /// <summary>The arrowhead's span on the screen, in pixels.</summary>
    public Rect ArrowScreenRect { get; private set; }

    protected override void Awake()
    {
        base.Awake();
        // Clicks and taps pass through to the control being taught.
        raycastTarget = false;
    }

    /// <summary>The layout scale for a given screen: pixel height and UI factor, floored at 0.75.</summary>
    public static float PointerScale(int pixelHeight, float hudFactor, float dpi)
    {
        // Example: 2160 px high with factor 1 gives 2, and 480 dpi gives 1.5, so the scale is 2.
        // At 720 px with no dpi both fall below 0.75, which wins.
        float byHeight = pixelHeight / 1080f * Mathf.Max(0.1f, hudFactor);
        float byDpi    = dpi > 0f ? dpi / 320f : 0f;
        return Mathf.Max(0.75f, byHeight, byDpi);
    }

    /// <summary>
    /// Where the arrowhead goes and which way it points: above or below the ring if either
    /// has room (the roomier one), else right or left, else wherever has the most room,
    /// clamped into the screen; the arrow tip sits its gap off the ring, centred on the
    /// control's middle across.
    /// </summary>
    public static Side PlaceArrow(Rect ring, Vector2 screen, float scale,
                                  out Vector2 tip, out Rect area)
    {
        // At 1x the arrow needs 52 units of room; half its span across is 18.
        float reach = (ARROW_LENGTH + ARROW_HEAD) * scale;
        float half  = ARROW_HALF_WIDTH * scale + SCREEN_MARGIN * scale;
        float above = screen.y - ring.yMax, below = ring.yMin;
        float left  = ring.xMin,            right = screen.x - ring.xMax;
        Side side;
        // Above and below are preferred. Ties go to Above, or to Right.
        if (Mathf.Max(above, below) >= reach)
            side = above >= below ? Side.Above : Side.Below;
        else if (Mathf.Max(left, right) >= reach)
            side = right >= left ? Side.Right : Side.Left;
        else
        {
            // With no side roomy enough, the largest wins. Ties keep the earlier side in the order
            // Above, Below, Right, Left.
            side = Side.Above;
            float most = above;
            if (below > most) { side = Side.Below; most = below; }
            if (right > most) { side = Side.Right; most = right; }
            if (left > most)  { side = Side.Left; }
        }

        // At 1x the wedge is 46: the arrow's extent past its gap.
        float gap = ARROW_GAP * scale, wedge = reach - gap;
        // The Min and Max against half the screen keep the clamp's lower bound at or below its
        // upper one. On a screen narrower than two halves, the arrow is pinned to the middle.
        float across = Mathf.Clamp(ring.center.x, Mathf.Min(half, screen.x / 2f), Mathf.Max(screen.x - half, screen.x / 2f));
        float lengthwise = Mathf.Clamp(ring.center.y, Mathf.Min(half, screen.y / 2f), Mathf.Max(screen.y - half, screen.y / 2f));
        switch (side)
        {
            case Side.Above:
                // The tip is pulled back so the wedge fits inside the screen's edge, but never
                // past the opposite edge.
                tip  = new Vector2(across, Mathf.Max(0f, Mathf.Min(ring.yMax + gap, screen.y - wedge)));
                area = new Rect(tip.x - half, tip.y, half * 2f, wedge);
                break;
            case Side.Below:
                tip  = new Vector2(across, Mathf.Min(screen.y, Mathf.Max(ring.yMin - gap, wedge)));
                area = new Rect(tip.x - half, tip.y - wedge, half * 2f, wedge);
                break;
            case Side.Right:
                tip  = new Vector2(Mathf.Max(0f, Mathf.Min(ring.xMax + gap, screen.x - wedge)), lengthwise);
                area = new Rect(tip.x, tip.y - half, wedge, half * 2f);
                break;
            default:
                tip  = new Vector2(Mathf.Min(screen.x, Mathf.Max(ring.xMin - gap, wedge)), lengthwise);
                area = new Rect(tip.x - wedge, tip.y - half, wedge, half * 2f);
                break;
        }
        return side;
    }

    /// <summary>The ring as placed on screen at its widest: the padded rectangle widened
    /// by the ring, the dark band beyond it and the full breathe.</summary>
    public static Rect RingOuter(Rect padded, float scale)
    {
        float outer = (RING_WIDTH + DARK_WIDTH + RING_GROW) * scale;
        return new Rect(padded.x - outer, padded.y - outer,
                        padded.width + outer * 2f, padded.height + outer * 2f);
    }

    /// <summary>
    /// Point the ring at a control's padded rectangle (screen pixels) and its arrowhead at
    /// wherever has room. Only rebuilds the mesh when something actually moved.
    /// </summary>
    public void Point(Rect padded, Vector2 screen)
    {
        // The arrow is placed against the ring at its widest, so a full breathe never reaches it.
        // The tip is kept as an offset from the padded centre for the mesh to add to the rect's
        // centre.
        Side side = PlaceArrow(RingOuter(padded, Scale), screen, Scale, out Vector2 tip, out Rect area);
        Vector2 offset = tip - padded.center;
        if (side == ArrowSide && offset == ArrowTip && area == ArrowScreenRect) return;
        ArrowSide = side; ArrowTip = offset; ArrowScreenRect = area;
        SetVerticesDirty();
    }

    /// <summary>The breathe (0..1, eased), the bounce (0..1, eased) and the brightness (0..1).</summary>
    public void Animate(float pulse, float bounce, float brightness)
    {
        // Near-equal values skip the mesh rebuild.
        if (Mathf.Approximately(pulse, Pulse) && Mathf.Approximately(bounce, Bounce) &&
            Mathf.Approximately(brightness, Brightness)) return;
        Pulse = pulse; Bounce = bounce; Brightness = brightness;
        SetVerticesDirty();
    }

    private static Vector2[] BuildDirections()
    {
        var points = new Vector2[LoopPoints];
        for (int quarter = 0; quarter < 4; quarter++)
            for (int step = 0; step <= CornerSteps; step++)
            {
                float angle = (quarter * 90f + step * 90f / CornerSteps) * Mathf.Deg2Rad;
                points[quarter * (CornerSteps + 1) + step] = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            }
        return points;
    }

    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();
        Rect box = rectTransform.rect;
        // Clearing first means an empty or inverted rect leaves no stale mesh.
        if (box.width <= 0f || box.height <= 0f) return;

        float s = Scale;
        float a = color.a;
        float grow = Pulse * RING_GROW * s;

        float halfW = box.width / 2f + grow, halfH = box.height / 2f + grow;
        float radius = Round ? Mathf.Min(halfW, halfH)
                             : Mathf.Min(CORNER_RADIUS * s + grow, Mathf.Min(halfW, halfH));
        Vector2 centre = box.center;
        Vector2 corner = new(halfW - radius, halfH - radius);

        Color32 gold      = Tint(Gold, a * Brightness);
        // The dark bands ignore Brightness, so the outline stays while the ring dims.
        Color32 dark      = Tint(Dark, a * 0.85f);
        Color32 clearDark = Tint(Dark, 0f);
        Color32 glow      = Tint(Gold, a * Brightness * 0.55f);
        Color32 clearGold = Tint(Gold, 0f);

        float inner = RING_WIDTH * s, darkW = DARK_WIDTH * s, glowW = GLOW_WIDTH * s;

        // Offsets are from the padded rectangle's edge, negative inward. This first band feathers
        // the dark's inner edge over one unscaled unit.
        Band(vh, centre, corner, radius, -darkW - 1f, -darkW, clearDark, dark);   // fades out behind the light
        Band(vh, centre, corner, radius, -darkW, 0f, dark, dark);                  // the dark under the ring
        Band(vh, centre, corner, radius, 0f, inner, gold, gold);                   // the ring itself
        Band(vh, centre, corner, radius, inner, inner + darkW, dark, dark);        // the dark on the far side
        Band(vh, centre, corner, radius, inner + darkW, inner + darkW + glowW, glow, clearGold);

        Arrow(vh, centre, s, a);
    }

    private static Color32 Tint(Color colour, float alpha)
    {
        colour.a = Mathf.Clamp01(alpha);
        return colour;
    }

    /// <summary>
    /// One band of the ring: a closed chain of vertices on a circle of `radius` around a
    /// rounded rectangle's corners, offset by `inner` and `outer` from it along the local
    /// across direction (positive outside), joined into a quad strip.
    /// </summary>
    private static void Band(VertexHelper vh, Vector2 centre, Vector2 corner,
                             float radius, float inner, float outer, Color32 innerColour, Color32 outerColour)
    {
        int first = vh.currentVertCount;
        // Negative offsets can exceed a small radius. Flooring at zero collapses those points onto
        // the pivot instead of flipping them through it.
        float fromRadius = Mathf.Max(0f, radius + inner), toRadius = Mathf.Max(0f, radius + outer);

        for (int p = 0; p < LoopPoints; p++)
        {
            Vector2 across = Directions[p];
            int quarter = p / (CornerSteps + 1);
            // Quarter 0 (0° to 90°) turns about the top-right corner, 1 about the top-left, 2
            // about the bottom-left and 3 about the bottom-right, matching the directions' angles.
            Vector2 pivot = centre + new Vector2(quarter is 0 or 3 ? corner.x : -corner.x,
                                                 quarter < 2       ? corner.y : -corner.y);
            Vector2 point = pivot + across * fromRadius, far = pivot + across * toRadius;
            vh.AddVert(point, innerColour, Vector4.zero);
            vh.AddVert(far, outerColour, Vector4.zero);
        }

        for (int p = 0; p < LoopPoints; p++)
        {
            // The modulo joins point 35 back to point 0, closing the loop. Every band adds 72
            // vertices and 72 triangles.
            int a = first + p * 2, b = first + ((p + 1) % LoopPoints) * 2;
            vh.AddTriangle(a, a + 1, b + 1);
            vh.AddTriangle(a, b + 1, b);
        }
    }

    /// <summary>
    /// The arrowhead: a triangle, its stem, and a dark outline drawn behind the fill -
    /// standing off the ring on its chosen side, bouncing towards it.
    /// </summary>
    private void Arrow(VertexHelper vh, Vector2 ringCentre, float s, float alpha)
    {
        // Towards points from the arrow at the ring.
        Vector2 towards  = ArrowSide == Side.Above ? Vector2.down : ArrowSide == Side.Below ? Vector2.up
                         : ArrowSide == Side.Right ? Vector2.left : Vector2.right;
        Vector2 across   = new(-towards.y, towards.x);
        // At Bounce 1 the tip sits 8 units (at 1x) farther from the ring than placed. At 0 it sits
        // at its gap.
        Vector2 tip      = ringCentre + ArrowTip - towards * (Bounce * ARROW_BOUNCE * s);
        float outline    = DARK_WIDTH * s * 1.25f;

        // The outline goes first so the gold fill draws over it. It is pushed 1.6 outlines ahead
        // so dark shows past the tip; at 1x the outline is 1.5 × 1.25 = 1.875.
        Shape(vh, tip + towards * outline * 1.6f, towards, across,
              ARROW_HEAD * s + outline * 2.6f, ARROW_HALF_WIDTH * s + outline * 1.8f,
              ARROW_LENGTH * s + outline * 2.6f, ARROW_STEM_HALF * s + outline, Tint(Dark, alpha * 0.9f));
        Shape(vh, tip, towards, across, ARROW_HEAD * s, ARROW_HALF_WIDTH * s, ARROW_LENGTH * s,
              ARROW_STEM_HALF * s, Tint(Gold, alpha));
    }

    /// <summary>
    /// A filled arrow - `head` long from the tip to its base, `length` long to its stem's
    /// end - as seven vertices over three triangles (the head, then the stem as two).
    /// </summary>
    private static void Shape(VertexHelper vh, Vector2 tip, Vector2 towards, Vector2 across,
                              float head, float halfWidth, float length, float stemHalf, Color32 colour)
    {
        int first = vh.currentVertCount;
        Vector2 baseOfHead = tip - towards * head, end = tip - towards * length;

        vh.AddVert(tip, colour, Vector4.zero);
        vh.AddVert(baseOfHead + across * halfWidth, colour, Vector4.zero);
        vh.AddVert(baseOfHead - across * halfWidth, colour, Vector4.zero);
        vh.AddVert(baseOfHead + across * stemHalf, colour, Vector4.zero);
        vh.AddVert(baseOfHead - across * stemHalf, colour, Vector4.zero);
        vh.AddVert(end - across * stemHalf, colour, Vector4.zero);
        vh.AddVert(end + across * stemHalf, colour, Vector4.zero);

        vh.AddTriangle(first, first + 1, first + 2);
        vh.AddTriangle(first + 3, first + 4, first + 5);
        vh.AddTriangle(first + 3, first + 5, first + 6);
    }

    public enum Side { Above, Below, Left, Right }
}
