/*
 * Registers integer-keyed behaviour visuals with NewMapBehaviourVisuals before the first scene
 * loads; each registered callback gets an enemy object and an on/off flag. SoulChainsVisual adds
 * itself to the enemy to keep the handle of a looping glow, stopping any old glow before it starts
 * a new one. StalkerVisual adds or destroys a footprint component that drops floor marks at a
 * fixed interval, and plays a one-shot slash when a pounce is switched on.
 */
using UnityEngine;

public sealed class SoulChainsVisual : MonoBehaviour
{
    const int MEMBER = 10;         const int ANCHOR = 11;                
    const string ANCHOR_GLOW = "lo_rarity";           
    const string MEMBER_GLOW = "st_burn";
    const int GOLD_ROW = 4;
    const float MEMBER_SCALE = 0.6f;
    /// <summary>
    /// Guards against registering the two callbacks a second time if Attach runs again in the same
    /// session.
    /// </summary>
    static bool _added;
    VfxHandle glow;
    
    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Attach()
    {
        if (_added) return;
        _added = true;
        NewMapBehaviourVisuals.Register(MEMBER, (enemy, on) => Toggle(enemy, on, anchor: false));
        NewMapBehaviourVisuals.Register(ANCHOR, (enemy, on) => Toggle(enemy, on, anchor: true));
    }

    static void Toggle(GameObject enemy, bool on, bool anchor)
    {
        if (enemy == null) return;
        var visual = enemy.GetComponent<SoulChainsVisual>();
        // The component only stores the glow handle for its enemy, so later toggles on the same
        // enemy reuse it.
        if (visual == null) visual = enemy.AddComponent<SoulChainsVisual>();
        // Stopping first means repeated "on" calls replace the glow rather than stacking a second
        // one; off ends right after this.
        VfxPlayer.Instance.Stop(visual.glow, true);
        visual.glow = default;
        if (!on) return;
        // Anchors glow on the whole body in the gold row; members glow only on the eyes at 0.6
        // scale.
        visual.glow = anchor
            ? VfxPlayer.Instance.Play(ANCHOR_GLOW, new VfxSpot { Follow = enemy.transform, Anchor = VfxAnchor.Body, Row = GOLD_ROW })
            : VfxPlayer.Instance.Play(MEMBER_GLOW, new VfxSpot { Follow = enemy.transform, Anchor = VfxAnchor.Body, PartMask = VfxDef.Bit(VfxPart.Eyes), Scale = MEMBER_SCALE });
    }
}

public static class StalkerVisual
{
    public const int FOOTPRINTS = 31;
    public const int POUNCE = 32;
    const string FOOTPRINT_ID = "floor_blood_trail";
    const string SLASH_ID = "hit_blood";
    
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Attach()
    {
        NewMapBehaviourVisuals.Register(FOOTPRINTS, Footprints);
        NewMapBehaviourVisuals.Register(POUNCE, Slash);
    }

    static void Footprints(GameObject enemy, bool on)
    {
        var trail = enemy.GetComponent<StalkerFootprints>();
        // Adding only when absent keeps at most one trail per enemy.
        if (on && trail == null) enemy.AddComponent<StalkerFootprints>();
        else if (!on && trail != null) Object.Destroy(trail);
    }
    
    static void Slash(GameObject enemy, bool on)
    {
        // A slash is fire-and-forget: no handle is kept, so "off" has nothing to stop.
        if (!on) return;
        VfxPlayer.Instance.Play(SLASH_ID,
            new VfxSpot { Follow = enemy.transform, Anchor = VfxAnchor.Body, Row = -1, Scale = 1.3f });
    }

    sealed class StalkerFootprints : MonoBehaviour
    {
        const float GAP = 0.2f;                          float next;

        void Update()
        {
            // Uses scaled game time, so marks pause with the game; at 60 fps one mark drops about
            // every 12th frame.
            if (Time.time < next) return;
            next = Time.time + GAP;
            VfxFloorMarks.PlaceAt(FOOTPRINT_ID, VfxTarget.Get(transform).Feet);
        }
    }
}
