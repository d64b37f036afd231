// Stand-in for the tilemap package's UnityEngine.Tilemaps.TilemapCollider2D: one collider shape per painted cell whose
// tile has a collider.
namespace UnityEngine.Tilemaps
{
    [RequireComponent(typeof(Tilemap))]
    public class TilemapCollider2D : Collider2D
    {
        public int shapeCount { get; private set; }

        public void ProcessTilemapChanges()
        {
            int shapes = 0;
            foreach (var pair in GetComponent<Tilemap>().Tiles)
                if (pair.Value.HasCollider) shapes++;
            shapeCount = shapes;
        }
    }
}
