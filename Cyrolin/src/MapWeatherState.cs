/*
 * Describes a timed weather period on one map, active only within its time window.
 */
using Mirror;
using UnityEngine;

public readonly struct MapWeatherState
{
    public const string EXP_EFFECT = "weather_exp";
    public readonly string MapId;
    public readonly MapWeatherKind Kind;
    public readonly long StartUtc;
    public readonly long EndUtc;

    public MapWeatherState(string mapId, MapWeatherKind kind, long startUtc, long endUtc)
    {
        MapId = mapId;
        Kind = kind;
        StartUtc = startUtc;
        EndUtc = endUtc;
    }

    /// <summary>
    /// The window is half-open: active at StartUtc but not at EndUtc, and a None kind is never
    /// active.
    /// </summary>
    public bool ActiveAt(long utc) => Kind != MapWeatherKind.None && utc >= StartUtc && utc < EndUtc;
}
