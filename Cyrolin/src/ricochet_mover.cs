/*
 * Draws a networked projectile on each client and plays a burst when it bounces. On client start
 * it looks up the effect, fixes the row from spark_type and takes a front slot and a light slot
 * from VfxPlayer's pool. Each LateUpdate loads frames if still missing, applies the light material
 * and updates the heading from the movement since the last frame. It then draws the current
 * animation frame on both slots at the projectile's position. The slots go back to the pool on
 * client stop or destroy.
 */
using Mirror;
using UnityEngine;

// Ricochet Spark - the travelling projectile. One script, three flying rows picked by the lane the
// server sets: lane 0 normal / 1 critical / 2 elemental. The sprite turns with travel heading,
// and a change of heading (ricochet off a wall) plays the burst once.
public class ricochet_mover : NetworkBehaviour
{
    const string EFFECT_ID = "gr_ricochet";
    const float ART_RADIUS = 0.4f;
    const float BOUNCE_DOT = 0.6f; // cos(53 deg): accepts same-wall 30 deg wobble, catches bounces

    [Header("Network")]
    [SyncVar] public int spark_type;   // lane, 0 normal / 1 critical / 2 elemental
    [SyncVar] public float spark_radius; // unity units; 0 = authoring scale

    VfxDef _def;
    VfxPieceDef _fly;
    int _row;             // active lane row
    Sprite[] _front;
    Sprite[] _light;
    SpriteRenderer _frontSlot;
    SpriteRenderer _lightSlot;
    Material _lightDefaultMaterial;
    /// <summary>
    /// Position seen on the previous LateUpdate, first set at client start.
    /// </summary>
    Vector3 _last;
    /// <summary>
    /// Stays zero until the first step above Min_Step, so the first real movement can never count
    /// as a bounce.
    /// </summary>
    Vector2 _direction;
    float _angle;
    /// <summary>
    /// Start of the animation clock used to pick frames.
    /// </summary>
    float _born;

    public override void OnStartClient()
    {
        _def = VfxTable.Find(EFFECT_ID);
        // When the effect is missing, no slots are acquired, and LateUpdate then returns at once
        // because _frontSlot is null.
        if (_def == null || _def.Pieces == null || _def.Pieces.Length == 0)
            return;
        _fly = _def.Pieces[0];
        // The row is fixed here; later changes to spark_type do not change it.
        _row = RowFor(spark_type);
        VfxLibrary.Preload(_def.Family);
        _frontSlot = NewSlot(0);
        _lightSlot = NewSlot(1);
        // Keeps the slot's own material so ReleaseSlots can put it back before the slot returns to
        // the pool.
        if (_lightSlot != null)
            _lightDefaultMaterial = _lightSlot.sharedMaterial;
        _last = transform.position;
        _born = Time.time;
    }

    public override void OnStopClient()
    {
        ReleaseSlots();
        base.OnStopClient();
    }

    void OnDestroy()
    {
        ReleaseSlots();
    }

    void LateUpdate()
    {
        if (_frontSlot == null)
            return;
        // Frames are loaded on the first frame drawn, and loading is retried while the front array
        // is still null.
        if (_front == null)
            LoadFrames();
        ApplyLightMaterial();
        var position = transform.position;
        Track(position);
        _last = position;
        // Elapsed milliseconds divided by the frame duration, wrapped by the frame count. With Ms
        // 50 and 6 frames, 0.37 s gives 7.4, then 7, then frame 1.
        int frame = (int)((Time.time - _born) * 1000f / _fly.Ms) % _fly.Frames;
        Draw(_frontSlot, _front, frame, position);
        Draw(_lightSlot, _light, frame, position);
    }

    /// <summary>
    /// Any value other than 1 or 2 falls back to row 0.
    /// </summary>
    public static int RowFor(int sparkType)
    {
        switch (sparkType)
        {
            case 1: return 1;
            case 2: return 2;
            default: return 0;
        }
    }

    void LoadFrames()
    {
        _front = VfxLibrary.PieceFrames(_def, _fly, "front", _row);
        _light = VfxLibrary.PieceFrames(_def, _fly, "light", _row);
    }

    void ApplyLightMaterial()
    {
        var lightMaterial = VfxLibrary.LightMaterial;
        if (_lightSlot != null && lightMaterial != null && _lightSlot.sharedMaterial != lightMaterial)
            _lightSlot.sharedMaterial = lightMaterial;
    }

    // Heading + bounce in one. A heading change wider than BOUNCE_DOT is a ricochet, not a jitter.
    void Track(Vector3 position)
    {
        var step = new Vector2(position.x - _last.x, position.y - _last.y);
        // Steps under Min_Step keep the previous heading and angle, so a nearly stationary
        // projectile does not jitter or count as a bounce.
        if (step.magnitude < Min_Step)
            return;
        var heading = step.normalized;
        if (_direction != Vector2.zero && Vector2.Dot(_direction, heading) < BOUNCE_DOT)
            PlayBounce(position);
        _direction = heading;
        _angle = Mathf.Atan2(heading.y, heading.x) * Mathf.Rad2Deg;
    }
    const float Min_Step = 0.002f;

    void PlayBounce(Vector3 position)
    {
        var spot = new VfxSpot { Position = new Vector2(position.x, position.y), Anchor = VfxAnchor.World, Row = _row };
        VfxPlayer.Instance.Play(EFFECT_ID, in spot, -1f);
    }

    void Draw(SpriteRenderer slot, Sprite[] frames, int frame, Vector3 position)
    {
        if (slot == null)
            return;
        // A frame that is missing or out of range disables the slot for this LateUpdate, and it
        // comes back once a frame exists.
        bool has = frames != null && frame < frames.Length && frames[frame] != null;
        slot.enabled = has;
        if (!has)
            return;
        slot.sprite = frames[frame];
        // Scales by the synced radius over the art radius, so 0.8 draws at 2x. A radius of zero or
        // less keeps the authored size.
        slot.transform.localScale = Vector3.one * (spark_radius > 0f ? spark_radius / ART_RADIUS : 1f);
        slot.transform.SetPositionAndRotation(
            new Vector3(position.x, position.y, 0f), Quaternion.Euler(0f, 0f, _angle));
    }

    /// <summary>
    /// Order 0 is the front layer and 1 the light layer above it. Slots start disabled until Draw
    /// has a frame.
    /// </summary>
    static SpriteRenderer NewSlot(int order)
    {
        var slot = VfxPlayer.Instance.Slots.Acquire();
        if (slot == null)
            return null;
        slot.sortingLayerName = "PlayerEnem";
        slot.sortingOrder = order;
        slot.enabled = false;
        return slot;
    }

    /// <summary>
    /// Turns the slot back on and clears its rotation before handing it back to the pool.
    /// </summary>
    static void CleanAndRelease(SpriteRenderer slot)
    {
        slot.enabled = true;
        slot.transform.rotation = Quaternion.identity;
        VfxPlayer.Instance.Slots.Release(slot);
    }

    /// <summary>
    /// Nulling both fields turns the second call into a no-op when OnStopClient and OnDestroy both
    /// run, so no slot is released twice.
    /// </summary>
    void ReleaseSlots()
    {
        if (_lightSlot != null)
        {
            _lightSlot.sharedMaterial = _lightDefaultMaterial;
            CleanAndRelease(_lightSlot);
        }
        if (_frontSlot != null)
            CleanAndRelease(_frontSlot);
        _frontSlot = null;
        _lightSlot = null;
    }
}
