// Stand-in for the tilemap package's UnityEngine.Tilemaps.Tile: a tile drawn with one sprite, with or without a collider.
namespace UnityEngine.Tilemaps
{
    public class Tile : TileBase
    {
        public enum ColliderType
        {
            None,
            Sprite,
            Grid,
        }

        public Sprite sprite { get; set; }
        public Matrix4x4 transform { get; set; } = Matrix4x4.identity;
        public ColliderType colliderType { get; set; } = ColliderType.Sprite;

        internal override bool HasCollider => colliderType != ColliderType.None;
    }
}
