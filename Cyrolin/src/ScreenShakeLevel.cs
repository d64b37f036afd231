/// <summary>
/// Screen shake setting; the settings list and the stored preference use these values.
/// </summary>
public enum ScreenShakeLevel
{
    Off,
    Low,
    Normal,
}
