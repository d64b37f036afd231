/*
 * Draws a guidance path on the floor: a row of chevron sprites along a route polyline, a pulsing
 * ring at the destination and a bobbing arrow. All three sprites are painted pixel by pixel from
 * code. Create makes the GameObject and calls Build, which paints the sprites through Shape and
 * spawns the ring, MAX_CHEVRONS chevrons and the arrow as disabled child renderers. Each frame the
 * caller passes a GuidanceTrailFrame to Render, which uses the static Layout, Flow and Glow to
 * place and fade the chevrons and to animate the ring and arrow. Hide turns everything off, and
 * Release, also called from OnDestroy, destroys the generated sprites and textures.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class GuidanceTrail : MonoBehaviour
{
    /// <summary>
    /// Size of the fixed chevron pool: Render passes a marks array of this length, and Layout never
    /// writes more marks than the array holds.
    /// </summary>
    public const int MAX_CHEVRONS = 24;
    /// <summary>
    /// Distances in world units along the route: the first chevron sits START plus the flow offset
    /// from the route start, then one follows every SPACING, stopping END_GAP short of the end and
    /// never beyond MAX_LENGTH.
    /// </summary>
    public const float START = 0.5f;
    public const float SPACING = 0.5f;
    public const float END_GAP = 0.5f;
    public const float MAX_LENGTH = 16f;
    /// <summary>
    /// Chevrons drift 0.5 units per second; the WAVE_ values shape the brightness wave that Glow
    /// sends along the trail.
    /// </summary>
    public const float FLOW_SPEED = 0.5f;
    public const float WAVE_LENGTH = 2.25f;
    public const float WAVE_SPEED = 0.9f;
    public const float DIM_ALPHA = 0.4f;
    public const float RING_PULSE_SECONDS = 1.1f;
    public const float RING_GROW = 0.12f;
    public const float ARROW_BOUNCE = 0.08f;
    /// <summary>
    /// World units per texture pixel; Shape turns this into 50 pixels per unit, so the 11-pixel
    /// chevron is 0.22 units wide.
    /// </summary>
    public const float PIXEL = 0.02f;
    public const string FLOOR_LAYER = "Default";
    public const int FLOOR_ORDER = 7;
    /// <summary>
    /// The ring sorts at order 4, below the chevrons, which use FLOOR_ORDER + 1 = 8 on the same
    /// layer.
    /// </summary>
    public const int RING_ORDER = FLOOR_ORDER - 3;
    /// <summary>
    /// Radius in pixels of the dark border that NearGold looks for.
    /// </summary>
    private const int OUTLINE = 1;
    /// <summary>
    /// Distance over which chevrons fade in after START and fade out before the finish; Glow also
    /// uses it as the wave amplitude.
    /// </summary>
    public const float FADE_LENGTH = 0.1f;
    /// <summary>
    /// Fraction toward white that Fill uses for lit pixels; the arrow shape also uses it as the
    /// slope of its head.
    /// </summary>
    public const float FILL_LIGHTEN = 0.7f;

    /// <summary>
    /// One chevron placement from Layout: world position, unit direction of its route segment,
    /// distance from the route start (Along) and distance still left to the finish (Left).
    /// </summary>
    public struct Mark
    {
        public Vector2 Position;
        public Vector2 Direction;
        public float Along;
        public float Left;
    }

    /// <summary>
    /// Set by Render for callers to read; FirstDirection and FirstPosition are zero when no chevron
    /// is placed.
    /// </summary>
    public int VisibleChevrons { get; private set; }
    public bool RingVisible => ring != null && ring.enabled;
    public bool ArrowVisible => arrow != null && arrow.enabled;
    public Vector2 FirstDirection { get; private set; }
    public Vector2 FirstPosition { get; private set; }
    public Vector2 RingPosition => ring == null ? Vector2.zero : (Vector2)ring.transform.position;
    public string RingLayer => ring == null ? null : ring.sortingLayerName;
    public int RingOrder => ring == null ? int.MinValue : ring.sortingOrder;
    public bool Animated { get; private set; }

    readonly SpriteRenderer[] chevrons = new SpriteRenderer[MAX_CHEVRONS];
    readonly Mark[] marks = new Mark[MAX_CHEVRONS];
    /// <summary>
    /// Holds the sprites and textures made by Shape, two per shape, for Release to destroy; the
    /// child renderer objects are not listed here.
    /// </summary>
    readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>(6);
    SpriteRenderer ring;
    SpriteRenderer arrow;

    void OnDestroy()
    {
        Release();
    }

    /// <summary>
    /// Render and Hide do nothing until Build has set ring, so a trail needs to be made through
    /// this method.
    /// </summary>
    public static GuidanceTrail Create(Color gold, Color dark)
    {
        var trail = new GameObject("GuidanceTrail")
        {
            hideFlags = HideFlags.DontSave
        }.AddComponent<GuidanceTrail>();
        trail.Build(gold, dark);
        return trail;
    }

    /// <summary>
    /// Offset of the first chevron, always in [0, SPACING). At time 1.3 it is Repeat(0.65, 0.5) =
    /// 0.15. When it wraps back to 0, every chevron lands where its neighbour was, so the motion
    /// looks continuous.
    /// </summary>
    public static float Flow(float time, bool still)
    {
        return still ? 0f : Mathf.Repeat(time * FLOW_SPEED, SPACING);
    }

    /// <summary>
    /// Brightness factor: 1 when still, otherwise 0.9 plus 0.1 times a sine that travels along the
    /// route, so it stays between 0.8 and 1.0. A crest repeats every WAVE_LENGTH units and cycles
    /// 0.9 times per second.
    /// </summary>
    public static float Glow(float along, float time, bool still)
    {
        return still
            ? 1f
            : WAVE_SPEED
              + FADE_LENGTH * Mathf.Sin((along / WAVE_LENGTH - time * WAVE_SPEED) * Mathf.PI * 2f);
    }

    /// <summary>
    /// Walks the polyline segment by segment, dropping a mark every SPACING units from START + flow
    /// until it reaches finish or fills marks, and returns the count written. Example: route
    /// (0,0)–(3,0) with flow 0 gives finish min(3 − 0.5, 16) = 2.5, and marks at Along 0.5, 1.0,
    /// 1.5, 2.0 and 2.5; the first has Left 2.0.
    /// </summary>
    public static int Layout(List<Vector2> route, float flow, Rect view, Mark[] marks)
    {
        // With fewer than two points there is no segment, so no marks are placed.
        if (route == null || marks == null || route.Count < 2)
        {
            return 0;
        }
        var total = 0f;
        for (var i = 0; i + 1 < route.Count; i++)
        {
            total += (route[i + 1] - route[i]).magnitude;
        }
        // When the route is no longer than END_GAP plus START, finish falls before the first slot
        // and nothing is placed.
        var finish = Mathf.Min(total - END_GAP, MAX_LENGTH);
        var next = START + flow;
        var start = 0f;
        var count = 0;
        for (var i = 0; i + 1 < route.Count && next <= finish && count < marks.Length; i++)
        {
            var origin = route[i];
            var delta = route[i + 1] - origin;
            var length = delta.magnitude;
            // Zero-length segments are skipped so the division below never divides by zero; start
            // stays the same because they add no length.
            if (length < 0.0001f)
            {
                continue;
            }
            var direction = delta / length;
            // next and start are both measured from the route start, so next − start is the offset
            // inside this segment.
            while (next <= start + length && next <= finish && count < marks.Length)
            {
                var position = origin + direction * (next - start);
                // Slots outside view are skipped but still use up their spacing, so the chevrons
                // that stay visible keep their places along the route.
                if (view.Contains(position))
                {
                    marks[count++] = new Mark
                    {
                        Position = position,
                        Direction = direction,
                        Along = next,
                        Left = finish - next
                    };
                }
                next += SPACING;
            }
            start += length;
        }
        return count;
    }

    /// <summary>
    /// Applies one frame of state. Chevron renderers past the Layout count are disabled. Each
    /// placed chevron is moved, turned to its route direction and given an alpha from the dim
    /// strength, the end fades and Glow.
    /// </summary>
    public void Render(in GuidanceTrailFrame frame)
    {
        // No renderers exist before Build.
        if (ring == null)
        {
            return;
        }
        Animated = !frame.Still;
        var strength = frame.Dim ? DIM_ALPHA : 1f;
        var count = frame.Chevrons
            ? Layout(frame.Route, Flow(frame.Time, frame.Still), frame.View, marks)
            : 0;
        for (var i = 0; i < MAX_CHEVRONS; i++)
        {
            var chevron = chevrons[i];
            if (i >= count)
            {
                if (chevron.enabled)
                {
                    chevron.enabled = false;
                }
                continue;
            }
            var mark = marks[i];
            // Falls to zero within FADE_LENGTH of the first slot and of the finish. For example,
            // Along 0.55 gives (0.55 − 0.5) / 0.1 = 0.5 at the near end.
            var fade = frame.Still
                ? 1f
                : Mathf.Clamp01((mark.Along - START) / FADE_LENGTH)
                  * Mathf.Clamp01(mark.Left / FADE_LENGTH);
            var move = chevron.transform;
            move.position = new Vector3(mark.Position.x, mark.Position.y, 0f);
            // The sprites point toward +y, so 90 degrees are subtracted from the angle of the
            // direction.
            move.rotation = Quaternion.Euler(
                0f,
                0f,
                Mathf.Atan2(mark.Direction.y, mark.Direction.x) * Mathf.Rad2Deg - 90f);
            chevron.color = new Color(
                1f,
                1f,
                1f,
                strength * fade * Glow(mark.Along, frame.Time, frame.Still));
            if (!chevron.enabled)
            {
                chevron.enabled = true;
            }
        }
        VisibleChevrons = count;
        FirstDirection = count > 0 ? marks[0].Direction : Vector2.zero;
        FirstPosition = count > 0 ? marks[0].Position : Vector2.zero;
        // One 0-to-1 pulse with a RING_PULSE_SECONDS period drives three effects: it grows the
        // ring by up to 12 percent, lowers the ring's alpha to as little as 70 percent and lifts
        // the arrow by up to ARROW_BOUNCE units.
        var pulse = frame.Still
            ? 0f
            : 0.5f + 0.5f * Mathf.Sin(frame.Time / RING_PULSE_SECONDS * Mathf.PI * 2f);
        if (ring.enabled != frame.Ring)
        {
            ring.enabled = frame.Ring;
        }
        if (frame.Ring)
        {
            ring.transform.position = new Vector3(frame.Destination.x, frame.Destination.y, 0f);
            ring.transform.localScale = Vector3.one * (1f + RING_GROW * pulse);
            ring.color = new Color(1f, 1f, 1f, strength * (1f - 0.3f * pulse));
        }
        if (arrow.enabled != frame.Arrow)
        {
            arrow.enabled = frame.Arrow;
        }
        if (frame.Arrow)
        {
            arrow.transform.position = new Vector3(
                frame.ArrowAt.x,
                frame.ArrowAt.y + ARROW_BOUNCE * pulse,
                0f);
            arrow.color = new Color(1f, 1f, 1f, strength);
        }
    }

    public void Hide()
    {
        if (ring == null)
        {
            return;
        }
        for (var i = 0; i < MAX_CHEVRONS; i++)
        {
            if (chevrons[i].enabled)
            {
                chevrons[i].enabled = false;
            }
        }
        if (ring.enabled)
        {
            ring.enabled = false;
        }
        if (arrow.enabled)
        {
            arrow.enabled = false;
        }
        VisibleChevrons = 0;
        FirstDirection = Vector2.zero;
    }

    /// <summary>
    /// Destroy waits until the end of the frame and is only allowed in play mode, so cleanup in
    /// edit mode uses DestroyImmediate. Because the list is cleared afterwards, a second call, such
    /// as OnDestroy after an explicit Release, finds nothing left to destroy.
    /// </summary>
    public void Release()
    {
        for (var i = 0; i < owned.Count; i++)
        {
            if (owned[i] == null)
            {
                continue;
            }
            if (Application.isPlaying)
            {
                Destroy(owned[i]);
            }
            else
            {
                DestroyImmediate(owned[i]);
            }
        }
        owned.Clear();
    }

    /// <summary>
    /// Each isGold lambda tests a pixel centre in texture coordinates, with y pointing up.
    /// </summary>
    void Build(Color gold, Color dark)
    {
        // Chevron: pixels within 1.3 of either arm, running from (2.5, 3.5) and from (8.5, 3.5) to
        // the apex at (5.5, 7.5).
        var chevron = Shape(
            "GuidanceTrailChevron",
            11,
            11,
            new Vector2(0.5f, 0.5f),
            gold,
            dark,
            (x, y) => Mathf.Min(
                          SegmentDistance(x, y, 2.5f, 3.5f, 5.5f, 7.5f),
                          SegmentDistance(x, y, 8.5f, 3.5f, 5.5f, 7.5f))
                      < 1.3f);
        // Ring: a band of pixels lying 11 to 13 pixels from the centre (15, 15).
        var pulseRing = Shape(
            "GuidanceTrailRing",
            30,
            30,
            new Vector2(0.5f, 0.5f),
            gold,
            dark,
            (x, y) => Mathf.Abs(Mathf.Sqrt((x - 15f) * (x - 15f) + (y - 15f) * (y - 15f)) - 12f) < 1f);
        // Arrow: a triangle whose tip is at y 2, widening to a half-width of 3.5 at y 7, then a
        // shaft 2.4 wide up to y 12. The pivot at 1/7 of 14 pixels is y 2, so ArrowAt marks the
        // tip.
        var ringArrow = Shape(
            "GuidanceTrailArrow",
            10,
            14,
            new Vector2(0.5f, 1f / 7f),
            gold,
            dark,
            (x, y) => y >= 2f
                      && y <= 7f
                      && Mathf.Abs(x - 5f) <= (y - 2f) * FILL_LIGHTEN
                      || y > 7f && y <= 12f && Mathf.Abs(x - 5f) <= 1.2f);
        ring = Part("Ring", pulseRing, FLOOR_LAYER, RING_ORDER);
        for (var i = 0; i < MAX_CHEVRONS; i++)
        {
            chevrons[i] = Part("Chevron", chevron, FLOOR_LAYER, FLOOR_ORDER + 1);
        }
        // The arrow goes on its own sorting layer at order 50 rather than on the floor layer.
        arrow = Part("Arrow", ringArrow, "AlwaysAbovePlayer", 50);
    }

    /// <summary>
    /// Creates a disabled child renderer without keeping its world position; Render and Hide decide
    /// when it is enabled.
    /// </summary>
    SpriteRenderer Part(string partName, Sprite sprite, string layer, int order)
    {
        var holder = new GameObject(partName)
        {
            hideFlags = HideFlags.DontSave
        };
        holder.transform.SetParent(transform, false);
        var renderer = holder.AddComponent<SpriteRenderer>();
        renderer.sprite = sprite;
        renderer.sortingLayerName = layer;
        renderer.sortingOrder = order;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        renderer.enabled = false;
        return renderer;
    }

    public static Color Fill(Color gold)
    {
        return Color.Lerp(gold, Color.white, FILL_LIGHTEN);
    }

    /// <summary>
    /// Turns isGold into a mask and colours the pixels: those in the mask get the lightened fill,
    /// those bordering the mask get dark and the rest are transparent. The result becomes a
    /// point-filtered texture and a sprite.
    /// </summary>
    Sprite Shape(
        string shapeName,
        int width,
        int height,
        Vector2 pivot,
        Color gold,
        Color dark,
        Func<float, float, bool> isGold)
    {
        var gilt = new bool[width * height];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                gilt[y * width + x] = isGold(x + 0.5f, y + 0.5f);
            }
        }
        var pixels = new Color32[width * height];
        var lit = (Color32)Fill(gold);
        var outline = (Color32)dark;
        var none = new Color32(0, 0, 0, 0);
        // Both paint colours are made fully opaque, whatever alpha the inputs carry.
        lit.a = byte.MaxValue;
        outline.a = byte.MaxValue;
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                pixels[y * width + x] = gilt[y * width + x]
                    ? lit
                    : NearGold(gilt, width, height, x, y) ? outline : none;
            }
        }
        var picture = new Texture2D(width, height, TextureFormat.RGBA32, false)
        {
            name = shapeName,
            filterMode = FilterMode.Point,
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.DontSave
        };
        var texture = picture;
        texture.SetPixels32(pixels);
        // The second argument drops the CPU copy, so the pixels can't be read or changed after
        // this.
        texture.Apply(false, true);
        var sprite = Sprite.Create(
            texture,
            new Rect(0f, 0f, width, height),
            pivot,
            1f / PIXEL,
            0u,
            SpriteMeshType.FullRect);
        sprite.name = shapeName;
        sprite.hideFlags = HideFlags.DontSave;
        owned.Add(sprite);
        owned.Add(texture);
        return sprite;
    }

    /// <summary>
    /// True when any in-bounds pixel within OUTLINE of (x, y) is in the mask. Diagonals count,
    /// because dx² + dy² ≤ 2 holds for all eight neighbours when the radius is 1.
    /// </summary>
    static bool NearGold(bool[] mask, int width, int height, int x, int y)
    {
        for (var dy = -OUTLINE; dy <= OUTLINE; dy++)
        {
            for (var dx = -OUTLINE; dx <= OUTLINE; dx++)
            {
                var nx = x + dx;
                var ny = y + dy;
                if (nx < 0 || ny < 0 || nx >= width || ny >= height)
                {
                    continue;
                }
                if (dx * dx + dy * dy <= 2 * OUTLINE * OUTLINE && mask[ny * width + nx])
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Distance from the point (x, y) to the segment a–b. The projection onto the line is clamped
    /// to 0..1, so points beyond either end measure to that endpoint.
    /// </summary>
    static float SegmentDistance(float x, float y, float ax, float ay, float bx, float by)
    {
        var vx = bx - ax;
        var vy = by - ay;
        var amount = Mathf.Clamp01(
            ((x - ax) * vx + (y - ay) * vy) / (vx * vx + vy * vy));
        var dx = ax + vx * amount - x;
        var dy = ay + vy * amount - y;
        return Mathf.Sqrt(dx * dx + dy * dy);
    }
}
