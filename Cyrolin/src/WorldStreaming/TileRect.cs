using System;

namespace WorldStreaming
{
	/// <summary>
	/// Rectangle in tile units, used for loads and streaming.
	/// Overlaps treats the edges as exclusive.
	/// </summary>
	public readonly struct TileRect
	{
		public readonly float XMin, YMin, XMax, YMax;

		public TileRect(float xMin, float yMin, float xMax, float yMax)
		{
			XMin = xMin;
			YMin = yMin;
			XMax = xMax;
			YMax = yMax;
		}

		public float CenterX => (XMin + XMax) * 0.5f;
		public float CenterY => (YMin + YMax) * 0.5f;

		public TileRect Expand(float tiles)
		{
			return new TileRect(XMin - tiles, YMin - tiles, XMax + tiles, YMax + tiles);
		}

		public bool Overlaps(TileRect other)
		{
			// Strict comparisons, so rects that only share an edge do not overlap.
			return XMin < other.XMax && XMax > other.XMin && YMin < other.YMax && YMax > other.YMin;
		}

		/// <summary>The chunk's bounds in tiles.</summary>
		public static TileRect OfChunk(int chunkX, int chunkY, int chunkTiles)
		{
			return new TileRect(chunkX * chunkTiles, chunkY * chunkTiles, (chunkX + 1) * chunkTiles, (chunkY + 1) * chunkTiles);
		}

		/// <summary>Inclusive chunk range the rect touches; the max edges are exclusive.</summary>
		public (int minX, int minY, int maxX, int maxY) ChunkRange(int chunkTiles)
		{
			// With 20-tile chunks, XMin 0 and XMax 20 give chunks 0..0. XMax 20.5 gives 0..1, and
			// XMin -0.5 starts at chunk -1.
			return new ValueTuple<int, int, int, int>((int)Math.Floor(XMin / chunkTiles), (int)Math.Floor(YMin / chunkTiles), (int)Math.Ceiling(XMax / chunkTiles) - 1, (int)Math.Ceiling(YMax / chunkTiles) - 1);
		}
	}
}
