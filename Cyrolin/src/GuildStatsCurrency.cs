/// <summary>
/// Guild statistics currency wire codes, the item ids of gold and gems.
/// </summary>
public enum GuildStatsCurrency
{
    Gold = 7700,
    Gems = 7701,
}
