/*
 * Turns one combat event, made of an occasion word, a text, a crit flag and elemental parts, into
 * a floating-number request for the shared number player. Show first drops missing or dead
 * targets. TryBuild then picks the style, icon, sign and magnitude from the occasion, or rejects
 * the event. Only after that does Show add the head position, lane key and local flag, so a
 * rejected event costs no position work. Repeated hits with the same set of elements share one
 * cached icon array.
 */
using UnityEngine;

// Floating combat numbers and occasion badges, on monsters and on the local player. Every number goes through the lane keyed by its target and is anchored above the target's head.
public static class VfxCombatNumbers
{
    // Clearance between the top of the body and the number row, in world units, and the least headroom above the feet.
    private const float HEAD_GAP_UNITS = 0.05f;
    private const float MIN_HEAD_UNITS = 0.3f;

    /// <summary>
    /// Plain case-sensitive string equality, so "Immortal" matches only with that exact capital;
    /// heal, mana and exp occasions are not hits here.
    /// </summary>
    public static bool IsHit(string occasion)
    {
        return occasion == "damage" || occasion == "miss"
            || occasion == "Immortal" || occasion == "reflect"
            || occasion == "m_shield";
    }

    public static bool Show(in VfxNumberJob job)
    {
        // Returns false, showing nothing, for a null target, one without a VfxTarget, or one that
        // is no longer alive.
        if (job.Target == null) return false;
        VfxTarget target = VfxTarget.Get(job.Target.transform);
        if (target == null || !target.IsAlive) return false;

        VfxNumberRequest request;
        if (!TryBuild(job, out request)) return false;
        request.Position = HeadOf(target);
        // The lane is keyed by the target's instance ID, so all numbers on the same object share
        // one lane.
        request.LaneKey = job.Target.GetInstanceID();
        request.Local = job.LocalTarget;
        return VfxPlayer.Instance.Numbers.Show(request);
    }

    private static bool TryBuild(in VfxNumberJob job, out VfxNumberRequest request)
    {
        // Defaults: Value stays -1 for every occasion that never calls SetValue (miss, Immortal, a
        // reflect without a number), and the style stays Yellow unless a case replaces it.
        request = new VfxNumberRequest { Value = -1L, Style = VfxNumberStyle.Yellow };
        VfxNumberIcon icon = VfxNumberFormat.IconFor(job.Text);
        long parsed;
        // A text counts as a plain number only if it parses as a long and maps to no icon; "125"
        // gives true with parsed 125, while a text that maps to an icon is false even if it is
        // numeric.
        bool plainNumber = long.TryParse(job.Text, out parsed) && icon == VfxNumberIcon.None;
        // Crit wins over everything; a non-crit hit on the local target is Red, and any other hit
        // is Yellow.
        VfxNumberStyle hitStyle = job.Crit ? VfxNumberStyle.Crit : (job.LocalTarget ? VfxNumberStyle.Red : VfxNumberStyle.Yellow);

        switch (job.Occasion)
        {
            case "damage":
                request.Style = hitStyle;
                // An icon text takes precedence over a number, and damage with neither is
                // rejected.
                if (icon != VfxNumberIcon.None) request.Icon = icon;
                else if (plainNumber) SetValue(ref request, parsed);
                else return false;
                // Element icons are attached only to numeric damage, never to icon damage.
                if (plainNumber) request.Extras = ExtraIcons(job.Parts);
                return true;
            case "Immortal":
                request.Icon = VfxNumberIcon.Immortal;
                return true;
            case "miss":
                request.Icon = VfxNumberIcon.Miss;
                return true;
            // Reflect always shows its icon; the number beside it is optional.
            case "reflect":
                request.Style = hitStyle;
                request.Icon = VfxNumberIcon.Reflect;
                if (plainNumber) SetValue(ref request, parsed);
                return true;
            case "heal":
                // Heal, mana and exp need a plain number, otherwise Signed rejects them.
                return Signed(ref request, VfxNumberStyle.Heal, plainNumber, parsed);
            case "heal_mana":
                return Signed(ref request, VfxNumberStyle.Mana, plainNumber, parsed);
            case "exp":
            case "t_exp":
                return Signed(ref request, VfxNumberStyle.Exp, plainNumber, parsed);
            case "m_shield":
                // Shield absorption is forced to a minus sign in mana style, and needs a number.
                request.Style = VfxNumberStyle.Mana;
                request.Sign = '-';
                if (!plainNumber) return false;
                SetValue(ref request, parsed);
                request.Extras = ExtraIcons(job.Parts);
                return true;
            default:
                // Any unknown occasion is rejected, so Show returns false.
                return false;
        }
    }

    private static bool Signed(ref VfxNumberRequest request, VfxNumberStyle style, bool hasValue, long value)
    {
        // The style and sign are set only after the number is confirmed.
        if (!hasValue) return false;
        request.Style = style;
        request.Sign = VfxNumberFormat.SignFor(style);
        SetValue(ref request, value);
        return true;
    }

    // Stores the magnitude; the sign is the style's business.
    private static void SetValue(ref VfxNumberRequest request, long value)
    {
        // For example, -40 and 40 both store 40.
        request.Value = value < 0L ? -value : value;
    }

    // Feet plus the least headroom, raised to the top of the first renderer's bounds, plus the gap.
    private static Vector2 HeadOf(VfxTarget target)
    {
        Vector3 feet = target.Feet;
        float clearance = feet.y + MIN_HEAD_UNITS;
        // Example: feet at y 1.0 give 1.3; a renderer top of 1.8 raises that to 1.8, and the
        // returned y is 1.85 with x left at the feet.
        if (target.Renderers.Length > 0 && target.Renderers[0] != null) clearance = Mathf.Max(clearance, target.Renderers[0].bounds.max.y);
        return new Vector2(feet.x, clearance + HEAD_GAP_UNITS);
    }

    // One icon per element present in the hit, cached by the element mask.
    private static Sprite[] ExtraIcons(ElementalDamage[] parts)
    {
        if (parts == null || parts.Length == 0) return null;
        int mask = 0;
        for (int i = 0; i < parts.Length; i++)
        {
            ElementalDamage part = parts[i];
            // Only elements from Fire to Blood with a positive, finite magnitude set their bit;
            // zero or negative parts add nothing.
            if (part.element >= ElementType.Fire && part.element <= ElementType.Blood && part.magnitude > 0f
                && !float.IsNaN(part.magnitude) && !float.IsInfinity(part.magnitude)) mask |= 1 << (int)part.element;
        }
        if (mask == 0) return null;
        // The 128-slot cache only fits masks below 128, that is element values up to 6.
        Sprite[] cached = ExtrasByMask[mask];
        if (cached == null)
        {
            // Built once per mask, the same array instance is then returned for every later hit
            // with that mask.
            cached = ElementalCombatText.Icons(mask);
            ExtrasByMask[mask] = cached;
        }
        return cached;
    }

    private static readonly Sprite[][] ExtrasByMask = new Sprite[128][];
}
