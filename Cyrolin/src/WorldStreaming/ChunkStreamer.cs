/*
 * Decides which map chunks are requested, shown and let go as the camera moves. Chunks touching
 * the load area are requested and shown once ready; shown chunks stay while they touch the wider
 * retain area and are released a short while after they leave it.
 */
using System;
using System.Collections.Generic;

namespace WorldStreaming
{
	public sealed class ChunkStreamer
	{
		/// <summary>Tiles per chunk side, as ExportManifest.Parse requires.</summary>
		public const int CHUNK_TILES = 20;
		const float LOAD_MARGIN = 10f;
		const float RETAIN_MARGIN = 20f;
		const float RELEASE_SECONDS = 2f;

		sealed class Entry
		{
			public ChunkState State;
			public float ReleaseIn;
		}

		readonly IChunkSource _source;
		readonly Dictionary<ValueTuple<int, int>, Entry> _chunks = new Dictionary<ValueTuple<int, int>, Entry>();
		readonly List<ValueTuple<int, int>> _keys = new List<ValueTuple<int, int>>();

		/// <summary>A ready chunk is shown: build it.</summary>
		public event Action<int, int> Activated;
		/// <summary>A shown chunk is let go: destroy it.</summary>
		public event Action<int, int> Released;

		public TileRect CameraRect { get; private set; }
		public TileRect LoadRect { get; private set; }
		public TileRect RetainRect { get; private set; }
		public int Loads { get; private set; }
		public int Unloads { get; private set; }
		public int Requests { get; private set; }

		/// <summary>Chunks that are built: shown, retained or waiting for release.</summary>
		public int ResidentCount
		{
			get
			{
				int count = 0;
				foreach (Entry entry in _chunks.Values)
					if (entry.State >= ChunkState.Visible) count++;
				return count;
			}
		}

		public ChunkStreamer(IChunkSource source)
		{
			_source = source;
		}

		public static int CountChunks(TileRect rect)
		{
			ValueTuple<int, int, int, int> range = rect.ChunkRange(CHUNK_TILES);
			return (range.Item3 - range.Item1 + 1) * (range.Item4 - range.Item2 + 1);
		}

		public ChunkState GetState(int chunkX, int chunkY)
		{
			return _chunks.TryGetValue(new ValueTuple<int, int>(chunkX, chunkY), out Entry entry) ? entry.State : ChunkState.Absent;
		}

		public void Tick(TileRect camera, float deltaTime)
		{
			CameraRect = camera;
			LoadRect = camera.Expand(LOAD_MARGIN);
			RetainRect = camera.Expand(RETAIN_MARGIN);
			ValueTuple<int, int, int, int> range = LoadRect.ChunkRange(CHUNK_TILES);
			for (int cy = range.Item2; cy <= range.Item4; cy++)
				for (int cx = range.Item1; cx <= range.Item3; cx++)
				{
					ValueTuple<int, int> key = new ValueTuple<int, int>(cx, cy);
					if (_chunks.ContainsKey(key) || !_source.Contains(cx, cy)) continue;
					_chunks[key] = new Entry { State = ChunkState.Requested };
					_source.Request(cx, cy);
					Requests++;
				}

			_keys.Clear();
			_keys.AddRange(_chunks.Keys);
			foreach (ValueTuple<int, int> key in _keys)
				Step(key, _chunks[key], deltaTime);
		}

		void Step(ValueTuple<int, int> key, Entry entry, float deltaTime)
		{
			TileRect bounds = TileRect.OfChunk(key.Item1, key.Item2, CHUNK_TILES);
			bool inLoad = LoadRect.Overlaps(bounds);
			bool inRetain = RetainRect.Overlaps(bounds);
			if (entry.State == ChunkState.Requested || entry.State == ChunkState.Ready)
			{
				// Not built yet: drop it once it is out of reach.
				if (!inRetain)
				{
					_chunks.Remove(key);
					_source.Release(key.Item1, key.Item2);
					return;
				}
				if (entry.State == ChunkState.Requested && _source.IsReady(key.Item1, key.Item2)) entry.State = ChunkState.Ready;
				if (entry.State == ChunkState.Ready && inLoad)
				{
					entry.State = ChunkState.Visible;
					Loads++;
					Activated?.Invoke(key.Item1, key.Item2);
				}
				return;
			}
			if (inRetain)
			{
				entry.State = inLoad ? ChunkState.Visible : ChunkState.Retained;
				return;
			}
			if (entry.State != ChunkState.ReleasePending)
			{
				entry.State = ChunkState.ReleasePending;
				entry.ReleaseIn = RELEASE_SECONDS;
			}
			entry.ReleaseIn -= deltaTime;
			if (entry.ReleaseIn > 0f) return;
			_chunks.Remove(key);
			Unloads++;
			Released?.Invoke(key.Item1, key.Item2);
			_source.Release(key.Item1, key.Item2);
		}
	}
}
