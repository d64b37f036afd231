using System;

// The start played into the world by a staff hero: the client's own dev admin list (the hero is named Mod1, which
// is on it) lets the hero ask for test data, and the game server carries it out.
public class WorldStartTests
{
    const string Story = @"# front door
wait 3
click terms-agree
click terms-continue
wait 3
click use-email
wait 1
click register
wait 1
type email staff@example.com
type confirm-email staff@example.com
type new-password secret123
type confirm-password secret123
click create-account
wait 3
click popup-confirm
wait 1
click character-slot-0
wait 1
click create-class-0
type create-name Mod1
click create-confirm
wait 3
click character-enter
wait 3
click world-0
wait 2
click server-0
wait 8
# staff items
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
