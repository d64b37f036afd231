/// <summary>
/// How a skin can be had.
/// </summary>
public enum SkinAvailability
{
    Purchasable,
    Seasonal,
    LimitedTime,
    Exclusive,
    Hidden,
    Normal,
    Unreleased,
}
