/*
 * Shows a pet or Minion on each client and keeps it near its owner. Synced fields from the server
 * drive its sprite skin and labels; for a Minion they also drive a shadow, health and experience
 * bars, and level-up motes, all built from one shared square sprite. On client start each pet
 * joins a static follower list, and it leaves on stop or destroy. That list answers which Minion
 * is an owner's first (lowest netId) and whether an owner has a non-Minion pet with a given job.
 * OnSheetReady takes the body renderer, scales it and sets up the shadow; the sync hooks redraw
 * the bars and use Invoke to hide them after a delay.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Mirror;
using TMPro;
using UnityEngine;

// One catalog pet (or Minion) standing near its owner: the sheet drives
// the sprite, and the name rides a label above it.
public class PetSystem : NetworkBehaviour
{
    /// <summary>
    /// A negative value marks the pet as a Minion (see IsMinion).
    /// </summary>
    [SyncVar]
    public int pet_UID;

    /// <summary>
    /// The catalog id; the hook swaps the skin only once the animator is in pet mode.
    /// </summary>
    [SyncVar(hook = nameof(OnPetLookChanged))]
    public int pet_ID;

    [SyncVar(hook = nameof(OnPetNameChanged))]
    public string pet_name;

    [SyncVar]
    public string pet_owner_name;

    // For a Minion: the level in thousands, then the kills toward the next one.
    [SyncVar(hook = nameof(OnExpChanged))]
    public int pet_effect;

    // For a Minion, this is health: the whole in hundreds, then what is left.
    [SyncVar(hook = nameof(OnHitsChanged))]
    public int pet_color;

    // The pet's job, as matched by OwnerHasPetJob.
    [SyncVar]
    public int pet_ability;

    /// <summary>
    /// Shows pet_name, tinted for a Minion.
    /// </summary>
    [SerializeField] public TextMeshPro pet_title_text;

    /// <summary>
    /// Shows the owner's name; it is never shown for a Minion.
    /// </summary>
    [SerializeField] public TextMeshPro pet_name_text;

    SpriteAnimatorSystem SpriteAnimatorSystem;

    /// <summary>
    /// Body scale for ordinary art; catalog entries with EnemyLayout get 2 instead.
    /// </summary>
    const float PET_ART_SCALE = 1.5f;
    /// <summary>
    /// How long a bar stays up after its last change before it is hidden.
    /// </summary>
    const float BAR_SECONDS = 3f;
    /// <summary>
    /// Bar size in art pixels, so a bar matches the pet's pixel grid.
    /// </summary>
    const int BAR_PIXELS = 24;
    const int BAR_PIXELS_HIGH = 2;

    /// <summary>
    /// One renderer per SHADOW_ROW_CUT entry, made on the first OnSheetReady and reused after that.
    /// </summary>
    SpriteRenderer[] _shadowRows;
    /// <summary>
    /// Each bar holds two renderers, the well and then the fill, made on first use by DrawBar.
    /// </summary>
    SpriteRenderer[] _hpBar;
    SpriteRenderer[] _expBar;

    const int MOTE_COUNT = 6;
    const float MOTE_SECONDS = 0.8f;
    /// <summary>
    /// Rise in world units, turned into local units in RunMotes.
    /// </summary>
    const float MOTE_RISE = 0.35f;

    SpriteRenderer[] _motes;
    /// <summary>
    /// The running mote routine, kept so that a new level-up restarts it.
    /// </summary>
    Coroutine _moteRun;

    [NonSerialized]
    public float LabelTopOffset = float.NaN;

    private void Awake()
    {
        SpriteAnimatorSystem = GetComponent<SpriteAnimatorSystem>();
        SpriteAnimatorSystem.PetSystem = this;
    }

    public override void OnStopClient()
    {
        // Leaving first keeps a departing Minion out of FirstMinion before the unsummon plays.
        LeaveFollowers();
        SpriteAnimatorSystem.PlayUnsummon();
        PlayUnsummonEffect();
        base.OnStopClient();
    }

    // Row 1 of pet_summon.
    void PlayUnsummonEffect()
    {
        PlaySharedSummon(1);
    }

    void PlaySharedSummon(int row)
    {
        PixelPetCatalog.Pet catalogPet = PixelPetCatalog.Find(pet_ID);
        // Catalog pets without EnemyLayout get no shared effect; a pet missing from the catalog
        // does. Nothing plays once the object's scene is no longer loaded.
        if ((catalogPet != null && !catalogPet.EnemyLayout) || !gameObject.scene.isLoaded)
        {
            return;
        }

        Vector3 position = transform.position;
        // Row 0 is the summon, row 1 the unsummon, placed at the pet's world position.
        var spot = new VfxSpot
        {
            Position = new Vector2(position.x, position.y),
            Anchor = VfxAnchor.World,
            Row = row
        };
        VfxPlayer.Instance.Play("pet_summon", in spot);
    }

    public bool IsMinion
    {
        get { return pet_UID < 0; }
    }

    // A player's own Minion is never hidden.
    public void ApplyNameplateVisibility(bool hidden)
    {
        bool isMinion = IsMinion;
        if (isMinion)
        {
            // For example, with hidden false and OtherNamesHidden true, someone else's Minion is
            // hidden, while the player's own stays visible.
            hidden = (hidden || MinionWindowController.OtherNamesHidden) && !IsOwnMinion();
        }

        pet_title_text.gameObject.SetActive(!hidden);
        pet_name_text.gameObject.SetActive(!hidden && !isMinion);
    }

    // Every PetSystem in the scene, inactive ones included.
    public static void RefreshNameplates()
    {
        UserConfigs configs = list_of_resourcesDB.ObjectHelper != null
            ? list_of_resourcesDB.ObjectHelper.UserConfigs
            : null;
        if (configs == null)
        {
            return;
        }

        // Finding every object in the scene is a full search, so this belongs in settings changes
        // and not in per-frame code.
        foreach (PetSystem pet in FindObjectsByType<PetSystem>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            pet.ApplyNameplateVisibility(configs.hide_pet_nameplates_);
        }
    }

    bool IsOwnMinion()
    {
        GameObject player = list_of_resourcesDB.ObjectHelper != null
            ? list_of_resourcesDB.ObjectHelper.LocalPlayerObject
            : null;
        PlayerAccountInfo account = player != null ? player.GetComponent<PlayerAccountInfo>() : null;
        // Ownership is matched by nickname string, not by any id.
        return account != null && account.PlayerNickname == pet_owner_name;
    }

    private void OnPetNameChanged(string before, string now)
    {
        if (pet_title_text != null)
        {
            pet_title_text.text = now;
        }
    }

    private void OnPetLookChanged(int before, int now)
    {
        // OnStartClient sets the skin itself, so the hook only acts after the mode has been set.
        if (before == now || SpriteAnimatorSystem == null || SpriteAnimatorSystem.Npc_type_now != SpriteAnimatorSystem.npc_type.pet)
        {
            return;
        }

        SpriteAnimatorSystem.Skin_id = now;
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        ApplyNameplateVisibility(list_of_resourcesDB.ObjectHelper.UserConfigs.hide_pet_nameplates_);
        pet_title_text.text = pet_name;
        pet_name_text.text = pet_owner_name;
        if (IsMinion)
        {
            pet_title_text.color = MINION_NAME_COLOUR;
        }
        // The mode is set before the skin, so later pet_ID changes pass the hook's check.
        SpriteAnimatorSystem.Npc_type_now = SpriteAnimatorSystem.npc_type.pet;
        SpriteAnimatorSystem.Skin_id = pet_ID;
        // Only EnemyLayout entries show a summon effect when they appear.
        if (PixelPetCatalog.Find(pet_ID)?.EnemyLayout ?? false)
        {
            PlaySharedSummon(0);
        }

        // Joins after the fields are read, because Reslot groups by pet_owner_name.
        JoinFollowers();
    }

    private void OnDestroy()
    {
        // Safe after OnStopClient: a second Remove returns false, so nothing is reslotted.
        LeaveFollowers();
    }

    // ---------------- pixel art ----------------
    //
    // Flat shapes knocked out of one shared white square.
    static Sprite Block()
    {
        return PlayerTag.Sprite("np_tag_px");
    }

    // The scale takes the texel size from the sprite itself.
    static void Size(SpriteRenderer piece, float w, float h)
    {
        // The scale divides the wanted size by the sprite's own size; a sprite 0.1 units wide that
        // needs 0.5 gets an x scale of 5.
        Vector3 size = piece.sprite.bounds.size;
        piece.transform.localScale = new Vector3(w / size.x, h / size.y, 1f);
    }

    /// <summary>
    /// Every started client pet, in join order; destroyed entries are purged in Reslot.
    /// </summary>
    static readonly List<PetSystem> Followers = new List<PetSystem>();

    // Each owner's Minion with the lowest netId.
    static readonly Dictionary<string, PetSystem> FirstMinion = new Dictionary<string, PetSystem>();

    void JoinFollowers()
    {
        if (!Followers.Contains(this))
        {
            Followers.Add(this);
        }

        Reslot(pet_owner_name);
    }

    void LeaveFollowers()
    {
        if (Followers.Remove(this))
        {
            Reslot(pet_owner_name);
        }
    }

    static void Reslot(string owner)
    {
        // Destroyed Unity objects compare equal to null, so this drops pets torn down without
        // leaving.
        Followers.RemoveAll(f => f == null);
        if (owner == null)
        {
            return;
        }

        // Among the owner's Minions, the lowest netId wins: with netIds 42 and 17, 17 is kept;
        // with none, the owner's entry is removed.
        PetSystem first = null;
        foreach (PetSystem pet in Followers)
        {
            if (pet.IsMinion && pet.pet_owner_name == owner &&
                (first == null || pet.netId < first.netId))
            {
                first = pet;
            }
        }

        if (first == null)
        {
            FirstMinion.Remove(owner);
        }
        else
        {
            FirstMinion[owner] = first;
        }
    }

    public static bool OwnerHasPetJob(string owner, int job)
    {
        if (string.IsNullOrEmpty(owner))
        {
            return false;
        }
        foreach (PetSystem pet in Followers)
        {
            // Only active, enabled, non-Minion pets count, and the first match returns.
            if (pet != null && pet.isActiveAndEnabled && !pet.IsMinion &&
                pet.pet_owner_name == owner && pet.pet_ability == job)
            {
                return true;
            }
        }
        return false;
    }

    public static PetSystem OwnMinion(string owner)
    {
        // The null test also rejects a Minion that has been destroyed but not yet reslotted.
        return !string.IsNullOrEmpty(owner) && FirstMinion.TryGetValue(owner, out PetSystem minion) && minion != null
            ? minion
            : null;
    }

    // One flat shape as a child of the given parent, cut from the shared
    // white square.
    static SpriteRenderer NewPiece(string name, Transform parent, int sortingLayer, int order)
    {
        var piece = new GameObject(name).AddComponent<SpriteRenderer>();
        // Passing false keeps the new piece's local transform as it was created, relative to its
        // parent.
        piece.transform.SetParent(parent, false);
        piece.sprite = Block();
        piece.sortingLayerID = sortingLayer;
        piece.sortingOrder = order;
        return piece;
    }

    // Sizes the body and, for a Minion, lays a shadow under its feet.
    public void OnSheetReady(SpriteRenderer body)
    {
        if (body == null)
        {
            return;
        }

        // This runs for every pet; only Minions go on past the next check.
        body.transform.localScale = Vector3.one * ((PixelPetCatalog.Find(pet_ID)?.EnemyLayout ?? false) ? 2f : PET_ART_SCALE);
        if (!IsMinion || body.sprite == null || Block() == null)
        {
            return;
        }

        Sprite sprite = body.sprite;
        float pixel = 1f / sprite.pixelsPerUnit;
        Rect preview = PixelPetCatalog.PreviewBounds(pet_ID);
        // The shadow spans 60% of the preview width, or of half the sprite width without one, and
        // is at least 8 pixels: a width of 20 gives 12, and a 32-pixel sprite with no preview
        // gives 9.6, rounded to 10.
        int shadowWidth = Mathf.Max(8, Mathf.RoundToInt((preview.width > 0f ? preview.width : sprite.rect.width / 2f) * 0.6f));
        // Turns the gap from the pivot to the preview's bottom into units; it is 0 with no
        // preview.
        float feet = (preview.height > 0f ? preview.y - sprite.pivot.y : 0f) * pixel;
        if (preview.height > 0f)
        {
            // The world height of the preview's top above the body origin, which DrawBar uses to
            // place bars.
            LabelTopOffset = body.transform.TransformPoint(0f, feet + preview.height * pixel, 0f).y - body.transform.position.y;
        }

        if (_shadowRows == null)
        {
            _shadowRows = new SpriteRenderer[SHADOW_ROW_CUT.Length];
            for (int i = 0; i < _shadowRows.Length; i++)
            {
                // One sorting step below the body, so the shadow draws under the feet.
                _shadowRows[i] = NewPiece("Minion shadow", body.transform, body.sortingLayerID, body.sortingOrder - 1);
            }
        }

        for (int row = 0; row < _shadowRows.Length; row++)
        {
            SpriteRenderer piece = _shadowRows[row];
            piece.color = SHADOW_COLOUR;
            // Rows sit at feet +1.5, +0.5, -0.5 and -1.5 pixels; with a width of 12 the cuts give
            // rows of 10, 12, 10 and 6 pixels, never under 2.
            piece.transform.localPosition = new Vector3(0f, feet + (1.5f - row) * pixel, 0f);
            Size(piece, Mathf.Max(2, shadowWidth - SHADOW_ROW_CUT[row]) * pixel, pixel);
        }

        // A Minion that is already hurt shows its bar as soon as its sheet is ready.
        ShowHealth();
    }

    // A well and a fill above the label; line 0 is health, line 1 experience.
    bool DrawBar(ref SpriteRenderer[] bar, string name, int line, float share, Color fill)
    {
        // Returns false when there is nothing to measure, so callers set no hide timers.
        SpriteRenderer body = SpriteAnimatorSystem != null ? SpriteAnimatorSystem.Body : null;
        if (body == null || body.sprite == null || Block() == null)
        {
            return false;
        }

        if (bar == null)
        {
            // Parented to this object and sorted above the title label, so bars draw over it.
            bar = new[]
            {
                NewPiece(name + " well", transform, pet_title_text.sortingLayerID, pet_title_text.sortingOrder + 1),
                NewPiece(name + " fill", transform, pet_title_text.sortingLayerID, pet_title_text.sortingOrder + 2)
            };
        }

        float pixel = ArtPixel(body);
        float width = BAR_PIXELS * pixel;
        float height = BAR_PIXELS_HIGH * pixel;
        float labelTop = float.IsNaN(LabelTopOffset)
            ? body.bounds.max.y
            : body.transform.position.y + LabelTopOffset;
        float y = (labelTop - transform.position.y + 0.18f) / transform.lossyScale.y + line * 3 * pixel;
        share = Mathf.Clamp01(share);
        bar[0].color = BAR_WELL;
        bar[1].color = fill;
        bar[0].transform.localPosition = new Vector3(0f, y, 0f);
        // The fill shifts left by half the missing width, so its left edge meets the well's: at 24
        // pixels and share 0.5, the 12-pixel fill is centred at -6 and spans -12 to 0.
        bar[1].transform.localPosition = new Vector3(-width * (1f - share) / 2f, y, 0f);
        Size(bar[0], width, height);
        // At least one pixel wide, so an empty bar still shows a sliver.
        Size(bar[1], Mathf.Max(pixel, width * share), height);
        foreach (SpriteRenderer piece in bar)
        {
            piece.gameObject.SetActive(true);
        }
        return true;
    }

    // One art pixel of the body, in this object's local units.
    float ArtPixel(SpriteRenderer body)
    {
        // For example, a body scale of 1.5, 16 pixels per unit and a parent scale of 1 give
        // 0.09375.
        return body.transform.lossyScale.x / (body.sprite.pixelsPerUnit * transform.lossyScale.x);
    }

    public static float HealthShare(int code)
    {
        if (code >= 100)
        {
            // The code is the whole times 100 plus what is left: 1007 gives 7 / 10 = 0.7; a code
            // below 100 counts as full.
            return Mathf.Clamp01((float)(code % 100) / (code / 100));
        }
        return 1f;
    }

    public static Color HealthColour(float share)
    {
        // At or above 30%, green; below, red.
        return share >= 0.3f ? PlayerTag.HpGreen : PlayerTag.HpRed;
    }

    private void OnHitsChanged(int before, int now)
    {
        ShowHealth();
    }

    // A full bar only shows while it is already up, then fades out.
    void ShowHealth()
    {
        if (!IsMinion || pet_color <= 0)
        {
            return;
        }

        float share = HealthShare(pet_color);
        bool showing = _hpBar != null && _hpBar[0].gameObject.activeSelf;
        // A full value pops up no bar; if a bar is already showing, it is redrawn full and hidden
        // after BAR_SECONDS.
        if (share >= 1f && !showing)
        {
            return;
        }

        if (!DrawBar(ref _hpBar, "Minion health", 0, share, HealthColour(share)))
        {
            return;
        }

        // While health is below full, no new hide is scheduled, so the bar stays up.
        CancelInvoke(nameof(HideHealth));
        if (share >= 1f)
        {
            Invoke(nameof(HideHealth), BAR_SECONDS);
        }
    }

    void HideHealth()
    {
        if (_hpBar != null)
        {
            foreach (SpriteRenderer piece in _hpBar)
            {
                piece.gameObject.SetActive(false);
            }
        }
    }

    // ---------------- experience ----------------

    public static float ExpShare(int code)
    {
        if (code / 1000 < 100)
        {
            // The code is the level times 1000 plus kills: 5250 is level 5 with 250 kills, divided
            // by the kills that level needs. Level 100 and above show full.
            return Mathf.Clamp01((float)(code % 1000) / MinionRules.KillsToNextLevel(code / 1000));
        }
        return 1f;
    }

    // Only the owner sees the experience bar, and only when it grows.
    private void OnExpChanged(int before, int now)
    {
        // Skips the first value (before at 0 or less), any decrease, and anyone who is not the
        // owner.
        if (!IsMinion || before <= 0 || now <= before || !IsOwnMinion())
        {
            return;
        }

        // A level-up shows a full bar rather than the small share of the new level.
        float share = now / 1000 > before / 1000 ? 1f : ExpShare(now);
        if (!DrawBar(ref _expBar, "Minion exp", 1, share, MINION_NAME_COLOUR))
        {
            return;
        }

        CancelInvoke(nameof(HideExpBar));
        // Each gain restarts the timer, so the bar hides BAR_SECONDS after the last gain.
        Invoke(nameof(HideExpBar), BAR_SECONDS);
        SpriteRenderer body = SpriteAnimatorSystem.Body;
        if (now / 1000 > before / 1000)
        {
            LevelUpMotes(body, ArtPixel(body));
        }
    }

    void LevelUpMotes(SpriteRenderer body, float pixel)
    {
        if (_motes == null)
        {
            _motes = new SpriteRenderer[MOTE_COUNT];
            for (int i = 0; i < MOTE_COUNT; i++)
            {
                // Motes sort one step above the body.
                _motes[i] = NewPiece("Minion level mote", transform, body.sortingLayerID, body.sortingOrder + 1);
            }
        }

        if (_moteRun != null)
        {
            // A second level-up during the motes restarts them from the beginning.
            StopCoroutine(_moteRun);
        }
        _moteRun = StartCoroutine(RunMotes(pixel));
    }

    // Motes spread across the bar's width rise and fade, in three staggered waves.
    IEnumerator RunMotes(float pixel)
    {
        float halfWidth = BAR_PIXELS * pixel / 2f;
        for (int i = 0; i < MOTE_COUNT; i++)
        {
            Size(_motes[i], 2f * pixel, 2f * pixel);
            _motes[i].gameObject.SetActive(true);
        }

        for (float t = 0f; t < MOTE_SECONDS; t += Time.deltaTime)
        {
            float progress = t / MOTE_SECONDS;
            for (int i = 0; i < MOTE_COUNT; i++)
            {
                // Delays of 0, 0.12 and 0.24, so motes i and i+3 rise in the same wave.
                float delay = i % 3 * 0.12f;
                // Progress is spread over the time left after the delay: with delay 0.24 and
                // progress 0.62, rise is 0.5.
                float rise = Mathf.Clamp01((progress - delay) / (1f - delay));
                // Six motes are spaced at fifths of the bar's width, from the left edge to the
                // right.
                float x = Mathf.Lerp(-halfWidth, halfWidth, i / (MOTE_COUNT - 1f));
                _motes[i].transform.localPosition = new Vector3(x, rise * MOTE_RISE / transform.lossyScale.y, 0f);
                Color colour = MOTE_COLOUR;
                // The alpha swells and fades, peaking at 0.85 halfway through the rise.
                colour.a = rise <= 0f ? 0f : Mathf.Sin(rise * Mathf.PI) * 0.85f;
                _motes[i].color = colour;
            }
            // Waits one frame; t then grows by that frame's deltaTime.
            yield return null;
        }

        // The last frame may stop short of a full rise, so the motes are hidden here.
        foreach (SpriteRenderer mote in _motes)
        {
            mote.gameObject.SetActive(false);
        }
        _moteRun = null;
    }

    void HideExpBar()
    {
        if (_expBar != null)
        {
            foreach (SpriteRenderer piece in _expBar)
            {
                piece.gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Also used as the fill colour of the experience bar.
    /// </summary>
    static readonly Color32 MINION_NAME_COLOUR = new Color32(255, 196, 120, 255);

    static readonly Color32 SHADOW_COLOUR = new Color32(50, 67, 67, 220);

    static readonly Color32 BAR_WELL = new Color32(50, 67, 67, 255);

    // How many pixels narrower each shadow row is than the full width.
    static readonly int[] SHADOW_ROW_CUT = { 2, 0, 2, 6 };

    static readonly Color32 MOTE_COLOUR = new Color32(214, 186, 132, 255);
}
