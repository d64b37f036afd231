using System;

// The start played into the world by a staff hero: the client's own dev admin list (the hero is named Mod1, which
// is on it) lets the hero ask for test data, and the game server carries it out.
public class WorldStartTests
{
    static readonly string Story = @"# front door
wait 3
" + StartTests.Terms + StartTests.Register("staff@example.com") + StartTests.Hero(0, "Mod1") + StartTests.World + @"# staff items
click hud-open-chat
wait 1
type chat-message /additem Training Sword
click chat-send
wait 1
type chat-message /addgold 500
click chat-send
wait 1
type chat-message /addgems 50
click chat-send
wait 1
click chat-close
wait 1
click hud-shortcut-OpenBag
wait 1
show
# end
quit
";

    // On a game port of its own, beside the other start tests' runs.
    static readonly Lazy<string> s_Transcript = new Lazy<string>(() =>
        StartTests.Run(Story, null, "--game-port", Program.FreeTcpPort(8500).ToString()));

    [Fact]
    public void A_staff_hero_fills_the_bag_with_test_items_gold_and_gems()
    {
        string part = StartTests.Part(s_Transcript.Value, "staff items");
        Assert.Contains("[game server] PlayerGeneral.CmdAddTestData(0, \"Training Sword\")", part);
        Assert.Contains("Label #Items/Detail/Name \"Training Sword\"", part);
        Assert.Contains("Label #Items/Gold \"500\"", part);
        Assert.Contains("Label #status-gems \"50\"", part);
    }
}
