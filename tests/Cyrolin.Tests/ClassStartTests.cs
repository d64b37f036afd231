using System;
using Xunit;

// A player who makes a Wizard and opens the character sheet from the start program sees the class named there.
public class ClassStartTests
{
    const string Story = @"# sign up
wait 3
click terms-agree
click terms-continue
wait 3
click use-email
wait 1
click register
wait 1
type email wizard@example.com
type confirm-email wizard@example.com
type new-password secret123
type confirm-password secret123
click create-account
wait 3
click popup-confirm
# wizard
click character-slot-0
wait 1
click create-class-1
type create-name Ilsa
click create-confirm
wait 3
click character-enter
wait 3
click world-0
wait 2
click server-0
wait 8
click FirstSetup/Keep
# sheet
click hud-open-menu
wait 1
click hud-menu-category-1
wait 1
click hud-destination-MyStats
wait 1
click ps-tab-points
wait 1
show
# end
quit
";

    static readonly Lazy<string> s_Transcript = new Lazy<string>(() =>
        StartTests.Run(Story, null, "--game-port", Program.FreeTcpPort(8300).ToString()));

    [Fact]
    public void A_wizards_character_sheet_names_the_class()
    {
        Assert.Contains("[game server] CmdsignIn: Ilsa (Mage, level 1)", StartTests.Part(s_Transcript.Value, "wizard"));
        Assert.Contains("Label #ps-header-class-name \"Wizard\"", StartTests.Part(s_Transcript.Value, "sheet"));
    }
}
