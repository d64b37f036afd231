using System.Collections.Generic;

/// <summary>
/// A quest as QuestsCenter lists it. Rewards may grow with the difficulty step (ds) the quest was
/// taken at.
/// </summary>
[System.Serializable]
public class Quest
{
    public int _quest_ID;
    public quest_categories category;
    public quest_types quest_type;
    public reset_types reset_type;
    public int given_by_this_NPC_ID;
    /// <summary>Only the giver takes the quest in and hands it out.</summary>
    public bool AtGiverOnly;
    public int min_level_required;
    public int max_level_allowed = 9000;
    public int required_rebirths;
    /// <summary>A quest that must be logged first; 0 or below means none.</summary>
    public int quest_id_completed_required;
    public int required_difficulty_unlocked;
    public int unlock_difficulty_step;
    /// <summary>The quest is taken at the player's step, kept in its log.</summary>
    public bool step_snapshot;
    public int ladder_rung;
    public List<QuestTask> _tasks_to_complete = new List<QuestTask>();
    public QuestConditions _QuestConditions = new QuestConditions();
    public long exp_awarded;
    public long exp_per_step;
    public long gold_awarded;
    public long gold_per_step;
    public List<int> crates_IDs_awarded = new List<int>();
    /// <summary>Ids 2000 to 2999 name a reward chest.</summary>
    public int rewardID;
    public int title_awarded;

    public enum quest_categories
    {
        normal,
        welcome,
        tier,
        quest_ladder
    }

    public enum quest_types
    {
        alone_quest,
        party_quest
    }

    public enum reset_types
    {
        none,
        daily,
        weekly,
        cooldown
    }

    [System.Serializable]
    public class QuestConditions
    {
        public bool any_condition_used;
        /// <summary>Time limit from acceptance; negative means none.</summary>
        public int Finish_before_in_minutes = -1;
        public bool Fail_on_death;
        public bool Ds_dont_fail_any_ds_wave;
        public bool Ds_dont_contact_poison;
    }

    /// <summary>Quest EXP at a step, scaled for rebirths.</summary>
    public long ExpFor(int ds, int rebirths) => ProgressionLimits.QuestExpForRebirth(exp_awarded + exp_per_step * ds, rebirths);

    public long GoldFor(int ds) => gold_awarded + gold_per_step * ds;
}
