using System;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

// Settings across starts and devices, played in the start: a new player sets three sliders, binds the bag to K and
// quits with the bag open; the next start on the same data folder shows the sliders as set and takes back an exported
// UI size, and a second device (a new data folder holding only the servers' accounts) signed in to the same account
// shows the settings the account keeps and opens the bag with K.
public class SettingsStartTests
{
    // From the hero list into the world, keeping the screen as it is, and on to the settings window.
    static readonly string World = StartTests.World + StartTests.Keep + StartTests.Menu(4, "Configurations");

    const string Display = @"click tab-display
wait 1
show
click tab-hud
wait 1
show
";

    // The stand-in's slider takes a typed step as a drag would; the release of an arrow key ends the edit.
    static readonly string Story = @"# front door
wait 3
" + StartTests.Terms + StartTests.Register("hero@example.com") + StartTests.Hero(0, "Brenna") + World + @"# sliders
click tab-display
wait 1
type popup-backdrops 1
key LeftArrow
click tab-hud
wait 1
type hud-opacity 1
key LeftArrow
click tab-nameplates
wait 1
type np-size 1
key LeftArrow
wait 1
click tab-keyboard
wait 1
click key-open_inv
key K
wait 1
click settings-close
# bag
click hud-shortcut-OpenBag
wait 1
# quit
quit
";

    static readonly string ResumeStory = @"# resume
wait 3
click continue-saved
wait 4
" + World + @"# kept
" + Display + @"click tab-nameplates
wait 1
show
# import
click tab-gameplay
wait 1
click export-settings
click tab-display
wait 1
click ui-size-plus
click tab-gameplay
wait 1
click import-settings
click popup-confirm
click tab-display
wait 1
show
# end
quit
";

    static readonly string DeviceStory = @"# second device
wait 3
" + StartTests.Terms + @"click use-email
wait 1
type email hero@example.com
type password secret123
click login
wait 3
" + World + @"# account settings
" + Display + @"click tab-keyboard
wait 1
show
click settings-close
wait 1
# rebound key
key K
wait 1
# end
quit
";

    static readonly Lazy<string> s_Transcript = new Lazy<string>(RunAll);

    // The second device starts from the accounts the servers keep, without the first device's signed-in user. It
    // runs alongside the next start, on a game port of its own.
    static string RunAll()
    {
        string port = Program.FreeTcpPort(7950).ToString(), devicePort = Program.FreeTcpPort(7960).ToString();
        string data = Directory.CreateTempSubdirectory("cyrolin-test-").FullName;
        string device = Directory.CreateTempSubdirectory("cyrolin-test-").FullName;
        try
        {
            string first = StartTests.Run(Story, data, "--game-port", port);
            File.Copy(Path.Combine(data, "account-server.json"), Path.Combine(device, "account-server.json"));
            JsonObject signIn = JsonNode.Parse(File.ReadAllText(Path.Combine(data, "signin", "accounts.json"))).AsObject();
            signIn.Remove("current");
            Directory.CreateDirectory(Path.Combine(device, "signin"));
            File.WriteAllText(Path.Combine(device, "signin", "accounts.json"), signIn.ToJsonString());
            Task<string> second = Task.Run(() => StartTests.Run(DeviceStory, device, "--game-port", devicePort));
            return first + StartTests.Run(ResumeStory, data, "--game-port", port) + second.Result;
        }
        finally
        {
            Directory.Delete(data, true);
            Directory.Delete(device, true);
        }
    }

    static string Part(string from) => StartTests.Part(s_Transcript.Value, from);

    [Fact]
    public void The_opacity_and_nameplate_size_sliders_are_kept_at_the_next_start()
    {
        string part = Part("kept");
        Assert.Contains("Label #popup-backdrops-value \"45%\"", part);
        Assert.Contains("Label #hud-opacity-value \"55%\"", part);
        Assert.Contains("Label #np-size-value \"90%\"", part);
    }

    [Fact]
    public void A_second_device_takes_the_account_settings()
    {
        string part = Part("account settings");
        Assert.Contains("Label #popup-backdrops-value \"45%\"", part);
        Assert.Contains("Label #hud-opacity-value \"55%\"", part);
        Assert.Contains("Button #key-open_inv \"K\"", part);
        Assert.Contains("bag_opened", Part("rebound key"));
    }

    [Fact]
    public void An_imported_file_s_UI_size_shows_at_once()
    {
        Assert.Contains("Label #ui-size-value \"0.85x\"", Part("import"));
    }

    [Fact]
    public void Quitting_with_the_bag_open_ends_cleanly()
    {
        Assert.Contains("bag_opened", Part("bag"));
        string part = Part("quit");
        Assert.Contains("[game server] PlayerGeneral.CmdLogOut()", part);
        Assert.DoesNotContain("Exception", part);
    }
}
