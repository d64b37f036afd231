/// <summary>
/// One skill as skillDB lists it. Skill items share the skill's id.
/// </summary>
[System.Serializable]
public class skill
{
    public int SkillID;
    public Stype type;
    public PlayerStats.PlayerClass classRequired;
    public SkillAction action;
    /// <summary>Mana cost before the level bonus.</summary>
    public int baseMana;
    /// <summary>Cooldown and cast time, in seconds.</summary>
    public float cd;
    public float casting;
    /// <summary>
    /// Values filled into the skill's description; the first is its damage or heal multiplier.
    /// </summary>
    public float[] multipliers = new float[0];

    public enum Stype
    {
        none,
        target_damage,
        AOE_damage,
        target_DOT,
        target_debuff,
        AOE_debuff,
        trap,
        selfHeal_over_time,
        AOE_heal,
        selfBuff,
        AOE_buff,
        AOE_cleanse,
        AOE_revive,
        totem_spawn,
        target_action
    }

    public enum SkillAction
    {
        Learn
    }
}
