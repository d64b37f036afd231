/*
 * Fills an already built UI Toolkit inspector tree with one item's details. These are base stats,
 * augment rows, elemental lines, a comparison with the item equipped in the same slot, enchant and
 * set-bonus blocks, and header and footer rows for class, part, quality, sell value, required
 * level and equip failure. Render is the entry point and calls the other renderers in a fixed
 * order. Block looks up each named container and clears it, so every name queried must already
 * exist in the tree. The set renderers leave a (pieces, total, name) tuple in the set block's
 * userData. Render reads it for the section header, and SetPiecesChanged later compares it with
 * current equipment. The level-100 helpers build cumulative tier text from stat dictionaries and
 * list the localization keys those blocks use, and ApplyCaps runs last to expand every section.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Assets.SimpleLocalization;
using UnityEngine;
using UnityEngine.UIElements;

// UI Toolkit blocks of the item inspector: stats, comparison, set bonuses, enchant and footer rows.
public static class ItemInspectorBlocks
{
    /// <summary>
    /// Element names looked up with Q under the render root. Block does not null-check its lookup,
    /// so each block name must match an element that exists in the tree.
    /// </summary>
    public const string BaseStatsName = "Items/Description/BaseStats";
    public const string StatsName = "item-description-mods";
    public const string CompareName = "Items/Description/Compare";
    public const string SetName = "Items/Description/Set";
    public const string FooterName = "Items/Description/Footer";
    /// <summary>
    /// These compose from FooterName plus a suffix, for example
    /// "Items/Description/Footer/SellValue".
    /// </summary>
    public const string SellValueName = FooterName + "/SellValue";
    public const string RequiredLevelName = FooterName + "/RequiredLevel";
    public const string ClassName = "Items/Description/Class";
    public const string PartName = "Items/Description/Part";
    public const string QualityName = FooterName + "/Quality";
    public const string HeaderRowsName = "Items/Description/HeaderRows";
    public const string ElementalName = "Items/Description/Elemental";
    public const string SetTiersName = "Items/Description/Set/Tiers";
    public const string SetEquippedName = "Items/Description/Set/Equipped";
    public const string SetActiveName = "Items/Description/Set/Active";
    public const string EnchantDetailsName = "Items/Description/EnchantDetails";
    public const string EnchantHeaderName = "Items/Description/Enchant";
    public const string PrimaryMoreName = BaseStatsName + "/More";
    public const string CompareMoreName = CompareName + "/More";
    /// <summary>
    /// A section is found as SectionPrefix plus its key. Its /Header, /Title, /Summary, /Body and
    /// /Chevron children share the same prefix, and SetSectionHeader and ApplyCaps both depend on
    /// that layout.
    /// </summary>
    public const string SectionPrefix = "Items/Description/Section/";
    public const string EnchantSection = "Enchant";
    public const string SetSection = "Set";
    public const string RequirementsSection = "Requirements";
    public static readonly System.Collections.Generic.HashSet<string> OpenSections = new System.Collections.Generic.HashSet<string>();
    /// <summary>
    /// Cleared at the start of every Render call.
    /// </summary>
    public static readonly System.Collections.Generic.HashSet<string> ShowAllClosed = new System.Collections.Generic.HashSet<string>();
    public const int PrimaryCap = 4;
    public const int PrimaryCapCompact = 3;
    public const int CompareCap = 4;
    public const int CompareCapCompact = 2;
    /// <summary>
    /// Marker class that CompactHost searches for on the root and its ancestors; ApplyCaps adds
    /// AllClass to the root and to that host.
    /// </summary>
    const string CompactClass = "items-inspector--compact";
    const string AllClass = "items-inspector--all";
    /// <summary>
    /// ApplyCaps removes this class from every inspector row.
    /// </summary>
    const string HiddenClass = "items-inspector-capped";
    /// <summary>
    /// Each entry is one rank, and a '|' separates alternative stat keys that share it. Rank splits
    /// the entries and PriorityIndex matches the pieces against a row's userData key.
    /// </summary>
    static readonly string[] WeaponPriority = new[] { "generic.stats.0", "generic.stats.2", "items.mods.attackspeed", "generic.stats.1|items.mods.critchance" };
    static readonly string[] ArmourPriority = new[] { "generic.stats.5|items.mods.def", "generic.stats.6|items.mods.mdef", "generic.stats.3|items.mods.maxhp" };
    /// <summary>
    /// Empty, so for neck and ring items every row gets the same rank and ordering falls to
    /// magnitude alone.
    /// </summary>
    static readonly string[] JewelleryPriority = new string[0];
    /// <summary>
    /// Matches anything between angle brackets, so rich-text tags are removed before text is
    /// measured or shown.
    /// </summary>
    static readonly Regex Tag = new Regex("<[^>]*>");
    /// <summary>
    /// Splits a line into a value and a label. The value is an optional sign, digits with dots or
    /// commas, and an optional percent, and the rest of the line is the label. For example "+12%
    /// Attack Speed" gives "+12%" and "Attack Speed", while a line starting with a letter does not
    /// match.
    /// </summary>
    static readonly Regex LeadingValue = new Regex(@"^\s*([+-]?\d[\d.,]*%?)\s*(.*)$");
    /// <summary>
    /// The class order here is the column order of OldFamilyNames, so one classIndex selects both
    /// the class and its family name.
    /// </summary>
    static readonly PlayerStats.PlayerClass[] LevelHundredClasses = new[]
    {
        PlayerStats.PlayerClass.Warrior, PlayerStats.PlayerClass.Wizard, PlayerStats.PlayerClass.Hunter, PlayerStats.PlayerClass.Paladin,
    };
    /// <summary>
    /// Indexed as [family, classIndex]; only families whose integer value is below the row count of
    /// four use this table.
    /// </summary>
    static readonly string[,] OldFamilyNames = new string[,]
    {
        { "Dragonite", "Epline", "Aslite", "Yabril" },
        { "Onyx", "Zothite", "Sleilium", "Goldite" },
        { "Uclese", "Adrum", "Teswil", "Zastril" },
        { "Palladium", "Oclite", "Lethrium", "Fublite" },
    };

    /// <summary>
    /// Body 0 formats a generic kind from two localized words through the "{0} {1}" pattern. Any
    /// other body is looked up as the item name key for that id, falling back to "Minion".
    /// </summary>
    internal static string SeedKind(int body) => body == 0
        ? string.Format(ArmoryLocalizationHelper.LocalizeWithFallback("ui.minions.kind", "{0} {1}"),
            ArmoryLocalizationHelper.LocalizeWithFallback("ui.skinbook.wardrobe.random", "Random"),
            ArmoryLocalizationHelper.LocalizeWithFallback("ui.playerstats.source.minion", "Minion"))
        : ArmoryLocalizationHelper.LocalizeWithFallback("item.name." + body, "Minion");
    /// <summary>
    /// Maps the red and gold flags to an egg rarity and returns its localized name.
    /// </summary>
    internal static string SeedEgg(bool red, bool gold) => EggRarityName(MinionRules.EggRarityOf(red, gold));
    internal static string EggRarityName(MinionRules.EggRarity rarity)
    {
        // The rarity name is lowercased to build the key and is kept unchanged as the fallback
        // text.
        string value = MinionRules.EggName(rarity);
        return ArmoryLocalizationHelper.LocalizeWithFallback("ui.minions.egg." + value.ToLowerInvariant(), value);
    }

    /// <summary>
    /// Rebuilds every block for one item in a fixed order: primary stats and mods, elemental lines,
    /// compare, set, enchant, header and footer rows, the three section headers, and finally
    /// ApplyCaps. instance is dereferenced without a null check, while inventory may be null
    /// wherever the code checks for it. modKeys, when given, pairs with modLines by index, and
    /// missing trailing keys leave those rows unkeyed.
    /// </summary>
    public static void Render(VisualElement root, Inventory inventory, Item item, InventoryItem instance, int season,
        IList<string> modLines, IList<string> modKeys = null, ObjectHelper statHelper = null, PlayerStats equipRequirementStats = null)
    {
        // Expand buttons from a previous render are removed before the blocks are rebuilt.
        root.Q(PrimaryMoreName)?.RemoveFromHierarchy();
        root.Q(CompareMoreName)?.RemoveFromHierarchy();
        ShowAllClosed.Clear();
        VisualElement primary = Block(root, BaseStatsName);
        // An explicit statHelper wins, otherwise the inventory's helper is used, or null without
        // an inventory. The cast to object compares by reference, bypassing any == overload the
        // Inventory type defines.
        ObjectHelper helper = statHelper ?? ((object)inventory != null ? inventory.ObjectHelper : null);
        RenderBaseStats(primary, inventory, item, instance, helper);
        VisualElement mods = Block(root, StatsName);
        bool potion = IsPotion(item);
        // Each mod line becomes a row. When a key exists at the same index, its localization key
        // picks the icon and the raw key is stored in userData, which is the value PriorityIndex
        // ranks by.
        for (int index = 0; index < modLines.Count; index++)
        {
            // AddRow adds nothing for a blank line, so comparing child counts tells whether a row
            // was appended and gives its index.
            int before = mods.childCount;
            bool keyed = modKeys != null && index < modKeys.Count;
            AddRow(mods, modLines[index], true, keyed ? StatIconCatalog.LocalizationKey(modKeys[index]) : null);
            if (mods.childCount > before && keyed) mods[before].userData = modKeys[index];
        }
        // Elemental lines are appended to the primary block after the base stats. Recording the
        // starting index lets the next loop rename only those rows, and potions get no elemental
        // lines at all.
        int elementalStart = primary.childCount;
        foreach (string line in potion ? new List<string>() : ItemElementalDisplay.BuildLines(item, instance, season, inventory != null ? inventory.ObjectHelper : null))
            AddRow(primary, line, true, null);
        for (int index = elementalStart; index < primary.childCount; index++) primary[index].name = ElementalName;
        // Each block is hidden when it ended up with no rows.
        primary.style.display = primary.childCount > 0 ? DisplayStyle.Flex : DisplayStyle.None;
        mods.style.display = mods.childCount > 0 ? DisplayStyle.Flex : DisplayStyle.None;
        RenderCompare(Block(root, CompareName), inventory, item, instance, season);
        VisualElement setBlock = Block(root, SetName);
        VisualElement enchantBlock = Block(root, EnchantDetailsName);
        // Hidden up front so potions, which skip RenderSet, never show a set block; RenderSet
        // shows it again only when it adds content.
        setBlock.style.display = DisplayStyle.None;
        if (!potion)
        {
            RenderSet(setBlock, inventory, item, instance, helper);
            RenderEnchant(enchantBlock, inventory, instance);
        }
        VisualElement enchantHeader = root.Q(EnchantHeaderName);
        // A separate enchant header element, if present, is hidden whenever the detail block
        // received rows.
        if (enchantHeader != null && enchantBlock.childCount > 0) enchantHeader.style.display = DisplayStyle.None;

        // The description container is either the root itself or a descendant with that name, and
        // it may be null.
        VisualElement description = root.name == "Items/Description" ? root : root.Q("Items/Description");
        // In the standalone layout, titles are removed and re-inserted directly before the primary
        // and mods blocks, so repeated renders do not stack them. The StandaloneStats element must
        // exist whenever this class is present.
        if (description != null && description.ClassListContains("items-standalone-inspector"))
        {
            VisualElement standalone = root.Q("Items/Description/StandaloneStats");
            standalone.Q<Label>("Items/Description/PrimaryTitle")?.RemoveFromHierarchy();
            standalone.Q<Label>("Items/Description/AugmentsTitle")?.RemoveFromHierarchy();
            if (primary.childCount > 0)
            {
                Label title = Heading(ArmoryLocalizationHelper.LocalizeWithFallback("ui.playerstats.block.attributes", "Attributes"));
                title.name = "Items/Description/PrimaryTitle";
                standalone.Insert(standalone.IndexOf(primary), title);
            }
            if (mods.childCount > 0)
            {
                // The count is the number of mod lines passed in, including any blank ones AddRow
                // skipped.
                Label title = Heading(string.Format("{0} ({1})", Text(inventory, "ui.item.augments", "Augments"), modLines.Count));
                title.name = "Items/Description/AugmentsTitle";
                standalone.Insert(standalone.IndexOf(mods), title);
            }
        }

        VisualElement header = Block(root, HeaderRowsName);
        VisualElement footer = Block(root, FooterName);
        // When requiredClass holds at least one non-Any class, every entry, Any included, is
        // localized and joined with "/". A null array or one holding only Any gives the localized
        // "Any".
        string classes = item.requiredClass != null && Array.Exists(item.requiredClass, c => c != PlayerStats.PlayerClass.Any)
            ? string.Join("/", Array.ConvertAll(item.requiredClass, c => LocalizationManager.Localize("class." + c.ToString().ToLower())))
            : ArmoryLocalizationHelper.LocalizeWithFallback("class.any", "Any");
        // The class row goes to the footer, while the part row below goes to the header.
        footer.Add(Named(Row(Text(inventory, "ui.item.class", "Class"), classes, null, "items_icon_class"), ClassName));
        VisualElement part = Named(Row(Text(inventory, "ui.item.part", "Part"),
            LocalizationManager.Localize("item.useas." + item.useAs.ToString().ToLower()), null, "items_icon_part"), PartName);
        part.AddToClassList("items-inspector-header-part");
        header.Add(part);
        // Kind and egg rows appear only when the instance carries a minion seed.
        var seed = instance.ReadMinionSeed();
        if (seed != null)
        {
            header.Add(Named(Row(Text(inventory, "ui.minions.part.kind", "Kind"), SeedKind(seed.body), null, null), "Items/Description/SeedKind"));
            header.Add(Named(Row(Text(inventory, "ui.minions.family.0", "Egg"), SeedEgg(seed.red, seed.gold), null, null), "Items/Description/SeedEgg"));
        }
        // Quality above 80 tags the description and shows a header badge. Any other non-zero value
        // shows as a footer row, and 0 shows nothing, so 81 gives a badge and 80 gives a footer
        // row.
        bool upperQuality = instance.quality > 80;
        description?.EnableInClassList("items-upper-quality", upperQuality);
        if (instance.quality != 0)
        {
            string band = InventoryDetailPresentation.QualityBandLabel(instance.quality);
            if (upperQuality)
            {
                header.Add(QualityBadge(instance.quality, QualityName, true));
            }
            else
            {
                VisualElement quality = Named(Row(Text(inventory, "ui.item.quality", "Quality"), band, null, "stat_gear_quality"), QualityName);
                quality.AddToClassList("items-inspector-footer-quality");
                footer.Add(quality);
            }
        }
        // The remote sale percent is requested only when a helper exists and the vendor accepts
        // the item, otherwise 0 is passed. Without a helper there is no price and no sell row.
        int salePercent = helper != null && !item.VendorRefuses ? helper.RemoteNpcSalePercentFor(instance) : 0;
        int? salePrice = helper != null ? ObjectHelper.NpcSalePrice(item, instance, salePercent) : null;
        string sellValue = salePrice.HasValue ? salePrice.Value.ToString() : null;
        if (sellValue != null)
            footer.Add(Named(Row(ObjectHelper.RemoteNpcSaleNote(salePercent) ?? Text(inventory, "ui.item.sell.value", "Sell value"), sellValue, null, "items_icon_gold"), SellValueName));
        VisualElement level = Named(Row(Text(inventory, "ui.item.level.required", "Required level"), item.ItemLevel.ToString(), null, "items_icon_level"), RequiredLevelName);
        level.AddToClassList("items-inspector-footer-level");
        footer.Add(level);
        // The failure text is read through Length without a null check, so EquipFailure must
        // return a string. The label is placed first in the footer and hidden when the text is
        // empty.
        string failure = ItemUpgradeScore.EquipFailure(item, instance, equipRequirementStats ?? ((object)inventory != null ? inventory.PlayerStats : null));
        var failureLabel = new Label(ItemDescriptionView.FormatText(failure)) { name = "Items/Description/EquipFailure" };
        failureLabel.AddToClassList("item-inspector-loss");
        failureLabel.AddToClassList("items-inspector-equip-failure");
        failureLabel.style.display = failure.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;
        failureLabel.style.whiteSpace = WhiteSpace.Normal;
        MenuTextStyles.SetFontSize(failureLabel, 18f, 16f);
        footer.Insert(0, failureLabel);

        // The enchant section shows only when RenderEnchant added rows. Its summary is the string
        // stored in userData, which is still null for potions because Block cleared it, and
        // casting null to string is allowed.
        VisualElement enchantDetails = root.Q(EnchantDetailsName);
        SetSectionHeader(root, EnchantSection,
            InventoryPresentation.IsPilot(root) ? Text(inventory, "ui.inventory.enhancements", "Enhancements") : Text(inventory, "ui.item.enchant", EnchantSection),
            (string)enchantDetails.userData, enchantDetails.childCount > 0);
        // The set block's tuple comes from the set renderers, defaulting to (0, 0, "") when none
        // was stored. A stored count of -1 (unknown) drops the "(n/total)" part, and the section's
        // visibility follows the block's display.
        VisualElement shownSet = root.Q(SetName);
        (int equipped, int total, string setName) = shownSet.userData is ValueTuple<int, int, string> shown ? shown : (0, 0, string.Empty);
        string setTitle = Text(inventory, "ui.item.set.bonus", "Set bonus");
        SetSectionHeader(root, SetSection, equipped >= 0 ? string.Format("{0} ({1}/{2})", setTitle, equipped, total) : setTitle,
            setName, shownSet.style.display.value != DisplayStyle.None);
        // Always visible. The summary joins the non-empty parts, so level 40, class text "Any" and
        // sell value 125 give "Lv. 40 · Any · 125", and without a price the last part is dropped.
        SetSectionHeader(root, RequirementsSection, Text(inventory, "ui.item.section.requirements", "Requirements & value"),
            string.Join(" · ", new[] { string.Format("Lv. {0}", item.ItemLevel), classes, sellValue }.Where(text => !string.IsNullOrEmpty(text))), true);
        // Runs last so it sees the finished tree, including the section elements it forces open.
        ApplyCaps(root);
    }

    /// <summary>
    /// Adds rows for the enchant name, upgrade level, augment count and a corrupted marker, each
    /// only when present. A " · "-joined summary of the same facts goes into userData for the
    /// section header. A negative enchants value is non-zero, so it both resolves a name and adds
    /// the corrupted row.
    /// </summary>
    static void RenderEnchant(VisualElement block, Inventory inventory, InventoryItem instance)
    {
        var summary = new List<string>();
        string name = instance.enchants != 0 ? ArmoryModTextHelper.ResolveEnchantName(instance.enchants) : null;
        if (!string.IsNullOrEmpty(name))
        {
            name = Tag.Replace(name, string.Empty).Trim();
            VisualElement effect = Row(Text(inventory, "ui.item.enchant", EnchantSection), name, null, null);
            effect.AddToClassList("items-inspector-enchant-effect");
            block.Add(effect);
            summary.Add(name);
        }
        if (instance.itemUpgrade > 0)
        {
            block.Add(Row(Text(inventory, "ui.autogen.Upgrade", "Upgrade"), "+" + instance.itemUpgrade, "item-inspector-gain", null));
            summary.Add("+" + instance.itemUpgrade);
        }
        int augments = instance.itemMods != null ? instance.itemMods.Count : 0;
        if (augments > 0)
        {
            VisualElement augmentRow = Row(Text(inventory, "ui.item.augments", "Augments"), augments.ToString(), null, null);
            augmentRow.AddToClassList("items-inspector-enchant-augments");
            block.Add(augmentRow);
            summary.Add(string.Format("{0} {1}", augments, Text(inventory, "ui.item.augments", "Augments")));
        }
        if (instance.enchants < 0)
        {
            string corrupted = Text(inventory, "ui.item.corrupted", "Corrupted");
            block.Add(Row(corrupted, "✔", "item-inspector-loss", null));
            summary.Add(corrupted);
        }
        // With nothing present the summary is an empty string and the block is hidden.
        block.userData = string.Join(" · ", summary);
        block.style.display = block.childCount > 0 ? DisplayStyle.Flex : DisplayStyle.None;
    }

    /// <summary>
    /// Right- and left-hand items use weapon ranks and neck and ring items use the empty jewellery
    /// list. Every other kind falls to the armour list, potions included.
    /// </summary>
    static string[] Priority(Item item)
    {
        switch (item.useAs)
        {
            case Item.UseAs.RightHand:
            case Item.UseAs.LeftHand:
                return WeaponPriority;
            case Item.UseAs.Neck:
            case Item.UseAs.Ring:
                return JewelleryPriority;
            default:
                return ArmourPriority;
        }
    }

    /// <summary>
    /// Pools primary and mod rows and sorts them by priority rank, then by larger absolute value.
    /// Primary is refilled with the first N rows, where N is its original count, and the rest go to
    /// mods. With 2 primary and 3 mod rows, for example, the top 2 of the 5 sorted rows land in
    /// primary. The list is materialized before Clear empties both parents, and OrderBy is stable,
    /// so full ties keep primary-before-mods order.
    /// </summary>
    static void Rank(VisualElement primary, VisualElement mods, string[] priority)
    {
        var keys = new List<string[]>();
        foreach (string entry in priority) keys.Add(entry.Split('|'));
        int primaryCount = primary.childCount;
        List<VisualElement> rows = primary.Children().Concat(mods.Children()).ToList()
            .OrderBy(row => PriorityIndex(row, keys)).ThenByDescending(Magnitude).ToList();
        primary.Clear();
        mods.Clear();
        for (int index = 0; index < rows.Count; index++) (index < primaryCount ? primary : mods).Add(rows[index]);
    }

    /// <summary>
    /// Returns the first rank whose alternatives contain the row's string userData key. Rows
    /// without a key or without a match get keys.Count, so they sort after every ranked row.
    /// </summary>
    static int PriorityIndex(VisualElement row, List<string[]> keys)
    {
        if (row.userData is string key)
            for (int index = 0; index < keys.Count; index++)
                if (Array.IndexOf(keys[index], key) >= 0) return index;
        return keys.Count;
    }

    /// <summary>
    /// Trims '+', '%' and spaces from the value label and parses it with the invariant culture,
    /// returning the absolute value. For example "-12%" gives 12. Text that fails to parse, such as
    /// "1,200" (the Float style allows no thousands separators) or "✔", returns -1 and sorts last
    /// in descending order.
    /// </summary>
    internal static float Magnitude(VisualElement row)
    {
        Label value = row.Q<Label>(className: "item-inspector-value");
        if (value == null || !float.TryParse(value.text.Trim('+', '%', ' '), NumberStyles.Float, CultureInfo.InvariantCulture, out float amount)) return -1f;
        return Math.Abs(amount);
    }

    static bool IsCompact(VisualElement root) => CompactHost(root) != null;

    /// <summary>
    /// Walks from root itself up through its parents and returns the first element carrying the
    /// compact class, or null.
    /// </summary>
    static VisualElement CompactHost(VisualElement root)
    {
        for (VisualElement element = root; element != null; element = element.parent)
            if (element.ClassListContains(CompactClass)) return element;
        return null;
    }

    // Equippable L100 set names keep their item-derived family key.
    public static string LevelHundredFamilyKey(L100Family family, int itemId)
    {
        // For the first four families, the item id is mapped through PvpEquipment.SourceItemId and
        // searched across every listed class and every slot. A match uses that family and class
        // column from OldFamilyNames. Any other family, or an id matching nothing, falls back to
        // the lowercased enum name after the same "ui.l100.family." prefix.
        if ((int)family < OldFamilyNames.GetLength(0))
        {
            int equipped = PvpEquipment.SourceItemId(itemId);
            for (int classIndex = 0; classIndex < LevelHundredClasses.Length; classIndex++)
                foreach (L100Slot slot in (L100Slot[])Enum.GetValues(typeof(L100Slot)))
                    if (LevelHundredSets.Id(family, LevelHundredClasses[classIndex], slot) == equipped)
                        return "ui.l100.family." + OldFamilyNames[(int)family, classIndex].ToLowerInvariant();
        }
        return "ui.l100.family." + family.ToString().ToLowerInvariant();
    }

    // Cumulative tier rows: two, four, then all eight pieces.
    public struct LevelHundredLine { public string Text; public bool On; public bool Penalty; }
    /// <summary>
    /// Bonus stats accumulate into one running dictionary, so each tier line shows the total up to
    /// that tier, not the tier's own increment. A bonus line is lit only when bonusOn is set and
    /// equipped reaches that tier's piece count, so an equipped value of -1 lights nothing. For
    /// corrupted families a running penalty line follows each tier and is lit by piece count alone.
    /// </summary>
    public static List<LevelHundredLine> BuildLevelHundredLines(L100Family family, int equipped, bool bonusOn, PlayerStats.PlayerClass playerClass)
    {
        var lines = new List<LevelHundredLine>();
        var bonus = new Dictionary<string, float>(StringComparer.Ordinal);
        var penalty = new Dictionary<string, float>(StringComparer.Ordinal);
        for (int tier = 0; tier < 3; tier++)
        {
            // 2 << tier gives 2, 4 and 8 pieces for tiers 0, 1 and 2.
            int pieces = 2 << tier;
            AddStats(LevelHundredSetNumbers.Bonus[(int)family, tier], bonus);
            string gain = StatText(bonus, playerClass);
            // Only the last tier appends the family's equipped-stat multiplier, formatted with at
            // most two decimals, for example 1.5 as "x1.5".
            if (tier == 2)
            {
                string fullStat = string.Format(ArmoryLocalizationHelper.LocalizeWithFallback("ui.l100.fullstats", "x{0} Equipped Stats"),
                    LevelHundredSetNumbers.FullMultiplier[(int)family].ToString("0.##", CultureInfo.InvariantCulture));
                gain = gain.Length > 0 ? gain + ", " + fullStat : fullStat;
            }
            // A tier that adds no stats and is not the last shows the localized "None".
            if (gain.Length == 0) gain = ArmoryLocalizationHelper.LocalizeWithFallback("ui.autogen.None", "None");
            lines.Add(new LevelHundredLine { Text = TierLabel(tier) + ": " + gain, On = bonusOn && equipped >= pieces });
            // Non-corrupted families stop here for each tier, so they never produce penalty lines.
            if (!LevelHundredSets.IsCorrupted(family)) continue;
            AddStats(LevelHundredSetNumbers.Penalty[(int)family, tier], penalty);
            string loss = StatText(penalty, playerClass);
            // A penalty line is added only when the running penalty total has non-zero text.
            if (loss.Length > 0) lines.Add(new LevelHundredLine { Text = TierLabel(tier) + ": " + loss, On = equipped >= pieces, Penalty = true });
        }
        return lines;
    }
    /// <summary>
    /// Adds source into the target by key, with a missing key starting from 0. For example {STR:5}
    /// plus {STR:3, DEX:2} becomes {STR:8, DEX:2}. A null source, meaning a tier without stats,
    /// adds nothing.
    /// </summary>
    static void AddStats(Dictionary<string, float> source, Dictionary<string, float> into)
    {
        if (source == null) return;
        foreach (KeyValuePair<string, float> stat in source)
        {
            into.TryGetValue(stat.Key, out float sum);
            into[stat.Key] = sum + stat.Value;
        }
    }
    public static string LevelHundredSourceLine(L100Family family, L100Slot slot)
    {
        string key = LevelHundredSets.SourceKey(family, slot);
        // The fallback is built from the key's last segment, so the line still reads sensibly when
        // the key is not localized.
        string source = ArmoryLocalizationHelper.LocalizeWithFallback(key, SourceKeyFallback(key));
        return string.Format(ArmoryLocalizationHelper.LocalizeWithFallback("ui.l100.drops", "Drops in: {0}"), source);
    }

    // Every localization key that renders inside a L100 set block.
    public static IEnumerable<string> LevelHundredTextKeys()
    {
        // Keys repeat: the family and source keys are yielded once per class and slot combination,
        // so callers see duplicates.
        foreach (L100Family family in (L100Family[])Enum.GetValues(typeof(L100Family)))
        {
            foreach (PlayerStats.PlayerClass playerClass in LevelHundredClasses)
                foreach (L100Slot slot in (L100Slot[])Enum.GetValues(typeof(L100Slot)))
                {
                    yield return LevelHundredFamilyKey(family, LevelHundredSets.Id(family, playerClass, slot));
                    yield return LevelHundredSets.SourceKey(family, slot);
                }
        }
        // Yields "ui.l100.tier.2", ".4" and ".8", the same keys TierLabel builds.
        for (int tier = 0; tier < 3; tier++) yield return "ui.l100.tier." + (2 << tier);
        yield return "ui.l100.drops";
        yield return "ui.l100.fullstats";
        yield return "ui.inventory.equipped";
        yield return "ui.autogen.None";
        foreach (var pair in LevelHundredStats) yield return pair.LocalizationKey;
    }

    // Owned-piece counts: null when no character/database is available, otherwise each set's count.
    internal static List<LevelHundredSets.Active> LevelHundredEquipped(Inventory inventory)
    {
        ObjectHelper helper = inventory != null ? inventory.ObjectHelper : null;
        // Returns null when the helper, its player stats or the equipped list is missing.
        // Otherwise it passes the ids of the non-null equipped entries to Resolve.
        if (helper == null || helper.PlayerStats == null || inventory.EquippedList == null) return null;
        return LevelHundredSets.Resolve(inventory.EquippedList.Where(worn => worn != null).Select(worn => worn.itemID));
    }
    internal static PlayerStats.PlayerClass ItemClass(Item item)
    {
        // Gives the first non-Any class in requiredClass. A null item, a null array or an all-Any
        // array gives Any.
        if (item == null || item.requiredClass == null) return PlayerStats.PlayerClass.Any;
        foreach (PlayerStats.PlayerClass playerClass in item.requiredClass) if (playerClass != PlayerStats.PlayerClass.Any) return playerClass;
        return PlayerStats.PlayerClass.Any;
    }
    static string TierLabel(int tier)
    {
        // The fallbacks are "2 pieces" and "4 pieces" for tiers 0 and 1, and "Full set" for tier
        // 2.
        return ArmoryLocalizationHelper.LocalizeWithFallback("ui.l100.tier." + (2 << tier), tier == 2 ? "Full set" : (2 << tier) + " pieces");
    }
    static string SourceKeyFallback(string key)
    {
        // Takes the text after the last dot, or the whole key when there is no dot or the dot is
        // last. It splits that on underscores and capitalizes each word, so "x.y.lost_forest"
        // gives "Lost Forest". Null or empty text gives "?".
        int dot = key != null ? key.LastIndexOf('.') : -1;
        string value = dot >= 0 && dot + 1 < key.Length ? key.Substring(dot + 1) : key;
        if (string.IsNullOrEmpty(value)) return "?";
        string[] words = value.Split('_');
        for (int index = 0; index < words.Length; index++) if (words[index].Length > 0) words[index] = char.ToUpperInvariant(words[index][0]) + words[index].Substring(1);
        return string.Join(" ", words);
    }
    // Stat tokens with their localization keys and English fallbacks.
    static readonly (string Label, string LocalizationKey, string FallbackName)[] LevelHundredStats = new[]
    {
        ("STR", "item.mods.str", "STR"), ("DEX", "item.mods.dex", "DEX"),
        ("INT", "items.mods.int", "INT"), ("WIS", "items.mods.wis", "WIS"),
        ("STA", "items.mods.sta", "STA"), ("DEF", "items.mods.def", "DEF"),
        ("MDEF", "items.mods.mdef", "MDEF"), ("MAX_HP", "items.mods.maxhp", "Max HP"),
        ("MAX_MP", "items.mods.maxmp", "Max MP"), ("DODGE", "items.mods.dodgechance", "% Dodge Chance"),
        ("REFLECT", "items.mods.reflectchance", "% Reflect Damage"), ("ATK_SPD", "items.mods.attackspeed", "% Attack Speed"),
        ("HP_REGEN", "items.mods.hpregen", "% HP Regeneration"), ("HP_ON_KILL", "items.mods.hponkill", "% HP on Kill"),
        ("MP_ON_KILL", "items.mods.mponkill", "% MP on Kill"), ("CRIT_CHANCE", "items.mods.critchance", "% Critical Chance"),
        ("CRIT_DMG", "items.mods.critdamage", "% Critical Damage"), ("MOVE_SPD", "items.mods.movspeed", "% Movement Speed"),
        ("CAST_SPD", "items.mods.castspeed", "% Casting Speed"), ("DROP", "items.mods.itemdropchance", "% Item Drop Chance"),
        ("GOLD", "items.mods.golddropbonus", "% Gold Drop Bonus"), ("EXP", "items.mods.expbonus", "% Exp. Bonus"),
        ("CDR", "items.mods.cdredux", "% CD Reduction"), ("AGI", "items.mods.agi", "AGI"),
    };

    /// <summary>
    /// Formats each non-zero stat as a signed value and a label, joined with ", " in dictionary
    /// enumeration order. A label beginning with "%" moves the percent onto the value: with the
    /// fallback "% Attack Speed", {ATK_SPD: 5} gives "+5% Attack Speed". {PCT_STR: 10} gives "+10%
    /// STR", and negative values keep their own minus sign.
    /// </summary>
    static string StatText(Dictionary<string, float> stats, PlayerStats.PlayerClass playerClass)
    {
        var parts = new List<string>();
        if (stats == null) return string.Empty;
        foreach (KeyValuePair<string, float> stat in stats)
        {
            if (stat.Value == 0) continue;
            string label = StatLabel(stat.Key, playerClass, out bool percent).Trim();
            string value = (stat.Value >= 0 ? "+" : string.Empty) + stat.Value.ToString("0.##", CultureInfo.InvariantCulture);
            if (label.StartsWith("%")) { label = label.Substring(1).TrimStart(); percent = true; }
            parts.Add(value + (percent ? "%" : string.Empty) + " " + label);
        }
        return string.Join(", ", parts);
    }
    // PCT_ tokens are percentage keys and always get an explicit %.
    static string StatLabel(string stat, PlayerStats.PlayerClass playerClass, out bool percent)
    {
        // The PCT_ flag is set before anything else. MAIN becomes INT for Wizard or Paladin and
        // STR for every other class, Any included. Tokens not found in the table come back
        // unchanged, for example "FOO" stays "FOO".
        percent = stat.StartsWith("PCT_");
        if (stat == "MAIN") stat = playerClass == PlayerStats.PlayerClass.Wizard || playerClass == PlayerStats.PlayerClass.Paladin ? "INT" : "STR";
        else if (percent) stat = stat.Substring(4);
        foreach (var item in LevelHundredStats)
            if (item.Label == stat) return ArmoryLocalizationHelper.LocalizeWithFallback(item.LocalizationKey, item.FallbackName);
        return stat;
    }

    /// <summary>
    /// Returns null when the grouping cannot be read and 0 when the enchant has no grouped pieces.
    /// This keeps "unknown" distinct from "none" for the set renderers.
    /// </summary>
    internal static int? EquippedPieces(Inventory inventory, int enchantId)
    {
        ObjectHelper helper = inventory != null ? inventory.ObjectHelper : null;
        Dictionary<int, int> grouped = helper != null && helper.PlayerStats != null ? helper.PlayerStats.enchants_grouped : null;
        if (grouped == null) return null;
        return grouped.TryGetValue(enchantId, out int count) ? count : 0;
    }

    /// <summary>
    /// Ranks pair IDs with set_bonuses by position. A rank qualifies when its id has at least 2
    /// grouped pieces and pieces minus 2 indexes its tier array, and the highest qualifying rank
    /// wins, or -1. For example, with 3 tiers (bonuses at 2, 3 and 4 pieces), 5 pieces gives tier
    /// 3, which is out of range, so that rank does not qualify.
    /// </summary>
    internal static int WinningActiveEnchantRank(Dictionary<int, int> grouped, enchant definition)
    {
        if (grouped == null || definition == null || definition.IDs == null || definition.set_bonuses == null) return -1;
        int winner = -1;
        for (int rank = 0; rank < definition.IDs.Count && rank < definition.set_bonuses.Count; rank++)
        {
            float[] tiers = definition.set_bonuses[rank];
            if (tiers == null || tiers.Length == 0 || !grouped.TryGetValue(definition.IDs[rank], out int pieces) || pieces < 2) continue;
            int tier = pieces - 2;
            if (tier >= 0 && tier < tiers.Length && rank > winner) winner = rank;
        }
        return winner;
    }

    /// <summary>
    /// Same scan, reading the grouping from the inventory's player stats and passing null, which
    /// gives -1, when they are missing.
    /// </summary>
    internal static int WinningActiveEnchantRank(Inventory inventory, enchant definition)
    {
        ObjectHelper helper = inventory != null ? inventory.ObjectHelper : null;
        return WinningActiveEnchantRank(helper != null && helper.PlayerStats != null ? helper.PlayerStats.enchants_grouped : null, definition);
    }

    /// <summary>
    /// Returns pieces minus 2 when it falls inside this rank's tier array, otherwise -1. Under the
    /// non-legacy rules the rank must also be the winning rank, while the legacy rules accept any
    /// in-range rank.
    /// </summary>
    internal static int ActiveEnchantTier(Inventory inventory, enchant definition, int rank, int enchantId)
    {
        int? pieces = EquippedPieces(inventory, enchantId);
        if (!pieces.HasValue || definition == null || rank < 0 || rank >= definition.set_bonuses.Count) return -1;
        int tier = pieces.Value - 2;
        if (tier < 0 || tier >= definition.set_bonuses[rank].Length) return -1;
        if (!PotionPercentHeal.UseLegacyHealEnchantRules && WinningActiveEnchantRank(inventory, definition) != rank) return -1;
        return tier;
    }

    /// <summary>
    /// Compares what the last set render stored with current equipment. For L100 items a stored -1
    /// never counts as a change, otherwise the stored and current family piece counts are compared.
    /// For enchant sets any change in EquippedPieces (null read as -1) counts. With known counts,
    /// the winning rank stored on the Active row is then compared with the winner computed now.
    /// Items with neither kind of set, or with no stored tuple, return false.
    /// </summary>
    internal static bool SetPiecesChanged(VisualElement root, Inventory inventory, InventoryItem instance)
    {
        if (root == null || instance == null) return false;
        bool l100 = LevelHundredSets.TryGet(instance.itemID, out var family, out _);
        if (!l100 && instance.enchants == 0) return false;
        var block = root.Q(SetName);
        if (!(block?.userData is ValueTuple<int, int, string> shown)) return false;
        if (l100)
        {
            if (shown.Item1 < 0) return false;
            int pieces = 0;
            var equipped = LevelHundredEquipped(inventory);
            // The last entry of the matching family wins, and a family that is not found counts as
            // 0 pieces.
            if (equipped != null) foreach (LevelHundredSets.Active active in equipped) if (active.Family == family) pieces = active.Pieces;
            return shown.Item1 != pieces;
        }
        if ((EquippedPieces(inventory, instance.enchants) ?? -1) != shown.Item1) return true;
        if (shown.Item1 < 0) return false;
        var activeRow = block.Q(SetActiveName);
        if (!(activeRow?.userData is int rank)) return false;
        var definition = inventory != null && inventory.ObjectHelper != null && inventory.ObjectHelper.enchantsDB != null
            ? inventory.ObjectHelper.enchantsDB.FetchEnchantBase(instance.enchants) : null;
        int index = definition != null ? definition.IDs.IndexOf(instance.enchants) : -1;
        // Under legacy rules the expected winner is the item's own rank once at least two pieces
        // are stored, otherwise -1. Under the current rules it is recomputed from the grouping.
        int winner = PotionPercentHeal.UseLegacyHealEnchantRules
            ? (shown.Item1 >= 2 ? index : -1)
            : WinningActiveEnchantRank(inventory, definition);
        return rank != winner;
    }

    /// <summary>
    /// Puts the inspector in its fully expanded state. It picks the compact or full quality text,
    /// marks the root and any compact host with AllClass, and removes HiddenClass from every row.
    /// It also forces the three sections open with bodies shown and chevrons hidden, and none of
    /// those section elements is null-checked.
    /// </summary>
    public static void ApplyCaps(VisualElement root)
    {
        bool compact = IsCompact(root);
        var quality = root.Q<Label>("item-description-quality");
        // The quality label carries a (full, compact) text pair. The compact text is used only in
        // compact mode and only when it is non-empty.
        if (quality?.userData is ValueTuple<string, string> qualityText)
        {
            quality.text = compact && qualityText.Item2.Length > 0 ? qualityText.Item2 : qualityText.Item1;
            quality.EnableInClassList("items-inspector-meta--compact", compact);
        }
        root.AddToClassList(AllClass);
        var host = CompactHost(root);
        if (host != null) host.AddToClassList(AllClass);
        foreach (var row in root.Query(className: "item-inspector-row").ToList())
            row.RemoveFromClassList(HiddenClass);

        foreach (string name in new[] { EnchantSection, SetSection, RequirementsSection })
        {
            var section = root.Q(SectionPrefix + name);
            section.AddToClassList("items-inspector-section--open");
            section.Q(SectionPrefix + name + "/Body").style.display = DisplayStyle.Flex;
            section.Q<Label>(SectionPrefix + name + "/Chevron").style.display = DisplayStyle.None;
        }
    }

    /// <summary>
    /// Turns the header into a non-interactive caption by ignoring picks and swapping its class,
    /// then sets the title and summary. A null summary becomes empty, and the summary is mirrored
    /// into the tooltip.
    /// </summary>
    static void SetSectionHeader(VisualElement root, string key, string title, string summary, bool visible)
    {
        var section = root.Q(SectionPrefix + key);
        section.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        var header = section.Q(SectionPrefix + key + "/Header");
        header.pickingMode = PickingMode.Ignore;
        header.RemoveFromClassList("items-inspector-section-header");
        header.AddToClassList("items-inspector-section-caption");
        header.Q<Label>(SectionPrefix + key + "/Title").text = title;
        var label = header.Q<Label>(SectionPrefix + key + "/Summary");
        label.text = summary ?? string.Empty;
        label.tooltip = label.text;
    }

    static void RenderBaseStats(VisualElement block, Inventory inventory, Item item, InventoryItem instance, ObjectHelper helper)
    {
        // Potions get a recovery-percent row, plus charge rows when the instance has a non-zero
        // unique id. The method then returns early with the block always shown.
        if (item.useAs == Item.UseAs.HPPotion || item.useAs == Item.UseAs.MPPotion)
        {
            bool health = item.useAs == Item.UseAs.HPPotion;
            float percent = health
                ? PotionPercentHeal.HealPercent(item.ItemLevel, instance.itemUpgrade, instance.quality)
                : PotionPercentHeal.ManaPercent(item.ItemLevel, instance.itemUpgrade, instance.quality);
            // percent uses the current culture with one optional decimal, for example 12.34 shows
            // as "12.3".
            block.Add(Named(Row(health ? Text(inventory, "ui.item.restore.maxhp", "Maximum HP restored") : Text(inventory, "ui.item.restore.maxmp", "Maximum MP restored"),
                percent.ToString("0.#") + "%", null, StatIconCatalog.Base(health ? 3 : 4)), "Items/Description/BaseStats/Recovery"));
            if (instance.itemUniqueID != 0)
            {
                block.Add(Row(Text(inventory, "ui.refill.currentcharges", "Current Charges:"), InventoryGridView.BottleChargeReading(item, instance), null, null));
                int infusion = InventoryGridView.ActiveInfusionCharges(item, instance);
                if (infusion > 0) block.Add(Row(Text(inventory, "ui.item.infusion.charges", "Infusion charges"), infusion.ToString(), null, null));
            }
            block.style.display = DisplayStyle.Flex;
            return;
        }
        // Stats are computed from a one-item snapshot carrying this instance's upgrade and
        // quality.
        float[] stats = ArmoryStatHelper.ComputeStats(new List<ArmorySnapshotItem>
        {
            new ArmorySnapshotItem { itemId = item.ItemID, itemUpgrade = instance.itemUpgrade, itemQuality = instance.quality },
        }, helper);
        // When every computed value is zero, the item's static stats are used instead, cut to the
        // same length. A shorter static array yields fewer entries.
        if (Array.TrueForAll(stats, value => value == 0f) && item.ItemStats != null) stats = item.ItemStats.Take(stats.Length).ToArray();
        for (int index = 0; index < stats.Length; index++)
        {
            if (stats[index] == 0f) continue;
            string key = string.Format("generic.stats.{0}", index);
            string label = Tag.Replace(LocalizationManager.Localize(key), string.Empty);
            // Indices 1 and 7 get a percent suffix, and RenderCompare and AddRow treat the same
            // two indices as percentages.
            string suffix = index == 1 || index == 7 ? "%" : "";
            VisualElement row = Row(label, stats[index].ToString() + suffix, null, StatIconCatalog.Base(index));
            // The generic.stats key stored here is what PriorityIndex matches against the priority
            // lists.
            row.userData = key;
            block.Add(row);
        }
        block.style.display = block.childCount > 0 ? DisplayStyle.Flex : DisplayStyle.None;
    }

    /// <summary>
    /// Shown only for comparable slots with a helper, and skipped when the inspected instance is
    /// itself equipped, matched by unique id. The equipped item's text becomes comparison rows,
    /// stats equal on both items are added as muted zero rows, and all new rows are then re-sorted
    /// by magnitude.
    /// </summary>
    static void RenderCompare(VisualElement block, Inventory inventory, Item item, InventoryItem instance, int season)
    {
        block.style.display = DisplayStyle.None;
        block.RemoveFromClassList("items-inspector-compare--message");
        if (inventory == null || inventory.ObjectHelper == null || !IsComparable(item)) return;
        if (inventory.EquippedList != null && inventory.EquippedList.Exists(equipped => equipped != null && equipped.itemUniqueID == instance.itemUniqueID)) return;
        block.style.display = DisplayStyle.Flex;
        block.Add(Heading(inventory.LocalizeInventoryText("ui.item.compare", "Compared to Equipped")));
        var box = new VisualElement { name = "Items/Description/Compare/Box" };
        box.AddToClassList("items-inspector-compare-box");
        block.Add(box);
        // An empty slot gets a message in the box and no comparison rows.
        if (inventory.FetchItemWithUseAs(item.useAs, inventory.EquippedList) == null)
        {
            AddCompareMessage(block, inventory.LocalizeInventoryText("ui.item.compare.empty", "Nothing equipped in this slot"));
            return;
        }
        string comparison;
        // An exception from CompareStats is logged as a warning and replaced by a message, so the
        // rest of Render still completes.
        try
        {
            comparison = inventory.CompareStats(instance, season);
        }
        catch (Exception exception)
        {
            Debug.LogWarning(string.Format("[WARNING][ItemInspectorBlocks][RenderCompare] item {0}: {1}", item.ItemID, exception.Message));
            AddCompareMessage(block, Text(inventory, "ui.item.compare.unknown", "Comparison unavailable"));
            return;
        }
        // A result equal to the localized generic.legacy.1 text is treated as having no comparison
        // lines.
        if (comparison == LocalizationManager.Localize("generic.legacy.1")) comparison = string.Empty;
        int before = box.childCount;
        // Blank lines produce no rows, and since bonus is false these rows get gain or loss
        // arrows.
        foreach (string line in comparison.Split('\n')) AddRow(box, line, false, null);
        InventoryItem current = inventory.FetchItemWithUseAs(item.useAs, inventory.EquippedList);
        // Zero rows are added only when the equipped item's id resolves in the item database.
        if (inventory.ObjectHelper.ItemDatabase.FetchItemByID(current.itemID) != null)
        {
            float[] mine = ArmoryStatHelper.ComputeStats(new List<ArmorySnapshotItem>
            {
                new ArmorySnapshotItem { itemId = item.ItemID, itemUpgrade = instance.itemUpgrade, itemQuality = instance.quality },
            }, inventory.ObjectHelper);
            float[] theirs = ArmoryStatHelper.ComputeStats(new List<ArmorySnapshotItem>
            {
                new ArmorySnapshotItem { itemId = current.itemID, itemUpgrade = current.itemUpgrade, itemQuality = current.quality },
            }, inventory.ObjectHelper);
            for (int index = 0; index < Math.Min(mine.Length, theirs.Length); index++)
            {
                // Only stats that are non-zero and identical on both items become muted "0" rows,
                // since differing stats already came from the comparison text.
                if (mine[index] == 0f || mine[index] != theirs[index]) continue;
                string label = Tag.Replace(LocalizationManager.Localize(string.Format("generic.stats.{0}", index)), string.Empty);
                box.Add(Row(label, index == 1 || index == 7 ? "0%" : "0", "item-description-muted", StatIconCatalog.Base(index)));
            }
        }
        // Adding an existing child moves it to the end, so re-adding the new rows in descending
        // magnitude reorders them in place. ToList snapshots the order before any row moves.
        foreach (VisualElement row in box.Children().Skip(before).OrderByDescending(Magnitude).ToList()) box.Add(row);
        // With no rows added at all, the "No stat changes" message is shown instead.
        if (box.childCount == before) AddCompareMessage(block, inventory.LocalizeInventoryText("ui.item.compare.same", "No stat changes"));
    }

    /// <summary>
    /// Puts the message inside the compare box when one exists, else straight into the block. It
    /// also flags the block with a message class, which RenderCompare removes at its next start.
    /// </summary>
    static void AddCompareMessage(VisualElement block, string text)
    {
        Label message = Muted(text);
        message.AddToClassList("items-inspector-compare-message");
        block.AddToClassList("items-inspector-compare--message");
        (block.Q("Items/Description/Compare/Box") ?? block).Add(message);
    }

    /// <summary>
    /// The enchant set renders first, then any L100 set is appended to the same block. When an item
    /// has both, the L100 tuple replaces the enchant tuple in userData.
    /// </summary>
    static void RenderSet(VisualElement block, Inventory inventory, Item item, InventoryItem instance, ObjectHelper helper)
    {
        block.style.display = DisplayStyle.None;
        RenderEnchantSet(block, inventory, instance, helper);
        if (LevelHundredSets.TryGet(instance.itemID, out L100Family family, out L100Slot slot))
            RenderLevelHundredSet(block, inventory, item, instance.itemID, family, slot);
    }

    /// <summary>
    /// The rank is the position of the enchant id in its definition. total is the tier count plus
    /// one because tier 0 starts at two pieces. For example, 3 tiers mean bonuses at 2, 3 and 4
    /// pieces, a total of 4, and 3 equipped pieces give tier 1, shown as "(3) +x%".
    /// </summary>
    internal static void RenderEnchantSet(VisualElement block, Inventory inventory, InventoryItem instance, ObjectHelper helper)
    {
        block.style.display = DisplayStyle.None;
        if (instance.enchants == 0 || helper == null || helper.Translations == null || helper.enchantsDB == null) return;
        enchant definition = helper.enchantsDB.FetchEnchantBase(instance.enchants);
        int rank = definition != null ? definition.IDs.IndexOf(instance.enchants) : -1;
        // A null definition gives rank -1, so the short-circuit returns before set_bonuses is
        // read. A rank without tier values also leaves the block hidden.
        if (rank < 0 || rank >= definition.set_bonuses.Count || definition.set_bonuses[rank].Length == 0) return;
        float[] tiers = definition.set_bonuses[rank];
        int total = tiers.Length + 1;
        int? pieces = EquippedPieces(inventory, instance.enchants);
        int tier = pieces.HasValue ? pieces.Value - 2 : -1;
        bool inRange = tier >= 0 && tier < tiers.Length;
        // Unknown pieces give -1. Legacy rules pick the item's own rank when its tier is in range,
        // and current rules pick the highest qualifying rank across the definition.
        int winner = !pieces.HasValue ? -1
            : PotionPercentHeal.UseLegacyHealEnchantRules ? (inRange ? rank : -1)
            : WinningActiveEnchantRank(inventory, definition);
        bool active = inRange && winner == rank;
        string unavailable = Text(inventory, "ui.playerstats.rebirth.unavailable", "Unavailable");
        block.style.display = DisplayStyle.Flex;
        // Translations are ensured before the enchant translation table is used as the fallback
        // name source.
        helper.EnsureEnchantTranslations();
        string name = ArmoryModTextHelper.ResolveEnchantName(instance.enchants);
        if (string.IsNullOrEmpty(name)) helper.Translations.enchantTranslations.TryGetValue(instance.enchants, out name);
        string title = string.IsNullOrEmpty(name) ? string.Empty : Tag.Replace(name, string.Empty).Trim();
        string count = pieces.HasValue ? string.Format(" ({0}/{1})", pieces.Value, total) : string.Empty;
        block.Add(Heading((title.Length > 0 ? title : Text(inventory, "ui.item.set.bonus", "Set Bonus")) + count));
        // Unknown pieces are stored as -1, which Render and SetPiecesChanged both read as
        // "unavailable".
        block.userData = new ValueTuple<int, int, string>(pieces ?? -1, total, title);
        string equippedText = pieces.HasValue ? string.Format(Text(inventory, "ui.inventory.pieces", "{0} pieces"), pieces.Value) : unavailable;
        block.Add(Named(Row(Text(inventory, "ui.inventory.equipped", "Equipped"), equippedText, null, null), SetEquippedName));
        string activeText = !pieces.HasValue ? unavailable : active ? TierText(tier, tiers[tier]) : Text(inventory, "ui.autogen.None", "None");
        VisualElement activeRow = Named(Row(Text(inventory, "ui.difficulty.v3.active", "Active"), activeText, null, null), SetActiveName);
        // The winner stored here is what SetPiecesChanged compares against on the next check.
        activeRow.userData = winner;
        block.Add(activeRow);
        var tierList = new VisualElement { name = SetTiersName, pickingMode = PickingMode.Ignore };
        tierList.AddToClassList("items-inspector-set-tiers");
        for (int index = 0; index < tiers.Length; index++)
        {
            Label line = Body(TierText(index, tiers[index]));
            // Only the tier currently active for this rank is highlighted as a gain, and all other
            // tiers are muted.
            line.AddToClassList(active && index == tier ? "item-inspector-gain" : "item-description-muted");
            tierList.Add(line);
        }
        block.Add(tierList);
        var penalties = helper.Translations.enchantDescriptions_penalties_translations;
        // Negative enchant ids may carry a penalty text, shown as a loss line after the tiers.
        if (instance.enchants < 0 && penalties != null && penalties.TryGetValue(instance.enchants, out string penalty))
        {
            Label loss = Body(Tag.Replace(penalty, string.Empty));
            loss.AddToClassList("item-inspector-loss");
            block.Add(loss);
        }
    }

    /// <summary>
    /// The displayed piece count is index plus 2, so tier 0 with bonus 5 reads "(2) +5%".
    /// </summary>
    static string TierText(int index, float bonus) => string.Format("({0}) +{1}%", index + 2, bonus);

    /// <summary>
    /// Looks up this family's piece count and bonus flag among the resolved active sets. pieces
    /// stays -1 when equipment cannot be read, which omits the Equipped row and lights no tier,
    /// while a family that is not found reads 0. The set total is fixed at 8.
    /// </summary>
    static void RenderLevelHundredSet(VisualElement block, Inventory inventory, Item item, int itemId, L100Family family, L100Slot slot)
    {
        int pieces = -1;
        bool bonusOn = false;
        List<LevelHundredSets.Active> equipped = LevelHundredEquipped(inventory);
        if (equipped != null)
        {
            pieces = 0;
            foreach (LevelHundredSets.Active active in equipped)
            {
                if (active.Family != family) continue;
                pieces = active.Pieces;
                bonusOn = active.BonusOn;
            }
        }
        block.style.display = DisplayStyle.Flex;
        string key = LevelHundredFamilyKey(family, itemId);
        // The fallback name is the key's last segment, for example "ui.l100.family.onyx" falls
        // back to "onyx".
        string name = Text(inventory, key, key.Substring(key.LastIndexOf('.') + 1));
        block.Add(Heading(name));
        block.userData = new ValueTuple<int, int, string>(pieces, 8, name);
        if (pieces >= 0)
            block.Add(Named(Row(Text(inventory, "ui.inventory.equipped", "Equipped"), pieces + "/8", null, null), SetEquippedName));
        var tiers = new VisualElement { name = SetTiersName, pickingMode = PickingMode.Ignore };
        tiers.AddToClassList("items-inspector-set-tiers");
        foreach (LevelHundredLine line in BuildLevelHundredLines(family, pieces, bonusOn, ItemClass(item)))
        {
            Label label = Body(line.Text);
            label.AddToClassList(line.Penalty ? "item-inspector-loss" : line.On ? "item-inspector-gain" : "item-description-muted");
            tiers.Add(label);
        }
        block.Add(tiers);
        block.Add(Body(LevelHundredSourceLine(family, slot)));
    }

    internal static bool IsPotion(Item item) => item.useAs == Item.UseAs.HPPotion || item.useAs == Item.UseAs.MPPotion;

    /// <summary>
    /// True only for the equipment slots listed, so potions and every other use type get no
    /// comparison block.
    /// </summary>
    internal static bool IsComparable(Item item)
    {
        return item.useAs == Item.UseAs.Belt || item.useAs == Item.UseAs.Boots || item.useAs == Item.UseAs.Chest
            || item.useAs == Item.UseAs.Gloves || item.useAs == Item.UseAs.Helmet || item.useAs == Item.UseAs.LeftHand
            || item.useAs == Item.UseAs.Neck || item.useAs == Item.UseAs.Pants || item.useAs == Item.UseAs.RightHand
            || item.useAs == Item.UseAs.Ring || item.useAs == Item.UseAs.SafeGuardStone;
    }

    /// <summary>
    /// Tags are stripped and blank text adds nothing, while text without a leading number becomes a
    /// plain body line. bonus forces an explicit "+" on unsigned values and suppresses arrows.
    /// Comparison rows get ▲ or ▼ unless muted. For example, "5 % Dodge" with bonus becomes the
    /// value "+5%" with the label "Dodge" in the gain class.
    /// </summary>
    static void AddRow(VisualElement block, string rich, bool bonus, string icon = null)
    {
        string text = Tag.Replace(rich ?? string.Empty, string.Empty).Trim();
        if (text.Length == 0) return;
        Match match = LeadingValue.Match(text);
        if (!match.Success)
        {
            block.Add(Body(text));
            return;
        }
        string value = match.Groups[1].Value;
        if (bonus && value[0] != '+' && value[0] != '-') value = "+" + value;
        string valueClass = value[0] == '-' ? "item-inspector-loss" : value[0] == '+' ? "item-inspector-gain" : "item-description-muted";
        // A value that parses to zero, such as "+0" or "0%", is muted whatever its sign.
        if (IsZero(value)) valueClass = "item-description-muted";
        string label = match.Groups[2].Value;
        // A percent sign at the start of the label moves onto the value.
        if (label.TrimStart().StartsWith("%") && !value.EndsWith("%"))
        {
            label = label.TrimStart().Substring(1).TrimStart();
            value += "%";
        }
        // Labels whose normalized name matches the localized generic.stats.1 or generic.stats.7
        // name get a percent, matching the suffix RenderBaseStats gives those indices.
        if (!value.EndsWith("%")
            && (StatName(label) == StatName(LocalizationManager.Localize("generic.stats.1"))
                || StatName(label) == StatName(LocalizationManager.Localize("generic.stats.7"))))
            value += "%";
        VisualElement row = Row(label, value, valueClass, icon ?? StatIcon(label));
        if (!bonus && valueClass != "item-description-muted")
        {
            bool gain = valueClass == "item-inspector-gain";
            var arrow = new Label(gain ? "▲" : "▼") { pickingMode = PickingMode.Ignore };
            arrow.AddToClassList("items-inspector-compare-arrow");
            arrow.AddToClassList(gain ? "items-inspector-arrow--gain" : "items-inspector-arrow--loss");
            row.Add(arrow);
        }
        block.Add(row);
    }

    /// <summary>
    /// Builds a non-interactive badge with an optional icon and the band label, bordered in the
    /// colour for that quality value.
    /// </summary>
    internal static VisualElement QualityBadge(int qualityValue, string name = QualityName, bool showIcon = true)
    {
        var badge = new VisualElement { pickingMode = PickingMode.Ignore };
        badge.AddToClassList("items-inspector-quality-band");
        if (showIcon) badge.Add(StatIconElement("stat_gear_quality"));
        var label = new Label(InventoryDetailPresentation.QualityBandLabel(qualityValue)) { name = name, pickingMode = PickingMode.Ignore };
        InventoryPresentation.FixedPalette(badge, "border", ArmoryColorHelper.GetItemQualityColor(qualityValue));
        badge.Add(label);
        return badge;
    }

    internal static string StatIcon(string label) => StatIconCatalog.Label(label);

    /// <summary>
    /// Trims the text, drops leading percent signs and lowercases it, so "% Crit" and "crit"
    /// compare equal.
    /// </summary>
    static string StatName(string text) => (text ?? string.Empty).Trim().TrimStart('%').Trim().ToLowerInvariant();

    static bool IsZero(string value)
    {
        // Trims only '+' and '%', so a leading minus stays part of the parsed number and "-0" also
        // counts as zero.
        return float.TryParse(value.Trim('+', '%'), NumberStyles.Float, CultureInfo.InvariantCulture, out float amount) && amount == 0f;
    }

    internal static VisualElement StatIconElement(string sprite)
    {
        var icon = new VisualElement { name = "Items/Description/Icon/" + sprite, pickingMode = PickingMode.Ignore };
        icon.AddToClassList("items-inspector-tag-icon");
        AtlasIcon.SetUi2(icon, sprite);
        return icon;
    }

    /// <summary>
    /// Children are added in the order icon, label, then value. Magnitude finds the value through
    /// its item-inspector-value class.
    /// </summary>
    static VisualElement Row(string label, string value, string valueClass, string icon = null)
    {
        var row = new VisualElement { pickingMode = PickingMode.Ignore };
        row.AddToClassList("item-inspector-row");
        if (icon != null) row.Add(StatIconElement(icon));
        Label labelElement = Body(label);
        labelElement.AddToClassList("item-inspector-label");
        Label valueElement = Body(value);
        valueElement.AddToClassList("item-inspector-value");
        if (valueClass != null) valueElement.AddToClassList(valueClass);
        row.Add(labelElement);
        row.Add(valueElement);
        return row;
    }

    static string Text(Inventory inventory, string key, string fallback) => ArmoryLocalizationHelper.LocalizeWithFallback(key, fallback);

    static VisualElement Named(VisualElement element, string name)
    {
        element.name = name;
        return element;
    }

    static Label Heading(string text)
    {
        Label label = Body(text);
        label.AddToClassList("item-inspector-heading");
        return label;
    }

    static Label Muted(string text)
    {
        Label label = Body(text);
        label.AddToClassList("item-description-muted");
        return label;
    }

    static Label Body(string text)
    {
        var label = new Label(text) { pickingMode = PickingMode.Ignore };
        label.AddToClassList("item-description-body");
        return label;
    }

    /// <summary>
    /// Clears the named element's children and userData so rows and tuples from a previous item do
    /// not carry over. The lookup result is not null-checked, so the name must exist under root.
    /// </summary>
    static VisualElement Block(VisualElement root, string name)
    {
        VisualElement block = root.Q(name);
        block.Clear();
        block.userData = null;
        return block;
    }
}
