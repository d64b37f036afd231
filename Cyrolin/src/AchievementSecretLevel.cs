/// <summary>
/// How much of a locked achievement is shown: all of it, only its hint, or nothing.
/// </summary>
public enum AchievementSecretLevel
{
    None,
    HintVisible,
    FullyHidden,
}
