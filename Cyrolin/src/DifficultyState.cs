/// <summary>
/// Holds one snapshot of five difficulty counters. Accept overwrites all five together and sets
/// HasServerValue; Reset zeroes them and clears it, so the flag shows whether the values came from
/// Accept since the last Reset.
/// </summary>
public sealed class DifficultyState
{
    public int Step { get; private set; }
    public int Unlocked { get; private set; }
    public int Kills { get; private set; }
    public int QualityLimit { get; private set; }
    public int TableVersion { get; private set; }
    public bool HasServerValue { get; private set; }

    /// <summary>
    /// Each argument is stored exactly as given, with no range checks, so zero or negative values
    /// are kept.
    /// </summary>
    public void Accept(int step, int unlocked, int kills, int qualityLimit, int tableVersion)
    {
        Step = step;
        Unlocked = unlocked;
        Kills = kills;
        QualityLimit = qualityLimit;
        TableVersion = tableVersion;
        HasServerValue = true;
    }

    public void Reset()
    {
        Step = 0;
        Unlocked = 0;
        Kills = 0;
        QualityLimit = 0;
        TableVersion = 0;
        HasServerValue = false;
    }
}
