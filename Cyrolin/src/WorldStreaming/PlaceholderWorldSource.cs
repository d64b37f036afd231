/*
 * Builds a grey placeholder tile world on demand from a grid json. The constructor records which
 * sector owns each grid cell, then turns each seam into an opening span stored for the cells on
 * both sides of one shared edge. Nothing is loaded or cached: GetLayers computes each 20×20 chunk
 * tile by tile through TileAt, which picks the sector's ground key or the road key, plus a blocker
 * wherever a sector edge stays closed. Overlapping cells and seams between unknown or non-touching
 * sectors are recorded in Warnings and skipped.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace WorldStreaming
{
	/// <summary>
	/// Grey placeholder world from a grid json of sectors and seams. Each sector gets its own
	/// ground key; sector edges that meet another (or no) sector are walled with blocker tiles,
	/// except where a seam opens them, and openings get road tiles.
	/// </summary>
	public sealed class PlaceholderWorldSource : IChunkSource
	{
		public const byte EmptyKey = 0;
		public const byte RoadKey = 1;
		public const byte BlockerKey = 2;
		public const byte FirstSectorKey = 10;
		public const int GroundLayer = 0;
		public const int BlockerLayer = 1;

		private const int RoadDepth = 4;
		/// <summary>
		/// Holds the sector index per grid cell, indexed [column, row]; -1 marks a cell that no
		/// sector owns.
		/// </summary>
		private int[,] _owner;
		public int Columns { get; private set; }
		public int Rows { get; private set; }
		public int SectorWidth { get; private set; }
		public int SectorHeight { get; private set; }
		public int SectorCount => _names.Count;
		/// <summary>
		/// Each opening is stored twice, once for each side of the edge, so the key count is
		/// halved.
		/// </summary>
		public int OpeningCount => _openings.Count / 2;
		public System.Collections.Generic.IReadOnlyList<string> Warnings => _warnings;

		public string[] LayerNames { get; } = { "ground", "blocker" };

		private readonly List<string> _names = new List<string>();
		private readonly List<List<ValueTuple<int, int>>> _cells = new List<List<ValueTuple<int, int>>>();
		private readonly Dictionary<string, int> _index = new Dictionary<string, int>();
		// (cell, edge char) -> opening span (inclusive), both directions, both sides.
		private readonly Dictionary<ValueTuple<int, int, char>, ValueTuple<int, int>> _openings = new Dictionary<ValueTuple<int, int, char>, ValueTuple<int, int>>();
		private readonly List<string> _warnings = new List<string>();

		public PlaceholderWorldSource(string gridJson)
		{
			if (string.IsNullOrEmpty(gridJson)) { throw new ArgumentException("World grid json is empty.", nameof(gridJson)); }
			JObject grid = JObject.Parse(gridJson);
			SectorWidth = (int)grid["sector_size"][0];
			SectorHeight = (int)grid["sector_size"][1];
			Columns = (int)grid["grid"]["cols"];
			Rows = (int)grid["grid"]["rows"];
			_owner = new int[Columns, Rows];
			for (int column = 0; column < Columns; column++)
			{
				for (int row = 0; row < Rows; row++) { _owner[column, row] = -1; }
			}

			foreach (System.Collections.Generic.KeyValuePair<string, JToken> zone in (JObject)grid["zones"])
			{
				AddSector(zone.Key, (JArray)zone.Value);
			}
			foreach (JObject seam in (JArray)grid["seams"])
			{
				ReadSeam(seam);
			}
		}

		public string SectorName(int index) { return _names[index]; }

		public int SectorAt(int col, int row)
		{
			return col >= 0 && row >= 0 && col < Columns && row < Rows ? _owner[col, row] : -1;
		}

		public bool Contains(int chunkX, int chunkY)
		{
			// A chunk is inside the world when the sector cell of its first tile is owned.
			return chunkX >= 0 && chunkY >= 0 && SectorAt(chunkX * 20 / SectorWidth, chunkY * 20 / SectorHeight) >= 0;
		}

		/// <summary>
		/// Tiles are computed on demand, so there is nothing to load or release, and a chunk is
		/// ready as soon as it lies inside the world.
		/// </summary>
		public void Request(int chunkX, int chunkY) { }

		public bool IsReady(int chunkX, int chunkY) { return Contains(chunkX, chunkY); }

		public void Release(int chunkX, int chunkY) { }

		public int[][] GetLayers(int chunkX, int chunkY)
		{
			int chunkTiles = 20;
			int[] ground = new int[chunkTiles * chunkTiles];
			int[] blocker = new int[chunkTiles * chunkTiles];
			for (int row = 0; row < chunkTiles; row++)
			{
				for (int column = 0; column < chunkTiles; column++)
				{
					ValueTuple<byte, byte> tile = TileAt(chunkX * chunkTiles + column, chunkY * chunkTiles + row);
					ground[row * chunkTiles + column] = tile.Item1;
					blocker[row * chunkTiles + column] = tile.Item2;
				}
			}
			return new[] { ground, blocker };
		}

		/// <summary>Ground and blocker key at an absolute placeholder tile.</summary>
		public ValueTuple<byte, byte> TileAt(int tileX, int tileY)
		{
			// Floor division sends negative tiles to column -1 rather than 0, where SectorAt
			// reports no owner and the tile comes out empty.
			int column = FloorDiv(tileX, SectorWidth);
			int row = FloorDiv(tileY, SectorHeight);
			int owner = SectorAt(column, row);
			if (owner < 0) { return new ValueTuple<byte, byte>(EmptyKey, EmptyKey); }
			int localX = tileX - column * SectorWidth;
			int localY = tileY - row * SectorHeight;

			// Wall where open space meets a cell of another (or no) sector, except where a seam cut it.
			bool blocked =
				EdgeBlocks(new ValueTuple<int, int, char>(column, row, 'w'), localX == 0, localY) ||
				EdgeBlocks(new ValueTuple<int, int, char>(column, row, 'e'), localX == SectorWidth - 1, localY) ||
				EdgeBlocks(new ValueTuple<int, int, char>(column, row, 'n'), localY == 0, localX) ||
				EdgeBlocks(new ValueTuple<int, int, char>(column, row, 's'), localY == SectorHeight - 1, localX);

			// A tile is road when it lies in an opening's span and within RoadDepth (4) tiles of
			// that edge. Example: a west opening spanning rows 5 to 9 makes local (2,7) and (0,7)
			// road, and (0,7) is also unwalled; (2,4) stays plain sector ground.
			bool road =
				(InSpan(new ValueTuple<int, int, char>(column, row, 'w'), localY) && localX < RoadDepth) ||
				(InSpan(new ValueTuple<int, int, char>(column, row, 'e'), localY) && localX >= SectorWidth - RoadDepth) ||
				(InSpan(new ValueTuple<int, int, char>(column, row, 'n'), localX) && localY < RoadDepth) ||
				(InSpan(new ValueTuple<int, int, char>(column, row, 's'), localX) && localY >= SectorHeight - RoadDepth);

			// Road replaces the sector's ground key. The blocker key is set separately, so an edge
			// tile outside any span keeps its sector ground with a wall on top.
			return new ValueTuple<byte, byte>(road ? RoadKey : (byte)(FirstSectorKey + owner), blocked ? BlockerKey : EmptyKey);
		}

		private bool EdgeBlocks(ValueTuple<int, int, char> side, bool onEdge, int along)
		{
			if (!onEdge) { return false; }
			ValueTuple<int, int> outside = Step(side.Item3);
			// No wall between two cells of the same sector.
			if (SectorAt(side.Item1 + outside.Item1, side.Item2 + outside.Item2) == SectorAt(side.Item1, side.Item2)) { return false; }
			return !InSpan(side, along);
		}

		private bool InSpan(ValueTuple<int, int, char> side, int along)
		{
			return _openings.TryGetValue(side, out ValueTuple<int, int> span) && along >= span.Item1 && along <= span.Item2;
		}

		private void AddSector(string name, JArray cells)
		{
			int id = _names.Count;
			_names.Add(name);
			_index[name] = id;
			List<ValueTuple<int, int>> list = new List<ValueTuple<int, int>>();
			foreach (JArray pair in cells)
			{
				int column = (int)pair[0];
				int row = (int)pair[1];
				list.Add(new ValueTuple<int, int>(column, row));
				// A rejected cell keeps its first owner, but it still joins this sector's cell
				// list, which Open later scans.
				if (SectorAt(column, row) != -1 || column < 0 || row < 0 || column >= Columns || row >= Rows)
				{
					_warnings.Add("Sector " + name + ": cell " + column + "," + row + " is outside the grid or already owned.");
					continue;
				}
				_owner[column, row] = id;
			}
			_cells.Add(list);
		}

		private void ReadSeam(JObject seam)
		{
			string a = (string)seam["a"];
			string b = (string)seam["b"];
			char edge = ((string)seam["edge"])[0];
			// The two values are the first and last tile of the opening along the edge, both
			// inclusive.
			ValueTuple<int, int> span = new ValueTuple<int, int>((int)seam["cells"][0], (int)seam["cells"][1]);
			// The connector becomes a one-cell sector of its own. The seam then opens the same
			// edge and span twice: from a into the connector, and from the connector into b.
			if (seam["connector"] is JObject connector && connector.HasValues)
			{
				string connectorId = (string)connector["id"];
				AddSector(connectorId, new JArray { connector["cell"] });
				Open(new ValueTuple<string, string>(a, connectorId), edge, span);
				Open(new ValueTuple<string, string>(connectorId, b), edge, span);
				return;
			}
			Open(new ValueTuple<string, string>(a, b), edge, span);
		}

		private void Open(ValueTuple<string, string> pair, char edge, ValueTuple<int, int> span)
		{
			if (!_index.TryGetValue(pair.Item1, out int idA) || !_index.TryGetValue(pair.Item2, out int idB))
			{
				_warnings.Add("Seam " + pair.Item1 + " -> " + pair.Item2 + ": unknown sector.");
				return;
			}
			ValueTuple<int, int> step = Step(edge);
			foreach (ValueTuple<int, int> cell in _cells[idA])
			{
				// Only the first cell of a whose neighbour in the edge direction belongs to b is
				// opened, so one seam makes one opening.
				if (SectorAt(cell.Item1 + step.Item1, cell.Item2 + step.Item2) != idB) { continue; }
				// Both sides are written so that TileAt sees the opening from either sector's
				// cell. A later seam on the same cell and edge replaces the span.
				_openings[new ValueTuple<int, int, char>(cell.Item1, cell.Item2, edge)] = span;
				_openings[new ValueTuple<int, int, char>(cell.Item1 + step.Item1, cell.Item2 + step.Item2, Opposite(edge))] = span;
				return;
			}
			_warnings.Add("Seam " + pair.Item1 + " -> " + pair.Item2 + " edge " + edge + ": no adjacent cells.");
		}

		private static ValueTuple<int, int> Step(char edge)
		{
			// Rows grow southward, so 's' steps +1 in rows, and any character other than w, e or s
			// steps north.
			return edge == 'w' ? new ValueTuple<int, int>(-1, 0) : edge == 'e' ? new ValueTuple<int, int>(1, 0) : edge == 's' ? new ValueTuple<int, int>(0, 1) : new ValueTuple<int, int>(0, -1);
		}

		private static char Opposite(char edge)
		{
			return edge == 'w' ? 'e' : edge == 'e' ? 'w' : edge == 's' ? 'n' : 's';
		}

		private static int FloorDiv(int value, int divisor)
		{
			return (int)Math.Floor((double)value / divisor);
		}
	}
}
