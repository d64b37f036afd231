// Stand-in for the 2D tilemap extras' UnityEngine.Tilemaps.AnimatedTile: a tile that cycles through sprites.
namespace UnityEngine.Tilemaps
{
    public class AnimatedTile : TileBase
    {
        public Sprite[] Frames { get; set; }
        public float FramesPerSecond { get; set; } = 1f;
    }
}
