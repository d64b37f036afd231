/// <summary>
/// Holds the lookup table for NPC ability definitions. Rows is built once, when the class is first
/// used, by placing twenty inline rows ahead of BossFightRows.All. Get scans that array for an id.
/// The byte constants are the ids of those inline rows, so callers can write Get(SWORD) instead of
/// a bare number. Some rows name a follow-up through Next: 14 leads to 15, and 15 leads to 16. Rows
/// 17 to 19 are three sizes of the same comet: radius 1.5, 2.25 and 3 with power 0.3, 0.45 and 0.6.
/// Row 20 is its hit row and sets no power.
/// </summary>
public static class NpcAbilities
{
    /// <summary>
    /// Values 1 to 20 equal the Id of the inline row in the same position. MINION_HIT and
    /// MINION_ABILITY have no inline row, so Get finds them only if BossFightRows.All supplies
    /// those ids.
    /// </summary>
    public const byte SWORD = 1;
    public const byte CHARGE = 2;
    public const byte GUARD = 3;
    public const byte MACE = 4;
    public const byte HEAL = 5;
    public const byte SHIELD = 6;
    public const byte ARROW = 7;
    public const byte VOLLEY = 8;
    public const byte LEAP = 9;
    public const byte BOLT = 10;
    public const byte FIRE = 11;
    public const byte BLINK = 12;
    public const byte BM_STRIKE = 13;
    public const byte BM_WAVE = 14;
    public const byte BM_SPIN = 15;
    public const byte BM_SHARDS = 16;
    public const byte BM_COMET_1 = 17;
    public const byte BM_COMET_2 = 18;
    public const byte BM_COMET_3 = 19;
    public const byte BM_COMET_HIT = 20;
    public const byte MINION_HIT = 21;
    public const byte MINION_ABILITY = 22;

    /// <summary>
    /// The inline rows come before the boss rows in the array. If an id appears in both, Get
    /// returns the inline row. Rows are shared instances, so a caller that changes a returned row
    /// changes it for every later lookup.
    /// </summary>
    public static readonly NpcAbility[] Rows = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Concat(new NpcAbility[]
    {
        new NpcAbility { Id = 1, Name = "Sword hit", Clip = 1, Range = 0.9f, Cooldown = 1f, Shape = NpcShape.Target, Effect = NpcEffect.Hit, Power = 1f },
        new NpcAbility { Id = 2, Name = "Charge", Clip = 2, Range = 5f, Cooldown = 12f, CastSeconds = 1f, Shape = NpcShape.Line, Radius = 0.4f, Effect = NpcEffect.Charge, Power = 1.5f, Seconds = 1f, Look = "gr_burst_blood" },
        new NpcAbility { Id = 3, Name = "Guard", Clip = 0, Range = 8f, Cooldown = 10f, Shape = NpcShape.Target, Effect = NpcEffect.Guard, Seconds = 5f, Look = "sk_provoke" },
        new NpcAbility { Id = 4, Name = "Mace hit", Clip = 1, Range = 0.9f, Cooldown = 1.2f, Shape = NpcShape.Target, Effect = NpcEffect.Hit, Power = 1f },
        new NpcAbility { Id = 5, Name = "Heal", Clip = 2, Range = 6f, Cooldown = 15f, CastSeconds = 2f, Shape = NpcShape.Ally, Effect = NpcEffect.Heal, Power = 0.2f, Look = "sk_heal" },
        new NpcAbility { Id = 6, Name = "Shield", Clip = 2, Range = 6f, Cooldown = 14f, CastSeconds = 0.5f, Shape = NpcShape.Ally, Effect = NpcEffect.Shield, Power = 0.1f, Seconds = 4f, Look = "st_shield" },
        new NpcAbility { Id = 7, Name = "Arrow", Clip = 1, Range = 3f, Cooldown = 1.1f, Shape = NpcShape.Target, Effect = NpcEffect.Hit, Power = 1f },
        new NpcAbility { Id = 8, Name = "Volley", Clip = 2, Range = 4.5f, Cooldown = 10f, CastSeconds = 1.5f, Shape = NpcShape.Circle, Radius = 1.25f, Effect = NpcEffect.Volley, Power = 2f, Look = "gr_burst_spark" },
        new NpcAbility { Id = 9, Name = "Leap back", Clip = 0, Range = 1.2f, Cooldown = 8f, Shape = NpcShape.Self, Effect = NpcEffect.LeapBack, Power = 2f },
        new NpcAbility { Id = 10, Name = "Bolt", Clip = 1, Range = 3f, Cooldown = 1.3f, Shape = NpcShape.Target, Effect = NpcEffect.Hit, Power = 1f },
        new NpcAbility { Id = 11, Name = "Fire circle", Clip = 2, Range = 4.5f, Cooldown = 12f, CastSeconds = 1.5f, Shape = NpcShape.Circle, Radius = 1.5f, Effect = NpcEffect.FireCircle, Power = 1.5f, Seconds = 4f, Look = "gr_burst_fire" },
        new NpcAbility { Id = 12, Name = "Blink", Clip = 0, Range = 1.2f, Cooldown = 8f, Shape = NpcShape.Self, Effect = NpcEffect.Blink, Power = 3f, Look = "mo_spawn" },
        new NpcAbility { Id = 13, Name = "Glaive strike", Clip = 1, Range = 1.2f, Cooldown = 0f, Shape = NpcShape.Target, Effect = NpcEffect.Hit, Power = 1f },
        new NpcAbility { Id = 14, Name = "Reaping whirl", Clip = 2, Range = 4f, Cooldown = 14f, CastSeconds = 1f, Shape = NpcShape.Line, Radius = 0.5f, Effect = NpcEffect.Sweep, Power = 1f, Next = 15, Look = "gr_burst_blood" },
        new NpcAbility { Id = 15, Name = "Reaping whirl spin", Clip = 0, Range = 1.6f, Cooldown = 14f, CastSeconds = 1f, Shape = NpcShape.Circle, Radius = 1.6f, Effect = NpcEffect.Sweep, Power = 1f, Next = 16, Look = "gr_burst_blood" },
        new NpcAbility { Id = 16, Name = "Reaping whirl shards", Clip = 0, Range = 2.2f, Cooldown = 14f, CastSeconds = 1f, Shape = NpcShape.Line, Radius = 0.8f, Effect = NpcEffect.Sweep, Power = 1.8f, Look = "gr_burst_blood" },
        new NpcAbility { Id = 17, Name = "Soul Comet", Clip = 0, Range = 25, Cooldown = 25, CastSeconds = 6, Shape = NpcShape.Circle, Radius = 1.5f, Effect = NpcEffect.Comet, Power = 0.3f },
        new NpcAbility { Id = 18, Name = "Soul Comet", Clip = 0, Range = 25, Cooldown = 25, CastSeconds = 6, Shape = NpcShape.Circle, Radius = 2.25f, Effect = NpcEffect.Comet, Power = 0.45f },
        new NpcAbility { Id = 19, Name = "Soul Comet", Clip = 0, Range = 25, Cooldown = 25, CastSeconds = 6, Shape = NpcShape.Circle, Radius = 3, Effect = NpcEffect.Comet, Power = 0.6f },
        new NpcAbility { Id = 20, Name = "Soul Comet hit", Clip = 0, Range = 25, Cooldown = 25, Shape = NpcShape.Circle, Effect = NpcEffect.Comet, Look = "gr_burst_spark" },
    }, BossFightRows.All));

    /// <summary>
    /// Does a linear first-match scan over Rows. Returns null for an id that no row has, so callers
    /// must check the result before using it.
    /// </summary>
    public static NpcAbility Get(byte id)
    {
        foreach (NpcAbility row in Rows)
            if (row.Id == id)
                return row;
        return null;
    }
}
