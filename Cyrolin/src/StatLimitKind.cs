/// <summary>
/// How a stat sheet entry's limit applies. Travels as a byte.
/// </summary>
public enum StatLimitKind : byte
{
    None,
    HardCap,
    Floor,
}
