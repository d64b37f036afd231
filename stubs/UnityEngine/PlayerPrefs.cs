// Stand-in for UnityEngine.PlayerPrefs: small saved settings, kept in a file in Application.persistentDataPath.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        static Dictionary<string, object> s_Values;
        static string s_File;
        /// <summary>
        /// Every read and write takes this lock, so calls from any thread go through here, whereas
        /// Unity's PlayerPrefs may only be called from the main thread and throws otherwise.
        /// </summary>
        static readonly object s_Lock = new object();

        static Dictionary<string, object> Values
        {
            get
            {
                string file = Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt");
                if (s_Values != null && file == s_File) return s_Values;
                s_File = file;
                s_Values = new Dictionary<string, object>();
                if (File.Exists(file))
                {
                    // One entry a line: type, key, value (key and value escaped).
                    foreach (string line in File.ReadAllLines(file, Encoding.UTF8))
                    {
                        string[] parts = line.Split('\t');
                        if (parts.Length != 3) continue;
                        string key = Uri.UnescapeDataString(parts[1]), value = Uri.UnescapeDataString(parts[2]);
                        switch (parts[0])
                        {
                            case "i": s_Values[key] = int.Parse(value, CultureInfo.InvariantCulture); break;
                            case "f": s_Values[key] = float.Parse(value, CultureInfo.InvariantCulture); break;
                            default: s_Values[key] = value; break;
                        }
                    }
                }
                return s_Values;
            }
        }

        static T Get<T>(string key, T defaultValue)
        {
            lock (s_Lock) return Values.TryGetValue(key, out object v) && v is T t ? t : defaultValue;
        }

        static void Set(string key, object value)
        {
            lock (s_Lock) Values[key] = value;
        }

        public static void SetInt(string key, int value) => Set(key, value);
        public static int GetInt(string key, int defaultValue) => Get(key, defaultValue);
        public static int GetInt(string key) => Get(key, 0);
        public static void SetFloat(string key, float value) => Set(key, value);
        public static float GetFloat(string key, float defaultValue) => Get(key, defaultValue);
        public static float GetFloat(string key) => Get(key, 0f);
        public static void SetString(string key, string value) => Set(key, value ?? "");
        public static string GetString(string key, string defaultValue) => Get(key, defaultValue);
        public static string GetString(string key) => Get(key, "");

        public static bool HasKey(string key)
        {
            lock (s_Lock) return Values.ContainsKey(key);
        }

        public static void DeleteKey(string key)
        {
            lock (s_Lock) Values.Remove(key);
        }

        public static void Save()
        {
            lock (s_Lock)
            {
                if (s_Values == null) return;
                var sb = new StringBuilder();
                foreach (var pair in s_Values)
                {
                    string type = pair.Value is int ? "i" : pair.Value is float ? "f" : "s";
                    string value = pair.Value is float f ? f.ToString("R", CultureInfo.InvariantCulture)
                        : Convert.ToString(pair.Value, CultureInfo.InvariantCulture);
                    sb.Append(type).Append('\t').Append(Uri.EscapeDataString(pair.Key)).Append('\t')
                        .Append(Uri.EscapeDataString(value)).Append('\n');
                }
                File.WriteAllText(s_File, sb.ToString(), Encoding.UTF8);
            }
        }
    }
}
