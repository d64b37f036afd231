using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

// The start program run as a user runs it: one story of input lines on standard input. Each test checks one job
// in what the program printed between two of the story's comment lines.
public class StartTests
{
    const string Story = @"# front door
wait 3
show
click terms-agree
click terms-continue
wait 3
show
# guest
click guest-login
wait 1
click popup-confirm
wait 4
click popup-confirm
show
click entry-logout
wait 1
click popup-secondary
wait 2
# register
click use-email
wait 1
click register
wait 1
type email hero@example.com
type confirm-email hero@example.com
type new-password secret123
type confirm-password secret123
click create-account
wait 3
click entry-logout
wait 2
# wrong password
type password wrongpass
click login
wait 3
show
# email
type password secret123
click login
wait 3
show
# hero
click character-slot-0
wait 1
click create-class-0
type create-name Brenna
click create-confirm
wait 3
click character-enter
wait 3
show
# world
click world-0
wait 2
click server-0
wait 8
show
# chat
key Return
wait 1
type chat-message Hello from Brenna
key Return
wait 2
# end
quit
";

    static readonly Lazy<string> s_Transcript = new Lazy<string>(Run);

    static string Run()
    {
        string data = Directory.CreateTempSubdirectory("cyrolin-test-").FullName;
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Start.dll"));
        start.ArgumentList.Add("--data");
        start.ArgumentList.Add(data);
        using Process process = Process.Start(start);
        Task<string> output = process.StandardOutput.ReadToEndAsync();
        Task<string> errors = process.StandardError.ReadToEndAsync();
        process.StandardInput.Write(Story);
        process.StandardInput.Close();
        if (!process.WaitForExit(180_000)) process.Kill(true);
        Directory.Delete(data, true);
        return output.Result + errors.Result;
    }

    // What the program printed from the story line "# from" to the next comment line.
    static string Part(string from)
    {
        string transcript = s_Transcript.Value;
        int start = transcript.IndexOf("> # " + from + "\n", StringComparison.Ordinal);
        Assert.True(start >= 0, "the story did not reach " + from);
        int end = transcript.IndexOf("> # ", start + 4, StringComparison.Ordinal);
        return end < 0 ? transcript.Substring(start) : transcript.Substring(start, end - start);
    }

    [Fact]
    public void Front_door_shows_the_terms_then_the_sign_in()
    {
        string part = Part("front door");
        Assert.Contains("Toggle #terms-agree", part);
        Assert.Contains("Button #guest-login \"Play as guest\"", part);
    }

    [Fact]
    public void Play_as_guest_reaches_the_hero_list()
    {
        string part = Part("guest");
        Assert.Contains("[account server] guest ", part);
        Assert.Contains("VisualElement #character-select", part);
    }

    [Fact]
    public void Sign_in_with_email_reaches_the_hero_list_and_a_wrong_password_is_refused()
    {
        Assert.Contains("[account server] hero@example.com signed in", Part("register"));
        string wrong = Part("wrong password");
        Assert.DoesNotContain("signed in", wrong);
        Assert.Contains("Label #entry-status \"First time on the new login? Tap Forgot password.\"", wrong);
        string right = Part("email");
        Assert.Contains("[account server] hero@example.com signed in", right);
        Assert.Contains("VisualElement #character-select", right);
    }

    [Fact]
    public void A_new_hero_is_created_and_chosen()
    {
        string part = Part("hero");
        Assert.Contains("[account server] hero created: Brenna (Warrior", part);
        Assert.Contains("[account server] hero chosen: Brenna", part);
        Assert.Contains("ScrollView #world-list", part);
    }

    [Fact]
    public void The_client_enters_the_world()
    {
        string part = Part("world");
        Assert.Contains("[game server] CmdsignIn: Brenna", part);
        Assert.Contains("TargetLoadFinish CALLED server='Cyrolin 1'", part);
        Assert.Contains("map loaded scene='39_starting_zone'", part);
        Assert.Contains("[game server] PlayerGeneral.CmdSceneLoad(true)", part);
        Assert.Contains("VisualElement #hud-root", part);
    }

    [Fact]
    public void A_chat_line_reaches_the_relay()
    {
        Assert.Contains("[chat relay] #global <Brenna> Hello from Brenna", Part("chat"));
    }
}
