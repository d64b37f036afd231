using System.Collections.Generic;
using System.Text;

/// <summary>
/// IRCv3 message tags: the "@key=value;key2=value2 " prefix of a line, with its value escaping.
/// </summary>
public static class IrcTags
{
    /// <summary>Escapes a tag value: ';' as \:, space as \s, '\' as \\, CR as \r and LF as \n.</summary>
    public static string Escape(string value)
    {
        if (string.IsNullOrEmpty(value)) return value ?? "";
        var text = new StringBuilder(value.Length);
        foreach (char c in value)
        {
            switch (c)
            {
                case ';': text.Append("\\:"); break;
                case ' ': text.Append("\\s"); break;
                case '\\': text.Append("\\\\"); break;
                case '\r': text.Append("\\r"); break;
                case '\n': text.Append("\\n"); break;
                default: text.Append(c); break;
            }
        }
        return text.ToString();
    }

    /// <summary>The line without its tag prefix; the tags, unescaped, go to tags (empty when none).</summary>
    public static string Strip(string line, out Dictionary<string, string> tags)
    {
        tags = new Dictionary<string, string>();
        if (string.IsNullOrEmpty(line) || line[0] != '@') return line;
        int end = line.IndexOf(' ');
        string block = end < 0 ? line.Substring(1) : line.Substring(1, end - 1);
        foreach (string tag in block.Split(';'))
        {
            if (tag.Length == 0) continue;
            int equals = tag.IndexOf('=');
            if (equals < 0) tags[tag] = "";
            else tags[tag.Substring(0, equals)] = Unescape(tag.Substring(equals + 1));
        }
        return end < 0 ? "" : line.Substring(end + 1);
    }

    /// <summary>The tag's value, or null when the tag is missing.</summary>
    public static string Get(Dictionary<string, string> tags, string key)
    {
        return tags != null && key != null && tags.TryGetValue(key, out string value) ? value : null;
    }

    private static string Unescape(string value)
    {
        var text = new StringBuilder(value.Length);
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            if (c != '\\' || i + 1 >= value.Length)
            {
                // A lone trailing backslash is dropped.
                if (c != '\\') text.Append(c);
                continue;
            }
            char next = value[++i];
            switch (next)
            {
                case ':': text.Append(';'); break;
                case 's': text.Append(' '); break;
                case 'r': text.Append('\r'); break;
                case 'n': text.Append('\n'); break;
                default: text.Append(next); break;
            }
        }
        return text.ToString();
    }
}
