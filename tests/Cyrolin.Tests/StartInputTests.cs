using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

// The start's inputs beyond clicks, typing and keys, played as a user plays them: a tap on the world, a link in a
// chat line, a long press and a double tap on a line, names that hold spaces or are shown texts. "Aldo" is another
// player on the start's chat relay; once Brenna joins #global he says the lines the story acts on.
// Aldo's TLS link runs in this process, so it waits for the World collection's fixture, whose relay certificate this
// process must trust before its first TLS use.
[Collection("World")]
public class StartInputTests
{
    static readonly string Story = @"# enter
wait 3
" + StartTests.Terms + StartTests.Register("hero@example.com") + StartTests.Hero(0, "Brenna") + StartTests.World + StartTests.Keep
        + StartTests.TapToMove + @"click minimap
wait 1
# walk
show
tap 3 2
wait 8
show
# names
click hud-shortcut-OpenBag
wait 1
click Items/Bag/Filter/Best for me
wait 1
show
click Items/Close
click hud-open-chat
wait 1
click chat-channels
wait 1
click ""#Castellano"" ""Join""
wait 1
show
# links
link loadout@AbCd1234
wait 1
show
click close
link itemref@Xy12Ab34
wait 1
# translate
hold ""hola amigo""
show
click chat-translate-message
wait 1
# thanks
double ""the portal is east""
wait 1
# server channel
click chat-destination
wait 1
click chat-picker-next
click chat-picker-next
click chat-picker-next
click chat-choice-Cyrolin_1
type chat-message Hello server
key Return
wait 2
# refused
link nowhere@1
hold ""no such line""
tap 3
# end
quit
";

    static readonly Lazy<string> s_Transcript = new Lazy<string>(RunWithAldo);

    // The story on ports of its own, with the translation feature on; Aldo speaks on its chat relay.
    static string RunWithAldo()
    {
        int gamePort = Program.FreeTcpPort(8200), chatPort = Program.FreeTcpPort(gamePort + 1);
        _ = Task.Run(() => Speak(chatPort));
        return StartTests.Run(Story, null, "--game-port", gamePort.ToString(), "--chat-port", chatPort.ToString(),
            "--features", "chat_translate_v1");
    }

    static void Speak(int chatPort)
    {
        for (int tries = 0; ; tries++)
        {
            try
            {
                using var aldo = new SocialJobTests.Chatter(chatPort, "Aldo");
                if (!aldo.Hear(":Brenna!Brenna@localhost JOIN #global")) return;
                aldo.Send("PRIVMSG #global :my build <link=\"loadout@AbCd1234\"><color=#4FC3F7>🔗 View Build</color></link>",
                    "PRIVMSG #global :look [<link=\"itemref@Xy12Ab34\">Item Link</link>]",
                    "PRIVMSG #global :hola amigo",
                    "PRIVMSG #global :the portal is east");
                aldo.Hear("QUIT");
                return;
            }
            catch (SocketException) when (tries < 100)
            {
                Thread.Sleep(300); // the start has not opened its relay yet
            }
        }
    }

    static string Part(string from) => StartTests.Part(s_Transcript.Value, from);

    [Fact]
    public void A_tap_on_the_world_walks_the_hero_there()
    {
        string part = Part("walk");
        Assert.Contains("Label #minimap-coordinates \"x:0 y:0\"", part);
        Assert.Matches("Label #minimap-coordinates \"x:(3|2\\.9\\d*) y:(2|1\\.9\\d*)\"", part);
    }

    [Fact]
    public void Names_may_hold_spaces_or_be_shown_texts()
    {
        string part = Part("names");
        Assert.Contains("Label #Items/Bag/FilterHelp \"Best for me\"", part);
        // The Join beside #Castellano in the channel catalog.
        Assert.Contains("Button #chat-destination \"Send to: castellano ▾\"", part);
    }

    [Fact]
    public void Links_in_a_chat_line_open_the_build_and_the_item()
    {
        string part = Part("links");
        Assert.Contains("[game server] PlayerGeneral.CmdRequestSnapshot(\"AbCd1234\")", part);
        Assert.Contains("Label #inspectionStatus \"Loading inspection...\"", part);
        Assert.Contains("[game server] PlayerGeneral.CmdRequestItemLinkLoad(\"Xy12Ab34\")", part);
    }

    [Fact]
    public void A_long_press_on_a_chat_line_asks_for_its_translation()
    {
        string part = Part("translate");
        Assert.Matches("Button #chat-translate-message\n +Label \"Translate\"", part);
        Assert.Contains("[game server] PlayerGeneral.CmdTranslateChat(1, \"hola amigo\", \"English\")", part);
    }

    [Fact]
    public void A_double_tap_on_a_chat_line_thanks_its_writer()
    {
        Assert.Contains("[game server] PlayerAccountInfo.CmdThankHelper(\"Aldo\")", Part("thanks"));
    }

    [Fact]
    public void The_server_channel_holds_the_whole_world_name()
    {
        Assert.Contains("[chat relay] #Cyrolin_1 <Brenna> Hello server", Part("server channel"));
    }

    [Fact]
    public void Inputs_without_their_target_are_refused()
    {
        string part = Part("refused");
        Assert.Contains("[start] no shown link 'nowhere@1'", part);
        Assert.Contains("[start] no shown element named '\"no such line\"'", part);
        Assert.Contains("[start] unknown input; use: click NAME", part);
    }
}
