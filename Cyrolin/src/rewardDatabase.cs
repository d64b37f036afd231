using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Reward chests by id. Awake adds the chests shipped in Resources/Data/rewards after whatever
/// this already holds.
/// </summary>
public class rewardDatabase : MonoBehaviour
{
    public List<rewards> rewards_list = new List<rewards>();

    private void Awake() => ItemDatabase.LoadData("rewards", rewards_list);

    /// <summary>
    /// A linear scan returning the first chest with the id, or null when none has it.
    /// </summary>
    public rewards FetchRewards_by_chestID(int chestID)
    {
        for (int i = 0; i < rewards_list.Count; i++)
            if (rewards_list[i].ID == chestID) return rewards_list[i];
        return null;
    }
}
