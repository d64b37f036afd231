/// <summary>
/// VIP membership levels numbered upward, with None, value 0, meaning no membership.
/// </summary>
public enum VipTier
{
    None = 0,
    Silver = 1,
    Gold = 2,
    Platinum = 3,
}
