/// <summary>
/// What a personal hazard update does. Travels as an int. Value 0, and any value not named
/// here, adds or updates the live event.
/// </summary>
public enum PersonalHazardPhase
{
    Clear = 1,
    End,
    Bounce,
    Hit,
}
