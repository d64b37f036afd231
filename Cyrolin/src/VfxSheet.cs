/*
 * Holds a weapon-skin projectile sheet and plays its impact half as one-shot sprite animations on
 * renderers borrowed from VfxPlayer's shared slots. Load requires an eight-frame sheet, optionally
 * dyes it and splits it into four flight and four impact frames. Play moves the loader key and dye
 * from the sheet into a playing entry. Tick then advances each entry at 60 ms per frame and frees
 * it after the fourth frame. Whichever object holds the key and dye last releases them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// <summary>
// 按武器皮肤载入的投射物合图：前半为飞行帧，后半为命中帧。
// </summary>
public sealed class VfxSheet
{
    public Sprite[] Flight;
    public Sprite[] Impact;
    public string Key;

    public SkinDyeCache Dye;

    public bool Loaded => Flight != null;

    /// <summary>
    /// Every field is nulled after release, so a second call does nothing further.
    /// </summary>
    public void Release()
    {
        if (Key != null) PlayerSkinAnimLoader.Release(Key);
        Dye?.Dispose();
        Key = null;
        Dye = null;
        Flight = null;
        Impact = null;
    }
}

/// <summary>
/// 皮肤命中动画：渲染器借自共享 VfxSlots，播一遍即归还。
/// </summary>
public sealed class VfxSheetImpacts
{
    public static bool Load(VfxSheet sheet, int projectileId, PlayerAnimatorC shooter)
    {
        int skinId = PlayerSkinFrames.ProjectileSkin(projectileId, shooter.PlayerWeaponSkin);
        if (skinId == 0) return false;

        string key = PlayerSkinFrames.AnimKey(PlayerSkinFrames.Layer.Bow, skinId.ToString());
        Sprite[] frames = PlayerSkinAnimLoader.Sheet(key, PlayerSkinFrames.ProjectileSheetName(projectileId, skinId), 8);
        // Requires exactly eight frames with none missing, matching the two four-frame halves.
        if ((frames == null) || (frames.Length != 8)
            || Array.Exists(frames, f => f == null))
            return false;

        PlayerSkinAnimLoader.Request(key, static _ => { });

        sheet.Key = key;
        sheet.Dye = shooter.CreateDevArrowDye();
        sheet.Dye?.Prepare(frames, $"weapon:{skinId}");

        Sprite[][] halves = HalvesOf(frames);
        // Without a dye the cached undyed halves are used directly, so Flight and Impact may be
        // arrays shared with other sheets.
        sheet.Flight = Dyed(sheet.Dye, halves[0]);
        sheet.Impact = Dyed(sheet.Dye, halves[1]);
        return true;
    }

    const int CAP = 16;
    const int HALF = 4;
    /// <summary>
    /// Fixed 16 entries; count marks how many leading slots are live.
    /// </summary>
    readonly Playing[] items = new Playing[CAP];
    int count;

    /// <summary>
    /// Keyed by array reference, not by contents.
    /// </summary>
    static readonly Dictionary<Sprite[], Sprite[][]> Halves = new Dictionary<Sprite[], Sprite[][]>(32);

    // ── 播放：帧不循环，播一遍消失 ──

    public void Play(VfxSheet sheet, Vector3 at, float angleDegrees)
    {
        SpriteRenderer r = count < CAP ? VfxPlayer.Instance.Slots.Acquire() : null;
        // When the entries are full or no slot is free, the sheet's resources are released at
        // once, so nothing is held for an impact that never plays.
        if (r == null) { sheet.Release(); return; }

        r.sprite = sheet.Impact[0];
        r.sortingLayerName = "AlwaysAbovePlayer";
        r.sortingOrder = 50;
        r.transform.SetPositionAndRotation(at, Quaternion.Euler(0f, 0f, angleDegrees));

        items[count++] = new Playing { Renderer = r, Frames = sheet.Impact, Key = sheet.Key, Dye = sheet.Dye, Start = Time.time };

        // 所有权转交给播放项
        sheet.Key = null;
        sheet.Dye = null;
        sheet.Flight = null;
        sheet.Impact = null;
    }

    public void Tick(float now)
    {
        for (int i = count - 1; i >= 0; i--)
        {
            // Four impact frames at 60 ms give each entry about 240 ms before it is freed.
            int f = (int)((now - items[i].Start) / 0.06f);   // 60ms 一帧
            if (f < HALF) { items[i].Renderer.sprite = items[i].Frames[f]; continue; }

            VfxPlayer.Instance.Slots.Release(items[i].Renderer);
            if (items[i].Key != null) PlayerSkinAnimLoader.Release(items[i].Key);
            items[i].Dye?.Dispose();
            // Swap-remove with the last live entry; iterating backwards means the moved entry was
            // already visited, and clearing the tail drops its references.
            items[i] = items[--count];
            items[count] = default;
        }
    }

    // ── 拆分：缓存命中直接返回 ──

    static Sprite[][] HalvesOf(Sprite[] frames)
    {
        if (Halves.TryGetValue(frames, out Sprite[][] halves)) return halves;
        // The cache is emptied wholesale at 64 entries rather than trimmed.
        if (Halves.Count >= 64) Halves.Clear();

        halves = new[] { new Sprite[HALF], new Sprite[HALF] };
        Array.Copy(frames, 0, halves[0], 0, HALF);
        Array.Copy(frames, HALF, halves[1], 0, HALF);
        Halves[frames] = halves;
        return halves;
    }

    static Sprite[] Dyed(SkinDyeCache dye, Sprite[] source)
    {
        if (dye == null) return source;
        // The glow step is sampled once at load, so the dyed frames keep that step for the whole
        // shot.
        int step = SkinDye.GlowStep(Time.unscaledTime);
        Sprite[] dyed = new Sprite[source.Length];
        for (int i = 0; i < source.Length; i++)
            dyed[i] = dye.Get(source[i], step);
        return dyed;
    }

    private struct Playing
    {
        public SpriteRenderer Renderer;
        public Sprite[] Frames;
        public string Key;
        public SkinDyeCache Dye;
        public float Start;
    }
}
