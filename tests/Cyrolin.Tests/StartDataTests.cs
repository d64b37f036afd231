/*
 * Runs three starts side by side and checks their transcripts. A translation update is played over
 * two starts on one folder, and a language choice over two starts on another. One start goes into
 * the world and reads the crafting and guide windows. Each pair shares a fresh temp data folder so
 * the second start sees what the first left behind; the world start passes null.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

// What the content server and the bundled data give a player in the start: the translation update and the language
// choice, each played over two starts on one data folder, and the material boxes of Crafting's General profession
// and the game guide, in the world.
public class StartDataTests
{
    const string UpdateStory = "# first start\nwait 4\nshow\nquit\n";
    const string UpdateAgainStory = "# second start\nwait 4\nshow\nquit\n";
    static readonly string LanguageStory = @"# language
wait 3
" + StartTests.Terms + @"click menu-language
wait 1
click menu-language-es
wait 2
quit
";
    const string LanguageAgainStory = "# language kept\nwait 4\nshow\nquit\n";
    static readonly string WorldStory = @"# enter
wait 3
" + StartTests.Terms + StartTests.Guest + StartTests.Hero(0, "Brenna") + StartTests.World + @"click popup-cancel
wait 1
# crafting
" + StartTests.Menu(0, "Crafting", 2) + @"click profession-General
wait 1
show
click craft-close
wait 1
# guide
" + StartTests.Menu(4, "InfoBtn", 2) + @"show
# end
quit
";

    static readonly Lazy<string> s_Transcript = new Lazy<string>(RunAll);

    // The three go alongside each other, each on a game port of its own.
    static string RunAll()
    {
        // Each port search starts one past the port before it, so the three runs are given
        // different ports.
        int updatePort = Program.FreeTcpPort(8100), languagePort = Program.FreeTcpPort(updatePort + 1),
            worldPort = Program.FreeTcpPort(languagePort + 1);
        Task<string> language = Task.Run(() => Twice(LanguageStory, LanguageAgainStory, "--game-port", languagePort.ToString()));
        Task<string> world = Task.Run(() => StartTests.Run(WorldStory, null, "--game-port", worldPort.ToString()));
        // The update pair runs on this thread while the other two run as tasks; joining through
        // Result orders the transcript as update, language, world.
        return Twice(UpdateStory, UpdateAgainStory, "--game-port", updatePort.ToString()) + language.Result + world.Result;
    }

    // Two starts on one new data folder.
    static string Twice(string first, string second, params string[] options)
    {
        string data = Directory.CreateTempSubdirectory("cyrolin-test-").FullName;
        try
        {
            // The second start reuses the folder the first wrote, and the folder is deleted even
            // if a start throws.
            return StartTests.Run(first, data, options) + StartTests.Run(second, data, options);
        }
        finally
        {
            Directory.Delete(data, true);
        }
    }

    static string Part(string from) => StartTests.Part(s_Transcript.Value, from);

    [Fact]
    public void A_newer_translation_sheet_is_downloaded_once_and_used_from_then_on()
    {
        // The first start fetches sheet 2; the second fetches no sheet yet still shows the heading
        // text.
        Assert.Contains("[content server] translation sheet 2 sent", Part("first start"));
        string again = Part("second start");
        Assert.DoesNotContain("translation sheet", again);
        Assert.Contains("Label #news-heading \"NEWS AND UPDATES\"", again);
    }

    [Fact]
    public void Español_chosen_at_the_front_door_is_the_game_language_at_the_next_start()
    {
        // The Spanish choice must load without a missing-language message and still be in force at
        // the next start.
        Assert.DoesNotContain("Language not found", Part("language"));
        string again = Part("language kept");
        Assert.Contains("Label #menu-language-code \"ES\"", again);
        Assert.Contains("Label #news-heading \"NOTICIAS Y NOVEDADES\"", again);
        Assert.Contains("Button #guest-login", again);
    }

    [Fact]
    public void Crafting_General_lists_every_material_box_that_can_be_made()
    {
        string part = Part("crafting");
        Assert.DoesNotContain("Translation not found", part);
        // Every craftable box in MaterialBoxes needs its recipe button; the newline after the id
        // keeps a longer id from matching a shorter one.
        foreach (var box in MaterialBoxes.All.Where(box => MaterialBoxes.IsCraftable(box.mat)))
            Assert.Contains("Button #recipe-" + box.id + "\n", part);
        Assert.Contains("Label #recipe-copy/recipe-name \"Bloody Ribcage Box\"", part);
    }

    [Fact]
    public void The_game_guide_shows_its_lessons()
    {
        string part = Part("guide");
        Assert.Contains("Label #guide-title \"Game guide\"", part);
        Assert.Contains("Label \"First steps\"", part);
        Assert.Contains("Label \"Your first steps\"", part);
        Assert.Contains("Label \"Step 1 of 6\"", part);
    }
}
