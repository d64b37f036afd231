using System.Collections.Generic;
using Mirror;
using UnityEngine;

/// <summary>
/// Ground warnings of NPC abilities: a disc where a circle ability will land, a band along a line
/// ability, and the pools NPCs leave, each shown for its seconds. The discs are drawn here as flat
/// discs with a rim.
/// </summary>
public static class NpcSquadVisual
{
    /// <summary>World units per sheet pixel, as for the other fight stand-ins.</summary>
    private const float UNITS_PER_PX = 0.02f;
    private static readonly Color Warning = new Color(1f, 0.25f, 0.2f, 0.55f);
    private static readonly Color PoolColour = new Color(0.55f, 0.9f, 0.3f, 0.5f);

    private static readonly List<GameObject> shown = new List<GameObject>();
    private static readonly Dictionary<int, Sprite> discs = new Dictionary<int, Sprite>();
    private static Sprite band;

    public static void RegisterHandlers()
    {
        NetworkClient.ReplaceHandler<NpcCastMessage>(Cast, true);
        NetworkClient.ReplaceHandler<NpcCastLateMessage>(CastLate, true);
        NetworkClient.ReplaceHandler<NpcPoolMessage>(Pool, true);
    }

    /// <summary>Removes every warning and pool on show.</summary>
    public static void Clear()
    {
        foreach (GameObject shape in shown)
            if (shape != null) Object.Destroy(shape);
        shown.Clear();
    }

    /// <summary>Half the side of the square a disc of px pixels is drawn in.</summary>
    public static int DiscHalfSize(float px) => Mathf.CeilToInt(px) + 1;

    /// <summary>0 outside the disc, 2 on its rim (the outer 1.5 px), 1 inside.</summary>
    public static int DiscTexel(int x, int y, int half, float px)
    {
        float dx = x + 0.5f - half, dy = y + 0.5f - half;
        float distance = Mathf.Sqrt(dx * dx + dy * dy);
        return distance > px ? 0 : distance > px - 1.5f ? 2 : 1;
    }

    private static void Cast(NpcCastMessage message)
    {
        NpcAbility ability = NpcAbilities.Get(message.ability);
        if (ability != null) Telegraph(ability, message.from, message.to, ability.CastSeconds);
    }

    private static void CastLate(NpcCastLateMessage message)
    {
        NpcAbility ability = NpcAbilities.Get(message.ability);
        if (ability != null) Telegraph(ability, message.from, message.to, message.seconds);
    }

    private static void Pool(NpcPoolMessage message)
    {
        ShowDisc(message.at, message.radius, message.seconds, PoolColour);
    }

    /// <summary>Circle abilities warn where they land, line abilities along their path.</summary>
    private static void Telegraph(NpcAbility ability, Vector2 from, Vector2 to, float seconds)
    {
        if (seconds <= 0f) return;
        if (ability.Shape == NpcShape.Circle) ShowDisc(to, ability.Radius, seconds, Warning);
        else if (ability.Shape == NpcShape.Line) ShowBand(from, to, ability.Radius, seconds);
    }

    internal static GameObject ShowDisc(Vector2 at, float radius, float seconds, Color colour)
    {
        if (radius <= 0f || seconds <= 0f) return null;
        GameObject shape = Shape("npc warning", Disc(radius), colour, seconds);
        shape.transform.position = at;
        return shape;
    }

    private static void ShowBand(Vector2 from, Vector2 to, float halfWidth, float seconds)
    {
        Vector2 along = to - from;
        if (along.sqrMagnitude < 0.0001f || halfWidth <= 0f) return;
        GameObject shape = Shape("npc line warning", Band(), Warning, seconds);
        shape.transform.position = (from + to) * 0.5f;
        shape.transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(along.y, along.x) * Mathf.Rad2Deg);
        shape.transform.localScale = new Vector3(along.magnitude, halfWidth * 2f, 1f);
    }

    private static GameObject Shape(string name, Sprite sprite, Color colour, float seconds)
    {
        shown.RemoveAll(existing => existing == null);
        var shape = new GameObject(name);
        var renderer = shape.AddComponent<SpriteRenderer>();
        renderer.sprite = sprite;
        renderer.color = colour;
        renderer.sortingOrder = -10;
        shown.Add(shape);
        Object.Destroy(shape, seconds);
        return shape;
    }

    /// <summary>A disc sprite of the radius, kept per whole pixel radius.</summary>
    private static Sprite Disc(float radius)
    {
        float px = radius / UNITS_PER_PX;
        int key = Mathf.RoundToInt(px);
        if (discs.TryGetValue(key, out Sprite sprite) && sprite != null) return sprite;
        int half = DiscHalfSize(px), size = 2 * half;
        var pixels = new Color32[size * size];
        for (int y = 0; y < size; ++y)
            for (int x = 0; x < size; ++x)
                pixels[y * size + x] = new Color32(255, 255, 255,
                    DiscTexel(x, y, half, px) switch { 2 => (byte)255, 1 => (byte)110, _ => (byte)0 });
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
        texture.SetPixels32(pixels);
        texture.Apply(false, true);
        return discs[key] = Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 1f / UNITS_PER_PX);
    }

    /// <summary>A one-unit square, stretched to a band.</summary>
    private static Sprite Band()
    {
        if (band != null) return band;
        var texture = new Texture2D(1, 1, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
        texture.SetPixels32(new[] { new Color32(255, 255, 255, 110) });
        texture.Apply(false, true);
        return band = Sprite.Create(texture, new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f), 1f);
    }
}
