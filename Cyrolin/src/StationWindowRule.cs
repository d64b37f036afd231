using UnityEngine;

public static class StationWindowRule {
    /// <summary>
    /// These stop reasons mean the hero left or died, so the window must not come back by itself.
    /// </summary>
    public static bool AwayFromStation(string reason) =>
        reason is "moved" or "far" or "dead";

    /// <summary>
    /// All three must hold: the stop was not an away reason, the hero is at the station, and the
    /// revision still equals the one shown.
    /// </summary>
    public static bool Returns(string stoppedBy, bool atStation, uint revision, uint shownRevision) =>
        !AwayFromStation(stoppedBy) && atStation && revision == shownRevision;

    // Hero proximity when the scene has a visual for this station; scenes without
    // such a visual always count as being at the station.
    public static bool AtStation(CraftingStations.Station kind, Transform hero) {
        if (kind == CraftingStations.Station.None || hero == null) return true;
        // Being within 2 units of a matching visual counts as present.
        if (CraftingStationVisual.Nearest(kind, hero.position, 2f) != null) return true;
        // A matching visual exists but is out of range, so the hero is away. Null cache entries
        // are ignored.
        foreach (var cached in CraftingStationVisual.All) {
            if (cached != null && cached.Kind == kind) return false;
        }
        return true;
    }
}
