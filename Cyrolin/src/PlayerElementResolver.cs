/*
 * Picks the element of an attack. A skill listed in one of the fixed ID sets gives its own
 * element; otherwise the weapon's element applies. ForWeaponColumn turns a raw integer column into
 * an ElementType through ElementDefinitions and falls back to Neutral for codes it rejects.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// スキルと武器の属性値から攻撃属性を決める解釈点。
/// 武器の属性値 0..6 の意味は ElementDefinitions に従う。
/// </summary>
public static class PlayerElementResolver
{
    /// <summary>
    /// These arrays only seed the hash sets below, which handle all lookups.
    /// </summary>
    private static readonly int[] _fireSkillIDs = { 62001, 62002, 62003, 62004, 62005, 64005 };
    private static readonly int[] _iceSkillIDs = { 62006, 62007, 62009, 62010 };
    private static readonly int[] _poisonSkillIDs = { 63006, 63007, 63008, 63010 };
    private static readonly HashSet<int> _fireSkillIDSet = new(_fireSkillIDs);
    private static readonly HashSet<int> _iceSkillIDSet = new(_iceSkillIDs);
    private static readonly HashSet<int> _poisonSkillIDSet = new(_poisonSkillIDs);

    /// <summary>
    /// The sets are checked in the order fire, ice, poison, so an ID that appears in more than one
    /// list gets the first match.
    /// </summary>
    public static bool TryGetArtElement(int skillID, out ElementType element)
    {
        if (_fireSkillIDSet.Contains(skillID)) { element = ElementType.Fire; return true; }
        if (_iceSkillIDSet.Contains(skillID)) { element = ElementType.Ice; return true; }
        if (_poisonSkillIDSet.Contains(skillID)) { element = ElementType.Poison; return true; }
        element = ElementType.Neutral;
        return false;
    }

    /// <summary>
    /// This set is static and shared, so each distinct bad value is warned about once for the
    /// program's lifetime.
    /// </summary>
    private static readonly HashSet<int> _warnedOutOfRangeValues = new();

    public static ElementType ForWeaponColumn(int rawElementalValue)
    {
        if (ElementDefinitions.TryFromCode(rawElementalValue, out var element))
            return element;
        // HashSet.Add returns false for a value already seen, which suppresses repeat warnings.
        if (_warnedOutOfRangeValues.Add(rawElementalValue))
            Debug.LogWarning($"[WARNING][PlayerElementResolver][ForWeaponColumn] itemsunique.elemental out of range expected [{0},{6}] actual={rawElementalValue}, resolved to Neutral");
        return ElementType.Neutral;
    }

    public static ElementType ResolveAttackElement(int skillID, ElementType weaponElement)
    {
        // A skillID of zero or less skips the lookup and takes the weapon's element directly.
        if (skillID > 0 && TryGetArtElement(skillID, out var artElement))
            return artElement;
        return weaponElement;
    }
}
