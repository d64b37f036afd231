/// <summary>
/// Map names to show for scene names, in the current language.
/// </summary>
public static class NewMapsMapNames
{
    /// <summary>A scene without a display name shows as its scene name; null shows as empty.</summary>
    public static string MapName(string scene)
    {
        if (string.IsNullOrEmpty(scene)) return string.Empty;
        return WorldMapDisplayNames.TryGet(scene, out var name)
            ? ArmoryLocalizationHelper.LocalizeWithFallback(name.key, name.fallback)
            : scene;
    }
}
