using UnityEngine;

/// <summary>
/// Item colours on one ladder, the same rungs as the item name tints: white, green, blue,
/// purple, orange.
/// </summary>
public static class ArmoryColorHelper
{
    private static readonly Color[] Rungs =
    {
        Color.white,
        Hex("1EFF00"),
        Hex("0070FF"),
        Hex("A335EE"),
        Hex("FF8000"),
    };

    /// <summary>
    /// By upgrade: +0 white, +1 to +6 green, +7 to +9 blue, +10 to +12 purple, +13 and up orange.
    /// Augments lift plain gear to green. The item id does not change the colour.
    /// </summary>
    public static Color GetItemRarityColor(int upgrade, int mods, int itemId)
    {
        int rung = upgrade >= 13 ? 4 : upgrade >= 10 ? 3 : upgrade >= 7 ? 2 : upgrade >= 1 ? 1 : 0;
        if (rung == 0 && mods > 0) rung = 1;
        return Rungs[rung];
    }

    /// <summary>By quality band: Poor grey, Standard white, then up the ladder; Transcendent gold.</summary>
    public static Color GetItemQualityColor(int quality)
    {
        switch (QualityVariables.GetQualityLevel(quality))
        {
            case QualityVariables.QualityLevel.Poor: return Hex("9D9D9D");
            case QualityVariables.QualityLevel.Standard: return Rungs[0];
            case QualityVariables.QualityLevel.Fine: return Rungs[1];
            case QualityVariables.QualityLevel.Masterwork: return Rungs[2];
            case QualityVariables.QualityLevel.Supreme: return Rungs[3];
            case QualityVariables.QualityLevel.Ascendant: return Rungs[4];
            default: return Hex("E6CC80");
        }
    }

    /// <summary>The colour of a tempered mod line, without '#': tiers 1 to 3 are green, blue and purple.</summary>
    public static string GetTemperTierColorHex(int tier) =>
        ColorUtility.ToHtmlStringRGB(Rungs[Mathf.Clamp(tier, 1, 3)]);

    private static Color Hex(string rgb)
    {
        ColorUtility.TryParseHtmlString("#" + rgb, out Color colour);
        return colour;
    }
}
