/// <summary>
/// One world crafting step: the skill, output, timing, state, experience and costs, under a
/// constant capability string.
/// </summary>
public struct WorldCraftStep
{
    public const string CAPABILITY = "world_craft_feedback_v1";

    public ProfessionSkill Skill;
    public int Output;
    public bool IsItem;
    public float Seconds;
    public int State;
    public int Xp;
    public int[] Costs;
}
