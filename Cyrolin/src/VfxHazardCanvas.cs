/*
 * Callers bracket each frame with Begin and End and call Quad once per sprite. Quad hands out
 * quads in order, reusing those from earlier frames before acquiring more from the slots. Release
 * resets every quad held, returns it to the slots and empties the roster; the next Begin then
 * starts from nothing.
 */
using UnityEngine;

// Draws hazard pieces on recycled sprite quads, in one of four draw orders, snapped to the pixel grid. Quads are taken lazily and reused frame after frame; the ones a frame leaves unused are hidden.
public sealed class VfxHazardCanvas
{
    /// <summary>
    /// The value indexes both layerIds and LayerOrders. Back and Front share a sorting layer and
    /// differ only by order.
    /// </summary>
    public enum Layer : byte
    {
        Ground = 0,
        Back = 1,
        Front = 2,
        Above = 3
    }

    public struct Pose
    {
        public Vector2 Position;
        public float Rotation;
        public Vector2 Scale;
        public float Alpha;
    }

    // Positions snap to a grid of 1/50 unit.
    private const float PIXEL_SNAP = 50f;

    private static int[] layerIds;

    private readonly VfxSlots slots;
    private readonly System.Collections.Generic.List<SpriteRenderer> used = new System.Collections.Generic.List<SpriteRenderer>(16);
    /// <summary>
    /// The number of quads handed out since Begin; End hides the quads from this index on.
    /// </summary>
    private int count;

    public VfxHazardCanvas(VfxSlots slots)
    {
        this.slots = slots;
    }

    // Starts this frame's roster; quads the frame does not reuse are hidden at End.
    public void Begin()
    {
        count = 0;
    }
    public void Quad(Sprite sprite, in Pose pose, Layer layer, bool light = false)
    {
        // A null sprite consumes no quad.
        if (sprite == null) return;

        SpriteRenderer quad = Next();
        // When the slots have no quad left, the draw is skipped without an error.
        if (quad == null) return;

        int[] layers = LayerIds();
        quad.sprite = sprite;
        // The light material is used only when light is asked for and the library has one;
        // otherwise the slots' default material is used.
        quad.sharedMaterial = light && VfxLibrary.LightMaterial != null ? VfxLibrary.LightMaterial : slots.DefaultMaterial;
        quad.color = new Color(1f, 1f, 1f, pose.Alpha);
        quad.sortingLayerID = layers[(int)layer];
        // A light quad sorts one step above the others on its layer, so it covers them.
        quad.sortingOrder = LayerOrders[(int)layer] + (light ? 1 : 0);

        // Zero scale means 1, so a default Pose draws unscaled.
        float scaleX = pose.Scale.x == 0f ? 1f : pose.Scale.x;
        float scaleY = pose.Scale.y == 0f ? 1f : pose.Scale.y;
        Transform quadTransform = quad.transform;
        quadTransform.localScale = new Vector3(scaleX, scaleY, 1f);
        // Example of snapping: x 1.234 becomes Round(61.7) = 62, then 62/50 = 1.24; z is always 0.
        quadTransform.SetPositionAndRotation(new Vector3(
            Mathf.Round(pose.Position.x * PIXEL_SNAP) / PIXEL_SNAP,
            Mathf.Round(pose.Position.y * PIXEL_SNAP) / PIXEL_SNAP,
            0f),
            Quaternion.Euler(0f, 0f, pose.Rotation));
        quad.enabled = true;
    }
    public void End()
    {
        // Quads left over are only disabled and stay in the list for the next frame.
        for (int i = count; i < used.Count; i++)
        {
            if (used[i] != null) used[i].enabled = false;
        }
    }
    public void Release()
    {
        for (int i = 0; i < used.Count; i++)
        {
            SpriteRenderer quad = used[i];
            if (quad == null) continue;

            // Each quad is enabled and its scale and rotation reset before it goes back, so it
            // returns in a neutral state.
            quad.enabled = true;
            quad.transform.localScale = Vector3.one;
            quad.transform.rotation = Quaternion.identity;
            slots.Release(quad);
        }
        used.Clear();
        count = 0;
    }

    private SpriteRenderer Next()
    {
        // Quads from earlier frames are reused in order before any new one is acquired.
        if (count < used.Count) return used[count++];

        SpriteRenderer quad = slots.Acquire();
        if (quad == null) return null;
        used.Add(quad);
        count++;
        return quad;
    }
    private static int[] LayerIds()
    {
        if (layerIds != null) return layerIds;
        // Built once on first use, in Layer order.
        layerIds = new[]
        {
            SortingLayer.NameToID("Default"),
            SortingLayer.NameToID("PlayerEnem"),
            SortingLayer.NameToID("PlayerEnem"),
            SortingLayer.NameToID("AlwaysAbovePlayer")
        };
        return layerIds;
    }

    /// <summary>
    /// Sorting orders by Layer: Ground 6 on Default, Back -1 and Front 1 on PlayerEnem, Above 50 on
    /// AlwaysAbovePlayer.
    /// </summary>
    private static readonly int[] LayerOrders = { 6, -1, 1, 50 };
}
