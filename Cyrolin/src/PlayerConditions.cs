using System;
using System.Collections.Generic;
using System.Linq;
using Mirror;
using UnityEngine;
using TMPro;
using Assets.SimpleLocalization;
/// <summary>
/// Synchronized player conditions (buffs, debuffs, silence, difficulty ice slow)
/// and the localized status line with countdowns shown above the player.
/// </summary>
public partial class PlayerConditions : NetworkBehaviour, ITickable
{
    /// <summary>The rebuilt, localized remaining-time subset currently displayed.</summary>
    public TMP_Text StatusLabel => _statusLabel;
    TextMeshPro _statusLabel;
    int _statusVersion;
    string _shownText;
    string _shownLanguage;
    double _shownUntil;
    /// <summary>Counts status-line rebuilds; steady frames must leave it unchanged.</summary>
    public static int StatusTextBuilds;
    /// <summary>Elapsed network time used for status countdowns. Tests may replace it.</summary>
    public static Func<double> StatusClock = () => NetworkTime.time;
    Func<string, string> _timeLeft;

    void OnEnable()
    {
        LocalizationManager.LocalizationChanged += RefreshStatusLanguage;
        RefreshStatusLanguage();
    }

    void OnDisable() => LocalizationManager.LocalizationChanged -= RefreshStatusLanguage;

    void RefreshStatusLanguage()
    {
        // Bumping the version invalidates the cached line even while no label exists yet.
        _statusVersion++;
        if (_statusLabel == null && _ownerPersonal == null && _effectEnds.Count == 0) return;
        // Reuses the SyncVar hook path with the current text so the label is rebuilt for the new
        // language.
        OnStatusTextChanged(statusText, statusText);
    }

    void OnStatusTextChanged(string previous, string current)
    {
        _statusVersion++;
        // Empty shown text never creates a label; once created, the label is kept and only hidden.
        if (_statusLabel == null && string.IsNullOrEmpty(ShownStatusText())) return;
        if (_statusLabel == null)
        {
            // Created on demand so the prefab stays untouched; sits above the body.
            var go = new GameObject("Player status");
            go.transform.SetParent(transform, false);
            go.transform.localPosition = new Vector3(0f, -0.06f, 0f);
            _statusLabel = go.AddComponent<TextMeshPro>();
            _statusLabel.font = TMP_Settings.defaultFontAsset;
            _statusLabel.fontSize = 1.1f;
            _statusLabel.alignment = TextAlignmentOptions.Top;
            _statusLabel.rectTransform.pivot = new Vector2(0.5f, 1f);
            _statusLabel.rectTransform.sizeDelta = new Vector2(3.5f, 3f);
            _statusLabel.textWrappingMode = TextWrappingModes.Normal;
            var r = _statusLabel.GetComponent<MeshRenderer>();
            r.sortingLayerName = "AlwaysAbovePlayer";
            // Very high order inside its layer keeps the text above other renderers on that layer.
            r.sortingOrder = 32680;
        }
        _statusLabel.text = LocalizedStatusText();
        RefreshStatusVisibility();
    }

    /// <summary>
    /// The status text selected and localized for the active language.
    /// The built line is cached until the status changes, the language changes
    /// or a countdown inside it reaches its next second.
    /// </summary>
    public string LocalizedStatusText()
    {
        var now = StatusClock();
        // Language is compared by reference, so any new language string forces a rebuild, even one
        // with equal content.
        if (_shownText != null && _shownVersion == _statusVersion && now < _shownUntil
            && ReferenceEquals(_shownLanguage, LocalizationManager.Language)) return _shownText;
        StatusTextBuilds++;
        _shownVersion = _statusVersion;
        _shownLanguage = LocalizationManager.Language;
        _shownText = PlayerStatusText.Localize(ShownStatusText(),
            DifficultyPanelController.Localize);
        // The line may be reused only while every countdown inside it still
        // shows the same figure.
        _shownUntil = double.MaxValue;
        // Each future end sets the next whole-second crossing. For example, end 10.3 at now 7.0
        // gives 3.3 left, ceil 4, so the line is reused until 7.3, when 3 s remain.
        foreach (var end in _effectEnds.Values)
            if (end > now)
                _shownUntil = Math.Min(_shownUntil,
                    end - (Math.Ceiling(end - now) - 1d));
        return _shownText;
    }

    /// <summary>The end time of each shown effect, by token.</summary>
    readonly Dictionary<string, double> _effectEnds = new Dictionary<string, double>();
    /// <summary>
    /// Starts at -1 so the first call never matches a status version.
    /// </summary>
    int _shownVersion = -1;

    public void RefreshStatusVisibility()
    {
        if (_statusLabel == null) return;
        // A missing PlayerGeneral or stats counts as alive, so the text still shows.
        var alive = PlayerGeneral == null || PlayerGeneral.PlayerStats == null ||
                    PlayerGeneral.PlayerStats.CurrentHP > 0f;
        _statusLabel.gameObject.SetActive(alive && !string.IsNullOrEmpty(_statusLabel.text));
    }

    /// <summary>Sends the owning client the end time of each of its effects.</summary>
    [TargetRpc]
    void TargetConditionEnds(string[] keys, double[] ends)
    {
        SetEffectEnds(keys, ends);
    }

    /// <summary>Records each effect's end time; a repeated key keeps the latest end.</summary>
    public void SetEffectEnds(string[] keys, double[] ends)
    {
        // Each call replaces every recorded end rather than merging with the previous set.
        _effectEnds.Clear();
        _lastEffectEnd = 0d;
        // Pairs are read only up to the shorter array; extra keys or ends are ignored.
        for (var effect = 0; effect < keys.Length && effect < ends.Length; effect++)
        {
            _effectEnds[keys[effect]] = _effectEnds.TryGetValue(keys[effect], out var current)
                ? Math.Max(current, ends[effect]) : ends[effect];
            // Tracks the latest end over all entries, which TickStatusCountdown uses to drop
            // expired countdowns.
            _lastEffectEnd = Math.Max(_lastEffectEnd, ends[effect]);
        }
        RefreshStatusLanguage();
    }

    /// <summary>Stack counts passed to the personal status line.</summary>
    static readonly int[] OwnerStacks = new int[5];
    string _ownerPersonal;

    public void SetOwnerPersonal(int ice, int poison, int blood, float slow,
        float healingReduction)
    {
        OwnerStacks[2] = ice;
        OwnerStacks[3] = poison;
        OwnerStacks[4] = blood;
        var line = PlayerStatusText.Personal(OwnerStacks, slow, healingReduction);
        // An unchanged personal line skips the rebuild.
        if (line == _ownerPersonal) return;
        _ownerPersonal = line;
        RefreshStatusLanguage();
    }

    /// <summary>The complete remaining-status subset shown above this player.</summary>
    public string ShownStatusText()
    {
        // Without a personal line, a null statusText becomes an empty string.
        var status = _ownerPersonal == null ? statusText ?? ""
            : PlayerStatusText.WithPersonal(statusText, _ownerPersonal);
        return _effectEnds.Count == 0 ? status
            : PlayerStatusText.WithTimes(status, _timeLeft ?? (_timeLeft = TimeLeft));
    }

    /// <summary>The bracketed countdown shown for one stack, off its recorded end.</summary>
    public string TimeLeft(string token)
    {
        if (token == null || !_effectEnds.TryGetValue(token, out var end)) return null;
        var left = end - StatusClock();
        // An expired or unknown token yields null rather than a zero or negative clock.
        return left > 0d ? PlayerStatusText.Clock(left) : null;
    }

    double _lastEffectEnd;

    /// <summary>
    /// Keeps visible countdowns advancing. `OnTick` can run every rendered frame,
    /// so it accumulates time and rebuilds only a few times per second while
    /// effects exist.
    /// </summary>
    float _countdownTimer;
    const float STATUS_COUNTDOWN_REFRESH = 0.5f;
    void TickStatusCountdown(float deltaTime)
    {
        if (_effectEnds.Count == 0 || _statusLabel == null) return;
        _countdownTimer += deltaTime;
        // The timer is reset rather than reduced, so rebuilds are at least 0.5 s apart however
        // long a frame was.
        if (_countdownTimer < STATUS_COUNTDOWN_REFRESH) return;
        _countdownTimer = 0f;
        // Past every recorded end, drop them rather than count into the negatives.
        if (StatusClock() > _lastEffectEnd + STATUS_COUNTDOWN_REFRESH)
        {
            _effectEnds.Clear();
            // Forces a rebuild so the text loses its countdowns even though the status text is
            // unchanged.
            _statusVersion++;
        }
        _statusLabel.text = LocalizedStatusText();
    }
    
    VfxStatusView _status;
    /// <summary>
    /// Created on first use; ClearStatusVisuals uses the field so it never creates a view only to
    /// clear it.
    /// </summary>
    VfxStatusView Status => _status ?? (_status = new VfxStatusView(transform, isMonster: false));

    PlayerTargetController PlayerTargetController;
    PlayerMPSync PlayerMPSync;
    PlayerGeneral PlayerGeneral;

    /// <summary>
    /// Clears only locally attached visuals while the object remains alive.
    /// </summary>
    public void ClearStatusVisuals()
    {
        _status?.Clear();
        SetIceSlowVisual(false);
    }

    /// <summary>Rebuilds local icons from current synchronized conditions.</summary>
    public void RefreshStatusVisuals()
    {
        Status.Refresh(buffs, de_buffs);
        SetIceSlowVisual(difficultyIceSlow);
    }
    public SyncList<int> buffs = new SyncList<int>();

    public SyncList<int> de_buffs = new SyncList<int>();

    [SyncVar] public bool silence;
    /// <summary>Server-chosen ice-slow visual.</summary>
    [SyncVar(hook = nameof(OnIceSlowChanged))] public bool difficultyIceSlow;
    [SyncVar(hook = nameof(OnStatusTextChanged))] public string statusText = "";
    
    /// <summary>
    /// Clears local status visuals when the client stops.
    /// </summary>
    public override void OnStopClient()
    {
        ClearStatusVisuals();
        base.OnStopClient();
    }

    void Awake()
    {
        PlayerGeneral = GetComponent<PlayerGeneral>();
        PlayerMPSync = GetComponent<PlayerMPSync>();
        buffs.Callback += buffChange;
        de_buffs.Callback += de_buffChange;
        PlayerTargetController = GetComponent<PlayerTargetController>();
        // Guards against registering this instance twice.
        if (!isRegisteredWithTickManager)
        {
            TickManager.Instance.RegisterTickable(this);
            isRegisteredWithTickManager = true;
        }
    }

    void OnDestroy()
    {
        ClearStatusVisuals();
        // TickManager may already be gone during shutdown, so unregistering is skipped then.
        if (isRegisteredWithTickManager && TickManager.Instance != null)
        {
            TickManager.Instance.UnregisterTickable(this);
            isRegisteredWithTickManager = false;
        }
    }

    // --- Difficulty ice slow (server-authored)
    VfxHandle _iceSlowHandle;

    void OnIceSlowChanged(bool previous, bool active)
    {
        SetIceSlowVisual(active);
    }

    void SetIceSlowVisual(bool active)
    {
        if (!active)
        {
            if (_iceSlowHandle.IsValid) VfxPlayer.Instance.Stop(_iceSlowHandle, true);
            // Reset so a later activation starts a fresh effect instead of seeing a stale handle.
            _iceSlowHandle = VfxHandle.None;
            return;
        }
        // An effect that is already playing is not started a second time.
        if (_iceSlowHandle.IsValid) return;
        var spot = new VfxSpot
        {
            Follow = transform, Anchor = VfxAnchor.Body, Row = 0,
            Local = isLocalPlayer,
        };
        _iceSlowHandle = VfxPlayer.Instance.Play("hz_stacks", in spot, -1f);
    }

    bool isRegisteredWithTickManager;

    bool shouldDrawBuffs;
    float buffDrawTimer;
    const float BUFF_DRAW_DELAY = 0.1f;
    
    #region OnTick
    
    public void OnTick(float deltaTime)
    {
        TickStatusCountdown(deltaTime);

        if(!shouldDrawBuffs) return;

        // Buffs are applied only once 0.1 s pass with no further change, since every change
        // restarts the timer, so a burst of changes is applied once.
        buffDrawTimer += deltaTime;
        if (buffDrawTimer >= BUFF_DRAW_DELAY)
        {
            buffDrawTimer = 0f;
            shouldDrawBuffs = false;
            // This only sets flags. Removal happens through RpccleanBuffs.
            for (int i = 0; i < buffs.Count; i++) applyBuff(buffs[i]);
        }
    }
    #endregion
    
    #region buffs
    //Set Animation Effect for Buffs
    public GameObject buffParent;
    public GameObject de_buffParent;
    
    public bool stunned, slowed, concentrated, confused, potion_blocked;
    
    public override void OnStartClient()
    {
        if (buffParent != null) buffParent.SetActive(false);
        if (de_buffParent != null) de_buffParent.SetActive(false);
        // An empty previous value makes the hook treat this as a fresh status and build the label
        // if there is text.
        OnStatusTextChanged("", statusText);
        SetIceSlowVisual(difficultyIceSlow);
        Status.Refresh(buffs, de_buffs);
        // Conditions already synced when the client starts are applied here.
        if (buffs.Count > 0)
        {
            // Buffs already present go through the same delay as live changes. Debuffs already
            // present are applied at once.
            shouldDrawBuffs = true;
            buffDrawTimer = 0f;
        }
        if (de_buffs.Count > 0) DebuffDraw();
    }

    void buffChange(SyncList<int>.Operation op, int itemIndex, int oldBuff, int newBuff)
    {
        shouldDrawBuffs = true;
        buffDrawTimer = 0f;
        Status.Refresh(buffs, de_buffs);
    }

    void de_buffChange(SyncList<int>.Operation op, int itemIndex, int oldBuff, int newBuff)
    {
        // A debuff that arrives is applied at once; removal comes through RpccleanDeBuffs.
        if (op == SyncList<int>.Operation.OP_ADD || op == SyncList<int>.Operation.OP_INSERT || op == SyncList<int>.Operation.OP_SET)
            applyDebuffEffects(newBuff);
        Status.Refresh(buffs, de_buffs);
    }

    /// <summary>
    /// Re-displays debuff already synchronized on this client.
    /// </summary>
    void DebuffDraw()
    {
        for (int i = 0; i < de_buffs.Count; i++) applyDebuffEffects(de_buffs[i]);
    }

    [ClientRpc]
    public void RpccleanDeBuffs(int conditionID)
    {
        clean_debuff(conditionID);
    }
    
    [ClientRpc]
    public void RpccleanBuffs(int conditionID)
    {
        switch (conditionID)
        {
            case 3:
                concentrated = false;
                break;
            default:
                break;
        }
    }

    [TargetRpc]
    void Targettrigger_potions_cd(float time)
    {
        // The lock covers both potion slots with the same length.
        ApplyPotionLockCooldown(Item.UseAs.HPPotion, time);
        ApplyPotionLockCooldown(Item.UseAs.MPPotion, time);
    }

    void ApplyPotionLockCooldown(Item.UseAs slot, float time)
    {
        var current = PlayerGeneral.ObjectHelper
            .ActionCooldownFor(ObjectHelper.PotionCooldownKey(slot));
        // A cooldown is only started or lengthened, never shortened; a slot with no cooldown gets
        // the full lock.
        if (current == null || current.remaining < time)
            PlayerGeneral.ObjectHelper.StartPotionCooldown(slot, time, false);
    }

    void clean_debuff(int conditionID)
    {
        switch (conditionID)
        {
            case 1:
                // Conditions 1, 6 and 13 all stop movement, so removing one recomputes the stun
                // from the rest instead of clearing it.
                RefreshMovementControl(conditionID);
                break;
            case 2:    
                slowed = false;
                break;
            case 5:
                confused = false;
                break;
            case 6:
                RefreshMovementControl(conditionID);
                break;
            case 7:
                potion_blocked = false;
                break;
            case 10:
                silence = false;
                break;
            case 13:
                RefreshMovementControl(conditionID);
                break;
            default:
                break;
        }
    }

    void applyBuff(int buff)
    {
        switch (buff)
        {
            case 3:
                concentrated = true;
                break;
            default:
                break;
        }
    }

    void RefreshMovementControl(int removedConditionID = 0)
    {
        // The removed condition is ignored even while it is still listed.
        stunned = (removedConditionID != 1 && de_buffs.Contains(1))
            || (removedConditionID != 6 && de_buffs.Contains(6))
            || (removedConditionID != 13 && de_buffs.Contains(13));
        PlayerMPSync.SetPlayerCanMove(!stunned);
    }

    void applyDebuffEffects(int debuff)
    {
        switch (debuff)
        {
            case 1:
                stunned = true;
                PlayerMPSync.SetPlayerCanMove(false);
                break;
            case 2:
                slowed = true;
                break;
            case 5:
                confused = true;
                break;
            case 6:
                stunned = true;
                PlayerMPSync.SetPlayerCanMove(false);
                break;
            case 7:
                potion_blocked = true;
                break;
            case 10:
                silence = true;
                break;
            case 13:
                stunned = true;
                PlayerMPSync.SetPlayerCanMove(false);
                break;
            default:
                break;
        }
    }
    #endregion
}
