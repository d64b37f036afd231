using Mirror;
using UnityEngine;

/// <summary>
/// Client-side effects of a damage-over-time hazard: a lava pool, a hunters' trap or a lava
/// barrier, played when the object spawns and stopped when it is touched or removed.
/// </summary>
public class DOT_effect : NetworkBehaviour
{
    private const int LAVA_BARRIER_SPRITE = 2; // trap_sprite value of the lava barrier

    /// <summary>
    /// 1 / 50, matching the 50 px/unit art.
    /// </summary>
    private const float PIXEL = 0.02f; // one pixel at 50 px/unit

    [SyncVar]
    public int trap_sprite;
    [SyncVar]
    public bool difficultyFirePatch;
    [SyncVar]
    public ushort segmentMask; // arena barrier: bit 0 = trigger segment, bit 1 = back-wall side
    [SyncVar]
    public int trapSkill; // nonzero: a hunters' trap, effect keyed by this skill id

    private VfxHandle _effect;
    private bool _closedByTouch;

    public override void OnStartClient()
    {
        base.OnStartClient();

        var point = transform.position;
        var at = new Vector2(point.x, point.y);
        // The order decides: a fire patch wins over a trap, and a trap over the barrier sprite.
        if (difficultyFirePatch)
            _effect = VfxPlayer.Instance.Play("hz_lava_pool", new VfxSpot { Position = at, Anchor = VfxAnchor.Ground });
        else if (trapSkill != 0)
            PlayTrap(at);
        else if (trap_sprite == LAVA_BARRIER_SPRITE)
            PlayBarrier(at);
        // other wall sprites keep the prefab's authored 2D sprites
    }

    public override void OnStopClient()
    {
        base.OnStopClient();
        EndEffect();
    }

    private void OnDestroy()
    {
        EndEffect();
    }

    // stops the running effect (fading a trap's) unless a touch already stopped it
    private void EndEffect()
    {
        // The handle check lets OnStopClient, OnDestroy and RpcDestroyMe all call this without
        // stopping twice.
        if (!_effect.IsValid) return;

        // After a touch, the handle may hold the booby burst, and that burst is left to run.
        if (!_closedByTouch)
            VfxPlayer.Instance.Stop(_effect, trapSkill != 0);

        _effect = VfxHandle.None;
    }

    [ClientRpc]
    public void RpcDestroyMe()
    {
        EndEffect();
        Destroy(this.gameObject);
    }

    [ClientRpc]
    public void RpcTriggered(GameObject toucher)
    {
        // Set first, so the later EndEffect doesn't stop the effect again.
        _closedByTouch = true;
        // the booby trap bursts on whoever stepped on it
        if (trapSkill == 63010 && toucher != null)
        {
            // The trap's effect fades out, then the burst replaces it in _effect.
            VfxPlayer.Instance.Stop(_effect, true);
            PlayBombOnToucher(toucher.transform);
            return;
        }
        VfxPlayer.Instance.Stop(_effect, false);
    }

    // a hunters' trap plays its own effect, its ground centre placed on the trap's point
    private void PlayTrap(Vector2 point)
    {
        var def = TrapEffectId(trapSkill);
        // An unknown skill id plays nothing and leaves the handle invalid.
        if (def == null) return;

        var vfx = VfxTable.Find(def);
        var at = new VfxSpot { Position = EffectOrigin(vfx, point), Anchor = VfxAnchor.Ground };
        _effect = VfxPlayer.Instance.Play(def, at);
    }

    private void PlayBarrier(Vector2 point)
    {
        _effect = VfxPlayer.Instance.PlaySegments(
            "sk_lava_barrier", new VfxSpot { Position = point, Anchor = VfxAnchor.Ground }, segmentMask);
    }

    // the booby trap's burst follows the toucher, placed at their feet
    private void PlayBombOnToucher(Transform toucher)
    {
        var def = VfxTable.Find("sk_trap_booby");
        var target = VfxTarget.Get(toucher);
        var feet = target.Feet;
        var follow = new VfxSpot
        {
            Follow = toucher,
            Position = EffectOrigin(def, new Vector2(feet.x, feet.y)),
            Anchor = VfxAnchor.BodyPoint,
        };
        _effect = VfxPlayer.Instance.Play("sk_trap_booby", follow, 0f);
    }

    // the hunters' trap skills (63007-63010) and their effect ids
    public static string TrapEffectId(int skillId)
    {
        switch (skillId)
        {
            case 63007:
                return "sk_trap_multi";
            case 63008:
                return "sk_trap_poison";
            case 63009:
                return "sk_trap_steel";
            case 63010:
                return "sk_trap_booby";
        }
        return null;
    }

    // shifts a point so the effect's ground centre lands on it
    public static Vector2 EffectOrigin(VfxDef def, Vector2 centre)
    {
        // For example, a ground centre of (20, 8) px shifts the point by (0.4, 0.16). A null def
        // leaves the point unchanged.
        return def is null ? centre : centre - new Vector2(def.GroundCentreX * PIXEL, def.GroundCentreY * PIXEL);
    }
}
