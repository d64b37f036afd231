using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Every skill. Awake adds the skills shipped in Resources/Data/skills after whatever this
/// already holds.
/// </summary>
public class skillDB : MonoBehaviour
{
    public List<skill> Skills = new List<skill>();

    private void Awake() => ItemDatabase.LoadData("skills", Skills);

    /// <summary>
    /// A linear scan returning the first skill with the id, or null when none has it.
    /// </summary>
    public skill FetchSkillByID(int id)
    {
        for (int i = 0; i < Skills.Count; i++)
            if (Skills[i].SkillID == id) return Skills[i];
        return null;
    }
}
