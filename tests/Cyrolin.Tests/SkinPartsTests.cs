/*
 * Pins the pure rules behind player skins: SkinDye's colour tables, Lab conversion and glow pulse,
 * and PlayerSkinFrames' choice of sheet and cell for a pose. It also covers the packed emote and
 * fishing sync values, attack, cast and loop timing, and projectile skins. SkinAnimCache is tested
 * for shared loading with reference counts and a capped idle list. The cache tests drive the cache
 * through a Loader that records each load and unload and lands values only when a test calls Land.
 */
using System;
using System.Collections.Generic;
using Anim = PlayerSkinFrames.Anim;
using FishPhase = PlayerSkinFrames.FishPhase;
using Sheet = PlayerSkinFrames.Sheet;

public class SkinPartsTests
{
    /// <summary>
    /// Builds a palette colour whose Lab fields come from SkinDye.ToLab, so the group and pixel
    /// count are the only free inputs.
    /// </summary>
    static SkinDye.Colour Col(int hex, string group, int count = 10)
    {
        double[] lab = SkinDye.ToLab(hex);
        return new SkinDye.Colour(hex, group, count, lab[0], lab[1], lab[2]);
    }

    // ---- SkinDye ----

    [Fact]
    public void Lut_dyes_each_group_from_its_catalogue_and_leaves_locked_alone()
    {
        var main = Col(0x808080, "main");
        var locked = Col(0x404040, "locked");
        var trim = Col(0xA0A0A0, "trim");
        var accent = Col(0x3060A0, "accent");
        var palette = new[] { main, locked, trim, accent };

        // The asserts show the names apply to main, accent and trim in that order. Main is dyed
        // scarlet, keep leaves accent out of the table, gold dyes trim, and the locked group gets
        // no entry.
        var lut = SkinDye.Lut(palette, new[] { "scarlet", "keep", "gold" }, -1);
        int red = lut[main.Hex];
        // Red is the high byte, so the red channel must beat green by more than 20.
        Assert.True(((red >> 16) & 255) > ((red >> 8) & 255) + 20, $"{red:X6} is not red");
        Assert.True(lut.ContainsKey(trim.Hex));
        Assert.False(lut.ContainsKey(locked.Hex));
        Assert.False(lut.ContainsKey(accent.Hex));

        // A cloth name on a metal group finds nothing there.
        Assert.False(SkinDye.Lut(palette, new[] { "scarlet", "keep", "scarlet" }, -1).ContainsKey(trim.Hex));
    }

    [Fact]
    public void Lut_glows_only_the_accent_and_only_with_a_phase()
    {
        var accent = Col(0x3060A0, "accent");
        var main = Col(0x808080, "main");
        var palette = new[] { accent, main };
        // With every group kept, phase 1 adds only the accent, whose lightness rises by more than
        // 20; phase -1 in the test above adds no glow.
        var lut = SkinDye.Lut(palette, new[] { "keep", "keep", "keep" }, 1);
        Assert.Single(lut);
        Assert.True(SkinDye.ToLab(lut[accent.Hex])[0] > accent.L + 20);
    }

    [Theory]
    [InlineData(0x76767E)]
    [InlineData(0x000000)]
    [InlineData(0xFFFFFF)]
    public void Lab_round_trips(int hex)
    {
        // Black, white and a grey survive ToLab then ToRgb exactly.
        double[] lab = SkinDye.ToLab(hex);
        Assert.Equal(hex, SkinDye.ToRgb(lab[0], lab[1], lab[2]));
    }

    [Fact]
    public void Glow_step_follows_the_pulse()
    {
        // A time of 0.8 gives step 5, 1.6 wraps back to step 0, and step 5 maps back to phase 1.0.
        Assert.Equal(5, SkinDye.GlowStep(0.8));
        Assert.Equal(0, SkinDye.GlowStep(1.6));
        Assert.Equal(1.0, SkinDye.GlowPhase(5));
    }

    // ---- Frame selection ----

    [Theory]
    [InlineData(Anim.Emote, 1, 3, 2, FishPhase.None, true, 0, Sheet.Emote, 75)]
    [InlineData(Anim.Fish, 3, 1, 0, FishPhase.Reel, true, 0, Sheet.Fish, 67)]
    [InlineData(Anim.Stand, 2, 0, 0, FishPhase.None, true, 0, Sheet.Main, 9)]
    [InlineData(Anim.WalkAttack1, 1, 3, 0, FishPhase.None, true, 0, Sheet.Main, 6)]
    [InlineData(Anim.WalkAttack2, 1, 3, 0, FishPhase.None, false, 0, Sheet.Atk6b, 9)]
    [InlineData(Anim.WalkCast, 0, 2, 0, FishPhase.None, true, 0, Sheet.Main, 2)]
    [InlineData(Anim.WalkBuff, 1, 4, 0, FishPhase.None, true, 1 << (int)Sheet.WalkBuff, Sheet.WalkBuff, 10)]
    public void Select_picks_sheet_and_cell(Anim anim, int dir, int frame, int emote, FishPhase fish,
                                           bool body, int mask, Sheet sheet, int index)
    {
        // Each case gives a pose, whether the body layer is drawn, and a mask of extra sheets.
        // Emote, Fish and Stand map to their own sheets, and WalkAttack1 with an empty mask stays
        // on Main. A non-body WalkAttack2 uses Atk6b, and the WalkBuff case gets its sheet with
        // its own bit in the mask.
        var cell = PlayerSkinFrames.Select(
            new PlayerSkinFrames.Pose { Anim = anim, Dir = dir, Frame = frame, Emote = emote, Fish = fish }, body, mask);
        Assert.Equal(sheet, cell.Sheet);
        Assert.Equal(index, cell.Index);
    }

    [Fact]
    public void Sheet_names_keys_and_masks()
    {
        // A sheet name adds a lower-case suffix to the skin id, and a name carrying such a suffix
        // counts as an extra sheet.
        Assert.Equal("12_atk6", PlayerSkinFrames.SheetName("12", Sheet.Atk6));
        Assert.True(PlayerSkinFrames.IsExtraSheet("12_walkbuff"));
        Assert.False(PlayerSkinFrames.IsExtraSheet("12"));
        Assert.Equal("skin_anim/weapon_r/7", PlayerSkinFrames.AnimKey(PlayerSkinFrames.Layer.WeaponR, "7"));
        // With body false, an all-empty array still yields ALL_SHEETS. With body true only filled
        // slots count: slot 3 gives bit 8, and bit 1 is set as well.
        Assert.Equal(PlayerSkinFrames.ALL_SHEETS, PlayerSkinFrames.SheetMask(new object[12][], false));
        var sheets = new object[12][];
        sheets[3] = new object[1];
        Assert.Equal(1 | 8, PlayerSkinFrames.SheetMask(sheets, true));
    }

    // ---- Emotes ----

    [Fact]
    public void Emote_sync_encoding_round_trips()
    {
        int synced = PlayerSkinFrames.EncodeEmote(5, true, 2);
        Assert.Equal(91, synced);
        Assert.Equal(2, PlayerSkinFrames.DecodeEmote(synced));
        Assert.Equal(5, PlayerSkinFrames.EmoteRequest(synced));
        Assert.True(PlayerSkinFrames.EmoteStarted(synced));
        Assert.Equal(-1, PlayerSkinFrames.DecodeEmote(0));
        // The request counter wraps, so the request after the mask value is 0.
        Assert.Equal(0, PlayerSkinFrames.NextEmoteRequest(PlayerSkinFrames.EMOTE_REQUEST_MASK));
    }

    [Fact]
    public void Emote_commands_steps_and_lengths()
    {
        // Commands match case-sensitively, so /Sit finds nothing. The looping sit emote, 2, has a
        // length of 0 seconds.
        Assert.Equal(2, PlayerSkinFrames.EmoteFromCommand("/sit"));
        Assert.Equal(-1, PlayerSkinFrames.EmoteFromCommand("/Sit"));
        Assert.Equal(1.2f, PlayerSkinFrames.EmoteSeconds(0), 4);
        Assert.Equal(1.95f, PlayerSkinFrames.EmoteSeconds(4), 4);
        Assert.Equal(0f, PlayerSkinFrames.EmoteSeconds(2));
        Assert.Equal(3, PlayerSkinFrames.EmoteColumn(2, 6));
        Assert.Equal(-1, PlayerSkinFrames.EmoteColumn(0, 12));
        Assert.Equal(12, PlayerSkinFrames.EmotePoses(2, 0).Length);
        Assert.Equal(18, PlayerSkinFrames.EmotePoses(3, 1).Length);
        Assert.False(PlayerSkinFrames.EmoteLoops(-1));
    }

    [Fact]
    public void Emote_reconcile_follows_only_the_latest_request()
    {
        int started = -1;
        // Looping /sit not yet started locally: shown.
        Assert.Equal(2, PlayerSkinFrames.ReconcileEmote(PlayerSkinFrames.EncodeEmote(4, false, 2), 4, ref started, -1));
        // A one-shot not started locally clears.
        Assert.Equal(-1, PlayerSkinFrames.ReconcileEmote(PlayerSkinFrames.EncodeEmote(4, false, 0), 4, ref started, 3));
        // Another request leaves the local emote alone.
        Assert.Equal(3, PlayerSkinFrames.ReconcileEmote(PlayerSkinFrames.EncodeEmote(3, true, 0), 4, ref started, 3));
        // Once started, the local emote stays.
        Assert.Equal(6, PlayerSkinFrames.ReconcileEmote(PlayerSkinFrames.EncodeEmote(4, true, 0), 4, ref started, 6));
        // The started slot ends as 4, the request of the synced value that was marked started.
        Assert.Equal(4, started);
    }

    [Fact]
    public void Emote_cancel_and_after_load_rules()
    {
        Assert.True(PlayerSkinFrames.EmoteCancels(true, true, false));
        Assert.False(PlayerSkinFrames.EmoteCancels(false, false, true));
        Assert.True(PlayerSkinFrames.EmoteCancels(false, false, false));
        // After a load, a looping emote (2) is kept, a one-shot (3) is dropped, and a true last
        // flag drops even the loop.
        Assert.Equal(2, PlayerSkinFrames.EmoteAfterLoad(2, PlayerSkinFrames.EncodeEmote(1, false, 2), false));
        Assert.Equal(-1, PlayerSkinFrames.EmoteAfterLoad(2, PlayerSkinFrames.EncodeEmote(1, false, 3), false));
        Assert.Equal(-1, PlayerSkinFrames.EmoteAfterLoad(2, PlayerSkinFrames.EncodeEmote(1, false, 2), true));
    }

    // ---- Fishing ----

    [Fact]
    public void Fishing_phases_run_cast_wait_and_catch_to_none()
    {
        var phase = FishPhase.None;
        int frame = 3;
        // A wait request from no phase starts the cast at frame 0; a second one during Cast leaves
        // the frame where it is.
        PlayerSkinFrames.RequestFish(FishPhase.Wait, ref phase, ref frame);
        Assert.Equal((FishPhase.Cast, 0), (phase, frame));
        frame = 2;
        PlayerSkinFrames.RequestFish(FishPhase.Wait, ref phase, ref frame);
        Assert.Equal((FishPhase.Cast, 2), (phase, frame));

        frame = PlayerSkinFrames.FishFrames(FishPhase.Cast) - 1;
        // The last Cast frame moves on to Wait frame 0, and the last Wait frame loops back to Wait
        // frame 0.
        PlayerSkinFrames.NextFishFrame(ref phase, ref frame);
        Assert.Equal((FishPhase.Wait, 0), (phase, frame));
        frame = PlayerSkinFrames.FishFrames(FishPhase.Wait) - 1;
        PlayerSkinFrames.NextFishFrame(ref phase, ref frame);
        Assert.Equal((FishPhase.Wait, 0), (phase, frame));

        phase = FishPhase.Catch;
        frame = PlayerSkinFrames.FishFrames(FishPhase.Catch) - 1;
        // The last Catch frame reports a hold, yet NextFishFrame still ends fishing at None.
        Assert.True(PlayerSkinFrames.HoldsCatchFrame(phase, frame, true));
        PlayerSkinFrames.NextFishFrame(ref phase, ref frame);
        Assert.Equal(FishPhase.None, phase);
    }

    [Fact]
    public void Fishing_sync_encoding_and_its_rules()
    {
        Assert.Equal(0, PlayerSkinFrames.EncodeFish(FishPhase.None));
        Assert.Equal(FishPhase.Reel, PlayerSkinFrames.DecodeFish(PlayerSkinFrames.EncodeFish(FishPhase.Reel)));
        // Value 5 is an escape marker that decodes to no phase.
        Assert.True(PlayerSkinFrames.IsFishEscape(5));
        Assert.Equal(FishPhase.None, PlayerSkinFrames.DecodeFish(5));
        Assert.Equal(FishPhase.None, PlayerSkinFrames.FishOnSpawn(4));
        Assert.Equal(FishPhase.Wait, PlayerSkinFrames.FishOnSpawn(1));
        Assert.False(PlayerSkinFrames.OwnerHonoursFishClear(4, 0, FishPhase.None));
        Assert.False(PlayerSkinFrames.OwnerHonoursFishClear(2, 0, FishPhase.Cast));
        Assert.True(PlayerSkinFrames.OwnerHonoursFishClear(2, 0, FishPhase.None));
        Assert.True(PlayerSkinFrames.ObserverKeepsCatch(0, FishPhase.Catch));
        // CanFish needs the Fish sheet's bit in the second mask and is false when that mask is
        // empty.
        int fish = PlayerSkinFrames.Bit(Sheet.Fish);
        Assert.False(PlayerSkinFrames.CanFish(fish, 0));
        Assert.True(PlayerSkinFrames.CanFish(fish, fish | 1));
    }

    // ---- Attacks and loops ----

    [Fact]
    public void Attack_timing_and_impact_fire_once()
    {
        // Frame seconds are 0.05 for a 0.3 duration and 0.1 for 1; at 0.1 seconds a frame, 2
        // seconds gives frame 6.
        Assert.Equal(0.05f, PlayerSkinFrames.AttackFrameSeconds(0.3f), 5);
        Assert.Equal(0.1f, PlayerSkinFrames.AttackFrameSeconds(1f), 5);
        Assert.Equal(6, PlayerSkinFrames.AttackFrameAt(2f, 0.1f));
        Assert.False(PlayerSkinFrames.NextAttackIsSecond(1));
        Assert.True(PlayerSkinFrames.NextAttackIsSecond(2));

        // Impact set after the end fires once, on the final delta.
        float elapsed = 0;
        bool done = false, now;
        // Two deltas of 0.25 reach the 0.5 end. The impact at 0.9 lies past the end, so it fires
        // on the call that ends the attack, and done keeps a third call from firing it again.
        Assert.False(PlayerSkinFrames.AdvanceAttack(ref elapsed, ref done, 0.25f, 0.9f, 0.5f, out now));
        Assert.False(now);
        Assert.True(PlayerSkinFrames.AdvanceAttack(ref elapsed, ref done, 0.25f, 0.9f, 0.5f, out now));
        Assert.True(now);
        PlayerSkinFrames.AdvanceAttack(ref elapsed, ref done, 0.25f, 0.9f, 0.5f, out now);
        Assert.False(now);
    }

    [Fact]
    public void Attack_and_cast_anims_fall_back_by_sheet()
    {
        int atk6 = PlayerSkinFrames.Bit(Sheet.Atk6);
        Anim anim;
        // No sheet bits give no attack anim. Atk6 alone gives Attack1, and walking with Atk6b as
        // well gives WalkAttack2.
        Assert.False(PlayerSkinFrames.TryAttackAnim(0, false, false, out anim));
        Assert.True(PlayerSkinFrames.TryAttackAnim(atk6, true, false, out anim));
        Assert.Equal(Anim.Attack1, anim);
        PlayerSkinFrames.TryAttackAnim(atk6 | PlayerSkinFrames.Bit(Sheet.Atk6b), true, true, out anim);
        Assert.Equal(Anim.WalkAttack2, anim);

        int buff = PlayerSkinFrames.Bit(Sheet.Buff), cast = PlayerSkinFrames.Bit(Sheet.Cast);
        Assert.True(PlayerSkinFrames.TryCastAnim(buff, 0, false, false, out anim));
        Assert.Equal(Anim.Buff, anim);
        // Walking needs the body's WalkBuff, else the cast, which needs WalkCast.
        Assert.False(PlayerSkinFrames.TryCastAnim(buff | cast, 0, true, false, out anim));
        Assert.Equal(Anim.WalkCast, anim);
        // With WalkCast in the second mask, a walking cast succeeds.
        Assert.True(PlayerSkinFrames.TryCastAnim(cast, PlayerSkinFrames.Bit(Sheet.WalkCast), true, true, out anim));
    }

    [Fact]
    public void Loops_step_carry_and_restart()
    {
        // Buff frame 5 steps to 4 and walk frame 3 wraps to 0. Going from Cast to WalkCast carries
        // frame 2, while Cast to Buff restarts at 0.
        Assert.Equal(4, PlayerSkinFrames.NextLoopFrame(Anim.Buff, Anim.Buff, 5));
        Assert.Equal(0, PlayerSkinFrames.NextLoopFrame(Anim.Walk, Anim.Walk, 3));
        Assert.Equal(2, PlayerSkinFrames.NextLoopFrame(Anim.Cast, Anim.WalkCast, 2));
        Assert.Equal(0, PlayerSkinFrames.NextLoopFrame(Anim.Cast, Anim.Buff, 2));
        Assert.Equal(Anim.Walk, PlayerSkinFrames.LoopShownAtTick(Anim.Cast, true));
        Assert.Equal(PlayerSkinFrames.BUFF_FRAME_SECONDS, PlayerSkinFrames.LoopFrameSeconds(Anim.WalkBuff, 0.3f));

        var starts = new PlayerSkinFrames.CastStarts();
        // Two begins before a take yield one new start, then none.
        starts.Begin();
        starts.Begin();
        Assert.True(starts.TakeNew());
        Assert.False(starts.TakeNew());
    }

    [Fact]
    public void Projectile_skin_sheet_and_start()
    {
        // A hunter arrow with skin 0 uses the default bow, and a wizard bolt with skin 55 reads
        // the sheet bolt_55.
        Assert.Equal(PlayerSkinFrames.DEFAULT_BOW, PlayerSkinFrames.ProjectileSkin(PlayerSkinFrames.HUNTER_ARROW, 0));
        Assert.Equal(0, PlayerSkinFrames.ProjectileSkin(7, 55));
        Assert.Equal("bolt_55", PlayerSkinFrames.ProjectileSheetName(PlayerSkinFrames.WIZARD_BOLT, 55));
        Assert.Equal((-12.5f, -9.5f), PlayerSkinFrames.BoltStartPx(Anim.Attack1, 0));
        var frames = new string[8];
        // FullArrowSheet gives null until all eight frames are set, then a copy that a later
        // change to the source array does not touch.
        Assert.Null(PlayerSkinFrames.FullArrowSheet(frames));
        for (int i = 0; i < 8; i++) frames[i] = "f" + i;
        var copy = PlayerSkinFrames.FullArrowSheet(frames);
        frames[0] = null;
        Assert.Equal("f0", copy[0]);
    }

    // ---- SkinAnimCache ----

    sealed class Loader
    {
        /// <summary>
        /// Holds each key's landing callback, so the test decides when a load completes.
        /// </summary>
        public readonly Dictionary<string, Action<string>> Pending = new Dictionary<string, Action<string>>();
        public readonly List<string> Loads = new List<string>(), Unloads = new List<string>();
        /// <summary>
        /// The cache's loader records the key and parks its callback; the unloader records the key.
        /// </summary>
        public SkinAnimCache<string> Cache(int cap) => new SkinAnimCache<string>(
            (k, land) => { Loads.Add(k); Pending[k] = land; }, (k, v) => Unloads.Add(k), cap);
        public void Land(string key) => Pending[key]("v:" + key);
    }

    [Fact]
    public void Cache_loads_once_parks_and_evicts_least_recent()
    {
        var l = new Loader();
        var cache = l.Cache(1);
        string got1 = null, got2 = null;
        cache.Request("a", v => got1 = v);
        cache.Request("a", v => got2 = v);
        // Two requests for a loading key share one load and both wait on it.
        Assert.Equal(2, cache.WaitingCount("a"));
        l.Land("a");
        Assert.Equal(("v:a", "v:a"), (got1, got2));
        Assert.Single(l.Loads);

        // After two releases the value is out of use and parked idle, so Get returns null while
        // IdleCount is 1.
        cache.Release("a");
        cache.Release("a");
        Assert.Null(cache.Get("a"));
        Assert.Equal(1, cache.IdleCount);
        // Asked again while parked: handed over without a second load.
        cache.Request("a", null);
        Assert.Equal("v:a", cache.Get("a"));
        Assert.Single(l.Loads);
        cache.Release("a");

        // With a cap of 1, parking b pushes out a, the least recently parked value; FlushIdle then
        // unloads b as well.
        cache.Request("b", null);
        l.Land("b");
        cache.Release("b");
        Assert.Equal(new[] { "a" }, l.Unloads);
        cache.FlushIdle();
        Assert.Equal(new[] { "a", "b" }, l.Unloads);
    }

    [Fact]
    public void Cache_subscription_disposed_before_landing_parks_the_value()
    {
        var l = new Loader();
        var cache = l.Cache(2);
        bool called = false;
        cache.Subscribe("a", _ => called = true, out IDisposable sub);
        // A second Dispose is accepted. With no one waiting, the landed value goes straight to the
        // idle list.
        sub.Dispose();
        sub.Dispose();
        Assert.Equal(0, cache.WaitingCount("a"));
        l.Land("a");
        Assert.False(called);
        Assert.Equal(1, cache.IdleCount);

        // A cap of 0 unloads a released value at once.
        var none = l.Cache(0);
        none.Request("b", null);
        l.Land("b");
        none.Release("b");
        Assert.Equal(new[] { "b" }, l.Unloads);
    }
}
