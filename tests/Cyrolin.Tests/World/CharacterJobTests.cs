/*
 * Exercises character and progression windows in the shared world: nickname, class, stat points,
 * rebirth, difficulty, skills, inspect, titles, professions, achievements, daily rewards and mood,
 * statistics, UI size, skins and the new-hero marker. Some tests feed the client through
 * TargetRpcs, and others write server fields directly and let sync carry them. Press reaches
 * buttons that have no name, Localized builds expected texts, and SkillBuild produces the build
 * JSON the skills window reads. Values changed on the server are reset at the end, in finally
 * where a test uses try.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Assets.SimpleLocalization;
using StandIn;
using UnityEngine;
using UnityEngine.UIElements;
using static WorldFixture;

// Character and progression (jobs.md §2 C). Each test opens its window from the HUD menu (or types the chat
// command), does the job, checks the Command the game server got, answers as the server would and checks what
// the window shows; it closes what it opened and puts back any server value it changed.
[Collection("World")]
public class CharacterJobTests
{
    readonly WorldFixture world;

    /// <summary>
    /// xUnit makes a new instance for each test, so LastCommand only sees Commands sent during the
    /// current test.
    /// </summary>
    public CharacterJobTests(WorldFixture world)
    {
        this.world = world;
        world.ClearCommands();
    }

    // A button the window builds without a name, found under the named element by its class and caption.
    void Press(string under, string className, string caption = null)
    {
        // Collects the buttons of the given class under the named element and takes the first one
        // whose text contains the caption or whose child Label matches it exactly; First throws
        // when none matches, which fails the test.
        Button button = Ui.Find(under).Query<Button>(className: className).ToList()
            .First(b => caption == null || b.text.Contains(caption) || b.Q<Label>()?.text == caption);
        // world.Click works by element name, so the button is given one first; the class in the
        // name keeps it apart from other pressed buttons.
        button.name = "pressed-" + className;
        world.Click(button.name);
    }

    // A text key in the player's language (the key itself when the sheet has none).
    static string Localized(string key)
    {
        try
        {
            // A missing key surfaces here as KeyNotFoundException, which is caught so the test
            // still has an expected text.
            return LocalizationManager.Localize(key);
        }
        catch (KeyNotFoundException)
        {
            return key;
        }
    }

    [Fact]
    public void A_new_nickname_is_asked_for_after_confirming_and_a_taken_name_is_reported()
    {
        world.Menu(4, "AccountNickname");
        // One nick change is available, which the window shows as the credit count.
        world.TargetRpc<PlayerAccountInfo>("TargetNickChangesAvail", 1);
        world.Shows("nickname-credits", "1");
        world.Click("nickname-agree");
        world.Type("nickname-input", "Rowan");
        world.Click("nickname-save");
        // The name reaches the server only after the confirmation popup is accepted, not on Save.
        world.Click("popup-confirm");
        Assert.Equal("Rowan", world.LastCommand("CmdSetNewNick").Args[0]);
        // The server's taken-name error is shown as the localized rejection text rather than the
        // raw message.
        world.TargetRpc<PlayerAccountInfo>("TargetNewNickError", "Nick already exists");
        world.Shows("nickname-status", Localized("ui.nickname.rejected"));
        // Puts the available change count back to 0.
        world.TargetRpc<PlayerAccountInfo>("TargetNickChangesAvail", 0);
        world.Click("nickname-close");
        world.Click("hud-menu-close");
    }

    [Fact]
    public void A_class_change_paid_with_gold_asks_the_server_and_the_new_class_shows()
    {
        world.Menu(1, "ClassChange");
        world.Click("classes-select-1");
        world.Click("classes-review");
        world.Click("classes-pay-gold");
        // Picking the second class card sends "Mage"; after the server field changes, the window
        // shows that class as "Wizard".
        Assert.Equal("Mage", world.LastCommand("CmdPlayerCurrentSelectedClass").Args[0]);
        world.Server<PlayerStats>().PlayerSelectedClass = "Mage";
        world.Shows("classes-current", "Wizard");
        // Restores the class and waits for the window to follow it back.
        world.Server<PlayerStats>().PlayerSelectedClass = "Warrior";
        world.Shows("classes-current", "Warrior");
        world.Click("classes-close");
    }

    [Fact]
    public void Spent_points_are_saved_together_and_the_sheet_the_server_sends_back_shows_them()
    {
        world.Menu(1, "MyStats");
        // Starts from nothing spent and 5 free points; two spent points later leave 3.
        world.TargetRpc<PlayerStats>("TargetStatPoints", new int[8], 5, new int[8], 0);
        world.Click("ps-tab-points");
        world.Click("ps-point-card-dex-name");
        world.Click("ps-spend-plus1");
        world.Click("ps-spend-plus1");
        world.Click("ps-points-save-btn");
        WorldFixture.Command save = world.LastCommand("CmdSaveCustomStats");
        // The saved array has nine entries although the sheet sent eight; dex sits at index 1 and
        // carries the two points, and the second argument is all zeros.
        Assert.Equal(new[] { 0, 2, 0, 0, 0, 0, 0, 0, 0 }, save.Args[0]);
        Assert.Equal(new int[9], save.Args[1]);
        world.TargetRpc<PlayerStats>("TargetStatSpendResult", new StatSpendResultDto { protocol = 1, accepted = true, freeLevelPoints = 3 });
        // The server's new sheet has 2 in dex and 5 − 2 = 3 free points, which the card and the
        // budget then show.
        world.TargetRpc<PlayerStats>("TargetStatPoints", new[] { 0, 2, 0, 0, 0, 0, 0, 0 }, 3, new int[8], 0);
        world.Shows("ps-point-card-dex-caption", "2");
        world.Shows("ps-points-budget", "3");
        world.Click("ps-close-btn");
    }

    [Fact]
    public void A_hero_at_the_level_cap_with_the_gold_confirms_a_rebirth()
    {
        // The level is set on the server and the gold is sent by RPC, so both rebirth conditions
        // hold before the window opens.
        world.Server<PlayerStats>().PlayerLevel = 150;
        world.TargetRpc<PlayerInventory>("TargetSetGoldInPlayer", 250000L, false);
        try
        {
            world.Menu(1, "MyStats");
            world.Click("character-tab-rebirth");
            world.Click("ps-rebirth-action");
            world.Click("ps-rebirth-submit");
            Assert.Equal(0, world.LastCommand("CmdRebirthNow").Args[0]);
            // The window reads the rebirth count from the synced server field and shows it as "R
            // 1".
            world.Server<PlayerStats>().Total_rebirths = 1;
            world.Shows("ps-header-rebirth-value", "R 1");
            world.Click("ps-close-btn");
        }
        finally
        {
            // Resets rebirths, level and gold even when an assert above has failed.
            world.Server<PlayerStats>().Total_rebirths = 0;
            world.Server<PlayerStats>().PlayerLevel = 1;
            world.TargetRpc<PlayerInventory>("TargetSetGoldInPlayer", 0L, false);
        }
    }

    [Fact]
    public void After_a_rebirth_the_difficulty_command_opens_the_tiers_and_a_higher_tier_is_requested()
    {
        // A rebirth is recorded first, because the tiers are meant to open only after one.
        world.Server<PlayerStats>().Total_rebirths = 1;
        try
        {
            // The first argument is the step the window shows as accepted, 0 here and 1 after the
            // request.
            world.TargetRpc<PlayerStats>("TargetDifficultyState", 0, 3, 0, 0, 7);
            world.Chat("/difficulty");
            world.Click("difficulty-next-button");
            world.Click("difficulty-confirm-button");
            // One press of Next moves to step 1; the second argument equals the last value of the
            // state the server sent.
            Assert.Equal(new object[] { 1, 7 }, world.LastCommand("CmdSetDifficulty").Args);
            world.TargetRpc<PlayerStats>("TargetDifficultyState", 1, 3, 0, 0, 7);
            world.Shows("difficulty-accepted-step", "1");
            world.Click("ps-close-btn");
        }
        finally
        {
            // Sends the starting state back and clears the rebirth for later tests.
            world.TargetRpc<PlayerStats>("TargetDifficultyState", 0, 3, 0, 0, 7);
            world.Server<PlayerStats>().Total_rebirths = 0;
        }
    }

    [Fact]
    public void A_skill_is_equipped_in_a_slot_of_the_build_the_server_sent()
    {
        world.Menu(1, "Skills");
        // Opening the window asks the server for the build, and the reply below fills it.
        world.LastCommand("CmdRequestSkillBuild");
        world.TargetRpc<PlayerSkills>("TargetSkillBuildState", SkillBuild(1, 0));
        world.Click("skills-unlock-skill-61001");
        world.Click("skills-equip-slot-0");
        // The Command carries slot 0, skill 61001 and 1, the same number as the revision of the
        // build last sent.
        Assert.Equal(new object[] { 0, 61001, 1 }, world.LastCommand("CmdChangeSkill").Args);
        world.TargetRpc<PlayerSkills>("TargetSkillBuildState", SkillBuild(2, 61001));
        // One of the six slots is filled.
        world.Shows("skills-summary", "Skills 1/6");
        // Sends an empty build with a newer revision so later tests start with free slots.
        world.TargetRpc<PlayerSkills>("TargetSkillBuildState", SkillBuild(3, 0));
        world.Click("skills-close");
    }

    [Fact]
    public void A_windows_help_topic_is_closed_with_its_close_button()
    {
        world.Menu(1, "Skills");
        world.Click(PanelWindowSizing.HELP_BUTTON);
        // The help popup is waited for, but the close below is checked at once with no wait.
        Assert.True(world.Until(() => ObjectHelper.Current.tutorialPopup.IsVisible(), 2));
        world.Click("close-button");
        Assert.False(ObjectHelper.Current.tutorialPopup.IsVisible());
        world.Click("skills-close");
    }

    // The build state the server sends a level 1 warrior: that revision, the first slot holding that skill.
    static string SkillBuild(int revision, int firstSkill) =>
        "{\"revision\":" + revision + ",\"playerClass\":4,\"level\":1,\"rebirth\":0,\"available\":true,\"build\":{\"SkillIds\":[" +
        firstSkill + ",0,0,0,0,0],\"Modifiers\":[{\"ModifierId\":0,\"SkillId\":0},{\"ModifierId\":0,\"SkillId\":0}," +
        "{\"ModifierId\":0,\"SkillId\":0}]},\"pending\":false,\"result\":\"saved\",\"validation\":0}";

    [Fact]
    public void Inspecting_a_player_from_chat_asks_the_server_and_shows_the_snapshot_it_sends()
    {
        // The name typed after the chat command goes to the server as the Command's only checked
        // argument.
        world.Chat("/inspect Rowan");
        Assert.Equal("Rowan", world.LastCommand("CmdInspectPlayer").Args[0]);
        // The snapshot carries only a header, which is enough for the name to show.
        var snapshot = new ArmorySnapshotData { header = new ArmorySnapshotHeader { playerName = "Rowan", playerClass = 2, playerLevel = 12 } };
        world.TargetRpc<PlayerGeneral>("TargetSnapshotData", Bytes(snapshot));
        world.Shows("playerName", "Rowan");
        world.Click("close");
    }

    [Fact]
    public void An_owned_title_is_put_on_and_the_equipped_title_shows()
    {
        // Title 2 is owned before the window opens, so it gets an Equip button.
        world.TargetRpc<PlayerGeneral>("TargetSyncTitles", Bytes(new PlayerTitleData { ownedTitleIds = { 2 } }));
        world.Menu(3, "Titles");
        Press("titles-collection-root", "title-equip-button", "Equip");
        Assert.Equal(2, world.LastCommand("CmdSetTitleInUse").Args[0]);
        // Both the server field and the title sync are set, as the server would do on equipping.
        world.Server<PlayerGeneral>().PlayerTitleInUse = 2;
        world.TargetRpc<PlayerGeneral>("TargetSyncTitles", Bytes(new PlayerTitleData { ownedTitleIds = { 2 }, equippedTitleId = 2 }));
        world.Shows("equipped-title-name", "Friendly");
        // Clears the equipped title and the owned list for later tests.
        world.Server<PlayerGeneral>().PlayerTitleInUse = 0;
        world.TargetRpc<PlayerGeneral>("TargetSyncTitles", Bytes(new PlayerTitleData()));
        world.Click("close-button");
    }

    [Fact]
    public void A_premium_title_is_bought_with_gems_and_the_new_balance_shows()
    {
        world.TargetRpc<PlayerAccountInfo>("TargetPlayerIAPcurrency", 5000);
        world.Menu(3, "Titles");
        world.Click("open-shop-button");
        world.Shows("gem-amount-label", "5");
        // With no caption given, Press takes the first buy button in the shop.
        Press("title-shop-root", "title-buy-button");
        world.Click("confirm-purchase-button");
        WorldFixture.Command buy = world.LastCommand("CmdBuyIAPTitle");
        // The price is not hard-coded: it comes from the title id the Command sent, and the
        // Command's second argument must equal that title's gemPrice, which is nullable, hence
        // .Value below.
        TitleData title = TitleDefinitions.GetTitle((int)buy.Args[0]);
        Assert.Equal(title.gemPrice, buy.Args[1]);
        world.TargetRpc<PlayerAccountInfo>("TargetPlayerIAPcurrency", 5000 - title.gemPrice.Value);
        world.Shows("gem-amount-label", (5000 - title.gemPrice.Value).ToString());
        world.TargetRpc<PlayerAccountInfo>("TargetPlayerIAPcurrency", 0);
        world.Click("close-button");
        // The first close shuts the shop and the second shuts the titles window.
        world.Click("close-button");
    }

    [Fact]
    public void The_professions_window_asks_for_fresh_levels_and_shows_the_reply()
    {
        // Profession data arrives before the window opens; the window still asks for fresh data on
        // opening.
        world.TargetRpc<PlayerGeneral>("TargetUpdateProfessions", "{\"Skills\":[{\"Skill\":1,\"Level\":1,\"Xp\":30}]}", 1, true);
        world.Menu(1, "Professions");
        world.LastCommand("CmdRequestProfessions");
        world.Shows("prof-xp-mining", "30 /");
        // A later update with 60 xp changes the open window without reopening it.
        world.TargetRpc<PlayerGeneral>("TargetUpdateProfessions", "{\"Skills\":[{\"Skill\":1,\"Level\":1,\"Xp\":60}]}", 1, true);
        world.Shows("prof-xp-mining", "60 /");
        world.Click("prof-close");
    }

    [Fact]
    public void Achievement_progress_from_the_server_shows_in_the_achievements_window()
    {
        world.TargetRpc<PlayerGeneral>("TargetSendAchievements", "", "[1;40;0]");
        world.Menu(0, "Achivements");
        world.Shows("achievement-1", "40 / 100");
        // A progress update for achievement 1 replaces the 40 sent earlier with 60.
        world.TargetRpc<PlayerGeneral>("TargetAchievementProgress", 1, 60L, 0);
        world.Shows("achievement-1", "60 / 100");
        world.Click("close-button");
    }

    [Fact]
    public void The_daily_rewards_calendar_shows_the_day_and_streak_the_server_keeps()
    {
        world.TargetRpc<PlayerGeneral>("TargetUpdateDailyLoginData", Bytes(new DailyLoginData { currentWeekDay = 3, consecutiveStreak = 4, totalStreakDays = 4 }));
        world.Menu(0, "DailyRewards");
        world.Shows("weekday-value", "Day 3/7");
        world.Shows("streak-value", "4 Day Streak");
        // Empty login data puts the calendar back to its defaults.
        world.TargetRpc<PlayerGeneral>("TargetUpdateDailyLoginData", Bytes(new DailyLoginData()));
        world.Click("close-button");
    }

    [Fact]
    public void The_daily_mood_is_asked_when_the_calendar_opens_and_a_vote_is_sent()
    {
        world.Menu(0, "DailyRewards");
        world.LastCommand("CmdDailyMoodStatus");
        world.TargetRpc<PlayerGeneral>("TargetDailyMood", 0, 3, 0, false);
        world.Click("daily-mood-up");
        // The up vote is sent as true.
        Assert.Equal(true, world.LastCommand("CmdDailyMoodVote").Args[0]);
        world.TargetRpc<PlayerGeneral>("TargetDailyMood", 1, 4, 0, true);
        // After the server's reply, the down button is removed; the test waits until it is gone.
        Assert.True(world.Until(() => Ui.Find("daily-mood-down") == null));
        world.Click("close-button");
    }

    [Fact]
    public void Statistics_the_server_sets_and_counts_up_show_in_the_statistics_tab()
    {
        world.TargetRpc<PlayerStatistics>("TargetUpdateStatisticsData", Bytes(PlayerStatisticsData.CreateDefault()));
        // Starts from default statistics, then sets monsters killed to 42; the delta of 8 below
        // brings it to 42 + 8 = 50.
        world.TargetRpc<PlayerStatistics>("TargetStatSet", (int)StatType.MobsKilled, 42L);
        world.Menu(1, "MyStats");
        world.Click("ps-tab-account");
        world.Shows("ps-kpi-monsters-value", "42");
        world.TargetRpc<PlayerStatistics>("TargetStatDelta", (int)StatType.MobsKilled, 8L);
        world.Shows("ps-kpi-monsters-value", "50");
        world.Click("ps-close-btn");
    }

    [Fact]
    public void A_size_picked_in_the_first_setup_window_applies_at_once_and_keep_puts_it_back()
    {
        // The saved scale, or the current factor when none is saved, is kept for comparison after
        // Keep.
        float before = PlayerPrefs.GetFloat(UiScale.PrefKey, UiScale.Factor);
        world.Menu(4, "Configurations");
        world.Click("tab-display");
        world.Click("first-setup-open");
        world.Click("FirstSetup/Size0");
        // Picking the first size writes its UI scale to the preferences at once; the comparison
        // uses 2 decimal places.
        Assert.Equal(FirstSetup.Card(0, false).Ui, PlayerPrefs.GetFloat(UiScale.PrefKey), 2);
        world.Click("FirstSetup/Keep");
        // Keep restores the value held before, and the setup window closes.
        Assert.Equal(before, PlayerPrefs.GetFloat(UiScale.PrefKey, UiScale.Factor), 2);
        Assert.Null(Ui.Find("FirstSetup/Keep"));
    }

    [Fact]
    public void An_owned_skin_is_worn_from_the_wardrobe()
    {
        world.TargetRpc<PlayerGeneral>("TargetSyncSkins", Bytes(new PlayerSkinBookData { ownedSkinIds = { 27101 }, skinsLoaded = true }));
        world.Menu(3, "SkinBook");
        world.Click("tab-wardrobe");
        world.Click("skinwardrobe-piece-27101");
        world.Click("skinwardrobe-equip");
        // The Command carries the skin id and SkinType.Body as an int.
        Assert.Equal(new object[] { 27101, (int)SkinType.Body }, world.LastCommand("CmdEquipSkin").Args);
        world.TargetRpc<PlayerGeneral>("TargetSyncSkins", Bytes(new PlayerSkinBookData { ownedSkinIds = { 27101 }, equippedBodySkinId = 27101, skinsLoaded = true }));
        world.Shows("skinwardrobe-piece-27101", "Equipped");
        // Sends an empty skin book so later tests start with nothing owned.
        world.TargetRpc<PlayerGeneral>("TargetSyncSkins", Bytes(new PlayerSkinBookData { skinsLoaded = true }));
        world.Click("close-button");
    }

    [Fact]
    public void A_new_hero_is_marked_once_the_quest_log_and_lessons_arrive()
    {
        using IDisposable marker = world.Features(Switch("new_hero_marker"));
        // The using declaration turns the feature off again when the test ends.
        world.TargetRpc<PlayerQuestInfo>("TargetUpdateLog", Bytes(new List<QuestLogs>()));
        world.TargetRpc<PlayerGeneral>("TargetUpdateTutorialProgress", Bytes(new TutorialProgress()));
        // Once both the quest log and the tutorial progress have arrived, the client completes the
        // new-hero tutorial by itself.
        Assert.Equal("tutorial_new_hero", world.LastCommand("CmdCompleteTutorial").Args[0]);
        Assert.True(world.Client<PlayerGeneral>().HasCompletedTutorial("tutorial_new_hero"));
    }
}
