/*
 * Checks the effect code's rules with fixed numbers and no scene: pooling, frame timing, combat
 * numbers and their text, layers and rows, preload and effect tables, and ambience maths. Each
 * test calls static rules or small new objects and asserts the exact result. The fast-mode test
 * resets that static state before it starts.
 */
using System.Linq;

public class VfxCoreTests
{
    // ---- Pool ----

    [Theory]
    [InlineData(1, 4, 4, VfxPriority.Cosmetic, 0f, VfxPoolAction.Reuse)]
    [InlineData(0, 3, 4, VfxPriority.Cosmetic, 0f, VfxPoolAction.Grow)]
    [InlineData(0, 4, 4, VfxPriority.Normal, 0.6f, VfxPoolAction.Steal)]
    [InlineData(0, 4, 4, VfxPriority.Normal, 0.4f, VfxPoolAction.Skip)]
    [InlineData(0, 4, 4, VfxPriority.Essential, 0f, VfxPoolAction.Steal)]
    [InlineData(0, 4, 4, VfxPriority.Cosmetic, 1f, VfxPoolAction.Skip)]
    public void Pool_decides_by_room_then_priority(int free, int total, int cap, VfxPriority priority, float age,
                                                   VfxPoolAction action)
    {
        // One free item means Reuse; room under the cap means Grow; on a full pool a Normal
        // request steals at age 0.6 but skips at 0.4, Essential steals even at age 0, and Cosmetic
        // is skipped even at age 1.
        Assert.Equal(action, VfxPoolPolicy.Decide(free, total, cap, priority, age));
    }

    [Fact]
    public void Pool_acquire_steal_replace_and_release()
    {
        // The pool prewarms a single object and, as the steal below shows, holds one item;
        // Creations stays 1 because that object serves every acquire.
        var pool = new VfxPoolCore<object>(3, () => new object(), 5, 1, VfxPriority.Normal);
        Assert.Equal(1, pool.PrewarmTarget);
        Assert.True(pool.PrewarmOne());
        Assert.False(pool.PrewarmOne());

        var first = pool.TryAcquire(new VfxPoolRequest { Now = 1f, LengthSeconds = 2f, Priority = VfxPriority.Normal });
        Assert.Equal(VfxPoolAction.Reuse, first.Action);
        Assert.Equal(1, first.Handle.Generation);
        Assert.Same(first.Item, pool.Get(first.Handle));

        // At 1.8 the holder is 0.8 s into its 2 s, age 0.4, and the Normal request is skipped; at
        // 2.2 it is 1.2 s in, age 0.6, and the item is stolen, as in the Decide table.
        Assert.False(pool.TryAcquire(new VfxPoolRequest { Now = 1.8f, LengthSeconds = 2f, Priority = VfxPriority.Normal }).Acquired);
        var stolen = pool.TryAcquire(new VfxPoolRequest { Now = 2.2f, LengthSeconds = 2f, Priority = VfxPriority.Normal });
        Assert.Equal(VfxPoolAction.Steal, stolen.Action);
        // The steal makes the old handle stale: Get on it returns null, and still only one item
        // counts as active.
        Assert.False(pool.IsCurrent(first.Handle));
        Assert.Null(pool.Get(first.Handle));
        Assert.Equal(1, pool.ActiveCount);

        var other = new object();
        pool.Replace(first.Handle, new object());
        pool.Replace(stolen.Handle, other);
        Assert.Same(other, pool.Get(stolen.Handle));

        // A handle releases once; the second release of the same handle returns false and the
        // count stays 0.
        Assert.True(pool.Release(stolen.Handle));
        Assert.False(pool.Release(stolen.Handle));
        Assert.Equal(0, pool.ActiveCount);
        Assert.False(pool.IsCurrent(VfxHandle.None));
        Assert.Equal(1, pool.Creations);

        // With no prewarm there is no free item, so the first acquire grows the pool.
        var grow = new VfxPoolCore<object>(4, () => new object(), 0, 2, VfxPriority.Normal);
        Assert.Equal(VfxPoolAction.Grow, grow.TryAcquire(new VfxPoolRequest()).Action);
    }

    [Fact]
    public void Pool_never_steals_a_loop_for_normal_but_does_for_essential()
    {
        // Length 0 makes the first item a loop; a Normal request does not take it even 100 s
        // later, but an Essential one steals it.
        var pool = new VfxPoolCore<object>(0, () => new object(), 0, 1, VfxPriority.Normal);
        pool.TryAcquire(new VfxPoolRequest { Now = 0f, LengthSeconds = 0f });
        Assert.Equal(VfxPoolAction.Skip, pool.TryAcquire(new VfxPoolRequest { Now = 100f, Priority = VfxPriority.Normal }).Action);
        Assert.Equal(VfxPoolAction.Steal, pool.TryAcquire(new VfxPoolRequest { Now = 100f, Priority = VfxPriority.Essential }).Action);
    }

    [Fact]
    public void Budget_skip_and_growth_log_points()
    {
        // For Normal at 600 the line lies between 8 and 8.5; a Cosmetic request at 600 is not
        // skipped even at 20.
        Assert.True(VfxPoolPolicy.SkipForBudget(VfxPriority.Normal, 600, 8.5f));
        Assert.False(VfxPoolPolicy.SkipForBudget(VfxPriority.Normal, 600, 8f));
        Assert.False(VfxPoolPolicy.SkipForBudget(VfxPriority.Cosmetic, 600, 20f));
        Assert.True(VfxPoolPolicy.IsGrowthLogPoint(16));
        Assert.False(VfxPoolPolicy.IsGrowthLogPoint(2));
        Assert.False(VfxPoolPolicy.IsGrowthLogPoint(6));
    }

    // ---- Clock ----

    [Fact]
    public void Clock_samples_loops_one_shots_and_holds()
    {
        float alpha;
        var loop = new VfxDef { Frames = 6, Ms = 50, Loop = true };
        // Six 50 ms frames at 420 ms are 8.4 frames in, which wraps to frame 2; with 400 as the
        // third argument the loop shows nothing (-1) at 420.
        Assert.Equal(2, VfxClock.Sample(loop, 420f, -1f, out alpha));
        Assert.Equal(-1, VfxClock.Sample(loop, 420f, 400f, out alpha));

        // Four 100 ms frames make a 400 ms shot; its last frame stays up in the 300 ms linger, at
        // alpha 1 at 600, 0.5 at 650 and gone at 700. With 200 as the third argument it shows
        // nothing at 250, and OneShotLengthMs counts frames only, not the linger.
        var shot = new VfxDef { Frames = 4, Ms = 100, LingerMs = 300 };
        Assert.Equal(3, VfxClock.Sample(shot, 600f, -1f, out alpha));
        Assert.Equal(1f, alpha);
        Assert.Equal(3, VfxClock.Sample(shot, 650f, -1f, out alpha));
        Assert.Equal(0.5f, alpha, 4);
        Assert.Equal(-1, VfxClock.Sample(shot, 700f, -1f, out alpha));
        Assert.Equal(-1, VfxClock.Sample(shot, 250f, 200f, out alpha));
        Assert.Equal(400f, VfxClock.OneShotLengthMs(shot));

        // While held, frames 3 to 5 repeat: 300 gives 3, 500 gives 5, 600 is back at 3, and 1500
        // is 12 frames past 300, four whole rounds, so 3 again. With 550 as the third argument the
        // hold lets go: 6 at 550, 9 at 850, and at 950 it is past frame 9, the last of ten, so -1.
        var hold = new VfxDef { Frames = 10, Ms = 100, HoldFrom = 3, HoldTo = 5 };
        int[] shown = new[] { 250f, 300f, 500f, 600f, 1500f }.Select(t => VfxClock.Sample(hold, t, -1f, out alpha)).ToArray();
        Assert.Equal(new[] { 2, 3, 5, 3, 3 }, shown);
        shown = new[] { 550f, 850f, 950f }.Select(t => VfxClock.Sample(hold, t, 550f, out alpha)).ToArray();
        Assert.Equal(new[] { 6, 9, -1 }, shown);

        // A def with no frames shows nothing.
        Assert.Equal(-1, VfxClock.Sample(new VfxDef { Frames = 0, Ms = 50 }, 10f, -1f, out alpha));
    }

    // ---- Combat rules ----

    [Fact]
    public void Fast_mode_switches_with_a_gap()
    {
        // Fast mode is static state, so it is reset before the sequence. From there 0.16 turns it
        // on, it holds at 0.13, drops at 0.11, and 0.13 then does not bring it back.
        VfxCombatRules.ResetFastMode();
        Assert.True(VfxCombatRules.FastModeForAttack(0.16));
        Assert.True(VfxCombatRules.FastModeForAttack(0.13));
        Assert.False(VfxCombatRules.FastModeForAttack(0.11));
        Assert.False(VfxCombatRules.FastModeForAttack(0.13));
    }

    [Theory]
    [InlineData(7u, 3, 0, 7u, 3, 41, 11.0f, true)]
    [InlineData(7u, 3, 0, 7u, 3, 41, 11.6f, false)]
    [InlineData(7u, 3, 0, 7u, 3, 42, 11.0f, false)]
    [InlineData(7u, 3, 1, 7u, 3, 40, 11.0f, false)]
    [InlineData(7u, 3, 0, 7u, 4, 40, 11.0f, false)]
    [InlineData(0u, 3, 0, 0u, 3, 40, 11.0f, false)]
    public void Number_belongs_to_its_shot(uint shotAttacker, int shotTarget, int held, uint attacker, int target,
                                           int frame, float now, bool belongs)
    {
        // The shot is attacker 7 on target 3 at frame 40 and time 10 s. A number belongs when
        // attacker and target match, the frame is 41 but not 42, the time is 11 but not 11.6, held
        // is 0 and the attacker is not 0.
        Assert.Equal(belongs, VfxCombatRules.NumberBelongsToShot(shotAttacker, shotTarget, 40, 10f, held,
                                                                  attacker, target, frame, now));
    }

    [Fact]
    public void Self_buff_repeat_needs_a_caster()
    {
        // The same id on both sides is a self-buff repeat only when that id is not 0.
        Assert.True(VfxCombatRules.ImpactIsSelfBuffRepeat(5, 5));
        Assert.False(VfxCombatRules.ImpactIsSelfBuffRepeat(0, 0));
    }

    // ---- Number format ----

    [Theory]
    [InlineData(1234567L, "1M")]
    [InlineData(999999L, "999k")]
    [InlineData(99999L, "99999")]
    [InlineData(0L, "0")]
    [InlineData(-42L, "42")]
    [InlineData(long.MinValue, "9223372036854M")]
    public void Numbers_format_short(long value, string text)
    {
        // Up to five digits print as they are; above that the value is cut, not rounded, so 999999
        // gives 999k, not 1M. The sign is dropped, and long.MinValue, whose magnitude does not fit
        // in a long, still prints as 9223372036854M.
        Assert.Equal(text, VfxNumberFormat.Format(value));
    }

    [Fact]
    public void Number_icons_signs_and_sprites()
    {
        Assert.Equal(VfxNumberIcon.Miss, VfxNumberFormat.IconFor("MISS"));
        Assert.Equal(VfxNumberIcon.Block, VfxNumberFormat.IconFor("Blocked!"));
        Assert.Equal(VfxNumberIcon.None, VfxNumberFormat.IconFor("12"));
        Assert.Equal('+', VfxNumberFormat.SignFor(VfxNumberStyle.Heal));
        // Crit has no sign, given as char 0.
        Assert.Equal((char)0, VfxNumberFormat.SignFor(VfxNumberStyle.Crit));
        Assert.Equal("num_crit_7", VfxNumberFormat.GlyphSpriteName(VfxNumberStyle.Crit, '7'));
        Assert.Equal("num_taken_dodge", VfxNumberFormat.IconSpriteName(VfxNumberStyle.Taken, VfxNumberIcon.Dodge));
        // 0.18 equals (20 − 2) / 100 × 1 for these arguments.
        Assert.Equal(0.18f, VfxNumberFormat.AdvanceUnits(20, 2, 100, 1), 5);
    }

    // ---- Layers, preload, rows ----

    [Theory]
    [InlineData(VfxPart.Light, true, VfxLayers.BODY_LAYER, VfxLayers.FRONT_ORDER)]
    [InlineData(VfxPart.Light, false, VfxLayers.ABOVE_LAYER, VfxLayers.ABOVE_ORDER)]
    [InlineData(VfxPart.Ground, false, VfxLayers.DEFAULT_LAYER, VfxLayers.GROUND_ORDER)]
    [InlineData(VfxPart.Back, false, VfxLayers.BODY_LAYER, VfxLayers.BACK_ORDER)]
    public void Layers_resolve_and_agree_with_body_group(VfxPart part, bool withFront, string layer, int order)
    {
        // The mask holds the part's own bit, plus the Front bit when withFront is set; a Light
        // part goes to the body layer in front only when Front is present, and above everything
        // otherwise.
        byte mask = (byte)(VfxDef.Bit(part) | (withFront ? VfxDef.Bit(VfxPart.Front) : 0));
        VfxLayers.Resolve(part, mask, out string gotLayer, out int gotOrder);
        Assert.Equal((layer, order), (gotLayer, gotOrder));
        // InBodyGroup must agree with Resolve: true exactly when the layer is the body layer.
        Assert.Equal(layer == VfxLayers.BODY_LAYER, VfxLayers.InBodyGroup(part, mask));
    }

    [Fact]
    public void Preload_plan_at_world_ready()
    {
        // Wizard on Normal adds its meteor and blizzard sets to the four shared bundles, Warrior
        // on Hard adds hazard, and "wizard" on Market yields just the four.
        Assert.Equal(new[] { "core", "common", "enemy", "moments", "wizard", "wizard_meteor", "wizard_blizzard" },
                     VfxPreloadPlan.AtWorldReady("Wizard", "Normal"));
        Assert.Equal(new[] { "core", "common", "enemy", "moments", "warrior", "hazard" },
                     VfxPreloadPlan.AtWorldReady("Warrior", "Hard"));
        Assert.Equal(4, VfxPreloadPlan.AtWorldReady("wizard", "Market").Count);
        Assert.False(VfxPreloadPlan.IsTieredServer(null));
    }

    [Fact]
    public void Rows_for_facing_and_spawn()
    {
        Assert.Equal(7, VfxRows.Facing(3, 8, 1));
        Assert.Equal(7, VfxRows.Facing(9, 8, 5));
        Assert.Equal(2, VfxRows.Facing(2, 1, 0));
        // With the flag set the mix row comes back; without it 3 stays 3 and 5 gives 0.
        Assert.Equal(VfxRows.SPAWN_MIX_ROW, VfxRows.Spawn(3, true));
        Assert.Equal(3, VfxRows.Spawn(3, false));
        Assert.Equal(0, VfxRows.Spawn(5, false));
    }

    // ---- Skill map ----

    [Fact]
    public void Skill_map_lookups()
    {
        // Skill 64001 is in the map with a cast hold of 2.5; id 1 is absent and has no element.
        Assert.True(VfxSkillMap.TryGet(64001, out var judgment));
        Assert.Equal(2.5f, judgment.CastHold);
        Assert.Equal(VfxElementFamily.Fire, VfxSkillMap.ElementOf(62001));
        Assert.Equal(VfxElementFamily.None, VfxSkillMap.ElementOf(1));
        Assert.False(VfxSkillMap.TryGet(1, out _));
        // Skill ids in ALL must be distinct, so each id has a single entry.
        Assert.Equal(VfxSkillMap.ALL.Length, VfxSkillMap.ALL.Select(e => e.SkillId).Distinct().Count());
    }

    // ---- Monster attack fx ----

    [Fact]
    public void Monster_fx_shot_and_hit_delay()
    {
        // The hit delay of 300 comes from t2, a target part, not from the beam's 900 or the shot's
        // 500; TryShot gives the beam, listed before the shot.
        var fx = new MonsterAttackFx(9, MonsterAttackClip.Attack1, 2, 6, false, new int[6], new int[6], new[] {
            new MonsterFxPart(MonsterFxPlace.Target, "t1", 0, false, false, 120),
            new MonsterFxPart(MonsterFxPlace.Beam, "b", 0, false, false, 900),
            new MonsterFxPart(MonsterFxPlace.Target, "t2", 0, false, false, 300),
            new MonsterFxPart(MonsterFxPlace.Shot, "s", 0, false, false, 500),
        });
        Assert.Equal(300, fx.HitDelayMs);
        Assert.True(fx.TryShot(out var shot));
        Assert.Equal("b", shot.Id);
        // Null point arrays and no parts give no shot and a hit delay of 0.
        var none = new MonsterAttackFx(9, MonsterAttackClip.Attack1, 2, 6, false, null, null, new MonsterFxPart[0]);
        Assert.False(none.TryShot(out _));
        Assert.Equal(0, none.HitDelayMs);
    }

    [Fact]
    public void Monster_fx_table_and_clip_pick()
    {
        // Monster 1's Attack2 clip is marked Close.
        Assert.True(MonsterAttackFxMap.TryGet(1, MonsterAttackClip.Attack2, out var fx));
        Assert.True(fx.Close);
        Assert.True(MonsterAttackFxMap.Has(2));
        Assert.False(MonsterAttackFxMap.Has(-5));
        // Out of range the Close clip is avoided; in range the random number decides.
        Assert.Equal(MonsterAttackClip.Attack1, MonsterAttackFxMap.PickClip(1, 3f, true, true, 0.9f));
        Assert.Equal(MonsterAttackClip.Attack2, MonsterAttackFxMap.PickClip(1, 1f, true, true, 0.5f));
        Assert.Equal(MonsterAttackClip.Attack2, MonsterAttackFxMap.PickClip(1, 3f, false, true, 0f));
        Assert.Null(MonsterAttackFxMap.PickClip(1, 3f, false, false, 0f));
    }

    [Fact]
    public void Monster_fx_rows_points_release_and_target_parts()
    {
        var tiered = new MonsterFxPart(MonsterFxPlace.Shot, "x", 2, true, false, 0);
        var facing = new MonsterFxPart(MonsterFxPlace.Target, "x", 0, false, true, 0);
        // The tiered part gives 5 for element 3 and 7 with the last flag set; the facing part
        // gives 0 whatever the element.
        Assert.Equal(5, MonsterAttackFxMap.ElementRow(tiered, 3, false));
        Assert.Equal(7, MonsterAttackFxMap.ElementRow(tiered, 3, true));
        Assert.Equal(0, MonsterAttackFxMap.ElementRow(facing, 3, true));
        // For the facing part the row moves with the last argument, 17 for 2 and 23 for 9; the
        // tiered part keeps the row 5 as given.
        Assert.Equal(17, MonsterAttackFxMap.EffectRow(facing, 5, 2));
        Assert.Equal(23, MonsterAttackFxMap.EffectRow(facing, 5, 9));
        Assert.Equal(5, MonsterAttackFxMap.EffectRow(tiered, 5, 2));

        // Points are x,y pairs: index 0 gives the first pair as is, index 1 the second with x
        // negated, index 4 the second unchanged and index 3 the third. An array of only two
        // numbers gives (0,0) even for index 0.
        int[] points = { -1, 3, 17, 9, 1, 21 };
        Assert.Equal((-1, 3), MonsterAttackFxMap.PointPx(points, 0));
        Assert.Equal((-17, 9), MonsterAttackFxMap.PointPx(points, 1));
        Assert.Equal((1, 21), MonsterAttackFxMap.PointPx(points, 3));
        Assert.Equal((17, 9), MonsterAttackFxMap.PointPx(points, 4));
        Assert.Equal((0, 0), MonsterAttackFxMap.PointPx(new[] { 1, 2 }, 0));

        // Fire once the fifth argument reaches the sixth (4 of 4), Wait at 3 of 4, Fire early when
        // the fourth argument is 1, and Drop when the second flag or the optional last flag is
        // set.
        Assert.Equal(MonsterReleaseStep.Fire, MonsterAttackFxMap.Release(false, false, 0, 0, 4, 4));
        Assert.Equal(MonsterReleaseStep.Wait, MonsterAttackFxMap.Release(false, false, 0, 0, 3, 4));
        Assert.Equal(MonsterReleaseStep.Fire, MonsterAttackFxMap.Release(false, false, 0, 1, 0, 4));
        Assert.Equal(MonsterReleaseStep.Drop, MonsterAttackFxMap.Release(false, true, 0, 0, 4, 4));
        Assert.Equal(MonsterReleaseStep.Drop, MonsterAttackFxMap.Release(false, false, 0, 0, 3, 4, true));

        // en_strike's target part is left out when both flags are set and played with the first
        // flag off; en_slam plays with both set.
        Assert.False(MonsterAttackFxMap.PlaysTargetPart("en_strike", true, true));
        Assert.True(MonsterAttackFxMap.PlaysTargetPart("en_strike", false, true));
        Assert.True(MonsterAttackFxMap.PlaysTargetPart("en_slam", true, true));
    }

    // ---- Ambience ----

    [Fact]
    public void Ambience_counts_by_area_and_quality()
    {
        // 10 × 6 is 60, which at 3 per 100 is 1.8: 2 at Full, 1 at Low and 0 when Off; 100 × 60
        // would give 180 and is capped at Max, 10.
        var kind = new AmbienceParticles { Per100 = 3, Max = 10 };
        Assert.Equal(2, Ambience.Count(kind, 10, 6, AmbienceQuality.Full));
        Assert.Equal(1, Ambience.Count(kind, 10, 6, AmbienceQuality.Low));
        Assert.Equal(0, Ambience.Count(kind, 10, 6, AmbienceQuality.Off));
        Assert.Equal(10, Ambience.Count(kind, 100, 60, AmbienceQuality.Full));
    }

    [Fact]
    public void Ambience_wrap_tiles_fades_and_flocks()
    {
        Assert.Equal(0f, Ambience.Wrap(0.25f, -3f, 4f));
        Assert.Equal(4, Ambience.Tiles(10f, 4f));
        Assert.Equal(-7f, Ambience.FirstTile(-6f, 1f, 4f));
        // Four steps from 0 with 1, 1 stay short of 1 and the fifth reaches it; from 1 with 0.5
        // and 5 the result is exactly 0.5, not past it.
        float s = 0f;
        for (int i = 0; i < 4; i++) s = Ambience.FadeStep(s, 1f, 1f);
        Assert.True(s < 1f);
        Assert.Equal(1f, Ambience.FadeStep(s, 1f, 1f), 5);
        Assert.Equal(0.5f, Ambience.FadeStep(1f, 0.5f, 5f));
        Assert.Equal(1f, Ambience.Fade(3f, 0f, 0f));
        Assert.Equal(1f, Ambience.Fade(0.25f, 1f, 0f));
        Assert.Equal(0f, Ambience.Fade(0.75f, 1f, 0f));
        // FlockGone is strict: 11 against 10 is gone, 10 against 10 is not.
        Assert.True(Ambience.FlockGone(11f, 0f, 0f, 10f, 5f));
        Assert.False(Ambience.FlockGone(10f, 0f, 0f, 10f, 5f));
        Assert.Equal("S1-1.Snow", Ambience.WeatherId(Ambience.MEADOW_ID, Ambience.SNOW));
    }

    [Fact]
    public void Ambience_hash_is_stable_and_in_unit_range()
    {
        // The 1000 keys from -500 to 499 with 77 all fall between 0 and 0.99999994, the largest
        // float below 1; asking again for -497, index 3, gives the same value, and more than 990
        // of the values differ.
        float[] values = Enumerable.Range(-500, 1000).Select(i => Ambience.Hash01(i, 77)).ToArray();
        Assert.All(values, v => Assert.InRange(v, 0f, 0.99999994f));
        Assert.Equal(values[3], Ambience.Hash01(-497, 77));
        Assert.True(values.Distinct().Count() > 990);
    }
}
