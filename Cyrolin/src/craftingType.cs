/// <summary>
/// Serializable container whose only content is the enum of crafting professions.
/// </summary>
[System.Serializable]
public class craftingType
{
    public craftingType() { }

    
    public enum profession
    {
		none,
		alchemy,
		handicrafts,
		metalwork,
		weaponry,
		cooking,
        tailoring,
        carpentry,
        leatherworking,
        jewelry
    }
}
