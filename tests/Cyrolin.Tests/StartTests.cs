/*
 * Runs the start program as a child process, feeds it a story on standard input and cuts what it
 * prints into sections for the facts to check. The shared story pieces are plain strings joined
 * into longer stories, and StartInputTests builds its story from them too. All facts here read one
 * transcript, made once through a Lazy. Three side stories start on threads of their own. The main
 * story and then its resume run one after the other on a single temporary data folder, so the
 * resume finds what the main story left there.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

// The start program run as a user runs it: stories of input lines on standard input. Each test checks one job
// in what the program printed between two of the stories' comment lines. The main story runs first; a second run
// on its data folder resumes the saved session; three more start against a content server that asks for a newer
// build, recommends one or has login closed.
public class StartTests
{
    // Story pieces the start test classes share. Past the terms, once the front door shows them.
    internal const string Terms = @"click terms-agree
click terms-continue
wait 3
";

    // From the sign-in page to the hero list as a guest.
    internal const string Guest = @"click guest-login
wait 1
click popup-confirm
wait 4
click popup-confirm
wait 1
";

    // From the sign-in page: an email account made with the password secret123, and signed in.
    internal static string Register(string email) => $@"click use-email
wait 1
click register
wait 1
type email {email}
type confirm-email {email}
type new-password secret123
type confirm-password secret123
click create-account
wait 3
";

    // From the hero list: a hero of the class made in the first slot.
    internal static string Hero(int classIndex, string name) => $@"click character-slot-0
wait 1
click create-class-{classIndex}
type create-name {name}
click create-confirm
wait 3
";

    // From the hero list into the first world's first server.
    internal const string World = @"click character-enter
wait 3
click world-0
wait 2
click server-0
wait 8
";

    // The first-time setup kept as it is, where it shows.
    internal const string Keep = @"click FirstSetup/Keep
wait 1
";

    // The HUD menu's destination in its category, given the seconds to open.
    internal static string Menu(int category, string destination, int wait = 1) => $@"click hud-open-menu
wait 1
click hud-menu-category-{category}
wait 1
click hud-destination-{destination}
wait {wait}
";

    // Tap to move chosen in the settings, so that a tap on the world walks the hero there.
    internal static readonly string TapToMove = Menu(4, "Configurations") + @"click movement-2
click settings-close
wait 1
";

    /// <summary>
    /// The later steps lean on the earlier ones: "log out" expects the address just registered, and
    /// "email" signs in with the password Register set. Renaming a "# name" line means renaming the
    /// Part call that reads it.
    /// </summary>
    static readonly string Story = @"# front door
wait 3
show
" + Terms + @"show
# ui size
click entry-ui-size-plus
wait 1
show
# guest
" + Guest + @"show
click entry-logout
wait 1
click popup-secondary
wait 2
# google
click google-login
wait 4
show
click entry-logout
wait 2
# register
" + Register("hero@example.com") + @"# log out
click entry-logout
wait 2
show
# forgot
click forgot
wait 1
type email olduser
click login
wait 1
type email hero@example.com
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
" + Hero(0, "Brenna") + @"# unlock slot
click character-slot-1
wait 1
show
click popup-confirm
wait 2
show
# choose hero
click character-enter
wait 3
show
# world
click world-0
wait 2
show
click server-0
wait 8
show
# chat
key Return
wait 1
type chat-message Hello from Brenna
key Return
wait 2
# contact support
" + Keep + @"click hud-report
wait 2
click bug-report-ask-help
wait 1
show
click popup-cancel
click bug-report-close
wait 1
# delete account
" + Menu(4, "Configurations") + @"click tab-account
wait 1
click open-account-deletion
wait 1
type account-delete-input DELETE
click account-delete-confirm
wait 2
show
# end
quit
";

    /// <summary>
    /// Run second on the main story's data folder, so it sees the kept terms, the UI size and the
    /// saved session, plus the popup about the deletion set at the end of the main story; "keep
    /// account" confirms that popup, and the deletion is cancelled.
    /// </summary>
    const string ResumeStory = @"# resume
wait 3
show
click continue-saved
wait 4
show
# keep account
click popup-confirm
wait 2
# end
quit
";

    /// <summary>
    /// Version 100 is below the required 101, so the run stops at the update page; the story's one
    /// click opens the download link.
    /// </summary>
    const string UpdateStory = @"# update
wait 3
show
click update-open
wait 1
# end
quit
";

    /// <summary>
    /// Here 101 is only recommended, so Later lets the run past the update page into the usual
    /// terms and sign-in.
    /// </summary>
    const string LaterStory = @"# soft update
wait 3
show
# later
click update-later
wait 1
" + Terms + @"show
# end
quit
";

    /// <summary>
    /// With login closed the story only looks; the maintenance text is the one passed on the
    /// command line.
    /// </summary>
    const string ClosedStory = @"# maintenance
wait 3
show
# end
quit
";

    /// <summary>
    /// The Lazy runs RunAll once, on the first fact that asks, and every fact then reads the same
    /// text; even a single fact run alone waits for all five runs.
    /// </summary>
    static readonly Lazy<string> s_Transcript = new Lazy<string>(RunAll);

    // The update, soft update and maintenance runs go alongside the main story and its resume, each on a game port
    // of its own.
    static string RunAll()
    {
        // The three side runs need game ports that differ, so each search starts one past the port
        // found before it.
        int updatePort = Program.FreeTcpPort(7900), closedPort = Program.FreeTcpPort(updatePort + 1);
        int laterPort = Program.FreeTcpPort(closedPort + 1);
        // The side runs pass no data folder, so each gets a folder of its own and shares nothing
        // with the main story.
        Task<string> update = Task.Run(() => Run(UpdateStory, null,
            "--version", "100", "--client-min", "101", "--game-port", updatePort.ToString()));
        Task<string> later = Task.Run(() => Run(LaterStory, null,
            "--version", "100", "--client-recommended", "101", "--game-port", laterPort.ToString()));
        Task<string> closed = Task.Run(() => Run(ClosedStory, null,
            "--login-closed", "Server update. Back in about 10 minutes.", "--game-port", closedPort.ToString()));
        // The main story fills this folder and the resume reads it; the finally removes it even
        // when a run throws.
        string data = Directory.CreateTempSubdirectory("cyrolin-test-").FullName;
        try
        {
            // The + chain runs left to right and Run blocks until its process ends, so the resume
            // starts only after the main story has quit; the Result calls then wait for the side
            // runs. Part takes the first match, so a section name must not repeat across the five
            // stories, apart from "end", which no fact reads.
            return Run(Story, data) + Run(ResumeStory, data) + update.Result + later.Result + closed.Result;
        }
        finally
        {
            // Deleted recursively, since the runs have written the saved session into it.
            Directory.Delete(data, true);
        }
    }

    // One run of the start on this data folder (null: a folder of its own), fed the story.
    internal static string Run(string story, string data, params string[] options)
    {
        // With null the run gets a throwaway folder; a folder passed in is left for the caller, so
        // a later run can resume from it.
        string folder = data ?? Directory.CreateTempSubdirectory("cyrolin-test-").FullName;
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // Start.dll is taken from the test's own output folder and run through dotnet, with --data
        // ahead of any extra options.
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Start.dll"));
        start.ArgumentList.Add("--data");
        start.ArgumentList.Add(folder);
        foreach (string option in options) start.ArgumentList.Add(option);
        using Process process = Process.Start(start);
        // Both pipes are read from the outset, before the story is written, so a program that
        // prints a lot cannot stall on a full pipe while the test still writes or waits.
        Task<string> output = process.StandardOutput.ReadToEndAsync();
        Task<string> errors = process.StandardError.ReadToEndAsync();
        // Closing standard input after the whole story marks its end; each story also ends with
        // quit.
        process.StandardInput.Write(story);
        process.StandardInput.Close();
        // A hung run and its whole process tree are killed after three minutes; any section it
        // never reached then fails in Part with "the story did not reach".
        if (!process.WaitForExit(180_000)) process.Kill(true);
        if (data == null) Directory.Delete(folder, true);
        // Standard error follows all of standard output, so its text falls into the run's last
        // section, "end", rather than next to the step that caused it.
        return output.Result + errors.Result;
    }

    // What the program printed from the story line "# from" to the next comment line.
    static string Part(string from) => Part(s_Transcript.Value, from);

    /// <summary>
    /// The transcript is a parameter so StartInputTests can cut its own transcript the same way.
    /// </summary>
    internal static string Part(string transcript, string from)
    {
        // The program's output holds each story line after "> ", and the marker is matched with
        // its newline, so a name cannot match a longer one that begins with it.
        int start = transcript.IndexOf("> # " + from + "\n", StringComparison.Ordinal);
        Assert.True(start >= 0, "the story did not reach " + from);
        // Searching from start + 4 skips this marker's own "> # "; the section runs to the next
        // comment line, or to the end of the transcript when none follows.
        int end = transcript.IndexOf("> # ", start + 4, StringComparison.Ordinal);
        return end < 0 ? transcript.Substring(start) : transcript.Substring(start, end - start);
    }

    [Fact]
    public void Front_door_shows_the_terms_then_the_sign_in()
    {
        string part = Part("front door");
        Assert.Contains("Toggle #terms-agree", part);
        // Continue is disabled here because the story clicks agree only after this show.
        Assert.Contains("Button #terms-continue \"Continue\" (disabled)", part);
        // The trailing newline pins the button's whole line, so "(disabled)" or any other text
        // after it would fail.
        Assert.Contains("Button #guest-login \"Play as guest\"\n", part);
        // The agreement is kept: the next start asks no more.
        Assert.DoesNotContain("#terms-agree", Part("resume"));
    }

    [Fact]
    public void The_world_list_comes_from_the_content_server()
    {
        // The world's name already shows after the hero is chosen; its first server, "Cyrolin 1",
        // shows in the world section.
        Assert.Contains("Label \"Cyrolin\"", Part("choose hero"));
        string servers = Part("world");
        Assert.Contains("Label \"Cyrolin 1\"", servers);
        Assert.Contains("Button #server-0 \"Play\"", servers);
    }

    [Fact]
    public void The_news_feed_is_shown_at_the_front_door()
    {
        string part = Part("front door");
        Assert.Contains("Label #news-body \"Cyrolin Online News\\n", part);
        Assert.Contains("Label \"Welcome to Cyrolin Online. Choose a hero, pick a server and play.\"", part);
    }

    [Fact]
    public void Play_as_guest_reaches_the_hero_list()
    {
        string part = Part("guest");
        // The text after "guest " is not checked.
        Assert.Contains("[account server] guest ", part);
        Assert.Contains("VisualElement #character-select", part);
    }

    [Fact]
    public void Sign_in_with_Google_reaches_the_hero_list()
    {
        string part = Part("google");
        Assert.Contains("[account server] player@example.com signed in", part);
        Assert.Contains("VisualElement #character-select", part);
    }

    [Fact]
    public void Register_makes_the_account_and_signs_it_in()
    {
        // The account is new, so it has 0 heroes; the resume later reports 1, Brenna.
        Assert.Contains("[account server] hero@example.com signed in (0 heroes)", Part("register"));
    }

    [Fact]
    public void Sign_in_with_email_reaches_the_hero_list_and_a_wrong_password_is_refused()
    {
        // No sign-in line may appear in this section, only the status hint.
        string wrong = Part("wrong password");
        Assert.DoesNotContain("signed in", wrong);
        Assert.Contains("Label #entry-status \"First time on the new login? Tap Forgot password.\"", wrong);
        string right = Part("email");
        Assert.Contains("[account server] hero@example.com signed in", right);
        Assert.Contains("VisualElement #character-select", right);
    }

    [Fact]
    public void Forgot_password_opens_the_reset_page_and_a_username_the_returning_player_page()
    {
        string part = Part("forgot");
        // The first URL comes from the forgot click, the second from signing in with "olduser", a
        // name rather than an email address.
        Assert.Matches(@"OpenURL: https://127\.0\.0\.1:\d+/auth/reset\.php\?lang=en\n", part);
        Assert.Matches(@"OpenURL: https://127\.0\.0\.1:\d+/email\?lang=en\n", part);
    }

    [Fact]
    public void Log_out_of_the_hero_list_opens_the_email_sign_in()
    {
        string part = Part("log out");
        // Log out lands on the email sign-in with the address already filled in.
        Assert.Contains("TextField #email = \"hero@example.com\"", part);
        Assert.Contains("Button #login \"Sign in\"", part);
        Assert.DoesNotContain("#character-select", part);
    }

    [Fact]
    public void Resume_saved_session_signs_in_without_a_password()
    {
        string part = Part("resume");
        Assert.Contains("Button #continue-saved \"Continue as hero@example.com\"", part);
        Assert.Contains("[account server] hero@example.com signed in (1 heroes)", part);
        Assert.Contains("Label #character-slot-name-0 \"Brenna\"", part);
    }

    [Fact]
    public void A_new_hero_is_created()
    {
        Assert.Contains("[account server] hero created: Brenna (Warrior", Part("hero"));
    }

    [Fact]
    public void Choosing_a_hero_opens_the_world_list()
    {
        string part = Part("choose hero");
        Assert.Contains("[account server] hero chosen: Brenna", part);
        Assert.Contains("ScrollView #world-list", part);
    }

    [Fact]
    public void Unlocking_a_hero_slot_without_the_gems_is_refused()
    {
        string part = Part("unlock slot");
        // The new account has no gems to spend, so the confirmed unlock is refused.
        Assert.Contains("Label #popup-message \"Unlock a hero slot for 456 gems from Brenna?\"", part);
        Assert.Contains("Label #character-refusal \"Not enough gems.\"", part);
    }

    [Fact]
    public void Account_deletion_is_set_in_the_game_and_cancelled_at_the_next_sign_in()
    {
        string delete = Part("delete account");
        // The date is matched only by its shape, since it depends on the day of the run.
        Assert.Matches(@"\[account server\] hero@example\.com: deletion set for \d{4}-\d\d-\d\d\n", delete);
        Assert.Contains("Label #account-delete-text \"Your account is set for deletion on ", delete);
        Assert.Contains("Label #popup-message \"Your account and heroes are deleted on ", Part("resume"));
        Assert.Contains("[account server] hero@example.com: deletion cancelled", Part("keep account"));
    }

    [Fact]
    public void The_client_enters_the_world()
    {
        string part = Part("world");
        Assert.Contains("[game server] CmdsignIn: Brenna", part);
        // The server id has an underscore where the list label shows "Cyrolin 1" with a space.
        Assert.Contains("TargetLoadFinish CALLED server='Cyrolin_1'", part);
        Assert.Contains("map loaded scene='39_starting_zone'", part);
        Assert.Contains("[game server] PlayerGeneral.CmdSceneLoad(true)", part);
        Assert.Contains("VisualElement #hud-root", part);
    }

    [Fact]
    public void An_older_build_is_told_to_update()
    {
        string part = Part("update");
        Assert.Contains("Label #update-title \"Update required\"", part);
        Assert.Contains("OpenURL: https://gamesite.example/dl/windows/", part);
        // The update page stands in place of the sign-in, so no guest button shows.
        Assert.DoesNotContain("#guest-login", part);
    }

    [Fact]
    public void A_recommended_update_can_be_put_off()
    {
        Assert.Contains("Button #update-later \"Later\"", Part("soft update"));
        string part = Part("later");
        Assert.Contains("Button #guest-login \"Play as guest\"\n", part);
        // After Later the update page is gone and the usual sign-in shows.
        Assert.DoesNotContain("#entry-update", part);
    }

    [Fact]
    public void Closed_login_shows_the_maintenance_message()
    {
        string part = Part("maintenance");
        Assert.Contains("Label #entry-maintenance-message \"Server update. Back in about 10 minutes.\"", part);
        Assert.Contains("Button #entry-maintenance-retry \"Retry\"", part);
        Assert.DoesNotContain("#guest-login", part);
    }

    [Fact]
    public void Contact_support_opens_the_support_page()
    {
        string part = Part("contact support");
        // The URL is matched whole, language and "r=access" included, and the popup asks for it to
        // be opened in a browser.
        Assert.Matches(@"OpenURL: https://127\.0\.0\.1:\d+/support/\?lang=en&r=access\n", part);
        Assert.Contains("Label #popup-message \"Open this page in your browser:\"", part);
    }

    [Fact]
    public void The_menu_ui_size_steps_up_and_is_kept()
    {
        // One plus click steps the size from 0.85x to 0.90x, and the resume on the same folder
        // shows 0.90x again, so the value was saved.
        Assert.Contains("Label #entry-ui-size-value \"0.85x\"", Part("front door"));
        Assert.Contains("Label #entry-ui-size-value \"0.90x\"", Part("ui size"));
        Assert.Contains("Label #entry-ui-size-value \"0.90x\"", Part("resume"));
    }

    [Fact]
    public void Funnel_steps_reach_the_account_server()
    {
        // The newline makes 0 the whole hero count.
        Assert.Contains("[account server] step heroes 0\n", Part("email"));
        string part = Part("world");
        Assert.Contains("[account server] step world 2 picked", part);
        Assert.Contains("[account server] step connect tcp", part);
        Assert.Contains("[account server] step result in_world", part);
    }

    [Fact]
    public void A_chat_line_reaches_the_relay()
    {
        // The line typed in the world reaches the relay on #global under the hero's name.
        Assert.Contains("[chat relay] #global <Brenna> Hello from Brenna", Part("chat"));
    }
}
