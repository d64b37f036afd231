using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Every enchant group. Awake adds the groups shipped in Resources/Data/enchants after whatever
/// this already holds.
/// </summary>
public class enchantsDB : MonoBehaviour
{
    public List<enchant> enchant_db = new List<enchant>();

    private void Awake() => ItemDatabase.LoadData("enchants", enchant_db);

    /// <summary>
    /// The group that holds the enchant id, or null when none does.
    /// </summary>
    public enchant FetchEnchantBase(int id)
    {
        for (int i = 0; i < enchant_db.Count; i++)
            if (enchant_db[i].IDs.Contains(id)) return enchant_db[i];
        return null;
    }
}
