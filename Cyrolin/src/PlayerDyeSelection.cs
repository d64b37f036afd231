/*
 * Holds a player's three dye choices (main, accent, metal) plus a glow flag. With returns a
 * changed copy, and Get and With map group 0 to main, 1 to accent and any other number to metal.
 * Load and Save keep it as JSON in PlayerPrefs only while dye development mode is on. Load falls
 * back to None and replaces any dye that is not in the SkinDye registries with Keep.
 */
using System;
using UnityEngine;

[Serializable]
public struct PlayerDyeSelection : IEquatable<PlayerDyeSelection>
{
    public const string Keep = "keep";
    private const string PrefsKey = "dye.selection.v1";

    public string Main, Accent, Metal;
    public bool Glow;

    public static PlayerDyeSelection None => new()
    { Main = Keep, Accent = Keep, Metal = Keep };

    public bool IsNone => Main == Keep && Accent == Keep && Metal == Keep && !Glow;

    /// <summary>
    /// Any group other than 0 or 1 reads Metal.
    /// </summary>
    public string Get(int group) => group == 0 ? Main : group == 1 ? Accent : Metal;

    public PlayerDyeSelection With(int group, string dye)
    {
        var copy = this;
        if (group == 0) copy.Main = dye;
        else if (group == 1) copy.Accent = dye;
        else copy.Metal = dye;
        return copy;
    }

    public static bool IsDye(int group, string dye)
    {
        if (dye == Keep) return true;
        // A null dye is looked up as an empty string, so the check returns a result instead of
        // passing null to ContainsKey.
        var registry = group == 2 ? SkinDye.Metal : SkinDye.Cloth;
        return registry.ContainsKey(dye ?? "");
    }

    public static PlayerDyeSelection Load()
    {
        if (!PlayerAnimatorC.DyeDevEnabled || !PlayerPrefs.HasKey(PrefsKey)) return None;
        var selection = JsonUtility.FromJson<PlayerDyeSelection>(PlayerPrefs.GetString(PrefsKey));
        for (int g = 0; g < 3; g++)
            if (!IsDye(g, selection.Get(g))) selection = selection.With(g, Keep);
        return selection;
    }

    public void Save()
    {
        if (!PlayerAnimatorC.DyeDevEnabled) return;
        PlayerPrefs.SetString(PrefsKey, JsonUtility.ToJson(this));
        PlayerPrefs.Save();
    }

    public bool Equals(PlayerDyeSelection other)
        => Main == other.Main && Accent == other.Accent && Metal == other.Metal && Glow == other.Glow;

    public override bool Equals(object obj) => obj is PlayerDyeSelection other && Equals(other);
    public override int GetHashCode() => (Main, Accent, Metal, Glow).GetHashCode();
}
