/*
 * Reads and writes the JSON held in an item's meta_data string, deserialised through Unity's
 * JsonUtility into SeasonalItemToken. ItemElementalReader accepts the nested elem block, filters
 * its mod ids, and resolves them into elemental damage for weapon slots or a summed resistance
 * profile for other slots; each mod's tier comes from the token's tiers past the first three
 * slots. SeasonalItemTokenReader validates temper tokens for the current season, widens legacy
 * three-slot tiers and decides binding from the tier total, while TemperTiers scales mod values by
 * tier. SeasonalItemTokenEnvelope scans top-level keys by hand, so unknown fields can be extracted
 * first and then kept when the string is rebuilt around newly serialised known fields.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

[System.Serializable]
public class SeasonalItemToken
{
    /// <summary>
    /// Token version; temper tokens need 1 to TEMPER_TOKEN_VERSION, so 0 (the value left when the
    /// key is absent) is rejected.
    /// </summary>
    public int v;

    /// <summary>
    /// Compared exactly with the caller's current season by TryParseTemper and IsBound.
    /// </summary>
    public int season;

    /// <summary>
    /// Must equal TEMPER_TYPE for temper parsing; TryPeek only needs it to be non-empty.
    /// </summary>
    public string type;

    /// <summary>
    /// One tier per mod slot, each from 0 to MAX_TIER_PER_MOD. Temper tokens carry 3 or 6 entries,
    /// and elemental mods read their tiers from index 3 on.
    /// </summary>
    public int[] tiers;

    /// <summary>
    /// Only the value 1 counts as bound in IsBound.
    /// </summary>
    public int bound;

    public ItemElementalBlock elem;
}

[System.Serializable]
public class ItemElementalBlock
{
    /// <summary>
    /// Block version; only 1 to ITEM_ELEM_VERSION is accepted, so a block with ev 0 is ignored.
    /// </summary>
    public int ev;

    /// <summary>
    /// Raw mod ids. ToElementalModIds keeps those in 25–37 once each, and their order picks each
    /// mod's tier slot.
    /// </summary>
    public int[] emods;
}

public static class ItemElementalReader
{
    private const string SCRIPT_NAME = "ItemElementalReader";

    public const int ITEM_ELEM_VERSION = 1;

    /// <summary>
    /// Elemental mod k takes its tier from tiers[3 + k], so the first elemental mod reads tiers[3]
    /// and the second reads tiers[4].
    /// </summary>
    private const int ITEM_SLOT_MOD_START_INDEX = 3;

    /// <summary>
    /// Returns true only with a non-null block whose ev is in range; every other outcome leaves
    /// block null. The text must begin with '{' exactly, so leading whitespace fails before any
    /// parsing.
    /// </summary>
    public static bool TryParse(string metaData, out ItemElementalBlock block)
    {
        block = null;

        if (string.IsNullOrEmpty(metaData) || !metaData.StartsWith("{"))
        {
            return false;
        }

        SeasonalItemToken parsedToken;

        try
        {
            parsedToken = JsonUtility.FromJson<SeasonalItemToken>(metaData);
        }
        catch (System.Exception e)
        {
            Debug.LogWarning("[WARNING][ItemElementalReader][TryParse] Failed to parse meta_data: " + e.Message);
            return false;
        }

        // The "elem" object's presence identifies the block; the version is checked so a newer
        // version is rejected instead of being read as garbled mods
        if (parsedToken == null || parsedToken.elem == null)
        {
            return false;
        }

        ItemElementalBlock parsedBlock = parsedToken.elem;

        if (parsedBlock.ev <= 0 || parsedBlock.ev > ITEM_ELEM_VERSION)
        {
            return false;
        }

        block = parsedBlock;
        return true;
    }

    // Resolves damage mods (25-30, weapon slots only) and resistance mods (the remaining ids,
    // non-weapon slots only) of the block
    public static void ResolveElementalMods(ItemElementalBlock block, int[] tiers, int itemLevel, int quality, bool isWeaponSlot, out ElementalDamage[] damage, out ElementResistances resistances)
    {
        // Defaults are set first, so an early return still leaves an empty damage array and null
        // resistances for the caller.
        damage = new ElementalDamage[0];
        resistances = null;

        // Ids arrive filtered to 25–37 and deduplicated, and their position here, not in emods,
        // decides the tier slot. For example, emods [25, 40, 31] becomes [25, 31], so 31 reads
        // tiers[4].
        int[] modIds = ToElementalModIds(block);
        if (modIds.Length == 0)
        {
            return;
        }
        List<ElementalDamage> damageList = new List<ElementalDamage>();
        // Indexed by element code and holding fractions, so a resolved 15 adds 0.15; the -1 spread
        // below skips slot 0.
        float[] resistanceAccumulators = new float[7];
        bool hasResistance = false;

        for (int modIndex = 0; modIndex < modIds.Length; modIndex++)
        {
            int modId = modIds[modIndex];
            // A null or short tiers array gives tier 0 to the mods it does not cover.
            int tier = tiers != null && tiers.Length > ITEM_SLOT_MOD_START_INDEX + modIndex
                ? tiers[ITEM_SLOT_MOD_START_INDEX + modIndex]
                : 0;
            if (!ItemModDefinitions.ResolveFinalValue(modId, itemLevel, quality, tier, out float finalValue))
            {
                Debug.LogWarning("[WARNING][ItemElementalReader][ResolveElementalMods] ResolveFinalValue failed for mod id=" + modId);
                continue;
            }
            // Ids 25–30 count only on weapon slots and every other id counts only elsewhere, so
            // one call never yields both damage and resistances.
            if (modId >= 25 && modId <= 30)
            {
                if (!isWeaponSlot)
                {
                    Debug.LogWarning("[WARNING][ItemElementalReader][ResolveElementalMods] dropped damage mod id=" + modId + " on a non-weapon slot");
                    continue;
                }
                // Each damage mod adds its own entry, even when two mods share an element.
                damageList.Add(new ElementalDamage
                {
                    element = ElementDefinitions.FromCodeOrNeutral(ItemModDefinitions.ElementCodeForMod(modId)),
                    magnitude = finalValue
                });
            }
            else
            {
                if (isWeaponSlot)
                {
                    Debug.LogWarning("[WARNING][ItemElementalReader][ResolveElementalMods] dropped resistance mod id=" + modId + " on a weapon slot");
                    continue;
                }
                // Set before the value is added, so any accepted resistance mod sends the profile
                // through Validate, even when its value is 0.
                hasResistance = true;
                int elementIndex = ItemModDefinitions.ElementCodeForMod(modId);
                if (elementIndex == -1)
                {
                    // -1 applies the value to every element from index 1 on
                    for (int element = 1; element < 7; element++)
                    {
                        // Example: a resolved 10 adds 0.10 to each of elements 1 to 6, and this
                        // stacks with any per-element mod for the same element.
                        resistanceAccumulators[element] += finalValue / 100.0f;
                    }
                }
                else
                {
                    resistanceAccumulators[elementIndex] += finalValue / 100.0f;
                }
            }
        }

        damage = damageList.ToArray();
        // Resistances stay null unless a resistance mod resolved and the summed profile passes
        // Validate; a rejected profile is logged, not trimmed.
        if (hasResistance)
        {
            ElementResistances resistanceProfile = new ElementResistances { values = resistanceAccumulators };
            if (resistanceProfile.Validate(out string resistanceReport))
            {
                resistances = resistanceProfile;
            }
            else
            {
                Debug.LogWarning("[WARNING][ItemElementalReader][ResolveElementalMods] resolved resistances rejected reason=validate report=" + resistanceReport);
            }
        }
    }

    /// <summary>
    /// Keeps ids 25–37 in first-seen order and drops out-of-range ids and repeats with a warning,
    /// so [25, 40, 25, 31] gives [25, 31]. A null block or an empty list gives an empty array.
    /// </summary>
    public static int[] ToElementalModIds(ItemElementalBlock block)
    {
        if (block == null || block.emods == null || block.emods.Length == 0)
        {
            return new int[0];
        }

        List<int> validatedModIds = new List<int>();

        for (int modIndex = 0; modIndex < block.emods.Length; modIndex++)
        {
            int modId = block.emods[modIndex];

            if (modId < 25 || modId > 37)
            {
                Debug.LogWarning("[WARNING][ItemElementalReader][ToElementalModIds] rejected id out of range: " + modId);
                continue;
            }

            if (validatedModIds.Contains(modId))
            {
                Debug.LogWarning("[WARNING][ItemElementalReader][ToElementalModIds] rejected duplicate id: " + modId);
                continue;
            }

            validatedModIds.Add(modId);
        }

        return validatedModIds.ToArray();
    }
}

public static class SeasonalItemTokenReader
{
    private const string SCRIPT_NAME = "SeasonalItemTokenReader";

    public const string TEMPER_TYPE = "temper";

    public const int TEMPER_TOKEN_VERSION = 1;

    public const int MAX_TIER_PER_MOD = 3;

    public const int MAX_HITS_PER_ITEM = 5;

    public const int MAX_MOD_SLOTS = 6;

    private const int LEGACY_MOD_SLOTS = 3;

    /// <summary>
    /// Reports version, season and type for any type without checking version, season or tiers. It
    /// fails only on non-object text, a parse exception or an empty type, leaving 0, 0 and null.
    /// </summary>
    public static bool TryPeek(string metaData, out int v, out int season, out string type)
    {
        v = 0;
        season = 0;
        type = null;

        if (string.IsNullOrEmpty(metaData) || !metaData.StartsWith("{"))
        {
            return false;
        }

        try
        {
            SeasonalItemToken parsed = JsonUtility.FromJson<SeasonalItemToken>(metaData);
            if (parsed == null || string.IsNullOrEmpty(parsed.type))
            {
                return false;
            }

            v = parsed.v;
            season = parsed.season;
            type = parsed.type;
            return true;
        }
        catch (System.Exception e)
        {
            Debug.LogWarning("[WARNING][SeasonalItemTokenReader][TryPeek] Failed to parse meta_data: " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// Checks run in order: type is "temper", v is in 1..TEMPER_TOKEN_VERSION, season equals
    /// currentSeason, tiers has 3 or 6 entries, then each tier is in 0..MAX_TIER_PER_MOD. The first
    /// failure returns false with token null, and a passing token always has six tiers.
    /// </summary>
    public static bool TryParseTemper(string metaData, int currentSeason, out SeasonalItemToken token)
    {
        token = null;

        if (string.IsNullOrEmpty(metaData) || !metaData.StartsWith("{"))
        {
            return false;
        }

        SeasonalItemToken parsed;
        try
        {
            parsed = JsonUtility.FromJson<SeasonalItemToken>(metaData);
        }
        catch (System.Exception e)
        {
            Debug.LogWarning("[WARNING][SeasonalItemTokenReader][TryParseTemper] Failed to parse meta_data: " + e.Message);
            return false;
        }

        if (parsed == null || parsed.type != TEMPER_TYPE)
        {
            return false;
        }

        if (parsed.v <= 0 || parsed.v > TEMPER_TOKEN_VERSION)
        {
            return false;
        }

        if (parsed.season != currentSeason)
        {
            return false;
        }

        if (parsed.tiers == null || (parsed.tiers.Length != LEGACY_MOD_SLOTS && parsed.tiers.Length != MAX_MOD_SLOTS))
        {
            return false;
        }

        // A legacy 3-slot tiers array is zero-extended to the full slot count rather than rejected
        if (parsed.tiers.Length == LEGACY_MOD_SLOTS)
        {
            // Example: [1, 2, 0] becomes [1, 2, 0, 0, 0, 0], and the range check below then runs
            // on the widened array.
            int[] widened = new int[MAX_MOD_SLOTS];
            for (int slot = 0; slot < LEGACY_MOD_SLOTS; slot++)
            {
                widened[slot] = parsed.tiers[slot];
            }
            parsed.tiers = widened;
        }

        for (int slot = 0; slot < parsed.tiers.Length; slot++)
        {
            // One bad tier rejects the whole token instead of being clamped.
            if (parsed.tiers[slot] < 0 || parsed.tiers[slot] > MAX_TIER_PER_MOD)
            {
                Debug.LogWarning("[WARNING][SeasonalItemTokenReader][TryParseTemper] Tier out of range at slot " + slot + ": " + parsed.tiers[slot]);
                return false;
            }
        }

        token = parsed;
        return true;
    }

    /// <summary>
    /// Sums the stored values without range checks; a null token or null tiers gives 0.
    /// </summary>
    public static int TierSum(SeasonalItemToken token)
    {
        if (token == null || token.tiers == null)
        {
            return 0;
        }

        int sum = 0;
        for (int slot = 0; slot < token.tiers.Length; slot++)
        {
            sum += token.tiers[slot];
        }
        return sum;
    }

    public static bool ShouldBind(SeasonalItemToken token)
    {
        // Binding starts at a total of 5, so tiers [3, 2, 0, 0, 0, 0] bind and [2, 2, 0, 0, 0, 0]
        // do not.
        return TierSum(token) >= MAX_HITS_PER_ITEM;
    }

    /// <summary>
    /// Parses meta_data on its own and looks only at type, bound and season, not at version or
    /// tiers. A token from another season counts as bound only when currentSeason is 0.
    /// </summary>
    public static bool IsBound(InventoryItem item, int currentSeason)
    {
        if (item == null || string.IsNullOrEmpty(item.meta_data) || !item.meta_data.StartsWith("{"))
        {
            return false;
        }

        SeasonalItemToken parsed;
        try
        {
            parsed = JsonUtility.FromJson<SeasonalItemToken>(item.meta_data);
        }
        catch (System.Exception e)
        {
            Debug.LogWarning("[WARNING][SeasonalItemTokenReader][IsBound] Failed to parse meta_data: " + e.Message);
            return false;
        }

        if (parsed == null || parsed.type != TEMPER_TYPE || parsed.bound != 1)
        {
            return false;
        }

        if (parsed.season != currentSeason)
        {
            return currentSeason == 0;
        }

        return true;
    }
}

public static class TemperTiers
{
    /// <summary>
    /// Each tier adds 20% of the base, so tier 0 gives 1.0 and tier 3 gives 1.6.
    /// </summary>
    private const float PER_TIER_BONUS = 0.20f;

    /// <summary>
    /// Mod ids whose scaled values are rounded to whole numbers.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<int> INTEGER_CLASS_MOD_IDS = new System.Collections.Generic.HashSet<int>
    {
        1, 2, 3, 4, 5, 6, 7, 8, 9, 24, 25, 26, 27, 28, 29, 30
    };

    public static float MultiplierFor(int tier)
    {
        // Out-of-range tiers are clamped, so tier 5 scales like tier 3 and a negative tier scales
        // like tier 0.
        int clampedTier = Mathf.Clamp(tier, 0, SeasonalItemTokenReader.MAX_TIER_PER_MOD);
        return 1.0f + (PER_TIER_BONUS * clampedTier);
    }

    // Integer-class mods are rounded after scaling; all others keep the scaled float
    public static float ApplyTierToModValue(int modId, float baseValue, int tier)
    {
        // Example: mod 25 with base 7 at tier 2 gives 7 × 1.4 = 9.8, which is returned as 10,
        // while mod 31 would keep 9.8.
        float scaled = baseValue * MultiplierFor(tier);
        if (INTEGER_CLASS_MOD_IDS.Contains(modId))
        {
            return Mathf.RoundToInt(scaled);
        }
        return scaled;
    }

    /// <summary>
    /// Uses the same rounding rule, but the multiplier is taken as given with no clamp, so it can
    /// exceed the 1.6 that tiers reach.
    /// </summary>
    public static float ApplyMultiplierToModValue(int modId, float baseValue, float temperMultiplier)
    {
        float scaled = baseValue * temperMultiplier;
        if (INTEGER_CLASS_MOD_IDS.Contains(modId))
        {
            return Mathf.RoundToInt(scaled);
        }
        return scaled;
    }
}

public static class SeasonalItemTokenEnvelope
{
    private const string SCRIPT_NAME = "SeasonalItemTokenEnvelope";

    /// <summary>
    /// The field names of SeasonalItemToken; ExtractUnknownTopLevelFields treats any other
    /// top-level key as unknown and keeps its raw text.
    /// </summary>
    public static readonly HashSet<string> KNOWN_TEMPER_KEYS = new HashSet<string>
    {
        "v", "season", "type", "tiers", "bound", "elem"
    };

    // Collects the raw values of every top-level key of meta_data that is not in knownKeys, so the
    // string can be rebuilt with those fields unchanged
    public static System.Collections.Generic.Dictionary<string, string> ExtractUnknownTopLevelFields(string metaData, System.Collections.Generic.HashSet<string> knownKeys)
    {
        // Any malformed member discards everything found so far and returns an empty map, so a
        // caller never receives a partial result.
        System.Collections.Generic.Dictionary<string, string> unknownFields = new System.Collections.Generic.Dictionary<string, string>();

        if (string.IsNullOrEmpty(metaData) || !metaData.StartsWith("{"))
        {
            return unknownFields;
        }

        try
        {
            // Offset 0 is the outer '{' itself - it is never a key start and never a separator,
            // so scanning starts at 1
            int index = 1;
            int length = metaData.Length;

            while (index < length)
            {
                // Commas and whitespace are skipped together, so the number of separators between
                // members is not checked.
                while (index < length && (char.IsWhiteSpace(metaData[index]) || metaData[index] == ','))
                {
                    index++;
                }

                if (index >= length || metaData[index] == '}')
                {
                    break;
                }

                if (metaData[index] != '"')
                {
                    // Not a well-formed object member start - bail out cleanly rather than
                    // mis-scanning whatever tokens follow it
                    Debug.LogWarning("[WARNING][SeasonalItemTokenEnvelope][ExtractUnknownTopLevelFields] Malformed JSON: expected a quoted key at index " + index + ".");
                    return new System.Collections.Generic.Dictionary<string, string>();
                }

                // Key content starts one past the opening quote
                int keyStart = index + 1;
                // keyEnd is one past the closing quote, so the key spans keyEnd - keyStart - 1
                // characters. For "ab" whose quote is at index 5, keyStart is 6, keyEnd is 9 and
                // the length is 2; escapes stay undecoded.
                int keyEnd = SkipString(metaData, index);

                if (keyEnd < 0)
                {
                    Debug.LogWarning("[WARNING][SeasonalItemTokenEnvelope][ExtractUnknownTopLevelFields] Unterminated key string starting at index " + index + ".");
                    return new System.Collections.Generic.Dictionary<string, string>();
                }

                string key = metaData.Substring(keyStart, keyEnd - keyStart - 1);
                index = keyEnd;

                while (index < length && char.IsWhiteSpace(metaData[index]))
                {
                    index++;
                }

                if (index >= length || metaData[index] != ':')
                {
                    Debug.LogWarning("[WARNING][SeasonalItemTokenEnvelope][ExtractUnknownTopLevelFields] Missing ':' after key \"" + key + "\".");
                    return new System.Collections.Generic.Dictionary<string, string>();
                }

                index++;

                while (index < length && char.IsWhiteSpace(metaData[index]))
                {
                    index++;
                }

                int valueStart = index;
                // Strings, objects and arrays end just past their closing character, while a bare
                // value runs up to the next ',', '}' or ']', including any trailing spaces.
                int valueEnd = SkipValue(metaData, index);

                if (valueEnd < 0)
                {
                    Debug.LogWarning("[WARNING][SeasonalItemTokenEnvelope][ExtractUnknownTopLevelFields] Could not resolve value for key \"" + key + "\".");
                    return new System.Collections.Generic.Dictionary<string, string>();
                }

                if (!knownKeys.Contains(key))
                {
                    // Trim removes those trailing spaces. The value is stored as raw JSON: for
                    // "note":"x" the entry is "x" with its quotes, and a repeated unknown key
                    // keeps its last value.
                    unknownFields[key] = metaData.Substring(valueStart, valueEnd - valueStart).Trim();
                }

                index = valueEnd;
            }
        }
        catch (System.Exception e)
        {
            Debug.LogWarning("[WARNING][SeasonalItemTokenEnvelope][ExtractUnknownTopLevelFields] Failed to parse meta_data: " + e.Message);
            return new System.Collections.Generic.Dictionary<string, string>();
        }

        return unknownFields;
    }

    /// <summary>
    /// Writes the unknown fields first and the known object's members after them, in one object;
    /// known {"v":1} plus unknown note with raw value "x" gives {"note":"x","v":1}. Keys and values
    /// are written as stored, with no escaping, matching what extraction returns.
    /// </summary>
    public static string RebuildWithUnknownFields(string knownFieldsJson, System.Collections.Generic.Dictionary<string, string> unknownFields)
    {
        if (unknownFields == null || unknownFields.Count == 0)
        {
            return knownFieldsJson;
        }

        System.Text.StringBuilder builder = new System.Text.StringBuilder();
        builder.Append('{');

        // Starts true and turns false after the first pair, so a comma is written before every
        // pair except the first.
        bool wroteFirst = true;

        foreach (System.Collections.Generic.KeyValuePair<string, string> unknown in unknownFields)
        {
            if (!wroteFirst)
            {
                builder.Append(',');
            }

            builder.Append('"');
            builder.Append(unknown.Key);
            builder.Append("\":");
            builder.Append(unknown.Value);
            wroteFirst = false;
        }

        // The known fields' object is stripped of its braces and appended after the unknown ones
        if (!string.IsNullOrEmpty(knownFieldsJson) && knownFieldsJson.StartsWith("{") && knownFieldsJson.Length > 2)
        {
            // For {"v":1} the inner content is "v":1. A bare "{}" fails the length test and text
            // not starting with '{' is left out, leaving only the unknown fields.
            string innerContent = knownFieldsJson.Substring(1, knownFieldsJson.Length - 2).Trim();
            if (innerContent.Length > 0)
            {
                builder.Append(',').Append(innerContent);
            }
        }

        builder.Append('}');
        return builder.ToString();
    }

    // 'start' is the index of the opening quote; returns the index one past the closing quote,
    // or -1 if the string is unterminated
    private static int SkipString(string s, int start)
    {
        // A backslash skips itself and the next character, so \" inside a string does not end it.
        int i = start + 1;
        int n = s.Length;

        while (i < n)
        {
            if (s[i] == '\\')
            {
                i += 2;
            }
            else if (s[i] == '"')
            {
                return i + 1;
            }
            else
            {
                i++;
            }
        }

        return -1;
    }

    // Returns the index one past the end of the JSON value starting at 'start', or -1
    private static int SkipValue(string s, int start)
    {
        int n = s.Length;

        if (start >= n)
        {
            return -1;
        }

        if (s[start] == '"')
        {
            return SkipString(s, start);
        }

        if (s[start] == '{' || s[start] == '[')
        {
            char open = s[start];
            char close = open == '{' ? '}' : ']';

            // Only the opener's own bracket kind is counted, and strings are skipped whole, so in
            // [1,{"b":"]"}] neither the braces nor the quoted ] change the depth.
            int depth = 0;
            int i = start;

            while (i < n)
            {
                char c = s[i];
                if (c == '"')
                {
                    // A string that never closes leaves the whole value unresolved.
                    i = SkipString(s, i);
                    if (i < 0)
                    {
                        return -1;
                    }
                }
                else if (c == open)
                {
                    depth++;
                    i++;
                }
                else if (c == close)
                {
                    depth--;
                    i++;
                    if (depth == 0)
                    {
                        return i;
                    }
                }
                else
                {
                    i++;
                }
            }

            // Reaching the end of the text before the brackets balance returns -1.
            return -1;
        }

        int end = start;
        // An empty value such as "k": , returns start, which yields an empty string.
        while (end < n && s[end] != ',' && s[end] != '}' && s[end] != ']')
        {
            end++;
        }

        return end;
    }
}
