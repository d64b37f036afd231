using System;
using System.Collections.Generic;
using System.Linq;
using Cyrolin.UI.Hud;
using UnityEngine;

/// <summary>The model behind the account settings window: the rows of each
/// page, their value types and the user config field each one writes.</summary>
public sealed class SettingsSource
{
    /// <summary>
    /// Reads and writes go straight to the delegates and nothing is cached, so isOn always reflects
    /// the owner. Setting isOn writes even when the value is unchanged.
    /// </summary>
    public sealed class BooleanValue
    {
        private readonly Func<bool> read;
        private readonly Action<bool> write;

        public BooleanValue(Func<bool> read, Action<bool> write)
        {
            this.read = read;
            this.write = write;
        }

        public bool isOn { get => read(); set => write(value); }
        public bool interactable => true;
    }

    /// <summary>
    /// Values are not clamped to minValue..maxValue here. commits counts only sets through value;
    /// ApplyLive falls back to write when live is null.
    /// </summary>
    public sealed class RangeValue
    {
        private readonly Func<float> read;
        private readonly Action<float> write;
        private readonly Action<float> live;
        public readonly float minValue;
        public readonly float maxValue;
        public int commits { get; private set; }

        public RangeValue(Func<float> read, Action<float> write, Action<float> live,
            float min, float max)
        {
            this.read = read;
            this.write = write;
            this.live = live;
            minValue = min;
            maxValue = max;
        }

        public float value { get => read(); set { write(value); commits++; } }
        /// <summary>Applies a value while dragging, without counting a commit.</summary>
        public void ApplyLive(float value) => (live ?? write)(value);
        public bool interactable => true;
    }

    /// <summary>
    /// The options are copied at construction, so later changes to the source sequence do not show.
    /// value is an index into options and is not range-checked here.
    /// </summary>
    public sealed class ChoiceValue
    {
        private readonly Func<int> read;
        private readonly Action<int> write;
        public readonly List<string> options;

        public ChoiceValue(IEnumerable<string> options, Func<int> read, Action<int> write)
        {
            this.options = new List<string>(options);
            this.read = read;
            this.write = write;
        }

        public int value { get => read(); set => write(value); }
        public bool interactable => true;
    }

    /// <summary>Audio rows in panel order: bus, row id and title.</summary>
    internal static readonly (AudioBus bus, string id, string title)[] AudioRows =
    {
        (AudioBus.Master, "master", "Master"),
        (AudioBus.Music, "music", "Music"),
        (AudioBus.Sfx, "effects", "Effects"),
        (AudioBus.SfxMonsters, "monsters", "Monsters"),
        (AudioBus.Ui, "interface", "Interface"),
        (AudioBus.Ambience, "ambience", "Ambience"),
        (AudioBus.SfxFootsteps, "footsteps", "Footsteps"),
    };

    public readonly Dictionary<string, BooleanValue> Toggles = new();
    public readonly Dictionary<string, RangeValue> Sliders = new();
    public readonly Dictionary<string, ChoiceValue> Choices = new();
    public readonly UserConfigs Owner;

    /// <summary>The three movement modes, an exclusive choice.</summary>
    public readonly BooleanValue[] Movement;
    /// <summary>So are the three camera-zoom modes.</summary>
    public readonly BooleanValue[] Zoom;

    public const string FpsPrefKey = "show_fps";

    public SettingsSource(UserConfigs owner)
    {
        Owner = owner;
        // One mute toggle and one volume slider per audio row.
        foreach (var (bus, key, _) in AudioRows)
        {
            var category = bus; // closure per row, not the loop variable
            Toggles[key] = new BooleanValue(
                () => owner.AudioMuted(category),
                value => owner.SetAudioMuted(category, value));
            Sliders[key + "Volume"] = new RangeValue(
                () => owner.AudioVolume(category),
                value => owner.SetAudioVolume(category, value, true),
                value => owner.SetAudioVolume(category, value, false),
                0f, 1f);
        }
        Toggles["muteInBackground"] = new BooleanValue(
            () => owner.MuteInBackground, owner.SetMuteInBackground);
        Toggles["reportTips"] = new BooleanValue(
            () => owner.ReportTipsEnabled, owner.SetReportTips);
        Toggles["range"] = new BooleanValue(
            () => owner.SkillRangeEnabled, owner.SetSkillRange);
        // When on, requests are ignored.
        Toggles["invites"] = new BooleanValue(
            () => owner.IgnoreRequests, owner.SetIgnoreRequests);
        Toggles["petnames"] = new BooleanValue(
            () => owner.HidePetNames, owner.SetHidePetNames);
        Toggles["hide"] = new BooleanValue(
            () => owner.HideJoystick, owner.SetHideJoystick);
        Toggles["base"] = new BooleanValue(
            () => owner.MoveJoystickBase, owner.SetMoveJoystickBase);
        Toggles["snap"] = new BooleanValue(
            () => owner.SnapJoystick, owner.SetSnapJoystick);
        Toggles["loot"] = new BooleanValue(
            () => owner.ShowLootButton, owner.SetShowLootButton);
        Toggles["fps"] = new BooleanValue(
            () => owner.ShowFps, owner.SetShowFps);
        // Nameplate switches, one per key in NameplatePrefs.
        foreach (var key in NameplatePrefs.Keys)
        {
            // Dictionary assignment replaces existing entries, so a nameplate key equal to an
            // earlier id would replace that row.
            Toggles[key] = new BooleanValue(
                () => NameplatePrefs.Get(key),
                value => owner.SetNameplateSwitch(key, value));
        }
        // Joystick travel range.
        Sliders["travel"] = new RangeValue(
            () => owner.JoystickRange, owner.SetJoystickRange, owner.SetJoystickRangeLive,
            10f, 80f);
        Choices["quality"] = new ChoiceValue(UserConfigs.QualityOptions,
            () => owner.SellQuality, owner.SetSellQuality);
        Choices["language"] = new ChoiceValue(UserConfigs.LanguageOptions,
            () => Math.Max(0, Array.IndexOf(UserConfigs.LanguageOptions, owner.Language)),
            index => owner.SetLanguage(UserConfigs.LanguageOptions[index]));
        // Enum.GetNames orders the names by value, and the index is cast straight back. This holds
        // only while the InventorySize values run 0, 1, 2 and so on.
        Choices["slotsize"] = new ChoiceValue(Enum.GetNames(typeof(ItemsUiFlags.InventorySize)),
            () => (int)ItemsUiFlags.SlotSize,
            index => ItemsUiFlags.SlotSize = (ItemsUiFlags.InventorySize)index);
        Movement = new BooleanValue[3];
        Zoom = new BooleanValue[3];
        int[] modes = { 1, 0, 2 };           // a/b/c
        string[] zooms = { "A", "B", "C" };
        for (var slot = 0; slot < 3; slot++)
        {
            // Copied per iteration. A for-loop variable is shared across iterations, so lambdas
            // capturing slot would all see 3.
            var mode = modes[slot];
            var zoom = zooms[slot];
            Movement[slot] = new BooleanValue(
                () => owner.MovementMode == mode,
                value => { if (value) owner.SetMovementMode(mode); });
            Zoom[slot] = new BooleanValue(
                () => owner.ZoomOption == zoom,
                value => { if (value) owner.SetZoom(zoom); });
        }
    }

    /// <summary>The running HUD view of the local player; null when there is
    /// none or the player is not alive.</summary>
    public HudView Hud
    {
        get
        {
            var helper = Owner.ObjectHelper;
            return helper != null && helper.LocalPlayerObject != null
                && helper.TryGetComponent(out HudRuntimeController runtime)
                && runtime.View != null && runtime.View.Data.alive
                    ? runtime.View
                    : null;
        }
    }

    /// <summary>The current Quick Access preferences.</summary>
    public QuickAccessPreferences QuickAccess => QuickAccessPreferences.Current;

    private ObjectHelper quickAccessMenuHelper;
    private GameMenuController quickAccessMenu;
    /// <summary>The game menu under the owner's object helper, cached per helper.</summary>
    public GameMenuController QuickAccessMenu
    {
        get
        {
            var helper = Owner.ObjectHelper;
            if (helper == null) return null;
            // Fetched again when the helper changes or when the cached component has been
            // destroyed. Inactive children are included.
            if (helper != quickAccessMenuHelper || quickAccessMenu == null)
            {
                quickAccessMenuHelper = helper;
                quickAccessMenu = helper.GetComponentInChildren<GameMenuController>(true);
            }
            return quickAccessMenu;
        }
    }

    /// <summary>Keyboard page status: the bound move keys, or the fallback text.</summary>
    public string KeyboardMovementLabel
    {
        get
        {
            var keys = KeyBindManager.Instance;
            if (keys != null)
            {
                // No separator, in up, left, down, right order. Bindings whose text is W, A, S and
                // D give "WASD".
                return string.Concat(new[] { "move_up", "move_left", "move_down", "move_right" }
                    .Select(action => keys.GetBinding(action).ToString()));
            }
            return SettingsCopy.Text("Keyboard");
        }
    }

    /// <summary>Display text for a choice option: slot sizes are localized,
    /// languages show their names, other options their raw text.</summary>
    public string ChoiceText(string id, int index)
    {
        string key = Choices[id].options[index];
        if (id == "slotsize")
        {
            // The option name is lowercased into the key. A name Large looks up
            // "items.slot_size.large" and falls back to "Large".
            return ArmoryLocalizationHelper.LocalizeWithFallback(
                "items.slot_size." + key.ToLowerInvariant(), key);
        }
        return id == "language" ? UserConfigs.LanguageName(key) : key;
    }

    /// <summary>The range and joystick rows can only change while a local
    /// player exists.</summary>
    public bool CanChange(string id) =>
        id is not ("range" or "hide" or "base" or "snap")
        || (Owner.ObjectHelper != null && Owner.ObjectHelper.LocalPlayerObject != null);

    /// <summary>Flips a toggle row when it can change.</summary>
    public void Toggle(string id)
    {
        // A blocked row is left unchanged without notice. An unknown id throws.
        if (CanChange(id))
        {
            Toggles[id].isOn = !Toggles[id].isOn;
        }
    }

    /// <summary>Replays the persisted fps preference into the HUD label.</summary>
    public void RestoreFps()
    {
        // Writes the stored value back so its side effects apply at startup.
        Owner.SetShowFps(Owner.ShowFps);
    }

    public int NameplatePreset
    {
        get => (int)NameplatePrefs.Current;
        set => Owner.ApplyNameplatePreset(value);
    }
}
