/*
 * Builds and keeps one player's nameplate from pooled sprite and text renderers. A poll every 0.3
 * seconds reads the owner's and the local player's components into a State snapshot, and only a
 * change or the dirty flag starts a full Rebuild, which gets panels from PlayerTagLayout and
 * places each item in local pixel units. Health changes skip the rebuild and only resize the bar,
 * its trails and the protection icons through ApplyHealth. A static list of live tags is sorted by
 * rank, distance and instance id to set sorting orders, and each late update shifts a tag in whole
 * pixels to stay inside an orthographic camera's view.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Cyrolin.UI;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// One player's nameplate: a handful of fixed sprites and fixed-size text above their head, all drawn
/// at exactly on-screen pixel size.
/// </summary>
public partial class PlayerTag : MonoBehaviour
{
    /// <summary>
    /// When set, every text renderer created afterwards takes this font; otherwise the TextMeshPro
    /// default stays.
    /// </summary>
    public TMP_FontAsset Font;
    /// <summary>
    /// When set, every text renderer created afterwards shares this material.
    /// </summary>
    public Material FontMaterial;

    // Logical pixels on screen. The world plate is these times WorldUnitsPerPx.
    private const int ProtectionPx = 14;   // a 14px buff sits right of the bar
    private const int StandaloneHpWidth = 96;       // bar width when a hidden tag still shows it
    private const string ArtFolder = "Assets/resources_in_atlas/all_conditions/nameplates/";
    /// <summary>
    /// Font size multiplier for text renderers: at size 1 a 17px name gets fontSize 17 × 10 × 1 =
    /// 170.
    /// </summary>
    private const float TextUnitsPerPx = 10f;
    /// <summary>
    /// FitScale divides this by the owner's vertical scale, so one local unit is this many world
    /// units whatever the parent's scale; with an owner scale of 2 the local scale becomes 1/300.
    /// </summary>
    private const float WorldUnitsPerPx = 2f / 300f;

    /// <summary>
    /// Lowest order of the root sorting group; item renderers add small offsets to it: fill +0,
    /// frame +1, bar track and chip +2, bar fill and rim +3, icons +4, text +5, with dedicated
    /// renderers a further +8.
    /// </summary>
    private const int OrderBase = 32000;
    /// <summary>
    /// Only the starting capacity of the Live list; more tags than this still fit.
    /// </summary>
    public const int CrowdCapacity = 150;

    // Per-player state, set once when the tag is created:
    private PlayerAccountInfo _account;
    private PlayerStats _stats;
    private PlayerGeneral _general;
    private PlayerGuildNameplate _guildNameplate;
    private PlayerAnimatorC _animator;
    private PlayerMPSync _movement;
    private PlayerConditions _conditions;
    /// <summary>
    /// Sorting layer id copied by RootSort and stamped on every renderer created afterwards.
    /// </summary>
    private int _layer;

    /// <summary>
    /// Local player object last seen; Read refetches the local components below only when this
    /// differs from the current local player.
    /// </summary>
    private GameObject _local;
    private PlayerAccountInfo _me;
    private PlayerTargetController _target;
    private PlayerGeneral _myGeneral;
    private PlayerGuild _myGuild;
    private PlayerStats _myStats;
    private PlayerGuildNameplate _myGuildNameplate;

    /// <summary>
    /// Number of pooled sprites handed out in the current draw; Begin zeroes it and End disables
    /// every pooled sprite past it.
    /// </summary>
    private int _spriteUsed;
    /// <summary>
    /// Same cursor for the pooled text renderers.
    /// </summary>
    private int _textUsed;
    /// <summary>
    /// Inputs of the last draw at a non-full requested size, kept so ClampWholeTag can redraw at
    /// another size without a new Read.
    /// </summary>
    private DrawValues _drawValues;
    /// <summary>
    /// Natural pixel bounds at the requested size; default means no size fallback is in play, as
    /// for full size, Solo tags or an empty draw.
    /// </summary>
    private Rect _requestedBounds;
    /// <summary>
    /// Bar fill and its geometry from the last DrawHp, reused by ApplyHealth and Trail to resize
    /// fill and trails without a redraw; Begin clears the fill.
    /// </summary>
    private SpriteRenderer _hpFill;
    private float _hpLeft;
    private float _hpTop;
    private float _hpWidth;
    /// <summary>
    /// The State last drawn; RefreshTag compares each new Read against it.
    /// </summary>
    private State _shown;
    /// <summary>
    /// True while the owner is far enough for panel fills to drop to 55% alpha; kept between polls
    /// so IsFarForPanels can apply hysteresis.
    /// </summary>
    private bool _dimPanel;
    private SpriteRenderer _loss;
    private SpriteRenderer _gain;
    /// <summary>
    /// Bit j is set when the owner carries ProtectionIds[j].
    /// </summary>
    private int _protectionMask;
    /// <summary>
    /// Whether this draw produced a main panel or a hidden tag's bar; protections only show when it
    /// did, starting at _mainRight and centred on _mainMid.
    /// </summary>
    private bool _hasMain;
    private float _mainRight;
    private float _mainMid;
    /// <summary>
    /// The running trail fade coroutine, or null when none runs.
    /// </summary>
    private Coroutine _fade;

    /// <summary>
    /// Indices into _halves: half 0 is created as "tag-below", half 1 as "tag-above".
    /// </summary>
    private const int Below = 0;
    private const int AboveHead = 1;
    /// <summary>
    /// Whether this tag is in Live; set by the first non-Solo draw and cleared in OnDisable.
    /// </summary>
    private bool _listed;
    /// <summary>
    /// Set when preferences hide the tag for this relation; only the bar and protections then draw.
    /// </summary>
    private bool _tagHidden;
    /// <summary>
    /// Set while the body is outside the camera view; both half roots are deactivated then.
    /// </summary>
    private bool _viewHidden;
    /// <summary>
    /// Half that Box and UseHalf currently draw into.
    /// </summary>
    private int _drawHalf;
    private int _mainHalf;
    /// <summary>
    /// Transform that pooled renderers are moved under by Adopt.
    /// </summary>
    private Transform _drawRoot;
    private Transform _mainRoot;
    /// <summary>
    /// When true the tag never joins Live, never uses per-part sorting roots and never falls back
    /// to full size.
    /// </summary>
    public bool Solo;

    private GameObject _bubble;
    private SpriteRenderer _bubbleSprite;
    /// <summary>
    /// The highest sorting order Unity allows, above every order this tag assigns.
    /// </summary>
    public const int BubbleOrder = 32767;
    /// <summary>
    /// Added to the sorting order of every sprite and text drawn in the boosted half, so the half
    /// with the main panel draws over the other one.
    /// </summary>
    public const int NameGroupBoost = 8;
    /// <summary>
    /// Half that receives the boost: 1 when the main panel sits above the head, else 0.
    /// </summary>
    private int _boostHalf;
    private int _orderBoost;

    /// <summary>
    /// Scaled by the body's vertical scale in FeetLine.
    /// </summary>
    public const float FeetBelowPivot = 0.04f;
    public const float DefaultHeadAbovePivot = 0.4f;
    /// <summary>
    /// Added past the highest sheet vertex by HeadAbovePivot.
    /// </summary>
    public const float HeadClipRise = 0.06f;
    /// <summary>
    /// Sheet last measured by UseHeadSheet; HeadY compares against it to remeasure only on change.
    /// </summary>
    private Sprite[] _headSheet;
    /// <summary>
    /// Body set by UseBody; when present it replaces the animator's renderer and stops sheet
    /// remeasuring.
    /// </summary>
    private SpriteRenderer _testBody;

    /// <summary>
    /// Three sorting bands, each counted down by crowd priority in ApplyDrawOrder: the tag group
    /// from just below NameOrderBase, name lines from just below PaidOrderBase, paid lines from
    /// MaxOrder.
    /// </summary>
    private const int MaxOrder = 32679;
    private const int NameOrderBase = 32255;
    private const int PaidOrderBase = 32510;

    /// <summary>
    /// Shared throttle time; LayoutTick lays out all tags at most once per 0.3 unscaled seconds,
    /// whichever tag polls first.
    /// </summary>
    private static float _nextLayout;
    /// <summary>
    /// Camera of the last layout pass, read by ClampAfterMove each late update.
    /// </summary>
    private static Camera _viewCamera;
    /// <summary>
    /// Tag of rank 0; its owner's position is the distance origin for the crowd sort.
    /// </summary>
    private static PlayerTag LocalTag;
    /// <summary>
    /// Origin used by the last crowd sort; a change forces every key to be recomputed.
    /// </summary>
    private static Vector3 _sortOrigin;
    /// <summary>
    /// Set whenever membership, a rank or a key changes; UpdateCrowdOrder re-sorts Live only while
    /// it is set.
    /// </summary>
    private static bool _crowdOrderDirty;
    /// <summary>
    /// Owner position, squared distance to the origin, and instance id: the inputs of CrowdOrder.
    /// </summary>
    private Vector3 _sortPosition;
    private float _sortKey;
    private int _sortId;

    /// <summary>
    /// Camera state, owner position, tag position, scale and body rect at the last clamp;
    /// ClampToCamera returns early while all still match.
    /// </summary>
    private Vector4 _clampCam;
    private Vector3 _clampOwner;
    private Vector2 _clampPosition;
    private float _clampScale;
    private Rect? _clampBody;
    /// <summary>
    /// Natural bounds of both halves including protections, in local pixels before any shift.
    /// </summary>
    private Rect _drawnBounds;
    private SortingGroup _group;

    /// <summary>
    /// Per-frame camera memo filled by FrameCameraState, plus the first and last tag to use it in
    /// the current frame.
    /// </summary>
    private static Camera _frameCamera;
    private static bool _frameCameraOrtho;
    private static Vector4 _frameCameraState;
    private static int _frameCameraFirstTagId;
    private static int _frameCameraLastTagId;

    public SpriteRenderer HpFill => _hpFill;
    public SpriteRenderer LossRenderer => _loss;
    public SpriteRenderer GainRenderer => _gain;
    public float HpWidth => _hpWidth;
    public int ProtectionMask => _protectionMask;

    private void Awake()
    {
        // The search includes inactive parents; with no account the tag stays inert, since
        // OnEnable, Poll and RefreshTag all check _account.
        _account = GetComponentInParent<PlayerAccountInfo>(true);
        if (_account == null)
            return;

        _stats = _account.GetComponent<PlayerStats>();
        _general = _account.GetComponent<PlayerGeneral>();
        _guildNameplate = _account.GetComponent<PlayerGuildNameplate>();
        _animator = _account.GetComponent<PlayerAnimatorC>();
        _movement = _account.GetComponent<PlayerMPSync>();
        _conditions = _account.GetComponent<PlayerConditions>();
        // Gives the stats component a reference back to this tag.
        if (_stats != null)
            _stats.Tag = this;
        // Scale and root sorting are set before the bubble is wired, so the first draw already
        // uses pixel units and the nameplate layer.
        FitScale();
        RootSort();
        if (_general != null)
            UseBubble(_general.chat_bubble);
    }

    /// <summary>The chat bubble sorts on the nameplate layer, above every tag.</summary>
    public void UseBubble(GameObject bubble)
    {
        _bubble = bubble;
        _bubbleSprite = bubble != null ? bubble.GetComponent<SpriteRenderer>() : null;
        if (bubble == null)
            return;

        // Reuses a sorting group on the bubble or adds one; sortAtRoot makes the bubble ignore
        // parent groups, so the tag's own order cannot pull it down.
        if (!bubble.TryGetComponent(out SortingGroup group))
            group = bubble.AddComponent<SortingGroup>();
        group.sortAtRoot = true;
        group.sortingLayerID = NameplateSortingLayer;
        group.sortingOrder = BubbleOrder;
    }

    public Rect BubbleRect
    {
        get
        {
            // Default, an all-zero rect, means no visible bubble; HeadY checks for exactly that
            // value.
            if (_bubble == null || !_bubble.activeInHierarchy || _bubbleSprite == null)
                return default;
            // Renderer bounds are in world units, the same space HeadY compares against.
            Bounds bounds = _bubbleSprite.bounds;
            return Rect.MinMaxRect(bounds.min.x, bounds.min.y, bounds.max.x, bounds.max.y);
        }
    }

    public void BubbleChanged()
    {
        // Only marks the tag dirty when visibility differs from the last drawn State; the next
        // poll rebuilds so the upper half clears the bubble.
        if ((_bubble != null && _bubble.activeInHierarchy) != _shown.Bubble)
            _dirty = true;
    }

    /// <summary>
    /// Counts layout passes over all tags.
    /// </summary>
    public static int CrowdPasses { get; private set; }

    /// <summary>
    /// Looked up by name on every access.
    /// </summary>
    public static int NameplateSortingLayer => SortingLayer.NameToID("AlwaysAbovePlayer");

    private void RootSort()
    {
        _layer = NameplateSortingLayer;
        // The root group also sorts at root, so the whole tag competes on the nameplate layer by
        // its own order; the next layout pass replaces OrderBase with the crowd order.
        if (!TryGetComponent(out SortingGroup group))
            group = gameObject.AddComponent<SortingGroup>();
        group.sortAtRoot = true;
        group.sortingLayerID = _layer;
        group.sortingOrder = OrderBase;
        _group = group;
        _drawOrderDirty = true;
    }

    private void OnEnable()
    {
        NameplatePrefs.Changed += PreferenceChanged;
        Assets.SimpleLocalization.LocalizationManager.LocalizationChanged += MarkDirty;
        // Starts at a random offset within 0.3 seconds so many tags do not poll on the same frame,
        // then repeats every 0.3 seconds.
        if (_account != null)
            InvokeRepeating("Poll", UnityEngine.Random.Range(0f, 0.3f), 0.3f);
    }

    private void OnDisable()
    {
        NameplatePrefs.Changed -= PreferenceChanged;
        CancelInvoke("Poll");
        Assets.SimpleLocalization.LocalizationManager.LocalizationChanged -= MarkDirty;
        // Stops the fade and resets the feedback, so a re-enabled tag shows no stale loss or gain
        // trail.
        if (_fade != null)
        {
            StopCoroutine(_fade);
            _fade = null;
        }
        // Forces a full Rebuild on the next poll after re-enabling.
        _dirty = true;
        _hasMain = false;
        _dimPanel = false;
        Feedback.Reset();
        ApplyHealth(false);
        // Leaving Live changes everyone's priority, so the next layout re-sorts; clearing _listed
        // lets the next draw re-enlist.
        if (Live.Remove(this))
            _crowdOrderDirty = true;
        _listed = false;
    }

    private void MarkDirty()
    {
        // Redraws at once so translated texts such as the AFK label and the info line show without
        // waiting for the timer.
        _dirty = true;
        Poll();
    }

    private void PreferenceChanged()
    {
        // A preference change alters visibility and layout even when the State is unchanged, so
        // the dirty flag forces a rebuild.
        _dirty = true;
        RefreshTag();
    }

    public static void RelayoutAfterPreferenceChange()
    {
        // Does nothing outside play mode or with no live tags.
        if (!Application.isPlaying || Live.Count == 0)
            return;
        // Pushes the throttled layout 0.3 seconds ahead so the next tick does not repeat this
        // pass.
        _nextLayout = Time.unscaledTime + 0.3f;
        LayoutVisibleTags(Camera.main);
    }

    /// <summary>One local unit is one on-screen pixel, whatever the owner's scale.</summary>
    private void FitScale()
    {
        Transform owner = transform.parent;
        // Absolute vertical scale keeps a mirrored owner from flipping the tag; the 0.0001 floor
        // avoids dividing by zero at scale 0.
        float renderScale = owner == null ? 1f : Mathf.Abs(owner.lossyScale.y);
        float scale = WorldUnitsPerPx / Mathf.Max(renderScale, 0.0001f);
        transform.localScale = Vector3.one * scale;
    }

    public void RefreshHp()
    {
        if (_stats == null)
            return;

        // Crossing into or out of hurt or dead changes what Read returns, so a full poll runs
        // first; otherwise only the bar moves.
        bool hurt = _stats.CurrentHP < _stats.MaxHealth;
        bool dead = _stats.CurrentHP <= 0f;
        if (hurt != _shown.Hurt || dead != _shown.Dead)
            Poll();
        SetHealth(Ratio(), Clock());
    }

    public void SetHealth(float ratio, float now)
    {
        // Feedback receives the new ratio with its time; ApplyHealth then resizes the fill and
        // trails from it.
        Feedback.Set(ratio, now);
        ApplyHealth(false);
        // At most one fade runs, and only in play mode while a trail is visible; Fade clears _fade
        // itself when both trails have faded.
        if (_fade == null && (Feedback.LossOpacity > 0f || Feedback.GainOpacity > 0f)
            && isActiveAndEnabled && Application.isPlaying)
            _fade = StartCoroutine(Fade());
    }

    public void SetProtections(IList<int> buffs)
    {
        int mask = 0;
        if (buffs != null)
        {
            // Maps each buff id to its index in ProtectionIds; unknown ids are ignored and
            // duplicates set the same bit. Example: buffs holding ProtectionIds[0] and
            // ProtectionIds[2] give mask 0b101, which is 5.
            for (int i = 0; i < buffs.Count; i++)
                for (int j = 0; j < ProtectionIds.Length; j++)
                    if (buffs[i] == ProtectionIds[j])
                        mask |= 1 << j;
        }
        // An unchanged mask skips the relayout.
        if (mask == _protectionMask)
            return;

        _protectionMask = mask;
        ApplyHealth(false);
        // With a size fallback in play and the tag drawn at another size than requested, the
        // changed icons may change what fits, so the next poll redraws at the requested size.
        if (_requestedBounds != default && _size != _requestedSize)
            _dirty = true;
    }

    private IEnumerator Fade()
    {
        do
        {
            // Yields first, so the first tick lands a frame after the start; the loop ends only
            // when both opacities reach zero.
            yield return null;
            Feedback.Tick(Clock());
            ApplyHealth(false);
        } while (Feedback.LossOpacity > 0f || Feedback.GainOpacity > 0f);
        _fade = null;
    }

    public static Color HostileFrame => Hostile;

    public static Color HpColour(float ratio)
    {
        // Above 0.7 green, 0.3 up to 0.7 yellow, below 0.3 red; exactly 0.7 and exactly 0.3 are
        // both yellow.
        return ratio > 0.7f ? HpGreen : ratio >= 0.3f ? HpYellow : HpRed;
    }

    private float Ratio()
    {
        // Zero or negative max health gives 0, and overheal is clamped to 1.
        return _stats == null || _stats.MaxHealth <= 0f ? 0f : Mathf.Clamp01(_stats.CurrentHP / _stats.MaxHealth);
    }

    private void Poll()
    {
        if (_account == null)
            return;

        // LayoutTick is static and throttled, so each poll costs one refresh and only occasionally
        // a layout pass over all tags.
        RefreshTag();
        LayoutTick();
    }

    private void RefreshTag()
    {
        if (_account == null)
            return;

        PlayerTag.State next = Read();

        // The local player's own tag never shows protections; other tags show their owner's buffs.
        if (_conditions != null)
            SetProtections(_local != null && _account.gameObject == _local ? null : _conditions.buffs);

        // Distance is only checked when the preference is on, for a non-local tag with a local
        // player; the previous dim state goes in for hysteresis.
        bool far = NameplatePrefs.LighterFarPanels
            && next.PrefRelation != NameplatePrefs.Relation.Self
            && _local != null
            && IsFarForPanels((_account.transform.position - _local.transform.position).sqrMagnitude, _dimPanel);
        bool changed = far != _dimPanel;
        _dimPanel = far;

        // Any State difference or a dirty flag rebuilds fully; a dim change alone only rescales
        // fill alphas through ApplyOpaque.
        if (_dirty || !next.Same(_shown))
        {
            _dirty = false;
            _shown = next;
            Rebuild(next);
        }
        else if (changed)
        {
            ApplyOpaque();
        }
    }

    /// <summary>Panel background dims once an observed player is 3.5 units away, back under 3 (hysteresis).</summary>
    public static bool IsFarForPanels(float distanceSquared, bool wasFar)
    {
        // Squared distances: 12.25 is 3.5 squared and 9 is 3 squared. Example: at 3.2 units,
        // 10.24, a near tag stays near and a far tag stays far.
        return wasFar ? distanceSquared > 9f : distanceSquared >= 12.25f;
    }

    private State Read()
    {
        // Null before the local player spawns; every local comparison below then reads as false.
        GameObject local = NetworkClient.localPlayer == null ? null : NetworkClient.localPlayer.gameObject;
        // The local components are only refetched when the local player object changes.
        if (local != _local)
        {
            _local = local;
            _me = local == null ? null : local.GetComponent<PlayerAccountInfo>();
            _target = local == null ? null : local.GetComponent<PlayerTargetController>();
            _myGeneral = local == null ? null : local.GetComponent<PlayerGeneral>();
            _myGuild = local == null ? null : local.GetComponent<PlayerGuild>();
            _myGuildNameplate = local == null ? null : local.GetComponent<PlayerGuildNameplate>();
            _myStats = local == null ? null : local.GetComponent<PlayerStats>();
        }

        bool local_player = _account.gameObject == local;
        PlayerAccountInfo me = _me;
        PlayerGeneral mine = _myGeneral;
        PlayerGuild my_guild = _myGuild;
        PlayerStats my_stats = _myStats;
        PlayerTargetController targeting = _target;

        // Karma covers both a standing PK status and a current PK flag.
        bool karma = _account.isPlayerPK || _account.PKflaggedNow;
        // Arena enemies are hostile too, but the local tag can only be hostile through karma.
        bool hostile = karma || (!local_player && me != null && me.IsArenaEnemyOf(_account));
        // Party needs equal, non-empty party ids on both players, so two players with no party
        // never match.
        bool party = !local_player && mine != null && _general != null
            && !string.IsNullOrEmpty(mine._partyID) && mine._partyID == _general._partyID;
        // The local guild id comes from the nameplate component and falls back to PlayerGuild when
        // that reports zero or less.
        int my_guild_id = _myGuildNameplate?.GuildId ?? 0;
        if (my_guild_id <= 0) my_guild_id = my_guild != null ? my_guild.PlayerGuildID : 0;
        int their_guild_id = _guildNameplate?.GuildId ?? 0;
        // The local tag shows the local guild id, so own_guild is true for it whenever it has a
        // guild, and for others sharing that guild.
        int displayed_guild_id = local_player ? my_guild_id : their_guild_id;
        bool own_guild = displayed_guild_id > 0 && displayed_guild_id == my_guild_id;
        bool tapped;

        // Relation colour follows hostile over party over own guild; Tier is the local cache for
        // the local tag and -1 without stats; Afk is true while sitting or while retaliation-AFK.
        return new State
        {
            Badge = _account.LeagueBadge,
            Name = _account.PlayerNickname,
            GuildAcro = _account.PlayerGuildAcro,
            GuildName = (their_guild_id > 0 ? _guildNameplate.GuildName
                : (local_player && displayed_guild_id > 0 ? (my_guild != null ? my_guild.PlayerGuildName : null) : null)),
            Vip = _stats == null ? null : _stats.vip_sub_plan_name,
            TitleId = _general == null ? 0 : _general.PlayerTitleInUse,
            Level = _stats == null ? 0 : _stats.PlayerLevel,
            Rebirths = Rebirths(_stats),
            MyRebirths = Rebirths(my_stats),
            MyLevel = my_stats == null ? 0 : my_stats.PlayerLevel,
            Tier = local_player ? PlayerStatsCache.Instance.DifficultyStep
                : _stats == null ? -1
                : _stats.DifficultyStepVisible,
            Hostile = hostile,
            KarmaName = KarmaNameColour(karma, _account.PlayerNickColor),
            Relation = hostile ? Hostile : (party ? Party : (own_guild ? OwnGuild : NoRelation)),
            PrefRelation = local_player ? NameplatePrefs.Relation.Self : (party ? NameplatePrefs.Relation.Party : NameplatePrefs.Relation.Other),
            Targeted = Targeting(local_player, targeting == null ? null : targeting.GetCurrentTarget(), targeting != null && targeting.IsTappedTarget, _account.gameObject, out tapped),
            Tapped = tapped,
            Hurt = _stats != null && _stats.CurrentHP < _stats.MaxHealth,
            Dead = _stats != null && _stats.CurrentHP <= 0f,
            Head = _animator == null ? null : _animator.body_sprites,
            Bubble = _bubble != null && _bubble.activeInHierarchy,
            Afk = _animator != null && PlayerSkinFrames.DecodeEmote(_animator.EmoteSync) == SitEmote
                || _movement != null && _movement.IsRetaliationAfk
        };
    }

    /// <summary>A marked player's name takes the server colour, or the hostile colour when it has none.</summary>
    public static Color KarmaNameColour(bool marked, Color serverColour)
    {
        // Color.clear, alpha zero, means unmarked, and Rebuild then picks a relation colour
        // instead; a server colour with zero alpha falls back to Hostile.
        return marked ? (serverColour.a > 0f ? serverColour : Hostile) : Color.clear;
    }

    /// <summary>Whether the owner is the local player's current target; the local player is never one.</summary>
    public static bool Targeting(bool self, GameObject current, bool currentTapped, GameObject owner, out bool tapped)
    {
        // Tapped can only be true when the owner is also the current target.
        tapped = !self && current != null && current == owner && currentTapped;
        return !self && current != null && current == owner;
    }

    private static int Rebirths(PlayerStats stats)
    {
        // Takes the larger of the two rebirth counters, and 0 without stats.
        return stats == null ? 0 : Mathf.Max(stats.RebirthsVisible, stats.Total_rebirths);
    }

    private static int Rank(State state)
    {
        // Rank 0 for the local tag, 1 for party or own guild, 2 for everyone else; lower ranks
        // sort first in the crowd.
        if (state.PrefRelation == NameplatePrefs.Relation.Self)
            return 0;
        return state.PrefRelation == NameplatePrefs.Relation.Party || state.Relation == OwnGuild ? 1 : 2;
    }

    private void Rebuild(State s)
    {
        // A dead owner gets an empty draw: all pooled renderers off, no halves and no main, so
        // ApplyHealth hides the trails and protections too.
        if (s.Dead)
        {
            _tagHidden = false;
            Begin();
            _halves[0].Has = _halves[1].Has = false;
            _hasMain = false;
            End();
            ApplyHealth(false);
            return;
        }

        // TitleId 0 means no title.
        TitleData title = s.TitleId == 0 ? null : TitleDefinitions.GetTitle(s.TitleId);
        (int arrows, bool up) = s.PrefRelation == NameplatePrefs.Relation.Self
            ? (0, false)
            : PowerArrows.For(s.Rebirths, s.Level, s.MyRebirths, s.MyLevel);
        // The name is the badge text put before the nickname; a missing title becomes an empty
        // string. The local tag never has power arrows, while others get them from both players'
        // rebirths and levels.
        PlayerTagLayout.Facts facts = new PlayerTagLayout.Facts
        {
            Name = s.Badge + s.Name,
            Title = title == null ? "" : TitleCollectionText.Name(title),
            GuildAcro = s.GuildAcro,
            GuildName = s.GuildName,
            VipTier = PlayerTagLayout.VipTier(s.Vip),
            Tier = s.Tier,
            Arrows = arrows,
            Afk = s.Afk,
        };
        NameplatePrefs.Relation relation = s.PrefRelation;
        // Rank is updated before drawing so the next layout pass sorts with it.
        UseCrowdRank(Rank(s));

        // Preferences give the order of the slots and how many of them sit above the head.
        NameplatePrefs.Load(out PlayerTagLayout.Slot[] stack, out int above);
        PlayerTagLayout.View view = new PlayerTagLayout.View
        {
            Stack = stack,
            Above = above,
            Jewel = NameplatePrefs.Show(NameplatePrefs.Part.Jewel, relation),
            Arrows = NameplatePrefs.Show(NameplatePrefs.Part.Power, relation),
            Tapped = s.Tapped,
            HideTag = NameplatePrefs.HideTagFor(relation),
            GuildInitialsOnly = NameplatePrefs.GuildInitialsOnly,
            DimPanel = _dimPanel,
        };

        // The bar shows only when hurt, targeted or in the party, and only if preferences allow it
        // for this relation; -1 tells Draw there is no bar.
        bool bar = (s.Hurt || s.Targeted || relation == NameplatePrefs.Relation.Party) && NameplatePrefs.Show(NameplatePrefs.Part.Hp, relation);
        // Title colour parses the rarity's HTML colour; no title or a failed parse gives Dim.
        Color titleColor = title != null && ColorUtility.TryParseHtmlString(title.rarity.ToColor(), out Color c) ? c : Dim;
        // Name colour is the karma colour when set, else Stranger for unrelated players, else the
        // relation colour itself.
        Draw(facts, view, s.Relation, s.KarmaName.a > 0f ? s.KarmaName : (s.Relation == NoRelation ? Stranger : s.Relation), titleColor,
            bar ? Ratio() : -1f, s.Level, s.Rebirths, up);
    }

    /// <summary>Sample tag for a preview, drawn as an unrelated player.</summary>
    public void DrawSample(PlayerTagLayout.Facts f, PlayerTagLayout.View v, Color titleColor, float hp, int level, int rebirths)
    {
        // A sample always uses the unrelated frame and name colours and points any arrows up.
        Draw(f, v, NoRelation, Stranger, titleColor, hp, level, rebirths, true);
    }

    /// <summary>Draw with layout and colours that come from the caller rather than the unit.</summary>
    public void Draw(PlayerTagLayout.Facts f, PlayerTagLayout.View v, Color frame, Color nameColor, Color titleColor,
        float hp, int level, int rebirths, bool arrowsUp)
    {
        DrawValues values = new DrawValues
        {
            Facts = f, View = v, Frame = frame, Name = nameColor, Title = titleColor,
            Hp = hp, Level = level, Rebirths = rebirths, ArrowsUp = arrowsUp
        };
        // The size preference is a percentage, so 100 gives 1.
        _requestedSize = NameplatePrefs.Size / 100f;
        DrawSized(values, _requestedSize);

        // At a non-full size with something drawn, the values and bounds are kept so clamping can
        // redraw at full size when the tag would not fit.
        if (!Solo && _requestedSize != 1f && HasBox)
        {
            _drawValues = values;
            _requestedBounds = _drawnBounds;
            return;
        }

        // Full size, Solo or an empty draw clears the fallback.
        _requestedBounds = default;
    }

    /// <summary>Draw the whole tag at the given size.</summary>
    private void DrawSized(DrawValues values, float size)
    {
        // Begin must come first: it resets the pool cursors and fill lists that every item below
        // writes into.
        Begin();
        _size = size;
        _halves[0].Has = _halves[1].Has = false;
        _hasMain = false;
        // The first non-Solo draw enlists the tag; its instance id becomes the final tie-break in
        // the crowd order.
        if (!_listed && !Solo)
        {
            Live.Add(this);
            _listed = true;
            _sortId = GetInstanceID();
            _crowdOrderDirty = true;
        }
        // Text and panel opacity preferences are percentages, stored as 0 to 1.
        _ink = NameplatePrefs.TextOpacity / 100f;
        _panel = NameplatePrefs.PanelOpacity / 100f;
        _dimPanel = values.View.DimPanel;

        _tagHidden = values.View.HideTag;
        if (_tagHidden)
        {
            // A hidden tag draws only its bar, and nothing at all when no bar is wanted.
            if (values.Hp >= 0f)
                DrawHpOnly(values.View, values.Hp);
        }
        else
        {
            List<PlayerTagLayout.Panel> panels = PlayerTagLayout.Build(values.Facts, values.View);
            Feet(out float feetY, out float cx);
            // PanelTops stacks panels from the feet and the head at the current size; tops[i]
            // belongs to panels[i].
            float[] tops = PlayerTagLayout.PanelTops(panels, feetY, HeadY(), _size);
            // The boost goes to whichever half holds the main panel, so the main half draws over
            // the other one.
            _boostHalf = 0;
            foreach (PlayerTagLayout.Panel panel in panels)
                if (panel.Kind == PlayerTagLayout.Kind.Main && panel.Above)
                    _boostHalf = 1;
            for (int i = 0; i < panels.Count; i++)
                DrawPanel(panels[i], values, cx, tops[i]);
        }

        // End disables unused pool entries, ApplyOpaque reapplies the dimming, and
        // ApplyHealth(true) recomputes bounds even when the protections did not move.
        End();
        ApplyOpaque();
        ApplyHealth(true);
    }

    private void DrawPanel(PlayerTagLayout.Panel panel, DrawValues values, float cx, float top)
    {
        // Selects the half root by panel.Above before any renderer of this panel is taken.
        UseHalf(panel.Above ? 1 : 0);
        bool main = panel.Kind == PlayerTagLayout.Kind.Main;
        // Main, title and VIP panels draw under the root from UsePartSorting(false), title and
        // crown items under UsePartSorting(true), and the panel root is restored after every item.
        if (!Solo && (main || panel.Kind == PlayerTagLayout.Kind.Title || panel.Kind == PlayerTagLayout.Kind.Vip))
            _drawRoot = UsePartSorting(false);
        Transform previousRoot = _drawRoot;
        float pad = (main ? 8f : 6f) * _size;
        float itemGap = (main ? 5f : 5f) * _size;
        float height = panel.Height * _size;
        // Baseline offsets from the panel top: 19px for main, 14.5px for the tap panel, 15px for
        // the others, all scaled by size.
        float baseline = top - ((main ? 19f : panel.Kind == PlayerTagLayout.Kind.Tap ? 14.5f : 15f) * _size);
        int count = panel.Items.Count;
        // Reuses the preallocated buffers when they are big enough, else allocates for this panel
        // only.
        float[] widths = count <= _itemWidths.Length ? _itemWidths : new float[count];
        Component[] made = count <= _drawItems.Length ? _drawItems : new Component[count];
        // Content width is both pads plus the gaps, then each item's width. Example at size 1: a
        // main panel with items 40 and 20 wide is 16 + 5 + 60 = 81 pixels.
        float content = 2f * pad + itemGap * (count - 1);
        for (int i = 0; i < count; i++)
        {
            PlayerTagLayout.Item item = panel.Items[i];
            if (!Solo && (item == PlayerTagLayout.Item.Title || item == PlayerTagLayout.Item.Crown))
                _drawRoot = UsePartSorting(true);
            made[i] = MakeItem(item, values, panel.Kind == PlayerTagLayout.Kind.Tap, out widths[i]);
            _drawRoot = previousRoot;
            content += widths[i];
        }
        // Rounding the left edge keeps the panel on whole pixels.
        float left = Mathf.Round(cx - content / 2f);
        Box(left, top - height, left + content, top);
        // The fill sits at OrderBase and the frame one above it, so the frame outline covers the
        // fill edges.
        FillPanel(left, top, content, height, Fade(main ? FillMain : FillSub, _panel), OrderBase);
        if (main)
        {
            _hasMain = true;
            // The main panel's half, root, right edge and middle anchor the protection icons and
            // bound widening in ApplyHealth.
            _mainHalf = _drawHalf;
            _mainRoot = _drawRoot;
            _mainRight = left + content;
            _mainMid = top - height / 2f;
            Sliced("np_tag_frame", left, top, content, height, Fade(values.Frame, _panel), OrderBase + 1);
            if (values.Hp >= 0f)
            {
                // The bar is inset 5px on each side and starts 3px below the panel top.
                float inset = 5f * _size;
                DrawHp(left + inset, top - 3f * _size, content - 2f * inset, values.Hp);
            }
        }
        // Items are placed left to right, each a gap apart.
        float x = left + pad;
        for (int i = 0; i < count; i++)
        {
            Place(made[i], panel.Items[i], x, widths[i], top, baseline, main);
            x += widths[i] + itemGap;
        }
    }

    /// <summary>
    /// A tag switched off still draws its bar and protections, just with no panel behind them.
    /// Nothing else of the plate draws.
    /// </summary>
    private void DrawHpOnly(PlayerTagLayout.View view, float hp)
    {
        Feet(out float feetY, out float cx);
        // The bar sits above the head when the name slot would be above, else below the feet.
        bool above = PlayerTagLayout.IsAbove(view.Above, PlayerTagLayout.Slot.Name);
        float width = StandaloneHpWidth * _size;
        float barHeight = 3f * _size;
        float left = cx - width / 2f;
        float textHalf = 11f * _size / 2f;
        // Above, the bar's top is 3 above the head plus half an 11px line plus the bar height;
        // below, 3 plus half a line under the feet. Example at size 1 below: feetY - 3 - 5.5.
        float anchor = above ? HeadY() + 3f + textHalf + barHeight : feetY - 3f - textHalf;
        _hasMain = true;   // the buff sprites are right of the bar when on, either way
        _boostHalf = _mainHalf = above ? 1 : 0;
        _mainRight = left + width;
        _mainMid = anchor - barHeight / 2f;
        UseHalf(_mainHalf);
        _mainRoot = _drawRoot;
        // Bounds hold only the bar; GroupBounds adds the taller protections for hidden tags.
        Box(left, anchor - barHeight, _mainRight, anchor);
        DrawHp(left, anchor, width, hp);
    }

    private void DrawHp(float left, float top, float width, float hp)
    {
        _hpLeft = left;
        _hpTop = top;
        _hpWidth = width;
        // Track at +2 and fill at +3 start full width; ApplyHealth then shrinks the fill to the
        // current value.
        float height = 3f * _size;
        Block(left, top, width, height, Fade(HpTrack, _ink), OrderBase + 2);
        _hpFill = Block(left, top, width, height, Fade(HpColour(hp), _ink), OrderBase + 3);
        // Feedback restarts from the drawn ratio at the current clock.
        Feedback.Set(hp, Clock());
    }

    private static Color Fade(Color c, float alpha) { c.a *= alpha; return c; }

    private void Box(float minX, float minY, float maxX, float maxY)
    {
        // The first box of a half sets it; later ones grow it to the union.
        ref Half half = ref _halves[_drawHalf];
        if (!half.Has) { half.MinX = minX; half.MinY = minY; half.MaxX = maxX; half.MaxY = maxY; half.Has = true; return; }
        half.MinX = Mathf.Min(half.MinX, minX);
        half.MinY = Mathf.Min(half.MinY, minY);
        half.MaxX = Mathf.Max(half.MaxX, maxX);
        half.MaxY = Mathf.Max(half.MaxY, maxY);
    }

    private void UseHalf(int half)
    {
        _drawHalf = half;
        // Every renderer in the boosted half sorts NameGroupBoost orders higher.
        _orderBoost = half == _boostHalf ? NameGroupBoost : 0;
        ref Half group = ref _halves[half];
        // Each half root is created once, at its current shift with y negated, so a positive
        // ShiftY moves it down, and starts inactive while the view hides the tag.
        if (group.Root == null)
        {
            GameObject node = new GameObject(half == 0 ? "tag-below" : "tag-above") { layer = gameObject.layer };
            group.Root = node.transform;
            group.Root.SetParent(transform, false);
            group.Root.localPosition = new Vector3(group.ShiftX, -group.ShiftY, 0f);
            if (_viewHidden)
                node.SetActive(false);
        }
        _drawRoot = group.Root;
    }

    /// <summary>Root of the current half's name band, or its paid band, made once under the half root.</summary>
    private Transform UsePartSorting(bool paid)
    {
        ref Half group = ref _halves[_drawHalf];
        SortingGroup line = paid ? group.PaidLine : group.NameLine;
        if (line == null)
        {
            GameObject node = new GameObject(paid ? "tag-paid" : "tag-name") { layer = gameObject.layer };
            node.transform.SetParent(group.Root, false);
            line = node.AddComponent<SortingGroup>();
            // Each band sorts at root on the nameplate layer; ApplyDrawOrder then sets its order.
            line.sortAtRoot = true;
            line.sortingLayerID = _layer;
            line.sortingOrder = paid ? MaxOrder : PaidOrderBase - 1;
            if (paid) group.PaidLine = line; else group.NameLine = line;
            _drawOrderDirty = true;
        }
        return line.transform;
    }

    /// <summary>Move a pooled renderer under the half being drawn.</summary>
    private void Adopt(Component renderer)
    {
        // Only reparents when needed, keeping local position and scale as set in pixel units.
        if (_drawRoot != null && renderer.transform.parent != _drawRoot)
            renderer.transform.SetParent(_drawRoot, false);
    }

    private Component MakeItem(PlayerTagLayout.Item item, DrawValues values, bool tap, out float width)
    {
        PlayerTagLayout.Facts f = values.Facts;
        switch (item)
        {
            case PlayerTagLayout.Item.Crown:
                // VIP tier is clamped to the three crown sprites, 0 to 2.
                return Icon(Crowns[Mathf.Clamp(f.VipTier, 0, 2)], out width);
            case PlayerTagLayout.Item.Jewel:
                // The jewel sprite name ends with the tier band number.
                return Icon("np_tag_jewel_" + PlayerTagLayout.TierBand(f.Tier).ToString(), out width);
            case PlayerTagLayout.Item.Arrows:
                // Arrow count is clamped to the two sprite variants, 1 and 2.
                return Icon((values.ArrowsUp ? "np_tag_arrow_up" : "np_tag_arrow_down")
                    + Mathf.Clamp(f.Arrows, 1, 2).ToString(), out width);
            case PlayerTagLayout.Item.Name:
                return Text(f.Name, 17f, values.Name, FontStyles.Normal, out width);
            case PlayerTagLayout.Item.Afk:
                return Text(ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.afk", "AFK"), 13f, Dim, FontStyles.Bold, out width);
            case PlayerTagLayout.Item.Title:
                return Text(f.Title, tap ? 13f : 15f, values.Title, FontStyles.Bold, out width);
            case PlayerTagLayout.Item.GuildName:
                return Text(f.GuildName, tap ? 13f : 14f, Dim, FontStyles.Normal, out width);
            case PlayerTagLayout.Item.Chip:
                // The chip is the guild initials padded 5px on each side, so 10px wider than the
                // text.
                TextMeshPro t = Text(f.GuildAcro, 12f, ChipText, FontStyles.Bold, out float textWidth);
                width = textWidth + 10f * _size;
                return t;
            default:
                // Any other item is the info line with level and rebirths.
                string info = string.Format(ArmoryLocalizationHelper.LocalizeWithFallback("ui.nameplate.tap", "Lv {0} · Rebirth {1}"), values.Level, values.Rebirths);
                return Text(info, 13f, Dim, FontStyles.Normal, out width);
        }
    }

    private void Place(Component made, PlayerTagLayout.Item item, float x, float width, float top, float baseline, bool main)
    {
        if (made is SpriteRenderer icon)
        {
            // The icon's top edge is rounded to a whole pixel, then its centre is half its height
            // below. Example at size 1 on a main panel with top 40: the reference is 27, and a
            // 12px icon gets round(21) + 6 = 27.
            float height = top - ((main ? 13f : 10f) * _size);
            float size = icon.sprite == null ? 0f : icon.sprite.rect.height * _size;
            icon.transform.localPosition = new Vector3(x + width / 2f,
                Mathf.Round(height - size / 2f) + size / 2f, 0f);
            return;
        }
        TextMeshPro t = (TextMeshPro)made;
        // The chip gets its own fill and rim 14px tall, its text baseline 3px above the chip
        // bottom and 5px in from the left.
        if (item == PlayerTagLayout.Item.Chip)
        {
            float h = 14f * _size;
            float middle = top - 6f * _size / 2f;
            FillPanel(x, middle, width, h, Fade(ChipFill, _panel), OrderBase + 2);
            Sliced("np_tag_rim", x, middle, width, h, Fade(ChipRim, _ink), OrderBase + 3);
            baseline = middle - h + 3f * _size;
            x += 5f * _size;
        }
        // Shifts by the text's left ink, so the glyphs rather than the text box start at x.
        Ink(t, out float left);
        t.transform.localPosition = new Vector3(x - left, baseline, 0f);
    }

    /// <summary>Show the current bar values, its recent loss and gain trails and the protections right of it.</summary>
    private void ApplyHealth(bool redrawn = false)
    {
        bool healthy = _hpFill != null;
        if (healthy)
        {
            // Fill width is rounded to whole pixels. Example: a 96px bar at 0.5 gives 48; at 0 the
            // fill is disabled.
            float filled = Mathf.Max(0f, Mathf.Round(_hpWidth * Feedback.Current));
            _hpFill.enabled = filled > 0f;
            _hpFill.color = Fade(HpColour(Feedback.Current), _ink);
            PlaceBlock(_hpFill, _hpLeft, _hpTop, filled, 3f * _size);
        }
        // Trail renderers are created once, the first time a bar exists.
        if (healthy && _loss == null)
        {
            _loss = Dedicated("hp-recent-loss", OrderBase + 4);
            _gain = Dedicated("hp-recent-gain", OrderBase + 4);
        }
        if (_loss != null)
        {
            // Loss spans current to loss end at 85% of its opacity, gain spans gain start to
            // current at 70%.
            Trail(_loss, healthy, Feedback.Current, Feedback.LossEnd, LossTrail, Feedback.LossOpacity * 0.85f);
            Trail(_gain, healthy, Feedback.GainStart, Feedback.Current, GainTrail, Feedback.GainOpacity * 0.7f);
        }
        // Trails and protections are moved under the main half so they follow its clamp shift.
        Transform half = _mainRoot;
        if (half != null)
        {
            if (_loss != null && _loss.transform.parent != half)
            {
                _loss.transform.SetParent(half, false);
                _gain.transform.SetParent(half, false);
            }
            foreach (SpriteRenderer renderer in Protections)
                if (renderer != null && renderer.transform.parent != half)
                    renderer.transform.SetParent(half, false);
        }

        float x = _mainRight + 2f * _size;
        float height = ProtectionPx * _size;
        // Icons are laid out left to right, starting 2px right of the main panel with 1px between
        // them.
        for (int i = 0; i < Protections.Length; i++)
        {
            // Only shown when a main panel exists and the mask bit is set.
            bool show = _hasMain && (_protectionMask & (1 << i)) != 0;
            SpriteRenderer renderer = Protections[i];
            if (renderer == null && !show)
                continue;
            // Each protection's renderer is created only the first time it has to show.
            if (renderer == null)
                renderer = Protections[i] = Dedicated("hp-protection-" + ProtectionIds[i], OrderBase + 4);
            if (show && renderer.sprite == null)
                renderer.sprite = ProtectionSprite(ProtectionKeys[i]);
            renderer.enabled = show && renderer.sprite != null;
            if (renderer.enabled)
            {
                // Scales the sprite to ProtectionPx height and keeps its aspect ratio for width.
                Vector2 size = renderer.sprite.rect.size / renderer.sprite.pixelsPerUnit;
                renderer.transform.localScale = Vector3.one * (height / Mathf.Max(size.y, 0.0001f));
                renderer.transform.localPosition = new Vector3(x + height * size.x / size.y / 2f, _mainMid, 0f);
                x += height * size.x / size.y + _size;
            }
        }
        // Right edge of the last shown icon, or negative infinity when none shows, so GroupBounds
        // ignores it.
        float protectionRight = x > _mainRight + 2f * _size ? x - _size : float.NegativeInfinity;
        // Bounds and clamping are refreshed only after a redraw or when the icons' right edge
        // moved.
        if (redrawn || protectionRight != _protectionRight)
        {
            _protectionRight = protectionRight;
            _drawnBounds = NaturalBounds();
            _clampDirty = true;
        }
    }

    private void Trail(SpriteRenderer sr, bool bar, float start, float end, Color color, float opacity)
    {
        // Both ends are clamped to 0..1 and the end never falls before the start; an empty span
        // disables the trail.
        start = Mathf.Clamp01(start);
        end = Mathf.Max(start, Mathf.Clamp01(end));
        sr.enabled = bar && opacity > 0f && end > start && sr.sprite != null;
        if (!sr.enabled) return;
        color.a = opacity;
        sr.color = color;
        PlaceBlock(sr, _hpLeft + _hpWidth * start, _hpTop, _hpWidth * (end - start), 3f * _size);
    }

    /// <summary>A fixed render slot added once, only for bars that actually run.</summary>
    private SpriteRenderer Dedicated(string name, int order)
    {
        GameObject node = new GameObject(name) { layer = gameObject.layer };
        // Parented to the main half when one exists, else to the tag itself.
        node.transform.SetParent(_mainRoot != null ? _mainRoot : transform, false);
        SpriteRenderer sr = node.AddComponent<SpriteRenderer>();
        // Trails use the single pixel sprite; protection sprites are set later, when first shown.
        sr.sprite = name.StartsWith("hp-recent", StringComparison.Ordinal) ? Sprite("np_tag_px") : null;
        sr.sortingLayerID = _layer;
        // +8 keeps these above the other items of the same half.
        sr.sortingOrder = order + 8;
        sr.enabled = false;
        return sr;
    }

    private static Sprite ProtectionSprite(string key)
    {
        list_of_resourcesDB db = list_of_resourcesDB.instance;
        // Tries the shared atlas first, then the cached UI atlas; null when the resource database
        // is missing.
        return db == null ? null : (db.getSpriteFromAllAtlas(key) ?? db.getCachedSpriteFromUiAtlas(key));
    }

    /// <summary>The line the feet stand on, a little below the body's pivot.</summary>
    public static Vector3 FeetLine(Transform body)
    {
        Vector3 position = body.position;
        // The offset scales with the body's absolute vertical scale; x and z are kept.
        return new Vector3(position.x, position.y - FeetBelowPivot * Mathf.Abs(body.lossyScale.y), position.z);
    }

    /// <summary>Where the body's feet are, relative to this object's origin.</summary>
    private void Feet(out float feetY, out float cx)
    {
        // Rounded to whole local pixels so panels start on pixel boundaries.
        Vector3 feet = transform.InverseTransformPoint(FeetWorld());
        feetY = Mathf.Round(feet.y);
        cx = Mathf.Round(feet.x);
    }

    /// <summary>0.06 past the topmost vertex of the sheet, or the default height when it has none.</summary>
    public static float HeadAbovePivot(Sprite[] sheet)
    {
        // Scans every vertex of every frame. Example: a highest vertex at 0.5 gives 0.56.
        float peak = float.NegativeInfinity;
        if (sheet != null)
            foreach (Sprite frame in sheet)
                if (frame != null)
                    foreach (Vector2 vertex in frame.vertices)
                        peak = Mathf.Max(peak, vertex.y);
        return float.IsNegativeInfinity(peak) ? DefaultHeadAbovePivot : peak + HeadClipRise;
    }

    /// <summary>The live renderer's sheet carries its real head; measure it when it changes.</summary>
    public void UseHeadSheet(Sprite[] sheet)
    {
        _headSheet = sheet;
        // Measures once per sheet instead of on every HeadY call.
        _headAbovePivot = HeadAbovePivot(sheet);
    }

    /// <summary>Where the top of the head (or the chat bubble) is, above this object's origin.</summary>
    private float HeadY()
    {
        SpriteRenderer body = Body;
        // Remeasures when the animator's sheet changes, unless a test body is in use.
        if (_testBody == null && _animator != null && _animator.body_sprites != _headSheet)
            UseHeadSheet(_animator.body_sprites);
        // With no body, the head is the parent position plus twice the default height.
        Vector3 head = body != null
            ? body.transform.position + Vector3.up * (_headAbovePivot * Mathf.Abs(body.transform.lossyScale.y))
            : (transform.parent != null ? transform.parent.position : transform.position) + Vector3.up * DefaultHeadAbovePivot * 2f;
        Rect bubble = BubbleRect;
        // A visible bubble raises the head line to its top, so the upper half sits over the
        // bubble.
        if (bubble != default) head.y = Mathf.Max(head.y, bubble.yMax);
        return Mathf.Round(transform.InverseTransformPoint(head).y);
    }

    private SpriteRenderer Body => _testBody != null ? _testBody : (_animator == null ? null : _animator.body_renderer);

    /// <summary>Where the feet stand now, in world units.</summary>
    private Vector3 FeetWorld()
    {
        SpriteRenderer body = Body;
        if (body != null) return FeetLine(body.transform);
        return transform.parent != null ? transform.parent.position : transform.position;
    }

    public Rect BodyRect
    {
        get
        {
            Vector3 feet = FeetWorld();
            SpriteRenderer body = Body;
            // Without a body sprite, a 0.85 square centred on the feet stands in for the body.
            if (body == null || body.sprite == null) return new Rect(feet.x - 0.425f, feet.y, 0.85f, 0.85f);
            Bounds bounds = body.bounds;
            // Spans from the feet up to the sprite's top, and is never lower than the feet.
            return Rect.MinMaxRect(bounds.min.x, feet.y, bounds.max.x, Mathf.Max(bounds.max.y, feet.y));
        }
    }

    /// <summary>A body to read feet and head from, for the tag's own test scene.</summary>
    public void UseBody(SpriteRenderer body)
    {
        _testBody = body;
        // Rescale and resort for the new body, as Awake does for the real owner.
        FitScale();
        RootSort();
    }

    /// <summary>How far a half has been pushed to stay on screen, in pixels.</summary>
    public Vector2 GroupMovePx(bool above)
    {
        Half half = _halves[above ? 1 : 0];
        return new Vector2(half.ShiftX, half.ShiftY);
    }

    public void UseCrowdRank(int rank)
    {
        // A rank change forces the next layout to re-sort.
        if (_crowdRank != rank) _crowdOrderDirty = true;
        _crowdRank = rank;
        // Rank 0 claims LocalTag; leaving rank 0 gives it up only if this tag held it.
        if (rank == 0) { LocalTag = this; return; }
        if (LocalTag == this) LocalTag = null;
    }

    private Vector3 OwnerPosition => transform.parent != null ? transform.parent.position : transform.position;

    /// <summary>Both halves of the tag, in world units.</summary>
    public Rect WorldBox
    {
        get
        {
            Rect a = WorldBoxOf(false);
            Rect b = WorldBoxOf(true);
            // Either half may be empty; default marks an empty half, and the union covers both
            // when both exist.
            return a == default ? b : b == default ? a : Union(a, b);
        }
    }

    public Rect WorldBoxOf(bool above)
    {
        if (!_halves[above ? 1 : 0].Has) return default;
        return GroupBox(above ? 1 : 0, true);
    }

    private Rect GroupBox(int half, bool shifted = true)
    {
        Rect bounds = GroupBounds(half);
        if (shifted)
            bounds.position += new Vector2(_halves[half].ShiftX, -_halves[half].ShiftY);
        return WorldBounds(bounds, transform.position, transform.lossyScale.y);
    }

    /// <summary>Natural pixels, before the shift. Protections widen only the main half.</summary>
    private Rect GroupBounds(int half)
    {
        Half h = _halves[half];
        // Protections only widen the main half.
        float maxX = half == _mainHalf ? Mathf.Max(h.MaxX, _protectionRight) : h.MaxX;
        float minY = h.MinY, maxY = h.MaxY;
        if (_tagHidden && half == _mainHalf && _protectionRight > h.MaxX)
        {
            // The protections are taller than the bar they sit beside.
            minY = Mathf.Min(minY, _mainMid - ProtectionPx * _size / 2f);
            maxY = Mathf.Max(maxY, _mainMid + ProtectionPx * _size / 2f);
        }
        return Rect.MinMaxRect(h.MinX, minY, maxX, maxY);
    }

    private static Rect WorldBounds(Rect bounds, Vector2 position, float px)
    {
        // Local pixels times the world size of one pixel, offset by the tag's position.
        return new Rect(position + bounds.position * px, bounds.size * px);
    }

    public bool HasBox => (_halves[0].Has || _halves[1].Has) && gameObject.activeInHierarchy;
    /// <summary>
    /// A hidden tag with only a bar still counts as the local origin for the crowd.
    /// </summary>
    private bool HasBodyForCrowd => HasBox || (_tagHidden && gameObject.activeInHierarchy);

    /// <summary>The sort order most recently applied to the tag's group.</summary>
    public int DrawOrder => _group == null ? OrderBase : _group.sortingOrder;

    private static void LayoutTick()
    {
        float now = Time.unscaledTime;
        // Throttled to once per 0.3 unscaled seconds across all tags.
        if (now < _nextLayout) return;
        _nextLayout = now + 0.3f;
        LayoutVisibleTags(Camera.main);
    }

    /// <summary>Order every listed tag by rank and distance, then keep each one on screen.</summary>
    public static void LayoutVisibleTags(Camera camera)
    {
        CrowdPasses++;
        _viewCamera = camera;
        // Removes destroyed tags, which compare equal to null, and marks the order dirty.
        for (int i = Live.Count - 1; i >= 0; i--)
            if (Live[i] == null) { Live.RemoveAt(i); _crowdOrderDirty = true; }
        // Drops a local tag that has nothing drawn or is inactive, so distances fall back to the
        // camera.
        if (LocalTag == null || !LocalTag.HasBodyForCrowd) LocalTag = null;
        bool orthographic = camera != null && camera.orthographic;
        Vector3 cameraPosition = camera == null ? Vector3.zero : camera.transform.position;
        // A perspective camera gives a default state, and its tags are never clamped.
        Vector4 state = orthographic ? new Vector4(cameraPosition.x, cameraPosition.y,
            camera.orthographicSize, camera.aspect) : default;
        Rect view = CameraView(state);
        // Distances are measured from the local tag's owner, or from the camera when there is
        // none.
        bool orderChanged = UpdateCrowdOrder(LocalTag != null ? LocalTag.OwnerPosition : cameraPosition);
        for (int i = 0; i < Live.Count; i++)
        {
            PlayerTag tag = Live[i];
            // A new order reaches every tag, including those with nothing drawn, applied once they
            // draw.
            if (orderChanged) tag._drawOrderDirty = true;
            if (!tag.HasBox) continue;
            // Orthographic views clamp each tag; otherwise both shifts reset and the tag is shown.
            if (orthographic) tag.ClampToCamera(state, tag._sortPosition, view, false);
            else
            {
                tag.Shift(0, 0f, 0f);
                tag.Shift(1, 0f, 0f);
                tag.SetViewHidden(false);
                tag._clampDirty = true;
            }
            if (tag._drawOrderDirty)
            {
                // A tag's priority is its index in the sorted list.
                tag.ApplyDrawOrder(i);
                tag._drawOrderDirty = false;
            }
        }
    }

    private static bool UpdateCrowdOrder(Vector3 origin)
    {
        // A moved origin or a dirty order recomputes every key; otherwise only tags whose owner
        // moved.
        bool changed = _crowdOrderDirty || !_sortOrigin.Equals(origin);
        _sortOrigin = origin;
        for (int i = 0; i < Live.Count; i++)
        {
            PlayerTag tag = Live[i];
            Vector3 position = tag.OwnerPosition;
            if (!changed && tag._sortPosition.Equals(position)) continue;
            tag._sortPosition = position;
            float key = (position - origin).sqrMagnitude;
            // Any changed key marks the order for a re-sort.
            if (!tag._sortKey.Equals(key)) _crowdOrderDirty = true;
            tag._sortKey = key;
        }
        if (!_crowdOrderDirty) return false;
        // Sorted by rank, then squared distance, then instance id; returns true only when a sort
        // happened.
        Live.Sort(Order);
        _crowdOrderDirty = false;
        return true;
    }

    private void LateUpdate()
    {
        ClampAfterMove();
    }

    public static void ReclampAllAfterCameraMove()
    {
        for (int i = 0; i < Live.Count; i++)
        {
            PlayerTag tag = Live[i];
            if (tag != null && tag.enabled) tag.ClampAfterMove();
        }
    }

    /// <summary>
    /// Runs before the first scene loads, so entries from an earlier play session do not linger.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetLive() { Live.Clear(); }

    private void ClampAfterMove()
    {
        // Only listed tags with something drawn are clamped, and only after a layout pass has set
        // the camera.
        if (!_listed || !HasBox) return;
        Camera camera = _viewCamera;
        if (camera == null) return;
        int frame = Time.frameCount;
        int tagId = GetInstanceID();
        // Meeting this frame's first or last tag again means a second pass in the same frame, so
        // the camera memo is dropped and reread.
        bool sameFrame = _frameCameraFrame == frame && camera == _frameCamera;
        if (sameFrame && (tagId == _frameCameraFirstTagId || tagId == _frameCameraLastTagId))
            ResetFrameCamera();
        else if (!sameFrame)
            _frameCameraFirstTagId = _frameCameraLastTagId = 0;
        // Perspective cameras are not clamped.
        if (!FrameCameraState(camera, frame, out Vector4 state)) return;
        if (_frameCameraFirstTagId == 0) _frameCameraFirstTagId = tagId;
        _frameCameraLastTagId = tagId;
        Vector3 owner = OwnerPosition;
        // Skips when the camera and the owner moved less than 0.0001 since the last clamp.
        if (!_clampDirty && Mathf.Abs(state.x - _clampCam.x) < 0.0001f && Mathf.Abs(state.y - _clampCam.y) < 0.0001f
            && Mathf.Abs(state.z - _clampCam.z) < 0.0001f && Mathf.Abs(state.w - _clampCam.w) < 0.0001f
            && Mathf.Abs(owner.x - _clampOwner.x) < 0.0001f && Mathf.Abs(owner.y - _clampOwner.y) < 0.0001f)
            return;
        ClampToCamera(state, owner, CameraView(state), true);
    }

    /// <summary>Camera state memoised per frame.</summary>
    private static int _frameCameraFrame = -1;
    /// <summary>
    /// Reads the camera only once per frame and camera; returns whether it is orthographic.
    /// </summary>
    internal static bool FrameCameraState(Camera camera, int frame, out Vector4 state)
    {
        if (frame != _frameCameraFrame || camera != _frameCamera)
        {
            _frameCameraFrame = frame;
            _frameCamera = camera;
            _frameCameraOrtho = camera.orthographic;
            _frameCameraState = default;
            if (_frameCameraOrtho)
            {
                Vector3 position = camera.transform.position;
                _frameCameraState = new Vector4(position.x, position.y, camera.orthographicSize, camera.aspect);
            }
        }
        state = _frameCameraState;
        return _frameCameraOrtho;
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    internal static void ResetFrameCamera()
    {
        _frameCameraFrame = -1;
        _frameCamera = null;
        _frameCameraOrtho = false;
        _frameCameraState = default;
        _frameCameraFirstTagId = _frameCameraLastTagId = 0;
    }

    private static Rect CameraView(Vector4 camera)
    {
        // Half height times aspect gives half width. Example: a camera at (0,0), size 5, aspect
        // 1.6 sees (-8,-5) to (8,5).
        float vertical = camera.z, horizontal = vertical * camera.w;
        return new Rect(camera.x - horizontal, camera.y - vertical, 2f * horizontal, 2f * vertical);
    }

    /// <summary>Push both halves onto the screen; hide the tag while its body is out of view.</summary>
    private void ClampToCamera(Vector4 camera, Vector3 owner, Rect view, bool skipInterior = false)
    {
        Vector2 position = transform.position;
        float scale = transform.lossyScale.y;
        // Returns early when nothing changed, unless the body moved while the tag was hidden.
        if (!_clampDirty && _clampCam.Equals(camera) && _clampOwner.Equals(owner) && _clampPosition.Equals(position) && _clampScale.Equals(scale))
        {
            if (!_clampBody.HasValue || _clampBody.Value.Equals(BodyRect)) return;
        }
        Rect body = BodyRect;
        // A body wholly outside the view hides the tag, resets its shifts and remembers the body
        // rect so the early return above can notice it coming back.
        if (body.xMin >= view.xMax || body.xMax <= view.xMin || body.yMin >= view.yMax || body.yMax <= view.yMin)
        {
            Shift(0, 0f, 0f);
            Shift(1, 0f, 0f);
            SetViewHidden(true);
            _clampCam = camera;
            _clampOwner = owner;
            _clampPosition = position;
            _clampScale = scale;
            _clampBody = body;
            _clampDirty = false;
            return;
        }
        SetViewHidden(false);
        Rect box = WorldBounds(_drawnBounds, position, scale);
        // From a late update, an unshifted tag already inside the view at its requested size needs
        // no work.
        if (skipInterior && _size == _requestedSize && _halves[0].ShiftX == 0f && _halves[0].ShiftY == 0f
            && box.xMin >= view.xMin && box.xMax <= view.xMax && box.yMin >= view.yMin && box.yMax <= view.yMax)
            return;
        _clampCam = camera;
        _clampOwner = owner;
        _clampPosition = position;
        _clampScale = scale;
        // Cleared so the early return does not test the body again; FlipClearOfOwner may set it.
        _clampBody = null;
        ClampWholeTag(view, scale, position, box);
        _clampDirty = false;
    }

    /// <summary>Hide or show both halves while the body is out of view.</summary>
    private void SetViewHidden(bool hidden)
    {
        // Only toggles the half roots when the state changes.
        if (_viewHidden == hidden) return;
        _viewHidden = hidden;
        for (int half = 0; half < _halves.Length; half++)
            if (_halves[half].Root != null)
                _halves[half].Root.gameObject.SetActive(!hidden);
    }

    /// <summary>Tags earlier in the crowd order sort in front of later ones.</summary>
    private void ApplyDrawOrder(int priority)
    {
        SetOrder(_group, Mathf.Max(OrderBase, NameOrderBase - 1 - priority));
        for (int i = 0; i < _halves.Length; i++)
        {
            SetOrder(_halves[i].NameLine, Mathf.Max(NameOrderBase, PaidOrderBase - 1 - priority));
            SetOrder(_halves[i].PaidLine, Mathf.Max(PaidOrderBase, MaxOrder - priority));
        }
    }

    private static void SetOrder(SortingGroup group, int order)
    {
        // Writes only on change.
        if (group != null && group.sortingOrder != order) group.sortingOrder = order;
    }

    /// <summary>The shift that brings a box back inside the view, rounded away from zero to whole pixels.</summary>
    private static Vector2 ClampOffset(Rect box, Rect view, float px)
    {
        // A box off the left edge or wider than the view aligns its left edge; off the right it
        // aligns its right edge. Y grows downward: a positive y pushes down.
        float x = box.xMin < view.xMin || box.width > view.width ? view.xMin - box.xMin :
            box.xMax > view.xMax ? view.xMax - box.xMax : 0f;
        float y = box.yMax > view.yMax || box.height > view.height ? box.yMax - view.yMax :
            box.yMin < view.yMin ? box.yMin - view.yMin : 0f;
        // Rounds away from zero to whole pixels with a 0.001 tolerance. Example: px 0.01 and x
        // 0.023 give ceil(2.3 - 0.001) = 3, so 0.03.
        return new Vector2(
            (x < 0f ? -Mathf.Ceil(-x / px - 0.001f) : Mathf.Ceil(x / px - 0.001f)) * px,
            (y < 0f ? -Mathf.Ceil(-y / px - 0.001f) : Mathf.Ceil(y / px - 0.001f)) * px);
    }

    /// <summary>Bring both halves onto the screen, drawing at full size when the requested size would not fit.</summary>
    private void ClampWholeTag(Rect view, float px, Vector2 position, Rect box)
    {
        // Only with a size fallback in play: decide between the requested size and full size.
        if (_requestedBounds != default)
        {
            // Drawn at the requested size, the current bounds replace the stored ones.
            if (_size == _requestedSize)
                _requestedBounds = _drawnBounds;
            Rect candidate = _size == _requestedSize ? box : WorldBounds(_requestedBounds, position, px);
            Vector2 moveCandidate = ClampOffset(candidate, view, px);
            candidate.position += new Vector2(moveCandidate.x, -moveCandidate.y);
            // If the requested-size box fits once shifted, use the requested size, else full size.
            float next = candidate.xMin >= view.xMin - 0.001f && candidate.xMax <= view.xMax + 0.001f
                && candidate.yMin >= view.yMin - 0.001f && candidate.yMax <= view.yMax + 0.001f
                    ? _requestedSize : 1f;
            if (_size != next)
            {
                DrawValues values = _drawValues;
                // The redraw uses the current bar value rather than the stored one.
                if (values.Hp >= 0f) values.Hp = Feedback.Current;
                DrawSized(values, next);
                box = WorldBounds(_drawnBounds, position, px);
            }
        }
        Vector2 offset = ClampOffset(box, view, px);
        // The offset may be flipped to clear the body, then is converted to pixels for Shift.
        offset = FlipClearOfOwner(box, view, offset, px) / px;
        Shift(0, offset.x, offset.y);
        Shift(1, offset.x, offset.y);
    }

    /// <summary>When the push would move a half over the body, put it on the other side of the body instead, if that still fits the view.</summary>
    private Vector2 FlipClearOfOwner(Rect box, Rect view, Vector2 offset, float px)
    {
        // Only vertical pushes can move a half over the body.
        if (offset.y == 0f) return offset;
        // An upward push, negative y, moves the lower half; a downward push moves the upper half.
        int half = offset.y < 0f ? 0 : 1;
        if (!_halves[half].Has) return offset;
        Rect body = BodyRect;
        _clampBody = body;
        Rect displaced = GroupBox(half, false);
        displaced.position += new Vector2(offset.x, -offset.y);
        if (!displaced.Overlaps(body)) return offset;
        float gap = 3f * px;
        // The lower half moves the whole tag up until its bottom clears the body's top by 3
        // pixels; the upper half moves it down until its top clears the body's bottom.
        float dy = half == 0 ? Mathf.Floor((box.yMin - body.yMax - gap) / px) * px : Mathf.Ceil((box.yMax - body.yMin + gap) / px) * px;
        box.position += new Vector2(offset.x, -dy);
        // The flip is used only if the whole moved box fits the view; otherwise the plain push
        // stays.
        if (!(box.xMin >= view.xMin && box.xMax <= view.xMax && box.yMin >= view.yMin && box.yMax <= view.yMax))
            return offset;
        return new Vector2(offset.x, dy);
    }

    private Rect NaturalBounds()
    {
        // Union of the halves that exist, or default when neither does.
        if (!_halves[0].Has) return _halves[1].Has ? GroupBounds(1) : default;
        Rect result = GroupBounds(0);
        return _halves[1].Has ? Union(result, GroupBounds(1)) : result;
    }

    private static Rect Union(Rect a, Rect b) { return Rect.MinMaxRect(Mathf.Min(a.xMin, b.xMin), Mathf.Min(a.yMin, b.yMin), Mathf.Max(a.xMax, b.xMax), Mathf.Max(a.yMax, b.yMax)); }

    private void Shift(int half, float x, float y)
    {
        // Shifts are whole pixels; changes under half a pixel are skipped.
        x = Mathf.Round(x);
        y = Mathf.Round(y);
        ref Half group = ref _halves[half];
        if (Mathf.Abs(x - group.ShiftX) < 0.5f && Mathf.Abs(y - group.ShiftY) < 0.5f) return;
        group.ShiftX = x;
        group.ShiftY = y;
        if (group.Root != null)
            group.Root.localPosition = new Vector3(x, -y, 0f);
    }

    /// <summary>Begin this draw: mark every pooled renderer unused, and forget the old bar.</summary>
    private void Begin()
    {
        // Only resets the cursors and fill lists; renderers stay pooled until End disables the
        // unused ones.
        _spriteUsed = 0;
        _textUsed = 0;
        _hpFill = null;
        _fills.Clear();
        _fillAlpha.Clear();
    }

    /// <summary>Re-dim the panel backgrounds in place, without rebuilding the texts.</summary>
    private void ApplyOpaque()
    {
        // Far panels keep 55% of their drawn fill alpha. Example: a fill drawn at 0.78 becomes
        // 0.429.
        float panelScale = _dimPanel ? 0.55f : 1f;
        for (int i = 0; i < _fills.Count; i++)
        {
            Color c = _fills[i].color;
            c.a = _fillAlpha[i] * panelScale;
            _fills[i].color = c;
        }
    }

    /// <summary>Switch off what this draw did not use.</summary>
    private void End()
    {
        for (int i = _spriteUsed; i < _sprites.Count; i++) _sprites[i].enabled = false;
        for (int i = _textUsed; i < _texts.Count; i++) _texts[i].enabled = false;
    }

    /// <summary>A sprite node from the pool.</summary>
    private SpriteRenderer NextSprite(string art, Color color, int order)
    {
        // Grows the pool by one node when all pooled sprites are taken.
        if (_spriteUsed == _sprites.Count)
        {
            GameObject node = new GameObject("tag-sprite") { layer = gameObject.layer };
            node.transform.SetParent(transform, false);
            _sprites.Add(node.AddComponent<SpriteRenderer>());
        }
        SpriteRenderer sr = _sprites[_spriteUsed++];
        Adopt(sr);
        sr.sprite = Sprite(art);
        sr.color = color;
        sr.sortingLayerID = _layer;
        // The boost of the current half is added here, so the half must be selected before any
        // sprite is taken.
        sr.sortingOrder = order + _orderBoost;
        // A missing sprite leaves the renderer disabled.
        sr.enabled = sr.sprite != null;
        return sr;
    }

    /// <summary>One icon at its own pixel size.</summary>
    private SpriteRenderer Icon(string art, out float width)
    {
        SpriteRenderer icon = NextSprite(art, Fade(Color.white, _ink), OrderBase + 4);
        icon.drawMode = SpriteDrawMode.Simple;
        width = icon.sprite == null ? 0f : icon.sprite.rect.width * _size;
        if (icon.sprite != null)
            icon.transform.localScale = Vector3.one * (icon.sprite.pixelsPerUnit * _size);
        return icon;
    }

    /// <summary>The dark band behind a panel, full width and exactly its height.</summary>
    private void FillPanel(float x, float top, float width, float height, Color color, int order)
    {
        Sliced("np_tag_fill", x, top, width, height, color, order);
        // Records the sprite just taken by Sliced, and its alpha, for ApplyOpaque; Sliced always
        // takes a sprite, so this is the fill even when its art is missing.
        _fills.Add(_sprites[_spriteUsed - 1]);
        _fillAlpha.Add(color.a);
    }

    private void Sliced(string art, float x, float top, float w, float h, Color color, int order)
    {
        SpriteRenderer sr = NextSprite(art, color, order);
        if (sr.sprite == null) return;
        // Scales so one sprite pixel is one local pixel, then sizes the slices in sprite units.
        float px = sr.sprite.pixelsPerUnit * _size;
        sr.drawMode = SpriteDrawMode.Sliced;
        sr.transform.localScale = Vector3.one * px;
        sr.size = new Vector2(w / px, h / px);
        sr.transform.localPosition = new Vector3(x + w / 2f, top - h / 2f, 0f);
    }

    /// <summary>One solid block, the bar's own.</summary>
    private SpriteRenderer Block(float x, float top, float w, float h, Color color, int order)
    {
        SpriteRenderer sr = NextSprite("np_tag_px", color, order);
        sr.drawMode = SpriteDrawMode.Simple;
        PlaceBlock(sr, x, top, w, h);
        return sr;
    }

    private static void PlaceBlock(SpriteRenderer sr, float x, float top, float w, float h)
    {
        if (sr.sprite == null) return;
        // Stretches the sprite to w by h local units, centred on the block.
        Vector2 unit = sr.sprite.rect.size / sr.sprite.pixelsPerUnit;
        sr.transform.localScale = new Vector3(w / unit.x, h / unit.y, 1f);
        sr.transform.localPosition = new Vector3(x + w / 2f, top - h / 2f, 0f);
    }

    /// <summary>One fixed-size text: never auto-fit, never wrapped, no rich text.</summary>
    private TextMeshPro Text(string value, float px, Color color, FontStyles style, out float width)
    {
        // A new text node is configured once for fixed size, no wrap and no rich text; later uses
        // only set size, style, colour and content.
        if (_textUsed == _texts.Count)
        {
            GameObject node = new GameObject("tag-text") { layer = gameObject.layer };
            node.transform.SetParent(transform, false);
            TextMeshPro created = node.AddComponent<TextMeshPro>();
            MenuTextStyles.KeepAuthoredSize(created);
            if (Font != null) created.font = Font;
            if (FontMaterial != null) created.fontSharedMaterial = FontMaterial;
            created.alignment = TextAlignmentOptions.BaselineLeft;
            created.textWrappingMode = TextWrappingModes.NoWrap;
            created.overflowMode = TextOverflowModes.Overflow;
            created.richText = false;
            created.raycastTarget = false;
            created.rectTransform.pivot = new Vector2(0f, 0.5f);
            created.rectTransform.sizeDelta = Vector2.zero;
            _texts.Add(created);
        }

        TextMeshPro t = _texts[_textUsed++];
        t.enabled = true;
        // Example: a 13px line at size 1.5 gets fontSize 13 × 10 × 1.5 = 195.
        t.fontSize = px * TextUnitsPerPx * _size;
        t.fontStyle = style;
        t.color = Fade(color, _ink);
        Adopt(t);
        t.sortingLayerID = _layer;
        t.sortingOrder = OrderBase + 5 + _orderBoost;
        t.text = value ?? "";
        // Regenerates the mesh now so textBounds holds the new text's width.
        t.ForceMeshUpdate(true, false);
        width = Ink(t, out _);
        return t;
    }

    private static float Ink(TextMeshPro t, out float left)
    {
        Bounds b = t.textBounds;
        // Empty text, zero width or oversized bounds count as no ink and give width 0.
        bool inked = !string.IsNullOrEmpty(t.text) && b.size.x > 0f && b.size.x < 100000f;
        left = inked ? b.min.x : 0f;
        return inked ? Mathf.Ceil(b.size.x) : 0f;
    }

    internal static UnityEngine.Sprite Sprite(string name)
    {
        // A cached null does not count as found, so the atlas is asked again until the sprite
        // exists.
        if (Art.TryGetValue(name, out Sprite sprite) && sprite != null) return sprite;
        Sprite loaded = list_of_resourcesDB.instance == null ? null : list_of_resourcesDB.instance.getSpriteFromAllAtlas(name);
        if (loaded == null)
            UnityEngine.Debug.LogWarning("[WARNING][PlayerTag][Sprite] atlas sprite not found: " + name);
        Art[name] = loaded;
        return loaded;
    }

    private static Color Hex(int rgb)
    {
        // Splits a 0xRRGGBB value into channels with alpha 1.
        return new UnityEngine.Color(((rgb >> 16) & 0xff) / 255f, ((rgb >> 8) & 0xff) / 255f, (rgb & 0xff) / 255f);
    }

    private readonly List<SpriteRenderer> _sprites = new List<SpriteRenderer>();
    private readonly List<TextMeshPro> _texts = new List<TextMeshPro>();
    /// <summary>
    /// Sized for every item of the default order plus one; larger panels allocate in DrawPanel.
    /// </summary>
    private readonly float[] _itemWidths = new float[PlayerTagLayout.DefaultOrder.Length + 1];
    private readonly Component[] _drawItems = new Component[PlayerTagLayout.DefaultOrder.Length + 1];
    private float _size = 1f;
    private float _requestedSize = 1f;
    private bool _dirty = true;
    /// <summary>
    /// Trail state for the bar; ApplyHealth reads its current value, trail ends and opacities.
    /// </summary>
    public readonly VitalBarFeedback Feedback = new VitalBarFeedback();
    /// <summary>
    /// Time source for the feedback; assignable.
    /// </summary>
    public Func<float> Clock = () => Time.realtimeSinceStartup;
    public readonly SpriteRenderer[] Protections = new SpriteRenderer[ProtectionIds.Length];
    private readonly Half[] _halves = new Half[2];
    private float _ink = 1f;
    private float _panel = 1f;
    private float _protectionRight = float.NegativeInfinity;
    private float _headAbovePivot = DefaultHeadAbovePivot;
    /// <summary>
    /// New tags start as unrelated until their first Rebuild sets the rank.
    /// </summary>
    private int _crowdRank = 2;
    private bool _drawOrderDirty = true;
    private bool _clampDirty = true;
    private readonly List<SpriteRenderer> _fills = new List<SpriteRenderer>();
    private readonly List<float> _fillAlpha = new List<float>();

    private static readonly Color Party = Hex(0x7AB6E2);
    private static readonly Color OwnGuild = Hex(0x92CC84);
    private static readonly Color Hostile = Hex(0xE4705C);
    private static readonly Color NoRelation = Hex(0x3A342E);
    private static readonly Color Stranger = Hex(0xECE4D4);
    private static readonly Color Dim = Hex(0xB8B0A2);
    private static readonly Color ChipText = Hex(0xE8E0CC);
    private static readonly Color FillMain = new Color(0.0627451f, 0.05490196f, 0.047058824f, 0.78f);
    private static readonly Color FillSub = new Color(0.0627451f, 0.05490196f, 0.047058824f, 0.88f);
    private static readonly Color ChipFill = Hex(0x3A342C);
    private static readonly Color ChipRim = Hex(0x9C9484);
    private static readonly Color HpTrack = Hex(0x2E221E);
    public static readonly Color HpGreen = Hex(0x76B05C);
    public static readonly Color HpYellow = Hex(0xD8B048);
    public static readonly Color HpRed = Hex(0xC45648);
    private static readonly Color LossTrail = new Color(1f, 0.72f, 0.32f);
    private static readonly Color GainTrail = new Color(0.72f, 1f, 0.86f);
    private static readonly int[] ProtectionIds = NativeVitalBarFeedback.ProtectionIds;
    private static readonly string[] ProtectionKeys = NativeVitalBarFeedback.ProtectionKeys;
    /// <summary>
    /// Emote value of /sit; Read compares the animator's decoded emote against it for AFK.
    /// </summary>
    private static readonly int SitEmote = PlayerSkinFrames.EmoteFromCommand("/sit");
    private static readonly string[] Crowns = { "hud_nameplate_crown_silver", "hud_nameplate_crown_gold", "hud_nameplate_crown_platinum" };
    /// <summary>
    /// Shared by all tags and keyed by sprite name.
    /// </summary>
    private static readonly Dictionary<string, Sprite> Art = new Dictionary<string, Sprite>();
    /// <summary>
    /// Every listed non-Solo tag, in crowd order after each sort.
    /// </summary>
    private static readonly List<PlayerTag> Live = new List<PlayerTag>(CrowdCapacity);
    private static readonly CrowdOrder Order = new CrowdOrder();

    private struct State
    {
        public string Badge;
        public string Name;
        public string GuildAcro;
        public string GuildName;
        public string Vip;
        public bool Afk;
        public int TitleId;
        public int Level;
        public int Rebirths;
        public int MyRebirths;
        public int MyLevel;
        public int Tier;
        public Color Relation;
        public NameplatePrefs.Relation PrefRelation;
        public Color KarmaName;
        public bool Hostile;
        public bool Tapped;
        public bool Targeted;
        public bool Hurt;
        public bool Dead;
        public bool Bubble;
        public Sprite[] Head;

        public bool Same(State o)
        {
            // Head compares by reference, so a new sheet array rebuilds even with the same frames.
            return Head == o.Head && Bubble == o.Bubble && Badge == o.Badge && Name == o.Name
                && GuildAcro == o.GuildAcro && GuildName == o.GuildName && Vip == o.Vip && TitleId == o.TitleId
                && Level == o.Level && Rebirths == o.Rebirths && MyRebirths == o.MyRebirths && MyLevel == o.MyLevel
                && Tier == o.Tier && Relation == o.Relation && KarmaName == o.KarmaName && PrefRelation == o.PrefRelation
                && Hostile == o.Hostile && Tapped == o.Tapped && Targeted == o.Targeted && Hurt == o.Hurt
                && Dead == o.Dead && Afk == o.Afk;
        }
    }

    /// <summary>Lower rank first, then nearer, then older.</summary>
    private sealed class CrowdOrder : IComparer<PlayerTag>
    {
        public int Compare(PlayerTag a, PlayerTag b)
        {
            if (a._crowdRank != b._crowdRank)
                return a._crowdRank.CompareTo(b._crowdRank);
            if (a._sortKey != b._sortKey)
                return a._sortKey.CompareTo(b._sortKey);
            // Instance id breaks ties so equal keys sort the same way on every pass.
            return a._sortId.CompareTo(b._sortId);
        }
    }

    /// <summary>
    /// Everything a draw needs, so a size-fallback redraw can repeat it without a new Read.
    /// </summary>
    private struct DrawValues
    {
        public PlayerTagLayout.Facts Facts;
        public PlayerTagLayout.View View;
        public Color Frame;
        public Color Name;
        public Color Title;
        public float Hp;
        public int Level;
        public int Rebirths;
        public bool ArrowsUp;
    }

    /// <summary>
    /// One drawn half with its natural pixel bounds, its clamp shift in pixels (y positive
    /// downward), its root transform and its two sorting groups.
    /// </summary>
    private struct Half
    {
        public bool Has;
        public float MinX;
        public float MaxX;
        public float MinY;
        public float MaxY;
        public float ShiftX;
        public float ShiftY;
        public Transform Root;
        /// <summary>
        /// Set to the name and paid bands by ApplyDrawOrder; null groups are skipped.
        /// </summary>
        public SortingGroup NameLine;
        public SortingGroup PaidLine;
    }
}
