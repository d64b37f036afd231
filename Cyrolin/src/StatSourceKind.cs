/// <summary>
/// Where a part of a stat comes from, on the stat sheet. Travels as a byte. The kinds from
/// BaseDirect to MutationBuff are the flat parts summed before bonuses (DerivedStatFormula).
/// </summary>
public enum StatSourceKind : byte
{
    BaseDirect,
    Minion,
    MutationBuff,
    SourceBonus,
    SourceDebuff,
    OptionalField,
    OptionalCurvePoints,
    OptionalChancePoints,
    MinionPassiveBonus,
    MinionChancePoints,
}
