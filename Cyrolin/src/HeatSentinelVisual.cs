/*
 * Adds a glow effect and enlarges the body sprite on enemies whose BehaviourVisual value falls in
 * the sentinel range, with a size from 0 to 5. Attach registers one handler per value before the
 * first scene loads. When a handler is turned on, Show adds the component or reuses it, and
 * SetSize replaces the glow and rescales the sprite. LateUpdate then keeps the scaled size each
 * frame, even when other code changes the sprite scale. When a handler is turned off, End stops
 * the glow, restores the scale and removes the component.
 */
using UnityEngine;

/// <summary>Heat-sentinel body glow. Size 0..5 is stored in EnemyStats.BehaviourVisual as VISUAL_BASE + size.</summary>
public sealed class HeatSentinelVisual : MonoBehaviour
{
    public const int VISUAL_BASE = 20;
    public const int MAX_SIZE = 5;
    private const string GLOW_ID = "st_burn";

    private VfxHandle glow;
    private Transform sprite;
    private Vector3 baseScale;
    private Vector3 applied;
    private int size = -1;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void Attach()
    {
        for (int value = VISUAL_BASE; value <= VISUAL_BASE + MAX_SIZE; value++)
        {
            // The size is copied into a local declared inside the loop so that each lambda
            // captures its own value. A C# for-loop variable is shared across iterations, so
            // capturing it would give every handler the final value. For example, value 20 maps to
            // size 0 and value 25 to size 5.
            int size = value - VISUAL_BASE;
            NewMapBehaviourVisuals.Register(
                value,
                (enemy, on) => Show(enemy, on, size));
        }
    }

    private static void Show(GameObject enemy, bool on, int size)
    {
        var mark = enemy.GetComponent<HeatSentinelVisual>();
        if (on)
        {
            if (mark == null) mark = enemy.AddComponent<HeatSentinelVisual>();
            mark.SetSize(size);
            return;
        }

        // On an off call, the component is kept while BehaviourVisual still holds any value in the
        // sentinel range. It is removed only when that range has been left or no EnemyStats
        // component is found.
        var stats = enemy.GetComponent<EnemyStats>();
        if (mark != null
            && (stats == null || !IsSentinelValue(stats.BehaviourVisual)))
        {
            mark.End();
        }
    }

    private static bool IsSentinelValue(int value)
    {
        return value >= VISUAL_BASE
            && value <= VISUAL_BASE + MAX_SIZE;
    }

    /// <summary>Radius multiplier by size.</summary>
    public static float GlowScale(int size)
    {
        // Size 0 gives 0.8 and size 5 gives 1.55.
        return 0.8f + 0.15f * size;
    }

    /// <summary>Sprite scale multiplier by size — the body-size change that warns the player.</summary>
    public static float SpriteFactor(int size)
    {
        // Size 0 leaves the sprite at 1.0 times its base scale, and size 5 makes it 1.5 times.
        return 1f + 0.1f * size;
    }

    private void SetSize(int next)
    {
        // Returning early on an unchanged size keeps the running glow instead of restarting it.
        if (next == size) return;
        size = next;
        // The sprite transform and its base scale are captured once, on the first SetSize call.
        // Later growth is always computed from this base rather than from the already-enlarged
        // scale.
        if (sprite == null)
        {
            var body = GetComponent<EnemyAnimator>();
            if (body != null && body.spriteRenderer != null)
            {
                sprite = body.spriteRenderer.transform;
                baseScale = sprite.localScale;
                applied = baseScale;
            }
        }
        // The previous glow is stopped immediately, so repeated size changes never leave two glows
        // on one enemy.
        VfxPlayer.Instance.Stop(glow, immediate: true);
        var spot = new VfxSpot
        {
            Follow = transform,
            Anchor = VfxAnchor.Body,
            PartMask = VfxDef.Bit(VfxPart.Fx),
            Scale = GlowScale(size),
        };
        glow = VfxPlayer.Instance.Play(GLOW_ID, in spot, -1f);
        ApplyScale();
    }

    private void LateUpdate()
    {
        if (sprite == null) return;
        // A scale that differs from the one last applied was set by other code, so it becomes the
        // new base before the size factor is applied again.
        if (sprite.localScale != applied) baseScale = sprite.localScale;
        ApplyScale();
    }

    private bool IsOwnArtMonster()
    {
        var stats = GetComponent<EnemyStats>();
        return stats != null && SpriteManager.IsOwnArt(stats.MobID);
    }

    private void ApplyScale()
    {
        // When SpriteManager.IsOwnArt reports the enemy's MobID, only the glow changes and the
        // sprite scale is never touched.
        if (sprite == null || IsOwnArtMonster()) return;
        applied = baseScale * SpriteFactor(size);
        sprite.localScale = applied;
    }

    private void End()
    {
        VfxPlayer.Instance.Stop(glow, immediate: true);
        // The base scale is restored before Destroy, so the enemy returns to its normal size once
        // the glow ends.
        if (sprite != null && !IsOwnArtMonster()) sprite.localScale = baseScale;
        Destroy(this);
    }
}
