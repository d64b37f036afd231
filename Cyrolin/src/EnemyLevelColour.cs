using UnityEngine;

// The level mark's colour scale, keyed off the level difference between
// the enemy and the player. Pure policy, free of scene lookups.
public static class EnemyLevelColour
{
    public const int FarBelowMaxDifference = -6;
    public const int NearMaxDifference = 3;
    public const int AboveMaxDifference = 7;

    public static readonly Color FarBelow = new Color32(146, 142, 134, 255);  // 928E86
    public static readonly Color Near    = new Color32(236, 230, 216, 255);   // ECE6D8
    public static readonly Color Above   = new Color32(226, 150, 74, 255);    // E2964A
    public static readonly Color FarAbove = new Color32(214, 76, 62, 255);    // D64C3E

    public static Color For(int enemyLevel, int playerLevel) {
        // Upper bounds are inclusive: diff ≤ -6 is FarBelow, -5..3 Near, 4..7 Above, 8+ FarAbove.
        // Enemy 20 against player 12 gives 8, which is FarAbove.
        int diff = enemyLevel - playerLevel;
        if (diff <= FarBelowMaxDifference) return FarBelow;
        if (diff <= NearMaxDifference) return Near;
        if (diff <= AboveMaxDifference) return Above;
        return FarAbove;
    }

    // Arrows follow the same bands as the colour: -2 far below, none near,
    // one above, two far above.
    public static int Arrows(int enemyLevel, int playerLevel) {
        int diff = enemyLevel - playerLevel;
        if (diff <= FarBelowMaxDifference) return -2;
        if (diff <= NearMaxDifference) return 0;
        // Strict > matches the colour bands: diff 8 gives 2, while 4..7 falls through to 1.
        if (diff > AboveMaxDifference) return 2;
        return 1;
    }
}
