/*
 * Drives how a networked monster looks and sounds, using stats the server syncs: nameplate text
 * and colour, HP bar and its feedback, the claim tint, the aggro and level marks, the rare glow,
 * the totem blocker and the combat sounds. SyncVar hooks and several static events (stats cache,
 * nameplate preferences, feature state, local identity) all lead into RefreshNameplate,
 * ApplyClaimLook and ApplyBarLook, which read the shared fields and settle the final look. A
 * static target watch records which monster the local player targets, so that plate can show its
 * level. Plate sizes come from a bounded static measurement cache. Start wires the subscriptions
 * and applies the first look, and OnDestroy removes them.
 */
using System.Collections.Generic;
using UnityEngine;
using Mirror;
using Cyrolin.UI;
using Assets.SimpleLocalization;
using TMPro;
public class EnemyStats : NetworkBehaviour
{
    /// <summary>
    /// Used both as the large totem blocker's width and as the HP canvas height for IDs 310/311
    /// without large art.
    /// </summary>
    const float LARGE_TOTEM_BLOCKER_WIDTH = 1.1f;
    const int SEAL_STONE_VISUAL = 90;
    /// <summary>
    /// Only rare changes the look here: with OrbRewardRules.RareOn it gilds the sprite, plays the
    /// rare mark and keeps the server's name colour.
    /// </summary>
    public enum MonsterType:int
    {
        normal = 0,
        elite = 1,
        boss = 2,
        rare = 3
    }

    [SyncVar]
    public int MaxHP;
    [SyncVar(hook = nameof(UpdateCurrentHP))]
    public float CurrentHP;
    
    [SyncVar]
    public int Level;    
    [SyncVar(hook = nameof(NameChange))]
    public string MobName;
    [SyncVar]
    public int MobID;
    public SyncList<int> NameIcons = new SyncList<int>();
    [SyncVar]
    public Color NameColor;
    [SyncVar(hook = nameof(MonsterTypeChanged))]
    public MonsterType MonsterType_now;
    [SyncVar(hook = nameof(BannerChanged))]
    public bool IsTownBanner = false;
    [SyncVar(hook = nameof(TownHostChanged))]
    public string TownHostServer;
    [SyncVar]
    public string TownKey;
    [SyncVar(hook = nameof(CombatOwnerChanged))]
    public string CombatOwner = "";
    [SyncVar(hook = nameof(CombatPartyChanged))]
    public bool CombatOwnerIsParty = false;
    // Server-set visual state of this monster's behaviour; the client acts on the value.
    [SyncVar(hook = nameof(BehaviourVisualChanged))]
    public int BehaviourVisual = 0;

    EnemySettings EnemySettings;
    EnemyAnimator EnemyAnimator;

    /// <summary>
    /// Backing field; ApplyBarLook reads it directly for the bar, name visibility and aggro mark.
    /// </summary>
    bool _targetsMe;
    // Whether this monster targets the local player.
    public bool TargetsLocalPlayer
    {
        get => _targetsMe;
        // Only a real change re-runs ApplyBarLook, so repeated assignment of the same value does
        // no work.
        set
        {
            if (_targetsMe == value) return;
            _targetsMe = value;
            ApplyBarLook();
        }
    }

    EnemyAggroMark _aggroMark;
    SpriteRenderer _levelArrow;
    /// <summary>
    /// Claim state cached by ApplyClaimLook; LocalStatsChanged compares it with a fresh
    /// ClaimedByOther to skip needless repaints.
    /// </summary>
    bool _claimedByOther;

    // The monster the local player currently targets; its nameplate shows the level.
    static EnemyStats _levelShown;
    /// <summary>
    /// The one controller whose TargetChanged event is subscribed; WatchTarget swaps it when the
    /// local player changes.
    /// </summary>
    static PlayerTargetController _targets;
    /// <summary>
    /// Handle of the playing rare effect; IsValid guards against starting it twice or stopping it
    /// when nothing plays.
    /// </summary>
    VfxHandle _rareMark;
    /// <summary>
    /// These four fields cache NameplateName; the name is recomputed only when the server name,
    /// MobID or language differs from the stored values.
    /// </summary>
    string _localNameOf;
    string _localNameLanguage;
    string _localName;
    int _localNameMob;
    /// <summary>
    /// Static, so one LocalIdentityChanged call makes every subscribed monster re-run
    /// ApplyClaimLook.
    /// </summary>
    static event System.Action LocalClaimContext;
    public static void LocalIdentityChanged() => LocalClaimContext?.Invoke();

    void Awake()
    {
        EnemySettings = GetComponent<EnemySettings>();
        EnemyAnimator = GetComponent<EnemyAnimator>();
        _aggroMark = GetComponent<EnemyAggroMark>();
    }
    /// <summary>
    /// Both the monster type and the global RareOn switch must hold; a feature change re-evaluates
    /// it through FeatureStateChanged.
    /// </summary>
    bool ShowRare => MonsterType_now == MonsterType.rare && OrbRewardRules.RareOn;

    void FeatureStateChanged()
    {
        // Unity's overloaded equality makes a destroyed component compare equal to null, so a late
        // event after destruction does nothing.
        if (this == null) return;
        ApplyRareLook();
        RefreshNameplate();
    }

    /// <summary>
    /// Subscribes to static events first, then applies the look in order: nameplate, banner
    /// presentation, claim tint, HP bar (which creates HealthFeedback), sprite scale, rare look.
    /// Totems that are not banners also get a blocker.
    /// </summary>
    public void Start()
    {
        // Each subscription here has a matching removal in OnDestroy; static events would
        // otherwise keep calling a destroyed monster.
        PlayerStatsCache.Instance.Changed += LocalStatsChanged;
        NameplatePrefs.Changed += RefreshNameplate;
        LocalClaimContext += ApplyClaimLook;
        FeatureStateReader.Changed += FeatureStateChanged;
        WatchTarget();
        RefreshNameplate();
        ApplyBannerPresentation();
        // IDs 310 and 311 are the ones the nameplate and claim code treat as totems; without large
        // art their HP canvas is raised to height 1.1.
        if (MobID == 310 || MobID == 311)
        {
            if (!UsesLargeTotemArt && EnemySettings.HPCanvas != null)
            {
                EnemySettings.HPCanvas.transform.localPosition = new Vector3(0f, LARGE_TOTEM_BLOCKER_WIDTH, 0f);
            }
        }
        ApplyClaimLook();
        // The first hpchange call creates HealthFeedback; until then LateUpdate returns at once.
        hpchange();

        EnemyAnimator.UpdateEnemySpriteScale(MobID);
        ApplyRareLook();

        if (!IsTownBanner && (MobID == 310 || MobID == 311))
        {
            AddTotemBlocker();
        }
    }

    void ApplyRareLook()
    {
        // Gilding follows ShowRare both ways; the mark start is gated further by HP inside
        // StartRareMark.
        bool rare = ShowRare;
        EnemyAnimator.SetGilded(rare);
        if (rare) StartRareMark();
        else StopRareMark();
    }

    void MonsterTypeChanged(MonsterType previous, MonsterType current)
    {
        ApplyRareLook();
        RefreshNameplate();
    }

    void StartRareMark()
    {
        // A dead monster gets no rare mark, and an already valid handle is left playing rather
        // than replaced.
        if (!ShowRare || CurrentHP <= 0f || _rareMark.IsValid) return;
        // The effect follows the monster's transform at its body anchor, so it moves with the
        // monster until stopped.
        _rareMark = VfxPlayer.Instance.Play("mo_rare", new VfxSpot { Follow = transform, Anchor = VfxAnchor.Body });
    }

    void StopRareMark()
    {
        if (!_rareMark.IsValid) return;
        VfxPlayer.Instance.Stop(_rareMark);
        // Resetting to None lets a later StartRareMark play a fresh effect.
        _rareMark = VfxHandle.None;
    }

    public override void OnStopClient()
    {
        // Restarting the hurt cadence means a respawned or re-observed monster begins with an
        // audible first hurt.
        _hurtHitIndex = 0;
        StopRareMark();
        base.OnStopClient();
    }

    void OnDestroy()
    {
        PlayerStatsCache.Instance.Changed -= LocalStatsChanged;
        NameplatePrefs.Changed -= RefreshNameplate;
        LocalClaimContext -= ApplyClaimLook;
        FeatureStateReader.Changed -= FeatureStateChanged;
        // Clears the static target reference so ShowLevelOf and ApplyBarLook never refer to a
        // destroyed monster.
        if (_levelShown == this) _levelShown = null;
        StopRareMark();
    }

    void LocalStatsChanged(PlayerStatsCacheSection section)
    {
        // Only the Header section matters here; it re-hooks the target watch (the local player may
        // have appeared since Start), redraws the plate and re-tints only when the claim result
        // changed.
        if (section != PlayerStatsCacheSection.Header) return;
        WatchTarget();
        RefreshNameplate();
        if (_claimedByOther != ClaimedByOther()) ApplyClaimLook();
    }

    /// <summary>
    /// Static and idempotent: with no local player, or the same controller as before, it returns;
    /// otherwise it moves the ShowLevelOf handler from the old controller to the new one.
    /// </summary>
    static void WatchTarget()
    {
        var controller = NetworkClient.localPlayer == null ? null : NetworkClient.localPlayer.GetComponent<PlayerTargetController>();
        if (controller == null || controller == _targets) return;
        if (_targets != null) _targets.TargetChanged -= ShowLevelOf;
        _targets = controller;
        controller.TargetChanged += ShowLevelOf;
    }

    /// <summary>
    /// Both the previous and the new target are redrawn, so the level line moves from one plate to
    /// the other. A target without EnemyStats clears _levelShown.
    /// </summary>
    static void ShowLevelOf(GameObject target)
    {
        EnemyStats previous = _levelShown;
        _levelShown = target != null && target.TryGetComponent(out EnemyStats stats) ? stats : null;
        if (previous != null && previous != _levelShown) previous.RefreshNameplate();
        if (_levelShown != null) _levelShown.RefreshNameplate();
    }

    /// <summary>
    /// Example: PlateText("Wolf", 12, true) with the fallback format gives
    /// "Wolf\n&lt;size=70%&gt;Lv 12&lt;/size&gt;"; with showLevel false it returns "Wolf"
    /// unchanged.
    /// </summary>
    public static string PlateText(string mobName, int level, bool showLevel)
    {
        if (!showLevel) return mobName;
        // The level line is drawn smaller than the name.
        return mobName + "\n<size=70%>" + string.Format(ArmoryLocalizationHelper.LocalizeWithFallback("ui.enemy.plate.level", "Lv {0}"), level) + "</size>";
    }

    // Localized name for ordinary monsters; totems keep the server's name.
    public string NameplateName
    {
        get
        {
            // While the behaviour visual is the seal stone, this localized name replaces the
            // monster name whatever MobID is.
            if (BehaviourVisual == SEAL_STONE_VISUAL)
                return ArmoryLocalizationHelper.LocalizeWithFallback("mob.name.abelot.seal.stone", "Seal Stone");
            if (MobID == 310 || MobID == 311) return MobName;
            // Cached per server name, monster and language.
            string language = LocalizationManager.Language;
            if (_localNameOf != MobName || _localNameMob != MobID || _localNameLanguage != language)
            {
                _localNameOf = MobName;
                _localNameMob = MobID;
                _localNameLanguage = language;
                _localName = LocalMobName(MobID, MobName);
            }
            return _localName;
        }
    }

    // Display name for one monster kind. It is localised only when the server name equals the English
    // entry for its key; any other name passes through untouched.
    public static string LocalMobName(int mobId, string serverName)
    {
        // Null or empty names are returned as they are, before any lookup.
        if (string.IsNullOrEmpty(serverName)) return serverName;
        string key = BestiarySearch.MonsterKey(mobId);
        string local = ArmoryLocalizationHelper.LocalizeWithFallback(key, null);
        // No translation for the key means the server name stays.
        if (string.IsNullOrWhiteSpace(local)) return serverName;
        if (!LocalizationManager.Dictionary.TryGetValue("English", out Dictionary<string, string> english)
            || !english.TryGetValue(key, out string original)) return serverName;
        // Example: server name "Wolf" whose sanitized English entry is also "Wolf" shows the local
        // translation; a server name such as "Wolf Alpha" differs and passes through.
        return LocalizationManager.sanitizeString(original) == serverName ? local : serverName;
    }

    void RefreshNameplate()
    {
        // Safe to call before Awake has wired settings or on a monster without a plate; it simply
        // returns.
        if (EnemySettings == null || EnemySettings.NamePlate == null) return;
        bool totem = MobID == 310 || MobID == 311;
        // Totems and rare monsters keep the server's name colour; otherwise it follows the level gap.
        bool state = !NameplatePrefs.EnemyLevelColours || NameplatePrefs.EnemyColourBlindArrows;
        EnemySettings.NamePlate.color = totem || ShowRare ? NameColor : state ? EnemyLevelColour.Near : EnemyLevelColour.For(Level, PlayerStatsCache.Instance.PlayerLevel);
        string displayName = NameplateName;
        // ID 311 always shows the unowned text with the host server, even when TownHostServer is
        // empty.
        if (MobID == 311) EnemySettings.NamePlate.text = string.Format(ArmoryLocalizationHelper.LocalizeWithFallback("ui.town.unowned.nameplate", "Unowned Totem — Defeat to claim\nServer: {0}"), TownHostServer);
        else if (totem && !string.IsNullOrEmpty(TownHostServer))
        {
            string totemKey = IsTownBanner ? "ui.town.banner.read_only_nameplate" : "ui.town.totem.nameplate";
            string totemFallback = IsTownBanner ? "Banner (cannot attack) — Guild: {0}\nServer: {1}" : "Totem — Guild: {0}\nServer: {1}";
            // '<'/'>' are rich-text markers in the TMP plate; strip them so a guild/server name can't
            // rewrite the nameplate.
            string safeGuild = (MobName ?? "").Replace("<", "").Replace(">", "");
            string safeServer = TownHostServer.Replace("<", "").Replace(">", "");
            EnemySettings.NamePlate.text = string.Format(ArmoryLocalizationHelper.LocalizeWithFallback(totemKey, totemFallback), safeGuild, safeServer);
        }
        else EnemySettings.NamePlate.text = totem ? displayName : PlateText(displayName, Level, _levelShown == this || NameplatePrefs.EnemyLevelNumber == NameplatePrefs.EnemyLevelMode.Always);

        // Marks are placed after the text is set because PlaceMarks measures the plate's current
        // text.
        PlaceMarks(totem, displayName);
        ApplyBarLook();
    }

    // Place the aggro box and level arrow beside the nameplate. The margin offsets the extra
    // level line; totems use half of it.
    void PlaceMarks(bool totem, string plateName)
    {
        TextMeshPro plate = EnemySettings.NamePlate;
        // The bare size measures only the name; the full size includes the level line when one is
        // present.
        MeasurePlate(plate, plateName ?? "", out Vector2 barePreferred, out Vector2 preferred);
        float extra = preferred.y - barePreferred.y;
        // Example: a bare height of 0.30 and a full height of 0.50 give extra 0.20; non-totems get
        // a top margin of -0.20 and marks at 0.20, while totems keep margin 0 and marks at 0.10.
        plate.margin = new Vector4(0f, totem ? 0f : -extra, 0f, 0f);

        float markY = totem ? extra * 0.5f : extra;
        if (_aggroMark != null) _aggroMark.PlaceBox(barePreferred.x, markY);

        // Arrows only appear for non-totems with colour-blind arrows on; EnemyLevelColour.Arrows
        // gives a signed step whose sign picks up or down.
        int direction = totem || !NameplatePrefs.EnemyColourBlindArrows ? 0 : EnemyLevelColour.Arrows(Level, PlayerStatsCache.Instance.PlayerLevel);
        if (direction == 0)
        {
            // The arrow object is kept but emptied; ApplyBarLook then hides it because it has no
            // sprite.
            if (_levelArrow != null) _levelArrow.sprite = null;
            return;
        }
        if (_levelArrow == null)
        {
            // Created once per monster as a child of the plate, on the plate's layer, drawn one
            // sorting order above the text.
            var go = new GameObject("LevelArrow") { layer = plate.gameObject.layer };
            go.transform.SetParent(plate.transform, false);
            go.transform.localScale = Vector3.one * 2f;
            _levelArrow = go.AddComponent<SpriteRenderer>();
            Renderer text = plate.GetComponent<Renderer>();
            _levelArrow.sortingLayerID = text.sortingLayerID;
            _levelArrow.sortingOrder = text.sortingOrder + 1;
        }
        // The sprite name joins direction and size, e.g. -2 gives "np_tag_arrow_down2"; without
        // the resource database the sprite is null.
        _levelArrow.sprite = list_of_resourcesDB.instance == null ? null : list_of_resourcesDB.instance.getSpriteFromAllAtlas((direction > 0 ? "np_tag_arrow_up" : "np_tag_arrow_down") + Mathf.Abs(direction));
        // Sits right of the name: half the bare width, a 0.03 gap, then twice the sprite's
        // extents.
        if (_levelArrow.sprite != null) _levelArrow.transform.localPosition = new Vector3(barePreferred.x * 0.5f + 0.03f + _levelArrow.sprite.bounds.extents.x * 2f, markY, 0f);
    }

    /// <summary>
    /// When the cache reaches this many entries it is emptied before the next store.
    /// </summary>
    internal const int PLATE_MEASURE_LIMIT = 1024;
    /// <summary>
    /// Counts real GetPreferredValues calls; together with PlateMeasureCount it shows how often the
    /// cache misses.
    /// </summary>
    internal static int PlateMeasureCalls;
    internal static int PlateMeasureCount => PlateMeasures.Count;

    // Measured sizes keyed by the text and every setting that affects its layout. Bounded by
    // dropping everything, which only re-measures.
    static readonly System.Collections.Generic.Dictionary<(string, (TMP_FontAsset, Material, TMP_SpriteAsset, TMP_StyleSheet, TMP_Style, int), (float, FontStyles, FontWeight, TextWrappingModes, Vector4), (float, float, float, float, float, float), (bool, bool, bool, bool)), Vector2> PlateMeasures = new();

    /// <summary>
    /// Empties the whole cache; later plates simply measure again.
    /// </summary>
    public static void ClearNameplateWidthCache() => PlateMeasures.Clear();

    /// <summary>
    /// Folds four font feature tags into bits (kern 1, liga 2, mark 4, mkmk 8) so the feature list
    /// can sit in a tuple key. Example: kern plus liga gives 3; other tags and a null list add
    /// nothing.
    /// </summary>
    static int FeatureBits(System.Collections.Generic.List<UnityEngine.TextCore.OTL_FeatureTag> list)
    {
        int bits = 0;
        if (list != null)
            for (int i = 0; i < list.Count; i++)
                switch (list[i])
                {
                    case UnityEngine.TextCore.OTL_FeatureTag.kern: bits |= 1; break;
                    case UnityEngine.TextCore.OTL_FeatureTag.liga: bits |= 2; break;
                    case UnityEngine.TextCore.OTL_FeatureTag.mark: bits |= 4; break;
                    case UnityEngine.TextCore.OTL_FeatureTag.mkmk: bits |= 8; break;
                }
        return bits;
    }

    // Counts every actual measurement.
    static Vector2 MeasureText(TMP_Text plate, string text)
    {
        PlateMeasureCalls++;
        return plate.GetPreferredValues(text);
    }

    internal static void MeasurePlate(TMP_Text plate, string bare, out Vector2 bareSize, out Vector2 fullSize)
    {
        // The plate's current text, which RefreshNameplate has just set, is the full-size source.
        string text = plate.text;
        // Autosizing changes the size while solving; measure that path directly.
        if (plate.enableAutoSizing)
        {
            bareSize = MeasureText(plate, bare);
            fullSize = MeasureText(plate, text);
            return;
        }
        var look = PlateLook(plate);
        var bareKey = (bare, look.Item1, look.Item2, look.Item3, look.Item4);
        var fullKey = (text, look.Item1, look.Item2, look.Item3, look.Item4);
        // Both keys must hit; if either misses, both sizes are measured again.
        if (PlateMeasures.TryGetValue(bareKey, out bareSize) && PlateMeasures.TryGetValue(fullKey, out fullSize)) return;
        bareSize = MeasureText(plate, bare);
        fullSize = MeasureText(plate, text);
        StorePlateMeasure(bareKey, bareSize);
        // When the text equals the bare name, the two keys are identical, so one store suffices.
        if (text != bare) StorePlateMeasure(fullKey, fullSize);
        // Measuring may update the plate's settings; store the sizes under those as well.
        var changed = PlateLook(plate);
        // If the settings read before and after measuring are equal, the entries already stored
        // cover them.
        if (changed.Equals(look)) return;
        StorePlateMeasure((bare, changed.Item1, changed.Item2, changed.Item3, changed.Item4), bareSize);
        if (text != bare) StorePlateMeasure((text, changed.Item1, changed.Item2, changed.Item3, changed.Item4), fullSize);
    }

    /// <summary>
    /// Collects every plate setting the cache key includes (font and assets, size and style,
    /// spacing, flags) into nested tuples. A change to any of them gives a different key and so a
    /// new measurement.
    /// </summary>
    static ((TMP_FontAsset, Material, TMP_SpriteAsset, TMP_StyleSheet, TMP_Style, int), (float, FontStyles, FontWeight, TextWrappingModes, Vector4), (float, float, float, float, float, float), (bool, bool, bool, bool)) PlateLook(TMP_Text plate) =>
        ((plate.font, plate.fontSharedMaterial, plate.spriteAsset, plate.styleSheet, plate.textStyle, FeatureBits(plate.fontFeatures)),
         (plate.fontSize, plate.fontStyle, plate.fontWeight, plate.textWrappingMode, plate.margin),
         (plate.characterSpacing, plate.wordSpacing, plate.lineSpacing, plate.paragraphSpacing, plate.characterWidthAdjustment, plate.characterHorizontalScale),
         (plate.richText, plate.parseCtrlCharacters, plate.extraPadding, plate.isOrthographic));

    static void StorePlateMeasure((string, (TMP_FontAsset, Material, TMP_SpriteAsset, TMP_StyleSheet, TMP_Style, int), (float, FontStyles, FontWeight, TextWrappingModes, Vector4), (float, float, float, float, float, float), (bool, bool, bool, bool)) key, Vector2 size)
    {
        // Bounds memory by dropping all entries at the limit instead of evicting single ones.
        if (PlateMeasures.Count >= PLATE_MEASURE_LIMIT) PlateMeasures.Clear();
        PlateMeasures[key] = size;
    }

    void CombatOwnerChanged(string previous, string current)
    {
        // Writes the new value before ApplyClaimLook reads the field through ClaimedByOther.
        CombatOwner = current;
        ApplyClaimLook();
    }

    void CombatPartyChanged(bool previous, bool current)
    {
        CombatOwnerIsParty = current;
        ApplyClaimLook();
    }

    /// <summary>
    /// HP bar colour whenever the monster is not claimed by another player; the claimed case is
    /// left to EnemyClaimBarLook.
    /// </summary>
    public static readonly Color DangerColor = new Color(0.69803923f, 0.07058824f, 0f);

    /// <summary>
    /// Recomputes the claim, lets EnemyClaimBarLook style the bar for it, repaints DangerColor only
    /// when unclaimed, then updates visibility.
    /// </summary>
    void ApplyClaimLook()
    {
        if (EnemySettings == null || EnemySettings.HPBar_image == null) return;
        _claimedByOther = ClaimedByOther();
        EnemyClaimBarLook.Set(EnemySettings.HPBar_image, _claimedByOther);
        if (!_claimedByOther) SetColor(EnemySettings.HPBar_image, DangerColor);
        ApplyBarLook();
    }

    void ApplyBarLook()
    {
        // Decides what shows: the bar, the nameplate, the level arrow and the aggro mark.
        if (EnemySettings == null || EnemySettings.HPBar_image == null) return;
        bool totem = MobID == 310 || MobID == 311;
        bool alive = CurrentHP > 0;
        // A MaxHP of zero or less counts as wounded, so such monsters show their name.
        bool wounded = MaxHP <= 0 || CurrentHP < MaxHP;
        bool targeted = _levelShown == this;
        // Banners and dead monsters never get the bar or aggro look through Resolve.
        bool normalMonster = !IsTownBanner && alive;
        // Alive non-banner totems always ask for the bar; other monsters follow the HP-bar
        // preference via BarShows.
        EnemyPlateState.Look look = EnemyPlateState.Resolve(normalMonster && (totem || EnemyPlateState.BarShows(NameplatePrefs.EnemyHpBar, wounded, targeted, _targetsMe)), normalMonster && _targetsMe, _claimedByOther);
        EnemySettings.toggleHPBar(look.Bar);
        // The name shows for totems and banners, when the preference is Always, when targeted or
        // wounded, or when this monster targets the local player.
        bool showName = totem || IsTownBanner || NameplatePrefs.EnemyNames == NameplatePrefs.EnemyNameMode.Always || targeted || wounded || _targetsMe;
        if (EnemySettings.NamePlate != null && EnemySettings.NamePlate.enabled != showName)
            EnemySettings.NamePlate.enabled = showName;
        if (_levelArrow != null)
        {
            bool arrow = showName && _levelArrow.sprite != null;
            // Enabled state is written only on change; the arrow shows only beside a visible name
            // and when it has a sprite.
            if (_levelArrow.enabled != arrow) _levelArrow.enabled = arrow;
        }
        if (_aggroMark != null) _aggroMark.Show(_targetsMe && alive, look.Frame);
    }

    bool ClaimedByOther()
    {
        // Totems are never tinted as claimed, and without a local player nothing counts as
        // claimed.
        if (MobID == 310 || MobID == 311) return false;
        NetworkIdentity local = NetworkClient.localPlayer;
        if (local == null) return false;
        PlayerAccountInfo info = local.GetComponent<PlayerAccountInfo>();
        PlayerGeneral general = local.GetComponent<PlayerGeneral>();
        return IsClaimedByAnotherPlayer(CombatOwner, CombatOwnerIsParty, info != null ? info.PlayerNickname : null, general != null ? general.PartyList : null);
    }

    // True when the first hit came from someone who is neither the local player nor in their party.
    public static bool IsClaimedByAnotherPlayer(string combatOwner, bool ownerIsParty, string localPlayerName, System.Collections.Generic.List<PartyClient> party)
    {
        // With no owner or no local name there is nothing to compare, so the monster is not
        // claimed.
        if (string.IsNullOrEmpty(combatOwner) || string.IsNullOrEmpty(localPlayerName)) return false;
        if (combatOwner == localPlayerName) return false;
        // Example: owner "Kael" with "Kael" in the local party list returns false; an owner found
        // in neither name nor party returns true.
        if (party != null) foreach (var member in party)
            if (member != null && member.PlayerName == combatOwner) return false; // your own party landed the first hit
        return true;
    }

    void BehaviourVisualChanged(int previous, int current)
    {
        // Every change is passed on first; the sound and nameplate steps below act only on
        // particular values.
        NewMapBehaviourVisuals.Changed(gameObject, previous, current);
        // Visual 40 marks the boss becoming enraged.
        if (current == 40 && previous != current) CombatAudio.BossEnraged(MobID, transform.position);
        // NameplateName depends on the seal stone visual, so the plate is redrawn when entering or
        // leaving it.
        if (previous == SEAL_STONE_VISUAL || current == SEAL_STONE_VISUAL) RefreshNameplate();
    }

    /// <summary>
    /// Finds the first banner under a point from the monsters registered in OnEnable: a hit on its
    /// enabled sprite, or on its visible nameplate with a 0.15 margin. Returns null when none
    /// matches.
    /// </summary>
    internal static EnemyStats BannerAt(Vector2 point)
    {
        foreach (var monster in CombatAudio.Monsters)
        {
            if (monster == null || !monster.IsTownBanner) continue;
            var renderer = monster.EnemyAnimator?.spriteRenderer;
            if (renderer != null && renderer.enabled && EnemyPlateState.PlateHit(renderer.bounds, point, 0f))
                return monster;
            var nameplate = monster.EnemySettings?.NamePlate;
            if (nameplate != null && nameplate.enabled && nameplate.gameObject.activeInHierarchy
                && nameplate.TryGetComponent(out Renderer text) && EnemyPlateState.PlateHit(text.bounds, point, 0.15f))
                return monster;
        }
        return null;
    }

    void ApplyBannerPresentation()
    {
        if (!IsTownBanner) return;
        // Every child 2D collider is switched off, and the bar is hidden.
        foreach (var collider in GetComponentsInChildren<Collider2D>())
            collider.enabled = false;
        if (EnemySettings != null) EnemySettings.toggleHPBar(false);
    }

    void BannerChanged(bool oldValue, bool newValue)
    {
        // Assigns before ApplyBannerPresentation and RefreshNameplate read the field.
        IsTownBanner = newValue;
        ApplyBannerPresentation();
        RefreshNameplate();
    }

    void TownHostChanged(string oldValue, string newValue)
    {
        TownHostServer = newValue;
        RefreshNameplate();
    }

    bool UsesLargeTotemArt => EnemyAnimator != null && EnemyAnimator.spriteManager != null && EnemyAnimator.spriteManager.UsesLargeTotemArt(MobID);

    void AddTotemBlocker()
    {
        // Idempotent: banners are skipped and an existing "TotemBlocker" child stops a second one.
        if (IsTownBanner || transform.Find("TotemBlocker") != null) return;
        int layer = LayerMask.NameToLayer("scan");
        // Without the "scan" layer no blocker is built; the warning records that the totem stays
        // walkable.
        if (layer < 0)
        {
            Debug.LogWarning("[WARNING][EnemyStats][AddTotemBlocker] layer scan missing; totem stays walkable");
            return;
        }
        var blocker = new GameObject("TotemBlocker");
        blocker.transform.SetParent(transform, false);
        blocker.layer = layer;
        var collider = blocker.AddComponent<CapsuleCollider2D>();
        collider.isTrigger = false;
        collider.direction = CapsuleDirection2D.Horizontal;
        // Solid horizontal capsule, 1.1 wide for large totem art and 0.9 otherwise, 0.4 tall,
        // raised 0.08.
        collider.size = new Vector2(UsesLargeTotemArt ? LARGE_TOTEM_BLOCKER_WIDTH : 0.9f, 0.4f);
        collider.offset = new Vector2(0f, 0.08f);
    }

    public NativeVitalBarFeedback HealthFeedback { get; private set; }

    // Keeps the bar feedback animating until it settles on the current value.
    void LateUpdate()
    {
        if (HealthFeedback == null) return;
        // Example: CurrentHP 30 of MaxHP 120 gives fill 0.25; values outside 0 to 1 are clamped,
        // and MaxHP 0 gives 0.
        float fill = MaxHP > 0 ? Mathf.Clamp01(CurrentHP / MaxHP) : 0f;
        VitalBarFeedback state = HealthFeedback.State;
        // Refreshes only while the shown value lags or the loss/gain overlays are still visible,
        // so a settled bar costs nothing per frame.
        if (fill != state.Current || state.LossOpacity > 0f || state.GainOpacity > 0f)
            HealthFeedback.Refresh(fill, HealthFeedbackClock(), null);
    }

    /// <summary>
    /// The Monsters registry is what BannerAt scans.
    /// </summary>
    void OnEnable() => CombatAudio.Monsters.Add(this);
    void OnDisable()
    {
        CombatAudio.Monsters.Remove(this);
        _hurtHitIndex = 0;
        // Clears bar feedback so an enabled-again monster does not replay an old animation.
        HealthFeedback?.Reset();
    }

    /// <summary>
    /// Replaceable time source for the bar feedback; it defaults to real time, which ignores
    /// Time.timeScale.
    /// </summary>
    public System.Func<float> HealthFeedbackClock { get; set; } = () => Time.realtimeSinceStartup;

    /// <summary>
    /// Expects EnemySettings and its HPBar_image to be present. Writes the fill only on change,
    /// creates HealthFeedback on first use, feeds it the new fill, then updates visibility and
    /// colour.
    /// </summary>
    void hpchange()
    {
        float fill = MaxHP > 0 ? Mathf.Clamp01(CurrentHP / MaxHP) : 0f;
        var image = EnemySettings.HPBar_image;
        if (!image.fillAmount.Equals(fill)) image.fillAmount = fill;
        HealthFeedback ??= new NativeVitalBarFeedback(image, false);
        HealthFeedback.Refresh(fill, HealthFeedbackClock(), null);
        ApplyBarLook();
        // The claimed-by-other look from EnemyClaimBarLook is left untouched.
        if (!_claimedByOther) SetColor(image, DangerColor);
    }

    static void SetColor(UnityEngine.UI.Graphic graphic, Color color)
    {
        if (!graphic.color.Equals(color)) graphic.color = color;
    }

    int _hurtHitIndex;
    void NameChange(string oldname, string name)
    {
        MobName = name;
        RefreshNameplate();
    }

    void UpdateCurrentHP(float oldhp, float hp)
    {
        CurrentHP = hp;
        // The sound is chosen from the old and new values before the bar changes; at zero HP the
        // rare mark stops before the bar redraws.
        HpSound(oldhp, hp);
        if (hp <= 0f) StopRareMark();
        hpchange();
    }

    /// <summary>
    /// The cadence runs 0,1,2,3 and back to 0; only the hit at index 0 passes true as the audible
    /// flag to MonsterHurt.
    /// </summary>
    const int HurtEvery = 4; // hits per audible hurt sound
    const float BossPhaseGate = 0.5f; // HP fraction whose crossing plays the boss phase cue

    // Plays hurt and death sounds on HP loss, and the phase cue when a boss drops below half HP.
    void HpSound(float oldhp, float hp)
    {
        // Gains, equal values, or an old HP at zero or below make no sound, so a value that starts
        // at 0 and rises plays nothing.
        if (hp >= oldhp || oldhp <= 0f)
        {
            // Healing back to full restarts the hurt-sound cadence.
            if (hp > oldhp && MaxHP > 0 && hp >= MaxHP)
                _hurtHitIndex = 0;
            return;
        }
        bool mine = IsLocalTarget();
        if (hp <= 0f)
        {
            // Death restarts the hurt cadence and plays the death sound, flagged when the monster
            // is the local target.
            _hurtHitIndex = 0;
            CombatAudio.MonsterDeath(MobID, transform.position, mine);
        }
        else
        {
            CombatAudio.MonsterHurt(MobID, transform.position, mine, _hurtHitIndex == 0);
            _hurtHitIndex = (_hurtHitIndex + 1) % HurtEvery;
        }
        // Example: MaxHP 1000, old 520, new 480 crosses the 500 gate and plays the phase cue, but
        // only for monsters with a "boss enrage" sound and only while still alive.
        if (MaxHP > 0 && hp > 0f && oldhp > MaxHP * BossPhaseGate && hp <= MaxHP * BossPhaseGate
            && CombatAudio.MonsterSound(MobID, "boss enrage") != null)
            CombatAudio.BossMove("boss_move_phase", transform.position);
    }

    public bool IsLocalTarget()
    {
        // False whenever the current player object, its PlayerGeneral or its target controller is
        // missing.
        PlayerTargetController controller = ObjectHelper.Current != null && ObjectHelper.Current.PlayerGeneral != null
            ? ObjectHelper.Current.PlayerGeneral.PlayerTargetController : null;
        return controller != null && controller.AmITarget(gameObject);
    }

    [ClientRpc]
    public void RpcMakeSound(string sound,Vector2 pos)
    {
        // Runs on every client: the boss skill animation plays here, while the sound is further
        // limited by distance in trigger_SFX.
        if (EnemyAnimator != null) EnemyAnimator.PlayBossSkill(sound);
        trigger_SFX(sound, pos);
    }



    // Plays a server-broadcast monster sound when the local player is within 5 units of its position.
    public void trigger_SFX(string SFXgroupname, Vector2 center)
    {
        // Without a local connection identity there is no position to measure from, so nothing
        // plays.
        if (NetworkClient.connection == null || NetworkClient.connection.identity == null) return;
        if (Vector2.Distance(NetworkClient.connection.identity.gameObject.transform.position, center) <= 5f)
            GameAudio.PlayMonster(MonsterSoundName(SFXgroupname), center);
    }

    /// <summary>Which clip a monster sound event plays. A name the catalogue knows is used as is;
    /// a few other names map to substitute clips.</summary>
    public static string MonsterSoundName(string SFXgroupname)
    {
        if (GameAudio.Knows(SFXgroupname)) return SFXgroupname;
        switch (SFXgroupname)
        {
            case "auto_hit_tx":     return "hit_tx";
            case "boss_fireball":   return "auto_wiz";
            case "boss_reflect":    return "hit_tx";
            case "boss_absorb":     return "hit_tx";
            case "boss_enraged":    return "hit_crit";
            case "boss_multi_axe":  return "auto_warr";
            case "boss_mass_conf":  return "hit_tx";
            case "drop_gold":       return "drop_gold";
            case "idle_walk":       return "hit_tx";
        }
        // A name that is neither known to the catalogue nor mapped is returned unchanged.
        return SFXgroupname;
    }
}
