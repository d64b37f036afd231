using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Counts the UI windows that are open, so hotkeys and gameplay input stay quiet while one is.
/// Sits on the main scene's EventSystem object; callers treat a missing manager as no windows.
/// </summary>
public class EventSystemManager : MonoBehaviour
{
    /// <summary>
    /// The last manager awake. It stays set once that manager is destroyed, so the windows that
    /// close as the game quits still unregister.
    /// </summary>
    public static EventSystemManager Instance { get; private set; }

    /// <summary>
    /// Bumped each time a window registers, so a caller can tell whether another window opened
    /// since it looked.
    /// </summary>
    public static uint WindowOpenRevision { get; private set; }

    /// <summary>HasActiveUIWindows of the manager, or false while there is none.</summary>
    public static bool HasActiveUIWindowsIfCreated => Instance != null && Instance.HasActiveUIWindows();

    public int ActiveUIWindowCount { get; private set; }

    private void Awake()
    {
        Instance = this;
    }

    public void RegisterUIWindow()
    {
        ActiveUIWindowCount++;
        WindowOpenRevision++;
    }

    public void UnregisterUIWindow()
    {
        if (ActiveUIWindowCount > 0) ActiveUIWindowCount--;
    }

    public bool HasActiveUIWindows() => ActiveUIWindowCount > 0;

    /// <summary>On Android the UI takes touch itself, so the standalone input module is switched off.</summary>
    public void DisableStandaloneInputForAndroid()
    {
        if (Application.platform != RuntimePlatform.Android) return;
        StandaloneInputModule module = GetComponent<StandaloneInputModule>();
        if (module != null) module.enabled = false;
    }
}
