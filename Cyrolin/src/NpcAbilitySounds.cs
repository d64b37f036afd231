/*
 * Turns a boss ability id into the catalog id of its landing sound, using one static table and one
 * lookup method. Many ids share a sound, for example four ids map to "boss_move_sky_strike". The
 * table is public and mutable, so entries added or changed at runtime affect later lookups.
 */
using System.Collections.Generic;

/// <summary>
/// Landing sounds for boss abilities, keyed by ability id. Abilities without
/// an entry keep their usual sound.
/// </summary>
public static class NpcAbilitySounds
{
    /// <summary>
    /// Uses TryGetValue, so an id missing from Land returns null instead of throwing. For example,
    /// 35 and 36 both return "boss_move_slam", while 7 has no entry and returns null.
    /// </summary>
    public static string LandSound(byte ability) => Land.TryGetValue(ability, out var sound) ? sound : null;

    /// <summary>Ability id -> land sound catalog id.</summary>
    public static readonly Dictionary<byte, string> Land = new Dictionary<byte, string>
    {
        { 35, "boss_move_slam" },
        { 36, "boss_move_slam" },
        { 82, "boss_move_bolt" },
        { 30, "boss_move_ward" },
        { 31, "boss_move_ward_break" },
        { 42, "boss_move_cleave" },
        { 41, "boss_move_cleave" },
        { 38, "boss_move_axe_storm" },
        { 51, "boss_move_slam" },
        { 56, "boss_move_cleave" },
        { 52, "boss_move_axe_storm" },
        { 55, "boss_move_axe_storm" },
        { 49, "boss_move_bolt" },
        { 44, "boss_move_ward" },
        { 45, "boss_move_fire_pot" },
        { 58, "boss_move_slam" },
        { 63, "boss_move_slam" },
        { 60, "boss_move_cleave" },
        { 62, "boss_move_call" },
        { 72, "boss_move_slam" },
        { 75, "boss_move_slam" },
        { 73, "boss_move_cleave" },
        { 77, "boss_move_call" },
        { 74, "boss_move_leap" },
        { 65, "boss_move_spit" },
        { 66, "boss_move_beam" },
        { 68, "boss_move_call" },
        { 78, "boss_move_sky_strike" },
        { 79, "boss_move_sky_strike" },
        { 80, "boss_move_sky_strike" },
        { 81, "boss_move_sky_strike" },
        { 5, "boss_move_heal_ally" },
        { 6, "boss_move_heal_ally" },
        { 8, "boss_move_volley" },
        { 12, "boss_move_blink" },
        { 9, "boss_move_blink" },
        { 20, "boss_move_comet" },
    };
}
