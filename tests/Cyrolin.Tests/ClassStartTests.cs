using System;
using Xunit;

// A player who makes a Wizard and opens the character sheet from the start program sees the class named there.
public class ClassStartTests
{
    static readonly string Story = @"# sign up
wait 3
" + StartTests.Terms + StartTests.Register("wizard@example.com") + @"# wizard
" + StartTests.Hero(1, "Ilsa") + StartTests.World + StartTests.Keep + @"# sheet
" + StartTests.Menu(1, "MyStats") + @"click ps-tab-points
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
