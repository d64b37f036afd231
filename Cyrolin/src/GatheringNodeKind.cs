/*
 * A serialisable description of one kind of gathering node. It holds the profession skill it
 * trains, the item it yields, its level requirement, how its success chance grows, XP per success,
 * timings, maps and animation clip names.
 */
using System;

[Serializable]
public sealed class GatheringNodeKind
{
    public int Id;
    public ProfessionSkill Skill;
    public bool Fibre;
    public material.material_translation Item;
    public int NeededLevel;
    public double ChanceAtNeeded;
    public double ChancePerLevel;
    public double ChanceMax;
    public double XpPerSuccess;
    public int Yields;
    public float ActionSeconds;
    public float RegenSeconds;
    // A node can appear on more than one map.
    public string[] Maps;
    public string[] Clips;
    public string ActionClip;
    public string SpawnClip;
    public string VanishClip;
}
