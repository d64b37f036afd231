/*
 * Defines the records and fixed rules of a player trade post: requests, listings, buy orders,
 * mail, search queries, results and account state, plus the static TradePostRules. A search's
 * filter state is an int array parallel to Filters. Each slot holds the chosen option index, or a
 * typed number for filters without options, and is found by key through FilterIndex.
 * FilterDisabled, ActiveFilters, MinLevel and MaxLevel read that array. The same rules compute
 * listing fees, sale tax, median-based price warnings and significant-digit rounding, and build
 * display text through TradePostText. Item helpers map Item and InventoryItem data onto the table
 * rows and apply the visibility gates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

public sealed class TradePostRequest
{
    public string Kind, Id, Json, Note;
    public int Seq, ItemUid, ItemId, Upgrade, Quality, Price, RateBp;
    public int Page;
    public long ListingId;
    public bool Premium;
}

public static class TradePostRules
{
    /// <summary>
    /// Also the per-item step in PremiumBp, so each matching part raises the premium rate by 50
    /// basis points.
    /// </summary>
    public const int PageSize = 50;
    public const int NameLimit = 200;
    public const int MessageMax = 17;
    public const int OrderNoteMax = 40;
    public const int PriceDigits = 9;
    /// <summary>
    /// Ceiling of the normal fee: a 500,000 price would owe 15,000 at 3% and pays 10,000.
    /// </summary>
    public const int NormalFeeMax = 10_000;
    public const int ActionsPerMinute = 20;
    public const int HistoryMin = 5;
    public const int WarnMinSales = 10;
    public const float NormalFeePct = 0.03f;
    /// <summary>
    /// Multipliers of the recent median sale price that WarnDirection compares against.
    /// </summary>
    public const float WarnLow = 0.05f, WarnHigh = 20f;
    public const long IntMax = int.MaxValue;
    public const int GUILD_EGG_ID = 29322;

    /// <summary>
    /// Per-tier allowances; Tax is a fraction of the gross applied by Tax(), and 240 Hours shows as
    /// "10 d" through HoursText.
    /// </summary>
    public sealed class Tier
    {
        public string Name;
        public int Listings, Orders, Qty, Hours;
        public float Tax;
    }

    /// <summary>
    /// Row 0 is the fallback that TierOf returns for any unmatched name.
    /// </summary>
    public static readonly Tier[] Tiers = {
        new Tier { Name = "F2P",      Listings = 5,  Orders = 2, Qty = 5,  Hours = 240, Tax = .10f },
        new Tier { Name = "Silver",   Listings = 10, Orders = 4, Qty = 10, Hours = 240, Tax = .08f },
        new Tier { Name = "Gold",     Listings = 20, Orders = 8, Qty = 20, Hours = 240, Tax = .06f },
        new Tier { Name = "Platinum", Listings = 40, Orders = 15, Qty = 30, Hours = 240, Tax = .04f },
    };

    /// <summary>
    /// Exact, case-sensitive match on Name; a null or unknown name yields the F2P row.
    /// </summary>
    public static Tier TierOf(string name) => Tiers.FirstOrDefault(t => t.Name == name) ?? Tiers[0];

    /// <summary>
    /// Indexed by the value RarityOf returns; RarityInk uses the same row order.
    /// </summary>
    public static readonly string[] Rarity = { "Common", "Uncommon", "Rare", "Epic", "Legendary" };

    /** Rarity colours: white, green, blue, purple and gold. */
    public static readonly Color[] RarityInk =
    {
        (Color)new Color32(216, 225, 231, 255),
        (Color)new Color32(115, 212, 162, 255),
        (Color)new Color32(120, 191, 252, 255),
        (Color)new Color32(205, 162, 238, 255),
        (Color)new Color32(241, 194, 121, 255),
    };

    /// <summary>
    /// Indexed by QualityTier, from Poor at 0 to Transcendent at 6.
    /// </summary>
    public static readonly string[] Quality =
        { "Poor", "Standard", "Fine", "Masterwork", "Supreme", "Ascendant", "Transcendent" };

    /** Item part, 13 rows; everything else is grouped under "Others". */
    public static readonly string[] Parts =
    {
        "Right Hand", "Left Hand", "Helmet", "Belt", "Chest",
        "Gloves", "Pants", "Boots", "Necklace", "Ring",
        "HP Potions", "MP Potions", "Others",
    };

    /** Require-class filter. */
    public static readonly string[] Classes = { "Any", "Warrior", "Paladin", "Hunter", "Wizard" };

    /// <summary>
    /// Only membership matters here, through IsPremium.
    /// </summary>
    public static readonly int[] PremiumFilterIds =
        { 4013, 29102, 4012, 29101, 4011, 29100, 4010 };

    /** Augment mod names, index = modification type. */
    public static readonly string[] ModNames =
    {
        "", "Strength", "Dexterity", "Intelligence", "Wisdom", "Stamina",
        "Defense", "Magic Defense", "Maximum Health", "Maximum Mana",
        "Dodge Chance", "Reflect Damage", "Attack Speed", "Health Regeneration",
        "Health on Kill", "Mana on Kill", "Critical Chance", "Critical Damage",
        "Movement Speed", "Casting Speed", "Item Drop Chance", "Gold Drop Bonus",
        "Experience Bonus", "Cooldown Reduction", "Agility", "Fire Damage",
        "Ice Damage", "Poison Damage", "Blood Damage", "Chaos Damage",
        "Soul Damage", "Fire Resistance", "Ice Resistance", "Poison Resistance",
        "Blood Resistance", "Chaos Resistance", "Soul Resistance", "All Resistances",
        "Training: Strength", "Training: Dexterity", "Training: Intelligence",
        "Training: Stamina", "Training: Wisdom", "Training: Defense",
        "Training: Magic Defense", "Training: Agility",
    };

    /** Augment mod ids. */
    public static readonly int[] AugIds =
        Enumerable.Range(1, 24).Concat(Enumerable.Range(38, 8)).ToArray();

    /** Temper mod ids. */
    public static readonly int[] TemperIds =
        Enumerable.Range(1, 24).Concat(Enumerable.Range(25, 13)).Concat(Enumerable.Range(38, 8)).ToArray();

    /** Gem ids: item.enchants 1..5 (Lazuli..Gypsum). */
    public static readonly string[] Enchants = { "Lazuli", "Jade", "Sapphire", "Siderite", "Gypsum" };

    /** Element ids 0..6; id 7 is "All resistances". */
    public static readonly string[] ElementNames =
        { "Neutral", "Fire", "Ice", "Poison", "Blood", "Chaos", "Soul" };

    /// <summary>
    /// Feeds the "Base stat" filter, where option k is BaseNames[k-1] because "Any" takes slot 0.
    /// </summary>
    private static readonly string[] BaseNames =
    {
        "Physical Damage", "Critical Chance", "Magical Damage",
        "Health", "Mana", "Physical Defense", "Magical Defense",
        "Dodge Chance", "Luck",
    };

    /** Search min/max level options. */
    private static readonly string[] Levels = { "1", "10", "20", "30", "40", "50", "60", "70", "80", "90", "100", "110", "150" };

    /** Filter bar tabs. */
    public static readonly string[] FilterTabs = { "Item", "Augments", "Stats", "Market" };

    /// <summary>
    /// One filter definition; a null Options means the slot stores a typed number, not an option
    /// index, and Default is the slot value that counts as unset.
    /// </summary>
    public sealed class Filter
    {
        public string Key, Group;
        public string[] Options;
        public int Default;
        public bool New;
    }

    /// <summary>
    /// Order fixes slot positions in every filter array, so reordering changes what stored arrays
    /// mean and shifts the Item part indices FilterDisabled tests (8, 16 and 17). Max level
    /// defaults to Levels.Length, its trailing "Any". In "Specific augment", option k is
    /// ModNames[AugIds[k-1]].
    /// </summary>
    public static readonly Filter[] Filters =
    {
        // Item
        F("Min level", Levels, 0, "Item"),
        F("Max level", Levels.Concat(new[] { "Any" }).ToArray(), Levels.Length, "Item"),
        F("Class", Classes, 0, "Item"),
        F("Item part", new[] { "Any", "Right Hand", "Left Hand", "Helmet", "Belt", "Chest",
                "Gloves", "Pants", "Boots", "Necklace", "Ring", "HP Potions", "MP Potions",
                "Consumables", "Teleport Stones", "Jewels", "Main Skills", "Secondary Skills",
                "F. T. Weapon", "F. T. Off Hand", "F. T. Cloth", "F. T. Leather",
                "F. T. Metal", "F. T. Palladium", "Others" }, 0, "Item"),
        F("Rarity", With("Any", Rarity), 0, "Item"),
        F("Quality", With("Any", Quality), 0, "Item"),
        F("Min upgrade", With("Any", Enumerable.Range(1, 15).Select(n => "+" + n)), 0, "Item", isNew: true),
        F("Usable by me", new[] { "Any", "Yes" }, 0, "Item", isNew: true),
        F("Premium item", new[] { "None", "Any", "2800 Gems", "Platinum V.I.P", "1050 Gems",
            "Gold V.I.P", "420 Gems", "Silver V.I.P", "100 Gems" }, 0, "Item"),
        // Augments
        F("Augments", new[] { "Any amount", "At least 1", "At least 2", "At least 3" }, 0, "Augments"),
        F("Specific augment", With("Any augment", AugIds.Select(id => ModNames[id])), 0, "Augments"),
        F("Min augment value", null, 0, "Augments", isNew: true),
        F("Tempered modifier", With("Any", TemperIds.Select(id => ModNames[id])), 0, "Augments", isNew: true),
        F("Temper hits", new[] { "Any", "At least 1", "At least 2", "At least 3", "At least 4" }, 0, "Augments", isNew: true),
        F("Temper tier", new[] { "Any", "Tier I or higher", "Tier II or higher", "Tier III" }, 0, "Augments", isNew: true),
        // Stats
        F("Base stat", With("Any", BaseNames), 0, "Stats", isNew: true),
        F("Min base value", null, 0, "Stats", isNew: true),
        F("Elemental damage", With("Any", With("Any element", ElementNames.Skip(1))), 0, "Stats", isNew: true),
        F("Min elemental damage", null, 0, "Stats", isNew: true),
        F("Resistance", With("Any", With("Any element", ElementNames.Skip(1).Concat(new[] { "All resistances" }))), 0, "Stats", isNew: true),
        F("Min resistance %", null, 0, "Stats", isNew: true),
        F("Weapon element", With("Any", ElementNames), 0, "Stats", isNew: true),
        F("Enchant", With("Any", Enchants), 0, "Stats"),
        F("Corruption", new[] { "Any", "Corrupted only", "Not corrupted" }, 0, "Stats"),
        // Market
        F("Min price", null, 0, "Market", isNew: true),
        F("Max price", null, 0, "Market"),
        F("Seller", new[] { "Exclude myself", "Any", "Myself" }, 0, "Market"),
        F("Seller status", new[] { "Any", "Offline", "Online" }, 0, "Market"),
    };
    /// <summary>
    /// Child filter mapped to its parent; the chain is followed recursively, so "Min augment value"
    /// needs both "Specific augment" and "Augments" set.
    /// </summary>
    private static readonly Dictionary<string, string> Needs = new() {
        // Greyed until its parent is used.
        { "Specific augment", "Augments" },
        { "Min augment value", "Specific augment" },
        { "Min base value", "Base stat" },
        { "Min elemental damage", "Elemental damage" },
        { "Min resistance %", "Resistance" },
    };
    /** Options hidden from the picker. */
    private static readonly string[] HiddenOptions = { "Main Skills", "Secondary Skills" };
    /// <summary>
    /// Reports whether a filter is greyed out for the given state array; the key must exist in
    /// Filters.
    /// </summary>
    public static bool FilterDisabled(int[] f, string key)
    {
        int part = f[FilterIndex("Item part")];
        // Class stays usable for Item part 0 (Any), 1 to 8 (Right Hand to Boots) and 16 or 17, the
        // value of MessageMax, which are the skill options; necklaces, rings, potions and the rest
        // turn it off.
        if (key == "Class" && part > 8 && part != 16 && part != MessageMax) return true;
        // A child is off while its parent sits at option 0 or is itself disabled.
        if (Needs.TryGetValue(key, out var need) && (f[FilterIndex(need)] == 0 || FilterDisabled(f, need))) return true;
        var def = Filters[FilterIndex(key)];
        // Once a premium item is chosen, every non-Market filter turns off except the premium
        // picker itself.
        return f[FilterIndex("Premium item")] > 0 && def.Group != "Market" && key != "Premium item";
    }
    /// <summary>
    /// A sort index s packs key and direction: key SortKeys[s / 2], even s ascending, odd
    /// descending.
    /// </summary>
    public static readonly string[] SortKeys =
        { "Price", "Level", "Rarity", "Quality", "Part", "Upgrade", "Augments", "Elemental", "Temper hits", "Time left" };
    public static readonly string[] OrderSorts = { "Pays each · high to low", "Pays each · low to high",
        "Level · high to low", "Level · low to high", "Time left · low to high", "Wanted · high to low" };
    /// <summary>
    /// Example: s = 3 gives "Rarity · high to low".
    /// </summary>
    public static string SortName(int s) => TradePostText.Format("ui.tradepost.sort.direction", "{0} · {1}", TradePostText.Vocabulary(SortKeys[s / 2]), s % 2 == 0 ? TradePostText.Get("ui.tradepost.sort.ascending", "low to high") : TradePostText.Get("ui.tradepost.sort.descending", "high to low"));
    public static string SortShort(int s) => TradePostText.Vocabulary(SortKeys[s / 2]) + (s % 2 == 0 ? " ↑" : " ↓");
    /// <summary>
    /// Indices follow OrderSorts: 0 and 1 Pays, 2 and 3 Level, 4 Time left, 5 Wanted; 0, 2 and 5
    /// are the high-to-low ones and get the down arrow.
    /// </summary>
    public static string OrderSortShort(int s) => TradePostText.Vocabulary((s < 2 ? "Pays" : s < 4 ? "Level" : s == 4 ? "Time left" : "Wanted")) + (s is 0 or 2 or 5 ? " ↓" : " ↑");
    /// <summary>
    /// Skips "Poor", so option k here is Quality[k].
    /// </summary>
    public static readonly string[] MinQualityOptions = With("Any", Quality.Skip(1));
    public static readonly string[] MinModsOptions = { "Any", "At least 1", "At least 2", "At least 3" };
    /// <summary>
    /// Option k is ModNames[AugIds[k-1]], the same mapping as the "Specific augment" filter.
    /// </summary>
    public static readonly string[] AugTypeOptions = With("Any type", AugIds.Select(id => ModNames[id]));
    /** Upgrade +1..+15, like the listing's minimum upgrade. */
    public static readonly string[] MinUpgradeOptions = With("Any", Enumerable.Range(1, 15).Select(n => "+" + n));
    /** Filters that apply to order search. */
    public static readonly string[] OrderFilterKeys = { "Min level", "Max level", "Class", "Item part", "Premium item" };
    public static int BagCap = 40;
    /// <summary>
    /// Linear scan by key; an unknown key gives -1, and indexing a state array with it throws.
    /// </summary>
    public static int FilterIndex(string key) => Array.FindIndex(Filters, f => f.Key == key);
    private static Filter F(string key, string[] options, int def, string group, bool isNew = false) =>
        new() { Key = key, Options = options, Default = def, Group = group, New = isNew };
    private static string[] With(string first, IEnumerable<string> rest) =>
        new[] { first }.Concat(rest).ToArray();
    /// <summary>
    /// Returns original indices rather than compacting, so a stored selection keeps its meaning;
    /// for Item part, 16 and 17 are left out.
    /// </summary>
    public static int[] ShownOptions(Filter def) =>
        Enumerable.Range(0, def.Options.Length).Where(i => !HiddenOptions.Contains(def.Options[i])).ToArray();
    /// <summary>
    /// The tab a filter shows under. With a premium item chosen, only Market filters still apply,
    /// so the premium picker joins them there.
    /// </summary>
    public static string GroupFor(Filter f, bool premium) => premium && f.Key == "Premium item" ? "Market" : f.Group;
    /// <summary>
    /// Builds a new array on each call, so objects that take it as their initial filters don't
    /// share state.
    /// </summary>
    public static int[] DefaultFilters() => Filters.Select(f => f.Default).ToArray();
    /// <summary>
    /// Lists "Key: value" labels for slots that differ from their default, optionally limited to
    /// the given keys (such as OrderFilterKeys); typed-number filters show the number with group
    /// separators.
    /// </summary>
    public static List<string> ActiveFilters(int[] f, IEnumerable<string> keys = null)
    {
        var names = new List<string>();
        foreach (var d in Filters)
            if ((keys == null || keys.Contains(d.Key)) && f[FilterIndex(d.Key)] != d.Default)
                names.Add(TradePostText.Vocabulary(d.Key) + ": " + (d.Options != null ? TradePostText.Vocabulary(d.Options[f[FilterIndex(d.Key)]]) : N(f[FilterIndex(d.Key)])));
        return names;
    }
    /// <summary>
    /// Maps the option index back to its level: option 3 gives 30.
    /// </summary>
    public static int MinLevel(int[] f) => int.Parse(Levels[f[FilterIndex("Min level")]]);
    public static int MaxLevel(int[] f)
    {
        int v = f[FilterIndex("Max level")];
        // The extra "Any" option sits at index Levels.Length and means no upper bound.
        return v < Levels.Length ? int.Parse(Levels[v]) : int.MaxValue;
    }

    /// <summary>
    /// Rounds amount × pct, clamps it to max, then raises it to at least 1, so any positive amount
    /// is charged. Example: price 10 at 3% is 0.3, rounds to 0 and is charged 1. Prices for which
    /// NormalFeeRoundsToZero is true still pay 1 through Fee.
    /// </summary>
    public static int PctOf(long amount, float pct, long max = long.MaxValue)
        => amount <= 0 ? 0 : (int)Math.Max(1, Math.Min(max, Mathf.RoundToInt(amount * pct)));

    /// <summary>
    /// Basis points: 1000 (10%) plus 50 per same-part item, capped at 5000; 3 same parts give 1150,
    /// and the cap is reached at 80.
    /// </summary>
    public static int PremiumBp(int sameParts) => Math.Min(5000, 1000 + PageSize * sameParts);
    /// <summary>
    /// Caps the premium fee at 150 gold per basis point: 1000 bp allows 150,000 and 5000 bp allows
    /// 750,000. Fee applies bp / 10,000 as the rate, so 1150 bp on a 200,000 price owes 23,000.
    /// </summary>
    public static int PremiumMax(int bp) => 150_000 * bp / 1000;
    /** Normal fee is 3%, capped at NormalFeeMax. */
    public static int Fee(int price, bool premium, int bp) => premium
        ? PctOf(price, bp / 10_000f, PremiumMax(bp))
        : PctOf(price, NormalFeePct, NormalFeeMax);
    /** True when the 3% normal fee rounds to nothing on this price. */
    public static bool NormalFeeRoundsToZero(int price) => price > 0 && Mathf.RoundToInt(price * NormalFeePct) == 0;

    /// <summary>
    /// Uncapped, unlike the fees: a 1,000 sale at the F2P 10% rate pays 100.
    /// </summary>
    public static int Tax(int gross, Tier tier) => PctOf(gross, tier.Tax);
    public static int OrderFee(long reserved) => TradeRules.OrderFee(reserved);

    /// <summary>
    /// Rounds to the given number of significant digits, half away from zero: 45 678 with 3 gives
    /// 45 700.
    /// </summary>
    public static long RoundSig(long value, int digits)
    {
        // Divides by growing powers of ten until the digits fit, rounds, then scales back.
        // Example: 999 with 2 digits uses scale 10, rounds 99.9 to 100 and returns 1,000, one
        // digit longer than the input. Zero returns 0.
        long scale = 1;
        while (Math.Abs(value) / scale >= (long)Math.Pow(10, digits)) scale *= 10;
        return (long)Math.Round((double)value / scale, MidpointRounding.AwayFromZero) * scale;
    }
    public static int Median(int[] sales)
    {
        // Sorts a copy, so the caller's array keeps its order; callers here pass at least
        // WarnMinSales values, as an empty array would fail on the even branch.
        var s = sales.OrderBy(v => v).ToArray();
        int n = s.Length;
        if (n % 2 == 1) return s[n / 2];
        // Summed as long so two large int prices can't overflow.
        long sum = (long)s[n / 2 - 1] + s[n / 2];
        long r = sum / 2;
        // Rounds a .5 midpoint to the even neighbour: 3 and 4 sum to 7, r is 3 (odd) and becomes
        // 4; 4 and 5 sum to 9, r is 4 (even) and stays. Negative sums step away from zero the same
        // way.
        if (sum % 2 != 0 && r % 2 != 0) r += sum > 0 ? 1 : -1;
        return (int)r;
    }

    /** Price warning vs the median (min 10 sold, 0.05/20). */
    public static string WarnDirection(int[] sales, int price)
    {
        // Needs at least ten sales and a positive price; otherwise no warning.
        if (sales == null || sales.Length < WarnMinSales || price <= 0) return null;
        int med = Median(sales);
        // With a median of 1,000, prices under 50 warn "below" and prices over 20,000 warn
        // "above".
        if (price < med * WarnLow) return TradePostText.Vocabulary("below");
        if (price > med * WarnHigh) return TradePostText.Vocabulary("above");
        return null;
    }

    /// <summary>
    /// Uses the current culture's group separator.
    /// </summary>
    public static string N(long n) => n.ToString("N0");
    /// <summary>
    /// Takes a fraction: 0.035 shows as "3.5%".
    /// </summary>
    public static string Pct(float v) => (v * 100f).ToString("0.##", CultureInfo.InvariantCulture) + "%";
    /// <summary>
    /// Takes basis points: 1150 shows as "11.5%".
    /// </summary>
    public static string BpText(int bp) => (bp / 100f).ToString("0.##", CultureInfo.InvariantCulture) + "%";
    /// <summary>
    /// Whole days from one week up, truncated: 72 shows "72 h", 200 shows "8 d".
    /// </summary>
    public static string HoursText(int h) => h < 168 ? h + " h" : h / 24 + " d";
    public static string TimeLeft(float h)
    {
        if (h <= 0) return TradePostText.Get("ui.tradepost.text.ended", "Ended");
        // Floors each unit: 47.9 shows "47h left" and 50 shows "2d left".
        return h < 1 ? TradePostText.Format("ui.tradepost.time.short", "<1h left") :
               h < 48 ? TradePostText.Format("ui.tradepost.time.hours", "{0}h left", Mathf.FloorToInt(h)) :
               TradePostText.Format("ui.tradepost.time.days", "{0}d left", Mathf.FloorToInt(h / 24f));
    }

    /** Quality bands (0-4 poor, 5-19 standard, ...). */
    public static int QualityTier(int q) => q > 80 ? 6 : q > 64 ? 5 : q > 49 ? 4 : q > 34 ? 3 : q > 19 ? 2 : q > 4 ? 1 : 0;
    /// <summary>
    /// 0 up to quality 80, then 31 at 81, rising by one per point.
    /// </summary>
    public static int RebirthFor(int q) => q > 80 ? 30 + q - 80 : 0;
    /** "Right Hand" -> "Weapons". */
    public static string PartLabel(string part) => TradePostText.Vocabulary(part == "Right Hand" ? "Weapons" : part);
    public static bool IsPremium(int id) => Array.IndexOf(PremiumFilterIds, id) >= 0;

    public static bool IsPotion(Item def) => def != null && (def.useAs == Item.UseAs.HPPotion || def.useAs == Item.UseAs.MPPotion);
    /// <summary>
    /// useAs is capped at 12, the last row of Parts ("Others"); a null definition also maps there.
    /// </summary>
    public static int PartOf(Item def) => def == null ? 12 : Math.Min(12, (int)def.useAs);
    /// <summary>
    /// Index into Classes of the first required class; no requirement or an unmatched name gives 0,
    /// "Any".
    /// </summary>
    public static int ClassOf(Item def) => def?.requiredClass == null || def.requiredClass.Length == 0 ? 0 : Math.Max(0, Array.IndexOf(Classes, def.requiredClass[0].ToString()));
    /** Rarity row from the item's rarity colour. */
    public static int RarityOf(InventoryItem i)
    {
        if (i == null) return 0;
        // The item's colour is computed from upgrade, augment count and id, then matched against
        // the reference colours for upgrades 1, 7, 10 and 13 with no augments.
        Color c = ArmoryColorHelper.GetItemRarityColor(i.itemUpgrade, Augments(i), i.itemID);
        int[] bands = { 0, 1, 7, 10, 13 };
        int r = 0;
        // Starts at b = 1, so bands[0] is never compared; the last matching band wins, and no
        // match leaves 0 (Common). A colour equal to the upgrade-7 reference gives 2 (Rare).
        for (int b = 1; b < bands.Length; b++) if (c == ArmoryColorHelper.GetItemRarityColor(bands[b], 0, 0)) r = b;
        return r;
    }
    /// <summary>
    /// Null item or null mod list counts as 0.
    /// </summary>
    public static int Augments(InventoryItem i) => i?.itemMods?.Count ?? 0;
    /** Release gates applied to these items. */
    public static bool Shown(int id, bool staff)
        => OwnShown(id, staff) && BundleShown(id);
    /// <summary>
    /// &amp;&amp; binds tighter than ||: staff skip both the release check and the guild egg check,
    /// but never the parked or hidden checks. Others also need
    /// GuildQuestView.ShowGuildEggPresentation when the id is GUILD_EGG_ID.
    /// </summary>
    public static bool OwnShown(int id, bool staff) =>
        !PvpEquipment.IsParked(id) && !OrbRewardRules.IsHidden(id)
        && (staff || LaunchRelease.IsReleasedItem(id) && (id != GUILD_EGG_ID || GuildQuestView.ShowGuildEggPresentation));

    /// <summary>
    /// Non-bundles always pass; bundles pass only while the "bundles_v1" feature is enabled.
    /// </summary>
    public static bool BundleShown(int id) =>
        !MaterialBoxes.TryGetBundle(id, out _) || OrbRewardFeatureState.IsEnabled("bundles_v1");

    public static string SeedSummary(int body, bool red, bool gold = false) => ItemInspectorBlocks.SeedKind(body) + " · " + TradePostText.Format("ui.minions.egg.item", "{0} Egg", ItemInspectorBlocks.SeedEgg(red, gold));
    /// <summary>
    /// Gold without red gives negative codes (body 3 gives -4); every other case packs body and red
    /// as body × 2 + red (body 3, red gives 7), so the two ranges can't collide for non-negative
    /// bodies.
    /// </summary>
    internal static int SeedVariant(int body, bool red, bool gold) => gold && !red ? -1 - body : body * 2 + (red ? 1 : 0);

    /// <summary>
    /// The lookup key doubles as the fallback text when no localization exists.
    /// </summary>
    public static string ItemName(int id) => ArmoryLocalizationHelper.LocalizeWithFallback("item.name." + id, "item.name." + id);
    /// <summary>
    /// Appends " +N" only for upgrades above zero.
    /// </summary>
    public static string ItemName(InventoryItem i) => ItemName(i.itemID) + (i.itemUpgrade > 0 ? " +" + i.itemUpgrade : "");
}

public sealed class TradeListing
{
    public long Id;
    public InventoryItem Item;
    public string Seller, Note = "";
    public bool Online, Own;
    /// <summary>
    /// Positive infinity compares later than any finite time.
    /// </summary>
    public double ExpiresAt = double.PositiveInfinity;
    public float Hours;
    public int Price;
    public bool Premium;
    public int FeePaid;
    public int Part, Level, Class;
}

public sealed class TradeOrder
{
    public long Id;
    public int ItemId;
    public int Part, Level, Class;
    public bool PremiumItem;
    /// <summary>
    /// Filled is counted against Qty.
    /// </summary>
    public int Qty, Filled, Price;
    public bool Online;
    public float Hours;
    public int MinQuality, MinMods, AugType, MinUpgrade;
    /** AugTypes when set, otherwise the single AugType (none when 0). */
    public int[] RequiredAugTypes => AugTypes == null || AugTypes.Length == 0 ? (AugType <= 0 ? Array.Empty<int>() : new[] { AugType }) : AugTypes;
    public int Mailed, Refunded, FeePaid;
    public string Buyer = "";
    public double ExpiresAt = double.PositiveInfinity;
    /// <summary>
    /// Empty by default, so RequiredAugTypes falls back to the single AugType, and to none when
    /// that is 0 or below.
    /// </summary>
    public int[] AugTypes = Array.Empty<int>();
    public string Status = "open", Note = "";
}

public sealed class TradeMail
{
    public long Id;
    public string From, Title, Text;
    public int Gold;
    public int AttachmentCount;
    public bool Unread;
    public long Link;
    /** Resolved in the client's language on read; `From`/`Title`/`Text`
     *  are the fallbacks. */
    public Func<string> ResolveFrom, ResolveTitle, ResolveText;
    /// <summary>
    /// Each read invokes the resolver again; a resolver that returns null falls back to the stored
    /// field.
    /// </summary>
    public string CurrentFrom => ResolveFrom?.Invoke() ?? From;
    public string CurrentTitle => ResolveTitle?.Invoke() ?? Title;
    public string CurrentText => ResolveText?.Invoke() ?? Text;
    public List<InventoryItem> Items = new();
}

/** Search inputs. */
public sealed class TradeQuery
{
    /** Null or empty = any item. */
    public int[] ItemIds;
    public int[] SeedVariants;
    public int Sort;
    public string Text = "";
    /// <summary>
    /// A fresh default array per query from DefaultFilters.
    /// </summary>
    public int[] Filters = TradePostRules.DefaultFilters();
    /// <summary>
    /// Pages are 1-based here and in the result records.
    /// </summary>
    public int Page = 1;
}

public sealed class TradeOrderQuery
{
    public int[] ItemIds;
    public int Sort;
    public string Text = "";
    public int[] Filters = TradePostRules.DefaultFilters();
    public int Page = 1;
    public bool MatchBag = true;
}

public sealed class TradeSearchResult
{
    public bool Failed, TooManyNames;
    public int Total;
    /** -1 when no name count is reported. */
    public int NameCount = -1, Pages = 1, Page = 1;
    public List<TradeListing> Rows = new();
}

public sealed class TradeOrderResult
{
    public bool Failed;
    public int Total, Pages = 1, Page = 1;
    public List<TradeOrder> Rows = new();
}

public sealed class TradeAccount
{
    public string Name = "", Vip = "F2P", BanText, ServerName = "";
    public bool MarketServer = true;
    public List<InventoryItem> Bag = new();
    public HashSet<int> Bound = new();
    public long Gold;
    public int Gems;
    public int Level, Rebirth, Class;
    /** Overrides the tier derived from Vip when set. */
    public TradePostRules.Tier Allowance;
    /// <summary>
    /// Recomputed on each read, so a later change to Vip takes effect unless Allowance is set.
    /// </summary>
    public TradePostRules.Tier Tier => Allowance ?? TradePostRules.TierOf(Vip);
}

public sealed class TradeQuote
{
    public int ItemUid, Part, Count;
    /// <summary>
    /// 1000 basis points, the same as PremiumBp with no same-part items.
    /// </summary>
    public int Bp = 1000;
    public string Error;
}

public sealed class TradeResult
{
    public bool Ok, Silent;
    public Func<string> ResolveMessage;
    /// <summary>
    /// A null resolver or a null result falls back to Message.
    /// </summary>
    public string CurrentMessage => ResolveMessage?.Invoke() ?? Message;
    public string Message = "";
    public long NewId;
}

/** A mutating request that is still settling. */
public sealed class TradeOp
{
    /** Call-time text; `Label`/`Message` are the fallbacks. */
    public Func<string> ResolveLabel, ResolveMessage;
    public string CurrentLabel => ResolveLabel?.Invoke() ?? Label;
    public string CurrentMessage => ResolveMessage?.Invoke() ?? Message;
    public string Id = "";
    public TradeOpKind Kind;
    public TradeOpState State;
    public long ListingId, OrderId;
    public int ItemUid;
    public InventoryItem Item;
    /** Gold held in escrow for this request; 0 when none. */
    public int Hold;
    public string Label = "", Message = "";
}
