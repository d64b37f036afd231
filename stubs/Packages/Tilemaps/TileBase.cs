// Stand-in for the tilemap package's UnityEngine.Tilemaps.TileBase: the base of tile assets a tilemap paints.
namespace UnityEngine.Tilemaps
{
    public abstract class TileBase : ScriptableObject
    {
        // Whether a collider shape is made for a cell painted with this tile.
        internal virtual bool HasCollider => false;
    }
}
