/// <summary>
/// Arrow-key steps of the stepped percent sliders in the settings: one stop per press.
/// </summary>
public static class PopupBackdropStep
{
    public const int Percent = 1;

    /// <summary>Where the slider itself goes from current on one arrow press.</summary>
    public static int Native(int current, bool right, int step) => right ? current + step : current - step;
}
