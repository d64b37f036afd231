using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A minimap dot for the object it sits on. Every enabled marker is listed in All, which the
/// minimap picture is built from. The dot follows the visibility of the object's sprite and has
/// either the fixed colour given to Add or the sprite's colour.
/// </summary>
public sealed class MinimapMarker : MonoBehaviour
{
    /// <summary>Dot colour of the symbols found in a scene.</summary>
    public static readonly Color32 SceneColour = new Color32(250, 210, 70, 255);
    /// <summary>Dot colour for nodes.</summary>
    public static readonly Color32 NodeColour = new Color32(70, 220, 210, 255);

    /// <summary>Every enabled marker, what the picture is built from.</summary>
    public static readonly List<MinimapMarker> All = new List<MinimapMarker>();

    private SpriteRenderer source;
    private Color32 fixedColour;

    /// <summary>Whether the marked sprite is shown right now; a marker without a sprite always is.</summary>
    public bool Visible => source == null || source.enabled;
    /// <summary>
    /// A fixed colour from Add always wins. A marker with neither a fixed colour nor a sprite uses
    /// the default Color32.
    /// </summary>
    public Color32 Colour => hasFixedColour || source == null ? fixedColour : source.color;
    /// <summary>Whether this marker belongs to the given sprite.</summary>
    public bool IsFor(SpriteRenderer renderer) => renderer != null && source == renderer;

    private bool hasFixedColour;

    /// <summary>Marks an object with a dot of a fixed colour, reusing its marker if it already
    /// has one.</summary>
    public static MinimapMarker Add(GameObject target, Color32 colour)
    {
        var marker = target.GetComponent<MinimapMarker>();
        if (marker == null) marker = target.AddComponent<MinimapMarker>();
        // Calling Add on an object that already has a marker overrides that marker's colour.
        marker.fixedColour = colour;
        marker.hasFixedColour = true;
        return marker;
    }

    /// <summary>
    /// The sprite is looked up once, so a SpriteRenderer added later is not followed.
    /// </summary>
    private void Awake() => source = GetComponent<SpriteRenderer>();
    /// <summary>
    /// All changes with the enable state, so a disabled marker is never drawn.
    /// </summary>
    private void OnEnable() => All.Add(this);
    private void OnDisable() => All.Remove(this);
}
