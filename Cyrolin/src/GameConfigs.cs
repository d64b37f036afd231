/// <summary>
/// Game-wide switches the HUD reads while building its controls.
/// </summary>
public static class GameConfigs
{
    public sealed class Config
    {
        /// <summary>The on-screen stick hides while it is not held (joy_HOR).</summary>
        public bool HideJoystick => UserConfigs.HideJoystickWhenReleased;

        /// <summary>Whether a hidden stick still holds the hero's movement stopped while pressed.</summary>
        public bool HandleJoystickInBackground;
    }

    public static readonly Config GameConfig = new Config();
}
