using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Manages UI Toolkit-based achievement unlock notifications
/// Displays animated achievement notifications that slide in from the side of the screen.
/// Single instance; callers queue notifications via ShowUnlockNotification.
/// </summary>
public class AchievementNotificationController : MonoBehaviour
{
    private class PendingNotification
    {
        public int achievementID;
        public int tier;
        public bool isGuild;
        // Pre-resolved data: when set, the notification is rendered directly from this payload
        // instead of the local player's progress dict
        public ClientAchievementData preResolvedData;
    }

    [Header("UI References")]
    [SerializeField] private UIDocument uiDocument;
    [SerializeField] private VisualTreeAsset notificationAsset;

    [Header("Settings")]
    [SerializeField] private float displayDuration = 5f;
    [SerializeField] private float slideInDuration = 0.3f;
    [SerializeField] private float slideOutDuration = 0.3f;

    private Queue<PendingNotification> _pendingNotifications = new Queue<PendingNotification>();
    private VisualElement _root; // The UI panel root
    private VisualElement _notificationContainer; // Contains stacked notifications
    private VisualElement _filterContainer; // Achievement dashboard filter chips
    private bool _isShowingNotification = false;

    public static AchievementNotificationController Instance { get; private set; }

    // True while at least one notification is on screen (the queue may already have finished dequeuing).
    public static bool IsShowing => Instance != null
        && Instance.isActiveAndEnabled
        && Instance._notificationContainer != null
        && Instance._notificationContainer.childCount > 0;

    private void Awake()
    {
        // Any later duplicate destroys its whole GameObject, leaving the first instance in place.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
    }

    private void Start()
    {
        InitializeUI();
    }

    private void OnEnable()
    {
        TryStartNotificationQueue();
    }

    /// <summary>
    /// The queue is kept, so pending items resume on the next OnEnable. The item being shown was
    /// already dequeued and is dropped.
    /// </summary>
    private void OnDisable()
    {
        // Stopping the coroutines leaves the showing flag stale, so reset it and release the UI.
        StopAllCoroutines();
        _isShowingNotification = false;
        ReleaseUI();
    }

    private void ReleaseUI()
    {
        _root?.UnregisterCallback<GeometryChangedEvent>(OnNotificationGeometryChanged);
        _filterContainer?.UnregisterCallback<GeometryChangedEvent>(OnNotificationGeometryChanged);
        if (_notificationContainer != null)
        {
            // Each child is unbound before the container is disposed and cleared.
            foreach (VisualElement child in _notificationContainer.Children())
            {
                CollectionText.Unbind(child);
            }
            CollectionText.Dispose(_notificationContainer);
            _notificationContainer.Clear();
        }
        _root = null;
        _notificationContainer = null;
        _filterContainer = null;
    }

    private void OnDestroy()
    {
        ReleaseUI();
    }

    private void OnNotificationGeometryChanged(GeometryChangedEvent evt)
    {
        LayoutNotifications(_root);
    }

    // Unlock looked up in the local player's achievement progress
    public void ShowUnlockNotification(int achievementID, int tier)
    {
        // The sound plays at enqueue time, so it can come well before a deferred pop-up appears.
        GameAudio.PlayNotification("achievement_unlock");
        _pendingNotifications.Enqueue(new PendingNotification { achievementID = achievementID, tier = tier });
        TryStartNotificationQueue();
    }

    // Unlock with pre-resolved achievement data
    public void ShowUnlockNotification(ClientAchievementData data, int tier, bool isGuild = false)
    {
        if (data == null)
        {
            Debug.LogWarning("[WARNING][AchievementNotificationController][ShowUnlockNotification] Null pre-resolved data; notification skipped");
            return;
        }
        GameAudio.PlayNotification("achievement_unlock");
        _pendingNotifications.Enqueue(new PendingNotification { achievementID = data.id, tier = tier, isGuild = isGuild, preResolvedData = data });
        TryStartNotificationQueue();
    }

    private void InitializeUI()
    {
        if (EnsureCurrentUI()) TryStartNotificationQueue();
    }

    private bool EnsureCurrentUI()
    {
        if (uiDocument == null) { Debug.LogError("[AchievementNotificationController] UIDocument not assigned!"); return false; }
        VisualElement root = uiDocument.rootVisualElement;
        VisualElement container = root?.Q("achievement-notification-container");
        VisualElement filters = root?.Q(className: "achievement-filters");
        // Returning early when root, container and filters are unchanged keeps each
        // GeometryChanged callback registered only once across repeated calls.
        if (_root == root && _notificationContainer != null && _notificationContainer == container && _filterContainer == filters) return true;
        // Releasing first unregisters callbacks on the old root and removes any notification still
        // on the old container before the new elements are bound.
        ReleaseUI(); _root = root; if (_root == null) return false;
        _filterContainer = filters;
        _notificationContainer = container;
        if (_notificationContainer == null)
        {
            _notificationContainer = new VisualElement();
            _notificationContainer.name = "achievement-notification-container";
            _notificationContainer.AddToClassList("achievement-notification-container");
            (_root.Q("achievement-safe-area") ?? _root).Add(_notificationContainer);
        }
        CollectionText.Initialize(_notificationContainer);
        // Ignore lets clicks pass through the notice stack to the UI beneath.
        _notificationContainer.pickingMode = PickingMode.Ignore;
        _root.RegisterCallback<GeometryChangedEvent>(OnNotificationGeometryChanged);
        _filterContainer?.RegisterCallback<GeometryChangedEvent>(OnNotificationGeometryChanged);
        LayoutNotifications(_root);
        return true;
    }

    // Insets the notice UI by Screen.safeArea for notched/cutout phones, and docks the stack below
    // the dashboard filter chips (or just under the safe edge when the dashboard isn't open). Idempotent -
    // re-run on GeometryChanged and every notification start. Roots marked "achievements-pc" are skipped.
    private const float NOTICE_SIDE_INSET = 20f;

    // Fires after LayoutNotifications has positioned a newly shown notification.
    internal static event Action<VisualElement> NoticeShown;

    internal static void LayoutNotifications(VisualElement root)
    {
        if (root == null || root.ClassListContains("achievements-pc")) return;
        float panelWidth = root.layout.width;
        float panelHeight = root.layout.height;
        // Layout is NaN or zero before the first layout pass. A later GeometryChanged event reruns
        // this method.
        if (!float.IsFinite(panelWidth) || !float.IsFinite(panelHeight) || panelWidth <= 0f || panelHeight <= 0f ||
            Screen.width <= 0 || Screen.height <= 0) return;
        Rect safeArea = Screen.safeArea;
        if (safeArea.width <= 0f || safeArea.height <= 0f) return; // guard against a transiently empty safeArea
        // Convert the screen safe area into panel-space insets.
        float leftInset = safeArea.xMin * panelWidth / Screen.width;
        float rightInset = (Screen.width - safeArea.xMax) * panelWidth / Screen.width;
        float topInset = (Screen.height - safeArea.yMax) * panelHeight / Screen.height;   // Y-flip: screen-top -> panel-top
        float bottomInset = safeArea.yMin * panelHeight / Screen.height;
        VisualElement safeArea_ = root.Q("achievement-safe-area");
        if (safeArea_ != null)
        {
            safeArea_.style.left = leftInset;
            safeArea_.style.right = rightInset;
            safeArea_.style.top = topInset;
            safeArea_.style.bottom = bottomInset;
        }
        VisualElement container = root.Q("achievement-notification-container");
        if (container == null) return;
        VisualElement content = container.parent;

        // Dock the notification(s) below the dashboard filter chips when the dashboard overlay is visible,
        // otherwise at the top inset.
        float contentTop = safeArea_ != null ? NOTICE_SIDE_INSET : topInset + NOTICE_SIDE_INSET;
        VisualElement overlay = root.Q("achievement-overlay");
        VisualElement filters = root.Q(className: "achievement-filters");
        if (overlay != null
            && overlay.resolvedStyle.display != DisplayStyle.None
            && overlay.resolvedStyle.opacity > 0f
            && filters != null)
        {
            // The filters' bottom edge is converted into the container parent's space because
            // style.top is relative to that parent. Max keeps the stack from rising above the safe
            // top, and 12 is the gap below the chips.
            Vector2 fr = content.WorldToLocal(new Vector2(filters.worldBound.xMax, filters.worldBound.yMax));
            if (float.IsFinite(fr.y)) contentTop = Mathf.Max(contentTop, fr.y + 12f);
        }
        container.style.top = contentTop;

        // The notice block keeps a gap on its right side of this fraction of the safe width; without the
        // safe-area wrapper it is also inset by the right safe edge and limited to 40% of the safe width.
        const float NOTICE_RIGHT_GAP_FRACTION = 0.05f;
        // Example: panelWidth 1000, leftInset 40, rightInset 60 gives safe width 900 and rightGap
        // 45. Without the wrapper, right = 105 and width = 360.
        var rightGap = (panelWidth - leftInset - rightInset) * NOTICE_RIGHT_GAP_FRACTION;
        container.style.right = (safeArea_ != null ? 0 : rightInset) + rightGap;
        if (safeArea_ == null) container.style.width = (panelWidth - leftInset - rightInset) * 0.4f;
    }

    private void TryStartNotificationQueue()
    {
        // The flag allows only one queue coroutine. While the object is inactive, items wait and
        // OnEnable restarts the queue.
        if (!isActiveAndEnabled || _pendingNotifications.Count == 0 || _isShowingNotification) return;
        if (!EnsureCurrentUI()) return;
        _isShowingNotification = true;
        StartCoroutine(ProcessNotificationQueue());
    }

    private IEnumerator ProcessNotificationQueue()
    {
        while (_pendingNotifications.Count > 0)
        {
            // A notification is deferred while a reward screen or another notice is up.
            while (MessageOrder.RewardsShowing || MessageOrder.NoticeShowing(ObjectHelper.Current)) yield return null;
            PendingNotification pending = _pendingNotifications.Dequeue();
            yield return StartCoroutine(ShowNotification(pending));
        }
        // Besides OnDisable, this is the only place the flag clears, after the queue has fully
        // drained.
        _isShowingNotification = false;
    }

    private IEnumerator ShowNotification(PendingNotification notification)
    {
        // The item is already dequeued, so it is lost if the UI cannot be resolved.
        if (!EnsureCurrentUI()) yield break;
        ClientAchievementData achievement;
        if (notification.preResolvedData != null)
        {
            achievement = notification.preResolvedData;
        }
        else
        {
            PlayerGeneral localPlayer = ObjectHelper.LocalPlayerComponent<PlayerGeneral>();
            // A missing entry skips only this item and the queue moves on to the next.
            if (localPlayer == null || !localPlayer.AchievementProgress.TryGetValue(notification.achievementID, out achievement))
            {
                Debug.LogWarning($"[WARNING][AchievementNotificationController][ShowNotification] Achievement {notification.achievementID} not found in progress dict");
                yield break;
            }
        }
        VisualElement notificationElement = CreateNotificationElement(achievement, notification.tier, notification.isGuild);
        _notificationContainer.Add(notificationElement);
        LayoutNotifications(_root); // re-dock if the dashboard shifted
        // Subscribers receive the root only after LayoutNotifications has positioned the new
        // element.
        NoticeShown?.Invoke(_root);
        notificationElement.style.opacity = 0f;
        notificationElement.style.translate = new Translate(Length.Percent(100), 0);
        // The hidden start state is held for one frame so the element has a layout width before
        // the percent translate animates.
        yield return null;
        yield return StartCoroutine(AnimateNotification(notificationElement, true));
        // Realtime waits and unscaled deltas keep pop-ups moving while Time.timeScale is 0.
        yield return new WaitForSecondsRealtime(displayDuration);
        yield return StartCoroutine(AnimateNotification(notificationElement, false));
        // Clean up before removal: unbind localized labels,
        // then detach the element so it stops rendering its residual (transparent) box.
        CollectionText.Unbind(notificationElement);
        notificationElement.RemoveFromHierarchy();
    }

    private IEnumerator AnimateNotification(VisualElement element, bool slideIn)
    {
        float duration = slideIn ? slideInDuration : slideOutDuration;
        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.unscaledDeltaTime;
            // The last frame usually overshoots duration, so t is clamped to 1.
            float t = Mathf.Clamp01(elapsed / duration);
            // Ease out cubic
            float eased = slideIn ? (1f - Mathf.Pow(1f - t, 3)) : (1f - Mathf.Pow(t, 3));
            element.style.opacity = eased;
            element.style.translate = new Translate(Length.Percent(100 * (1f - eased)), 0);
            yield return null;
        }
        // Snapping to the end state also covers a duration of 0 or less, where the loop never
        // runs.
        element.style.opacity = slideIn ? 1 : 0;
        element.style.translate = new Translate(Length.Percent(slideIn ? 0 : 100), 0);
    }

    private VisualElement CreateNotificationElement(ClientAchievementData achievement, int tier, bool isGuild = false)
    {
        // Create notification container
        VisualElement notification = new VisualElement { pickingMode = PickingMode.Ignore, name = "achievement-notification" };
        notification.AddToClassList("achievement-notification");
        notification.AddToClassList($"rarity-{achievement.rarity}");

        // Icon container
        VisualElement iconContainer = new VisualElement { pickingMode = PickingMode.Ignore };
        iconContainer.AddToClassList("notification-icon");

        list_of_resourcesDB store = list_of_resourcesDB.instance;
        // If the resource store is missing, a null icon is passed.
        AtlasIcon.Set(iconContainer, store != null ? store.getAchievementIcon(achievement.iconName) : null, true);
        notification.Add(iconContainer);

        // Info container
        VisualElement infoContainer = new VisualElement { pickingMode = PickingMode.Ignore };
        infoContainer.AddToClassList("notification-info");

        // Header text (live-bound so a language swap re-localizes it)
        Label headerLabel = CollectionText.Label(() =>
            isGuild
                ? CollectionText.Format("ui.guild.achievements.toast.format", "Your guild unlocked: {0}", achievement.name)
                : CollectionText.Localize("ui.collections.achievement.unlocked", "Achievement Unlocked!"));
        headerLabel.pickingMode = PickingMode.Ignore;
        headerLabel.AddToClassList("notification-header");
        infoContainer.Add(headerLabel);

        // Example: tier 2 of 3 shows "Name (2/3)". A single-tier achievement shows only its name.
        Func<string> nameSource = () => achievement.TierCount > 1
            ? $"{achievement.name} ({tier}/{achievement.TierCount})"
            : achievement.name;
        Label nameLabel = CollectionText.Label(nameSource);
        nameLabel.pickingMode = PickingMode.Ignore;
        CollectionText.Tooltip(nameLabel, nameSource);
        nameLabel.AddToClassList("notification-name");
        nameLabel.AddToClassList($"rarity-{achievement.rarity}-text");
        infoContainer.Add(nameLabel);

        Label descLabel = new Label(achievement.description) { pickingMode = PickingMode.Ignore };
        // The constructor text shows immediately, and the binding keeps it updated afterwards.
        CollectionText.Set(descLabel, () => achievement.description);
        descLabel.AddToClassList("notification-description");
        infoContainer.Add(descLabel);

        notification.Add(infoContainer);

        // Glow effect
        VisualElement glow = new VisualElement { pickingMode = PickingMode.Ignore };
        glow.AddToClassList("notification-glow");
        glow.AddToClassList($"rarity-{achievement.rarity}-glow");
        notification.Add(glow);

        return notification;
    }
}
