using UnityEngine;

/// <summary>
/// The Summoner's anchor, drawn from its art frames (rise, idle, crack_1, crack_2,
/// break) in place of the enemy's own sprite. It rises, idles, cracks at 2/3 and
/// 1/3 HP and breaks apart on death. Without frames it shows the plain tinted
/// square. The kit's body goes un-drawn and this is drawn in its place.
/// </summary>
public sealed class BonemasterAnchorStandIn : MonoBehaviour
{
    EnemyAnimator animator;
    EnemyStats stats;
    GameObject mark;
    SpriteRenderer markRenderer;
    Sprite[] rise, idle, crack1, crack2, broken;

    float riseAt;         // when the rise began; the broken state runs off its own clock
    float breakAt = -1f;

    public static void Toggle(GameObject enemy, bool on)
    {
        if (enemy == null) return;
        var s = enemy.GetComponent<BonemasterAnchorStandIn>();
        if (s != null) Destroy(s);
        if (on) enemy.AddComponent<BonemasterAnchorStandIn>();
    }

    void Start()
    {
        animator = GetComponent<EnemyAnimator>();       // captured before our LateUpdate hides the kit
        stats = GetComponent<EnemyStats>();
        BonemasterVisual.WantFightArt();
        LoadFrames();
        riseAt = BonemasterVisual.Now;
    }

    void LoadFrames()
    {
        // LoadFrames can run again from LateUpdate, so the old mark is removed first to avoid
        // leaving a stray object.
        if (mark != null) Destroy(mark);
        rise = BonemasterVisual.AnchorFrames("rise");
        idle = BonemasterVisual.AnchorFrames("idle");
        crack1 = BonemasterVisual.AnchorFrames("crack_1");
        crack2 = BonemasterVisual.AnchorFrames("crack_2");
        broken = BonemasterVisual.AnchorFrames("break");

        // The mark is a separate root object, so it is moved by hand each frame and destroyed in
        // OnDestroy.
        mark = new GameObject("BonemasterAnchor");
        mark.transform.position = transform.position;
        markRenderer = mark.AddComponent<SpriteRenderer>();
        bool real = rise != null && idle != null;
        markRenderer.sprite = real ? rise[0] : BonemasterVisual.AnchorSprite();
        markRenderer.color = real ? Color.white : new Color(0.62f, 0.30f, 0.90f, 1f);
        SpriteRenderer kit = animator != null ? animator.spriteRenderer : null;
        if (real && kit != null)
        {
            markRenderer.sortingLayerID = kit.sortingLayerID;
            markRenderer.sortingOrder = kit.sortingOrder;
        }
        else
        {
            markRenderer.sortingLayerName = "Default";
            markRenderer.sortingOrder = 8;
        }
    }

    void LateUpdate()
    {
        // This runs every frame before any early return, so the kit stays hidden even while no
        // frames are loaded.
        if (animator != null && animator.spriteRenderer != null && animator.spriteRenderer.enabled)
            animator.spriteRenderer.enabled = false;
        if (markRenderer == null) return;
        // The frames can come up empty at first — retry each frame until they load.
        if (rise == null && BonemasterVisual.AnchorFrames("rise") != null) LoadFrames();
        mark.transform.position = transform.position;             // rises from the floor in place
        if (rise == null || idle == null) return;
        SpriteRenderer kit = animator != null ? animator.spriteRenderer : null;
        if (kit != null) markRenderer.sortingOrder = kit.sortingOrder;

        float now = BonemasterVisual.Now;
        float fps = BonemasterVisual.AnchorFps;
        // Death is checked before the rise, so dying mid-rise goes straight to the break. breakAt
        // is set once and never reset.
        if (stats != null && stats.CurrentHP <= 0 && broken != null)
        {
            // The break runs off its own clock from the moment of death and holds
            // its last frame.
            if (breakAt < 0f) breakAt = now;
            // The break frame is clamped to the last one, so it holds. For example, at 10 fps, 2 s
            // after death gives frame 20, shown as broken[Length - 1].
            markRenderer.sprite = broken[Mathf.Min(broken.Length - 1, Mathf.FloorToInt((now - breakAt) * fps))];
            return;
        }
        int riseFrame = Mathf.FloorToInt((now - riseAt) * fps);
        if (riseFrame < rise.Length)
        {
            markRenderer.sprite = rise[riseFrame];                // coming up out of the floor
            return;
        }
        float hp01 = stats != null && stats.MaxHP > 0 ? stats.CurrentHP / stats.MaxHP : 1f;
        if (hp01 <= 1f / 3f && crack2 != null) markRenderer.sprite = crack2[0];        // the final crack, parked
        else if (hp01 <= 2f / 3f && crack1 != null) markRenderer.sprite = crack1[0];   // the crack, parked
        else markRenderer.sprite = idle[(riseFrame - rise.Length) % idle.Length];     // its own idle — alive
    }

    void OnDestroy()
    {
        if (animator != null && animator.spriteRenderer != null) animator.spriteRenderer.enabled = true;
        if (mark != null) Destroy(mark);
    }
}
