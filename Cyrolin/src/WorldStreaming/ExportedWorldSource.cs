/*
 * Streams a pre-exported tile world from a folder. The constructor reads manifest.json once and
 * builds the tile palette, a map from tile id to surface, the ground layer indices and an index of
 * manifest chunk entries keyed by chunk coordinates. Request reads every file listed for a chunk,
 * merges them into one grid per layer, and retains the atlas pages its tiles, props and manifest
 * entries need; Release hands those pages back. GetLayers and TryGetSurfaceAt only read chunks
 * that Request has stored, so callers request first and check IsReady.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace WorldStreaming
{
	/// <summary>Exported world read from a folder with a manifest and per-chunk files. Chunks are loaded on request; their atlas pages are retained until the chunk is released.</summary>
	public sealed class ExportedWorldSource : IChunkSource, IDisposable
	{
		private readonly string _folder;
		/// <summary>
		/// A chunk may appear in several manifest entries; all of them are kept and merged on load.
		/// </summary>
		private readonly Dictionary<ValueTuple<int, int>, List<ExportManifest.Chunk>> _index = new Dictionary<ValueTuple<int, int>, List<ExportManifest.Chunk>>();
		private readonly Dictionary<ValueTuple<int, int>, LoadedChunk> _loaded = new Dictionary<ValueTuple<int, int>, LoadedChunk>();
		private readonly Dictionary<int, GroundSurfaceType> _tileSurfaces = new Dictionary<int, GroundSurfaceType>();
		private readonly int[] _groundLayers;
		/// <summary>Folder with manifest.json.</summary>
		public string Folder => _folder;
		public ExportManifest Manifest { get; }

		public string[] LayerNames => Manifest.layers;

		public ExportedTilePalette Palette { get; }

		public Vector2 Anchor => new Vector2(Manifest.anchor[0], Manifest.anchor[1]);

		public ExportedWorldSource(string folder)
		{
			if (string.IsNullOrEmpty(folder)) { throw new ArgumentException("Export folder is empty.", nameof(folder)); }
			_folder = folder;
			Manifest = ExportManifest.Parse(File.ReadAllText(Path.Combine(folder, "manifest.json")));
			Palette = new ExportedTilePalette(folder, Manifest);
			foreach (ExportManifest.TileRecord record in Manifest.tiles) { _tileSurfaces[record.id] = GroundSurface.ParseSurface(record.surface); }
			// The ground read goes down the layer stack; the collision and above layers are not ground.
			List<int> groundLayers = new List<int>(LayerNames.Length);
			for (int i = 0; i < LayerNames.Length; i++)
			{
				string layer = LayerNames[i];
				if (!string.Equals(layer, "collision", StringComparison.OrdinalIgnoreCase) && !string.Equals(layer, "above", StringComparison.OrdinalIgnoreCase))
				{
					groundLayers.Add(i);
				}
			}
			_groundLayers = groundLayers.ToArray();

			foreach (ExportManifest.Chunk entry in Manifest.chunks)
			{
				ValueTuple<int, int> key = new ValueTuple<int, int>(entry.cx, entry.cy);
				if (!_index.TryGetValue(key, out List<ExportManifest.Chunk> entries))
				{
					_index.Add(key, entries = new List<ExportManifest.Chunk>());
				}
				entries.Add(entry);
			}
		}

		public bool Contains(int chunkX, int chunkY)
		{
			return _index.ContainsKey(new ValueTuple<int, int>(chunkX, chunkY));
		}

		public bool IsReady(int chunkX, int chunkY)
		{
			return _loaded.ContainsKey(new ValueTuple<int, int>(chunkX, chunkY));
		}

		public void Request(int chunkX, int chunkY)
		{
			ValueTuple<int, int> key = new ValueTuple<int, int>(chunkX, chunkY);
			// Chunks already loaded or not listed in the manifest are ignored, so a repeated
			// request does not retain pages twice.
			if (_loaded.ContainsKey(key) || !_index.TryGetValue(key, out List<ExportManifest.Chunk> entries)) { return; }
			int[][] layers = new int[LayerNames.Length][];
			// Every layer starts all zero (empty), with chunk × chunk cells in row-major order, so
			// a layer missing from every file stays empty.
			for (int i = 0; i < layers.Length; i++) { layers[i] = new int[Manifest.chunk * Manifest.chunk]; }
			foreach (ExportManifest.Chunk entry in entries) { ReadLayers(entry, layers); }
			// Pages stay retained for as long as the chunk is loaded.
			HashSet<int> tileIds = new HashSet<int>();
			for (int i = 0; i < layers.Length; i++)
			{
				// This comparison is case-sensitive, unlike the ground-layer filter in the
				// constructor, and empty cells add id 0 to the set.
				if (LayerNames[i] != "collision") { tileIds.UnionWith(layers[i]); }
			}
			foreach (ExportManifest.Prop prop in GetProps(chunkX, chunkY)) { tileIds.Add(prop.tile); }
			HashSet<string> pages = Palette.PagesFor(tileIds);
			// Pages the manifest lists for the chunk are retained as well.
			foreach (ExportManifest.Chunk entry in entries)
			{
				if (entry.atlases != null) { pages.UnionWith(entry.atlases); }
			}
			Palette.Retain(pages);
			// The exact page set is stored so that Release returns the same pages that were
			// retained here.
			_loaded.Add(key, new LoadedChunk { Layers = layers, Pages = pages });
		}

		public int[][] GetLayers(int chunkX, int chunkY)
		{
			// The dictionary indexer throws KeyNotFoundException when the chunk was never
			// requested or has been released, so check IsReady first.
			return _loaded[new ValueTuple<int, int>(chunkX, chunkY)].Layers;
		}

		/// <summary>The surface of the topmost ground tile. False when no tile that is ground sits over the position (empty tile or a tile whose chunk is not loaded).</summary>
		public bool TryGetSurfaceAt(Vector2 worldPosition, out GroundSurfaceType surface)
		{
			Vector2 anchor = Anchor;
			// Tiles are 0.32 world units wide, and y is flipped so tile rows grow downward from
			// the anchor. Example: anchor (0,0) and position (0.5,-0.7) give tileX floor(1.5625)=1
			// and tileY floor(2.1875)=2.
			int tileX = Mathf.FloorToInt((worldPosition.x - anchor.x) / 0.32f);
			int tileY = Mathf.FloorToInt((anchor.y - worldPosition.y) / 0.32f);
			int chunkTiles = Manifest.chunk;
			int chunkX = FloorDiv(tileX, chunkTiles);
			int chunkY = FloorDiv(tileY, chunkTiles);
			if (!_loaded.TryGetValue(new ValueTuple<int, int>(chunkX, chunkY), out LoadedChunk loaded))
			{
				surface = GroundSurfaceType.None;
				return false;
			}
			int localX = tileX - chunkX * chunkTiles;
			// Row-major within the chunk: with 20-tile chunks, tile (25,3) is in chunk (1,0) at
			// local (5,3), which is cell 3*20+5=65.
			int cellIndex = (tileY - chunkY * chunkTiles) * chunkTiles + localX;
			// Walks from the topmost ground layer down; a known tile whose surface is None lets
			// the layer below decide.
			for (int i = _groundLayers.Length - 1; i >= 0; i--)
			{
				int id = loaded.Layers[_groundLayers[i]][cellIndex];
				if (id == 0) { continue; }
				if (!_tileSurfaces.TryGetValue(id, out GroundSurfaceType type))
				{
					// A tile absent from the tile list reads as dirt, not as no ground.
					surface = GroundSurfaceType.Dirt;
					return true;
				}
				if (type != GroundSurfaceType.None)
				{
					surface = type;
					return true;
				}
			}
			surface = GroundSurfaceType.None;
			return false;
		}

		private static int FloorDiv(int value, int divisor)
		{
			int result = value / divisor;
			// Rounds toward negative infinity, where C# division truncates toward zero. Example:
			// -1/20 is 0, but the signs differ and the remainder is -1, so the result becomes -1;
			// -20/20 stays -1 because the remainder is 0.
			if ((value ^ divisor) < 0 && value % divisor != 0) { result--; }
			return result;
		}

		/// <summary>The chunk's props, in the manifest's order.</summary>
		public IEnumerable<ExportManifest.Prop> GetProps(int chunkX, int chunkY)
		{
			foreach (ExportManifest.Prop prop in Manifest.props)
			{
				if (prop.chunk[0] == chunkX && prop.chunk[1] == chunkY) { yield return prop; }
			}
		}

		public void Release(int chunkX, int chunkY)
		{
			ValueTuple<int, int> key = new ValueTuple<int, int>(chunkX, chunkY);
			if (!_loaded.TryGetValue(key, out LoadedChunk loaded)) { return; }
			_loaded.Remove(key);
			Palette.Release(loaded.Pages);
			// Collision pages are dropped only once no chunk at all remains loaded.
			if (_loaded.Count == 0) { Palette.ReleaseCollision(); }
		}

		public void Dispose()
		{
			_loaded.Clear();
			Palette.Dispose();
		}

		private void ReadLayers(ExportManifest.Chunk entry, int[][] layers)
		{
			JObject document = JObject.Parse(File.ReadAllText(Path.Combine(_folder, entry.file)));
			// The file must name the same chunk coordinates as its manifest entry. On a mismatch a
			// FormatException escapes Request before the chunk is stored.
			if ((int)document["cx"] != entry.cx || (int)document["cy"] != entry.cy)
			{
				throw new FormatException("Chunk coordinates differ from manifest: " + entry.file);
			}
			for (int i = 0; i < layers.Length; i++)
			{
				JToken data = document["layers"]?[LayerNames[i]];
				int[] tiles = data?.ToObject<int[]>();
				if (tiles == null) { continue; }
				if (tiles.Length != layers[i].Length) { throw new FormatException("Invalid chunk layer size: " + entry.file); }
				for (int j = 0; j < tiles.Length; j++)
				{
					// Zero cells do not overwrite, so several files for one chunk combine; where
					// two files both set a cell, the later entry wins.
					if (tiles[j] != 0) { layers[i][j] = tiles[j]; }
				}
			}
		}

		private sealed class LoadedChunk
		{
			public int[][] Layers;
			public HashSet<string> Pages;
		}
	}
}
