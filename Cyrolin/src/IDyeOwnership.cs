/// <summary>
/// Which dyes the player may use. DyeOwnership.Current holds the one in force.
/// </summary>
public interface IDyeOwnership
{
    bool Owns(string dye, bool metal);
    bool OwnsExotic(string dye);
}
