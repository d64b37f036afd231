/*
 * Builds and rewrites status text made of Unity rich-text color spans that contain {{token}}
 * placeholders. Personal and Build produce the tokenized lines, and WithPersonal can merge a new
 * personal block into existing text. WithTimes and Localize both find tokens with the same
 * pattern. Because Localize replaces those tokens, WithTimes must run first. Split sorts entries
 * by color, and AddsHarm compares two texts while ignoring their numbers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>Shared status text formatting: tokenized status names in colored parts, harmful entries before buffs.</summary>
public static class PlayerStatusText
{
    /// <summary>
    /// The index is the buff ID: index 0 and index 19 both read "Buff", and Name falls back to
    /// "Buff" for IDs past the end.
    /// </summary>
    private static readonly string[] BuffNames = { "Buff", "Speed up", "Damage up", "Intelligence up", "Critical chance up",
        "Max HP up", "Max MP up", "Defense up", "Magic defense up", "Attack speed up", "Invulnerable", "Dodge up",
        "Ultimate defense", "Mana shield", "Camouflage", "Arrow deflection", "Shield ready", "Frozen hands", "Instant cast", "Buff", "Linked hearts", "Burn on contact", "Concentration", "Speed banner" };
    /// <summary>
    /// The index is the debuff ID for 0 to 16; Name handles larger IDs through its switch.
    /// </summary>
    private static readonly string[] DebuffNames = { "Debuff", "Stunned", "Slowed", "Explosive mark", "Life drain mark",
        "Confused", "Asleep", "Potions blocked", "Damage down", "Defenses down", "Silenced", "Armor broken", "Disarmed",
        "Frozen", "Dodge down", "Magic defense down", "Divine punishment" };
    /// <summary>
    /// Matches lowercase tokens with an optional dot and signed integer. For example,
    /// "{{debuff.9020}}" captures "debuff.9020" and "{{chill}}" captures "chill", while uppercase
    /// letters do not match.
    /// </summary>
    private static readonly Regex Names = new(@"\{\{([a-z]+(?:\.-?[0-9]+)?)\}\}");
    /// <summary>
    /// Lazy match of one color span at a time; nested tags are not handled, and a span cannot cross
    /// a newline.
    /// </summary>
    private static readonly Regex Parts = new("(<color=[^>]*>)(.*?)(</color>)");
    /// <summary>
    /// Digits, colons, percent signs, dots and commas, which AddsHarm strips before comparing.
    /// </summary>
    private static readonly Regex Counts = new(@"[0-9:%.,]");
    /// <summary>
    /// The color Append uses for non-harmful entries; Split removes it to tell those entries apart.
    /// </summary>
    private const string BuffColor = "<color=#9BE7A0>";
    /// <summary>
    /// Joins entries on one line; Split and AddsHarm split text on it.
    /// </summary>
    private const string Separator = "  ·  ";

    /// <summary>
    /// Examples: "buff.3" gives "Intelligence up", "buff.99" gives "Buff", "debuff.9020" gives
    /// "Burning", "debuff.-1" gives "Debuff" and "foo" gives "Status".
    /// </summary>
    public static string Name(string token)
    {
        if (token.StartsWith("buff.") && int.TryParse(token.Substring(5), out int buff))
            return buff >= 0 && buff < BuffNames.Length ? BuffNames[buff] : "Buff";
        if (token.StartsWith("debuff.") && int.TryParse(token.Substring(7), out int debuff))
        {
            if (debuff >= 0 && debuff < DebuffNames.Length) return DebuffNames[debuff];
            // Debuff IDs outside the table are matched here; 9015 and 9040 share one name.
            switch (debuff)
            {
                case 9010: return "Poisoned"; case 9011: return "Severe poison"; case 9012: return "Lesser poison";
                case 9013: return "Lesser burn"; case 9014: return "Severe bleed"; case 9015: case 9040: return "Healing over time";
                case 9020: return "Burning"; case 9030: return "Bleeding"; default: return "Debuff";
            }
        }
        switch (token)
        {
            case "chill": return "Chill"; case "slow": return "Slow"; case "poison": return "Poison";
            case "healing": return "Healing"; case "bleed": return "Bleed"; default: return "Status";
        }
    }

    public static string Clock(double seconds)
    {
        // Rounds up and clamps negative values to zero. For example, 61.2 becomes 62, which gives
        // "1:02", and 3725 gives "62:05", since minutes do not wrap into hours.
        long total = (long)Math.Ceiling(Math.Max(0, seconds));
        return (total / 60) + ":" + (total % 60).ToString("00", CultureInfo.InvariantCulture);
    }

    /// <summary>Appends the remaining time inside every colored part that holds a status token.</summary>
    public static string WithTimes(string text, Func<string, string> timeLeft)
    {
        // Null text gives an empty string, and a null callback leaves the text unchanged.
        if (string.IsNullOrEmpty(text) || timeLeft == null) return text ?? "";
        return Parts.Replace(text, part =>
        {
            // Only the first token in each span is looked up. A null result from timeLeft leaves
            // the span as it is.
            var name = Names.Match(part.Groups[2].Value);
            string remaining = name.Success ? timeLeft(name.Groups[1].Value) : null;
            return remaining != null ? part.Groups[1].Value + part.Groups[2].Value + " " + remaining + part.Groups[3].Value : part.Value;
        });
    }

    /// <summary>Puts the personal state first and drops the old chill, poison and bleed lines from the text.</summary>
    public static string WithPersonal(string text, string personal)
    {
        // The personal block is placed first exactly as given, since Personal already ends each
        // line with a newline. Empty lines and the old personal lines are then dropped.
        var result = new StringBuilder(personal);
        foreach (string line in (text ?? "").Split('\n')) if (line.Length > 0
            && !line.Contains("{{chill}}") && !line.Contains("{{poison}}") && !line.Contains("{{bleed}}")) result.Append(line).Append('\n');
        return result.ToString().TrimEnd('\n');
    }

    /// <summary>Replaces status tokens with names looked up under the ui.status.* keys.</summary>
    public static string Localize(string text, Func<string,string,string> localize)
        => Names.Replace(text ?? "", m => localize("ui.status." + m.Groups[1].Value, Name(m.Groups[1].Value)));

    /// <summary>Personal state: chill with slow, poison with healing reduction, bleed.</summary>
    public static string Personal(int[] stacks, float slow, float healingReduction)
    {
        var text = new StringBuilder();
        // Only indexes 2, 3 and 4 of stacks are read, so the array needs at least five elements.
        // For example, 3 chill stacks with a slow of 12.4 give "{{chill}} 3 · {{slow}} 12%".
        if (stacks[2] > 0) text.Append("<color=#80DFFF>{{chill}} ").Append(stacks[2])
            .Append(" · {{slow}} ").Append(slow.ToString("0", CultureInfo.InvariantCulture)).Append("%</color>\n");
        if (stacks[3] > 0)
        {
            text.Append("<color=#86EF55>{{poison}} ").Append(stacks[3]);
            // A healing reduction below 0.5 is left out.
            if (healingReduction >= .5f) text.Append(" · {{healing}} -")
                .Append(healingReduction.ToString("0", CultureInfo.InvariantCulture)).Append('%');
            text.Append("</color>\n");
        }
        if (stacks[4] > 0) text.Append("<color=#FF4855>{{bleed}} ").Append(stacks[4]).Append("</color>\n");
        return text.ToString();
    }

    /// <summary>buff.* / debuff.* tokens; duplicate IDs collapse. Debuffs come before buffs.</summary>
    public static string Build(IEnumerable<int> buffs, IEnumerable<int> debuffs, string personal)
    {
        var text = new StringBuilder(personal);
        // Debuffs go before buffs, and the personal block comes first of all.
        Append(text, debuffs, false); Append(text, buffs, true);
        return text.ToString().TrimEnd('\n');
    }

    private static void Append(StringBuilder text, IEnumerable<int> ids, bool buff)
    {
        // The seen set removes duplicates within one list only, so an ID present in both lists
        // appears twice. The count places two entries per line: none before the 1st, Separator
        // before the 2nd, a newline before the 3rd.
        var seen = new HashSet<int>(); int count = 0;
        foreach (int id in ids) if (seen.Add(id))
        {
            // With this flag, debuffs 9015 and 9040 get BuffColor, so Split files them under
            // "other".
            bool other = buff || id == 9015 || id == 9040; // a DoT shown as healing is "other", not an ordinary debuff
            if (count > 0) text.Append(count % 2 == 0 ? "\n" : Separator);
            text.Append(other ? "<color=#9BE7A0>+ " : "<color=#FF9A91>- ")
                .Append("{{").Append(buff ? "buff." : "debuff.").Append(id).Append("}}</color>");
            ++count;
        }
        // Ends the block with a newline, so the buff block that follows starts on its own line.
        if (count > 0) text.Append('\n');
    }

    public static void Split(string text, out string harmful, out string other)
    {
        var harm = new StringBuilder(); var extra = new StringBuilder();
        foreach (string line in (text ?? "").Split('\n'))
        {
            string h = "", o = "";
            // After BuffColor is removed, any remaining color tag marks the part as harmful. This
            // takes in red debuffs and the personal lines, while green entries and untagged parts
            // go to other. Each source line keeps its own line in both outputs.
            foreach (string part in line.Split(new[] { Separator }, StringSplitOptions.RemoveEmptyEntries))
                if (part.Replace(BuffColor, "").Contains("<color=")) h += (h.Length > 0 ? Separator : "") + part;
                else o += (o.Length > 0 ? Separator : "") + part;
            if (h.Length > 0) harm.Append(h).Append('\n');
            if (o.Length > 0) extra.Append(o).Append('\n');
        }
        harmful = harm.ToString().TrimEnd('\n');
        other = extra.ToString().TrimEnd('\n');
    }

    public static bool AddsHarm(string previous, string current)
    {
        // Counts, units and times are removed so that changed numbers alone are not seen as new entries.
        string oldText = Counts.Replace(previous ?? "", "");
        // Any stripped part of current that is not a substring of the stripped previous text
        // counts as new. For example, a chill count going from 3 to 4 strips to the same text and
        // gives false. Empty input also gives false.
        foreach (string line in (current ?? "").Split('\n'))
            foreach (string part in line.Split(new[] { Separator }, StringSplitOptions.RemoveEmptyEntries))
            {
                string text = Counts.Replace(part, "").Trim();
                if (text.Length > 0 && !oldText.Contains(text)) return true;
            }
        return false;
    }
}
