using System.Collections.Generic;
using UnityEngine;
using Mirror;

/// <summary>Tinting of a target's body through the hit-flash shader properties, and fading
/// its alpha. Value 0 returns the property block to null so the renderers batch again,
/// unless another effect still uses that block.</summary>
public static class VfxBody
{
    static readonly int HitEffectBlend = Shader.PropertyToID("_HitEffectBlend");
    static readonly int HitEffectColor = Shader.PropertyToID("_HitEffectColor");
    static readonly int OverlayBlendId = Shader.PropertyToID("_OverlayBlend");
    static readonly int OutlineAlphaId = Shader.PropertyToID("_OutlineAlpha");
    static readonly int GhostBlendId = Shader.PropertyToID("_GhostBlend");
    static MaterialPropertyBlock block;

    /// <summary>Set <paramref name="value"/> to 0 to restore the body.</summary>
    public static void Flash(VfxTarget target, float value)
    {
        if (target == null || !target.IsAlive) return;
        // One shared block serves every renderer, and GetPropertyBlock overwrites it each time
        // before use.
        if (block == null) block = new MaterialPropertyBlock();

        for (int i = 0; i < target.Renderers.Length; i++)
        {
            SpriteRenderer renderer = target.Renderers[i];
            if (renderer == null) continue;
            if (value <= 0f)
            {
                // Only a renderer that already carries the flash property needs restoring.
                renderer.GetPropertyBlock(block);
                // A renderer that was never flashed keeps its own block untouched.
                if (!block.HasFloat(HitEffectBlend)) continue;
                // `_OverlayBlend`, the ownership outline and the ghost share this block:
                // while one of them is on, only the flash value is zeroed.
                if (block.GetFloat(OverlayBlendId) <= 0f && block.GetFloat(OutlineAlphaId) <= 0f
                    && block.GetFloat(GhostBlendId) <= 0f)
                {
                    renderer.SetPropertyBlock(null);
                    continue;
                }
            }
            else
            {
                // Only players are switched to the effect material.
                if (target.Monster == null) PlayerAnimatorC.UseEffectMaterial(renderer);
                // Reads the existing block so overlay, outline and ghost values survive the flash.
                renderer.GetPropertyBlock(block);
            }
            // Reached on restore only while another effect still uses the block: the flash is
            // zeroed and the block kept.
            block.SetFloat(HitEffectBlend, value);
            block.SetColor(HitEffectColor, Color.white);
            renderer.SetPropertyBlock(block);
        }

        // Monsters also track the flash themselves.
        if (target.Monster != null) target.Monster.SetHitFlashOn(value > 0f);
    }

    /// <summary>Fades the body's renderers by <paramref name="alpha"/>; 1 restores each
    /// renderer's own alpha.</summary>
    public static void SetAlpha(VfxTarget target, float alpha)
    {
        if (target == null || !target.IsAlive) return;
        for (int i = 0; i < target.Renderers.Length; i++)
        {
            SpriteRenderer renderer = target.Renderers[i];
            if (renderer == null) continue;
            // The first fade remembers the renderer's own alpha; reaching full alpha restores
            // it and forgets it again.
            Color current = renderer.color;
            // BaseAlpha 0 means nothing is remembered. A renderer already at alpha 0 is never
            // remembered.
            if (alpha < 1f && current.a > 0f && target.BaseAlpha[i] <= 0f)
            {
                target.BaseAlpha[i] = current.a;
            }
            float baseAlpha = target.BaseAlpha[i] > 0f ? target.BaseAlpha[i] : current.a;
            // With base 0.8, a fade of 0.5 gives 0.4. Alpha 1 then restores 0.8 and forgets it.
            current.a = alpha >= 1f ? baseAlpha : baseAlpha * alpha;
            renderer.color = current;
            if (alpha >= 1f) target.BaseAlpha[i] = 0f;
        }
    }
}

/// <summary>A pooled pair of sprite renderers, one behind and one in front, under a single
/// sorting group on the character layer. The inner order (-20/20) is relative to that group.</summary>
public sealed class VfxBodyPair
{
    /// <summary>
    /// The pool has no upper bound. 16 is only the stack's starting capacity.
    /// </summary>
    static readonly Stack<VfxBodyPair> Free = new Stack<VfxBodyPair>(16);

    public readonly Transform Root;
    public readonly SpriteRenderer Back;
    public readonly SpriteRenderer Front;

    VfxBodyPair()
    {
        GameObject root = new GameObject("vfx_pair");
        root.transform.SetParent(VfxPlayer.Instance.Container, false);
        global::UnityEngine.Rendering.SortingGroup group = root.AddComponent<global::UnityEngine.Rendering.SortingGroup>();
        group.sortingLayerName = "PlayerEnem";
        group.sortingOrder = 0;
        Root = root.transform;
        Back = NewRenderer(Root, "back", -20);
        Front = NewRenderer(Root, "front", 20);
        // Built hidden; Acquire shows it.
        root.SetActive(false);
    }

    /// <summary>Takes a pair from the pool, or builds one, and shows it.</summary>
    public static VfxBodyPair Acquire()
    {
        VfxBodyPair pair = Free.Count > 0 ? Free.Pop() : new VfxBodyPair();
        pair.Root.gameObject.SetActive(true);
        return pair;
    }

    public static void Release(VfxBodyPair pair)
    {
        // A pair whose root was destroyed is dropped rather than pooled.
        if (pair == null || pair.Root == null) return;
        pair.Back.sprite = null;
        pair.Front.sprite = null;
        // Each new user gets the pair back at unit scale with no sprites.
        pair.Root.localScale = Vector3.one;
        pair.Root.gameObject.SetActive(false);
        Free.Push(pair);
    }

    static SpriteRenderer NewRenderer(Transform parent, string name, int order)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);
        SpriteRenderer renderer = go.AddComponent<SpriteRenderer>();
        renderer.sortingLayerName = "PlayerEnem";
        renderer.sortingOrder = order;
        return renderer;
    }
}

/// <summary>Presentation for combat — hits, shots, skill casts and impacts, and the floating
/// damage numbers.</summary>
public sealed class VfxCombat : ILateTickable
{
    private const int DEDUPE_SLOTS = 16;

    private struct Recent
    {
        public int Body;
        public int Skill;
        public float Time;
    }

    private const float DEDUPE_SECONDS = 0.3f;
    private const int MAX_WAITING = 32;

    private static VfxCombat instance;
    private int recentNext;
    private readonly Recent[] recent = new Recent[DEDUPE_SLOTS];
    private readonly System.Collections.Generic.List<UnityEngine.Transform> camouflagedBodies = new System.Collections.Generic.List<UnityEngine.Transform>();
    private float nextCamouflagePoll;
    private const int CAMOUFLAGE_BUFF = 14;
    private const int CAMOUFLAGE_SKILL = 63013;
    private const int MONSTER_MAGIC = 2;
    private const int MONSTER_PHYSICAL = 3;
    private const float CAMOUFLAGE_POLL_SECONDS = 0.25f;
    private const float CAMOUFLAGE_START_SECONDS = 1f;

    /// <summary>
    /// Created on first use, which also registers the late tick.
    /// </summary>
    public static VfxCombat Instance => instance ??= new VfxCombat();
    private readonly VfxShots shots = new VfxShots();
    private readonly System.Collections.Generic.List<VfxNumberJob> waiting = new System.Collections.Generic.List<VfxNumberJob>(MAX_WAITING);
    private VfxCombat() => TickManager.Instance.RegisterLateTickable(this);

    public void Melee(UnityEngine.GameObject target, int attackType, byte outcome)
    {
        VfxHits.Melee(target, attackType == 0 ? "hit_physical" : "hit_magic", outcome);
    }

    /// <summary>A monster's attack: launched as a monster shot when it can be, otherwise a plain
    /// hit on the target.</summary>
    public void MonsterMelee(UnityEngine.GameObject attacker, UnityEngine.GameObject target, int attackType, byte outcome)
    {
        if (shots.LaunchMonster(attacker, target, attackType == 0 ? MONSTER_PHYSICAL : MONSTER_MAGIC, outcome)) return;
        Melee(target, attackType, outcome);
    }

    public void AutoProjectile(UnityEngine.GameObject from, UnityEngine.GameObject to, int projectileId, byte outcome)
    {
        if (projectileId == MONSTER_MAGIC || projectileId == MONSTER_PHYSICAL)
        {
            if (shots.LaunchMonster(from, to, projectileId, outcome)) return;
        }
        shots.LaunchAuto(from, to, projectileId, outcome);
    }

    public void SkillCast(UnityEngine.GameObject caster, int skillId, UnityEngine.Vector2 place)
    {
        if (caster == null || !VfxSkillMap.TryGet(skillId, out VfxSkillEntry entry) || entry.CastId == null) return;
        if (entry.CastOwnerOnly && !VfxHits.IsLocal(caster)) return;

        // The same cast repeated within a moment plays once.
        if (SeenRecently(caster, skillId)) return;

        // A zero place means a cast that follows the caster, so a placement at exactly the origin
        // follows the caster too.
        bool worldSpot = place != UnityEngine.Vector2.zero;
        VfxAnchor anchor = entry.CastAnchor == VfxCastAnchor.Body ? VfxAnchor.Body : VfxAnchor.BodyPoint;
        VfxSpot spot = new VfxSpot
        {
            Follow = worldSpot ? null : caster.transform, // follows the caster
            Position = place,                             // a placed cast stays at its spot
            Anchor = worldSpot ? VfxAnchor.World : anchor,
            Row = entry.CastRow, Scale = entry.CastScale, Local = VfxHits.IsLocal(caster)
        };
        VfxHandle cast = VfxPlayer.Instance.Play(entry.CastId, spot, entry.CastHold);
        if (entry.SkillId == CAMOUFLAGE_SKILL && cast.IsValid)
            HoldCamouflage(cast, caster.transform);
    }

    public void SkillProjectile(UnityEngine.GameObject from, UnityEngine.GameObject to, int skillId)
    {
        if (from == null || to == null || !VfxSkillMap.TryGet(skillId, out VfxSkillEntry entry)) return;
        shots.LaunchSkill(from, to, entry);
    }

    public void SkillImpact(UnityEngine.GameObject from, UnityEngine.GameObject to, int skillId, byte outcome)
    {
        if (to == null || VfxHitOutcomeCodec.Kind(outcome) == VfxHitOutcome.Miss) return;
        if (!VfxSkillMap.TryGet(skillId, out VfxSkillEntry entry) || entry.ImpactId == null) return;
        // Evaluated in order, so the dedupe entry is recorded only for self-buff repeats.
        if (VfxCombatRules.ImpactIsSelfBuffRepeat(IdOf(from), IdOf(to)) && SeenRecently(to, skillId)) return;

        // A shot in flight carries the impact; otherwise it plays on the target now.
        if (shots.Attach(from, to, entry, outcome)) return;
        VfxHits.SkillImpact(entry, to.transform,
            from != null ? from.transform.position.x : to.transform.position.x);
        VfxHits.Extras(to, outcome);
    }

    /// <summary>Shows a floating damage number. A hit from a networked attacker
    /// (netId != 0) is held until a later frame so it can ride that attacker's shot;
    /// <see cref="VfxCombatNumbers.IsHit"/> decides which occasions are held.</summary>
    public void Number(uint attackerNetId, UnityEngine.GameObject target, string text,
        bool critical, string occasion, ElementalDamage[] parts)
    {
        VfxNumberJob job = new VfxNumberJob
        {
            AttackerNetId = attackerNetId, Target = target, Text = text, Crit = critical,
            Occasion = occasion, Parts = parts, LocalTarget = VfxHits.IsLocal(target),
            Frame = UnityEngine.Time.frameCount
        };
        // A number with attacker netId 0 is never held.
        bool hold = attackerNetId != 0u && VfxCombatNumbers.IsHit(occasion);
        if (hold && waiting.Count < MAX_WAITING) { waiting.Add(job); return; }
        VfxCombatNumbers.Show(in job); // mob/self damage, or a full buffer: show now
    }

    public void OnLateTick(float deltaTime)
    {
        float now = UnityEngine.Time.time;
        // Numbers from earlier frames go to the shots before the shots advance this tick.
        FlushWaiting();
        shots.Tick(now);
        PollCamouflage(now);
    }

    void FlushWaiting()
    {
        int frame = UnityEngine.Time.frameCount;
        int kept = 0;
        for (int i = 0; i < waiting.Count; i++)
        {
            VfxNumberJob job = waiting[i];
            // Kept jobs are compacted in place in their original order, and the tail is cut after
            // the loop.
            if (job.Frame >= frame) { waiting[kept++] = job; continue; } // queued this frame: keep
            // A shot in flight takes the number along; otherwise it shows now.
            if (shots.TryHold(in job, UnityEngine.Time.time)) continue;
            VfxCombatNumbers.Show(in job);
        }
        waiting.RemoveRange(kept, waiting.Count - kept);
    }

    static int IdOf(UnityEngine.GameObject body)
    {
        if (!(body != null)) return 0;
        return body.GetInstanceID();
    }

    bool SeenRecently(UnityEngine.GameObject body, int skillId)
    {
        int id = body.GetInstanceID();
        float now = UnityEngine.Time.time;
        for (int i = 0; i < DEDUPE_SLOTS; i++)
        {
            // A repeat counts only within 0.3 s of the last matching entry.
            if (recent[i].Body == id && recent[i].Skill == skillId && now - recent[i].Time < DEDUPE_SECONDS) return true;
        }
        // Records in a ring of 16: the 17th entry overwrites the oldest.
        recent[recentNext] = new Recent { Body = id, Skill = skillId, Time = now };
        recentNext = (recentNext + 1) % DEDUPE_SLOTS;
        return false;
    }

    void HoldCamouflage(VfxHandle handle, UnityEngine.Transform body)
    {
        VfxPlayer.Instance.KeepBodyAlpha(handle);
        // Every camouflaged body is tracked until its own buff ends.
        if (!camouflagedBodies.Contains(body)) camouflagedBodies.Add(body);
        nextCamouflagePoll = UnityEngine.Time.time + CAMOUFLAGE_START_SECONDS;
    }

    void PollCamouflage(float now)
    {
        if (camouflagedBodies.Count == 0 || now < nextCamouflagePoll) return;
        nextCamouflagePoll = now + CAMOUFLAGE_POLL_SECONDS;
        for (int i = camouflagedBodies.Count - 1; i >= 0; i--)
        {
            UnityEngine.Transform body = camouflagedBodies[i];
            if (body == null) { camouflagedBodies.RemoveAt(i); continue; }
            PlayerConditions conditions = body.GetComponent<PlayerConditions>();
            // While the buff lasts, the fade stays and polling continues every 0.25 s.
            if (conditions != null && conditions.buffs.Contains(CAMOUFLAGE_BUFF)) continue;
            // Once the buff is gone, the body returns to full alpha and tracking stops.
            VfxBody.SetAlpha(VfxTarget.Get(body), 1f);
            camouflagedBodies.RemoveAt(i);
        }
    }
}
