using UnityEngine;

/// <summary>
/// The frame rate cap: the saved FPS limit while playing, a lower rate in menus and while the
/// hero is idle, and none of it while VSync is on. Saved under "FPS" and "desktop_vsync".
/// </summary>
public static class FramePacing
{
    private const string FPS_KEY = "FPS";
    private const string VSYNC_KEY = "desktop_vsync";
    private const int SLOW_FPS = 30;
    private const float IDLE_SECONDS = 30f;

    private static float lastInput;

    public static bool VSyncEnabled => PrefsCache.GetInt(VSYNC_KEY, 0) == 1;

    /// <summary>The saved limit; -1 is unlimited.</summary>
    public static int FpsLimit => PrefsCache.GetInt(FPS_KEY, DefaultFps(Application.isMobilePlatform));

    public static int DefaultFps(bool mobile) => mobile ? 30 : 60;

    public static void SetVSync(bool on)
    {
        PlayerPrefs.SetInt(VSYNC_KEY, on ? 1 : 0);
        PlayerPrefs.Save();
        PrefsCache.Clear();
        ApplySavedVSync();
    }

    public static void ApplySavedVSync()
    {
        QualitySettings.vSyncCount = VSyncEnabled ? 1 : 0;
    }

    public static void SetFpsLimit(int fps)
    {
        PlayerPrefs.SetInt(FPS_KEY, fps);
        PlayerPrefs.Save();
        PrefsCache.Clear();
    }

    /// <summary>The hero acted at this unscaled time, so the game is not idle.</summary>
    public static void NoteInput(float time)
    {
        lastInput = time;
    }

    /// <summary>
    /// Sets the cap for this frame. True when the playing rate applies, false when the rate is
    /// lowered for a menu or for idling.
    /// </summary>
    public static bool Apply(bool menu)
    {
        bool slow = menu || Time.unscaledTime - lastInput > IDLE_SECONDS;
        int limit = FpsLimit;
        int target = VSyncEnabled ? -1
            : slow ? (limit > 0 && limit < SLOW_FPS ? limit : SLOW_FPS)
            : limit;
        if (Application.targetFrameRate != target) Application.targetFrameRate = target;
        return !slow;
    }
}
