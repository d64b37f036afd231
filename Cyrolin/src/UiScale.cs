/*
 * Keeps the player's menu, HUD and text size factors in PlayerPrefs behind lazily filled caches,
 * and turns the menu factor into a ConstantPixelSize scale for every registered PanelSettings.
 * Panels join the registry through CreateSettings, ConfigureMenu or ConfigureViewport. Refresh
 * recomputes all of them only when screen size, safe area, phone mode or factor changed, unless
 * forced, and it drops destroyed panels. The setters round to 0.05 steps, clamp, save and then
 * refresh. A small overlay offers +/- buttons over Factor and HudFactor, followed by a
 * saved-or-default flag check, a realtime work-meal timer and a serializable id/sprite pair.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

public static class UiScale
{
    public const string PrefKey = "ui_scale";
    public const string HudPrefKey = "ui_hud_scale";
    public const string TextPrefKey = "ui_text_size";
    /// <summary>
    /// Step is the rounding grain shared by all three setters; Max is the upper bound for the HUD
    /// factor.
    /// </summary>
    public const float Min = 0.1f, Max = 3f, Step = 0.05f;
    public const float HudMin = 0.6f;
    public const float TextMin = 0.9f, TextMax = 1.4f;
    public const float MenuMax = 1.5f;
    /// <summary>
    /// Null means the value has not been read from PlayerPrefs yet; ReloadSaved nulls all three so
    /// the next read reloads.
    /// </summary>
    static float? cached;
    static float? cachedHud;
    static float? cachedText;

    // PC/editor defaults for the menu and HUD factors.
    public const float PcUi = 0.85f;
    public const float PcHud = 0.7f;

    public static float MenuMin => Phone ? 1f : 0.65f;
    public static float QuickNavigationRailWidth => QuickNavigationRailWidthFor(Phone);

    /// <summary>
    /// Returns 72 units whatever the argument; callers double it to leave room for a rail on each
    /// side of the menu.
    /// </summary>
    public static float QuickNavigationRailWidthFor(bool phone) => 72f;

    public static float TextFactor
    {
        // A stored 1.23 reads as 1.25 (1.23 / 0.05 = 24.6, rounded to 25), then is clamped to
        // 0.9..1.4 and cached.
        get => cachedText ?? (cachedText = Mathf.Clamp(Mathf.Round(PlayerPrefs.GetFloat(TextPrefKey, DefaultText) / Step) * Step, TextMin, TextMax)).Value;
    }
    public static void SetText(float value)
    {
        value = Mathf.Clamp(Mathf.Round(value / Step) * Step, TextMin, TextMax);
        // Comparing after rounding means an input such as 1.02 against a current 1.0 skips the
        // save and the style refresh.
        if (Mathf.Approximately(value, TextFactor))
            return;
        cachedText = value;
        PlayerPrefs.SetFloat(TextPrefKey, value);
        PlayerPrefs.Save();
        MenuTextStyles.Refresh();
    }
    public static float DefaultFactor => Phone ? 1.3f : PcUi;
    public static float DefaultText => Phone ? 1.2f : 1f;
    public static float DefaultHud => Phone ? 1.15f : PcHud;

    public static float Factor
    {
        // Only the raw stored value is cached; the clamp runs on every read, so switching to phone
        // mode raises a stored 0.85 to MenuMin 1.0 without reloading.
        get => Mathf.Clamp(cached ?? (cached = PlayerPrefs.GetFloat(PrefKey, DefaultFactor)).Value, MenuMin, MenuMax);
    }
    public static float HudFactor
    {
        // Unlike the text factor, the stored HUD value is clamped but not rounded when read.
        get => cachedHud ?? (cachedHud = Mathf.Clamp(PlayerPrefs.GetFloat(HudPrefKey, DefaultHud), HudMin, Max)).Value;
    }
    public static void SetHud(float value)
    {
        value = Mathf.Clamp(Mathf.Round(value / Step) * Step, HudMin, Max);
        if (Mathf.Approximately(value, HudFactor))
            return;
        cachedHud = value;
        PlayerPrefs.SetFloat(HudPrefKey, value);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// template is the canonical asset passed to Initialize; shared is the runtime clone that
    /// documents are redirected to.
    /// </summary>
    static PanelSettings template, shared;
    static readonly HashSet<PanelSettings> menus = new HashSet<PanelSettings>();
    /// <summary>
    /// Per-panel viewport overrides, stored with the screen safe area at the time they were set so
    /// a later screen change can be detected.
    /// </summary>
    static readonly Dictionary<PanelSettings, (Vector2 pixels, Rect safe, Rect screenSafe)> menuViewports =
        new Dictionary<PanelSettings, (Vector2, Rect, Rect)>();
    /// <summary>
    /// Screen state seen by the last Refresh, used to skip work when nothing changed.
    /// </summary>
    static Vector2Int viewport;
    static Rect safeArea;
    static bool lastPhone;
    static float lastFactor;
    public static PanelSettings SharedSettings => shared;

    /// <summary>
    /// The full screen width uses the device safe area; any narrower width uses a plain full-height
    /// rectangle of that width.
    /// </summary>
    public static float PanelScale(float pixelWidth) =>
        ScaleForViewport(new Vector2(pixelWidth, Screen.height),
            pixelWidth == Screen.width ? Screen.safeArea : new Rect(0, 0, pixelWidth, Screen.height));

    public static float ScaleForViewport(Vector2 pixels, Rect safe) =>
        ScaleForViewport(pixels, safe, Factor);

    public const float TouchMinPixels = 52f;
    /// <summary>
    /// Returns the panel units a touch target needs to cover 52 pixels: at scale 0.65 that is
    /// ceil(80) = 80, while at scale 2 the result of 26 is raised to 52. The 0.01 floor keeps a
    /// zero scale from dividing by zero.
    /// </summary>
    public static float TouchFloor(float scale) =>
        Mathf.Max(TouchMinPixels, Mathf.Ceil(TouchMinPixels / Mathf.Max(scale, 0.01f)));
    public static float TextFloorScale => 0.8f;
    public const float BodyTextUnits = 20f, TextMinPixels = 16f;
    const float MenuWidthUnits = 1544f, MenuHeightUnits = 844f;
    /// <summary>
    /// The PC window needed to fit the menu plus both rails at the 0.8 floor: 0.8 × 1688 = 1350.4
    /// gives 1351, and 0.8 × 844 = 675.2 gives 676.
    /// </summary>
    public static Vector2Int MinWindowPixels => new Vector2Int(
        Mathf.CeilToInt(TextFloorScale * (MenuWidthUnits + 2f * QuickNavigationRailWidthFor(false))),
        Mathf.CeilToInt(TextFloorScale * MenuHeightUnits));

    /// <summary>
    /// On a 1920x1080 PC screen with factor 0.85: fit = min(1920/1688 ≈ 1.137, 1080/844 ≈ 1.280) =
    /// 1.137, byViewport = min(max(0.85, 0.65), 1.137) = 0.85, and the 0.8 floor leaves 0.85. On PC
    /// the floor wins over the fit limit in small windows; phones skip the floor.
    /// </summary>
    public static float ScaleForViewport(Vector2 pixels, Rect safe, float factor)
    {
        float shortSide = Mathf.Min(safe.width / (MenuWidthUnits + 2f * QuickNavigationRailWidth), safe.height / MenuHeightUnits);
        float byViewport = Mathf.Min(Mathf.Max(pixels.y / 1080f * factor, MenuMin), shortSide);
        return Phone ? byViewport : Mathf.Max(byViewport, TextFloorScale);
    }
    static float ScaleForSettings(PanelSettings settings)
    {
        // A stored viewport is used when the panel renders to a texture, or when the screen size
        // and safe area still match those recorded with it. After a resize it is ignored in favour
        // of the screen.
        if (menuViewports.TryGetValue(settings, out var viewport) &&
            (settings.targetTexture ||
             (viewport.pixels == new Vector2(Screen.width, Screen.height) && viewport.screenSafe == Screen.safeArea)))
        {
            return ScaleForViewport(viewport.pixels, viewport.safe);
        }
        var target = settings.targetTexture;
        if (!target) return PanelScale(Screen.width);
        return ScaleForViewport(new Vector2(target.width, target.height), new Rect(0, 0, target.width, target.height));
    }

    public static bool Phone => Application.isMobilePlatform || SimulatePhone;
    public static bool SimulatePhone;
    public static void SetPhone(bool value)
    {
        if (SimulatePhone == value) return;
        SimulatePhone = value;
        // Without a saved key the cache holds the old platform's default, so it is cleared to pick
        // up the new default.
        if (!PlayerPrefs.HasKey(PrefKey)) cached = null;
        Refresh(true);
    }

    public static void Initialize(PanelSettings canonicalTemplate)
    {
        if (!canonicalTemplate) return;
        // A new clone is made only when the template changes or the previous clone was destroyed.
        if (template != canonicalTemplate || !shared)
        {
            template = canonicalTemplate;
            shared = CreateSettings(template);
            shared.name = "Shared menu runtime settings";
        }
        UiDepthClear.Ensure(template);
        // Inactive documents are included. Documents owned by the HUD or bug-report controllers
        // keep the template; the rest move to the clone, so rescaling acts on the clone instead of
        // the template asset.
        foreach (var document in Object.FindObjectsByType<UIDocument>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            if (document.panelSettings == template && !Cyrolin.UI.Hud.HudRuntimeController.Owns(document)
                && !BugReportPanelController.Owns(document))
                document.panelSettings = shared;
    }

    /// <summary>
    /// Clones source, else the template, else creates a fresh PanelSettings. It marks the result
    /// DontSave and registers it for scaling through ConfigureMenu.
    /// </summary>
    public static PanelSettings CreateSettings(PanelSettings source = null)
    {
        if (!source) source = template;
        var settings = source ? Object.Instantiate(source) : ScriptableObject.CreateInstance<PanelSettings>();
        UiDepthClear.Ensure(template ?? source);
        settings.clearDepthStencil = UiDepthClear.ClearDepthStencilFor(settings);
        settings.hideFlags = HideFlags.DontSave;
        ConfigureMenu(settings);
        BugReportPanelController.PlacementDocumentsChanged();
        return settings;
    }
    public static float ConfigureMenu(PanelSettings settings, float pixelWidth = 0f)
    {
        // With no settings it only computes the scale, using pixelWidth when it is positive and
        // the screen width otherwise.
        if (!settings) return PanelScale(pixelWidth > 0f ? pixelWidth : Screen.width);
        // Refresh runs first so the screen state and existing panels are current before this
        // panel's scale is computed.
        Refresh();
        // This only switches depth/stencil clearing on; it never switches it off.
        if (!settings.clearDepthStencil && UiDepthClear.ClearDepthStencilFor(settings))
            settings.clearDepthStencil = true;
        float scale = ScaleForSettings(settings);
        // Assigns when the panel is newly registered or its mode or scale has drifted, and skips
        // redundant writes otherwise.
        if (menus.Add(settings) || settings.scaleMode != PanelScaleMode.ConstantPixelSize ||
            !Mathf.Approximately(settings.scale, scale))
        {
            settings.scaleMode = PanelScaleMode.ConstantPixelSize;
            settings.scale = scale;
        }
        return scale;
    }
    public static float ConfigureViewport(PanelSettings settings, Vector2 pixels, Rect safe)
    {
        if (!settings) return ScaleForViewport(pixels, safe);
        // Records the current screen safe area alongside the override so ScaleForSettings can tell
        // when the screen has changed since.
        menuViewports[settings] = (pixels, safe, Screen.safeArea);
        return ConfigureMenu(settings);
    }
    public static void Refresh(bool force = false)
    {
        var now = new Vector2Int(Screen.width, Screen.height);
        if (!force && now == viewport && safeArea == Screen.safeArea && lastPhone == Phone &&
            Mathf.Approximately(lastFactor, Factor)) return;
        // Runs before the new screen state is recorded.
        WindowResolution.SnapToMinimum();
        viewport = now; safeArea = Screen.safeArea; lastPhone = Phone; lastFactor = Factor;
        // Destroyed panels compare false in Unity; they are removed from both collections before
        // the rescale loop touches them.
        menus.RemoveWhere(s =>
        {
            if (s) return false;
            menuViewports.Remove(s);
            return true;
        });
        foreach (var settings in menus)
        {
            settings.scaleMode = PanelScaleMode.ConstantPixelSize;
            settings.scale = ScaleForSettings(settings);
        }
        MenuTextStyles.RefreshScale();
    }

    public static void ResetToDefaults()
    {
        // Deleting the keys makes every factor fall back to the current platform's defaults on the
        // next read.
        PlayerPrefs.DeleteKey(PrefKey); PlayerPrefs.DeleteKey(HudPrefKey); PlayerPrefs.DeleteKey(TextPrefKey);
        PlayerPrefs.Save();
        ReloadSaved();
    }
    /// <summary>
    /// Clearing the caches forces fresh PlayerPrefs reads; the forced Refresh then rescales every
    /// panel even if the screen is unchanged.
    /// </summary>
    public static void ReloadSaved() { cachedText = cachedHud = cached = null; MenuTextStyles.Refresh(); Refresh(true); }

    public static void Set(float value)
    {
        // 0.87 rounds to 0.85; on a phone a requested 0.9 is then clamped up to 1.0.
        value = Mathf.Clamp(Mathf.Round(value / Step) * Step, MenuMin, MenuMax);
        if (Mathf.Approximately(value, Factor)) return;
        cached = value;
        PlayerPrefs.SetFloat(PrefKey, value);
        PlayerPrefs.Save();
        Refresh(true);
    }
}

/// <summary>
/// Update polls until shared panel settings exist, then clones them with its own screen-size
/// scaling so the overlay's size does not follow the factor it edits.
/// </summary>
public sealed class UiScaleOverlay : MonoBehaviour
{
    PanelSettings settings;

    void Update()
    {
        // Once the clone exists the overlay is built, and later frames do nothing.
        if (settings) return;
        var source = ObjectHelper.FindSharedPanelSettings();
        if (!source) return;
        settings = Object.Instantiate(source);
        settings.name = "UiScaleOverlaySettings";
        settings.scale = 1f;
        // Scales against a fixed 1920x1080 reference instead of UiScale.Factor.
        settings.scaleMode = PanelScaleMode.ScaleWithScreenSize;
        settings.referenceResolution = new Vector2Int(1920, 1080);
        settings.sortingOrder = 1000f;
        var document = gameObject.AddComponent<UIDocument>();
        document.panelSettings = settings;
        Build(document.rootVisualElement);
    }

    void Build(VisualElement root)
    {
        // Only the first sheet named _components is attached.
        foreach (var sheet in ItemsWindowController.WindowSheets())
        {
            if (sheet && sheet.name == "_components")
            {
                root.styleSheets.Add(sheet);
                break;
            }
        }
        UiPalette.Attach(root);
        // The root and the column ignore picking so clicks pass through everywhere except on the
        // rows.
        root.pickingMode = PickingMode.Ignore;
        var column = new VisualElement { name = "ui-scale-column", pickingMode = PickingMode.Ignore };
        column.style.position = Position.Absolute;
        column.style.top = 4f;
        column.style.left = Length.Percent(50f);
        // Together with left 50%, shifting back by half its own width centers the column
        // horizontally.
        column.style.translate = new Translate(Length.Percent(-50f), 0f);
        column.style.flexDirection = FlexDirection.Row;
        column.style.alignItems = Align.Center;
        root.Add(column);
        column.Add(Row("ui", "UI", () => UiScale.Factor, UiScale.Set));
        column.Add(Row("hud", "HUD", () => UiScale.HudFactor, UiScale.SetHud));
    }

    static VisualElement Row(string key, string title, Func<float> read, Action<float> write)
    {
        var row = new VisualElement { name = "ui-scale-row-" + key };
        row.style.flexDirection = FlexDirection.Row;
        row.style.alignItems = Align.Center;
        row.style.backgroundColor = new Color(0.04f, 0.07f, 0.14f, 0.85f);
        row.style.paddingLeft = row.style.paddingRight = 8f;
        row.style.paddingTop = row.style.paddingBottom = 2f;
        row.style.marginRight = 12f;
        var value = new Label { name = "ui-scale-value-" + key };
        value.style.color = new Color(0.96f, 0.94f, 0.86f);
        value.style.fontSize = 20f;
        value.style.unityTextAlign = TextAnchor.MiddleCenter;
        value.style.minWidth = 120f;

        // The label reads the value back after writing, so it shows the clamped result: a HUD at
        // 0.60 stays 0.60 after pressing minus.
        void Show() => value.text = title + " " + read().ToString("0.00") + "x";

        Button Nudge(string name, string text, float delta)
        {
            var button = new Button(() =>
            {
                // Goes through the setter, which rounds, clamps, saves and refreshes.
                write(read() + delta);
                Show();
            }) { name = name + "-" + key };
            button.text = text;
            button.AddToClassList("ll-btn");
            button.AddToClassList("ll-v3-button");
            button.style.width = 56f;
            button.style.height = 44f;
            button.style.fontSize = 24f;
            button.style.marginLeft = button.style.marginRight = 4f;
            return button;
        }

        row.Add(Nudge("ui-scale-minus", "−", -0.05f));
        row.Add(value);
        row.Add(Nudge("ui-scale-plus", "+", 0.05f));
        Show();
        return row;
    }

    void OnDestroy()
    {
        // The settings were instantiated in Update, so the overlay destroys its own copy.
        if (settings) Object.Destroy(settings);
    }
}

public static class UiWindowFlags
{
    public static bool IsOn(string flagKey)
    {
        // A saved int wins, and any nonzero value means on. Without one, the flag is on when there
        // is no current object or its ConnectTo is not the default value.
        if (PlayerPrefs.HasKey(flagKey)) return PlayerPrefs.GetInt(flagKey) != 0;
        var core = ObjectHelper.Current;
        return core == null || core.ConnectTo != default;
    }
}

// The running work-meal effect, timed on the realtime clock. A repeated
// generation never extends expiry; a smaller generation is a stale packet
// and is ignored.
public static class WorkMealHud
{
    /// <summary>
    /// -1 means no meal has been received yet.
    /// </summary>
    static int mealGeneration = -1;
    static double expiresAt;
    public const string EATEN_KEY = "server.cooking.meal.eaten";
    public static void Received(int seconds, int generation)
    {
        if (generation < mealGeneration) return;
        // The duration is clamped to 0..1800 seconds.
        double end = Clock() + Mathf.Clamp(seconds, 0, 1800);
        // A repeated generation can only shorten the timer: an expiry at 100 with a new end of 130
        // stays at 100.
        expiresAt = generation == mealGeneration ? Math.Min(expiresAt, end) : end;
        mealGeneration = generation;
    }
    public static void Reset() { mealGeneration = -1; expiresAt = 0; }
    /// <summary>
    /// Zero when no meal was received or cooking is off. Rounding up means 0.2 s remaining still
    /// reports 1.
    /// </summary>
    public static int SecondsLeft => mealGeneration >= 0 && CookingOn()
        ? (int)Math.Ceiling(Math.Min(1800.0, Math.Max(0.0, expiresAt - Clock()))) : 0;
    public static bool Running => SecondsLeft > 0;
    public static double Raise(double chance, double max)
    {
        return Running ? craftingRecipesDatabase.WorkMealChance(chance, max) : chance;
    }

    /// <summary>
    /// For example, a raised chance of 0.123 gives 12.
    /// </summary>
    public static int Percent(double chance, double max)
    {
        return (int)Math.Round(100 * Raise(chance, max));
    }

    public static Sprite Icon => list_of_resourcesDB.instance == null ? null : list_of_resourcesDB.instance.getItemIcon(29816);
    public static int Points => (int)Math.Round(3d);
    public static int Minutes => 30;
    public static string TapText => Format("ui.crafting.v3.meal.points", "+{0} success points, {1} min");
    public static string EatenText => Format("ui.crafting.v3.meal.eaten", "Meal: +{0} success points, {1} min.");
    static string Format(string key, string fallback)
    {
        // When the localized string's placeholders do not match, the fallback template is
        // formatted instead; only FormatException is caught.
        try { return string.Format(ArmoryLocalizationHelper.LocalizeWithFallback(key, fallback), Points, Minutes); }
        catch (FormatException) { return string.Format(fallback, Points, Minutes); }
    }
    /// <summary>
    /// 125 seconds gives "2:05"; negative input gives "0:00".
    /// </summary>
    public static string TimeText(int seconds) => (Mathf.Max(0, seconds) / 60) + ":" + (Mathf.Max(0, seconds) % 60).ToString("00");
    /// <summary>
    /// Both are replaceable delegates. The default clock is realtime since startup, so it is not
    /// affected by time scale.
    /// </summary>
    public static Func<double> Clock = () => Time.realtimeSinceStartupAsDouble;
    public static Func<bool> CookingOn = () => ObjectHelper.Current?.PlayerGeneral != null && ObjectHelper.Current.PlayerGeneral.FeatureOn("cooking_v1");
}

/// <summary>
/// Pairs a resource id string with its sprite; Serializable lets Unity store it as a field of
/// another serialized object.
/// </summary>
[Serializable]
public class list_of_sprites
{
    public string resource_ID;
    public Sprite sprite;

    public list_of_sprites(string resource_ID, Sprite sprite)
    {
        this.resource_ID = resource_ID;
        this.sprite = sprite;
    }
}
