using Mirror;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;


/// <summary>
/// Handles damaging fences that block horizontal or vertical movement
/// </summary>
public class aoetrigger_fence : NetworkBehaviour
{
    [Header("Effect Settings")]
    [SyncVar(hook = nameof(OnVisualFxChanged))] public AoeFenceFX visualfx;
    [SyncVar(hook = nameof(OnFenceEnabledChanged))] public bool is_fence_enabled;
    [SyncVar] public bool invert_animation_x;
    [SyncVar]
    public Vector2 fenceSize;

    // The fence animation is one tiled table cell, repeated along the fence's length;
    // invert_animation_x mirrors every tile horizontally.
    private const string EFFECT_ID = "gr_fences";

    // The tiled cell draws at 50 pixels per unit, so the cell's sheet width is its length on the field
    private const float UNITS_PER_PX = 1f / 50f;
    private const float VERTICAL_BASE_OFFSET = 0.16f;
    private const float HORIZONTAL_BASE_OFFSET = -0.05f;

    // The loop fades in when it starts and fades out when it stops
    public const float AUDIO_FADE_SECONDS = 0.15f;

    private readonly List<VfxBodyPair> _tiles = new List<VfxBodyPair>(8);

    private VfxDef _def;
    private VfxPieceDef _piece;
    private Sprite[] _back;
    private Sprite[] _front;
    private float _phase;
    private int _audioLoop;

    // A spark fence plays the electric loop three semitones higher
    public static readonly float SPARK_FENCE_PITCH = Mathf.Pow(2f, 0.25f);

    // The looped sound a fence of this type carries, and the pitch it plays at
    public static string SoundFor(AoeFenceFX fx, out float pitch)
    {
        switch (fx)
        {
            case AoeFenceFX.flamethrower_fence:
                pitch = 1f;
                return "aoe_fence_flamethrower";
            case AoeFenceFX.spark_fence:
                pitch = SPARK_FENCE_PITCH;
                return "aoe_fence_electric";
            default:
                pitch = 1f;
                return "aoe_fence_electric";
        }
    }

    // Handle of the running loop, 0 when none
    public int AudioLoopHandle => _audioLoop;

    public override void OnStartClient()
    {
        // Audio starts before the table lookup, so the loop still plays when the fence effect is
        // missing from the table.
        SyncAudio();

        _def = VfxTable.Find(EFFECT_ID);
        if (_def == null || _def.Pieces == null || _def.Pieces.Length == 0) return;

        _piece = _def.Pieces[0];

        // Every fence would otherwise step in lockstep - one tick for the whole line
        _phase = UnityEngine.Random.value * _piece.Ms * _piece.Frames / 1000f;
        VfxLibrary.Preload(_def.Family);

        BuildTiles();
    }

    public override void OnStopClient()
    {
        StopAllAudio();
        ReleaseTiles();
        base.OnStopClient();
    }

    // Stops the loop when the fence is disabled
    private void OnDisable()
    {
        StopAllAudio();
    }

    private void OnDestroy()
    {
        StopAllAudio();
        ReleaseTiles();
    }

    private void LateUpdate()
    {
        if (_tiles.Count == 0) return;
        // Frames are cleared when the fence type changes and are reloaded lazily here. If both
        // still fail to load, nothing is drawn.
        if (_back == null && _front == null) LoadFrames();
        if (_back == null && _front == null) return;

        // Example: Ms 80, 8 frames, time plus phase 1.0 s gives 12 mod 8 = frame 4.
        int frame = (int)((Time.time + _phase) * 1000f / _piece.Ms) % _piece.Frames;
        for (int i = 0; i < _tiles.Count; i++)
        {
            ShowTile(_tiles[i], frame);
        }
    }

    // The sheet row for a fence type
    public static int RowFor(AoeFenceFX fx)
    {
        switch (fx)
        {
            // Unknown types share the spark row.
            default:
            case AoeFenceFX.spark_fence:
                return 0;
            case AoeFenceFX.flamethrower_fence:
                return 1;
        }
    }

    // The run one tile covers, in world units
    public static float TileUnits()
    {
        VfxDef def = VfxTable.Find(EFFECT_ID);
        if (def == null || def.Pieces == null || def.Pieces.Length == 0) return 0f;

        return def.Pieces[0].CellW * UNITS_PER_PX;
    }

    // Cells reaching a placement's length
    public static int TileCount(float length)
    {
        float tile = TileUnits();
        // The 0.001 keeps an exact multiple from gaining a cell through float error. Example:
        // 0.64-unit cells over 3.2 give 5, over 3.21 give 6. The result is never below 1, and is 1
        // when the table has no cell.
        return tile > 0f ? Mathf.Max(1, Mathf.CeilToInt(length / tile - 0.001f)) : 1;
    }

    private void OnVisualFxChanged(AoeFenceFX oldEffect, AoeFenceFX newEffect)
    {
        visualfx = newEffect;

        // Different colored sheet loaded
        _back = null;
        _front = null;

        // A fence that switches type changes sound and pitch, so the loop restarts
        if (is_fence_enabled) SyncAudio(restart: true);
    }

    public void OnFenceEnabledChanged(bool oldValue, bool newValue)
    {
        is_fence_enabled = newValue;

        // Show or hide the tiles with the fence state
        foreach (VfxBodyPair tile in _tiles)
        {
            tile.Root.gameObject.SetActive(newValue);
        }

        SyncAudio();
    }

    // The loop runs while the fence is enabled, with the sound and pitch of its type
    internal void SyncAudio(bool restart = false)
    {
        if (!is_fence_enabled)
        {
            FadeOutAudio();
            return;
        }

        // Restarting clears the handle first, so the check below always starts a fresh loop.
        if (restart) FadeOutAudio();
        // Repeated calls while the loop is still playing start no second loop.
        if (_audioLoop != 0 && GameAudio.IsLoopPlaying(_audioLoop)) return;

        string sound = SoundFor(visualfx, out float pitch);
        _audioLoop = GameAudio.PlayLoop(sound, transform, AUDIO_FADE_SECONDS, pitch);
    }

    private void StopAllAudio()
    {
        // Teardown stops every loop owned by this transform immediately, unlike the faded stop.
        GameAudio.StopOwnedLoops(transform);
        _audioLoop = 0;
    }

    // Fades out the running loop, if any
    private void FadeOutAudio()
    {
        if (_audioLoop == 0) return;

        GameAudio.StopLoop(_audioLoop, AUDIO_FADE_SECONDS);
        _audioLoop = 0;
    }

    private void LoadFrames()
    {
        int row = RowFor(visualfx);
        _back = VfxLibrary.PieceFrames(_def, _piece, "back", row);
        _front = VfxLibrary.PieceFrames(_def, _piece, "front", row);
    }

    private void ShowTile(VfxBodyPair tile, int frame)
    {
        // A frame past a layer's sheet length leaves that layer blank.
        tile.Back.sprite = _back != null && frame < _back.Length ? _back[frame] : null;
        tile.Front.sprite = _front != null && frame < _front.Length ? _front[frame] : null;
        tile.Root.localScale = new UnityEngine.Vector3(invert_animation_x ? -1f : 1f, 1f, 1f);
    }

    private void BuildTiles()
    {
        // Releasing first keeps a rebuild from leaking pooled cells.
        ReleaseTiles();

        // A zero synced size falls back to the fixed per-type size.
        Vector2 size = fenceSize.sqrMagnitude > 0f ? fenceSize : FallbackSize(visualfx);
        // A square size counts as horizontal.
        bool horizontal = size.x >= size.y;
        float length = horizontal ? size.x : size.y;
        int count = TileCount(length);

        // One cell's length in world units, and the fence's centre
        float tile = _piece.CellW * UNITS_PER_PX;
        Vector3 centre = transform.position;

        // Horizontal cells are spread evenly so the first and last meet the fence's ends
        float step = count > 1 ? (length - tile) / (count - 1) : 0f;

        for (int i = 0; i < count; i++)
        {
            VfxBodyPair cell = VfxBodyPair.Acquire();
            cell.Root.position = horizontal
                ? new Vector3(centre.x - length * 0.5f + tile * 0.5f + i * step, centre.y + HORIZONTAL_BASE_OFFSET, 0f)
                : new Vector3(centre.x, centre.y - length * 0.5f + VERTICAL_BASE_OFFSET + i * tile, 0f);
            // New cells follow the current enabled state.
            cell.Root.gameObject.SetActive(is_fence_enabled);
            _tiles.Add(cell);
        }
    }

    private static Vector2 FallbackSize(AoeFenceFX fx)
    {
        switch (fx)
        {
            case AoeFenceFX.flamethrower_fence:
                return new Vector2(3.14f, 0.37f);
            case AoeFenceFX.spark_fence:
                return new Vector2(0.18f, 2.59f);
            default:
                return new Vector2(0.18f, 2.48f);
        }
    }

    private void ReleaseTiles()
    {
        for (int i = 0; i < _tiles.Count; i++)
        {
            VfxBodyPair.Release(_tiles[i]);
        }

        _tiles.Clear();
    }
}
