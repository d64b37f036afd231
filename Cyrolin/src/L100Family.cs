/// <summary>
/// Level-100 set families. The value indexes LevelHundredSetNumbers' per-family rows: the four
/// old sets first, then the computed-id families from Abyssal on, the corrupted twins
/// (Bloodpact, Ironhex, Feverbrand) after their clean ones. The last of the
/// LevelHundredSets.FAMILY_COUNT families, 10, has no name.
/// </summary>
public enum L100Family
{
    Cave,
    Onyx,
    Uclese,
    Palladium,
    Abyssal,
    Cinderborn,
    Gravebound,
    Bloodpact,
    Ironhex,
    Feverbrand,
}
