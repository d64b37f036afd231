/// <summary>
/// How rare an achievement is, from Common up.
/// </summary>
public enum AchievementRarity
{
    Common,
    Uncommon,
    Rare,
    Epic,
    Legendary,
}
