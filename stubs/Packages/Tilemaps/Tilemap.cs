// Stand-in for the tilemap package's UnityEngine.Tilemaps.Tilemap: tiles painted on the cells of its grid.
using System.Collections.Generic;

namespace UnityEngine.Tilemaps
{
    public class Tilemap : Behaviour
    {
        readonly Dictionary<Vector3Int, TileBase> m_Tiles = new Dictionary<Vector3Int, TileBase>();

        public Color color { get; set; } = Color.white;

        public Vector3 tileAnchor { get; set; } = new Vector3(0.5f, 0.5f, 0f);

        public Grid layoutGrid => GetComponentInParent<Grid>();

        // The cells the tilemap spans; CompressBounds shrinks them to the painted cells.
        public BoundsInt cellBounds { get; private set; }

        // The cell bounds in the tilemap's local space.
        public Bounds localBounds
        {
            get
            {
                Vector3 cell = CellSize;
                BoundsInt b = cellBounds;
                Vector3 min = Vector3.Scale(b.min, cell), max = Vector3.Scale(b.max, cell);
                return new Bounds((min + max) / 2f, max - min);
            }
        }

        Vector3 CellSize => layoutGrid != null ? layoutGrid.cellSize : Vector3.one;

        internal IEnumerable<KeyValuePair<Vector3Int, TileBase>> Tiles => m_Tiles;

        // Paints the block's cells in x, then y, then z order; a null tile clears its cell. The bounds grow to hold the block.
        public void SetTilesBlock(BoundsInt position, TileBase[] tileArray)
        {
            int i = 0;
            for (int z = position.zMin; z < position.zMax; z++)
                for (int y = position.yMin; y < position.yMax; y++)
                    for (int x = position.xMin; x < position.xMax && i < tileArray.Length; x++, i++)
                    {
                        var cell = new Vector3Int(x, y, z);
                        if (tileArray[i] != null) m_Tiles[cell] = tileArray[i];
                        else m_Tiles.Remove(cell);
                    }
            BoundsInt b = cellBounds;
            if (b.size == Vector3Int.zero) cellBounds = position;
            else
            {
                Vector3Int min = Vector3Int.Min(b.min, position.min), max = Vector3Int.Max(b.max, position.max);
                cellBounds = new BoundsInt(min, max - min);
            }
        }

        public void CompressBounds()
        {
            if (m_Tiles.Count == 0)
            {
                cellBounds = new BoundsInt();
                return;
            }
            Vector3Int min = default, max = default;
            bool first = true;
            foreach (Vector3Int cell in m_Tiles.Keys)
            {
                min = first ? cell : Vector3Int.Min(min, cell);
                max = first ? cell : Vector3Int.Max(max, cell);
                first = false;
            }
            cellBounds = new BoundsInt(min, max - min + Vector3Int.one);
        }
    }
}
