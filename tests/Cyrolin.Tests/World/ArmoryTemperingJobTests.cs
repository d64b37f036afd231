/*
 * Drives the Armory's loadout sets and the tempering window through the shared world fixture.
 * OpenArmory replays the server's bank answer and set sync, with Sets building the two-set payload
 * the server would send, and later syncs reuse Sets to show each change. The tempering test
 * changes server seasonal fields and the client's inventory and materials, then restores them in
 * finally. The "World" collection shares one fixture across these classes, so whatever a test
 * leaves behind is seen by the tests that follow.
 */
using System;
using System.Collections.Generic;
using StandIn;
using UnityEngine;
using UnityEngine.UIElements;
using static WorldFixture;

// The Armory and tempering (jobs.md §2: 41, 42, 91). The Armory opens from the HUD menu, the tempering window at
// its NPC; each test does the job, checks the Command the game server got, answers as the server would and checks
// what the window shows, then closes what it opened and puts back any server value it changed.
[Collection("World")]
public class ArmoryTemperingJobTests
{
    readonly WorldFixture world;

    /// <summary>
    /// xUnit builds a new instance for each test, so clearing here leaves LastCommand seeing only
    /// this test's Commands.
    /// </summary>
    public ArmoryTemperingJobTests(WorldFixture world)
    {
        this.world = world;
        world.ClearCommands();
    }

    // The Armory from the HUD menu; the server answers its bank check and sends the hero's sets.
    void OpenArmory(ArmoryPlayerData sets)
    {
        // Keeps the current data object so the wait below can tell when the sync has replaced it;
        // the check is by reference, so a fresh object with the same content still counts.
        ArmoryPlayerData shown = world.Client<PlayerGeneral>().armoryData;
        world.Menu(1, "Armory");
        // The bank check is answered with an empty item list before the sets arrive.
        world.TargetRpc<PlayerInventory>("TargetBankList", Bytes(new List<InventoryItem>()), false);
        world.TargetRpc<PlayerGeneral>("TargetSyncLoadouts", Bytes(sets));
        // Until returns false when the wait runs out, which Assert.True turns into a failure.
        Assert.True(world.Until(() => world.Client<PlayerGeneral>().armoryData != shown));
    }

    // Two sets: the first open (with its name and saved item uid, if any), the second locked unless unlocked.
    static ArmoryPlayerData Sets(int saved = 0, bool secondUnlocked = false, string name = null)
    {
        // Only the first set carries a name and a saved uid; with saved left at 0 it is sent back
        // as empty, which the window shows with the empty hint.
        var first = new ArmoryLoadoutSlot { slotIndex = 0, isUnlocked = true, loadoutName = name };
        first.itemUids[0] = saved;
        return new ArmoryPlayerData
        {
            dataLoaded = true,
            slots = { first, new ArmoryLoadoutSlot { slotIndex = 1, isUnlocked = secondUnlocked } }
        };
    }

    /// <summary>
    /// Expected captions go through the localization helper with the English text as fallback
    /// instead of being compared as literals.
    /// </summary>
    static string L(string key, string fallback) => ArmoryLocalizationHelper.LocalizeWithFallback(key, fallback);

    // 41
    [Fact]
    public void Worn_gear_is_saved_into_a_set_and_the_set_equipped()
    {
        OpenArmory(Sets());
        world.Click("armory-set-0");
        world.Click("btn-save");
        // The first argument is the index of the set clicked, 0 for the first set.
        Assert.Equal(0, world.LastCommand("CmdSaveLoadout").Args[0]);
        // The server's reply says set 0 now holds item uid 4242, which gives the equip button
        // something to equip.
        world.TargetRpc<PlayerGeneral>("TargetSyncLoadouts", Bytes(Sets(saved: 4242)));
        world.Click("btn-equip");
        Assert.Equal(0, world.LastCommand("CmdEquipLoadout").Args[0]);
        world.TargetRpc<PlayerGeneral>("TargetEquipLoadoutResult", (int)ArmoryEquipResult.Success, "");
        world.Shows("confirm-message", L("ui.armory.equip.success", "Loadout equipped successfully."));
        world.Click("message-close");
        world.Click("btn-close");
    }

    // 41
    [Fact]
    public void A_set_is_renamed_and_then_cleared_after_confirming()
    {
        OpenArmory(Sets(saved: 4242));
        world.Click("armory-set-0");
        world.Type("loadout-name-field", "Tank_2");
        // The rename is submitted with Return in the name field; there is no button press.
        Assert.Null(Ui.Key(KeyCode.Return, "loadout-name-field"));
        Assert.Equal(new object[] { 0, "Tank_2" }, world.LastCommand("CmdRenameLoadout").Args);
        world.TargetRpc<PlayerGeneral>("TargetSyncLoadouts", Bytes(Sets(saved: 4242, name: "Tank_2")));
        world.Shows("armory-set-0", "Tank_2");
        world.Click("btn-clear");
        world.Click("confirm-yes");
        Assert.Equal(0, world.LastCommand("CmdClearLoadout").Args[0]);
        // Sets() with its defaults sends set 0 back empty, which is what the clear should produce.
        world.TargetRpc<PlayerGeneral>("TargetSyncLoadouts", Bytes(Sets()));
        world.Shows("armory-set-0", L("ui.armory.empty.hint", "Empty · Save worn equipment here"));
        world.Click("btn-close");
    }

    // 41
    [Fact]
    public void A_locked_set_is_bought_only_with_enough_gems()
    {
        OpenArmory(Sets());
        world.Click("armory-set-1");
        // With no gems on the account, tapping the locked set shows the no-gems message instead of
        // a purchase confirmation.
        world.Shows("confirm-message", L("ui.items.expand.no_gems", "Not enough gems"));
        world.Click("message-close");
        // Gives the account 600 gems and waits until the client holds them before tapping the set
        // again.
        world.TargetRpc<PlayerAccountInfo>("TargetPlayerIAPcurrency", 600);
        Assert.True(world.Until(() => world.Client<PlayerAccountInfo>().PlayerIAPcurrency == 600));
        world.Click("armory-set-1");
        world.Click("confirm-yes");
        Assert.Equal(1, world.LastCommand("CmdPurchaseSlot").Args[0]);
        world.TargetRpc<PlayerGeneral>("TargetSyncLoadouts", Bytes(Sets(secondUnlocked: true)));
        world.Shows("armory-set-1", L("ui.armory.empty.hint", "Empty · Save worn equipment here"));
        // Puts the gem balance back to 0 for later tests.
        world.TargetRpc<PlayerAccountInfo>("TargetPlayerIAPcurrency", 0);
        world.Click("btn-close");
    }

    // 42
    [Fact]
    public void A_shared_build_puts_its_link_into_the_chat_draft()
    {
        OpenArmory(Sets(saved: 4242));
        world.Click("armory-set-0");
        world.Click("btn-share");
        // The share Command is looked up, but its arguments are not checked.
        world.LastCommand("CmdShareBuild");
        world.TargetRpc<PlayerGeneral>("TargetShareBuildResult", "b41d");
        // The code the server returns ends up in the chat draft as "#loadout@b41d#"; on failure,
        // world.Shown() supplies the message.
        Assert.True(world.Until(() => (Ui.Find("chat-message") as TextField)?.value.Contains("#loadout@b41d#") == true), world.Shown());
        // Empties the draft so the link does not carry over into later chat tests.
        world.Type("chat-message", "");
        world.Click("chat-close");
        world.Click("btn-close");
    }

    // 91
    [Fact]
    public void An_item_is_tempered_at_the_npc_and_the_new_tier_shows()
    {
        PlayerGeneral server = world.Server<PlayerGeneral>();
        (int season, bool track) = (server.seasonalCurrentSeason, server.seasonalItemTrackActive);
        // The old values are kept in the tuple above and written back in finally, even if an
        // assert fails.
        server.seasonalCurrentSeason = 1;
        server.seasonalItemTrackActive = true;
        // Keeps the client's current item and material lists so finally can send them back.
        Inventory inventory = ObjectHelper.Current.Inventory;
        (List<InventoryItem> bag, List<material> materials) = (inventory.InventoryList, inventory.MaterialsList);
        try
        {
            // The server fields reach the client by sync, so the test waits before going on.
            Assert.True(world.Until(() => world.Client<PlayerGeneral>().seasonalItemTrackActive));
            // Two temper essences are held; after one temper the header count drops to 1.
            world.TargetRpc<PlayerInventory>("TargetGetMaterials", Bytes(new List<material> { new material(material.material_translation.temper_essence, 2) }));
            var blade = new InventoryItem(30000, 7001, new List<int> { 1 }, 0, 100, 0, 0, 0, "");
            world.TargetRpc<PlayerInventory>("TargetSendWholeInventory", Bytes(new List<InventoryItem> { blade }));
            // Waits until uid 7001 is in the client inventory, so the tempering window can list
            // it.
            Assert.True(world.Until(() => inventory.InventoryList.Exists(item => item.itemUniqueID == 7001)));
            world.TapNpc("Tempering");
            // The consent prompt may not appear; the test waits for it only briefly and clicks it
            // only when it shows.
            if (world.Until(() => Can("temper-consent-ok"), 1)) world.Click("temper-consent-ok");
            world.Click("temper-cta");
            Assert.Equal(7001, world.LastCommand("CmdTemperItem").Args[0]);
            // The server's result names uid 7001, after which the window shows tier count 1 for
            // the first mod.
            world.TargetRpc<PlayerGeneral>("TargetTemperAttemptResult", true, 0, 1, false, "", 7001, 1);
            world.Shows("temper-mod-0-tier-count", "1");
            world.Shows("temper-header-essence-qty", "1");
            world.Click("temper-close-btn");
        }
        finally
        {
            (server.seasonalCurrentSeason, server.seasonalItemTrackActive) = (season, track);
            // Resends the item and material lists kept at the start, undoing the blade and the
            // essences.
            world.TargetRpc<PlayerInventory>("TargetSendWholeInventory", Bytes(bag));
            world.TargetRpc<PlayerInventory>("TargetGetMaterials", Bytes(materials));
        }
    }
}
