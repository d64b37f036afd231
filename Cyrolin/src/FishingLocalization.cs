/// <summary>
/// Turns fishing data (species, rarities, hook ids, biome names, spot names and filter or sort
/// labels) into display text. Each method picks or builds a localization key and calls
/// ArmoryLocalizationHelper.LocalizeWithFallback with English text as the second argument. The
/// methods keep no state and can be called in any order; only SpotName calls another member, Biome.
/// Inputs that match no case come back differently per method: Rarity uses the enum name, Hook
/// gives a localized "Unknown Hook", HookHint gives an empty string, and Biome and Choice return
/// their input unchanged.
/// </summary>
public static class FishingLocalization
{
    /// <summary>
    /// The key is built from the species ID, so a species with ID 7 looks up "fish.name.7";
    /// DisplayName is the English default.
    /// </summary>
    public static string Name(FishSpecies species)
    {
        return ArmoryLocalizationHelper.LocalizeWithFallback("fish.name." + species.ID, species.DisplayName);
    }

    /// <summary>
    /// Uses the same ID-based key scheme as Name, with "fish.description." and LoreDescription as
    /// the default.
    /// </summary>
    public static string Description(FishSpecies species)
    {
        return ArmoryLocalizationHelper.LocalizeWithFallback("fish.description." + species.ID, species.LoreDescription);
    }

    public static string Rarity(FishRarity rarity)
    {
        return rarity switch
        {
            FishRarity.Common => ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.common", "Common"),
            FishRarity.Uncommon => ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.uncommon", "Uncommon"),
            FishRarity.Rare => ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.rare", "Rare"),
            FishRarity.Legendary => ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.legendary", "Legendary"),
            FishRarity.Mythic => ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.mythic", "Mythic"),
            _ => rarity.ToString()
        };
    }

    /// <summary>
    /// The id goes through FishingConfig.LegacyBaitToLureId before matching, so only ids that
    /// conversion turns into 1 to 4 get a named hook.
    /// </summary>
    public static string Hook(int id)
    {
        return FishingConfig.LegacyBaitToLureId(id) switch
        {
            1 => ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.iron.hook", "Iron Hook"),
            2 => ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.silver.hook", "Silver Hook"),
            3 => ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.platinum.hook", "Platinum Hook"),
            4 => ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.golden.hook", "Golden Hook"),
            _ => ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.unknown.hook", "Unknown Hook")
        };
    }

    /// <summary>
    /// Hook tiers 1 to 4 map to Common through Legendary in order, and no tier names Mythic.
    /// Unmatched ids yield an unlocalized empty string.
    /// </summary>
    public static string HookHint(int id)
    {
        return FishingConfig.LegacyBaitToLureId(id) switch
        {
            1 => ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.attracts.common.fish", "Attracts Common fish"),
            2 => ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.attracts.uncommon.fish", "Attracts Uncommon fish"),
            3 => ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.attracts.rare.fish", "Attracts Rare fish"),
            4 => ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.attracts.legendary.fish", "Attracts Legendary fish"),
            _ => ""
        };
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so "river" is returned as "river" without
    /// localization.
    /// </summary>
    public static string Biome(string biome)
    {
        return biome switch
        {
            "Any" => ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.any", "Any"),
            "River" => ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.river", "River"),
            "Ocean" => ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.ocean", "Ocean"),
            "CaveWater" => ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.cavewater", "CaveWater"),
            "Swamp" => ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.swamp", "Swamp"),
            "Frozen" => ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.frozen", "Frozen"),
            _ => biome
        };
    }

    public static string SpotName(string name, string biome)
    {
        // A given name is kept unless it is null, empty or exactly the English default pattern.
        // For example, "Old Pier" is kept, while "Ocean Fishing Spot" with biome "Ocean" is
        // rebuilt in the current language.
        if (!string.IsNullOrEmpty(name) && name != biome + " Fishing Spot") return name;
        // A null or empty biome is treated as "Any", giving "Any Fishing Spot" in English. The
        // localized template needs a {0} slot, which receives the localized biome.
        return string.Format(ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.spot.name", "{0} Fishing Spot"), Biome(string.IsNullOrEmpty(biome) ? "Any" : biome));
    }

    /// <summary>
    /// The rarity labels reuse the same keys as Rarity, so both methods show identical text for the
    /// same rarity.
    /// </summary>
    public static string Choice(string choice)
    {
        return choice switch
        {
            "All Rarities" => ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.all.rarities", "All Rarities"),
            "Common" => ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.common", "Common"),
            "Uncommon" => ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.uncommon", "Uncommon"),
            "Rare" => ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.rare", "Rare"),
            "Legendary" => ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.legendary", "Legendary"),
            "Mythic" => ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.mythic", "Mythic"),
            "All Fish" => ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.all.fish", "All Fish"),
            "Caught" => ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.caught", "Caught"),
            "Seen" => ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.seen", "Seen"),
            "Undiscovered" => ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.undiscovered", "Undiscovered"),
            "By Rarity" => ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.by.rarity", "By Rarity"),
            "By Name" => ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.by.name", "By Name"),
            "By Caught" => ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.by.caught", "By Caught"),
            "By Quality" => ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.by.quality", "By Quality"),
            _ => choice
        };
    }
}
