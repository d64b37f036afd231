/*
 * Collects display-ready text, colours, stat rows and enchant and set details for one inventory
 * item or one material entry into a single flat object. Build reads the item definition and its
 * instance and fills fields in a fixed order: name and rarity, quantity, sale price, level-100
 * set, stat rows and comparison, enchant, potion quality and mods, and last the effect line. The
 * effect line depends on CardRows, so ReadStats has to run before that check. BuildMaterial is a
 * separate path that fills only name, quantity, limit and description fields. Most stored text
 * goes through Plain to drop markup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

public sealed class ItemQuickData
{
    public Item Item; public InventoryItem Instance; public string Name; public Color RarityColor = Color.white;
    public string RarityText, TypeText, ClassText, SellValue, EffectLine, EnchantText, EnchantEffect, EnchantPenalty, FamilyBonus, ComparedWith, LevelHundredFamily, PotionQualityText;
    public string QuantityText;
    /// <summary>
    /// Quantity defaults to 1, and MaterialLimit defaults to int.MaxValue, meaning no cap.
    /// </summary>
    public int Level, RebirthRequirement, Quantity = 1, MaterialLimit = int.MaxValue;
    public int RemoteSalePercent;
    public bool IsGear, IsMaterial, SatchelCanRaiseLimit, Compared, Bound, Preview, UnknownQuantity;
    public Sprite Icon;
    public material Material;
    public material.material_translation? BundleMaterial;
    public List<InventoryDetailPresentation.Entry> Entries = new List<InventoryDetailPresentation.Entry>();
    public List<InventoryDetailPresentation.Entry> PlainEntries = new List<InventoryDetailPresentation.Entry>();
    public List<Row> CardRows = new List<Row>(), AllRows = new List<Row>();
    /// <summary>
    /// -1 means the equipped count could not be read; ReadLevelHundredSet sets 0 or more once the
    /// equipped list is available.
    /// </summary>
    public int LevelHundredEquipped = -1;
    public List<ItemInspectorBlocks.LevelHundredLine> LevelHundredLines = new List<ItemInspectorBlocks.LevelHundredLine>();
    /// <summary>
    /// ActiveSetTier stays -1 when no tier should be highlighted, for example on previews.
    /// </summary>
    public List<string> SetTiers = new List<string>(); public int ActiveSetTier = -1;
    /// <summary>
    /// The middle dot is added only when there is effect text, so EnchantText "A" with an empty
    /// effect gives just "A".
    /// </summary>
    public string EnchantDisplayText =>
        string.IsNullOrEmpty(EnchantEffect) ? EnchantText : EnchantText + " · " + EnchantEffect;
    /// <summary>
    /// Each SetTiers entry becomes one line, and only the entry whose index equals ActiveSetTier is
    /// switched on; with -1 none are.
    /// </summary>
    public List<ItemInspectorBlocks.LevelHundredLine> EnchantSetLines =>
        SetTiers.Select((string tier, int index) => new ItemInspectorBlocks.LevelHundredLine
        { Text = tier, On = index == ActiveSetTier }).ToList();

    /// <summary>
    /// Sign is 1, -1 or 0, following the sign of the stat change computed in ToRow.
    /// </summary>
    public sealed class Row { public string Label, Sprite, ValueText, ChangeText; public int Sign; }
    /// <summary>
    /// Indexed by the inventory rarity value after clamping to 0..4.
    /// </summary>
    private static readonly string[] RarityKeys = { "item.rarity.common", "item.rarity.uncommon", "generic.legacy.7", "item.rarity.epic", "generic.legacy.9" };
    /// <summary>
    /// Longer effect text is cut to 139 characters plus an ellipsis.
    /// </summary>
    private const int EffectMaxLength = 140;
    private static readonly Regex Tags = new Regex("<[^>]*>");
    private static readonly Regex BreakTags = new Regex("<br\\s*/?>", RegexOptions.IgnoreCase);

    private static string L(string key, string fallback) => ArmoryLocalizationHelper.LocalizeWithFallback(key, fallback);
    /// <summary>
    /// Break tags become spaces before the other tags are removed, so words on either side of a
    /// break do not run together.
    /// </summary>
    private static string Plain(string text) =>
        Tags.Replace(BreakTags.Replace(ItemDescriptionView.FormatText(text), " "), string.Empty).Trim();

    public static ItemQuickData Build(Item item, InventoryItem instance, Inventory inventory)
    {
        // An instance with unique ID 0 is treated as a preview, which skips charge counts and the
        // active enchant tier.
        var data = new ItemQuickData
        {
            Item = item, Instance = instance, Level = item.ItemLevel, Preview = instance.itemUniqueID == 0
        };
        int mods = instance.itemMods?.Count ?? 0;
        string upgrade = instance.itemUpgrade > 0 ? " +" + instance.itemUpgrade : string.Empty;
        // The lookup falls back to its own key, and the upgrade suffix is added before stripping,
        // e.g. upgrade 3 gives "… +3".
        data.Name = Plain(L("item.name." + item.ItemID, "item.name." + item.ItemID) + upgrade);
        data.RarityColor = ArmoryColorHelper.GetItemRarityColor(instance.itemUpgrade, mods, item.ItemID);
        // Out-of-range rarity values are clamped, so 7 reads key index 4 and -1 reads index 0;
        // without an inventory RarityText stays null.
        if (inventory != null)
            data.RarityText = Plain(L(RarityKeys[Mathf.Clamp(inventory.getItemRarity(instance.itemUpgrade, mods, item.ItemID), 0, RarityKeys.Length - 1)], string.Empty));
        data.TypeText = L("item.useas." + item.useAs.ToString().ToLowerInvariant(), item.useAs.ToString());
        data.ClassText = ClassName(item);
        data.RebirthRequirement = TierRewardRules.RebirthRequiredToEquip(item, instance.quality);
        // Only non-preview teleports, HP and MP potions, and other potions with durability left
        // get a charge count; everything else keeps Quantity 1.
        if (!data.Preview && (item.useAs == Item.UseAs.Teleport || item.useAs == Item.UseAs.HPPotion
            || item.useAs == Item.UseAs.MPPotion || (BetaDebugRules.IsPotion(item) && instance.itemDurability > 0)))
        {
            data.Quantity = InventoryGridView.ChargeCount(item, instance);
        }
        ObjectHelper objectHelper = inventory != null ? inventory.ObjectHelper : null;
        // These two item IDs never receive a sell value.
        bool unsellable = item.ItemID == 29814 || item.ItemID == 29815;
        if (objectHelper != null && !unsellable && !item.VendorRefuses)
        {
            data.RemoteSalePercent = objectHelper.RemoteNpcSalePercentFor(instance);
            // The price is formatted with group separators; a null price leaves SellValue empty.
            data.SellValue = ObjectHelper.NpcSalePrice(item, instance, data.RemoteSalePercent)?.ToString("N0") ?? string.Empty;
        }
        data.IsGear = ItemInspectorBlocks.IsComparable(item);
        // The level-100 set is read before the inventory check below, so it runs for gear even
        // without an inventory.
        if (data.IsGear) data.ReadLevelHundredSet(inventory, item);
        if (data.IsGear && inventory != null)
        {
            data.ReadStats(inventory, item, instance);
            data.Bound = Inventory.IsItemBoundBySeasonOrQuality(instance, Inventory.ResolveDisplaySeason());
            // The compared-item label is built only for quality above 80 and only when ReadStats
            // reported a comparison.
            if (instance.quality > 80 && data.Compared)
            {
                var equipped = inventory.FetchItemWithUseAs(item.useAs, inventory.EquippedList);
                if (equipped != null)
                {
                    data.ComparedWith = Plain(L("item.name." + equipped.itemID, equipped.itemID.ToString()));
                    if (equipped.itemUpgrade > 0) data.ComparedWith += " +" + equipped.itemUpgrade;
                    data.ComparedWith += " · " + InventoryDetailPresentation.QualityBandLabel(equipped.quality);
                }
            }
            data.ReadEnchant(inventory, objectHelper, instance);
        }
        bool potion = item.useAs == Item.UseAs.HPPotion || item.useAs == Item.UseAs.MPPotion;
        // Potions also get enchant text, set tiers and the active tier.
        if (potion && inventory != null) data.ReadEnchant(inventory, objectHelper, instance);
        if (potion && instance.quality > 0)
            data.PotionQualityText = InventoryDetailPresentation.QualityLabel(instance.quality);
        // ReadPotionMods fills PlainEntries and AllRows but leaves CardRows alone.
        if (mods > 0 && inventory != null && potion)
            data.ReadPotionMods(inventory, item, instance);
        // Bundles show the limit note; otherwise the effect line is filled only when no stat rows
        // were placed on the card.
        if (MaterialBoxes.TryGetBundle(item.ItemID, out var bundle))
        {
            data.BundleMaterial = bundle;
            data.EffectLine = BundleLimitNote();
        }
        else if (data.CardRows.Count == 0)
            data.EffectLine = EffectText(item, instance, inventory);
        return data;
    }
    public static ItemQuickData BuildMaterial(material entry)
    {
        int id = (int)entry.Material_name;
        string key = "material.desc." + id;
        string desc = Plain(L(key, key));
        // A lookup that returns its own key, or the "..." placeholder, counts as having no
        // description.
        if (desc == key || desc == "...")
            desc = string.Empty;
        PlayerGeneral general = ItemsGameData.Helper?.PlayerGeneral;
        // Satchel limits apply only when the feature flag is on; a missing PlayerGeneral leaves it
        // off.
        bool satchel = general?.FeatureOn("material_limit_v1") == true;
        int[] steps = general?.Professions?.SatchelSteps;
        int limit = satchel ? MaterialCaps.Limit(entry.Material_name, true, steps) : int.MaxValue;
        string rule = satchel ? MaterialsView.LimitNote(entry, steps) : string.Empty;
        // The limit rule comes first, separated from the description by a blank line.
        if (rule.Length > 0)
            desc = desc.Length > 0 ? rule + "\n\n" + desc : rule;
        return new ItemQuickData
        {
            IsMaterial = true, Material = entry,
            MaterialLimit = limit,
            SatchelCanRaiseLimit = satchel && MaterialCaps.Group(entry.Material_name) >= 0
                && !MaterialCaps.IsShard(entry.Material_name) && limit < 2000,
            Name = Plain(L("material.name." + id, entry.Material_name.ToString())),
            TypeText = L("ui.materials", "Materials"), Quantity = entry.Amount_held,
            QuantityText = satchel ? MaterialsView.CountText(entry, true, steps) : null,
            Level = 0, ClassText = string.Empty, EffectLine = desc,
            Icon = list_of_resourcesDB.instance != null ? list_of_resourcesDB.instance.getItemIcon(entry.Material_name) : null
        };
    }

    private void ReadLevelHundredSet(Inventory inventory, Item item)
    {
        // Items outside any level-100 family leave all set fields at their defaults.
        if (!LevelHundredSets.TryGet(item.ItemID, out L100Family family, out _)) return;
        int pieces = -1; bool bonus = false;
        var actives = ItemInspectorBlocks.LevelHundredEquipped(inventory);
        // pieces stays -1 when the equipped list is null, becomes 0 when the family is not
        // equipped, and otherwise takes the matching entry's count and bonus flag.
        if (actives != null) { pieces = 0; foreach (var a in actives) if (a.Family == family) { pieces = a.Pieces; bonus = a.BonusOn; } }
        string familyKey = ItemInspectorBlocks.LevelHundredFamilyKey(family, item.ItemID);
        // The fallback is the text after the key's last dot, e.g. "a.b.c" gives "c".
        LevelHundredFamily = L(familyKey, familyKey.Substring(familyKey.LastIndexOf('.') + 1));
        LevelHundredEquipped = pieces;
        LevelHundredLines = ItemInspectorBlocks.BuildLevelHundredLines(family, pieces, bonus, ItemInspectorBlocks.ItemClass(item));
        // Yields text like "Name (3/8) · first line"; the count is left out when pieces is -1.
        if (LevelHundredLines.Count > 0) FamilyBonus = LevelHundredFamily + (pieces >= 0 ? " (" + pieces + "/8)" : string.Empty) + " · " + LevelHundredLines[0].Text;
    }

    /// <summary>
    /// The number 10 is placed into {0} of the localized template.
    /// </summary>
    internal static string BundleLimitNote() =>
        string.Format(L("ui.items.bundle.limit", "If fewer than {0} fit, the Bundle stays in your bag."), 10);
    /// <summary>
    /// Empty when there is no class list or the list includes Any; otherwise localized class names
    /// are joined with "/".
    /// </summary>
    private static string ClassName(Item item) =>
        item.requiredClass == null || item.requiredClass.Contains(PlayerStats.PlayerClass.Any)
            ? string.Empty : string.Join("/", item.requiredClass.Select(c => L("class." + c.ToString().ToLowerInvariant(), c.ToString())));

    private void ReadStats(Inventory inventory, Item item, InventoryItem instance)
    {
        try
        {
            // Entries are compared against the equipped item, and the call reports through
            // Compared whether a comparison was made.
            Entries = InventoryDetailPresentation.CompareEntries(inventory, item, instance, Inventory.ResolveDisplaySeason(), out Compared);
            // The JSON round trip gives a separate copy, so changing its unique ID below does not
            // alter the real instance.
            var neutral = JsonUtility.FromJson<InventoryItem>(JsonUtility.ToJson(instance));
            var target = inventory.FetchItemWithUseAs(item.useAs, inventory.EquippedList);
            if (target != null) neutral.itemUniqueID = target.itemUniqueID;
            PlainEntries = InventoryDetailPresentation.CompareEntries(inventory, item, neutral, Inventory.ResolveDisplaySeason(), out _);
        }
        catch (Exception e)
        {
            // On failure Entries is emptied and Compared cleared, so the row building below still
            // runs on an empty list.
            Debug.LogWarning("[WARNING][ItemQuickData][ReadStats] item " +
                item.ItemID + ": " + e.Message);
            Entries = new List<InventoryDetailPresentation.Entry>();
            Compared = false;
        }
        // The quality entry is dropped, as is any entry whose value and change are both zero.
        AllRows = Entries.Where(e => e.Id != "quality" && (e.Value != 0f || ItemStatDeltas.Change(e, Compared) != 0f)).Select(ToRow).ToList();
        // CardRows is its own list, so later changes to one list do not show in the other.
        CardRows = new List<Row>(AllRows);
    }

    private void ReadEnchant(Inventory inventory, ObjectHelper helper, InventoryItem instance)
    {
        // A missing helper or enchant database yields no enchant, and the method returns at the
        // tier check.
        var enchant = helper?.enchantsDB?.FetchEnchantBase(instance.enchants);
        // The tier is the position of the instance's enchant ID within the base's ID list; -1
        // means it is not found.
        int tier = enchant != null ? enchant.IDs.IndexOf(instance.enchants) : -1;
        if (tier < 0) return;
        // The first tier's description is split at its first colon only, e.g. "Power: +5%" gives
        // "Power" and " +5%".
        string[] parts = Plain(L(PotionPercentHeal.EnchantDescKey(enchant.IDs[0]), string.Empty)).Split(new[] { ':' }, 2);
        string stat = parts[0];
        if (enchant.ench_base == enchant.enchant_base.saphire) stat = L("ui.tradepost.vocabulary.sapphire", stat);
        // The label key is offset by 6, so tier 0 reads generic.legacy.6 and tier 2 reads
        // generic.legacy.8.
        EnchantText = (L("generic.legacy." + (6 + tier), string.Empty) + " " + stat).Trim();
        // Negative enchant IDs get an extra prefix and, when one is found, a penalty line.
        if (instance.enchants < 0)
        {
            EnchantText = (Plain(L("generic.legacy.0", "Corrupted")) + " " + EnchantText).Trim();
            // Translations are ensured before the penalty dictionary is read.
            helper.EnsureEnchantTranslations();
            string warning = null;
            if (helper.Translations?.enchantDescriptions_penalties_translations?.TryGetValue(instance.enchants, out warning) == true)
                EnchantPenalty = Plain(warning);
        }
        string effect = parts.Length > 1 ? parts[1].Trim() : string.Empty;
        EnchantEffect = enchant.ench_base == enchant.enchant_base.saphire
            ? L(PotionPercentHeal.SapphireEffectKey(), effect) : effect;
        // set_bonuses is indexed by tier, and its first step is labelled 2 pieces, e.g. {5, 7.5}
        // gives "2 pieces 5%" and "3 pieces 7.5%".
        float[] ladder = enchant.set_bonuses[tier];
        for (int i = 0; i < ladder.Length; i++)
            SetTiers.Add(string.Format(L("ui.inventory.pieces", "{0} pieces"), i + 2) + " " + ladder[i].ToString("0.#") + "%");
        if (!Preview) ActiveSetTier = ItemInspectorBlocks.ActiveEnchantTier(inventory, enchant, tier, instance.enchants);
    }

    private void ReadPotionMods(Inventory inventory, Item item, InventoryItem instance)
    {
        try
        {
            // Uses the same separate-copy approach as ReadStats, but keeps only non-zero entries
            // from the mod group.
            var neutral = JsonUtility.FromJson<InventoryItem>(JsonUtility.ToJson(instance));
            var target = inventory.FetchItemWithUseAs(item.useAs, inventory.EquippedList);
            if (target != null) neutral.itemUniqueID = target.itemUniqueID;
            PlainEntries = InventoryDetailPresentation.CompareEntries(inventory, item, neutral,
                Inventory.ResolveDisplaySeason(), out _).Where(e => e.Group == "mod" && e.Value != 0f).ToList();
        }
        catch (Exception e)
        {
            Debug.LogWarning("[WARNING][ItemQuickData][ReadPotionMods] item " +
                item.ItemID + ": " + e.Message);
            PlainEntries = new List<InventoryDetailPresentation.Entry>();
        }
        // Only AllRows is replaced here; CardRows keeps whatever it held before.
        AllRows = PlainEntries.Select(ToRow).ToList();
    }

    private Row ToRow(InventoryDetailPresentation.Entry entry)
    {
        // ToRow passes the shared Compared flag along with the entry to get the change.
        float delta = ItemStatDeltas.Change(entry, Compared);
        // These two base IDs show as percentages even without the Percent flag, so "%" is added to
        // their value text.
        bool percent = entry.Percent || entry.Id == "base:1" || entry.Id == "base:7";
        return new Row
        {
            Label = entry.Label, Sprite = entry.Sprite,
            ValueText = entry.ValueText + (percent && !entry.Percent ? "%" : ""),
            ChangeText = delta != 0f ? ItemStatDeltas.SignedText(delta, percent) : string.Empty,
            Sign = delta > 0f ? 1 : (delta < 0f ? -1 : 0)
        };
    }

    internal static string DescriptionText(Item item, PlayerGeneral player)
    {
        // Skins always return retirement text, with or without the gem exchange line.
        if (item.useAs == Item.UseAs.SkinBody || item.useAs == Item.UseAs.SkinWeapon)
            return Inventory.ExchangesForGems(item)
                ? L("ui.item.skin.retired", "Old skin. It cannot be worn. Exchange it for gems.")
                : L("ui.item.skin.retired.kept", "Old skin. It cannot be worn.");
        int itemId = item.ItemID;
        // This item gets a retired message only while the feature flag is on.
        if (itemId == craftingRecipesDatabase.MINION_BANK_EXPANSION_ITEM &&
            player?.FeatureOn("minion_bank_expansion_retired_v1") == true)
            return L("item.desc.minion_bank_expansion.retired", "This expansion can no longer be used.");
        string fallback = "item.desc." + itemId;
        // Returns the key itself when no translation exists; EffectText relies on this to spot
        // missing text.
        return L(fallback, fallback);
    }

    private static string EffectText(Item item, InventoryItem instance, Inventory inventory)
    {
        // The heal percent is formatted with at most one decimal, e.g. 12.34 becomes "12.3".
        if (item.useAs == Item.UseAs.HPPotion || item.useAs == Item.UseAs.MPPotion)
        {
            bool hp = item.useAs == Item.UseAs.HPPotion;
            float percent = hp ? PotionPercentHeal.HealPercent(item.ItemLevel, instance.itemUpgrade, instance.quality)
                : PotionPercentHeal.ManaPercent(item.ItemLevel, instance.itemUpgrade, instance.quality);
            return string.Format(L(hp ? "ui.items.effect.hp" : "ui.items.effect.mp",
                hp ? "Recovers {0}% of max HP" : "Recovers {0}% of max MP"), percent.ToString("0.#"));
        }
        // A caged summary, then a seed summary, take precedence over the item description.
        string caged = MinionWindowView.CagedSummary(instance);
        if (caged != null) return caged;
        var seed = instance?.ReadMinionSeed();
        if (seed != null) return TradePostRules.SeedSummary(seed.body, seed.red, seed.gold);
        string fallback = "item.desc." + item.ItemID, text = DescriptionText(item,
            inventory?.ObjectHelper?.PlayerGeneral);
        // Skill templates are filled only when a real translation exists.
        if (text != fallback && (item.useAs == Item.UseAs.SkillMain || item.useAs == Item.UseAs.SkillSecondary))
            text = SkillEffectText(item.ItemID, text, inventory);
        text = Plain(text);
        if (text == fallback || text == "...") return string.Empty;
        // E.g. a 200-character text becomes its first 139 characters, trimmed, plus "…".
        return text.Length > EffectMaxLength ? text.Substring(0, EffectMaxLength - 1).TrimEnd() + "…" : text;
    }

    private static string SkillEffectText(int itemId, string text, Inventory inventory)
    {
        // The skill is looked up in the inventory's own skill database first.
        var live = inventory?.ObjectHelper?.skillDB?.FetchSkillByID(itemId);
        try
        {
            // With player stats and a live skill that has multipliers, the inventory's loaded
            // description is used; otherwise the template is filled from the live or shared
            // skill's multipliers.
            if (inventory?.PlayerStats != null && live?.multipliers != null)
                text = inventory.load_skill_descriptions(itemId)[0];
            else
            {
                var skill = live ?? ItemsGameData.Helper?.skillDB?.FetchSkillByID(itemId);
                if (skill?.multipliers != null)
                    text = string.Format(text, skill.multipliers.Select(value => value.ToString()).ToArray());
            }
        }
        catch (FormatException) { return string.Empty; }
        // A format error, or any braces left in the text, returns empty, so an unfilled template
        // is never shown.
        return text.Contains("{") || text.Contains("}") ? string.Empty : text;
    }
}
