/*
 * Turns an existing Toolkit Button into a language picker: the badge shows two flag images and a
 * short code, and a localization binding rebuilds the flags and tooltip whenever the current
 * language differs from the last one shown. Clicking toggles a popup: Open adds a backdrop that
 * closes on pointer down and an absolutely positioned list with one tile per entry of Languages,
 * placed just below the badge. Layout must be called with the panel scale to size the badge; it
 * reapplies metrics only when that scale changes and rebuilds an open list. Flag rows snap to
 * whole panel pixels on geometry changes, and the static helpers let other choice buttons reuse
 * the same flags.
 */
using UnityEngine;
using UnityEngine.UIElements;
using Assets.SimpleLocalization;

/// <summary>
/// Menu language control: a compact badge showing the current language's
/// flags and code. Clicking it opens a list of the supported languages,
/// ordered English → Português → Español, anchored to the badge. Choices are
/// ll-btn Buttons.
/// </summary>
internal sealed class MenuLanguageControl
{
  /// <summary>
  /// Floor for TargetSize, and the unscaled flag width in SetFlags.
  /// </summary>
  private const float MIN_TARGET = 52f;
  private const int FLAG_W = 26;
  private const int FLAG_H = 18;
  private const int FLAG_ZOOM = 2;
  internal const string ChoiceClass = "menu-language-choice";
  private const float CHOICE_TEXT_PX = 150f;
  /// <summary>
  /// ClosedWidth reserves these widths; FLAGS_PX matches two flags of MIN_TARGET plus the 4 point
  /// gap SetFlags puts between them.
  /// </summary>
  private const float FLAGS_PX = 108f;
  private const float GAP = 8f;
  private const float TEXT_PX = 22f;
  private const float CODE_PX = 46f;

  private readonly Button                 button;
  private readonly VisualElement          root;
  private readonly VisualElement          listRoot;
  private readonly VisualElement          flags;
  private readonly Label                  code;
  /// <summary>
  /// Invoked each time flags are built or a language is set, so the current helper is used;
  /// SetFlags copes with a null result.
  /// </summary>
  private readonly System.Func<ObjectHelper> owner;
  private readonly System.Action          refresh;
  private VisualElement                   backdrop;
  private VisualElement                   list;
  private bool                            laidOut;
  /// <summary>
  /// Compared inside the localization binding; Layout clears it so the next binding pass rebuilds
  /// the flags and tooltip.
  /// </summary>
  private string                          shownLanguage;

  internal static readonly string[] Languages = { "English", "PortugueseBR", "Spanish" };

  /// <summary>
  /// Scale is clamped to 0.01 so the division stays finite. Example: scale 1 gives ceil(53) = 53;
  /// scale 2 gives ceil(26.5) = 27, raised to the 52 floor.
  /// </summary>
  public static float TargetSize(float scale)
  {
    return Mathf.Max(MIN_TARGET, Mathf.Ceil(53f / Mathf.Max(0.01f, scale)));
  }

  private float scale = 1f;

  public MenuLanguageControl(Button button,
                             VisualElement root,
                             LocalizedVisualTree localization,
                             System.Func<ObjectHelper> owner,
                             System.Action refresh,
                             VisualElement listRoot = null)
  {
    this.button = button;
    this.root = root;
    // With no separate list root, the popup list goes into root itself.
    this.listRoot = listRoot ?? root;
    this.owner = owner;
    this.refresh = refresh;

    // The badge text lives in the code label, so the button's own text is emptied.
    button.text = string.Empty;
    button.style.flexDirection = FlexDirection.Row;
    button.style.alignItems = Align.Center;
    button.style.justifyContent = Justify.Center;

    // The flag row is added before the code label, so flags sit to its left.
    flags = Row(button);
    code = new Label { name = "menu-language-code", pickingMode = PickingMode.Ignore };
    code.style.unityFontStyleAndWeight = FontStyle.Bold;
    button.Add(code);
    button.clicked += Toggle;

    // Flags and tooltip are rebuilt only when the language actually changes.
    localization.Bind(code, () =>
    {
      string current = LocalizationManager.Language;
      if (current != shownLanguage)
      {
        shownLanguage = current;
        SetFlags(flags, current, scale, owner());
        button.tooltip = SettingsCopy.Text("Language") + " · " + UserConfigs.LanguageName(current);
      }
      return Code(current);
    });
  }

  public bool IsOpen => list != null;

  /// <summary>Closed-state metrics are owned here. An open list is rebuilt
  /// after the new metrics are applied.</summary>
  public void Layout(float panelScale)
  {
    // The comparison uses the clamped scale, so repeated calls at an unchanged scale do nothing
    // after the first.
    if (laidOut && Mathf.Approximately(scale, Mathf.Max(0.01f, panelScale)))
      return;
    laidOut = true;
    scale = Mathf.Max(0.01f, panelScale);

    float target = TargetSize(scale);
    button.style.height = button.style.minHeight = target;
    button.style.minWidth = target;
    button.style.width = ClosedWidth;
    button.style.paddingLeft = button.style.paddingRight = 8f / scale + 4f;
    code.style.fontSize = Mathf.Ceil(TEXT_PX / scale);
    code.style.marginLeft = 8f / scale;
    code.style.marginTop = code.style.marginBottom = 0;
    code.style.paddingLeft = code.style.paddingRight = 0;
    // Clearing shownLanguage makes the next binding pass rebuild the tooltip too.
    shownLanguage = null;
    SetFlags(flags, LocalizationManager.Language, scale, owner());

    // Closing and reopening rebuilds every tile with the new scale.
    if (IsOpen)
    {
      Close();
      Open();
    }
  }

  public float ClosedWidth
  {
    get
    {
      // Example: scale 1 gives core = 2 × 12 + 108 + 8 + 46 = 186, so width 186; scale 2 gives
      // core 194, ceil(97) = 97, above the 52 target.
      float core = 2f * (8f + 4f * scale) + FLAGS_PX + GAP + CODE_PX;
      return Mathf.Max(TargetSize(scale), Mathf.Ceil(core / scale));
    }
  }

  public void Close()
  {
    backdrop?.RemoveFromHierarchy();
    list?.RemoveFromHierarchy();
    // Nulling list is what makes IsOpen false.
    backdrop = list = null;
  }

  private void Toggle()
  {
    if (IsOpen)
      Close();
    else
      Open();
  }

  private void Open()
  {
    // Backdrop closes the list on an outside click; the list is inserted above it.
    backdrop = new VisualElement { name = "menu-language-backdrop" };
    backdrop.style.position = Position.Absolute;
    backdrop.style.left = backdrop.style.top = backdrop.style.right = backdrop.style.bottom = 0;
    // Any press that lands on the backdrop, meaning outside the list, closes the popup.
    backdrop.RegisterCallback<PointerDownEvent>(_ => Close(), TrickleDown.NoTrickleDown);

    // Opened frame: 2px border, 4px corner radius, 6 padding.
    list = new VisualElement { name = "menu-language-list" };
    list.style.position = Position.Absolute;
    list.style.backgroundColor = new Color(0.023529412f, 0.11372549f, 0.17254902f, 0.96f);
    list.style.borderTopWidth = list.style.borderBottomWidth =
      list.style.borderLeftWidth = list.style.borderRightWidth = 2f;
    var panelBlue = new Color(0.20784314f, 0.35686275f, 0.44705883f);
    list.style.borderTopColor = list.style.borderBottomColor =
      list.style.borderLeftColor = list.style.borderRightColor = panelBlue;
    list.style.borderBottomLeftRadius = list.style.borderBottomRightRadius =
      list.style.borderTopLeftRadius = list.style.borderTopRightRadius = 4f;
    float framePad = 6f / scale;
    float tileHeight = TargetSize(scale);
    list.style.paddingLeft = list.style.paddingRight = framePad;
    list.style.paddingTop = list.style.paddingBottom = framePad;
    foreach (string language in Languages)
    {
      string chosen = language;
      // The list is closed before the language changes, then refresh lets the caller update the
      // rest of the menu.
      var tile = new Button(() =>
      {
        Close();
        UserConfigs.SetLanguage(chosen, owner());
        refresh();
      })
      { name = "menu-language-" + Code(language).ToLowerInvariant() };
      tile.AddToClassList("ll-btn");
      tile.AddToClassList("ll-v3-button");
      // Only the tile of the current language carries the selected class.
      tile.EnableInClassList("ll-tab-selected", language == LocalizationManager.Language);
      tile.style.flexDirection = FlexDirection.Row;
      tile.style.alignItems = Align.Center;
      // Flush left so the flags line up across rows.
      tile.style.justifyContent = Justify.FlexStart;
      tile.style.height = tile.style.minHeight = tileHeight;
      tile.style.flexShrink = 0;
      tile.style.marginLeft = tile.style.marginRight = 0;
      tile.style.marginTop = tile.style.marginBottom = framePad / 2f;
      tile.style.paddingLeft = tile.style.paddingRight = 8f / scale + 4f;

      VisualElement row = Row(tile);
      SetFlags(row, language, scale, owner());
      tile.Add(Text(Code(language), GAP / scale, true));
      tile.Add(Text(UserConfigs.LanguageName(language), 16f / scale, false));

      list.Add(tile);
    }

    // Climb from the list to the child of root that contains it, and insert the backdrop at that
    // child's index so it sits beneath the list; when the list is not under root, the backdrop is
    // appended after root's other children.
    listRoot.Add(list);
    VisualElement anchor = list;
    while (anchor.parent != null && anchor.parent != root)
      anchor = anchor.parent;
    root.Insert(anchor.parent == root ? root.IndexOf(anchor) : root.childCount, backdrop);
    // Position in list-root-local coordinates just below the badge, opening
    // toward the side of the root that has more room.
    var buttonRect = listRoot.WorldToLocal(button.worldBound);
    float localLeft = buttonRect.x;
    float localBottom = buttonRect.yMax + 4f / scale;
    float rootWidth = listRoot.layout.width;
    if (buttonRect.center.x > rootWidth / 2f)
      list.style.right = rootWidth - buttonRect.xMax;
    else
      list.style.left = localLeft;
    list.style.top = localBottom;
  }

  private Label Text(string text, float marginLeft, bool bold)
  {
    // Labels ignore picking so clicks reach the tile, and never wrap.
    var label = new Label(text) { pickingMode = PickingMode.Ignore };
    label.style.fontSize = Mathf.Ceil(TEXT_PX / scale);
    label.style.marginLeft = marginLeft;
    label.style.marginTop = label.style.marginBottom = 0;
    label.style.paddingLeft = label.style.paddingRight = 0;
    if (bold)
      label.style.unityFontStyleAndWeight = FontStyle.Bold;
    label.style.whiteSpace = WhiteSpace.NoWrap;
    return label;
  }

  private static VisualElement Row(VisualElement parent)
  {
    var row = new VisualElement { name = "menu-language-flags", pickingMode = PickingMode.Ignore };
    row.style.flexDirection = FlexDirection.Row;
    row.style.flexShrink = 0;
    // Snapping on both the row's and its parent's geometry changes re-aligns the flags when either
    // one moves.
    row.RegisterCallback<GeometryChangedEvent>(_ => Snap(row), TrickleDown.NoTrickleDown);
    parent.RegisterCallback<GeometryChangedEvent>(_ => Snap(row), TrickleDown.NoTrickleDown);
    parent.Add(row);
    return row;
  }

  /// <summary>
  /// Snap a flag row so its world position lands on integer panel pixels by
  /// shifting only its translate. The shift runs on every GeometryChanged, so
  /// the self-triggered geometry pass converges (the second pass sees an
  /// integer edge).
  /// </summary>
  private static void Snap(VisualElement row)
  {
    if (row.panel == null)
      return;

    float pixelsPerPoint = row.panel.scaledPixelsPerPoint;
    float worldScale = Mathf.Max(0.01f, row.worldTransform.lossyScale.x);
    Vector2 pixelPosition = row.worldBound.position * pixelsPerPoint;
    // Example: 1.5 pixels per point and x = 10.3 gives pixel 15.45, offset −0.45, so translate x
    // shrinks by 0.3 at world scale 1.
    var offset = new Vector2(Mathf.Round(pixelPosition.x) - pixelPosition.x,
                             Mathf.Round(pixelPosition.y) - pixelPosition.y);
    // Offsets under 0.02 pixel end the snap loop.
    if (Mathf.Abs(offset.x) < 0.02f && Mathf.Abs(offset.y) < 0.02f)
      return;

    Vector3 translate = row.resolvedStyle.translate;
    row.style.translate = new Translate(translate.x + offset.x / pixelsPerPoint / worldScale,
                                        translate.y + offset.y / pixelsPerPoint / worldScale);
  }

  /// <summary>
  /// Any other value, including null, maps to EN.
  /// </summary>
  public static string Code(string language)
  {
    return language switch
    {
      "PortugueseBR" => "PT",
      "Spanish"      => "ES",
      _ => "EN"
    };
  }

  // Two flag sprite names per language.
  internal static string[] FlagNames(string language)
  {
    // Anything not listed falls back to the English pair.
    return language switch
    {
      "PortugueseBR" => new[] { "flag_br", "flag_pt" },
      "Spanish"      => new[] { "flag_ve", "flag_es" },
      _ => new[] { "flag_us", "flag_gb" }
    };
  }

  internal static void SetFlags(VisualElement host, string language, float scale, ObjectHelper owner)
  {
    // The key is stored in the host's userData, so asking again for the same language and scale
    // leaves the existing images alone.
    string key = language + "|" + scale;
    if ((host.userData as string) == key)
      return;
    host.userData = key;
    host.Clear();
    // Prefers the singleton database, then the owner's; with neither, images are added without
    // sprites.
    var db = list_of_resourcesDB.instance != null ? list_of_resourcesDB.instance : owner != null ? owner.list_of_resourcesDB : null;
    // Example: scale 2 gives flags of 26 × 18 points with a 2 point gap.
    float w = MIN_TARGET / Mathf.Max(0.01f, scale);
    float h = 36f / Mathf.Max(0.01f, scale);
    string[] names = FlagNames(language);
    for (int i = 0; i < names.Length; i++)
    {
      var image = new Image { name = names[i], pickingMode = PickingMode.Ignore, scaleMode = ScaleMode.StretchToFill };
      image.sprite = db != null ? db.GetFlagSprite(names[i]) : null;
      image.style.width = w;
      image.style.height = h;
      image.style.flexShrink = 0;
      if (i > 0)
        image.style.marginLeft = 4f / Mathf.Max(0.01f, scale);
      host.Add(image);
    }
  }

  /// <summary>
  /// Draws the two-flag prefix inside an existing choice button and reserves
  /// room for it and its label, without adding a second clickable container.
  /// </summary>
  internal static void DecorateChoice(Button button,
                                      string language,
                                      float scale,
                                      ObjectHelper owner)
  {
    button.AddToClassList(ChoiceClass);

    // Reusing a row found by name keeps repeated calls from adding a second flag row.
    var flags = button.Q<VisualElement>("menu-language-flags") ?? Row(button);
    // Absolute positioning keeps the flags out of the button's flex flow; top and bottom 0 with
    // centered alignment center them vertically.
    flags.style.position = Position.Absolute;
    flags.style.left = 8f / scale;
    flags.style.top = 0;
    flags.style.bottom = 0;
    flags.style.alignItems = Align.Center;
    SetFlags(flags, language, scale, owner);

    // Example: scale 2 and text factor 1 give padding 62, text width 150 × max(0.5, 1) = 150, so a
    // minimum width of 212.
    button.style.paddingLeft = 124f / scale;
    float textPx = CHOICE_TEXT_PX * Mathf.Max(1f / scale, UiScale.TextFactor);
    button.style.minWidth = button.style.paddingLeft.value.value + textPx;
  }
}
