using UnityEngine;

/// <summary>
/// The current scene's minimap picture and the world position of its bottom left pixel. On load
/// it marks the scene's small sprites on the minimap layer with a dot.
/// </summary>
public sealed class MinimapPicture : MonoBehaviour
{
    /// <summary>The minimap-only layer.</summary>
    private const int MarkerLayer = 12;
    /// <summary>Sprites at least this wide in world units are scenery, not a symbol.</summary>
    private const float MaxSymbolWorldSize = 12f;

    public static MinimapPicture Current { get; private set; }

    /// <summary>The map picture; it is read, never changed.</summary>
    public Texture2D picture;
    /// <summary>World position of the picture's own bottom left pixel.</summary>
    public Vector2 worldMin;

    /// <summary>Every map symbol of the scene, active or not, gets a dot unless it already has a
    /// marker.</summary>
    private void Awake()
    {
        // Every root of the scene is searched, including inactive objects, so hidden symbols get
        // their dot ready.
        foreach (var root in gameObject.scene.GetRootGameObjects())
        {
            foreach (var sprite in root.GetComponentsInChildren<SpriteRenderer>(true))
            {
                // A marker that is already present keeps its own colour.
                if (IsMarkerSymbol(sprite) && sprite.GetComponent<MinimapMarker>() == null)
                    MinimapMarker.Add(sprite.gameObject, MinimapMarker.SceneColour);
            }
        }
    }

    /// <summary>
    /// For example, a sprite 4 units wide at scale 2 measures 8 and counts as a symbol. At scale -3
    /// it measures 12 and does not, since Abs lets mirrored sprites count by size.
    /// </summary>
    public static bool IsMarkerSymbol(SpriteRenderer renderer) =>
        renderer.gameObject.layer == MarkerLayer && renderer.sprite != null &&
        renderer.sprite.bounds.size.x * Mathf.Abs(renderer.transform.lossyScale.x) < MaxSymbolWorldSize;

    private void OnEnable() => Current = this;
    /// <summary>
    /// Current is cleared only if it is still this picture, so a newer picture enabled before this
    /// one disables is kept.
    /// </summary>
    private void OnDisable() { if (Current == this) Current = null; }
}
