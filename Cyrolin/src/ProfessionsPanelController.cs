/*
 * Builds, shows and tears down one Professions menu panel tied to the local player, and raises
 * localized toasts for profession and fishing progress. Ensure creates a host object under the
 * helper with its own panel settings and a UIDocument, then Bind creates the view, stores the
 * controller as the static instance and subscribes to player, feature-flag and language events.
 * Show and Close toggle the view's display and pair RegisterUIWindow with UnregisterUIWindow.
 * Refresh pushes player data into the view only while it is shown. Update destroys the panel once
 * the local player object changes, and closes it on an Escape press that MenuEscape grants.
 */
using UnityEngine;
using UnityEngine.UIElements;
using Mirror;

/// <summary>
/// Host for the Professions menu panel.
/// </summary>
public sealed class ProfessionsPanelController : MonoBehaviour
{
    /// <summary>
    /// The single live controller: Bind sets it, Ensure replaces it when the local player changes,
    /// and OnDestroy clears it only if it still points at this object.
    /// </summary>
    static ProfessionsPanelController instance;
    UIDocument document;
    /// <summary>
    /// Created in Ensure from the shared settings and destroyed in OnDestroy.
    /// </summary>
    PanelSettings ownedSettings;
    PlayerGeneral player;
    bool shown;
    /// <summary>
    /// Set when RegisterUIWindow has been called, so Close unregisters at most once per
    /// registration.
    /// </summary>
    bool registered;

    public ProfessionsView View { get; private set; }

    /// <summary>
    /// True only when the panel exists, is hidden and its view root is attached to a live panel.
    /// </summary>
    public static bool IsBuilt =>
        instance != null && !instance.shown && instance.View != null &&
        instance.View.Root.panel != null;

    public static bool IsOpen => instance != null && instance.shown;

    public static ProfessionsPanelController Ensure(ObjectHelper helper)
    {
        if (helper == null || helper.LocalPlayerObject == null) return null;
        PlayerGeneral local = helper.LocalPlayerObject.GetComponent<PlayerGeneral>();
        // Reuse the panel for the same player; otherwise close and destroy the old host before
        // building a new one.
        if (instance != null && instance.player == local) return instance;
        if (instance != null) { instance.Close(); Object.Destroy(instance.gameObject); instance = null; }

        PanelSettings settings = ObjectHelper.FindSharedPanelSettings();
        VisualTreeAsset asset = Resources.Load<VisualTreeAsset>("ProfessionsPanel");
        // Nothing is created unless the settings, the layout asset and the player component are
        // all found; otherwise the result is null.
        if (settings == null || asset == null || local == null) return null;

        GameObject host = new GameObject("Professions");
        host.transform.SetParent(helper.transform, false);
        var panel = host.AddComponent<ProfessionsPanelController>();
        panel.ownedSettings = UiScale.CreateSettings(settings);
        panel.ownedSettings.sortingOrder = 115f;
        UIDocument document = host.AddComponent<UIDocument>();
        document.panelSettings = panel.ownedSettings;
        document.visualTreeAsset = asset;
        panel.Bind(document, local);
        return panel;
    }

    public static void Open() => Ensure(ObjectHelper.Current)?.Show();

    public void Bind(UIDocument target, PlayerGeneral local)
    {
        // Drops handlers from any earlier binding, so rebinding never subscribes Refresh twice.
        Unsubscribe();
        document = target;
        player = local;
        instance = this;
        // The root itself takes no pointer events; its child elements can still be picked.
        document.rootVisualElement.pickingMode = PickingMode.Ignore;
        // The view receives Close as its close action.
        View = new ProfessionsView(document.rootVisualElement, Close);
        View.Root.style.display = DisplayStyle.None;
        if (player != null) player.ProfessionsChanged += Refresh;
        FeatureStateReader.Changed += Refresh;
        Assets.SimpleLocalization.LocalizationManager.LocalizationChanged += LanguageChanged;
    }

    void Unsubscribe()
    {
        if (player != null) player.ProfessionsChanged -= Refresh;
        FeatureStateReader.Changed -= Refresh;
        Assets.SimpleLocalization.LocalizationManager.LocalizationChanged -= LanguageChanged;
    }

    void LanguageChanged()
    {
        if (View != null) View.RefreshText();
    }

    public void Show()
    {
        if (View == null) return;
        shown = true;
        View.Root.style.display = DisplayStyle.Flex;
        if (!registered && EventSystemManager.Instance != null)
        {
            EventSystemManager.Instance.RegisterUIWindow();
            registered = true;
        }
        ApplyViewport();
        Refresh();
        // Asks the server for fresh data only on an active client for the local player; the
        // Refresh above first shows the data already held.
        if (player != null && player.Professions != null && NetworkClient.active && player.isLocalPlayer)
            player.CmdRequestProfessions();
    }

    public void Close()
    {
        shown = false;
        if (View != null) View.Root.style.display = DisplayStyle.None;
        if (registered && EventSystemManager.Instance != null) EventSystemManager.Instance.UnregisterUIWindow();
        registered = false;
    }

    void Refresh()
    {
        // The subscribed events can fire while the panel is hidden, so nothing is drawn then, and
        // Show calls Refresh again on reopen.
        if (!shown || View == null || player == null) return;
        View.StationsOn = player.FeatureOn("crafting_stations_v1");
        View.Show(player.Professions, player.ProfessionHighestTier,
            player.ReceivedFishing, player.ProfessionGatheringOpen,
            player.FeatureOn("potion_infusion_v1"), player.potionInfusionData,
            player.PlayerInventory != null && player.PlayerInventory.SmithingServerOn,
            player.FeatureOn("alchemy_v1"), player.FeatureOn("smelt_v1"),
            player.PlayerInventory != null && player.PlayerInventory.SmithKitsServerOn,
            player.FeatureOn("tailoring_v1"), player.FeatureOn("cooking_v1"));
    }

    (Vector2 size, Rect safe, float factor, float dpi) viewport = (Vector2.zero, Rect.zero, -1f, -1f);

    void ApplyViewport()
    {
        Vector2 size = new Vector2(Screen.width, Screen.height);
        Rect safe = Screen.safeArea;
        float dpi = UiScale.Phone ? Screen.dpi : 0f;
        // The cache starts with factor and dpi at -1, so the first call always applies. Dpi counts
        // only on phones and is 0 elsewhere.
        var observed = (size, safe, UiScale.Factor, dpi);
        if (observed == viewport) return;
        viewport = observed;

        float scale = UiScale.ConfigureViewport(document.panelSettings, size, safe);
        View.SetViewport(size, safe, scale, dpi);
    }

    void Update()
    {
        if (View == null) return;
        ObjectHelper current = ObjectHelper.Current;
        // Once the helper is gone or the local player object differs, the panel destroys itself
        // and the next Ensure builds a new one.
        if (player == null || current == null || current.LocalPlayerObject != player.gameObject)
        {
            Close();
            Object.Destroy(gameObject);
            return;
        }
        if (!shown) return;
        // Escape closes the panel only when MenuEscape hands this window the escape press.
        if (Input.GetKeyDown(KeyCode.Escape) && MenuEscape.TryTakeEscape(this, EscapeLayer.Window))
        {
            Close();
            return;
        }
        ApplyViewport();
    }

    void OnDisable() => Close();

    void OnDestroy()
    {
        // Close is idempotent because registered is already false after an earlier Close.
        Close();
        Unsubscribe();
        if (instance == this) instance = null;
        if (ownedSettings != null) Destroy(ownedSettings);
    }

    /// <summary>Announces level-ups and first XP from before/after snapshots.</summary>
    public static void AnnounceSkills(ObjectHelper helper,
        ProfessionData before, ProfessionData after, FishingData fishing)
    {
        // Each skill name is lowercased to form the id that ProfessionsView.Name receives.
        foreach ((ProfessionSkill skill, int level) in ProfessionsModel.LevelUps(before, after))
            LevelToast(helper, skill.ToString().ToLowerInvariant(), level);
        // The same fishing snapshot is passed as both before and after, so only the profession
        // snapshots differ.
        if (ProfessionsModel.FirstXp(before, fishing, after, fishing)) FirstXpToast(helper);
    }

    public static void AnnounceFishing(ObjectHelper helper,
        ProfessionData skills, FishingData before, FishingData after)
    {
        if (before == null || after == null) return;
        if (after.DisplayLevel() > before.DisplayLevel()) LevelToast(helper, "fishing", after.DisplayLevel());
        if (ProfessionsModel.FishingConverted(before, after))
            Toast(helper, () => ConvertedNotice(after.SkillLevel()));
        if (ProfessionsModel.FirstXp(skills, before, skills, after)) FirstXpToast(helper);
    }

    /// <summary>
    /// The multiplier is always 4: for level 12 the default text reads "Fishing: old level x4 =
    /// level 12."
    /// </summary>
    public static string ConvertedNotice(int level) =>
        string.Format(
            ProfessionsView.T("toast.fishing.converted", "Fishing: old level x{0} = level {1}."),
            4, level);

    static void LevelToast(ObjectHelper helper, string id, int level) =>
        Toast(helper, () => string.Format(ProfessionsView.T("toast.level", "{0} reached level {1}."),
            ProfessionsView.Name(id), level));

    static void FirstXpToast(ObjectHelper helper) =>
        Toast(helper, () => ProfessionsView.T("toast.first", "Profession XP gained: Menu > Professions."));

    /// <summary>
    /// Text is passed as a delegate; nothing is shown when the helper or its notification handler
    /// is missing.
    /// </summary>
    static void Toast(ObjectHelper helper, System.Func<string> text)
    {
        UIWarningsHandlers handler = helper != null ? helper.NotificationHandler : null;
        if (handler != null) handler.UpdateLocalizedInfo(text);
    }
}
