using System.Linq;
using UnityEngine;

/// <summary>
/// Player-chosen game window size on PC, remembered across launches, falling back to a
/// desktop-derived default. Window indices 0-3 and 6-23 are 16:9 multiples of 320x180;
/// index 4 is Fullscreen and index 5 the window sized from the desktop's own width.
/// </summary>
public static class WindowResolution
{
    public const string PrefKey = "window_resolution";
    internal const string LastWindowedKey = "window_resolution_last_windowed";
    public const string HintKey = "window_size_hint_done";
    const int LegacySizeCount = 4;
    // 24 steps top out at 7680x4320.
    const int MaxStep = 24;
    const int PortraitWindowIndex = 5; // sized from the desktop's own width
    const float SixteenByNineTolerance = 0.01f;
    // Taskbar plus title bar: room a window must leave below the desktop's height.
    const int DesktopHeadroom = 80;
    const float ResizeSettleSeconds = 0.5f;
    static readonly Vector2Int Step = new Vector2Int(320, 180);
    public static int FullscreenIndex => 4;
    // Window sizes skip 4 (Fullscreen) and 5 (the desktop-width window).
    static readonly int[] WindowIndices = Enumerable.Range(0, 4).Concat(Enumerable.Range(6, 18)).ToArray();
    static bool IsWindowSize(int index) => System.Array.IndexOf(WindowIndices, index) >= 0;
    /// <summary>
    /// Indices below 4 scale by index+3 and the rest by index+1. So 0-3 give 960x540 to 1920x1080,
    /// 6 gives 2240x1260 with no gap where 4 and 5 are skipped, and 23 gives 7680x4320.
    /// </summary>
    static Vector2Int SizeOf(int index) => Step * (index < LegacySizeCount ? index + 3 : index + 1);

    public static string Label(int index)
    {
        if (index == FullscreenIndex) return ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.fullscreen", "Fullscreen");
        // Index 5 has no fixed size; its label follows the current desktop width.
        var size = index == PortraitWindowIndex ? PortraitSize(Screen.currentResolution.width) : SizeOf(index);
        return $"{size.x} x {size.y}";
    }

    /// <summary>
    /// Fullscreen always fits. The desktop-width window fits only on a portrait desktop
    /// whose size matches no catalog window. Catalog windows fit when they leave
    /// DesktopHeadroom below the desktop's height and pass the text floor.
    /// </summary>
    public static bool Fits(int index, int desktopWidth, int desktopHeight) =>
        index == FullscreenIndex
            || (index == PortraitWindowIndex && desktopWidth < desktopHeight && PortraitDefaultIndex(desktopWidth) == index && PassesTextFloor(PortraitSize(desktopWidth)))
            || (IsWindowSize(index) && SizeOf(index).x <= desktopWidth
                && SizeOf(index).y + DesktopHeadroom <= desktopHeight
                && PassesTextFloor(SizeOf(index)));

    /// <summary>
    /// A size passes when both dimensions reach UiScale.MinWindowPixels.
    /// </summary>
    public static bool PassesTextFloor(Vector2Int size) =>
        size.x >= UiScale.MinWindowPixels.x && size.y >= UiScale.MinWindowPixels.y;

    /// <summary>
    /// Grows a size up to the minimum window, never shrinks it.
    /// </summary>
    public static Vector2Int Snapped(Vector2Int size) => Vector2Int.Max(size, UiScale.MinWindowPixels);

    /// <summary>
    /// Grows a window smaller than the minimum back up to it; other modes are left alone.
    /// </summary>
    public static void SnapToMinimum()
    {
        if (Screen.fullScreenMode != FullScreenMode.Windowed) return;
        var window = new Vector2Int(Screen.width, Screen.height);
        var snapped = Snapped(window);
        // Calls SetResolution only when some dimension is below the minimum.
        if (snapped != window) Screen.SetResolution(snapped.x, snapped.y, FullScreenMode.Windowed);
    }

    /// <summary>
    /// Portrait desktops get their portrait default when it fits, 16:9 desktops get
    /// Fullscreen, and all others the largest window that fits.
    /// </summary>
    public static int DefaultIndex(int desktopWidth, int desktopHeight)
    {
        if (desktopWidth < desktopHeight && Fits(PortraitDefaultIndex(desktopWidth), desktopWidth, desktopHeight))
            return PortraitDefaultIndex(desktopWidth);
        // Cross-multiplied aspect test within 1%. 1920x1080 gives exactly 1 and 1366x768 about
        // 1.0005, so both count as 16:9.
        if (Mathf.Abs(desktopWidth * 9f / (desktopHeight * 16f) - 1f) <= SixteenByNineTolerance)
            return FullscreenIndex;
        return LargestWindow(desktopWidth, desktopHeight);
    }

    static int LargestWindow(int desktopWidth, int desktopHeight) =>
        Enumerable.Where(Choices(desktopWidth, desktopHeight), index => index != FullscreenIndex).DefaultIfEmpty(FullscreenIndex).Last();

    /// <summary>
    /// Falls back to the resolution-dependent default whenever the size can't apply as is.
    /// </summary>
    public static int Choose(int saved, int desktopWidth, int desktopHeight) =>
        !Fits(saved, desktopWidth, desktopHeight) ? DefaultIndex(desktopWidth, desktopHeight) : saved;

    // Fitting windows ordered by width, with Fullscreen always last.
    public static int[] Choices(int desktopWidth, int desktopHeight) => WindowIndices
        .Append(PortraitWindowIndex)
        .Where(i => Fits(i, desktopWidth, desktopHeight))
        .OrderBy(i => i == PortraitWindowIndex ? desktopWidth : SizeOf(i).x)
        .Append(FullscreenIndex)
        .ToArray();

    /// <summary>
    /// Catalog sizes open windowed; anything else takes the desktop's size, borderless
    /// for Fullscreen.
    /// </summary>
    public static (Vector2Int, FullScreenMode) RequestFor(int index, int desktopWidth, int desktopHeight)
    {
        if (IsWindowSize(index)) return (SizeOf(index), FullScreenMode.Windowed);
        // Fullscreen and the desktop-width window take their size here. On a portrait desktop that
        // is the 16:9 strip of the desktop's width, not the whole desktop.
        var size = desktopWidth < desktopHeight ? PortraitSize(desktopWidth) : new Vector2Int(desktopWidth, desktopHeight);
        var mode = index == FullscreenIndex ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
        return (size, mode);
    }

    public static int[] CurrentChoices => Choices(Screen.currentResolution.width, Screen.currentResolution.height);
    public static int Saved => Choose(PlayerPrefs.GetInt(PrefKey, -1), Screen.currentResolution.width, Screen.currentResolution.height);

    /// <summary>
    /// Any mode other than windowed reads as Fullscreen; a window reads as its own catalog
    /// size, else as the saved pick.
    /// </summary>
    public static int Shown => ShownFor(Screen.fullScreenMode, Screen.width, Screen.height, Saved);

    public static int ShownFor(FullScreenMode mode, int width, int height, int saved)
    {
        if (mode != FullScreenMode.Windowed) return FullscreenIndex;
        var index = WindowIndexOf(new Vector2Int(width, height));
        return index < 0 ? saved : index;
    }

    public static string ShownLabel => LabelFor(Screen.fullScreenMode, Screen.width, Screen.height);

    public static string LabelFor(FullScreenMode mode, int width, int height)
    {
        if (mode == FullScreenMode.Windowed) return $"{width} x {height}";
        return Label(FullscreenIndex);
    }

    public static void Set(int index)
    {
        PlayerPrefs.SetInt(PrefKey, index);
        PlayerPrefs.Save();
        // Goes through Saved, so a pick that doesn't fit this desktop applies the default while
        // the raw pick stays stored.
        Apply(Saved);
    }

    /// <summary>
    /// Leaving windowed mode remembers the current window first, when it still fits.
    /// Returning restores the remembered window, else the largest window that fits.
    /// </summary>
    internal static void SetWindowed(bool windowed)
    {
        var display = Screen.currentResolution;
        var shown = Shown;
        // In a fullscreen mode the screen size says nothing about the window, so the stored pick
        // is read raw instead.
        var saved = shown == FullscreenIndex ? PlayerPrefs.GetInt(PrefKey, -1) : shown;
        var remembered = saved != FullscreenIndex && Fits(saved, display.width, display.height);
        if (!windowed)
        {
            // A stale or missing pick leaves the earlier last-window entry in place rather than
            // overwriting it.
            if (remembered) PlayerPrefs.SetInt(LastWindowedKey, saved);
            PlayerPrefs.Save();
            Set(FullscreenIndex);
            return;
        }
        // Prefers the pick that was just on screen, then the one stored when windowed mode was
        // left.
        var fallback = ChooseWindowed(remembered ? saved : PlayerPrefs.GetInt(LastWindowedKey, -1), display.width, display.height);
        // When no window fits, LargestWindow returns Fullscreen and nothing is applied, so the
        // current mode stays.
        if (fallback != FullscreenIndex) Set(fallback);
    }

    // A stale pick (or no remembered window at all) falls back to the largest window
    // that fits.
    internal static int ChooseWindowed(int last, int desktopWidth, int desktopHeight) =>
        last != FullscreenIndex && Fits(last, desktopWidth, desktopHeight) ? last : LargestWindow(desktopWidth, desktopHeight);

    /// <summary>
    /// The hint is due when a window is narrower than the largest window this desktop
    /// supports. Parameterized rather than reading Screen directly.
    /// </summary>
    public static bool HintDue(FullScreenMode mode, int width, int desktopWidth, int desktopHeight)
    {
        var largest = LargestWindow(desktopWidth, desktopHeight);
        // The desktop-width window has no SizeOf entry; its width is the desktop width.
        return mode == FullScreenMode.Windowed && largest != FullscreenIndex && width < (largest == PortraitWindowIndex ? desktopWidth : SizeOf(largest).x);
    }

    public static bool TakeHint(FullScreenMode mode, int width, int desktopWidth, int desktopHeight)
    {
        // Checked before HintDue so a hint already shown is never returned again. It is marked
        // seen only when it is actually due.
        if (PlayerPrefs.GetInt(HintKey, 0) == 1) return false;
        if (!HintDue(mode, width, desktopWidth, desktopHeight)) return false;
        MarkHintSeen();
        return true;
    }

    public static void MarkHintSeen()
    {
        if (PlayerPrefs.GetInt(HintKey, 0) == 1) return;
        PlayerPrefs.SetInt(HintKey, 1);
        PlayerPrefs.Save();
    }

    public static void HintOnce(UIWarningsHandlers notices)
    {
        var display = Screen.currentResolution;
        if (notices == null || !TakeHint(Screen.fullScreenMode, Screen.width, display.width, display.height)) return;
        notices.UpdateLocalizedInfoTimed(() => ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.window.hint", "Bigger window: Settings > PC"), 6f);
    }

    /// <summary>
    /// Clears the remembered choice, the last window and the hint, then applies the
    /// default.
    /// </summary>
    public static void ResetToDefaults()
    {
        PlayerPrefs.DeleteKey(PrefKey);
        PlayerPrefs.DeleteKey(LastWindowedKey);
        PlayerPrefs.DeleteKey(HintKey);
        PlayerPrefs.Save();
        Apply(Saved);
    }

    /// <summary>
    /// Reapplies the current saved pick without touching anything else.
    /// </summary>
    public static void ReloadSaved() => Apply(Saved);

    /// <summary>
    /// Multiplies in long so very wide desktops can't overflow, and floors at 1 so a tiny width
    /// never yields a zero height. A width of 1080 gives 1080x607.
    /// </summary>
    static Vector2Int PortraitSize(int width) => new Vector2Int(width, Mathf.Max(1, (int)((long)width * 9L / 16L)));

    static int PortraitDefaultIndex(int desktopWidth)
    {
        // A portrait size that equals a catalog window maps to that catalog index, so index 5 only
        // covers sizes the catalog lacks.
        var index = WindowIndexOf(PortraitSize(desktopWidth));
        return index < 0 ? PortraitWindowIndex : index;
    }

    // -1 when there's no match, the same sentinel as "no saved value".
    static int WindowIndexOf(Vector2Int size) => Enumerable.Where(WindowIndices, i => SizeOf(i) == size).DefaultIfEmpty(-1).First();

    static void Apply(int index)
    {
        var display = Screen.currentResolution;
        var (size, mode) = RequestFor(index, display.width, display.height);
        Screen.SetResolution(size.x, size.y, mode);
        LogResizeResult(size, mode, NextResize());
    }

    /// <summary>
    /// Applies the saved size before the first scene loads.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void ApplyAtStart() => Apply(Saved);

    /// <summary>
    /// Reports whether the OS granted the requested size and mode.
    /// </summary>
    public static string ResizeReport(Vector2Int size, FullScreenMode mode, int width, int height, FullScreenMode actualMode) =>
        $"{(width == size.x && height == size.y && actualMode == mode ? "[INFO]" : "[WARNING]")}[Client][WindowResolution][Apply] requested {size.x}x{size.y} {mode}, got {width}x{height} {actualMode}";

    /// <summary>
    /// Generation counter shared by every Apply; each request bumps it before its log starts
    /// waiting.
    /// </summary>
    static int lastResize;

    /// <summary>
    /// Claims the next resize generation.
    /// </summary>
    public static int NextResize() => ++lastResize;

    public static bool IsLatestResize(int request) => request == lastResize;

    /// <summary>
    /// Waits for the resize to settle, then logs the outcome only if no newer request has
    /// superseded this one.
    /// </summary>
    static async void LogResizeResult(Vector2Int size, FullScreenMode mode, int request)
    {
        // Uses real time rather than scaled time, so a paused or slowed game still reaches the
        // log.
        var until = Time.realtimeSinceStartup + ResizeSettleSeconds;
        while (Time.realtimeSinceStartup < until) await Awaitable.NextFrameAsync();
        // Older requests still wake after their delay, but only the newest logs, so rapid changes
        // produce a single report.
        if (!IsLatestResize(request)) return;
        var report = ResizeReport(size, mode, Screen.width, Screen.height, Screen.fullScreenMode);
        // Severity comes only from the report's prefix, so ResizeReport must keep [WARNING] or
        // [INFO] at the very start.
        if (report.StartsWith("[WARNING]")) Debug.LogWarning(report);
        else Debug.Log(report);
    }
}
