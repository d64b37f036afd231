/*
 * Turns exported tile ids into Unity tiles and sprites cut from atlas images in the export
 * folder's atlas directory. Atlases are reference-counted pages: a caller gets the pages for some
 * ids from PagesFor, Retains them before asking for tiles or sprites, and Releases them later.
 * GetTile and GetSprite index _pages directly, so an id whose atlas is not retained throws. Each
 * page loads its texture lazily and caches what is built from it; the last Release destroys them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Tilemaps;

namespace WorldStreaming
{
    public sealed class ExportedTilePalette : IDisposable
    {
        readonly string _folder;
        readonly Dictionary<int, ExportManifest.TileRecord> _records = new();
        readonly Dictionary<string, Page> _pages = new();
        Tile _collision;

        public ExportedTilePalette(string folder, ExportManifest manifest)
        {
            // Duplicate tile ids make Dictionary.Add throw.
            _folder = folder; foreach (var record in manifest.tiles) _records.Add(record.id, record);
        }

        public HashSet<string> PagesFor(IEnumerable<int> ids)
        {
            var result = new HashSet<string>();
            foreach (var id in ids)
            {
                if (id == 0) continue;
                var record = _records[id];
                result.Add(record.atlas);
                // Animated tiles also need the atlases of their frames, which may differ from
                // their own; unknown ids throw KeyNotFoundException.
                if (record.anim != null) foreach (var frame in record.anim.frames) result.Add(_records[frame].atlas);
            }
            return result;
        }

        /// <summary>
        /// The first Retain creates a page with no texture; loading waits for the first GetSprite.
        /// </summary>
        public void Retain(IEnumerable<string> pages) { foreach (var page in pages) (_pages.TryGetValue(page, out var state) ? state : _pages[page] = new Page()).Users++; }

        public void Release(IEnumerable<string> pages)
        {
            foreach (var page in pages)
            {
                // A page that was never retained throws KeyNotFoundException here.
                var state = _pages[page]; if (--state.Users != 0) continue;
                // Animated tiles cached on other pages may use this atlas's frames, so they are
                // destroyed too and rebuilt by the next GetTile.
                InvalidateAnimations(page); DestroyPage(state); _pages.Remove(page);
            }
        }

        public void ReleaseCollision() { DestroyAsset(_collision); _collision = null; }

        public TileBase GetTile(int id)
        {
            if (id == 0) return null;
            var record = _records[id]; var page = _pages[record.atlas];
            if (page.Tiles.TryGetValue(id, out var existing)) return existing;
            TileBase tile;
            if (record.anim == null)
            {
                var staticTile = ScriptableObject.CreateInstance<Tile>(); staticTile.sprite = GetSprite(id);
                staticTile.transform = Matrix4x4.identity; staticTile.colliderType = Tile.ColliderType.None; tile = staticTile;
            }
            else
            {
                var sprites = new Sprite[record.anim.frames.Length];
                for (var i = 0; i < sprites.Length; i++) sprites[i] = GetSprite(record.anim.frames[i]);
                var animated = ScriptableObject.CreateInstance<AnimatedTile>(); animated.Frames = sprites;
                // E.g. 125 ms per frame gives 8 frames per second.
                animated.FramesPerSecond = 1000f / record.anim.ms; tile = animated;
            }
            page.Tiles.Add(id, tile); return tile;
        }

        public Sprite GetSprite(int id)
        {
            var record = _records[id]; var page = _pages[record.atlas];
            var rect = new RectInt(record.x, record.y, record.w, record.h);
            // Sprites are cached by pixel rectangle, so ids sharing a rectangle on one atlas share
            // a sprite.
            if (page.Sprites.TryGetValue(rect, out var existing)) return existing;
            if (page.Texture == null) page.Texture = LoadTexture(record.atlas);
            var sprite = Sprite.Create(page.Texture,
                new Rect(record.x, page.Texture.height - record.y - record.h, record.w, record.h),
                Vector2.zero, 100f, 0, SpriteMeshType.FullRect);
            page.Sprites.Add(rect, sprite); return sprite;
        }

        public Tile CollisionTile
        {
            get
            {
                // Made on demand with a grid collider and no sprite; after ReleaseCollision the
                // next get makes a new one.
                if (_collision == null) { _collision = ScriptableObject.CreateInstance<Tile>(); _collision.colliderType = Tile.ColliderType.Grid; }
                return _collision;
            }
        }

        public void Dispose() { foreach (var page in _pages.Values) DestroyPage(page); _pages.Clear(); DestroyAsset(_collision); _collision = null; }

        Texture2D LoadTexture(string name)
        {
            // LoadImage replaces the 2x2 size with the image's own.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            try
            {
                if (!texture.LoadImage(File.ReadAllBytes(Path.Combine(_folder, "atlas", name))))
                    throw new FormatException("Cannot load exported atlas " + name);
                return texture;
            }
            catch { DestroyAsset(texture); throw; }
        }

        void InvalidateAnimations(string atlas)
        {
            foreach (var state in _pages.Values)
            {
                var invalid = new List<int>();
                foreach (var pair in state.Tiles)
                {
                    var record = _records[pair.Key]; if (record.anim == null) continue;
                    foreach (var frame in record.anim.frames) if (_records[frame].atlas == atlas) { invalid.Add(pair.Key); break; }
                }
                foreach (var id in invalid) { DestroyAsset(state.Tiles[id]); state.Tiles.Remove(id); }
            }
        }

        static void DestroyPage(Page page)
        {
            foreach (var tile in page.Tiles.Values) DestroyAsset(tile);
            foreach (var sprite in page.Sprites.Values) DestroyAsset(sprite);
            DestroyAsset(page.Texture);
        }

        static void DestroyAsset(UnityEngine.Object asset) { if (asset == null) return; if (Application.isPlaying) UnityEngine.Object.Destroy(asset); else UnityEngine.Object.DestroyImmediate(asset); }

        sealed class Page
        {
            /// <summary>
            /// Outstanding Retain calls; the page is destroyed when this reaches zero.
            /// </summary>
            public int Users;
            public Texture2D Texture;
            public readonly Dictionary<RectInt, Sprite> Sprites = new();
            public readonly Dictionary<int, TileBase> Tiles = new();
        }
    }
}
