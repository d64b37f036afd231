/*
 * Holds one monster's identity, set once through the constructor, next to public tuning fields
 * that stay writable, plus a static check for boss ids.
 */
using UnityEngine;

/// <summary>One new-map monster's data.</summary>
public sealed class NewMapMonsterData
{
    public int Id { get; }
    public string Name { get; }
    /// <summary>
    /// Built from Id on every read, so id 305 gives "mob.name.305".
    /// </summary>
    public string NameKey => "mob.name." + Id;
    public int Level { get; }
    public float[] Stats;
    public float AttackSpeed;
    public float AttackRange;
    public float RespawnTime;
    public float AggroArea = 2f;
    public int Behaviour { get; }

    public NewMapMonsterData(int id, string name, int level, int behaviour)
    {
        Id = id;
        Name = name;
        Level = level;
        Behaviour = behaviour;
    }
}

/// <summary>Which new-map monsters count as bosses.</summary>
public static class NewMapsBossLoot
{
    public static bool IsBoss(int id)
    {
        // Exactly six ids return true, and any other id, negatives included, returns false.
        switch (id)
        {
            case 305: case 315: case 325: case 345: case 346: return true;
            case 369: return true;
            default: return false;
        }
    }
}
