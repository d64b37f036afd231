/// <summary>
/// Kinds of persistent (scroll) buff, one per PlayerBuffData field and in its field order.
/// </summary>
public enum PersistentBuffType
{
    Speed,
    HpRegen,
    MpRegen,
    CritChance,
    CritDamage,
    Dodge,
    AtkSpeed,
    DropRate,
    GoldDrop,
    CdReduction,
    CastingSpeed,
    ExpGain,
    MaxHp,
    MaxMp,
    PDef,
    MDef,
    Damage,
}
