/*
 * Answers whether a guidance step should wait because a reward, notice or achievement popup is
 * showing, and whether any window is open. The window check tries cheap flags and the HUD panel
 * first. Only after those does it rescan the panels, at most once every WINDOW_SCAN_SECONDS,
 * keeping the result in shared static fields.
 */
using Cyrolin.UI;
using Cyrolin.UI.Hud;
using UnityEngine;
using UnityEngine.UIElements;

public static class MessageOrder
{
    public const float WINDOW_SCAN_SECONDS = 0.2f;
    public const string WindowClass = "ll-window-panel";
    /// <summary>
    /// Unscaled time before which WindowOpen returns the cached windowOpen; negative infinity
    /// forces a rescan on the next call.
    /// </summary>
    private static float nextWindowScan = float.NegativeInfinity;
    private static bool windowOpen;
    internal static int documentTreeQueries;

    public static bool RewardsShowing => RewardNotification.IsShowing;

    public static bool NoticeShowing(ObjectHelper helper)
    {
        UIWarningsHandlers notices = helper != null ? helper.NotificationHandler : null;
        // A null helper or handler means no notice, and a notice counts only while the HUD owns
        // notices.
        return notices != null && notices.HudOwnsNotices && notices.Notices.Current != null;
    }

    public static bool AchievementShowing => AchievementNotificationController.IsShowing;

    public static bool StepWaits(ObjectHelper helper)
    {
        return RewardsShowing || NoticeShowing(helper) || AchievementShowing;
    }

    public static bool WindowOpen(
        ObjectHelper helper,
        UIDocument ignore = null)
    {
        if (ItemsWindowController.IsOpen
            || PlayerStatsPanelController.IsOpen)
        {
            return true;
        }
        HudRuntimeController hud = helper != null
            ? helper.GetComponent<HudRuntimeController>()
            : null;
        if (hud != null
            && hud.View != null
            && !string.IsNullOrEmpty(hud.View.OpenPanel))
        {
            return true;
        }
        // Between scans the last result is returned, so a window that has closed can still read as
        // open for up to 0.2 seconds; ForgetWindows skips that wait.
        if (Time.unscaledTime < nextWindowScan)
        {
            return windowOpen;
        }
        nextWindowScan = Time.unscaledTime + WINDOW_SCAN_SECONDS;
        windowOpen = PanelWindowSizing.AnyWindowVisible();
        return windowOpen;
    }

    public static void ForgetWindows()
    {
        nextWindowScan = float.NegativeInfinity;
    }

    public static bool Shown(VisualElement element)
    {
        return PanelWindowSizing.OnScreen(element);
    }
}
