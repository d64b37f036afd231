// Stand-in for UnityEngine.Grid: a grid of cells for tilemaps; converts between cells and positions.
namespace UnityEngine
{
    public sealed class Grid : Behaviour
    {
        public Vector3 cellSize { get; set; } = Vector3.one;

        public Vector3 cellGap { get; set; }

        Vector3 Step => cellSize + cellGap;

        public Vector3 CellToLocal(Vector3Int cellPosition) => Vector3.Scale(cellPosition, Step);

        public Vector3Int LocalToCell(Vector3 localPosition)
        {
            Vector3 s = Step;
            return new Vector3Int(Mathf.FloorToInt(localPosition.x / s.x), Mathf.FloorToInt(localPosition.y / s.y),
                s.z == 0f ? 0 : Mathf.FloorToInt(localPosition.z / s.z));
        }

        public Vector3 CellToWorld(Vector3Int cellPosition) => transform.TransformPoint(CellToLocal(cellPosition));

        public Vector3Int WorldToCell(Vector3 worldPosition) => LocalToCell(transform.InverseTransformPoint(worldPosition));

        public Vector3 GetCellCenterLocal(Vector3Int position) => CellToLocal(position) + cellSize * 0.5f;

        public Vector3 GetCellCenterWorld(Vector3Int position) => transform.TransformPoint(GetCellCenterLocal(position));
    }
}
