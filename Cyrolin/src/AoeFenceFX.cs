/// <summary>
/// Look of a fence area effect. Travels as an int.
/// </summary>
public enum AoeFenceFX
{
    flamethrower_fence,
    spark_fence,
}
