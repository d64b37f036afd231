/// <summary>
/// Lists the tier checkpoints and the gear and point preset names for reference builds, checks a
/// request against them, and turns a preset index into a translation key.
/// </summary>
public static class ReferenceBuildPresets
{
    public static readonly int[] CHECKPOINTS = { 1, 10, 15, 20, 25, 30, 35, 40, 45, 50 };
    public static readonly string[] GEAR_PRESETS = { "offense", "defense", "resistance" };
    public static readonly string[] POINT_PRESETS = { "glass_cannon", "balanced", "tank", "evasion" };

    public static bool IsCheckpoint(int tier)
    {
        return System.Array.IndexOf(CHECKPOINTS, tier) >= 0;
    }

    public static bool ValidRequest(BetaDebugRequest request)
    {
        return request != null && IsCheckpoint(request.value)
            && request.gearPreset >= 0 && request.gearPreset < GEAR_PRESETS.Length
            && request.pointPreset >= 0 && request.pointPreset < POINT_PRESETS.Length;
    }

    public static string GearLabelKey(int preset)
    {
        // The index is not checked here; values outside the array throw, so pass only indices that
        // ValidRequest accepted.
        return "ui.beta.refbuild.gear." + GEAR_PRESETS[preset];
    }

    public static string PointLabelKey(int preset)
    {
        return "ui.beta.refbuild.points." + POINT_PRESETS[preset];
    }
}
