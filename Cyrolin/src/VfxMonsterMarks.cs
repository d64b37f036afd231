using UnityEngine;

// The floor mark a monster leaves, by monster id; unlisted monsters get
// DEFAULT_MARK.
public static class VfxMonsterMarks
{
    public const string DEFAULT_MARK = "floor_blood";

    /// <summary>
    /// 24 to 28 are inclusive, and 29 falls through to the default.
    /// </summary>
    public static string MarkFor(int mobId) => mobId switch
    {
        >= 24 and <= 28 or 30 or 31 => "floor_bone",

        1 or 2 or 338 or 339 or 340 or 341 or 342 or 345 or 347 or 348 => "floor_goo",

        3 or 5 or 22 => "floor_ichor",

        10 or 11 or 17 or 18 => "floor_ecto",

        21 or 23 => "floor_rubble",

        7 or 8 or 20 => "floor_sap",

        _ => DEFAULT_MARK,
    };
}
