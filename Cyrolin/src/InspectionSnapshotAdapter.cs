/*
 * Turns a server armory snapshot into an InspectionPilotData for display, without touching the
 * local inventory. Slots merges the snapshot items with a six-entry skill build into one map keyed
 * by slot index 0–18; Build routes each index into the equipment, main, secondary or supply
 * arrays, then adds runes, header identity and stats, and stores a RefreshLocalization closure
 * that re-localizes the same object later. BindComparison is called separately with a local stats
 * cache to fill the difference fields. Build also writes the static InventoryGridView.Season as a
 * side effect.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// Translates a server armory snapshot into display-only inventory and equipment state.
/// A complete skill build overrides the snapshot's skill slot items.
/// </summary>
public static class InspectionSnapshotAdapter
{
    /// <summary>
    /// Slot indices: 0–9 gear, 10–12 main skills, 13–15 secondary skills, 16–18 stone, HP and MP.
    /// </summary>
    private const int FirstSkillSlot = 10;

    /// <summary>
    /// Action IDs handed to the data; each also serves as the English fallback for its own label.
    /// </summary>
    public static readonly string[] Actions = { "whisper", "friend", "party", "trade", "guild" };
    /// <summary>
    /// SlotKeys, SlotFallbacks and CompactSlots are parallel, one entry per slot index 0–18.
    /// </summary>
    private static readonly string[] SlotKeys = { "weapon", "offhand", "head", "chest", "glove", "belt", "legs", "feet", "neck", "ring", "main1", "main2", "main3", "secondary1", "secondary2", "secondary3", "stone", "hp", "mp" };
    private static readonly string[] SlotFallbacks = { "Main hand", "Off hand", "Head", "Chest", "Glove", "Belt", "Legs", "Feet", "Neck", "Ring", "Main 1", "Main 2", "Main 3", "Sec. 1", "Sec. 2", "Sec. 3", "Stone", "HP", "MP" };
    private static readonly string[] CompactSlots = { "Main hand", "Off hand", "Head", "Body", "Hand", "Belt", "Legs", "Feet", "Neck", "Ring", "Main 1", "Main 2", "Main 3", "Sec. 1", "Sec. 2", "Sec. 3", "Stn.", "HP", "MP" };

    public static string Text(string key, string fallback)
    {
        return ArmoryLocalizationHelper.LocalizeWithFallback(key, fallback);
    }

    /// <summary>
    /// Throws for indices outside 0–18.
    /// </summary>
    public static string SlotLabel(int slot)
    {
        return Text("ui.inspection.slot." + SlotKeys[slot], SlotFallbacks[slot]);
    }

    /// <summary>
    /// Slot 4 gives equipment-4, 11 gives mainSlots-1, 14 gives secondarySlots-1 and 18 gives
    /// supplySlots-2.
    /// </summary>
    public static string TileName(int slot)
    {
        if (slot < FirstSkillSlot) return "equipment-" + slot;
        if (slot < 13) return "mainSlots-" + (slot - FirstSkillSlot);
        if (slot < 16) return "secondarySlots-" + (slot - 13);
        return "supplySlots-" + (slot - 16);
    }

    public static Dictionary<int, ArmorySnapshotItem> Slots(ArmorySnapshotData snapshot)
    {
        Dictionary<int, ArmorySnapshotItem> result = new Dictionary<int, ArmorySnapshotItem>();
        // A null snapshot yields an empty map rather than null.
        if (snapshot == null) return result;
        // Null entries and indices outside 0–18 are dropped; a repeated index keeps the last item.
        if (snapshot.items != null)
            foreach (ArmorySnapshotItem item in snapshot.items)
                if (item != null && item.slotIndex >= 0 && item.slotIndex < 19) result[item.slotIndex] = item;
        int[] skills = snapshot.skillBuild == null ? null : snapshot.skillBuild.SkillIds;
        // A build is applied only with exactly six skill IDs and then overrides slots 10–15 one by
        // one: an ID above zero becomes an item with only slotIndex and itemId, and zero or less
        // empties the slot even if the snapshot had an item there. IDs 7, 0, … put item 7 in slot
        // 10 and clear slot 11.
        if (skills != null && skills.Length == 6)
            for (int i = 0; i < skills.Length; i++)
            {
                int slot = FirstSkillSlot + i;
                if (skills[i] > 0) result[slot] = new ArmorySnapshotItem { slotIndex = slot, itemId = skills[i] };
                else result.Remove(slot);
            }
        return result;
    }

    public static InspectionPilotData Build(ArmorySnapshotData snapshot, ObjectHelper helper)
    {
        // Seasonal item art should reflect this client's local state, not the inspected account.
        // Missing local player data falls back to season 0.
        InventoryGridView.Season = ArmoryIconHelper.FindLocalPlayer(helper)?.seasonalCurrentSeason ?? 0;
        Dictionary<int, ArmorySnapshotItem> existing = Slots(snapshot);
        InspectionPilotData data = new InspectionPilotData
        {
            equipmentTitle = Text("ui.inspection.equipment", "Equipment"),
            jewelleryTitle = Text("ui.inspection.jewellery", "Jewellery"),
            mainTitle = Text("ui.inspection.main", "Main") + " (3)",
            secondaryTitle = Text("ui.inspection.secondary", "Secondary") + " (3)",
            suppliesTitle = Text("ui.inspection.supplies", "Supplies") + " (3)",
            statsTitle = Text("ui.inspection.player-stats", "Player stats"),
            equipment = new InspectionPilotData.Tile[FirstSkillSlot],
            mainSkills = new InspectionPilotData.Tile[3],
            secondarySkills = new InspectionPilotData.Tile[3],
            supplies = new InspectionPilotData.Tile[3],
            actionIds = Actions,
            actionLabels = new string[Actions.Length],
            playerName = snapshot == null || snapshot.header == null ? string.Empty : snapshot.header.playerName ?? string.Empty,
            identity = string.Empty
        };
        for (int i = 0; i < Actions.Length; i++) data.actionLabels[i] = Text("ui.inspection.action." + Actions[i], Actions[i]);
        // Every index gets a tile, empty ones included, so RefreshText can read each array entry
        // without null checks.
        for (int slot = 0; slot < SlotKeys.Length; slot++)
        {
            ArmorySnapshotItem item;
            InspectionPilotData.Tile tile = BuildTile(existing.TryGetValue(slot, out item) ? item : null, slot, helper);
            if (slot < FirstSkillSlot) data.equipment[slot] = tile;
            else if (slot < 13) data.mainSkills[slot - FirstSkillSlot] = tile;
            else if (slot < 16) data.secondarySkills[slot - 13] = tile;
            else data.supplies[slot - 16] = tile;
        }
        // Runes, header and stats are written onto the tiles and fields built above; identity
        // stays empty when there is no header.
        BindRunes(data, snapshot == null ? null : snapshot.skillBuild);
        if (snapshot != null && snapshot.header != null) Header(data, snapshot.header, helper);
        BindStats(data, snapshot == null ? null : snapshot.inspectionStats);
        // The closure keeps the snapshot so later language changes rerun only the text steps,
        // without rebuilding tiles or sprites.
        data.RefreshLocalization = () => RefreshText(data, snapshot);
        return data;
    }

    private static void RefreshText(InspectionPilotData data, ArmorySnapshotData snapshot)
    {
        if (snapshot != null && snapshot.header != null) data.identity = Identity(snapshot.header);
        for (int i = 0; i < Actions.Length; i++) data.actionLabels[i] = Text("ui.inspection.action." + Actions[i], Actions[i]);
        for (int slot = 0; slot < SlotKeys.Length; slot++)
        {
            InspectionPilotData.Tile tile = slot < FirstSkillSlot ? data.equipment[slot]
                : slot < 13 ? data.mainSkills[slot - FirstSkillSlot]
                : slot < 16 ? data.secondarySkills[slot - 13] : data.supplies[slot - 16];
            // Filled tiles use the item name with the slot label as fallback.
            tile.label = tile.definition == null ? SlotLabel(slot) : Text("item.name." + tile.definition.ItemID, SlotLabel(slot));
            tile.emptyLabel = Text("ui.inspection.slot.compact." + SlotKeys[slot], CompactSlots[slot]);
        }
        // Only rows whose key still parses and is in the catalog are relabeled.
        foreach (InspectionPilotData.Stat stat in data.stats)
        {
            PlayerStatKey key; PlayerStatCatalogEntry entry;
            if (Enum.TryParse(stat.key, out key) && PlayerStatCatalog.TryGet(key, out entry))
            {
                stat.group = Text("ui.playerstats.block." + entry.Block.ToString().ToLowerInvariant(), entry.Block.ToString());
                stat.label = DisplayLabel(entry);
            }
        }
        // Same three outcomes as BindStats but keyed on inspectionStats: no sheet gives the
        // same-server text, any unknown row the unavailable text, and otherwise the message is
        // cleared.
        data.statsMessage = snapshot == null || snapshot.inspectionStats == null ? Text("ui.inspection.stats-same-server", "Player stats are available only when this player is online on your server.")
            : Array.Exists(data.stats, stat => !stat.known) ? Text("ui.inspection.stats-unavailable", "Some player stats are unavailable for this snapshot.")
            : string.Empty;
        // Derived from the difference strings left by BindComparison, where — marks an unknown
        // difference.
        data.comparisonMessage = Array.Exists(data.stats, stat => stat.difference == "—") ? Text("ui.inspection.compare-unavailable", "Some comparisons are unavailable. — means unknown.") : string.Empty;
    }

    private static void BindRunes(InspectionPilotData data, SkillBuildData build)
    {
        // Needs both skill IDs and modifiers; a rune's tile is chosen by its skill's position in
        // SkillIds.
        if (build == null || build.SkillIds == null || build.Modifiers == null) return;
        foreach (SkillModifierBinding modifierBinding in build.Modifiers)
        {
            SkillModifierBinding binding = modifierBinding;
            // None modifiers are skipped; any other attaches to the tile of its skill.
            switch (binding.ModifierId)
            {
                case SkillModifierId.None: break;
                default:
                    if (binding.SkillId <= 0) break;
                    // The first occurrence of the skill ID decides the tile: positions 0–2 are
                    // main, 3–5 secondary, and later positions are ignored.
                    int index = Array.IndexOf(build.SkillIds, binding.SkillId);
                    if (index < 0 || index >= 6) break;
                    InspectionPilotData.Tile tile = index < 3 ? data.mainSkills[index] : data.secondarySkills[index - 3];
                    if (tile == null) break;
                    tile.runes.Add(binding.ModifierId);
                    // A null sprite is still added when no resources instance exists, so runes and
                    // runeSprites stay index-aligned.
                    tile.runeSprites.Add(list_of_resourcesDB.instance?.getCachedSpriteFromUi2Atlas("rune_" + binding.ModifierId.ToString().ToLowerInvariant()));
                    break;
            }
        }
    }

    private static string Identity(ArmorySnapshotHeader header)
    {
        // The class number is cast to the PlayerClass enum and lower-cased to form the
        // localization key, whose fallback is empty text.
        string className = ((PlayerStats.PlayerClass)header.playerClass).ToString().ToLowerInvariant();
        // Level is shown as at least 1 and rebirths as at least 0.
        return "<color=#e7c965><b>" + ProgressionFormat.Level(Mathf.Max(1, header.playerLevel)) + "</b></color>   "
            + Text("class." + className, string.Empty) + "   " + Text("ui.rebirths", "Rebirths") + " " + Mathf.Max(0, header.rebirths);
    }

    private static void Header(InspectionPilotData data, ArmorySnapshotHeader header, ObjectHelper helper)
    {
        data.identity = Identity(header);
        // Classes 1–3 map to their own item IDs for getItemIcon; any other value, including 0,
        // uses 1101.
        int classItem = header.playerClass == 1 ? 1301 : header.playerClass == 2 ? 1401 : header.playerClass == 3 ? 1501 : 1101;
        data.classSprite = helper == null || helper.list_of_resourcesDB == null ? null : helper.list_of_resourcesDB.getItemIcon(classItem);
        // True only when a resource database exists and its useCache is off, the same rule as
        // ownsSprite on tiles.
        data.ownsClassSprite = helper != null && helper.list_of_resourcesDB != null && !helper.list_of_resourcesDB.useCache;
    }

    private static InspectionPilotData.Tile BuildTile(ArmorySnapshotItem item, int slot, ObjectHelper helper)
    {
        // Every tile starts with the slot label and the compact empty label, which an empty slot
        // keeps.
        InspectionPilotData.Tile tile = new InspectionPilotData.Tile { label = SlotLabel(slot), emptyLabel = Text("ui.inspection.slot.compact." + SlotKeys[slot], CompactSlots[slot]) };
        // A missing item or an ID of zero or less leaves the tile empty but valid.
        if (item == null || item.itemId <= 0) return tile;
        Item definition = helper == null ? null : helper.ItemDatabase == null ? null : helper.ItemDatabase.FetchItemByID(item.itemId);
        // An ID the item database doesn't know, or no resource database, marks the tile
        // unavailable; helper is non-null here because definition is.
        if (definition == null || helper.list_of_resourcesDB == null) { tile.unavailable = true; return tile; }
        tile.instance = Reconstruct(item);
        tile.definition = definition;
        list_of_resourcesDB resources = helper.list_of_resourcesDB;
        // Skill items take their icon for the first required class; other items use the plain item
        // icon.
        tile.sprite = definition.useAs == Item.UseAs.SkillMain || definition.useAs == Item.UseAs.SkillSecondary
            ? resources.getSkillIcon(definition.ItemID, definition.requiredClass[0]) : resources.getItemIcon(definition);
        tile.ownsSprite = !resources.useCache;
        // Upgrade reads +N only for N above zero, so 3 gives +3 and 0 gives empty text.
        tile.upgrade = item.itemUpgrade > 0 ? "+" + item.itemUpgrade : string.Empty;
        tile.label = Text("item.name." + item.itemId, SlotLabel(slot));
        return tile;
    }

    public static string AttributeLabel(PlayerStatKey key)
    {
        // The label always ends with the upper-cased key name in parentheses; the English text is
        // the catalog fallback, or that same code when the key isn't catalogued.
        string code = key.ToString().ToUpperInvariant();
        string english; PlayerStatCatalogEntry entry; english = PlayerStatCatalog.TryGet(key, out entry) ? entry.LabelFallback : code;
        return ArmoryLocalizationHelper.LocalizeWithFallback("ui.stat.name." + key.ToString().ToLowerInvariant(), english) + " (" + code + ")";
    }

    public static string DisplayLabel(PlayerStatCatalogEntry entry)
    {
        // Attribute rows get the code suffix; all others use the catalog's own label key.
        return entry.Block == PlayerStatBlock.Attributes ? AttributeLabel(entry.Key) : Text(entry.LabelKey, entry.LabelFallback);
    }

    private static void BindStats(InspectionPilotData data, StatSheetDto sheet)
    {
        Dictionary<PlayerStatKey, float> values = new Dictionary<PlayerStatKey, float>();
        // Values come only from a full protocol-1 sheet; NaN and infinite values are dropped and a
        // repeated key keeps the last value.
        if (sheet != null && sheet.protocol == 1 && sheet.full && sheet.entries != null)
            foreach (StatSheetEntry entry in sheet.entries)
                if (!float.IsNaN(entry.value) && !float.IsInfinity(entry.value)) values[entry.key] = entry.value;
        // One row per catalog entry, in catalog order, whether or not the sheet had it.
        data.stats = new InspectionPilotData.Stat[PlayerStatCatalog.Entries.Length];
        int known = 0;
        for (int i = 0; i < data.stats.Length; i++)
        {
            PlayerStatCatalogEntry entry = PlayerStatCatalog.Entries[i]; float total;
            // A missing key leaves total at 0, known false and the value shown as —.
            bool hasValue = values.TryGetValue(entry.Key, out total);
            if (hasValue) known++;
            data.stats[i] = new InspectionPilotData.Stat
            {
                key = entry.Key.ToString(), group = Text("ui.playerstats.block." + entry.Block.ToString().ToLowerInvariant(), entry.Block.ToString()),
                label = DisplayLabel(entry), icon = StatIconCatalog.Player(entry.Key), known = hasValue,
                total = total, value = hasValue ? PlayerStatsFormat.FormatValue(entry.Unit, total, entry.Decimals) : "—"
            };
        }
        // No sheet gives the same-server text; a sheet that is partial, not full, of another
        // protocol or holding non-finite values gives the unavailable text; a complete sheet
        // leaves statsMessage untouched.
        if (sheet == null) data.statsMessage = Text("ui.inspection.stats-same-server", "Player stats are available only when this player is online on your server.");
        else if (known != data.stats.Length) data.statsMessage = Text("ui.inspection.stats-unavailable", "Some player stats are unavailable for this snapshot.");
    }

    /// <summary>Compares only against a current, complete, schema-matching local sheet. — remains unknown.</summary>
    public static void BindComparison(InspectionPilotData data, PlayerStatsCache cache)
    {
        int comparable = 0;
        foreach (InspectionPilotData.Stat stat in data.stats)
        {
            // Each row is reset first, so a row that fails any check below stays unknown.
            stat.difference = "—"; stat.advantage = 0;
            PlayerStatKey key; StatSheetEntry local; PlayerStatCatalogEntry entry;
            // Skipped when the inspected value is unknown, no current local sheet exists,
            // protocols differ, the key no longer parses, the local entry is missing, mismatched
            // or not finite, or the catalog lacks the key.
            if (!stat.known || cache == null || !cache.HasCurrentSheet || cache.ProtocolMismatch || !Enum.TryParse(stat.key, out key)
                || !cache.TryGetSheetEntry(key, out local) || local.key != key || float.IsNaN(local.value) || float.IsInfinity(local.value)
                || !PlayerStatCatalog.TryGet(key, out entry)) continue;
            // Positive delta means the inspected player has the higher value.
            float delta = stat.total - local.value;
            if (float.IsNaN(delta) || float.IsInfinity(delta)) continue;
            string absolute = PlayerStatsFormat.FormatValue(entry.Unit, Mathf.Abs(delta), entry.Decimals);
            // A difference that formats the same as zero counts as equal, so anything below the
            // shown decimals gets no sign and advantage 0.
            bool unchanged = absolute == PlayerStatsFormat.FormatValue(entry.Unit, 0f, entry.Decimals);
            // Negative differences use the Unicode minus sign, not a hyphen.
            stat.difference = unchanged ? absolute : (delta > 0f ? "+" : "−") + absolute;
            // AttackSpeed flips the sign: a delta of +0.2 scores −1 there and +1 on any other key.
            stat.advantage = unchanged ? 0 : (delta > 0f ? 1 : -1) * (key == PlayerStatKey.AttackSpeed ? -1 : 1);
            comparable++;
        }
        // True when at least one row compared; the message clears only when every row did.
        data.comparisonAvailable = comparable > 0;
        data.comparisonMessage = comparable == data.stats.Length ? string.Empty
            : Text("ui.inspection.compare-unavailable", "Some comparisons are unavailable. — means unknown.");
    }

    public static InventoryItem Reconstruct(ArmorySnapshotItem item)
    {
        // Builds a display-only item from the snapshot fields, parsing the mod string and
        // substituting empty text for missing metadata.
        InventoryItem inventoryItem = new InventoryItem(item.itemId, 0, BuildViewerDecorationHelper.ParseMods(item.itemMods), item.itemUpgrade, 100,
            item.itemEnchants, item.itemQuality, item.itemElemental, item.itemMetaData ?? string.Empty);
        // The snapshot carries no sale price; never expose a locally guessed one.
        inventoryItem.unknownSellPrice = true;
        return inventoryItem;
    }
}
