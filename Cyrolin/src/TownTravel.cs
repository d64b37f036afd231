/*
 * Lists the places town travel may start from. Each Destination pairs hub and stone indices, a
 * name and a label key with a predicate, and Contains reports whether a position lies inside any
 * of them. Predicates come from a scene's zone box, a rounded safe-area polygon, a radius around a
 * stone, or, for the ghost town, an unrounded polygon.
 */
using UnityEngine;

// Places town travel may be started from.
public static class TownTravel
{
    public readonly struct Destination
    {
        public readonly int hubId;
        public readonly int stoneIndex;
        public readonly string name;
        public readonly string labelKey;
        private readonly System.Func<Vector2, bool> contains;

        public Destination(int hubId, string name, int stoneIndex, string labelKey, System.Func<Vector2, bool> contains)
        {
            this.hubId = hubId;
            this.stoneIndex = stoneIndex;
            this.name = name;
            this.labelKey = labelKey;
            this.contains = contains;
        }

        /// <summary>
        /// The predicate is supplied once, when Destinations is initialised.
        /// </summary>
        public bool Contains(Vector2 position) => contains(position);
    }

    public const string TownOnlyFlag = "town_travel_town_only_v1";
    public const string RefusalKey = "server.tp.town_only";
    public const string RefusalEnglish = "Town travel only works from a town.";
    public const string LegacyRefusalEnglish = "Start in town.";
    private const float UnmarkedTownRadius = 3.2f;
    public static bool Contains(Vector2 position)
    {
        foreach (Destination destination in Destinations)
            if (destination.Contains(position)) return true;
        return false;
    }

    /// <summary>
    /// Array.Find yields a default ZoneBox when no scene matches, which has zero size at the origin
    /// and so contains only (0,0).
    /// </summary>
    private static System.Func<Vector2, bool> MapBounds(string scene)
    {
        ZoneBox bounds = System.Array.Find(ZoneExits.Zones, zone => zone.Scene == scene);
        return position => bounds.Contains(position.x, position.y);
    }

    private static System.Func<Vector2, bool> SafeBounds(string scene)
    {
        // The outline is rounded once, when the predicate is built, not on every test.
        TownSafeAreas.Area town = System.Array.Find(TownSafeAreas.ALL, area => area.Map == scene);
        Vector2[] polygon = TownSafeAreas.Outline(town);
        return position => TownSafeAreas.Inside(polygon, position);
    }

    private static System.Func<Vector2, bool> NearStone(float x, float y)
    {
        Vector2 stone = new Vector2(x, y);
        // Compares squared distances against 3.2² = 10.24, which avoids a square root.
        return position => (position - stone).sqrMagnitude <= UnmarkedTownRadius * UnmarkedTownRadius;
    }

    private static readonly Vector2[] GhostTownCamp =
    {
        new Vector2(64.91671f, -559.8101f), new Vector2(62.24462f, -559.81836f),
        new Vector2(62.2315f, -560.5528f), new Vector2(64.88502f, -560.57806f)
    };

    /// <summary>
    /// Scan order does not affect Contains, which only asks whether any entry matches. hubId and
    /// stoneIndex agree on every entry except newrynthia (5 and 6).
    /// </summary>
    public static readonly Destination[] Destinations =
    {
        new Destination(0, "laurumharbour", 0, "names.town.laurumharbour", MapBounds("18_harbour")),
        new Destination(2, "ghosttown", 2, "names.town.ghosttown",
            position => TownSafeAreas.Inside(GhostTownCamp, position)),
        new Destination(1, "librafortress", 1, "names.town.librafortress", SafeBounds("7_S1")),
        new Destination(3, "observers", 3, "names.place.observers", NearStone(488.87f, -584.44f)),
        new Destination(4, "rynthia", 4, "names.town.rynthia", NearStone(411.45f, -527.55f)),
        new Destination(5, "newrynthia", 6, "names.town.new.rynthia", SafeBounds("21_v2_new_rynthia")),
    };
}
