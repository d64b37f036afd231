namespace VfxCore
{
    public enum MonsterAttackClip : byte { Attack1, Attack2 }
    public enum MonsterFxPlace : byte { Target, Point, Front, Feet, Shot, Beam,
        Release = Point, Self = Feet, ImpactAnchored = Shot, BeamTarget = Beam }
    public enum MonsterReleaseStep : byte { Wait, Fire, Drop, Release = Fire, Stop = Drop }

    /// <summary>
    /// One effect a monster release starts.
    /// </summary>
    public readonly struct MonsterFxPart
    {
        public readonly MonsterFxPlace Place;
        public readonly string        Id;
        public readonly int            Row;
        public readonly bool           Tier;
        public readonly bool           Facing;
        public readonly int            DelayMs;

        public MonsterFxPart(MonsterFxPlace place, string id, int row, bool tier, bool facing, int delayMs)
        {
            Place = place; Id = id; Row = row; Tier = tier; Facing = facing; DelayMs = delayMs;
        }
    }

    /// <summary>
    /// What one release looks like.
    /// </summary>
    public sealed class MonsterAttackFx
    {
        public readonly int             MobId;
        public readonly MonsterAttackClip Clip;
        public readonly int             Frame;       // release frame, 0-based
        public readonly int             FrameCount;  // attack strip length
        public readonly bool            Close;
        public readonly int[]           Release;     // per-frame MonsterReleaseStep
        public readonly int[]           Front;
        public readonly MonsterFxPart[] Parts;

        public MonsterAttackFx(int mobId, MonsterAttackClip clip, int frame, int frameCount,
            bool close, int[] release, int[] front, MonsterFxPart[] parts)
        {
            MobId = mobId; Clip = clip; Frame = frame; FrameCount = frameCount;
            Close = close; Release = release; Front = front; Parts = parts;
        }

        /// <summary>
        /// The flying hit, if the release has one.
        /// </summary>
        public bool TryShot(out MonsterFxPart shot)
        {
            // Only the first Shot or Beam part in array order is returned; any later flying part
            // is never reported here.
            foreach (var part in Parts)
            {
                // A Beam counts as the flying hit just as a Shot does.
                if (part.Place == MonsterFxPlace.Shot || part.Place == MonsterFxPlace.Beam)
                {
                    shot = part;
                    return true;
                }
            }
            // The default part has Place Target, the first enum value, so the return value, not
            // the out part, tells whether a shot exists.
            shot = default(MonsterFxPart);
            return false;
        }

        /// <summary>
        /// When to add the damage number: the longest delay among the parts
        /// placed on the target. Zero when there is none.
        /// </summary>
        public int HitDelayMs
        {
            get
            {
                // Starting at zero means an empty Parts array or negative delays give zero. For
                // example, Target parts at 120 and 300 ms give 300, and a Shot part at 500 ms is
                // not counted.
                int best = 0;
                foreach (var part in Parts)
                    if (part.Place == MonsterFxPlace.Target && part.DelayMs > best)
                        best = part.DelayMs;
                return best;
            }
        }
    }
}
