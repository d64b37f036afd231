/*
 * Checks the static effects table: its row count, exact lookup by id, strict ordinal order, each
 * row's frame, duration and hold ranges, and that every id another table points at resolves to a
 * row. Ids of the form "base@piece" are cut back to their base before lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public class VfxTableTests
{
    /// <summary>
    /// Keeps the text before the first '@'; an id without '@' comes back whole, so "am_bird" stays
    /// "am_bird".
    /// </summary>
    static string Base(string id) => id.Split('@')[0];

    [Fact]
    public void Find_looks_ids_up_exactly()
    {
        Assert.Equal(278, VfxTable.ALL.Length);
        Assert.Equal("am_bird", VfxTable.Find("am_bird").Id);
        // Lookup does no case folding: the upper-case form of a real id finds nothing.
        Assert.Null(VfxTable.Find("AM_BIRD"));
        Assert.Null(VfxTable.Find("00-aurora-fall"));
        Assert.Throws<ArgumentNullException>(() => VfxTable.Find(null));
    }

    [Fact]
    public void Rows_are_unique_sorted_and_playable()
    {
        var all = VfxTable.ALL;
        // Each id must compare strictly below the next, which proves sorting and uniqueness at
        // once, since a duplicate would compare equal and fail.
        for (int i = 1; i < all.Length; i++)
            Assert.True(string.CompareOrdinal(all[i - 1].Id, all[i].Id) < 0, all[i].Id);
        Assert.All(all, d =>
        {
            Assert.True(d.Frames > 0 && d.Ms > 0, d.Id);
            // The hold window must lie inside the frame range; with Frames 10, HoldTo may be at
            // most 9.
            if (d.HasHold) Assert.True(d.HoldFrom <= d.HoldTo && d.HoldTo <= d.Frames - 1, d.Id);
            // The damage-number row has no rows of its own to fly.
            Assert.True(d.RowFlies.Length == d.Rows || d.RowFlies.Length == 0, d.Id);
        });
    }

    [Fact]
    public void Pieces_and_projectile_impacts_name_real_entries()
    {
        foreach (var key in VfxTable.PIECE_PARTS.Keys)
        {
            var def = VfxTable.Find(Base(key));
            // The text after '@' must name a piece of the base row; the ?. makes a missing row
            // fail with the key as the message instead of throwing.
            Assert.True(def?.Pieces != null && def.Pieces.Any(p => p.Name == key.Split('@')[1]), key);
        }
        foreach (var def in VfxTable.ALL.Where(d => !string.IsNullOrEmpty(d.Projectile?.Impact)))
            Assert.NotNull(VfxTable.Find(def.Projectile.Impact));
    }

    [Fact]
    public void Skill_and_monster_effects_exist_in_the_table()
    {
        var ids = new List<string>();
        foreach (var e in VfxSkillMap.ALL) ids.AddRange(new[] { e.CastId, e.ImpactId, e.FlightId });
        foreach (var fx in MonsterAttackFxMap.ALL) ids.AddRange(fx.Parts.Select(p => p.Id));
        // Null ids, such as a skill with no flight, are skipped; Distinct lists each missing id
        // once in the failure.
        var missing = ids.Where(id => id != null && VfxTable.Find(Base(id)) == null).Distinct().ToList();
        Assert.Empty(missing);
    }
}
