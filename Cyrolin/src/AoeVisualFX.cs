/// <summary>
/// Look of an area attack burst. Travels as an int.
/// </summary>
public enum AoeVisualFX
{
    thunder_burst,
    blood_burst,
    spark_burst,
    fireball_burst,
    instance_death,
}
