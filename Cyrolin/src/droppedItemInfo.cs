using System;
using System.Collections;
using System.Globalization;
using System.Runtime.CompilerServices;
using Assets.SimpleLocalization;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class droppedItemInfo : NetworkBehaviour
{
    public enum drop_situation
    {
        pve_locked,
        pve_unlocked,
        pvp_locked,
        pvp_unlocked
    }

    [SyncVar]
    public int itemID;
    public int uniqueItemID;
    [SyncVar]
    public drop_situation situation;
    [SyncVar]
    public string owner;
    public int itemDurability;
    [SyncVar]
    public int gold;
    [SyncVar]
    public string rarity;
    [SyncVar]
    public int materialID;
    [SyncVar(hook = nameof(OnMatAmountChanged))]
    public int matAmount;
    [SyncVar]  // Server sends UTC expiry time, client calculates remaining time locally
    public double protectionExpiresAtUtc;

    public bool PetPickupRefused { get; set; }

    // The hero walked this far out of a drop's range after being turned away:
    // forget the pets' refusal so anyone nearby can claim it again.
    public const float SELF_DROP_LEAVE_UNITS = 3f;
    private bool _leaveWatchRunning;

    private ObjectHelper ObjectHelper;
    public GameObject Amount;
    public SpriteRenderer Sprite;
    private string _baseItemText;
    private TextMeshPro _amountTextComponent;
    private WaitForSeconds _oneSecondWait;
    private bool _isGold;
    private VfxHandle _rarityLoop;
    private VfxSpot _rarityLoopSpot;
    private string _rarityTag;
    private bool _materialShown;
    private bool _materialFull;
    private int _materialAmount;
    private CultureInfo _materialCulture;

    private const float FRESH_WINDOW_SECONDS = 1f;
    private const float PICKUP_RANGE_UNITS = 1f;
    private const float GROUND_GLOW_LIFT_UNITS = 0.04f;
    public const float GLOW_NEAR_UNITS = 8f;
    public const float GLOW_POLL_SECONDS = 0.5f;
    private const float LABEL_STACK_RADIUS = 0.5f;
    private static int labelStackMask;
    private static bool labelStackMaskInitialized;
    private const float BookCueSize = 0.45f;

    private static readonly float[] ProtectionLengths = { 10f, 60f, 120f };
    private static readonly Sprite[][] PickupFlightSprites = new Sprite[2][];
    private static readonly WaitForSeconds GlowPollWait = new WaitForSeconds(GLOW_POLL_SECONDS);
    private static readonly Collider2D[] LabelStackHits = new Collider2D[32];
    private static readonly string[] RaritySoundIds =
    {
        "loot_drop_rarity_0",
        "loot_drop_rarity_1",
        "loot_drop_rarity_2",
        "loot_drop_rarity_3",
        "loot_drop_rarity_4"
    };

    /// <summary>
    /// A distance of float.MaxValue means there is no local player, and that never counts as
    /// leaving. Otherwise the hero must be beyond 3 units, a squared distance above 9. So 10 counts
    /// as left and exactly 9 does not.
    /// </summary>
    public static bool HeroLeftDrop(float heroDistanceSquared) =>
        heroDistanceSquared != float.MaxValue && heroDistanceSquared > SELF_DROP_LEAVE_UNITS * SELF_DROP_LEAVE_UNITS;

    public void MarkPickupRefused()
    {
        PetPickupRefused = true;
        // Only one watch runs at a time. An inactive object cannot start coroutines, so the
        // refusal is still recorded but never forgotten by this watch.
        if (_leaveWatchRunning || !isActiveAndEnabled)
        {
            return;
        }

        _leaveWatchRunning = true;
        StartCoroutine(ForgetRefusalWhenHeroLeaves());
    }

    /// <summary>
    /// The loop waits one poll of 0.5 s before its first check. It ends when the refusal has been
    /// cleared elsewhere or the hero has left. It clears the running flag so a later refusal can
    /// start a new watch.
    /// </summary>
    IEnumerator ForgetRefusalWhenHeroLeaves()
    {
        do
        {
            yield return GlowPollWait;
        }
        while (PetPickupRefused && !HeroLeftDrop(HeroDistanceSquared()));
        PetPickupRefused = false;
        _leaveWatchRunning = false;
    }

    void Start()
    {
        _oneSecondWait = new WaitForSeconds(1f);
    }
    internal static ObjectHelper FindObjectHelper()
    {
        var helper = ObjectHelper.Current;
        if (helper != null && helper.gameObject.activeInHierarchy && helper.gameObject.name == "ObjectHelper")
        {
            return helper;
        }

        return GameObject.Find("ObjectHelper").GetComponent<ObjectHelper>();
    }

    public override void OnStartClient()
    {
        if (itemID != 0)
        {
            if (ObjectHelper == null)
            {
                ObjectHelper = FindObjectHelper();
            }
            var item = ObjectHelper.ItemDatabase.FetchItemByID(itemID);
            Sprite sprite = ObjectHelper.list_of_resourcesDB.getItemIcon(item);
            // The sprite tells you what it is: a skill drop carries the class's
            // skill over a spell book, which says Magic or Commando at a glance
            // — falling back to the plain item icon for anything
            // without a class-colored icon (fruit, cards, materials).
            bool isSkill = (item.useAs == Item.UseAs.SkillMain || item.useAs == Item.UseAs.SkillSecondary)
                           && item.requiredClass != null && item.requiredClass.Length > 0;
            // Only the first required class picks the skill icon.
            Sprite skillSprite = isSkill
                ? ObjectHelper.list_of_resourcesDB.getSkillIcon(item.ItemID, item.requiredClass[0])
                : null;
            Sprite.sprite = skillSprite != null ? skillSprite : sprite;
            if (skillSprite != null && sprite != null)
            {
                ShowSkillBookCue(skillSprite, sprite);
            }
            _amountTextComponent = Amount.GetComponent<TextMeshPro>();
            _rarityTag = BagRarityTag(rarity, itemID);
            // 7700 = crafting gold: its drop line reads as the material amount itself
            // (13×) in gold rather than a rarity-colored item name.
            _isGold = itemID == 7700;
            if (_isGold)
            {
                _amountTextComponent.color = Color.yellow;
            }
        }
        else if (materialID != -1)
        {
            if (ObjectHelper == null)
            {
                ObjectHelper = FindObjectHelper();
            }
            Sprite.sprite = ObjectHelper.list_of_resourcesDB.getItemIcon((material.material_translation)materialID);
            // a plain "3 Wood" next to other players's material piles was
            // ambiguous – the amount text wears a material colour.
            _amountTextComponent = Amount.GetComponent<TextMeshPro>();
            _amountTextComponent.color = UnityEngine.Color.cyan;
            // Picking up changes max_material_storage, so the
            // "N (full)" marker has to follow it live.
            Inventory.ListsChanged += RefreshDropText;
        }

        RefreshDropText();
        StackLabelAboveOlderDrops();
        // The text embeds the localized name, so a language switch must re-run
        // it like the skill drops do. Locally re-bound, no network call.
        LocalizationManager.LocalizationChanged -= RefreshDropTextForLanguage;
        LocalizationManager.LocalizationChanged += RefreshDropTextForLanguage;

        // Start showing protection timer for locked items
        if (itemID != 0 && situation == drop_situation.pvp_locked && IsProtected())
        {
            StartCoroutine(UpdateProtectionTimerRoutine());
        }

        // Local cosmetic warm-up: rarity shine + fresh-drop check; May do GameAudio etc.
        PlayDropEffects();
    }


    public override void OnStopClient()
    {
        // Events are unhooked here and again in OnDestroy. Removing a handler that is not
        // registered does nothing, so the repeat is harmless.
        PetPickupRefused = false;
        _leaveWatchRunning = false;
        LocalizationManager.LocalizationChanged -= RefreshDropTextForLanguage;
        Inventory.ListsChanged -= RefreshDropText;
        // Stop the loop so it never lingers once the drop is gone.
        EndRarityLoop();
        // This runs while the drop is being removed. The flight goes to whoever stood closest at
        // that moment.
        PlayPickupIfClose();
        base.OnStopClient();
    }

    void OnDestroy()
    {
        LocalizationManager.LocalizationChanged -= RefreshDropTextForLanguage;
        Inventory.ListsChanged -= RefreshDropText;
        EndRarityLoop();
    }

    void OnMatAmountChanged(int oldAmount, int newAmount)
    {
        RefreshDropText();
    }

    void RefreshDropTextForLanguage()
    {
        // The cache key below ignores the language, so it is cleared to force the new localized
        // material name through.
        _materialShown = false;
        RefreshDropText();
    }

    void RefreshDropText()
    {
        if (_amountTextComponent == null)
        {
            return;
        }
        if (itemID != 0)
        {
            _baseItemText = _isGold
                ? gold.ToString()
                : _rarityTag + LocalizationManager.Localize($"item.name.{itemID}") + "</color>";
            UpdateItemDisplayText();
        }
        else if (materialID != -1)
        {
            // "N (full)" once topped up — the same marker the
            // hunt resource label wears.
            var mat = (material.material_translation)materialID;
            bool full = MaterialLimitNotice.IsFull(ObjectHelper, mat);
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            // The text is rebuilt only when fullness, amount or culture instance differs from the
            // last build.
            if (_materialShown && full == _materialFull && matAmount == _materialAmount && ReferenceEquals(culture, _materialCulture))
                return;
            _materialShown = true;
            _materialFull = full;
            _materialAmount = matAmount;
            _materialCulture = culture;
            string name = MaterialsView.Name(mat);
            string text = full
                ? MaterialLimitNotice.DropFullLine(string.Format(ArmoryLocalizationHelper.LocalizeWithFallback("ui.material.drop.full", "{0} (full)"), name))
                : $"{matAmount} {name}";
            // Only assign when the text actually changed, to skip a needless relayout.
            if (_amountTextComponent.text != text) _amountTextComponent.text = text;
        }
    }

    // The droppedItem layer mask is looked up once and cached.
    private static int GetLabelStackMask()
    {
        if (!labelStackMaskInitialized)
        {
            labelStackMask = LayerMask.GetMask("droppedItem");
            labelStackMaskInitialized = true;
        }
        return labelStackMask;
    }

    // Places this drop's label just above the labels of overlapping older drops,
    // found by asking the physics sim for drops nearby.
    void StackLabelAboveOlderDrops()
    {
        if (_amountTextComponent == null) return;
        // The shared buffer holds 32 hits, so at most 32 nearby colliders are counted.
        int count = Physics2D.OverlapCircleNonAlloc(transform.position, LABEL_STACK_RADIUS, LabelStackHits, GetLabelStackMask());
        int olderDrops = 0;
        for (int i = 0; i < count; i++)
        {
            droppedItemInfo other = LabelStackHits[i].GetComponent<droppedItemInfo>();
            // Only drops spawned earlier (lower netId) count.
            if (other != null && other != this && other.netId < netId) olderDrops++;
        }
        Array.Clear(LabelStackHits, 0, count);   // don't keep the last drop alive past OnDestroy
        // Grown from Amount's own scale, so the stack is the same size on a wood drop as a boss one.
        Amount.transform.localPosition += Vector3.up * (LabelStackOffset(olderDrops, _amountTextComponent.GetPreferredValues("Ag").y * Amount.transform.localScale.y));
    }

    // One line height per older overlapping drop; negative counts give no offset.
    public static float LabelStackOffset(int olderDrops, float lineHeight) => Mathf.Max(0, olderDrops) * lineHeight;

    void EndRarityLoop()
    {
        if (_rarityLoop.IsValid) VfxPlayer.Instance.Stop(_rarityLoop, true);
        _rarityLoop = VfxHandle.None;
    }

    // The lo_rarity timeline is white / green / blue / purple / orange — the
    // same rungs as the item_name tints (item_colors_mapping.md).
    public static int RarityRow(string rarityTag)
    {
        if (string.IsNullOrEmpty(rarityTag)) return 0;
        string tag = rarityTag.ToLowerInvariant();
        if (tag.Contains("1eff00")) return 1;
        if (tag.Contains("0070ff")) return 2;
        if (tag.Contains("a335ee")) return 3;
        if (tag.Contains("ff8000")) return 4;
        return 0;
    }

    // Drops ship no server tag for common gear: the backpack paints missing
    // common weapons, armour and jewellery white, so the ground label gets the
    // same white from the item data too instead of none at all.
    public static string BagRarityTag(string serverTag, int id)
    {
        if (RarityRow(serverTag) > 0) return serverTag;
        var fallback = ArmoryColorHelper.GetItemRarityColor(0, 0, id);
        return fallback != Color.white ? "<color=#" + ColorUtility.ToHtmlStringRGB(fallback) + ">" : serverTag;
    }

    // Fresh = protection time is 10s, 60s, or 120s (with 1s margin for network latency)
    public static bool IsFreshDrop(float remainingProtectionSeconds)
    {
        for (int i = 0; i < ProtectionLengths.Length; i++)
        {
            float length = ProtectionLengths[i];
            if (remainingProtectionSeconds <= length + FRESH_WINDOW_SECONDS && remainingProtectionSeconds >= length - FRESH_WINDOW_SECONDS)
            {
                return true;
            }
        }
        return false;
    }

    void PlayDropEffects()
    {
        Vector3 pos = transform.position;
        if (Sprite != null && Sprite.sprite != null)
        {
            Bounds bounds = Sprite.bounds;
            // The glow sits at the icon's bottom edge, lifted 0.04 so it is not buried in the
            // ground.
            pos.y = bounds.min.y + GROUND_GLOW_LIFT_UNITS;
        }

        // Materials have no built tag, so they fall back to the synced rarity, which usually maps
        // to row 0.
        int row = RarityRow(_rarityTag ?? rarity);

        // The rarity loop rides the ground spot, shown while the hero is near (checked each poll).
        _rarityLoopSpot = new VfxSpot
        {
            Position = new Vector2(pos.x, pos.y),
            Anchor = VfxAnchor.Ground,
            Row = row,
            PartMask = VfxDef.Bit(VfxPart.Ground),
        };
        // The loop is checked once at once, then every 0.5 s for as long as the drop exists.
        UpdateRarityLoop();
        StartCoroutine(RarityLoopNearHeroRoutine());

        // Only a freshly fallen drop gets the drop burst, so anyone joining late
        // does not see it over loot they were not there to watch fall.
        var fresh = new VfxSpot
        {
            Position = new Vector2(pos.x, pos.y),
            Anchor = VfxAnchor.Ground,
            Row = row,
        };
        bool isFresh = IsFreshDrop(GetRemainingProtectionTime());
        if (isFresh) VfxPlayer.Instance.Play("lo_drop", in fresh);
        // Crafting gold and materials are not counted as items here, so they stay silent.
        PlayRaritySound(itemID != 0 && !_isGold, isFresh, HeroDistanceSquared(), row, pos);
    }

    // The rarity cue rides ordinary item drops near the hero only: crafting
    // gold, materials, the world's own loot and far drops never shout.
    public static string RaritySoundId(bool isItem, bool fresh, float heroDistanceSquared, int row)
    {
        // Near means a squared distance of 64 or less. With no local player the distance is
        // float.MaxValue, so nothing plays. The clamp keeps any row inside the five ids.
        if (!isItem || !fresh || heroDistanceSquared > GLOW_NEAR_UNITS * GLOW_NEAR_UNITS)
            return null;
        return RaritySoundIds[Mathf.Clamp(row, 0, RaritySoundIds.Length - 1)];
    }

    public static bool PlayRaritySound(bool isItem, bool fresh, float heroDistanceSquared, int row, Vector2 at)
    {
        string id = RaritySoundId(isItem, fresh, heroDistanceSquared, row);
        return id != null && GameAudio.Play(id, at);
    }

    float HeroDistanceSquared()
    {
        var player = NetworkClient.localPlayer;
        // float.MaxValue stands for no local player and reads as far away in every range check.
        return player == null ? float.MaxValue : ((Vector2)(player.transform.position - transform.position)).sqrMagnitude;
    }

    // Pure step: play when the hero comes within range, stop when he leaves it.
    public enum GlowAction { None, Play, Stop }

    /// <summary>
    /// With the hero at 5 units (25 ≤ 64) and nothing playing, the answer is Play. At 10 units
    /// (100) while playing, it is Stop.
    /// </summary>
    public static GlowAction GlowStep(bool playing, float heroDistanceSquared)
    {
        bool near = heroDistanceSquared <= GLOW_NEAR_UNITS * GLOW_NEAR_UNITS;
        if (near && !playing) return GlowAction.Play;
        if (!near && playing) return GlowAction.Stop;
        return GlowAction.None;
    }

    IEnumerator RarityLoopNearHeroRoutine()
    {
        while (true)
        {
            yield return GlowPollWait;
            UpdateRarityLoop();
        }
    }

    // The loop plays only within GLOW_NEAR_UNITS of the hero and stops
    // when he wanders off.
    void UpdateRarityLoop()
    {
        var cosmetics = VfxPlayer.Instance;
        switch (GlowStep(cosmetics.IsActive(_rarityLoop), HeroDistanceSquared()))
        {
            case GlowAction.Play:
                _rarityLoop = cosmetics.Play("lo_rarity", in _rarityLoopSpot);
                break;
            case GlowAction.Stop:
                EndRarityLoop();
                break;
        }
    }

    void PlayPickupIfClose()
    {
        var scene = gameObject.scene;
        if (!scene.isLoaded) return;

        var player = NetworkClient.localPlayer;
        if (player == null) return;

        Vector3 pos = transform.position;
        Transform heroTransform = player.transform;
        var toHero = (Vector2)(heroTransform.position - pos);
        float distSq = toHero.sqrMagnitude;

        var helper = this.ObjectHelper != null ? this.ObjectHelper : ObjectHelper.Current;
        if (helper != null)
        {
            // The flight goes to the nearest of the local hero and the players around. If the
            // nearest is more than 1 unit away, no flight plays.
            var allies = helper.PlayersAround;
            for (int i = 0; i < allies.Count; i++)
            {
                var allyGo = allies[i];
                if (allyGo == null) continue;
                Transform ally = allyGo.transform;
                toHero = (Vector2)(ally.position - pos);
                float d = toHero.sqrMagnitude;
                if (d < distSq)
                {
                    heroTransform = ally;
                    distSq = d;
                }
            }
        }

        if (distSq > PICKUP_RANGE_UNITS * PICKUP_RANGE_UNITS) return;

        var effectPlayer = VfxPlayer.Instance;
        // Crafting gold flies on row 1 and everything else on row 0. These are the only two slots
        // the sprite cache holds.
        int pickupRow = _isGold ? 1 : 0;
        Sprite[] flight = PickupSprites(effectPlayer, pickupRow);
        if (flight == null) return;

        // No spot flicker: the drop is gone before the flight lands, and the
        // flight carries the row's own colour.
        effectPlayer.Fly("lo_pickup", new VfxFlight
        {
            StartPoint = new Vector2(pos.x, pos.y),
            To = heroTransform,
            FlightRow = pickupRow,
            Sprites = flight,
            Local = true,
        });
    }

    static Sprite[] PickupSprites(VfxPlayer player, int row)
    {
        // Each row caches its first non-null frame. A failed lookup is not cached and is tried
        // again on the next pickup.
        if (PickupFlightSprites[row] != null) return PickupFlightSprites[row];
        if (!player.TryGetDef("lo_pickup", out var pickup)) return null;
        VfxLibrary.Preload(pickup.Family);
        var frames = VfxLibrary.Frames(pickup, VfxPart.Flight, row);
        if (frames == null) return null;

        for (int i = 0; i < frames.Length; i++)
        {
            if (frames[i] != null)
            {
                return PickupFlightSprites[row] = new[] { frames[i] };
            }
        }
        return null;
    }

    // Overlay a small spell-book cue on the class skill, scaled by the sprite's
    // content bounds so neither source sheet's inner margins push it away.
    void ShowSkillBookCue(Sprite skill, Sprite book)
    {
        // The skill is scaled to the book's width. A book 1.0 wide and a skill 0.5 wide give a
        // ratio of 2, so the skill doubles and the cue's local scale of 0.225 undoes that
        // doubling, leaving the cue at 0.45 of its own size.
        float contentRatio = book.bounds.size.x / skill.bounds.size.x;
        Sprite.transform.localScale *= contentRatio;

        var cue = new GameObject("SkillBookCue").AddComponent<SpriteRenderer>();
        cue.transform.SetParent(Sprite.transform, false);
        cue.gameObject.layer = Sprite.gameObject.layer;
        cue.sprite = book;
        cue.sortingLayerID = Sprite.sortingLayerID;
        // One order above the skill keeps the book drawn on top.
        cue.sortingOrder = Sprite.sortingOrder + 1;
        cue.transform.localScale = Vector3.one * (BookCueSize / contentRatio);
        Bounds b = skill.bounds;
        // The cue sits toward the bottom-right, at 60% of the skill's half-extents from its
        // centre.
        cue.transform.localPosition = new Vector3(
            b.center.x + b.extents.x * 0.6f,
            b.center.y - b.extents.y * 0.6f,
            0f);
    }

    IEnumerator UpdateProtectionTimerRoutine()
    {
        // Keep updating while protected
        while (IsProtected())
        {
            UpdateItemDisplayText();
            yield return _oneSecondWait;
        }

        // One last update after expiry drops the timer prefix.
        UpdateItemDisplayText();
    }

    void UpdateItemDisplayText()
    {
        // The base text is only built for items, so material drops never get a timer.
        if (_amountTextComponent == null || string.IsNullOrEmpty(_baseItemText))
        {
            return;
        }

        if (situation == drop_situation.pvp_locked && IsProtected())
        {
            // Show protection timer in red before item name
            int secondsRemaining = Mathf.CeilToInt(GetRemainingProtectionTime());
            string timeDisplay = FormatProtectionTime(secondsRemaining);
            string timerPrefix = $"<mark=#000000A0><sprite=\"ui_icons\" index=16> </mark><color=red>{timeDisplay}</color> ";

            _amountTextComponent.text = timerPrefix + _baseItemText;
        }
        else
        {
            // No protection - just item name
            _amountTextComponent.text = _baseItemText;
        }
    }

    /// <summary>
    /// 125 gives "02:05", 60 gives "01:00" and 59 gives "59s".
    /// </summary>
    string FormatProtectionTime(int totalSeconds)
    {
        if (totalSeconds >= 60)
        {
            int minutes = totalSeconds / 60;
            int seconds = totalSeconds % 60;
            // Standard min:sec format with zero padding
            return $"{minutes:00}:{seconds:00}";
        }
        else
        {
            // Under 1 minute: show seconds only
            return $"{totalSeconds}s";
        }
    }

    // Get remaining protection time in seconds (calculated locally from server's UTC expiry time)
    public float GetRemainingProtectionTime()
    {
        // An expiry of zero or less means the drop was never protected.
        if (protectionExpiresAtUtc <= 0)
            return 0f;

        // Use system clock for real UTC time (independent of Unity's frame time)
        double currentUtcTime = (System.DateTime.UtcNow - new System.DateTime(1970, 1, 1)).TotalSeconds;
        double remainingTime = protectionExpiresAtUtc - currentUtcTime;

        return remainingTime > 0 ? (float)remainingTime : 0f;
    }

    // Check if item is currently protected
    public bool IsProtected()
    {
        return GetRemainingProtectionTime() > 0;
    }
}
