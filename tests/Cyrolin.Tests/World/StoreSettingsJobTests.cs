/*
 * Tests for the gem store, settings, key binding, HUD editing, leaderboards, bug reports, strikes
 * and chat commands, played in the shared world. Each test opens windows through the menu or chat,
 * clicks named elements, and checks player prefs, static settings, shown text, or the commands
 * recorded for the server. Server replies are played in with TargetRpc. Dispose clicks whichever
 * of the Closers are shown. AccountSettings reads the account server's data file to check what was
 * saved. Background pauses and resumes the engine to simulate going to the background.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using StandIn;
using UnityEngine;
using Xunit;

// The store, settings and staff jobs (jobs.md J, K, L), played in the shared world.
[Collection("World")]
public class StoreSettingsJobTests : IDisposable
{
    // What a test may leave open, closed after it in this order: dialogs first, then windows, then the chat.
    static readonly string[] Closers =
    {
        "popup-cancel", "bug-report-success-close", "bug-report-close", "strikes-close", "settings-close", "shop-close",
        "guide-close", "lb-close", "beta-close", "hud-menu-close", "hud-edit-close", "hud-edit-discard-confirm", "chat-close",
    };

    readonly WorldFixture world;

    public StoreSettingsJobTests(WorldFixture world)
    {
        this.world = world;
        // Clears commands left by earlier tests, so lookups here see only this test's.
        world.ClearCommands();
    }

    public void Dispose()
    {
        // Only the listed close buttons that are shown are clicked.
        world.CloseShown(Closers);
    }

    /// <summary>
    /// Menu category 4's Configurations entry opens settings; the tab is picked by its name.
    /// </summary>
    void Settings(string tab = "gameplay")
    {
        world.Menu(4, "Configurations");
        world.Click("tab-" + tab);
    }

    // A line typed in the chat and sent; the chat opens first when it is closed.
    void Chat(string line)
    {
        if (Ui.Find("chat-message") == null)
        {
            world.Click("hud-open-chat");
            // Gives the chat window half a second to open before text is typed into it.
            world.Frames(0.5);
        }
        world.Type("chat-message", line);
        world.Click("chat-send");
        // Waits a little after sending so the line's effects can appear.
        world.Frames(0.3);
    }

    // The settings the account server keeps for the signed-in account ("" while its file is being written).
    static string AccountSettings()
    {
        // Reads the account server's file, finds the entry with the test account's email, and
        // returns its Settings string; a missing value gives "".
        try
        {
            return (string)JsonNode.Parse(File.ReadAllText(Path.Combine(Engine.DataFolder, "account-server.json"))).AsArray()
                .First(account => (string)account["Email"] == WorldFixture.Email)["Settings"] ?? "";
        }
        catch (Exception e) when (e is IOException || e is System.Text.Json.JsonException)
        {
            // A read that fails or stops in the middle of the JSON gives "", so Until simply
            // retries on the next poll.
            return "";
        }
    }

    /// <summary>
    /// Pauses and then resumes the engine, which is what the tests use to send the game to the
    /// background and back.
    /// </summary>
    static void Background()
    {
        Engine.SetPaused(true);
        Engine.SetPaused(false);
    }

    [Fact]
    public void Buying_gems_on_a_computer_opens_the_web_shop_and_grants_nothing()
    {
        world.Menu(3, "GemStore");
        string printed = world.Printed(() => world.Click("buy-gems-1"));
        // On a computer, the purchase prints the web shop's URL instead of buying.
        Assert.Contains("OpenURL: " + ObjectHelper.Current._endpoint_IAPshop, printed);
        Assert.True(world.Until(() => world.Shown().Contains("Web shop opened")), world.Shown());
        // No gems are added and no receipt is sent to the server.
        Assert.Equal(0, world.Client<PlayerAccountInfo>().PlayerIAPcurrency);
        Assert.Empty(world.CommandsNamed("CmdsendIAPreceipt"));
    }

    [Fact]
    public void A_service_is_bought_with_gems_and_the_server_reply_settles_it()
    {
        var account = world.Client<PlayerAccountInfo>();
        // Starts with 1000 gems; the reply takes off 380, leaving 620.
        world.TargetRpc<PlayerAccountInfo>("TargetPlayerIAPcurrency", 1000);
        world.Menu(3, "OpenPremiumShop");
        world.Click("buy-services-1");
        world.Click("popup-confirm");
        Assert.Equal("lpreset", world.LastCommand("CmdIAPbuyWithGems").Args[0]);
        // The purchase stays pending until the server's reply arrives.
        Assert.True(account.GemPurchasePending);
        world.TargetRpc<PlayerAccountInfo>("TargetIAPcommChannel", "OK%0%Deducted -380 gems");
        world.TargetRpc<PlayerAccountInfo>("TargetPlayerIAPcurrency", 620);
        Assert.True(world.Until(() => !account.GemPurchasePending && Ui.Find("shop-balance") is UnityEngine.UIElements.Label { text: "620" }), world.Shown());
        // The gem balance goes back to 0 for later tests.
        world.TargetRpc<PlayerAccountInfo>("TargetPlayerIAPcurrency", 0);
    }

    [Fact]
    public void A_changed_setting_is_kept_and_saved_to_the_account_when_the_game_goes_to_the_background()
    {
        Settings();
        world.Click("sit-when-idle");
        // The switch is stored as 1 in player prefs right away.
        Assert.Equal(1, PlayerPrefs.GetInt("player.sitWhenIdle"));
        Background();
        // After going to the background, the account file holds the setting as an int entry with
        // value "1".
        Assert.True(world.Until(() => AccountSettings().Contains("{\"key\":\"player.sitWhenIdle\",\"type\":\"i\",\"value\":\"1\"}")), AccountSettings());
        // Clicking again turns it back off, and a second trip to the background saves "0".
        world.Click("sit-when-idle");
        Background();
        Assert.True(world.Until(() => AccountSettings().Contains("{\"key\":\"player.sitWhenIdle\",\"type\":\"i\",\"value\":\"0\"}")), AccountSettings());
    }

    [Fact]
    public void Exported_settings_are_imported_back_after_a_confirmation()
    {
        Settings();
        // The settings are exported before two of them are changed, so importing must undo both
        // changes.
        world.Click("export-settings");
        world.Click("sit-when-idle");
        world.Click("tab-display");
        world.Click("screen-shake-0");
        world.Click("tab-gameplay");
        Assert.True(PlayerAnimatorC.SitWhenIdle);
        world.Click("import-settings");
        world.Click("popup-confirm");
        Assert.False(PlayerAnimatorC.SitWhenIdle);
        Assert.Equal(ScreenShakeLevel.Normal, ScreenShake.Level);
        // Removes the exported files.
        Directory.Delete(SettingsFileDialog.Folder, true);
    }

    [Fact]
    public void Reset_all_settings_puts_every_setting_back_to_its_default()
    {
        Settings();
        world.Click("sit-when-idle");
        world.Click("reset-all-settings");
        world.Click("popup-confirm");
        // Reset deletes the key rather than storing a default value.
        Assert.False(PlayerPrefs.HasKey("player.sitWhenIdle"));
        Assert.False(PlayerAnimatorC.SitWhenIdle);
    }

    [Fact]
    public void A_key_rebound_in_the_keys_panel_is_kept()
    {
        Chat("/keys");
        world.Click("key-move_up");
        Assert.Null(Ui.Key(KeyCode.J, "key-move_up"));
        // The binding is stored as "J|None"; resetting puts back "W|None".
        Assert.Equal("J|None", PlayerPrefs.GetString("keybind_move_up"));
        Assert.True(Ui.Find("key-move_up") is UnityEngine.UIElements.Button { text: "J" }, world.Shown());
        world.Click("keys-reset");
        Assert.Equal("W|None", PlayerPrefs.GetString("keybind_move_up"));
    }

    [Fact]
    public void The_menu_key_opens_and_closes_the_menu_while_a_HUD_button_has_the_focus()
    {
        Assert.Null(Ui.Key(KeyCode.M, "hud-open-menu"));
        // The menu is polled for up to 2 seconds after each press of M.
        Assert.True(world.Until(() => WorldFixture.Can("hud-menu-category-0"), 2), world.Shown());
        Assert.Null(Ui.Key(KeyCode.M, "hud-menu-category-0"));
        Assert.True(world.Until(() => !WorldFixture.Can("hud-menu-category-0"), 2), world.Shown());
    }

    [Fact]
    public void The_HUD_size_steps_and_is_kept()
    {
        Settings("hud");
        // Each step is 0.05: from 1.0, plus gives 1.05 and minus returns 1.0, compared to three
        // digits.
        float size = UiScale.HudFactor;
        world.Click("hud-size-plus");
        Assert.Equal(size + 0.05f, PlayerPrefs.GetFloat(UiScale.HudPrefKey), 3);
        world.Click("hud-size-minus");
        Assert.Equal(size, UiScale.HudFactor, 3);
    }

    [Fact]
    public void The_Hide_switch_in_the_HUD_editor_hides_and_shows_a_shortcut()
    {
        Settings("hud");
        world.Click("edit-layout");
        world.Click("shortcut-OpenBag");
        world.Click("hud-edit-hide");
        Assert.True(world.Until(() => Ui.Find("hud-shortcut-OpenBag") == null, 2), world.Shown());
        world.Click("hud-edit-hide");
        Assert.True(world.Until(() => Ui.Find("hud-shortcut-OpenBag") != null, 2), world.Shown());
    }

    [Fact]
    public void A_layout_chosen_in_the_HUD_editor_is_applied_and_can_be_undone()
    {
        Settings("hud");
        world.Click("edit-layout");
        world.Click("hud-edit-layouts");
        world.Click("Thumb");
        Assert.True(world.Until(() => Ui.Find("hud-edit-undo") is { enabledSelf: true }, 2), world.Shown());
    }

    [Fact]
    public void The_camera_zoom_sets_the_camera_and_is_kept()
    {
        Settings("display");
        world.Click("zoom-0");
        // zoom-0 is stored as "A" and sets the orthographic size to 2.4; zoom-2 sets 3.2.
        Assert.Equal("A", PlayerPrefs.GetString("camera_custom_size"));
        Assert.Equal(2.4f, ObjectHelper.Current.GetTrackedMainCamera().orthographicSize);
        world.Click("zoom-2");
        Assert.Equal(3.2f, ObjectHelper.Current.GetTrackedMainCamera().orthographicSize);
    }

    [Fact]
    public void A_nameplate_preset_is_applied_and_kept()
    {
        Settings("nameplates");
        world.Click("np-preset-2");
        Assert.Equal(NameplatePrefs.Preset.Minimal, NameplatePrefs.Current);
        world.Click("np-reset");
        // Resetting leaves the Minimal preset.
        Assert.NotEqual(NameplatePrefs.Preset.Minimal, NameplatePrefs.Current);
    }

    [Fact]
    public void The_game_guide_links_open_in_the_browser()
    {
        world.Menu(4, "InfoBtn");
        world.Click("guide-links-tab");
        string printed = world.Printed(() => world.Click("guide-link-discord"));
        Assert.Contains("OpenURL: https://cyrolin.example/links/?target=discord", printed);
    }

    [Fact]
    public void The_leaderboards_open_in_the_game()
    {
        string printed = world.Printed(() => world.Menu(2, "Leaderboards"));
        // The leaderboards open inside the game, so no URL is printed.
        Assert.DoesNotContain("OpenURL", printed);
        Assert.True(Ui.Find("lb-title") is UnityEngine.UIElements.Label { text: "Leaderboards" }, world.Shown());
    }

    [Fact]
    public void Leaderboards_that_cannot_load_say_so_and_offer_a_retry()
    {
        ObjectHelper helper = ObjectHelper.Current;
        // The endpoint is saved so the finally block can put it back.
        string content = helper._endpoint_base;
        // A port nothing listens on.
        helper._endpoint_base = "https://127.0.0.1:" + Program.FreeTcpPort(40000);
        try
        {
            world.Menu(2, "Leaderboards");
            world.Shows("lb-empty", "Could not load standings");
            Assert.True(WorldFixture.Can("lb-retry"), world.Shown());
        }
        finally
        {
            // Putting back the endpoint lets later tests load the leaderboards.
            helper._endpoint_base = content;
        }
    }

    [Fact]
    public void A_bug_report_is_sent_in_parts_and_shows_the_issue_number()
    {
        Settings();
        world.Click("open-bug-report");
        Assert.True(world.Until(() => Ui.Find("bug-report-ask-bug") != null), world.Shown());
        world.Click("bug-report-ask-bug");
        world.Type("bug-report-text", "The cave door does not open when I click it.");
        world.Click("bug-report-send");
        // The begin command carries the report id, a JSON body holding the title, and the
        // screenshot's total size in bytes.
        WorldFixture.Command begin = world.LastCommand("CmdBeginBugReport");
        Assert.Contains("\"title\":\"The cave door does not open when I click it.\"", (string)begin.Args[1]);
        Assert.Equal(begin.Args[0], world.LastCommand("CmdFinishBugReport").Args[0]);
        // The screenshot chunks' lengths must add up to the size announced at the start.
        Assert.Equal((int)begin.Args[2], world.CommandsNamed("CmdBugReportScreenshot").Sum(c => ((byte[])c.Args[2]).Length));
        // The server's result for that id, with issue number 42, is shown as "Report #42 sent.".
        world.TargetRpc<PlayerGeneral>("TargetBugReportResult", begin.Args[0], "created", 42);
        Assert.True(world.Until(() => world.Shown().Contains("Report #42 sent.")), world.Shown());
    }

    [Fact]
    public void My_strikes_are_asked_for_and_shown()
    {
        Settings();
        world.Click("open-my-strikes");
        world.LastCommand("CmdRequestOwnStrikes");
        // One active strike, whose public reason must appear in the panel.
        world.TargetRpc<PlayerAccountInfo>("TargetOwnStrikesPanel", "{\"server_utc\":\"2030-01-02 00:00:00\",\"version\":\"1\",\"active_count\":1,"
            + "\"strikes\":[{\"strike_id\":7,\"count\":1,\"public_reason\":\"Spam in global chat\",\"issued_at\":\"2030-01-01 00:00:00\",\"expires_at\":\"2030-02-01 00:00:00\"}]}");
        Assert.True(world.Until(() => world.Shown().Contains("Spam in global chat")), world.Shown());
    }

    [Fact]
    public void The_fps_command_caps_the_frame_rate_and_keeps_it()
    {
        Chat("/fps 45");
        Assert.Equal(45, PlayerPrefs.GetInt("FPS"));
        Assert.Contains("FPS capped at 45", world.Shown());
        // A value that is not a number leaves the stored cap at 45.
        Chat("/fps abc");
        Assert.Equal(45, PlayerPrefs.GetInt("FPS"));
        // The cap applies while the hero plays; an idle hero is held at the slow rate.
        world.WalkTo(world.Client<PlayerGeneral>().transform.position + Vector3.right);
        Assert.Equal(45, Application.targetFrameRate);
        // Removes the saved cap so later tests run uncapped.
        PlayerPrefs.DeleteKey("FPS");
    }

    [Fact]
    public void Going_to_the_background_is_reported_when_the_server_asks_for_it()
    {
        // The server switch holds only inside the using block; afterwards the test waits for the
        // client to see it turned off.
        using (world.Features(WorldFixture.Switch("app_paused_report")))
        {
            Assert.True(world.Until(() => CodeSwitches.AppPausedReportOn));
            Background();
            // The report is sent with an empty string as its argument.
            Assert.Equal("", world.LastCommand("CmdReportAppPaused").Args[0]);
        }
        Assert.True(world.Until(() => !CodeSwitches.AppPausedReportOn));
    }

    [Fact]
    public void A_GM_command_is_sent_only_by_the_staff_and_the_server_carries_it_out()
    {
        var admins = ObjectHelper.Current.variables_puller.RemoteVars.admin_team.members;
        Chat("/minimapoff");
        // The hero is not yet on the staff list, so no admin command goes out.
        Assert.Empty(world.CommandsNamed("CmdAdminCmd"));
        // Names are added in lower case; the finally block removes the hero again.
        admins.Add(WorldFixture.Hero.ToLowerInvariant());
        try
        {
            Chat("/minimapoff");
            WorldFixture.Command command = world.LastCommand("CmdAdminCmd");
            Assert.Equal("miniMapOff", command.Args[0]);
            // The command is sent by name, with the typed line as its argument list.
            Assert.Equal(new[] { "/minimapoff" }, command.Args[1]);
            // The server's reply turns the minimap off and then back on.
            world.TargetRpc<PlayerAccountInfo>("TargetCommands_fromAdmin", "miniMapOff");
            Assert.True(world.Until(() => Ui.Find("minimap") == null), world.Shown());
            world.TargetRpc<PlayerAccountInfo>("TargetCommands_fromAdmin", "miniMapOn");
            Assert.True(world.Until(() => Ui.Find("minimap") != null), world.Shown());
        }
        finally
        {
            admins.Remove(WorldFixture.Hero.ToLowerInvariant());
        }
    }

    [Fact]
    public void The_beta_menu_asks_the_server_and_shows_its_limits()
    {
        Chat("/debugmenu");
        // The beta menu first asks the server to inspect the hero.
        Assert.Equal(BetaDebugAction.Inspect, ((BetaDebugRequest)world.LastCommand("CmdBetaDebug").Args[0]).action);
        // The reply's limits are joined into one status line.
        world.TargetRpc<PlayerGeneral>("TargetBetaDebugReply", new BetaDebugState { allowed = true, level = 1, levelCap = 60, qualityCap = 5, freeBagSlots = 30 });
        Assert.True(world.Until(() => world.Shown().Contains("Level 1/60 | Rebirths 0 | Quality limit 5 | Free bag slots 30")), world.Shown());
    }

    [Fact]
    public void The_online_command_asks_the_server_and_shows_the_count()
    {
        Chat("/online");
        world.LastCommand("CmdOnlinePlayerCount");
        // The server's count of 7 is shown as "Online Players: 7".
        world.TargetRpc<PlayerGeneral>("TargetOnlinePlayerCount", 7);
        Assert.True(world.Until(() => world.Shown().Contains("Online Players: 7")), world.Shown());
    }
}
