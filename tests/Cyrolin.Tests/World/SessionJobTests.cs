/*
 * Drives the shared client through session and travel jobs: signing in, teleports, map changes,
 * portals, dungeons, server switches, logging out, quitting and kicks. Each test either sends a
 * server RPC or message or clicks named UI, then checks the command the client sent back and the
 * scene or UI it ends in. Tests that leave the open world or end the session restore it in a
 * finally block (EnterWorld, SwitchServer(0), dc_from_server), because the World collection shares
 * one fixture. EnterDungeon and SwitchServer bundle the multi-step travel that several tests
 * share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Mirror;
using StandIn;
using StandIn.Servers;
using UnityEngine;
using UnityEngine.SceneManagement;

// Session and travel (jobs.md §2 B). A job that ends the session (switch hero, log out, kick) enters the world
// again at its end, and a job that leaves the open world comes back to it, so the next test finds the client in
// the open world as the fixture left it.
[Collection("World")]
public class SessionJobTests
{
    /// <summary>
    /// One fixture shared by every test in the World collection, so client and server state carry
    /// over from one test to the next.
    /// </summary>
    readonly WorldFixture world;

    public SessionJobTests(WorldFixture world)
    {
        this.world = world;
        // Clearing here keeps commands from an earlier test out of this test's LastCommand and
        // CommandsNamed checks.
        world.ClearCommands();
    }

    /// <summary>
    /// Read on each use rather than stored, so it always reflects whatever ObjectHelper.Current is
    /// at that moment.
    /// </summary>
    static ObjectHelper Helper => ObjectHelper.Current;

    [Fact]
    public void Entering_the_world_signs_in_with_the_login_token_and_reports_the_map_loaded()
    {
        // From the lobby, through the front door the player uses.
        Helper._ServerNetworkManager.reload_game_in_time(0f);
        // Waiting until the client is out of the world confirms the zero-delay reload took effect
        // before EnterWorld starts from the lobby.
        Assert.True(world.Until(() => !world.InWorld));
        world.EnterWorld();
        // Sign-in must carry the helper's login token as its first argument.
        Assert.Equal(Helper.login_token, world.LastCommand("CmdsignIn", 30).Args[0]);
        Assert.Equal(true, world.LastCommand("CmdSceneLoad", 30).Args[0]);
        // The starting map must really be loaded, not just reported as loaded.
        Assert.True(SceneManager.GetSceneByName(GameServer.StartingMap).isLoaded);
        // The HUD root existing shows the in-world UI came up after the load.
        Assert.NotNull(Ui.Find("hud-root"));
    }

    [Fact]
    public void A_teleport_from_the_server_is_confirmed_and_moves_the_hero()
    {
        // The target is the hero's current position offset by (4, 3, 0); from (10, 5, 0) it would
        // be (14, 8, 0).
        Vector3 to = world.Client<PlayerGeneral>().transform.position + new Vector3(4, 3, 0);
        world.TargetRpc<PlayerMPSync>("TargetTeleportHere", to);
        WorldFixture.Command teleport = world.LastCommand("CmdTeleport");
        // The confirmation comes from NetworkTransformReliable, not from PlayerMPSync, which
        // received the RPC.
        Assert.Equal(nameof(NetworkTransformReliable), teleport.Component.Name);
        Assert.Equal(to, teleport.Args[0]);
        // Unity's Vector3 == compares within a tiny tolerance, so the hero must land on the target
        // itself.
        Assert.True(world.Until(() => world.Client<PlayerGeneral>().transform.position == to));
    }

    [Fact]
    public void A_boss_pull_moves_the_hero_to_the_point_the_server_names()
    {
        var to = new Vector2(3, -20);
        // Broadcast to every client; the client answers by teleporting to the single point listed.
        NetworkServer.SendToAll(new BossFightMessage { kind = 7, points = new[] { to } });
        // The 2D point is widened with z = 0 for the comparison, so (3, -20) is expected as (3,
        // -20, 0).
        Assert.Equal((Vector3)to, world.LastCommand("CmdTeleport").Args[0]);
    }

    [Fact]
    public void A_map_change_from_the_server_loads_the_new_map_and_reports_it()
    {
        try
        {
            // Changing the scene name on the server copy is what makes the client load that map.
            world.Server<PlayerGuild>().player_location_scene_name = "18_harbour";
            Assert.Equal(true, world.LastCommand("CmdSceneLoad", 30).Args[0]);
            Assert.True(SceneManager.GetSceneByName("18_harbour").isLoaded);
            // The starting map must be unloaded, so a map change replaces the scene rather than
            // adding one.
            Assert.False(SceneManager.GetSceneByName(GameServer.StartingMap).isLoaded);
        }
        finally
        {
            // Cleared first so the CmdSceneLoad awaited below comes from the return to the
            // starting map, not from the harbour load.
            world.ClearCommands();
            world.Server<PlayerGuild>().player_location_scene_name = GameServer.StartingMap;
            // Waiting for the load keeps the next test from starting mid-transition.
            world.LastCommand("CmdSceneLoad", 30);
        }
    }

    [Theory]
    [InlineData("popup-confirm", true)]
    [InlineData("popup-cancel", false)]
    public void A_portal_prompt_sends_the_players_answer(string button, bool travel)
    {
        // The two ids sent here must come back unchanged as the first two arguments of the answer.
        world.TargetRpc<PlayerGeneral>("TargetPortalEntryPrompt", 7u, 42u, false, true);
        Assert.True(world.Until(() => world.Shown().Contains("Enter portal?")));
        world.Click(button);
        // Compared as a whole array: both ids echoed, then true for confirm or false for cancel.
        Assert.Equal(new object[] { 7u, 42u, travel }, world.LastCommand("CmdPortalEntryConfirm").Args);
    }

    [Fact]
    public void A_dungeon_request_from_chat_waits_while_dungeons_are_parked()
    {
        world.Say("/instance abyss random 5");
        // One frame gives the chat handler its chance to send; no request is expected while
        // dungeons are parked.
        world.Frames(1);
        Assert.Empty(world.CommandsNamed("CmdInstanceRequest"));
    }

    [Fact]
    public void A_ready_dungeon_is_accepted_and_joined_with_the_servers_key()
    {
        world.TargetRpc<PlayerGeneral>("TargetSendInstanceReadyNotice");
        Assert.True(world.Until(() => world.Shown().Contains("Dungeon ready")));
        world.Click("popup-confirm");
        world.LastCommand("CmdAcceptInstance");
        // From here the client is in a dungeon, so the finally block sends it back whatever fails.
        try
        {
            EnterDungeon("abyss-7");
        }
        finally
        {
            world.ClearCommands();
            // dc_from_server with these two keys sends the client back to the open world.
            Helper.dc_from_server("ui.loading.back.to.open.world", "back_to_open_server");
            world.LastCommand("CmdSceneLoad", 30);
            // Being in the world with the dungeon's leave button gone marks a completed return.
            Assert.True(world.Until(() => world.InWorld && Ui.Find("hud-instance-leave") == null, 30));
        }
    }

    [Fact]
    public void Leaving_a_dungeon_from_the_hud_returns_to_the_open_world()
    {
        // There is no finally here, because leaving through the HUD is itself the return path
        // under test.
        EnterDungeon("abyss-8");
        world.ClearCommands();
        world.Click("hud-instance-leave");
        world.Click("popup-confirm");
        world.LastCommand("CmdSceneLoad", 30);
        // Going back must not enter an instance again.
        Assert.Empty(world.CommandsNamed("CmdInstanceEntry"));
        Assert.True(world.Until(() => world.InWorld && Ui.Find("hud-instance-leave") == null, 30));
    }

    [Fact]
    public void A_dungeon_reward_is_picked_from_the_offered_items()
    {
        var items = new List<InventoryItem>
        {
            new InventoryItem(101, 1, new List<int>(), 0, 100, 0, 1, 0, ""),
            new InventoryItem(110, 2, new List<int>(), 2, 100, 0, 3, 0, ""),
        };
        // The items are serialized with WorldFixture.Bytes, as they would cross the wire.
        world.TargetRpc<PlayerGeneral>("TargetShowRewardOptions", WorldFixture.Bytes(items));
        Assert.True(world.Until(() => Ui.Find(InstanceRewardChoice.PickName) != null));
        world.Click(InstanceRewardChoice.PickName);
        // The picked item reaches the server as the string "1".
        Assert.Equal("1", world.LastCommand("CmdInstanceSelectReward").Args[0]);
    }

    [Fact]
    public void Changing_server_in_game_joins_the_chosen_server()
    {
        try
        {
            SwitchServer(1);
            // The helper must now remember the port of the second listed server.
            Assert.Equal(world.Servers.Content.Servers[1].Port, Helper.last_open_world_server_port);
        }
        finally
        {
            // Switches back to the first entry so later tests run on the usual server.
            SwitchServer(0);
        }
    }

    // 18
    [Fact]
    public void Choosing_udp_in_the_settings_joins_the_next_server_over_udp()
    {
        try
        {
            world.Menu(4, "Configurations");
            world.Click("tab-gameplay");
            // Selects UDP in the connection setting.
            world.Click("connection-2");
            world.Click("settings-close");
            // The switch runs inside Printed so its log output can be searched for the UDP join.
            Assert.Contains("joined over UDP", world.Printed(() => SwitchServer(1)));
            // The active transport being kcp2k's KcpTransport shows the join really went over UDP.
            Assert.IsType<kcp2k.KcpTransport>(Transport.active);
        }
        finally
        {
            // The stored preference is reset directly, so the switch back and later tests use
            // Automatic again.
            ClientPreferences.ConnectionPreference = ConnectionChoice.Preference.Automatic;
            SwitchServer(0);
        }
    }

    // The server list from the menu; the chosen entry is joined and its map loaded.
    void SwitchServer(int entry)
    {
        // Cleared so the CmdSceneLoad awaited below belongs to this switch.
        world.ClearCommands();
        world.Menu(4, "AccountServer");
        // Waits for the entry's button to become clickable; on failure the shown text is the
        // assert message.
        Assert.True(world.Until(() => WorldFixture.Can("server-switch-select-" + entry)), world.Shown());
        world.Click("server-switch-select-" + entry);
        Assert.Equal(true, world.LastCommand("CmdSceneLoad", 30).Args[0]);
    }

    [Fact]
    public void Switching_hero_logs_out_and_opens_the_hero_list()
    {
        try
        {
            world.Menu(4, "AccountSwitchHero");
            world.Click("popup-confirm");
            // The logout must be sent by PlayerGeneral.
            Assert.Equal(nameof(PlayerGeneral), world.LastCommand("CmdLogOut").Component.Name);
            // The lobby signs the account in again and, past the restored account, opens the hero list.
            Assert.True(world.Until(() => Ui.Find("restored-play") != null, 20));
            world.Click("restored-play");
            Assert.True(world.Until(() => Ui.Find("character-select") != null, 20));
        }
        finally
        {
            // Logging out left the client in the lobby, so every path ends by entering the world
            // again.
            world.EnterWorld();
        }
    }

    [Fact]
    public void Logging_out_leaves_the_world_for_the_saved_sign_in()
    {
        try
        {
            world.Menu(4);
            world.Click("hud-exit-options");
            world.Click("hud-AccountLogout");
            Assert.Equal(nameof(PlayerGeneral), world.LastCommand("CmdLogOut").Component.Name);
            // continue-saved appearing shows the lobby offers the saved sign-in.
            Assert.True(world.Until(() => Ui.Find("continue-saved") != null, 20));
        }
        finally
        {
            world.EnterWorld();
        }
    }

    [Fact]
    public void Quitting_logs_out_before_the_application_quits()
    {
        // The quit itself is held back, so the shared client keeps running.
        bool quit = false;
        // The assignment sets quit, and && false makes the handler return false, which tells Unity
        // to cancel the quit.
        Func<bool> hold = () => (quit = true) && false;
        Application.wantsToQuit += hold;
        try
        {
            world.Menu(4);
            world.Click("hud-exit-options");
            world.Click("hud-AccountQuit");
            world.LastCommand("CmdLogOut");
            // The handler runs only when the application tries to quit, which here follows the
            // CmdLogOut already recorded.
            Assert.True(world.Until(() => quit));
        }
        finally
        {
            // Unsubscribed before the reload so later quits are not held back.
            Application.wantsToQuit -= hold;
            // The quit left the session closing: the lobby is loaded again.
            Helper._ServerNetworkManager.reload_game_in_time(0f);
            Assert.True(world.Until(() => !world.InWorld));
            world.EnterWorld();
        }
    }

    [Fact]
    public void Unstuck_from_the_menu_asks_the_server_to_move_the_hero()
    {
        world.Menu(4, "Unstuck");
        world.Click("popup-confirm");
        // Unstuck is sent by PlayerMPSync.
        Assert.Equal(nameof(PlayerMPSync), world.LastCommand("CmdUnstuck").Component.Name);
    }

    [Fact]
    public void A_kick_from_the_server_returns_to_the_lobby_with_the_reason()
    {
        try
        {
            world.TargetRpc<PlayerMPSync>("TargetDCbyServer", "0", "reload");
            Assert.True(world.Until(() => world.Shown().Contains("You were signed in from another device."), 5));
            // No HUD and a front door present mean the client is back at the lobby.
            Assert.True(world.Until(() => Ui.Find("hud-root") == null && Ui.Find("front-door") != null, 15));
        }
        finally
        {
            world.EnterWorld();
        }
    }

    [Fact]
    public void Load_statuses_from_the_server_add_up_their_progress()
    {
        // Progress is read first, so the test checks only the share the two statuses add.
        FrontDoorLoad load = FrontDoorLoad.Get(Helper);
        float before = load.Progress;
        world.TargetRpc<PlayerMPSync>("TargetLogStatus", "ui.notice.quests.loading", 0.25f);
        world.TargetRpc<PlayerMPSync>("TargetLogStatus", "ui.playerstats.loading", 0.25f);
        // The text follows the key of the last status sent.
        Assert.True(world.Until(() => load.Text == "Loading your stats..."));
        // Two 0.25 steps add 0.5: starting at 0.1, the bar ends at 0.6, compared to 3 decimal
        // places.
        Assert.Equal(before + 0.5f, load.Progress, 3);
    }

    // The server sends the instance's address and key; the client joins it (the same stand-in server here).
    void EnterDungeon(string key)
    {
        // Cleared so the CmdInstanceEntry and CmdSceneLoad awaited below come from this entry.
        world.ClearCommands();
        // The address is the local machine and the port is the game server's own, so the client
        // reconnects to the same server.
        world.TargetRpc<PlayerGeneral>("TargetSendInstanceDetails", "127.0.0.1", world.Servers.Game.Port, key);
        // The key must pass straight through as the entry command's first argument.
        Assert.Equal(key, world.LastCommand("CmdInstanceEntry", 30).Args[0]);
        world.LastCommand("CmdSceneLoad", 30);
        // The dungeon's leave button appearing marks the client as inside the instance.
        Assert.True(world.Until(() => Ui.Find("hud-instance-leave") != null));
    }
}
