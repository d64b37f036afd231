/*
 * Maps each skill id to the picture its cast, impact, flight and element use. Entries are written
 * once in the ALL table, mostly through the Cast, Hit, Party and World builders, and Build copies
 * them into the ById dictionary when the class is first used. TryGet hands back the whole entry
 * and ElementOf just its element, both reading ById only.
 */
using System.Collections.Generic;

namespace VfxCore
{
    /// <summary>
    /// Where a cast picture stands.
    /// </summary>
    public enum VfxCastAnchor : byte
    {
        Body,   // the caster, the way every effect is drawn elsewhere
        Point,  // the spot the character is planted on
    }

    /// <summary>The element a skill's effect is drawn in.</summary>
    public enum VfxElementFamily : byte
    {
        /// <summary>
        /// None is the default for entries that never set an element.
        /// </summary>
        None, Fire, Ice, Poison,
    }

    /// <summary>
    /// One skill's picture, by id: what the caster plays, what lands on the
    /// target, what flies between them, and which element it shows.
    /// </summary>
    public sealed class VfxSkillEntry
    {
        public int SkillId;

        // What the caster plays as the action.
        public string CastId;
        public int    CastRow;
        public VfxCastAnchor CastAnchor;  // whose spot the picture belongs on

        /// <summary>
        /// Stays -1 unless set; in ALL only 64001 sets it, to 2.5.
        /// </summary>
        public float  CastHold = -1f;
        /// <summary>
        /// 1 unless set; only 63010 enlarges its cast, to 1.5.
        /// </summary>
        public float  CastScale = 1f;
        public bool   CastOwnerOnly;
        public string ImpactId;
        /// <summary>
        /// Row in the impact strip; Hit passes it through, the other builders leave 0.
        /// </summary>
        public int    ImpactRow;
        // Parts of the impact picture to show, as a VfxPart bit mask.
        public byte   ImpactParts;
        // Strip flown from the caster to each target.
        public string FlightId;

        // Travel speed of a flying impact; zero when nothing flies.
        public float  Speed;

        public VfxElementFamily Element;
    }

    /// <summary>Skill id → picture.</summary>
    public static class VfxSkillMap
    {
        /// <summary>
        /// Bits 1 and 2 match VfxDef.Bit for VfxPart.Back and VfxPart.Front, giving 6.
        /// </summary>
        const byte BACK_FRONT = (1 << 1) | (1 << 2);  // back + front

        /// <summary>
        /// Returns the instance stored in ALL, not a copy, so every caller shares it; ids absent
        /// from the table, such as 61002, give false and a null entry.
        /// </summary>
        public static bool TryGet(int skillId, out VfxSkillEntry entry)
        {
            return ById.TryGetValue(skillId, out entry);
        }

        /// <summary>
        /// World entries carry only an element, so 62005 yields Fire here while having no cast or
        /// impact strip; unknown ids yield None.
        /// </summary>
        public static VfxElementFamily ElementOf(int skillId)
        {
            VfxSkillEntry entry;
            return ById.TryGetValue(skillId, out entry) ? entry.Element : VfxElementFamily.None;
        }

        static Dictionary<int, VfxSkillEntry> Build()
        {
            var map = new Dictionary<int, VfxSkillEntry>(ALL.Length);
            // Indexer assignment instead of Add means a repeated id replaces the earlier entry
            // rather than throwing.
            foreach (var entry in ALL) map[entry.SkillId] = entry;
            return map;
        }

        /// <summary>
        /// Cast-only entry: anchored on the body by default, with no impact, flight, speed or
        /// element.
        /// </summary>
        static VfxSkillEntry Cast(int id, string effect, int row)
        {
            return new VfxSkillEntry { SkillId = id, CastId = effect, CastRow = row };
        }

        /// <summary>
        /// cast stays null when omitted, so the entry shows only its impact; point moves the cast
        /// picture to the caster's planted spot, as 62004 does with sk_meteor.
        /// </summary>
        static VfxSkillEntry Hit(int id, string effect, int row, string cast = null,
            bool point = false, float speed = 0f, VfxElementFamily element = VfxElementFamily.None)
        {
            return new VfxSkillEntry
            {
                SkillId = id, CastId = cast,
                CastAnchor = point ? VfxCastAnchor.Point : VfxCastAnchor.Body,
                ImpactId = effect, ImpactRow = row,
                Speed = speed, Element = element,
            };
        }

        // Party effects stand on the spot their sender stands on.
        static VfxSkillEntry Party(int id, string effect)
        {
            // Uses the same strip for cast and impact, shows only the impact's back and front
            // parts, and plants the cast on the sender's spot.
            return new VfxSkillEntry
            {
                SkillId = id, CastId = effect,
                CastAnchor = VfxCastAnchor.Point, ImpactId = effect, ImpactParts = BACK_FRONT,
            };
        }

        /// <summary>
        /// Element only: no cast, impact or flight id, so TryGet succeeds but nothing is named to
        /// draw.
        /// </summary>
        static VfxSkillEntry World(int id, VfxElementFamily element)
        {
            return new VfxSkillEntry { SkillId = id, Element = element };
        }

        /// <summary>
        /// Grouped by class in id ranges 61xxx to 64xxx; entries needing fields the builders do not
        /// cover, such as CastScale, CastHold, CastOwnerOnly or FlightId, are written out as
        /// initializers.
        /// </summary>
        public static readonly VfxSkillEntry[] ALL = new[]
        {
            // ── Warrior, 61xxx.
            Hit(61001, "hit_physical", 0, "sk_whirlwind"),
            Hit(61003, "sk_blade", 2),
            Hit(61004, "sk_dot_shots", 0, speed: 5f),
            Cast(61006, "sk_self_buff", 2),
            Cast(61008, "sk_provoke", 0),
            Hit(61010, "sk_blade", 3, speed: 4f),
            Party(61013, "sk_party_buff"),
            Hit(61016, "sk_blade", 0, speed: 4f),
            Cast(61020, "sk_self_buff", 1),
            Hit(61024, "sk_war_debuff", 0, speed: 4f),
            Hit(61025, "sk_blade", 1),
            Hit(61026, "sk_war_debuff", 1, speed: 4f),
            Hit(61027, "sk_war_debuff", 2),
            Cast(61028, "sk_arrow_deflect", 0),
            Cast(61029, "sk_shields_up", 0),
            // ── Wizard, 62xxx.
            Hit(62001, "sk_fireball", 0, speed: 5f, element: VfxElementFamily.Fire),
            Hit(62002, "sk_flame_missile", 0, speed: 8f, element: VfxElementFamily.Fire),
            Hit(62003, "sk_dot_shots", 1, speed: 5f, element: VfxElementFamily.Fire),
            Hit(62004, "hit_magic", 0, "sk_meteor", point: true, element: VfxElementFamily.Fire),
            World(62005, VfxElementFamily.Fire),
            Hit(62006, "sk_ice", 0, speed: 4f, element: VfxElementFamily.Ice),
            Hit(62007, "sk_ice", 1, speed: 4f, element: VfxElementFamily.Ice),
            Cast(62008, "sk_frozen_hands", 0),
            Hit(62009, "hit_magic", 0, "sk_blizzard", point: true, element: VfxElementFamily.Ice),
            Hit(62010, "sk_ice", 2, speed: 4f, element: VfxElementFamily.Ice),
            Hit(62011, "sk_curse", 0),
            Cast(62012, "sk_self_buff", 3),
            Party(62013, "sk_party_buff"),
            Cast(62014, "sk_quick_cast", 0),
            Cast(62015, "sk_self_buff", 4),
            // ── Hunter, 63xxx.
            Hit(63001, "sk_hunter_shots", 0, speed: 6f),
            Cast(63002, "sk_self_buff", 4),
            // One shot, repeated: the effect flies down each path.
            new VfxSkillEntry { SkillId = 63003, CastId = "sk_multishot",
                ImpactId = "sk_multishot_hit", FlightId = "sk_multishot" },
            Hit(63004, "sk_hunter_shots", 1, speed: 8f),
            Hit(63005, "sk_hunter_shots", 2, speed: 6f),
            Hit(63006, "sk_dot_shots", 2, speed: 6f, element: VfxElementFamily.Poison),
            World(63007, VfxElementFamily.Poison),
            World(63008, VfxElementFamily.Poison),
            World(63009, VfxElementFamily.None),
            new VfxSkillEntry { SkillId = 63010, CastId = "gr_burst_fire",
                CastAnchor = VfxCastAnchor.Point, CastScale = 1.5f,
                Element = VfxElementFamily.Poison },
            Hit(63011, "sk_curse", 1),
            Party(63012, "sk_party_buff"),
            new VfxSkillEntry { SkillId = 63013, CastId = "sk_camouflage", CastOwnerOnly = true },
            Cast(63014, "sk_soul_sacrifice", 0),
            Cast(63015, "sk_self_buff", 2),
            // ── Paladin, 64xxx.
            new VfxSkillEntry { SkillId = 64001, CastId = "sk_final_judgment",
                CastAnchor = VfxCastAnchor.Point, CastHold = 2.5f },
            World(64002, VfxElementFamily.None),
            World(64003, VfxElementFamily.None),
            new VfxSkillEntry { SkillId = 64004, CastId = "sk_linked_hearts",
                ImpactId = "sk_party_buff", ImpactParts = BACK_FRONT },
            new VfxSkillEntry { SkillId = 64005, CastId = "sk_burn_shield",
                ImpactId = "sk_burn_shield", Element = VfxElementFamily.Fire },
            Hit(64006, "sk_holy_light", 0),
            Cast(64007, "sk_heal", 0),
            World(64008, VfxElementFamily.None),
            Hit(64009, "sk_resurrection", 0),
            new VfxSkillEntry { SkillId = 64010, CastId = "sk_cleanse",
                CastAnchor = VfxCastAnchor.Point },
            World(64011, VfxElementFamily.None),
            Hit(64012, "sk_curse", 2, speed: 4f),
            World(64013, VfxElementFamily.None),
            new VfxSkillEntry { SkillId = 64014, CastId = "sk_divine_punishment",
                CastAnchor = VfxCastAnchor.Point },
            Hit(64015, "hit_magic", 0, "sk_consecration", point: true),
        };

        /// <summary>
        /// Must stay after ALL: static field initializers run in textual order, so placed above
        /// ALL, Build would read a null array and type initialization would fail.
        /// </summary>
        static readonly Dictionary<int, VfxSkillEntry> ById = Build();
    }
}
