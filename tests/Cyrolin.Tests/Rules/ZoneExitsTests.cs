/*
 * Exercises zone geometry and routing between zones. A point is looked up in the zone boxes, and
 * FirstHop picks the index in ZoneExits.All of the exit that starts a route from one zone to
 * another, given the player's position and level. Hop turns that index into the destination scene
 * and the exit's x, so cases read as strings. The switch test adds to the shared OpenSwitches and
 * ClosedMaps sets and clears both afterwards.
 */
using System;
using System.Globalization;

// ZoneExits' open switches and closed maps are shared with the running client, so these tests
// run alone.
[CollectionDefinition("ZoneExits switches", DisableParallelization = true)]
public class ZoneExitsSwitchesCollection { }

[Collection("ZoneExits switches")]
public class ZoneExitsTests
{
    /// <summary>
    /// Index of the zone with this scene in ZoneExits.Zones, or -1 when none matches.
    /// </summary>
    static int Zone(string scene) => Array.FindIndex(ZoneExits.Zones, zone => zone.Scene == scene);

    static string Hop(int from, int to, float x, float y, int level)
    {
        int hop = ZoneExits.FirstHop(from, to, x, y, level);
        return hop < 0 ? "none" : ZoneExits.Zones[ZoneExits.All[hop].To].Scene + "@" +
            ZoneExits.All[hop].X.ToString("0.##", CultureInfo.InvariantCulture);
    }

    [Theory]
    [InlineData(5f, 2f, true)]
    [InlineData(-5f, -2f, true)]
    [InlineData(5.01f, 0f, false)]
    [InlineData(0f, 2.01f, false)]
    public void A_zone_box_is_centred_with_inclusive_edges(float x, float y, bool inside)
    {
        // A 10 by 4 box at the origin spans -5..5 by -2..2 with its edges included, so 5.01 or
        // 2.01 fall outside.
        Assert.Equal(inside, new ZoneBox("box", 0f, 0f, 10f, 4f).Contains(x, y));
    }

    [Fact]
    public void A_point_belongs_to_the_zone_box_around_it_or_to_none()
    {
        // A negative width makes a box that holds nothing, not even its centre.
        Assert.False(new ZoneBox("box", 0f, 0f, -10f, 4f).Contains(0f, 0f));
        Assert.Equal(Zone("7_S1"), ZoneExits.ZoneAt(75.5f, -546.5f));
        Assert.Equal(-1, ZoneExits.ZoneAt(0f, 0f));
    }

    [Theory]
    [InlineData("7_S1", "7_S1", 75f, -546f, 1, "none")]
    [InlineData("7_S1", "3_cave_passage", 60f, -530f, 1, "3_cave_passage@63.74")]
    [InlineData("7_S1", "3_cave_passage", 40f, -536f, 1, "3_cave_passage@42.63")]
    [InlineData("7_S1", "1_arena", 75f, -546f, 1, "18_harbour@50.85")]
    [InlineData("7_S1", "19_obs", 75f, -546f, 50, "19_obs@64.1")]
    [InlineData("7_S1", "cemetery_open_world", 75f, -546f, 200, "none")]
    public void The_first_hop_is_the_nearest_exit_one_step_closer_lifting_the_level_only_when_no_route_is_left(
        string from, string to, float x, float y, int level, string hop)
    {
        Assert.Equal(hop, Hop(Zone(from), Zone(to), x, y, level));
    }

    [Fact]
    public void A_switch_gated_exit_opens_with_its_switch_unless_its_map_is_closed()
    {
        int town = Zone("7_S1"), cemetery = Zone("cemetery_open_world");
        try
        {
            ZoneExits.OpenSwitches.Add("zombie_hall_cemetery");
            Assert.Equal("9_windmill@77.01", Hop(town, cemetery, 75f, -546f, 200));

            ZoneExits.ClosedMaps.Add("cemetery_open_world");
            Assert.Equal("none", Hop(town, cemetery, 75f, -546f, 200));
        }
        finally
        {
            // Clearing both sets in finally keeps a failed assertion from leaving exits open or
            // maps closed for the client.
            ZoneExits.OpenSwitches.Clear();
            ZoneExits.ClosedMaps.Clear();
        }
    }
}
