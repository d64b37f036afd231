/// <summary>
/// What an NPC ability does when it lands.
/// </summary>
public enum NpcEffect
{
    Hit,
    Charge,
    Guard,
    Heal,
    Shield,
    Volley,
    LeapBack,
    FireCircle,
    Blink,
    Sweep,
    Comet,
}
