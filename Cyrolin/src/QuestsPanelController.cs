/*
 * Attaches to an ObjectHelper's game object and owns two UI Toolkit documents: a quest dialog and
 * a separate quest tracker. Open builds both documents on first use through Ensure, then either
 * creates the dialog view or re-shows a hidden one. Close only hides the dialog, so the next Open
 * reuses the built view. The static keptInstance records the last controller that built a view,
 * which IsBuilt reads. Update lays out both views to the screen's safe area every frame, and
 * OnDisable and OnDestroy tear things down.
 */
using System.Linq;
using Cyrolin.UI;
using UnityEngine;

public sealed class QuestsPanelController : MonoBehaviour
{
    ObjectHelper helper;
    UnityEngine.UIElements.PanelSettings settings,
                                         trackerSettings;
    UnityEngine.UIElements.UIDocument document,
                                      trackerDocument;
    QuestsPanelView view;
    QuestsTrackerView tracker;
    /// <summary>
    /// True only between Close and the next Open or CloseFully; IsOpen and Update read it to treat
    /// a built view as closed.
    /// </summary>
    bool hidden;
    // The most recently built board, kept between openings.
    static QuestsPanelController keptInstance;

    // Built and kept hidden, ready to be shown again.
    public static bool IsBuilt =>
        keptInstance != null && keptInstance.view != null && keptInstance.hidden &&
        keptInstance.view.Root != null && keptInstance.view.Root.panel != null;

    public static QuestsPanelController Find(ObjectHelper helper) =>
        helper == null ? null : helper.GetComponent<QuestsPanelController>();

    /// <summary>
    /// Reuses the helper's existing component. The document null check means both documents and
    /// their settings are created once per controller; later calls only refresh the helper
    /// reference.
    /// </summary>
    static QuestsPanelController Ensure(ObjectHelper helper)
    {
        var panel = Find(helper) ?? helper.gameObject.AddComponent<QuestsPanelController>();
        panel.helper = helper;
        if (panel.document == null)
        {
            panel.settings = ItemsUiHost.CreateSettings();
            ItemsUiHost.ConfigurePhonePanel(panel.settings,
                UiScale.Phone ? ItemsUiHost.PhoneDensity() : UiScale.Factor);
            var go = new GameObject("QuestsV3");
            panel.document = go.AddComponent<UnityEngine.UIElements.UIDocument>();
            panel.document.panelSettings = panel.settings;
            // Ignore on the root keeps empty areas of the full-screen document from catching
            // pointer input.
            panel.document.rootVisualElement.pickingMode = UnityEngine.UIElements.PickingMode.Ignore;

            panel.trackerSettings = UiScale.CreateSettings(panel.settings);
            // Sorting order -2 puts the tracker panel behind panels with a higher order.
            panel.trackerSettings.sortingOrder = -2f;
            var trackerGo = new GameObject("QuestsV3Tracker");
            panel.trackerDocument = trackerGo.AddComponent<UnityEngine.UIElements.UIDocument>();
            panel.trackerDocument.panelSettings = panel.trackerSettings;
            panel.trackerDocument.rootVisualElement.pickingMode = UnityEngine.UIElements.PickingMode.Ignore;
            panel.tracker = new QuestsTrackerView(panel.trackerDocument.rootVisualElement);
        }

        return panel;
    }

    public static QuestsPanelController Open(ObjectHelper helper)
    {
        var panel = Ensure(helper);
        // A view whose root was detached from this document is disposed, so a fresh one is built
        // below.
        if (panel.view != null && !panel.document.rootVisualElement.Contains(panel.view.Root))
            panel.CloseFully();
        if (panel.view == null)
        {
            panel.view = new QuestsPanelView(panel.document.rootVisualElement, helper);
            panel.view.CloseRequested = panel.Close;
            // keptInstance is claimed only when a new view is built, not when a hidden one is
            // re-shown.
            keptInstance = panel;
        }
        else if (panel.hidden)
        {
            panel.hidden = false;
            panel.view.SetHidden(false);
        }
        KeptWindow.Show(panel.document.rootVisualElement);
        // The tracker stays covered while the dialog is open; Close and CloseFully uncover it.
        panel.tracker.SetCovered(true);

        return panel;
    }

    public bool IsOpen => view != null && !hidden;

    public bool TryGuideAction(out UnityEngine.UIElements.VisualElement action,
        out UnityEngine.UIElements.UIDocument actionDocument)
    {
        action = IsOpen ? view.GuideAction : null;
        actionDocument = document;
        // actionDocument is set even when this returns false; true needs an open dialog, a guide
        // action and panel settings.
        return action != null && document != null && document.panelSettings != null;
    }

    public void ShowAccepted() => view.ShowAccepted();
    /// <summary>
    /// Switches to the accepted list before selecting, so the id is looked up there.
    /// </summary>
    public void ShowQuest(int id)
    {
        view.ShowAccepted();
        view.Select(id);
    }
    internal void ShowHunt(Quest quest) => view.ShowHunt(quest);

    public void ShowAvailable(int[] ids, int[] times, int npc) => view.ShowAvailable(ids, times, npc);

    public void LogChanged() => view?.ServerLogChanged();
    public void Refresh() => view?.Refresh();
    public bool Warning(string key) => Warning(key, null);
    internal bool Warning(string key, System.Func<string> resolveMessage)
        => view != null && view.ServerWarning(key, resolveMessage);

    // One tracker per player, outside the dialog. Keep dialog open/closed state
    // here so routing back into this helper never creates a second document.
    public static void RefreshTracker(ObjectHelper helper)
    {
        // Picks the first log with tr set, a status other than logged and a quest; a null
        // QuestLogs gives null.
        var active = helper.PlayerGeneral.PlayerQuestInfo.QuestLogs?.FirstOrDefault(
            x => x.tr && x.log != QuestLogs.status.logged && x.Quest != null);
        var panel = Find(helper);
        // Documents are only built when there is a quest to track; otherwise an existing tracker
        // is refreshed with null.
        if (active != null) panel = Ensure(helper);
        panel?.tracker?.Refresh(active);
    }

    void Update()
    {
        var viewport = new Vector2(Screen.width, Screen.height);
        // A hidden dialog skips layout; the tracker is laid out regardless.
        if (!hidden)
            view?.SetViewport(Screen.safeArea, viewport);
        tracker?.SetViewport(Screen.safeArea, viewport);
        // The tracker hides when the helper disables it or the HUD controller is active for this
        // helper.
        tracker?.SetHidden(!helper.TrackerEnabled ||
                           Cyrolin.UI.Hud.HudRuntimeController.ActiveFor(helper));
    }

    // Hide, don't destroy — the window stays built between clicks.
    public void Close()
    {
        // With no view the dialog was never opened or was fully closed, yet the tracker is still
        // uncovered.
        if (view == null)
        {
            tracker?.SetCovered(false);
            return;
        }
        if (hidden) return;
        view.SetHidden(true);
        hidden = true;
        if (document != null) KeptWindow.Hide(document.rootVisualElement);
        tracker?.SetCovered(false);
    }

    void CloseFully()
    {
        // The callback is cleared first so the disposed view no longer routes to Close.
        if (view != null) view.CloseRequested = null;
        view?.Dispose();
        view = null;
        hidden = false;
        tracker?.SetCovered(false);
        // Only let go of our own claim — a controller closing late must not
        // evict a board another owner has since opened.
        if (keptInstance == this) keptInstance = null;
    }

    void OnDisable()
    {
        CloseFully();
        // Disabling hides the tracker but keeps both documents; OnDestroy destroys them and the
        // settings Ensure created.
        tracker?.SetHidden(true);
    }

    void OnDestroy()
    {
        CloseFully();
        tracker?.Dispose();
        tracker = null;
        if (document != null) Object.Destroy(document.gameObject);
        if (settings != null) Object.Destroy(settings);
        if (trackerDocument != null) Object.Destroy(trackerDocument.gameObject);
        if (trackerSettings != null) Object.Destroy(trackerSettings);
    }
}
