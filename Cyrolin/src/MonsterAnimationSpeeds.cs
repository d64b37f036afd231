/*
 * Holds one mob's animation speed multipliers for idle, walking, attack and death; 1 plays at
 * normal speed.
 */
using UnityEngine;

[System.Serializable]
internal class MonsterAnimationSpeeds
{
    public int MobID;
    public float IdleSpeedMultiplier = 1f;
    public float WalkSpeedMultiplier = 1f;
    public float AttackSpeedMultiplier = 1f;
    public float DeathSpeedMultiplier = 1f;
}
