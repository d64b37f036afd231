/*
 * Helpers for town totem visuals: per-town effect ids, spotting totem shooters and their area
 * attacks, choosing between the volley and ground clips, a registry of totem animators by town,
 * and a Charge struct that times the volley clip. Release times are frame numbers divided by the
 * 12 fps clip rate.
 */
using System.Collections.Generic;
using UnityEngine;

public static class TownTotemFx
{
    public const string MUZZLE = "muzzle";
    public const string IMPACT = "impact";
    public const string WARN = "warn";
    public const string STRIKE = "strike";
    public const float VOLLEY_SECONDS = 0.5f;
    public const float CLIP_FPS = 12f;                                                         
    public const float CROWN_SPRITE_Y = 0.935f;

    public const int RELEASE_FRAME_ATTACK1 = 10;         
    public const int RELEASE_FRAME_ATTACK2 = 5;                               
    /// <summary>
    /// 10 / 12 ≈ 0.833 s for the volley and 5 / 12 ≈ 0.417 s for the area attack.
    /// </summary>
    public const float VOLLEY_RELEASE_SECONDS = RELEASE_FRAME_ATTACK1 / CLIP_FPS;
    public const float AREA_RELEASE_SECONDS = RELEASE_FRAME_ATTACK2 / CLIP_FPS;

    public static string Id(string town, string piece)
    {
        if (!TownTotems.IsTown(town)) return null;
        var id = "totem_" + town + "_" + piece;
        // Gives null when VfxTable has no such effect, so a missing piece yields no id.
        return VfxTable.Find(id) != null ? id : null;
    }

    static readonly Dictionary<string, EnemyAnimator> totems = new Dictionary<string, EnemyAnimator>();

    public static string ShooterTown(GameObject from)
    {
        if (from == null || !from.TryGetComponent(out EnemyStats stats)) return null;
        // Only these two mob ids count as shooters.
        if (stats.MobID != 310 && stats.MobID != 311) return null;
        return TownTotems.IsTown(stats.TownKey) ? stats.TownKey : null;
    }

    /// <summary>
    /// -1 means that clip is not playing. Example: volley 10 and ground 5 gives ground; volley 3
    /// and ground 7 gives volley; volley 12 and ground 7 gives ground.
    /// </summary>
    public static bool ShowGround(int volleyFrame, int groundFrame)
    {
        if (groundFrame < 0) return false;
        if (volleyFrame < 0) return true;
        if (groundFrame == RELEASE_FRAME_ATTACK2) return true;
        if (volleyFrame == RELEASE_FRAME_ATTACK1) return false;
        return groundFrame < RELEASE_FRAME_ATTACK2 || volleyFrame > RELEASE_FRAME_ATTACK1;
    }

    public static Vector3 Crown(Transform sprite)
    {
        // Local y 0.935 of the sprite, turned into world space.
        return sprite.TransformPoint(0f, CROWN_SPRITE_Y, 0f);
    }

    public static void Register(string town, EnemyAnimator totem)
    {
        // The last animator registered for a town replaces any earlier one.
        if (town != null) totems[town] = totem;
    }

    public static void Unregister(string town, EnemyAnimator totem)
    {
        // Removes only if the same animator is still held, so an old totem cannot drop its
        // replacement.
        if (town != null && totems.TryGetValue(town, out var held) && held == totem) totems.Remove(town);
    }

    public static EnemyAnimator Totem(string town)
    {
        // The null test also filters out destroyed Unity objects.
        return town != null && totems.TryGetValue(town, out var totem) && totem != null ? totem : null;
    }

    public static string AreaTown(Vector2 pos, float delay, float size, AoeVisualFX visualfx)
    {
        if (visualfx != AoeVisualFX.spark_burst) return null;
        // Area attacks are picked out by shape alone: spark burst, size 0.55 and delay 0.9 within
        // float tolerance.
        if (!Mathf.Approximately(size, 0.55f) || !Mathf.Approximately(delay, 0.9f)) return null;
        return TownTotems.TownForPosition(pos.x, pos.y);
    }

    public struct Charge
    {
        public float StartedAt { get; private set; }
        bool started;
        public bool Begin(float now)
        {
            // A new charge within 0.5 s of the last start is refused and the old start is kept.
            if (started && now - StartedAt < VOLLEY_SECONDS) return false;
            started = true;
            StartedAt = now;
            return true;
        }
        public int Frame(float now, int length)
        {
            if (!started || length == 0) return -1;
            // Example: 0.4 s after start gives floor(4.8) = 4; frames past the clip length give
            // -1.
            int frame = Mathf.FloorToInt((now - StartedAt) * CLIP_FPS);
            return frame < length ? frame : -1;
        }
    }
}
