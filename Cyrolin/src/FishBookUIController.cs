/*
 * Builds and drives a fishing encyclopedia window in UI Toolkit. It clones a UXML tree into a
 * UIDocument, caches its named elements, and fills a virtualized ListView in which each item is a
 * row of fish cards. Show loads the species list from FishingConfig. Every search, filter or sort
 * change then runs through ApplyFiltersAndSort, which rebuilds filteredSpecies, and
 * BuildDisplayRows, which cuts it into rows of cardsPerRow before the list is rebuilt. Geometry
 * callbacks and LateUpdate drive LayoutV3 and LayoutPcBook, which measure text to size the cards
 * and scale a fixed 1480×780 window into the safe area. A details pane shows one species, the
 * selected ID survives refreshes, and all text is bound through a LocalizedVisualTree so a
 * language change re-resolves every label.
 */
using UnityEngine;
using UnityEngine.UIElements;
using System.Collections.Generic;
using System.Linq;
using Assets.SimpleLocalization;

/// <summary>
/// Controls the Fish Book UI - shows fishing progress and fish encyclopedia.
/// </summary>
public class FishBookUIController : MonoBehaviour
{
    // v3 only: PC draws the book's own 1480 layout and owns the isolated split body.
    bool _pcCapture;
    /// <summary>
    /// Created by PreparePcBook: pcBody holds the results list and the details column side by side,
    /// and pcPlaceholder sits inside pcDetails and shows whenever no fish is selected.
    /// </summary>
    VisualElement pcBody, pcDetails, pcPlaceholder;
    /// <summary>
    /// Set by ApplyPcBookSafeArea so FitPcWindow can reuse the last safe area on later geometry
    /// passes.
    /// </summary>
    bool pcHasSafe;
    /// <summary>
    /// Safe area in viewport pixels with a bottom-left origin, as Screen.safeArea reports it;
    /// FitPcWindow flips the y axis when converting it to panel points.
    /// </summary>
    UnityEngine.Rect pcSafePixels;
    UnityEngine.Vector2 pcSafeViewport;
    /// <summary>
    /// Book size in panel points before scaling. SmallPhoneMargin serves as the small-phone edge
    /// margin, the details padding floor and the text inset when measuring names and menu items.
    /// </summary>
    const float DesignWidth = 1480f, DesignHeight = 780f, SmallPhoneMargin = 16f;
    /// <summary>
    /// Card column count for the small-phone book; it replaces the --fb-columns token in
    /// LayoutPcBook.
    /// </summary>
    const int SmallPhoneColumns = 3;
    /// <summary>
    /// v3Settings is a runtime copy of the panel settings made in EnsureV3Panel. originalSettings
    /// is kept so OnDestroy can put it back before destroying the copy.
    /// </summary>
    PanelSettings v3Settings, originalSettings;
    /// <summary>
    /// Hidden, absolutely positioned labels used only to measure text with the card name and card
    /// stat styles; they never display content.
    /// </summary>
    Label v3Measure, v3StatMeasure;
    /// <summary>
    /// The dropdown whose menu was last styled, so deferred restyles and language refreshes act on
    /// the field that opened the current menu.
    /// </summary>
    DropdownField _openFilter;
    /// <summary>
    /// Species ID of the PC selection. It outlives filtering: RefreshPcBookSelection reopens it if
    /// it is still listed and otherwise falls back to the first filtered fish.
    /// </summary>
    int pcSelected = 1;
    /// <summary>
    /// Results of the last layout pass. Both layout methods compare new values with these within a
    /// small tolerance and skip the list rebuild when nothing moved. CreateFishCard applies
    /// v3CardWidth and v3CardHeight to new cards.
    /// </summary>
    float pcRowGap = 8f;
    float v3ListWidth, v3CardWidth = 144f, v3CardHeight = 174f;
    /// <summary>
    /// v3Short and v3Desktop classify the root size in LayoutV3. v3Viewport is the screen size for
    /// which ConfigureV3Scale last ran.
    /// </summary>
    bool v3Short, v3Desktop;
    Vector2Int v3Viewport;
    /// <summary>
    /// Cache key for ApplyV3SafeArea. Placement runs again only when the area, viewport, scale,
    /// root size or overlay size changes, or when CanPresentV3 has cleared v3PlacementValid.
    /// </summary>
    bool v3PlacementValid;
    UnityEngine.Rect v3PlacementArea;
    Vector2 v3PlacementViewport, v3PlacementRootSize, v3PlacementOverlaySize;
    /// <summary>
    /// _captureDpi replaces Screen.dpi in LayoutV3Close when it is zero or more; the starting value
    /// of -1 means use Screen.dpi.
    /// </summary>
    float v3PlacementScale, _captureDpi = -1f;
    /// <summary>
    /// Owns every text binding in the tree. InitializeUI recreates it after disposing the old one,
    /// and OnDestroy disposes it.
    /// </summary>
    LocalizedVisualTree _localization;
    /// <summary>
    /// Both viewport dimensions must be within these pixel bounds for the small-phone book. For
    /// example, a 1280×720 target fails on width even if the scale test passes.
    /// </summary>
    static readonly Vector2 SmallPhoneMaxViewport = new Vector2( 960f, 540f );

    [Header("UI References")]
    [Tooltip("Reference to the UIDocument component")]
    [SerializeField] UIDocument uiDocument;
    [Tooltip("The UXML visual tree asset for the Fish Book")]
    [SerializeField] VisualTreeAsset fishBookAsset;

    [Header("Cards Per Row")]
    [Tooltip("Number of fish cards per row in the list")]
    [SerializeField] int cardsPerRow = 5;

    VisualElement root;
    VisualElement overlay;
    Label progressLabel;
    Button closeButton;
    TextField searchField;
    DropdownField rarityFilter;
    DropdownField discoveryFilter;
    DropdownField sortFilter;
    ListView fishListView;
    VisualElement lorePopup;
    Label loreFishName;
    VisualElement loreFishSprite;
    Label loreRarityLabel;
    Label loreDescription;
    VisualElement loreHintsSection;
    Label loreHint1;
    Label loreHint2;
    Label loreHint3;
    VisualElement lorePlayerStats;
    Label loreStatTimesCaught;
    Label loreStatBestWeight;
    Label loreStatBestLength;
    Label loreStatBestQuality;
    Label loreStatPerfectCatches;
    Label loreStatCatchRate;
    Button loreCloseButton;
    /// <summary>
    /// Set by Show and RefreshFishingData; every seen and caught check and every record lookup
    /// reads it.
    /// </summary>
    FishingData playerFishingData;
    /// <summary>
    /// allSpecies is the River or Any species list built in Show. filteredSpecies is that list
    /// after search, filters and sort. displayRows is filteredSpecies cut into rows and serves as
    /// the ListView itemsSource.
    /// </summary>
    List<FishSpecies> allSpecies;
    List<FishSpecies> filteredSpecies;
    List<List<FishSpecies>> displayRows;

    /// <summary>
    /// True whenever a UIDocument is assigned, and Awake fills it from the same GameObject, so the
    /// PC layout path is chosen in that case.
    /// </summary>
    bool PcPresentation => uiDocument != null;
    /// <summary>
    /// Needs panel settings, the scale test from SmallDialogStyle and the viewport bounds all to
    /// pass.
    /// </summary>
    bool SmallPhoneBook => uiDocument != null && uiDocument.panelSettings != null
        && IsSmallPhoneBook( uiDocument.panelSettings.scale, BookViewport );
    /// <summary>
    /// Uses the render-texture size when the panel draws into a texture, otherwise the screen size,
    /// both in pixels.
    /// </summary>
    Vector2 BookViewport {
        get {
            RenderTexture target = uiDocument.panelSettings.targetTexture;
            return target != null ? new Vector2( target.width, target.height )
                : new Vector2( Screen.width, Screen.height );
        }
    }
    /// <summary>
    /// A 960×540 viewport meets both bounds, so the result then depends only on the scale test; a
    /// 961-pixel-wide viewport always fails.
    /// </summary>
    internal static bool IsSmallPhoneBook( float scale, Vector2 viewport ) =>
        SmallDialogStyle.IsSmallPhone( scale ) && viewport.x <= SmallPhoneMaxViewport.x
        && viewport.y <= SmallPhoneMaxViewport.y;
    void FloorSmallPhoneText() => FloorSmallPhone( overlay );
    /// <summary>
    /// Applies the small-dialog style to the subtree when the small-phone book is active and
    /// removes it otherwise, so switching sizes never leaves stale styling. A null element is
    /// ignored.
    /// </summary>
    void FloorSmallPhone( VisualElement root ) {
        if( root == null ) {
            return;
        }
        if( SmallPhoneBook ) {
            SmallDialogStyle.Apply( root, uiDocument.panelSettings.scale );
        } else {
            SmallDialogStyle.Clear( root );
        }
    }
    /// <summary>
    /// Turns the cloned tree into the split PC layout. The results block moves into a new body
    /// beside a details column holding the placeholder and the lore popup. The rarity and state
    /// labels move into an identity block under the image, and the description and columns move
    /// into the popup content. The emptied info section is dropped, and the content is wrapped in
    /// one scroll view. It needs CacheUIElements to have run first, because it moves the cached
    /// labels.
    /// </summary>
    void PreparePcBook() {
        if( !PcPresentation ) {
            return;
        }
        overlay.AddToClassList( "fishbook-pc" );
        overlay.AddToClassList( "ll-window" );
        var container = root.Q( "container" );
        pcBody = new VisualElement { name = "fishbook-pc-body" };
        pcBody.AddToClassList( "fishbook-pc-body" );
        // Index 2 places the new body after the container's first two children.
        container.Insert( 2, pcBody );
        // Adding an element that already has a parent reparents it, so the results block leaves
        // the container and moves into pcBody.
        pcBody.Add( container.Q( className: "fishbook-results" ) );
        pcDetails = new VisualElement { name = "fishbook-pc-details" };
        pcDetails.AddToClassList( "fishbook-pc-details" );
        pcBody.Add( pcDetails );
        pcPlaceholder = new VisualElement { name="fishbook-pc-placeholder", pickingMode=PickingMode.Ignore };
        pcPlaceholder.AddToClassList( "fishbook-pc-placeholder" );
        var placeholderTitle = LocalizedLabel( () => ArmoryLocalizationHelper.LocalizeWithFallback( "ui.fishing.fish.details", "Fish details" ) ); placeholderTitle.AddToClassList( "lore-section-title" ); pcPlaceholder.Add( placeholderTitle );
        pcPlaceholder.Add( LocalizedLabel( () => ArmoryLocalizationHelper.LocalizeWithFallback( "ui.fishing.select.a.fish.from.the.collection", "Select a fish from the collection." ) ) );
        pcDetails.Add( pcPlaceholder );
        // Moving lorePopup into the details column makes the PC book show details inline beside
        // the list.
        pcDetails.Add( lorePopup );
        var source = root.Q(className: "lore-image-section");
        var identity = new VisualElement();
        identity.AddToClassList( "fishbook-pc-identity" );
        source.Add( identity );
        identity.Add( loreRarityLabel );
        identity.Add( root.Q( "lore-state" ) );
        var popup = root.Q( className: "lore-popup-content" );
        var column = root.Q(className: "lore-info-section");
        popup.Add( loreDescription ); popup.Add( root.Q(className: "lore-columns") );
        // One reading viewport only; the emptied info section is removed.
        column.RemoveFromHierarchy();
        var reading = new ScrollView{ name="fishbook-pc-reading" };
        reading.AddToClassList( "fishbook-pc-reading" );
        reading.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        // The reading view is inserted at the popup's current index before the popup moves inside
        // it, so the scroll view takes exactly the popup's former place.
        popup.parent.Insert( popup.parent.IndexOf(popup), reading );
        reading.Add(popup); InventoryPresentation.SlimScroll( reading, 1f );
        // The fixed height set by FitPcLoreDescription depends on the wrap width, so it is
        // recomputed on every geometry change of the description.
        loreDescription.RegisterCallback<GeometryChangedEvent>( _ => FitPcLoreDescription() );
        var result = container.Q( className: "fishbook-footer" );
        // Rebinds the footer's last Label to the select-a-fish text; Last() throws if the footer
        // has no Label child.
        _localization.Bind( result.Children().OfType<Label>().Last(), "ui.fishing.select.a.fish.for.details", "Select a fish for details" );
        // The --fb-* tokens are only readable after style resolution. Scheduling the layout on the
        // next tick lets LayoutPcBook see their values instead of the fallbacks.
        overlay.RegisterCallback<CustomStyleResolvedEvent>( _ => overlay.schedule.Execute( LayoutPcBook ) );
        LayoutPcBook();
    }
    /// <summary>
    /// Reads the USS custom property --fb-&lt;name&gt; from the overlay. For example,
    /// BookToken("gap", 8f) returns the resolved --fb-gap, or 8 when it is not defined or not yet
    /// resolved.
    /// </summary>
    float BookToken(string name, float fallback) => overlay.customStyle.TryGetValue(new CustomStyleProperty<float>("--fb-" + name), out float value)
        ? value : fallback;
    /// <summary>
    /// Stores the safe area, lets PanelWindowSizing place the container from pixels, then has
    /// FitPcWindow apply the book's own scaled placement on top.
    /// </summary>
    void ApplyPcBookSafeArea( UnityEngine.Rect area, Vector2 viewport ) {
        if( !CanPresentV3() ) {
            return;
        }
        pcHasSafe = true; pcSafePixels = area; pcSafeViewport = viewport;
        float scale = uiDocument.panelSettings.scale;
        PanelWindowSizing.PlacePixels( root.Q( "container" ), area, viewport, scale );
        FitPcWindow();
    }
    /// <summary>
    /// Works out the target rectangle in panel points, either the whole overlay or the safe area
    /// clipped to it, and hands it to PlacePcWindow. Nothing happens until the overlay has a real
    /// size: NaN or at most one point returns early.
    /// </summary>
    void FitPcWindow() {
        if( !CanPresentV3() ) return;
        var window = root.Q( "container" );
        if( window==null || overlay==null || uiDocument==null || uiDocument.panelSettings==null ) return;
        float viewW = overlay.resolvedStyle.width, viewH = overlay.resolvedStyle.height;
        if( float.IsNaN(viewW) || float.IsNaN(viewH) || viewW <= 1f || viewH <= 1f ) return;
        // Overlay padding is zeroed so the rectangle computed below maps directly onto the
        // overlay's content box.
        overlay.style.paddingLeft = overlay.style.paddingRight = overlay.style.paddingTop = overlay.style.paddingBottom = 0f;
        Rect area;
        if( pcHasSafe && uiDocument.panelSettings.scale > 0f && pcSafeViewport.y > 0f ) {
            // Safe-area viewport pixels become panel points.
            float scale = uiDocument.panelSettings.scale;
            // Example: scale 2, viewport height 1080 px, safe area x 60, y 0, 1800×1000 px gives
            // safe (30, 0, 900, 500) in points. Then top = 540 − 500 = 40, so the window area runs
            // from y 40 to 540 measured from the top.
            var safe = new Rect( pcSafePixels.x/scale, pcSafePixels.y/scale, pcSafePixels.width/scale, pcSafePixels.height/scale );
            float top = pcSafeViewport.y / scale - safe.yMax;
            // Clamping keeps the rectangle inside the overlay, and using the left and top edges as
            // lower bounds for the right and bottom edges keeps it from inverting.
            float fittedX = Mathf.Clamp( safe.x, 0f, viewW ), fittedY = Mathf.Clamp( top, 0f, viewH );
            float fittedRight = Mathf.Clamp( safe.xMax, fittedX, viewW ), fittedBottom = Mathf.Clamp( top + safe.height, fittedY, viewH );
            area = Rect.MinMaxRect( fittedX, fittedY, fittedRight, fittedBottom );
        } else area = new Rect( 0f, 0f, viewW, viewH );
        // Degenerate areas are skipped, so the scale ratio in PlacePcWindow never comes from a
        // zero or negative size.
        if( area.width <= 1f || area.height <= 1f ) return;
        PlacePcWindow( window, area );
    }
    /// <summary>
    /// Example outside small phones: area 1200×700 gives scale min(1, 1200/1480 = 0.811, 700/780 =
    /// 0.897) = 0.811. The 1480×780 window then spans 1200×632.4 and is placed at left = xMin, top
    /// = yMin + 33.8.
    /// </summary>
    void PlacePcWindow( VisualElement window, Rect area ) {
        bool smallPhone = SmallPhoneBook;
        // On small phones the design size never drops below 1480×780 and grows only when the area
        // exceeds it plus the two margins. For example, a 1600-point-wide area gives 1568.
        float designWidth = smallPhone ? Mathf.Max( DesignWidth, area.width - 2f*SmallPhoneMargin ) : DesignWidth;
        float designHeight = smallPhone ? Mathf.Max( DesignHeight, area.height - 2f*SmallPhoneMargin ) : DesignHeight;
        // Never upscales; scales uniformly down when the frame is smaller than the design size.
        float safeScale = Mathf.Min(1f, Mathf.Min(area.width/designWidth, area.height/designHeight));
        // Ratios within 0.001 of 1 count as unscaled, so no transform is applied for rounding
        // noise.
        bool scaled = safeScale < 0.999f;
        // Resets size limits, flex, anchors, translation and margins that USS might set, so only
        // the width, height, left and top written here position the window.
        window.style.position = Position.Absolute;
        window.style.width = designWidth; window.style.height = designHeight;
        window.style.minWidth = 0f; window.style.minHeight = 0f;
        window.style.maxWidth = window.style.maxHeight = StyleKeyword.None;
        window.style.flexGrow = 0f; window.style.flexShrink = 0f;
        window.style.right = window.style.bottom = StyleKeyword.Auto;
        window.style.translate = new Translate(0f, 0f);
        window.style.marginLeft = window.style.marginRight = window.style.marginTop = window.style.marginBottom = 0f;
        if( scaled ) {
            window.style.scale = new Scale( new Vector3(safeScale,safeScale,1f) );
            window.style.transformOrigin = new TransformOrigin(0f,0f);
        } else {
            // Forcing exactly 1 makes the centering below use the raw design size.
            safeScale = 1f;
            window.style.scale = StyleKeyword.Null;
            window.style.transformOrigin = StyleKeyword.Null;
        }
        // Centers the scaled footprint, design size times scale, inside the area on both axes.
        window.style.left = area.xMin + (area.width-designWidth*safeScale) * 0.5f;
        window.style.top = area.yMin + (area.height-designHeight*safeScale) * 0.5f;
    }
    /// <summary>
    /// A full PC layout pass. It fits the window, toggles the small-phone class and text floor,
    /// refits the description, sizes the filter bar, then computes the card grid. The list is
    /// rebuilt only when columns, card size or row gap differ from the cached values by 0.1 or
    /// more.
    /// </summary>
    void LayoutPcBook() {
        if( !CanPresentV3() || !PcPresentation || pcBody == null || root.layout.width <= 0f ) {
            return;
        }
        overlay.RemoveFromClassList( "fishbook-pc-small" );
        PanelWindowSizing.Apply( overlay, root.layout.size );
        FitPcWindow();
        bool smallPhone = SmallPhoneBook;
        overlay.EnableInClassList( "fishbook-small-phone", smallPhone );
        FloorSmallPhoneText();
        FitPcLoreDescription();
        // The filter bar height starts from --fb-filter (default 48). On small phones it is raised
        // to the touch floor plus one device pixel expressed in points (1/scale).
        float filterHeight = BookToken( "filter", 48f );
        if( smallPhone ) filterHeight = Mathf.Max( filterHeight, UiScale.TouchFloor( uiDocument.panelSettings.scale )+1f/uiDocument.panelSettings.scale );
        // On small phones each dropdown is widened to its widest localized choice plus the field's
        // non-text chrome. For example, choice 90, field 140 with text box 110 gives 90 + 30 + 2 =
        // 122. Each filter may also raise the shared bar height to its wrapped text height plus
        // the text element's vertical padding.
        void RefitFilter( DropdownField filter ) {
            // +2 covers the popup field's 1 px border on both sides.
            var text = filter.Q<TextElement>( null, "unity-base-popup-field__text" );
            // Skipped until the text element has a laid-out width, because measuring before that
            // yields useless sizes.
            if( text != null && text.contentRect.width>0 ) {
                if( smallPhone ) {
                    float floor = 0f; foreach( string choice in filter.choices ) floor = Mathf.Max( floor, text.MeasureTextSize(FishingLocalization.Choice(choice),0,VisualElement.MeasureMode.Undefined,0,VisualElement.MeasureMode.Undefined).x );
                    filter.style.width = Mathf.Ceil(floor+(filter.resolvedStyle.width-text.contentRect.width)+2f);
                } else filter.style.width = StyleKeyword.Null;
                float textHeight = text.MeasureTextSize(text.text, text.contentRect.width, VisualElement.MeasureMode.AtMost, 0, VisualElement.MeasureMode.Undefined).y;
                filterHeight = Mathf.Max(filterHeight, Mathf.Ceil(textHeight + (text.resolvedStyle.height-text.contentRect.height)));
            }
        }
        foreach( var filter in new[]{ rarityFilter, discoveryFilter, sortFilter } ) RefitFilter( filter );
        // All three dropdowns share one bar height: the largest value any of them needed.
        root.Q( null, "fishbook-filter-bar").style.height=filterHeight;
        var listScroll = fishListView.Q<ScrollView>();
        float listWidth = listScroll.contentViewport.resolvedStyle.width;
        if( float.IsNaN(listWidth) || listWidth <= 0f ) {
            return;
        }
        // Column count comes from --fb-columns (default 4), rounded, except on small phones where
        // it is fixed at 3.
        int requestedColumns = smallPhone ? SmallPhoneColumns : Mathf.RoundToInt( BookToken( "columns", 4f ) );
        float columnGap = BookToken( "gap", 8f );
        float pixelRow = BookToken( "micro", 4f );
        // Despite its name, rowGap holds the card height from here on: it starts at
        // --fb-card-height (104), grows to fit text, may shrink to fit the viewport, and ends up
        // in v3CardHeight.
        float rowGap = BookToken( "card-height", 104f );
        // Example: list width 600, 4 columns and an 8-point gap give (600 − 24) / 4 = 144 per
        // card.
        float cardWidth = (listWidth - ( requestedColumns - 1 ) * columnGap) / requestedColumns;
        if( v3Measure != null && v3StatMeasure != null && allSpecies != null ) {
            // Text room beside the card's indent. For example, 144 − 84 − 8 − 2 leaves 50 points,
            // with 1 as a floor so measurement never receives zero.
            float available = Mathf.Max(1f, cardWidth - BookToken("card-indent",84f) - BookToken("tiny",8f) - 2f);
            float name = 0f;
            // Measures every species in allSpecies, not just the filtered ones, so card height
            // does not change when the filters change.
            foreach( var species in allSpecies ) name = Mathf.Max(name, v3Measure.MeasureTextSize(FishingLocalization.Name(species), available, VisualElement.MeasureMode.AtMost, 0, VisualElement.MeasureMode.Undefined).y);
            // Include the weight line too, so a caught fish never outgrows the row.
            float statLine = Mathf.Ceil( v3StatMeasure.MeasureTextSize("0.0kg",0,VisualElement.MeasureMode.Undefined,0,VisualElement.MeasureMode.Undefined).y );
            rowGap = Mathf.Max(rowGap, Mathf.Ceil(name) + Mathf.Max(statLine, BookToken("card-state",20f)) + 2f * pixelRow + 2f);
        }
        float itemRowGap = columnGap;
        float listHeight = listScroll.contentViewport.resolvedStyle.height;
        // At least one row, even for an empty result, so the height division below never divides
        // by zero. For example, 10 fish in 4 columns give 3 rows.
        int rows = Mathf.Max(1, Mathf.CeilToInt((filteredSpecies?.Count ?? 0) / (float)requestedColumns));
        // When the viewport height is known and not on a small phone, cards shrink so all rows
        // fit, and leftover space becomes the row gap, clamped to 2..columnGap. Example: height
        // 400, 3 rows, cards 104: the cap is 130, and the spare (400 − 6 − 312) / 2 = 41 clamps to
        // 8.
        if( listHeight > 1f && !smallPhone ) {
            rowGap = Mathf.Min( rowGap, (listHeight-6f-(rows-1)*2f) / rows );
            if( rows > 1 ) itemRowGap = Mathf.Clamp((listHeight-6f-rows*rowGap)/(rows-1), 2f, columnGap);
        }
        // Geometry callbacks fire repeatedly. This check stops identical sizes from re-cutting
        // rows and rebuilding the list each time.
        if( cardsPerRow == requestedColumns && Mathf.Abs(v3CardWidth-cardWidth)<0.1f && Mathf.Abs(v3CardHeight-rowGap)<0.1f && Mathf.Abs(pcRowGap-itemRowGap)<0.1f ) return;
        cardsPerRow = requestedColumns; v3CardWidth = cardWidth; v3CardHeight = rowGap; pcRowGap = itemRowGap; v3ListWidth = listWidth;
        // Each ListView item is a whole row element, so its fixed height includes the gap below
        // the cards.
        fishListView.fixedItemHeight = rowGap+itemRowGap;
        // Rows are re-cut because cardsPerRow may have changed. Bindings under the list are
        // dropped before Rebuild recreates rows through MakeRowItem at the new card size.
        if( filteredSpecies == null ) return; BuildDisplayRows(); fishListView.itemsSource = displayRows; _localization.Unbind(fishListView); fishListView.Rebuild();
    }
    /// <summary>
    /// Gives the description an explicit height: the wrapped text height at its current width,
    /// rounded up, plus top and bottom padding. It waits until the width is known.
    /// </summary>
    void FitPcLoreDescription() {
        if( loreDescription==null || loreDescription.contentRect.width<=0f ) return;
        float height = Mathf.Ceil( loreDescription.MeasureTextSize( loreDescription.text, loreDescription.contentRect.width, VisualElement.MeasureMode.AtMost, 0, VisualElement.MeasureMode.Undefined ).y );
        loreDescription.style.height = height + loreDescription.resolvedStyle.paddingTop + loreDescription.resolvedStyle.paddingBottom;
    }
    /// <summary>
    /// Runs after every filter pass. It reopens the remembered fish if it is still listed,
    /// otherwise the first listed fish, and closes the details only when the list is empty.
    /// </summary>
    void RefreshPcBookSelection() {
        if( !PcPresentation || pcDetails==null || filteredSpecies==null ) return;
        // Find returns null when the selected species is filtered out, so the first filtered fish
        // takes its place. ShowLorePopup then moves pcSelected to that fish.
        var target = filteredSpecies.Find( f => f.ID==pcSelected ) ?? filteredSpecies.FirstOrDefault();
        if( target != null ) ShowLorePopup( target ); else HideLorePopup();
    }
    /// <summary>
    /// Records the selection and repeats the name as a tooltip. Only cards the ListView currently
    /// holds are re-marked; rows bound later get the class from BindFishCard.
    /// </summary>
    void SelectPcBookFish( FishSpecies species ) {
        if( !PcPresentation ) return;
        pcSelected = species.ID;
        FitPcLoreDescription();
        loreFishName.tooltip = loreFishName.text;
        pcPlaceholder.style.display=DisplayStyle.None;
        foreach( var card in fishListView.Query( className:"fish-card" ).ToList() ) {
            var data = card.Q<Button>( "fish-card-info" )?.userData as FishSpecies;
            card.EnableInClassList( "fish-card-selected", data != null && data.ID==pcSelected );
        }
    }
    /// <summary>
    /// Shows the placeholder and unmarks the held cards, but leaves pcSelected alone so a later
    /// refresh can reopen the same fish.
    /// </summary>
    void ClearPcBookSelection() {
        if( !PcPresentation || pcPlaceholder==null ) return;
        pcPlaceholder.style.display=DisplayStyle.Flex;
        foreach( var card in fishListView.Query( className:"fish-card" ).ToList() ) card.RemoveFromClassList( "fish-card-selected" );
    }
    /// <summary>
    /// True only while the book is shown and neither the overlay nor any ancestor is display:none.
    /// Each ancestor's inline value is used when set, its resolved style otherwise. Every false
    /// result also invalidates the placement cache, so the next visible pass places the window
    /// again.
    /// </summary>
    bool CanPresentV3() {
        if( !isShown ) {
            v3PlacementValid = false;
            return false;
        }
        if( root!=null && overlay!=null ) {
            for( VisualElement ancestor=overlay; ancestor is not null; ancestor=ancestor.parent ) {
                var display=ancestor.style.display;
                if( (display.keyword==StyleKeyword.Undefined ? display.value : ancestor.resolvedStyle.display)==DisplayStyle.None ) {
                    v3PlacementValid = false;
                    return false;
                }
            }
            return true;
        }
        v3PlacementValid = false;
        return false;
    }
    /// <summary>
    /// Swaps in a runtime copy of the panel settings at most once per component, and never when the
    /// panel draws into a render texture. DontSave keeps the copy out of the saved scene.
    /// </summary>
    void EnsureV3Panel() {
        if( uiDocument.panelSettings == null || uiDocument.panelSettings.targetTexture != null ) {
            return;
        }
        if( v3Settings != null ) {
            return;
        }
        originalSettings = uiDocument.panelSettings;
        v3Settings = UiScale.CreateSettings( originalSettings );
        v3Settings.name = "Fishing Book display settings";
        v3Settings.hideFlags = HideFlags.DontSave;
        ConfigureV3Scale();
        uiDocument.panelSettings = v3Settings;
    }

    /// <summary>
    /// Records the screen size so LateUpdate can detect a resize and call this again.
    /// </summary>
    void ConfigureV3Scale() {
        v3Viewport = new Vector2Int( Screen.width, Screen.height );
        UiScale.ConfigureMenu( v3Settings, 0f );
    }

    /// <summary>
    /// Every frame while visible, reconfigure on a resize, then pass the current safe area along;
    /// ApplyV3SafeArea's cache makes unchanged frames return early.
    /// </summary>
    void LateUpdate() {
        if( v3Settings == null || !CanPresentV3() ) return;
        if( v3Viewport.x != Screen.width || v3Viewport.y != Screen.height ) ConfigureV3Scale();
        ApplyV3SafeArea( Screen.safeArea, new Vector2( Screen.width, Screen.height ) );
    }
    /// <summary>
    /// The static instance is cleared only if it points at this controller. The original panel
    /// settings go back on the UIDocument before the copy is destroyed, so the document never
    /// refers to a destroyed asset.
    /// </summary>
    void OnDestroy() {
        closeButton?.UnregisterCallback<NavigationSubmitEvent>( OnCloseSubmitted );
        if( ReferenceEquals( keptInstance, this ) ) keptInstance = null;
        _localization?.Dispose();
        if( v3Settings == null ) {
            return;
        }
        if( uiDocument != null && uiDocument.panelSettings == v3Settings ) {
            uiDocument.panelSettings = originalSettings;
        }
        Destroy( v3Settings );
    }

    /// <summary>
    /// Creates the measuring labels, rearranges the tree for PC, adjusts header and filter details,
    /// and wires geometry callbacks on the root, the list and the list's viewport to LayoutV3.
    /// InitializeUI calls it after CacheUIElements and SetupFishListView, whose fields it uses.
    /// </summary>
    void InitializeV3() {
        v3Measure = new Label();
        v3Measure.style.position = Position.Absolute;
        v3Measure.style.visibility = Visibility.Hidden;
        if( PcPresentation ) v3Measure.AddToClassList( "fish-card-name" );
        else {
            MenuTextStyles.SetFontSize( v3Measure, SmallPhoneMargin, 0f );
            v3Measure.style.whiteSpace = WhiteSpace.Normal;
        }
        v3Measure.pickingMode = PickingMode.Ignore;
        overlay.Add( v3Measure );
        // The measure label's first geometry event comes after its styles resolve, which triggers
        // a layout pass with meaningful text sizes.
        v3Measure.RegisterCallback<GeometryChangedEvent>( _ => LayoutV3() );

        if( PcPresentation ) {
            v3StatMeasure = new Label();
            v3StatMeasure.AddToClassList( "fish-card-stat" );
            v3StatMeasure.style.position = Position.Absolute;
            v3StatMeasure.style.visibility = Visibility.Hidden;
            v3StatMeasure.pickingMode = PickingMode.Ignore;
            overlay.Add( v3StatMeasure );
            v3StatMeasure.RegisterCallback<GeometryChangedEvent>( _ => LayoutV3() );
        }
        PreparePcBook();
        // RefreshFishingBookText, called right after this in InitializeUI, replaces this text with
        // the localized placeholder.
        searchField.textEdition.placeholder="Search fish or number…";
        root.Q<DropdownField>( "sort-dropdown" ).style.marginRight = 0f;
        root.Q( "book-icon" ).RemoveFromHierarchy();
        PanelWindowSizing.HeaderIdentity( root.Q<Label>(null,"fishbook-title"), "fish" );
        // Resets search, rarity and discovery without firing their change callbacks, then filters
        // once; the sort choice is left as it was.
        root.Q<Button>( "clear-filters" ).clicked += () => {
            searchField.SetValueWithoutNotify( "" );
            rarityFilter.SetValueWithoutNotify( "All Rarities" );
            discoveryFilter.SetValueWithoutNotify( "All Fish" );
            ApplyFiltersAndSort();
        };
        foreach( var field in new[] { rarityFilter, discoveryFilter, sortFilter } ) {
            // The dropdown menu only exists after the field opens it, so styling waits one
            // scheduler tick after a pointer-down or submit in order to find it.
            field.RegisterCallback<PointerDownEvent>( _ => root.schedule.Execute( () => StyleV3Dropdown( field ) ) );
            field.RegisterCallback<NavigationSubmitEvent>( _ => root.schedule.Execute( () => StyleV3Dropdown( field ) ) );
        }
        root.RegisterCallback<GeometryChangedEvent>( _ => LayoutV3() );
        fishListView.RegisterCallback<GeometryChangedEvent>( _ => LayoutV3() );
        fishListView.Q<ScrollView>().contentViewport.RegisterCallback<GeometryChangedEvent>( _ => LayoutV3() );
        LayoutV3();
    }

    /// <summary>
    /// Passes a DPI only on phones, using the capture DPI when it is set. The header takes the
    /// height returned for the main close button.
    /// </summary>
    void LayoutV3Close() {
        float scale=uiDocument.panelSettings.scale;
        float height=InventoryPresentation.LayoutClose( closeButton, scale, UiScale.Phone ? (_captureDpi >= 0f ? _captureDpi : Screen.dpi) : 0f, 52f );
        InventoryPresentation.LayoutClose( loreCloseButton, scale, UiScale.Phone ? (_captureDpi >= 0f ? _captureDpi : Screen.dpi) : 0f, 52f );
        root.Q( null, "header" ).style.height=height;
    }

    /// <summary>
    /// physicalArea is in pixels with a bottom-left origin. The PC book hands it to
    /// ApplyPcBookSafeArea. Otherwise, each container padding becomes the larger of its base
    /// padding and the matching inset in points. Example: scale 2, viewport 2400 wide, safe x
    /// 100..2300 gives left and right insets of 50.
    /// </summary>
    void ApplyV3SafeArea( UnityEngine.Rect physicalArea, Vector2 viewport ) {
        if( !CanPresentV3() || viewport.x<=0f || viewport.y<=0f ) return;
        float scale = uiDocument.panelSettings.scale;
        var rootSize = root.layout.size; var overlaySize = overlay.layout.size;
        if( v3PlacementValid && v3PlacementArea==physicalArea && v3PlacementViewport==viewport && v3PlacementScale==scale
            && v3PlacementRootSize==rootSize && v3PlacementOverlaySize==overlaySize ) return;
        v3PlacementValid=true; v3PlacementArea=physicalArea; v3PlacementViewport=viewport; v3PlacementScale=scale; v3PlacementRootSize=rootSize; v3PlacementOverlaySize=overlaySize;
        if( PcPresentation ) {
            ApplyPcBookSafeArea( physicalArea, viewport );
            return;
        }
        // Top padding uses the gap above the safe area and bottom padding uses yMin, because the
        // pixel rectangle's y axis points up.
        var container=root.Q("container"); float padding=PanelPadding.Get(container);
        container.style.paddingLeft=Mathf.Max(padding, physicalArea.xMin/scale);
        container.style.paddingRight=Mathf.Max(padding, (viewport.x-physicalArea.xMax)/scale);
        container.style.paddingTop=Mathf.Max(padding, (viewport.y-physicalArea.yMax)/scale);
        container.style.paddingBottom=Mathf.Max(padding, physicalArea.yMin/scale);
        // The details pane gets the same insets, but with SmallPhoneMargin as the floor instead of
        // the container's base padding.
        var details=root.Q("lore-popup"); details.style.paddingLeft=Mathf.Max(SmallPhoneMargin, physicalArea.xMin/scale); details.style.paddingRight=Mathf.Max(SmallPhoneMargin, (viewport.x-physicalArea.xMax)/scale); details.style.paddingTop=Mathf.Max(SmallPhoneMargin, (viewport.y-physicalArea.yMax)/scale); details.style.paddingBottom=Mathf.Max(SmallPhoneMargin, physicalArea.yMin/scale);
    }

    /// <summary>
    /// Finds the first open dropdown menu in the panel's tree and tags it. Because the menu lives
    /// outside the book tree, the book's stylesheets are copied onto it. The menu is then sized as
    /// a grid that fits inside the book's padded content box.
    /// </summary>
    void StyleV3Dropdown( DropdownField field ) {
        if( root?.panel == null ) return;
        var menu = root.panel.visualTree.Q( className: "unity-base-dropdown" );
        if( menu == null ) return;
        _openFilter = field;
        menu.AddToClassList( "fishbook-menu" );
        if( PcPresentation ) {
            menu.AddToClassList( "fishbook-pc-menu" );
            menu.AddToClassList( "ll-window" );
        }
        // Copies each root stylesheet the menu does not already have, so repeated calls never add
        // duplicates.
        for( int i = 0; i < root.styleSheets.count; i++ ) if( !menu.styleSheets.Contains( root.styleSheets[i] ) ) menu.styleSheets.Add( root.styleSheets[i] );
        MenuTextStyles.Attach( menu );
        // The marker class ensures the restyle callback is registered only once on a reused menu.
        // The callback uses _openFilter, so it always targets the latest field.
        if( !menu.ClassListContains( "fishbook-menu-measured" ) ) {
            menu.AddToClassList( "fishbook-menu-measured" );
            ((CallbackEventHandler)menu).RegisterCallback<CustomStyleResolvedEvent>( _ => menu.schedule.Execute( () => StyleV3Dropdown( _openFilter ) ) );
        }
        var container = menu.Q( className: "unity-base-dropdown__container-outer" );
        var choices = menu.Q<ScrollView>();
        if( container == null || choices == null ) return;
        // Short layouts get a 2-column, 320-point menu; other layouts get one column at the
        // field's width, but at least 180.
        int columns = v3Short ? 2 : 1;
        float menuWidth = v3Short ? 320f : Mathf.Max( 180f, field.worldBound.width );
        float rowHeight = 48f; FloorSmallPhone( menu );
        if( SmallPhoneBook ) { float touch=UiScale.TouchFloor(uiDocument.panelSettings.scale)+1f/uiDocument.panelSettings.scale; rowHeight=Mathf.Max(rowHeight,touch); }
        // Row height grows to the tallest wrapped item at its cell width minus the margin. For
        // example, 320 wide with 2 columns measures at 318/2 − 16 = 143.
        foreach( var item in menu.Query<Label>().ToList() ) rowHeight = Mathf.Max( rowHeight, Mathf.Ceil( item.MeasureTextSize( item.text, Mathf.Max(1f, (menuWidth-2f)/columns - SmallPhoneMargin), VisualElement.MeasureMode.AtMost, 0,VisualElement.MeasureMode.Undefined).y ) );
        // Example: 6 choices in 2 columns at row height 48 give 3 × 48 + 2 = 146.
        float choicesHeight = Mathf.Ceil(field.choices.Count/(float)columns) * rowHeight + 2f; // ScrollView 1 px border.
        var content = root.Q( "container" );
        // The menu sits 4 points below the field and is clamped so it stays within the container's
        // padded box on both axes.
        float left=content.resolvedStyle.paddingLeft, right=root.resolvedStyle.width-content.resolvedStyle.paddingRight, top=content.resolvedStyle.paddingTop, bottom=root.resolvedStyle.height-content.resolvedStyle.paddingBottom;
        container.style.position = Position.Absolute; container.style.top = Mathf.Clamp(field.worldBound.yMax+4f, top, bottom-choicesHeight); container.style.left = Mathf.Clamp(field.worldBound.xMin, left, right-menuWidth);
        container.style.width = menuWidth; container.style.minWidth = menuWidth; container.style.maxWidth = menuWidth; container.style.height = choicesHeight; container.style.minHeight = choicesHeight; container.style.maxHeight = choicesHeight;
        choices.horizontalScrollerVisibility = ScrollerVisibility.Hidden; choices.verticalScrollerVisibility = ScrollerVisibility.Hidden;
        choices.style.height = choicesHeight - 2f;
        // Wrapping row flow with items of width (menuWidth − 2)/columns lays the choices out as
        // equal columns.
        choices.contentContainer.style.width = menuWidth - 2f; choices.contentContainer.style.flexDirection = FlexDirection.Row; choices.contentContainer.style.flexWrap = Wrap.Wrap;
        foreach( var item in menu.Query( className:"unity-base-dropdown__item" ).ToList() ) { item.style.width=(menuWidth-2f)/columns; item.style.height = rowHeight; item.style.minHeight = rowHeight; item.style.marginTop = item.style.marginBottom = 0f; }
    }

    /// <summary>
    /// Always lays out the close buttons first. The PC book then hands off to LayoutPcBook.
    /// Otherwise the method classifies the root size, re-applies a full-viewport safe area when
    /// that class changes, and derives columns and card size, rebuilding rows only on a real
    /// change.
    /// </summary>
    void LayoutV3() {
        if( !CanPresentV3() || fishListView == null ) { return; }
        LayoutV3Close();
        if( PcPresentation ) {
            LayoutPcBook();
            return;
        }
        float width = root.resolvedStyle.width, height = root.resolvedStyle.height;
        if( float.IsNaN( width ) || width <= 0f || height <= 0f ) { return; }
        // Thresholds are in panel points: a root at most 540 tall is short, and at least 1400 wide
        // is desktop.
        bool isShort = height<=540f, isDesktop = width>=1400f;
        bool viewportChanged = v3Short != isShort || v3Desktop != isDesktop;
        v3Short = isShort; v3Desktop = isDesktop;
        overlay.EnableInClassList( "fishbook-short", v3Short );
        overlay.EnableInClassList( "fishbook-desktop", v3Desktop );
        // Uses the whole target as the safe area, so every inset is zero and paddings fall back to
        // their floors. It runs on a class change and on the first pass, while v3ListWidth is
        // still 0.
        if( viewportChanged || v3ListWidth==0f ) {
            var target=uiDocument.panelSettings.targetTexture;
            var area=target==null ? new Vector2(Screen.width,Screen.height) : new Vector2(target.width,target.height);
            ApplyV3SafeArea( new UnityEngine.Rect(Vector2.zero, area), area );
        }
        var scroll = fishListView.Q<ScrollView>();
        float listWidth = scroll.contentViewport.resolvedStyle.width;
        if( float.IsNaN( listWidth ) || listWidth <= 0f ) return;
        // Desktop always uses 8 columns. Otherwise it uses floor((width + 8) / 144 short or 152
        // else), at least 1. For example, 600 points at normal height gives 608/152 = 4.
        int columns = v3Desktop ? 8 : Mathf.Max( 1, Mathf.FloorToInt((listWidth+8f) / (v3Short ? 144 : 152)) );
        float cardWidth = (listWidth - 8f * (columns - 1)) / columns;
        // Base height depends on the layout class, and grows by however far the tallest name
        // exceeds 20. For example, a 38-point name adds 18.
        float cardHeight = v3Desktop ? 220 : v3Short ? 150 : 174, nameHeight = 20f;
        if( allSpecies != null && v3Measure != null )
            foreach( var species in allSpecies ) nameHeight = Mathf.Max( nameHeight, v3Measure.MeasureTextSize( FishingLocalization.Name(species), cardWidth - SmallPhoneMargin, VisualElement.MeasureMode.AtMost, 0,VisualElement.MeasureMode.Undefined).y );
        cardHeight += Mathf.Ceil( Mathf.Max( 0f, nameHeight-20f ) );
        float rowHeight = cardHeight + 8f;
        // A 0.5 tolerance absorbs rounding noise, while a class change always forces the rebuild.
        if( columns == cardsPerRow && Mathf.Abs( v3CardWidth - cardWidth ) < .5f && Mathf.Abs( v3CardHeight - cardHeight ) < .5f && !viewportChanged ) return;
        cardsPerRow = columns; v3CardWidth = cardWidth; v3CardHeight = cardHeight; v3ListWidth = listWidth;
        fishListView.fixedItemHeight = rowHeight;
        if( filteredSpecies != null ) { BuildDisplayRows(); fishListView.itemsSource = displayRows; _localization.Unbind(fishListView); fishListView.Rebuild(); }
    }

    /// <summary>
    /// Relabels the open menu's items by position with the localized choices of _openFilter, then
    /// schedules a restyle. This relies on the items appearing in the same order as the choices.
    /// </summary>
    void RefreshOpenFishingFilter() {
        if( _openFilter == null || root?.panel == null ) return;
        var menu = root.panel.visualTree.Q( className:"unity-base-dropdown" );
        if( menu==null ) return;
        int i=0;
        foreach( var item in menu.Query( className: "unity-base-dropdown__item" ).ToList() ) {
            var itemLabel = item.Q<Label>(); if( itemLabel != null && i < _openFilter.choices.Count ) itemLabel.text = FishingLocalization.Choice(_openFilter.choices[i++]);
        }
        menu.schedule.Execute( () => StyleV3Dropdown( _openFilter ) );
    }

    /// <summary>
    /// Setting shownOnce here makes later Hide calls use KeptWindow.Hide, and lets IsBuilt report
    /// the book while it is hidden.
    /// </summary>
    void ShowKept() { overlay.style.display = DisplayStyle.Flex; shownOnce = true; isShown = true; KeptWindow.Show( root ); root.pickingMode = PickingMode.Position; }

    // ============================================================================
    // PUBLIC API
    // ============================================================================
    
    bool isShown = false;
    bool shownOnce = false;
    /// <summary>
    /// Starts true so the first Show builds fully. RefreshFishingData sets it while the book is
    /// hidden.
    /// </summary>
    bool changedWhileHidden = true;
    /// <summary>
    /// The controller that last ran InitializeUI; IsBuilt reads it, and OnDestroy clears it only
    /// for itself.
    /// </summary>
    static FishBookUIController keptInstance;
    /// <summary>
    /// True only after a first showing, while currently hidden, with the root still attached to a
    /// panel.
    /// </summary>
    public static bool IsBuilt => keptInstance != null && keptInstance.shownOnce
        && !keptInstance.isShown && keptInstance.root != null && keptInstance.root.panel != null;
    /// <summary>
    /// With skill rules on, the needed level is appended to the rarity text, e.g. "Rare · Level 12"
    /// under the fallback format; otherwise the rarity text is returned unchanged.
    /// </summary>
    public static string RarityLine( string rarity, int speciesId )
        => FishingSkillRules.On ? rarity + " · " + string.Format( ArmoryLocalizationHelper.LocalizeWithFallback( "ui.fishing.needed.level.0", "Level {0}" ), FishingSkillRules.NeededLevel( speciesId ) ) : rarity;

    void Awake() {
        if( uiDocument == null )
            uiDocument = GetComponent<UIDocument>();
    }
    
    /// <summary>
    /// Rebuilds the UI on each enable when both references are set; otherwise it only logs which
    /// one is missing.
    /// </summary>
    void OnEnable() {
        if( fishBookAsset != null && uiDocument != null ) {
            EnsureV3Panel(); InitializeUI();
        } else {
            Debug.LogWarning( "[WARNING][FishBook] Missing references - fishBookAsset: " + (fishBookAsset != null) + ", uiDocument: " + (uiDocument != null) );
        }
    }
    
    /// <summary>
    /// Disabling only hides the book; the cloned tree stays in the document.
    /// </summary>
    void OnDisable() {
        Hide();
    }

    /// <summary>
    /// Rebuilds the tree first if it was never built or has been detached. A null record becomes an
    /// empty FishingData, and a given record has any null dictionary replaced in place, so later
    /// lookups can index it. An unchanged record on a kept window skips the rebuild and only
    /// relayouts and shows.
    /// </summary>
    public void Show(FishingData fishingData) {
        if (overlay == null || root == null || uiDocument == null
            || !uiDocument.rootVisualElement.Contains(root) || !root.Contains(overlay)) {
            if (fishBookAsset != null && uiDocument != null) {
                InitializeUI();
            } else {
                Debug.LogError("[FishBook] Cannot show - missing fishBookAsset or uiDocument reference!");
                return;
            }
        }
        // Reopening with the same unchanged record only relayouts and shows the kept window.
        bool steady = shownOnce && !isShown && !changedWhileHidden
            && fishingData != null && ReferenceEquals(fishingData, playerFishingData);
        if (fishingData == null) {
            playerFishingData = new FishingData();
        } else {
            playerFishingData = fishingData;
            if (playerFishingData.BestCatches == null)
                playerFishingData.BestCatches = new Dictionary<int, FishRecord>();
            if (playerFishingData.FishSeen == null)
                playerFishingData.FishSeen = new Dictionary<int, int>();
            if (playerFishingData.FishCaught == null)
                playerFishingData.FishCaught = new Dictionary<int, int>();
        }
        // While the book is still hidden, the first LayoutV3 only clears the placement cache
        // through CanPresentV3; the second one, after ShowKept, does the real layout.
        if (steady) {
            LayoutV3(); ShowKept(); LayoutV3(); return;
        }
        changedWhileHidden = false;
        // Keeps only species whose biome list includes "River" or "Any"; species with no biome
        // list are excluded.
        allSpecies = FishingConfig.AllFishSpecies.Values
            .Where(s => s.AllowedBiomes != null && (s.AllowedBiomes.Contains("River") || s.AllowedBiomes.Contains("Any")))
            .ToList();
        filteredSpecies = new List<FishSpecies>(allSpecies);
        // The details are closed first, but in the PC book the filter pass reopens them through
        // RefreshPcBookSelection on the remembered or first listed fish.
        HideLorePopup(); LayoutV3(); ApplyFiltersAndSort(); UpdateProgressLabel();
        _localization.Refresh();
        ShowKept(); LayoutV3();
    }
    
    /// <summary>
    /// Before the first showing, only the overlay's display is switched off; afterwards the kept
    /// window is hidden through KeptWindow. Picking is disabled either way, so the hidden root
    /// takes no pointer input.
    /// </summary>
    public void Hide() {
        isShown = false;
        if (overlay != null && !shownOnce) overlay.style.display = DisplayStyle.None;
        else if (root != null) KeptWindow.Hide(root);
        if (root != null) root.pickingMode = PickingMode.Ignore;
        HideLorePopup();
    }
    
    public bool IsVisible => overlay != null && isShown;

    void Update()
    {
        // Escape closes the book only when MenuEscape hands the key to this window layer.
        if (IsVisible && Input.GetKeyDown(KeyCode.Escape) && MenuEscape.TryTakeEscape(this, EscapeLayer.Window))
        {
            Hide();
        }
    }
    
    /// <summary>
    /// Refreshes fishing data while book is open
    /// </summary>
    public void RefreshFishingData(FishingData fishingData) {
        // While hidden, the record is not stored: the next Show is just marked for a full rebuild.
        // A null record while visible is ignored.
        if (!IsVisible) { changedWhileHidden = true; return; }
        if (fishingData == null) return;
        // External seen/caught updates must preserve the currently-selected fish and panel.
        int selectedFish = pcSelected; bool wasDetailsOpen = lorePopup != null && lorePopup.style.display == DisplayStyle.Flex;
        playerFishingData = fishingData;
        ApplyFiltersAndSort();
        UpdateProgressLabel();
        // The filter pass may move pcSelected to the first listed fish, so the prior ID is
        // restored. The lookup uses allSpecies, so an open details pane survives even when its
        // fish is now filtered out.
        pcSelected=selectedFish; var selected=allSpecies.Find(f=>f.ID==selectedFish);
        if( wasDetailsOpen && selected!=null ) ShowLorePopup( selected ); else HideLorePopup();
    }

    // ============================================================================
    // UI INITIALIZATION
    // ============================================================================
    
    void InitializeUI() {
        // The close callback is removed from the old button before the document root is cleared
        // and a fresh tree is cloned and stretched to fill the document.
        closeButton?.UnregisterCallback<NavigationSubmitEvent>( OnCloseSubmitted );
        uiDocument.rootVisualElement.Clear();
        root = fishBookAsset.CloneTree();
        // Old bindings are disposed before a new LocalizedVisualTree is made for the new root.
        _localization?.Dispose();
        root.style.position = Position.Absolute; root.style.left = 0f; root.style.top = 0f; root.style.right = 0f; root.style.bottom = 0f;
        root.style.width = Length.Percent(100f); root.style.height = Length.Percent(100f);
        uiDocument.rootVisualElement.Add(root);
        _localization = new LocalizedVisualTree( root, RefreshFishingBookText );
        _localization.Bind( root.Q<TextElement>( "title" ), "ui.fishing.fishing.book", "Fishing Book" );
        _localization.Bind( root.Q<TextElement>( "fishing-caption-1" ), "ui.fishing.no.fish.found", "No fish found" );
        _localization.Bind( root.Q<TextElement>( "fishing-caption-2" ), "ui.fishing.change.your.search.or.filters", "Change your search or filters." );
        _localization.Bind( root.Q<TextElement>( "clear-filters" ), "ui.fishing.clear.filters", "Clear filters" );
        _localization.Bind( root.Q<TextElement>( "fishing-caption-3" ), "ui.fishing.tap.a.fish.for.details", "Tap a fish for details" );
        _localization.Bind( root.Q<TextElement>( "fishing-caption-4" ), "ui.fishing.how.to.catch", "How to catch" );
        _localization.Bind( root.Q<TextElement>( "fishing-caption-5" ), "ui.fishing.biome", "Biome" );
        _localization.Bind( root.Q<TextElement>( "fishing-caption-6" ), "ui.fishing.hook", "Hook" );
        _localization.Bind( root.Q<TextElement>( "fishing-caption-7" ), "ui.fishing.time", "Time" );
        _localization.Bind( root.Q<TextElement>( "fishing-caption-8" ), "ui.fishing.your.records", "Your records" );
        _localization.Bind( root.Q<TextElement>( "fishing-caption-9" ), "ui.fishing.best.weight", "Best weight" );
        _localization.Bind( root.Q<TextElement>( "fishing-caption-10" ), "ui.fishing.best.length", "Best length" );
        _localization.Bind( root.Q<TextElement>( "fishing-caption-11" ), "ui.fishing.best.quality", "Best quality" );
        _localization.Bind( root.Q<TextElement>( "fishing-caption-12" ), "ui.fishing.times.caught", "Times caught" );
        // Order matters: caching precedes everything, SetupEventHandlers sets the dropdown choices
        // that InitializeV3 and RefreshFishingBookText use, and the layout measures need the list
        // set up first.
        CacheUIElements(); SetupEventHandlers(); SetupFishListView(); InitializeV3(); RefreshFishingBookText(); MenuTextStyles.Attach( root );
        // Hidden until Show().
        isShown = false; shownOnce = false; changedWhileHidden = true; keptInstance = this; overlay.style.display = DisplayStyle.None; root.pickingMode = PickingMode.Ignore;
    }
    
    /// <summary>
    /// Looks up every named element in the cloned tree; a missing name leaves its field null.
    /// </summary>
    void CacheUIElements() {
        overlay = root.Q<VisualElement>("overlay");
        progressLabel = root.Q<Label>("progress-label");
        closeButton = root.Q<Button>("close-button");
        
        searchField = root.Q<TextField>("search-field");
        rarityFilter = root.Q<DropdownField>("rarity-filter");
        discoveryFilter = root.Q<DropdownField>("discovery-filter");
        sortFilter = root.Q<DropdownField>("sort-dropdown");
        
        fishListView = root.Q<ListView>("fish-list");

        lorePopup = root.Q<VisualElement>("lore-popup");
        loreFishName = root.Q<Label>("lore-fish-name");
        loreFishSprite = root.Q<VisualElement>("lore-fish-sprite");
        loreRarityLabel = root.Q<Label>("lore-rarity-label");
        loreDescription = root.Q<Label>("lore-description");
        loreHintsSection = root.Q<VisualElement>("lore-hints-section");
        loreHint1 = root.Q<Label>("lore-biome-hint");
        loreHint2 = root.Q<Label>("lore-hook-hint");
        loreHint3 = root.Q<Label>("lore-time-hint");
        lorePlayerStats = root.Q<VisualElement>("lore-player-stats");
        loreStatTimesCaught = root.Q<Label>("lore-times-caught");
        loreStatBestWeight = root.Q<Label>("lore-best-weight");
        loreStatBestLength = root.Q<Label>("lore-best-length");
        loreStatBestQuality = root.Q<Label>("lore-best-quality");
        // Left null, so ShowLorePopup skips the perfect-catch and catch-rate lines.
        loreStatPerfectCatches = null;
        loreStatCatchRate = null;
        loreCloseButton = root.Q<Button>("lore-close-button");
    }
    
    /// <summary>
    /// Close click or submit hides the book. The lore close button, or a click whose target is the
    /// popup backdrop itself, closes the details. Every search or filter change triggers a full
    /// refilter.
    /// </summary>
    void SetupEventHandlers() {
        closeButton?.RegisterCallback<ClickEvent>((evt) => Hide());
        closeButton?.RegisterCallback<NavigationSubmitEvent>( OnCloseSubmitted );
        loreCloseButton?.RegisterCallback<ClickEvent>((evt) => HideLorePopup());
        lorePopup?.RegisterCallback<ClickEvent>(evt => { if( evt.target == lorePopup ) HideLorePopup(); });
        
        searchField?.RegisterValueChangedCallback(evt => ApplyFiltersAndSort());
        // Escape inside the search field must not close the book.
        searchField?.RegisterCallback<KeyDownEvent>( evt => { if( evt.keyCode == KeyCode.Escape ) evt.StopImmediatePropagation(); }, TrickleDown.TrickleDown );
        rarityFilter?.RegisterValueChangedCallback(evt => ApplyFiltersAndSort());
        discoveryFilter?.RegisterValueChangedCallback(evt => ApplyFiltersAndSort());
        sortFilter?.RegisterValueChangedCallback(evt => ApplyFiltersAndSort());
        // Runs after the value callbacks are registered. Setting a value can therefore trigger
        // ApplyFiltersAndSort, which returns at once while allSpecies is still null.
        SetupDropdownChoices();
    }

    void OnCloseSubmitted( NavigationSubmitEvent evt ) => Hide();

    void SetupDropdownChoices() {
        // Values stay plain English keys; RefreshFishingBookText localizes their display.
        if (rarityFilter != null) {
            rarityFilter.choices = new List<string> { "All Rarities", "Common", "Uncommon", "Rare", "Legendary", "Mythic" };
            rarityFilter.value = "All Rarities";
        }
        
        if (discoveryFilter != null) {
            discoveryFilter.choices = new List<string> { "All Fish", "Caught", "Seen", "Undiscovered" };
            discoveryFilter.value = "All Fish";
        }
        
        if (sortFilter != null) {
            sortFilter.choices = new List<string> { "By Rarity", "By Name", "By Caught", "By Quality" };
            sortFilter.value = "By Rarity";
        }
    }

    /// <summary>
    /// Fixed-height virtualization where each item is a whole row of cards. The 220 start height is
    /// replaced by the layout passes, and list selection is off because selection goes through each
    /// card's info button.
    /// </summary>
    void SetupFishListView() {
        if (fishListView == null) return;

        fishListView.fixedItemHeight = 220;
        fishListView.virtualizationMethod = CollectionVirtualizationMethod.FixedHeight;
        fishListView.selectionType = SelectionType.None;
        fishListView.makeItem = MakeRowItem;
        fishListView.bindItem = BindRowItem;
        fishListView.unbindItem = UnbindRowItem;
    }

    /// <summary>
    /// The number of cards per row is fixed when a row is made, so a change of cardsPerRow needs a
    /// Rebuild to take effect. The last card drops its right margin.
    /// </summary>
    VisualElement MakeRowItem() {
        var row = new VisualElement();
        row.AddToClassList("fish-row");
        // Recycled rows pick up the current small-phone text style whenever their geometry
        // changes.
        row.RegisterCallback<GeometryChangedEvent>(_ => FloorSmallPhoneText());

        for (int col = 0; col < cardsPerRow; col++) {
            var card = CreateFishCard();
            card.name = $"card-{col}";
            if (col == cardsPerRow - 1) {
                card.style.marginRight = 0;
            }
            row.Add(card);
        }

        return row;
    }

    /// <summary>
    /// Fills cards by column. Cards past the row's data are hidden and lose their species, so
    /// clicks on them do nothing. For example, 10 fish at 4 per row give a last row of 2 visible
    /// and 2 hidden cards.
    /// </summary>
    void BindRowItem(VisualElement row, int rowIndex) {
        if (displayRows == null || rowIndex >= displayRows.Count) return;

        var rowData = displayRows[rowIndex];

        for (int col = 0; col < cardsPerRow; col++) {
            var card = row.Q<VisualElement>($"card-{col}");
            if (card == null) continue;

            if (col < rowData.Count) {
                var species = rowData[col];
                BindFishCard(card, species);
                card.style.display = DisplayStyle.Flex;
            } else {
                card.style.display = DisplayStyle.None;
                card.Q<Button>( "fish-card-info" ).userData = null;
            }
        }
    }

    /// <summary>
    /// Drops the row's text bindings and species references before the ListView reuses it.
    /// </summary>
    void UnbindRowItem( VisualElement row, int rowIndex ) {
        _localization.Unbind( row );
        row.Query<Button>( "fish-card-info" ).ForEach( button => { button.userData = null; } );
    }

    /// <summary>
    /// Builds one card from sprite, name, stat, info button, badge, catch count, quality and state
    /// elements. Every non-button element ignores picking, leaving the info button as the card's
    /// pointer target. The size comes from the last layout pass.
    /// </summary>
    VisualElement CreateFishCard() {
        var card = new VisualElement();
        card.AddToClassList("fish-card");

        var spriteContainer = new VisualElement();
        spriteContainer.AddToClassList("fish-card-sprite-container");
        var sprite = new VisualElement(); sprite.name="fish-card-sprite"; sprite.AddToClassList("fish-card-sprite");
        spriteContainer.Add(sprite);
        card.Add(spriteContainer);

        var nameLabel = new Label(); nameLabel.name="fish-card-name"; nameLabel.AddToClassList("fish-card-name");
        card.Add(nameLabel);

        var statsContainer = new VisualElement();
        statsContainer.AddToClassList("fish-card-stats");
        Label statLabel = new Label(); statLabel.name="fish-card-stat"; statLabel.AddToClassList("fish-card-stat");
        statsContainer.Add(statLabel);
        card.Add(statsContainer);

        var infoButton = new Button();
        infoButton.name="fish-card-info";
        infoButton.AddToClassList("fish-card-info");
        // Bound to an empty resolver, so the info button shows no text after any refresh.
        _localization.Bind( infoButton, () => "");
        infoButton.tooltip = ArmoryLocalizationHelper.LocalizeWithFallback( "ui.fishing.fish.details", "Fish details" );
        infoButton.RegisterCallback<ClickEvent>(OnInfoButtonActivated);
        infoButton.RegisterCallback<NavigationSubmitEvent>(OnInfoButtonActivated);
        card.Add(infoButton);

        var qualityBadge = new VisualElement(); qualityBadge.name="fish-card-badge"; qualityBadge.AddToClassList("fish-card-badge");
        card.Add(qualityBadge);

        Label catchCount = new Label(); catchCount.name="fish-card-count"; catchCount.AddToClassList("fish-card-count");
        card.Add(catchCount);

        var qualityScore = new Label { name="fish-card-quality", pickingMode = PickingMode.Ignore }; qualityScore.AddToClassList("fish-card-quality");
        card.Add(qualityScore);
        var discoveryState = new Label { name="fish-card-state", pickingMode = PickingMode.Ignore }; discoveryState.AddToClassList("fish-card-state");
        card.Add(discoveryState);
        card.Query().ForEach(e => { if( e is not Button ) e.pickingMode = PickingMode.Ignore; });
        card.style.width = v3CardWidth;
        card.style.height = v3CardHeight;
        return card;
    }

    /// <summary>
    /// Rows are recycled, so every state and rarity class is cleared first. The card then gets
    /// exactly one of caught, seen or undiscovered, in that priority. Values such as hasSeen and
    /// the catch count are captured when the card is bound, and localization refreshes reuse those
    /// captured values.
    /// </summary>
    void BindFishCard(VisualElement card, FishSpecies species) {
        bool hasSeen = playerFishingData.HasSeenSpecies(species.ID);
        bool hasCaught = playerFishingData.HasCaughtSpecies(species.ID);
        card.RemoveFromClassList("fish-card-undiscovered"); card.RemoveFromClassList("fish-card-seen"); card.RemoveFromClassList("fish-card-caught");
        card.RemoveFromClassList("rarity-common"); card.RemoveFromClassList("rarity-uncommon"); card.RemoveFromClassList("rarity-rare"); card.RemoveFromClassList("rarity-legendary"); card.RemoveFromClassList("rarity-mythic");
        if (hasCaught) card.AddToClassList("fish-card-caught"); else if (hasSeen) card.AddToClassList("fish-card-seen"); else card.AddToClassList("fish-card-undiscovered");
        card.AddToClassList(GetRarityClass(species.Rarity));
        var sprite = card.Q<VisualElement>("fish-card-sprite");
        if (sprite != null) { var s = GetFishSprite(species.IconReference); AtlasIcon.Set(sprite, s, true); }
        var nameLabel = card.Q<Label>("fish-card-name");
        // Unseen fish show "???" instead of their name.
        if (nameLabel != null) _localization.Bind( nameLabel, () => hasSeen ? FishingLocalization.Name(species) : "???");
        var info = card.Q<Label>("fish-card-stat");
        if (info != null && hasCaught) {
            var record = GetFishRecord(species.ID);
            if (record != null) _localization.Bind( info, () => $"{record.GetBestWeight():F1}kg" );
            else _localization.Bind( info, () => "" );
        } else if (info != null) _localization.Bind( info, () => "" );
        var badge = card.Q<VisualElement>("fish-card-badge");
        if (badge != null) {
            badge.RemoveFromClassList("badge-bronze"); badge.RemoveFromClassList("badge-silver"); badge.RemoveFromClassList("badge-gold");
            if (hasCaught) { var r = GetFishRecord(species.ID);
                // The badge tiers are gold at 90 or more, silver at 75 or more and bronze at 50 or
                // more; below 50 the badge is hidden. For example, a best score of 80 shows
                // silver.
                if (r != null && r.BestQualityScore >= QUALITY_BRONZE) { if (r.BestQualityScore >= QUALITY_GOLD) { badge.AddToClassList("badge-gold"); badge.style.display = DisplayStyle.Flex; } else if (r.BestQualityScore >= QUALITY_SILVER) { badge.AddToClassList("badge-silver"); badge.style.display = DisplayStyle.Flex; } else { badge.AddToClassList("badge-bronze"); badge.style.display = DisplayStyle.Flex; } } else badge.style.display = DisplayStyle.None;
            } else badge.style.display = DisplayStyle.None;
        }
        var count = card.Q<Label>("fish-card-count");
        // The count comes from FishCaught and falls back to 0 when the species has no entry.
        if (count != null && hasCaught) { int catchCount=playerFishingData.FishCaught.TryGetValue(species.ID, out var c)?c:0; _localization.Bind( count, () => $"x{catchCount}" ); count.style.display = DisplayStyle.Flex; } else if (count != null) count.style.display = DisplayStyle.None;
        _localization.Bind( card.Q<Label>( "fish-card-state" ), () => hasCaught ? "" : hasSeen ? ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.seen", "Seen") : ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.undiscovered", "Undiscovered") );
        var qualityRecord = hasCaught ? GetFishRecord( species.ID ) : null;
        _localization.Bind( card.Q<Label>( "fish-card-quality" ), () => qualityRecord != null ? qualityRecord.BestQualityScore + "%" : "" );
        var infoButton = card.Q<Button>("fish-card-info"); infoButton.userData = species;
        infoButton.tooltip = hasSeen ? FishingLocalization.Name(species) : ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.fish.details", "Fish details");
        // The selection class is added only while the details are visible and this card holds the
        // selected ID.
        if( PcPresentation ) card.EnableInClassList( "fish-card-selected", lorePopup.style.display==DisplayStyle.Flex && species.ID==pcSelected );
    }

    /// <summary>
    /// Rebuilds the list from allSpecies through search, rarity, discovery and sort, then updates
    /// the count and empty state, rebuilds the rows and re-applies the PC selection. Search
    /// lowercases the text and matches names only of seen species, or any digits of the species ID.
    /// For example, "12" matches IDs 12 and 112.
    /// </summary>
    void ApplyFiltersAndSort() {
        if (allSpecies == null) return;
        filteredSpecies = new List<FishSpecies>(allSpecies);
        string searchText = searchField?.value?.ToLower() ?? "";
        if (!string.IsNullOrEmpty(searchText)) filteredSpecies = filteredSpecies.Where(s => (playerFishingData.HasSeenSpecies(s.ID) && FishingLocalization.Name(s).ToLower().Contains(searchText)) || s.ID.ToString().Contains(searchText)).ToList();
        string selectedRarity = rarityFilter?.value ?? "All Rarities";
        // Any value other than "All Rarities" is mapped by ParseRarity, and unknown names fall
        // back to Common.
        if (selectedRarity != "All Rarities") { FishRarity targetRarity = ParseRarity(selectedRarity); filteredSpecies = filteredSpecies.Where(s => s.Rarity == targetRarity).ToList(); }
        string discoveryState = discoveryFilter?.value ?? "All Fish";
        // "Seen" means seen but not yet caught. "All Fish" or any unknown value keeps every
        // species.
        switch (discoveryState) { case "Caught": filteredSpecies = filteredSpecies.Where(s => playerFishingData.HasCaughtSpecies(s.ID)).ToList(); break; case "Seen": filteredSpecies = filteredSpecies.Where(s => playerFishingData.HasSeenSpecies(s.ID) && !playerFishingData.HasCaughtSpecies(s.ID)).ToList(); break; case "Undiscovered": filteredSpecies = filteredSpecies.Where(s => !playerFishingData.HasSeenSpecies(s.ID)).ToList(); break; }
        string sortMode = sortFilter?.value ?? "By Rarity";
        // Rarity sort uses the enum order, then the localized name. Name sort keys unseen species
        // as "ZZZ" plus their ID string, so hidden names never decide the order. Caught and
        // quality sort descending, with a missing entry counting as 0. An unknown mode keeps the
        // filtered order.
        switch (sortMode) { case "By Rarity": filteredSpecies = filteredSpecies.OrderBy(s => (int)s.Rarity).ThenBy(s => FishingLocalization.Name(s)).ToList(); break; case "By Name": filteredSpecies = filteredSpecies.OrderBy(s => playerFishingData.HasSeenSpecies(s.ID) ? FishingLocalization.Name(s) : ("ZZZ" + s.ID)).ToList(); break; case "By Caught": filteredSpecies = filteredSpecies.OrderByDescending(s => playerFishingData.FishCaught.TryGetValue(s.ID, out var c) ? c : 0).ThenBy(s => FishingLocalization.Name(s)).ToList(); break; case "By Quality": filteredSpecies = filteredSpecies.OrderByDescending(s => GetFishRecord(s.ID)?.BestQualityScore ?? 0).ThenBy(s => FishingLocalization.Name(s)).ToList(); break; }
        // The resolver reads the filteredSpecies field, so a localization refresh shows the count
        // of the latest filter pass.
        _localization.Bind( root.Q<Label>( "result-count" ), () => string.Format( ArmoryLocalizationHelper.LocalizeWithFallback( "ui.fishing.0.fish", "{0} fish"), filteredSpecies.Count ));
        root.Q("empty-results").style.display = (filteredSpecies.Count == 0 ? DisplayStyle.Flex : DisplayStyle.None);
        // Visibility, unlike display, keeps the list's layout box, which the layout passes
        // measure, while the empty-state block shows.
        fishListView.style.visibility = (filteredSpecies.Count == 0 ? Visibility.Hidden : Visibility.Visible);
        BuildDisplayRows();
        if (fishListView != null) { fishListView.itemsSource = displayRows; _localization.Unbind(fishListView); fishListView.Rebuild(); }
        // In the PC book this can reopen the details on the remembered or first listed fish.
        RefreshPcBookSelection();
    }

    /// <summary>
    /// Cuts filteredSpecies into consecutive rows of cardsPerRow. For example, 10 fish at 4 per row
    /// give rows of 4, 4 and 2, and an empty list gives no rows. cardsPerRow must be at least 1 for
    /// the loop to advance.
    /// </summary>
    void BuildDisplayRows() {
        displayRows = new List<List<FishSpecies>>();
        for (int i = 0; i < filteredSpecies.Count; i += cardsPerRow) {
            var row = new List<FishSpecies>();
            for (int j = 0; j < cardsPerRow && i + j < filteredSpecies.Count; j++) {
                row.Add(filteredSpecies[i + j]);
            }
            displayRows.Add(row);
        }
    }

    FishRarity ParseRarity(string rarityName) {
        return rarityName switch {
            "Common" => FishRarity.Common,
            "Uncommon" => FishRarity.Uncommon,
            "Rare" => FishRarity.Rare,
            "Legendary" => FishRarity.Legendary,
            "Mythic" => FishRarity.Mythic,
            _ => FishRarity.Common
        };
    }

    /// <summary>
    /// Handles both click and navigation submit. Only a button that carries a species opens
    /// details, and the event stops propagating once handled.
    /// </summary>
    void OnInfoButtonActivated(EventBase evt) {
        if (evt.currentTarget is Button btn && btn.userData is FishSpecies species) {
            ShowLorePopup(species);
            evt.StopPropagation();
        }
    }

    /// <summary>
    /// Fills the details for one species. The sprite tint is white once caught, translucent gray
    /// when only seen and black when undiscovered. Unseen fish get "???" and a placeholder
    /// description, and their hints are hidden. Player records appear only for caught fish.
    /// </summary>
    void ShowLorePopup(FishSpecies species) {
        if (lorePopup == null) return;

        bool hasSeen = playerFishingData.HasSeenSpecies(species.ID);
        bool hasCaught = playerFishingData.HasCaughtSpecies(species.ID);

        if (loreFishName != null) _localization.Bind( loreFishName, () => hasSeen ? FishingLocalization.Name(species) : "???" );

        if (loreFishSprite != null) {
            var sprite = GetFishSprite(species.IconReference);
            AtlasIcon.Set(loreFishSprite, sprite, true);
            if (hasCaught) loreFishSprite.style.unityBackgroundImageTintColor = Color.white;
            else if (hasSeen) loreFishSprite.style.unityBackgroundImageTintColor = new Color(0.4f, 0.4f, 0.4f, 0.7f);
            else loreFishSprite.style.unityBackgroundImageTintColor = Color.black;
        }

        if (loreRarityLabel != null) { _localization.Bind( loreRarityLabel, () => RarityLine(FishingLocalization.Rarity(species.Rarity), species.ID) ); loreRarityLabel.RemoveFromClassList("rarity-common"); loreRarityLabel.RemoveFromClassList("rarity-uncommon"); loreRarityLabel.RemoveFromClassList("rarity-rare"); loreRarityLabel.RemoveFromClassList("rarity-legendary"); loreRarityLabel.RemoveFromClassList("rarity-mythic"); loreRarityLabel.AddToClassList(GetRarityClass(species.Rarity)); }

        if (loreDescription != null) _localization.Bind( loreDescription, () => hasSeen ? FishingLocalization.Description(species) : ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.you.haven.t.encountered.this.fish.yet", "You haven't encountered this fish yet..."));
        
        // Joins the localized biomes with " / ", or shows "Any" when the list is missing or empty.
        if (loreHint1 != null) _localization.Bind( loreHint1, () => species.AllowedBiomes != null && species.AllowedBiomes.Count > 0 ? string.Join(" / ", species.AllowedBiomes.Select(FishingLocalization.Biome)) : ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.any", "Any") );
        if (loreHint2 != null) _localization.Bind( loreHint2, () => FishingLocalization.Hook( species.RequiredLureMaterial ) );
        // Shows the window only when both hours are zero or more, as two-digit values. For
        // example, 6 and 18 give "06-18 UTC" under the fallback format.
        if (loreHint3 != null) _localization.Bind( loreHint3, () => (species.ActiveTimeStartUTC >= 0 && species.ActiveTimeEndUTC >= 0) ? string.Format(ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.time.window.utc", "{0:00}-{1:00} UTC"), species.ActiveTimeStartUTC, species.ActiveTimeEndUTC) : ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.any", "Any") );

        if (loreHintsSection != null) loreHintsSection.style.display = hasSeen ? DisplayStyle.Flex : DisplayStyle.None;

        if (lorePlayerStats != null) {
            if (hasCaught) {
                lorePlayerStats.style.display = DisplayStyle.Flex;
                var record = GetFishRecord(species.ID);
                // Without a record, show placeholders instead of zeros.
                if( record == null ) foreach( var stat in new[]{ loreStatTimesCaught, loreStatBestWeight, loreStatBestLength, loreStatBestQuality, loreStatPerfectCatches } )
                    if( stat != null ) _localization.Bind( stat, () => "—" );
                if (record != null) {
                    if (loreStatTimesCaught != null) _localization.Bind( loreStatTimesCaught, () => $"{record.TimesCaught}" );
                    if( loreStatBestWeight != null ) _localization.Bind( loreStatBestWeight, () => $"{record.GetBestWeight():F2} kg" );
                    if( loreStatBestLength != null ) _localization.Bind( loreStatBestLength, () => $"{record.GetBestLength():F1} cm" );
                    if (loreStatBestQuality != null) _localization.Bind( loreStatBestQuality, () => $"{record.BestQualityScore}%" );
                    if( loreStatPerfectCatches != null ) _localization.Bind( loreStatPerfectCatches, () => string.Format(ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.perfect.catches.0", "Perfect Catches: {0}"), record.PerfectCatches) );
                }
                // The rate is scaled by 100, so 0.25 shows as 25% under the fallback format. The
                // line stays off while the field is null.
                if (loreStatCatchRate != null) { float catchRate = playerFishingData.GetCatchRate(species.ID) * 100f; _localization.Bind( loreStatCatchRate, () => string.Format(ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.catch.rate.0.f0", "Catch Rate: {0:F0}%"), catchRate ) ); }
            } else {
                lorePlayerStats.style.display = DisplayStyle.None;
            }
        }
        // The state label follows the same caught, seen, undiscovered priority as the cards.
        _localization.Bind( root.Q<Label>( "lore-state" ), () => hasCaught ? ArmoryLocalizationHelper.LocalizeWithFallback( "ui.fishing.caught", "Caught" ) : hasSeen ? ArmoryLocalizationHelper.LocalizeWithFallback( "ui.fishing.seen", "Seen" ) : ArmoryLocalizationHelper.LocalizeWithFallback( "ui.fishing.undiscovered", "Undiscovered" ) );
        lorePopup.style.display = DisplayStyle.Flex;
        // Does nothing outside the PC book; there it marks the matching card and hides the
        // placeholder.
        SelectPcBookFish( species );
    }

    /// <summary>
    /// Closing the details also restores the PC placeholder and unmarks the cards.
    /// </summary>
    void HideLorePopup() { if (lorePopup != null) { lorePopup.style.display = DisplayStyle.None; ClearPcBookSelection(); } }
    
    /// <summary>
    /// Maps a difficulty value to a label. For example, 1.2 is Challenging, and anything above 1.6
    /// is Expert.
    /// </summary>
    string GetDifficultyDescription(float difficulty) {
        if (difficulty <= 0.8f) return ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.easy", "Easy");
        if (difficulty <= 1.0f) return ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.normal", "Normal");
        if (difficulty <= 1.3f) return ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.challenging", "Challenging");
        if (difficulty <= 1.6f) return ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.hard", "Hard");
        return ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.expert", "Expert");
    }

    /// <summary>
    /// Shows the number of unique caught species from the record against the number of species in
    /// allSpecies. Both numbers are captured when bound.
    /// </summary>
    void UpdateProgressLabel() {
        if (progressLabel == null || allSpecies == null) return;
        int totalSpecies = allSpecies.Count;
        int caughtSpecies = playerFishingData.GetUniqueSpeciesCaught();
        _localization.Bind( progressLabel, () => string.Format(ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.color.eaf0f5.b.0.1.b.color.caught", "<color=#eaf0f5><b>{0} / {1}</b></color> caught"), caughtSpecies, totalSpecies));
    }

    // ============================================================================
    // HELPER METHODS
    // ============================================================================
    
    FishRecord GetFishRecord(int speciesID) {
        // Returns null when the species has no best catch. It relies on BestCatches being
        // non-null, which Show ensures for records it receives.
        return playerFishingData.BestCatches.TryGetValue(speciesID, out var record) ? record : null;
    }

    /// <summary>
    /// Unknown rarities fall back to the common class, matching ParseRarity's fallback.
    /// </summary>
    string GetRarityClass(FishRarity rarity) {
        return rarity switch {
            FishRarity.Common => "rarity-common",
            FishRarity.Uncommon => "rarity-uncommon",
            FishRarity.Rare => "rarity-rare",
            FishRarity.Legendary => "rarity-legendary",
            FishRarity.Mythic => "rarity-mythic",
            _ => "rarity-common"
        };
    }

    // ============================================================================
    // FISH SPRITE LOADING WITH CACHE
    // ============================================================================
    
    const int QUALITY_BRONZE = 50;
    const int QUALITY_SILVER = 75;
    const int QUALITY_GOLD = 90;

    /// <summary>
    /// Caches every lookup result, null included, so each icon reference is resolved at most once
    /// per controller.
    /// </summary>
    Dictionary<string, Sprite> spriteCache = new Dictionary<string, Sprite>();

    /// <summary>
    /// An empty reference returns null without caching. If the resource database has no instance at
    /// lookup time, null is cached for that reference.
    /// </summary>
    Sprite GetFishSprite(string iconReference) {
        if (string.IsNullOrEmpty(iconReference)) return null;
        if (spriteCache.TryGetValue(iconReference, out var cachedSprite)) return cachedSprite;
        Sprite sprite = null;
        if (list_of_resourcesDB.instance != null) sprite = list_of_resourcesDB.instance.getSpriteFromAllAtlas(iconReference);
        spriteCache[iconReference] = sprite; return sprite;
    }

    /// <summary>
    /// Creates a label whose text is re-resolved on every localization refresh.
    /// </summary>
    Label LocalizedLabel( System.Func<string> resolve ) {
        var label = new Label();
        _localization.Bind( label, resolve );
        return label;
    }

    /// <summary>
    /// Runs once during InitializeUI and again whenever LocalizedVisualTree reports a language
    /// change; it waits until the fields are cached. It marks non-English layouts, refreshes the
    /// tooltips and placeholder, and sets each filter's display formatters. Because name sorting
    /// uses localized names, the list is refiltered. Tooltips on the held cards and the open menu
    /// are relabeled, and the layout runs again because text sizes change.
    /// </summary>
    void RefreshFishingBookText() {
        if (searchField == null) return;
        overlay.EnableInClassList( "fishbook-translated", LocalizationManager.Language!="English" );
        searchField.textEdition.placeholder = ArmoryLocalizationHelper.LocalizeWithFallback( "ui.fishing.search.fish.or.number.592519c3", "Search fish or number…" );
        closeButton.tooltip = ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.close.fishing.book", "Close Fishing Book");
        loreCloseButton.tooltip = ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.close.fish.details", "Close fish details");
        searchField.tooltip = ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.search.fish.or.number", "Search fish or number");
        rarityFilter.tooltip = ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.rarity", "Rarity");
        discoveryFilter.tooltip = ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.discovery", "Discovery");
        sortFilter.tooltip = ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.sort.fish", "Sort fish");
        // Choice values stay English. The formatters localize only what is shown, and re-setting
        // the same value without notify makes the field redraw its label.
        foreach( var filter in new[]{ rarityFilter, discoveryFilter, sortFilter } ) { filter.formatListItemCallback = FishingLocalization.Choice; filter.formatSelectedValueCallback = FishingLocalization.Choice; filter.SetValueWithoutNotify( filter.value ); }
        ApplyFiltersAndSort();
        // Matches the tooltip rule in BindFishCard: the name for seen fish, the generic details
        // text otherwise.
        foreach( var button in fishListView.Query<Button>( "fish-card-info" ).ToList() ) { var b = (VisualElement)button; var data=b.userData as FishSpecies; b.tooltip = data!=null && playerFishingData!=null && playerFishingData.HasSeenSpecies(data.ID) ? FishingLocalization.Name(data) : ArmoryLocalizationHelper.LocalizeWithFallback( "ui.fishing.fish.details", "Fish details" ); }
        RefreshOpenFishingFilter();
        // Only the tooltip depends on loreFishName; LayoutV3 on the same line runs in every case.
        if( loreFishName != null ) loreFishName.tooltip = loreFishName.text; LayoutV3();
    }
}
