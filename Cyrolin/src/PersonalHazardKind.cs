/// <summary>
/// Kinds of personal elemental hazard. Travels as an int.
/// </summary>
public enum PersonalHazardKind
{
    Chaser,
    StormChaser,
    LinkedChasers,
    TriangleChasers,
    Bolt,
    HomingBolt,
    Ricochet,
    Eruption,
    IceLine,
    PoisonCone,
    BloodStrike,
    ChaosBlast,
    SoulTether,
    DeathBurst,
    Lava,
}
