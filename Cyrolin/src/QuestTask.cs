/// <summary>
/// One objective of a quest: what to do (task_type), to which ids (objectives_meta_data) and how
/// often.
/// </summary>
[System.Serializable]
public class QuestTask
{
    public int task_id;
    public task_types task_type;
    /// <summary>Monster, NPC, material or slot ids; -1 stands for the quest's own step.</summary>
    public int[] objectives_meta_data = new int[0];
    public int required_amount;
    public int amount_per_step;

    public enum task_types
    {
        kill,
        npc_talk,
        material_collection,
        material_hand_in,
        item_equipped,
        level_reached,
        pve_kill_x_y_times,
        difficulty_kill,
        pvp_kill,
        arena_pvp_kill,
        online_time,
        collect_gold
    }

    public int RequiredAmount(int ds) => required_amount + amount_per_step * ds;

    public bool Matches(int id, int ds)
    {
        if (objectives_meta_data == null) return false;
        foreach (int objective in objectives_meta_data)
            if ((objective == -1 ? ds : objective) == id) return true;
        return false;
    }
}
