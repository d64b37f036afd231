/*
 * Tests that drive the client through the shared world and check what it sends back. Each test
 * presses keys, clicks UI elements by name, or plays server messages into the client through
 * TargetRpc and ClientRpc. It then checks either the command the client recorded, read with
 * LastCommand, or what the UI shows, polled with Until. The constructor clears the recorded
 * commands, and Dispose closes any windows left open and destroys the networked objects the test
 * spawned. Because the world is shared by the whole collection, many tests put back what they
 * changed (gold, bag size, PvP, equipped skills) before they end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mirror;
using StandIn;
using UnityEngine;
using Xunit;
using static WorldFixture;

// Combat and movement (jobs.md §2 D) and inventory, items and vendors (§2 E), played in the shared world.
[Collection("World")]
public class CombatItemJobTests : IDisposable
{
    /// <summary>
    /// The fixture shared by every test in the "World" collection, so state one test leaves behind
    /// is seen by the next.
    /// </summary>
    readonly WorldFixture world;
    /// <summary>
    /// Net ids of the objects this test had the server spawn through Spawn; Dispose destroys those
    /// still present.
    /// </summary>
    readonly List<uint> spawned = new List<uint>();

    public CombatItemJobTests(WorldFixture world)
    {
        this.world = world;
        // Clears the commands recorded by earlier tests, so that a command looked up here was sent
        // during this test.
        world.ClearCommands();
    }

    // The windows a test opened are closed after it, passed or not, and what it had the server spawn is gone.
    public void Dispose()
    {
        // The item info panel's close button is listed before the bag's, so the inner panel goes
        // first.
        world.CloseShown("ActiveEvents/Close", "hud-menu-close", "Rewards/Close", "Items/Info/Close", "Items/Close", "vendor-close");
        // TryGetValue skips ids the test already destroyed itself, as the pickup test does with
        // its drop.
        foreach (uint id in spawned)
            if (NetworkServer.spawned.TryGetValue(id, out NetworkIdentity left)) NetworkServer.Destroy(left.gameObject);
    }

    // 55
    [Fact]
    public void Holding_a_move_key_walks_the_hero_and_the_server_sees_the_new_place()
    {
        // Reads the server's copy of the hero, so the check covers movement that reached the
        // server and not just the local position.
        var server = world.Server<PlayerMPSync>();
        float start = server.transform.position.x;
        Hold(KeyCode.D);
        // Until keeps polling until the server's x is more than one unit past where it started;
        // the failure message gives that start.
        Assert.True(world.Until(() => server.transform.position.x > start + 1), "the server's hero stayed at " + start);
        // Holding the opposite key walks the hero back, so later tests start near the same spot.
        Hold(KeyCode.A);
    }

    // 55: on a phone, a drag up and to the left on the stick sets its bit for that direction.
    [Fact]
    public void Dragging_the_phone_joystick_up_left_sets_its_direction_bit()
    {
        // The HUD view is rebound after the phone flag changes so that it builds the joystick
        // layout.
        Cyrolin.UI.Hud.HudView view = ObjectHelper.Current.GetComponent<Cyrolin.UI.Hud.HudRuntimeController>().View;
        bool was = UiScale.SimulatePhone;
        // The previous value is saved first, so the finally block can put it back even if the
        // assert fails.
        UiScale.SimulatePhone = true;
        try
        {
            view.Bind(view.Data);
            var stick = Ui.Find("joystick");
            Vector2 at = stick.worldBound.center;
            stick.SendEvent(UnityEngine.UIElements.PointerDownEvent.Make(at, 0));
            // The pointer moves 30 left and 11 up from the press; in UI Toolkit panel space y
            // grows downward, so a negative y points up.
            stick.SendEvent(UnityEngine.UIElements.PointerMoveEvent.Make(at + new Vector2(-30, -11), 0));
            Assert.Equal(2, view.Data.movingdir);
            // The pointer is released so the stick does not stay held for the next test.
            stick.SendEvent(UnityEngine.UIElements.PointerUpEvent.Make(at, 0));
        }
        finally
        {
            UiScale.SimulatePhone = was;
            // Rebinding after restoring the flag rebuilds the HUD in its previous layout.
            view.Bind(view.Data);
        }
    }

    // 56, 57: the attack button targets the monster beside the hero, who attacks it.
    [Fact]
    public void The_attack_button_targets_the_monster_nearby_and_the_hero_attacks_it()
    {
        EnemyStats monster = Thing<EnemyStats>();
        // The hero stands one unit above the monster so it is nearby when the attack button looks
        // for a target.
        world.WalkTo(monster.transform.position + Vector3.up);
        world.Click("hud-target");
        Assert.True(world.Until(() => Text("target-name") == "Training Dummy"), world.Shown());
        // The command's argument is compared with the server's copy of the monster, found by its
        // net id.
        Assert.Same(NetworkServer.spawned[monster.netId].gameObject, world.LastCommand("CmdStartAA").Args[0]);
        world.Click("target-clear-x");
        world.LastCommand("CmdStopAA");
    }

    // 56: with "Stop when the target leaves range or sight" off, a monster far out of reach stays targeted.
    [Fact]
    public void With_drop_on_leave_off_the_target_stays_when_the_hero_walks_far_from_it()
    {
        EnemyStats monster = Thing<EnemyStats>();
        world.WalkTo(monster.transform.position + Vector3.up);
        // This setting is static and so survives the test; the finally block sets it back to true.
        TargetingSettings.DropOnLeave = false;
        try
        {
            world.Click("hud-target");
            Assert.True(world.Until(() => Text("target-name") == "Training Dummy"), world.Shown());
            // Thirteen units to the left puts the monster well out of reach; the half second that
            // follows gives the client frames to drop the target if it were going to.
            world.WalkTo(monster.transform.position + Vector3.up + Vector3.left * 13);
            world.Frames(0.5);
            Assert.Same(monster.gameObject, world.Client<PlayerTargetController>().GetCurrentTarget());
            world.Click("target-clear-x");
            // The hero walks back beside the monster, so later tests start where this one began.
            world.WalkTo(monster.transform.position + Vector3.up);
        }
        finally
        {
            TargetingSettings.DropOnLeave = true;
        }
    }

    // 56: with PvP on in hunt mode, the attack button lets the server pick among the player killers near the hero.
    [Fact]
    public void The_attack_button_asks_the_server_to_pick_a_player_killer_nearby_and_targets_it()
    {
        world.Server<PlayerPVPDamage>().isPVPenabled = true;
        // A second player is built from the server's player prefab one unit to the hero's right,
        // marked as a player killer with 100 HP; these values are set before NetworkServer.Spawn
        // inside Spawn.
        GameObject other = Spawn(ObjectHelper.Current._ServerNetworkManager.playerPrefab, world.Client<PlayerGeneral>().transform.position + Vector3.right, go =>
        {
            go.GetComponent<PlayerPVPDamage>().isPVPenabled = true;
            go.GetComponent<PlayerAccountInfo>().PlayerNickname = "Aldo";
            go.GetComponent<PlayerAccountInfo>().isPlayerPK = true;
            go.GetComponent<PlayerStats>().CurrentHP = 100;
        });
        try
        {
            Assert.True(world.Until(() => world.Client<PlayerPVPDamage>().isPVPenabled));
            world.Click("hud-target");
            // The first argument of the request is passed back unchanged in the server's reply;
            // the second is the list of candidates, which must hold only the spawned player.
            object[] asked = world.LastCommand("CmdRequestCombatTargets").Args;
            Assert.Equal(new[] { other }, asked[1]);
            // Plays the server's answer picking that player in HuntMode, which the HUD should show
            // by nickname.
            world.TargetRpc<PlayerPVPDamage>("TargetCombatTarget", asked[0], other, false, "HuntMode");
            Assert.True(world.Until(() => Text("target-name") == "Aldo"), world.Shown());
            world.Click("target-clear-x");
        }
        finally
        {
            // PvP is turned off again and the client is given time to see it; Dispose removes the
            // spawned player.
            world.Server<PlayerPVPDamage>().isPVPenabled = false;
            world.Until(() => !world.Client<PlayerPVPDamage>().isPVPenabled);
        }
    }

    // 56: an untarget sent for another object leaves the hero's target alone.
    [Fact]
    public void An_untarget_for_another_object_keeps_the_heros_target()
    {
        EnemyStats monster = Thing<EnemyStats>();
        world.WalkTo(monster.transform.position + Vector3.up);
        world.Click("hud-target");
        Assert.True(world.Until(() => Text("target-name") == "Training Dummy"), world.Shown());
        // The untarget names the hero's own server object, not the monster, so the target must
        // stay.
        world.ClientRpc<PlayerGeneral>("RpcUnTargetMe", world.Server<PlayerGeneral>().gameObject);
        world.Frames(0.5);
        Assert.Same(monster.gameObject, world.Client<PlayerTargetController>().GetCurrentTarget());
        // The same message for the monster's server object clears the target, and the client then
        // stops auto-attacking.
        world.ClientRpc<PlayerGeneral>("RpcUnTargetMe", NetworkServer.spawned[monster.netId].gameObject);
        Assert.True(world.Until(() => world.Client<PlayerTargetController>().GetCurrentTarget() == null));
        world.LastCommand("CmdStopAA");
    }

    // 58
    [Fact]
    public void A_skill_button_casts_the_equipped_skill()
    {
        // Six skill slots, with the first three filled; the button is clicked only once slot 0 has
        // loaded on the client.
        world.TargetRpc<PlayerSkills>("TargetLoadEquippedSkills", new[] { 61006, 61001, 61004, 0, 0, 0 });
        Assert.True(world.Until(() => world.Client<PlayerSkills>().equipped_skills[0] != null));
        world.Click("hud-skill-0");
        // Slot 0 is used with no explicit target, so the second argument is null.
        Assert.Equal(new object[] { 0, null }, world.LastCommand("CmdUseSkill").Args);
        // Six zeros empty every slot again for later tests.
        world.TargetRpc<PlayerSkills>("TargetLoadEquippedSkills", new int[6]);
    }

    // 59
    [Fact]
    public void The_potion_button_drinks_the_equipped_potion()
    {
        // Item 2701 is worn as equipment; the potion button is enabled only once the client has
        // it.
        Equip(Item(2701, 7001));
        Assert.True(world.Until(() => Ui.Find("hud-potion-0") is { enabledSelf: true }));
        world.Click("hud-potion-0");
        Assert.Equal(2701, world.LastCommand("CmdUseConsumible").Args[0]);
        // Equip with no items sends empty equipment, which takes the potion off.
        Equip();
    }

    // 60
    [Fact]
    public void A_drop_at_the_heros_feet_is_picked_up_and_lands_in_the_bag()
    {
        // Starts from an empty bag so the later tile can only come from the pickup.
        world.TargetRpc<PlayerInventory>("TargetSendWholeInventory", Bytes(new List<InventoryItem>()));
        // A drop of item 112 owned by the hero is spawned at the hero's position; Spawn returns
        // after the client has its copy.
        GameObject drop = Spawn(DropPrefab, world.Client<PlayerGeneral>().transform.position, go =>
        {
            var info = go.GetComponent<droppedItemInfo>();
            info.itemID = 112;
            info.owner = WorldFixture.Hero;
            info.rarity = "common";
        });
        // The client asks to pick up the drop on its own, with no click.
        Assert.Same(drop, world.LastCommand("CmdAutoPickUpItem").Args[0]);
        // Plays the server's answer that adds item 112 as uid 5300.
        world.TargetRpc<PlayerInventory>("TargetAddItemToInventory", Bytes(Item(112, 5300)), 0);
        // The drop is destroyed here, so Dispose's lookup then finds nothing to remove.
        NetworkServer.Destroy(drop);
        ShowBag();
        Assert.True(world.Until(() => Ui.Find("Items/Inventory/Tile/5300") != null));
    }

    // 61
    [Fact]
    public void Tapping_the_mode_button_asks_the_server_for_the_next_mode()
    {
        world.Server<PlayerPVPDamage>().isPVPenabled = true;
        Assert.True(world.Until(() => Ui.Find("hud-mode") != null));
        world.Click("hud-mode");
        // From the current mode, the next one requested is PassiveMode.
        Assert.Equal("PassiveMode", world.LastCommand("CmdsetToggleModeOnServer").Args[0]);
        // The server's reply puts the mode back to HuntMode.
        world.TargetRpc<PlayerPVPDamage>("TargetsetPVPtoggle", "HuntMode");
        world.Server<PlayerPVPDamage>().isPVPenabled = false;
        Assert.True(world.Until(() => Ui.Find("hud-mode") == null));
    }

    // 62
    [Fact]
    public void A_duel_is_asked_for_in_chat_and_an_offered_one_is_accepted_on_the_hud()
    {
        world.Chat("/duel Carl");
        Assert.Equal("Carl", world.LastCommand("CmdDuelRequest").Args[0]);
        // An offer from Dana arrives; AcceptInvite waits for the HUD to name her before clicking
        // accept.
        world.TargetRpc<PlayerGeneral>("TargetDuelOffer", "Dana", 0);
        AcceptInvite("Dana");
        Assert.Equal(new object[] { "Dana", true }, world.LastCommand("CmdDuelAnswer").Args);
    }

    // 63 (the revival offer)
    [Fact]
    public void A_revival_offer_is_accepted_from_the_death_panel()
    {
        // The revival offer carries an id and the number 50, both sent back unchanged on accept.
        world.TargetRpc<PlayerDeath>("TargetSendRevival", "r1", 50);
        Assert.True(world.Until(() => world.Shown().Contains("A player wants to revive you")));
        world.Click("death-action");
        Assert.Equal(new object[] { "r1", 50 }, world.LastCommand("CmdAcceptRevival").Args);
        // Accepting closes the panel's action button.
        Assert.True(world.Until(() => Ui.Find("death-action") == null));
    }

    // 64
    [Fact]
    public void The_sit_emote_picked_on_the_hud_is_played_for_everyone()
    {
        // The emote is picked only after the client reports no cast in progress.
        Assert.True(world.Until(() => !world.Client<PlayerSkills>().is_casting));
        world.Click("hud-shortcut-Emotes");
        world.Click("hud-emote-sit");
        // The sit emote is sent as the number 2.
        Assert.Equal(2, world.LastCommand("CmdPlayEmote").Args[0]);
    }

    // 65 (the match found and the ready check; joining a queue is parked in this build, see the report)
    [Fact]
    public void A_found_arena_match_is_accepted_and_the_ready_check_answered()
    {
        world.TargetRpc<ArenaQueueProtocol>("TargetArenaMatchFound", "m1", 1200);
        Assert.True(world.Until(() => world.Shown().Contains("Match found")));
        world.Click("btn-match-accept");
        world.LastCommand("CmdArenaAcceptMatch");
        // The ready check comes with a 20 second timer.
        world.TargetRpc<ArenaInstanceProtocol>("TargetArenaShowReadyCheck", 20f);
        Assert.True(world.Until(() => Can("btn-ready")));
        world.Click("btn-ready");
        world.LastCommand("CmdArenaReady");
        // Both the ready check and the match are cancelled, so that both buttons are gone before
        // the test ends.
        world.TargetRpc<ArenaInstanceProtocol>("TargetArenaReadyCancelled", "opponent left");
        world.TargetRpc<ArenaQueueProtocol>("TargetArenaMatchCancelled", "opponent left");
        Assert.True(world.Until(() => Ui.Find("btn-ready") == null && Ui.Find("btn-match-accept") == null));
        // The ready check held the hero in place; the server lets it move again.
        world.Server<PlayerMPSync>().PlayerCanMove = false;
        world.Frames(0.1);
        world.Server<PlayerMPSync>().PlayerCanMove = true;
    }

    // 66
    [Fact]
    public void A_party_invite_goes_out_from_chat_and_a_received_one_is_joined()
    {
        world.Chat("/invite Bob");
        Assert.Equal("Bob", world.LastCommand("CmdInviteParty").Args[0]);
        world.TargetRpc<PlayerGeneral>("TargetBouncePartyInvite", "Cara", 0);
        AcceptInvite("Cara");
        Assert.Equal("Cara", world.LastCommand("CmdAcceptParty").Args[0]);
        // A party of two is sent: Cara and the hero.
        world.TargetRpc<PlayerGeneral>("TargetSendFullParty", Bytes(new List<PartyClient>
        {
            new PartyClient("Cara", 3, 0, 0, 80, 40, true, 0), new PartyClient(WorldFixture.Hero, 1, 0, 0, 100, 50, false, 0),
        }));
        // The HUD lists Cara with the ◆ mark before her name.
        Assert.True(world.Until(() => world.Shown().Contains("Label \"◆ Cara\"")));
        // An empty party list removes every member row.
        world.TargetRpc<PlayerGeneral>("TargetSendFullParty", Bytes(new List<PartyClient>()));
        Assert.True(world.Until(() => Ui.Find("party-member-0") == null));
    }

    // 67
    [Fact]
    public void The_servers_live_events_are_listed_in_the_active_events_window()
    {
        // One event that doubles experience on the hero's own game server, which is why the window
        // says it applies on this server.
        world.TargetRpc<PlayerGeneral>("TargetLiveEvents", new[] { 2f }, new[] { true }, true, world.Servers.Game.ServerName,
            DateTimeOffset.UtcNow.ToUnixTimeSeconds(), new[] { "grind_exp" }, new[] { "e1" }, new[] { "harvest" },
            new[] { "Double experience" }, new[] { 0L }, new string[0], new int[0], new int[0], new int[0], new int[0]);
        world.Menu(0, "ActiveEvents");
        Assert.True(world.Until(() => Ui.Find("ActiveEvents/Effect/0") != null), world.Shown());
        Assert.Contains("Applies to enemy kills on this server.", world.Shown());
    }

    // 68
    [Fact]
    public void The_bag_shows_what_the_server_sent_with_its_size()
    {
        // The size message makes the bag 40 slots; it is put back to 30 at the end.
        world.TargetRpc<PlayerInventory>("TargetSendInvSize", 40, 30, 0, 0);
        OpenBag(new[] { Item(101, 5001), Item(2701, 5002) }, Item(111, 6001));
        // The count covers only the two bag items, not the worn one.
        Assert.Equal("2 / 40", Text("Items/Inventory/Count"));
        Assert.True(Ui.Find("Items/Inventory/Tile/5002") != null && Ui.Find("Items/Equipment/Tile/6001") != null, world.Shown());
        world.TargetRpc<PlayerInventory>("TargetSendInvSize", 30, 30, 0, 0);
    }

    // 69
    [Fact]
    public void A_bag_item_is_equipped_and_a_worn_one_taken_off()
    {
        OpenBag(new[] { Item(101, 5001) }, Item(111, 6001));
        Act("Items/Inventory/Tile/5001", "Items/Quick/Primary");
        // Equip is sent through the bag command with a trailing -1; unequip goes through the
        // equipment command with only two arguments.
        Assert.Equal(new object[] { 5001, "equip", -1 }, world.LastCommand("CmdInvActions").Args);
        Act("Items/Equipment/Tile/6001", "Items/Quick/Primary");
        Assert.Equal(new object[] { 6001, "unequip" }, world.LastCommand("CmdEquipmentActions").Args);
    }

    // 70
    [Fact]
    public void A_crate_is_opened_and_its_contents_shown()
    {
        OpenBag(new[] { Item(2001, 5003) });
        Act("Items/Inventory/Tile/5003", "Items/Quick/Primary");
        Assert.Equal(new object[] { 5003, "use", -1 }, world.LastCommand("CmdInvActions").Args);
        // The crate's contents are one item 110 with count 1, which the rewards window names
        // Leather Cap.
        world.TargetRpc<PlayerInventory>("TargetInsideCrate", new int[0], new int[0], new[] { 110 }, new[] { 1 }, 0, "item.name.2001");
        Assert.True(world.Until(() => Text("Rewards/Name/0") == "Leather Cap"));
    }

    // 71
    [Fact]
    public void An_item_is_sold_from_the_bag_opened_by_the_vendor()
    {
        // The bag is sent without being opened, since the vendor's sell entry opens it.
        world.TargetRpc<PlayerInventory>("TargetSendWholeInventory", Bytes(new List<InventoryItem> { Item(110, 5004) }));
        Npc("Weapon Shop");
        world.Click("vendor-menu-sell");
        Act("Items/Inventory/Tile/5004", "Items/Quick/Primary");
        Assert.Equal(new object[] { 5004, "sell", -1 }, world.LastCommand("CmdInvActions").Args);
    }

    // 72
    [Fact]
    public void An_item_is_dropped_after_confirming()
    {
        OpenBag(new[] { Item(110, 5004) });
        // Drop is found under More and goes out only after the confirmation popup.
        Act("Items/Inventory/Tile/5004", "Items/Quick/More", "Items/Quick/Action/drop", "popup-confirm");
        Assert.Equal(new object[] { 5004, "drop", -1 }, world.LastCommand("CmdInvActions").Args);
    }

    // 73
    [Fact]
    public void Items_are_locked_and_marked_as_trash_on_the_server()
    {
        // Marks are cleared first so the bag starts with nothing locked or trashed.
        world.TargetRpc<PlayerInventory>("TargetTrashMarks", new int[0], new int[0], true);
        OpenBag(new[] { Item(101, 5001), Item(110, 5004) });
        Act("Items/Inventory/Tile/5001", "Items/Detail/Review/Lock");
        // The lock is carried in the third array and the trash mark, below, in the first.
        Assert.Equal(new object[] { new int[0], new int[0], new[] { 5001 }, new int[0] }, world.LastCommand("CmdTrashMarks").Args);
        // Clearing makes sure the next CmdTrashMarks comes from the trash click.
        world.ClearCommands();
        world.Click("Items/Detail/Review/Trash");
        Assert.Equal(new object[] { new[] { 5004 }, new int[0], new int[0], new int[0] }, world.LastCommand("CmdTrashMarks").Args);
        // The server confirms 5004 as trash and 5001 as locked, so the bag header counts one
        // trashed item.
        world.TargetRpc<PlayerInventory>("TargetTrashMarks", new[] { 5004 }, new[] { 5001 }, true);
        Assert.True(world.Until(() => Text("Items/Bag/Trash") == "Trash: 1 ▾"));
        world.TargetRpc<PlayerInventory>("TargetTrashMarks", new int[0], new int[0], true);
    }

    // 74
    [Fact]
    public void A_bag_slot_is_bought_with_gold()
    {
        // 100000 gold makes sure the slot can be paid for; gold goes back to 0 at the end.
        world.TargetRpc<PlayerInventory>("TargetSetGoldInPlayer", 100000L, true);
        OpenBag(new[] { Item(101, 5001) });
        Act("Items/Inventory/ExpandSlot", "Items/Inventory/ExpandPopup/Gold/Buy", "popup-confirm");
        Assert.Equal(true, world.LastCommand("CmdExpand_gold").Args[0]); // the bag; false is the bank
        // The server grows the bag to 31 with one bought slot; the count then reads "1 / 31" for
        // the single item.
        world.TargetRpc<PlayerInventory>("TargetSendInvSize", 31, 30, 1, 0);
        Assert.True(world.Until(() => Text("Items/Inventory/Count") == "1 / 31"));
        world.TargetRpc<PlayerInventory>("TargetSendInvSize", 30, 30, 0, 0);
        world.TargetRpc<PlayerInventory>("TargetSetGoldInPlayer", 0L, false);
    }

    // 75: a satchel and a work meal are used from the bag; worn boss jewellery switches its orb boost.
    [Theory]
    [InlineData(29830, 0, "tailoring_v1,material_limit_v1,satchel_use_v1", "Items/Quick/Primary", "CmdUseSatchel")]
    [InlineData(29816, 0, "cooking_meals", "Items/Quick/Primary", "CmdEatWorkMeal")]
    [InlineData(117, 57, "orb_loop_v1", "Items/Quick/Action/boss-boost", "CmdSetBossJewelBoost")]
    public void Satchels_meals_and_boss_jewel_boosts_reach_the_server(int id, int bossMod, string features, string action, string command)
    {
        using IDisposable flags = world.Features(features);
        // A non-zero bossMod means the item is worn, carrying that modifier; otherwise it sits in
        // the bag.
        bool worn = bossMod != 0;
        InventoryItem item = Item(id, 5010, worn ? new[] { bossMod } : null);
        if (worn) OpenBag(new InventoryItem[0], item);
        else OpenBag(new[] { item });
        // A worn item's action is under More on its equipment tile; a bag item's is clicked
        // straight from the quick bar.
        Act(worn ? new[] { "Items/Equipment/Tile/5010", "Items/Quick/More", action } : new[] { "Items/Inventory/Tile/5010", action });
        Assert.Equal(5010, world.LastCommand(command).Args[0]);
    }

    // 76
    [Fact]
    public void An_items_card_and_full_description_show_its_stats_and_value()
    {
        OpenBag(new[] { Item(101, 5001) });
        world.Click("Items/Inventory/Tile/5001");
        Assert.Equal("Training Sword", Text("Items/Detail/Name"));
        Assert.Contains("Label \"Physical damage\"", world.Shown());
        world.Click("Items/Quick/Info");
        // The full description sums up the requirements as level, class and a value.
        Assert.Equal("Lv. 1 · Warrior · 4", Text("Items/Description/Section/Requirements/Summary"));
    }

    // 77 (making a link; its name lookup and opening from chat are left out, see the report)
    [Fact]
    public void An_item_link_is_made_and_put_in_the_chat_draft()
    {
        // Whether the chat was open is noted, so the test can close it afterwards only if it
        // opened it.
        bool chatOpen = Ui.Find("chat-message") != null;
        OpenBag(new[] { Item(110, 5004) });
        Act("Items/Inventory/Tile/5004", "Items/Quick/More", "Items/Quick/Action/link");
        Assert.Equal(5004, world.LastCommand("CmdRequestItemLink").Args[0]);
        world.TargetRpc<PlayerGeneral>("TargetItemLinkResult", 5004, "AB12");
        // The server's link code is placed into the chat draft wrapped as #itemref@…#.
        Assert.True(world.Until(() => (Ui.Find("chat-message") as UnityEngine.UIElements.TextField)?.value == "#itemref@AB12#"));
        // The draft is emptied so later chat tests start blank.
        world.Type("chat-message", "");
        if (!chatOpen) world.Click("chat-close");
    }

    // 78
    [Fact]
    public void The_bank_is_opened_at_its_npc_and_an_item_withdrawn()
    {
        Npc("Bank");
        // At the bank NPC, the menu's buy entry opens the bank.
        world.Click("vendor-menu-buy");
        world.LastCommand("CmdOpenBank");
        world.TargetRpc<PlayerInventory>("TargetBankList", Bytes(new List<InventoryItem> { Item(113, 5200) }), true);
        world.Click("bank-item-5200");
        // A withdrawal is sent as operation 2 with the item's uid.
        Assert.Equal(new object[] { 2, 5200 }, world.LastCommand("CmdOperBank").Args);
    }

    // 79
    [Fact]
    public void The_vendors_stock_is_listed_and_an_item_bought()
    {
        world.TargetRpc<PlayerInventory>("TargetSetGoldInPlayer", 1000L, true);
        GameObject npc = Npc("Weapon Shop");
        world.Click("vendor-menu-buy");
        // The stock request carries the NPC object the hero tapped.
        Assert.Same(npc, world.LastCommand("CmdrequestNPCVendorItems").Args[0]);
        // Stock of items 110 and 2701; the first row is 110, Leather Cap.
        world.TargetRpc<PlayerBuyingFromNPC>("TargetGetStoreItems", new[] { 110, 2701 });
        Assert.True(world.Until(() => Text("vendor-name-0") == "Leather Cap"));
        Act("vendor-item-0", "Items/Quick/Primary");
        Assert.Equal(110, world.LastCommand("CmdBuyItem").Args[0]);
        world.TargetRpc<PlayerInventory>("TargetSetGoldInPlayer", 0L, false);
    }

    // 80
    [Fact]
    public void A_sold_item_is_bought_back_from_the_vendor()
    {
        world.TargetRpc<PlayerInventory>("TargetSetGoldInPlayer", 1000L, true);
        Npc("Weapon Shop");
        world.Click("vendor-menu-buyback");
        world.LastCommand("CmdBuyBackItems");
        // A bought-back entry is sent: item 112 as uid 5100, sold for 3.
        var sold = new buyBack { playerID = WorldFixture.Hero, InventoryItem = Item(112, 5100), price_sold = 3 };
        world.TargetRpc<PlayerBuyingFromNPC>("TargetGetBuyBackItems", Bytes(new List<buyBack> { sold }), false);
        Assert.True(world.Until(() => Text("vendor-name-0") == "Leather Gloves"));
        Act("vendor-item-0", "Items/Quick/Primary");
        Assert.Equal(5100, world.LastCommand("CmdBuyBackItem").Args[0]);
        world.TargetRpc<PlayerInventory>("TargetSetGoldInPlayer", 0L, false);
    }

    /// <summary>
    /// Builds an item with the given id, uid and modifiers; null modifiers become an empty list,
    /// and the other fields are fixed.
    /// </summary>
    static InventoryItem Item(int id, int uid, int[] mods = null) =>
        new InventoryItem(id, uid, (mods ?? new int[0]).ToList(), 0, 100, 0, 0, 0, "");

    /// <summary>
    /// Null when the element is missing or is not a text element, so Until can keep polling.
    /// </summary>
    static string Text(string name) => (Ui.Find(name) as UnityEngine.UIElements.TextElement)?.text;

    /// <summary>
    /// Sends the whole equipment list, replacing what was worn; called with no items, it clears it.
    /// </summary>
    void Equip(params InventoryItem[] worn) =>
        world.TargetRpc<PlayerInventory>("TargetSendWholeEquipment", Bytes(worn.ToList()));

    // The server sends the bag and what is worn; the hero opens the bag from the HUD.
    void OpenBag(InventoryItem[] bag, params InventoryItem[] worn)
    {
        world.TargetRpc<PlayerInventory>("TargetSendWholeInventory", Bytes(bag.ToList()));
        Equip(worn);
        // Gives the client time to take in both lists before the bag is opened.
        world.Frames(0.3);
        ShowBag();
    }

    // The bag opened from the HUD, on its All filter.
    void ShowBag()
    {
        world.Click("hud-shortcut-OpenBag");
        Assert.True(world.Until(() => Ui.Find("Items/Close") != null), world.Shown());
        // Picks the All filter when the filter bar exists, so tiles of every kind are shown.
        if (Ui.Find("Items/Bag/Filter/All") != null) world.Click("Items/Bag/Filter/All");
    }

    // Clicks each element in turn.
    void Act(params string[] names)
    {
        foreach (string name in names) world.Click(name);
    }

    /// <summary>
    /// Presses the key for half a second, then releases it and waits a little so movement settles.
    /// </summary>
    void Hold(KeyCode key)
    {
        Engine.SetKey(key, true);
        world.Frames(0.5);
        Engine.SetKey(key, false);
        world.Frames(0.2);
    }

    /// <summary>
    /// Waits until the HUD names the sender, then accepts the first invite slot.
    /// </summary>
    void AcceptInvite(string from)
    {
        Assert.True(world.Until(() => Text("hud-invite-from") == from), world.Shown());
        world.Click("hud-invite-accept-0");
    }

    // The hero taps the server's NPC of that kind, which opens its menu.
    GameObject Npc(string kind)
    {
        GameObject npc = world.TapNpc(kind);
        // The menu's buy entry appearing shows the NPC's menu is open.
        Assert.True(world.Until(() => Ui.Find("vendor-menu-buy") != null), world.Shown());
        return npc;
    }

    // The start's drop, the kind the client knows, spawned by the server here; its copies sit under an inactive
    // holder like the server's players. Spawn returns the server's copy once the client has its own.
    static GameObject DropPrefab => ObjectHelper.Current._ServerNetworkManager.spawnPrefabs.First(prefab => prefab.name == "Drop");

    /// <summary>
    /// Created once, on first use, and kept across scene loads; every spawned copy sits under it.
    /// </summary>
    static readonly Lazy<GameObject> Holder = new Lazy<GameObject>(() =>
    {
        var holder = new GameObject("Spawned by the game server");
        holder.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(holder);
        return holder;
    });

    /// <summary>
    /// Creates a networked copy of a prefab on the server and waits for the client to receive it.
    /// </summary>
    GameObject Spawn(GameObject prefab, Vector3 at, Action<GameObject> set)
    {
        GameObject copy = UnityEngine.Object.Instantiate(prefab, Holder.Value.transform);
        copy.transform.position = at;
        set(copy);
        NetworkServer.Spawn(copy);
        uint id = copy.GetComponent<NetworkIdentity>().netId;
        // The id is recorded so Dispose can destroy the object after the test.
        spawned.Add(id);
        // Returns only after the client holds an object with that net id.
        Assert.True(world.Until(() => NetworkClient.spawned.ContainsKey(id)));
        return copy;
    }
}
