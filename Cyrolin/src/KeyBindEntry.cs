using System;
using UnityEngine;

/// <summary>
/// A key and the modifiers held with it. Key None means the action is unbound.
/// </summary>
[Serializable]
public struct KeyBindEntry
{
    public KeyCode Key;
    public EventModifiers Modifiers;

    public KeyBindEntry(KeyCode key, EventModifiers modifiers)
    {
        Key = key;
        Modifiers = modifiers;
    }

    public bool Matches(KeyCode key, EventModifiers modifiers) => Key == key && Modifiers == modifiers;

    /// <summary>True when exactly this entry's modifiers are held now.</summary>
    public bool MatchesCurrentInput()
    {
        EventModifiers held = EventModifiers.None;
        if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) held |= EventModifiers.Shift;
        if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) held |= EventModifiers.Control;
        if (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt) || Input.GetKey(KeyCode.AltGr)) held |= EventModifiers.Alt;
        if (Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand)) held |= EventModifiers.Command;
        return held == Modifiers;
    }

    /// <summary>
    /// A warning for a key the game also answers on its own, or null. The binding is still
    /// allowed.
    /// </summary>
    public string GetReservedKeyWarning()
    {
        switch (Key)
        {
            case KeyCode.Escape:
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.keybind.reserved.escape", "Escape also closes windows.");
            case KeyCode.Return:
            case KeyCode.KeypadEnter:
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.keybind.reserved.enter", "Enter also opens the chat.");
            case KeyCode.F8:
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.keybind.reserved.f8", "F8 also edits the HUD layout.");
            default:
                return null;
        }
    }

    /// <summary>For example "Ctrl+Shift+1".</summary>
    public override string ToString()
    {
        string text = "";
        if ((Modifiers & EventModifiers.Control) != 0) text += "Ctrl+";
        if ((Modifiers & EventModifiers.Shift) != 0) text += "Shift+";
        if ((Modifiers & EventModifiers.Alt) != 0) text += "Alt+";
        if ((Modifiers & EventModifiers.Command) != 0) text += "Cmd+";
        return text + (Key >= KeyCode.Alpha0 && Key <= KeyCode.Alpha9 ? ((int)(Key - KeyCode.Alpha0)).ToString() : Key.ToString());
    }

    /// <summary>One flat object, {"key":"W","modifiers":"None"}; TryFromJson reads it back.</summary>
    public string ToJson() => "{\"key\":\"" + Key + "\",\"modifiers\":\"" + Modifiers + "\"}";

    public static bool TryFromJson(string json, out KeyBindEntry entry)
    {
        entry = new KeyBindEntry(KeyCode.None, EventModifiers.None);
        string key = JsonString(json, "key");
        string modifiers = JsonString(json, "modifiers") ?? "None";
        if (key == null || !Enum.TryParse(key, true, out KeyCode code)
            || !Enum.TryParse(modifiers, true, out EventModifiers held))
            return false;
        entry = new KeyBindEntry(code, held);
        return true;
    }

    /// <summary>
    /// Index of the first character of the value of "name" in json, or -1 when the name is not
    /// there.
    /// </summary>
    public static int FindJsonValueStart(string json, string name, StringComparison comparison)
    {
        if (json == null) return -1;
        int at = json.IndexOf("\"" + name + "\"", comparison);
        if (at < 0) return -1;
        int i = at + name.Length + 2;
        while (i < json.Length && char.IsWhiteSpace(json[i])) i++;
        if (i >= json.Length || json[i] != ':') return -1;
        i++;
        while (i < json.Length && char.IsWhiteSpace(json[i])) i++;
        return i;
    }

    static string JsonString(string json, string name)
    {
        int start = FindJsonValueStart(json, name, StringComparison.OrdinalIgnoreCase);
        if (start < 0 || start >= json.Length || json[start] != '"') return null;
        int end = json.IndexOf('"', start + 1);
        return end < 0 ? null : json.Substring(start + 1, end - start - 1);
    }
}
