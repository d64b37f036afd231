using System;

// One ability of an NPC: its range and timing, the shape it covers, the effect
// it applies and the conditions it leaves behind.
public sealed class NpcAbility
{
    /// <summary>
    /// These are bare public fields with no checks; a new instance starts with null strings and
    /// zero ranges and timings.
    /// </summary>
    public byte   Id;
    public string Name;
    public byte   Clip;
    public float  Range;
    public float  Cooldown;
    public float  CastSeconds;
    public NpcShape Shape;
    public float  Radius;
    public NpcEffect Effect;
    public float  Power;
    public float  Seconds;
    public NpcDot Dot;
    public int    Debuff;
    public int    Debuff2;
    public float  DebuffSeconds;
    public float  Debuff2Seconds;
    public float  RootSeconds;
    public string Look;
    public byte   Next;
}
