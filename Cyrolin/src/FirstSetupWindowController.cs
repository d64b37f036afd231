using System;
using Cyrolin.UI.Hud;
using UnityEngine;
using UnityEngine.UIElements;

// The first-time setup sheet's lifecycle. A size pick applies the instant it is
// tapped; confirming leaves the picks in place, while going away without
// confirming restores the entry values.
//
// Presentation only: reads the account's record in FirstSetup, writes the zoom
// preferences through UiScale, and places the HUD's bars through the HUD view.
public sealed class FirstSetupWindowController : MonoBehaviour
{
    /// <summary>
    /// The screen must stay clear this many unscaled seconds in a row. Any blocked check restarts
    /// the count.
    /// </summary>
    public const float CLEAR_SECONDS = 2f;

    // How often the open condition is re-checked.
    private const float TICK_SECONDS = 0.5f;

    // How long the parting notice stays on screen.
    private const float NOTICE_SECONDS = 8f;

    /// <summary>
    /// Static, so the clear clock and the tick schedule carry over from one sheet to the next. -1
    /// means no clear period is running.
    /// </summary>
    private static float clearSince = -1f;
    private static float nextTick;

    // The account the last examination settled, so a sheet already declined or
    // finished this run is not re-examined a second later.
    private static string settledAccount;

    private PanelSettings settings;
    private FirstSetupView view;
    private ObjectHelper helper;
    private PlayerGeneral hero;

    // The record the sheet opened on, restored when it is abandoned.
    private FirstSetup.Saved entry;
    private string account;

    // The HUD layout on entry, for an undo that never touches the preferences.
    private string entryLayout;
    private bool layoutTouched;

    // Whether the sheet runs on a phone, read once on open.
    private bool phone;
    private (Vector2 screen, Rect safe, float scale, float zoom) shown;

    public static FirstSetupWindowController Instance { get; private set; }
    public static bool IsOpen => Instance != null && Instance.view != null;

    public FirstSetupView View => view;

    // Returns early unless the tick timer has elapsed.
    internal static void Tick(ObjectHelper helper, PlayerGeneral hero)
    {
        // Unscaled time, so a paused or slowed time scale does not stall the check.
        if (IsOpen || Time.unscaledTime < nextTick)
        {
            return;
        }
        nextTick = Time.unscaledTime + TICK_SECONDS;

        var account = ClientPreferences.AccountOf(helper);
        // A null account is never treated as settled, so it is examined again on every tick.
        if (account != null && account == settledAccount)
        {
            return;
        }
        // No sheet wanted for this account: settle it for this run.
        if (!FirstSetup.Wanted(account))
        {
            settledAccount = account;
            clearSince = -1f;
            return;
        }

        if (!CanShow(helper, hero, MessageOrder.WindowOpen(helper, null) || EventSystemManager.HasActiveUIWindowsIfCreated))
        {
            clearSince = -1f;
            return;
        }

        // Open only after the screen has stayed clear for a beat.
        if (clearSince < 0f)
        {
            clearSince = Time.unscaledTime;
        }
        if (Time.unscaledTime - clearSince < CLEAR_SECONDS)
        {
            return;
        }
        clearSince = -1f;
        Open(helper, hero);
    }

    // The open condition, pure over its arguments.
    internal static bool CanShow(ObjectHelper helper, PlayerGeneral hero, bool windowOpen)
    {
        // Both helper and hero are required here, although Open itself accepts a null hero.
        return helper != null && hero != null && !windowOpen &&
            DailyLoginUIController.RewardWindowClear(hero) &&
            !MessageOrder.StepWaits(helper);
    }

    public static bool Open(ObjectHelper helper, PlayerGeneral hero)
    {
        // An open sheet counts as success, and no second sheet is built.
        if (IsOpen)
        {
            return true;
        }
        if (helper == null)
        {
            return false;
        }

        var go = new GameObject("FirstSetupV3");
        var controller = go.AddComponent<FirstSetupWindowController>();
        // Instance is set before the view exists, so IsOpen stays false until the view is assigned
        // below.
        Instance = controller;
        controller.helper = helper;
        controller.hero = hero;
        controller.account = ClientPreferences.AccountOf(helper);
        controller.phone = UiScale.Phone;
        // Taken before any pick can apply, so Undo returns the player to the values they had on
        // entry.
        controller.entry = FirstSetup.Snapshot();
        var hud = controller.Hud;
        // Null when there is no HUD view. The layout is then neither preselected nor restored.
        controller.entryLayout = hud != null && hud.View != null ? hud.View.ExportLayout() : null;

        controller.settings = ItemsUiHost.CreateSettings();
        UiScale.ConfigureMenu(controller.settings);

        var document = go.AddComponent<UIDocument>();
        document.panelSettings = controller.settings;
        // The full-screen root takes no pointer events itself; only its children can be picked.
        document.rootVisualElement.pickingMode = PickingMode.Ignore;

        var skills = hero == null || !TutorialPopupController.NeedsHarbourTour(hero);
        var view = controller.view = new FirstSetupView(document.rootVisualElement,
            controller.phone, skills, CodeSwitches.SixSkillsOn);
        // A size pick writes through at once. Show then fits the sheet to the new scale.
        view.SizePicked = card => { FirstSetup.Apply(FirstSetup.Card(card, controller.phone)); controller.Show(); };
        view.Nudged = controller.Nudge;
        view.LayoutPicked = controller.PickLayout;
        view.Done = () => controller.Finish(true);
        view.Keep = () => controller.Finish(false);

        // On a phone, preselect the layout the saved HUD layout carried.
        if (controller.phone && controller.entryLayout != null)
        {
            // Reads the "preset" field of the saved layout JSON through PresetName.
            var name = JsonUtility.FromJson<PresetName>(controller.entryLayout).preset;
            // The first phone layout is offered only when there is no name and no layout was
            // recorded on entry. Otherwise the name is passed as read, even if it is empty.
            view.SelectLayout(
                string.IsNullOrEmpty(name) && !controller.entry.HasLayout
                    ? FirstSetup.PhoneLayouts[0]
                    : name);
        }

        MenuEscape.Register(controller, EscapeLayer.Popup,
            () => IsOpen,
            getSortingOrder: () => controller.settings != null ? controller.settings.sortingOrder : 0f);
        controller.Show();
        return true;
    }

    private HudRuntimeController Hud
    {
        get
        {
            return helper != null ? helper.GetComponent<HudRuntimeController>() : null;
        }
    }

    private void Nudge(int which, int direction)
    {
        // Each nudge moves a factor by 0.05 per unit of direction. The HUD factor is capped, so
        // 1.5 + 0.05 stays 1.5.
        var step = direction * 0.05f;
        if (which == 0)
        {
            UiScale.Set(UiScale.Factor + step);
        }
        else if (which == 1)
        {
            UiScale.SetText(UiScale.TextFactor + step);
        }
        else
        {
            UiScale.SetHud(Mathf.Min(UiScale.HudFactor + step, 1.5f));
        }
        Show();
    }

    private void PickLayout(string name)
    {
        var hud = Hud;
        if (hud == null || hud.View == null)
        {
            return;
        }
        // Set only once a pick has reached the HUD. Finish and Undo leave the layout alone when
        // nothing was applied.
        layoutTouched = true;
        hud.View.ApplyStartPreset(name);
    }

    private void Show()
    {
        UiScale.ConfigureMenu(settings);

        // Tracked rather than read back, so Update can tell when to redraw.
        var scale = Mathf.Max(settings.scale, 0.01f);
        shown = (new Vector2(Screen.width, Screen.height), Screen.safeArea, scale,
            UiScale.HudFactor + UiScale.TextFactor * 10f);

        // For example, a fit scale of 1 and a panel scale of 2 give 24.
        var pageScale = 48f * HudView.FitScale(Screen.width, Screen.height) / shown.scale;
        view.Refresh(FirstSetup.Current, pageScale, shown.scale);

        // The sheet stays inside the safe area.
        var safe = Screen.safeArea;
        // Unity's safe area has its origin at the bottom left, so yMin is the bottom inset.
        // Dividing by the scale turns pixels into panel units: a 40 px inset at scale 2 pads 20.
        view.Root.style.paddingBottom = safe.yMin / scale;
        view.Root.style.paddingTop = (Screen.height - safe.yMax) / scale;
        view.Root.style.paddingLeft = safe.xMin / scale;
        view.Root.style.paddingRight = (Screen.width - safe.xMax) / scale;
        // At least 320 units wide; otherwise 16 units narrower than the safe width.
        view.Sheet.style.maxWidth = Mathf.Max(320f, safe.width / scale - 16f);
        Lift();
    }

    // The HUD's bar widgets the sheet must not land on.
    private static readonly string[] BarIds =
        { "skill0", "skill1", "skill2", "skill3", "skill4", "skill5", "hp-potion", "mp-potion", "swap", "target", "loot" };

    // Keep the sheet above the bar widgets that lie under it.
    private void Lift()
    {
        var hud = Hud;
        if (phone || hud == null || hud.View == null)
        {
            view.SetLift(0f);
            return;
        }

        var ours = Mathf.Max(settings.scale, 0.01f);
        // The 860-unit sheet width is converted to pixels, so at scale 1.5 the half-width is 645
        // px. The lift is divided back into panel units.
        var sheetHalf = 860f * ours * 0.5f;
        var centreX = Screen.safeArea.center.x;
        view.SetLift(BarLift(hud.View.Root, HudView.FitScale(Screen.width, Screen.height),
            Screen.height, centreX - sheetHalf, centreX + sheetHalf) / ours);
    }

    // The distance the sheet rises: from the window's bottom edge to the top of the
    // highest bar widget in the lower half that overlaps the sheet horizontally.
    internal static float BarLift(VisualElement hudRoot, float hudScale, float screenHeight, float sheetLeft, float sheetRight)
    {
        var widgets = hudRoot?.Q("hud-widgets");
        if (widgets == null)
        {
            return 0f;
        }

        // Starts at the bottom edge, so the result is 0 when no widget qualifies.
        var topEdge = screenHeight;
        for (var index = 0; index < widgets.childCount; index++)
        {
            var widget = widgets[index];
            if (Array.IndexOf(BarIds, widget.name) < 0 || widget.resolvedStyle.display == DisplayStyle.None)
            {
                continue;
            }
            var box = widget.worldBound;
            if (box.width <= 0f)
            {
                continue;
            }
            // worldBound is treated as HUD panel units. Multiplying by hudScale gives the screen
            // pixels that the sheet edges use.
            if (box.xMax * hudScale < sheetLeft || box.xMin * hudScale > sheetRight)
            {
                continue; // beside the sheet, not above it
            }
            if (box.center.y * hudScale < screenHeight * 0.5f)
            {
                continue; // upper half of the screen
            }
            topEdge = Mathf.Min(topEdge, box.yMin * hudScale);
        }
        // For example, on a 1080 px screen, the highest overlapping bar top at 450 units with
        // hudScale 2 gives 1080 − 900 = 180 px.
        return screenHeight - topEdge;
    }

    private void Finish(bool keepPicks)
    {
        var hud = Hud;
        if (keepPicks)
        {
            // The layout is saved here; the other settings were written as they
            // were picked.
            if (layoutTouched && hud != null && hud.View != null)
            {
                hud.View.SaveLayout();
            }
        }
        else
        {
            Undo();
        }

        // Both confirming and declining mark the sheet seen and settle the account, so neither
        // brings it back this run.
        FirstSetup.MarkSeen(account);
        settledAccount = account;

        // The parting notice says where the player can change the settings later.
        var onPhone = phone;
        if (helper != null && helper.NotificationHandler != null)
        {
            helper.NotificationHandler.UpdateLocalizedInfoTimed(
                () => onPhone
                    ? FirstSetup.L("ui.firstsetup.notice.phone", "Change this any time: Menu > Settings > Display")
                    : FirstSetup.L("ui.firstsetup.notice.pc", "Change this any time: Menu > Settings > PC"),
                NOTICE_SECONDS);
        }
        Close();
    }

    private void Undo()
    {
        FirstSetup.Restore(entry);
        var hud = Hud;
        if (layoutTouched && entryLayout != null && hud != null && hud.View != null)
        {
            hud.View.ImportLayout(entryLayout);
        }
        // Cleared so a second Undo does not import the entry layout again.
        layoutTouched = false;
    }

    public static void Close()
    {
        if (Instance == null)
        {
            return;
        }
        // Clearing view first makes IsOpen false at once. Object.Destroy only takes effect at the
        // end of the frame, and Instance stays set until OnDestroy.
        Instance.view = null;
        UnityEngine.Object.Destroy(Instance.gameObject);
    }

    private void Update()
    {
        // Torn, with the entry values restored, once the hero or the local player
        // is gone or the player is in combat.
        if (view == null)
        {
            return;
        }
        // This path undoes and closes without marking the sheet seen, so Tick may offer it again
        // later this run.
        if (hero == null || hero.IsInCombat || helper == null || helper.LocalPlayerObject == null)
        {
            Undo();
            Close();
            return;
        }

        if (Input.GetKeyDown(KeyCode.Escape) &&
            MenuEscape.TryTakeEscape(this, EscapeLayer.Popup))
        {
            // A standalone panel resets the input axes itself so movement keys
            // do not read as held.
            Input.ResetInputAxes();
            // Escape counts as declining: the picks are undone and the sheet is marked seen.
            Finish(false);
            return;
        }

        var now = (new Vector2(Screen.width, Screen.height), Screen.safeArea, settings.scale,
            UiScale.HudFactor + UiScale.TextFactor * 10f);
        // Any change to screen size, safe area, panel scale or the factors redoes the whole
        // layout, including the lift.
        if (now != shown)
        {
            Show();
            return;
        }

        // The lift follows the HUD every frame while the sheet is open.
        if (!phone)
        {
            Lift();
        }
    }

    private void OnDestroy()
    {
        MenuEscape.Unregister(this);
        view = null;
        if (settings != null)
        {
            // These panel settings were created in Open for this sheet alone, so they are
            // destroyed with it.
            UnityEngine.Object.Destroy(settings);
        }
        // An Instance that already belongs to a newer sheet is left alone.
        if (Instance == this)
        {
            Instance = null;
        }
    }

    // The applied layout's name, as the saved layout carries it.
    [Serializable]
    private sealed class PresetName
    {
        /// <summary>
        /// JsonUtility fills this field only while its name matches the JSON key.
        /// </summary>
        public string preset;
    }
}
