/*
 * Maps boss ability bytes to sets of effect art (warning, lock, cast, flight, impact, linger,
 * trail and statuses) and turns them into calls on the VFX player, flights and hand-drawn pieces
 * on a shared hazard canvas. Every placement goes through a Cue: its Point gives the anchor
 * position and its PickRow gives the art row, and Play, Fly and Strip all read from it, so one
 * cast lines up across its stages. Pieces and strips share one lazily rented canvas, which is
 * opened by BeginDraw or StripCanvas, drawn into, and then closed by EndDraw, which releases it
 * once nothing is left to draw. Static handlers subscribe to BossPullHandler.OtherMessage at load
 * and filter messages by kind, ability and row to play each boss's own cues. The Dalgak and Zhixhe
 * pool lists and the Abelot shield map keep handles that Clear stops together.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;

/// <summary>
/// Tables that connect boss abilities to VFX, and the handlers that play the boss fights' own cues.
/// </summary>
public static class BossFightFx {
    /// <summary>
    /// Where Cue.Point takes an effect's centre: Feet and Body use the boss target, ArtPoint uses
    /// the animator's attack point for Points, and Centre, the default, returns the cue's To.
    /// </summary>
    public enum Anchor { Centre, Feet, Body, ArtPoint, StripEnd }
    /// <summary>
    /// Which branch of Cue.PickRow chooses the art row; Fixed, the default, uses Effect.Row
    /// unchanged.
    /// </summary>
    public enum RowRule { Fixed, Facing, Tier, Kind, Length }
    public enum Warning { Default, Mark, SafeRing }

    /// <summary>
    /// One piece of art with the rules for placing, turning and sizing it; the same instance can be
    /// shared by several rows, so it must not be changed after the tables are built.
    /// </summary>
    public sealed class Effect {
        public string Id;
        public string Piece;
        /// <summary>
        /// Anchor for Cue.Point; Fly also treats Centre specially and starts from the boss's chest
        /// when there is a boss.
        /// </summary>
        public Anchor At;
        public RowRule Rule;
        /// <summary>
        /// Base row for the Fixed, Facing and Tier rules; under the Length rule it is instead the
        /// reach in pixels that the first art row covers, for example 100 for the Dalgak chain.
        /// </summary>
        public int Row;
        /// <summary>
        /// The art's own radius in pixels, at .02 world units per pixel; Scale divides the cue's
        /// radius by it, and zero leaves the art at scale 1.
        /// </summary>
        public int RadiusPx;
        /// <summary>
        /// Band length in pixels for a strip; any value above zero makes StripArt build a Strip
        /// even without the Length rule.
        /// </summary>
        public int TilePx;
        /// <summary>
        /// Above zero, Play stretches and turns the art from the cue's From toward To through
        /// FitFacingStrip, and skips it when both points are the same.
        /// </summary>
        public int FacingStripPx;
        /// <summary>
        /// Rows taken up by each facing under the Facing rule: the row is Facing * RowsPerFacing +
        /// Row, so with 5 and 3, facing 2 gives row 13.
        /// </summary>
        public int RowsPerFacing = 1;
        /// <summary>
        /// Six attack-point numbers that go to the animator's AttackPoint together with the facing;
        /// they are passed on as they stand.
        /// </summary>
        public int[] Points;
        public bool CloseAtEnd;   // start the art late enough that its last frames end with the hold
    }

    /// <summary>
    /// The art for every stage of one ability. Any stage may be null, and Play, Fly and StripArt
    /// all return nothing for a null effect or an unknown id.
    /// </summary>
    public sealed class Row {
        public Warning Shape;
        public Effect Warn;
        public Effect Lock;
        public Effect Cast;
        public Effect Flight;
        public Effect Impact;
        public Effect Linger;
        public Effect Trail;
        /// <summary>
        /// Extra effects listed with the ability; Utuxl's row also keeps its call and raise art
        /// here.
        /// </summary>
        public Effect[] Statuses;
        /// <summary>
        /// Lead times in seconds, from .3 up to 1 in the tables below.
        /// </summary>
        public float LingerSeconds;
        public bool FlightToCaster;
        public float ImpactLeadSeconds;
        public float CastLeadSeconds;
        public bool ImpactOnOutboundOnly;
    }

    /// <summary>
    /// The transform of a spawned network object, or null when it is gone.
    /// </summary>
    private static Transform DohatBody(uint id) =>
        NetworkClient.spawned.TryGetValue(id, out NetworkIdentity identity) && identity != null
            ? identity.transform
            : null;

    /// <summary>
    /// Plays an art by id at a point, following a transform when one is given.
    /// </summary>
    private static VfxHandle DohatAt(string id, Vector2 point, Transform follow = null, int row = 0, float hold = -1f) {
        VfxPlayer player = VfxPlayer.Instance;
        string effectId = id;
        VfxSpot spot = new VfxSpot {
            Position = point,
            Follow = follow,
            Anchor = follow != null ? VfxAnchor.Body : VfxAnchor.World,
            Row = row,
        };
        // The hold goes to the player as given, without the HoldSeconds conversion that Play
        // applies, so -1 reaches the player unchanged.
        return player.Play(effectId, in spot, hold);
    }

    /// <summary>
    /// Row numbers, radii in art pixels and heights in world units that feed the tables and
    /// handlers below.
    /// </summary>
    const int SlamCrackRow = 5;
    const int StrikeBluntRow = 5;
    const int BoltBossRows = 6;
    const int BrandPoolRadiusPx = 50;
    // The shade Abelot calls on.
    const int AbelotMob = 57;
    const int BossBoltFirstRow = 6;
    const int WardRadiusPx = 125;
    const int PotPoolRadiusPx = 70;
    const float BoltFlightSeconds = .25f;
    const string DohatShieldId = "bx_dohat_shield";
    const string DohatHelpId = "bx_call_for_help";
    const float DohatMouthHeight = 2.1f;
    const float DohatHeadHeight = 2.9f;
    const float GuardHeadHeight = 1f;
    const string Help = "bx_help_from_afar";
    const float OmenSeconds = .96f;
    const float TolgithKneeLiftLeadSeconds = .84f;
    /// <summary>
    /// World units per art pixel for Length-rule strips and LengthRow; everywhere else in this
    /// class a pixel is .02 units.
    /// </summary>
    const float LENGTH_ROW_ART_PX = .01f;

    /// <summary>
    /// The canvas shared by pieces and strips; null whenever nothing has needed it since EndDraw or
    /// Clear last released it.
    /// </summary>
    static VfxHazardCanvas canvas;

    /// <summary>
    /// One array shared by several Abelot rows, so changing one entry changes them all.
    /// </summary>
    static readonly Effect[] Burn = { new Effect { Id = "st_burn" } };
    static readonly Effect WardShield = new Effect { Id = "bx_abelot_ward_shield" };
    static readonly Effect BrandPool = new Effect { Id = "bx_abelot_brand_pool", RadiusPx = BrandPoolRadiusPx };

    /// <summary>
    /// Keyed by helper mob number; PlayOmen shows a sigil only for helpers listed here.
    /// </summary>
    static readonly Dictionary<int, Effect> Sigils = new Dictionary<int, Effect> {
        [57] = new Effect { Id = "bx_brother_sigil_abelot" },
        [58] = new Effect { Id = "bx_brother_sigil_alainon" },
        [99] = new Effect { Id = "bx_brother_sigil_dalgak" },
        [100] = new Effect { Id = "bx_brother_sigil_tolgith" },
    };

    /// <summary>What a helper's fall is worth on its own.</summary>
    static readonly Dictionary<int, Row> HelpStrikes = new Dictionary<int, Row> {
        [57] = new Row { Impact = new Effect { Id = "bx_abelot_fireball_fall", Rule = RowRule.Tier }, ImpactLeadSeconds = .44f },
        [58] = new Row { Impact = new Effect { Id = "bx_alainon_volley_fall" }, ImpactLeadSeconds = .44f },
        [99] = new Row { Impact = new Effect { Id = "bx_dalgak_sky_pot" }, ImpactLeadSeconds = .50f },
        [100] = new Row { Impact = new Effect { Id = "bx_tolgith_sky_axe" }, ImpactLeadSeconds = .45f },
    };

    /// <summary>
    /// Attack points for the Zhixhe and Dalgak rows. They are declared above rows because static
    /// initializers run in textual order, and BuildRows would read null if they came after it.
    /// </summary>
    static readonly int[] ZhixheMouth = { 0, 40, 35, 58, 0, 99 };
    static readonly int[] ZhixheEye = { 0, 57, 24, 68, 0, 84 };
    static readonly int[] DalgakHand = { 0, 1, 31, 32, -2, 73 };
    const int UtuxlTilePixels = 32;
    /// <summary>
    /// Utuxl's cleave art has UtuxlCleaveKinds rows per facing; the slash and sweep constants pick
    /// the row within that group.
    /// </summary>
    const int UtuxlBigSlash = 3, UtuxlBigSweep = 4, UtuxlCleaveKinds = 5;
    const int UtuxlQuakeRadiusPixels = 100;
    static readonly Row Brand = new Row {
        Warn = new Effect { Id = "bx_abelot_brand_follow" },
        Lock = new Effect { Id = "bx_abelot_brand_lock" },
    };
    static readonly Row BloodMark = new Row {
        Shape = Warning.Mark,
        Warn = new Effect { Id = "bx_alainon_mark_warn" },
        Impact = new Effect { Id = "bx_alainon_mark_hit" },
    };
    static readonly Row FireWard = new Row { Shape = Warning.SafeRing, Warn = new Effect { Id = "bx_dalgak_ward" } };
    static readonly Row FireChain = new Row {
        Warn = new Effect { Id = "bx_dalgak_chain_warn", Rule = RowRule.Length, Row = 100 },
        Impact = new Effect { Id = "bx_dalgak_chain", Rule = RowRule.Length, Row = 100, At = Anchor.Feet },
    };
    static readonly Row Rush = new Row {
        Warn = new Effect { Id = "bx_tolgith_rush_warn", Rule = RowRule.Length, Row = 150 },
        Cast = new Effect { Id = "bx_tolgith_rush_cast", Rule = RowRule.Facing, At = Anchor.Feet },
        Impact = new Effect { Id = "bx_tolgith_rush_hit" },
    };
    static readonly Row Curse = new Row { Warn = new Effect { Id = "bx_dohat_curse_warn" } };
    static readonly Row EyeBeam = new Row {
        Warn = new Effect { Id = "bx_zhixhe_beam_warn", TilePx = 275 },
        Impact = new Effect { Id = "bx_zhixhe_beam", TilePx = 275, At = Anchor.Feet },
    };
    static readonly Row HurledAxe = new Row {
        Warn = new Effect { Id = "bx_alainon_hurl_warn", TilePx = 300 },
        Flight = new Effect { Id = "bx_alainon_hurl", Piece = "fly", At = Anchor.Body },
        Impact = new Effect { Id = "bx_alainon_hurl_hit", At = Anchor.StripEnd },
        ImpactOnOutboundOnly = true,
    };
    /// <summary>
    /// Built once at type initialization. Every static readonly field that BuildRows reads must be
    /// declared above this line, or it is still null when the table is filled.
    /// </summary>
    static readonly Dictionary<byte, Row> rows = BuildRows();
    /// <summary>Read-only view of the ability table.</summary>
    public static IReadOnlyDictionary<byte, Row> Rows => rows;

    /// <summary>
    /// Fills the table with an empty Row for each ability from 30 to 81, then lets each boss
    /// overwrite its own entries, so a lookup in that range never misses even for an ability with
    /// no art.
    /// </summary>
    static Dictionary<byte, Row> BuildRows() {
        Dictionary<byte, Row> table = new Dictionary<byte, Row>();
        // The loop variable is a byte, and it stops at 81, well below 255, so it cannot wrap.
        for (byte ability = 30; ability <= 81; ability++) {
            table.Add(ability, new Row());
        }
        // The indexer replaces an entry or adds one, so entries outside 30..81 (82 here) also land
        // in the table, and a later Add method overwrites an earlier one for the same key.
        AddAbelot(table);
        AddAlainon(table);
        AddDalgak(table);
        AddTolgith(table);
        AddDohat(table);
        AddZhixhe(table);
        AddUtuxl(table);
        AddHelp(table);
        return table;
    }

    static void AddAbelot(Dictionary<byte, Row> table) {
        table[30] = new Row {
            // the point at his feet, so a tall strip cannot lean over his shoulder and land behind him
            Cast = new Effect { Id = "bx_abelot_ward_cast", Rule = RowRule.Facing, At = Anchor.Feet },
        };
        table[31] = new Row {
            Impact = new Effect { Id = "bx_abelot_ward_break", At = Anchor.Feet },
        };
        table[32] = new Row();
        table[33] = new Row {
            Cast = new Effect { Id = "bx_abelot_stone_heal" },
            Flight = new Effect { Id = "bx_abelot_stone_heal", Piece = "fly" },
            FlightToCaster = true,
            Impact = new Effect { Id = "bx_abelot_stone_heal_hit", At = Anchor.Feet },
        };
        table[34] = new Row {
            Warn = new Effect { Id = "bx_abelot_brand_follow" },
            Lock = new Effect { Id = "bx_abelot_brand_lock" },
            Impact = new Effect { Id = "gr_burst_fire" },
            Statuses = Burn,
        };
        table[35] = new Row {
            Cast = new Effect { Id = "en_slam", Row = SlamCrackRow, At = Anchor.Feet },
            Impact = new Effect { Id = "bx_abelot_slam_hit" },
            Statuses = Burn,
        };
        table[36] = new Row {
            Impact = new Effect { Id = "en_strike", Row = StrikeBluntRow },
        };
        // Tier rows start at 6, and the difficulty step's spawn row is added on top in PickRow.
        table[82] = new Row {
            Flight = new Effect { Id = "en_bolt", Rule = RowRule.Tier, Row = 6, At = Anchor.Body },
            Impact = new Effect { Id = "en_bolt_hit", Rule = RowRule.Tier, Row = 6 },
        };
    }

    static void AddAlainon(Dictionary<byte, Row> table) {
        // Shared by this boss's cast and flight so both start from the same attack point.
        int[] line = { 8, -2, 36, 31, -10, 80 };
        Effect[] bleed = { new Effect { Id = "st_bleed" } };
        table[37] = new Row {
            Impact = new Effect { Id = "bx_alainon_roar", At = Anchor.Feet, Rule = RowRule.Facing, RadiusPx = WardRadiusPx },
            Statuses = new[] { new Effect { Id = "st_marks", Row = 0 } },
        };
        table[38] = new Row {
            Impact = new Effect { Id = "bx_alainon_storm", At = Anchor.Feet, RadiusPx = 90 },
            Statuses = bleed,
        };
        table[39] = new Row {
            Shape = Warning.Mark,
            Warn = new Effect { Id = "bx_alainon_mark_warn", RadiusPx = 75 },
            Impact = new Effect { Id = "bx_alainon_mark_hit", RadiusPx = 75 },
            Statuses = bleed,
        };
        table[40] = new Row {
            Warn = new Effect { Id = "bx_alainon_hurl_warn", Piece = "tile", TilePx = 32 },
            Cast = new Effect { Id = "bx_alainon_hurl", At = Anchor.ArtPoint, Points = line },
            Flight = new Effect { Id = "bx_alainon_hurl", Piece = "fly", At = Anchor.ArtPoint, Points = line },
            Impact = new Effect { Id = "bx_alainon_hurl_hit", At = Anchor.StripEnd },
            ImpactOnOutboundOnly = true,
            Statuses = bleed,
        };
        table[41] = new Row {
            // a strip per facing, not a point from the caster
            Warn = new Effect { Id = "bx_alainon_sweep_warn", At = Anchor.Feet, Rule = RowRule.Facing, FacingStripPx = 101 },
            Impact = new Effect { Id = "bx_alainon_sweep", At = Anchor.Feet, Rule = RowRule.Facing, FacingStripPx = 107 },
        };
        table[42] = new Row {
            Cast = new Effect { Id = "en_cleave", At = Anchor.Body, Rule = RowRule.Kind },
        };
        // The same fall art and lead as helper 57 in HelpStrikes.
        table[79] = new Row {
            Impact = new Effect { Id = "bx_abelot_fireball_fall", Rule = RowRule.Tier },
            ImpactLeadSeconds = .44f,
        };
    }

    static void AddDalgak(Dictionary<byte, Row> table) {
        Effect burn = new Effect { Id = "st_burn" };
        table[44] = new Row {
            Shape = Warning.SafeRing,
            Warn = new Effect { Id = "bx_dalgak_ward", RadiusPx = WardRadiusPx },
            Statuses = new[] { burn },
        };
        table[45] = new Row {
            Cast = new Effect { Id = "bx_dalgak_cast", Rule = RowRule.Facing, At = Anchor.Feet },
            Flight = new Effect { Id = "bx_dalgak_pot_fly", At = Anchor.ArtPoint, Points = DalgakHand },
            Impact = new Effect { Id = "bx_dalgak_pot_hit" },
            Statuses = new[] { burn },
        };
        table[46] = new Row {
            Warn = new Effect { Id = "bx_dalgak_chain_warn", Rule = RowRule.Length, Row = 100 },
            Impact = new Effect { Id = "bx_dalgak_chain", Rule = RowRule.Length, Row = 100, At = Anchor.Feet },
            Statuses = new[] { burn, new Effect { Id = "bx_dalgak_chain_grab" } },
        };
        table[47] = new Row {
            Cast = new Effect { Id = "bx_dalgak_cast", Rule = RowRule.Facing, At = Anchor.Feet },
            Impact = new Effect { Id = "bx_dalgak_rain" },
            ImpactLeadSeconds = .3f,
            Statuses = new[] { burn },
        };
        table[48] = new Row { Impact = new Effect { Id = "en_strike", Row = 3 } };
        table[49] = new Row {
            Cast = new Effect { Id = "en_bolt", At = Anchor.ArtPoint, Points = DalgakHand, Rule = RowRule.Tier, Row = 6 },
            Flight = new Effect { Id = "en_bolt", At = Anchor.ArtPoint, Points = DalgakHand, Rule = RowRule.Tier, Row = 6 },
            Impact = new Effect { Id = "en_bolt_hit", Rule = RowRule.Tier, Row = 6 },
        };
        table[50] = new Row { Impact = new Effect { Id = "bx_dalgak_ward_dampen" } };
    }

    static void AddTolgith(Dictionary<byte, Row> table) {
        Effect stun = new Effect { Id = "st_stun" };
        Effect bleed = new Effect { Id = "st_bleed" };
        table[51] = new Row {
            Cast = new Effect { Id = "bx_tolgith_stomp_cast", Rule = RowRule.Facing, At = Anchor.Feet },
            CastLeadSeconds = TolgithKneeLiftLeadSeconds,
            Impact = new Effect { Id = "bx_tolgith_stomp", RadiusPx = 150 },
            Statuses = new[] { stun },
        };
        table[52] = new Row {
            Impact = new Effect { Id = "bx_tolgith_storm" },
            Statuses = new[] { bleed },
        };
        table[53] = new Row {
            Warn = new Effect { Id = "bx_tolgith_rush_warn", Rule = RowRule.Length, Row = 150 },
            Cast = new Effect { Id = "bx_tolgith_rush_cast", Rule = RowRule.Facing, At = Anchor.Feet },
            Impact = new Effect { Id = "bx_tolgith_rush_hit", At = Anchor.StripEnd },
            Trail = new Effect { Id = "bx_tolgith_rush_trail" },
            Statuses = new[] { stun },
        };
        table[54] = new Row {
            Impact = new Effect { Id = "bx_tolgith_aval" },
            ImpactLeadSeconds = .35f,
        };
        table[55] = new Row {
            Flight = new Effect { Id = "gr_ricochet", Piece = "fly", Row = 2, At = Anchor.Body },
            Impact = new Effect { Id = "hit_blood" },
            Statuses = new[] { bleed },
        };
        // Five rows per facing starting at row 3, so facing 1 plays row 8 and facing 3 plays row
        // 18.
        table[56] = new Row { Impact = new Effect { Id = "en_cleave", Rule = RowRule.Facing, RowsPerFacing = 5, Row = 3, At = Anchor.ArtPoint, Points = new[] {
            0, -8, 33, 14, 0, 61,
        } } };
        table[57] = new Row {
            Cast = new Effect { Id = "en_roar", Row = 1, At = Anchor.ArtPoint, Points = new[] { 1, 43, 5, 43, 0, 52 } },
            Impact = new Effect { Id = "en_roar", Piece = "ring", At = Anchor.Feet },
        };
    }

    static void AddDohat(Dictionary<byte, Row> table) {
        int[] fist = { -33, 64, 20, 46, 32, 64 };
        int[] sideFist = { 26, 20, 59, 27, -16, 99 };
        Effect curseStack = new Effect { Id = "bx_dohat_curse_warn", RadiusPx = 60 };
        Effect[] debuffs = { new Effect { Id = "st_slow" }, new Effect { Id = "st_marks", Row = 3 } };
        table[58] = new Row {
            Cast = new Effect { Id = "bx_dohat_smash_cast", At = Anchor.ArtPoint, Points = fist },
            Impact = new Effect { Id = "bx_dohat_smash_hit", RadiusPx = 75 },
            Statuses = debuffs,
        };
        // The lock reuses the warning's id and radius but sets CloseAtEnd, so when a hold is given
        // Play starts the art late enough to finish with that hold.
        table[59] = new Row {
            Warn = curseStack,
            Lock = new Effect { Id = curseStack.Id, RadiusPx = curseStack.RadiusPx, CloseAtEnd = true },
            Impact = new Effect { Id = "bx_dohat_curse_hit" },
            Statuses = debuffs,
        };
        table[60] = new Row {
            Impact = new Effect { Id = "en_cleave", At = Anchor.ArtPoint, Points = sideFist, Row = 3 },
        };
        table[61] = new Row {
            Flight = new Effect { Id = "en_lob", At = Anchor.ArtPoint, Points = fist },
            Impact = new Effect { Id = "en_lob_hit" },
        };
        table[62] = new Row {
            Cast = new Effect { Id = "bx_dohat_call", At = Anchor.Feet },
        };
        table[63] = new Row {
            Cast = new Effect { Id = "bx_dohat_last_glow", At = Anchor.Feet },
            Impact = new Effect { Id = "bx_dohat_last_blast", At = Anchor.Feet, RadiusPx = WardRadiusPx },
        };
    }

    const int ZhixheBossTierRow = 6;
    const float ZhixheBroodRiseLead = 1f;
    const int ZhixhePoolRadiusPx = 50;
    const int ZhixheBroodPulseRow = 0;
    const int ZhixheBossBeamRow = 1;
    const float ZhixhePoolRadius = .8f;

    static void AddZhixhe(Dictionary<byte, Row> table) {
        table[64] = new Row {
            Impact = new Effect { Id = "en_strike", Row = ZhixheBossTierRow },
        };
        // Cast and flight use the same mouth point and tier row, so the spit leaves from where the
        // cast art plays.
        table[65] = new Row {
            Cast = new Effect { Id = "en_spit", Rule = RowRule.Tier, Row = ZhixheBossTierRow, At = Anchor.ArtPoint, Points = ZhixheMouth },
            Flight = new Effect { Id = "en_spit", Rule = RowRule.Tier, Row = ZhixheBossTierRow, At = Anchor.ArtPoint, Points = ZhixheMouth },
            Impact = new Effect { Id = "bx_zhixhe_spit_hit" },
            Statuses = new[] { new Effect { Id = "st_poison" } },
        };
        table[66] = new Row {
            Warn = new Effect { Id = "bx_zhixhe_beam_warn", TilePx = 275 },
            Cast = new Effect { Id = "en_beam", Piece = "charge", Row = 1, At = Anchor.ArtPoint, Points = ZhixheEye },
            Impact = new Effect { Id = "bx_zhixhe_beam", TilePx = 275, At = Anchor.Feet },
        };
        table[67] = new Row {
            Warn = new Effect { Id = "bx_zhixhe_web_warn" },
            Flight = new Effect { Id = "bx_zhixhe_web_shot", At = Anchor.Body },
        };
        table[68] = new Row {
            Cast = new Effect { Id = "bx_zhixhe_brood_call", At = Anchor.Feet },
            Impact = new Effect { Id = "bx_zhixhe_brood_rise" },
            ImpactLeadSeconds = ZhixheBroodRiseLead,
        };
        table[69] = new Row();
        table[70] = new Row { Impact = new Effect { Id = "bx_zhixhe_egg_hatch" } };
        table[71] = new Row { Impact = new Effect { Id = "bx_zhixhe_egg_pop" } };
    }

    static void AddUtuxl(Dictionary<byte, Row> table) {
        // Ability 77 carries five extra effects in Statuses; PlayUtuxlFx plays them directly from
        // UtuxlArt by message row.
        table[77] = new Row {
            Cast = UtuxlArt.Help,
            Impact = UtuxlArt.Roar,
            Linger = UtuxlArt.RoarRing,
            Statuses = new[] { UtuxlArt.Lizard, UtuxlArt.Shaman, UtuxlArt.Answer, UtuxlArt.RaiseCast, UtuxlArt.RaiseHit },
        };
        table[72] = new Row {
            Impact = UtuxlArt.Cleave,
        };
        table[73] = new Row {
            Warn = new Effect { Id = "bx_utuxl_sweep_warn", Rule = RowRule.Facing, At = Anchor.Feet },
        };
        table[74] = new Row {
            Warn = new Effect { Id = "bx_utuxl_quake_path", Piece = "tile", TilePx = UtuxlTilePixels },
            Cast = new Effect { Id = "bx_utuxl_quake_path", Piece = "launch", At = Anchor.Feet },
        };
        table[75] = new Row {
            Impact = new Effect { Id = "bx_utuxl_quake_hit", RadiusPx = UtuxlQuakeRadiusPixels },
            Statuses = new[] { new Effect { Id = "st_stun" } },
        };
        table[76] = new Row {
            Warn = new Effect { Id = "bx_utuxl_hurl", Piece = "tile", TilePx = UtuxlTilePixels },
            Cast = new Effect { Id = "bx_utuxl_hurl", Piece = "lift", At = Anchor.Feet },
            Flight = new Effect { Id = "bx_utuxl_hurl", Piece = "fly", At = Anchor.Body },
            Impact = new Effect { Id = "bx_utuxl_hurl", Piece = "hit", At = Anchor.StripEnd },
            Statuses = new[] { new Effect { Id = "st_stun" } },
        };
    }

    static void AddHelp(Dictionary<byte, Row> table) {
    }

    /// <summary>
    /// Picks a beam art row from how far the beam reaches, rounded down, so a shorter beam never shows
    /// art that stops short of where it ends. firstPx is the reach the first row covers.
    /// </summary>
    public static int LengthRow(int firstPx, float length, int count) =>
        Mathf.Clamp(Mathf.FloorToInt((length / LENGTH_ROW_ART_PX - firstPx + .001f) / 50f), 0, count - 1);

    /// <summary>Plays one telegraph and gives back its handle. hold below zero means the art's own hold.</summary>
    internal static VfxHandle Play(Effect effect, in Cue cue, float hold = -1f,
            Transform follow = null) {
        // Missing or empty ids and ids unknown to VfxTable all give VfxHandle.None, so callers can
        // pass an absent stage without checking.
        VfxDef def = string.IsNullOrEmpty(effect?.Id) ? null : VfxTable.Find(effect.Id);
        if (def == null) {
            return VfxHandle.None;
        }
        // FlipX mirrors fixed-row art anchored on an attack point when the facing is 1 (left),
        // since such art has no row of its own for that side.
        VfxSpot spot = new VfxSpot {
            Position = cue.Point(effect),
            Follow = follow,
            Anchor = follow != null ? VfxAnchor.Body : VfxAnchor.World,
            Row = cue.PickRow(effect, def.Rows),
            FlipX = effect.Rule != RowRule.Facing && effect.At == Anchor.ArtPoint && cue.Facing == 1,
            Scale = Scale(effect, cue.Radius),
        };
        // Runs after Position and Row are set, because FitFacingStrip reads the row and replaces
        // the position with From.
        if (effect.FacingStripPx > 0) {
            if (cue.To == cue.From) {
                return VfxHandle.None;   // a strip with no way to go has no angle
            }
            FitFacingStrip(ref spot, cue.From, cue.To, effect.FacingStripPx);
        }
        if (string.IsNullOrEmpty(effect.Piece)) {
            // CloseAtEnd applies only when the art has a hold and the caller gave a hold of zero
            // or more; otherwise the normal Play path below runs.
            if (effect.CloseAtEnd && def.HasHold && hold >= 0f) {
                float hold_to = CloseAtEndStartMs(def, hold, out float shown);
                return VfxPlayer.Instance.PlayFromMs(effect.Id, in spot, hold_to, shown);
            }
            // For art with its own hold, a negative hold becomes zero through HoldSeconds;
            // anything else passes through.
            return VfxPlayer.Instance.Play(effect.Id, in spot, HoldSeconds(def.HasHold, hold));
        }
        // a named piece is drawn by the hazard path on the shared canvas
        VfxHazardPiece piece = VfxHazardPiece.Find(def, effect.Piece);
        if (piece != null) {
            VfxLibrary.Preload(def.AtlasFamily);
            // With no hold given, the piece lasts one run of its frames, for example 80 ms times
            // 10 frames, which is 0.8 seconds.
            pieces.Add(new PlayingPiece {
                Art = piece,
                Spot = spot,
                Start = Time.time,
                End = Time.time + (hold >= 0f ? hold : piece.Piece.Ms * piece.Frames / 1000f),
            });
        }
        return VfxHandle.None;
    }

    /// <summary>
    /// What a caller's hold argument becomes before it reaches the player: a negative hold on an art
    /// that has its own hold becomes zero, everything else passes unchanged.
    /// </summary>
    public static float HoldSeconds(bool hasHold, float hold) => hold < 0f & hasHold ? 0f : hold;

    /// <summary>
    /// A warning's telegraph that must not outlive the wind-up it belongs to.
    /// </summary>
    internal static void PlayLead(Effect effect, in Cue cue, float untilEnd) {
        // Looked up here only to learn whether the art has a hold; Play looks it up again.
        VfxDef def = string.IsNullOrEmpty(effect?.Id) ? null : VfxTable.Find(effect.Id);
        if (def != null) {
            // Held art is cut off at untilEnd so it ends with the wind-up, and art without a hold
            // is passed -1 so it plays its own length.
            Play(effect, in cue, def.HasHold ? untilEnd : -1f);
        }
    }


    /// <summary>
    /// Places a sprite over an origin-to-target segment, scaled along its length up to the authored
    /// length and turned to face the segment.
    /// </summary>
    internal static void FitFacingStrip(ref VfxSpot spot, Vector2 from, Vector2 to, int forwardPixels) {
        // Example: with forwardPixels 101 the full art reaches 2.02 units, so a vector 1.01 long
        // scales the art to 0.5 along its length, and anything 2.02 or longer stays at 1.
        Vector2 vector = to - from;
        // The scale is capped at 1, so a target beyond the art's reach never stretches it past its
        // drawn length.
        float length = Mathf.Min(1f, vector.magnitude / (forwardPixels * .02f));
        // Rows 0 and 3 are the down and up facings from Cue, and their art runs along the sprite's
        // y axis; rows 1 and 2 run along x.
        bool horizontal = spot.Row == 0 || spot.Row == 3;
        float atlas_angle = horizontal
            ? spot.Row == 3 ? 90f : -90f
            : spot.Row == 1 ? 180f : 0f;
        // The strip starts at the origin rather than at the anchor Play resolved.
        spot.Position = from;
        spot.AxisScale = horizontal
            ? new Vector2(1f, length)
            : new Vector2(length, 1f);
        // The row's own drawn direction is taken off the aim angle. Example: row 0 aimed straight
        // down gives atan2 -90 minus -90, so the art is not turned, and row 1 aimed left gives 180
        // minus 180.
        spot.Rotation = Mathf.Atan2(vector.y, vector.x) * Mathf.Rad2Deg - atlas_angle;
    }

    /// <summary>The start time and hold that show every frame from HoldFrom through the last one,
    /// given a hold in seconds.</summary>
    public static float CloseAtEndStartMs(VfxDef def, float seconds, out float hold) {
        // Millisecond offset of the first held frame.
        float from_ms = def.HoldFrom * def.Ms;
        // Millisecond offset of the last frame before the HoldTo tail.
        float to_ms = (def.Frames - def.HoldTo - 1) * def.Ms;
        // A negative hold in seconds counts as zero.
        float asked_ms = Mathf.Max(0f, seconds * 1000f);
        // Example with HoldFrom 4, Ms 50, Frames 20 and HoldTo 5: from is 200 and to is 700.
        // Asking 0.3 s gives hold max(200, -200) = 0.2 s, and asking 1.0 s gives max(200, 500) =
        // 0.5 s.
        hold = Mathf.Max(from_ms, from_ms + asked_ms - to_ms) / 1000f;
        // Same example: 0.3 s starts at 200 + 400 = 600 ms, so less of the lead-in is shown, while
        // 1.0 s or more starts at 200 ms.
        return from_ms + Mathf.Max(0f, to_ms - asked_ms);
    }

    /// <summary>The art's own size measured against the circle a rule resolved to.</summary>
    public static float Scale(Effect effect, float radius) =>
        effect.RadiusPx > 0 && radius > 0f ? radius / (effect.RadiusPx * .02f) : 1f;

    /// <summary>What travels between two points, as long as it should take.</summary>
    internal static VfxHandle Fly(Effect effect, in Cue cue, float seconds, bool reverse) {
        // A flight moves frames between two points at a speed worked out from the time it should
        // take.
        VfxDef def = string.IsNullOrEmpty(effect?.Id) ? null : VfxTable.Find(effect.Id);
        if (def == null) {
            return VfxHandle.None;
        }
        // The row is computed once and clamped to the frames actually available in each branch
        // below.
        int row = cue.PickRow(effect, def.Rows);
        VfxLibrary.Preload(def.AtlasFamily);
        Sprite[] frames = null;
        // A named piece must exist in the def's pieces, otherwise nothing flies; art without a
        // piece name falls back through flight frames and then parts 0 to 4.
        if (effect.Piece != null && def.Pieces != null) {
            foreach (VfxPieceDef piece in def.Pieces) {
                if (piece.Name == effect.Piece) {
                    frames = VfxLibrary.PieceFrames(def, piece, "front", Mathf.Clamp(row, 0, piece.Rows - 1));
                    break;
                }
            }
            if (frames == null) {
                return VfxHandle.None;
            }
        }
        else {
            frames = VfxLibrary.FlightFrames(def, Mathf.Clamp(row, 0, def.Rows - 1));
            if (frames == null) {
                // Takes the first part that exists and has frames for the row.
                for (byte part = 0; part <= 4 && frames == null; part++) {
                    if (def.HasPart((VfxPart)part)) {
                        frames = VfxLibrary.Frames(def, (VfxPart)part, Mathf.Clamp(row, 0, def.Rows - 1));
                    }
                }
                if (frames == null) {
                    return VfxHandle.None;
                }
            }
        }
        // Centre-anchored flights start at the boss's chest when there is a boss; every other
        // anchor uses Cue.Point.
        Vector2 origin = effect.At == Anchor.Centre && cue.Boss != null ? VfxTarget.Get(cue.Boss).Chest : cue.Point(effect);
        Vector2 to = cue.To;
        // Reverse swaps the ends, so the art flies from the target back to the anchor.
        if (reverse) {
            (origin, to) = (to, origin);
        }
        // Points closer than .001 give no direction and would make the speed zero, so no flight is
        // made.
        float distance = Vector2.Distance(origin, to);
        if (distance < .001f) {
            return VfxHandle.None;   // a fly with no way to go has no speed
        }
        // Example: 4 units in .25 seconds gives speed 16. The seconds are clamped to at least .05,
        // so a zero time gives 80 instead of dividing by zero.
        VfxFlight flight = new VfxFlight {
            FlightRow = row,
            Sprites = frames,
            StartPoint = origin,
            EndPoint = to,
            Speed = distance / Mathf.Max(.05f, seconds),
        };
        return VfxPlayer.Instance.Fly(effect.Id, in flight);
    }

    /// <summary>
    /// Draws the playing pieces onto the shared canvas. The canvas is only rented while something
    /// needs it.
    /// </summary>
    internal static void BeginDraw() {
        // BeginDraw, any Strip.Draw calls and then EndDraw must run in that order each frame; this
        // early exit is the only path that leaves the canvas closed.
        if (pieces.Count == 0 && canvas == null) {
            return;   // the common frame: nothing to draw, and no canvas held
        }
        // A canvas still held from an earlier frame is reused rather than rented again.
        if (canvas == null) {
            canvas = new VfxHazardCanvas(VfxPlayer.Instance.Slots);
        }
        canvas.Begin();
        float now = Time.time;
        // Walks backwards so RemoveAt does not skip the next piece.
        for (int index = pieces.Count - 1; index >= 0; index--) {
            PlayingPiece piece = pieces[index];
            if (now >= piece.End) {
                pieces.RemoveAt(index);
                continue;
            }
            // A piece whose atlas is not yet loaded stays in the list and is drawn on a later
            // frame; it still expires at its End time.
            if (!VfxLibrary.IsLoaded(piece.Art.Def.AtlasFamily)) {
                continue;
            }
            // A piece with a Follow transform tracks its live position each frame; otherwise it
            // stays where it was placed.
            Vector2 point = piece.Spot.Follow != null ? (Vector2)piece.Spot.Follow.position : piece.Spot.Position;
            // FlipX is applied as a negative x scale here, since the canvas pose has no separate
            // flip flag.
            piece.Art.Draw(canvas, new VfxHazardPiece.Request {
                Row = piece.Spot.Row,
                Age = now - piece.Start,
                Clock = piece.Art.Piece.Loop ? VfxHazardPiece.Mode.Loop : VfxHazardPiece.Mode.Once,
                Pose = new VfxHazardCanvas.Pose {
                    Position = point,
                    Alpha = 1f,
                    Scale = new Vector2(piece.Spot.FlipX ? -piece.Spot.Scale : piece.Spot.Scale, piece.Spot.Scale),
                },
                SingleLayer = VfxHazardCanvas.Layer.Front,
            });
        }
    }

    /// <summary>The shared rented ground canvas, opened lazily for the current frame.</summary>
    private static VfxHazardCanvas StripCanvas() {
        // Opens the canvas itself when BeginDraw did not, because no pieces were playing, so
        // strips can draw into it in the same frame.
        if (canvas == null) {
            canvas = new VfxHazardCanvas(VfxPlayer.Instance.Slots);
            canvas.Begin();
        }
        return canvas;
    }

    /// <summary>
    /// stripsActive tells whether any Strip drew this frame; the canvas is kept for the next frame
    /// while strips or pieces remain, and released otherwise.
    /// </summary>
    internal static void EndDraw(bool stripsActive) {
        if (canvas == null) {
            return;
        }
        canvas.End();
        // Ended but kept, so the next BeginDraw opens the same canvas again.
        if (stripsActive || pieces.Count > 0) {
            return;   // still someone's frame to draw into
        }
        canvas.Release();
        canvas = null;
    }

    /// <summary>Stops every held pool and shield at a fight boundary, and lets the canvas go.</summary>
    internal static void Clear() {
        // Stops pools and shields with the second argument true, which is also used wherever pools
        // are cut short elsewhere in this class.
        VfxPlayer player = VfxPlayer.Instance;
        // Each entry's handle is stopped before the list is emptied.
        foreach (var (_, _, handle) in dalgakPools) {
            player.Stop(handle, true);
        }
        dalgakPools.Clear();
        foreach (var (_, handle) in zhixhePools) {
            player.Stop(handle, true);
        }
        zhixhePools.Clear();
        foreach (VfxHandle handle in abelotShields.Values) {
            player.Stop(handle, true);
        }
        abelotShields.Clear();
        // Pieces have no handles, so emptying the list ends them; BeginDraw then finds nothing and
        // a null canvas.
        pieces.Clear();
        canvas?.Release();
        canvas = null;
    }

    /// <summary>The ground art stretched to where the beam ends, or null for an effect that shows no strip.</summary>
    internal static Strip StripArt(Effect effect, in Cue cue) {
        // Only Length-rule effects and effects with a band length in pixels make strips; every
        // other effect gives null.
        if (effect == null || (effect.Rule != RowRule.Length && effect.TilePx <= 0)) {
            return null;
        }
        VfxDef def = string.IsNullOrEmpty(effect.Id) ? null : VfxTable.Find(effect.Id);
        // An unknown id also gives null rather than a Strip with no def.
        return def == null ? null : new Strip(effect, def, in cue);
    }

    /// <summary>
    /// Kind 1 plays the egg-rise art; any other kind plays nothing.
    /// </summary>
    internal static void PlayObject(int kind, in Cue cue) {
        if (kind == 1) {
            Play(EggRise, in cue);
        }
    }

    /// <summary>Names the shade the boss is answering, when it is one that announces itself.</summary>
    internal static void PlayOmen(int helper, Vector2 at) {
        // No boss, so Feet and Body anchors fall back to the point itself.
        Cue cue = new Cue(null, at, at, 0f);
        // The omen is a named piece, so it goes to the hazard canvas and is not held by a handle.
        Play(Omen, in cue);
        if (Sigils.TryGetValue(helper, out Effect sigil)) {
            // The sigil is held for OmenSeconds.
            Play(sigil, in cue, OmenSeconds);
        }
    }

    /// <summary>
    /// Must be a static field and not a constant, because PlayOmen runs only after type
    /// initialization.
    /// </summary>
    static readonly Effect Omen = new Effect { Id = "bx_help_from_afar", Piece = "omen" };

    /// <summary>What a helper's fall is worth, by which of them it is. Null for none of them.</summary>
    internal static Row HelpStrike(int helper) => HelpStrikes.TryGetValue(helper, out Row row) ? row : null;

    static readonly Effect EggRise = new Effect { Id = "bx_zhixhe_egg_spawn" };

    /// <summary>
    /// One shield handle per boss network id.
    /// </summary>
    static readonly Dictionary<uint, VfxHandle> abelotShields = new Dictionary<uint, VfxHandle>();

    /// <summary>The ward crowns its carrier, and ends where the effect ends. One handle per boss,
    /// replaced the same way.</summary>
    [RuntimeInitializeOnLoadMethod]
    static void AttachAbelot() {
        abelotShields.Clear();
        // Removing before adding means a second run of the load hook leaves one subscription, not
        // two.
        BossPullHandler.OtherMessage -= PlayAbelotCue;
        BossPullHandler.OtherMessage += PlayAbelotCue;
    }

    /// <summary>
    /// Reacts only to kind 13 with ability 30; any other message is ignored.
    /// </summary>
    static void PlayAbelotCue(BossFightMessage message) {
        if (message.kind != 13 || message.ability != 30) {
            return;
        }
        VfxPlayer player = VfxPlayer.Instance;
        if (player == null) {
            return;
        }
        // Any shield for this boss is stopped and forgotten first, so a new message replaces it
        // and a message with no time simply ends it.
        if (abelotShields.TryGetValue(message.boss, out VfxHandle previous)) {
            if (player.IsActive(previous)) {
                player.Stop(previous);
            }
            abelotShields.Remove(message.boss);
        }
        // Zero or negative seconds, or a boss that has not spawned, leaves the boss with no
        // shield.
        if (message.seconds <= 0f || !NetworkClient.spawned.TryGetValue(message.boss, out NetworkIdentity boss) || boss == null) {
            return;
        }
        Cue cue = new Cue(boss.transform, boss.transform.position, boss.transform.position, 0f);
        // The shield follows the boss transform for message.seconds.
        VfxHandle handle = Play(WardShield, in cue, message.seconds, boss.transform);
        // Only a valid handle is stored, so a failed play does not leave a handle in the map for
        // Clear to stop.
        if (handle.IsValid) {
            abelotShields[message.boss] = handle;
        }
    }

    /// <summary>The ground pool a mob's brand leaves behind; none for a mob without one.</summary>
    internal static VfxHandle PoolArt(int mob, Vector2 at, float radius, float seconds) {
        // Only mob 57 (AbelotMob) has a pool; every other mob gets None.
        if (mob != AbelotMob) {
            return VfxHandle.None;
        }
        // The radius goes into the cue so Scale can size the art: with RadiusPx 50 (1 unit), a
        // radius of 0.8 draws at 0.8.
        Cue cue = new Cue(null, at, at, radius);
        return Play(BrandPool, in cue, seconds);
    }

    /// <summary>
    /// A fallback row for an ability that has no table row: follow cases are checked first, then
    /// strips, then the Dalgak ward by the ability's Look id; null when nothing matches.
    /// </summary>
    internal static Row DefaultRow(NpcAbility ability, int mob, bool follow, bool strip, int kind) {
        // A following warning wins over a strip for the same mob.
        if (follow) {
            switch (mob) {
                case AbelotMob: return Brand;
                case 58: return BloodMark;
                case 101: return Curse;
            }
        }
        if (strip) {
            switch (mob) {
                // Mob 101 has no strip row and falls through to the last check, which also gives
                // null for it.
                case 101: break;
                // Mob 58 uses the hurled axe only when kind is 1.
                case 58 when kind == 1: return HurledAxe;
                case 99: return FireChain;
                case 100: return Rush;
                case 102: return EyeBeam;
            }
        }
        // Compares the ability's Look with the ward art id, so a ward ability of mob 99 gets
        // FireWard even without the follow or strip flag.
        return mob == 99 && ability.Look == FireWard.Warn.Id ? FireWard : null;
    }

    // ---- Dalgak's portal ----------------------------------------------------------------------------
    // Each pool is its own art under its boss's id, and the oldest is let go first.
    static readonly List<PlayingPiece> pieces = new List<PlayingPiece>();

    /// <summary>
    /// Staff attack-point numbers passed to AttackPoint as they stand.
    /// </summary>
    static readonly int[] DalgakStaff = { 18, 4, 17, 4, -19, 4 };
    static readonly Effect DalgakStaffSlam = new Effect { Id = "en_slam", Row = 4, At = Anchor.ArtPoint, Points = DalgakStaff };
    /// <summary>
    /// Radius 70 px is 1.4 units, so the pool radius of 1.12 passed in PlayDalgakPool draws it at
    /// 0.8.
    /// </summary>
    static readonly Effect DalgakPool = new Effect { Id = "bx_dalgak_pool", RadiusPx = PotPoolRadiusPx };

    /// <summary>
    /// At most two pools at once, oldest first, each remembering its boss and exact point so a
    /// repeat message at the same spot can be ignored.
    /// </summary>
    static readonly List<(uint id, Vector2 at, VfxHandle handle)> dalgakPools = new List<(uint, Vector2, VfxHandle)>(2);

    [RuntimeInitializeOnLoadMethod]
    static void AttachDalgak() {
        // Pools from an earlier load are forgotten, and the handler is subscribed once.
        dalgakPools.Clear();
        BossPullHandler.OtherMessage -= PlayDalgakCue;
        BossPullHandler.OtherMessage += PlayDalgakCue;
    }

    /// <summary>
    /// Every Dalgak cue needs at least one point, so messages without points are dropped before
    /// kind and ability are checked.
    /// </summary>
    static void PlayDalgakCue(BossFightMessage message) {
        if (message.points == null || message.points.Length == 0) {
            return;
        }
        // Pool messages are handled before the spawn lookup, so a pool still appears or ends when
        // the boss is not spawned on this client.
        if (message.kind == 10 && message.ability == 45) {
            PlayDalgakPool(message);
            return;
        }
        if (!NetworkClient.spawned.TryGetValue(message.boss, out NetworkIdentity identity) || identity == null) {
            return;
        }
        // The slam starts at the staff and aims at the first point, so the facing comes from the
        // boss toward that point.
        if (message.kind == 3 && message.ability == 45) {
            Cue cue = new Cue(identity.transform, identity.transform.position, message.points[0], 0f);
            Play(DalgakStaffSlam, in cue);
        }
        else if (message.kind == 10 && message.ability == 49 && message.points.Length == 2) {
            Cue cue = new Cue(identity.transform, message.points[0], message.points[1], 0f);
            PlayDalgakBolt(in cue);
        }
    }

    /// <summary>
    /// Plays ability 49's cast and flight with the tier row added by hand, and hands the impact id
    /// and row to the flight.
    /// </summary>
    static void PlayDalgakBolt(in Cue cue) {
        Row artwork = rows[49];
        // The difficulty step's spawn row is added to every stage's base row, the same as the Tier
        // rule in PickRow.
        int tierRow = EnemyAnimator.SpawnRow(PlayerStatsCache.Instance.DifficultyStep);
        // Cast anchor is the hand attack point for the cue's facing, or From when the boss has no
        // animator.
        Vector2 origin = cue.Point(artwork.Cast);
        VfxPlayer player = VfxPlayer.Instance;

        // Flipped for facing 1 (left), matching Play's rule for fixed-row ArtPoint art.
        VfxSpot cast = new VfxSpot {
            Position = origin,
            Row = artwork.Cast.Row + tierRow,
            FlipX = cue.Facing == 1,
        };
        player.Play(artwork.Cast.Id, in cast);

        // Speed is distance over .25 seconds, so every bolt arrives in the same time; a zero
        // distance gives zero speed.
        VfxFlight flight = new VfxFlight {
            FlightRow = artwork.Flight.Row + tierRow,
            StartPoint = origin,
            EndPoint = cue.To,
            Speed = Vector2.Distance(origin, cue.To) / BoltFlightSeconds,
            ImpactId = artwork.Impact.Id,
            ImpactRow = artwork.Impact.Row + tierRow,
        };
        player.Fly(artwork.Flight.Id, in flight);
    }

    static void PlayDalgakPool(BossFightMessage message) {
        VfxPlayer player = VfxPlayer.Instance;

        // a pool that has run out frees its slot before this one is allotted
        dalgakPools.RemoveAll(pool => !player.IsActive(pool.handle));

        // Zero or negative seconds ends all this boss's pools and starts none.
        if (message.seconds <= 0f) {
            for (int i = dalgakPools.Count - 1; i >= 0; i--) {
                if (dalgakPools[i].id == message.boss) {
                    player.Stop(dalgakPools[i].handle, true);
                    dalgakPools.RemoveAt(i);
                }
            }
            return;
        }

        // The pool is keyed by its exact point, so only an identical Vector2 counts as the same
        // spot.
        Vector2 at = message.points[0];
        if (dalgakPools.Exists(pool => pool.id == message.boss && pool.at == at)) {
            return;                                 // the same spot is already marked
        }
        // Keeps two pools: the oldest is stopped and dropped to make room for the new one.
        if (dalgakPools.Count == 2) {
            player.Stop(dalgakPools[0].handle, true);
            dalgakPools.RemoveAt(0);
        }
        // The handle is stored even when it is None; such an entry is dropped by the RemoveAll on
        // the next pool message.
        VfxHandle handle = Play(DalgakPool, new Cue(null, at, at, 1.12f), message.seconds);
        dalgakPools.Add((message.boss, at, handle));
    }

    // ---- Dohat's guards ------------------------------------------------------------------------------
    [RuntimeInitializeOnLoadMethod]
    static void AttachDohatEffects() {
        // One receiver serves every Dohat fight; it gets messages and a late tick for each frame.
        DohatGuardEffects receiver = new DohatGuardEffects();
        // Unlike the other hooks this one only adds, so it relies on running once per load.
        BossPullHandler.OtherMessage += receiver.Receive;
        TickManager.Instance.RegisterLateTickable(receiver);
    }

    /// <summary>
    /// Holds one king's shield, the guard list and the link art, and draws the links in OnLateTick.
    /// </summary>
    sealed class DohatGuardEffects : ILateTickable {
        /// <summary>
        /// Network id of the boss whose shield is shown; zero when there is none.
        /// </summary>
        uint king;
        /// <summary>
        /// Null means no shield state; OnLateTick exits at once in that case.
        /// </summary>
        uint[] guards;
        /// <summary>
        /// Start time of the link animation, reset only when the king changes, so updating the
        /// guard list does not restart the loop.
        /// </summary>
        float shieldStarted;
        VfxHandle shield;
        VfxHazardPiece link;
        /// <summary>
        /// The links' own canvas, separate from the shared one and released in ClearShield.
        /// </summary>
        VfxHazardCanvas links;

        /// <summary>
        /// Only kind 10 with ability 62 is handled; row 2 sets the shield and guards, and the other
        /// rows play single cues at the first point.
        /// </summary>
        public void Receive(BossFightMessage message) {
            if (message.kind != 10 || message.ability != 62) {
                return;
            }
            // Row 2 with no targets ends the shield only for the current king, so a stray empty
            // list for another boss changes nothing.
            if (message.row == 2) {
                if (message.targets == null || message.targets.Length == 0) {
                    if (king == message.boss) {
                        ClearShield();
                    }
                    return;
                }
                // A new king clears the old shield and links and reloads the link piece; the
                // shield art itself is started later by OnLateTick.
                if (king != message.boss) {            // one shield per king
                    ClearShield();
                    king = message.boss;
                    shieldStarted = Time.time;
                    VfxDef def = VfxTable.Find(DohatShieldId);
                    if (def != null) {
                        VfxLibrary.Preload(def.AtlasFamily);
                        link = VfxHazardPiece.Find(def, "link");
                    }
                }
                // The guard list is replaced every row 2 message, even for the same king.
                guards = message.targets;
                return;
            }
            // Rows other than 2 need at least one point.
            if (message.points == null || message.points.Length == 0) {
                return;
            }
            Vector2 at = message.points[0];
            // The first target's transform, used only by row 4; null when there are no targets or
            // it has not spawned.
            Transform body = message.targets != null && message.targets.Length > 0 ? DohatBody(message.targets[0]) : null;
            switch (message.row) {
                // Row 0 plays the call cast at the point, a pulse, a help effect at mouth height
                // and a mark piece at head height.
                case 0:
                    {
                        Cue call = new Cue(DohatBody(message.boss), at, at, 0f);
                        Play(rows[62].Cast, in call);
                        DohatAt("en_boss_pulse", at, null, 1);
                        DohatAt(DohatHelpId, at + Vector2.up * DohatMouthHeight, null, 0);
                        Vector2 head = at + Vector2.up * DohatHeadHeight;
                        Effect mark = new Effect { Id = DohatHelpId, Piece = "mark" };
                        Cue markCue = new Cue(null, head, head, 0f);
                        Play(mark, in markCue);
                        break;
                    }
                // Row 6 plays a guard rise at every point, each held for message.seconds.
                case 6:
                    foreach (Vector2 point in message.points) {
                        DohatAt("bx_dohat_guard_rise", point, null, 0, message.seconds);
                    }
                    break;
                case 1:
                    DohatAt("bx_answer_call", at + Vector2.up * GuardHeadHeight);
                    break;
                // Row 5 needs two points, aiming from the first to the second.
                case 5 when message.points.Length >= 2:
                    {
                        Effect effect = rows[60].Impact;
                        Cue cue = new Cue(DohatBody(message.boss), at, message.points[1], 0f);
                        // The row is picked by hand as facing * 5 + 3, the same arithmetic as a
                        // Facing rule with five rows per facing.
                        DohatAt(effect.Id, cue.Point(effect), null, cue.Facing * 5 + effect.Row);
                        break;
                    }
                case 3:
                    DohatAt("bx_dohat_avenger_cry", at);
                    break;
                case 4:
                    DohatAt("bx_dohat_naga_rage", at, body, 0, message.seconds);       // follows the guard while it stands
                    break;
            }
        }

        /// <summary>
        /// Each tick, while a guard list exists: ensure the shield on the king, then draw a link
        /// from each spawned guard's chest to the king's chest.
        /// </summary>
        public void OnLateTick(float deltaTime) {
            if (guards == null) {
                return;
            }
            // When the client is inactive the king counts as gone and the shield is cleared.
            Transform boss = NetworkClient.active ? DohatBody(king) : null;
            if (boss == null) {                       // gone: nobody ends the shield any more
                ClearShield();
                return;
            }
            // Restarts the shield whenever the handle is not valid, so it comes back if the player
            // drops it.
            if (!shield.IsValid) {
                shield = DohatAt(DohatShieldId, boss.position, boss);
            }
            // Links wait until the piece exists and its atlas has loaded; the shield still shows.
            if (link == null || !VfxLibrary.IsLoaded(link.Def.AtlasFamily)) {
                return;
            }
            if (links == null) {
                links = new VfxHazardCanvas(VfxPlayer.Instance.Slots);
            }
            // Begin and End wrap every link drawn this tick.
            links.Begin();
            Vector2 over = VfxTarget.Get(boss).Chest;
            foreach (uint guard in guards) {
                Transform body = DohatBody(guard);
                if (body == null) {
                    continue;
                }
                // Links start at the guard and point toward the king.
                Vector2 under = VfxTarget.Get(body).Chest;
                Vector2 span = over - under;
                // A guard standing on the king has no direction to draw, so it is skipped.
                if (span.sqrMagnitude < .001f) {
                    continue;
                }
                // Scale stretches one cell across the span: a 2-unit span with a 50-px cell (1
                // unit) scales x by 2.
                link.Draw(links, new VfxHazardPiece.Request {
                    Age = Time.time - shieldStarted,
                    Clock = VfxHazardPiece.Mode.Loop,
                    SingleLayer = VfxHazardCanvas.Layer.Front,
                    Pose = new VfxHazardCanvas.Pose {
                        Position = under,
                        Alpha = .9f,
                        Rotation = Mathf.Atan2(span.y, span.x) * Mathf.Rad2Deg,
                        Scale = new Vector2(span.magnitude / (link.Piece.CellW * .02f), 1f),
                    },
                });
            }
            links.End();
        }

        /// <summary>
        /// Resets everything, including guards, so OnLateTick stops until a new row 2 message
        /// arrives.
        /// </summary>
        void ClearShield() {
            if (shield.IsValid) {
                VfxPlayer.Instance.Stop(shield);
            }
            shield = VfxHandle.None;
            links?.Release();
            links = null;
            link = null;
            guards = null;
            king = 0;
        }
    }

    // ---- Utuxl's answer ----

    static class UtuxlArt {
        /// <summary>
        /// Cleave takes its row from the cue's Kind, which PlayUtuxlCleave sets to the swing row.
        /// </summary>
        public static readonly Effect Cleave = new Effect { Id = "en_cleave", Rule = RowRule.Kind };
        public static readonly Effect Roar = new Effect { Id = "en_roar", Row = 1, At = Anchor.Body };
        public static readonly Effect RoarRing = new Effect { Id = "en_roar", Piece = "ring", At = Anchor.Feet };
        public static readonly Effect Help = new Effect { Id = "bx_call_for_help", Piece = "mark", At = Anchor.Body };
        public static readonly Effect Lizard = new Effect { Id = "bx_utuxl_call_lizard" };
        public static readonly Effect Shaman = new Effect { Id = "bx_utuxl_call_lizard", Row = 1 };
        public static readonly Effect Answer = new Effect { Id = "bx_answer_call" };
        public static readonly Effect RaiseCast = new Effect { Id = "bx_shaman_raise", Piece = "cast" };
        public static readonly Effect RaiseHit = new Effect { Id = "bx_shaman_raise" };
    }

    /// <summary>Utuxl's own cues, played over the spawned boss.</summary>
    [RuntimeInitializeOnLoadMethod]
    static void AttachUtuxlFx() {
        // Subscribed once, even if the load hook runs again.
        BossPullHandler.OtherMessage -= PlayUtuxlFx;
        BossPullHandler.OtherMessage += PlayUtuxlFx;
    }

    /// <summary>
    /// Only kind 6 messages with at least one point are handled.
    /// </summary>
    static void PlayUtuxlFx(BossFightMessage message) {
        if (message.kind != 6 || message.points == null || message.points.Length == 0) {
            return;
        }
        // Abilities 72 and 73 play only on row 6 with exactly two points, and all other rows for
        // them are ignored.
        if (message.ability == 72 || message.ability == 73) {
            if (message.row == 6 && message.points.Length == 2) {
                PlayUtuxlCleave(message.ability, message.points[0], message.points[1]);
            }
            return;
        }
        if (message.ability != 77) {
            return;
        }
        // The boss may not have spawned, and the cue then has no boss and anchors fall back to the
        // point.
        NetworkClient.spawned.TryGetValue(message.boss, out NetworkIdentity boss);
        Vector2 at = message.points[0];
        Cue cue = new Cue(boss != null ? boss.transform : null, at, at, 0f);
        // Row 2 plays the roar, its ring and the help mark; rows 3 and 4 call a lizard or shaman
        // with the answer; row 5 plays the raise, with a hit at a second point if one is given.
        switch (message.row) {
            case 2:
                Play(UtuxlArt.Roar, in cue);
                Play(UtuxlArt.RoarRing, in cue);
                Play(UtuxlArt.Help, in cue);
                break;
            case 3:
            case 4:
                Play(message.row == 3 ? UtuxlArt.Lizard : UtuxlArt.Shaman, in cue);
                Play(UtuxlArt.Answer, in cue);
                break;
            case 5:
                Play(UtuxlArt.RaiseCast, in cue);
                if (message.points.Length > 1) {
                    // WithCentre keeps the facing resolved at the first point while moving the
                    // target to the second.
                    Play(UtuxlArt.RaiseHit, cue.WithCentre(message.points[1]));
                }
                break;
        }
    }

    /// <summary>Selects the authored sweep or cross-body slash for this swing.</summary>
    static void PlayUtuxlCleave(byte ability, Vector2 from, Vector2 to) {
        // The first cue exists only to resolve the facing from the swing's direction.
        Cue cue = new Cue(null, from, to, 0f);
        bool big = ability == 73;
        // Example: facing 1 and the big sweep give 1 * 5 + 4 = 9; facing 2 and a slash give 2 * 5
        // + 3 = 13.
        int swingRow = cue.Facing * UtuxlCleaveKinds + (big ? UtuxlBigSweep : UtuxlBigSlash);
        // The sweep aims at the midpoint of the swing and the slash at its end; Cleave's Centre
        // anchor places the art at that point.
        Vector2 middle = big ? (from + to) * .5f : to;
        // The swing row travels as the cue's Kind, which Cleave's Kind rule returns as the row.
        Play(UtuxlArt.Cleave, new Cue(null, from, middle, 0f, swingRow));
    }

    /// <summary>
    /// Radius 50 px is 1 unit, so the .8 pool radius draws at 0.8.
    /// </summary>
    static readonly Effect ZhixhePool = new Effect { Id = "bx_zhixhe_pool", RadiusPx = ZhixhePoolRadiusPx };
    /// <summary>
    /// The beam hit is a named piece, so it is drawn on the shared canvas and not held by a handle.
    /// </summary>
    static readonly Effect ZhixheBeamHit = new Effect { Id = "en_beam", Piece = "hit", Row = ZhixheBossBeamRow };
    static readonly Effect ZhixheCallMark = new Effect { Id = "bx_call_for_help", Piece = "mark", At = Anchor.Body };
    static readonly Effect ZhixheCall = new Effect { Id = "bx_call_for_help", At = Anchor.Feet };
    static readonly Effect ZhixhePulse = new Effect { Id = "en_boss_pulse", Row = ZhixheBroodPulseRow, At = Anchor.Feet };
    static readonly Effect ZhixheAnswer = new Effect { Id = "bx_answer_call" };
    static readonly Effect ZhixheEat = new Effect { Id = "bx_zhixhe_eat", At = Anchor.Feet };

    static readonly Effect ZhixheWebRoot = new Effect { Id = "bx_zhixhe_web_root" };
    /// <summary>
    /// Two pools at most, oldest first, keyed only by boss; unlike Dalgak's, a repeated point is
    /// not checked.
    /// </summary>
    static readonly List<(uint id, VfxHandle handle)> zhixhePools = new List<(uint, VfxHandle)>(2);

    [RuntimeInitializeOnLoadMethod]
    static void AttachZhixhe() {
        // Forgets pools from an earlier load and subscribes once.
        zhixhePools.Clear();
        BossPullHandler.OtherMessage -= PlayZhixheCue;
        BossPullHandler.OtherMessage += PlayZhixheCue;
    }

    /// <summary>
    /// Handles kind 11 messages with at least one point; the row chooses the cue, and rows 5 and 6
    /// also need targets.
    /// </summary>
    static void PlayZhixheCue(BossFightMessage message) {
        if (message.kind != 11 || message.points == null || message.points.Length == 0) {
            return;
        }
        // A boss that has not spawned leaves the cue without a boss, so anchors fall back to the
        // point.
        Transform boss = NetworkClient.spawned.TryGetValue(message.boss, out NetworkIdentity identity) && identity != null
            ? identity.transform
            : null;
        Vector2 at = message.points[0];
        // Shared by the call, pulse and eat rows, which anchor on the boss when it is present.
        Cue cue = new Cue(boss, at, at, 0f);
        switch (message.row) {
            case 0:
                PlayZhixhePool(message.boss, at, message.seconds);
                break;
            case 1:
                // No boss here, so the hit sits at the point itself.
                Play(ZhixheBeamHit, new Cue(null, at, at, 0f));
                break;
            case 2:
                Play(ZhixheCall, cue);
                Play(ZhixheCallMark, cue);
                Play(ZhixhePulse, cue);
                break;
            case 3:
                Play(ZhixhePulse, cue);
                break;
            // Each spawned target gets a web root held for message.seconds and following its
            // transform.
            case 5 when message.targets != null:
                foreach (uint target in message.targets) {
                    if (NetworkClient.spawned.TryGetValue(target, out NetworkIdentity minion) && minion != null) {
                        Vector2 mat = minion.transform.position;
                        Play(ZhixheWebRoot, new Cue(null, mat, mat, 0f), message.seconds, minion.transform);
                    }
                }
                break;
            // Only the first target gets the hatch time.
            case 6 when message.targets != null && message.targets.Length > 0:
                ZhixheEggVisual.SetHatch(message.targets[0], message.seconds);
                break;
            // Eats at the boss and plays an answer at each point after the first.
            case 4:
                Play(ZhixheEat, cue);
                for (int i = 1; i < message.points.Length; i++) {
                    Play(ZhixheAnswer, new Cue(null, message.points[i], message.points[i], 0f));
                }
                break;
        }
    }

    /// <summary>
    /// Prunes finished pools, then either ends this boss's pools (no time given) or adds one,
    /// dropping the oldest when two remain.
    /// </summary>
    static void PlayZhixhePool(uint boss, Vector2 at, float seconds) {
        VfxPlayer player = VfxPlayer.Instance;
        // Finished pools free their slot before the count check below.
        zhixhePools.RemoveAll(pool => !player.IsActive(pool.handle));
        // Zero or negative seconds only stops pools.
        if (seconds <= 0f) {
            for (int i = zhixhePools.Count - 1; i >= 0; i--) {
                if (zhixhePools[i].id == boss) { player.Stop(zhixhePools[i].handle, true); zhixhePools.RemoveAt(i); }
            }
            return;
        }
        // With two still active, the oldest is stopped to make room.
        if (zhixhePools.Count == 2) { player.Stop(zhixhePools[0].handle, true); zhixhePools.RemoveAt(0); }
        // The handle is stored even when it is None; the next call's RemoveAll drops it.
        zhixhePools.Add((boss, Play(ZhixhePool, new Cue(null, at, at, ZhixhePoolRadius), seconds)));
    }

    /// <summary>
    /// A piece placed by Play and drawn each frame by BeginDraw.
    /// </summary>
    sealed class PlayingPiece {
        public VfxHazardPiece Art;
        public VfxSpot Spot;
        /// <summary>
        /// Time.time when placed; the age given to the piece is now minus this.
        /// </summary>
        public float Start;
        /// <summary>
        /// Time.time at which BeginDraw drops the piece.
        /// </summary>
        public float End;
    }

    /// <summary>A strip's art fitted to its beam: the band repeats to where the beam ends, with a
    /// partial band at the end rather than a shrunk one.</summary>
    internal sealed class Strip {
        /// <summary>
        /// Strip is built once per cue; only the frames cache changes afterwards.
        /// </summary>
        readonly VfxDef def;
        readonly VfxHazardPiece piece;
        readonly Vector2 from;
        readonly Vector2 direction;
        readonly float length;
        readonly float angle;
        /// <summary>
        /// World length of one band before the last partial band.
        /// </summary>
        readonly float tileLength;
        /// <summary>
        /// World length of the sprite as drawn at scale 1, which is what a band's scale is measured
        /// against.
        /// </summary>
        readonly float spriteLength;
        readonly int row;
        /// <summary>
        /// True for Length-rule art and for named pieces; such strips repeat bands, while other art
        /// stretches one quad along the whole beam.
        /// </summary>
        readonly bool effectLengthBased;
        /// <summary>
        /// One cached frame list per part 0 to 4, loaded on first use in Draw.
        /// </summary>
        readonly Sprite[][] frames = new Sprite[5][];

        /// <summary>
        /// Resolves the geometry, row and band sizes once from the cue, so Draw only samples time.
        /// </summary>
        public Strip(Effect effect, VfxDef def, in Cue cue) {
            this.def = def;
            // Null when the effect names no piece or the def has none by that name.
            piece = VfxHazardPiece.Find(def, effect.Piece);
            from = cue.From;
            Vector2 vector = cue.To - from;
            length = vector.magnitude;
            direction = vector.normalized;
            angle = Mathf.Atan2(vector.y, vector.x) * Mathf.Rad2Deg;
            // The row is clamped to the def's rows, so Draw can use it directly.
            row = Mathf.Clamp(cue.PickRow(effect, def.Rows), 0, def.Rows - 1);
            effectLengthBased = effect.Rule == RowRule.Length || piece != null;
            // Under the Length rule the band length is the first-row reach plus 50 px for each
            // row: Row 100 with row 4 gives 300 px.
            int tilePixels = effect.Rule == RowRule.Length ? effect.Row + 50 * row : effect.TilePx;
            // The same 300 px is 6 units at .02 per pixel for the sprite.
            spriteLength = tilePixels * .02f;
            // Under the Length rule, 300 px counts as 3 units, the .01 scale LengthRow uses, so
            // one band is half the sprite stretched to fit; TilePx strips keep the two lengths
            // equal.
            tileLength = effect.Rule == RowRule.Length ? tilePixels * LENGTH_ROW_ART_PX : spriteLength;
            VfxLibrary.Preload(def.AtlasFamily);
        }

        /// <summary>
        /// Draws the strip for the given age, laying bands from the start, or from the far end when
        /// returning.
        /// </summary>
        public void Draw(float age, bool returning) {
            // A zero-length beam, a zero band length or an unloaded atlas draws nothing this
            // frame.
            if (length <= 0f || tileLength <= 0f || !VfxLibrary.IsLoaded(def.AtlasFamily)) {
                return;
            }
            // Opens the shared canvas if BeginDraw did not; the caller must still call EndDraw
            // with stripsActive true.
            VfxHazardCanvas canvas = BossFightFx.StripCanvas();
            // Index is the frame at this age; a negative index means the art has nothing to show
            // and stops plain art, though a piece still draws.
            int index = VfxClock.Sample(def, age * 1000f, -1f, out float alpha);
            // Pieces do their own timing from the age and are not stopped by the index.
            if (piece == null && index < 0) {
                return;
            }
            // Plain art without the Length rule uses the whole length as one band.
            float part = effectLengthBased ? tileLength : length;
            // Example: length 7 with bands of 3 draws at 0 and 3, then a last band of 1. The .001
            // margin stops a sliver band from rounding error.
            for (float done = 0f; done < length - .001f; done += part) {
                // The last band shrinks to what is left, and its x scale shrinks with it (1 / 6 in
                // the example), so the art is cut short rather than squeezed.
                float step = Mathf.Min(part, length - done);
                // When returning, bands start from the far end and are turned 180 degrees, so the
                // art runs back toward the origin.
                VfxHazardCanvas.Pose pose = new VfxHazardCanvas.Pose {
                    Position = returning ? from + direction * (length - done) : from + direction * done,
                    Rotation = returning ? angle + 180f : angle,
                    Scale = new Vector2(step / spriteLength, 1f),
                    Alpha = alpha,
                };
                // A piece is drawn around its centre, so its position moves half a band along the
                // direction of travel.
                if (piece != null) {
                    pose.Position += direction * (returning? -step * .5f : step * .5f);
                    piece.Draw(canvas, new VfxHazardPiece.Request { Row = row, Age = age, Pose = pose, SingleLayer = VfxHazardCanvas.Layer.Ground });
                }
                else {
                    // Plain art draws each existing part on the ground layer in turn.
                    for (int i = 0; i < frames.Length; i++) {
                        if (def.HasPart((VfxPart)i)) {
                            // Frames are loaded on first use and cached; a null result is loaded
                            // again next time.
                            Sprite[] sprites = frames[i] ?? (frames[i] = VfxLibrary.Frames(def, (VfxPart)i, row));
                            if (sprites != null && index < sprites.Length) {
                                // A frame index past the end of a part's list skips that part, so
                                // parts with fewer frames stop early; part 4 draws with the flag
                                // set.
                                canvas.Quad(sprites[index], in pose, VfxHazardCanvas.Layer.Ground, i == 4);
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>Where a cue comes from and where it goes, with the facing resolved once.</summary>
    internal readonly struct Cue {
        /// <summary>The boss this cue came from; anchors resolve against it.</summary>
        public readonly Transform Boss;
        /// <summary>
        /// The start and target of the cast in world space.
        /// </summary>
        public readonly Vector2 From, To;
        /// <summary>
        /// 0 down, 1 left, 2 right, 3 up, the same numbering used for facing rows everywhere in
        /// this class.
        /// </summary>
        public readonly int Facing;
        /// <summary>
        /// The row returned by the Kind rule; zero unless a caller passes one.
        /// </summary>
        public readonly int Kind;
        /// <summary>
        /// Radius in world units for Scale; zero keeps art at its own size.
        /// </summary>
        public readonly float Radius;

        /// <summary>
        /// Aims from the boss when there is one, otherwise from from.
        /// </summary>
        public Cue(Transform boss, Vector2 from, Vector2 to, float radius, int kind = 0) : this(boss, from, to, radius, kind, false) { }

        /// <param name="aimFromStart">Aim from `from` rather than from the boss.</param>
        public Cue(Transform boss, Vector2 from, Vector2 to, float radius, int kind, bool aimFromStart) {
            Boss = boss;
            From = from;
            To = to;
            Radius = radius;
            Kind = kind;
            // With a boss the aim runs from its current position, so the facing is whatever way it
            // faces toward to at this moment.
            Vector2 aim = to - (aimFromStart || boss == null ? from : (Vector2)boss.position);
            // A zero aim with a boss takes the facing from the animator's attack fx; with no
            // animator it falls through, and the zero aim goes to AimFacing.
            if (aim == Vector2.zero && boss != null) {
                // no destination to speak of: fall back to where the figure is currently looking
                EnemyAnimator animator = VfxTarget.Get(boss).Monster;
                if (animator != null) {
                    animator.TryAttackFx(out _, out int fromAnimator, out _);
                    Facing = fromAnimator;
                    return;
                }
            }
            // Any aim AimFacing does not map to down, left or up becomes 2 (right).
            Facing = EnemyAnimator.AimFacing(aim) switch {
                EnemyAnimator.AnimationType.WalkDown => 0,
                EnemyAnimator.AnimationType.WalkLeft => 1,
                EnemyAnimator.AnimationType.WalkUp => 3,
                _ => 2,
            };
        }

        /// <summary>The same cast and the same facing resolved at another point.</summary>
        private Cue(in Cue original, Vector2 centre) {
            // Copies the facing rather than working it out again, so a second point never turns
            // the art.
            Boss = original.Boss;
            From = original.From;
            To = centre;
            Facing = original.Facing;
            Kind = original.Kind;
            Radius = original.Radius;
        }

        /// <summary>
        /// Used when one cast plays at two points, such as Utuxl's raise.
        /// </summary>
        public Cue WithCentre(Vector2 centre) => new Cue(in this, centre);

        /// <summary>The one place a telegraph's centre comes from.</summary>
        public Vector2 Point(Effect effect) {
            // Anchors that need the boss fall back to From when no target comes back.
            VfxTarget target = VfxTarget.Get(Boss);
            switch (effect.At) {
                case Anchor.Feet:
                    return target != null ? (Vector2)target.Feet : From;
                case Anchor.Body:
                    return target != null ? (Vector2)target.Chest : From;
                // Needs the animator as well as the target; the attack point depends on Points and
                // the facing.
                case Anchor.ArtPoint:
                    return target?.Monster != null
                        ? (Vector2)target.Monster.AttackPoint(effect.Points, Facing)
                        : From;
                // Centre places the art at To, the target.
                default:
                    return To;
            }
        }

        /// <summary>The art row a telegraph plays. One place decides this, so warning, lock-on and
        /// impact can never turn different ways.</summary>
        public int PickRow(Effect effect, int availableRows) {
            // The result is not clamped here; Play passes it to the player as is, while Fly and
            // Strip clamp to the rows they have.
            switch (effect.Rule) {
                case RowRule.Facing:
                    // Example: facing 3 with one row per facing and Row 0 gives row 3.
                    return Facing * effect.RowsPerFacing + effect.Row;
                // Row 6 plus the difficulty's spawn row, so harder steps play later rows.
                case RowRule.Tier:
                    return effect.Row + EnemyAnimator.SpawnRow(PlayerStatsCache.Instance.DifficultyStep);
                // The caller chooses the row through Kind, as PlayUtuxlCleave does.
                case RowRule.Kind:
                    return Kind;
                // Distance from From to To chooses the row: with Row 100, 3 units is 300 px, so
                // (300 - 100) / 50 gives row 4, clamped to the rows available.
                case RowRule.Length:
                    return LengthRow(effect.Row, Vector2.Distance(From, To), availableRows);
                default:
                    return effect.Row;
            }
        }
    }
}
