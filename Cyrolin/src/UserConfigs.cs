/*
 * Keeps the player's general settings in PlayerPrefs and applies most of them to the running game:
 * language, per-bus audio volume and mute, muting while in the background, movement mode and
 * joystick options, nameplate and pet-name visibility, the sell-quality filter, camera zoom and
 * the loot button. Getters read PlayerPrefs with defaults and clamping. Setters save and then
 * apply at once, and several also copy the value into public fields. Awake applies the language.
 * Start applies everything else through LoadSavedSettings, then installs the settings panel and
 * starts the account sync loop. ResetToDefaults deletes OwnedKeys and then ReloadSaved clears
 * PrefsCache and reruns every apply step.
 */
using System;
using System.Linq;
using Cyrolin.UI.Hud;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using UnityEngine.UIElements;
 using CustomJoystick;
 using Pathfinding;
using Mirror;

public class UserConfigs : MonoBehaviour
{
    /// <summary>Device language before any prefs are consulted.</summary>
    internal static string DeviceLanguageTag
    {
        get
        {
            // Returns a bare two-letter tag that ResolveLanguage matches exactly. Every language
            // other than Portuguese and Spanish yields "en", which resolves to English.
            switch (Application.systemLanguage)
            {
                case SystemLanguage.Portuguese: return "pt";
                case SystemLanguage.Spanish: return "es";
                default: return "en";
            }
        }
    }

    /// <summary>Saved choice wins (case-sensitively; an unknown value falls back
    /// to English), else: Portuguese device → PortugueseBR, Spanish → Spanish,
    /// everything else → English.</summary>
    internal static string ResolveLanguage(string saved, string deviceLocale)
    {
        if (!string.IsNullOrEmpty(saved))
            return LanguageOptions.Contains(saved) ? saved : "English";

        // Accepts the bare tag or a regional form: "pt" and "PT-br" match, "ptx" does not. A null
        // locale skips both checks and resolves to English.
        if (string.Equals(deviceLocale, "pt", StringComparison.OrdinalIgnoreCase) ||
            (deviceLocale != null && deviceLocale.StartsWith("pt-", StringComparison.OrdinalIgnoreCase)))
            return "PortugueseBR";
        if (string.Equals(deviceLocale, "es", StringComparison.OrdinalIgnoreCase) ||
            (deviceLocale != null && deviceLocale.StartsWith("es-", StringComparison.OrdinalIgnoreCase)))
            return "Spanish";
        return "English";
    }

    internal static string LanguageName(string language)
    {
        // Unknown values, including null, show as English, the same fallback ResolveLanguage uses.
        switch (language)
        {
            case "PortugueseBR": return "Português";
            case "Spanish": return "Español";
            default: return "English";
        }
    }

    public UnityEngine.UIElements.VisualTreeAsset SettingsLayout;




    /// <summary>
    /// Both are set to -1 by SyncNameplateModes after every nameplate preference change. This class
    /// never stores any other value in them.
    /// </summary>
    public int show_titles;
    public int show_nameplates;
    /// <summary>
    /// Copy of the saved preference, refreshed by SetIgnoreRequests and LoadSavedSettings.
    /// </summary>
    public bool ignore_non_guild_requests;
    /// <summary>
    /// Always held within 0..79, the same range as SellQuality and QualityOptions.
    /// </summary>
    public int quality_sell_under;
    public bool hide_pet_nameplates_;
    /// <summary>
    /// These two fields are refreshed from the saved Sfx settings each time
    /// ApplyLegacyEffectSources runs.
    /// </summary>
    public bool is_sfx_enabled;
    public float current_sfx_volume;

    public ObjectHelper ObjectHelper;
    /// <summary>
    /// Stores true as 1 and false as 0, writes to disk immediately and clears PrefsCache.
    /// </summary>
    static void SaveBool(string key, bool value)
    {
        PlayerPrefs.SetInt(key, value ? 1 : 0); PlayerPrefs.Save();
        PrefsCache.Clear();
    }

    void Awake()
    {
      // The language is applied in Awake, before Start applies the remaining settings and installs
      // the panel.
      load_set_language();
    }

    /// Account-level honor nudge mute, stored as a plain PlayerPref.
    const string HONOR_NUDGE_MUTE_KEY = "honor_nudge_muted";

    /// <summary>
    /// Read straight from PlayerPrefs, not through PrefsCache.
    /// </summary>
    internal static bool HonorNudgeMuted => PlayerPrefs.GetInt(HONOR_NUDGE_MUTE_KEY, 0) != 0;

    internal static event Action HonorNudgeMuteChanged;

    internal static void SetHonorNudgeMuted(bool muted)
    {
        // The preference is saved before it is applied, so ApplyHonorNudgeMute reads the new value
        // back through HonorNudgeMuted.
        SaveBool(HONOR_NUDGE_MUTE_KEY, muted);
        ApplyHonorNudgeMute();
    }

    /// Pushes the saved preference to the server through the local player's
    /// PlayerGuild command and fires the change event.
    static void ApplyHonorNudgeMute()
    {
        NetworkIdentity player = NetworkClient.localPlayer;
        // The server report is sent only when the client is ready and the local player has a
        // PlayerGuild; otherwise it is skipped. The event still fires, and ReloadSaved sends the
        // report again later.
        if (NetworkClient.ready && player != null &&
            player.TryGetComponent(out PlayerGuild guild))
            guild.CmdReportHonorNudgeMute(HonorNudgeMuted);
        HonorNudgeMuteChanged?.Invoke();
    }

    void Start()
    {
     
        // Order: saved settings are applied first, then the title-screen audio and the panel. The
        // poll loop runs as a coroutine on this component, so Unity stops it if the object is
        // disabled or destroyed.
        LoadSavedSettings();
        GameAudio.EnterTitleScreen();
        SettingsPanelController.Install(this);
        StartCoroutine(AccountSettingsSync.PollLoop(this));
    }

    void OnApplicationPause(bool paused)
    {
        _applicationPaused = paused;
        ApplyBackgroundMute();
        // Settings are flushed only when pausing, not when resuming.
        if (paused) AccountSettingsSync.FlushOnPause(this);
    }

    void OnApplicationFocus(bool focused)
    {
        _applicationFocused = focused;
        ApplyBackgroundMute();
    }

    void OnApplicationQuit()
    {
        AccountSettingsSync.FlushOnQuit(this);
    }

    bool _applicationPaused;
    /// <summary>
    /// Starts as focused, so background muting cannot engage before the first focus callback
    /// arrives.
    /// </summary>
    bool _applicationFocused = true;

    public bool MusicEnabled => !AudioMuted(AudioBus.Music);
    public bool EffectsEnabled => !AudioMuted(AudioBus.Sfx);
    public float MusicVolume => AudioVolume(AudioBus.Music);
    public float EffectsVolume => AudioVolume(AudioBus.Sfx);
    /// <summary>
    /// Only an exact 1 counts as enabled, and a missing key defaults to 1.
    /// </summary>
    public bool ReportTipsEnabled => PlayerPrefs.GetInt("ReportTips", 1) == 1;
    public void SetReportTips(bool value) { SaveBool("ReportTips", value); }
    public bool SkillRangeEnabled => PlayerPrefs.GetInt("SkillRange", 1) == 1;
    public int MovementMode
    {
        get
        {
            // Example: a stored 5 becomes 2. A stored 0 stays 0 on a phone but reads as 1 anywhere
            // else, matching what SetMovementMode writes.
            int value = Mathf.Clamp(PlayerPrefs.GetInt("Movement", 1), 0, 2);
            if (!UiScale.Phone && value == 0) return 1;
            return value;
        }
    }
    public bool HideJoystick => HideJoystickWhenReleased;
    internal static bool HideJoystickWhenReleased => PlayerPrefs.GetInt("joy_HOR", 0) == 1;
    /// Fires whenever the saved value is applied.
    internal static event System.Action HideJoystickChanged;
    public bool MoveJoystickBase => PlayerPrefs.GetInt("joy_MB", 0) == 1;
    public bool SnapJoystick => PlayerPrefs.GetInt("joy_STF", 1) == 1;
    /// <summary>
    /// A missing key gives 40; values outside the range are clamped, so a saved 5 reads as 10.
    /// </summary>
    public float JoystickRange => Mathf.Clamp(PlayerPrefs.GetFloat("joy_MovRange", 40f), 10f, 80f);
    public bool IgnoreRequests => PlayerPrefs.GetInt("ignore_non_guild_requests", 0) == 1;
    internal const string PET_NAMES_KEY = "hide_pet_nameplates";

    public bool HidePetNames => HidePetNamesSaved;

    /// <summary>
    /// Stored as bool.ToString text, which bool.TryParse reads without regard to case. A missing
    /// key counts as hidden, and unparseable text counts as shown.
    /// </summary>
    internal static bool HidePetNamesSaved => bool.TryParse(PlayerPrefs.GetString(PET_NAMES_KEY, "true"), out bool value) && value;
    public int SellQuality => Mathf.Clamp(PlayerPrefs.GetInt("quality_sell_filter", 0), 0, 79);
    public string ZoomOption => PlayerPrefs.GetString("camera_custom_size", DEFAULT_ZOOM);
    internal const string DEFAULT_ZOOM = "C";
    public bool ShowLootButton => PlayerPrefs.GetInt("hud.loot.button", 0) == 1;
    public bool ShowFps => PlayerPrefs.GetInt("show_fps", 0) == 1;
    public string Language => Assets.SimpleLocalization.LocalizationManager.Language;
    /// <summary>
    /// Holds the strings "0" through "79", one per value SellQuality can return.
    /// </summary>
    public static readonly string[] QualityOptions = Enumerable.Range(0, 80).Select(i => i.ToString()).ToArray();
    /// <summary>
    /// ResolveLanguage and SetLanguage accept only these exact values; anything else becomes
    /// English.
    /// </summary>
    public static readonly string[] LanguageOptions = { "English", "Spanish", "PortugueseBR" };

    const string LANGUAGE_KEY = "set-lang";
    public void SetSkillRange(bool value) { SaveBool("SkillRange", value); ApplySkillRange(value); }
    void ApplySkillRange(bool value)
    {
        // Does nothing while no local player object exists; LoadSavedSettings applies the value
        // again later.
        if (ObjectHelper.LocalPlayerObject != null) ObjectHelper.LocalPlayerObject.transform.Find("AttackArea").gameObject.SetActive(value);
    }
    public void SetMovementMode(int value)
    {
        value = Mathf.Clamp(value, 0, 2);
        // Normalized the same way as the MovementMode getter, so the saved value is always one the
        // getter returns unchanged.
        if (!UiScale.Phone && value == 0) value = 1;
        PlayerPrefs.SetInt("Movement", value);
        PlayerPrefs.Save();
        ApplyMovementMode(value);
    }
    void ApplyMovementMode(int value)
    {
        var player = ObjectHelper.LocalPlayerObject;
        // Without a local player or PlayerGeneral the mode is saved but not applied; the next
        // LoadSavedSettings applies it.
        if (player == null) return;
        var general = player.GetComponent<PlayerGeneral>();
        if (general == null) return;

        // Modes 0 and 1 enable the joystick, and only 0 adds the D-pad. Mode 2 disables both and
        // enables the pathfinding objects instead.
        general.joystickenabled = value != 2;
        var joystick = player.GetComponent<PlayerManualMov>();
        joystick.Dpad_enabled = value == 0;
        joystick.enabled = value != 2;
        var click = player.GetComponent<PlayerClickToMovePC>();
        if (click.Click_Target != null) click.Click_Target.SetActive(value == 2);
        ObjectHelper.Astar_object.SetActive(value == 2);
        player.GetComponent<AIPath>().enabled = value == 2;
        // The grid mover's target is set before the mover is enabled, so it never runs without a
        // target in mode 2.
        if (value == 2) ObjectHelper.ProceduralGridMover.target = player.transform;
        ObjectHelper.ProceduralGridMover.enabled = value == 2;
    }
    public void SetHideJoystick(bool value) {
        SaveBool("joy_HOR", value);
        // Listeners re-read HideJoystickWhenReleased when this fires.
        HideJoystickChanged?.Invoke();
    }
    public void SetMoveJoystickBase(bool value) { SaveBool("joy_MB", value); }
    public void SetSnapJoystick(bool value) { SaveBool("joy_STF", value); }
    public void SetJoystickRange(float value) { SaveJoystickRange(value, writeFile: true); }
    public void SetJoystickRangeLive(float value) { SaveJoystickRange(value, writeFile: false); }
    /// <summary>
    /// Live slider changes skip Save, so the clamped value stays in PlayerPrefs memory until a
    /// later Save.
    /// </summary>
    void SaveJoystickRange(float value, bool writeFile)
    {
        PlayerPrefs.SetFloat("joy_MovRange", Mathf.Clamp(value, 10f, 80f));
        if (writeFile) PlayerPrefs.Save();
    }

    /// Persist one nameplate-bar switch and re-apply.
    public void SetNameplateSwitch(string key, bool value)
    {
        // Each of the nameplate methods ends with SyncNameplateModes, so the mirrored fields are
        // reset after any change.
        NameplatePrefs.Set(key, value);
        SyncNameplateModes();
    }

    /// Apply a named preset (NameplatePrefs.Preset) to all switches at once.
    public void ApplyNameplatePreset(int preset)
    {
        NameplatePrefs.Apply((NameplatePrefs.Preset)preset);
        SyncNameplateModes();
    }

    public void ResetNameplates()
    {
        NameplatePrefs.ResetToDefault();
        SyncNameplateModes();
    }

    public void ReloadNameplates()
    {
        NameplatePrefs.Reload();
        SyncNameplateModes();
    }

    void SyncNameplateModes()
    {
        show_titles = -1;
        show_nameplates = -1;
    }
    public void SetIgnoreRequests(bool value) { ignore_non_guild_requests = value; SaveBool("ignore_non_guild_requests", value); }
    public void SetHidePetNames(bool value)
    {
        SavePetNamesChoice(value);
        ApplyHidePetNames(value);
    }

    void ApplyHidePetNames(bool value)
    {
        hide_pet_nameplates_ = value;
        // Inactive pets are included so that they already carry the setting when they are shown.
        foreach (PetSystem pet in FindObjectsByType<PetSystem>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            pet.ApplyNameplateVisibility(value);
    }

    internal static void SavePetNamesChoice(bool hidden)
    {
        // Writes the text form read by HidePetNamesSaved and an int key under a second name, then
        // saves once for both.
        PlayerPrefs.SetString(PET_NAMES_KEY, hidden.ToString());
        PlayerPrefs.SetInt("minions.other_names_hidden", hidden ? 1 : 0);
        PlayerPrefs.Save();
        PrefsCache.Clear();
    }
    /// <summary>
    /// The field and the preference both receive the same clamped value; for example, 120 stores
    /// 79.
    /// </summary>
    public void SetSellQuality(int value) { quality_sell_under = Mathf.Clamp(value, 0, 79); PlayerPrefs.SetInt("quality_sell_filter", quality_sell_under); PlayerPrefs.Save(); }
    public void SetZoom(string value)
    {
        // Values other than "A", "B" or "C" are ignored, and nothing is saved.
        if (value != "A" && value != "B" && value != "C") return;
        PlayerPrefs.SetString("camera_custom_size", value); PlayerPrefs.Save();
        ObjectHelper.ApplySavedCameraSize(null);
    }
    public void SetShowLootButton(bool value) { SaveBool("hud.loot.button", value); RefreshLootButton(); }
    void RefreshLootButton()
    {
        // Rebinds the HUD view to its current data. This is skipped when there is no ObjectHelper,
        // no HudRuntimeController or no view.
        if (ObjectHelper != null && ObjectHelper.TryGetComponent(out HudRuntimeController hud) && hud.View != null)
            hud.View.Bind(hud.View.Data);
    }
    public void SetShowFps(bool value) { SaveBool("show_fps", value); }
    public void SetLanguage(string value) { SetLanguage(value, ObjectHelper); }

    /// Single writer for the stored language choice.
    internal static void SetLanguage(string value, ObjectHelper owner)
    {
        // An unknown value is stored as English rather than rejected.
        if (!LanguageOptions.Contains(value)) value = "English";
        PlayerPrefs.SetString(LANGUAGE_KEY, value); PlayerPrefs.Save();
        ApplyLanguage(value, owner);
        // Unity's bool conversion treats a destroyed ObjectHelper like null, so without a live
        // owner the news refresh is skipped.
        if (owner) owner.RefreshNewsForLanguage();
    }

    static void ApplyLanguage(string value, ObjectHelper owner)
    {
        // With an owner the change goes through SetLocalization; without one, the manager's
        // language is set directly.
        if (owner) owner.SetLocalization(value);
        else Assets.SimpleLocalization.LocalizationManager.Language = value;
    }

    public void load_set_language()
    {
        LoadLanguage(DeviceLanguageTag, ObjectHelper);
    }

    /// Applies the saved language, or the device one when none is saved; an
    /// unknown saved value is rewritten.
    internal static void LoadLanguage(string deviceLocale, ObjectHelper owner)
    {
        // A missing key gives an empty string, which ResolveLanguage treats as "nothing saved" and
        // resolves from the device locale.
        string saved = PlayerPrefs.GetString(LANGUAGE_KEY);
        string resolved = ResolveLanguage(saved, deviceLocale);
        // Example: a saved "French" resolves to English, so SetLanguage rewrites the preference
        // and applies it. A language taken from the device is applied but never saved.
        if (!string.IsNullOrEmpty(saved) && resolved != saved)
        {
            SetLanguage(resolved, owner);
            return;
        }
        ApplyLanguage(resolved, owner);
    }

    /// Every single-key pref this script owns; Reset deletes exactly these.
    static readonly System.Collections.Generic.Dictionary<AudioBus, (string vol, float volDefault, string mute, bool mutedInverted)> AudioSettings = new()
    {
        [AudioBus.Master] = ("audio.master.volume", 1f, "audio.master.muted", false),
        [AudioBus.Music] = ("MusicVol", 0.6f, "Music", true),
        [AudioBus.Sfx] = ("SoundFXVol", 1f, "SoundFX", true),
        [AudioBus.SfxMonsters] = ("audio.monsters.volume", 0.8f, "audio.monsters.muted", false),
        [AudioBus.Ui] = ("audio.interface.volume", 0.8f, "audio.interface.muted", false),
        [AudioBus.Ambience] = ("audio.ambience.volume", 0.2f, "audio.ambience.muted", false),
        [AudioBus.SfxFootsteps] = ("audio.footsteps.volume", 0.4f, "audio.footsteps.muted", false),
    };
    /// <summary>
    /// Static initializers run in text order, so AudioSettings must stay above this field. Each of
    /// the seven buses adds its volume key and its mute key (14 keys), and 18 more are listed, 32
    /// in all. TargetingSettings keys are not part of this list.
    /// </summary>
    public static readonly string[] OwnedKeys = AudioSettings.Values
        .SelectMany(setting => new[] { setting.vol, setting.mute })
        .Concat(new[] { BackgroundMuteKey, "ReportTips", "SkillRange", "Movement", "joy_HOR", "joy_MB",
            "joy_STF", "joy_MovRange", "ignore_non_guild_requests", "hide_pet_nameplates",
            "quality_sell_filter", "camera_custom_size", "hud.loot.button", "show_fps",
            HONOR_NUDGE_MUTE_KEY, LANGUAGE_KEY, "FPS", "desktop_vsync" })
        .ToArray();

    public void ResetToDefaults()
    {
        // Deleting the keys, rather than writing default values, lets each getter's default apply.
        foreach (string key in OwnedKeys) PlayerPrefs.DeleteKey(key);
        PlayerPrefs.Save();
        ReloadSaved();
    }

    /// Re-read and reapply every saved value (defaults where no pref exists).
    public void ReloadSaved()
    {
        // The cache is cleared first, so every following step reads the values as they now stand
        // in PlayerPrefs.
        PrefsCache.Clear();
        ApplyHonorNudgeMute();
        FramePacing.ApplySavedVSync();
        // The language is reapplied before the other settings, the same order that Awake and Start
        // use.
        load_set_language();
        LoadSavedSettings();
        RefreshLootButton();
    }

    public void LoadSavedSettings()
    {
        ApplyAudio();
        ApplySkillRange(SkillRangeEnabled);
        int movementMode = MovementMode;
        // Passing movementMode as the default means a missing key compares equal and nothing is
        // written. A stored 0 on a non-phone reads as 1 and is written back as 1.
        if (PlayerPrefs.GetInt("Movement", movementMode) != movementMode)
        {
            PlayerPrefs.SetInt("Movement", movementMode);
            PlayerPrefs.Save();
        }
        ApplyMovementMode(movementMode);
        // Fires even when nothing changed, so joystick listeners always pick up the reloaded
        // value.
        HideJoystickChanged?.Invoke();
        // Legacy nameplate preferences are migrated before the mirrored fields are reset.
        NameplatePrefs.MigrateLegacy();
        SyncNameplateModes();
        ignore_non_guild_requests = IgnoreRequests;
        ApplyHidePetNames(HidePetNames);
        quality_sell_under = SellQuality;
        ObjectHelper.ApplySavedCameraSize(null);
    }

    /// Per-bus audio volume; a NaN save falls back to the bus default.
    public float AudioVolume(AudioBus bus)
    {
        var setting = AudioSettings[bus];
        float saved = PlayerPrefs.GetFloat(setting.vol, setting.volDefault);
        // Example: a saved 1.4 reads as 1, and a missing key gives the bus default, such as 0.6
        // for Music.
        return float.IsNaN(saved) ? setting.volDefault : Mathf.Clamp01(saved);
    }

    public bool AudioMuted(AudioBus bus)
    {
        var setting = AudioSettings[bus];
        // Inverted keys store "on" as 1, with on as the default.
        return setting.mutedInverted
            ? PlayerPrefs.GetInt(setting.mute, 1) != 1
            : PlayerPrefs.GetInt(setting.mute, 0) != 0;
    }

    public void SetAudioMuted(AudioBus bus, bool muted)
    {
        var setting = AudioSettings[bus];
        // For inverted buses the stored value is flipped, so muting Music writes 0.
        SaveBool(setting.mute, setting.mutedInverted ? !muted : muted);
        ApplyAudioMute(bus, muted);
        // The legacy effect sources depend on both Master and Sfx, so they are recomputed only
        // when one of these two changes.
        if (bus == AudioBus.Master || bus == AudioBus.Sfx) ApplyLegacyEffectSources();
    }

    /// Slider drags pass commit=false (no disk write every change); toggles
    /// and the drag-release pass true.
    public void SetAudioVolume(AudioBus bus, float value, bool commit)
    {
        var setting = AudioSettings[bus];
        // NaN falls back to the bus default, the same rule AudioVolume uses on read, so the stored
        // and applied values always agree.
        float clamped = float.IsNaN(value) ? setting.volDefault : Mathf.Clamp01(value);
        PlayerPrefs.SetFloat(setting.vol, clamped);
        ApplyAudioVolume(bus, clamped);
        if (bus == AudioBus.Master || bus == AudioBus.Sfx) ApplyLegacyEffectSources();
        if (!commit) return;
        PlayerPrefs.Save();
        // The preview plays only on commit and only while this component is active and enabled.
        if (isActiveAndEnabled) GameAudio.PlayBusPreview(bus);
    }

    /// Mute-in-background gate, keyed off application focus/pause.
    const string BackgroundMuteKey = "audio.muteInBackground";

    /// Default off: music/effects keep playing in the background.
    public bool MuteInBackground => PlayerPrefs.GetInt(BackgroundMuteKey, 0) != 0;

    public void SetMuteInBackground(bool muted)
    {
        SaveBool(BackgroundMuteKey, muted);
        ApplyBackgroundMute();
    }

    void ApplyBackgroundMute()
    {
        // Muted only when the setting is on and the app is paused or unfocused.
        // AudioListener.volume is global, so this affects every audio source.
        bool muted = MuteInBackground && (_applicationPaused || !_applicationFocused);
        AudioListener.volume = muted ? 0f : 1f;
    }

    void ApplyAudio()
    {
        // Runs over all seven buses; for Sfx, the helpers also set the combat and world buses.
        foreach (var bus in AudioSettings.Keys)
        {
            ApplyAudioVolume(bus, AudioVolume(bus));
            ApplyAudioMute(bus, AudioMuted(bus));
        }
        // Runs after every bus is applied, so the legacy sources see the current Master and Sfx
        // values.
        ApplyLegacyEffectSources();
        ApplyBackgroundMute();
    }

    /// The Sfx setting drives both the combat and the world effect buses.
    private static void ApplyAudioVolume(AudioBus bus, float volume)
    {
        // The Sfx bus itself is never set here; only SfxCombat and SfxWorld receive its volume.
        if (bus == AudioBus.Sfx)
        {
            GameAudio.SetBusVolume(AudioBus.SfxCombat, volume);
            GameAudio.SetBusVolume(AudioBus.SfxWorld, volume);
        }
        else
        {
            GameAudio.SetBusVolume(bus, volume);
        }
    }

    private static void ApplyAudioMute(AudioBus bus, bool muted)
    {
        if (bus == AudioBus.Sfx)
        {
            GameAudio.SetBusMuted(AudioBus.SfxCombat, muted);
            GameAudio.SetBusMuted(AudioBus.SfxWorld, muted);
        }
        else
        {
            GameAudio.SetBusMuted(bus, muted);
        }
        // Muting Music also disables music playback through GameAudio, in addition to muting the
        // bus.
        if (bus == AudioBus.Music) GameAudio.SetMusicEnabled(!muted);
    }

    void ApplyLegacyEffectSources()
    {
        // The mirrored fields are updated before the early return below, so they stay current even
        // when no AOEManager exists.
        current_sfx_volume = EffectsVolume;
        is_sfx_enabled = EffectsEnabled;

        AOEManager manager = AOEManager.Instance;
        if (manager == null || manager.AudioSources == null) return;
        // Example: Master at 0.5 and Effects at 0.8 give 0.4. If either Master or Effects is
        // muted, the result is 0 whatever the volumes are.
        float busVolume = AudioMuted(AudioBus.Master) || !EffectsEnabled ? 0f : AudioVolume(AudioBus.Master) * EffectsVolume;
        foreach (AudioSource source in manager.AudioSources)
            if (source != null) source.volume = busVolume;
    }
}
