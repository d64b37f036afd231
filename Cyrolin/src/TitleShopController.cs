/*
 * Drives a UI Toolkit title shop panel. On enable it binds the named elements of the UIDocument,
 * finds the local player's title data and gem count, and rebuilds a grid of premium title cards
 * that are filtered by rarity and sorted. A purchase goes through a confirmation dialog, which
 * checks ownership and affordability again before it sends a server command on the local player.
 * Title data passed in later through UpdateTitleData refreshes the grid and plays a confetti
 * animation when the owned count grows. The bound element fields, the event handlers and
 * isInitialized are shared state: InitializeUI rebinds when the document's root element changes,
 * and CleanupEventHandlers and ReleaseDocumentBindings undo the binding on disable and destroy.
 */
using Mirror;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Controller for the Title Shop panel that connects UI Toolkit elements to existing shop logic.
/// Handles rarity filtering, title purchases, and integrates with PlayerTitleData.
/// </summary>
public class TitleShopController : MonoBehaviour
{
    /// <summary>
    /// Set in Awake by the first instance, because later instances destroy their GameObject.
    /// OnDestroy clears it only while it still points to this instance.
    /// </summary>
    public static TitleShopController Instance { get; private set; }

    [Header("UI References")]
    public UIDocument uiDocument;
    private VisualElement root;
    private VisualElement shopGrid;
    private ScrollView scrollView;
    private Label gemAmountLabel;
    private VisualElement purchaseConfirmation;
    private VisualElement confirmationDialog;
    private Label titleToPurchaseLabel;
    private Label priceAmountLabel;
    private Button confirmPurchaseButton;
    private Button cancelPurchaseButton;
    private Button closeButton;

    // Filter buttons
    private Dictionary<string, Button> rarityFilters = new Dictionary<string, Button>();
    /// <summary>
    /// Null means the "all" filter. The value survives rebinds, because InitializeUI applies it
    /// again through OnRarityFilterClicked.
    /// </summary>
    private TitleRarity? currentRarityFilter = null;

    // Player data
    private PlayerTitleData playerTitleData = new PlayerTitleData();
    /// <summary>
    /// Last gem total passed to UpdateGemAmount. CanAffordSelectedTitle and the enabled state of
    /// each card's buy button are computed from it.
    /// </summary>
    private int currentGems = 0;

    // Purchase state
    private int selectedTitleId = 0;
    /// <summary>
    /// True only after InitializeUI has bound a root. RefreshUI and EnsureCurrentUI do nothing
    /// while it is false, and CleanupEventHandlers resets it so the next OnEnable binds again.
    /// </summary>
    private bool isInitialized;

    // Confetti
    private VisualElement confettiContainer;
    /// <summary>
    /// Non-null while SpawnConfetti is running, so that StopConfetti can stop it.
    /// </summary>
    private Coroutine confettiCoroutine;
    /// <summary>
    /// Element that holds the geometry callback. It is kept apart from confettiContainer so the
    /// callback can still be unregistered after the container field is rebound or nulled.
    /// </summary>
    private VisualElement confettiHooked;
    /// <summary>
    /// Particle count. It sizes the random speed, drift and rotation arrays in SpawnConfetti.
    /// </summary>
    private int confettiCount = 50;
    /// <summary>
    /// Length of the animation in seconds. Opacity fades from 1 to 0 over this span.
    /// </summary>
    private float confettiDuration = 3.5f;
    /// <summary>
    /// Holds the particle elements, parallel by index with confettiPlaces.
    /// </summary>
    private readonly List<VisualElement> confettiParticles = new List<VisualElement>();
    /// <summary>
    /// Position of each particle as a percentage of the container (x across, y down). Positions are
    /// kept in percent so they can be turned into pixels again when the container is resized.
    /// </summary>
    private readonly List<Vector2> confettiPlaces = new List<Vector2>();

    private void Awake()
    {
        // A second instance removes itself and leaves Instance unchanged.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
    }

    private void OnEnable()
    {
        // Binding runs first so the gem label and the grid exist before they are filled.
        InitializeUI();
        UpdateGemAmountFromPlayer();

        // Looks for the local player through ObjectHelper first. If that fails, it scans every
        // PlayerGeneral for the one with Mirror's isLocalPlayer flag set.
        PlayerGeneral playerGeneral = null;
        ObjectHelper objectHelper = FindObjectOfType<ObjectHelper>();
        if (objectHelper != null && objectHelper.LocalPlayerObject != null)
        {
            playerGeneral = objectHelper.LocalPlayerObject.GetComponent<PlayerGeneral>();
        }
        if (playerGeneral == null)
        {
            foreach (PlayerGeneral player in FindObjectsOfType<PlayerGeneral>())
            {
                if (player.isLocalPlayer)
                {
                    playerGeneral = player;
                    break;
                }
            }
        }
        // When no player or title data is found, the earlier playerTitleData stays in place; at
        // first this is the empty instance created by the field initializer.
        if (playerGeneral != null && playerGeneral.titleData != null)
        {
            playerTitleData = playerGeneral.titleData;
        }
        else
        {
            Debug.LogWarning("[WARNING][TitleShopController] Could not load player title data on enable");
        }

        // Reads the gem count again and draws the grid with the title data just loaded. It does
        // nothing if InitializeUI failed to find the root.
        RefreshUI();
    }

    private void OnDisable()
    {
        // Hide the root and the confirmation dialog
        if (root != null)
        {
            // Hiding the root lets a later OnEnable show it again through InitializeUI.
            root.style.display = DisplayStyle.None;
        }
        HideConfirmationPopup();
        // Unhooking here keeps a later enable from subscribing every handler a second time.
        CleanupEventHandlers();
    }

    /// <summary>
    /// Removes every handler that BindControls and SetupRarityFilters added, stops the confetti and
    /// marks the panel as unbound.
    /// </summary>
    private void CleanupEventHandlers()
    {
        if (closeButton != null)
            closeButton.clicked -= OnCloseButtonClicked;

        // Clean up rarity filter event handlers
        foreach (var filter in rarityFilters.Values)
        {
            // The filter handlers are lambdas and cannot be removed with -=, so the whole
            // clickable is dropped. The next SetupRarityFilters subscribes new lambdas.
            if (filter != null)
                filter.clickable = null;
        }

        if (confirmPurchaseButton != null)
            confirmPurchaseButton.clicked -= OnConfirmPurchaseClicked;

        if (cancelPurchaseButton != null)
            cancelPurchaseButton.clicked -= OnCancelPurchaseClicked;

        StopConfetti();
        rarityFilters.Clear();
        isInitialized = false;
    }

    /// <summary>
    /// Sets the displayed gems from PlayerAccountInfo.PlayerIAPcurrency on the local player. If
    /// neither the player nor the component is found, the gem count is left unchanged.
    /// </summary>
    private void UpdateGemAmountFromPlayer()
    {
        // Get player gem amount from PlayerAccountInfo
        PlayerGeneral playerGeneral = null;
        ObjectHelper objectHelper = FindObjectOfType<ObjectHelper>();
        if (objectHelper != null && objectHelper.LocalPlayerObject != null)
        {
            playerGeneral = objectHelper.LocalPlayerObject.GetComponent<PlayerGeneral>();
        }
        if (playerGeneral == null)
        {
            foreach (PlayerGeneral player in FindObjectsOfType<PlayerGeneral>())
            {
                if (player.isLocalPlayer)
                {
                    playerGeneral = player;
                    break;
                }
            }
        }

        if (playerGeneral != null)
        {
            PlayerAccountInfo playerAccountInfo = playerGeneral.GetComponent<PlayerAccountInfo>();
            if (playerAccountInfo != null)
            {
                UpdateGemAmount(playerAccountInfo.PlayerIAPcurrency);
            }
        }
    }

    /// <summary>
    /// Called before public updates. Once the panel is initialized, it rebinds when querying the
    /// document for title-shop-root returns an element other than the stored root.
    /// </summary>
    private void EnsureCurrentUI()
    {
        if (!isInitialized)
        {
            return;
        }

        if (root != uiDocument?.rootVisualElement?.Q<VisualElement>("title-shop-root"))
        {
            InitializeUI();
        }
    }

    /// <summary>
    /// Full teardown of the stored root: hides it, drops the clickables of all buttons under it
    /// (including the card buy buttons), disposes its CollectionText bindings and nulls the element
    /// fields so later code skips them.
    /// </summary>
    private void ReleaseDocumentBindings()
    {
        HideConfirmationPopup();
        CleanupEventHandlers();

        if (root != null)
        {
            root.style.display = DisplayStyle.None;
            foreach (Button button in root.Query<Button>().ToList())
            {
                button.clickable = null;
            }
            CollectionText.Dispose(root);
        }

        shopGrid = null;
        scrollView = null;
        gemAmountLabel = null;
        purchaseConfirmation = confirmationDialog = null;
        titleToPurchaseLabel = priceAmountLabel = null;
        confirmPurchaseButton = cancelPurchaseButton = null;
        closeButton = null;
        confettiContainer = null;
    }


    /// <summary>
    /// Does nothing when the panel is already bound to the same root, so calling it again is
    /// harmless.
    /// </summary>
    private void InitializeUI()
    {
        if (uiDocument == null)
        {
            Debug.LogError("[TitleShopController] UIDocument is null!");
            return;
        }

        VisualElement freshRoot = uiDocument.rootVisualElement.Q<VisualElement>("title-shop-root");
        if (isInitialized && root == freshRoot)
        {
            return;
        }
        // A new root means the old one needs a full release. With the same root only the handlers
        // are reset, so none are added twice.
        if (root != freshRoot)
        {
            ReleaseDocumentBindings();
        }
        else
        {
            CleanupEventHandlers();
        }
        root = freshRoot;

        // Get root element
        if (root == null)
        {
            Debug.LogError("[TitleShopController] Could not find root element 'title-shop-root'");
            return;
        }

        root.style.display = DisplayStyle.Flex;

        // Registers the root with CollectionText and passes a callback that reapplies
        // TitlesPresentation text to this root.
        CollectionText.Initialize(root, () => TitlesPresentation.RefreshLocalizedText(root));
        CollectionCaptions.TitleShop(root);
        PanelWindowSizing.HeaderIdentity(root.Q<Label>("shop-header-label"), "Titles");

        // Get main UI elements
        BindControls();

        // Must follow BindControls, because HideConfirmationPopup and the filters use the bound
        // fields. HideConfirmationPopup also clears selectedTitleId.
        SetupRarityFilters();
        HideConfirmationPopup();
        // Set before the grid is drawn, so EnsureCurrentUI treats the panel as bound from here on.
        isInitialized = true;
        TitlesPresentation.Initialize(root, uiDocument);
        CollectionText.Set(gemAmountLabel, () => currentGems.ToString());
        // The confirm button's state follows CanAffordSelectedTitle for the selection just
        // cleared.
        confirmPurchaseButton?.SetEnabled(CanAffordSelectedTitle());
        // Highlights the remembered filter button and rebuilds the grid.
        OnRarityFilterClicked(currentRarityFilter);
    }

    /// <summary>
    /// Looks up elements by name. Any element that is missing stays null, and the null checks
    /// further on skip it.
    /// </summary>
    private void BindControls()
    {
        shopGrid = root.Q<VisualElement>("shop-titles-grid");
        scrollView = root.Q<ScrollView>("shop-scroll-view");
        gemAmountLabel = root.Q<Label>("gem-amount-label");

        // Purchase confirmation dialog elements
        purchaseConfirmation = root.Q<VisualElement>("purchase-confirmation");
        confirmationDialog = root.Q<VisualElement>("confirmation-dialog");
        titleToPurchaseLabel = root.Q<Label>("title-to-purchase");
        priceAmountLabel = root.Q<Label>("price-amount");
        confirmPurchaseButton = root.Q<Button>("confirm-purchase-button");
        cancelPurchaseButton = root.Q<Button>("cancel-purchase-button");
        confettiContainer = root.Q<VisualElement>("confetti-container");

        // Close button
        closeButton = root.Q<Button>("close-button");
        if (closeButton != null)
        {
            closeButton.clicked += OnCloseButtonClicked;
        }
        else
        {
            Debug.LogError("[TitleShopController] Could not find close-button!");
        }

        // Connect dialog buttons
        if (confirmPurchaseButton != null)
        {
            confirmPurchaseButton.clicked += OnConfirmPurchaseClicked;
        }
        if (cancelPurchaseButton != null)
        {
            cancelPurchaseButton.clicked += OnCancelPurchaseClicked;
        }
    }

    /// <summary>
    /// Keys are lowercase rarity names so that OnRarityFilterClicked can find a button from
    /// rarity.ToString().ToLower(). For example, TitleRarity.Epic becomes "epic".
    /// </summary>
    private void SetupRarityFilters()
    {
        rarityFilters.Clear();

        // Setup rarity filter buttons with correct IDs
        rarityFilters["all"] = root.Q<Button>("shop-filter-all");
        rarityFilters["common"] = root.Q<Button>("shop-filter-common");
        rarityFilters["uncommon"] = root.Q<Button>("shop-filter-uncommon");
        rarityFilters["rare"] = root.Q<Button>("shop-filter-rare");
        rarityFilters["epic"] = root.Q<Button>("shop-filter-epic");
        rarityFilters["legendary"] = root.Q<Button>("shop-filter-legendary");
        rarityFilters["mythical"] = root.Q<Button>("shop-filter-mythical");

        // Connect filter events
        if (rarityFilters["all"] != null)
            rarityFilters["all"].clicked += () => OnRarityFilterClicked(null);

        if (rarityFilters["common"] != null)
            rarityFilters["common"].clicked += () => OnRarityFilterClicked(TitleRarity.Common);

        if (rarityFilters["uncommon"] != null)
            rarityFilters["uncommon"].clicked += () => OnRarityFilterClicked(TitleRarity.Uncommon);

        if (rarityFilters["rare"] != null)
            rarityFilters["rare"].clicked += () => OnRarityFilterClicked(TitleRarity.Rare);

        if (rarityFilters["epic"] != null)
            rarityFilters["epic"].clicked += () => OnRarityFilterClicked(TitleRarity.Epic);

        if (rarityFilters["legendary"] != null)
            rarityFilters["legendary"].clicked += () => OnRarityFilterClicked(TitleRarity.Legendary);

        if (rarityFilters["mythical"] != null)
            rarityFilters["mythical"].clicked += () => OnRarityFilterClicked(TitleRarity.Mythical);
    }

    /// <summary>
    /// Moves the active-filter class to the matching button, stores the filter and rebuilds the
    /// grid.
    /// </summary>
    private void OnRarityFilterClicked(TitleRarity? rarity)
    {
        // Update filter button states
        foreach (var filter in rarityFilters.Values)
        {
            if (filter != null)
            {
                filter.RemoveFromClassList("active-filter");
            }
        }

        // Set active filter
        if (!rarity.HasValue && rarityFilters["all"] != null)
        {
            rarityFilters["all"].AddToClassList("active-filter");
        }
        else if (rarity.HasValue)
        {
            string rarityKey = rarity.ToString().ToLower();
            // Guards against a rarity value that has no button key, or whose button was not found.
            if (rarityFilters.ContainsKey(rarityKey) && rarityFilters[rarityKey] != null)
            {
                rarityFilters[rarityKey].AddToClassList("active-filter");
            }
        }

        currentRarityFilter = rarity;
        RefreshShopGrid();
    }

    /// <summary>
    /// Updates display when title data changes
    /// </summary>
    public void UpdateTitleData(PlayerTitleData newData)
    {
        EnsureCurrentUI();
        // Owned counts are taken before the data is replaced, so the comparison below can detect a
        // new purchase.
        int oldOwnedCount = playerTitleData?.ownedTitleIds?.Count ?? 0;
        int newOwnedCount = newData?.ownedTitleIds?.Count ?? 0;

        playerTitleData = newData;

        // Hide confirmation popup if the title being confirmed was purchased
        if (selectedTitleId != 0 && playerTitleData != null && playerTitleData.HasTitle(selectedTitleId))
        {
            HideConfirmationPopup();
        }

        RefreshUI();

        // Confetti plays only when the owned count grows, for example from 3 to 4, and only while
        // the object is active, because StartCoroutine needs an active GameObject.
        if (newOwnedCount > oldOwnedCount && gameObject.activeInHierarchy)
        {
            PlayConfettiAnimation();
        }
    }

    /// <summary>
    /// Restarts the animation: any running animation is stopped before a new one begins.
    /// </summary>
    private void PlayConfettiAnimation()
    {
        if (confettiContainer == null)
        {
            return;
        }

        StopConfetti();
        confettiCoroutine = StartCoroutine(SpawnConfetti());
    }

    /// <summary>
    /// Each particle gets a fall speed of 30 to 60 percent of the container height per second, a
    /// sideways drift and a spin rate. For example, speed 40 starts at y = -5 and reaches y = 75
    /// after 2 seconds.
    /// </summary>
    private IEnumerator SpawnConfetti()
    {
        BeginConfetti();

        float elapsed = 0f;
        float[] speeds = new float[confettiCount];
        float[] drifts = new float[confettiCount];
        float[] rotationSpeeds = new float[confettiCount];
        for (int i = 0; i < confettiCount; i++)
        {
            speeds[i] = UnityEngine.Random.Range(30f, 60f);
            drifts[i] = UnityEngine.Random.Range(-20f, 20f);
            rotationSpeeds[i] = UnityEngine.Random.Range(-180f, 180f);
        }

        while (elapsed < confettiDuration)
        {
            elapsed += Time.deltaTime;
            float progress = elapsed / confettiDuration;
            // The area is read every frame so that resizing is followed. A zero area hides the
            // particles through PlaceConfetti.
            Vector2 area = confettiContainer != null ? confettiContainer.layout.size : Vector2.zero;
            for (int i = 0; i < confettiParticles.Count; i++)
            {
                // y is computed from the total elapsed time, while x carries over from the
                // previous frame plus that frame's drift.
                confettiPlaces[i] = StepConfettiParticle(
                    confettiParticles[i], area,
                    new Vector2(confettiPlaces[i].x, -5f + speeds[i] * elapsed),
                    drifts[i], rotationSpeeds[i], Time.deltaTime, progress);
            }
            yield return null;
        }

        // The field is nulled first so that StopConfetti does not call StopCoroutine on the
        // coroutine that is running this code, and then only clears the particles.
        confettiCoroutine = null;
        StopConfetti();
    }

    /// <summary>
    /// Clears any earlier particles, hooks resize events and fills the container with particles of
    /// random size, color and angle.
    /// </summary>
    private void BeginConfetti()
    {
        StopConfettiParticles();
        confettiHooked = confettiContainer;
        // Translations are stored in pixels, so each particle has to be placed again whenever the
        // container's size changes.
        confettiHooked.RegisterCallback<GeometryChangedEvent>(OnConfettiGeometryChanged);

        string[] colorClasses = { "confetti-gold", "confetti-red", "confetti-green", "confetti-blue", "confetti-purple" };
        for (int i = 0; i < confettiCount; i++)
        {
            VisualElement confetti = new VisualElement();
            confetti.AddToClassList("confetti-particle");
            confetti.AddToClassList(colorClasses[Random.Range(0, colorClasses.Length)]);
            confetti.style.left = 0;
            confetti.style.top = 0;
            confetti.style.width = Random.Range(8, 14);
            confetti.style.height = Random.Range(8, 14);
            confetti.style.rotate = new Rotate(Random.Range(0, 360));
            confettiContainer.Add(confetti);
            confettiParticles.Add(confetti);
            // Start x falls between 10 and 90 percent across. Start y is -5 percent, just above
            // the top edge.
            confettiPlaces.Add(new Vector2(Random.Range(0.1f, 0.9f) * 100f, -5f));
        }
        // If layout has not been computed yet, the size is not positive and the particles stay
        // hidden until the geometry callback runs.
        PlaceConfetti(confettiParticles, confettiPlaces, confettiContainer.layout.size);
    }

    private void OnConfettiGeometryChanged(GeometryChangedEvent evt)
    {
        PlaceConfetti(confettiParticles, confettiPlaces, evt.newRect.size);
    }

    private void StopConfetti()
    {
        if (confettiCoroutine != null)
        {
            StopCoroutine(confettiCoroutine);
            confettiCoroutine = null;
        }
        StopConfettiParticles();
    }

    /// <summary>
    /// confettiContainer.Clear removes every child of the container, not only the particles in the
    /// list.
    /// </summary>
    private void StopConfettiParticles()
    {
        confettiHooked?.UnregisterCallback<GeometryChangedEvent>(OnConfettiGeometryChanged);
        confettiHooked = null;
        confettiParticles.Clear();
        confettiPlaces.Clear();
        confettiContainer?.Clear();
    }

    /// <summary>
    /// Places each confetti particle at its percentage of the container's area. While the
    /// container has no usable size the particles stay hidden.
    /// </summary>
    internal static void PlaceConfetti(List<VisualElement> particles, List<Vector2> places, Vector2 area)
    {
        for (int i = 0; i < particles.Count; i++)
        {
            PlaceConfetti(particles[i], area, places[i]);
        }
    }

    internal static void PlaceConfetti(VisualElement particle, Vector2 area, Vector2 percent)
    {
        // A NaN size fails the > 0 checks, so a NaN area also counts as unplaceable.
        bool placeable = area.x > 0f && area.y > 0f && !float.IsInfinity(area.x) && !float.IsInfinity(area.y);
        particle.style.visibility = placeable ? Visibility.Visible : Visibility.Hidden;
        if (placeable)
        {
            // Percent becomes pixels. For example, an area of 400x300 with percent (50, 20) gives
            // a translation of (200, 60).
            particle.style.translate = new Translate(area.x * percent.x / 100f, area.y * percent.y / 100f);
        }
    }

    /// <summary>Advances one particle along its fall path for the time elapsed.</summary>
    internal static Vector2 StepConfettiParticle(
        VisualElement particle, Vector2 area, Vector2 percent, float drift, float rotationSpeed, float deltaTime, float progress)
    {
        // Drift moves x by drift * deltaTime * 0.1 percent. For example, drift 20 over a 0.016 s
        // frame adds 0.032, and the result is clamped to 0..100.
        percent.x = Mathf.Clamp(percent.x + (drift * deltaTime * 0.1f), 0f, 100f);
        PlaceConfetti(particle, area, percent);
        // Progress runs from 0 to 1 over confettiDuration, so opacity reaches 0 at the end.
        particle.style.opacity = 1f - progress;
        // Adds to the angle the particle already has. For example, 180 degrees per second over
        // 0.02 s adds 3.6 degrees.
        particle.style.rotate = new Rotate(particle.style.rotate.value.angle.value + (rotationSpeed * deltaTime));
        return percent;
    }

    /// <summary>
    /// Updates the gem amount display
    /// </summary>
    public void UpdateGemAmount(int gems)
    {
        // Rebinds first if the document changed, so the label and button set below are the current
        // ones.
        EnsureCurrentUI();
        currentGems = gems;
        if (gemAmountLabel != null)
        {
            // Replaces the label binding made in InitializeUI with one that captures this gems
            // value.
            CollectionText.Set(gemAmountLabel, () => gems.ToString());
        }
        confirmPurchaseButton?.SetEnabled(CanAffordSelectedTitle());
        // Rebuilding the grid sets each buy button's enabled state again from the new total.
        RefreshShopGrid();
    }

    /// <summary>
    /// Before InitializeUI has bound the panel, there are no elements to update.
    /// </summary>
    private void RefreshUI()
    {
        if (!isInitialized)
        {
            return;
        }

        // Update gem amount
        UpdateGemAmountFromPlayer();

        // Refresh shop grid
        RefreshShopGrid();
    }

    private void RefreshShopGrid()
    {
        // Returns without drawing while no grid is bound or no title data is set.
        if (shopGrid == null || playerTitleData == null)
            return;

        TitlesPresentation.Apply(root);

        // Drops the text bindings of the old cards before removing them, so the grid starts empty.
        CollectionText.Unbind(shopGrid);
        shopGrid.Clear();

        // Get all premium titles
        var premiumTitles = TitleDefinitions.GetPremiumTitles();

        // Apply rarity filter
        if (currentRarityFilter.HasValue)
        {
            premiumTitles = premiumTitles.Where(t => t.rarity == currentRarityFilter.Value).ToList();
        }

        // Sort: unowned first, then by rarity (Mythical first), then by gem price (high to low)
        premiumTitles = premiumTitles
            .OrderBy(t => playerTitleData.HasTitle(t.id)) // Owned last
            .ThenByDescending(t => (int)t.rarity)
            .ThenByDescending(t => t.gemPrice ?? 0)
            .ToList();

        // Example of the order: an unowned Rare costing 500 comes before an unowned Rare costing
        // 200, and both come before any owned title, because OrderBy puts false before true.
        foreach (var titleData in premiumTitles)
        {
            CreateShopTitleCard(titleData);
        }
    }

    /// <summary>
    /// Builds one card with a rarity header, name, description and price. Unowned titles get a buy
    /// button and owned titles get an owned label.
    /// </summary>
    private void CreateShopTitleCard(TitleData titleData)
    {
        bool isOwned = playerTitleData.HasTitle(titleData.id);
        // A missing gem price counts as 0.
        int price = titleData.gemPrice ?? 0;

        VisualElement titleCard = new VisualElement();
        titleCard.AddToClassList("title-card");
        if (isOwned)
            titleCard.AddToClassList("owned");

        // Card header with rarity and owned badge
        VisualElement cardHeader = new VisualElement();
        cardHeader.AddToClassList("title-card-header");

        Label rarityLabel = CollectionText.Label(() => TitleCollectionText.Rarity(titleData.rarity));
        rarityLabel.AddToClassList("title-rarity-label");
        rarityLabel.AddToClassList($"rarity-{titleData.rarity.ToString().ToLower()}");
        cardHeader.Add(rarityLabel);

        if (isOwned)
        {
            VisualElement ownedBadge = new VisualElement();
            ownedBadge.AddToClassList("title-owned-badge");
            cardHeader.Add(ownedBadge);
        }

        titleCard.Add(cardHeader);

        // Title name
        Label nameLabel = CollectionText.Label(() => TitleCollectionText.Name(titleData));
        nameLabel.AddToClassList("title-name-label");
        // Falls back to white when the rarity color string is not six hex digits.
        nameLabel.style.color = new StyleColor(HexToColor(titleData.GetRarityColorHex()));
        titleCard.Add(nameLabel);

        // Description
        Label descLabel = CollectionText.Label(() => TitleCollectionText.Description(titleData));
        descLabel.AddToClassList("title-description-label");
        titleCard.Add(descLabel);

        // Price container
        VisualElement priceContainer = new VisualElement();
        priceContainer.AddToClassList("title-price-container");

        VisualElement gemIcon = new VisualElement();
        gemIcon.AddToClassList("gem-icon-small");
        priceContainer.Add(gemIcon);

        // Captures the price so the label shows the same value each time its text is rebuilt.
        Label priceLabel = CollectionText.Label(() => price.ToString());
        priceLabel.AddToClassList("title-price-label");
        priceContainer.Add(priceLabel);

        titleCard.Add(priceContainer);

        // Buy button (only for non-owned titles)
        if (!isOwned)
        {
            Button buyButton = new Button();
            CollectionText.Set(buyButton, () => CollectionText.Localize("ui.collections.purchase", "Purchase"));
            buyButton.AddToClassList("title-buy-button");
            // Affordability is fixed when the card is built. UpdateGemAmount rebuilds the grid to
            // keep it current.
            buyButton.SetEnabled(currentGems >= price);

            // The id is copied into a local so the click lambda keeps this card's value.
            int titleId = titleData.id;
            buyButton.clicked += () => OnBuyButtonClicked(titleId, TitleCollectionText.Name(titleData), price);

            titleCard.Add(buyButton);
        }
        else
        {
            // Show "Already Owned" label
            Label ownedLabel = CollectionText.Label(() => CollectionText.Localize("ui.collections.already.owned", "Already Owned"));
            ownedLabel.AddToClassList("title-owned-label");
            titleCard.Add(ownedLabel);
        }

        TitlesPresentation.Card(titleCard);
        shopGrid.Add(titleCard);
    }

    /// <summary>
    /// Stores the selection, fills the dialog and shows it by removing the "hidden" class; Update
    /// checks this class to decide what Escape closes.
    /// </summary>
    private void OnBuyButtonClicked(int titleId, string titleName, int price)
    {
        selectedTitleId = titleId;
        confirmPurchaseButton?.SetEnabled(CanAffordSelectedTitle());

        // Update confirmation dialog text. The name re-resolves from the selected title.
        if (titleToPurchaseLabel != null)
        {
            // The name is looked up again from selectedTitleId each time the label text is
            // rebuilt.
            CollectionText.Set(titleToPurchaseLabel, () => TitleCollectionText.Name(TitleDefinitions.GetTitle(selectedTitleId)));
        }
        if (priceAmountLabel != null)
        {
            CollectionText.Set(priceAmountLabel, () => price.ToString());
        }

        // Show confirmation dialog
        if (purchaseConfirmation != null)
        {
            purchaseConfirmation.RemoveFromClassList("hidden");
        }
    }

    /// <summary>
    /// False for an id with no definition. For example, with 300 gems a price of 250 passes and a
    /// price of 350 fails.
    /// </summary>
    private bool CanAffordSelectedTitle()
    {
        TitleData selectedTitle = TitleDefinitions.GetTitle(selectedTitleId);
        return selectedTitle != null && currentGems >= (selectedTitle.gemPrice ?? 0);
    }

    private void OnConfirmPurchaseClicked()
    {
        // Do not purchase a title the player already owns
        if (playerTitleData != null && playerTitleData.HasTitle(selectedTitleId))
        {
            HideConfirmationPopup();
            return;
        }

        // Re-check the selected title against the player's current gems, in case the gem
        // total or the selection changed while the dialog was open
        if (!CanAffordSelectedTitle())
        {
            return;
        }

        // Use existing player purchase system - get PlayerGeneral via ObjectHelper
        PlayerGeneral playerGeneral = ObjectHelper.Current != null ? ObjectHelper.Current.PlayerGeneral : null;
        if (playerGeneral != null)
        {
            TitleData selectedTitle = TitleDefinitions.GetTitle(selectedTitleId);
            // The price sent to the server comes from the title definition, not from the dialog
            // label.
            int price = selectedTitle?.gemPrice ?? 0;

            // Call the existing server command
            playerGeneral.CmdBuyIAPTitle(selectedTitleId, price);
        }
        else
        {
            Debug.LogWarning("[WARNING][TitleShopController] OnConfirmPurchaseClicked: ObjectHelper.Current or PlayerGeneral is null!");
        }

        // Closes the dialog even when no player is found.
        HideConfirmationPopup();
    }

    private void OnCancelPurchaseClicked()
    {
        HideConfirmationPopup();
    }

    private void HideConfirmationPopup()
    {
        // An id of 0 means that no title is selected.
        selectedTitleId = 0;
        if (purchaseConfirmation != null)
        {
            purchaseConfirmation.AddToClassList("hidden");
        }
    }

    private void OnCloseButtonClicked()
    {
        // Deactivating the object runs OnDisable, which hides the panel and removes the handlers.
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Handles Escape only when MenuEscape.TryTakeEscape grants this overlay the key press.
    /// </summary>
    void Update()
    {
        // The purchase dialog is the innermost layer, so Escape dismisses it before
        // anything else is offered up the stack
        if (Input.GetKeyDown(KeyCode.Escape) && MenuEscape.TryTakeEscape(this, EscapeLayer.Overlay))
        {
            if (purchaseConfirmation != null && !purchaseConfirmation.ClassListContains("hidden"))
            {
                HideConfirmationPopup();
            }
            else
            {
                OnCloseButtonClicked();
            }

            // Resets the input state so other readers of input do not also act on this Escape in
            // the same frame.
            Input.ResetInputAxes();
        }
    }

    /// <summary>
    /// Accepts six hex digits with or without a leading '#'. For example, "#FF8000" becomes (255,
    /// 128, 0). Any other length gives white.
    /// </summary>
    private Color HexToColor(string hex)
    {
        if (hex.StartsWith("#"))
            hex = hex.Substring(1);

        if (hex.Length == 6)
        {
            byte r = System.Convert.ToByte(hex.Substring(0, 2), 16);
            byte g = System.Convert.ToByte(hex.Substring(2, 2), 16);
            byte b = System.Convert.ToByte(hex.Substring(4, 2), 16);
            return new Color32(r, g, b, 255);
        }

        return Color.white;
    }

    private void OnDestroy()
    {
        // Full release so no handlers or text bindings stay attached to the document after this
        // object is gone.
        ReleaseDocumentBindings();
        if (Instance == this)
        {
            Instance = null;
        }
    }
}
