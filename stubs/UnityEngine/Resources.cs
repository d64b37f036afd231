// Stand-in for UnityEngine.Resources: loads assets by path from the game's Resources folder
// (text files as TextAsset, PNG as Texture2D/Sprite, other kinds through loaders the stand-ins register).
using System;
using System.Collections.Generic;
using System.IO;
using StandIn;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly Dictionary<string, Object> s_Added = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
        static readonly List<(string ext, Type type, Func<string, Object> load)> s_Loaders = new List<(string, Type, Func<string, Object>)>();
        static readonly Dictionary<(string, Type), Object> s_Cache = new Dictionary<(string, Type), Object>();
        static readonly HashSet<string> s_TextExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { ".txt", ".json", ".bytes", ".csv", ".xml", ".yaml", ".yml", ".html", ".htm", ".md", ".fnt" };
        static string s_DefaultRoot;

        internal static void Add(string path, Object asset) => s_Added[path] = asset;

        internal static void AddLoader(string extension, Type type, Func<string, Object> load) => s_Loaders.Add((extension, type, load));

        // Cyrolin's Resources folder (or a Resources folder), looked for from the program's folder
        // and the working folder upwards.
        static string Root
        {
            get
            {
                if (s_DefaultRoot != null) return s_DefaultRoot;
                foreach (string start in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
                for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                {
                    foreach (string candidate in new[] { Path.Combine(dir.FullName, "Cyrolin", "Resources"), Path.Combine(dir.FullName, "Resources") })
                        if (Directory.Exists(candidate)) return s_DefaultRoot = candidate;
                }
                return s_DefaultRoot = Path.Combine(AppContext.BaseDirectory, "Resources");
            }
        }

        public static Object Load(string path) => Load(path, typeof(Object));

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;

        public static Object Load(string path, Type systemTypeInstance)
        {
            if (s_Added.TryGetValue(path, out Object added) && added && systemTypeInstance.IsInstanceOfType(added)) return added;
            string dir = Path.Combine(Root, Path.GetDirectoryName(path) ?? "");
            string stem = Path.GetFileName(path);
            if (!Directory.Exists(dir)) return null;
            foreach (string file in Directory.GetFiles(dir))
            {
                if (!string.Equals(Path.GetFileNameWithoutExtension(file), stem, StringComparison.OrdinalIgnoreCase)) continue;
                Object asset = LoadFile(file, systemTypeInstance);
                if (asset != null) return asset;
            }
            return null;
        }

        static Object LoadFile(string file, Type type)
        {
            if (file.EndsWith(".meta", StringComparison.OrdinalIgnoreCase)) return null;
            if (s_Cache.TryGetValue((file, type), out Object cached) && cached) return cached;
            string ext = Path.GetExtension(file);
            Object asset = null;
            foreach (var loader in s_Loaders)
            {
                if (!string.Equals(loader.ext, ext, StringComparison.OrdinalIgnoreCase)) continue;
                if (!type.IsAssignableFrom(loader.type)) continue;
                asset = loader.load(file);
                break;
            }
            if (asset == null && s_TextExtensions.Contains(ext) && type.IsAssignableFrom(typeof(TextAsset)))
                asset = new TextAsset(File.ReadAllBytes(file));
            if (asset == null && string.Equals(ext, ".png", StringComparison.OrdinalIgnoreCase))
            {
                var tex = new Texture2D(2, 2);
                if (tex.LoadImage(File.ReadAllBytes(file)))
                {
                    if (type.IsAssignableFrom(typeof(Texture2D))) asset = tex;
                    else if (type == typeof(Sprite))
                    {
                        tex.name = Path.GetFileNameWithoutExtension(file);
                        asset = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                    }
                }
            }
            if (asset == null || !type.IsInstanceOfType(asset)) return null;
            asset.name = Path.GetFileNameWithoutExtension(file);
            s_Cache[(file, type)] = asset;
            return asset;
        }

        public static T[] LoadAll<T>(string path) where T : Object => Array.ConvertAll(LoadAll(path, typeof(T)), o => (T)o);

        public static Object[] LoadAll(string path) => LoadAll(path, typeof(Object));

        // Every asset of the type in the folder and below it.
        public static Object[] LoadAll(string path, Type systemTypeInstance)
        {
            var found = new List<Object>();
            string prefix = path.TrimEnd('/') + "/";
            foreach (var pair in s_Added)
                if ((path.Length == 0 || pair.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) && pair.Value && systemTypeInstance.IsInstanceOfType(pair.Value))
                    found.Add(pair.Value);
            string dir = Path.Combine(Root, path);
            if (Directory.Exists(dir))
            {
                var files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories);
                Array.Sort(files, StringComparer.Ordinal);
                foreach (string file in files)
                {
                    Object asset = LoadFile(file, systemTypeInstance);
                    if (asset != null) found.Add(asset);
                }
            }
            return found.ToArray();
        }

        // Objects of the type in the scenes (active or not) and loaded assets.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Array.ConvertAll(FindObjectsOfTypeAll(typeof(T)), o => (T)o);

        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            var found = Object.Find(type, true);
            foreach (Object asset in s_Cache.Values)
                if (asset && type.IsInstanceOfType(asset) && !found.Contains(asset)) found.Add(asset);
            foreach (Object asset in s_Added.Values)
                if (asset && type.IsInstanceOfType(asset) && !found.Contains(asset)) found.Add(asset);
            return found.ToArray();
        }

        // The engine's own assets: only the built-in font is asked for.
        public static T GetBuiltinResource<T>(string path) where T : Object => GetBuiltinResource(typeof(T), path) as T;

        public static Object GetBuiltinResource(Type type, string path)
        {
            // Only Font is given here; any other type logs an error and gives null, while Unity
            // also returns its other built-in assets such as meshes.
            if (type == typeof(Font)) return new Font(Path.GetFileNameWithoutExtension(path));
            Debug.LogError("The resource " + path + " could not be loaded from the resource file!");
            return null;
        }
    }
}
