/*
 * Describes a world export as deserialised from its JSON manifest by Newtonsoft.Json, whose keys
 * match these lower-case field names; Parse is the entry point and rejects manifests the streamer
 * cannot handle.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace WorldStreaming
{
    public sealed class ExportManifest
    {
        public sealed class Sector
        {
            public string id, tmx, sha256;
            public int[] cell, origin_tiles, size;
        }
        public sealed class TileRecord
        {
            /// <summary>
            /// Width and height stay 32 when the JSON omits them.
            /// </summary>
            public int id, w = 32, h = 32, x, y, flip;
            public string atlas, surface;
            public Animation anim;
        }
        public sealed class Animation { public int[] frames; public int ms; }
        public sealed class Chunk
        {
            public string sector, file;
            public int cx, cy;
            public string[] layers, atlases;
        }
        public sealed class Prop
        {
            public int id, tile;
            public int[] chunk;
            public float[] foot;
            public float w, h;
        }
        public sealed class Opening
        {
            public string a, b, edge;
            public int[] span;
        }

        public int version, tile_px, ppu, chunk;
        public int[] sector_size;
        public float[] anchor;
        public string[] layers;
        public Sector[] sectors;
        public TileRecord[] tiles;
        public Chunk[] chunks;
        public Opening[] openings;
        /// <summary>
        /// Stays empty when the JSON has no props key.
        /// </summary>
        public Prop[] props = Array.Empty<Prop>();
        public Dictionary<string, string> sha256;

        public static ExportManifest Parse(string json)
        {
            var manifest = JsonConvert.DeserializeObject<ExportManifest>(json);
            // The fixed values match the 20-tile chunks and 0.32-unit tiles (32 pixels at 100 per
            // unit) used by the streaming behaviour; a null result or missing core arrays also
            // raise FormatException.
            if (manifest == null || manifest.version != 1 || manifest.chunk != 20 || manifest.tile_px != 32 ||
                manifest.ppu != 100 || manifest.layers == null || manifest.tiles == null || manifest.chunks == null ||
                manifest.anchor?.Length != 2)
                throw new FormatException("Unsupported or incomplete world export manifest.");
            return manifest;
        }
    }
}
