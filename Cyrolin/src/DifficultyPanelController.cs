/*
 * Drives the difficulty-tier panel, either as its own UIDocument or embedded in the character
 * page's "character-difficulty" element. Server echoes arrive through
 * PlayerStats.OnDifficultyState and are stored in the static AcceptedState. The slider's local
 * choice is kept in requestedStep and sent by requestDifficulty; the controller then waits for an
 * echo or a real-time timeout. Refreshes asked for while the panel is hidden are only flagged and
 * are replayed in LateUpdate once it is visible. Static helpers supply localized text, sprites,
 * the local player and the summed equipped resistance used by the view.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Mirror;
using UnityEngine;
using UnityEngine.UIElements;

public class DifficultyPanelController : MonoBehaviour
{
    /// <summary>
    /// Resources path loaded by EnsureRuntimeDocument when the document has no visual tree yet.
    /// </summary>
    private const string PANEL_ASSET_NAME = "DifficultyPanel";

    /// <summary>
    /// The view owns the root element and its widgets; this controller only decides what it shows
    /// and when.
    /// </summary>
    private readonly DifficultyPanelView view = new DifficultyPanelView();

    /// <summary>
    /// Static, so it outlives any controller instance; it is reset before the first scene load and
    /// in ResetSession, and every instance reads it.
    /// </summary>
    private static readonly DifficultyState AcceptedState = new DifficultyState();
    private UIDocument uiDocument;
    /// <summary>
    /// Slider choice after DifficultyTable.ClampSelectable; it differs from the accepted step while
    /// the player has picked a tier but not yet confirmed it.
    /// </summary>
    private int requestedStep;
    /// <summary>
    /// Set when a request is sent and cleared by an echo, ShowChangeResult, the timeout or
    /// OnDisable; while it is set, confirm stays disabled and clicks are ignored.
    /// </summary>
    private bool waitingForEcho;
    /// <summary>
    /// Localization key passed to view.Refresh as a status override; null means the view picks its
    /// own status.
    /// </summary>
    private string statusOverrideKey;
    private Coroutine echoTimeout;
    /// <summary>
    /// Cleared in OnDisable so each enable cycle starts with the panel hidden once.
    /// </summary>
    private bool visibilityInitialized;
    /// <summary>
    /// Set when RefreshPanel ran while hidden; ApplyHiddenRefresh replays the refresh once the
    /// panel is visible.
    /// </summary>
    private bool dirtyWhileHidden;
    /// <summary>
    /// A status set while hidden; PrepareOpen keeps statusOverrideKey on reopen only while this is
    /// set.
    /// </summary>
    private bool hasUnseenHiddenStatus;
    /// <summary>
    /// Asks the next visible refresh to move the slider to requestedStep; OnStepChanged never sets
    /// it, so a user's drag is not written back.
    /// </summary>
    private bool pendingStepSync;

    /// <summary>
    /// Default request sender; when no local PlayerStats is found the request is dropped.
    /// </summary>
    private Action<int, int> requestDifficulty = (step, version) =>
    {
        PlayerStats player = FindLocalPlayerStats();
        player?.CmdSetDifficulty(step, version);
    };

    /// <summary>
    /// True only when the character page is built and this panel's root is attached to a live UI
    /// panel.
    /// </summary>
    public static bool IsBuilt => PlayerStatsPanelController.IsBuilt
                                  && Instance != null
                                  && Instance.view.Root != null
                                  && Instance.view.Root.panel != null;
    internal static bool CanOpenTierPanel => DifficultyTable.CanSelectTier(PlayerStatsCache.Instance.TotalRebirths);
    // First-life otherwise no-ops; the player can see the lock reason.
    internal static void ShowFirstLifeLock() => ObjectHelper.Current?.NotificationHandler
        ?.UpdateLocalizedWarnings(() => Localize("ui.difficulty.change.first_life",
            "Tiers open after your first rebirth."));
    // The tab can stay open while tier access changes, so the lock needs a live watch.
    private void OnTierAccessChanged(PlayerStatsCacheSection section)
    {
        // The section argument is ignored; access is rechecked on every cache change, and the
        // watch can only hide the panel, never show it.
        if (CanOpenTierPanel) return;
        view.SetVisible(false);
    }

    // Sums the equipped items' resistance for one element. False when the
    // inventory cannot be read.
    internal static bool TryGetEquippedResistance(ElementType element, out float resistance)
    {
        // Resistance stays 0 on every false return.
        resistance = 0f;
        PlayerGeneral player = FindLocalPlayer();
        List<InventoryItem> equipped = player?.PlayerInventory?.Inventory?.EquippedList;
        ItemDatabase database = player?.PlayerInventory?.ItemDatabase ?? ObjectHelper.Current?.ItemDatabase;
        if (equipped == null || database == null) return false;
        // One slot per element index; an element whose index falls outside the array makes the
        // method return false.
        float[] totals = new float[7];
        foreach (InventoryItem inventoryItem in equipped)
            AccumulateItemResistance(inventoryItem, database, totals);
        int index = (int)element;
        if (index < 0 || index >= totals.Length) return false;
        // The clamp applies to the sum, not to each item: three items giving 2 each sum to 6 and
        // report 5.
        resistance = Mathf.Clamp(totals[index], -5f, 5f);
        return true;
    }

    private static void AccumulateItemResistance(InventoryItem inventoryItem, ItemDatabase database, float[] totals)
    {
        if (inventoryItem == null) return;
        Item item = database.FetchItemByID(inventoryItem.itemID);
        // Summon items and expired temporary items add nothing.
        if (item == null || item.useAs == Item.UseAs.Summon || ItemExpiry.IsUnavailable(item, inventoryItem.meta_data))
            return;

        // Items without a readable elemental block add nothing.
        if (!ItemElementalReader.TryParse(inventoryItem.meta_data, out ItemElementalBlock base_block))
            return;

        // The temper token is optional; when it is absent, null tiers are passed on.
        SeasonalItemToken season_token = null;
        SeasonalItemTokenReader.TryParseTemper(inventoryItem.meta_data, Inventory.ResolveCurrentSeasonForBindCheck(), out season_token);

        // Only the resistance output is used; the first out value is discarded.
        ItemElementalReader.ResolveElementalMods(
            base_block,
            season_token != null ? season_token.tiers : null,
            item.ItemLevel, inventoryItem.quality, ItemModDefinitions.IsWeaponSlot(item.useAs),
            out _, out ElementResistances resistances);
        if (resistances?.values == null) return;

        // Bounded by both lengths, so a longer resistance array cannot overrun the totals; NaN or
        // infinite values are skipped so one bad item cannot spoil the sum.
        for (int index = 0; index < totals.Length && index < resistances.values.Length; index++)
        {
            float value = resistances.values[index];
            if (!float.IsNaN(value) && !float.IsInfinity(value))
                totals[index] += value;
        }
    }

    internal static PlayerStats FindLocalPlayerStats()
    {
        PlayerGeneral player = FindLocalPlayer();
        // Prefers the PlayerStats property and falls back to GetComponent on the same object.
        return player != null ? (player.PlayerStats != null ? player.PlayerStats : player.GetComponent<PlayerStats>()) : null;
    }

    internal static int GetPlayerRebirths()
    {
        PlayerStats stats = FindLocalPlayerStats();
        // Missing stats and negative counts both read as 0.
        return stats == null ? 0 : Math.Max(0, stats.Total_rebirths);
    }

    internal static int GetTierClaimedThisLife()
    {
        // When ConsecutiveHuntsOn is set, this reports 0 without reading any quests.
        if (CodeSwitches.ConsecutiveHuntsOn) return 0;
        PlayerGeneral player = FindLocalPlayer();
        List<Quest> quests = ObjectHelper.Current != null && ObjectHelper.Current.QuestsCenter != null
            ? ObjectHelper.Current.QuestsCenter.QuestDatabase
            : null;
        // The quest lookup returns null for every ID when no quest database is reachable.
        return DifficultyTable.TierClaimedInLife(
            player != null && player.PlayerQuestInfo != null ? player.PlayerQuestInfo.QuestLogs : null,
            GetPlayerRebirths(),
            id => quests?.Find(quest => quest._quest_ID == id));
    }

    private static PlayerGeneral FindLocalPlayer()
    {
        // Tries the object ObjectHelper marks as local first, then scans the scene's PlayerGeneral
        // objects for the first one that passes IsLocalPlayer.
        ObjectHelper helper = ObjectHelper.Current;
        if (helper != null && helper.LocalPlayerObject != null)
        {
            PlayerGeneral player = helper.LocalPlayerObject.GetComponent<PlayerGeneral>();
            if (IsLocalPlayer(player))
                return player;
        }
        foreach (PlayerGeneral candidate in FindObjectsOfType<PlayerGeneral>())
            if (IsLocalPlayer(candidate))
                return candidate;
        return null;
    }

    /// <summary>
    /// Requires a network identity as well as isLocalPlayer.
    /// </summary>
    private static bool IsLocalPlayer(PlayerGeneral player) =>
        player != null && player.netIdentity != null && player.isLocalPlayer;

    /// <summary>
    /// For example ElementType.Fire without mix gives "ui.difficulty.element.fire"; mix ignores the
    /// element.
    /// </summary>
    internal static string GetElementKey(ElementType element, bool mix) =>
        mix ? "ui.difficulty.element.mix" : $"ui.difficulty.element.{element.ToString().ToLowerInvariant()}";

    internal static string GetElementFallback(ElementType element, bool mix) =>
        mix ? "Mixed" : element.ToString();

    /// <summary>
    /// For example Ice gives "element_ice"; ApplySprite hides the element when no such sprite
    /// exists.
    /// </summary>
    internal static string GetElementSprite(ElementType element, bool mix) =>
        mix ? "element_mix" : $"element_{element.ToString().ToLowerInvariant()}";

    internal static string GetBehaviourKey(ElementType element, bool mix) =>
        mix ? "ui.difficulty.band.mix" : $"ui.difficulty.band.{element.ToString().ToLowerInvariant()}";

    /// <summary>
    /// English text used when GetBehaviourKey has no translation; elements without a case share the
    /// default line.
    /// </summary>
    internal static string GetBehaviourFallback(ElementType element, bool mix)
    {
        if (mix)
            return "Monsters use a random element and score more critical hits.";

        switch (element)
		{
            case ElementType.Fire:
                return "The monster leaves burning ground when it dies.";
            case ElementType.Ice:
                return "Monster hits slow you.";
            case ElementType.Poison:
                return "Monster hits apply stacking poison.";
            case ElementType.Blood:
                return "Hits add up to 3 bleed stacks. Later tiers add warned blood strikes. Monsters do not heal from these hits.";
            default:
                return "This band has no special behaviour.";
        }
    }

    /// <summary>
    /// Uses the invariant culture so numbers format the same in every locale; the localized
    /// template is expected to hold {0}.
    /// </summary>
    internal static string FormatLocalized(string key, string fallback, int value) =>
        string.Format(CultureInfo.InvariantCulture, Localize(key, fallback), value);

    public static string TopTierExpLine(int rebirths, int unlocked, int tierClaimedThisLife)
    {
        // When no tier is selectable (top <= 0), the line is empty; otherwise it shows the
        // experience multiplier of the highest selectable tier.
        int top = DifficultyTable.SelectableLimit(unlocked, rebirths, tierClaimedThisLife);
        return top <= 0
            ? string.Empty
            : string.Format(
                CultureInfo.InvariantCulture,
                Localize("ui.difficulty.exp.top", "At your rebirth, your highest open tier gives {0}. Lower tiers give less."),
                FormatMultiplier(TierRewardRules.Experience(top, rebirths, unlocked)));
    }

    /// <summary>
    /// For example 1.5 becomes "x1.50".
    /// </summary>
    internal static string FormatMultiplier(double value) =>
        "x" + value.ToString("0.00", CultureInfo.InvariantCulture);

    internal static string FormatNumber(double value) => value.ToString("0.00", CultureInfo.InvariantCulture);

    internal static string Localize(string key, string fallback) => ArmoryLocalizationHelper.LocalizeWithFallback(key, fallback);
    internal static void SetText(TextElement element, string key, string fallback)
    {
        if (element != null)
            element.text = Localize(key, fallback);
    }

    /// <summary>
    /// A missing sprite, an empty name or a missing resource database clears the background and
    /// hides the element, so no stale image stays shown.
    /// </summary>
    internal static void ApplySprite(VisualElement element, string spriteName)
    {
        if (element == null) return;
        Sprite sprite = list_of_resourcesDB.instance != null && !string.IsNullOrEmpty(spriteName)
            ? list_of_resourcesDB.instance.getCachedSpriteFromUi2Atlas(spriteName)
            : null;
        element.style.backgroundImage = sprite != null
            ? new StyleBackground(sprite)
            : new StyleBackground(StyleKeyword.None);
        element.style.display = sprite != null ? DisplayStyle.Flex : DisplayStyle.None;
    }

    public static DifficultyPanelController Instance { get; private set; }

    private void Awake()
    {
        // A second controller destroys its whole GameObject so only one instance handles echoes.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        EnsureRuntimeDocument();
    }

    private void OnEnable()
    {
        // New watch every enable; OnDisable must drop it.
        PlayerStatsCache.Instance.Changed += OnTierAccessChanged;
        // If Bind fails, the method stops here and the cache watch stays until OnDisable.
        EnsureRuntimeDocument();
        uiDocument.enabled = true;
        if (!view.Bind(uiDocument, OnStepChanged, Close, OnConfirmClicked))
            return;
        if (!visibilityInitialized)
        {
            view.SetVisible(false);
            visibilityInitialized = true;
        }

        // The panel is hidden at this point, so RefreshPanel only marks it dirty and the state is
        // drawn on the first visible frame.
        ApplyAcceptedState();
    }

    private void LateUpdate()
    {
        // Replays any deferred refresh before the view runs its per-frame presentation work.
        ApplyHiddenRefresh();
        view.TickPresentation();
    }

    private void ApplyHiddenRefresh()
    {
        // Runs only when there is pending work and the panel is visible; otherwise the flags wait
        // for a later frame.
        if (dirtyWhileHidden || view.LanguageStale)
            if (!view.Hidden)
                RefreshPanel();
    }

    public void ConfigurePresentation(float density, Rect safeArea, Vector2 screenSize)
    {
        view.ConfigurePresentation(density, safeArea, screenSize);
    }

    private void OnDisable()
    {
        // A scene change can disable this document without Close() running,
        // which would leave the panel covering the next scene.
        view.SetVisible(false);
        PlayerStatsCache.Instance.Changed -= OnTierAccessChanged;
        view.Unbind(OnStepChanged, Close, OnConfirmClicked);
        // The embedded root sits in the character page's tree, so it has to be detached there
        // explicitly.
        if (view.Root != null && view.Root.ClassListContains("character-embedded-difficulty"))
            view.Root.RemoveFromHierarchy();
        // Reset so the next enable hides the panel again and an unanswered request no longer
        // blocks confirm.
        visibilityInitialized = false;
        StopEchoTimeout();
        waitingForEcho = false;
    }

    private void OnDestroy()
    {
        view.DisposeLocalization();
        // Direct-open destruction can orphan the embedded element if the host
        // document is torn down before OnDisable runs.
        if (view.Root != null && view.Root.ClassListContains("character-embedded-difficulty"))
            view.Root.RemoveFromHierarchy();
        // A duplicate being destroyed must not clear the live instance.
        if (Instance == this)
            Instance = null;
    }

    /// <summary>
    /// Runs before the first scene load; remove-then-add leaves exactly one subscription even if it
    /// runs again.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void HookDifficultyEcho()
    {
        AcceptedState.Reset();
        PlayerStats.OnDifficultyState -= CacheDifficultyEcho;
        PlayerStats.OnDifficultyState += CacheDifficultyEcho;
    }

    /// <summary>
    /// Every echo creates the controller if needed, so the accepted state is recorded even if the
    /// panel was never opened.
    /// </summary>
    private static void CacheDifficultyEcho(int step, int unlocked, int kills, int qualityLimit, int tableVersion)
    {
        GetOrCreate().HandleDifficultyState(step, unlocked, kills, qualityLimit, tableVersion);
    }

    /// <summary>
    /// Looks for an existing controller, including inactive ones, then creates one on a new
    /// GameObject, and finally activates it so Awake and OnEnable run.
    /// </summary>
    private static DifficultyPanelController GetOrCreate()
    {
        if (Instance == null)
            Instance = FindFirstObjectByType<DifficultyPanelController>(FindObjectsInactive.Include);

        if (Instance == null)
            Instance = new GameObject("DifficultyPanelRuntime").AddComponent<DifficultyPanelController>();

        if (!Instance.gameObject.activeSelf)
            Instance.gameObject.SetActive(true);

        return Instance;
    }

    public static void Open()
    {
        if (!CanOpenTierPanel)
        {
            ShowFirstLifeLock();
            return;
        }

        // Opens the character page first so its "character-difficulty" host exists; with no host
        // nothing is embedded.
        PlayerStatsPanelController.OpenCharacterPage(5);
        UIDocument playerStatsDocument = PlayerStatsPanelController.Instance?.GetComponent<UIDocument>();
        VisualElement host = playerStatsDocument?.rootVisualElement?.Q("character-difficulty");
        if (host == null) return;

        // Embeds only when the panel is not already parented to this host.
        if (Instance == null || Instance.view.Root == null ||
            Instance.view.Root.parent != host)
            Embed(host);
    }

    public static void Embed(VisualElement host)
    {
        // A locked tier or a missing host closes the panel instead.
        if (!CanOpenTierPanel || host == null)
        {
            Close();
            return;
        }

        DifficultyPanelController panel = GetOrCreate();
        if (!panel.PrepareOpen())
            return;
        // Moving the root under the host would drop the style sheets of its old ancestors, so they
        // are copied first, skipping duplicates.
        if (panel.view.Root.parent != host)
        {
            // Copy the style sheets of every current ancestor to the host
            // before moving this subtree.
            for (VisualElement ancestor = panel.view.Root.parent; ancestor != null; ancestor = ancestor.parent)
                for (int index = 0; index < ancestor.styleSheets.count; index++)
                    if (!host.styleSheets.Contains(ancestor.styleSheets[index]))
                        host.styleSheets.Add(ancestor.styleSheets[index]);
            host.Add(panel.view.Root);
        }
        // OnDisable and OnDestroy look for this class to know they must detach the root.
        panel.view.Root.AddToClassList("character-embedded-difficulty");
        // The standalone document is switched off once its root lives inside the host.
        panel.uiDocument.enabled = false;
        PlayerStatsPanelController playerStats = PlayerStatsPanelController.Instance;
        if (playerStats != null)
            panel.transform.SetParent(playerStats.transform, false);
        // PrepareOpen has already made the view visible, so the queued refresh is flushed now
        // instead of waiting for LateUpdate.
        panel.ApplyHiddenRefresh();
        panel.view.TickPresentation();
    }

    /// <summary>
    /// Ends a pending request; messageKey serves both as the panel status and as the notification
    /// template, whose {0} gets the accepted step.
    /// </summary>
    public static void ShowChangeResult(bool accepted, string messageKey)
    {
        DifficultyPanelController controller = GetOrCreate();
        controller.waitingForEcho = false;
        controller.StopEchoTimeout();
        controller.statusOverrideKey = messageKey;
        // If the panel is closed, the status is kept for the next PrepareOpen.
        controller.hasUnseenHiddenStatus = controller.view.Hidden;
        controller.RefreshPanel();
        if (accepted)
        {
            string text = string.Format(CultureInfo.InvariantCulture, Localize(messageKey, "Tier {0} is active."),
                AcceptedState.Step);
            ObjectHelper.Current?.NotificationHandler?.UpdateInfo(text);
        }
        else
        {
            ObjectHelper.Current?.NotificationHandler?.UpdateLocalizedWarnings(
                () => string.Format(CultureInfo.InvariantCulture,
                    Localize(messageKey, "The difficulty change was refused."), AcceptedState.Step));
        }
    }

    /// <summary>
    /// Clears the accepted state and destroys the controller; the next echo recreates it through
    /// GetOrCreate.
    /// </summary>
    public static void ResetSession()
    {
        AcceptedState.Reset();
        if (Instance != null)
            Destroy(Instance.gameObject);
    }

    /// <summary>
    /// Only hides the panel; it does nothing when there is no instance.
    /// </summary>
    public static void Close()
    {
        if (Instance != null)
            Instance.view.SetVisible(false);
    }

    private void OpenInternal()
    {
        if (PrepareOpen())
            RefreshPanel();
    }

    /// <summary>
    /// Returns false and hides the panel when tiers are locked or no root can be bound; on success
    /// it shows the view and queues the accepted state but leaves the refresh to the caller.
    /// </summary>
    private bool PrepareOpen()
    {
        if (!CanOpenTierPanel)
        {
            view.SetVisible(false);
            return false;
        }

        EnsureRuntimeDocument();

        // Rebind only when this element is not inside the live character page
        // document; otherwise its clicks could stay bound to a discarded root.
        VisualElement hostRoot =
            PlayerStatsPanelController.Instance?.GetComponent<UIDocument>()?.rootVisualElement?.Q(
                "character-difficulty");
        // Rebinds when there is no root, the host is not attached to a panel, or the host does not
        // contain this root.
        if (view.Root == null || hostRoot?.panel == null || !hostRoot.Contains(view.Root))
        {
            uiDocument.enabled = true;
            VisualElement root = uiDocument.rootVisualElement?.Q("difficulty-panel-root");
            // Binds again only when the view holds a different root than the document's
            // "difficulty-panel-root".
            if (view.Root == null || view.Root != root)
                if (!view.Bind(uiDocument, OnStepChanged, Close, OnConfirmClicked))
                    return false;
        }

        if (view.Root == null)
            return false;

        // A hidden status reported while the panel was closed must still reach a reopen.
        if (!hasUnseenHiddenStatus)
            statusOverrideKey = null;
        view.SetVisible(true);
        QueueAcceptedState();
        return true;
    }

    /// <summary>
    /// Idempotent; each step fills in only what is missing, and a missing asset only logs a
    /// warning.
    /// </summary>
    private void EnsureRuntimeDocument()
    {
        if (uiDocument == null)
            uiDocument = GetComponent<UIDocument>();

        if (uiDocument == null)
            uiDocument = gameObject.AddComponent<UIDocument>();

        if (uiDocument.panelSettings == null)
            uiDocument.panelSettings = ObjectHelper.FindSharedPanelSettings();

        if (uiDocument.visualTreeAsset == null)
            uiDocument.visualTreeAsset = Resources.Load<VisualTreeAsset>(PANEL_ASSET_NAME);

        if (uiDocument.visualTreeAsset == null)
            Debug.LogWarning($"[WARNING][{gameObject.scene.name}][DifficultyPanelController][EnsureRuntimeDocument] DifficultyPanel.uxml was not found.");
    }

    private void ApplyAcceptedState()
    {
        QueueAcceptedState();
        RefreshPanel();
    }

    /// <summary>
    /// Throws away any unconfirmed slider choice and marks both the language and the content stale,
    /// so the next visible refresh redraws everything.
    /// </summary>
    private void QueueAcceptedState()
    {
        requestedStep = GetAcceptedStep();
        pendingStepSync = true;
        view.LanguageStale = true;
        dirtyWhileHidden = true;
    }

    private void HandleDifficultyState(int step, int unlocked, int kills, int qualityLimit, int tableVersion)
    {
        // Only a first value, a new step or a new table version counts as a change; an echo that
        // differs only in unlocked, kills or quality limit updates the state but keeps the
        // player's slider choice.
        bool changed = !AcceptedState.HasServerValue || AcceptedState.Step != step ||
                       AcceptedState.TableVersion != tableVersion;
        AcceptedState.Accept(step, unlocked, kills, qualityLimit, tableVersion);
        if (changed || waitingForEcho)
        {
            // The local slider is never authoritative. An unchanged echo after a
            // refused change still restores the accepted step and clears Applying.
            requestedStep = GetAcceptedStep();
            waitingForEcho = false;
            statusOverrideKey = null;
            StopEchoTimeout();
            pendingStepSync = true;
        }

        RefreshPanel();
    }

    private void OnStepChanged(ChangeEvent<int> changeEvent)
    {
        // The clamped value is stored, but the slider itself is not moved because pendingStepSync
        // stays unchanged.
        requestedStep = DifficultyTable.ClampSelectable(changeEvent.newValue);
        statusOverrideKey = null;
        RefreshPanel();
    }

    private void OnConfirmClicked()
    {
        if (!CanOpenTierPanel)
        {
            Close();
            ShowFirstLifeLock();
            return;
        }

        // These silent returns match the conditions RefreshPanel uses to disable the confirm
        // button.
        bool locked = view.IsLocked(requestedStep, AcceptedState, out _);
        PlayerStats player = FindLocalPlayerStats();
        if (waitingForEcho || locked || player == null || !view.IsTableVersionCurrent(AcceptedState) ||
            requestedStep == GetAcceptedStep())
            return;

        waitingForEcho = true;
        statusOverrideKey = null;
        // Refreshes before sending, so the view already shows the waiting state when the request
        // goes out.
        RefreshPanel();
        requestDifficulty(requestedStep, 7);
        // Any earlier timer is stopped, so only one timeout runs per request.
        StopEchoTimeout();
        echoTimeout = StartCoroutine(EchoTimeoutRoutine());
    }

    private IEnumerator EchoTimeoutRoutine()
    {
        // Two seconds of real time, so a paused or slowed timeScale does not delay the timeout.
        yield return new WaitForSecondsRealtime(2f);
        echoTimeout = null;
        // An echo or a ShowChangeResult that arrived first has already cleared waitingForEcho, so
        // the timeout does nothing.
        if (!waitingForEcho) yield break;
        waitingForEcho = false;
        statusOverrideKey = "ui.difficulty.status.timeout";
        hasUnseenHiddenStatus = view.Hidden;
        RefreshPanel();
    }

    private void RefreshPanel()
    {
        // While hidden, only the dirty flag is set; LateUpdate redraws once the panel is visible.
        if (view.Hidden)
        {
            dirtyWhileHidden = true;
            return;
        }
        dirtyWhileHidden = false;
        // Localization is applied before the slider sync and the content refresh so both use the
        // current language.
        if (view.LanguageStale)
        {
            view.LanguageStale = false;
            view.ApplyLocalization();
        }
        if (pendingStepSync)
        {
            pendingStepSync = false;
            view.SetStep(requestedStep);
        }
        hasUnseenHiddenStatus = false;

        view.Refresh(requestedStep, AcceptedState, waitingForEcho, statusOverrideKey);
        bool locked = view.IsLocked(requestedStep, AcceptedState, out _);
        // Confirm also needs a server value, so before the first echo it stays disabled even when
        // the slider differs from step 0.
        bool confirmEnabled = CanOpenTierPanel && requestedStep != GetAcceptedStep() && !locked
                              && !waitingForEcho && FindLocalPlayerStats() != null &&
                              view.IsTableVersionCurrent(AcceptedState) && AcceptedState.HasServerValue;
        view.SetConfirmEnabled(confirmEnabled);
    }

    private int GetAcceptedStep() =>
        DifficultyTable.ClampSelectable(AcceptedState.HasServerValue ? AcceptedState.Step : 0);

    private void StopEchoTimeout()
    {
        // Does nothing when no timer is running.
        if (echoTimeout == null) return;
        StopCoroutine(echoTimeout);
        echoTimeout = null;
    }
}
