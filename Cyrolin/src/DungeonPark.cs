/// <summary>
/// Holds one public process-wide flag, Parked, which starts true.
/// </summary>
public static class DungeonPark
{
    public static bool Parked = true;
}
