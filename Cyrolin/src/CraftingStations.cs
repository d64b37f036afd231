/*
 * Maps crafting stations to NPC type strings and decides why a crafting session stops. The Station
 * enum indexes NPC_TYPES, so NpcType and IsStationType convert in each direction. Check returns
 * the first stop reason in a fixed priority order, and StopKey turns that reason into a message
 * key. MinimumBuild reads a client-reported build number and never returns less than
 * MIN_CLIENT_BUILD.
 */
using System;

/// <summary>
/// Crafting-station rules: station types, stop checks and their message keys.
/// </summary>
public static class CraftingStations
{
    public const string FLAG = "crafting_stations_v1";
    public const string LOOM_ORDERS = "loom_orders_v1";
    public const string LOOM_ROOM = "loom_room_v1";
    public const string LOOM_MINION_ROOM = "loom_minion_room_v1";
    public const string CLIENT_BUILD_FIELD = "client_build";
    public const int MIN_CLIENT_BUILD = 400300;
    public const float ITEM_SECONDS = 5f;
    public const float MOVE_STOP = 0.3f;
    public const string KEY_FAR = "server.station.far";
    public const string KEY_BUSY = "server.station.busy";
    public const string KEY_UPDATE = "ui.playerstats.protocolmismatch";
    public enum Stop : int
    {
        None = 0, Dead, Damaged, Moved, TooFar, Pressed
    }

    public enum Station : int
    {
        /// <summary>
        /// Menu shares 0 with None, so both map to the empty slot, and Forge through CookingFire
        /// line up with NPC_TYPES indexes 1 to 4.
        /// </summary>
        None = 0, Menu = None, Forge, AlchemyTable, Loom, CookingFire
    }

    private static readonly string[] NPC_TYPES =
    {
        "", "Forge", "Alchemy Table", "Loom", "Cooking Fire"
    };

    public static string NpcType(Station station)
    {
        // None, Menu and any value outside the array all yield "".
        return (int) station > 0 && (int) station < NPC_TYPES.Length
            ? NPC_TYPES[(int) station] : "";
    }

    public static bool IsStationType(string npcType)
    {
        // Requiring an index above 0 excludes the empty slot 0. The match is exact and
        // case-sensitive.
        return !string.IsNullOrEmpty(npcType) && Array.IndexOf(NPC_TYPES, npcType) > 0;
    }

    public static Stop Check(
        bool alive,
        bool damaged,
        float moved,
        bool atStation,
        bool pressed)
    {
        // The order sets priority. A player who is both damaged and moving gets Damaged, and a
        // press outranks damage.
        if (!alive) return Stop.Dead;
        if (pressed) return Stop.Pressed;
        if (damaged) return Stop.Damaged;
        // The comparison is strict, so movement of exactly 0.3 does not stop the session.
        if (moved > MOVE_STOP) return Stop.Moved;
        return atStation ? Stop.None : Stop.TooFar;
    }

    public static string StopKey(Stop stop)
    {
        switch (stop)
        {
            case Stop.Dead: return "server.station.dead";
            case Stop.Damaged: return "server.station.damaged";
            case Stop.Moved: return "server.station.moved";
            case Stop.TooFar: return KEY_FAR;
            case Stop.Pressed: return "server.station.stopped";
            // Stop.None has no message, so callers get null.
            default: return null;
        }
    }

    public static int MinimumBuild(string payloadBuild)
    {
        // Returns the larger of the parsed build and 400300. Example: "400310" gives 400310, while
        // "abc", null or "399000" gives 400300.
        return int.TryParse(payloadBuild, out int build) && build > MIN_CLIENT_BUILD
            ? build : MIN_CLIENT_BUILD;
    }
}
