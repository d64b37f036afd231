using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// Every setting of this device as one JSON file: the saved values of the Setting entries of
/// ClientPreferences.Registry. Key families (names with '*') are not listed anywhere, so only the
/// key bindings among them travel, named from KeyBindManager.Defaults. Reading a file changes
/// nothing; Apply writes what was read, and a setting missing from the file goes back to its
/// default.
/// </summary>
public static class SettingsFile
{
    public const int VERSION = 1;
    private const string GAME = "Cyrolin";
    private const string KEYBIND_PREFIX = "keybind_";

    /// <summary>Why a file was refused. None, also read as Ok, means it was not.</summary>
    public enum Error
    {
        None,
        Ok = None,
        NotSettings,
        NewerVersion,
        HudLayout,
    }

    /// <summary>What a read file would change: how many settings, and under which captions.</summary>
    public sealed class Plan
    {
        public int Changes;
        public readonly List<string> Categories = new List<string>();
        internal readonly Dictionary<string, Value> Values = new Dictionary<string, Value>();
    }

    /// <summary>One saved value; type is i (int), f (float) or s (string).</summary>
    internal sealed class Value
    {
        public string key;
        public string type;
        public string value;
    }

    private sealed class Contents
    {
        public string game;
        public int version;
        public List<Value> values;
    }

    public static string FileName(UserConfigs owner) =>
        "cyrolin-settings-" + DateTime.Now.ToString("yyyyMMdd-HHmm", CultureInfo.InvariantCulture) + ".json";

    public static string Export(UserConfigs owner)
    {
        var contents = new Contents { game = GAME, version = VERSION, values = new List<Value>() };
        foreach (KeyValuePair<string, string> key in Keys())
        {
            Value saved = ReadSaved(key.Key);
            if (saved != null) contents.values.Add(saved);
        }
        return JsonConvert.SerializeObject(contents);
    }

    /// <summary>Changes whenever a saved setting changes.</summary>
    public static string Fingerprint(UserConfigs owner)
    {
        using (SHA256 sha = SHA256.Create())
        {
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Export(owner)));
            return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
        }
    }

    /// <summary>
    /// True when any setting was changed on this device. What the game saves at its first start,
    /// the default key bindings and the FPS counter off, is no change.
    /// </summary>
    public static bool HasLocalChoices(UserConfigs owner)
    {
        foreach (KeyValuePair<string, string> key in Keys())
            if (PlayerPrefs.HasKey(key.Key) && !KeyBindManager.IsSavedDefault(key.Key)
                && (key.Key != SettingsSource.FpsPrefKey || owner.ShowFps)) return true;
        return false;
    }

    public static Error Read(string json, UserConfigs owner, out Plan plan)
    {
        plan = null;
        Contents contents;
        try
        {
            contents = JsonConvert.DeserializeObject<Contents>(json ?? "");
        }
        catch (JsonException)
        {
            return Error.NotSettings;
        }
        if (contents == null || contents.game != GAME || contents.values == null) return Error.NotSettings;
        if (contents.version > VERSION) return Error.NewerVersion;

        Dictionary<string, string> keys = Keys();
        var read = new Plan();
        foreach (Value value in contents.values)
        {
            if (value?.key == null || !keys.ContainsKey(value.key) || !Parses(value)) return Error.NotSettings;
            read.Values[value.key] = value;
        }
        if (read.Values.TryGetValue(Cyrolin.UI.Hud.HudRuntimeController.LayoutKey, out Value layout))
        {
            try
            {
                Cyrolin.UI.Hud.HudView.CheckLayout(layout.value);
            }
            catch (ArgumentException)
            {
                return Error.HudLayout;
            }
        }

        foreach (KeyValuePair<string, string> key in keys)
        {
            Value now = ReadSaved(key.Key);
            read.Values.TryGetValue(key.Key, out Value next);
            if (Same(now, next)) continue;
            read.Changes++;
            if (!read.Categories.Contains(key.Value)) read.Categories.Add(key.Value);
        }
        plan = read;
        return Error.Ok;
    }

    public static void Apply(Plan plan, UserConfigs owner)
    {
        if (plan == null) return;
        foreach (KeyValuePair<string, string> key in Keys())
        {
            if (!plan.Values.TryGetValue(key.Key, out Value value))
            {
                PlayerPrefs.DeleteKey(key.Key);
                continue;
            }
            switch (value.type)
            {
                case "i": PlayerPrefs.SetInt(key.Key, int.Parse(value.value, CultureInfo.InvariantCulture)); break;
                case "f": PlayerPrefs.SetFloat(key.Key, float.Parse(value.value, CultureInfo.InvariantCulture)); break;
                default: PlayerPrefs.SetString(key.Key, value.value); break;
            }
        }
        PlayerPrefs.Save();
        PrefsCache.Clear();
        PlayerAnimatorC.ReloadSitWhenIdle();
        KeyBindManager.ReloadSaved();
        UiScale.ReloadSaved();
        Cyrolin.UI.Hud.HudRuntimeController.ReloadSaved(owner != null ? owner.ObjectHelper : null);
        ScreenShake.ReloadSaved();
        WindowResolution.ReloadSaved();
        ChatPanelController.ReloadSaved();
        InventorySort.ReloadSaved();
        InventoryBackpackView.ReloadSavedFilters();
        PlayerStatsPanelController.ReloadSavedChoices();
        if (owner != null) owner.ReloadSaved();
    }

    /// <summary>Every key a file carries, with the caption of its settings group.</summary>
    private static Dictionary<string, string> Keys()
    {
        var keys = new Dictionary<string, string>();
        foreach (ClientPreferences.Entry entry in ClientPreferences.Registry)
        {
            if (entry.Kind != ClientPreferences.Kind.Setting) continue;
            foreach (string key in entry.Keys)
            {
                if (key == KEYBIND_PREFIX + "*")
                {
                    foreach (string action in KeyBindManager.Defaults.Keys) keys[KEYBIND_PREFIX + action] = "Keyboard";
                    continue;
                }
                if (key.IndexOf('*') >= 0 || key.IndexOf('(') >= 0) continue;
                keys[key] = Caption(entry.Owner, key);
            }
        }
        return keys;
    }

    private static string Caption(string owner, string key)
    {
        switch (owner)
        {
            case "UserConfigs":
                return key.StartsWith("audio.", StringComparison.Ordinal) || key == "MusicVol" || key == "Music"
                        || key == "SoundFXVol" || key == "SoundFX" ? "Audio"
                    : key == "FPS" || key == "desktop_vsync" ? "PC display"
                    : key == "set-lang" ? "Language"
                    : "Controls";
            case "WindowResolution":
            case "UiScale":
            case "PlayerAnimatorC":
            case "AmbienceLayer":
            case "ScreenShake":
                return "Display";
            case "HudRuntimeController":
                return "HUD layout";
            case "ChatPanelController":
                return "Chat";
            case "NameplatePrefs":
                return "Nameplates";
            default:
                return "Interface";
        }
    }

    /// <summary>
    /// The saved value of a key, or null when none is saved. Saved values carry no type, so int,
    /// then float, then string is tried.
    /// </summary>
    private static Value ReadSaved(string key)
    {
        if (!PlayerPrefs.HasKey(key)) return null;
        int whole = PlayerPrefs.GetInt(key, int.MinValue);
        if (whole != int.MinValue || PlayerPrefs.GetInt(key, int.MaxValue) == int.MinValue)
            return new Value { key = key, type = "i", value = whole.ToString(CultureInfo.InvariantCulture) };
        float number = PlayerPrefs.GetFloat(key, float.NaN);
        if (!float.IsNaN(number))
            return new Value { key = key, type = "f", value = number.ToString("R", CultureInfo.InvariantCulture) };
        return new Value { key = key, type = "s", value = PlayerPrefs.GetString(key, "") };
    }

    private static bool Parses(Value value)
    {
        switch (value.type)
        {
            case "i": return int.TryParse(value.value, NumberStyles.Integer, CultureInfo.InvariantCulture, out _);
            case "f": return float.TryParse(value.value, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
            case "s": return value.value != null;
            default: return false;
        }
    }

    private static bool Same(Value a, Value b) =>
        a == null ? b == null : b != null && a.type == b.type && a.value == b.value;
}
