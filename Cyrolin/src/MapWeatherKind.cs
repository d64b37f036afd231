/// <summary>
/// Weather on a map, sent by the server as a byte. The name is the weather part of the ambience profile id (Ambience.WeatherId).
/// </summary>
public enum MapWeatherKind
{
    None,
    RainStorm,
}
