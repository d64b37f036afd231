/// <summary>
/// What an achievement is about; the same order as the first title categories.
/// </summary>
public enum AchievementCategory
{
    Combat,
    Economy,
    Progression,
    Exploration,
    Social,
}
