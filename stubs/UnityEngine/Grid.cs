// Stand-in for UnityEngine.Grid: a grid of cells for tilemaps (its cell size).
namespace UnityEngine
{
    public sealed class Grid : Behaviour
    {
        public Vector3 cellSize { get; set; } = Vector3.one;
    }
}
