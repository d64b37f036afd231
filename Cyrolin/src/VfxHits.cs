/*
 * Turns a combat hit outcome byte into hit effects played on the target's body, and sends each
 * skill impact either to a flying impact play or to a stationary one. Melee and Extras decode the
 * outcome through VfxHitOutcomeCodec, pick block, crit or a caller-supplied id, and add blood when
 * the outcome carries it. Every play goes through VfxPlayer.Instance with a VfxSpot anchored to
 * the body. A target counts as local when it is ObjectHelper.Current's local player object,
 * matched either by reference or by Mirror network id.
 */
using UnityEngine;

public static class VfxHits
    {
        public const string HIT_PHYSICAL = "hit_physical";
        public const string HIT_MAGIC    = "hit_magic";
        const string HIT_CRIT   = "hit_crit";
        const string HIT_BLOCK  = "hit_block";
        const string HIT_BLOOD  = "hit_blood";

        const byte FLASH_ONLY = 128;

        public static bool IsLocal(GameObject go)
        { return go != null && ObjectHelper.Current != null && ObjectHelper.Current.LocalPlayerObject == go; }

        /// <summary>
        /// A netId of 0 never matches. Otherwise the local player's NetworkIdentity must carry
        /// exactly this id.
        /// </summary>
        public static bool IsLocalNetId(uint netId)
        {
            if (netId == 0 || ObjectHelper.Current == null || ObjectHelper.Current.LocalPlayerObject == null) return false;
            return ObjectHelper.Current.LocalPlayerObject.TryGetComponent<Mirror.NetworkIdentity>(out var identity)
                && identity.netId == netId;
        }

        /// <summary>
        /// A miss plays nothing at all, not even blood. Block takes precedence over crit, and any
        /// other kind falls back to normalId. Blood is checked separately, so a blocked or critical
        /// hit can still bleed.
        /// </summary>
        public static void Melee(GameObject target, string normalId, byte outcome)
        {
            if (target == null) return;
            var kind = VfxHitOutcomeCodec.Kind(outcome);
            if (kind == VfxHitOutcome.Miss) return;
            Play(kind == VfxHitOutcome.Block ? HIT_BLOCK
                : kind == VfxHitOutcome.Crit ? HIT_CRIT
                : normalId, target.transform, IsLocal(target));
            if (VfxHitOutcomeCodec.IsBlood(outcome))
                Play(HIT_BLOOD, target.transform, IsLocal(target));
        }

        /// <summary>
        /// Unlike Melee, a plain hit adds no base effect and a miss is not filtered out. A missed
        /// outcome that carries the blood flag therefore still plays blood.
        /// </summary>
        public static void Extras(GameObject target, byte outcome)
        {
            if (target == null) return;
            bool local = IsLocal(target);
            var kind = VfxHitOutcomeCodec.Kind(outcome);
            if (kind == VfxHitOutcome.Crit) Play(HIT_CRIT, target.transform, local);
            else if (kind == VfxHitOutcome.Block) Play(HIT_BLOCK, target.transform, local);
            if (VfxHitOutcomeCodec.IsBlood(outcome)) Play(HIT_BLOOD, target.transform, local);
        }

        /// Faísca só no corpo: usada quando a animação do skill já carrega o impacto.
        public static void FlashOnly(Transform body, string id, bool local)
        {
            // FLASH_ONLY is passed as the part mask, and VfxInstance.Begin intersects it with the
            // definition's own part mask.
            VfxSpot spot = new VfxSpot
            {
                Follow = body, Anchor = VfxAnchor.Body, PartMask = FLASH_ONLY, Local = local
            };
            VfxPlayer.Instance.Play(id, in spot);
        }

        public static void Play(string id, Transform body, bool local)
        {
            VfxSpot spot = new VfxSpot { Follow = body, Anchor = VfxAnchor.Body, Local = local };
            VfxPlayer.Instance.Play(id, in spot);
        }

        public static void SkillImpact(VfxSkillEntry entry, Transform body, float attackerX)
        {
            // A skill without an impact id, or a missing body, plays nothing.
            if (entry.ImpactId == null || body == null) return;
            bool local = IsLocal(body.gameObject);
            // FlipX mirrors the impact when the attacker stands to the right of the target. For
            // example, attackerX 5 against a body at x 3 sets FlipX to true.
            VfxSpot spot = new VfxSpot
            {
                Follow = body, Anchor = VfxAnchor.Body, Row = entry.ImpactRow, PartMask = entry.ImpactParts,
                FlipX = attackerX > body.position.x, Local = local
            };
            // Impacto já carrega direção em sua própria fileira: arremesso vai da origem ao alvo,
            // os demais ficam parados por cima do alvo.
            if (VfxPlayer.Instance.TryGetDef(entry.ImpactId, out var def) && def.FliesInRow(entry.ImpactRow))
                VfxPlayer.Instance.PlayImpact(entry.ImpactId, in spot);
            else
                VfxPlayer.Instance.Play(entry.ImpactId, in spot);
        }
    }
