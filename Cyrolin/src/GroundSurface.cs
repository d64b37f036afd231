using System;
using UnityEngine;
using WorldStreaming;

/// <summary>
/// What the ground is made of under a position, for footsteps: read from the exported world's
/// tile surfaces while the current map is streamed from one, Unknown otherwise.
/// </summary>
public static class GroundSurface
{
    private static string currentMap;
    private static ExportedWorldSource worldSource;

    /// <summary>The map the hero stands on; null while loading or on the title screen.</summary>
    public static void SetCurrentMap(string map)
    {
        currentMap = map;
    }

    public static void SetWorldSource(ExportedWorldSource source)
    {
        worldSource = source;
    }

    /// <summary>Forgets the source, if it is the one in use.</summary>
    public static void ClearWorldSource(ExportedWorldSource source)
    {
        if (worldSource == source) worldSource = null;
    }

    public static GroundSurfaceType At(Vector2 worldPosition)
    {
        if (currentMap == null || worldSource == null) return GroundSurfaceType.Unknown;
        return worldSource.TryGetSurfaceAt(worldPosition, out GroundSurfaceType surface) ? surface : GroundSurfaceType.Unknown;
    }

    /// <summary>A tile's surface name from the export; none or empty is no ground.</summary>
    public static GroundSurfaceType ParseSurface(string name)
    {
        if (string.IsNullOrEmpty(name)) return GroundSurfaceType.None;
        return Enum.TryParse(name, true, out GroundSurfaceType surface) ? surface : GroundSurfaceType.Unknown;
    }

    /// <summary>The footstep sound of a surface, e.g. action_footstep_dirt.</summary>
    public static string SoundId(GroundSurfaceType surface) => "action_footstep_" + surface.ToString().ToLowerInvariant();
}
