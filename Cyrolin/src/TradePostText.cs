/*
 * Turns Trade Post window text into translated text. Get asks
 * ArmoryLocalizationHelper.LocalizeWithFallback for a key's value, then rebuilds the result so the
 * trimmed translation keeps the English fallback's leading and trailing whitespace. Format runs
 * Get's result through string.Format, so placeholders in the translated pattern are filled from
 * the caller's arguments. Vocabulary maps a fixed set of English labels (stats, slots, classes,
 * rarities, sort orders and filter captions) to translation keys through a private dictionary,
 * then calls Get with the English label as the fallback. The shown code only reads that dictionary
 * after it is built, so the class holds no state that changes between calls.
 */
using System.Collections.Generic;

/// <summary>Centralised, translatable text for the Trade Post window.
/// Visible strings are looked up by key with an English fallback, keeping the
/// fallback's leading and trailing whitespace around the translated value.</summary>
public static class TradePostText
{
    /// <summary>
    /// Returns the localized value for key, padded with the same whitespace that wraps fallback.
    /// fallback must not be null, because its Length, TrimStart and TrimEnd are read. An empty
    /// fallback gives leading and trailing counts of zero, so the result is just the trimmed value.
    /// Whitespace here means what String.Trim removes: spaces, tabs, newlines and other Unicode
    /// white space.
    /// </summary>
    public static string Get(string key, string fallback)
    {
        // Only the trimmed content of this value is used below. Any spaces or newlines the
        // translation carries at either end are dropped and replaced by the fallback's own.
        string value = ArmoryLocalizationHelper.LocalizeWithFallback(key, fallback);
        // Counts the whitespace characters in front of the text. For example, fallback "  Price: "
        // has Length 9 and TrimStart gives "Price: " of Length 7, so leading is 2.
        int leading = fallback.Length - fallback.TrimStart().Length;
        // Counts the whitespace characters after the text in the same way. For "  Price: ",
        // TrimEnd gives "  Price:" of Length 8, so trailing is 1.
        int trailing = fallback.Length - fallback.TrimEnd().Length;
        // Copies the first leading and last trailing characters of fallback around the trimmed
        // value. For "  Price: " and a value of "Preis:", the result is "  Preis: ". For an
        // all-whitespace fallback such as three spaces, both counts are 3, so those three spaces
        // end up on both sides of the trimmed value.
        return fallback.Substring(0, leading) + value.Trim() + fallback.Substring(fallback.Length - trailing);
    }

    /// <summary>
    /// Translates the pattern, then fills its placeholders from args. The translated text must use
    /// only placeholder indexes below args.Length and balanced braces; otherwise string.Format
    /// throws FormatException. For example, with fallback "Pays {0} each" and args { 5 }, the
    /// output is "Pays 5 each" when the helper hands back the fallback. A translation that uses {1}
    /// would throw for that single argument.
    /// </summary>
    public static string Format(string key, string fallback, params object[] args)
    {
        // Get runs before formatting, so the whitespace restore and trim act on the pattern only.
        // An argument whose text starts or ends with spaces is inserted unchanged.
        return string.Format(Get(key, fallback), args);
    }

    // Canonical English stat / control vocabulary → translation key.
    // A name without an entry stays in English.
    private static readonly Dictionary<string, string> Keys = new Dictionary<string, string>
    {
        { "Each minimum value needs its stat or element first.", "ui.tradepost.text.each.minimum.value.needs.its.stat.or.element.first" },
        { "Filters and sort apply to every page. Class needs a gear part.", "ui.tradepost.text.filters.and.sort.apply.to.every.page.class.needs.a.gear.part" },
        { "Gold", "ui.tradepost.text.gold" },
        { "Item", "ui.tradepost.text.item" },
        { "Pays each", "ui.tradepost.text.pays.each" },
        { "Premium item", "ui.tradepost.text.premium.item" },
        { "Price", "ui.tradepost.text.price" },
        { "Price and seller filters also apply to premium items.", "ui.tradepost.text.price.and.seller.filters.also.apply.to.premium.items" },
        { "Seller", "ui.tradepost.text.seller" },
        { "Specific augment needs an augment amount. Values count at least the number you type.", "ui.tradepost.text.specific.augment.needs.an.augment.amount.values.count.at.least.the.number.you.type" },
        { "Time left", "ui.tradepost.text.time.left" },
        { "Wanted", "ui.tradepost.text.wanted" },
        { "100 Gems", "ui.tradepost.vocabulary.100.gems" },
        { "1050 Gems", "ui.tradepost.vocabulary.1050.gems" },
        { "2800 Gems", "ui.tradepost.vocabulary.2800.gems" },
        { "420 Gems", "ui.tradepost.vocabulary.420.gems" },
        { "Agility", "ui.beta.stat.agi" },
        { "All Resistances", "ui.tradepost.vocabulary.all.resistances" },
        { "All resistances", "ui.tradepost.vocabulary.all.resistances.label" },
        { "Any", "ui.beta.class.any" },
        { "Any amount", "ui.any.amount" },
        { "Any augment", "ui.any.augment" },
        { "Any element", "ui.tradepost.vocabulary.any.element" },
        { "Any type", "ui.tradepost.vocabulary.any.type" },
        { "Ascendant", "ui.tradepost.vocabulary.ascendant" },
        { "At least 1", "ui.tradepost.vocabulary.at.least.1" },
        { "At least 2", "ui.tradepost.vocabulary.at.least.2" },
        { "At least 3", "ui.tradepost.vocabulary.at.least.3" },
        { "At least 4", "ui.tradepost.vocabulary.at.least.4" },
        { "Attack Speed", "ui.autogen.AttackSpeed" },
        { "Augments", "ui.augments" },
        { "Base stat", "ui.tradepost.vocabulary.base.stat" },
        { "Belt", "ui.inspection.slot.compact.belt" },
        { "Blood", "ui.difficulty.element.blood" },
        { "Blood Damage", "items.mods.blooddamage" },
        { "Blood Resistance", "ui.tradepost.vocabulary.blood.resistance" },
        { "Boots", "ui.beta.slot.boots" },
        { "Cancelled", "ui.tradepost.vocabulary.cancelled" },
        { "Casting Speed", "ui.tradepost.vocabulary.casting.speed" },
        { "Chaos", "ui.difficulty.element.chaos" },
        { "Chaos Damage", "items.mods.chaosdamage" },
        { "Chaos Resistance", "ui.tradepost.vocabulary.chaos.resistance" },
        { "Chest", "ui.inspection.slot.chest" },
        { "Class", "ui.inspection.class" },
        { "Common", "item.rarity.common" },
        { "Consumables", "ui.playerstats.account.group.consumables" },
        { "Cooldown Reduction", "ui.tradepost.vocabulary.cooldown.reduction" },
        { "Corrupted only", "ui.tradepost.vocabulary.corrupted.only" },
        { "Corruption", "ui.tradepost.vocabulary.corruption" },
        { "Critical Chance", "ui.autogen.CriticalChance" },
        { "Critical Damage", "ui.autogen.CriticalDamage" },
        { "Defense", "ui.beta.stat.def" },
        { "Dexterity", "ui.stat.name.dex" },
        { "Dodge Chance", "generic.stats.7" },
        { "Elemental", "ui.tradepost.vocabulary.elemental" },
        { "Elemental damage", "ui.tradepost.vocabulary.elemental.damage" },
        { "Enchant", "ui.tradepost.vocabulary.enchant" },
        { "Epic", "ui.guild.achievements.rarity.epic" },
        { "Exclude myself", "ui.exclude.myself" },
        { "Experience Bonus", "ui.tradepost.vocabulary.experience.bonus" },
        { "Expired", "ui.tradepost.vocabulary.expired" },
        { "F. T. Cloth", "ui.tradepost.vocabulary.f.t.cloth" },
        { "F. T. Leather", "ui.tradepost.vocabulary.f.t.leather" },
        { "F. T. Metal", "ui.tradepost.vocabulary.f.t.metal" },
        { "F. T. Off Hand", "ui.tradepost.vocabulary.f.t.off.hand" },
        { "F. T. Palladium", "ui.tradepost.vocabulary.f.t.palladium" },
        { "F. T. Weapon", "ui.tradepost.vocabulary.f.t.weapon" },
        { "F2P", "ui.tradepost.vocabulary.f2p" },
        { "Filled", "ui.tradepost.vocabulary.filled" },
        { "Fine", "ui.tradepost.vocabulary.fine" },
        { "Fire", "ui.difficulty.element.fire" },
        { "Fire Damage", "items.mods.firedamage" },
        { "Fire Resistance", "ui.tradepost.vocabulary.fire.resistance" },
        { "Gloves", "ui.beta.slot.gloves" },
        { "Gold Drop Bonus", "ui.autogen.GoldDropBonus" },
        { "Gold V.I.P", "ui.tradepost.vocabulary.gold.v.i.p" },
        { "Gypsum", "ui.tradepost.vocabulary.gypsum" },
        { "HP Potions", "ui.tradepost.vocabulary.hp.potions" },
        { "Health", "ui.playerstats.v3.health" },
        { "Health Regeneration", "ui.tradepost.vocabulary.health.regeneration" },
        { "Health on Kill", "ui.tradepost.vocabulary.health.on.kill" },
        { "Helmet", "ui.beta.slot.helmet" },
        { "Hunter", "ui.beta.class.hunter" },
        { "Ice", "ui.difficulty.element.ice" },
        { "Ice Damage", "items.mods.icedamage" },
        { "Ice Resistance", "ui.tradepost.vocabulary.ice.resistance" },
        { "Intelligence", "ui.stat.name.int" },
        { "Item Drop Chance", "ui.tradepost.vocabulary.item.drop.chance" },
        { "Item part", "ui.tradepost.vocabulary.item.part" },
        { "Jade", "ui.tradepost.vocabulary.jade" },
        { "Jewels", "ui.jewels" },
        { "Lazuli", "ui.tradepost.vocabulary.lazuli" },
        { "Left Hand", "item.useas.lefthand" },
        { "Legendary", "ui.guild.achievements.rarity.legendary" },
        { "Level", "ui.quests.v3.level" },
        { "Level · high to low", "ui.tradepost.vocabulary.level.high.to.low" },
        { "Level · low to high", "ui.tradepost.vocabulary.level.low.to.high" },
        { "Luck", "ui.beta.stat.lck" },
        { "MP Potions", "ui.tradepost.vocabulary.mp.potions" },
        { "Magic Defense", "ui.stat.name.mdef" },
        { "Magical Damage", "generic.stats.2" },
        { "Magical Defense", "generic.stats.6" },
        { "Main Skills", "ui.tradepost.vocabulary.main.skills" },
        { "Mana", "ui.tradepost.vocabulary.mana" },
        { "Mana on Kill", "ui.tradepost.vocabulary.mana.on.kill" },
        { "Market", "ui.tradepost.vocabulary.market" },
        { "Masterwork", "ui.tradepost.vocabulary.masterwork" },
        { "Max level", "ui.tradepost.vocabulary.max.level" },
        { "Max price", "ui.tradepost.vocabulary.max.price" },
        { "Maximum Health", "ui.playerstats.full.maxhp" },
        { "Maximum Mana", "ui.playerstats.full.maxmp" },
        { "Min augment value", "ui.tradepost.vocabulary.min.augment.value" },
        { "Min base value", "ui.tradepost.vocabulary.min.base.value" },
        { "Min elemental damage", "ui.tradepost.vocabulary.min.elemental.damage" },
        { "Min level", "ui.tradepost.vocabulary.min.level" },
        { "Min price", "ui.tradepost.vocabulary.min.price" },
        { "Min resistance %", "ui.tradepost.vocabulary.min.resistance" },
        { "Min upgrade", "ui.tradepost.vocabulary.min.upgrade" },
        { "Movement Speed", "ui.tradepost.vocabulary.movement.speed" },
        { "Myself", "ui.tradepost.vocabulary.myself" },
        { "Necklace", "ui.beta.slot.neck" },
        { "Neutral", "ui.tradepost.vocabulary.neutral" },
        { "None", "ui.playerstats.source.none" },
        { "Not corrupted", "ui.tradepost.vocabulary.not.corrupted" },
        { "Offline", "ui.offline.nocolor" },
        { "Online", "ui.online.nocolor" },
        { "Open", "ui.tradepost.vocabulary.open" },
        { "Others", "ui.autogen.Others" },
        { "Paladin", "ui.beta.class.paladin" },
        { "Pants", "ui.beta.slot.pants" },
        { "Part", "ui.inventory.sort.part" },
        { "Pays", "ui.tradepost.vocabulary.pays" },
        { "Pays each · high to low", "ui.tradepost.vocabulary.pays.each.high.to.low" },
        { "Pays each · low to high", "ui.tradepost.vocabulary.pays.each.low.to.high" },
        { "Physical Damage", "generic.stats.0" },
        { "Physical Defense", "ui.stat.name.def" },
        { "Platinum", "ui.leaderboard.board.questladder.platinum" },
        { "Platinum V.I.P", "ui.tradepost.vocabulary.platinum.v.i.p" },
        { "Poison", "ui.status.poison" },
        { "Poison Damage", "items.mods.poisondamage" },
        { "Poison Resistance", "ui.tradepost.vocabulary.poison.resistance" },
        { "Poor", "ui.tradepost.vocabulary.poor" },
        { "Quality", "ui.beta.quality" },
        { "Rare", "ui.guild.achievements.rarity.rare" },
        { "Rarity", "ui.inventory.sort.rarity" },
        { "Reflect Damage", "ui.tradepost.vocabulary.reflect.damage" },
        { "Resistance", "ui.playerstats.v3.resistance" },
        { "Right Hand", "item.useas.righthand" },
        { "Ring", "ui.inspection.slot.compact.ring" },
        { "Sapphire", "ui.tradepost.vocabulary.sapphire" },
        { "Secondary Skills", "ui.tradepost.vocabulary.secondary.skills" },
        { "Seller status", "ui.tradepost.vocabulary.seller.status" },
        { "Siderite", "ui.tradepost.vocabulary.siderite" },
        { "Silver", "ui.leaderboard.board.questladder.silver" },
        { "Silver V.I.P", "ui.tradepost.vocabulary.silver.v.i.p" },
        { "Soul", "ui.difficulty.element.soul" },
        { "Soul Damage", "items.mods.souldamage" },
        { "Soul Resistance", "ui.tradepost.vocabulary.soul.resistance" },
        { "Specific augment", "ui.tradepost.vocabulary.specific.augment" },
        { "Stamina", "ui.stat.name.sta" },
        { "Standard", "ui.tradepost.vocabulary.standard" },
        { "Stats", "ui.inspection.stats" },
        { "Strength", "ui.stat.name.str" },
        { "Supreme", "ui.tradepost.vocabulary.supreme" },
        { "Teleport Stones", "ui.tradepost.vocabulary.teleport.stones" },
        { "Temper hits", "ui.tradepost.vocabulary.temper.hits" },
        { "Temper tier", "ui.tradepost.vocabulary.temper.tier" },
        { "Tempered modifier", "ui.tradepost.vocabulary.tempered.modifier" },
        { "Tier I or higher", "ui.tradepost.vocabulary.tier.i.or.higher" },
        { "Tier II or higher", "ui.tradepost.vocabulary.tier.ii.or.higher" },
        { "Tier III", "ui.tradepost.vocabulary.tier.iii" },
        { "Time left · low to high", "ui.tradepost.vocabulary.time.left.low.to.high" },
        { "Training: Agility", "ui.tradepost.vocabulary.training.agility" },
        { "Training: Defense", "ui.tradepost.vocabulary.training.defense" },
        { "Training: Dexterity", "ui.tradepost.vocabulary.training.dexterity" },
        { "Training: Intelligence", "ui.tradepost.vocabulary.training.intelligence" },
        { "Training: Magic Defense", "ui.tradepost.vocabulary.training.magic.defense" },
        { "Training: Stamina", "ui.tradepost.vocabulary.training.stamina" },
        { "Training: Strength", "ui.tradepost.vocabulary.training.strength" },
        { "Training: Wisdom", "ui.tradepost.vocabulary.training.wisdom" },
        { "Transcendent", "ui.tradepost.vocabulary.transcendent" },
        { "Uncommon", "ui.guild.achievements.rarity.uncommon" },
        { "Upgrade", "ui.autogen.Upgrade" },
        { "Usable by me", "ui.tradepost.vocabulary.usable.by.me" },
        { "Wanted · high to low", "ui.tradepost.vocabulary.wanted.high.to.low" },
        { "Warrior", "ui.beta.class.warrior" },
        { "Weapon element", "ui.tradepost.vocabulary.weapon.element" },
        { "Weapons", "ui.tradepost.vocabulary.weapons" },
        { "Wisdom", "ui.stat.name.wis" },
        { "Wizard", "ui.beta.class.wizard" },
        { "Yes", "ui.tradepost.vocabulary.yes" },
        { "above", "ui.tradepost.vocabulary.above" },
        { "below", "ui.tradepost.vocabulary.below" },
    };

    /// <summary>
    /// Translates one of the dictionary's English labels, using that label as its own fallback. The
    /// dictionary uses the default string comparer, so matching is exact and case-sensitive. "All
    /// Resistances" and "All resistances" are separate entries with separate keys, and "gold" or
    /// "Gold " finds no entry. None of the entries has whitespace at either end, so when a key is
    /// found, Get's padding step adds nothing and the result is the trimmed translation. An id that
    /// has no entry comes back exactly as given.
    /// </summary>
    public static string Vocabulary(string id)
    {
        // Receives the translation key when TryGetValue finds the id.
        string key;
        // The null check comes first because Dictionary.TryGetValue throws ArgumentNullException
        // for a null key. With the check, a null id is simply returned as null. Because &&
        // short-circuits, the lookup and Get run only for non-null ids that are present in Keys.
        return id != null && Keys.TryGetValue(id, out key) ? Get(key, id) : id;
    }
}
