/// <summary>
/// Whether a stat point spend is waiting for the server.
/// </summary>
public enum SpendModelState
{
    Idle,
    Saving,
}
