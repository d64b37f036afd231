/*
 * Builds the damage suffix for floating combat text. Format turns elemental damage parts into a
 * TextMeshPro rich-text line: each part is a colored whole number followed by a sprite tag named
 * after its element. AttachIcons builds a shared sprite-asset chain once, so a text component can
 * draw those tags. Icons separately resolves the sprites for a bit mask of elements. Both Icons
 * and Format only consider elements from Fire through Soul.
 */
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;

public static class ElementalCombatText
{
    /// <summary>
    /// Indexed by (int)element, so this array needs an entry for every value up to Soul.
    /// </summary>
    private static readonly string[] Colors =
    {
        "FFFFFF", "FF8A38", "80DFFF", "A0E65A", "FF5575", "C58CFF", "6EF0DE"
    };

    /// <summary>
    /// Head of the cached sprite-asset chain. It stays null until at least one sprite resolves
    /// while the resources DB exists, so AttachIcons keeps retrying until then.
    /// </summary>
    private static TMP_SpriteAsset _icons;

    public static Sprite[] Icons(int elementMask)
    {
        if (list_of_resourcesDB.instance == null)
        {
            return null; // fallback text
        }

        // Resolve every requested icon up front. If any sprite can't be found,
        // give up on icons entirely rather than half-rendering the line.
        List<Sprite> resolved = new List<Sprite>(6);
        for (int i = (int)ElementType.Fire; i <= (int)ElementType.Soul; i++)
        {
            // Bit i of the mask selects element i.
            if ((elementMask & (1 << i)) == 0) continue;
            Sprite sprite = list_of_resourcesDB.instance.getCachedSpriteFromUi2Atlas("element_" + ((ElementType)i).ToString().ToLowerInvariant());
            if (sprite == null)
            {
                return null;
            }
            resolved.Add(sprite);
        }
        // A mask with no bits set in the Fire..Soul range returns null, not an empty array.
        return resolved.Count > 0 ? resolved.ToArray() : null;
    }

    public static string Format(ElementalDamage[] parts)
    {
        if (parts == null || parts.Length == 0) return string.Empty;

        List<string> lines = new List<string>();
        foreach (ElementalDamage entry in parts)
        {
            ElementalDamage part = entry;
            if (part.element < ElementType.Fire || part.element > ElementType.Soul
                || part.magnitude <= 0f || float.IsNaN(part.magnitude) || float.IsInfinity(part.magnitude))
            {
                continue;
            }

            string iconName = "element_" + part.element.ToString().ToLowerInvariant();
            // The magnitude is rounded to a whole number with invariant culture, so 12.6 shows as
            // "13". tint=0 keeps the icon's own colors instead of the color tag's.
            lines.Add($"<color=#{Colors[(int)part.element]}>{part.magnitude.ToString("0", CultureInfo.InvariantCulture)}</color><sprite name=\"{iconName}\" tint=0>");
        }

        // If every part was filtered out, this returns an empty string, so nothing is appended to
        // the text.
        return lines.Count > 0 ? "\n<size=70%>" + string.Join("  ", lines) + "</size>" : string.Empty;
    }

    public static void AttachIcons(TMP_Text text)
    {
        if (_icons == null && list_of_resourcesDB.instance != null)
        {
            for (int i = (int)ElementType.Fire; i <= (int)ElementType.Soul; i++)
            {
                string iconName = "element_" + ((ElementType)i).ToString().ToLowerInvariant();
                Sprite sprite = list_of_resourcesDB.instance.getCachedSpriteFromUi2Atlas(iconName);
                if (sprite == null) continue;

                // Each asset takes a single spriteSheet texture, so every found sprite gets its
                // own single-glyph asset.
                TMP_SpriteAsset singleSpriteAsset = ScriptableObject.CreateInstance<TMP_SpriteAsset>();
                singleSpriteAsset.fallbackSpriteAssets = new List<TMP_SpriteAsset>();
                singleSpriteAsset.name = "Combat_" + iconName;
                singleSpriteAsset.spriteSheet = sprite.texture;

                Rect rect = sprite.textureRect;
                TMP_SpriteGlyph glyph = new TMP_SpriteGlyph(
                    0,
                    new UnityEngine.TextCore.GlyphMetrics(rect.width, rect.height, 0, rect.height * 0.85f, rect.width),
                    new UnityEngine.TextCore.GlyphRect(Mathf.RoundToInt(rect.x), Mathf.RoundToInt(rect.y), Mathf.RoundToInt(rect.width), Mathf.RoundToInt(rect.height)),
                    1,
                    0);

                singleSpriteAsset.spriteGlyphTable.Add(glyph);
                singleSpriteAsset.spriteCharacterTable.Add(new TMP_SpriteCharacter(65534, singleSpriteAsset, glyph) { name = iconName });
                // Rebuilds the lookups so the name used by the sprite tag can find the newly added
                // character.
                singleSpriteAsset.UpdateLookupTables();

                // Give each fallback its own material.
                singleSpriteAsset.material = new Material(Shader.Find("TextMeshPro/Sprite"));
                singleSpriteAsset.material.mainTexture = sprite.texture;

                // The first sprite found becomes the head asset. Later ones go into its fallback
                // list, which TextMeshPro searches by name.
                if (_icons == null)
                {
                    _icons = singleSpriteAsset;
                    _icons.fallbackSpriteAssets = new List<TMP_SpriteAsset>();
                }
                else
                {
                    _icons.fallbackSpriteAssets.Add(singleSpriteAsset);
                }
            }
        }

        if (_icons != null)
        {
            // If no asset could be built, the text keeps its current sprite asset.
            text.spriteAsset = _icons;
        }
    }
}
