/// <summary>
/// Fixed numbers for the ascension quest. TitleForStep maps each multiple of 5 from 5 to 50 to
/// titles 150–159 and every other step to 0; IsAvailableAt accepts steps 10 through 49.
/// </summary>
public static class Ascension
{
    public const int QUEST_ID = 1411;
    public const int KILLS_PER_STEP = 25;
    public const int FIRST_STEP = 10;

    public static int TitleForStep(int unlockedStep) { switch (unlockedStep) { case 5: return 150; case 10: return 151; case 15: return 152; case 20: return 153; case 25: return 154; case 30: return 155; case 35: return 156; case 40: return 157; case 45: return 158; case 50: return 159; default: return 0; } }

    public static bool IsAvailableAt(int unlockedStep) => unlockedStep >= FIRST_STEP && unlockedStep < 50;
}
