/// <summary>
/// Groups of the stat catalogue, in catalogue order.
/// </summary>
public enum PlayerStatBlock
{
    Resources,
    Offense,
    Defense,
    Utility,
    Attributes,
}
