/*
 * Plays crafting, smelting, cooking, gathering, fishing, smithing, shard upgrades, enchant
 * transfer, potion infusion and extracts, pets and minions, quests, the bestiary and stat pins in
 * the shared world. Materials, Bag and Item replace the client's materials and inventory through
 * TargetRpcs, Log sends a one-quest log, and Shows waits for a label's text with rich-text tags
 * stripped by Text. Each test opens its window, checks the Command sent, answers as the server
 * would, then sends empty lists or default values so the next test starts clean.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StandIn;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using Kind = material.material_translation;
using static WorldFixture;

// Crafting, gathering and fishing, pets and minions, quests and the bestiary (jobs.md §2 F, G, I), played in the
// shared world. Panels open from the HUD menu; a station, node, fishing spot or service NPC is a world object the
// empty maps do not hold, so those jobs start at the game's own entry point that tapping one calls.
[Collection("World")]
public class CraftQuestJobTests
{
    readonly WorldFixture world;

    public CraftQuestJobTests(WorldFixture world)
    {
        this.world = world;
        world.ClearCommands();
    }

    [Fact]
    public void Craft_all_sends_rounds_while_the_materials_last()
    {
        // With 110 residue, the max button asks for 4 crafts in the first round.
        Materials((Kind.temper_residue, 110));
        world.Menu(0, "Crafting");
        world.Click("recipe-2210");
        world.Click("craft-max");
        world.Click("craft-submit");
        world.Click("craft-confirm");
        // The Command carries the recipe id and the round's count.
        Assert.Equal(new object[] { 2210, 4 }, world.LastCommand("CmdCraftRecipe").Args);

        // Each reply with materials left sends the next round; the last one ends the batch.
        Materials((Kind.temper_residue, 60));
        world.TargetRpc<PlayerGeneral>("TargetCraftingComplete", true, 2210);
        // The next round is sent only when the reply arrives, so the test waits for the second
        // Command.
        Assert.True(world.Until(() => world.CommandsNamed("CmdCraftRecipe").Count == 2));
        Assert.Equal(new object[] { 2210, 2 }, world.LastCommand("CmdCraftRecipe").Args);
        Materials((Kind.temper_residue, 10));
        world.TargetRpc<PlayerGeneral>("TargetCraftingComplete", true, 2210);
        // With 10 residue left no round follows; the button goes back to "Craft" and the Command
        // count stays at 2.
        Shows("craft-submit", "Craft");
        Assert.Equal(2, world.CommandsNamed("CmdCraftRecipe").Count);
        world.Click("craft-close");
        // An empty material list clears what the test gave.
        Materials();
    }

    [Fact]
    public void Smelting_at_the_forge_sends_an_order_and_shows_its_result()
    {
        Materials((Kind.t_ore, 20));
        world.TapNpc("Forge");
        world.Click("recipe-9100");
        world.Click("craft-submit");
        world.Click("craft-confirm");
        object[] smelt = world.LastCommand("CmdSmelt").Args;
        // Arguments after the first are the recipe and the count; the first is sent back in the
        // reply below.
        Assert.Equal(new object[] { 9100, 1 }, smelt.Skip(1));

        // The reply carries the first Command argument back, then the chat result and the
        // completion arrive.
        world.TargetRpc<PlayerInventory>("TargetSmeltReplyOrder", smelt[0]);
        // The two values become the made and failed counts in the status line.
        world.TargetRpc<PlayerGeneral>("TargetSendToChat_vars", "server.smelt.done", new[] { "1", "0" });
        world.TargetRpc<PlayerGeneral>("TargetCraftingComplete", true, 9100);
        Shows("craft-status", "Bars made: 1. Failed: 0.");
        world.Click("craft-close");
        Materials();
    }

    [Fact]
    public void Cooking_broth_at_the_fire_sends_the_ingredients_seen()
    {
        // A profession entry is sent before the fire is tapped, and it is cleared with "{}" at the
        // end.
        world.TargetRpc<PlayerGeneral>("TargetUpdateProfessions", "{\"Skills\":[{\"Skill\":6,\"Level\":1}]}", 0, true);
        Materials((Kind.stock_harbour_fields, 1), (Kind.slime_core, 10), (Kind.worm, 4));
        world.TapNpc("Cooking Fire");
        world.Click("recipe-9200");
        world.Click("craft-submit");
        world.Click("craft-confirm");
        // Two slime cores: the most held part, taken twice while half of it beats the next one.
        Assert.Equal(new object[] { 9200, 1, (int)Kind.slime_core, (int)Kind.slime_core }, world.LastCommand("CmdCookStock").Args);

        world.TargetRpc<PlayerGeneral>("TargetSendToChat_vars", "server.cooking.stock.result", new[] { "1", "0" });
        world.TargetRpc<PlayerGeneral>("TargetCraftingComplete", true, 9200);
        Shows("craft-status", "Broth made 1. Failed 0.");
        world.Click("craft-close");
        world.TargetRpc<PlayerGeneral>("TargetUpdateProfessions", "{}", 0, true);
        Materials();
    }

    [Fact]
    public void Tapping_a_node_in_range_asks_to_gather_it()
    {
        GatheringNode node = Thing<GatheringNode>();
        // The hero stands half a unit from the node, so the tap is in range.
        world.WalkTo(node.transform.position + Vector3.right * 0.5f);
        world.Tap(node.transform.position);
        // The only argument is the node's network id.
        Assert.Equal(new object[] { node.netId }, world.LastCommand("CmdStartGathering").Args);
    }

    [Fact]
    public void Fishing_casts_with_the_hook_at_the_spot_and_shows_the_catch()
    {
        var data = new FishingData();
        data.LuresList.Add(new IntIntPair(1, 5));
        world.TargetRpc<PlayerGeneral>("TargetUpdateFishingData", Bytes(data));
        // Waits until the client counts 5 of lure 1 before going to the spot.
        Assert.True(world.Until(() => world.Client<PlayerGeneral>()._fishingData.GetLureCount(1) == 5));
        FishingSpot spot = Thing<FishingSpot>();
        world.WalkTo(spot.transform.position + Vector3.up);
        world.Tap(spot.transform.position);
        world.Click("cast-button");
        // Lets time pass before the casting state is clicked.
        world.Frames(0.3);
        world.Click("state-casting");
        object[] cast = world.LastCommand("CmdStartFishing").Args;
        // The first argument is lure 1 and the third is the spot's network id; the second is not
        // checked.
        Assert.Equal(1, cast[0]);
        Assert.Equal(spot.netId, cast[2]);

        world.TargetRpc<PlayerGeneral>("TargetFishingResult", true, 1, 0.3f, 12f, 0.8f, 10, false, false, true);
        Shows("result-fish-name", "Pondling");
        Shows("result-title", "CATCH!");
        world.Click("continue-button");
        world.Click("close-button");
    }

    [Fact]
    public void Fish_book_counts_the_catches_the_server_sends()
    {
        world.Menu(0, "fish");
        // No catches yet, out of 20 fish.
        Shows("progress-label", "0 / 20 caught");
        var data = new FishingData();
        // One species caught three times counts once, so the label reads "1 / 20".
        data.FishCaughtList.Add(new IntIntPair(1, 3));
        data.FishSeenList.Add(new IntIntPair(1, 3));
        world.TargetRpc<PlayerGeneral>("TargetUpdateFishingData", Bytes(data));
        Shows("progress-label", "1 / 20 caught");
        world.Click("close-button");
        world.TargetRpc<PlayerGeneral>("TargetUpdateFishingData", Bytes(new FishingData()));
    }

    [Fact]
    public void Smithing_a_reroll_sends_the_action_and_shows_the_refusal()
    {
        // With the server's kits switch off, an action works the item without a kit.
        using var flags = world.Features("smelt_v1");
        // Item 111 with uid 704, no enchants and mods 1 and 2.
        Bag(Item(111, 704, 0, 1, 2));
        Materials((Kind.b_bar, 20));
        world.TargetRpc<PlayerInventory>("TargetSmithingState", true, 80);
        EnchantUpgradePanelController.Open(ObjectHelper.Current, true);
        world.Click("eu-tab-smith");
        world.Click("eu-item-704");
        world.Click("Items/Quick/Primary");
        world.Click("eu-smith-do-4");
        world.Click("eu-smith-use");
        world.Click("eu-confirm-accept");
        object[] smith = world.LastCommand("CmdSmithAction").Args;
        // After the first argument, the Command carries action 4, uid 704 and two zeros.
        Assert.Equal(new object[] { 4, 704, 0, 0 }, smith.Skip(1));

        // The refusal's text key is shown as "Not enough bars." in the outcome label.
        world.TargetRpc<PlayerInventory>("TargetSmithResult", smith[0], 4, 704, "refused", "server.smith.no_bars");
        Shows("eu-smith-outcome", "Not enough bars.");
        world.Click("eu-close");
        // Turns smithing off and empties the bag and materials.
        world.TargetRpc<PlayerInventory>("TargetSmithingState", false, 0);
        Bag();
        Materials();
    }

    [Fact]
    public void Shard_upgrade_keeps_the_attempt_until_its_result_comes()
    {
        // The pending attempt is kept in PlayerPrefs under a key that ends with the account's
        // email, which the session RPC sends first.
        const string pending = "shard-upgrade.pending." + WorldFixture.Email;
        world.TargetRpc<PlayerInventory>("TargetShardUpgradeSession", WorldFixture.Email);
        Bag(Item(101, 701));
        Materials((Kind.shard_jw_a, 5));
        EnchantUpgradePanelController.Open(ObjectHelper.Current, true);
        world.Click("eu-item-701");
        world.Click("Items/Quick/Primary");
        world.Click("eu-action");
        world.Click("eu-confirm-accept");
        object[] upgrade = world.LastCommand("CmdShardItemUpgrade").Args;
        Assert.Equal(new object[] { 701, (int)Kind.shard_jw_a, 0, 5 }, upgrade.Skip(1));
        // While the attempt is pending, its id, the first Command argument, is stored under that
        // key.
        Assert.Equal(upgrade[0], PlayerPrefs.GetString(pending));

        world.TargetRpc<PlayerInventory>("TargetShardItemUpgradeResult", upgrade[0], 701, 71, 0, 1, "success", 0, 4, "", false);
        Shows("eu-outcome", "Success: +0 → +1.");
        // The result carrying that id removes the key.
        Assert.False(PlayerPrefs.HasKey(pending));
        world.Click("eu-close");
        Bag();
        Materials();
    }

    [Fact]
    public void Enchant_transfer_moves_from_the_material_item_to_the_target()
    {
        // Uid 702 carries 3 enchants and gives them up; uid 703 receives them.
        Bag(Item(101, 702, 3), Item(101, 703));
        EnchantUpgradePanelController.Open(ObjectHelper.Current, false);
        Shows("eu-info", "Move the enchant of the material item onto the receiving item.");
        world.Click("eu-item-702");
        world.Click("Items/Quick/Primary");
        world.Click("eu-item-703");
        world.Click("Items/Quick/Primary");
        world.Click("eu-action");
        world.Click("eu-confirm-accept");
        // The attempt goes out after the panel's three second preparation.
        Assert.Equal(new object[] { 702, 703 }, world.LastCommand("CmdEnchant_transfer", 10).Args);

        world.TargetRpc<PlayerInventory>("TargetEnchantTransferResult", true, 703);
        Shows("hud-toast-text", "Success!");
        world.Click("eu-close");
        Bag();
    }

    [Fact]
    public void Potion_infusion_sends_the_potion_and_the_recipe_materials()
    {
        // The using block turns the feature off again when the test leaves it.
        using (world.Features("potion_infusion_v1"))
        {
            world.TargetRpc<PlayerInventory>("TargetSetGoldInPlayer", 20000L, false);
            Bag(Item(2701, 700));
            Materials((Kind.slime_core, 40), (Kind.honey, 25), (Kind.blue_spore, 25));
            // Recipe 1 is marked discovered, so it can be picked.
            world.TargetRpc<PlayerGeneral>("TargetSyncPotionInfusionDiscoveries", new[] { 1 }, new int[0]);
            world.Menu(0, "PotionInfusion");
            world.Click("recipe-1");
            // The first potion is picked by itself only the first time the panel looks for one.
            if (Text("slot-card-potion-name") != "Health Potion")
            {
                world.Click("slot-card-potion");
                world.Click("infusion-potion-700");
            }
            world.Click("btn-infuse");
            // The potion uid goes with each material kind and its full held amount, 40, 25 and 25,
            // then 0.
            Assert.Equal(new object[] { 700, new[] { (int)Kind.slime_core, (int)Kind.honey, (int)Kind.blue_spore }, new[] { 40, 25, 25 }, 0 },
                world.LastCommand("CmdPotionInfusionAttempt").Args);

            world.TargetRpc<PlayerGeneral>("TargetPotionInfusionAttemptResult", true, 3, "");
            Shows("status-message", "Potion infusion succeeded.");
            world.Click("btn-close");
            // Resets gold, bag and materials inside the block, before the feature is switched off.
            world.TargetRpc<PlayerInventory>("TargetSetGoldInPlayer", 0L, false);
            Bag();
            Materials();
        }
    }

    [Fact]
    public void Making_extracts_asks_for_the_recipe_tier_and_shows_why_none_came()
    {
        using (world.Features("potion_infusion_v1,alchemy_v1"))
        {
            world.Menu(0, "PotionInfusion");
            world.Click("btn-extract");
            // The single argument is the tier asked for, 1 here.
            Assert.Equal(new object[] { 1 }, world.LastCommand("CmdMakeExtracts").Args);
            // The button reads "Stop" while the run goes on.
            Shows("btn-extract", "Stop");

            world.TargetRpc<PlayerGeneral>("TargetSendToChat", "server.alchemy.extract.none");
            Shows("status-message", "No usable Tier 1 herbs.\nGather them, or raise Alchemy and Herbalism.");
            // The server's "none" message ends the run and the button text returns.
            Shows("btn-extract", "Make extracts");
            world.Click("btn-close");
        }
    }

    [Fact]
    public void Pet_book_summons_an_owned_pet_and_shows_it_out()
    {
        // A pet's metadata as the server writes it: breeder, name, gender, metabolism, obedience, skills, -, effect, hue.
        var pet = Item(27101, 500);
        pet.meta_data = "pet[Brenna]Foxy[1]50[50]1-1-1[0]0[0]";
        world.TargetRpc<PlayerInventory>("TargetPetBook", Bytes(new List<InventoryItem> { pet }));
        world.Menu(3, "PetBook");
        Shows("pets-buy-label", "Summon");
        world.Click("pets-buy");
        // The only argument is the pet's uid, 500.
        Assert.Equal(new object[] { 500 }, world.LastCommand("CmdSummonPet").Args);

        // The server's answer is the pet in the synced roster of pets out.
        world.Server<PlayerGeneral>().pets_alive_UID.Add(500);
        // The window reacts to the synced roster change alone, with no RPC.
        Shows("pets-footer", "Pet summoned.");
        Shows("pets-buy-label", "Dismiss");
        world.Click("pets-close");
        // Takes the pet back out of the roster and empties the pet book.
        world.Server<PlayerGeneral>().pets_alive_UID.Remove(500);
        world.TargetRpc<PlayerInventory>("TargetPetBook", Bytes(new List<InventoryItem>()));
    }

    [Fact]
    public void Pet_shop_buys_a_pet_with_gems_after_the_confirmation()
    {
        world.TargetRpc<PlayerAccountInfo>("TargetPlayerIAPcurrency", 5000);
        world.Menu(3, "OpenCosmetics");
        world.Click("pet-27101");
        world.Click("pets-buy");
        world.Click("popup-confirm");
        // The Command carries the pet item id, not a uid.
        Assert.Equal(new object[] { 27101 }, world.LastCommand("CmdIAPBuyPet").Args);

        // The purchase answer arrives as one string on the IAP channel, after which the toast
        // shows.
        world.TargetRpc<PlayerAccountInfo>("TargetIAPcommChannel", "OK%0%ui.pets.buy.ok");
        Shows("hud-toast-text", "Your new pet is in the Pet Book.");
        world.Click("pets-close");
        world.TargetRpc<PlayerAccountInfo>("TargetPlayerIAPcurrency", 0);
    }

    [Fact]
    public void Minion_window_asks_for_the_book_and_sends_a_minion_out()
    {
        using (world.Features("minions_v1,minions_window"))
        {
            world.Menu(3, "PetBook");
            // Opening the window asks for the minion book with no arguments.
            Assert.Empty(world.LastCommand("CmdMinionBook").Args);
            world.TargetRpc<PlayerInventory>("TargetMinionBook",
                "{\"slots\":3,\"bank\":10,\"minions\":[{\"uid\":900,\"body\":1,\"name\":\"Grub\",\"born\":[1,1,1,1],\"stats\":[1,1,1,1],\"level\":2}]}");
            Shows("minions-card-name", "Grub");
            world.Click("minions-out");
            // The minion uid goes out in an array, as the Command's only argument.
            Assert.Equal(new object[] { new[] { 900 } }, world.LastCommand("CmdSetMinionsOut").Args);
            world.Click("pets-close");
        }
    }

    [Fact]
    public void Quest_log_and_tracker_follow_the_server_log()
    {
        world.Click("hud-quests");
        Log(QuestLogs.status.on);
        // One open quest counts as 1 of 20 in the log.
        Shows("Quests/Count", "Quest log · 1 / 20");
        Assert.True(world.Until(() => Ui.Find("Quests/Row/1002") != null));
        world.Click("Quests/Close");

        // The tracked quest's task shows on the HUD and follows its progress.
        Assert.True(world.Until(() => TaskShown() == "2/5"), TaskShown());
        // Progress 3 for the quest's first task moves the tracker from "2/5" to "3/5".
        world.TargetRpc<PlayerQuestInfo>("TargetUpdateTaskProgress", 1002, 0, 3);
        Assert.True(world.Until(() => TaskShown() == "3/5"), TaskShown());
        // Empties the log so the tracker clears for later tests.
        world.TargetRpc<PlayerQuestInfo>("TargetUpdateLog", Bytes(new List<QuestLogs>()));
    }

    [Fact]
    public void Claiming_a_finished_quest_sends_the_claim_and_shows_the_rewards()
    {
        world.Click("hud-quests");
        Log(QuestLogs.status.done);
        world.Click("Quests/Row/1002");
        Shows("Quests/Action", "Complete");
        world.Click("Quests/Action");
        // The claim carries 2 and an array holding the quest id.
        Assert.Equal(new object[] { 2, new[] { 1002 } }, world.LastCommand("CmdQuestAction").Args);

        Log(QuestLogs.status.logged);
        // The quest is sent back as logged before the reward arrives, and the rewards window names
        // the quest.
        world.TargetRpc<PlayerQuestInfo>("TargetRewardQuest", 1002);
        Shows("Rewards/Origin", "First Hunt");
        world.Click("Rewards/Close");
        // The quest window may already be closed at this point, so it is closed only if it is
        // still found.
        if (Ui.Find("Quests/Close") != null) world.Click("Quests/Close");
        world.TargetRpc<PlayerQuestInfo>("TargetUpdateLog", Bytes(new List<QuestLogs>()));
    }

    [Fact]
    public void Bestiary_opens_from_the_menu_asks_for_the_data_and_shows_the_record()
    {
        var message = new BestiaryMessage();
        message.Catalogue.Add(new BestiaryCatalogueEntry
        {
            MobId = 1, Name = "Slime", Level = 1, Stats = new float[] { 1, 0, 0, 10, 0, 0, 0, 0 },
            MapIds = new[] { "39_starting_zone" }, Drops = new[] { new BestiaryDropEntry { Material = Kind.slime_core } },
        });
        world.TargetRpc<PlayerGeneral>("TargetUpdateBestiaryData", BestiaryMessage.Serialize(message));
        // Waits until the client may open the window; the menu entry is used only after that.
        Assert.True(world.Until(() => world.Client<PlayerGeneral>().Bestiary.CanOpenWindow));
        world.Menu(0, "Bestiary");
        Assert.Empty(world.LastCommand("CmdRequestBestiaryData").Args);
        // Without counters nothing is found or complete.
        Shows("Bestiary/Total", "0 drops found · 0 of 0 monsters complete");

        // The monster's only catalogued drop is now found, so it counts as complete: 1 drop found,
        // 1 of 1 monsters.
        message.Counters.Rows.Add(new BestiaryMonsterRow { MobId = 1, Kills = 4, FoundMaterials = new List<int> { (int)Kind.slime_core } });
        world.TargetRpc<PlayerGeneral>("TargetUpdateBestiaryData", BestiaryMessage.Serialize(message));
        Shows("Bestiary/Total", "1 drops found · 1 of 1 monsters complete");
        world.Click("Bestiary/Close");
    }

    [Fact]
    public void A_stat_pinned_with_its_star_is_kept_in_the_players_preferences()
    {
        world.Menu(1, "MyStats");
        world.TargetRpc<PlayerStats>("TargetStatPoints", new int[8], 0, new int[8], 0);
        world.Click("ps-stats-edit");
        // The stat starts unpinned.
        Shows("ps-stat-star-MagicalDamage", "☆");
        world.Click("ps-stat-star-MagicalDamage");
        Shows("ps-stat-star-MagicalDamage", "★");
        // Pinning writes the stat's name into the preference string, and unpinning removes it.
        Assert.Contains("MagicalDamage", PlayerPrefs.GetString(CharacterPins.PREFERENCE));

        world.Click("ps-stat-star-MagicalDamage");
        Assert.DoesNotContain("MagicalDamage", PlayerPrefs.GetString(CharacterPins.PREFERENCE));
        world.Click("ps-selection-close");
        world.Click("ps-close-btn");
    }

    // The local player's quest log as the server sends it: quest 1002 (kill 5), tracked, 2 done.
    void Log(QuestLogs.status status) =>
        world.TargetRpc<PlayerQuestInfo>("TargetUpdateLog", Bytes(new List<QuestLogs> { new QuestLogs(1002, 0, new List<int> { 2 }, status, true, null) }));

    /// <summary>
    /// Joins the texts of all labels under the first HUD task with '/', so a tracker reading "2"
    /// and "5" gives "2/5"; null while the element is absent.
    /// </summary>
    static string TaskShown() =>
        Ui.Find("hud-task-0") is VisualElement task ? string.Join("/", task.Query<Label>().ToList().Select(label => label.text)) : null;

    /// <summary>
    /// Replaces the whole material list; called with no arguments, it sends an empty list, which
    /// the tests use to clean up.
    /// </summary>
    void Materials(params (Kind kind, int amount)[] held) =>
        world.TargetRpc<PlayerInventory>("TargetGetMaterials", Bytes(held.Select(h => new material(h.kind, h.amount)).ToList()));

    /// <summary>
    /// Replaces the whole inventory; with no items it empties the bag.
    /// </summary>
    void Bag(params InventoryItem[] items) => world.TargetRpc<PlayerInventory>("TargetSendWholeInventory", Bytes(items.ToList()));

    /// <summary>
    /// Mods go in as a list and enchants as a count; the constructor's other numbers are zero and
    /// its text is empty.
    /// </summary>
    static InventoryItem Item(int id, int uid, int enchants = 0, params int[] mods) =>
        new InventoryItem(id, uid, mods.ToList(), 0, 0, enchants, 0, 0, "");

    /// <summary>
    /// Waits for the exact text; on failure the message gives what the label shows and everything
    /// the world shows.
    /// </summary>
    void Shows(string name, string text) =>
        Assert.True(world.Until(() => Text(name) == text), name + " shows \"" + Text(name) + "\"\n" + world.Shown());

    // The text a label shows, without its rich-text tags.
    static string Text(string name) =>
        Ui.Find(name) is TextElement label ? System.Text.RegularExpressions.Regex.Replace(label.text ?? "", "<[^>]*>", "") : null;
}
