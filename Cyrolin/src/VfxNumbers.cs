/*
 * Shows floating numbers as clusters of sprites. Show resolves an icon, sign, digits and extras
 * into a shared layout, through per-style banks that fall back on VfxLibrary.Glyph. It then takes
 * a pool entry and fills it with renderers borrowed from owner.Slots, centred horizontally and
 * stacked into per-key lanes. Tick ages each active entry, drives its pop, rise, drift and fade,
 * and at LIFE finishes it, handing renderers back to the slots and releasing its pool handle.
 * Clear does the same for every entry at once.
 */
using System.Collections.Generic;
using UnityEngine;

// Floating numbers drawn from the core atlas as pooled sprite renderers.
// Every number claims one pool acquisition, so a storm of numbers is
// bounded the same way a storm of effects is.
public sealed class VfxNumbers
{
    // Entries made up front when the player is built.
    public const int PREWARM = 16;
    /// <summary>
    /// Also the length of each style's glyph bank, so a character code of 128 or above resolves to
    /// no sprite and drops the number.
    /// </summary>
    public const int CAP = 128;
    /// <summary>
    /// Bounds the layout and Entry arrays; digits and extras stop being added once the count
    /// reaches it, so a long number is cut short rather than overrunning.
    /// </summary>
    const int MAX_GLYPHS = 24;

    const float LIFE = 0.7f;
    /// <summary>
    /// Alpha stays 1 until FADE_START, then is (LIFE - age) / FADE: at age 0.6 it is 0.5, and it
    /// reaches 0 at 0.7, when Tick finishes the entry.
    /// </summary>
    const float FADE = 0.2f;
    const float FADE_START = 0.5f;
    /// <summary>
    /// The pop scale starts at 1.3 and falls linearly to 1 by POP_SECONDS; at age 0.05 it is 1.15.
    /// </summary>
    const float POP_SECONDS = 0.1f;
    const float POP_SCALE = 0.3f;
    /// <summary>
    /// The rise eases out as RISE_UNITS * (1 - (1 - p)^2); halfway through the life it has already
    /// reached 0.24 units.
    /// </summary>
    const float RISE_UNITS = 0.32f;
    const float DRIFT_UNITS = 0.12f;
    const float LANE_GAP_UNITS = 0.02f;
    const float LANE_WINDOW = 0.4f;

    /// <summary>
    /// The glyph index is added to the base, so later glyphs of a number sort above earlier ones.
    /// </summary>
    const int GLYPH_SORT_BASE = 32740;
    const string ABOVE_LAYER = "AlwaysAbovePlayer";

    // Simultaneous numbers on one target rotate through this many upward
    // lanes; without it two hits in the same frame draw one on the other.
    const int LANES = 4;

    readonly VfxPlayer owner;
    readonly VfxPoolCore<Entry> pool;
    readonly List<Entry> active = new List<Entry>(64);
    /// <summary>
    /// Keyed by the request's LaneKey; NextLane empties the whole map once it holds more than 256
    /// keys.
    /// </summary>
    readonly Dictionary<int, Lane> lanes = new Dictionary<int, Lane>(64);

    // Glyph and icon lookups memoized per style.
    readonly Sprite[][] glyphCache = new Sprite[6][];
    readonly Sprite[][] iconCache = new Sprite[6][];

    /// <summary>
    /// Scratch buffer filled by VfxNumberFormat.Format; both BuildLayout and IsSymbol overwrite it.
    /// </summary>
    readonly char[] chars = new char[16];
    /// <summary>
    /// Scratch shared by BuildLayout and Fill, so Fill must run right after BuildLayout for the
    /// same request.
    /// </summary>
    readonly Sprite[] layout = new Sprite[MAX_GLYPHS];

    public VfxNumbers(VfxPlayer owner)
    {
        this.owner = owner;

        for (int i = 0; i < glyphCache.Length; i++)
        {
            glyphCache[i] = new Sprite[CAP];
            // Icon banks are indexed by (int)icon, so they hold six icon values.
            iconCache[i] = new Sprite[6];
        }

        pool = new VfxPoolCore<Entry>(VfxClass.Numbers, () => new Entry(), PREWARM, CAP, VfxPriority.Decorative);

        while (pool.PrewarmOne()) { }
    }

    public int ActiveCount => active.Count;

    public bool Show(in VfxNumberRequest request)
    {
        // Glyph lookups return null until core is loaded, so early numbers fail BuildLayout and
        // Show returns false.
        VfxLibrary.Preload("core");

        int count = BuildLayout(in request);

        if (count == 0)
        {
            return false;
        }

        VfxPoolRequest poolRequest = new VfxPoolRequest
        {
            Now = Time.time,
            LengthSeconds = LIFE,
            Priority = request.Local ? VfxPriority.Primary : VfxPriority.Decorative,
        };
        VfxPoolResult<Entry> result = pool.TryAcquire(ref poolRequest);

        if (!result.Acquired)
        {
            return false;
        }

        Entry entry = result.Item;

        // The pool handed back a live entry; its renderers go back to the slots, but its pool slot
        // is kept because it is reused at once.
        if (result.Action == VfxPoolAction.ReplacedWithoutDestroying)
        {
            // Replaced entries are never "Finished", so they leave the list
            // here and only once.
            active.Remove(entry);
            Finish(entry, false);
        }

        active.Add(entry);
        Fill(entry, in request, count);
        entry.Handle = result.Handle;
        return true;
    }

    public void Clear()
    {
        // Finish releases renderers and pool handles per entry; the list itself is emptied
        // afterwards in one step.
        for (int i = active.Count - 1; i >= 0; i--)
        {
            Finish(active[i], true);
        }

        active.Clear();
    }

    public void Tick(float now)
    {
        // Walks backwards so RemoveAt does not skip the following entry.
        for (int i = active.Count - 1; i >= 0; i--)
        {
            Entry entry = active[i];
            float age = now - entry.Start;

            if (age >= LIFE)
            {
                active.RemoveAt(i);
                Finish(entry, true);
                continue;
            }

            Animate(entry, age);
        }
    }

    // The icon leads, then the sign, the digits and any extra sprites. A
    // sprite that cannot be resolved drops the whole number.
    int BuildLayout(in VfxNumberRequest request)
    {
        int count = 0;

        if (request.Icon != VfxNumberIcon.None)
        {
            layout[count++] = Icon(request.Style, request.Icon);
        }

        int digits;

        // A negative value gets no sign, digits or extras; with an icon only the icon shows, and
        // without one the count is 0 and nothing shows.
        if (request.Value >= 0)
        {
            if (request.Sign != '\0')
            {
                layout[count++] = Glyph(request.Style, request.Sign);
            }

            digits = VfxNumberFormat.Format(request.Value, chars);

            for (int i = 0; i < digits && count < MAX_GLYPHS; i++)
            {
                layout[count++] = Glyph(request.Style, chars[i]);
            }
        }

        int fixedCount = request.Extras != null && request.Value >= 0 ? request.Extras.Length : 0;

        for (int i = 0; i < fixedCount && count < MAX_GLYPHS; i++)
        {
            layout[count++] = request.Extras[i];
        }

        // One unresolved sprite, such as any glyph before core has loaded, fails the whole number.
        for (int i = 0; i < count; i++)
        {
            if (layout[i] == null)
            {
                return 0;
            }
        }

        return count;
    }

    void Fill(Entry entry, in VfxNumberRequest request, int count)
    {
        // Anchoring and alignment read one number glyph as the cell size.
        Sprite reference = Glyph(request.Style, '0') ?? layout[0];
        float referenceHeight = Units(reference);
        float x = 0f;
        float advance = 0f;

        for (int i = 0; i < count; i++)
        {
            Sprite sprite = layout[i];
            float height = Units(sprite);

            // Sprites much taller than a digit are scaled down to digit height.
            float scale = height > referenceHeight * 1.5f ? referenceHeight / height : 1f;
            float drawnHeight = height * scale;

            // Symbols are centred vertically on the digit height.
            float lift = IsSymbol(in request, i) ? (referenceHeight - drawnHeight) * 0.5f : 0f;

            entry.Offsets[i] = new Vector2(x, lift) + PivotUnits(sprite, scale);
            entry.Scales[i] = scale;
            // Keeps one pixel at the last sprite's scale; it is added to x as the total width used
            // for centring.
            advance = 1f / sprite.pixelsPerUnit * scale;
            x += VfxNumberFormat.AdvanceUnits(sprite.rect.width, 1, sprite.pixelsPerUnit, scale);

            // A null renderer still keeps its offset, but Animate skips it, so that element is
            // simply not drawn.
            SpriteRenderer glyph = owner.Slots.Acquire();
            entry.Glyphs[i] = glyph;

            if (glyph == null)
            {
                continue;
            }

            glyph.sprite = sprite;
            glyph.sortingLayerID = AboveLayerId;
            glyph.sortingOrder = GLYPH_SORT_BASE + i;
        }

        entry.Count = count;

        float total = x + advance;

        for (int i = 0; i < count; i++)
        {
            entry.Offsets[i].x -= total * 0.5f;
        }

        // Scaling pivots every element at the cluster's centre.
        entry.Centre = new Vector2(0f, referenceHeight * 0.5f);
        // Each lane lifts the number by one digit height plus the gap; lane 2 with 0.2-unit digits
        // starts 0.44 units up.
        entry.Origin = request.Position + new Vector2(0f, NextLane(request.LaneKey) * (referenceHeight + LANE_GAP_UNITS));
        // The integer range gives -1, 0 or 1, so the drift is -0.12, 0 or 0.12 units over the
        // life.
        entry.Drift = Random.Range(-1, 2) * DRIFT_UNITS;
        entry.Start = Time.time;
        // A reused entry must reapply scale and colour, so the last values are reset.
        entry.LastK = entry.LastAlpha = float.NaN;

        // Places the glyphs at once, before the first Tick.
        Animate(entry, 0f);
    }

    void Animate(Entry entry, float age)
    {
        float k = age < POP_SECONDS ? 1f + POP_SCALE * (1f - age / POP_SECONDS) : 1f;

        float progress = Mathf.Clamp01(age / LIFE);
        float rise = RISE_UNITS * (1f - (1f - progress) * (1f - progress));
        float alpha = age > FADE_START ? Mathf.Clamp01((LIFE - age) / FADE) : 1f;

        Vector2 origin = entry.Origin + new Vector2(entry.Drift * progress, rise);
        Color color = new Color(1f, 1f, 1f, alpha);

        // Position changes every frame with the rise, but scale stops changing after the pop and
        // alpha before the fade, so those writes are skipped when unchanged.
        bool wantXform = k != entry.LastK;
        bool wantColor = alpha != entry.LastAlpha;
        entry.LastK = k;
        entry.LastAlpha = alpha;

        for (int i = 0; i < entry.Count; i++)
        {
            SpriteRenderer glyph = entry.Glyphs[i];

            if (glyph == null)
            {
                continue;
            }

            // Offsets scale about Centre, so the cluster grows and shrinks around its middle
            // rather than its left edge.
            Vector2 local = entry.Centre + (entry.Offsets[i] - entry.Centre) * k;
            Vector2 position = origin + local;
            Transform transform = glyph.transform;

            transform.position = new Vector3(position.x, position.y, 0f);

            if (wantXform)
            {
                transform.localScale = new Vector3(entry.Scales[i] * k, entry.Scales[i] * k, 1f);
            }

            if (wantColor)
            {
                glyph.color = color;
            }
        }
    }

    /// <summary>
    /// False only for replaced entries, whose pool slot is taken over by the new number.
    /// </summary>
    void Finish(Entry entry, bool releaseSlot)
    {
        for (int i = 0; i < entry.Count; i++)
        {
            owner.Slots.Release(entry.Glyphs[i]);
            entry.Glyphs[i] = null;
        }

        entry.Count = 0;

        if (releaseSlot)
        {
            pool.Release(entry.Handle);
        }
    }

    int NextLane(int key)
    {
        float now = Time.time;

        lanes.TryGetValue(key, out Lane lane);

        // An unseen key has Time 0 and gets lane 0; hits at 1.0, 1.1, 1.2, 1.3 and 1.4 get lanes
        // 0, 1, 2, 3 and 0, and a gap of 0.4 or more resets to 0.
        int index = lane.Time > 0f && now - lane.Time < LANE_WINDOW ? (lane.Index + 1) % LANES : 0;

        // Empties every key, so lanes of active numbers restart at 0 afterwards.
        if (lanes.Count > 256)
        {
            lanes.Clear();
        }

        lanes[key] = new Lane { Time = now, Index = index };
        return index;
    }

    // The leading icon and the trailing extras are symbols; the sign and the
    // digits are not.
    bool IsSymbol(in VfxNumberRequest request, int index)
    {
        int prefix = request.Icon != VfxNumberIcon.None ? 1 : 0;

        if (index < prefix)
        {
            return true;
        }

        int signed = request.Sign != '\0' && request.Value >= 0 ? 1 : 0;
        // Repeats the formatting done in BuildLayout for each element, so the index ranges match
        // the layout.
        int digits = request.Value >= 0 ? VfxNumberFormat.Format(request.Value, chars) : 0;

        return index >= prefix + signed + digits;
    }

    static int AboveLayerId
    {
        get
        {
            if (!aboveLayerResolved)
            {
                // Resolved on first use and kept for all instances.
                aboveLayerId = SortingLayer.NameToID(ABOVE_LAYER);
                aboveLayerResolved = true;
            }

            return aboveLayerId;
        }
    }

    static int aboveLayerId;
    static bool aboveLayerResolved;

    static float Units(Sprite sprite) => sprite.rect.height / sprite.pixelsPerUnit;

    // The pivot lives in texture pixels; converted to units at the element's
    // scale.
    static Vector2 PivotUnits(Sprite sprite, float scale) => sprite.pivot / sprite.pixelsPerUnit * scale;

    Sprite Glyph(VfxNumberStyle style, char glyph)
    {
        Sprite[] bank = glyphCache[(int)style];

        // Indexes the bank by character code; codes past its end give null.
        if (glyph >= bank.Length)
        {
            return null;
        }

        // Only a found sprite is kept; a null result is looked up again on the next call.
        if (bank[glyph] == null)
        {
            string name = VfxNumberFormat.GlyphSpriteName(style, glyph);
            bank[glyph] = VfxLibrary.Glyph(name);
        }

        return bank[glyph];
    }

    Sprite Icon(VfxNumberStyle style, VfxNumberIcon icon)
    {
        Sprite[] bank = iconCache[(int)style];

        // As with glyphs, a missing icon is looked up again until it resolves.
        if (bank[(int)icon] == null)
        {
            bank[(int)icon] = VfxLibrary.Glyph(VfxNumberFormat.IconSpriteName(style, icon));
        }

        return bank[(int)icon];
    }

    struct Lane
    {
        public float Time;
        public int Index;
    }

    sealed class Entry
    {
        public int Count;
        public Vector2 Origin;
        public Vector2 Centre;
        public float Start;
        public float Drift;
        public VfxHandle Handle;

        public readonly SpriteRenderer[] Glyphs = new SpriteRenderer[MAX_GLYPHS];
        public readonly Vector2[] Offsets = new Vector2[MAX_GLYPHS];
        public readonly float[] Scales = new float[MAX_GLYPHS];

        // NaN never equals, so both transform groups apply on the first frame.
        public float LastK = float.NaN;
        public float LastAlpha = float.NaN;
    }
}
