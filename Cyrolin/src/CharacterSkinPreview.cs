using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>Chooses and orders the paperdoll frames a class portrait draws: body,
/// right weapon and left weapon layers, from owned skins or the class's defaults.</summary>
internal static class CharacterSkinPreview
{
    /// <summary>One skin/weapon pair, at its default frames. A wizard gets no
    /// left layer.</summary>
    internal static Frames Load(
        list_of_resourcesDB resources, SkinBookClass job, int bodyId, int weaponId)
    {
        // The hunter flag travels with the frames because OrderLayers stacks a hunter's left
        // weapon differently.
        return new Frames
        {
            bodies = BodyFrames(resources, bodyId),
            rights = RightFrames(resources, weaponId),
            lefts = LeftFrames(resources, job, weaponId),
            hunter = job == SkinBookClass.Hunter
        };
    }

    /// <summary>True once the layer draws a full 32-frame direction strip with no
    /// missing frame among the first 32.</summary>
    internal static bool CompleteFrames(Sprite[] frames)
    {
        // Only the first 32 entries are checked, so a longer strip may hold nulls past them and
        // still count as complete.
        return frames != null && frames.Length >= 32
            && frames.Take(32).All(frame => frame != null);
    }

    private static Sprite[] BodyFrames(list_of_resourcesDB resources, int id) =>
        resources.get_player_skins_v2_body(id.ToString());

    private static Sprite[] RightFrames(list_of_resourcesDB resources, int id) =>
        resources.get_player_skins_v2_weapon_r(id.ToString());

    /// A wizard draws no left weapon.
    private static Sprite[] LeftFrames(list_of_resourcesDB resources, SkinBookClass job, int id) =>
        job == SkinBookClass.Wizard ? null : resources.get_player_skins_v2_weapon_l(id.ToString());

    /// The weapon layers the pair draws: a wizard's is one-handed, every other
    /// job's is two.
    private static bool CompleteWeapon(Sprite[] right, Sprite[] left, SkinBookClass job)
    {
        return CompleteFrames(right) && (job == SkinBookClass.Wizard || CompleteFrames(left));
    }

    /// <summary>The class's local default preview: its default body and weapon,
    /// choosable before the player owns a thing. null when the client holds no
    /// complete frames for that pair, so a default that would draw nothing is
    /// never chosen.</summary>
    internal static Frames SelectDefault(list_of_resourcesDB resources, SkinBookClass job)
    {
        // Warrior, Hunter and Wizard have fixed slots, and every other job falls to slot 4.
        var slot = job switch
        {
            SkinBookClass.Wizard => 3,
            SkinBookClass.Hunter => 2,
            SkinBookClass.Warrior => 1,
            _ => 4
        };
        // Default ids come from the slot. A hunter (slot 2) loads body -201 and weapon -202, and a
        // warrior loads body -101 and weapon -102.
        var frames = Load(resources, job, -(slot * 100 + 1), -(slot * 100 + 2));
        return CompleteFrames(frames.bodies) && CompleteWeapon(frames.rights, frames.lefts, job)
            ? frames : null;
    }

    /// <summary>Picks up to three owned body skins for a class portrait, each with a
    /// weapon skin; only skins whose frames draw whole take part, and a body needs a
    /// weapon of its own set. The first two bodies get a weapon of their own set, the
    /// third one of another set when there is one.</summary>
    internal static void SelectFromCandidates(list_of_resourcesDB resources, SkinBookClass job,
        IEnumerable<SkinBookData> candidates, List<SkinBookData> previewBodies,
        List<SkinBookData> previewWeapons)
    {
        previewBodies.Clear();
        previewWeapons.Clear();

        // Weapon completeness depends on the job. For a wizard only the right strip is checked,
        // because LeftFrames gives null.
        var weapons = candidates.Where(skin => skin.skinType == SkinType.Weapon
            && CompleteWeapon(RightFrames(resources, skin.itemId),
                LeftFrames(resources, job, skin.itemId), job)).ToList();
        // A body is kept only if it has a non-empty set name and a complete weapon of the same
        // set. This is what keeps the same-set fallback below from ever being empty.
        var bodies = candidates.Where(skin => skin.skinType == SkinType.Body
            && !string.IsNullOrEmpty(skin.skinSetName)
            && weapons.Any(weapon => weapon.skinSetName == skin.skinSetName)
            && CompleteFrames(BodyFrames(resources, skin.itemId))).ToList();
        // Both output lists stay empty here, so callers must handle a portrait with no owned
        // preview.
        if (bodies.Count == 0)
        {
            Debug.LogWarning("[WARNING][ClassesPanelController] Not enough complete class skin previews.");
            return;
        }
        var chosenBodies = SkinRandomPicker.PickDistinctFirst(bodies, 3);
        for (var index = 0; index < chosenBodies.Count; index++)
        {
            var body = chosenBodies[index];
            // Indexes 0 and 1 want a weapon of the body's own set, and index 2 wants one from a
            // different set.
            var chosenWeapons = weapons.Where(weapon =>
                index < 2
                    ? weapon.skinSetName == body.skinSetName
                    : weapon.skinSetName != body.skinSetName).ToList();
            // With only one set, the third body finds no other-set weapon and falls back to its
            // own set.
            if (chosenWeapons.Count == 0)
            {
                chosenWeapons = weapons.Where(weapon =>
                    weapon.skinSetName == body.skinSetName).ToList();
            }
            // The lists grow in step, so previewWeapons[i] belongs to previewBodies[i].
            previewBodies.Add(body);
            previewWeapons.Add(SkinRandomPicker.Pick(chosenWeapons));
        }
    }

    /// <summary>One direction frame on its own layer, or null for an empty layer.</summary>
    internal static Sprite Frame(Sprite[] frames, int index)
    {
        // A null strip or an index outside it gives null, so an absent layer or frame draws
        // nothing instead of throwing.
        return frames != null && index >= 0 && index < frames.Length ? frames[index] : null;
    }

    /// <summary>Stacks the layers for a direction: the body comes forward first, the
    /// right weapon goes above it in directions 0 and 2 and behind it otherwise, and
    /// the left weapon goes above it in direction 3 for a hunter, in directions 0 and
    /// 1 for every other job, and behind it otherwise.</summary>
    internal static void OrderLayers(VisualElement body, VisualElement right,
        VisualElement left, int direction, bool hunter)
    {
        // BringToFront and SendToBack reorder among siblings, so the body is placed first and each
        // weapon is then moved relative to it. When both weapons end up in front, the left one is
        // moved last and sits above the right.
        body.BringToFront();
        bool rightAbove = direction == 0 || direction == 2;
        bool leftAbove = hunter ? (direction == 3) : (direction == 0 || direction == 1);
        if (rightAbove) right.BringToFront(); else right.SendToBack();
        // left may be null, and then only the right weapon is ordered.
        if (left != null)
        {
            if (leftAbove) left.BringToFront(); else left.SendToBack();
        }
    }

    /// <summary>The frame strips a portrait's layers draw from, and whether the
    /// job is a hunter.</summary>
    internal sealed class Frames
    {
        public Sprite[] bodies;
        public Sprite[] rights;
        public Sprite[] lefts;
        public bool hunter;
    }
}
