/*
 * Streams a tile world around the camera: each LateUpdate turns the camera view into a tile
 * rectangle and passes it to a ChunkStreamer, whose Activated and Released events name chunk
 * coordinates. BuildChunk answers with a GameObject holding one Tilemap per layer, plus props for
 * an exported world, and DestroyChunk removes it. Tiles come either from an export folder through
 * its palette or from a placeholder grid read from a TextAsset, for which coloured tiles are
 * generated in Awake. Tile space has y growing downward, so world y is the negated tile y times
 * TileUnits, offset by the export anchor when one is loaded. Gizmos and an OnGUI box show sectors,
 * chunk states and streaming counters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Tilemaps;

namespace WorldStreaming
{
    /// <summary>
    /// A higher execution order runs this LateUpdate after scripts at the default order of 0, so a
    /// camera they move in their LateUpdate is already placed when the view rectangle is read.
    /// </summary>
    [DefaultExecutionOrder(100)]
    public sealed class ChunkStreamerBehaviour : MonoBehaviour
    {
        public enum WorldSourceOption { Placeholder, Exported }

        /// <summary>
        /// Chunk coordinates whose collision has been logged; entries are never removed, so each
        /// chunk logs once per run even if it is unloaded and rebuilt.
        /// </summary>
        private readonly HashSet<(int, int)> _reportedCollision = new();

        [SerializeField] private Camera _camera;
        [SerializeField] private TextAsset _worldGrid;
        [SerializeField] private WorldSourceOption _worldSource;
        [SerializeField] private string _exportFolder = "StreamingDemo/mvp";
        IChunkSource _source;
        /// <summary>
        /// _placeholder is the runtime placeholder source; _editSource is made only by OnDrawGizmos
        /// when no source exists, so gizmos can draw the grid outside play mode.
        /// </summary>
        PlaceholderWorldSource _placeholder, _editSource;
        ExportedWorldSource _exported;

        [SerializeField] private bool _showDebug = true;

        /// <summary>
        /// Root GameObject of each resident chunk, keyed by chunk coordinates, so DestroyChunk and
        /// OnDestroy can find and remove it.
        /// </summary>
        private readonly Dictionary<(int x, int y), GameObject> _built = new();
        /// <summary>
        /// Placeholder tiles indexed by cell id: 1, 2, and 10 onward for sectors; unset slots stay
        /// null and give empty cells.
        /// </summary>
        private readonly Tile[] _tiles = new Tile[256];
        /// <summary>
        /// Textures, sprites and tiles made by MakeTile; they are not scene objects, so OnDestroy
        /// destroys them explicitly.
        /// </summary>
        private readonly List<UnityEngine.Object> _generatedAssets = new();
        private readonly System.Diagnostics.Stopwatch _watch = new();
        ChunkStreamer _streamer;
        Grid _grid;
        float _lastStreamingMs;

        /// <summary>
        /// World units per tile: a 32-pixel tile at 100 pixels per unit, the values
        /// ExportManifest.Parse requires.
        /// </summary>
        public const float TileUnits = 0.32f;

        void OnDrawGizmos()
        {
            if (!_showDebug || _worldGrid == null) return;
            if (_exported != null) { DrawExportedWorld(); return; }
            // Outside play mode no source exists yet, so a placeholder is parsed from the grid
            // text once and kept in _editSource for later repaints.
            var source = _placeholder ?? _editSource ?? (_editSource = new PlaceholderWorldSource(_worldGrid.text));
            DrawSectors(source);
            DrawChunks(source);
            if (_streamer == null) return;
            DrawTileRect(_streamer.RetainRect, new Color(1f, 0.55f, 0f), false);
            DrawTileRect(_streamer.LoadRect, Color.yellow, false);
            DrawTileRect(_streamer.CameraRect, Color.white, false);
        }

        void DrawExportedWorld()
        {
            var previous = Gizmos.matrix;
            // Shifting the gizmo matrix by the anchor lets the rectangles below be drawn in
            // unanchored tile space; the previous matrix is restored at the end.
            Gizmos.matrix = Matrix4x4.Translate(_exported.Anchor);
            foreach (var sector in _exported.Manifest.sectors)
                DrawTileRect(new TileRect(sector.origin_tiles[0], sector.origin_tiles[1],
                    sector.origin_tiles[0] + sector.size[0], sector.origin_tiles[1] + sector.size[1]), Color.cyan, false);
            // Chunks the streamer does not report, and every chunk before play starts, draw as
            // Absent.
            foreach (var chunk in _exported.Manifest.chunks)
                DrawTileRect(TileRect.OfChunk(chunk.cx, chunk.cy, 20),
                    StateColour(_streamer?.GetState(chunk.cx, chunk.cy) ?? ChunkState.Absent), true);
            if (_streamer != null)
            {
                DrawTileRect(_streamer.RetainRect, new Color(1f, 0.55f, 0f), false);
                DrawTileRect(_streamer.LoadRect, Color.yellow, false);
                DrawTileRect(_streamer.CameraRect, Color.white, false);
            }
            Gizmos.matrix = previous;
        }

        void OnGUI()
        {
            _showDebug = GUI.Toggle(new Rect(10, 10, 220, 22), _showDebug, " Streaming debug (G)");
            if (!_showDebug || _streamer == null) return;
            var text = "Resident chunks: " + _streamer.ResidentCount +
                "\nLoads: " + _streamer.Loads + "   Unloads: " + _streamer.Unloads +
                "\nRequests: " + _streamer.Requests + "\nStreaming ms (last frame): " + _lastStreamingMs.ToString("0.000") +
                "\nBase demand: " + ChunkStreamer.CountChunks(_streamer.LoadRect) + " chunks   Camera size: " + _camera.orthographicSize.ToString("0.0");
            GUI.Box(new Rect(10, 36, 300, 96), GUIContent.none);
            GUI.Label(new Rect(18, 40, 290, 90), text);
        }

        void DrawSectors(PlaceholderWorldSource source)
        {
            Gizmos.color = Color.cyan;
            var size = new Vector3(source.SectorWidth * TileUnits, source.SectorHeight * TileUnits, 0f);
            for (var col = 0; col < source.Columns; col++)
            for (var row = 0; row < source.Rows; row++)
                if (source.SectorAt(col, row) >= 0)
                    Gizmos.DrawWireCube(new Vector3((col + 0.5f) * size.x, -(row + 0.5f) * size.y, 0f), size);
        }

        void DrawChunks(PlaceholderWorldSource source)
        {
            const int chunk = 20;
            var worldWidth = source.Columns * source.SectorWidth;
            var worldHeight = source.Rows * source.SectorHeight;
            // The range spans the whole placeholder world, Columns*SectorWidth by
            // Rows*SectorHeight tiles; the loops include its max values and skip chunks the source
            // does not contain.
            var range = new TileRect(0, 0, worldWidth, worldHeight).ChunkRange(chunk);
            for (var cy = range.minY; cy <= range.maxY; cy++)
            for (var cx = range.minX; cx <= range.maxX; cx++)
            {
                if (!source.Contains(cx, cy)) continue;
                var state = _streamer?.GetState(cx, cy) ?? ChunkState.Absent;
                DrawTileRect(TileRect.OfChunk(cx, cy, chunk), StateColour(state), true);
            }
        }

        static void DrawTileRect(TileRect rect, Color colour, bool filled)
        {
            // The rectangle is in tiles with y downward, so its centre y is negated and both
            // centre and size are scaled by TileUnits.
            var center = new Vector3(rect.CenterX * TileUnits, -rect.CenterY * TileUnits, 0f);
            var size = new Vector3((rect.XMax - rect.XMin) * TileUnits, (rect.YMax - rect.YMin) * TileUnits, 0f);
            Gizmos.color = colour;
            Gizmos.DrawWireCube(center, size);
            if (!filled) return;
            Gizmos.color = new Color(colour.r, colour.g, colour.b, 0.22f);
            // The fill is translucent and shrunk to 96% so the outline stays visible at the edges.
            Gizmos.DrawCube(center, size * 0.96f);
        }

        /// <summary>
        /// Absent and any state not listed draw gray.
        /// </summary>
        static Color StateColour(ChunkState state) => state switch
        {
            ChunkState.Requested => Color.blue,
            ChunkState.Ready => Color.cyan,
            ChunkState.Visible => Color.green,
            ChunkState.Retained => new Color(0.2f, 0.5f, 0.2f),
            ChunkState.ReleasePending => Color.red,
            _ => Color.gray
        };

        /// <summary>
        /// Sprites lower on screen get a higher sortingOrder and draw over those above them: the
        /// foot's distance below the anchor in tiles, times 100, rounded. E.g. anchor y 0 and foot
        /// y -3.2 give 10 tiles and order 1000; without an exported world the anchor is the origin.
        /// </summary>
        public void SortAtFoot(SpriteRenderer renderer, float worldFootY)
        {
            if (renderer == null) return;
            var anchor = _exported?.Anchor ?? default;
            var footPixelY = (anchor.y - worldFootY) / TileUnits;
            renderer.sortingLayerName = "PlayerEnem";
            renderer.sortingOrder = Mathf.RoundToInt(footPixelY * 100f);
        }

        void SelectSource()
        {
            if (_worldSource == WorldSourceOption.Exported)
            {
                // A relative folder is resolved against the project folder, the parent of
                // Application.dataPath.
                var folder = Path.IsPathRooted(_exportFolder) ? _exportFolder : Path.GetFullPath(Path.Combine(Application.dataPath, "..", _exportFolder));
                if (Directory.Exists(folder))
                {
                    _exported = new ExportedWorldSource(folder); _source = _exported;
                    GroundSurface.SetWorldSource(_exported);
                    return;
                }
                // A missing folder falls through to the placeholder source instead of failing.
                Debug.LogWarning($"[WARNING][{gameObject.scene.name}][ChunkStreamerBehaviour][Awake] Export folder not found: {folder}. Uses placeholder.");
            }
            _placeholder = new PlaceholderWorldSource(_worldGrid.text); _source = _placeholder;
            foreach (var warning in _placeholder.Warnings)
                Debug.LogWarning($"[WARNING][{gameObject.scene.name}][ChunkStreamerBehaviour][Awake] {warning}");
        }

        void BuildLayer(GameObject root, (int x, int y) chunk, int layer, int[] cells)
        {
            const int size = 20;
            var layerName = _source.LayerNames[layer];
            // In an exported world the layer named collision becomes invisible collider geometry;
            // in the placeholder world layer 1 carries the colliders and keeps its renderer.
            bool collisionLayer = _exported != null && layerName == "collision";
            bool placeholderCollider = _placeholder != null && layer == 1;
            var layerObject = new GameObject(layerName);
            layerObject.transform.SetParent(root.transform, false);
            var tilemap = layerObject.AddComponent<Tilemap>();
            // Exported sprites have a bottom-left pivot, so a zero tile anchor keeps each sprite
            // inside its cell.
            if (_exported != null) tilemap.tileAnchor = Vector3.zero;
            if (collisionLayer || placeholderCollider) layerObject.layer = LayerMask.NameToLayer("Coliders");
            if (!collisionLayer)
            {
                var renderer = layerObject.AddComponent<TilemapRenderer>();
                renderer.sortingOrder = layer;
                // Order within a chunk follows the layer index; the exported layer named above
                // goes to the AlwaysAbovePlayer sorting layer.
                if (_exported != null) renderer.sortingLayerName = layerName == "above" ? "AlwaysAbovePlayer" : "Default";
            }
            var tiles = new TileBase[size * size];
            for (var cy = 0; cy < size; cy++)
            for (var cx = 0; cx < size; cx++)
            {
                // Cells are stored with row 0 at the top while tilemap rows grow upward, so
                // tilemap row cy reads source row size-1-cy; e.g. tilemap row 0 takes cells
                // 380..399.
                var id = cells[(size - 1 - cy) * size + cx];
                // Id 0 is empty; otherwise collision cells share the palette's single collider
                // tile, exported ids go through the palette, and placeholder ids index _tiles.
                tiles[cy * size + cx] = id == 0 ? null : collisionLayer ? _exported.Palette.CollisionTile : _exported != null ? _exported.Palette.GetTile(id) : _tiles[id];
            }
            // The block origin mirrors rows into negative y: chunk (2,1) covers x 40..59 and y
            // -40..-21, the image of tile rows 20..39.
            tilemap.SetTilesBlock(new BoundsInt(chunk.x * size, -(chunk.y + 1) * size, 0, size, size, 1), tiles);
            if (!collisionLayer && !placeholderCollider) return;
            var collider = layerObject.AddComponent<TilemapCollider2D>();
            // Builds the collider shapes from the tiles just set; the fog-of-war cache is
            // invalidated whenever collider geometry is added here or a chunk is destroyed.
            collider.ProcessTilemapChanges();
            FOW.FogOfWarWorld.InvalidateStaticCache();
            if (collisionLayer) ReportCollision(collider, chunk, cells);
        }

        void ReportCollision(TilemapCollider2D collider, (int x, int y) chunk, int[] cells)
        {
            if (!_reportedCollision.Add(chunk)) return;
            var occupied = 0;
            foreach (var id in cells) if (id != 0) occupied++;
            Debug.Log($"[INFO][{gameObject.scene.name}][ChunkStreamerBehaviour][BuildLayer] Exported collision chunk {chunk.x},{chunk.y}: {occupied} cells, {collider.shapeCount} shapes; folder {_exported.Folder}");
        }

        void BuildProp(GameObject root, ExportManifest.Prop prop)
        {
            var obj = new GameObject($"prop {prop.id}");
            obj.transform.SetParent(root.transform, false);
            // The foot is in tiles relative to the chunk root, which already sits at the anchor; y
            // is negated as everywhere in tile space.
            obj.transform.localPosition = new Vector3(prop.foot[0] * TileUnits, -prop.foot[1] * TileUnits, 0f);
            var renderer = obj.AddComponent<SpriteRenderer>();
            renderer.sprite = _exported.Palette.GetSprite(prop.tile);
            // Sorting reads the world y after parenting, so the anchor is included.
            SortAtFoot(renderer, obj.transform.position.y);
            var raw = renderer.sprite.bounds.size;
            // Scales the sprite to w by h tiles; e.g. a 64-pixel wide sprite at 100 pixels per
            // unit is 0.64 units wide, and w 2 gives 2*0.32/0.64 = 1.
            obj.transform.localScale = new Vector3(prop.w * TileUnits / raw.x, prop.h * TileUnits / raw.y, 1f);
        }

        void Awake()
        {
            if (_camera == null) _camera = Camera.main;
            // The world grid is required even for an exported world, as it is the fallback and
            // gizmo source; without it or a camera the component disables itself.
            if (_camera == null || _worldGrid == null) { Debug.LogError($"[ERROR][{gameObject.scene.name}][ChunkStreamerBehaviour][Awake] Camera or world grid is not assigned."); enabled = false; return; }
            SelectSource();
            _streamer = new ChunkStreamer(_source);
            _streamer.Activated += BuildChunk;
            _streamer.Released += DestroyChunk;
            // Tilemaps on chunk children need a Grid on an ancestor; a cell size of TileUnits
            // makes one cell one tile.
            _grid = gameObject.AddComponent<Grid>();
            _grid.cellSize = new Vector3(TileUnits, TileUnits, 0f);
            // Only the placeholder source needs generated tiles and sector labels.
            if (_placeholder != null) { BuildPalette(); CreateSectorLabels(); }
        }

        void LateUpdate()
        {
            if (Input.GetKeyDown(KeyCode.G)) _showDebug = !_showDebug;
            // The stopwatch times the Tick call for the OnGUI readout.
            _watch.Restart();
            _streamer.Tick(CameraTileRect(), Time.deltaTime);
            _lastStreamingMs = (float)_watch.Elapsed.TotalMilliseconds;
        }

        void OnDestroy()
        {
            if (_streamer != null) { _streamer.Activated -= BuildChunk; _streamer.Released -= DestroyChunk; }
            // Chunks go before the exported source is disposed, since their tilemaps hold tiles
            // from its palette.
            foreach (var chunk in _built.Values) DestroyGenerated(chunk);
            _built.Clear();
            GroundSurface.ClearWorldSource(_exported); _exported?.Dispose();
            // Reverse order destroys each sprite and tile before the texture it was created from.
            for (var i = _generatedAssets.Count - 1; i >= 0; i--) DestroyGenerated(_generatedAssets[i]);
            _generatedAssets.Clear();
            // Drops references to the placeholder tiles just destroyed.
            Array.Clear(_tiles, 0, _tiles.Length);
        }

        /// <summary>
        /// Projects the four viewport corners into tile space; bit 0 of corner picks x and bit 1
        /// picks y. Min and max are taken because the y flip swaps top and bottom. E.g. with no
        /// anchor, world point (0.64, -0.96) becomes tile (2, 3).
        /// </summary>
        public TileRect CameraTileRect()
        {
            var min = new Vector2(float.MaxValue, float.MaxValue);
            var max = new Vector2(float.MinValue, float.MinValue);
            for (var corner = 0; corner < 4; corner++)
            {
                // A distance of -z from the camera reaches the z=0 plane the tilemaps lie on, for
                // a camera at negative z.
                var point = _camera.ViewportToWorldPoint(new Vector3(corner & 1, corner >> 1, -_camera.transform.position.z));
                var anchor = _exported?.Anchor ?? default;
                var x = (point.x - anchor.x) / TileUnits; var y = -(point.y - anchor.y) / TileUnits;
                min.x = Mathf.Min(min.x, x); min.y = Mathf.Min(min.y, y);
                max.x = Mathf.Max(max.x, x); max.y = Mathf.Max(max.y, y);
            }
            return new TileRect(min.x, min.y, max.x, max.y);
        }

        void BuildChunk(int chunkX, int chunkY)
        {
            var chunk = new GameObject($"chunk {chunkX},{chunkY}");
            chunk.transform.SetParent(transform, false);
            // Placing the root at the anchor lets the chunk's tilemaps and props use unanchored
            // tile coordinates.
            chunk.transform.position = _exported?.Anchor ?? default;
            var layers = _source.GetLayers(chunkX, chunkY);
            for (var layer = 0; layer < layers.Length; layer++)
                BuildLayer(chunk, (chunkX, chunkY), layer, layers[layer]);
            if (_exported != null) foreach (var prop in _exported.GetProps(chunkX, chunkY)) BuildProp(chunk, prop);
            _built[(chunkX, chunkY)] = chunk;
        }

        void DestroyChunk(int chunkX, int chunkY)
        {
            // A release for a chunk never built is ignored.
            if (!_built.TryGetValue((chunkX, chunkY), out var chunk)) return;
            _built.Remove((chunkX, chunkY));
            DestroyGenerated(chunk);
            FOW.FogOfWarWorld.InvalidateStaticCache();
        }

        static void DestroyGenerated(UnityEngine.Object asset)
        {
            if (asset == null) return;
            // Destroy is only allowed in play mode, so edit mode uses DestroyImmediate.
            if (Application.isPlaying) Destroy(asset); else DestroyImmediate(asset);
        }

        void BuildPalette()
        {
            // These ids are the placeholder cell values BuildLayer indexes; only tile 2 gets a
            // grid collider.
            _tiles[1] = MakeTile(new Color(0.78f, 0.66f, 0.42f), false);
            _tiles[2] = MakeTile(new Color(0.12f, 0.10f, 0.14f), true);
            for (var sector = 0; sector < _placeholder.SectorCount; sector++)
            {
                // Stepping hue by 0.618034 spreads sector colours apart: sectors 0, 1, 2 get hues
                // 0, 0.618, 0.236. Sector tiles start at slot 10, so at most 246 sectors fit the
                // 256 slots.
                var hue = sector * 0.618034f % 1f;
                var colour = Color.HSVToRGB(hue, 0.45f, 0.72f);
                _tiles[10 + sector] = MakeTile(colour, false);
            }
        }

        Tile MakeTile(Color colour, bool collider)
        {
            var texture = new Texture2D(32, 32); texture.filterMode = FilterMode.Point; texture.wrapMode = TextureWrapMode.Clamp;
            _generatedAssets.Add(texture);
            var pixels = new Color[32 * 32];
            // SetPixels starts at the bottom-left, so i < 32 is the bottom row and i % 32 == 0 the
            // left column; shading them draws a grid line on each tile.
            for (var i = 0; i < pixels.Length; i++) pixels[i] = (i % 32 == 0 || i < 32) ? colour * 0.85f : colour;
            texture.SetPixels(pixels); texture.Apply();
            var tile = ScriptableObject.CreateInstance<Tile>();
            _generatedAssets.Add(tile);
            // At 100 pixels per unit the 32-pixel sprite is 0.32 units, one cell.
            tile.sprite = Sprite.Create(texture, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 100f);
            _generatedAssets.Add(tile.sprite);
            tile.colliderType = collider ? Tile.ColliderType.Grid : Tile.ColliderType.None;
            return tile;
        }

        void CreateSectorLabels()
        {
            var font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            for (var col = 0; col < _placeholder.Columns; col++)
            for (var row = 0; row < _placeholder.Rows; row++)
            {
                var sector = _placeholder.SectorAt(col, row);
                // Negative sector values mark empty grid cells, which get no label.
                if (sector < 0) continue;
                var label = new GameObject("label " + _placeholder.SectorName(sector));
                label.transform.SetParent(transform, false);
                label.transform.position = CellCentre(col, row);
                var text = label.AddComponent<TextMesh>();
                text.text = _placeholder.SectorName(sector); text.font = font;
                text.fontSize = 64; text.characterSize = 0.06f; text.anchor = TextAnchor.MiddleCenter;
                label.GetComponent<MeshRenderer>().sharedMaterial = font.material;
                label.GetComponent<MeshRenderer>().sortingOrder = 5;
            }
        }

        Vector3 CellCentre(int col, int row)
        {
            // E.g. with 50-tile sectors, column 1 centres at 1.5*50*0.32 = 24 units; y is negated
            // for downward rows.
            return new Vector3((col + 0.5f) * _placeholder.SectorWidth * TileUnits,
                -(row + 0.5f) * _placeholder.SectorHeight * TileUnits, 0f);
        }
    }
}
