/*
 * Drives the client-side feedback for gathering nodes and for work at profession stations. That
 * feedback is made of pixel particle bursts, a dot ring that fills with progress, a name plate
 * with a yield bar, floating reward lines, and a tool or hammer drawn on the hero. Node feels come
 * from Create, one per node; station feels come from CraftFeel, one per hero in craftFeels.
 * Network callbacks such as OnAction, AttemptStarted, MaterialReply, SkillsReply, CraftStep and
 * StationWork only record state, and Update renders that state every frame until nothing is left
 * to animate. Static fields link the instances: Mine is the targeted node, Reward and XpReward
 * chain a hit to its later replies, and mover and toolOwner let one feel at a time move the hero's
 * sprites or hold the shared tool.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.U2D;

/// <summary>
/// Felt feedback for world gathering: every strike throws chips off the rock, and every
/// confirmed one flashes it and floats what came out. Work at a profession station is
/// shown by the same feel, parented to the working hero.
///
/// Own hits are told apart from other people's by the pending action itself: the client
/// left its action at exactly the ending its start promised, so the next start lying on
/// that same ending is this command coming back.
/// </summary>
public sealed class GatheringFeel : MonoBehaviour
{
    // ---- working through a Professions station ----------------------------------------
    // A crafted action is recognised by its hero: a profession station is not a gathering
    // node. What is shown is the profession's own symbol and the filling ring.
    // The height and radius of the filling station ring, in world units.
    private const float CRAFT_RING_HEIGHT = 0.8f;
    private const float CRAFT_RING_RADIUS = 0.24f;
    /// <summary>
    /// Dot count of the station ring. RenderProgress tears the ring down and rebuilds it whenever
    /// the requested count differs from the ring it already has, so this and RING_DOTS can share
    /// one renderer set.
    /// </summary>
    private const int CRAFT_RING_DOTS = 20;
    private const int HAMMER_ITEM_ID = 1513; // Hammer. Forging at a Burning Forge.
    private const float HAMMER_SIZE = 0.24f;
    /// <summary>
    /// Length of one station swing. UpdateCraftMotion repeats the phase over this span from
    /// craftStart, so with 0.75 s a blow lands 0.5 s into every cycle, at STRIKE_AT.
    /// </summary>
    private const float CRAFT_MOTION_SECONDS = 0.75f;
    /// <summary>
    /// Radius given to CraftingStationVisual.Nearest when BeginWork picks the station. If no
    /// station is in range, no station is held, and WorkPoint falls back to a point just in front
    /// of the hero.
    /// </summary>
    private const float STATION_RANGE = 2.5f;
    private const float LOSS_DELAY = 0.35f;    // the burnt stuff is gone a beat before the line appears
    private PlayerGeneral craftHero; // null while this feel is any other node's
    /// <summary>
    /// Set only on station feels, and it stays set after the hero object is gone. Update uses it to
    /// destroy an orphaned station feel instead of running the node path, and OnDestroy uses it to
    /// run OnDestroyCraft.
    /// </summary>
    private bool isCraft;
    // The station the hero is working at: the nearest one in range.
    private CraftingStationVisual craftStation;
    // The profession's symbol, shown above the hero while they work a station.
    private SpriteRenderer craftIcon;
    // The hammer shown while the hero forges.
    private SpriteRenderer craftTool;
    private SpriteRenderer[] craftHidden;        // renderers the standing craft hid, to put back
    private Sprite craftToolSprite;               // the sprite shown in the work pose
    private float craftStart, craftEnd;           // this pass of the action, for the ring
    /// <summary>
    /// ShowLosses reads these pairs from the end, two at a time, and clears the field before
    /// showing anything.
    /// </summary>
    private int[] lossCosts;                      // (material id, count) pairs to lose, or null
    private bool craftActive;                     // the hero is at work at a station
    /// <summary>
    /// BeginWork compares this with the incoming skill. A repeated start of the same skill while
    /// active keeps craftStart and craftPhase, so the swing does not jump.
    /// </summary>
    private ProfessionSkill craftSkill;
    /// <summary>
    /// Incremented in CraftStep for every state 0 step that belongs to the local hero; nothing in
    /// this class reads or resets it.
    /// </summary>
    public static int OwnItemsStarted = 0;

    /// <summary>
    /// BeginWork resets this on every start, even when the motion continues. That way the ring
    /// refills for each pass while the swing keeps its rhythm from craftStart.
    /// </summary>
    private float craftProgressStart; // where this pass of the action started
    /// <summary>
    /// Set only when BeginWork found a station in range. ShowCraftReward and ShowCraftFail clear
    /// craftActive but not this flag, so the feel stays alive and the station stays marked until
    /// EndWork.
    /// </summary>
    private bool stationHeld; // the hero is working at a station


    /// <summary>
    /// Resting tilt of the smith hammer. Divided by 15 it gives the frame index, so -15 is one
    /// frame back, which wraps to frame 23 of the 24.
    /// </summary>
    private const float SMITH_BLOW_ANGLE = -15f;

    private static Sprite[] smithHammer; // craftingstation atlas: smith_hammer_0..23


    private PlayerAnimatorC craftCaster; // cast pose held at the station (null otherwise)
    /// <summary>
    /// Snap rounds every placed position to a multiple of this, keeping pixel art on the pixel
    /// grid.
    /// </summary>
    private const float PIXEL = 0.02f;         // one screen pixel at the sprites' 50 per unit
    private const float CONFIRM_WINDOW = 0.25f;
    /// <summary>
    /// MaterialReply ignores a material delta that arrives more than 2 s after the local player's
    /// last hit on the Reward node.
    /// </summary>
    private const float REPLY_WINDOW = 2.0f;    // self-timed material reply
    /// <summary>
    /// Measured from the later of lastHit and lastOwnHit. SkillsReply drops XP replies older than
    /// this, and AwaitingReply keeps a node feel whose node is gone alive for this long.
    /// </summary>
    private const float XP_WINDOW = 6.0f;       // delayed progression reply
    private const float ART_TOP = 0.56f;
    // The fill is one ring of small dots around the action, over a dark dot.
    private const int RING_DOTS = 12;
    /// <summary>
    /// Radius in world units of the gathering ring, which RenderProgress draws 0.7 above the node's
    /// foot.
    /// </summary>
    private const float RING_RADIUS = 0.13f;
    /// <summary>
    /// Size of the particle ring buffer. Emit takes slots in turn, so the 49th particle reuses the
    /// oldest slot even if that particle is still flying.
    /// </summary>
    private const int MAX_PARTICLES = 48;
    /// <summary>
    /// Number of pooled float lines. A fifth ShowFloat reuses the oldest slot, whatever its age.
    /// </summary>
    private const int MAX_FLOATS = 4;
    /// <summary>
    /// A float line lives 1.6 s, fades over its last 0.4 s, and rises 0.36 in total along an
    /// ease-out curve. Each newer line pushes the still-visible ones of the same kind up by
    /// FLOAT_LANE.
    /// </summary>
    private const float FLOAT_LIFE = 1.6f;
    private const float FLOAT_FADE = 0.4f;
    private const float FLOAT_RISE = 0.36f;
    private const float FLOAT_LANE = 0.2f;
    private const float FLOAT_LANE_AIR = 0.1f;
    /// <summary>
    /// HUD extents in screen pixels at HUD scale 1. FreePlayRect cuts them off the safe area: the
    /// side column from each side, and the top row plus the air gap from the top.
    /// </summary>
    private const float HUD_TOP_ROW = 144f;
    private const float HUD_SIDE_COLUMN = 160f;
    private const float HUD_AIR = 8f;
    /// <summary>
    /// Multiplies every font size set here, so a nominal size of 1 becomes 1.8 in TextMeshPro
    /// units.
    /// </summary>
    private const float WORLD_TEXT_SCALE = 1.8f;
    private const float FLOAT_FONT_SIZE = 1.15f;
    private const float LEVEL_FLOAT_HEIGHT = 1.4f;
    /// <summary>
    /// After a confirmed hit, UpdateFlash fades the node picture from a 60% ore tint back to its
    /// resting colour over this many seconds.
    /// </summary>
    private const float FLASH_SECONDS = 0.16f;
    /// <summary>
    /// Target length of one gathering swing. SwingPeriod divides an attempt into the whole number
    /// of swings closest to this length.
    /// </summary>
    private const float SWING_SECONDS = 0.7f;
    /// <summary>
    /// Phase at which every swing lands. The key tables put their impact angle here, MotionPhase
    /// lines this phase up with the attempt's end, and both Tap and Strike fire when a frame
    /// crosses it.
    /// </summary>
    internal const float STRIKE_AT = 2f / 3f;

    private int pendingResult = -1;            // -1 nothing pending, 0 waiting, 1 success
    // The last motion phase seen, for the moment the blow lands.
    private float lastPhase = -1f;

    // The node label and the gather bar. The label is the object's name, always on. The bar
    // shows how many yields are left. A node with a single yield gets no bar, unless locked.
    private const int LABEL_ORDER = 32710;
    /// <summary>
    /// Bar width in screen pixels. Node bars split it into segments with one-pixel gaps, and spot
    /// bars split it into a lit run and a spent run.
    /// </summary>
    internal const int BAR_PIXELS = 22;
    private const int MAX_SEGMENTS = 12;   // above it the bar coarsens
    /// <summary>
    /// Colour value placed into a rich-text color tag around a node name when the hero's level is
    /// below the node's requirement.
    /// </summary>
    private const string LOCKED_NAME = "#C89B96"; // names locked by level render in red
    internal const float NAME_OUTLINE = 0.609f;
    internal const float PLATE_FONT_SIZE = 1f;
    internal const float PLATE_TOP = -0.02f;
    /// <summary>
    /// Subtracted after the text height when placing the bar. Because it is negative, it lifts the
    /// bar 0.02 back up into the text's box.
    /// </summary>
    private const float PLATE_BAR_GAP = -0.02f;
    /// <summary>
    /// Share of the herb swing angle, and of the hero's lean, that is kept. ShrinkAngle and
    /// ShrinkLean scale the motion toward the strike pose by it, so 0.2 leaves a fifth of the
    /// motion.
    /// </summary>
    private const float SLIDE_SHARE = 0.2f;
    /// <summary>
    /// Share of the mining swing kept around the aimed strike angle in OrientMining.
    /// </summary>
    private const float TOOL_SHARE = 0.6f;
    internal const float BESIDE_RANGE = 0.55f;
    /// <summary>
    /// Caps, in hero pixels, on how far StepIn moves the hero toward the node (16) and sideways
    /// (8).
    /// </summary>
    internal const float MAX_STEP_IN = 16f;
    internal const float MAX_STEP_SIDE = 8f;
    /// <summary>
    /// Hero pixels per second at which stepIn eases toward its target, so a full 16-pixel step
    /// takes about 0.13 s.
    /// </summary>
    private const float STEP_IN_SPEED = 120f;

    private static GatheringFeel Reward;   // the drop that came from our own last blow
    private static GatheringFeel XpReward; // credited only from a progression reply, never material
    /// <summary>
    /// The one feel currently offsetting the hero's sprites. moved and rest hold those transforms
    /// and their original local positions, and heroPixel is the world size of one hero sprite
    /// pixel.
    /// </summary>
    private static GatheringFeel mover;
    private static Transform[] moved;
    private static Vector3[] rest;
    private static float heroPixel;
    /// <summary>
    /// One shared tool renderer, parented under the hero's body renderer. toolOwner is the feel
    /// currently using it, and hiddenWeapons lists the weapon renderers it switched off and must
    /// restore.
    /// </summary>
    private static SpriteRenderer tool;
    private static GatheringFeel toolOwner;
    private static SpriteRenderer[] hiddenWeapons;
    /// <summary>
    /// Cached complete frame sets, filled from the first node atlas that holds all 24 frames.
    /// </summary>
    private static Sprite[] pickaxeFrames;
    private static Sprite[] sickleFrames;
    /// <summary>
    /// Tool frames are 15 degrees apart, so 24 frames cover a full turn.
    /// </summary>
    private const int TOOL_STEPS = 24;
    /// <summary>
    /// Latest profession data from SkillsReply. skillsVersion is bumped on every reply, which makes
    /// every node label rebuild its locked state.
    /// </summary>
    private static ProfessionData skills;
    private static int skillsVersion;
    /// <summary>
    /// Shared by all feels. _pixel is the 1x1 white sprite behind every dot, bar and particle, and
    /// _plateMaterial is the outlined font material used by name plates.
    /// </summary>
    private static Sprite _pixel;
    private static Material _plateMaterial;
    private GatheringNode node;
    private GatheringNodeVisual visual;
    private GatheringNodeKind kind;
    /// <summary>
    /// World anchor: the node's position, or the hero's position for a station feel. Particles,
    /// floats and contact points are measured from it.
    /// </summary>
    private Vector2 foot;
    private Color oreColor;
    /// <summary>
    /// Yields left as last seen. OnAction counts a hit only when the new count is lower than this.
    /// </summary>
    private int lastRemaining;
    /// <summary>
    /// Number of bar segments wanted, from VisualYieldLimit. It is recomputed when the round3
    /// switch flips.
    /// </summary>
    private int fullYields;
    private bool round3;
    /// <summary>
    /// GatherEnd of the attempt for which the hero was last turned to face the node, so
    /// FacePosition is called once per attempt rather than every frame.
    /// </summary>
    private double facedFor;
    /// <summary>
    /// Herb step-in offset in hero pixels. UpdateMotion eases it toward the HeroStep target and
    /// rounds it when applying it.
    /// </summary>
    private Vector2 stepIn;
    private TextMeshPro label;
    private bool labelShown;
    private bool labelLocked;
    private bool labelFull;
    private PlayerGeneral labelHero;
    /// <summary>
    /// ring holds the small dots that light as progress fills; ringBack holds the larger dark dot
    /// drawn behind each of them.
    /// </summary>
    private SpriteRenderer[] ring;
    private SpriteRenderer[] ringBack;
    private SpriteRenderer[] bar;
    /// <summary>
    /// ringState is RING_UNKNOWN when the renderers' state is not known, which forces a full
    /// repaint. Otherwise -1 means hidden and 0 or more is the number of lit dots.
    /// </summary>
    private const int RING_UNKNOWN = int.MinValue;
    /// <summary>
    /// Cache for Dead: the PlayerDeath of the last general asked about, fetched again when a
    /// different general is passed.
    /// </summary>
    private PlayerGeneral deathOwner;
    private PlayerDeath deathOf;
    /// <summary>
    /// Local y of the node bar, set by LayoutPlate from the measured text height.
    /// </summary>
    private float barTop;
    private bool barLocked;
    private int particleNext;
    private int floatNext;
    internal const float SPOT_PLATE_TOP = -0.16f;
    /// <summary>
    /// Tool angle in degrees where the tool passes over the hero's shoulder. Below it the tool is
    /// drawn in front of the body, and at or above it behind.
    /// </summary>
    private const float OVER_SHOULDER = 100f;

    /// <summary>
    /// Phase of the station swing on the previous frame, -1 when not swinging; UpdateCraftMotion
    /// detects wraps and strikes from it.
    /// </summary>
    private float craftPhase = -1f;
    /// <summary>
    /// Time at which ShowLosses runs; -1 when no loss lines are pending.
    /// </summary>
    private float lossAt = -1f;
    /// <summary>
    /// Starting at -99 keeps every reply window closed until a real hit happens.
    /// </summary>
    private float lastHit = -99f;
    private float lastOwnHit = -99f;
    /// <summary>
    /// Starting far in the past makes UpdateFlash treat a new node as already at rest.
    /// </summary>
    private float flashStart = -99f;
    /// <summary>
    /// -1 never matches a real version, so the first UpdateLabel always builds the label.
    /// </summary>
    private int labelVersion = -1;
    private int materialsVersion = -1;
    private int ringState = RING_UNKNOWN;
    /// <summary>
    /// -1 forces PlaceBar on the next UpdateBar; UpdateLabel and UpdateBar reset it whenever the
    /// bar's layout may have changed.
    /// </summary>
    private int barFilled = -1;
    private readonly Particle[] particles = new Particle[MAX_PARTICLES];
    private readonly Float[] floats = new Float[MAX_FLOATS];

    /// <summary>
    /// Shared by all station feels. With Attack the smith plays the attack animation with the
    /// station hammer frames and other skills hold the cast pose. With ToolInHand the hero's
    /// sprites are moved by MotionOffset and a smith holds the hammer item icon.
    /// </summary>
    public static CraftMotion Motion = CraftMotion.Attack;

    private static readonly Color SparkHot = new Color(1f, 0.93f, 0.62f);
    private static readonly Color SparkWarm = new Color(1f, 0.62f, 0.2f);
    private static readonly Color HitMark = new Color(0.95f, 0.42f, 0.12f);
    private static readonly Color Vapour = new Color(0.45f, 0.9f, 0.5f);
    private static readonly Color FailGrey = new Color(0.5f, 0.47f, 0.44f);

    // Strips rich-text tags off a material name for the loss line.
    private static readonly Regex RichTextTag =
        new Regex("<[^>]*>", RegexOptions.Compiled);

    // Every hero at a work action in the world.
    private static readonly Dictionary<PlayerGeneral, GatheringFeel> craftFeels =
        new Dictionary<PlayerGeneral, GatheringFeel>();
    // Forging sparks: a plus around the strike point.
    private static readonly Vector2[] SparkOffsets =
    {
        Vector2.zero, Vector2.left, Vector2.right, Vector2.up, Vector2.down,
    };
    private static readonly Vector2 SMITH_FACE = new Vector2(7f, -3.5f);
    // The smith's own attack keys: phase and lift angle.
    private static readonly (float t, float lift)[] SmithKeys =
    {
        (0f, 30f), (0.3f, 105f), (0.5f, 120f), (2f / 3f, 0f), (0.85f, 0f), (1f, 30f),
    };
    private static readonly Vector2 SMITH_HAND = new Vector2(5f, 11f); // right hand, south

    private static readonly Color Dust = new Color(0.42f, 0.37f, 0.3f);
    private static readonly Color DarkDust = new Color(0.27f, 0.23f, 0.18f);
    /// <summary>
    /// Chip colours for mining hits; Chips and Tap index it with the loop counter modulo its
    /// length.
    /// </summary>
    private static readonly Color[] Earth =
    {
        new Color(0.47f, 0.42f, 0.37f), new Color(0.6f, 0.55f, 0.48f), new Color(0.36f, 0.3f, 0.25f),
    };
    private static readonly Color Leaf = new Color(0.45f, 0.62f, 0.3f);
    private static readonly Color DarkLeaf = new Color(0.3f, 0.44f, 0.22f);
    private static readonly Color RingOn = new Color(1f, 0.97f, 0.86f);
    private static readonly Color RingOff = new Color(0.25f, 0.19f, 0.13f, 0.85f);
    private static readonly Color RingBack = new Color(0.1f, 0.07f, 0.05f, 0.6f);
    private static readonly Color BarColor = new Color(0.74f, 0.86f, 0.96f);
    private static readonly Color BarSpent = new Color(0.22f, 0.24f, 0.28f, 0.85f);
    private static readonly Color BarBack = new Color(0.06f, 0.06f, 0.08f, 0.92f);
    private static readonly Color LockedBarColor = new Color(0.74f, 0.3f, 0.28f);
    private static readonly Color LockedBarBack = new Color(0.14f, 0.06f, 0.06f, 0.92f);
    private static readonly Color MissColor = new Color(0.72f, 0.68f, 0.62f);
    private static readonly Color XpColor = new Color(0.62f, 0.86f, 0.5f);
    private static readonly Color LevelColor = new Color(1f, 0.83f, 0.36f);
    /// <summary>
    /// Reused by ShowTool every frame to pass the two weapon renderers without allocating a new
    /// array.
    /// </summary>
    private static readonly SpriteRenderer[] weaponSlots = new SpriteRenderer[2];
    private static readonly Regex TagPattern = new Regex("<[^>]*>");
    /// <summary>
    /// Pickaxe angle keys as (phase, degrees): it rises to 138 by 0.46, comes down to -30 at
    /// STRIKE_AT, holds, then returns to -20 at phase 1, which matches phase 0 so the loop is
    /// seamless. Index 5 is the strike angle that OrientMining and ShrinkAngle measure from.
    /// </summary>
    private static readonly (float t, float angle)[] MineKeys =
    {
        (0f, -20f), (0.18f, 88f), (0.38f, 128f), (0.46f, 138f), (0.54f, 62f),
        (2f / 3f, -30f), (0.82f, -30f), (0.92f, -24f), (1f, -20f),
    };
    /// <summary>
    /// Hammer angle keys for ToolInHand smithing, shaped like MineKeys: peak at 120, strike at -30
    /// at STRIKE_AT, and back to the start angle at 1.
    /// </summary>
    private static readonly (float t, float angle)[] CraftHammerKeys =
    {
        (0f, -20f), (0.2f, 80f), (0.4f, 115f), (0.47f, 120f), (0.57f, 50f),
        (2f / 3f, -30f), (0.85f, -30f), (1f, -20f),
    };
    /// <summary>
    /// Sickle angle keys. Index 3 is the strike angle, -35 at STRIKE_AT, that ShrinkAngle scales
    /// the herb swing toward.
    /// </summary>
    private static readonly (float t, float angle)[] HerbKeys =
    {
        (0f, -50f), (0.35f, 75f), (0.55f, 45f), (2f / 3f, -35f), (0.85f, -50f), (1f, -50f),
    };

    /// <summary>
    /// Station animation style, selected through the static Motion field.
    /// </summary>
    public enum CraftMotion
    {
        Attack = 0,
        ToolInHand = 1,
    }

    /// <summary>
    /// One pooled float line. Text's parent holder carries position, scale and active state, and
    /// Icon is a sibling under that holder. Big marks level-ups, which stack apart from ordinary
    /// lines. HalfWidth and HalfHeight give the box for screen clamping, and Lane counts the lines
    /// that were above it when it appeared.
    /// </summary>
    private struct Float
    {
        public TextMeshPro Text;
        public SpriteRenderer Icon;
        public Vector2 Origin;
        public float Start;
        public Color C;
        public bool Big;
        public float HalfWidth;
        public float HalfHeight;
        public int Lane;
    }

    /// <summary>
    /// One pixel particle. It falls with Gravity, stops dead once Pos.y drops below Floor
    /// (float.MinValue means never), and fades over the last 40% of Life.
    /// </summary>
    private struct Particle
    {
        public SpriteRenderer R;
        public Vector2 Pos;
        public Vector2 Vel;
        public float Start;
        public float Life;
        public float Gravity;
        public float Floor;
        public Color C;
    }

    // ---- station work ---------------------------------------------------------------

    public static void CraftStep(PlayerGeneral hero, WorldCraftStep step)
    {
        // Only a start (state 0) may create a feel. Results or stops for a hero without a live
        // feel are dropped. States are 0 start, 1 success, 2 failure, and anything else stops the
        // work.
        GatheringFeel feel = CraftFeel(hero, step.State == 0);
        if (feel == null) return;
        // Refreshed so the floats and dust of this step appear where the hero stands now.
        feel.foot = hero.transform.position;
        switch (step.State)
        {
            case 0:
                if (hero == LocalGeneral()) OwnItemsStarted++;
                // Seconds is turned into a span on the local Time.time clock, which is the clock
                // UpdateCraft measures progress against.
                feel.BeginWork(step.Skill, Time.time, Time.time + step.Seconds);
                return;
            case 1:
                // Clears craftActive but leaves stationHeld, so the feel survives to play its
                // floats and the station stays marked working until a stop arrives.
                feel.craftActive = false;
                feel.ShowCraftReward(step);
                return;
            case 2:
                feel.craftActive = false;
                feel.ShowCraftFail(step.Costs);
                return;
            default:
                feel.EndWork();
                return;
        }
    }

    /// <summary>
    /// Station start and end are on the NetworkTime clock. A span with end after start means work
    /// is running; otherwise it is a stop, and a stop never creates a feel.
    /// </summary>
    public static void StationWork(PlayerGeneral hero, CraftingStations.Station station, double start, double end, CraftingStations.Stop stop)
    {
        bool working = end > start;
        GatheringFeel feel = CraftFeel(hero, working);
        if (feel == null) return;
        if (working)
        {
            float now = Time.time;
            double netNow = NetworkTime.time;
            // Shifts the network span onto Time.time. For example, with now 50, netNow 100, start
            // 98 and end 103, the work runs from 48 to 53 locally.
            feel.BeginWork(CraftingStationVisual.Skill(station), now - (float)(netNow - start), now + (float)(end - netNow));
            return;
        }
        feel.EndWork();
        // A reason line is shown only to the local hero, and not for None or Pressed stops.
        if (stop != CraftingStations.Stop.None && stop != CraftingStations.Stop.Pressed && hero == LocalGeneral())
            feel.ShowFloat(StopText(stop), MissColor, null, false);
    }

    // The profession's own reason this work stopped, localized with an English fallback.
    private static string StopText(CraftingStations.Stop stop)
    {
        // The key comes from CraftingStations; the English fallback text is chosen here by the
        // same stop value.
        string key = CraftingStations.StopKey(stop);
        string fallback;
        switch (stop)
        {
            case CraftingStations.Stop.Dead: fallback = "You died."; break;
            case CraftingStations.Stop.Damaged: fallback = "You were hit."; break;
            case CraftingStations.Stop.Moved: fallback = "You moved."; break;
            case CraftingStations.Stop.TooFar: fallback = "Too far from the station."; break;
            default: fallback = "Stopped."; break;
        }
        return ArmoryLocalizationHelper.LocalizeWithFallback(key, fallback);
    }

    /// <summary>
    /// Returns the hero's live feel. The Unity null check also treats a destroyed entry as missing,
    /// and that entry is then overwritten.
    /// </summary>
    private static GatheringFeel CraftFeel(PlayerGeneral hero, bool create)
    {
        if (hero == null) return null;
        if (craftFeels.TryGetValue(hero, out GatheringFeel feel) && feel != null) return feel;
        if (!create) return null;
        // A new unparented object. UpdateCraft moves it to the hero's foot every frame.
        feel = new GameObject("WorldCraftFeel").AddComponent<GatheringFeel>();
        feel.craftHero = hero;
        feel.isCraft = true;
        feel.foot = hero.transform.position;
        craftFeels[hero] = feel;
        return feel;
    }

    private void BeginWork(ProfessionSkill skill, float start, float end)
    {
        // A start counts as continued when the same skill is already active. craftEnd is always
        // updated, but the swing start and phase are kept.
        bool continued = craftActive && craftSkill == skill;
        craftActive = true;
        craftSkill = skill;
        craftEnd = end;
        if (!continued)
        {
            craftStart = start;
            craftPhase = -1f;
        }
        // Chooses the nearest station of this skill in range. Switching stations releases the old
        // one first so it does not stay marked working.
        CraftingStationVisual nearest = CraftingStationVisual.Nearest(
            CraftingStationVisual.ForSkill(skill), craftHero.transform.position, STATION_RANGE);
        if (nearest != craftStation)
        {
            if (craftStation != null) craftStation.SetWorking(craftHero, false);
            craftStation = nearest;
        }
        stationHeld = craftStation != null;
        if (stationHeld) craftStation.SetWorking(craftHero, true);
        // Only smithing gets a hammer sprite for the ToolInHand pose. With null, ShowCraftHammer
        // is skipped.
        craftToolSprite = skill == ProfessionSkill.Smithing ? list_of_resourcesDB.instance?.getItemIcon(HAMMER_ITEM_ID) : null;
        ShowCraftIcon(ActivityIcon(skill));
        craftProgressStart = start;
    }

    /// <summary>
    /// Marks the station free but keeps the feel; UpdateCraft destroys it once floats and particles
    /// are done.
    /// </summary>
    private void EndWork()
    {
        craftActive = false;
        stationHeld = false;
        if (craftStation != null) craftStation.SetWorking(craftHero, false);
    }

    // The profession's symbol, read from the activity atlas directly.
    internal static Sprite ActivityIcon(ProfessionSkill skill)
    {
        string name;
        switch (skill)
        {
            case ProfessionSkill.Smithing: name = "smithing"; break;
            case ProfessionSkill.Alchemy: name = "alchemy"; break;
            case ProfessionSkill.Tailoring: name = "tailoring"; break;
            default: name = "cooking"; break;
        }
        SpriteAtlas atlas = CraftingStationVisual.Atlas;
        if (atlas == null) return null;
        return list_of_resourcesDB.GetActivityIcon(atlas, name);
    }

    /// <summary>
    /// The icon is created once at ring height, so it sits inside the station ring, and it is shown
    /// only while work runs and a sprite exists.
    /// </summary>
    private void ShowCraftIcon(Sprite sprite)
    {
        if (craftIcon == null)
            craftIcon = MakePixel("work-icon", new Vector2(0f, CRAFT_RING_HEIGHT), 1f, "AlwaysAbovePlayer", LABEL_ORDER);
        craftIcon.transform.localPosition = Snap(new Vector2(0f, CRAFT_RING_HEIGHT));
        craftIcon.sprite = sprite;
        craftIcon.transform.localScale = Vector3.one;
    }

    private void ShowCraftReward(WorldCraftStep step)
    {
        // The sound plays only for the local hero; the reward floats show for any hero.
        if (craftHero == LocalGeneral()) GameAudio.Play("craft_done");
        // Output is read as a material id when IsItem is false, or as an item id whose name key is
        // built from its number.
        material.material_translation output = (material.material_translation)step.Output;
        string name = step.IsItem
            ? ArmoryLocalizationHelper.LocalizeWithFallback("item.name." + step.Output.ToString(), step.Output.ToString())
            : MaterialsView.Name(output);
        list_of_resourcesDB resources = list_of_resourcesDB.instance;
        Sprite icon = step.IsItem ? resources?.getItemIcon(step.Output) : MaterialsView.Icon(output);
        // A station step always reports a count of one. The XP line follows only when Xp is
        // positive.
        ShowFloat(string.Format(ProfessionsView.T("gather.item", "+{0} {1}"), 1, name), Color.white, icon, false);
        if (step.Xp <= 0) return;
        string skillName = ProfessionsView.Name(step.Skill.ToString().ToLowerInvariant());
        ShowFloat(string.Format(ProfessionsView.T("gather.xp", "+{0} {1} XP"), step.Xp, skillName), XpColor, null, false);
    }

    private void ShowCraftFail(int[] costs)
    {
        if (craftHero == LocalGeneral()) GameAudio.Play("craft_fail");
        // Sixteen dust particles drawn above players. Every third particle (0, 3, 6 and so on) is
        // grey, the remaining even ones are Dust, and the remaining odd ones are DarkDust.
        Vector2 at = WorkPoint();
        for (int i = 0; i < 16; i++)
        {
            Emit(at + new Vector2(Random.Range(-0.1f, 0.1f), Random.Range(-0.04f, 0.06f)),
                new Vector2(Random.Range(-0.25f, 0.25f), Random.Range(0.08f, 0.3f)),
                Random.Range(0.7f, 1f), 0f, float.MinValue,
                i % 3 == 0 ? FailGrey : i % 2 == 0 ? Dust : DarkDust, true);
        }
        // The larger font size marks the failure line.
        ShowFloat(ProfessionsView.T("craft.failed", "Failed"), MissColor, null, false, true);
        // Losses are shown after LOSS_DELAY, once UpdateCraft sees the time pass. A second failure
        // before then replaces the pending costs.
        lossCosts = costs;
        lossAt = Time.time + LOSS_DELAY;
    }

    private void ShowLosses()
    {
        // Taken and cleared first, so each set of losses is shown once.
        int[] costs = lossCosts;
        lossCosts = null;
        lossAt = -1f;
        if (costs == null) return;
        // Walks the pairs from last to first. Each new line pushes earlier ones up a lane, so the
        // first pair ends up lowest. With only four float slots, extra lines reuse the oldest
        // slots.
        for (int i = costs.Length - 2; i >= 0; i -= 2)
        {
            material.material_translation lost = (material.material_translation)costs[i];
            ShowFloat(LossLine(costs[i + 1], MaterialsView.Name(lost)), MissColor, MaterialsView.Icon(lost), false);
        }
    }

    /// <summary>
    /// Strips rich-text tags from the material name; a null name gives an empty name.
    /// </summary>
    private static string LossLine(int count, string name)
    {
        return string.Format(ProfessionsView.T("craft.loss", "Lost {0} {1}"), count, RichTextTag.Replace(name ?? "", ""));
    }

    private void UpdateCraft(float now)
    {
        // Follows the hero every frame and snaps to the pixel grid.
        foot = craftHero.transform.position;
        transform.position = Snap(foot);
        // A dead hero counts as not working, which hides the ring and icon and releases the pose.
        bool working = craftActive && !Dead(craftHero);
        // For example, with a start of 10, an end of 14 and now 11, progress is 0.25. The 0.01
        // floor avoids dividing by zero on an empty span.
        float progress = working
            ? Mathf.Clamp01((now - craftProgressStart) / Mathf.Max(0.01f, craftEnd - craftProgressStart))
            : -1f;
        RenderProgress(progress, CRAFT_RING_HEIGHT, CRAFT_RING_RADIUS, CRAFT_RING_DOTS);
        if (craftIcon != null) craftIcon.enabled = working && craftIcon.sprite != null;
        UpdateCraftMotion(working, now);
        if (lossAt >= 0f && now >= lossAt) ShowLosses();
        // Non-short-circuit | so floats and particles both advance every frame. The feel is
        // destroyed only when nothing animates, no loss lines are pending, and work and station
        // hold are both over.
        if (!(UpdateFloats(now) | UpdateParticles(now) | lossAt >= 0f) && !craftActive && !stationHeld)
            Destroy(gameObject);
    }

    /// <summary>
    /// While active, this turns the hero to the station and runs the chosen Motion, then fires
    /// Strike on the frame where the phase crosses STRIKE_AT.
    /// </summary>
    private void UpdateCraftMotion(bool active, float now)
    {
        // When inactive or without a body, everything borrowed from the hero is restored and the
        // phase is reset, so the next start begins a new cycle.
        PlayerAnimatorC animator = craftHero.PlayerAnimatorC;
        if (!active || animator == null || animator.body_renderer == null)
        {
            RestCraftTool();
            RestHero();
            RestTool(this);
            craftPhase = -1f;
            return;
        }
        if (craftStation != null)
            animator.FacePosition(craftStation.StrikePointFor(craftHero.transform.position));
        // For example, with craftStart 10 and now 11, 1/0.75 is 1.333, so the phase is 0.333.
        float phase = Mathf.Repeat((now - craftStart) / CRAFT_MOTION_SECONDS, 1f);
        // The first frame, or a phase smaller than last frame's, starts a new cycle.
        bool newCycle = craftPhase < 0f || phase < craftPhase;
        // A strike needs a previous phase below STRIKE_AT, so the very first frame never strikes.
        bool struck = craftPhase >= 0f && craftPhase < STRIKE_AT && phase >= STRIKE_AT;
        craftPhase = phase;
        if (Motion == CraftMotion.Attack)
        {
            if (craftSkill == ProfessionSkill.Smithing)
            {
                if (craftCaster != null)
                {
                    craftCaster.CraftCast = false;
                    craftCaster = null;
                }
                // Starting the attack at each cycle keeps the body animation in step with the
                // hammer frames.
                if (newCycle) animator.TriggerAttack();
                ShowCraftTool(animator, phase);
            }
            else
            {
                if (craftTool != null) craftTool.enabled = false;
                HideWeapons(animator);
                // Other skills hold the cast pose with weapons hidden and no station hammer shown.
                animator.CraftCast = true;
                craftCaster = animator;
            }
        }
        else
        {
            // ToolInHand shows the hammer only when BeginWork set a sprite, which happens for
            // smithing.
            if (craftToolSprite != null) ShowCraftHammer(animator, phase);
            Vector2 facing;
            switch (animator.walking_dir)
            {
                case PlayerAnimatorC.walking_direction.left: facing = Vector2.left; break;
                case PlayerAnimatorC.walking_direction.up: facing = Vector2.up; break;
                case PlayerAnimatorC.walking_direction.down: facing = Vector2.down; break;
                default: facing = Vector2.right; break;
            }
            // Non-smithing skills use the herb motion, a crouch; smithing uses the wind-up and
            // blow.
            MoveHero(animator, phase, facing, craftSkill != ProfessionSkill.Smithing);
        }
        if (struck) Strike();
    }

    /// <summary>
    /// Takes over the hero's sprites if another feel held them, then offsets each one by the motion
    /// in world units.
    /// </summary>
    private void MoveHero(PlayerAnimatorC animator, float phase, Vector2 facing, bool herb)
    {
        if (mover != this) Hold(animator);
        Vector2 offset = MotionOffset(phase, facing, herb) * heroPixel;
        for (int i = 0; i < moved.Length; i++)
        {
            if (moved[i] == null) continue;
            // Converts the world offset into each parent's space, so a scaled or mirrored parent
            // still moves by the same world distance.
            moved[i].localPosition = rest[i] + (moved[i].parent != null
                ? moved[i].parent.InverseTransformVector(offset)
                : (Vector3)offset);
        }
    }

    /// <summary>
    /// The station's strike point when one is held. Otherwise it is 0.22 ahead of the foot in the
    /// facing direction and 0.2 up; for example, facing left from (3, 1) gives (2.78, 1.2).
    /// </summary>
    private Vector2 WorkPoint()
    {
        if (craftStation != null) return craftStation.StrikePointFor(craftHero.transform.position);
        PlayerAnimatorC animator = craftHero.PlayerAnimatorC;
        Vector2 facing;
        if (animator == null)
        {
            facing = Vector2.right;
        }
        else
        {
            switch (animator.walking_dir)
            {
                case PlayerAnimatorC.walking_direction.left: facing = Vector2.left; break;
                case PlayerAnimatorC.walking_direction.up: facing = Vector2.up; break;
                case PlayerAnimatorC.walking_direction.down: facing = Vector2.down; break;
                default: facing = Vector2.right; break;
            }
        }
        return foot + facing * 0.22f + new Vector2(0f, 0.2f);
    }

    /// <summary>
    /// Returns null for skills without a station sound, and Strike then plays nothing.
    /// </summary>
    internal static string StationStrikeSound(ProfessionSkill skill)
    {
        switch (skill)
        {
            case ProfessionSkill.Smithing: return "action_station_forge";
            case ProfessionSkill.Alchemy: return "action_station_alchemy";
            case ProfessionSkill.Tailoring: return "action_station_loom";
            case ProfessionSkill.Cooking: return "action_station_cooking";
            default: return null;
        }
    }

    /// <summary>
    /// Plays the positional station sound, flagged when the hero is the local one, and throws
    /// skill-specific particles at the work point.
    /// </summary>
    private void Strike()
    {
        Vector2 at = WorkPoint();
        string sound = StationStrikeSound(craftSkill);
        if (sound != null) GameAudio.Play(sound, at, craftHero == LocalGeneral());
        if (craftSkill == ProfessionSkill.Smithing)
        {
            // Smithing: a five-pixel plus flash, six sparks that fall under gravity -5 and settle
            // 0.12 below the point, and a two-pixel glowing mark.
            foreach (Vector2 offset in SparkOffsets)
                Emit(at + offset * PIXEL, Vector2.zero, 0.1f, 0f, float.MinValue, SparkHot, true);
            for (int i = 0; i < 6; i++)
            {
                Emit(at, new Vector2(Random.Range(-0.9f, 0.9f), Random.Range(0.4f, 1.1f)),
                    Random.Range(0.25f, 0.4f), -5f, at.y - 0.12f, i % 2 == 0 ? SparkHot : SparkWarm, true);
            }
            Emit(at + new Vector2(0f, -0.02f), Vector2.zero, 0.45f, 0f, float.MinValue, HitMark, true);
            Emit(at + new Vector2(PIXEL, -0.02f), Vector2.zero, 0.45f, 0f, float.MinValue, HitMark, true);
            return;
        }
        if (craftSkill == ProfessionSkill.Alchemy)
        {
            // Alchemy: five vapour bits drifting up with no gravity.
            for (int i = 0; i < 5; i++)
            {
                Emit(at + new Vector2(Random.Range(-0.04f, 0.04f), 0f),
                    new Vector2(Random.Range(-0.08f, 0.08f), Random.Range(0.2f, 0.35f)),
                    Random.Range(0.5f, 0.7f), 0f, float.MinValue,
                    i % 2 == 0 ? Vapour : Color.Lerp(Vapour, Color.white, 0.5f), true);
            }
            return;
        }
        // Any other skill gets four puffs of dust.
        for (int i = 0; i < 4; i++)
        {
            Emit(at, new Vector2(Random.Range(-0.3f, 0.3f), Random.Range(0.1f, 0.3f)),
                0.4f, 0f, float.MinValue, Dust, true);
        }
    }

    /// <summary>
    /// Hammer face position in hero pixels at the resting tilt: the hand plus the face offset
    /// rotated by SMITH_BLOW_ANGLE.
    /// </summary>
    internal static Vector2 SmithReach => SMITH_HAND + Rotate(SMITH_FACE, SMITH_BLOW_ANGLE);

    /// <summary>
    /// Standard counter-clockwise rotation by the given degrees.
    /// </summary>
    private static Vector2 Rotate(Vector2 v, float degrees)
    {
        float radians = degrees * Mathf.Deg2Rad;
        float cos = Mathf.Cos(radians), sin = Mathf.Sin(radians);
        return new Vector2(v.x * cos - v.y * sin, v.x * sin + v.y * cos);
    }

    /// <summary>
    /// Finds the key segment containing the phase and interpolates the lift. The index stops at the
    /// last segment, so phases past 1 hold the final value. For example, phase 0.4 falls between
    /// (0.3, 105) and (0.5, 120), giving 112.5.
    /// </summary>
    internal static float SmithLift(float phase)
    {
        int i = 1;
        while (i < SmithKeys.Length - 1 && phase > SmithKeys[i].t) i++;
        var from = SmithKeys[i - 1];
        var to = SmithKeys[i];
        return Mathf.Lerp(from.lift, to.lift, Mathf.Clamp01((phase - from.t) / Mathf.Max(0.0001f, to.t - from.t)));
    }

    /// <summary>
    /// Draws the station hammer for Attack smithing. It is placed in world space so that at the
    /// resting frame its face sits on the station's strike point.
    /// </summary>
    private void ShowCraftTool(PlayerAnimatorC animator, float phase)
    {
        SpriteRenderer body = animator.body_renderer;
        HideWeapons(animator);
        Sprite[] frames = SmithHammerFrames();
        // Needs both a complete frame set and a held station; otherwise the hammer is hidden.
        if (frames == null || craftStation == null)
        {
            if (craftTool != null) craftTool.enabled = false;
            return;
        }
        if (craftTool == null)
        {
            // Parented to the feel, not the body, because it is placed in world coordinates.
            craftTool = new GameObject("SmithHammer").AddComponent<SpriteRenderer>();
            craftTool.transform.SetParent(transform, false);
        }
        Vector2 strike = craftStation.StrikePointFor(craftHero.transform.position);
        // Mirrored when the strike point is left of the hero.
        bool flip = strike.x < craftHero.transform.position.x;
        // The rest frame is round(-15/15) = -1. Subtracting the face offset at that angle from the
        // strike point anchors the sprite so its face lands on the strike at rest.
        int restFrame = Mathf.RoundToInt(SMITH_BLOW_ANGLE / 15f);
        Vector2 face = Rotate(SMITH_FACE, restFrame * 15f) * PIXEL;
        if (flip) face.x = -face.x;
        Vector2 at = strike - face;
        // For example, at phase 0.5 the lift is 120, so the frame is round(105/15) = 7.
        int frame = Mathf.RoundToInt((SMITH_BLOW_ANGLE + SmithLift(phase)) / 15f);
        // Wraps negative frames, so -1 becomes 23.
        craftTool.sprite = frames[(frame % TOOL_STEPS + TOOL_STEPS) % TOOL_STEPS];
        craftTool.flipX = flip;
        craftTool.sortingLayerID = body.sortingLayerID;
        // Drawn behind the body when the hero faces up, and in front otherwise.
        bool behind = animator.walking_dir == PlayerAnimatorC.walking_direction.up;
        craftTool.sortingOrder = body.sortingOrder + (behind ? -2 : 2);
        craftTool.transform.position = Snap(at);
        craftTool.transform.rotation = Quaternion.identity;
        craftTool.transform.localScale = Vector3.one;
        craftTool.enabled = true;
    }

    /// <summary>
    /// Runs once per active stretch. It records only the weapons it switched off, so RestCraftTool
    /// does not reveal weapons that were hidden elsewhere.
    /// </summary>
    private void HideWeapons(PlayerAnimatorC animator)
    {
        if (craftHidden != null) return;
        List<SpriteRenderer> hidden = new List<SpriteRenderer>();
        foreach (SpriteRenderer weapon in new[] { animator.armar_renderer, animator.armal_renderer })
        {
            if (weapon != null && !weapon.forceRenderingOff)
            {
                weapon.forceRenderingOff = true;
                hidden.Add(weapon);
            }
        }
        craftHidden = hidden.ToArray();
    }

    /// <summary>
    /// Cached only when all 24 frames exist. A missing frame returns null, and the lookup is tried
    /// again on the next call.
    /// </summary>
    private static Sprite[] SmithHammerFrames()
    {
        if (smithHammer != null) return smithHammer;
        SpriteAtlas atlas = CraftingStationVisual.Atlas;
        if (atlas == null) return null;
        Sprite[] frames = new Sprite[TOOL_STEPS];
        for (int i = 0; i < TOOL_STEPS; i++)
        {
            if ((frames[i] = atlas.GetSprite("smith_hammer_" + i.ToString())) == null) return null;
        }
        return smithHammer = frames;
    }

    // Gathering atlas: pickaxe_0..23 for mining, sickle_0..23 for herbs; only a full set is kept.
    private Sprite[] ToolFrames(bool herb)
    {
        // Looked up in this node's visual atlas and shared by kind across all feels. A feel
        // without a visual gets null until some node has filled the cache.
        Sprite[] cached = herb ? sickleFrames : pickaxeFrames;
        if (cached != null) return cached;
        SpriteAtlas atlas = visual != null ? visual.Atlas : null;
        if (atlas == null) return null;
        Sprite[] frames = new Sprite[TOOL_STEPS];
        for (int i = 0; i < TOOL_STEPS; i++)
        {
            if ((frames[i] = atlas.GetSprite((herb ? "sickle_" : "pickaxe_") + i.ToString())) == null) return null;
        }
        if (herb) sickleFrames = frames;
        else pickaxeFrames = frames;
        return frames;
    }

    /// <summary>
    /// Undoes the Attack-mode changes: the cast pose, the station hammer and the weapons hidden by
    /// HideWeapons.
    /// </summary>
    private void RestCraftTool()
    {
        if (craftCaster != null) craftCaster.CraftCast = false;
        craftCaster = null;
        if (craftTool != null) craftTool.enabled = false;
        if (craftHidden != null)
        {
            foreach (SpriteRenderer weapon in craftHidden)
                if (weapon != null) weapon.forceRenderingOff = false;
        }
        craftHidden = null;
    }

    private void ShowCraftHammer(PlayerAnimatorC animator, float phase)
    {
        // Places the hammer item icon in the hero's hand for ToolInHand smithing, using the hammer
        // keys oriented to the facing.
        var pose = Orient(CraftHammerPose(phase), animator.walking_dir);
        SpriteRenderer body = animator.body_renderer;
        // Hand offsets are in sprite pixels and are converted with the body sprite's pixels per
        // unit, falling back to 100.
        float pixelsPerUnit = body.sprite != null ? body.sprite.pixelsPerUnit : 100f;
        Vector3 size = craftToolSprite.bounds.size;
        // Scales so the icon's longer side measures HAMMER_SIZE.
        float scale = HAMMER_SIZE / Mathf.Max(size.x, size.y);
        float angle = pose.frame * 15f;
        // The pose frame's angle offset by 135 degrees, mirrored when flipped.
        Quaternion turn = Quaternion.Euler(0f, 0f, pose.flip ? 135f - angle : angle - 135f);
        // A grip point at 0.33 of the width and -0.4 of the height from the sprite centre.
        // Subtracting it, rotated, from the hand puts that grip on the hand.
        Vector3 grip = new Vector3((pose.flip ? -0.33f : 0.33f) * size.x, -0.4f * size.y, 0f) * scale;
        // Reuses the shared tool, then overrides rotation and scale, because PlaceTool resets both
        // to identity.
        PlaceTool(this, body, new[] { animator.armar_renderer, animator.armal_renderer }, craftToolSprite,
            (Vector2)((Vector3)(pose.hand / pixelsPerUnit) - turn * grip), pose.flip, pose.front);
        tool.transform.localRotation = turn;
        tool.transform.localScale = Vector3.one * scale;
    }

    /// <summary>
    /// The reference comparison lets the map entry be removed even when the hero object is already
    /// destroyed, but only if the entry still points at this feel.
    /// </summary>
    private void OnDestroyCraft()
    {
        RestCraftTool();
        if (craftTool != null) Destroy(craftTool.gameObject);
        if (craftStation != null && craftHero != null) craftStation.SetWorking(craftHero, false);
        if ((object)craftHero != null && craftFeels.TryGetValue(craftHero, out GatheringFeel feel) && feel == this)
            craftFeels.Remove(craftHero);
    }

    // ---- gathering nodes -------------------------------------------------------------

    public static GatheringFeel Mine { get; private set; }

    /// <summary>
    /// Seeds lastRemaining with the node's current yields, so the first drop seen by OnAction
    /// counts as a hit.
    /// </summary>
    public static GatheringFeel Create(GatheringNode node, GatheringNodeVisual visual)
    {
        GatheringFeel feel = new GameObject("GatheringFeel").AddComponent<GatheringFeel>();
        feel.transform.position = node.transform.position;
        feel.node = node;
        feel.visual = visual;
        feel.kind = node.Kind;
        feel.foot = node.transform.position;
        feel.lastRemaining = node.yieldsLeft;
        feel.round3 = CodeSwitches.MiningRound3On;
        feel.fullYields = GatheringNodeKinds.VisualYieldLimit(feel.kind, feel.round3);
        // Mining nodes tint chips and sparks with their ore sheet's colour; other nodes use Leaf.
        feel.oreColor = feel.kind.Skill == ProfessionSkill.Mining
            ? OreColor(GatheringNodeVisual.SheetName(feel.kind.Skill, feel.kind.Item.ToString()))
            : Leaf;
        return feel;
    }

    /// <summary>
    /// An unknown net id, or an object without a GatheringNode, clears Mine.
    /// </summary>
    public static void Target(uint nodeNetId)
    {
        Mine = NetworkClient.spawned.TryGetValue(nodeNetId, out NetworkIdentity identity) && identity != null
            && identity.TryGetComponent(out GatheringNode found)
            ? found.Feel
            : null;
    }

    /// <summary>
    /// A hit is a drop in yields, for example 3 to 2. An equal or higher count is treated as a miss
    /// and plays dust. The sound plays either way.
    /// </summary>
    public bool OnAction(int remaining)
    {
        bool hit = remaining < lastRemaining;
        lastRemaining = remaining;
        PlayGatherHitSound();
        if (hit)
        {
            Chips();
            flashStart = Time.time;
        }
        else
        {
            Puff();
        }
        // Zero or fewer yields left also throws the vanishing ring of dust.
        if (remaining <= 0) VanishDust();
        // Only the targeted node records a pending result for AttemptStarted and becomes Reward,
        // stamping lastHit for the reply windows.
        if (Mine == this)
        {
            pendingResult = hit ? 1 : 0;
            if (hit)
            {
                Reward = this;
                lastHit = Time.time;
            }
        }
        return hit;
    }

    /// <summary>
    /// Mining nodes get the ore sound and tree nodes the wood sound; others are silent.
    /// </summary>
    internal static string GatherHitSound(GatheringNodeKind nodeKind)
    {
        if (nodeKind == null) return null;
        if (nodeKind.Skill == ProfessionSkill.Mining) return "action_gather_ore";
        if (IsTreeNode(nodeKind)) return "action_gather_wood";
        return null;
    }

    /// <summary>
    /// A node counts as a tree when its action clip name contains "chop", or its item name contains
    /// "wood" or "log", ignoring case.
    /// </summary>
    internal static bool IsTreeNode(GatheringNodeKind nodeKind)
    {
        if (nodeKind == null) return false;
        if (!string.IsNullOrEmpty(nodeKind.ActionClip)
            && nodeKind.ActionClip.IndexOf("chop", System.StringComparison.OrdinalIgnoreCase) >= 0)
            return true;
        string item = nodeKind.Item.ToString();
        return item.IndexOf("wood", System.StringComparison.OrdinalIgnoreCase) >= 0
            || item.IndexOf("log", System.StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private void PlayGatherHitSound()
    {
        string sound = GatherHitSound(kind);
        if (sound != null) GameAudio.Play(sound, foot, Mine == this);
    }

    /// <summary>
    /// Consumes the pending result of the last action. A "Miss" line appears only when that action
    /// was a miss and the new start follows straight on from the previous end, per OwnRoll.
    /// </summary>
    public static void AttemptStarted(double previousEnd, double start)
    {
        GatheringFeel feel = Mine;
        if (feel == null) return;
        int pending = feel.pendingResult;
        feel.pendingResult = -1;
        if (pending == 0 && OwnRoll(previousEnd, start))
            feel.ShowFloat(ProfessionsView.T("gather.miss", "Miss"), MissColor, null, false);
    }

    /// <summary>
    /// True when there was a previous end and the new start lies from 0.01 before to under 0.25
    /// after it. For example, with an end of 10.0, starts of 9.995 and 10.1 pass, while 10.3 fails.
    /// </summary>
    internal static bool OwnRoll(double previousEnd, double start)
    {
        return previousEnd > 0d && start >= previousEnd - 0.01 && start - previousEnd < 0.25;
    }

    /// <summary>
    /// Keeps a feel whose node is gone alive while it is the target of a reply that may still
    /// arrive.
    /// </summary>
    private bool AwaitingReply(float now)
    {
        return (Reward == this || XpReward == this) && now - Mathf.Max(lastHit, lastOwnHit) <= XP_WINDOW;
    }

    /// <summary>
    /// Accepted only for the Reward node, with a positive delta, a matching item, and within
    /// REPLY_WINDOW of the last hit. It then opens the XP window by making this node XpReward.
    /// </summary>
    public static void MaterialReply(int materialId, int delta)
    {
        GatheringFeel feel = Reward;
        if (feel == null || delta <= 0 || (int)feel.kind.Item != materialId || Time.time - feel.lastHit > REPLY_WINDOW)
            return;
        feel.lastOwnHit = Time.time;
        XpReward = feel;
        string line = string.Format(ProfessionsView.T("gather.item", "+{0} {1}"), delta, MaterialsView.Name(feel.kind.Item));
        feel.ShowFloat(line, Color.white, MaterialsView.Icon(feel.kind.Item), false);
    }

    /// <summary>
    /// The skills cache and version update on every reply, even with no feel waiting, so labels
    /// track the current levels.
    /// </summary>
    public static void SkillsReply(ProfessionData before, ProfessionData after)
    {
        skills = after;
        skillsVersion++;
        GatheringFeel feel = XpReward;
        if (feel == null || before == null || after == null || Time.time - feel.lastOwnHit > XP_WINDOW) return;
        ProfessionSkill skill = feel.kind.Skill;
        string skillName = ProfessionsView.Name(skill.ToString().ToLowerInvariant());
        // XP gained is the difference between the skill's XP after and before; a rise in level
        // adds the level-up line.
        long gained = after.Get(skill).Xp - before.Get(skill).Xp;
        if (gained > 0L)
            feel.ShowFloat(string.Format(ProfessionsView.T("gather.xp", "+{0} {1} XP"), gained, skillName), XpColor, null, false);
        int level = after.Level(skill);
        if (level > before.Level(skill)) feel.LevelUp(skillName, level);
    }

    /// <summary>
    /// A station feel takes its own path. A node feel renders label, bar, ring and motion, then
    /// destroys itself once the node is gone, nothing is animating and no reply is awaited.
    /// </summary>
    private void Update()
    {
        float now = Time.time;
        if (craftHero != null)
        {
            UpdateCraft(now);
            return;
        }
        // A station feel whose hero is gone is removed.
        if (isCraft)
        {
            Destroy(gameObject);
            return;
        }
        PlayerGeneral general = LocalGeneral();
        // A node with no yields left counts as gone for the label, bar, ring and motion.
        bool alive = node != null && lastRemaining > 0;
        UpdateLabel(alive);
        UpdateBar(alive, now);
        UpdateRing(alive, general);
        UpdateMotion(general, alive);
        // Non-short-circuit | so particles, floats and the flash all advance each frame.
        bool busy = UpdateParticles(now) | UpdateFloats(now) | UpdateFlash(now);
        if (node == null && !busy && !AwaitingReply(now))
        {
            // Clears the static reply targets before destroying, so later replies do not reach a
            // destroyed feel.
            if (Reward == this) Reward = null;
            if (XpReward == this) XpReward = null;
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// Rebuilds the name plate only when skills, material limits or the local hero changed since
    /// the last build.
    /// </summary>
    private void UpdateLabel(bool show)
    {
        if (!show)
        {
            if (labelShown)
            {
                label.gameObject.SetActive(false);
                labelShown = false;
            }
            return;
        }
        PlayerGeneral general = LocalGeneral();
        if (labelShown && labelVersion == skillsVersion && materialsVersion == MaterialLimitNotice.Version && labelHero == general)
            return;
        if (label == null)
        {
            label = MakeText("label", PLATE_FONT_SIZE, new Vector2(0f, PLATE_TOP), LABEL_ORDER, PlateMaterial());
            label.fontSize = PLATE_FONT_SIZE;
        }
        labelVersion = skillsVersion;
        materialsVersion = MaterialLimitNotice.Version;
        labelHero = general;
        // With no skills data yet the level is -1, so the node is never shown as locked.
        int level = skills != null ? skills.Level(kind.Skill) : -1;
        bool locked = level >= 0 && level < kind.NeededLevel;
        labelLocked = locked;
        string name = PlainName(MaterialsView.Name(kind.Item));
        // A non-null notice replaces the name with its world line, and labelFull then hides the
        // bar.
        string full = MaterialLimitNotice.For(ObjectHelper.Current, kind.Item, 1, name);
        labelFull = full != null;
        string text = labelFull
            ? MaterialLimitNotice.WorldLine(full)
            : locked ? "<color=" + LOCKED_NAME + ">" + name + "</color>" : name;
        if (label.text != text) label.text = text;
        LayoutPlate(label.GetPreferredValues(text));
        // The text height may have changed barTop, so the bar is placed again.
        barFilled = -1;
        label.gameObject.SetActive(true);
        labelShown = true;
    }

    /// <summary>
    /// Missing kind, hero or profession data all count as allowed.
    /// </summary>
    internal static bool CanGather(PlayerGeneral hero, GatheringNodeKind kind)
    {
        return kind == null || hero == null || hero.Professions == null
            || hero.Professions.Level(kind.Skill) >= kind.NeededLevel;
    }

    /// <summary>
    /// Within the cap the line names the skill and level. Above it, a level-and-tier message is
    /// shown with the tier from ProfessionRules.
    /// </summary>
    internal static string NeedsText(GatheringNodeKind kind, int cap)
    {
        if (kind.NeededLevel <= cap)
        {
            return string.Format(ProfessionsView.T("gather.needs", "Needs {0}"),
                ProfessionsView.Name(kind.Skill.ToString().ToLowerInvariant()) + " " + kind.NeededLevel.ToString());
        }
        return string.Format(
            ArmoryLocalizationHelper.LocalizeWithFallback("server.gather.level_cap", "Needs level {0}. Reach tier {1} first."),
            kind.NeededLevel, ProfessionRules.TierForLevel(kind.NeededLevel));
    }

    /// <summary>
    /// Moves the label's holder, then puts the bar's top just under the measured text height.
    /// </summary>
    private void LayoutPlate(Vector2 preferred)
    {
        label.transform.parent.localPosition = Snap(new Vector2(0f, PLATE_TOP));
        barTop = PLATE_TOP - preferred.y - PLATE_BAR_GAP;
    }

    /// <summary>
    /// Removes every rich-text tag; null gives an empty string.
    /// </summary>
    internal static string PlainName(string name)
    {
        return TagPattern.Replace(name ?? string.Empty, string.Empty);
    }

    /// <summary>
    /// When the round3 switch flips and the segment count changes, the old segments are switched
    /// off and the array is dropped so it is rebuilt at the new size.
    /// </summary>
    private void UpdateBar(bool alive, float now)
    {
        if (round3 != CodeSwitches.MiningRound3On)
        {
            round3 = CodeSwitches.MiningRound3On;
            int limit = GatheringNodeKinds.VisualYieldLimit(kind, round3);
            if (limit != fullYields)
            {
                fullYields = limit;
                if (bar != null)
                {
                    foreach (SpriteRenderer segment in bar) segment.enabled = false;
                }
                bar = null;
                barFilled = -1;
            }
        }
        // The bar shows only while the node is alive, the label is shown and not replaced by a
        // limit line, and the node has more than one yield or is locked.
        bool show = alive && labelShown && !labelFull && (fullYields > 1 || labelLocked);
        if (bar == null)
        {
            if (!show) return;
            // Slot 0 is the backing; the rest are segments capped at MAX_SEGMENTS. For example, 20
            // yields give 12 segments plus the backing.
            bar = new SpriteRenderer[Mathf.Clamp(fullYields, 1, MAX_SEGMENTS) + 1];
            bar[0] = MakePixel("bar", Vector2.zero, 1f, "AlwaysAbovePlayer", LABEL_ORDER);
            bar[0].color = BarBack;
            for (int i = 1; i < bar.Length; i++)
                bar[i] = MakePixel("bar", Vector2.zero, 1f, "AlwaysAbovePlayer", LABEL_ORDER + 1);
        }
        if (!show)
        {
            if (bar[0].enabled)
            {
                foreach (SpriteRenderer segment in bar) segment.enabled = false;
            }
            barFilled = -1;
            return;
        }
        // The lit count is clamped to the segment count, so a node above the cap shows a full bar
        // until its yields drop below it.
        int filled = Mathf.Clamp(lastRemaining, 0, bar.Length - 1);
        if (filled != barFilled || labelLocked != barLocked)
        {
            PlaceBar(filled, labelLocked);
            barFilled = filled;
            barLocked = labelLocked;
        }
        // The last yield pulses toward white, with a sine at 9 rad/s, about 1.4 pulses a second.
        if (filled == 1 && !labelLocked)
            bar[1].color = Color.Lerp(BarColor, Color.white, 0.5f + 0.5f * Mathf.Sin(now * 9f));
    }

    internal static int SegmentPixels(int segments)
    {
        return SegmentPixelsFor(segments, BAR_PIXELS);
    }

    /// <summary>
    /// Splits the bar minus one-pixel gaps, with at least one pixel per segment. For example, 5
    /// segments give (22-4)/5 = 3 pixels each; 12 segments give 0, raised to 1, so that bar is 23
    /// pixels wide.
    /// </summary>
    private static int SegmentPixelsFor(int segments, int barPixels)
    {
        return Mathf.Max(1, (barPixels - (segments - 1)) / Mathf.Max(1, segments));
    }

    /// <summary>
    /// Lays out the backing and segments in pixel units; the pixel sprite makes a scale of N
    /// exactly N screen pixels.
    /// </summary>
    private void PlaceBar(int left, bool locked)
    {
        int segments = bar.Length - 1;
        int segmentPixels = SegmentPixels(segments);
        int width = segments * segmentPixels + segments - 1;
        Vector2 centre = Snap(new Vector2(0f, barTop)) + new Vector2(0f, -0.03f);
        bar[0].transform.localPosition = centre;
        // The backing is two pixels wider and three pixels tall, leaving a one-pixel border around
        // the one-pixel-tall segments.
        bar[0].transform.localScale = new Vector3(width + 2, 3f, 1f);
        bar[0].color = locked ? LockedBarBack : BarBack;
        bar[0].enabled = true;
        Color lit = locked ? LockedBarColor : BarColor;
        for (int i = 0; i < segments; i++)
        {
            SpriteRenderer segment = bar[i + 1];
            segment.transform.localPosition = centre + new Vector2(
                (-width * 0.5f + i * (segmentPixels + 1) + segmentPixels * 0.5f) * PIXEL, 0f);
            segment.transform.localScale = new Vector3(segmentPixels, 1f, 1f);
            // The leftmost left segments are lit and the rest show as spent.
            segment.color = i < left ? lit : BarSpent;
            segment.enabled = true;
        }
    }

    /// <summary>
    /// Builds a name plate for another object's spot transform, styled like a node plate but lower,
    /// at SPOT_PLATE_TOP.
    /// </summary>
    internal static TextMeshPro MakeSpotName(Transform spot)
    {
        TextMeshPro text = MakeTextOn(spot, "label", PLATE_FONT_SIZE, Snap(new Vector2(0f, SPOT_PLATE_TOP)), LABEL_ORDER, PlateMaterial());
        text.fontSize = PLATE_FONT_SIZE;
        return text;
    }

    /// <summary>
    /// Three renderers: backing, lit run and spent run, all starting disabled.
    /// </summary>
    internal static SpriteRenderer[] MakeSpotBar(Transform spot)
    {
        SpriteRenderer[] spotBar = new SpriteRenderer[3];
        spotBar[0] = MakePixelOn(spot, "bar", Vector2.zero, 1f, "AlwaysAbovePlayer", LABEL_ORDER);
        for (int i = 1; i < spotBar.Length; i++)
            spotBar[i] = MakePixelOn(spot, "bar", Vector2.zero, 1f, "AlwaysAbovePlayer", LABEL_ORDER + 1);
        return spotBar;
    }

    /// <summary>
    /// For example, a share of 0.5 gives 11 pixels. Any positive share gets at least one pixel, and
    /// zero or less gives none.
    /// </summary>
    internal static int SpotBarPixels(float share)
    {
        if (share <= 0f) return 0;
        return Mathf.Clamp(Mathf.RoundToInt(share * BAR_PIXELS), 1, BAR_PIXELS);
    }

    /// <summary>
    /// Draws the full-width bar as one lit run and one spent run. For example, with lit 11, the lit
    /// run centres at -5.5 pixels and the spent run at 5.5, meeting in the middle.
    /// </summary>
    internal static void PlaceSpotBar(SpriteRenderer[] bar, float textHeight, int lit)
    {
        Vector2 centre = Snap(new Vector2(0f, SPOT_PLATE_TOP - textHeight - PLATE_BAR_GAP)) + new Vector2(0f, -0.03f);
        bar[0].transform.localPosition = centre;
        bar[0].transform.localScale = new Vector3(BAR_PIXELS + 2, 3f, 1f);
        bar[0].color = BarBack;
        bar[0].enabled = true;
        int spent = BAR_PIXELS - lit;
        bar[1].transform.localPosition = centre + new Vector2((lit - BAR_PIXELS) * 0.5f * PIXEL, 0f);
        bar[1].transform.localScale = new Vector3(lit, 1f, 1f);
        bar[1].color = BarColor;
        bar[1].enabled = lit > 0;
        bar[2].transform.localPosition = centre + new Vector2(lit * 0.5f * PIXEL, 0f);
        bar[2].transform.localScale = new Vector3(spent, 1f, 1f);
        bar[2].color = BarSpent;
        bar[2].enabled = spent > 0;
    }

    /// <summary>
    /// The ring shows only for the targeted node while the local hero's gather id matches it, and
    /// the hero is turned to face the node once per attempt.
    /// </summary>
    private void UpdateRing(bool alive, PlayerGeneral general)
    {
        float progress = alive && Mine == this && general != null && general.GatherNodeId == node.netId
            ? general.ReadGatherProgress()
            : -1f;
        RenderProgress(progress, 0.7f, RING_RADIUS, RING_DOTS);
        double gatherEnd = general != null ? general.GatherEnd : 0d;
        // Skips facing when hidden, already done for this end time, or without an animator.
        if (progress < 0f || gatherEnd == facedFor || general.PlayerAnimatorC == null) return;
        facedFor = gatherEnd;
        general.PlayerAnimatorC.FacePosition(foot);
    }

    /// <summary>
    /// Lazily builds the dot ring and then repaints only the dots whose state changed since the
    /// last call.
    /// </summary>
    private void RenderProgress(float progress, float height, float radius = RING_RADIUS, int dots = RING_DOTS)
    {
        if (ring != null && ring.Length != dots)
        {
            foreach (SpriteRenderer dot in ring)
            {
                dot.enabled = false;
                Destroy(dot.gameObject);
            }
            foreach (SpriteRenderer dot in ringBack)
            {
                dot.enabled = false;
                Destroy(dot.gameObject);
            }
            ring = null;
            ringState = RING_UNKNOWN;
        }
        if (ring == null)
        {
            // Nothing is created until some progress needs showing.
            if (progress < 0f) return;
            ring = new SpriteRenderer[dots];
            ringBack = new SpriteRenderer[dots];
            for (int i = 0; i < dots; i++)
            {
                // Dots start at the top and run clockwise.
                float angle = Mathf.PI / 2f - i * Mathf.PI * 2f / dots;
                Vector2 at = Snap(new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius + new Vector2(0f, height));
                ringBack[i] = MakePixel("ring", at, 4f, "AlwaysAbovePlayer", LABEL_ORDER - 2);
                ringBack[i].color = RingBack;
                ring[i] = MakePixel("ring", at, 2f, "AlwaysAbovePlayer", LABEL_ORDER - 1);
            }
            ringState = RING_UNKNOWN;
        }
        // Rounds up, so any progress lights a dot. For example, 0.3 of 12 lights 4.
        int lit = progress < 0f ? 0 : Mathf.CeilToInt(progress * dots);
        int state = progress >= 0f ? lit : -1;
        // The ring is repainted only when the lit count, or its visibility, changes.
        if (state == ringState) return;
        bool unknown = ringState == RING_UNKNOWN;
        bool shown = state >= 0;
        bool wasShown = ringState >= 0;
        int wasLit = Mathf.Max(0, ringState);
        for (int i = 0; i < dots; i++)
        {
            if (unknown || shown != wasShown) ring[i].enabled = ringBack[i].enabled = shown;
            bool on = i < lit;
            if (unknown || on != i < wasLit) ring[i].color = on ? RingOn : RingOff;
        }
        ringState = state;
    }

    /// <summary>
    /// Poses the local hero while they gather the targeted node: the tool swings, Tap plays at each
    /// strike, and the sprites lean, with a herb step-in.
    /// </summary>
    private void UpdateMotion(PlayerGeneral general, bool alive)
    {
        if (!alive)
        {
            RestHero();
            RestTool(this);
            return;
        }
        // Only the targeted node drives the hero, and not while the hero has moved from the gather
        // spot.
        PlayerAnimatorC animator = Mine == this && general != null && !general.GatherMoved ? general.PlayerAnimatorC : null;
        float progress = animator != null ? general.ReadGatherProgress() : -1f;
        float phase = animator != null ? MotionPhase(general.GatherStart, general.GatherEnd, NetworkTime.time) : -1f;
        // Before the attempt ends, an unreadable progress hides the swing.
        if (animator != null && progress < 0f && NetworkTime.time < general.GatherEnd) phase = -1f;
        // Each strike crossing plays Tap, except in the last 0.05 s before the attempt ends.
        if (phase >= STRIKE_AT && lastPhase >= 0f && lastPhase < STRIKE_AT && NetworkTime.time < general.GatherEnd - 0.05)
            Tap();
        lastPhase = phase;
        // An open window, death or no swing restores the hero's sprites and the tool.
        if (animator == null || animator.body_renderer == null
            || !Working(phase, progress, Dead(general), MessageOrder.WindowOpen(general.ObjectHelper, null)))
        {
            RestHero();
            RestTool(this);
            return;
        }
        bool herb = kind.Skill != ProfessionSkill.Mining;
        // Phases outside 0 to 1 pose the tool at phase 0.
        ShowTool(animator, herb, phase >= 0f && phase <= 1f ? phase : 0f);
        if (mover != this)
        {
            Hold(animator);
            stepIn = Vector2.zero;
        }
        Vector2 toward = Toward(animator.walking_dir);
        // Herbs step the hero so the sickle head at its strike pose meets the node's contact
        // point. Both are in hero pixels from the hero's position, and the step eases at
        // STEP_IN_SPEED.
        if (herb)
        {
            var strike = Orient(ToolPose(STRIKE_AT, true), animator.walking_dir);
            Vector2 contact = (ContactPoint(animator.walking_dir) - (Vector2)general.transform.position) / heroPixel;
            stepIn = Vector2.MoveTowards(stepIn,
                HeroStep(true, contact, strike.hand + ToolHead(strike.frame, strike.flip, true), toward),
                STEP_IN_SPEED * Time.deltaTime);
        }
        else
        {
            stepIn = Vector2.zero;
        }
        // The offset adds the shrunk lean to the rounded step-in, in hero pixels, scaled to world
        // units.
        Vector2 offset = ((phase >= 0f && phase <= 1f ? ShrinkLean(MotionOffset(phase, toward, herb), phase, SLIDE_SHARE) : Vector2.zero)
            + (herb ? new Vector2(Mathf.Round(stepIn.x), Mathf.Round(stepIn.y)) : Vector2.zero)) * heroPixel;
        for (int i = 0; i < moved.Length; i++)
        {
            if (moved[i] == null) continue;
            moved[i].localPosition = rest[i] + (moved[i].parent != null
                ? moved[i].parent.InverseTransformVector(offset)
                : (Vector3)offset);
        }
    }

    internal static bool Beside(Vector2 hero, Vector2 node)
    {
        return Vector2.Distance(hero, node) <= BESIDE_RANGE;
    }

    /// <summary>
    /// Non-mining nodes allow starting within 1.2; mining requires being beside the node, within
    /// 0.55.
    /// </summary>
    internal static bool InStartRange(Vector2 hero, Vector2 node, ProfessionSkill skill)
    {
        if (skill != ProfessionSkill.Mining) return Vector2.Distance(hero, node) <= 1.2f;
        return Beside(hero, node);
    }

    /// <summary>
    /// Mining never steps in.
    /// </summary>
    internal static Vector2 HeroStep(bool herb, Vector2 contact, Vector2 head, Vector2 toward)
    {
        if (!herb) return Vector2.zero;
        return StepIn(contact, head, toward);
    }

    /// <summary>
    /// A living hero with no window open works while the phase is in 0 to 1 or progress is
    /// readable.
    /// </summary>
    internal static bool Working(float phase, float progress, bool dead, bool windowOpen)
    {
        return !dead && !windowOpen && (phase >= 0f && phase <= 1f || progress >= 0f);
    }

    /// <summary>
    /// The PlayerDeath lookup is cached per general and fetched again only when the general changes
    /// or no component was found.
    /// </summary>
    private bool Dead(PlayerGeneral general)
    {
        if ((object)general != deathOwner || deathOf == null)
        {
            deathOwner = general;
            general.TryGetComponent(out deathOf);
        }
        return deathOf != null && deathOf.isPlayerDead;
    }

    internal static float ToolPose(float phase, bool herb)
    {
        return SamplePose(herb ? HerbKeys : MineKeys, phase);
    }

    internal static float CraftHammerPose(float phase)
    {
        return SamplePose(CraftHammerKeys, phase);
    }

    /// <summary>
    /// Interpolates between the keys that bracket the phase, holding the last segment past 1.
    /// </summary>
    private static float SamplePose((float t, float angle)[] keys, float phase)
    {
        int i = 1;
        while (i < keys.Length - 1 && phase > keys[i].t) i++;
        var from = keys[i - 1];
        var to = keys[i];
        return Mathf.Lerp(from.angle, to.angle, Mathf.Clamp01((phase - from.t) / Mathf.Max(0.0001f, to.t - from.t)));
    }

    /// <summary>
    /// Maps a swing angle to a frame, mirror, hand offset and draw-in-front flag. For example,
    /// facing up, angle -30 becomes 80 + (-10) × 0.5 = 75, which is frame 5.
    /// </summary>
    internal static (int frame, bool flip, Vector2 hand, bool front) Orient(float angle, PlayerAnimatorC.walking_direction facing)
    {
        switch (facing)
        {
            case PlayerAnimatorC.walking_direction.left:
                return (Frame(angle), true, new Vector2(-5f, 6f), angle < OVER_SHOULDER);
            case PlayerAnimatorC.walking_direction.down:
                // Facing down stretches the angle by 1.1 and turns it back 40 degrees.
                return (Frame(angle * 1.1f - 40f), false, new Vector2(-5f, 6f), angle * 1.1f - 40f < OVER_SHOULDER);
            case PlayerAnimatorC.walking_direction.up:
                return (Frame(80f + (angle + 20f) * 0.5f), false, new Vector2(5f, 7f), true);
            default:
                return (Frame(angle), false, new Vector2(-2f, 6f), angle < OVER_SHOULDER);
        }
    }

    /// <summary>
    /// Aims the pickaxe from the hand at the node, 12 hero pixels above its foot. The shrunk swing
    /// is added relative to the strike angle, so at the strike the tool points straight at the
    /// node. Facing up halves the swing.
    /// </summary>
    internal static (int frame, bool flip, Vector2 hand, bool front) OrientMining(float phase, Vector2 hero, Vector2 node, PlayerAnimatorC.walking_direction facing)
    {
        bool flip = facing == PlayerAnimatorC.walking_direction.left;
        Vector2 hand;
        switch (facing)
        {
            case PlayerAnimatorC.walking_direction.left: hand = new Vector2(-5f, 6f); break;
            case PlayerAnimatorC.walking_direction.down: hand = new Vector2(-5f, 6f); break;
            case PlayerAnimatorC.walking_direction.up: hand = new Vector2(5f, 7f); break;
            default: hand = new Vector2(-2f, 6f); break;
        }
        Vector2 reach = (node - hero) / PIXEL + new Vector2(0f, 12f) - hand;
        if (flip) reach.x = -reach.x;
        float aim = reach.sqrMagnitude > 0.0001f ? Mathf.Atan2(reach.y, reach.x) * Mathf.Rad2Deg : MineKeys[5].angle;
        float swing = ShrinkAngle(ToolPose(phase, false), false, TOOL_SHARE) - MineKeys[5].angle;
        float angle = aim + (facing == PlayerAnimatorC.walking_direction.up ? swing * 0.5f : swing);
        bool front = facing == PlayerAnimatorC.walking_direction.up || angle < OVER_SHOULDER;
        return (Frame(angle), flip, hand, front);
    }

    /// <summary>
    /// For example, 100 degrees rounds to frame 7, and -30 degrees wraps to frame 22.
    /// </summary>
    private static int Frame(float angle)
    {
        return (Mathf.RoundToInt(angle / 15f) % TOOL_STEPS + TOOL_STEPS) % TOOL_STEPS;
    }

    /// <summary>
    /// Herbs use the fixed orientation with a shrunk angle; mining aims at this node's foot.
    /// </summary>
    private void ShowTool(PlayerAnimatorC animator, bool herb, float phase)
    {
        Sprite[] frames = ToolFrames(herb);
        if (frames == null) return;
        var pose = herb
            ? Orient(ShrinkAngle(ToolPose(phase, true), true, SLIDE_SHARE), animator.walking_dir)
            : OrientMining(phase, animator.transform.position, foot, animator.walking_dir);
        SpriteRenderer body = animator.body_renderer;
        float pixelsPerUnit = body.sprite != null ? body.sprite.pixelsPerUnit : 100f;
        weaponSlots[0] = animator.armar_renderer;
        weaponSlots[1] = animator.armal_renderer;
        PlaceTool(this, body, weaponSlots, frames[pose.frame], pose.hand / pixelsPerUnit, pose.flip, pose.front);
    }

    /// <summary>
    /// Hands the shared tool over from any previous owner, rebuilds it under the current body when
    /// the parent changed, and hides visible weapons once per ownership.
    /// </summary>
    internal static void PlaceTool(GatheringFeel owner, SpriteRenderer body, SpriteRenderer[] weapons, Sprite sprite, Vector2 hand, bool flip, bool front)
    {
        if (toolOwner != owner) RestTool(toolOwner);
        toolOwner = owner;
        if (tool == null || tool.transform.parent != body.transform)
        {
            // Destroyed at once, so no second tool renderer remains under the old body this frame.
            if (tool != null) DestroyImmediate(tool.gameObject);
            tool = new GameObject("GatheringTool").AddComponent<SpriteRenderer>();
            tool.transform.SetParent(body.transform, false);
        }
        if (hiddenWeapons == null)
        {
            hiddenWeapons = weapons.Where(w => w != null && !w.forceRenderingOff).ToArray();
            foreach (SpriteRenderer weapon in hiddenWeapons) weapon.forceRenderingOff = true;
        }
        tool.sprite = sprite;
        tool.flipX = flip;
        tool.sortingLayerID = body.sortingLayerID;
        tool.sortingOrder = body.sortingOrder + (front ? 2 : -2);
        tool.transform.localPosition = hand;
        tool.transform.localRotation = Quaternion.identity;
        tool.transform.localScale = Vector3.one;
        tool.enabled = true;
    }

    /// <summary>
    /// Scales the angle's distance from the strike angle. For example, a herb angle of 75 with a
    /// share of 0.2 becomes -35 + 0.2 × 110 = -13.
    /// </summary>
    internal static float ShrinkAngle(float angle, bool herb, float share)
    {
        float strike = herb ? HerbKeys[3].angle : MineKeys[5].angle;
        return strike + Mathf.Clamp01(share) * (angle - strike);
    }

    /// <summary>
    /// Scales and rounds the lean; for example, (3, -1) at 0.2 becomes (1, 0). From the strike to
    /// shortly after it, a lean that rounds to zero keeps at least one pixel, so (2, -1) becomes
    /// (1, -1).
    /// </summary>
    internal static Vector2 ShrinkLean(Vector2 lean, float t, float share)
    {
        Vector2 shrunk = new Vector2(Mathf.Round(lean.x * Mathf.Clamp01(share)), Mathf.Round(lean.y * Mathf.Clamp01(share)));
        if (t >= STRIKE_AT && t < 0.7866667f && shrunk == Vector2.zero && lean != Vector2.zero)
            shrunk = new Vector2(Mathf.Clamp(lean.x, -1f, 1f), Mathf.Clamp(lean.y, -1f, 1f));
        return shrunk;
    }

    /// <summary>
    /// Facing down is also the default for any other direction.
    /// </summary>
    private static Vector2 Toward(PlayerAnimatorC.walking_direction facing)
    {
        switch (facing)
        {
            case PlayerAnimatorC.walking_direction.left: return Vector2.left;
            case PlayerAnimatorC.walking_direction.right: return Vector2.right;
            case PlayerAnimatorC.walking_direction.up: return Vector2.up;
            default: return Vector2.down;
        }
    }

    /// <summary>
    /// The point on the node where the tool head lands, offset from the foot by facing. For
    /// example, a mining hero facing right strikes at the foot plus (-0.16, 0.08).
    /// </summary>
    private Vector2 ContactPoint(PlayerAnimatorC.walking_direction facing)
    {
        bool mining = kind.Skill == ProfessionSkill.Mining;
        float side = mining ? 0.16f : 0.14f;
        float sideHeight = mining ? 0.08f : 0.05f;
        float frontHeight = mining ? 0.3f : 0.2f;
        Vector2 offset;
        switch (facing)
        {
            case PlayerAnimatorC.walking_direction.right: offset = new Vector2(-side, sideHeight); break;
            case PlayerAnimatorC.walking_direction.left: offset = new Vector2(side, sideHeight); break;
            case PlayerAnimatorC.walking_direction.up: offset = new Vector2(0f, 0.02f); break;
            default: offset = new Vector2(0f, frontHeight); break;
        }
        return foot + offset;
    }

    /// <summary>
    /// Uses the tool's contact point when this feel holds the tool on the local hero; otherwise a
    /// fixed height above the foot.
    /// </summary>
    private Vector2 ChipPoint()
    {
        PlayerGeneral general = LocalGeneral();
        PlayerAnimatorC animator = Mine == this && general != null ? general.PlayerAnimatorC : null;
        if (toolOwner != this || animator == null)
            return foot + new Vector2(0f, kind.Skill == ProfessionSkill.Mining ? 0.18f : 0.12f);
        return ContactPoint(animator.walking_dir);
    }

    /// <summary>
    /// Tool head in hero pixels from the hand, rotated by the frame angle. For example, mining at
    /// frame 6, which is 90 degrees, gives (0, 16). Flip mirrors x.
    /// </summary>
    internal static Vector2 ToolHead(int frame, bool flip, bool herb)
    {
        Vector2 head = herb ? new Vector2(12.6f, -4.3f) : new Vector2(16f, 0f);
        float radians = frame * 15f * Mathf.Deg2Rad;
        Vector2 turned = new Vector2(
            head.x * Mathf.Cos(radians) - head.y * Mathf.Sin(radians),
            head.x * Mathf.Sin(radians) + head.y * Mathf.Cos(radians));
        if (!flip) return turned;
        return new Vector2(-turned.x, turned.y);
    }

    /// <summary>
    /// The gap from the head to the contact point is split into along-facing and sideways parts,
    /// each clamped. For example, facing right with a gap of (20, -3), the step is (16, -3).
    /// </summary>
    internal static Vector2 StepIn(Vector2 contact, Vector2 head, Vector2 toward)
    {
        Vector2 side = new Vector2(-toward.y, toward.x);
        Vector2 gap = contact - head;
        return toward * Mathf.Clamp(Vector2.Dot(gap, toward), -MAX_STEP_IN, MAX_STEP_IN)
            + side * Mathf.Clamp(Vector2.Dot(gap, side), -MAX_STEP_SIDE, MAX_STEP_SIDE);
    }

    /// <summary>
    /// Only the current owner may release the tool, which is then hidden and its weapons restored.
    /// </summary>
    internal static void RestTool(GatheringFeel owner)
    {
        if (owner != toolOwner) return;
        toolOwner = null;
        if (tool != null) tool.enabled = false;
        if (hiddenWeapons != null)
        {
            foreach (SpriteRenderer weapon in hiddenWeapons)
                if (weapon != null) weapon.forceRenderingOff = false;
        }
        hiddenWeapons = null;
    }

    internal static bool ToolShown => tool != null && tool.enabled;

    /// <summary>
    /// Before the end, the phase is lined up so STRIKE_AT falls exactly at the end. For example,
    /// with a span of 0 to 2.1 and a 0.7 period, now 1.75 gives 0.167. After the end, the
    /// follow-through runs on until phase 1, then -1.
    /// </summary>
    internal static float MotionPhase(double start, double end, double now)
    {
        if (end <= start || now < start - 0.01) return -1f;
        double period = SwingPeriod(end - start);
        if (now <= end)
        {
            double cycle = (now - end) / period + STRIKE_AT;
            return (float)(cycle - System.Math.Floor(cycle));
        }
        float after = STRIKE_AT + (float)((now - end) / period);
        if (after > 1f) return -1f;
        return after;
    }

    /// <summary>
    /// Rounds the attempt to whole swings. For example, 2.0 s gives 3 swings of 0.667 s, and 0.3 s
    /// gives one swing of 0.3 s.
    /// </summary>
    internal static double SwingPeriod(double attemptSeconds)
    {
        return attemptSeconds / System.Math.Max(1d, System.Math.Round(attemptSeconds / SWING_SECONDS));
    }

    /// <summary>
    /// Lean in hero pixels. Mining winds back and up until 0.5, lunges forward and down by the
    /// strike, then returns; herbs crouch forward by the strike, then rise. For example, mining to
    /// the right at t = 0.5 gives (-2, 1).
    /// </summary>
    internal static Vector2 MotionOffset(float t, Vector2 toward, bool herb)
    {
        Vector2 windUp = -2f * toward + Vector2.up;
        Vector2 blow = 3f * toward + Vector2.down;
        Vector2 crouch = 2f * toward + 3f * Vector2.down;
        Vector2 offset;
        if (herb)
        {
            offset = t < STRIKE_AT
                ? crouch * Mathf.SmoothStep(0f, 1f, t / STRIKE_AT)
                : Vector2.Lerp(crouch, Vector2.zero, (t - STRIKE_AT) / (1f - STRIKE_AT));
        }
        else if (t < 0.5f)
        {
            offset = windUp * (t / 0.5f);
        }
        else if (t < STRIKE_AT)
        {
            offset = Vector2.Lerp(windUp, blow, (t - 0.5f) / (STRIKE_AT - 0.5f));
        }
        else
        {
            offset = Vector2.Lerp(blow, Vector2.zero, (t - STRIKE_AT) / (1f - STRIKE_AT));
        }
        return new Vector2(Mathf.Round(offset.x), Mathf.Round(offset.y));
    }

    /// <summary>
    /// Restores any previous mover first, then records the hero's distinct sprite transforms and
    /// their rest positions.
    /// </summary>
    private void Hold(PlayerAnimatorC animator)
    {
        if (mover != null) mover.RestHero();
        mover = this;
        moved = new[] { animator.body_renderer, animator.armar_renderer, animator.armal_renderer }
            .Where(r => r != null)
            .Select(r => r.transform)
            .Distinct()
            .ToArray();
        rest = moved.Select(m => m.localPosition).ToArray();
        SpriteRenderer body = animator.body_renderer;
        // World size of one sprite pixel; for example, scale 1 at 50 pixels per unit gives 0.02.
        heroPixel = body.sprite != null ? Mathf.Abs(body.transform.lossyScale.y) / body.sprite.pixelsPerUnit : PIXEL;
    }

    /// <summary>
    /// Only the current mover restores the sprites, then the shared state is cleared.
    /// </summary>
    private void RestHero()
    {
        if (mover != this) return;
        for (int i = 0; i < moved.Length; i++)
            if (moved[i] != null) moved[i].localPosition = rest[i];
        mover = null;
        moved = null;
        rest = null;
    }

    private void OnDestroy()
    {
        RestHero();
        RestTool(this);
        if (isCraft) OnDestroyCraft();
    }

    // ---- particles --------------------------------------------------------------------

    private void Chips()
    {
        // Mining throws 18 chips, the first six ore-coloured and the rest earth, landing just
        // below the foot, plus 6 dust bits. Other nodes throw 14 leaves. A spark flash follows
        // either way.
        bool mining = kind.Skill == ProfessionSkill.Mining;
        Vector2 at = ChipPoint();
        if (mining)
        {
            for (int i = 0; i < 18; i++)
            {
                Color c = i < 6 ? oreColor : Earth[i % Earth.Length];
                Emit(at + new Vector2(Random.Range(-0.1f, 0.1f), Random.Range(-0.05f, 0.08f)),
                    new Vector2(Random.Range(-1.1f, 1.1f), Random.Range(0.7f, 1.5f)),
                    Random.Range(0.7f, 1f), -4.2f, foot.y - Random.Range(0f, 0.06f), c, false);
            }
            for (int i = 0; i < 6; i++)
            {
                Emit(at + new Vector2(Random.Range(-0.06f, 0.06f), Random.Range(-0.02f, 0.04f)),
                    new Vector2(Random.Range(-0.5f, 0.5f), Random.Range(0.2f, 0.5f)),
                    Random.Range(0.4f, 0.6f), -1f, float.MinValue, i % 2 == 0 ? Dust : DarkDust, false);
            }
        }
        else
        {
            for (int i = 0; i < 14; i++)
            {
                Emit(at + new Vector2(Random.Range(-0.08f, 0.08f), Random.Range(-0.04f, 0.06f)),
                    new Vector2(Random.Range(-0.8f, 0.8f), Random.Range(0.6f, 1.2f)),
                    Random.Range(0.7f, 0.95f), -4.2f, foot.y - Random.Range(0f, 0.06f), i % 2 == 0 ? Leaf : DarkLeaf, false);
            }
        }
        Spark(at);
    }

    /// <summary>
    /// A nine-pixel plus of the ore colour lightened 45% toward white, with brief outer arms.
    /// </summary>
    private void Spark(Vector2 at)
    {
        Color c = Color.Lerp(oreColor, Color.white, 0.45f);
        Emit(at, Vector2.zero, 0.12f, 0f, float.MinValue, c, false);
        Emit(at + new Vector2(PIXEL, 0f), Vector2.zero, 0.12f, 0f, float.MinValue, c, false);
        Emit(at - new Vector2(PIXEL, 0f), Vector2.zero, 0.12f, 0f, float.MinValue, c, false);
        Emit(at + new Vector2(0f, PIXEL), Vector2.zero, 0.12f, 0f, float.MinValue, c, false);
        Emit(at - new Vector2(0f, PIXEL), Vector2.zero, 0.12f, 0f, float.MinValue, c, false);
        Emit(at + new Vector2(0.04f, 0f), Vector2.zero, 0.08f, 0f, float.MinValue, c, false);
        Emit(at - new Vector2(0.04f, 0f), Vector2.zero, 0.08f, 0f, float.MinValue, c, false);
        Emit(at + new Vector2(0f, 0.04f), Vector2.zero, 0.08f, 0f, float.MinValue, c, false);
        Emit(at - new Vector2(0f, 0.04f), Vector2.zero, 0.08f, 0f, float.MinValue, c, false);
    }

    /// <summary>
    /// A smaller per-swing burst than Chips, settling on the foot line, with the hit sound.
    /// </summary>
    private void Tap()
    {
        PlayGatherHitSound();
        bool mining = kind.Skill == ProfessionSkill.Mining;
        Vector2 at = ChipPoint();
        if (mining)
        {
            for (int i = 0; i < 5; i++)
            {
                Emit(at + new Vector2(Random.Range(-0.05f, 0.05f), Random.Range(-0.02f, 0.04f)),
                    new Vector2(Random.Range(-0.6f, 0.6f), Random.Range(0.4f, 0.9f)),
                    Random.Range(0.4f, 0.6f), -4f, foot.y, i == 0 ? oreColor : Earth[i % Earth.Length], false);
            }
            for (int i = 0; i < 4; i++)
            {
                Emit(at, new Vector2(Random.Range(-0.4f, 0.4f), Random.Range(0.3f, 0.6f)),
                    0.35f, -3f, foot.y, i == 0 ? DarkDust : Dust, false);
            }
            Spark(at);
            return;
        }
        for (int i = 0; i < 3; i++)
        {
            Emit(at, new Vector2(Random.Range(-0.4f, 0.4f), Random.Range(0.3f, 0.6f)),
                0.35f, -3f, foot.y, i == 0 ? DarkDust : Dust, false);
        }
    }

    /// <summary>
    /// Soft dust at the foot for an action that took no yield.
    /// </summary>
    private void Puff()
    {
        for (int i = 0; i < 18; i++)
        {
            Emit(foot + new Vector2(Random.Range(-0.14f, 0.14f), Random.Range(0f, 0.08f)),
                new Vector2(Random.Range(-0.22f, 0.22f), Random.Range(0.1f, 0.26f)),
                Random.Range(0.7f, 1f), 0f, float.MinValue, i % 2 == 0 ? Dust : DarkDust, false);
        }
    }

    /// <summary>
    /// Fourteen bits spread evenly around a flattened ring at the foot, every third ore-coloured.
    /// </summary>
    private void VanishDust()
    {
        for (int i = 0; i < 14; i++)
        {
            float angle = i * Mathf.PI * 2f / 14f;
            Emit(foot + new Vector2(Mathf.Cos(angle) * 0.1f, 0.04f + Mathf.Sin(angle) * 0.04f),
                new Vector2(Mathf.Cos(angle) * Random.Range(0.25f, 0.45f), Random.Range(0.05f, 0.25f)),
                Random.Range(0.6f, 0.9f), 0f, float.MinValue,
                i % 3 == 0 ? oreColor : i % 2 == 0 ? Dust : DarkDust, false);
        }
    }

    /// <summary>
    /// Takes the next slot of the ring buffer, creating its renderer on first use, and sets it to
    /// this particle's values.
    /// </summary>
    private void Emit(Vector2 pos, Vector2 vel, float life, float gravity, float floor, Color c, bool above = false)
    {
        ref Particle slot = ref particles[particleNext];
        particleNext = (particleNext + 1) % MAX_PARTICLES;
        if (slot.R == null)
            slot.R = MakePixel("bit", Vector2.zero, 1f, VisualLayer(), VisualOrder() + 2);
        slot.R.sortingLayerName = above ? "AlwaysAbovePlayer" : VisualLayer(); // someone else's chips are always on top
        // Above-player bits sort just under the ring, at LABEL_ORDER - 3.
        slot.R.sortingOrder = above ? LABEL_ORDER - 3 : VisualOrder() + 2;
        slot.Pos = pos; slot.Vel = vel; slot.Life = life; slot.Gravity = gravity;
        slot.Floor = floor; slot.C = c; slot.Start = Time.time;
        slot.R.enabled = true;
        slot.R.transform.position = Snap(pos);
        slot.R.color = c;
    }

    /// <summary>
    /// Gravity and velocity are integrated per frame, bits pin at their floor, and alpha fades over
    /// the last 40%. For example, at age 0.8 of a 1 s life, alpha is 0.5.
    /// </summary>
    private bool UpdateParticles(float now)
    {
        bool any = false;
        float dt = Time.deltaTime;
        for (int i = 0; i < MAX_PARTICLES; i++)
        {
            ref Particle p = ref particles[i];
            if (p.R == null || !p.R.enabled) continue;
            float age = now - p.Start;
            if (age >= p.Life) { p.R.enabled = false; continue; }
            any = true;
            p.Vel.y += p.Gravity * dt;
            p.Pos += p.Vel * dt;
            if (p.Pos.y < p.Floor) { p.Pos.y = p.Floor; p.Vel = Vector2.zero; p.Gravity = 0f; }
            p.R.transform.position = Snap(p.Pos);
            Color c = p.C; c.a *= Mathf.Clamp01((p.Life - age) / (p.Life * 0.4f));
            p.R.color = c;
        }
        return any;
    }

    /// <summary>
    /// For example, at t = 0.5 the picture sits halfway between the 60% ore tint and its resting
    /// colour.
    /// </summary>
    private bool UpdateFlash(float now)
    {
        if (visual == null || visual.Picture == null) return false;
        float t = (now - flashStart) / FLASH_SECONDS;
        Color resting = visual.RestingColor;
        if (t >= 1f)
        {
            if (visual.Picture.color != resting) visual.Picture.color = resting;
            return false;
        }
        visual.Picture.color = Color.Lerp(Color.Lerp(resting, oreColor, 0.6f), resting, t);
        return true;
    }

    // ---- floating text --------------------------------------------------------------

    // The floating text: four pooled labels, each with an optional icon in front.

    private void ShowFloat(string text, Color color, Sprite icon, bool big)
    {
        ShowFloat(text, color, icon, big, false);
    }

    /// <summary>
    /// Opens a new line at its base position after pushing still-visible lines of the same kind up
    /// one lane each.
    /// </summary>
    private void ShowFloat(string text, Color color, Sprite icon, bool big, bool large)
    {
        float now = Time.time;
        // whatever is still up climbs a lane rather than being overwritten
        int lane = 0;
        // The lane counts those lines, so KeepInFreePlay can keep their spacing.
        for (int i = 0; i < floats.Length; i++)
        {
            if (floats[i].Text == null || !floats[i].Text.transform.parent.gameObject.activeSelf
                || floats[i].Big != big) continue;
            floats[i].Origin.y += FLOAT_LANE;
            lane++;
        }
        ref Float f = ref floats[floatNext];
        floatNext = (floatNext + 1) % floats.Length;
        if (f.Text == null) f.Text = MakeText("float", FLOAT_FONT_SIZE, Vector2.zero, LABEL_ORDER + 2);
        // A level-up reads at 1.5 measures where a gathering line reads at one
        f.Text.fontSize = (big || large ? 1.5f : FLOAT_FONT_SIZE) * WORLD_TEXT_SCALE;
        f.Text.text = text;
        f.C = color; f.Big = big; f.Start = now;
        f.Lane = lane;
        // Big level-up lines need a local hero, because they are placed over that hero's head.
        f.Origin = big
            // level-ups are about the hero, not the rock: over the player's own head
            ? (Vector2)LocalGeneral().transform.position + new Vector2(0f, LEVEL_FLOAT_HEIGHT)
            // a gathering line stays just over its own node; a crafting line rises over the hero
            : foot + new Vector2(0f, craftHero != null ? 1.25f : 0.86f);
        Vector2 size = f.Text.GetPreferredValues(text);
        // center the line, icon and text together, on the drop
        float tw = size.x, th = size.y;
        bool hasIcon = icon != null;
        float icon_size = hasIcon ? 0.24f : 0f;
        float gap = hasIcon ? 0.05f : 0f;
        // The icon and text are centred together. For example, a 0.24 icon, a 0.05 gap and 1.0 of
        // text give a start of -0.645, so the text begins at -0.355 and the icon centres at
        // -0.525.
        float start = -(icon_size + gap + tw) * 0.5f;
        f.HalfWidth = (icon_size + gap + tw) * 0.5f;
        f.HalfHeight = Mathf.Max(th, icon_size) * 0.5f;
        f.Text.rectTransform.pivot = new Vector2(0f, 0.5f);
        f.Text.alignment = TextAlignmentOptions.Left;
        f.Text.transform.localPosition = new Vector3(start + icon_size + gap, 0f, 0f);
        // the sprite rides in front of the text: one child renderer, shown only when there is an icon
        if (hasIcon)
        {
            if (f.Icon == null)
            {
                Transform child = new GameObject("icon").AddComponent<SpriteRenderer>().transform;
                child.SetParent(f.Text.transform.parent, false);
                f.Icon = child.GetComponent<SpriteRenderer>();
                f.Icon.sortingLayerName = "AlwaysAbovePlayer";
                f.Icon.sortingOrder = LABEL_ORDER + 3;
            }
            f.Icon.sprite = icon;
            // Scales the icon to a height of 0.24.
            float scale = icon_size / Mathf.Max(0.01f, icon.bounds.size.y);
            f.Icon.transform.localScale = new Vector3(scale, scale, 1f);
            f.Icon.transform.localPosition = new Vector3(start + icon_size * 0.5f, 0f, 0f);
        }
        // A reused slot hides the previous icon when this line has none.
        if (f.Icon != null) f.Icon.enabled = icon != null;
        f.Text.transform.parent.gameObject.SetActive(true);
        Place(ref f, 0f);
    }

    /// <summary>
    /// Moves each live line and retires it after FLOAT_LIFE; returns whether any line is still up.
    /// </summary>
    private bool UpdateFloats(float now)
    {
        bool any = false;
        for (int i = 0; i < floats.Length; i++)
        {
            ref Float f = ref floats[i];
            if (f.Text == null || !f.Text.transform.parent.gameObject.activeSelf) continue;
            float age = now - f.Start;
            if (age >= FLOAT_LIFE)
            {
                f.Text.transform.parent.gameObject.SetActive(false);
                continue;
            }
            any = true;
            Place(ref f, age);
        }
        return any;
    }

    private static void Place(ref Float f, float age)
    {
        // Ease-out rise; for example, halfway through its life a line has risen 0.75 × 0.36 =
        // 0.27.
        float e = age / FLOAT_LIFE;
        float rise = FLOAT_RISE * (1f - (1f - e) * (1f - e));
        // a short punch in scale as the line appears, back to full size by 0.12 s
        float scale = age < 0.12f ? 1f + 0.35f * (1f - age / 0.12f) : 1f;
        Transform t = f.Text.transform.parent;
        // a line half over the screen's edge is worse than one crowding the rock: clamp
        // it into the free play, measured at the scale it is drawn
        Vector3 world = KeepInFreePlay(
            (Vector3)(f.Origin + new Vector2(0f, rise)), f.HalfWidth * scale, f.HalfHeight * scale, f.Lane);
        t.position = Snap((Vector2)world);
        t.localScale = new Vector3(scale, scale, 1f);
        // Alpha stays full until the last 0.4 s; at age 1.4 it is 0.5.
        Color c = f.C; c.a = Mathf.Clamp01((FLOAT_LIFE - age) / FLOAT_FADE);
        f.Text.color = c;
        if (f.Icon != null && f.Icon.enabled) f.Icon.color = new Color(1f, 1f, 1f, c.a);
    }

    // The area a new line may land in: inside the safe area but off the HUD's side columns
    // and top row, measured in screen fractions.
    internal static Rect FreePlayRect(Rect safeArea, Vector2 screen, float hudScale)
    {
        // For example, a 1920×1080 full safe area at HUD scale 1 gives left 0.083, right 0.917,
        // top 0.859 and bottom 0.
        if (screen.x <= 0f || screen.y <= 0f) return new Rect(0f, 0f, 1f, 1f);
        float left = (safeArea.xMin + HUD_SIDE_COLUMN * hudScale) / screen.x;
        float right = (safeArea.xMax - HUD_SIDE_COLUMN * hudScale) / screen.x;
        float top = (safeArea.yMax - (HUD_TOP_ROW + HUD_AIR) * hudScale) / screen.y;
        float bottom = safeArea.yMin / screen.y;
        if (left > right) left = right = (left + right) * 0.5f; // too narrow: best effort in its middle
        if (top < bottom) top = bottom;
        return Rect.MinMaxRect(Mathf.Clamp01(left), Mathf.Clamp01(bottom),
            Mathf.Clamp01(right), Mathf.Clamp01(top));
    }

    // The nearest point inside.
    internal static Vector2 ClampInside(Vector2 at, Rect free)
    {
        return new Vector2(
            Mathf.Clamp(at.x, free.xMin, free.xMax),
            Mathf.Clamp(at.y, free.yMin, free.yMax));
    }

    // Moves `world` so the line it stands for stays in free play, measured through the
    // camera that is drawing it. A line that already fits is returned unchanged; a
    // line too big for the area goes to its middle. A line pushed down keeps its lane
    // spacing below the others.
    internal static Vector3 KeepInFreePlay(Vector3 world, float halfWidth, float halfHeight, int lane)
    {
        // With no camera or screen size, the point is returned unchanged.
        var camera = ClampCamera();
        if (camera == null || Screen.width <= 0 || Screen.height <= 0) return world;
        Vector3 view = camera.WorldToViewportPoint(world);
        if (view.z <= 0f) return world; // behind the camera: not this rule's business
        Vector2 screen = new Vector2(Screen.width, Screen.height);
        // the HUD's published screen area, or the device's safe area before it exists
        Rect safe = Cyrolin.UI.Hud.HudRuntimeController.ScreenArea;
        Rect free = FreePlayRect(safe.width > 0f ? safe : Screen.safeArea, screen,
            Cyrolin.UI.Hud.HudView.FitScale(Screen.width, Screen.height));
        // half a line's box, measured through the camera along its own axes
        float halfW = Mathf.Abs(camera.WorldToViewportPoint(world + camera.transform.right * halfWidth).x - view.x);
        float halfH = Mathf.Abs(camera.WorldToViewportPoint(world + camera.transform.up * halfHeight).y - view.y);
        float left = free.xMin + halfW;
        float right = free.xMax - halfW;
        float bottom = free.yMin + halfH;
        float top = free.yMax - halfH;
        // A box larger than the free area is centred in it.
        if (right < left) left = right = (left + right) * 0.5f;
        if (top < bottom) bottom = top = (bottom + top) * 0.5f;
        Vector2 at = ClampInside(new Vector2(view.x, view.y), Rect.MinMaxRect(left, bottom, right, top));
        if (at.x == view.x && at.y == view.y) return world;
        // A pushed-down line moves a further lane × 2 × halfH × 1.1 down, never below the bottom.
        // For example, lane 2 with halfH 0.02 moves it down another 0.088.
        if (lane > 0 && at.y < view.y) at.y = Mathf.Max(bottom, at.y - lane * 2f * halfH * 1.1f);
        Vector3 moved = camera.ViewportToWorldPoint(new Vector3(at.x, at.y, view.z));
        // Keeps the original depth.
        moved.z = world.z;
        return moved;
    }

    // The camera tracked by the helper, or the main camera when there is no helper.
    private static Camera ClampCamera()
    {
        ObjectHelper helper = ObjectHelper.Current;
        return helper != null ? helper.GetTrackedMainCamera() : Camera.main;
    }

    /// <summary>
    /// A big line over the local hero, a flattened ring of 16 sparks, and 8 rising motes, all drawn
    /// above players.
    /// </summary>
    private void LevelUp(string skillName, int level)
    {
        PlayerGeneral general = LocalGeneral();
        if (general == null) return;
        ShowFloat(string.Format(ProfessionsView.T("gather.levelup", "{0} level {1}!"), skillName, level), LevelColor, null, true);
        Vector2 at = general.transform.position;
        for (int i = 0; i < 16; i++)
        {
            float angle = i * Mathf.PI * 2f / 16f;
            Vector2 dir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle) * 0.5f);
            Emit(at + dir * 0.08f, dir * 0.7f, 0.8f, 0f, float.MinValue, LevelColor, true);
        }
        for (int i = 0; i < 8; i++)
        {
            Emit(at + new Vector2(Random.Range(-0.2f, 0.2f), Random.Range(0.1f, 0.5f)),
                new Vector2(0f, Random.Range(0.3f, 0.6f)), 0.9f, 0f, float.MinValue,
                Color.Lerp(LevelColor, Color.white, 0.4f), true);
        }
    }

    private static PlayerGeneral LocalGeneral()
    {
        ObjectHelper helper = ObjectHelper.Current;
        return helper != null ? helper.PlayerGeneral : null;
    }

    /// <summary>
    /// Without a node picture, as with station feels, particles use the PlayerEnem layer at order
    /// 0.
    /// </summary>
    private string VisualLayer()
    {
        if (visual == null || visual.Picture == null) return "PlayerEnem";
        return visual.Picture.sortingLayerName;
    }

    private int VisualOrder()
    {
        if (visual == null || visual.Picture == null) return 0;
        return visual.Picture.sortingOrder;
    }

    /// <summary>
    /// For example, 0.137 becomes 6.85 pixels, rounded to 7, which is 0.14.
    /// </summary>
    private static Vector2 Snap(Vector2 p)
    {
        return new Vector2(Mathf.Round(p.x / PIXEL) * PIXEL, Mathf.Round(p.y / PIXEL) * PIXEL);
    }

    /// <summary>
    /// A 1x1 white sprite at 50 pixels per unit, so a scale of N draws N screen pixels.
    /// </summary>
    private static Sprite Pixel()
    {
        if (_pixel != null) return _pixel;
        Texture2D texture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
        texture.filterMode = FilterMode.Point;
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.SetPixel(0, 0, Color.white);
        texture.Apply(false, true);
        _pixel = Sprite.Create(texture, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f), 50f, 0u, SpriteMeshType.FullRect);
        return _pixel;
    }

    private SpriteRenderer MakePixel(string name, Vector2 local, float size, string layer, int order)
    {
        return MakePixelOn(transform, name, local, size, layer, order);
    }

    /// <summary>
    /// Renderers start disabled; callers enable them when placed.
    /// </summary>
    private static SpriteRenderer MakePixelOn(Transform parent, string name, Vector2 local, float size, string layer, int order)
    {
        SpriteRenderer r = new GameObject(name).AddComponent<SpriteRenderer>();
        r.transform.SetParent(parent, false);
        r.transform.localPosition = local;
        r.transform.localScale = new Vector3(size, size, 1f);
        r.sprite = Pixel();
        r.sortingLayerName = layer;
        r.sortingOrder = order;
        r.enabled = false;
        return r;
    }

    /// <summary>
    /// One copy of the default font material with a black outline and face dilation, shared by
    /// every plate.
    /// </summary>
    internal static Material PlateMaterial()
    {
        if (_plateMaterial != null) return _plateMaterial;
        _plateMaterial = new Material(TMP_Settings.defaultFontAsset.material) { name = "GatheringPlate" };
        _plateMaterial.SetFloat(ShaderUtilities.ID_OutlineWidth, NAME_OUTLINE);
        _plateMaterial.SetColor(ShaderUtilities.ID_OutlineColor, Color.black);
        _plateMaterial.SetFloat(ShaderUtilities.ID_FaceDilate, 1f);
        return _plateMaterial;
    }

    private TextMeshPro MakeText(string name, float size, Vector2 local, int order, Material shared = null)
    {
        return MakeTextOn(transform, name, size, local, order, shared);
    }

    /// <summary>
    /// A holder object carries position, scale and activation, while the text hangs from a top
    /// pivot in a non-wrapping 4 by 0.4 box.
    /// </summary>
    private static TextMeshPro MakeTextOn(Transform parent, string name, float size, Vector2 local, int order, Material shared = null)
    {
        GameObject holder = new GameObject(name);
        holder.transform.SetParent(parent, false);
        holder.transform.localPosition = local;
        TextMeshPro text = new GameObject("text").AddComponent<TextMeshPro>();
        text.transform.SetParent(holder.transform, false);
        text.font = TMP_Settings.defaultFontAsset;
        text.fontSize = size * WORLD_TEXT_SCALE;
        text.alignment = TextAlignmentOptions.Top;
        text.rectTransform.pivot = new Vector2(0.5f, 1f);
        text.rectTransform.sizeDelta = new Vector2(4f, 0.4f);
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.richText = true;
        // Plates use the shared material; other text gets its own outline.
        if (shared != null)
        {
            text.fontSharedMaterial = shared;
        }
        else
        {
            text.outlineWidth = 0.28f;
            text.outlineColor = new Color32(24, 16, 10, 255);
        }
        MeshRenderer renderer = text.GetComponent<MeshRenderer>();
        renderer.sortingLayerName = "AlwaysAbovePlayer";
        renderer.sortingOrder = order;
        return text;
    }

    /// <summary>
    /// Unknown sheets get a pale blue-grey.
    /// </summary>
    private static Color OreColor(string sheet)
    {
        switch (sheet)
        {
            case "ore_iron": return new Color(0.72f, 0.47f, 0.36f);
            case "ore_copper": return new Color(0.85f, 0.53f, 0.3f);
            case "ore_gold": return new Color(0.93f, 0.76f, 0.3f);
            case "ore_andesite": return new Color(0.66f, 0.66f, 0.6f);
            case "ore_bismuth": return new Color(0.78f, 0.63f, 0.85f);
            case "ore_ancient": return new Color(0.56f, 0.72f, 0.62f);
            case "ore_titanium": return new Color(0.84f, 0.87f, 0.9f);
            case "ore_runite": return new Color(0.9f, 0.5f, 0.25f);
            case "ore_lapis": return new Color(0.3f, 0.42f, 0.8f);
            case "ore_turquoise": return new Color(0.33f, 0.76f, 0.7f);
            case "ore_meteorite": return new Color(0.55f, 0.46f, 0.66f);
            case "ore_dragonite": return new Color(0.85f, 0.28f, 0.2f);
            case "ore_palladium": return new Color(0.9f, 0.9f, 0.82f);
            default: return new Color(0.7f, 0.8f, 0.9f);
        }
    }
}
