/*
 * Opens one bestiary window by building a GameObject with its own panel settings and UIDocument,
 * wrapping the model in a view and holding the component in a static instance. Each frame, Escape
 * can close it, and screen changes are passed to the view. Destroying the object releases the
 * view, the event-system registration and the settings.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary> Singleton lifecycle for the bestiary window. </summary>
public sealed class BestiaryWindowController : MonoBehaviour
{
    private PanelSettings settings;
    private BestiaryWindowView view;
    private bool registered;
    private (Vector2 resolution, Rect safeArea, float scale) viewport;

    public static BestiaryWindowController Instance { get; private set; }
    public static bool IsOpen => Instance != null && Instance.view != null;
    public BestiaryWindowView View => view;

    /// <summary> Opens the window for the helper's player and then requests
    /// the player's bestiary data. </summary>
    public static bool Open(ObjectHelper helper)
    {
        // When the switch is off, nothing is opened and no bestiary data is requested.
        if (!CodeSwitches.BestiaryOn) return false;

        PlayerGeneral player = helper != null ? helper.PlayerGeneral : null;
        if (player == null || !Open(player.Bestiary,
            () => PlayerStatsCache.Instance.DifficultyStep))
            return false;

        // This also runs when a window was already open, because Open returns true in that case.
        player.RequestBestiaryIfSupported();
        return true;
    }

    public static bool Open(BestiaryClientModel model, Func<int> tier)
    {
        if (model == null || !model.CanOpenWindow) return false;
        // An open window is kept as it is, with its first model and tier.
        if (IsOpen) { return true; }

        var go = new GameObject("BestiaryV3");
        var c = go.AddComponent<BestiaryWindowController>();
        Instance = c;
        c.settings = ItemsUiHost.CreateSettings(null);
        UiScale.ConfigureMenu(c.settings, 0f);
        var doc = go.AddComponent<UIDocument>();
        doc.panelSettings = c.settings;
        doc.rootVisualElement.pickingMode = PickingMode.Ignore;
        c.view = new BestiaryWindowView(doc.rootVisualElement, model, tier);
        // Close destroys the GameObject, and OnDestroy does the cleanup.
        c.view.CloseRequested = Close;

        if (EventSystemManager.Instance != null)
        {
            EventSystemManager.Instance.RegisterUIWindow();
            // OnDestroy unregisters only when this flag shows the window registered.
            c.registered = true;
        }
        return true;
    }

    public static void Close()
    {
        if (Instance != null) Destroy(Instance.gameObject);
    }

    void Update()
    {
        if (view == null) return;

        if (Input.GetKeyDown(KeyCode.Escape) &&
            MenuEscape.TryTakeEscape(this, EscapeLayer.Window))
        {
            // Resets input so the Escape press is not read again this frame.
            Input.ResetInputAxes();
            Close();
            return;
        }

        var resolution = new Vector2(Screen.width, Screen.height);
        // Scale is reconfigured only on a resolution change, so settings.scale is current when it
        // is read below.
        if (resolution != viewport.resolution)
            UiScale.ConfigureMenu(settings, 0f);
        var next = (resolution, Screen.safeArea, settings.scale);
        // The first Update differs from the default tuple, so the view gets its initial viewport
        // then.
        if (next == viewport) return;
        viewport = next;
        view.SetViewport(resolution, Screen.safeArea, settings.scale);
    }

    void OnDestroy()
    {
        view?.Dispose();
        view = null;
        if (registered && EventSystemManager.Instance != null)
            EventSystemManager.Instance.UnregisterUIWindow();
        registered = false;
        if (settings != null) Destroy(settings);
        // A newer instance is never cleared by an older one.
        if (Instance == this) Instance = null;
    }
}
