/*
 * Routes arena queue and match events to the arena UI, acting as a single scene-wide instance
 * reached through Instance. Awake keeps the first copy and destroys any later one, and OnDestroy
 * clears the reference only when the registered copy goes. Most handlers log and forward one call
 * to ArenaPanelController.Instance, dropping the event with a warning if that panel is absent. A
 * match cancellation instead localizes a reason, hides the match-found overlay, resets the panel's
 * queue state and shows the reason as a notification.
 */
using UnityEngine;

public class ArenaClientProtocol : MonoBehaviour
{
    public static ArenaClientProtocol Instance { get; private set; }
    private string _sceneName;
    /// <summary>
    /// A reason is encoded as "key|arg1|arg2…". The key is localized, using itself as the fallback,
    /// and the remaining pieces fill its placeholders; e.g. "k|3|5" formats the text of k with
    /// {0}=3 and {1}=5. A null or empty reason is returned unchanged.
    /// </summary>
    public static string LocalizeReason(string reason)
    {
        if (string.IsNullOrEmpty(reason)) return reason;
        var parts = reason.Split('|');
        var text = ArmoryLocalizationHelper.LocalizeWithFallback(parts[0], parts[0]);
        // With no arguments the text skips string.Format, so braces in it are left as they are.
        if (parts.Length == 1) return text;
        var args = new object[parts.Length - 1];
        System.Array.Copy(parts, 1, args, 0, args.Length);
        // If the text needs more arguments than were sent, or is malformed, the unformatted
        // localized text is shown instead.
        try { return string.Format(text, args); } catch (System.FormatException) { return text; }
    }

    void Awake()
    {
        // A duplicate destroys its whole GameObject, not just this component.
        if (Instance != null && Instance != this) { Destroy(gameObject); return; }
        Instance = this;
        // The scene name is cached once and used only as a log prefix.
        _sceneName = base.gameObject.scene.name;
    }

    public void HandleQueueJoined(ArenaQueueType queueType, int count)
    {
        Debug.Log("[INFO][" + _sceneName + "][ArenaClientProtocol][HandleQueueJoined] Routing queue event...");
        // The event is not stored for later, so a panel created afterwards never sees it.
        if (ArenaPanelController.Instance == null) { Debug.LogWarning("[WARNING][" + _sceneName + "][ArenaClientProtocol][HandleQueueJoined] ArenaPanelController not found"); return; }
        ArenaPanelController.Instance.OnQueueJoined(queueType, count);
    }

    public void HandleQueueLeft()
    {
        Debug.Log("[INFO][" + _sceneName + "][ArenaClientProtocol][HandleQueueLeft] Routing queue event...");
        if (ArenaPanelController.Instance == null) { Debug.LogWarning("[WARNING][" + _sceneName + "][ArenaClientProtocol][HandleQueueLeft] ArenaPanelController not found"); return; }
        ArenaPanelController.Instance.OnQueueLeft();
    }

    public void HandleQueueRejected(string reason)
    {
        Debug.Log("[INFO][" + _sceneName + "][ArenaClientProtocol][HandleQueueRejected] Routing queue event...");
        if (ArenaPanelController.Instance == null) { Debug.LogWarning("[WARNING][" + _sceneName + "][ArenaClientProtocol][HandleQueueRejected] ArenaPanelController not found"); return; }
        ArenaPanelController.Instance.OnQueueRejected(reason);
    }

    public void HandleMatchFound(ArenaMatchData matchPreview)
    {
        Debug.Log("[INFO][" + _sceneName + "][ArenaClientProtocol][HandleMatchFound] Routing queue event...");
        if (ArenaPanelController.Instance == null) { Debug.LogWarning("[WARNING][" + _sceneName + "][ArenaClientProtocol][HandleMatchFound] ArenaPanelController not found"); return; }
        ArenaPanelController.Instance.OnMatchFound(matchPreview);
    }

    public void HandleMatchCancelled(string reason)
    {
        // A blank reason falls back to a generic localized cancellation message.
        string displayReason = string.IsNullOrWhiteSpace(reason)
            ? ArmoryLocalizationHelper.LocalizeWithFallback("ui.arena.arena.match.cancelled", "Arena match cancelled")
            : LocalizeReason(reason);
        Debug.LogWarning("[WARNING][" + _sceneName + "][ArenaClientProtocol][HandleMatchCancelled] Match cancelled: " + displayReason);

        // The three cleanup steps are independent, so a missing overlay, panel or notifier only
        // logs and the remaining steps still run.
        if (ArenaMatchFoundOverlay.Instance != null) ArenaMatchFoundOverlay.Instance.Hide();
        else Debug.LogWarning("[WARNING][" + _sceneName + "][ArenaClientProtocol][HandleMatchCancelled] ArenaMatchFoundOverlay not found");

        // Cancellation reuses the queue-left path to return the panel to its idle state.
        if (ArenaPanelController.Instance != null) ArenaPanelController.Instance.OnQueueLeft();
        else Debug.LogWarning("[WARNING][" + _sceneName + "][ArenaClientProtocol][HandleMatchCancelled] ArenaPanelController not found");

        if (ObjectHelper.Current != null && ObjectHelper.Current.NotificationHandler != null) ObjectHelper.Current.NotificationHandler.UpdateInfo(displayReason);
        else Debug.LogWarning("[WARNING][" + _sceneName + "][ArenaClientProtocol][HandleMatchCancelled] NotificationHandler not found");
    }

    public void HandleQueueCountUpdate(int count)
    {
        Debug.Log("[INFO][" + _sceneName + "][ArenaClientProtocol][HandleQueueCountUpdate] Routing queue event...");
        if (ArenaPanelController.Instance == null) { Debug.LogWarning("[WARNING][" + _sceneName + "][ArenaClientProtocol][HandleQueueCountUpdate] ArenaPanelController not found"); return; }
        ArenaPanelController.Instance.OnQueueCountUpdate(count);
    }

    /// <summary>
    /// The check stops a destroyed duplicate from clearing the live instance's reference.
    /// </summary>
    void OnDestroy() { if (Instance == this) Instance = null; }
}
