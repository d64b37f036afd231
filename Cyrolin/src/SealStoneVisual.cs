/*
 * Hides an enemy's sprite and shows a stone effect fixed in world space where the enemy stood when
 * the component started. The effect stops once the enemy's HP reaches zero or the component is
 * removed. A startup hook registers Toggle under visual id 90 with NewMapBehaviourVisuals. Start
 * plays the effect, and LateUpdate keeps the sprite hidden and watches HP.
 */
using UnityEngine;

/// Stone2-07 影武者封印石：boss 不可见，石体浮在 boss 位置；boss 死即碎。
public sealed class SealStoneVisual : MonoBehaviour
{
    public const int VISUAL_SEAL_STONE = 90;
    private const string StoneId = "bx_abelot_stone";

    private EnemyAnimator animator;
    private EnemyStats stats;
    private VfxHandle art;
    private bool broken;

    [RuntimeInitializeOnLoadMethod]
    static void Attach()
    {
        NewMapBehaviourVisuals.Register(VISUAL_SEAL_STONE, Toggle);
    }

    static void Toggle(GameObject enemy, bool on)
    {
        if (enemy == null) return;
        var old = enemy.GetComponent<SealStoneVisual>();
        // Replacing any existing instance means switching on twice yields a fresh component whose
        // Start plays a new effect.
        if (old != null) Destroy(old);
        if (on) enemy.AddComponent<SealStoneVisual>();
    }

    void Start()
    {
        animator = GetComponent<EnemyAnimator>();
        stats = GetComponent<EnemyStats>();
        art = VfxPlayer.Instance.Play(StoneId, new VfxSpot
        {
            Position = transform.position,
            Anchor = VfxAnchor.World
        });
    }

    void LateUpdate()
    {
        if (animator != null && animator.spriteRenderer != null && animator.spriteRenderer.enabled)
            animator.spriteRenderer.enabled = false;
        if (!broken && stats != null && stats.CurrentHP <= 0f)
            Break();
    }

    void OnDestroy()
    {
        Break();
        if (animator != null && animator.spriteRenderer != null)
            animator.spriteRenderer.enabled = true;
    }

    void Break()
    {
        // Break runs from both the death check and OnDestroy, so the flag keeps the effect from
        // being stopped twice.
        if (broken) return;
        broken = true;
        if (VfxPlayer.Instance != null && art.IsValid)
            VfxPlayer.Instance.Stop(art, false);
    }
}
