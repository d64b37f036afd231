/// <summary>
/// Checks how ConnectionChoice.Resolve turns a server's port strings, the player's preference,
/// whether UDP is allowed and a remembered type into a primary endpoint and an optional fallback.
/// Each plan is written out as "TYPE:port then TYPE:port".
/// </summary>
public class ConnectionChoiceTests
{
    /// <summary>
    /// A remembered value of -1 means none, and 1 casts to UDP. Without permission only TCP is
    /// planned. Port 70000 drops UDP and "none" drops TCP. A remembered UDP leads under Automatic
    /// but not under an explicit TCP preference.
    /// </summary>
    [Theory]
    [InlineData("7777", "7778", ConnectionChoice.Preference.Automatic, false, -1, "TCP:7777")]
    [InlineData("7777", "70000", ConnectionChoice.Preference.UDP, true, -1, "TCP:7777")]
    [InlineData("none", "7778", ConnectionChoice.Preference.TCP, true, -1, "UDP:7778")]
    [InlineData("7777", "7778", ConnectionChoice.Preference.Automatic, true, -1, "TCP:7777 then UDP:7778")]
    [InlineData("7777", "7778", ConnectionChoice.Preference.Automatic, true, 1, "UDP:7778 then TCP:7777")]
    [InlineData("7777", "7778", ConnectionChoice.Preference.TCP, true, 1, "TCP:7777 then UDP:7778")]
    [InlineData("7777", "7778", ConnectionChoice.Preference.UDP, true, -1, "UDP:7778 then TCP:7777")]
    public void The_plan_orders_tcp_and_udp_by_permission_ports_preference_and_memory(
        string port, string udpPort, ConnectionChoice.Preference preference, bool allowed, int remembered, string expected)
    {
        var server = new RemoteData.Servers { port = port, udp_port = udpPort };
        var plan = ConnectionChoice.Resolve(server, preference, allowed,
            remembered < 0 ? null : (ConnectionChoice.Type)remembered);

        string text = plan.Primary.Type + ":" + plan.Primary.Port;
        if (plan.Fallback is ConnectionChoice.Endpoint fallback) text += " then " + fallback.Type + ":" + fallback.Port;
        Assert.Equal(expected, text);
    }
}
