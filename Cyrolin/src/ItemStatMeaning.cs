/*
 * Builds a "what the stats mean" help block inside a floating item info panel. Render finds the
 * panel's description scroll view, drops any block it drew before, and continues only when the
 * panel sits under an element with the host class. It then gathers stat symbols: for potions, one
 * health or mana symbol; for other items, the comparison rows filtered by SpritesOf. Each symbol
 * becomes a row holding an icon and a sentence. Sentences come from Sentence's localized catalog
 * lookup, or from a fixed recovery text for potions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Player help for the stat symbols the item inspector shows: one line per symbol that actually
/// appears on the open item, translated where the launch languages carry the key.
/// </summary>
public static class ItemStatMeaning
{
    /// <summary>
    /// Render uses BlockName to find and remove its earlier block, and RowPrefix plus the sprite
    /// name to name each row.
    /// </summary>
    public const string BlockName = "Items/Description/StatMeaning";
    public const string RowPrefix = "Items/Description/StatMeaning/";
    public const string HostClass = "items-full-info";

    // sprite -> built-in meaning, in the backpack's fold priority order.
    private static readonly (string Sprite, string Meaning)[] Catalog =
    {
        ("stat_physical_damage", "Physical damage: how hard your physical attacks hit."),
        ("stat_magical_damage", "Magical damage: how hard your spells hit."),
        ("stat_critical_chance", "Critical chance: the chance that a hit deals extra damage."),
        ("stat_critical_damage", "Critical damage: how much extra damage a critical hit deals."),
        ("stat_health", "Health: the damage you can take before you fall."),
        ("stat_mana", "Mana: the energy your skills use."),
        ("stat_physical_defense", "Physical defense: lowers the damage you take from physical hits."),
        ("stat_magical_defense", "Magical defense: lowers the damage you take from spells."),
        ("stat_dodge_chance", "Dodge chance: the chance to avoid a hit completely."),
        ("stat_luck", "Luck: nudges chance-based results in your favour."),
        ("stat_strength", "Strength: a core attribute that adds to your physical attack."),
        ("stat_dexterity", "Dexterity: a core attribute for precision and quick hits."),
        ("stat_intelligence", "Intelligence: a core attribute that adds to your magical attack."),
        ("stat_wisdom", "Wisdom: a core attribute for mana and spell control."),
        ("stat_stamina", "Stamina: a core attribute that adds to your health."),
        ("stat_defense_attribute", "Defense attribute: adds to your physical defense."),
        ("stat_magic_defense_attribute", "Magic defense attribute: adds to your magical defense."),
        ("stat_agility", "Agility: a core attribute for speed and evasion."),
        ("stat_reflect_damage", "Reflect: the chance to send part of a hit back at the attacker."),
        ("stat_attack_speed", "Attack speed: how quickly you attack."),
        ("stat_health_regeneration", "Health regeneration: health you recover over time."),
        ("stat_mana_regeneration", "Mana regeneration: mana you recover over time."),
        ("stat_health_on_kill", "Health on kill: health you recover when you defeat an enemy."),
        ("stat_mana_on_kill", "Mana on kill: mana you recover when you defeat an enemy."),
        ("stat_movement_speed", "Movement speed: how fast you move."),
        ("stat_casting_speed", "Casting speed: how quickly you cast skills."),
        ("stat_item_drop_chance", "Item drop chance: raises how often enemies drop items."),
        ("stat_gold_drop_bonus", "Gold drop bonus: raises the gold enemies drop."),
        ("stat_experience_bonus", "Experience bonus: raises the experience you earn."),
        ("stat_cooldown_reduction", "Cooldown reduction: your skills are ready again sooner."),
        ("stat_fire_damage", "Fire damage: extra fire damage on your attacks."),
        ("stat_fire_resistance", "Fire resistance: lowers the fire damage you take."),
        ("stat_ice_damage", "Ice damage: extra ice damage on your attacks."),
        ("stat_ice_resistance", "Ice resistance: lowers the ice damage you take."),
        ("stat_poison_damage", "Poison damage: extra poison damage on your attacks."),
        ("stat_poison_resistance", "Poison resistance: lowers the poison damage you take."),
        ("stat_blood_damage", "Blood damage: extra blood damage on your attacks."),
        ("stat_blood_resistance", "Blood resistance: lowers the blood damage you take."),
        ("stat_chaos_damage", "Chaos damage: extra chaos damage on your attacks."),
        ("stat_chaos_resistance", "Chaos resistance: lowers the chaos damage you take."),
        ("stat_soul_damage", "Soul damage: extra soul damage on your attacks."),
        ("stat_soul_resistance", "Soul resistance: lowers the soul damage you take."),
        ("stat_all_resistances", "All resistances: lowers the damage you take from every element."),
        ("stat_gear_quality", "Quality: higher quality makes the item stats stronger.")
    };

    /// <summary>The catalog sentence for one stat symbol, or null for symbols the info block cannot show.</summary>
    public static string Sentence(string sprite)
    {
        // A linear scan where the first matching sprite wins. The localization key is built from
        // the sprite, and the built-in catalog sentence is the fallback.
        foreach (var entry in Catalog)
            if (entry.Sprite == sprite)
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.items.statmeaning." + sprite, entry.Meaning);
        // Null marks a sprite with no catalog entry, and SpritesOf relies on it to drop such rows.
        return null;
    }

    /// <summary>The symbols the floating info block puts in front of the player, in block order, no duplicates.</summary>
    public static List<string> SpritesOf(IEnumerable<InventoryDetailPresentation.Entry> rows)
    {
        // A row counts when it has a sprite, a catalog sentence, and either a nonzero value or a
        // previous value. The previous value keeps a stat the worn piece had but this item lacks.
        // Distinct removes repeated sprites, since several rows can share one symbol.
        return rows
            .Where(r => !string.IsNullOrEmpty(r.Sprite) && (r.Value != 0f || r.HasPrevious) && Sentence(r.Sprite) != null)
            .Select(r => r.Sprite)
            .Distinct()
            .ToList();
    }

    /// <summary>Renders the panel into a floating info block's scroll area, or removes it.</summary>
    public static void Render(VisualElement panel, Inventory inventory, Item item, InventoryItem instance)
    {
        // Without a panel or its scroll view there is nothing to clear or draw.
        var scroll = panel?.Q<ScrollView>("item-description-scroll");
        if (scroll == null)
            return;

        // The stale block is removed before the inventory and host checks, so it disappears even
        // when no new block is drawn.
        scroll.contentContainer.Q(BlockName)?.RemoveFromHierarchy();

        // Panels outside the host class get no block at all, only the removal above.
        if (inventory == null || !InHost(panel))
            return;

        List<string> sprites;
        try
        {
            // Potions pass base code 3 (max health) for HP potions and 4 (max mana) for any other
            // potion, the same codes the base stat rows use.
            sprites = ItemInspectorBlocks.IsPotion(item)
                ? new List<string> { StatIconCatalog.Base(item.useAs == Item.UseAs.HPPotion ? 3 : 4) }
                : SpritesOf(InventoryDetailPresentation.CompareEntries(inventory, item, instance, Inventory.ResolveDisplaySeason(), out _));
        }
        catch (Exception exception)
        {
            // Building the comparison can throw. The error is logged and the panel is left without
            // a block, because the old one is already gone.
            Debug.LogWarning("[WARNING][ItemStatMeaning][Render] item " + item.ItemID + ": " + exception.Message);
            return;
        }

        // An empty symbol list draws nothing, so a lone title never appears.
        if (sprites.Count == 0)
            return;

        // Every element here uses PickingMode.Ignore, so the help block takes no pointer input
        // itself.
        var block = new VisualElement { name = BlockName, pickingMode = PickingMode.Ignore };
        block.AddToClassList("items-stat-meaning");
        var title = new Label(ArmoryLocalizationHelper.LocalizeWithFallback(
            "ui.items.statmeaning.title",
            "What the stats mean"))
        { pickingMode = PickingMode.Ignore };
        title.AddToClassList("inv-label");
        title.AddToClassList("items-stat-meaning-title");
        block.Add(title);

        foreach (var sprite in sprites)
        {
            var row = new VisualElement { name = RowPrefix + sprite, pickingMode = PickingMode.Ignore };
            row.AddToClassList("items-stat-meaning-row");
            row.Add(ItemInspectorBlocks.StatIconElement(sprite));
            // Potion rows get a per-sprite localization key with a health or mana recovery
            // fallback. Other rows call Sentence again, which cannot return null here because
            // SpritesOf already dropped sprites without a sentence.
            var text = new Label(ItemInspectorBlocks.IsPotion(item)
                ? ArmoryLocalizationHelper.LocalizeWithFallback(
                    "ui.items.statmeaning.potion." + sprite,
                    item.useAs == Item.UseAs.HPPotion
                        ? "Health recovery: each use restores the shown percentage of your maximum health and consumes one charge."
                        : "Mana recovery: each use restores the shown percentage of your maximum mana and consumes one charge.")
                : Sentence(sprite))
            { pickingMode = PickingMode.Ignore };
            text.AddToClassList("inv-label");
            text.AddToClassList("items-stat-meaning-text");
            row.Add(text);
            block.Add(row);
        }
        // The block is added last in the scroll content, so it appears below whatever the scroll
        // view already holds.
        scroll.contentContainer.Add(block);
    }

    /// <summary>
    /// The walk starts at the panel itself, so a panel that carries the host class qualifies on its
    /// own.
    /// </summary>
    private static bool InHost(VisualElement panel)
    {
        for (var node = panel; node != null; node = node.parent)
            if (node.ClassListContains(HostClass))
                return true;
        return false;
    }
}
