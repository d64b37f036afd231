/*
 * Plays one scripted start against the servers and checks sections of its transcript: the
 * leaderboards once two heroes exist, and the music player's album download. Story is a script of
 * # sections and actions built from StartTests' shared fragments. The start runs once, lazily, on
 * a free game port searched from 8400, and each test reads its own section.
 */
using System;

// What the content server serves in the game, played in the start: a guest makes the hero Corin (Warrior) and an
// email account the hero Aldo (Wizard), who enters the world, reads the leaderboards and downloads music.
public class StartContentTests
{
    static readonly string Story = @"# front door
wait 3
" + StartTests.Terms + @"# guest hero
" + StartTests.Guest + StartTests.Hero(0, "Corin") + @"click entry-logout
wait 1
click popup-secondary
wait 2
# email hero
" + StartTests.Register("lead@example.com") + StartTests.Hero(1, "Aldo") + StartTests.World + StartTests.Keep + @"# leaderboards
" + StartTests.Menu(2, "Leaderboards", 3) + @"show
# experience board
click lb-group-0
wait 1
click lb-tab-0
wait 2
show
# wizards
click lb-class-Wizard
wait 2
show
click lb-close
# music
" + StartTests.Menu(4, "Music", 2) + @"show
# download
click Music/Download
wait 3
click Music/Track/cyrolin/meadow_road
wait 1
show
click Music/Close
# audio tab
" + StartTests.Menu(4, "Configurations") + @"click tab-audio
wait 1
click open-music-player
wait 1
show
# end
quit
";

    /// <summary>
    /// Lazy runs the start on first use, passing null as the data folder, and shares the transcript
    /// among the tests.
    /// </summary>
    static readonly Lazy<string> s_Transcript = new Lazy<string>(() =>
        StartTests.Run(Story, null, "--game-port", Program.FreeTcpPort(8400).ToString()));

    static string Part(string from) => StartTests.Part(s_Transcript.Value, from);

    [Fact]
    public void The_leaderboards_rank_the_heroes_made()
    {
        // Aldo ranks above Corin on the experience board, and the Wizard filter shows Aldo and no
        // Corin.
        Assert.Contains("Label #lb-status \"Points from 2 boards. Updates every 15 minutes.\"", Part("leaderboards"));
        Assert.Matches(@"#lb-inspect-0\s+Label ""Aldo""\s+Label ""Wizard""[\s\S]*#lb-inspect-1\s+Label ""Corin""\s+Label ""Warrior""",
            Part("experience board"));
        string wizards = Part("wizards");
        Assert.Contains("Label \"Aldo\"", wizards);
        Assert.DoesNotContain("Corin", wizards);
    }

    [Fact]
    public void The_music_player_downloads_an_album_and_plays_its_song()
    {
        string player = Part("music");
        // Before the download the pack line counts 1 song in the game and 2 more; after it, 2 are
        // downloaded. Meadow Road then shows as playing both in the player and in the audio tab.
        Assert.Contains("Label #Music/PackLine \"1 songs in the game, 2 more to download (3.2 MB)\"", player);
        Assert.Contains("Button #Music/Download \"Download\"", player);
        string downloaded = Part("download");
        Assert.Contains("Label #Music/PackLine \"1 songs in the game, 2 downloaded\"", downloaded);
        Assert.Contains("Label #Music/NowTitle \"Meadow Road\"", downloaded);
        Assert.Contains("Label #Music/NowTitle \"Meadow Road\"", Part("audio tab"));
    }
}
