/*
 * Feeds BestiaryClientModel hand-built BestiaryMessage values, either directly or serialized
 * through ApplyBytes, and checks what it reports afterwards. A message with CountersOnly false
 * loads the catalogue, and later CountersOnly messages patch known monsters and kill counts on top
 * of it. The helpers reduce each case to mob ids, drop visibility, item ids and kills.
 */
using System.Collections.Generic;

public class BestiaryClientModelTests
{
    static BestiaryDropEntry Drop(bool hidden) => new BestiaryDropEntry { Material = material.material_translation.slime_core, Hidden = hidden };

    static BestiaryCatalogueEntry Monster(int mobId, BestiaryDropEntry[] drops, int[] items = null) =>
        new BestiaryCatalogueEntry { MobId = mobId, Name = "Mob " + mobId, Stats = new float[8], Drops = drops, ItemIds = items };

    static BestiaryMessage Message(int version, bool countersOnly, BestiaryCatalogueEntry[] monsters, params (int mob, int kills)[] counters)
    {
        var message = new BestiaryMessage { Version = version, CountersOnly = countersOnly };
        message.Catalogue.AddRange(monsters);
        foreach (var (mob, kills) in counters) message.Counters.Rows.Add(new BestiaryMonsterRow { MobId = mob, Kills = kills });
        return message;
    }

    /// <summary>
    /// With version 3 and one kill, the two unhidden drops plus item 5 make 3 found. All four drop
    /// slots, the null one included, plus both item ids make 6 slots, so item 0 adds a slot but no
    /// find. With no kill, or under version 2, nothing is counted.
    /// </summary>
    [Theory]
    [InlineData(3, 1, 3, 6)]
    [InlineData(3, 0, 0, 0)]
    [InlineData(2, 1, 0, 0)]
    public void Found_slots_count_visible_drops_and_real_items_of_a_met_monster_under_discovery(int version, int kills, int found, int total)
    {
        var model = new BestiaryClientModel();
        model.ApplyMessage(Message(version, false,
            new[] { Monster(7, new[] { Drop(false), Drop(false), Drop(true), null }, new[] { 5, 0 }) }, (7, kills)));

        Assert.Equal(found, model.FoundSlots(7, out int slots));
        Assert.Equal(total, slots);
    }

    [Fact]
    public void Book_totals_count_met_monsters_and_never_call_a_slotless_one_complete()
    {
        var model = new BestiaryClientModel();
        model.ApplyMessage(Message(3, false,
            new[] { Monster(1, new[] { Drop(false) }), Monster(2, new BestiaryDropEntry[0]), Monster(3, new[] { Drop(false) }) },
            (1, 4), (2, 1)));

        // Monster 1 has been met and its one visible drop is found, so it is complete. Monster 2
        // is met but has no slots, so it adds to met without being complete. Monster 3 has no
        // kills.
        Assert.Equal(1, model.BookTotals(out int complete, out int met));
        Assert.Equal((1, 2), (complete, met));
        Assert.False(model.IsComplete(2));
    }

    [Fact]
    public void A_counter_update_reports_new_finds_patches_known_monsters_and_skips_unknown_ones()
    {
        var model = new BestiaryClientModel();
        model.ApplyMessage(Message(3, false, new[] { Monster(1, new[] { Drop(true) }), Monster(2, new[] { Drop(false) }) }, (1, 1)));

        // The update replaces monster 1's hidden drop with two visible ones. It also gives monster
        // 2 its first kill and names mob 99, which was never loaded.
        model.ApplyMessage(Message(3, true,
            new[] { new BestiaryCatalogueEntry { MobId = 1, Drops = new[] { Drop(false), Drop(false) } },
                    new BestiaryCatalogueEntry { MobId = 99, Drops = new[] { Drop(false) } } },
            (2, 1)));

        // The three finds are monster 1's two newly shown drops and the drop revealed by monster
        // 2's first kill. Mob 99 is neither added nor counted.
        Assert.Equal(3, model.NewFinds);
        Assert.Null(model.FindMonster(99));
        Assert.Equal(2, model.Catalogue.Count);

        // A repeat kill that reveals nothing new takes the fast path and reports no finds.
        model.ApplyMessage(Message(3, true, new BestiaryCatalogueEntry[0], (2, 5)));
        Assert.Equal(0, model.NewFinds);
        Assert.Equal(5, model.KillsOf(2));
    }

    [Fact]
    public void A_find_notice_waits_30_seconds_and_for_the_window_to_be_closed()
    {
        var model = new BestiaryClientModel();
        model.ApplyMessage(Message(3, false, new[] { Monster(1, new[] { Drop(false) }) }));
        model.ApplyMessage(Message(3, true, new BestiaryCatalogueEntry[0], (1, 1)));

        // The notice from the first kill is held while the window is open and given once it is
        // closed. After that it is refused at 29 seconds and given again at 30.
        Assert.False(model.TakeFindNotice(0f, true));
        Assert.True(model.TakeFindNotice(0f, false));
        Assert.False(model.TakeFindNotice(29f, false));
        Assert.True(model.TakeFindNotice(30f, false));
    }

    [Fact]
    public void An_unreadable_payload_leaves_the_book_as_it_was()
    {
        var model = new BestiaryClientModel();
        model.ApplyMessage(Message(3, false, new[] { Monster(1, new[] { Drop(false) }) }, (1, 2)));

        Assert.False(model.ApplyBytes(new byte[] { 1, 2, 3 }));
        Assert.False(model.ApplyBytes(System.Array.Empty<byte>()));

        Assert.True(model.HasData);
        Assert.Equal(2, model.KillsOf(1));
        // A readable message is accepted even with an empty catalogue, and after it the window
        // cannot open.
        Assert.True(model.ApplyBytes(BestiaryMessage.Serialize(Message(3, false, new BestiaryCatalogueEntry[0]))));
        Assert.False(model.CanOpenWindow);
    }

    [Fact]
    public void Treasure_lures_pair_with_materials_by_index_once_each()
    {
        var model = new BestiaryClientModel();
        var message = Message(3, false, new BestiaryCatalogueEntry[0]);
        // By index the pairs are 4-10, 6-11, 4-12 and 4-10 again. The fifth material has no lure,
        // and the repeated pair is listed only once.
        message.TreasureMaterials = new[] { 4, 6, 4, 4, 4 };
        message.TreasureLures = new[] { 10, 11, 12, 10 };
        model.ApplyMessage(message);

        Assert.Equal(new List<int> { 10, 12 }, model.TreasureLuresOf((material.material_translation)4));
        Assert.Equal(BestiaryRules.Rarity.Mythic, BestiaryClientModel.ItemRarity(new BestiaryCatalogueEntry { ItemRarities = new byte[] { 0 } }, 1));
    }
}
