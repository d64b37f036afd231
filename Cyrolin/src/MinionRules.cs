/*
 * Holds the fixed rules for minions. It keeps a catalogue of bodies, each with a family, two
 * roles, colours and a tier, plus region and mob tables that decide which bodies can appear. It
 * also does the arithmetic for stats, hits, passives, ability values, levelling and training.
 * Awaken turns a region or seed body and a caller-supplied roll function into a new MinionRecord,
 * and the stat helpers then derive numbers from that record's body, born, trained and level
 * fields. Per-call arguments (wildSeeds, specialStats, tuned, ruleVersion) and the shared static
 * UsePreviousWildRoster choose between alternative tables; the derived arrays lower down are built
 * from the tables above them during type initialisation, so declaration order matters.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// Every member is static. UsePreviousWildRoster is the one settable member; the public readonly
/// arrays and dictionaries can still have their contents changed, which would alter the rules for
/// all callers.
/// </summary>
public static class MinionRules
{
    public const string FLAG = "minions_v1";
    public const int STAT_COUNT = 4;
    /// <summary>
    /// Awaken draws each born stat as rollN(BORN_MAX + 1), so each lies in 0..31 when rollN returns
    /// 0..n-1; BORN_SUM_MAX is four times this.
    /// </summary>
    public const int BORN_MAX = 31;
    public const int KILLS_TO_AWAKEN = 3000;
    public const int SLOTS_START = 1;
    public const int SLOTS_TAILOR_MAX = 2;
    public const int SLOTS_GEM_MAX = 3;
    public const int SLOTS_MAX = 6;
    public const int SLOTS_STEP = 1;
    public const string GEM_SLOT_PRODUCT = "minion_slot";
    public const int GEM_SLOT_COST = 600;
    public const string CARRY_FLAG = "minion_carry_v1";
    /// <summary>
    /// Carry place 1 costs nothing; CarryProduct only names places 2..CARRY_MAX.
    /// </summary>
    public const int CARRY_FREE = 1;
    public const int CARRY_GEM_MAX = 8;
    /// <summary>
    /// CARRY_MAX comes to 9, which keeps every carry product to a single digit after the prefix;
    /// CarryProductPlace reads exactly one character, so a two-digit place would be rejected.
    /// </summary>
    public const int CARRY_MAX = CARRY_FREE + CARRY_GEM_MAX;
    public const int CARRY_GEM_COST = 600;
    public const string CARRY_PRODUCT_PREFIX = "carry_";
    /// <summary>
    /// SeedChance returns these as they are: 0.0005 is one in 2000 and 0.01 is one in 100.
    /// </summary>
    public const float NORMAL_SEED_CHANCE = 0.0005f;
    public const float BOSS_SEED_CHANCE = 0.01f;
    // Rarity rolls: common 60%, rare 30%, epic 10%.
    public static readonly int[] RARITY_WEIGHTS = { 6, 3, 1 };
    /// <summary>
    /// Ability ids are laid out as 1 + role × 3 + rarity, the layout that ABILITY_NAMES, ABILITIES,
    /// WILD_FIGHT_POWER and KindOf all index by.
    /// </summary>
    public const int ABILITIES_PER_ROLE = 3;
    public const int NAME_MAX = 12;
    public const string CAGE_KEY = "minion";
    public const string CAGE_FLAG = "minion_cage";
    /// <summary>
    /// Empty key set handed to ExtractUnknownTopLevelFields in CagedSheet.
    /// </summary>
    private static readonly HashSet<string> NO_KEYS = new HashSet<string>();
    /// <summary>
    /// Index 0 is blank so an ability id indexes this array directly; the groups of three follow
    /// Role order (Fighter, Guardian, Trickster, Mender), and AbilityRole uses this array's length,
    /// 13, as its upper bound.
    /// </summary>
    public static readonly string[] ABILITY_NAMES = {
        "", "Rend", "Pounce", "Cleave",                 // OFFENSE 1-3
        "Brace", "Taunt", "Bulwark",                    // GUARD 4-6
        "Trip", "Blind", "Snare",                       // CONTROL 7-9
        "Soothe", "Patch", "Renew",                     // MEND 10-12
    };
    /// <summary>
    /// One catalogue entry per body id. Types always holds two roles, which sets how many ability
    /// slots Awaken rolls and which two ROLE_PROFILES rows BaseStat averages.
    /// </summary>
    public sealed class Body
    {
        public readonly int Id;
        public readonly Family Family;
        public readonly Role[] Types;
        /// <summary>
        /// Uses the constructor's colours when given; otherwise looks the Id up in BODY_COLOURS,
        /// which throws KeyNotFoundException for a body missing there. Index 0 is the base colour.
        /// </summary>
        public string[] Colours { get { return _colours ?? BODY_COLOURS[Id]; } }
        /// <summary>
        /// 0..3 for bodies in BODY_TIER and -1 for all others; TierStatFactor, SpecialKind and
        /// LEGACY_SPECIAL_KINDS read -1 as untiered.
        /// </summary>
        public int Tier { get { int tier; return BODY_TIER.TryGetValue(Id, out tier) ? tier : -1; } }
        private readonly string[] _colours;
        /// <summary>
        /// With specialStats on, BaseStat ignores the roles of a Special body and returns a flat
        /// 25.
        /// </summary>
        public readonly bool Special;
        /// <summary>
        /// Puts the body in WILD_KINDS and lets SheetCount give it one sheet per colour.
        /// </summary>
        public readonly bool Wild;
        /// <summary>
        /// The two colour names become Colours, so a body built this way has exactly two colours.
        /// </summary>
        public Body(int id, Family family, Role first, Role second,
                    string colour0, string colour1, bool special, bool wild = false)
        {
            Id = id; Family = family; Types = new[] { first, second };
            _colours = new[] { colour0, colour1 };
            Special = special; Wild = wild;
        }
        /// <summary>
        /// Leaves _colours null so Colours falls back to BODY_COLOURS; every body built this way in
        /// BODIES has an entry there.
        /// </summary>
        public Body(int id, Family family, Role first, Role second, bool special, bool wild)
        {
            Id = id; Family = family; Types = new[] { first, second };
            Special = special; Wild = wild;
        }
    }
    /// <summary>
    /// Per-ability tuning, indexed by ability id through ABILITIES. AbilityValue reads Value and
    /// Scales, and FightPower reads Power when the wild fight-power table is off.
    /// </summary>
    public sealed class Ability
    {
        public readonly float Value;
        public readonly bool Scales;
        public readonly int Seconds;
        public readonly int Count;
        public readonly int Power;
        public readonly float FightValue;
        public Ability(float value, bool scales, int seconds, int count, int power, float fightValue)
        {
            Value = value; Scales = scales; Seconds = seconds;
            Count = count; Power = power; FightValue = fightValue;
        }
    }
    public enum Family { Egg, Bone, Ember }
    /// <summary>
    /// The numeric order matters: it indexes ROLE_PROFILES rows and feeds AbilityId, so reordering
    /// would change what every stored ability id means.
    /// </summary>
    public enum Role { Fighter, Guardian, Trickster, Mender }
    /// <summary>
    /// Order matches the columns of ROLE_PROFILES and the born, trained and stats arrays; Stat uses
    /// 0 for health, 1 for attack and 2 for defence.
    /// </summary>
    public enum StatKind { Health, Attack, Defence, Speed }
    // Position of a clip in a pet's clip list (PixelPetCatalog).
    public enum Clip { Summon = 11 }

    /// <summary>
    /// PassiveOf derives a passive from an entry's position in this array, so inserting, removing
    /// or reordering entries changes the passive of existing minions. Special bodies come first
    /// (500-516, then 522-546), followed by wild bodies 547-644 in id order.
    /// </summary>
    public static readonly Body[] BODIES = {
        new Body(500, Family.Bone, Role.Trickster, Role.Mender, "green", "ash", true),
        new Body(501, Family.Egg, Role.Fighter, Role.Mender, "brown", "red", true),
        new Body(502, Family.Bone, Role.Guardian, Role.Trickster, "green", "bone", true),
        new Body(503, Family.Bone, Role.Fighter, Role.Trickster, "red", "pale", true),
        new Body(504, Family.Egg, Role.Fighter, Role.Guardian, "brown", "grey", true),
        new Body(505, Family.Egg, Role.Fighter, Role.Trickster, "brown", "snow", true),
        new Body(506, Family.Ember, Role.Fighter, Role.Trickster, "red", "soot", true),
        new Body(507, Family.Egg, Role.Fighter, Role.Guardian, "brown", "grey", true),
        new Body(508, Family.Ember, Role.Guardian, Role.Mender, "teal", "dusk", true),
        new Body(509, Family.Ember, Role.Trickster, Role.Mender, "blue", "violet", true),
        new Body(510, Family.Egg, Role.Fighter, Role.Trickster, "teal", "sand", true),
        new Body(511, Family.Egg, Role.Guardian, Role.Mender, "green", "ochre", true),
        new Body(512, Family.Ember, Role.Trickster, Role.Fighter, "green", "teal", true),
        new Body(513, Family.Egg, Role.Mender, Role.Trickster, "pink", "slate", true),
        new Body(514, Family.Ember, Role.Guardian, Role.Fighter, "coal", "ash", true),
        new Body(515, Family.Egg, Role.Fighter, Role.Guardian, "teal", "sand", true),
        new Body(516, Family.Egg, Role.Trickster, Role.Guardian, "purple", "black", true),
        new Body(522, Family.Ember, Role.Trickster, Role.Mender, "red", "grey", true),
        new Body(523, Family.Egg, Role.Guardian, Role.Fighter, "brown", "ochre", true),
        new Body(524, Family.Egg, Role.Trickster, Role.Fighter, "ochre", "sand", true),
        new Body(525, Family.Ember, Role.Trickster, Role.Guardian, "brown", "violet", true),
        new Body(526, Family.Egg, Role.Mender, Role.Guardian, "orange", "brown", true),
        new Body(527, Family.Egg, Role.Fighter, Role.Trickster, "green", "sand", true),
        new Body(528, Family.Egg, Role.Fighter, Role.Trickster, "red", "gold", true),
        new Body(529, Family.Ember, Role.Fighter, Role.Mender, "orange", "red", true),
        new Body(530, Family.Ember, Role.Trickster, Role.Guardian, "purple", "black", true),
        new Body(531, Family.Bone, Role.Guardian, Role.Fighter, "brown", "coal", true),
        new Body(532, Family.Bone, Role.Trickster, Role.Fighter, "brown", "moss", true),
        new Body(533, Family.Egg, Role.Mender, Role.Trickster, "red", "pink", true),
        new Body(534, Family.Bone, Role.Fighter, Role.Guardian, "brown", "grey", true),
        new Body(535, Family.Egg, Role.Guardian, Role.Mender, "moss", "green", true),
        new Body(536, Family.Ember, Role.Trickster, Role.Mender, "teal", "snow", true),
        new Body(537, Family.Ember, Role.Fighter, Role.Guardian, "red", "gold", true),
        new Body(538, Family.Egg, Role.Fighter, Role.Trickster, "moss", "slate", true),
        new Body(539, Family.Bone, Role.Guardian, Role.Trickster, "blue", "slate", true),
        new Body(540, Family.Egg, Role.Trickster, Role.Guardian, "brown", "gold", true),
        new Body(541, Family.Ember, Role.Guardian, Role.Mender, "slate", "blue", true),
        new Body(542, Family.Bone, Role.Trickster, Role.Mender, "sand", "teal", true),
        new Body(543, Family.Ember, Role.Fighter, Role.Trickster, "ochre", "gold", true),
        new Body(544, Family.Ember, Role.Trickster, Role.Mender, "gold", "violet", true),
        new Body(545, Family.Egg, Role.Mender, Role.Trickster, "gold", "slate", true),
        new Body(546, Family.Egg, Role.Guardian, Role.Mender, "gold", "ochre", true),
        new Body(547, Family.Egg, Role.Mender, Role.Guardian, false, true),
        new Body(548, Family.Egg, Role.Fighter, Role.Guardian, false, true),
        new Body(549, Family.Egg, Role.Fighter, Role.Trickster, false, true),
        new Body(550, Family.Egg, Role.Trickster, Role.Fighter, false, true),
        new Body(551, Family.Egg, Role.Trickster, Role.Fighter, false, true),
        new Body(552, Family.Egg, Role.Trickster, Role.Mender, false, true),
        new Body(553, Family.Egg, Role.Mender, Role.Trickster, false, true),
        new Body(554, Family.Egg, Role.Fighter, Role.Mender, false, true),
        new Body(555, Family.Bone, Role.Trickster, Role.Mender, false, true),
        new Body(556, Family.Bone, Role.Mender, Role.Trickster, false, true),
        new Body(557, Family.Egg, Role.Guardian, Role.Trickster, false, true),
        new Body(558, Family.Ember, Role.Mender, Role.Guardian, false, true),
        new Body(559, Family.Ember, Role.Mender, Role.Trickster, false, true),
        new Body(560, Family.Ember, Role.Trickster, Role.Fighter, false, true),
        new Body(561, Family.Egg, Role.Guardian, Role.Fighter, false, true),
        new Body(562, Family.Bone, Role.Fighter, Role.Trickster, false, true),
        new Body(563, Family.Ember, Role.Fighter, Role.Guardian, false, true),
        new Body(564, Family.Ember, Role.Fighter, Role.Mender, false, true),
        new Body(565, Family.Egg, Role.Guardian, Role.Mender, false, true),
        new Body(566, Family.Egg, Role.Mender, Role.Guardian, false, true),
        new Body(567, Family.Egg, Role.Guardian, Role.Fighter, false, true),
        new Body(568, Family.Egg, Role.Fighter, Role.Trickster, false, true),
        new Body(569, Family.Bone, Role.Guardian, Role.Fighter, false, true),
        new Body(570, Family.Bone, Role.Trickster, Role.Fighter, false, true),
        new Body(571, Family.Bone, Role.Mender, Role.Guardian, false, true),
        new Body(572, Family.Bone, Role.Trickster, Role.Mender, false, true),
        new Body(573, Family.Bone, Role.Fighter, Role.Guardian, false, true),
        new Body(574, Family.Bone, Role.Trickster, Role.Guardian, false, true),
        new Body(575, Family.Ember, Role.Trickster, Role.Mender, false, true),
        new Body(576, Family.Bone, Role.Mender, Role.Trickster, false, true),
        new Body(577, Family.Bone, Role.Guardian, Role.Fighter, false, true),
        new Body(578, Family.Egg, Role.Guardian, Role.Fighter, false, true),
        new Body(579, Family.Bone, Role.Trickster, Role.Fighter, false, true),
        new Body(580, Family.Egg, Role.Guardian, Role.Trickster, false, true),
        new Body(581, Family.Bone, Role.Trickster, Role.Mender, false, true),
        new Body(582, Family.Egg, Role.Fighter, Role.Guardian, false, true),
        new Body(583, Family.Egg, Role.Fighter, Role.Trickster, false, true),
        new Body(584, Family.Egg, Role.Fighter, Role.Trickster, false, true),
        new Body(585, Family.Egg, Role.Fighter, Role.Mender, false, true),
        new Body(586, Family.Egg, Role.Guardian, Role.Mender, false, true),
        new Body(587, Family.Egg, Role.Fighter, Role.Guardian, false, true),
        new Body(588, Family.Ember, Role.Fighter, Role.Trickster, false, true),
        new Body(589, Family.Egg, Role.Guardian, Role.Fighter, false, true),
        new Body(590, Family.Egg, Role.Trickster, Role.Fighter, false, true),
        new Body(591, Family.Egg, Role.Fighter, Role.Guardian, false, true),
        new Body(592, Family.Ember, Role.Trickster, Role.Mender, false, true),
        new Body(593, Family.Egg, Role.Mender, Role.Fighter, false, true),
        new Body(594, Family.Egg, Role.Mender, Role.Trickster, false, true),
        new Body(595, Family.Egg, Role.Fighter, Role.Trickster, false, true),
        new Body(596, Family.Egg, Role.Trickster, Role.Fighter, false, true),
        new Body(597, Family.Egg, Role.Fighter, Role.Guardian, false, true),
        new Body(598, Family.Ember, Role.Trickster, Role.Mender, false, true),
        new Body(599, Family.Ember, Role.Trickster, Role.Mender, false, true),
        new Body(600, Family.Ember, Role.Trickster, Role.Mender, false, true),
        new Body(601, Family.Ember, Role.Trickster, Role.Mender, false, true),
        new Body(602, Family.Ember, Role.Trickster, Role.Mender, false, true),
        new Body(603, Family.Ember, Role.Trickster, Role.Mender, false, true),
        new Body(604, Family.Egg, Role.Trickster, Role.Fighter, false, true),
        new Body(605, Family.Egg, Role.Trickster, Role.Fighter, false, true),
        new Body(606, Family.Egg, Role.Trickster, Role.Fighter, false, true),
        new Body(607, Family.Egg, Role.Trickster, Role.Fighter, false, true),
        new Body(608, Family.Ember, Role.Trickster, Role.Mender, false, true),
        new Body(609, Family.Egg, Role.Fighter, Role.Guardian, false, true),
        new Body(610, Family.Ember, Role.Trickster, Role.Mender, false, true),
        new Body(611, Family.Ember, Role.Trickster, Role.Mender, false, true),
        new Body(612, Family.Egg, Role.Guardian, Role.Fighter, false, true),
        new Body(613, Family.Egg, Role.Guardian, Role.Fighter, false, true),
        new Body(614, Family.Egg, Role.Guardian, Role.Fighter, false, true),
        new Body(615, Family.Egg, Role.Guardian, Role.Fighter, false, true),
        new Body(616, Family.Egg, Role.Guardian, Role.Fighter, false, true),
        new Body(617, Family.Egg, Role.Fighter, Role.Guardian, false, true),
        new Body(618, Family.Egg, Role.Fighter, Role.Guardian, false, true),
        new Body(619, Family.Egg, Role.Guardian, Role.Fighter, false, true),
        new Body(620, Family.Egg, Role.Guardian, Role.Fighter, false, true),
        new Body(621, Family.Ember, Role.Fighter, Role.Guardian, false, true),
        new Body(622, Family.Ember, Role.Fighter, Role.Guardian, false, true),
        new Body(623, Family.Ember, Role.Fighter, Role.Guardian, false, true),
        new Body(624, Family.Ember, Role.Trickster, Role.Fighter, false, true),
        new Body(625, Family.Ember, Role.Trickster, Role.Fighter, false, true),
        new Body(626, Family.Ember, Role.Trickster, Role.Fighter, false, true),
        new Body(627, Family.Ember, Role.Guardian, Role.Fighter, false, true),
        new Body(628, Family.Ember, Role.Guardian, Role.Fighter, false, true),
        new Body(629, Family.Ember, Role.Guardian, Role.Fighter, false, true),
        new Body(630, Family.Bone, Role.Fighter, Role.Guardian, false, true),
        new Body(631, Family.Bone, Role.Fighter, Role.Guardian, false, true),
        new Body(632, Family.Bone, Role.Fighter, Role.Guardian, false, true),
        new Body(633, Family.Bone, Role.Guardian, Role.Fighter, false, true),
        new Body(634, Family.Bone, Role.Guardian, Role.Fighter, false, true),
        new Body(635, Family.Bone, Role.Guardian, Role.Fighter, false, true),
        new Body(636, Family.Bone, Role.Trickster, Role.Mender, false, true),
        new Body(637, Family.Bone, Role.Trickster, Role.Mender, false, true),
        new Body(638, Family.Bone, Role.Trickster, Role.Mender, false, true),
        new Body(639, Family.Bone, Role.Trickster, Role.Mender, false, true),
        new Body(640, Family.Bone, Role.Trickster, Role.Mender, false, true),
        new Body(641, Family.Bone, Role.Trickster, Role.Mender, false, true),
        new Body(642, Family.Bone, Role.Trickster, Role.Fighter, false, true),
        new Body(643, Family.Bone, Role.Trickster, Role.Fighter, false, true),
        new Body(644, Family.Bone, Role.Trickster, Role.Fighter, false, true),
    };
    /// <summary>
    /// Three special body ids per region. Awaken draws from these when no seed body is given,
    /// FamilyOf takes the family of the first id, InLegacyPool scans every list and SEED_REGIONS
    /// copies the keys. Lookups are exact and case-sensitive.
    /// </summary>
    private static readonly Dictionary<string, int[]> LEGACY_REGION_BODIES = new Dictionary<string, int[]> {
        { "Harbour Fields", new[] { 511, 510, 502 } },
        { "West Trail", new[] { 503, 512, 500 } },
        { "West Shore", new[] { 513, 501, 505 } },
        { "Desert", new[] { 515, 504, 512 } },
        { "East Rookie", new[] { 516, 515, 506 } },
        { "Rynthia Town", new[] { 507, 514, 516 } },
        { "East Crypt", new[] { 503, 500, 501 } },
        { "East High", new[] { 503, 513, 507 } },
        { "Cemetery", new[] { 503, 505, 510 } },
        { "East Hell", new[] { 509, 506, 500 } },
        { "Rynthia South", new[] { 516, 515, 502 } },
        { "Rynthia Peak", new[] { 506, 502, 514 } },
        { "Abyss", new[] { 503, 500, 514 } },
        { "Volcano", new[] { 506, 513, 512 } },
    };
    /// <summary>
    /// KIND_TIERS, TIER_SEED_FACTOR and TIER_STAT_FACTOR are all indexed by Body.Tier, 0..3.
    /// </summary>
    public static readonly string[] KIND_TIERS = { "common", "uncommon", "rare", "epic" };
    public static readonly float[] TIER_SEED_FACTOR = { 1f, 0.2f, 0.0769f, 0.0345f };
    /// <summary>
    /// Multiplies tiered base stats in BaseStat; e.g. tier 2 turns an averaged 52.5 into 59.0625,
    /// rounded to 59.
    /// </summary>
    public static readonly float[] TIER_STAT_FACTOR = { 1f, 1.0607f, 1.125f, 1.1932f };
    /// <summary>
    /// Indexed by ability id like ABILITIES, with index 0 as filler; FightPower reads this instead
    /// of Ability.Power when its flag is on.
    /// </summary>
    private static readonly int[] WILD_FIGHT_POWER = { 0, 40, 52, 60, 27, 30, 30, 22, 25, 25, 18, 20, 20 };
    public static readonly Dictionary<string, float> REGION_SEED_FACTOR = new Dictionary<string, float> {
        { "Harbour Fields", 1.3333f }, { "West Trail", 2.5f }, { "West Shore", 3f },
        { "Desert", 4f }, { "East Rookie", 2f }, { "East Hell", 2f },
        { "East Crypt", 4f }, { "East High", 4f }, { "Rynthia Town", 2.75f },
        { "Rynthia South", 4f }, { "Rynthia Peak", 6f }, { "Abyss", 7.5f },
        { "Volcano", 3f }, { "Cemetery", 1.8889f },
    };
    /// <summary>
    /// Used by RollColour: with three colours (two recolours) the original gets weight 6 and each
    /// recolour 1, so 6 draws in 8 keep the original.
    /// </summary>
    public const int ORIGINAL_COLOUR_WEIGHT_PER_RECOLOUR = 3;
    public const int RECOLOUR_WEIGHT = 1;
    /// <summary>
    /// Only wild bodies 547-644 are listed, so every other body reads as Tier -1.
    /// </summary>
    private static readonly Dictionary<int, int> BODY_TIER = new Dictionary<int, int> {
        { 547, 0 }, { 548, 0 }, { 549, 0 }, { 550, 1 }, { 551, 0 }, { 552, 1 },
        { 553, 0 }, { 554, 0 }, { 555, 1 }, { 556, 2 }, { 557, 0 }, { 558, 2 },
        { 559, 1 }, { 560, 1 }, { 561, 0 }, { 562, 2 }, { 563, 0 }, { 564, 1 },
        { 565, 1 }, { 566, 1 }, { 567, 2 }, { 568, 0 }, { 569, 1 }, { 570, 0 },
        { 571, 3 }, { 572, 2 }, { 573, 1 }, { 574, 1 }, { 575, 3 }, { 576, 2 },
        { 577, 0 }, { 578, 0 }, { 579, 2 }, { 580, 1 }, { 581, 3 }, { 582, 0 },
        { 583, 0 }, { 584, 0 }, { 585, 1 }, { 586, 1 }, { 587, 1 }, { 588, 3 },
        { 589, 1 }, { 590, 1 }, { 591, 0 }, { 592, 2 }, { 593, 2 }, { 594, 2 },
        { 595, 0 }, { 596, 1 }, { 597, 1 }, { 598, 1 }, { 599, 1 }, { 600, 1 },
        { 601, 1 }, { 602, 1 }, { 603, 1 }, { 604, 1 }, { 605, 1 }, { 606, 1 },
        { 607, 1 }, { 608, 1 }, { 609, 0 }, { 610, 1 }, { 611, 1 }, { 612, 0 },
        { 613, 0 }, { 614, 0 }, { 615, 0 }, { 616, 2 }, { 617, 0 }, { 618, 0 },
        { 619, 0 }, { 620, 0 }, { 621, 0 }, { 622, 0 }, { 623, 2 }, { 624, 1 },
        { 625, 1 }, { 626, 1 }, { 627, 0 }, { 628, 0 }, { 629, 0 }, { 630, 0 },
        { 631, 1 }, { 632, 2 }, { 633, 0 }, { 634, 1 }, { 635, 1 }, { 636, 1 },
        { 637, 1 }, { 638, 2 }, { 639, 1 }, { 640, 1 }, { 641, 1 }, { 642, 1 },
        { 643, 1 }, { 644, 1 },
    };
    /// <summary>
    /// Colour names per wild body, base first. The array length is the body's colour count, so a
    /// one-entry body has a single sheet and can only roll colour 0.
    /// </summary>
    private static readonly Dictionary<int, string[]> BODY_COLOURS = new Dictionary<int, string[]> {
        { 547, new[] { "original", "orchid", "peach" } }, { 548, new[] { "original", "chestnut", "dusk" } },
        { 549, new[] { "original", "amber", "cobalt" } }, { 550, new[] { "original", "copper", "indigo" } },
        { 551, new[] { "original", "cobalt", "lilac" } }, { 552, new[] { "original", "rust", "forest" } },
        { 553, new[] { "original", "pine", "coral" } }, { 554, new[] { "original", "plum", "petrol" } },
        { 555, new[] { "original", "rose", "seafoam" } }, { 556, new[] { "original", "navy", "forest" } },
        { 557, new[] { "original", "seagreen", "cobalt" } }, { 558, new[] { "original" } },
        { 559, new[] { "original", "forest", "plum" } }, { 560, new[] { "original", "ash", "navy" } },
        { 561, new[] { "original", "moss", "rust" } }, { 562, new[] { "original", "pine", "chestnut" } },
        { 563, new[] { "original", "teal", "brick" } }, { 564, new[] { "original", "teal", "rose" } },
        { 565, new[] { "original", "ashen", "lichen" } }, { 566, new[] { "original", "ashmaple", "birch" } },
        { 567, new[] { "original", "limestone", "mossgrey" } }, { 568, new[] { "original", "moss", "crimson" } },
        { 569, new[] { "original", "lapis", "maroon" } }, { 570, new[] { "original", "gunmetal", "umber" } },
        { 571, new[] { "original", "clay", "gunmetal" } }, { 572, new[] { "original", "indigo", "sand" } },
        { 573, new[] { "original", "charred", "ivory" } }, { 574, new[] { "original", "violet", "peach" } },
        { 575, new[] { "original", "redstone", "bronzestone" } }, { 576, new[] { "original", "ash", "crimson" } },
        { 577, new[] { "original", "ivory", "moss" } }, { 578, new[] { "original", "coral", "magenta" } },
        { 579, new[] { "original" } }, { 580, new[] { "original", "wine", "seagreen" } },
        { 581, new[] { "original" } }, { 582, new[] { "original", "moss", "rose" } },
        { 583, new[] { "original", "forest", "bronze" } }, { 584, new[] { "original", "wine", "olive" } },
        { 585, new[] { "original", "petrol", "mustard" } }, { 586, new[] { "original", "plum", "chestnut" } },
        { 587, new[] { "original", "pine", "mauve" } }, { 588, new[] { "original", "bronze", "brickrock" } },
        { 589, new[] { "original", "sand", "slate" } }, { 590, new[] { "original", "russet", "slate" } },
        { 591, new[] { "original", "boneleg", "rust" } }, { 592, new[] { "original", "ashviolet", "bone" } },
        { 593, new[] { "original", "rust", "teal" } }, { 594, new[] { "original", "moss", "sand" } },
        { 595, new[] { "original", "brick", "sand" } }, { 596, new[] { "original", "bluegrey", "plum" } },
        { 597, new[] { "original", "ash", "rust" } }, { 598, new[] { "original" } }, { 599, new[] { "original" } },
        { 600, new[] { "original" } }, { 601, new[] { "original" } }, { 602, new[] { "original" } },
        { 603, new[] { "original" } }, { 604, new[] { "original" } }, { 605, new[] { "original" } },
        { 606, new[] { "original" } }, { 607, new[] { "original" } }, { 608, new[] { "original" } },
        { 609, new[] { "original" } }, { 610, new[] { "original" } }, { 611, new[] { "original" } },
        { 612, new[] { "original" } }, { 613, new[] { "original" } }, { 614, new[] { "original" } },
        { 615, new[] { "original" } }, { 616, new[] { "original" } }, { 617, new[] { "original" } },
        { 618, new[] { "original" } }, { 619, new[] { "original" } }, { 620, new[] { "original" } },
        { 621, new[] { "original" } }, { 622, new[] { "original" } }, { 623, new[] { "original" } },
        { 624, new[] { "original" } }, { 625, new[] { "original" } }, { 626, new[] { "original" } },
        { 627, new[] { "original" } }, { 628, new[] { "original" } }, { 629, new[] { "original" } },
        { 630, new[] { "original" } }, { 631, new[] { "original" } }, { 632, new[] { "original" } },
        { 633, new[] { "original" } }, { 634, new[] { "original" } }, { 635, new[] { "original" } },
        { 636, new[] { "original" } }, { 637, new[] { "original" } }, { 638, new[] { "original" } },
        { 639, new[] { "original" } }, { 640, new[] { "original" } }, { 641, new[] { "original" } },
        { 642, new[] { "original" } }, { 643, new[] { "original" } }, { 644, new[] { "original" } },
    };
    /// <summary>
    /// Maps a mob id to its wild bodies; a mob may map to several (e.g. 76 to three). IsPooled
    /// treats any body listed here as pooled.
    /// </summary>
    private static readonly Dictionary<int, int[]> ENEMY_BODIES = new Dictionary<int, int[]> {
        { 1, new[] { 547 } }, { 2, new[] { 548 } }, { 3, new[] { 549 } }, { 4, new[] { 550 } },
        { 5, new[] { 551 } }, { 6, new[] { 552 } }, { 7, new[] { 553 } }, { 8, new[] { 554 } },
        { 10, new[] { 555 } }, { 11, new[] { 556 } }, { 12, new[] { 557 } }, { 13, new[] { 558 } },
        { 14, new[] { 559 } }, { 15, new[] { 560 } }, { 16, new[] { 563 } }, { 17, new[] { 564 } },
        { 18, new[] { 561 } }, { 19, new[] { 562 } }, { 20, new[] { 565, 566 } }, { 21, new[] { 567 } },
        { 22, new[] { 568 } }, { 23, new[] { 569 } }, { 24, new[] { 570 } }, { 25, new[] { 571 } },
        { 26, new[] { 572 } }, { 27, new[] { 573 } }, { 28, new[] { 574 } }, { 29, new[] { 575 } },
        { 30, new[] { 576 } }, { 31, new[] { 577 } }, { 60, new[] { 578 } }, { 61, new[] { 579 } },
        { 62, new[] { 580 } }, { 63, new[] { 581 } }, { 64, new[] { 582 } }, { 65, new[] { 583 } },
        { 66, new[] { 584 } }, { 67, new[] { 585 } }, { 68, new[] { 586 } }, { 69, new[] { 587 } },
        { 70, new[] { 588 } }, { 71, new[] { 589 } }, { 72, new[] { 590 } }, { 73, new[] { 591 } },
        { 74, new[] { 592 } }, { 75, new[] { 593, 594 } }, { 76, new[] { 595, 596, 597 } },
        { 300, new[] { 630 } },
        { 301, new[] { 636 } }, { 302, new[] { 642 } }, { 303, new[] { 639 } }, { 304, new[] { 633 } },
        { 330, new[] { 604 } }, { 331, new[] { 605 } }, { 332, new[] { 606 } }, { 333, new[] { 607 } },
        { 334, new[] { 608 } }, { 335, new[] { 609 } },
        { 336, new[] { 610 } }, { 337, new[] { 611 } }, { 338, new[] { 612 } }, { 339, new[] { 613 } },
        { 340, new[] { 614 } }, { 341, new[] { 615 } }, { 342, new[] { 616 } }, { 343, new[] { 617 } },
        { 344, new[] { 618 } }, { 347, new[] { 619 } }, { 348, new[] { 620 } }, { 350, new[] { 621 } },
        { 351, new[] { 622 } }, { 352, new[] { 623 } }, { 353, new[] { 624 } }, { 354, new[] { 625 } },
        { 355, new[] { 626 } }, { 356, new[] { 627 } }, { 357, new[] { 628 } }, { 358, new[] { 629 } },
        { 359, new[] { 598 } }, { 360, new[] { 599 } }, { 361, new[] { 600 } }, { 366, new[] { 601 } },
        { 367, new[] { 602 } }, { 368, new[] { 603 } },
        { 380, new[] { 631 } }, { 381, new[] { 632 } }, { 382, new[] { 634 } }, { 383, new[] { 635 } },
        { 384, new[] { 637 } }, { 385, new[] { 638 } }, { 386, new[] { 640 } }, { 387, new[] { 641 } },
        { 388, new[] { 643 } }, { 389, new[] { 644 } },
    };
    /// <summary>
    /// Keys are region names from LEGACY_REGION_BODIES, and every value is a mob id that is a key
    /// of ENEMY_BODIES.
    /// </summary>
    public static readonly Dictionary<string, int[]> EXTRA_SEED_ENEMIES = new Dictionary<string, int[]> {
        { "Abyss", new[] { 380, 381, 382, 383, 384, 385, 386, 387, 388, 389 } },
        { "Cemetery", new[] { 347, 348 } },
    };
    /// <summary>
    /// Built once from the region table's keys when the type is initialised; later changes to that
    /// table are not reflected.
    /// </summary>
    public static readonly string[] SEED_REGIONS = new List<string>(
        LEGACY_REGION_BODIES.Keys).ToArray();
    /// <summary>
    /// WILD_KINDS and SPECIAL_KINDS split BODIES by the Wild flag and serve the wildSeeds case.
    /// Static initialisers run top to bottom, so these must stay below BODIES, LEGACY_REGION_BODIES
    /// and BODY_TIER.
    /// </summary>
    private static readonly Body[] WILD_KINDS = Array.FindAll(BODIES, body => body.Wild);
    private static readonly Body[] SPECIAL_KINDS = Array.FindAll(BODIES, body => !body.Wild);
    /// <summary>
    /// The other split puts a body in the wild pool when some region lists it, and in the special
    /// pool when it is untiered and no region lists it; so unlisted bodies such as 508 land in the
    /// special pool.
    /// </summary>
    private static readonly Body[] LEGACY_WILD_KINDS = Array.FindAll(BODIES, body => InLegacyPool(body.Id));
    private static readonly Body[] LEGACY_SPECIAL_KINDS = Array.FindAll(BODIES,
        body => body.Tier < 0 && !InLegacyPool(body.Id));
    /// <summary>
    /// WildKinds returns the wild bodies with these ids while UsePreviousWildRoster is set.
    /// </summary>
    private static readonly int[] PREVIOUS_WILD_IDS = { 547, 548, 549, 550, 551, 552, 553,
        554, 555, 556, 557, 558, 561, 562, 563, 564, 568, 569, 574, 575, 578,
        580, 582, 583, 584, 585, 586, 587, 588 };
    private static readonly Body[] PREVIOUS_WILD_KINDS = Array.FindAll(
        WILD_KINDS, body => System.Array.IndexOf(PREVIOUS_WILD_IDS, body.Id) >= 0);
    /// <summary>
    /// Replaces TIER_STAT_FACTOR in TierStatFactor while UsePreviousWildRoster is set.
    /// </summary>
    private static readonly float[] PREVIOUS_TIER_STAT_FACTOR = { 1f, 1.0654f, 1.135f, 1.145f };
    /// <summary>
    /// Under the previous roster, SheetCount reports a single sheet for this body even though
    /// BODY_COLOURS gives it three colours.
    /// </summary>
    private const int SandGuardKind = 569;
    public const string WILD_SEEDS_FLAG = "minion_wild_seeds_v1";
    public const string EXPANDED_WILD_ROSTER = "minion_wild_roster_v2";
    public const string WILD_FIGHT_POWER_FLAG = "minion_wild_fight_power_v1";
    /// <summary>
    /// 521 is not in BODIES: BodyOf returns the separate RetiredBoneChimera object for it,
    /// SpecialKind answers false for it and PassiveOf places it at slot 17.
    /// </summary>
    public const int RETIRED_BONE_CHIMERA = 521;
    private static readonly Body RetiredBoneChimera = new Body(RETIRED_BONE_CHIMERA, Family.Bone,
        Role.Fighter, Role.Guardian, "soot", "ash", true);
    /// <summary>
    /// A non-zero colour is encoded into a sheet id as body + colour × 100000; e.g. body 548 with
    /// colour 2 gives sheet 200548.
    /// </summary>
    public const int SECOND_SHEET_OFFSET = 100000;
    public const bool SECOND_COLOUR_ART_HELD = false;
    public const string RARE_MARK = "★";
    /// <summary>
    /// Shared static switch read by WildKinds, SheetCount and TierStatFactor, and through it by
    /// BaseStat, Stat and HeroAttackOf; setting it changes results for every caller.
    /// </summary>
    public static bool UsePreviousWildRoster { get; set; }
    /// <summary>
    /// Returns the shared arrays themselves as lists, so writing through the result would change
    /// the tables.
    /// </summary>
    public static IList<Body> WildKinds(bool wildSeeds) {
        if (wildSeeds)
            return UsePreviousWildRoster ? PREVIOUS_WILD_KINDS : WILD_KINDS;
        return LEGACY_WILD_KINDS;
    }
    public static IList<Body> SpecialKinds(bool wildSeeds) {
        return wildSeeds ? SPECIAL_KINDS : LEGACY_SPECIAL_KINDS;
    }
    /// <summary>
    /// Mirrors the split WildKinds uses: the Wild flag under wildSeeds, otherwise membership in a
    /// region list.
    /// </summary>
    public static bool IsWild(Body body, bool wildSeeds) {
        if (wildSeeds)
            return body.Wild;
        return InLegacyPool(body.Id);
    }
    /// <summary>
    /// Linear scan over every ENEMY_BODIES list; true when any mob maps to the body.
    /// </summary>
    public static bool IsPooled(int body) {
        foreach (int[] legacy in ENEMY_BODIES.Values)
            if (Array.IndexOf(legacy, body) >= 0)
                return true;
        return false;
    }
    /// <summary>
    /// Returns the stored array itself, or null for an unknown mob id.
    /// </summary>
    public static int[] EnemyBodies(int mobId) {
        int[] bodies;
        return ENEMY_BODIES.TryGetValue(mobId, out bodies) ? bodies : null;
    }
    /// <summary>
    /// True when any region's list holds the body.
    /// </summary>
    private static bool InLegacyPool(int body)
    {
        foreach (int[] legacy in LEGACY_REGION_BODIES.Values)
            if (Array.IndexOf(legacy, body) >= 0) return true;
        return false;
    }
    /// <summary>
    /// Linear search of BODIES that returns null for an unknown id, except 521, which gets the
    /// retired entry.
    /// </summary>
    public static Body BodyOf(int id) {
        if (id == RETIRED_BONE_CHIMERA)
            return RetiredBoneChimera;
        return Array.Find(BODIES, body => body.Id == id);
    }
    /// <summary>
    /// Unknown bodies and special bodies outside the region lists have one sheet. Wild bodies have
    /// one per BODY_COLOURS entry (1 or 3), and region-listed special bodies have two from their
    /// constructor colours. E.g. 548 gives 3, 500 gives 2, 508 gives 1.
    /// </summary>
    public static int SheetCount(int body) {
        if (UsePreviousWildRoster && body == SandGuardKind)
            return 1;
        Body entry = BodyOf(body);
        if (entry == null || (!entry.Wild && !InLegacyPool(body)))
            return 1;
        return entry.Colours.Length;
    }
    public static bool HasSecondSheet(int body) { return SheetCount(body) > 1; }
    /// <summary>
    /// Colour 0, or a colour outside 1..SheetCount-1, maps back to the plain body id, so a stored
    /// colour the body lacks falls back to the base sheet.
    /// </summary>
    public static int SheetOf(int body, int colour) {
        return colour > 0 && colour < SheetCount(body) ? body + colour * SECOND_SHEET_OFFSET : body;
    }
    /// <summary>
    /// A sheet of exactly 100000 is read
    /// as a body id.
    /// </summary>
    public static int BodyOfSheet(int sheet) { return sheet > SECOND_SHEET_OFFSET ? sheet % SECOND_SHEET_OFFSET : sheet; }
    /// <summary>
    /// Together with BodyOfSheet this inverts SheetOf for ids above 100000: 200548 gives colour 2
    /// and body 548, while anything up to 100000 is a plain body with colour 0.
    /// </summary>
    public static int ColourOfSheet(int sheet) { return sheet > SECOND_SHEET_OFFSET ? sheet / SECOND_SHEET_OFFSET : 0; }
    /// <summary>
    /// Clamps an out-of-range colour to 0 as SheetOf does. E.g. body 548 colour 1 gives
    /// "minion.colour.chestnut", while body 508 colour 1 gives "minion.colour.teal" because 508 has
    /// one sheet. Null for an unknown body.
    /// </summary>
    public static string ColourKey(int body, int colour) {
        Body entry = BodyOf(body);
        if (entry == null)
            return null;
        int index = colour > 0 && colour < SheetCount(body) ? colour : 0;
        return "minion.colour." + entry.Colours[index];
    }
    /// <summary>
    /// Null for a null or unknown region; otherwise the stored three-id array itself.
    /// </summary>
    public static int[] RegionBodies(string region)
    {
        int[] bodies;
        return region != null && LEGACY_REGION_BODIES.TryGetValue(region, out bodies) ? bodies : null;
    }
    /// <summary>
    /// A positive body id wins and gives null if that body is unknown. Otherwise the result is the
    /// family of the region's first listed body, or null for an unknown region; e.g. "Abyss" starts
    /// with 503, so Bone.
    /// </summary>
    public static Family? FamilyOf(string region, int body = 0)
    {
        if (body > 0) return BodyOf(body)?.Family;
        int[] legacy = RegionBodies(region);
        return legacy != null ? BodyOf(legacy[0]).Family : (Family?)null;
    }

    /// <summary>
    /// The red and gold chances stack in RollEgg: a roll below 0.02 is red and a roll below 0.10 is
    /// gold.
    /// </summary>
    public const float RED_EGG_CHANCE = 0.02f;
    public const int RED_EGG_RARE_COLOUR_PERCENT = 50;
    public const float RED_EGG_FIGHT_BONUS = 0.08f;
    public const float GOLD_EGG_CHANCE = 0.08f;
    public const int GOLD_EGG_RARE_COLOUR_PERCENT = 25;
    public const float GOLD_EGG_FIGHT_BONUS = 0.04f;
    public const string WINDOW_FLAG = "minions_window";
    public const string SPECIAL_STATS_FLAG = "minion_special_stats_v1";
    public const int OUT_MAX = 1;
    public const int OUT_MAX_LEGACY = 3;
    /// <summary>
    /// Versions below 1 are treated as legacy by OutMax, PassiveStrengthForVersion and
    /// AbilityValueForVersion; ONE_OUT_SCALE equals the divisor of 3 the two ForVersion methods
    /// apply.
    /// </summary>
    public const int RULE_VERSION_LEGACY = 0;
    public const int RULE_VERSION = 1;
    public const string ONE_OUT_FLAG = "minion_one_out_v1";
    public const float ONE_OUT_SCALE = 3f;
    /// <summary>
    /// Level cap; AddKill, Infuse and PassiveStrength use the literal 100 for the same limit.
    /// </summary>
    public const int LEVEL_MAX = 100;
    /// <summary>
    /// CanTrain caps each stat at 64 trained points and all four together at 128.
    /// </summary>
    public const int TRAINED_PER_STAT = 64;
    public const int TRAINED_TOTAL = 128;
    /// <summary>
    /// One row per Role in enum order and one column per StatKind; BaseStat averages the rows of a
    /// body's two roles.
    /// </summary>
    public static readonly int[][] ROLE_PROFILES = {
        new[] { 40, 70, 40, 50 },
        new[] { 70, 35, 70, 25 },
        new[] { 40, 45, 35, 80 },
        new[] { 65, 35, 50, 50 },
    };
    /// <summary>
    /// SPECIAL_STAT, the HITS_ values and ATTACK_REF restate literals written directly in BaseStat,
    /// Hits and AbilityValue, so changing a constant here alone does not change those methods.
    /// </summary>
    public const int SPECIAL_STAT = 25;
    public const int HITS_MIN = 3;
    public const int HITS_MAX = 10;
    public const int HITS_SPAN = 446;
    public const int ATTACK_REF = 150;
    /// <summary>
    /// Four born stats of at most 31 each.
    /// </summary>
    public const int BORN_SUM_MAX = 124;

    /// <summary>
    /// Only the boss flag picks the chance; the body and region arguments are not read.
    /// </summary>
    public static float SeedChance(bool boss, int body = 0, string region = null) {
        return boss ? BOSS_SEED_CHANCE : NORMAL_SEED_CHANCE;
    }
    /// <summary>
    /// Expects a roll in [0, 1).
    /// </summary>
    public static bool RedEgg(float roll) { return roll < RED_EGG_CHANCE; }
    /// <summary>
    /// Red is tested first, so the gold band starts where red ends: 0.015 gives Red, 0.05 gives
    /// Gold and 0.5 gives Normal.
    /// </summary>
    public static EggRarity RollEgg(float roll)
    {
        if (RedEgg(roll))
            return EggRarity.Red;
        return roll < RED_EGG_CHANCE + GOLD_EGG_CHANCE ? EggRarity.Gold : EggRarity.Normal;
    }
    /// <summary>
    /// Red wins when both flags are set, matching how Awaken clears gold for a red egg.
    /// </summary>
    public static EggRarity EggRarityOf(bool red, bool gold)
    {
        return red ? EggRarity.Red : gold ? EggRarity.Gold : EggRarity.Normal;
    }
    /// <summary>
    /// The display names differ from the enum names: Red shows as "Gold", Gold as "Silver" and
    /// Normal as "Bronze".
    /// </summary>
    public static string EggName(EggRarity rarity)
    {
        return rarity == EggRarity.Red ? "Gold" : rarity == EggRarity.Gold ? "Silver" : "Bronze";
    }
    /// <summary>
    /// Red is checked first, as in EggRarityOf.
    /// </summary>
    public static string EggTag(bool red, bool gold)
    {
        return red ? "red" : gold ? "gold" : "normal";
    }
    public enum EggRarity { Normal, Red, Gold }
    /// <summary>
    /// E.g. Trickster (2) at rarity 1 gives 2 × 3 + 1 + 1 = 8, "Blind". Rarity is expected in 0..2;
    /// larger values spill into the next role's ids.
    /// </summary>
    public static int AbilityId(Role role, int rarity) {
        return (int)role * ABILITIES_PER_ROLE + rarity + 1;
    }
    /// <summary>
    /// Inverse of AbilityId for valid ids: 8 gives (8 - 1) / 3 = 2, Trickster. Returns -1 for 0 and
    /// for ids past ABILITY_NAMES.
    /// </summary>
    public static int AbilityRole(int abilityId) {
        return abilityId >= 1 && abilityId < ABILITY_NAMES.Length
            ? (abilityId - 1) / ABILITIES_PER_ROLE
            : -1;
    }

    /// <summary>
    /// rollN(n) must return an integer in 0..n-1, since its results are used as indexes and weight
    /// picks. Returns null when rollN is null, when a seed body is given but unknown, or when there
    /// is no seed and the region has no pool. Draws come in a fixed order (body if unseeded, colour
    /// with one or two draws, four born stats, one rarity per role), so a scripted rollN must
    /// supply values in that order.
    /// </summary>
    public static MinionRecord Awaken(string region, string hero, long unixSeconds, Func<int, int> rollN,
                                     int seedBody = 0, bool seedRed = false,
                                     bool seedGold = false) {
        int[] pool = RegionBodies(region);
        Body body = seedBody > 0 ? BodyOf(seedBody) : null;
        if (rollN == null || (body == null && (seedBody > 0 || pool == null)))
            return null;
        if (body == null)
            body = BodyOf(pool[rollN(pool.Length)]);
        // Red takes precedence: gold is stored only without red, and the rare-colour odds follow
        // whichever egg applies, 50% for red and 25% for gold.
        var minion = new MinionRecord {
            body = body.Id,
            colour = seedRed ? RollRareColour(body.Colours.Length, rollN, RED_EGG_RARE_COLOUR_PERCENT)
                     : seedGold ? RollRareColour(body.Colours.Length, rollN,
                                                 GOLD_EGG_RARE_COLOUR_PERCENT)
                     : RollColour(body.Colours.Length, rollN),
            red = seedRed, gold = seedGold && !seedRed,
            born = new int[STAT_COUNT],
            abilities = new int[body.Types.Length],
            name = string.Empty, bornBy = hero ?? string.Empty, bornAt = unixSeconds,
        };
        // Each born stat is an independent draw of 0..31.
        for (int stat = 0; stat < STAT_COUNT; stat++)
            minion.born[stat] = rollN(BORN_MAX + 1);
        // Walks the weights to turn a draw of 0..9 into a rarity: 0-5 common, 6-8 rare, 9 epic.
        // E.g. pick 7 subtracts 6, and the remaining 1 is below 3, so rarity 1.
        int total = RARITY_WEIGHTS[0] + RARITY_WEIGHTS[1] + RARITY_WEIGHTS[2];
        // The first ability comes from the body's first role and the second from its second.
        for (int slot = 0; slot < body.Types.Length; slot++) {
            int pick = rollN(total), rarity = 0;
            while (pick >= RARITY_WEIGHTS[rarity])
                pick -= RARITY_WEIGHTS[rarity++];
            minion.abilities[slot] = AbilityId(body.Types[slot], rarity);
        }
        return minion;
    }
    // The original colour carries three weight per recolour, each recolour one.
    private static int RollColour(int colours, Func<int, int> rollN) {
        // E.g. three colours: recolours 2, originalWeight 6, pick in 0..7; 0-5 keep colour 0, 6
        // gives 1 and 7 gives 2. With one colour or none it returns 0 without drawing.
        int recolours = colours - 1;
        if (recolours <= 0)
            return 0;
        int originalWeight = ORIGINAL_COLOUR_WEIGHT_PER_RECOLOUR * recolours;
        int pick = rollN(originalWeight + recolours);
        return pick < originalWeight ? 0 : 1 + ((pick - originalWeight) / RECOLOUR_WEIGHT);
    }

    /// <summary>
    /// With rarePercent chance the last colour is forced; otherwise the ordinary weighted roll runs
    /// over every colour but the last. E.g. three colours on a red egg: a draw below 50 gives
    /// colour 2, else RollColour(2) gives 0 three times in four and 1 otherwise. A one-colour body
    /// gets 0 without drawing.
    /// </summary>
    private static int RollRareColour(int colours, Func<int, int> rollN, int rarePercent) {
        if (colours <= 1)
            return 0;
        return rollN(100) >= rarePercent ? RollColour(colours - 1, rollN) : colours - 1;
    }

    /// <summary>
    /// Under wildSeeds a body is special when no mob maps to it; otherwise when it is untiered and
    /// no region lists it, since the &amp;&amp; binds inside the false branch of ?:. Unknown bodies
    /// and 521 are never special.
    /// </summary>
    public static bool SpecialKind(int body, bool wildSeeds) {
        if (body == RETIRED_BONE_CHIMERA || BodyOf(body) == null)
            return false;
        return wildSeeds ? !IsPooled(body) : BodyOf(body).Tier < 0
            && !InLegacyPool(body);
    }

    /// <summary>
    /// Versions below 1 allow three minions out and later versions one, the values of
    /// OUT_MAX_LEGACY and OUT_MAX.
    /// </summary>
    public static int OutMax(int ruleVersion) {
        return ruleVersion < 1 ? 3 : 1;
    }

    /// <summary>
    /// stat must be 0..3. E.g. body 548 (Fighter, Guardian, tier 0): attack averages 70 and 35 to
    /// 52.5, which banker's rounding takes to 52, and health averages 40 and 70 to 55.
    /// </summary>
    public static int BaseStat(Body body, int stat, bool specialStats = true)
    {
        if (specialStats && body.Special)
            return 25;
        double average = (ROLE_PROFILES[(int)body.Types[0]][stat] +
                          ROLE_PROFILES[(int)body.Types[1]][stat]) / 2.0;
        return (int)Math.Round(average * TierStatFactor(body), MidpointRounding.ToEven);
    }
    /// <summary>
    /// 1.0 for null or untiered bodies, so only tiered wild bodies are scaled.
    /// </summary>
    public static double TierStatFactor(Body body)
    {
        if (body == null || body.Tier < 0)
            return 1.0;
        return (UsePreviousWildRoster ? PREVIOUS_TIER_STAT_FACTOR : TIER_STAT_FACTOR)[body.Tier];
    }
    /// <summary>
    /// Reads attack (index 1) and divides out the body's tier factor.
    /// </summary>
    public static int HeroAttack(MinionRecord minion, bool specialStats = true)
    {
        return HeroAttackOf(Stat(minion, 1, specialStats), minion.body);
    }
    /// <summary>
    /// Truncates: attack 118 on a tier-2 body gives 118 / 1.125 = 104.9, so 104. Unknown bodies
    /// divide by 1.
    /// </summary>
    public static int HeroAttackOf(int attack, int body)
    {
        return (int)(attack / TierStatFactor(BodyOf(body)));
    }

    // Missing or short arrays count as zero.
    private static int Part(int[] values, int stat) {
        return values != null && stat < values.Length ? values[stat] : 0;
    }

    /// <summary>
    /// An unknown body contributes a base of 0, leaving only born, trained and the +5.
    /// </summary>
    public static int Stat(MinionRecord minion, int stat, bool specialStats = true) {
        Body body = BodyOf(minion.body);
        return StatFrom(body == null ? 0 : BaseStat(body, stat, specialStats), minion, stat);
    }
    /// <summary>
    /// (2 × base + born + trained) × level / 100 + 5 in integer arithmetic, with a level below 1
    /// treated as 1. E.g. base 52, born 16, no training, level 50: 120 × 50 / 100 + 5 = 65; at
    /// level 1 the same minion has 120 / 100 + 5 = 6.
    /// </summary>
    private static int StatFrom(int kind, MinionRecord minion, int stat) {
        return (2 * kind
                + Part(minion.born, stat)
                + Part(minion.trained, stat))
               * Math.Max(1, minion.level) / 100 + 5;
    }

    /// <summary>
    /// Health plus defence minus 10, clamped to 0..446, is scaled linearly onto 3..10 with integer
    /// division. E.g. health and defence of 100 give 190, and 7 × 190 / 446 = 2, so 5 hits; a sum
    /// of 456 or more reaches 10.
    /// </summary>
    public static int Hits(MinionRecord minion, bool specialStats = true)
    {
        int folk = Math.Max(0, Math.Min(446, Stat(minion, 0, specialStats) +
                                              Stat(minion, 2, specialStats) - 10));
        return 3 + 7 * folk / 446;
    }

    /// <summary>
    /// With specialStats on, a stored stats entry in range wins over the computed value; otherwise
    /// the stat is recomputed from the record.
    /// </summary>
    public static int DisplayStat(MinionRecord minion, int stat, bool specialStats) {
        return specialStats && minion != null && minion.stats != null
               && stat >= 0 && stat < minion.stats.Length
            ? minion.stats[stat] : Stat(minion, stat, specialStats);
    }
    /// <summary>
    /// Same rule for hits: with specialStats on, a positive stored hits count is shown instead of
    /// the computed one.
    /// </summary>
    public static int DisplayHits(MinionRecord minion, bool specialStats) {
        return specialStats && minion != null && minion.hits > 0
            ? minion.hits : Hits(minion, specialStats);
    }

    /// <summary>
    /// A null record or missing entries count as 0, so the result is at most 124.
    /// </summary>
    public static int BornSum(MinionRecord minion) {
        int sum = 0;
        for (int stat = 0; stat < STAT_COUNT; stat++) sum += Part(minion != null ? minion.born : null, stat);
        return sum;
    }

    /// <summary>
    /// True for Keen and Nimble only.
    /// </summary>
    public static bool UsesChancePoints(Passive passive) {
        return passive == Passive.Keen || passive == Passive.Nimble;
    }

    public enum Passive { Might, Vigour, Guard, Keen, Nimble, Recovery }
    /// <summary>
    /// Indexed by Passive; PassiveStrength scales the value by level.
    /// </summary>
    public static readonly float[] PASSIVE_VALUES = { 0.045f, 0.03f, 0.105f, 0.9f, 0.18f, 0.6f };
    /// <summary>
    /// At level 1 an untuned passive gives 20% of its value, rising linearly to the full value at
    /// level 100.
    /// </summary>
    public const float PASSIVE_LEVEL_FLOOR = 0.2f;

    public const string TUNED_PASSIVES_FLAG = "minion_tuned_passives_v1";
    /// <summary>
    /// Might and Vigour keep their untuned values; the other four take different ones, e.g. Keen 85
    /// where the untuned table has 0.9.
    /// </summary>
    private static readonly float[] TUNED_PASSIVE_VALUES = {
        PASSIVE_VALUES[(int)Passive.Might], PASSIVE_VALUES[(int)Passive.Vigour],
        0.18f, 85f, 14f, 0.6f,
    };
    /// <summary>
    /// Per-passive level-1 fraction used instead of the single 0.2 floor when tuned.
    /// </summary>
    private static readonly float[] TUNED_PASSIVE_LEVEL_FLOORS = {
        0.5f, 0.7f, 0.85f, 0.4f, 0.5f, 0.57f,
    };
    /// <summary>
    /// Indexed by ability id; entry 0 is null, so AbilityValue returns 0 for it. E.g. id 3,
    /// "Cleave", has value 0.135 scaling with attack and power 60.
    /// </summary>
    public static readonly Ability[] ABILITIES = {
        null,
        new Ability(0.27f, true, 0, 1, 45, 0f),
        new Ability(0.33f, true, 0, 1, 52, 0f),
        new Ability(0.135f, true, 0, 3, 60, 0f),
        new Ability(0.054f, true, 4, 0, 30, 0.5f),
        new Ability(0.084f, true, 3, 0, 30, 0.6f),
        new Ability(0.048f, true, 6, 0, 30, 0.75f),
        new Ability(0.18f, true, 3, 1, 25, 0.4f),
        new Ability(0.45f, false, 0, 0, 25, 0.5f),
        new Ability(0.06f, true, 4, 3, 25, 0.5f),
        new Ability(0.0027f, true, 0, 0, 20, 0.05f),
        new Ability(0f, false, 0, 1, 20, 0.065f),
        new Ability(0.0033f, true, 0, 1, 20, 0.08f),
    };
    /// <summary>
    /// Special bodies use their BODIES index, shifted up by one past the retired 521, which takes
    /// slot 17; wild bodies start at slot 43. Slot × 2 + colour, mod 6, picks the passive. E.g.
    /// body 548 colour 1: slot 44, 89 mod 6 = 5, Recovery. An unknown body uses slot 0.
    /// </summary>
    public static Passive PassiveOf(int body, int colour) {
        int entry = Array.FindIndex(BODIES, candidate => candidate.Id == body);
        if (body == RETIRED_BONE_CHIMERA)
            entry = 17;
        else if (entry >= 0 && BODIES[entry].Wild)
            entry = 43 + body - 547;
        else if (entry >= 0 && body > RETIRED_BONE_CHIMERA)
            entry += 1;
        return (Passive)((Math.Max(0, entry) * 2 + colour) % PASSIVE_VALUES.Length);
    }

    /// <summary>
    /// Level is clamped to 1..100. E.g. untuned Guard (0.105) is 0.105 × 0.2 = 0.021 at level 1,
    /// 0.105 at level 100 and about 0.0626 at level 50.
    /// </summary>
    public static float PassiveStrength(Passive passive, int level, bool tuned = false) {
        int index = (int)passive;
        float value = tuned ? TUNED_PASSIVE_VALUES[index] : PASSIVE_VALUES[index];
        float floor = tuned ? TUNED_PASSIVE_LEVEL_FLOORS[index] : PASSIVE_LEVEL_FLOOR;
        int clamped = Math.Max(1, Math.Min(100, level));
        return value * (floor + (1f - floor) * (clamped - 1) / 99f);
    }
    /// <summary>
    /// Legacy rule versions (below 1) get a third of the untuned strength; the tuned tables are not
    /// reachable through this method.
    /// </summary>
    public static float PassiveStrengthForVersion(Passive passive, int level, int ruleVersion)
    {
        return ruleVersion < 1 ? PassiveStrength(passive, level) / 3f : PassiveStrength(passive, level);
    }

    /// <summary>
    /// id indexes the table directly, so it must be a real ability id, 1..12.
    /// </summary>
    public static int FightPower(int id, bool wildFightPowerOn) {
        return wildFightPowerOn ? WILD_FIGHT_POWER[id] : ABILITIES[id].Power;
    }
    /// <summary>
    /// Scaling abilities grow linearly with attack, reaching their listed value at 150: Rend (0.27)
    /// at attack 300 gives 0.54. Non-scaling ones such as id 8 return their value unchanged, and
    /// out-of-range ids give 0.
    /// </summary>
    public static float AbilityValue(int abilityId, int attack) {
        Ability a = abilityId > 0 && abilityId < ABILITIES.Length ? ABILITIES[abilityId] : null;
        if (a == null)
            return 0;
        return a.Scales ? a.Value * attack / 150f : a.Value;
    }
    /// <summary>
    /// Legacy rule versions (below 1) get a third of the value.
    /// </summary>
    public static float AbilityValueForVersion(int abilityId, int attack, int ruleVersion)
    {
        return ruleVersion < 1 ? AbilityValue(abilityId, attack) / 3f : AbilityValue(abilityId, attack);
    }
    /// <summary>
    /// 0 common, 1 rare, 2 epic; e.g. 8 gives 1. Only the lower bound is checked.
    /// </summary>
    public static int AbilityRarity(int abilityId) { return abilityId >= 1 ? (abilityId - 1) % ABILITIES_PER_ROLE : -1; }

    /// <summary>
    /// A null item, a null misc_data or an empty array all read as false.
    /// </summary>
    public static bool IsLegacyLootPet(Item item) {
        return item?.misc_data != null && item.misc_data.Length > 0 && item.misc_data[0] == LegacyLootPetJob;
    }

    public const string SERVICES_FLAG = "minion_services_v1";
    /// <summary>
    /// The enum order indexes SERVICE_KEYS, SERVICE_JOBS and SERVICE_OWNED_FLAGS, so those arrays
    /// must stay aligned with it.
    /// </summary>
    public enum Service { Bank, Sell, Travel, Quest }
    public static readonly string[] SERVICE_KEYS = { "bank", "sell", "travel", "quest" };
    public const string SERVICE_PRODUCT_PREFIX = "service_";
    private const int LegacyLootPetJob = 8;
    /// <summary>
    /// Job ids in Service order; ServiceOfJob searches this array, so job 8 (LegacyLootPetJob) maps
    /// to no service.
    /// </summary>
    public static readonly int[] SERVICE_JOBS = { 1, 3, 6, 7 };
    public static readonly string[] SERVICE_OWNED_FLAGS = {
        "minion_service_owned_bank", "minion_service_owned_sell",
        "minion_service_owned_travel", "minion_service_owned_quest",
    };
    public const int MIDDLE_BORN = 16;
    public const int SERVICE_GEM_COST = 949;
    /// <summary>
    /// E.g. Travel gives "service_travel".
    /// </summary>
    public static string ServiceProduct(Service service) {
        return SERVICE_PRODUCT_PREFIX + SERVICE_KEYS[(int)service];
    }
    /// <summary>
    /// Exact, case-sensitive match against each generated product id; null or unknown products
    /// return null.
    /// </summary>
    public static Service? ServiceOfProduct(string product) {
        for (int service = 0; service < SERVICE_KEYS.Length; service++)
            if (product == SERVICE_PRODUCT_PREFIX + SERVICE_KEYS[service])
                return (Service)service;
        return null;
    }
    /// <summary>
    /// E.g. job 6 gives Travel; a job not in SERVICE_JOBS gives null.
    /// </summary>
    public static Service? ServiceOfJob(int job) {
        int index = Array.IndexOf(SERVICE_JOBS, job);
        return index >= 0 ? (Service)index : (Service?)null;
    }
    /// <summary>
    /// Same as the Body overload, but takes an id and returns 0 for an unknown body.
    /// </summary>
    public static int BaseStat(int body, StatKind stat, bool specialStats = true) {
        Body entry = BodyOf(body);
        return entry != null ? BaseStat(entry, (int)stat, specialStats) : 0;
    }
    public static int StatOf(MinionRecord minion, StatKind stat, bool specialStats = true) {
        return Stat(minion, (int)stat, specialStats);
    }

    // A level needs 10 × level kills.
    public const int KILLS_PER_LEVEL_STEP = 10;
    public const int TRAINED_ACTIONS_PER_POINT = 200;
    public const float KNOCKOUT_SECONDS = 60f;
    public const float REGEN_AFTER_SECONDS = 8f;
    public const float REGEN_SECONDS_PER_HIT = 5f;
    public const float GROUND_HIT_SECONDS = 1f;
    public const int SEED_SOUL_ASH = 1;
    public const int SOUL_ASH_BASE = 2;
    public const int SOUL_ASH_LEVELS = 10;
    /// <summary>
    /// Training progress is stored in 5% steps by PackTrainProgress.
    /// </summary>
    public const int TRAIN_PERCENT_STEP = 5;
    /// <summary>
    /// Each stat gets five bits of a packed train code (mask 31), so the four stats use the low 20
    /// bits.
    /// </summary>
    private const int TrainProgressBits = 5;
    private const int TrainProgressMask = (1 << TrainProgressBits) - 1;
    /// <summary>
    /// AbilityInterval divides this by (1 + speed / 100) and clamps the result to MIN..MAX.
    /// </summary>
    public const float ABILITY_INTERVAL_BASE = 16f;
    public const float ABILITY_INTERVAL_MIN = 4f;
    public const float ABILITY_INTERVAL_MAX = 16f;

    /// <summary>
    /// Places 2..9 get "carry_2" to "carry_9"; place 1 and anything past CARRY_MAX give null.
    /// </summary>
    public static string CarryProduct(int place) {
        return place >= 2 && place <= CARRY_MAX
            ? CARRY_PRODUCT_PREFIX + place
            : null;
    }
    /// <summary>
    /// Accepts only the prefix, compared ordinally, plus one character read as a digit. E.g.
    /// "carry_5" gives 5, while "carry_10", "carry_1" and "carry_x" give 0.
    /// </summary>
    public static int CarryProductPlace(string product) {
        if (product == null || product.Length != CARRY_PRODUCT_PREFIX.Length + 1
            || !product.StartsWith(CARRY_PRODUCT_PREFIX,
                                   StringComparison.Ordinal))
            return 0;
        int place = product[CARRY_PRODUCT_PREFIX.Length] - '0';
        return place >= 2 && place <= CARRY_MAX ? place : 0;
    }
    /// <summary>
    /// The step, limited by the room left in the part and in the total, never below 0. E.g. part 2
    /// of 3, total 5 of 6, step 1 gives 1; at total 6 it gives 0.
    /// </summary>
    public static int Grow(int part, int partMax, int total, int totalMax, int step) {
        return Math.Max(0, Math.Min(step,
            Math.Min(partMax - part, totalMax - total)));
    }
    /// <summary>
    /// A cheap ordinal search for the quoted "minion" key skips metadata that cannot hold a caged
    /// minion. The value stored under that key is parsed with Unity's JsonUtility, and the result
    /// is kept only when its body is known. Any exception during extraction or parsing also gives
    /// null.
    /// </summary>
    public static MinionRecord CagedSheet(string metaData) {
        if (string.IsNullOrEmpty(metaData) || metaData.IndexOf("\"" + CAGE_KEY + "\"", StringComparison.Ordinal) < 0)
            return null;
        try {
            string json;
            MinionRecord caged = SeasonalItemTokenEnvelope.ExtractUnknownTopLevelFields(metaData, NO_KEYS).TryGetValue(CAGE_KEY, out json) ? JsonUtility.FromJson<MinionRecord>(json) : null;
            return caged != null && BodyOf(caged.body) != null ? caged : null;
        } catch (Exception) {
            return null;
        }
    }
    /// <summary>
    /// Red wins when both flags are set: 0.08 for red, 0.04 for gold, otherwise 0.
    /// </summary>
    public static float FightBonus(MinionRecord minion) {
        return minion.red ? RED_EGG_FIGHT_BONUS
             : minion.gold ? GOLD_EGG_FIGHT_BONUS : 0f;
    }

    /// <summary>
    /// The bonus becomes a whole percent added to the base before StatFrom doubles it; e.g. base 52
    /// on a red egg becomes 52 + 52 × 8 / 100 = 56. With no bonus the result equals StatOf.
    /// </summary>
    public static int FightStat(MinionRecord minion, StatKind stat, bool specialStats = true) {
        float bonus = FightBonus(minion);
        if (bonus <= 0)
            return StatOf(minion, stat, specialStats);
        Body body = BodyOf(minion.body);
        int kind = body == null ? 0 : BaseStat(body, (int)stat, specialStats);
        return StatFrom(kind + kind * (int)Math.Round(bonus * 100) / 100,
                        minion, (int)stat);
    }

    /// <summary>
    /// Level 5 needs 50 kills; level 0 is treated as 1 and needs 10.
    /// </summary>
    public static int KillsToNextLevel(int level) {
        return KILLS_PER_LEVEL_STEP * Math.Max(1, level);
    }

    /// <summary>
    /// At level 100 returns false and changes nothing. Otherwise counts one kill, and reaching the
    /// threshold resets exp to 0 and raises the level by one.
    /// </summary>
    public static bool AddKill(MinionRecord minion)
    {
        if (minion.level >= 100) return false;
        if (++minion.exp >= KillsToNextLevel(minion.level))
        { minion.exp = 0; minion.level++; }
        return true;
    }

    // 2 + level / 10.
    public static int SoulAshFor(int level) {
        // Level is clamped to 1..100 first, so the result runs from 2 to 12; e.g. level 45 gives
        // 6.
        return SOUL_ASH_BASE + Math.Max(1, Math.Min(100, level)) / SOUL_ASH_LEVELS;
    }

    /// <summary>
    /// Adds exp to the stored kills and levels up repeatedly, carrying the leftover into the next
    /// level; negative exp counts as 0 and leftover at level 100 is discarded. Returns levels
    /// gained. E.g. level 3 holding 20 plus 100: 120 pays 30, 40 and 50 to reach level 6 with 0
    /// left, returning 3.
    /// </summary>
    public static int Infuse(MinionRecord minion, int exp) {
        int start = minion.level;
        long kills = (long)minion.exp + Math.Max(0, exp);
        while (minion.level < 100 && kills >= KillsToNextLevel(minion.level))
        {
            kills -= KillsToNextLevel(minion.level);
            minion.level++;
        }
        minion.exp = minion.level >= 100 ? 0 : kills;
        return minion.level - start;
    }

    /// <summary>
    /// Index 0 means no progress (negative percent); otherwise 1 + percent / 5, so 37% is stored as
    /// 8 and read back as 35%. The index must fit five bits (percent up to 154) or it spills into
    /// the next stat, and bits are ORed, so the slot should be empty beforehand. E.g. stat 1 at 35%
    /// adds 8 &lt;&lt; 5 = 256.
    /// </summary>
    public static int PackTrainProgress(int code, int stat, int percent) {
        int index = percent < 0 ? 0 : 1 + percent / TRAIN_PERCENT_STEP;
        return code | (index << (stat * TrainProgressBits));
    }

    /// <summary>
    /// Reads the complement of code, and only when code is negative, so a value built by
    /// PackTrainProgress must be passed as ~value: ~256 for stat 1 gives (8 − 1) × 5 = 35. A
    /// non-negative code or an empty slot gives -1.
    /// </summary>
    public static int UnpackTrainPercent(int code, int stat) {
        int index = code < 0 ? ((~code) >> (stat * TrainProgressBits)) & TrainProgressMask
                             : 0;
        return index > 0 ? (index - 1) * TRAIN_PERCENT_STEP : -1;
    }
    /// <summary>
    /// A missing or wrongly sized trained array counts as untrained, so training is allowed, and
    /// AddTrained then replaces it with a zeroed array.
    /// </summary>
    public static bool CanTrain(MinionRecord minion, StatKind stat) {
        if (minion.trained == null || minion.trained.Length != STAT_COUNT) return true;
        int sum = 0;
        foreach (int value in minion.trained) sum += value;
        return sum < TRAINED_TOTAL && minion.trained[(int)stat] < TRAINED_PER_STAT;
    }
    /// <summary>
    /// Replacing a wrongly sized array discards its old values before the increment.
    /// </summary>
    public static bool AddTrained(MinionRecord minion, StatKind stat) {
        if (!CanTrain(minion, stat)) return false;
        if (minion.trained == null || minion.trained.Length != STAT_COUNT)
            minion.trained = new int[STAT_COUNT];
        minion.trained[(int)stat]++;
        return true;
    }

    /// <summary>
    /// E.g. speed 0 gives 16, 100 gives 8 and 300 gives 4; negative speed counts as 0, and any
    /// speed of 300 or more stays at the floor of 4.
    /// </summary>
    public static float AbilityInterval(int speed) {
        return Math.Max(ABILITY_INTERVAL_MIN, Math.Min(ABILITY_INTERVAL_MAX,
            ABILITY_INTERVAL_BASE * 100 / (100 + Math.Max(0, speed))));
    }

    public enum AbilityKind
    {
        None,
        Damage,
        Guard,
        Slow,
        Blind,
        Heal,
        Hits,
    }

    /// <summary>
    /// Follows the ABILITY_NAMES layout: Trip and Snare are Slow, Blind is Blind, Soothe and Renew
    /// are Heal, Patch is Hits; ids outside 1..12 are None.
    /// </summary>
    public static AbilityKind KindOf(int abilityId)
    {
        switch (abilityId)
        {
            case 1: case 2: case 3:    return AbilityKind.Damage;
            case 4: case 5: case 6:    return AbilityKind.Guard;
            case 7: case 9:            return AbilityKind.Slow;
            case 8:                    return AbilityKind.Blind;
            case 10: case 12:          return AbilityKind.Heal;
            case 11:                   return AbilityKind.Hits;
            default:                   return AbilityKind.None;
        }
    }

    // 3-12 letters and digits, letter-initial; reserved names are case-insensitive.
    private static readonly Regex NAME_RULE = new Regex("^[A-Za-z][A-Za-z0-9]{2,11}$");
    /// <summary>
    /// Matched against the whole lower-cased name, so "Admin" is refused but "admin1" is allowed.
    /// </summary>
    private static readonly string[] RESERVED_NAMES = { "admin", "gm", "mod", "cyrolin", "system" };
    /// <summary>
    /// Null fails; the pattern's 3..12 length matches NAME_MAX.
    /// </summary>
    public static bool NameValid(string name) {
        return name != null && NAME_RULE.IsMatch(name)
            && Array.IndexOf(RESERVED_NAMES, name.ToLowerInvariant()) < 0;
    }
}
