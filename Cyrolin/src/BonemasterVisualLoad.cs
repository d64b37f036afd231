/*
 * Helpers shared by the other parts: a cache that maps network ids to body transforms, creation
 * and destruction of sprite objects, the line material, and plain disc sprites drawn with
 * NpcSquadVisual's rasteriser for effects without art. PlayClip lets an FX row's Asset name an
 * animation on the boss's own animator.
 */
using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;


public static partial class BonemasterVisual
{
    static Sprite ringSprite, fillSprite, wispSprite, dotSprite, auraSprite, markSprite, warningSprite;
    static Material lineMaterial;

    /// <summary>Anchor frames for the stand-in body.</summary>
    internal static Sprite[] AnchorFrames(string clip) => Art(FX_ANCHOR, clip);

    // Asks for the fight art ahead of use.
    internal static void WantFightArt() => FightArtReady();

    internal static float AnchorFps => FX[FX_ANCHOR].Fps;
    /// <summary>The mark stand-in sprite.</summary>
    internal static Sprite AnchorSprite() => Sprites().mark;

    /// <summary>Plays the row's clip on the body's animator, when it has one.</summary>
    static void PlayClip(uint netId, int row)
    {
        var body = Body(netId);
        var anim = body != null ? body.GetComponentInParent<EnemyAnimator>() : null;
        if (anim == null || anim.IsDead) return;
        // The row's Asset is parsed case-insensitively as an animation type. A row whose Asset
        // names none, or an animator lacking that animation, does nothing.
        if (!Enum.TryParse<EnemyAnimator.AnimationType>(FX[row].Asset, true, out var type)) return;
        if (anim.HasAnimation(type)) anim.PlayAnimation(type);
    }

    static readonly Dictionary<uint, Transform> bodies = new Dictionary<uint, Transform>(16);

    static Transform Body(uint netId)
    {
        if (netId == 0) return null;
        // A cached transform is returned only while it is alive. A destroyed one falls through, is
        // removed and is looked up again among the spawned network objects.
        if (bodies.TryGetValue(netId, out var cached) && cached != null) return cached;
        bodies.Remove(netId);
        if (!NetworkClient.spawned.TryGetValue(netId, out var identity) || identity == null) return null;
        var anim = identity.GetComponent<EnemyAnimator>();
        // Prefers the animator's sprite renderer transform, so effects follow the drawn sprite;
        // otherwise the network object's own transform is used.
        var t = anim != null && anim.spriteRenderer != null ? anim.spriteRenderer.transform : identity.transform;
        bodies[netId] = t;
        return t;
    }

    static Color Alpha(Color c, float a) => new Color(c.r, c.g, c.b, a);

    internal static void Kill(UnityEngine.Object o)
    {
        if (o == null) return;
        // Destroy defers removal in play mode; outside play mode DestroyImmediate is used.
        if (Application.isPlaying) UnityEngine.Object.Destroy(o);
        else UnityEngine.Object.DestroyImmediate(o);
    }

    /// <summary>Standalone sprite object.</summary>
    static GameObject Shape(string name, Vector2 at, Sprite sprite, Color tint, string layer, int order)
    {
        var go = new GameObject(name) { transform = { position = new Vector3(at.x, at.y, 0f) } };
        var r = go.AddComponent<SpriteRenderer>();
        r.sprite = sprite;
        r.color = tint;
        r.sortingLayerName = layer;
        r.sortingOrder = order;
        return go;
    }

    /// <summary>
    /// Created once and shared by all lines; Unity's object truth check rebuilds it if it was
    /// destroyed.
    /// </summary>
    static Material LineMaterial() =>
        lineMaterial ? lineMaterial : (lineMaterial = new Material(Shader.Find("Sprites/Default")));

    // ---- stand-ins, until the bombardment art lands ---------------------------------
    const float SAFETY_COMET = 1f; // how long a landed comet lingers

    static StandIns Sprites()
    {
        // All seven sprites are built together on first use, and ringSprite stands for the whole
        // set.
        if (ringSprite == null)
        {
            ringSprite = Disc(PLATE_RADIUS, 0, 255);
            fillSprite = Disc(PLATE_RADIUS - 0.1f, 255, 255);
            wispSprite = Disc(WISP_RADIUS, 255, 255);
            dotSprite = Disc(DOT_RADIUS, 255, 255);
            auraSprite = Disc(AURA_RADIUS, 150, 255);
            markSprite = Disc(MARK_RADIUS, 110, 255);
            warningSprite = Disc(WARNING_RADIUS, 110, 255);
        }
        return new StandIns { ring = ringSprite, fill = fillSprite, wisp = wispSprite,
            dot = dotSprite, aura = auraSprite, mark = markSprite, warning = warningSprite };
    }

    struct StandIns
    {
        public Sprite ring, fill, wisp, dot, aura, mark, warning;
    }

    /// <summary>Flat disc with a rim, rasterised by NpcSquadVisual.</summary>
    static Sprite Disc(float radius, byte fill, byte rim)
    {
        // Radius in world units to pixels: 0.7 / 0.02 = 35.
        float px = radius / SHEET_PX;
        int half = NpcSquadVisual.DiscHalfSize(px), size = 2 * half;
        // White pixels; DiscTexel's 2 takes the rim alpha, 1 the fill alpha, and anything else is
        // transparent.
        var pixels = new Color32[size * size];
        for (int y = 0; y < size; ++y)
            for (int x = 0; x < size; ++x)
                pixels[y * size + x] = new Color32(255, 255, 255,
                    NpcSquadVisual.DiscTexel(x, y, half, px) switch { 2 => rim, 1 => fill, _ => (byte)0 });
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, name = "BonemasterStandIn",
        };
        texture.SetPixels32(pixels);
        // Uploads once and marks the texture non-readable, which frees its CPU-side copy.
        texture.Apply(false, true);
        // Pixels per unit is 1 / SHEET_PX = 50, so a disc of radius r spans r world units from its
        // centre pivot.
        return Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 1f / SHEET_PX);
    }
}
