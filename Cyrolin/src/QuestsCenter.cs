using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Every quest. Awake adds the quests shipped in Resources/Data/quests after whatever this
/// already holds.
/// </summary>
public class QuestsCenter : MonoBehaviour
{
    public List<Quest> QuestDatabase = new List<Quest>();

    /// <summary>The welcome ends at this level even without its last quest.</summary>
    public const int WELCOME_LEVEL = 10;

    /// <summary>World hunts past step 50 come with the same switch as the late tiers.</summary>
    public static bool LateHuntsOn => DifficultyTable.LateTiersOn;

    private void Awake() => ItemDatabase.LoadData("quests", QuestDatabase);

    /// <summary>
    /// A linear scan returning the first quest with the id, or null when none has it.
    /// </summary>
    public Quest FetchQuestByID(int id)
    {
        for (int i = 0; i < QuestDatabase.Count; i++)
            if (QuestDatabase[i]._quest_ID == id) return QuestDatabase[i];
        return null;
    }

    /// <summary>
    /// The welcome counts as claimed once quest 1012 is logged, at level 10, after any rebirth, or
    /// for a hero known to predate the new-hero mark (newHeroMarked false; null when unknown).
    /// </summary>
    public static bool WelcomeClaimed(int level, int rebirths, bool logged1012, bool? newHeroMarked)
    {
        return logged1012 || level >= WELCOME_LEVEL || rebirths > 0 || newHeroMarked == false;
    }

    /// <summary>
    /// The offer rule that comes before any quest log check: welcome quests until the welcome is
    /// claimed, every other quest after it. With early dailies on, daily quests are offered before
    /// it too, from their own minimum level.
    /// </summary>
    public static bool OfferedBeforeLogChecks(Quest quest, bool welcomed, int level = 0, bool earlyDailies = false)
    {
        if (quest == null) return false;
        if (quest.category == Quest.quest_categories.welcome) return !welcomed;
        if (welcomed) return true;
        return earlyDailies && quest.reset_type == Quest.reset_types.daily && level >= quest.min_level_required;
    }
}
