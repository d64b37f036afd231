/*
 * Turns potion infusion recipes and the player's discovery progress into localized text, sprites
 * and UI Toolkit elements for a recipe book. Progress comes from PotionInfusionData in two forms:
 * a recipe that is fully discovered, or individual scroll parts identified by item IDs derived
 * from the recipe ID. Known and Parts feed DisplayName, Status, Emblem and FragmentRing, so a
 * recipe with even one part shows its real name and emblem but is reported as learned only once it
 * is fully discovered. The remaining helpers build labels, buttons, boxes and icons and attach
 * each one to the given parent.
 */
using System.Linq;
using Assets.SimpleLocalization;
using UnityEngine;
using UnityEngine.UIElements;

public static class PotionInfusionPresentation
{
    public static string Text(string key, string fallback)
    {
        return ArmoryLocalizationHelper.LocalizeWithFallback("ui.infusion." + key, fallback);
    }

    public static string Format(string key, string fallback, params object[] args)
    {
        return string.Format(Text(key, fallback), args);
    }

    public static string Name(PotionInfusionRecipe recipe)
    {
        // If the recipe has no localized book name, the name of its buff stat is used.
        return Text("book.name." + recipe.ID, BuffName(recipe.buffType));
    }

    public static string MaterialName(int type)
    {
        return CraftingData.Local("material.name." + type);
    }

    public static string Range(PotionInfusionRecipe recipe)
    {
        // "0.#" keeps at most one decimal; min 5, max 12.5 and duration 600 give "5–12.5% · 600
        // s".
        return recipe.buffValueMin.ToString("0.#") + "–" + recipe.buffValueMax.ToString("0.#") +
               "% · " + recipe.buffDurationMax + " s";
    }

    public static string Source(int tier)
    {
        // Tiers 1–4 select a drop-source text; a tier outside 0–4 throws IndexOutOfRangeException.
        return Text(new[] { "", "book.dropslow", "book.dropsmid", "book.dropshigh", "book.dropsabyss" }[tier], "");
    }

    /// <summary>
    /// Each recipe reserves a block of four IDs starting at 29600 + ID*4, and parts are numbered
    /// from 1; recipe 3, part 1 gives 29613.
    /// </summary>
    public static int PartItem(PotionInfusionRecipe recipe, int part) { return 29600 + recipe.ID * 4 + part; }

    public static bool Known(PotionInfusionData data, PotionInfusionRecipe recipe)
    {
        // Null data counts as not discovered, because the null-conditional result is compared with
        // true.
        return data?.HasDiscovered(recipe.ID) == true;
    }

    public static int Parts(PotionInfusionData data, PotionInfusionRecipe recipe)
    {
        var total = 0;
        // Counts how many of the tier's parts, numbered 1 to PartCount, are known individually;
        // null data gives 0.
        for (var part = 1; part <= PotionInfusionScrolls.PartCount(recipe.tier); part++)
            if (data?.HasKnownPart(PartItem(recipe, part)) == true) total++;
        return total;
    }

    public static bool Revealed(PotionInfusionData data, PotionInfusionRecipe recipe, int slot)
    {
        // A material slot is visible when the whole recipe is known, or when any known part lists
        // that slot among its material slots.
        return Known(data, recipe) || Enumerable.Range(1, PotionInfusionScrolls.PartCount(recipe.tier)).Any(p =>
            data?.HasKnownPart(PartItem(recipe, p)) == true &&
            PotionInfusionScrolls.GetMaterialSlots(PartItem(recipe, p)).Contains(slot));
    }

    public static int PartForSlot(PotionInfusionRecipe recipe, int slot)
    {
        // Returns 0 when no part covers the slot; since parts start at 1, 0 means "none".
        return Enumerable.Range(1, PotionInfusionScrolls.PartCount(recipe.tier)).FirstOrDefault(p =>
            PotionInfusionScrolls.GetMaterialSlots(PartItem(recipe, p)).Contains(slot));
    }

    public static string DisplayName(PotionInfusionData data, PotionInfusionRecipe recipe)
    {
        // A single found part is enough to show the real name.
        return Known(data, recipe) || Parts(data, recipe) > 0
            ? Name(recipe) : Text("book.unknown", "Unknown");
    }

    public static string Status(PotionInfusionData data, PotionInfusionRecipe recipe)
    {
        // Unknown recipes report either "Unknown" or progress such as "Part 2/4", depending on
        // whether any part is known.
        if (!Known(data, recipe)) return Parts(data, recipe) <= 0
            ? Text("book.unknown", "Unknown")
            : Format("book.partial", "Part {0}/{1}", Parts(data, recipe),
                PotionInfusionScrolls.PartCount(recipe.tier));
        return Text("book.learned", "Learned");
    }

    public static Sprite Emblem(PotionInfusionData data, PotionInfusionRecipe recipe)
    {
        var atlas = list_of_resourcesDB.instance;
        // The recipe-specific sprite is used once any part is known; otherwise the question-mark
        // sprite is used.
        var name = Known(data, recipe) || Parts(data, recipe) > 0
            ? "infusion_recipe_" + recipe.ID : "question";
        // The atlases are tried in order, and the third one is consulted only for the question
        // sprite; a missing resource database yields null.
        return atlas?.getSpriteFromAllAtlas(name)
            ?? atlas?.getCachedSpriteFromUiAtlas(name)
            ?? (name == "question" ? atlas?.getCachedSpriteFromUi2Atlas(name) : null);
    }

    public static Button Control(VisualElement parent, string text, string name,
        System.Action click, string classes = "")
    {
        var button = Button(parent, text, name, click);
        button.AddToClassList("infusion-control");
        // Empty entries are skipped, so the default "" or doubled spaces add no empty class names.
        foreach (var value in classes.Split(' ')) if (value.Length > 0) button.AddToClassList(value);
        button.AddToClassList("ll-btn");
        button.AddToClassList("ll-v3-button");
        return button;
    }

    public static VisualElement Box(VisualElement parent, string classes, string name = null)
    {
        var e = new VisualElement { name = name };
        foreach (var value in classes.Split(' ')) e.AddToClassList(value);
        parent.Add(e);
        return e;
    }

    public static Label Label(VisualElement parent, string text, string classes = "", string name = null)
    {
        // Picking is ignored so clicks reach the element underneath, and rich text is off so tags
        // in localized text appear literally.
        var label = new Label(text) { name = name, pickingMode = PickingMode.Ignore };
        label.enableRichText = false;
        foreach (var value in classes.Split(' ')) if (value.Length > 0) label.AddToClassList(value);
        parent.Add(label);
        return label;
    }

    public static Button Button(VisualElement parent, string text, string name, System.Action click)
    {
        var button = new Button(click) { text = text, name = name };
        parent.Add(button);
        return button;
    }

    public static VisualElement Icon(VisualElement parent, Sprite sprite)
    {
        var icon = Box(parent, "infusion-icon");
        // The icon ignores pointer picking so it does not block clicks on its parent.
        icon.pickingMode = PickingMode.Ignore;
        AtlasIcon.Set(icon, sprite, true);
        return icon;
    }

    public static string BuffName(PersistentBuffType type)
    {
        switch (type)
        {
            case PersistentBuffType.Speed: return LocalizationManager.Localize("ui.stat.name.movespeed");
            case PersistentBuffType.HpRegen: return LocalizationManager.Localize("ui.stat.name.hpregen");
            case PersistentBuffType.MpRegen: return LocalizationManager.Localize("ui.stat.name.mpregen");
            case PersistentBuffType.CritChance: return LocalizationManager.Localize("ui.stat.name.critchance");
            case PersistentBuffType.CritDamage: return LocalizationManager.Localize("ui.stat.name.critdamage");
            case PersistentBuffType.Dodge: return LocalizationManager.Localize("ui.stat.name.dodge");
            case PersistentBuffType.AtkSpeed: return LocalizationManager.Localize("ui.stat.name.attackspeed");
            case PersistentBuffType.DropRate: return LocalizationManager.Localize("ui.stat.name.dropbonus");
            case PersistentBuffType.GoldDrop: return LocalizationManager.Localize("ui.stat.name.goldbonus");
            case PersistentBuffType.CdReduction: return LocalizationManager.Localize("ui.stat.name.cooldownreduction");
            case PersistentBuffType.CastingSpeed: return LocalizationManager.Localize("ui.stat.name.castspeed");
            case PersistentBuffType.ExpGain: return LocalizationManager.Localize("ui.stat.name.expbonus");
            case PersistentBuffType.MaxHp: return LocalizationManager.Localize("ui.stat.name.maxhp");
            case PersistentBuffType.MaxMp: return LocalizationManager.Localize("ui.stat.name.maxmp");
            case PersistentBuffType.PDef: return LocalizationManager.Localize("ui.stat.name.physicaldefense");
            case PersistentBuffType.MDef: return LocalizationManager.Localize("ui.stat.name.magicaldefense");
            case PersistentBuffType.Damage: return ArmoryLocalizationHelper.LocalizeWithFallback(
                "ui.infusion.attack", "Attack");
            // Buff types not listed here show their raw enum name.
            default: return type.ToString();
        }
    }

    /// <summary>
    /// Draws a circular progress ring showing how much of a recipe has been found. Fraction is
    /// fixed when the ring is built, so progress made later needs a new ring.
    /// </summary>
    public sealed class FragmentRing : VisualElement
    {
        readonly float stroke;
        readonly Color color;
        public float Fraction { get; }

        public FragmentRing(PotionInfusionData data, PotionInfusionRecipe recipe, float stroke = 4)
        {
            this.stroke = stroke;
            var total = PotionInfusionScrolls.PartCount(recipe.tier);
            // A known recipe is full; a tier with no parts avoids dividing by zero; otherwise, for
            // example, 2 of 4 parts gives 0.5.
            Fraction = PotionInfusionPresentation.Known(data, recipe) ? 1
                : total == 0 ? 0
                : (float)PotionInfusionPresentation.Parts(data, recipe) / total;
            // Teal marks a learned recipe and gold a partly found one.
            color = PotionInfusionPresentation.Known(data, recipe)
                ? new Color32(114, 234, 208, 255) : new Color32(216, 183, 106, 255);
            generateVisualContent += Draw;
        }

        void Draw(MeshGenerationContext context)
        {
            var rect = contentRect;
            // The radius is inset by the stroke width; a 40×30 rect with stroke 4 gives 15 − 4 =
            // 11, and a non-positive radius draws nothing.
            var radius = Mathf.Min(rect.width, rect.height) / 2f - stroke;
            if (radius <= 0) return;
            var painter = context.painter2D;
            painter.lineWidth = stroke;
            painter.lineCap = LineCap.Butt;
            // A full dark circle is drawn first as the track, and the progress arc is drawn over
            // it.
            painter.strokeColor = new Color32(39, 70, 87, 255);
            painter.BeginPath();
            painter.Arc(rect.center, radius, 0, 360);
            painter.Stroke();
            if (Fraction <= 0) return;
            painter.strokeColor = color;
            painter.BeginPath();
            // The arc starts at −90°, the top of the ring because UI Toolkit's y axis points down,
            // and sweeps 360·Fraction degrees; a fraction of 0.5 ends at 90°, the bottom.
            painter.Arc(rect.center, radius, -90, -90 + 360 * Fraction);
            painter.Stroke();
        }
    }
}
