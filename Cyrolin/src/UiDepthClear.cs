using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Depth/stencil clearing policy and the shared full-screen overlay.
///
/// Panels clear depth/stencil themselves only when they draw into a RenderTexture
/// or another display, or when per-panel clearing is forced for the device.
/// Otherwise a single empty full-screen overlay document does the clear once.
/// </summary>
public sealed class UiDepthClear : MonoBehaviour
{
    /// <summary>The GameObject and settings name the overlay registers under.</summary>
    public const string Name = "UiDepthClear";

    /// <summary>
    /// The overlay's sorting order: below every real panel.
    /// </summary>
    public const float Order = -32768f;

    static UiDepthClear instance;
    /// <summary>
    /// True only inside Ensure's try block. During that time Owns(IPanel) treats every panel as the
    /// overlay's.
    /// </summary>
    static bool building;

    UIDocument document;
    PanelSettings settings;

    /// <summary>The live overlay's settings, or null while retired or never built.</summary>
    public static PanelSettings Settings => Valid(instance) ? instance.settings : null;

    /// <summary>The live overlay's document, or null while retired or never built.</summary>
    public static UIDocument Document => Valid(instance) ? instance.document : null;

    /// <summary>Whether a document is the overlay's own.</summary>
    public static bool Owns(UIDocument doc)
        => doc != null && doc.TryGetComponent(out UiDepthClear _);

    /// <summary>Whether settings are the overlay's own.</summary>
    public static bool Owns(PanelSettings candidate)
        => candidate != null && instance != null && candidate == instance.settings;

    /// <summary>
    /// Whether a resolved panel is the overlay's own. True for any panel while the
    /// overlay is being built.
    /// </summary>
    public static bool Owns(IPanel panel)
        => panel != null && (building
            || (instance != null && instance.document != null
                && instance.document.rootVisualElement?.panel == panel));

    /// <summary>
    /// Whether this panel should clear depth/stencil itself: when per-panel clearing
    /// is on, or it draws into a RenderTexture or a non-primary display.
    /// </summary>
    public static bool ClearDepthStencilFor(PanelSettings settings)
        => settings != null
            && (PerPanelClear
                || settings.targetTexture != null
                || settings.targetDisplay != 0);

    /// <summary>
    /// Tri-state cache: -1 means not computed, 0 off, 1 on. ResetStatics returns it to -1.
    /// </summary>
    static int perPanelClear = -1;

    /// <summary>
    /// Whether every panel clears its own buffer and the shared overlay is not used.
    /// Defaults to the rule for the current graphics device.
    /// </summary>
    public static bool PerPanelClear
    {
        get
        {
            // Worked out from the device name on first read. A set overrides it until statics are
            // reset.
            if (perPanelClear < 0)
                perPanelClear = PerPanelClearFor(SystemInfo.graphicsDeviceName) ? 1 : 0;

            return perPanelClear == 1;
        }
        set => perPanelClear = value ? 1 : 0;
    }

    /// <summary>
    /// The rule, factored out so it can be checked without a device: GPUs whose name
    /// contains one of these words clear per panel.
    /// </summary>
    public static bool PerPanelClearFor(string gpu)
        => gpu != null
            && (Has(gpu, "Xclipse")
                || Has(gpu, "Mali")
                || Has(gpu, "Immortalis"));

    static bool Has(string text, string word)
        => text.IndexOf(word, System.StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// Writes the rule to one panel, and only when the answer changes, so an
    /// unchanged panel is not repainted.
    /// </summary>
    public static void ApplyClearRule(PanelSettings settings)
    {
        if (settings == null)
            return;

        bool wanted = ClearDepthStencilFor(settings);
        // Skipped when unchanged, so an unchanged panel is not repainted.
        if (settings.clearDepthStencil != wanted)
            settings.clearDepthStencil = wanted;
    }

    /// <summary>
    /// Creates the overlay when the scheme is enabled and none is live, and retires
    /// any stray survivors down to one. Idempotent: a registration pass that finds
    /// the current instance returns immediately.
    /// </summary>
    /// <param name="template">
    /// A PanelSettings to copy the defaults from. Used only when it is screen-space overlay.
    /// </param>
    public static void Ensure(PanelSettings template = null)
    {
        // Does nothing outside play mode, when every panel clears itself, or while a valid overlay
        // exists.
        if (!Application.isPlaying || PerPanelClear || Valid(instance))
            return;

        // Drops a stale reference so the search below can adopt a valid survivor.
        instance = null;

        // Keep the first valid survivor, retire all others.
        foreach (var found in FindObjectsByType<UiDepthClear>(
                     FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (instance == null && Valid(found))
                instance = found;
            else
                Retire(found);
        }

        if (instance != null)
            return;

        building = true;
        try
        {
            // A template in any other render mode is ignored and fresh defaults are used.
            var copy = template != null
                && template.renderMode == PanelRenderMode.ScreenSpaceOverlay;

            var ps = copy ? Instantiate(template) : ScriptableObject.CreateInstance<PanelSettings>();
            ps.name = Name;
            // DontSave keeps the generated settings out of scenes and assets.
            ps.hideFlags = HideFlags.DontSave;

            // Forced, so the overlay always targets the primary screen.
            ps.targetTexture = null;
            ps.targetDisplay = 0;
            // -32768 sorts before every real panel, so the shared depth/stencil clear happens
            // before they draw.
            ps.sortingOrder = Order;
            ps.clearDepthStencil = true;

            // No color clear: everything painting behind must stay visible.
            ps.clearColor = false;

            var go = new GameObject(Name);
            DontDestroyOnLoad(go);

            // Build inactive, assemble, then activate.
            go.SetActive(false);
            // The document is enabled with its settings already assigned.
            instance = go.AddComponent<UiDepthClear>();
            instance.settings = ps;
            instance.document = go.AddComponent<UIDocument>();
            instance.document.panelSettings = ps;
            go.SetActive(true);

            // The empty full-screen root would otherwise sit over everything and take pointer
            // events.
            instance.document.rootVisualElement.pickingMode = PickingMode.Ignore;
        }
        finally
        {
            // In finally, so a failed build cannot leave Owns(IPanel) claiming every panel.
            building = false;
        }

    }

    /// <summary>Retires every overlay and forgets the current one.</summary>
    public static void Release()
    {
        foreach (var found in FindObjectsByType<UiDepthClear>(
                     FindObjectsInactive.Include, FindObjectsSortMode.None))
            Retire(found);

        instance = null;
    }

    /// <summary>
    /// All of these must hold. A disabled document or swapped settings makes Ensure adopt another
    /// overlay or build a new one.
    /// </summary>
    static bool Valid(UiDepthClear owner)
        => owner != null && owner.isActiveAndEnabled
           && owner.settings != null && owner.document != null
           && owner.document.isActiveAndEnabled && owner.document.panelSettings == owner.settings;

    static void Retire(UiDepthClear owner)
    {
        if (owner == null)
            return;

        // Destroy is deferred, so deactivating first makes Valid reject the object at once and
        // stops it drawing.
        owner.gameObject.SetActive(false);
        Destroy(owner.gameObject);
    }

    /// <summary>
    /// Runs before scene load on each play session, so the statics do not keep values from an
    /// earlier session.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        instance = null;
        building = false;
        perPanelClear = -1;
    }

    void OnDestroy()
    {
        // Only the current overlay clears the reference. A retired duplicate leaves it alone.
        if (ReferenceEquals(instance, this))
            instance = null;

        if (settings != null)
        {
            // Each overlay owns its PanelSettings, including a copied template, and destroys them
            // with itself. DestroyImmediate is used outside play mode.
            if (Application.isPlaying)
                Destroy(settings);
            else
                DestroyImmediate(settings);
        }
    }
}
