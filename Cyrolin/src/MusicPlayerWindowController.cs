/*
 * Builds the music player window once, on a child of ObjectHelper.Current, and after that only
 * shows or hides it. Open makes the host, a copy of the shared panel settings at sorting order 110
 * and a UIDocument, then registers an Escape handler that acts only while the window is shown. The
 * shown flag pairs each RegisterUIWindow with exactly one UnregisterUIWindow.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Opens the music player window (MusicPlayerWindowView) on its own document under the
/// ObjectHelper. One window at a time; it counts as a UI window while shown and Escape closes it.
/// </summary>
public sealed class MusicPlayerWindowController : MonoBehaviour
{
    /// <summary>
    /// Shared by every Open call, and cleared in OnDestroy only while it still points at this
    /// component.
    /// </summary>
    private static MusicPlayerWindowController instance;

    private UIDocument document;
    private PanelSettings ownedSettings;
    private MusicPlayerWindowView view;
    private bool shown;

    /// <summary>The player needs the audio catalogue, the window layout and a scene to live in.</summary>
    public static bool CanOpen => ObjectHelper.Current != null && GameAudio.CurrentCatalog != null
        && ObjectHelper.FindSharedPanelSettings() != null
        && Resources.Load<VisualTreeAsset>(MusicPlayerWindowView.ASSET) != null;

    public static void Open()
    {
        if (!CanOpen) return;
        if (instance == null)
        {
            var host = new GameObject("MusicPlayer");
            host.transform.SetParent(ObjectHelper.Current.transform, false);
            instance = host.AddComponent<MusicPlayerWindowController>();
            instance.ownedSettings = UiScale.CreateSettings(ObjectHelper.FindSharedPanelSettings());
            instance.ownedSettings.sortingOrder = 110f;
            instance.document = host.AddComponent<UIDocument>();
            instance.document.panelSettings = instance.ownedSettings;
            MenuEscape.Register(instance, EscapeLayer.Window, () => instance != null && instance.shown,
                () => instance.Close(), () => MenuEscape.SortingOrderOf(instance.document), null);
        }
        instance.Show();
    }

    private void Show()
    {
        // A view whose root has been detached from its panel is disposed and then rebuilt on the
        // same document.
        if (view == null || view.Root.panel == null)
        {
            view?.Dispose();
            document.rootVisualElement.pickingMode = PickingMode.Ignore;
            view = new MusicPlayerWindowView(document.rootVisualElement, () => GameAudio.Catalog);
            view.CloseRequested = Close;
        }
        view.Root.style.display = DisplayStyle.Flex;
        view.Refresh();
        Place();
        // A repeated Open refreshes and re-places the window but does not register it as a UI
        // window again.
        if (shown) return;
        shown = true;
        if (EventSystemManager.Instance != null) EventSystemManager.Instance.RegisterUIWindow();
    }

    public void Close()
    {
        // This guard stops UnregisterUIWindow from running twice, for example when Close is
        // followed by OnDisable.
        if (!shown) return;
        shown = false;
        if (view != null) view.Root.style.display = DisplayStyle.None;
        if (EventSystemManager.Instance != null) EventSystemManager.Instance.UnregisterUIWindow();
    }

    private void Place()
    {
        if (view == null || document.panelSettings == null) return;
        view.SetViewport(new Vector2(Screen.width, Screen.height), Screen.safeArea, document.panelSettings.scale);
    }

    private void LateUpdate()
    {
        // Re-placing every frame keeps the window matched to changes in screen size and safe area.
        if (shown) Place();
    }

    private void OnDisable()
    {
        Close();
    }

    private void OnDestroy()
    {
        MenuEscape.Unregister(this);
        view?.Dispose();
        view = null;
        // These panel settings were created in Open for this window alone, so they are destroyed
        // along with it.
        if (ownedSettings != null) Destroy(ownedSettings);
        if (instance == this) instance = null;
    }
}
