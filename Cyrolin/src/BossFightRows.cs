/*
 * Static tables of boss ability rows. Each boss has a private NpcAbility array, and its row ids
 * come from the byte constants declared just above it. Rows reach other code only through All,
 * which joins the eight arrays in a fixed order, and through TolgithAvalancheRow, which builds one
 * row on demand. Most of the other public constants (cue numbers, first-use times, radii and
 * durations) are not read by any row here. IsBossRow tests an id by range without searching All.
 */
using System.Linq;

public static class BossFightRows
{
    /// <summary>
    /// Abelot's ids run 30 to 36, plus 82 for the bolt. 30 is also the lower bound that IsBossRow
    /// tests against.
    /// </summary>
    public const byte AbelotWard = 30;
    public const byte AbelotWardBreak = 31;
    public const byte AbelotStones = 32;
    public const byte AbelotStoneHeal = 33;
    public const byte AbelotBrand = 34;
    public const byte AbelotSlam = 35;
    public const byte AbelotBash = 36;
    public const byte AbelotBolt = 82;
    /// <summary>
    /// No row here reads this value. DalgakArtCue and ZhixheArtCue are its sibling cue numbers.
    /// </summary>
    public const byte AbelotArtCue = 13;
    /// <summary>
    /// The Brand and Slam rows share this one burn length, so changing it retimes both.
    /// </summary>
    const float AbelotBurnSeconds = 3f;
    /// <summary>
    /// The ward-break and stone-heal rows set no Clip, range, cooldown or cast time, only a shape,
    /// an effect and a Look. Brand and Slam share Range 25, Power 4.3 and the burn dot.
    /// </summary>
    static readonly NpcAbility[] Abelot = {
        new NpcAbility {
            // This is the only row in the file with Shape Ally and Effect Shield.
            Id = AbelotWard, Name = "Seal ward", Clip = 4, Range = 1f, Cooldown = 22f, CastSeconds = 2.5f,
            Shape = NpcShape.Ally, Effect = NpcEffect.Shield, Power = .10f, Seconds = 8f
        },
        new NpcAbility {
            Id = AbelotWardBreak, Name = "Seal ward broken", Shape = NpcShape.Self,
            Effect = NpcEffect.Hit, Look = "bx_abelot_ward_break"
        },
        new NpcAbility {
            Id = AbelotStones, Name = "Seal stones", Clip = 4, CastSeconds = 1.5f,
            Shape = NpcShape.Circle, Radius = .6f, Effect = NpcEffect.Volley
        },
        new NpcAbility {
            Id = AbelotStoneHeal, Name = "Seal stone heal", Shape = NpcShape.Self,
            Effect = NpcEffect.Heal, Look = "bx_abelot_stone_heal_hit"
        },
        new NpcAbility {
            Id = AbelotBrand, Name = "Lava brand", Clip = 1, Range = 25f, Cooldown = 14f, CastSeconds = 2f,
            Shape = NpcShape.Circle, Radius = 1f, Effect = NpcEffect.FireCircle, Power = 4.3f, Dot = NpcDot.Burn,
            Seconds = AbelotBurnSeconds, Look = "gr_burst_fire"
        },
        new NpcAbility {
            Id = AbelotSlam, Name = "Molten slam", Clip = 3, Range = 25f, Cooldown = 13f, CastSeconds = 2.25f,
            Shape = NpcShape.Circle, Radius = 1.25f, Effect = NpcEffect.Volley, Power = 4.3f, Dot = NpcDot.Burn,
            Seconds = AbelotBurnSeconds, Look = "bx_abelot_slam_hit"
        },
        new NpcAbility {
            Id = AbelotBash, Name = "Shield bash", Clip = 2, Range = 1f, Cooldown = 6f, Shape = NpcShape.Target,
            Effect = NpcEffect.Hit, Power = .922f, Look = "en_strike"
        },
        new NpcAbility {
            Id = AbelotBolt, Name = "Fire bolt", Clip = 1, Range = 2.6f, Cooldown = 1.5f, Shape = NpcShape.Target,
            Effect = NpcEffect.Hit, Power = .922f
        },
    };
    /// <summary>
    /// Alainon's ids run 37 to 42. No row takes 43, yet IsBossRow still reports it true.
    /// </summary>
    public const byte AlainonRoar = 37;
    public const byte AlainonStorm = 38;
    public const byte AlainonMark = 39;
    public const byte AlainonHurl = 40;
    public const byte AlainonSweep = 41;
    public const byte AlainonChop = 42;
    /// <summary>
    /// Storm, Mark and Hurl share this length, and they are the three Alainon rows that apply
    /// Bleed.
    /// </summary>
    const float AlainonBleedSeconds = 4f;
    /// <summary>
    /// Storm, Mark and Hurl share Power 1.95 and the bleed. Sweep and Hurl are Line rows with both
    /// Range and Radius set. Chop is the only Target hit, with the shortest cooldown, 1.4.
    /// </summary>
    static readonly NpcAbility[] Alainon = {
        new NpcAbility {
            // Roar and Sweep hit at Power .95 without a dot, and Roar alone sets a Debuff and
            // DebuffSeconds.
            Id = AlainonRoar, Name = "Mass Confusion roar", Clip = 4, Shape = NpcShape.Circle, Effect = NpcEffect.Sweep,
            Radius = 2.5f, CastSeconds = 1.5f, Cooldown = 20f, Power = .95f, Debuff = 5, DebuffSeconds = 2f
        },
        new NpcAbility {
            Id = AlainonStorm, Name = "Axe storm", Clip = 3, Shape = NpcShape.Circle, Effect = NpcEffect.Sweep,
            Radius = 1.8f, CastSeconds = 2.6f, Cooldown = 12f, Power = 1.95f, Dot = NpcDot.Bleed,
            Seconds = AlainonBleedSeconds
        },
        new NpcAbility {
            Id = AlainonMark, Name = "Blood mark", Clip = 3, Shape = NpcShape.Circle, Effect = NpcEffect.Volley,
            Radius = 1.5f, CastSeconds = 3f, Cooldown = 22f, Power = 1.95f, Dot = NpcDot.Bleed,
            Seconds = AlainonBleedSeconds
        },
        new NpcAbility {
            Id = AlainonHurl, Name = "Hurled axe", Clip = 2, Shape = NpcShape.Line, Effect = NpcEffect.Sweep,
            Range = 8f, Radius = .45f, CastSeconds = 1.75f, Cooldown = 14f, Power = 1.95f, Dot = NpcDot.Bleed,
            Seconds = AlainonBleedSeconds
        },
        new NpcAbility {
            Id = AlainonSweep, Name = "Wide sweep", Clip = 2, Shape = NpcShape.Line, Effect = NpcEffect.Sweep,
            Range = 2f, Radius = .8f, CastSeconds = 1f, Cooldown = 7f, Power = .95f
        },
        new NpcAbility {
            Id = AlainonChop, Name = "Twin chop", Clip = 1, Shape = NpcShape.Target, Effect = NpcEffect.Hit,
            Range = .9f, Cooldown = 1.4f, Power = 1f
        },
    };
    /// <summary>
    /// Dalgak's ids run 44 to 50.
    /// </summary>
    public const byte DalgakWard = 44;
    public const byte DalgakPot = 45;
    public const byte DalgakChain = 46;
    public const byte DalgakRain = 47;
    public const byte DalgakLash = 48;
    public const byte DalgakBolt = 49;
    public const byte DalgakDampen = 50;
    /// <summary>
    /// No row in these tables reads the pool radius, the pool length or either ward length.
    /// </summary>
    public const float DalgakPoolRadius = 1.12f;
    public const float DalgakPoolSeconds = 8f;
    public const float DalgakWardSeconds = 6f;
    public const float DalgakLateWardSeconds = 8f;
    public const byte DalgakArtCue = 10;
    /// <summary>
    /// Every Dalgak row with a Burn dot takes its length from here: Ward, Pot, Chain and Rain.
    /// </summary>
    const float DalgakBurnSeconds = 3f;
    /// <summary>
    /// Lash and Bolt set no Effect, and Dampen sets only its id, name and Target shape.
    /// </summary>
    static readonly NpcAbility[] Dalgak = {
        new NpcAbility {
            // The ward is a Self-shaped row with a Radius and a burn dot but no Effect. Its cast
            // of 6 is the longest in Dalgak's table.
            Id = DalgakWard, Name = "Fire ward", Clip = 4, Shape = NpcShape.Self, CastSeconds = 6f, Radius = 2.5f,
            Cooldown = 26f, Power = .30f, Dot = NpcDot.Burn, Seconds = DalgakBurnSeconds,
            Look = "bx_dalgak_ward"
        },
        new NpcAbility {
            Id = DalgakPot, Name = "Fire-pot throw", Clip = 3, Shape = NpcShape.Circle, Effect = NpcEffect.Volley,
            CastSeconds = 2.75f, Radius = 1.4f, Cooldown = 11f, Power = .60f, Dot = NpcDot.Burn,
            Seconds = DalgakBurnSeconds
        },
        new NpcAbility {
            Id = DalgakChain, Name = "Fire chain", Clip = 2, Shape = NpcShape.Line, Effect = NpcEffect.Sweep,
            CastSeconds = 1.75f, Radius = .4f, Cooldown = 15f, Power = .30f, Dot = NpcDot.Burn,
            Seconds = DalgakBurnSeconds
        },
        new NpcAbility {
            Id = DalgakRain, Name = "Ember rain", Clip = 3, Shape = NpcShape.Circle, Effect = NpcEffect.Volley,
            CastSeconds = 2f, Radius = .9f, Cooldown = 18f, Power = .60f, Dot = NpcDot.Burn,
            Seconds = DalgakBurnSeconds
        },
        new NpcAbility {
            Id = DalgakLash, Name = "Pot lash", Clip = 2, Shape = NpcShape.Target, Range = 1f, Cooldown = 6f,
            Power = .30f
        },
        new NpcAbility {
            Id = DalgakBolt, Name = "Fire bolt", Clip = 1, Shape = NpcShape.Target, Range = 2.6f, Cooldown = 1.5f,
            Power = 1f
        },
        new NpcAbility {
            Id = DalgakDampen, Name = "Fire ward dampen", Shape = NpcShape.Target
        },
    };
    /// <summary>
    /// Dohat's ids run 58 to 63.
    /// </summary>
    public const byte DohatSmash = 58;
    public const byte DohatCurse = 59;
    public const byte DohatSlash = 60;
    public const byte DohatShot = 61;
    public const byte DohatCall = 62;
    public const byte DohatLast = 63;
    /// <summary>
    /// These timings, the guard ring radius and the late smash cooldown are public values that no
    /// row here reads. The Smash row keeps its own cooldown of 12.
    /// </summary>
    public const float DohatFollowSeconds = 2.5f;
    public const float DohatLockSeconds = 2.1f;
    public const float DohatSmashFirst = 6f;
    public const float DohatCurseFirst = 10f;
    public const float DohatLateSmashCooldown = 9f;
    public const float DohatGuardRing = 2.6f;
    /// <summary>
    /// Smash and Curse use this for both of their debuff durations, so each of those rows ends its
    /// two debuffs together.
    /// </summary>
    const float DohatDebuffSeconds = 4f;
    /// <summary>
    /// The melee Slash and the ranged Shot share this cooldown. They differ only in Range (1
    /// against 4), name and Look.
    /// </summary>
    const float DohatBasicCooldown = 1.4f;
    /// <summary>
    /// DohatGuardCue holds 10, the same value as DalgakArtCue. The seven numbers from
    /// DohatCallStart to DohatGuardWarning count 0 to 6, and no row uses them.
    /// </summary>
    public const byte DohatGuardCue = 10;
    public const byte DohatCallStart = 0;
    public const byte DohatGuardRise = 1;
    public const byte DohatShield = 2;
    public const byte DohatAvengerCry = 3;
    public const byte DohatGuardRage = 4;
    public const byte DohatSlashLook = 5;
    public const byte DohatGuardWarning = 6;
    /// <summary>
    /// Call and Last hold the highest Clip values in the file, 5 and 6, and neither sets a
    /// cooldown.
    /// </summary>
    static readonly NpcAbility[] Dohat = {
        new NpcAbility {
            // Smash and Curse differ only in cooldown, cast time, radius, name and Look. Both
            // apply the same pair of debuffs at Power .40.
            Id = DohatSmash, Name = "Sceptre smash", Shape = NpcShape.Circle, Effect = NpcEffect.Volley, Clip = 2,
            Cooldown = 12f, CastSeconds = 2.35f, Radius = 1.5f, Power = .40f, Look = "bx_dohat_smash_hit",
            Debuff = 2, Debuff2 = 8, DebuffSeconds = DohatDebuffSeconds, Debuff2Seconds = DohatDebuffSeconds
        },
        new NpcAbility {
            Id = DohatCurse, Name = "Royal curse", Shape = NpcShape.Circle, Effect = NpcEffect.Volley, Clip = 2,
            Cooldown = 16f, CastSeconds = 4.6f, Radius = 1.2f, Power = .40f, Look = "bx_dohat_curse_hit",
            Debuff = 2, Debuff2 = 8, DebuffSeconds = DohatDebuffSeconds, Debuff2Seconds = DohatDebuffSeconds
        },
        new NpcAbility {
            Id = DohatSlash, Name = "Ring slash", Shape = NpcShape.Target, Effect = NpcEffect.Hit, Clip = 1, Range = 1f,
            Cooldown = DohatBasicCooldown, Power = 1f, Look = "en_cleave"
        },
        new NpcAbility {
            Id = DohatShot, Name = "Ring slash shot", Shape = NpcShape.Target, Effect = NpcEffect.Hit, Clip = 1,
            Range = 4f, Cooldown = DohatBasicCooldown, Power = 1f, Look = "en_lob_hit"
        },
        new NpcAbility {
            Id = DohatCall, Name = "Royal call", Shape = NpcShape.Self, Clip = 5, CastSeconds = 1.5f,
            Look = "bx_dohat_call"
        },
        new NpcAbility {
            Id = DohatLast, Name = "Last stand", Shape = NpcShape.Circle, Effect = NpcEffect.Sweep, Clip = 6,
            CastSeconds = 5f, Radius = 2.5f, Power = .60f, Look = "bx_dohat_last_blast"
        },
    };
    /// <summary>
    /// The Help ids 78 to 81 sit after Utuxl's and just before Abelot's bolt at 82.
    /// </summary>
    public const byte HelpAbelot = 78;
    public const byte HelpAlainon = 79;
    public const byte HelpDalgak = 80;
    public const byte HelpTolgith = 81;
    /// <summary>
    /// All four Help rows use this one cast length, and none of them has a Clip or a Cooldown.
    /// </summary>
    const float HelpWarningSeconds = 2.75f;
    static readonly NpcAbility[] Help = {
        new NpcAbility {
            // Three Help rows use Volley and the last uses FireCircle. The two bleed rows last 4
            // and the burn row 3, and these lengths are written as literals rather than shared
            // constants.
            Id = HelpAbelot, Name = "Axe volley", Shape = NpcShape.Circle, Effect = NpcEffect.Volley,
            Radius = 1f, CastSeconds = HelpWarningSeconds, Power = 1.2f, Dot = NpcDot.Bleed, Seconds = 4f,
            Look = "bx_alainon_volley_fall"
        },
        new NpcAbility {
            Id = HelpAlainon, Name = "Fireball rain", Shape = NpcShape.Circle, Effect = NpcEffect.Volley,
            Radius = 1f, CastSeconds = HelpWarningSeconds, Power = .95f, Look = "bx_abelot_fireball_fall"
        },
        new NpcAbility {
            Id = HelpDalgak, Name = "Thrown great-axe", Shape = NpcShape.Circle, Effect = NpcEffect.Volley,
            Radius = 1.25f, CastSeconds = HelpWarningSeconds, Power = .30f, Dot = NpcDot.Bleed, Seconds = 4f,
            Look = "bx_tolgith_sky_axe"
        },
        new NpcAbility {
            Id = HelpTolgith, Name = "Fire-pot meteor", Shape = NpcShape.Circle, Effect = NpcEffect.FireCircle,
            Radius = 1.5f, CastSeconds = HelpWarningSeconds, Power = .25f, Dot = NpcDot.Burn, Seconds = 3f,
            Look = "bx_dalgak_sky_pot"
        },
    };
    /// <summary>
    /// Tolgith's ids run 51 to 57.
    /// </summary>
    public const byte TolgithStomp = 51;
    public const byte TolgithStorm = 52;
    public const byte TolgithRush = 53;
    public const byte TolgithAvalanche = 54;
    public const byte TolgithAxe = 55;
    public const byte TolgithCleave = 56;
    public const byte TolgithRoar = 57;
    const float TolgithBleedSeconds = 4f;
    /// <summary>
    /// The Utuxl quake landing and boulder hurl rows also read this stun debuff and
    /// TolgithStunSeconds.
    /// </summary>
    const int TolgithStun = 1;
    const float TolgithStunSeconds = 1f;
    /// <summary>
    /// The avalanche row comes from TolgithAvalancheRow(2) instead of an inline initializer, so
    /// this table and every other caller of that method share one definition apart from Clip.
    /// </summary>
    static readonly NpcAbility[] Tolgith = {
        new NpcAbility {
            // Stomp and Rush both stun with TolgithStun for TolgithStunSeconds, while Storm and
            // Axe bleed for TolgithBleedSeconds.
            Id = TolgithStomp, Name = "War stomp", Clip = 4, CastSeconds = 3.5f, Cooldown = 24f,
            Shape = NpcShape.Circle, Radius = 2.5f, Effect = NpcEffect.Sweep, Power = .75f, Debuff = TolgithStun,
            DebuffSeconds = TolgithStunSeconds, Look = "bx_tolgith_stomp"
        },
        new NpcAbility {
            Id = TolgithStorm, Name = "Axe storm", Clip = 3, CastSeconds = 2.6f, Cooldown = 12f,
            Shape = NpcShape.Circle, Radius = 1.8f, Effect = NpcEffect.Sweep, Power = .50f,
            Dot = NpcDot.Bleed, Seconds = TolgithBleedSeconds, Look = "bx_tolgith_storm"
        },
        new NpcAbility {
            Id = TolgithRush, Name = "Bull rush", Clip = 1, CastSeconds = 2f, Cooldown = 16f,
            Shape = NpcShape.Line, Radius = .6f, Effect = NpcEffect.Charge, Power = .50f, Debuff = TolgithStun,
            DebuffSeconds = TolgithStunSeconds, Look = "bx_tolgith_rush_hit"
        },
        TolgithAvalancheRow(2),
        new NpcAbility {
            Id = TolgithAxe, Name = "Thrown axe", Clip = 2, Range = 2.6f, Cooldown = 5f, Shape = NpcShape.Target,
            Effect = NpcEffect.Hit, Power = 1f, Dot = NpcDot.Bleed, Seconds = TolgithBleedSeconds,
            Look = "hit_blood"
        },
        new NpcAbility {
            Id = TolgithCleave, Name = "Cleave", Clip = 1, Range = .9f, Cooldown = 1.4f, Shape = NpcShape.Target,
            Effect = NpcEffect.Hit, Power = 1f, Look = "en_cleave"
        },
        new NpcAbility {
            Id = TolgithRoar, Name = "War stomp roar", Shape = NpcShape.Self, Look = "en_roar"
        },
    };
    /// <summary>
    /// Each call returns a new row, and only Clip comes from the argument. A different clip still
    /// yields id 54 with the same timings and power.
    /// </summary>
    public static NpcAbility TolgithAvalancheRow(byte clip) => new NpcAbility {
        Id = TolgithAvalanche, Name = "Avalanche", Clip = clip, CastSeconds = 2.4f, Cooldown = 20f,
        Shape = NpcShape.Circle, Radius = 1f, Effect = NpcEffect.Volley, Power = .50f, Look = "bx_tolgith_aval"
    };
    /// <summary>
    /// Utuxl's ids run 72 to 77. The quake is split into a path row (74) and a landing row (75).
    /// </summary>
    public const byte UtuxlSmash = 72;
    public const byte UtuxlSweep = 73;
    public const byte UtuxlQuakePath = 74;
    public const byte UtuxlQuakeHit = 75;
    public const byte UtuxlHurl = 76;
    public const byte UtuxlRoar = 77;
    /// <summary>
    /// Of these public values, only UtuxlCallWarning is read by a row, where it sets the roar's
    /// cast time.
    /// </summary>
    public const float UtuxlSweepFirst = 4f;
    public const float UtuxlQuakeFirst = 8f;
    public const float UtuxlHurlFirst = 11f;
    /// <summary>
    /// No row here reads these effect numbers, which run 2 to 6.
    /// </summary>
    public const byte UtuxlRoarFx = 2;
    public const byte UtuxlLizardFx = 3;
    public const byte UtuxlShamanFx = 4;
    public const byte UtuxlRaiseFx = 5;
    public const byte UtuxlArcFx = 6;
    public const float UtuxlCallWarning = 1.5f;
    public const float UtuxlLeash = 10f;
    /// <summary>
    /// The quake path row has no Effect or Power and so carries only the line's reach. The landing
    /// row has no Clip or Cooldown of its own.
    /// </summary>
    static readonly NpcAbility[] Utuxl = {
        new NpcAbility {
            Id = UtuxlSmash, Name = "Overhead smash", Clip = 1, Range = 1f, Cooldown = 1.5f,
            Shape = NpcShape.Target, Effect = NpcEffect.Hit, Power = 1f, Look = "en_cleave"
        },
        new NpcAbility {
            Id = UtuxlSweep, Name = "Side sweep", Clip = 2, Range = 2f, Radius = 1.1f, Cooldown = 7f,
            CastSeconds = 1f, Shape = NpcShape.Line, Effect = NpcEffect.Sweep, Power = .15f
        },
        new NpcAbility {
            Id = UtuxlQuakePath, Name = "Quake slam path", Clip = 3, Range = 20f, Radius = .5f, Cooldown = 15f,
            CastSeconds = 1f, Shape = NpcShape.Line, Look = "bx_utuxl_quake_path"
        },
        new NpcAbility {
            Id = UtuxlQuakeHit, Name = "Quake slam landing", Radius = 2f, CastSeconds = 2.8f,
            Shape = NpcShape.Circle, Effect = NpcEffect.Sweep, Power = .45f, Debuff = TolgithStun,
            DebuffSeconds = TolgithStunSeconds, Look = "bx_utuxl_quake_hit"
        },
        new NpcAbility {
            Id = UtuxlHurl, Name = "Boulder hurl", Clip = 2, Range = 8f, Radius = .5f, Cooldown = 13f,
            CastSeconds = 1.75f, Shape = NpcShape.Line, Effect = NpcEffect.Sweep, Power = .30f,
            Debuff = TolgithStun, DebuffSeconds = TolgithStunSeconds, Look = "bx_utuxl_hurl"
        },
        new NpcAbility { Id = UtuxlRoar, Name = "War roar", Clip = 4, CastSeconds = UtuxlCallWarning,
            Shape = NpcShape.Self, Look = "en_roar" },
    };
    /// <summary>
    /// Zhixhe's ids run 64 to 71.
    /// </summary>
    public const byte ZhixheBite = 64;
    public const byte ZhixheSpit = 65;
    public const byte ZhixheBeam = 66;
    public const byte ZhixheWeb = 67;
    public const byte ZhixheBrood = 68;
    public const byte ZhixheEggs = 69;
    public const byte ZhixheHatch = 70;
    public const byte ZhixhePop = 71;
    /// <summary>
    /// This equals the Web row's RootSeconds of 3, but that row writes 3 as a literal, so changing
    /// one leaves the other as it is.
    /// </summary>
    public const float ZhixheStuckSeconds = 3f;
    public const float ZhixheHatchSeconds = 10f;
    /// <summary>
    /// This holds the same value, 64, as ZhixheBite. The first Zhixhe row takes its Id from this
    /// constant, so the bite row still gets 64.
    /// </summary>
    public const int ZhixheEggVisual = 64;
    public const byte ZhixheArtCue = 11;
    /// <summary>
    /// These seven cue numbers, 0 to 6, are separate from ZhixheArtCue, and no row reads them or
    /// ZhixhePulses.
    /// </summary>
    public const byte ZhixheCuePool = 0;
    public const byte ZhixheCueBeamHit = 1;
    public const byte ZhixheCueCall = 2;
    public const byte ZhixheCuePulse = 3;
    public const byte ZhixheCueEat = 4;
    public const byte ZhixheCueRoot = 5;
    public const byte ZhixheCueEggTime = 6;
    public const int ZhixhePulses = 3;
    /// <summary>
    /// Web is the only row in the file that sets RootSeconds. Hatch and Pop set only their shape
    /// and effect.
    /// </summary>
    static readonly NpcAbility[] Zhixhe = {
        new NpcAbility {
            Id = ZhixheEggVisual, Name = "Fang bite", Clip = 1, Range = .9f, Cooldown = 1.4f,
            Shape = NpcShape.Target, Effect = NpcEffect.Hit, Power = 1f
        },
        new NpcAbility {
            Id = ZhixheSpit, Name = "Poison spit", Clip = 2, Range = 25f, Cooldown = 8f, CastSeconds = 1.9f,
            Shape = NpcShape.Circle, Radius = 1f, Effect = NpcEffect.Volley, Power = .30f, Dot = NpcDot.Poison,
            Seconds = 4f
        },
        new NpcAbility {
            Id = ZhixheBeam, Name = "Eye beam", Clip = 3, Range = 5.5f, Cooldown = 14f, CastSeconds = 1.75f,
            Shape = NpcShape.Line, Radius = .3f, Effect = NpcEffect.Sweep, Power = .50f
        },
        new NpcAbility {
            Id = ZhixheWeb, Name = "Web shot", Clip = 2, Range = 25f, Cooldown = 17f, CastSeconds = 2f,
            Shape = NpcShape.Circle, Radius = .9f, Effect = NpcEffect.Volley, Power = .15f, RootSeconds = 3f
        },
        new NpcAbility {
            Id = ZhixheBrood, Name = "Brood call", Clip = 4, Cooldown = 27f, CastSeconds = 1f,
            Shape = NpcShape.Circle, Radius = .4f, Effect = NpcEffect.Volley
        },
        new NpcAbility {
            Id = ZhixheEggs, Name = "Egg sacs", Clip = 4, Cooldown = 40f, CastSeconds = 1.5f,
            Shape = NpcShape.Circle, Radius = .6f, Effect = NpcEffect.Volley
        },
        new NpcAbility {
            Id = ZhixheHatch, Name = "Egg sac hatches", Shape = NpcShape.Circle, Effect = NpcEffect.Volley
        },
        new NpcAbility {
            Id = ZhixhePop, Name = "Egg sac bursts", Shape = NpcShape.Circle, Effect = NpcEffect.Volley
        },
    };
    /// <summary>
    /// Static fields initialize in textual order, so All must stay below the eight arrays; placed
    /// above one of them, it would pass a null to Concat and throw when the type initializes. The
    /// join order differs from declaration order, and the result holds 52 rows: 8+6+7+7+6+8+6+4.
    /// </summary>
    public static readonly NpcAbility[] All = Abelot.Concat(Alainon).Concat(Dalgak).Concat(Tolgith)
        .Concat(Dohat).Concat(Zhixhe).Concat(Utuxl).Concat(Help).ToArray();
    /// <summary>
    /// The range 30 to 89 is inclusive. For example, 29 and 90 give false and 82 gives true, and 43
    /// and 83 to 89 also give true although no row in All uses them.
    /// </summary>
    public static bool IsBossRow(byte id) => id >= AbelotWard && id <= 89;
}
