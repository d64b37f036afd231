using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>One skin set with everything the shop needs in one place: its pieces, what a class gets from it, what it costs, and whether it is currently for sale.</summary>
/// <remarks>The equipment screen's piece list and the shop must not disagree about whether a skin can be bought, so both read these
/// definitions and the limited-time entries rather than each keeping their own copy of the rule.</remarks>
public sealed class SkinShopSet {
    public string Name;                   // Set identity: stable across classes and against EN/KO copy, unlike the player-facing title.
    public SkinBookClass Class;
    public List<SkinBookData> Pieces;
    public SkinBookData Body;
    public SkinBookData Weapon;           // Null when the set has no weapon piece for this class.
    public SkinRarity Rarity;             // The best rarity among the pieces; the card uses it for default art and chip colour.
    public int Price;                     // Gems for everything still missing at once; 0 when nothing is on sale.
    public bool Owned;
    public bool PartOwned;
    public bool OnSale;
    public string Biome;                  // Decides the card's art; see SkinShopCatalog.Biome for the set-to-biome map.
    // When the current sale ends. Null means nothing about the sale is open (not on sale, or permanent).
    public TimeSpan? EndsIn;
    /// <summary>When the next LimitedTime sale of this set starts. Null means no such row is dated in the future: no row, no
    /// "Coming soon".</summary>
    public DateTime? StartsAt;

    // The rows the set was built from.
    internal List<SkinLimitedTimeEntry> SaleEntries;
    /// <summary>
    /// Pieces always comes from a non-empty group, so All never sees an empty list here.
    /// </summary>
    bool Limited => Pieces.All(p => p.availability == SkinAvailability.LimitedTime);

    /// <summary>Not owned and nothing on sale right now, but a time is already published for when it will be. Seasonal sets have no
    /// entry at all until their window approaches, so this is always a hand-edit CSV row on a skin that is still LimitedTime.</summary>
    public bool ComingSoon => !Owned && !OnSale && Limited && StartsAt.HasValue;

    /// <summary>The sale label: "Coming soon" with a date, "Not on sale" without one.</summary>
    public string SaleLabel => ComingSoon ? CollectionText.Localize("ui.arena.coming.soon", "Coming soon") : CollectionText.Localize("ui.skinshop.not.on.sale", "Not on sale");

    public string Title => SkinCollectionText.SetName(Name);

    // Availability is per row (Seasonal sets carry their window), so the set reports the most specific reason any of its pieces gives.
    public string Unavailable(DateTime now, List<SkinLimitedTimeEntry> entries) {
        // Owned, on sale or not purely LimitedTime: the first non-empty reason from a piece wins,
        // in piece order, and "" if none gives one.
        string reason = Owned || OnSale || !Limited
            ? Pieces.Select(p => SkinCollectionText.Unavailable(p, now, entries)).FirstOrDefault(t => !string.IsNullOrEmpty(t)) ?? ""
            // No label claims a date the page could be wrong about: a set with a published start reads "Coming soon", one whose
            // rows are all over "may return", and anything else "Not on sale".
            : !ComingSoon && Ended(now, entries) ? SkinCollectionText.MayReturn : SaleLabel;
        return reason;
    }

    /// <summary>A LimitedTime set that once carried a dated row, whose latest one is now over.</summary>
    bool Ended(DateTime now, List<SkinLimitedTimeEntry> entries) => entries != null
        && entries.Any(e => e.endDate < now && Pieces.Any(p => p.itemId == e.skinId));

    // Featured sets are the ones on sale with a countdown, not owned, and made only of LimitedTime pieces.
    public bool Featured => OnSale && !Owned && EndsIn.HasValue && Limited;

    // A set that goes on sale and never returns, so its countdown should not be dressed up as the start of a weekly rotation,
    // and so the lead should not trail on for weeks.
    public bool Lone => EndsIn.HasValue && EndsIn.Value.TotalDays > 60;

    // Derived from the row's own length: the rotation runs to a week and the daily one-offs to a day, so there is no date list to maintain.

    public string FeaturedTitle(DateTime now, List<SkinLimitedTimeEntry> entries) {
        if (Lone) return CollectionText.Localize("ui.skinshop.featured.new", "New set");
        // Sale rows that have already ended still coexist with ones starting now; the first one in flight decides the label.
        var inFlight = entries?.Where(e => e.startDate <= now && now <= e.endDate && Pieces.Any(p => p.itemId == e.skinId))
            .Select(e => e.endDate - e.startDate).FirstOrDefault() ?? TimeSpan.Zero;
        return inFlight > TimeSpan.Zero && inFlight.TotalHours <= 36
            ? CollectionText.Localize("ui.skinshop.featured.today", "Today's set")
            : CollectionText.Localize("ui.skinshop.featured.week", "This week's set");
    }

    public string FeaturedLine => Lone
        ? CollectionText.Localize("ui.skinshop.featured.more", "More sets come later.")
        : CollectionText.Localize("ui.skinshop.featured.leaves", "After it ends it leaves the shop. It may come back.");

    // Pieces the account does not own yet and that are buyable right now; the shop sells the whole set in one purchase, so this
    // is exactly what the price covers.
    public IEnumerable<int> MissingIds(PlayerSkinBookData owned, DateTime now, List<SkinLimitedTimeEntry> entries) =>
        Pieces.Where(p => !owned.HasSkin(p.itemId) && p.IsCurrentlyPurchasable(now, entries)).Select(p => p.itemId);

    // A Seasonal set has no entry until FileServer.GetSkinLimitedTimeEntries writes one from the window; everything between
    // sales lives in the last season's row. Only while one is actually on offer — a season's set must not parade above Featured
    // the rest of the year, and an owned one needs no offer. Not Ended: its end is the row's own end_date, handled by OnSale.
    public bool Seasonal => OnSale && !Owned && Pieces.All(p => p.availability == SkinAvailability.Seasonal);

    // All pieces of a set start and end on the same dates (the season writer sets one row per set), so any piece's window names the set.
    public string SeasonTitle => SkinCollectionText.SeasonTitle(Pieces[0]);

    /// <summary>
    /// The season end is worked out against the year of the given now, so pass the server-anchored
    /// time, not the device's.
    /// </summary>
    public string SeasonEnd(DateTime now) => SkinCollectionText.SeasonUntil(Pieces[0], now.Year);
}

/// <summary>Turns the skin definitions into shop card data, and prices a card. Kept in the Lib tree so the purchase/availability
/// logic is testable without the MonoBehaviour around it.</summary>
/// <remarks>A shop card is a set, not a single skin. The source of truth is the data the player already sees on the
/// collections page (SkinBookMirror.csv for sets, SkinShopPrice.csv for pieces without one).</remarks>
public static class SkinShopCatalog {
    // A set lends its colours to a place, so its cards carry that place as a little icon. A set missing from this map falls
    // back to the grass icon, which is how every card looked before the icons existed.
    public static string Biome(string set) => Biomes.TryGetValue(set ?? "", out var biome) ? biome : "grass";

    /// <summary>The first line of a set's caption: what the set looks like, so someone who can only hear the screen knows the colours.</summary>
    public static string Place(string biome) => biome switch {
        "snow" => CollectionText.Localize("ui.skinshop.theme.snow", "Ice and snow"),
        "lava" => CollectionText.Localize("ui.skinshop.theme.lava", "Fire and lava"),
        "dungeon" => CollectionText.Localize("ui.skinshop.theme.dungeon", "Shadow and crypt"),
        "cave" => CollectionText.Localize("ui.skinshop.theme.cave", "Stars and crystal"),
        _ => CollectionText.Localize("ui.skinshop.theme.grass", "Light and steel"),
    };

    // What a player can see in the shop today, one entry per set with a body or a weapon piece.
    public static List<SkinShopSet> Sets(SkinBookClass playerClass, PlayerSkinBookData owned, DateTime now, List<SkinLimitedTimeEntry> entries) {
        // A missing book is treated as owning nothing: every piece counts as missing and is
        // priced.
        owned = owned ?? new PlayerSkinBookData();
        var sets = new List<SkinShopSet>();
        // Skins without a set name never reach the shop. Grouping guarantees each set has at least
        // one piece, which the Max calls below rely on.
        foreach (var grouped in SkinBookDefinitions.GetVisibleSkinsByClass(playerClass).Where(s => !string.IsNullOrEmpty(s.skinSetName)).GroupBy(s => s.skinSetName)) {
            // Body first by slot, then lowest item id. This order decides which piece is Body or
            // Weapon, which piece's countdown EndsIn takes, and Pieces[0] for season text.
            var pieces = grouped.OrderBy(s => s.skinType).ThenBy(s => s.itemId).ToList();
            var set = new SkinShopSet {
                Name = grouped.Key,
                Class = playerClass,
                Pieces = pieces,
                Body = pieces.FirstOrDefault(p => p.skinType == SkinType.Body),
                Weapon = pieces.FirstOrDefault(p => p.skinType == SkinType.Weapon),
                Rarity = pieces.Max(p => p.rarity),
                // What the account does not have yet and is buyable now, at once. A set is one purchase (SkinBookDesign,
                // "부위마다 따로 팔지 않고 … 한 곳에서 착착 고를 수 있는"), so the price covers every missing piece on sale.
                Price = pieces.Where(p => p.IsCurrentlyPurchasable(now, entries) && !owned.HasSkin(p.itemId)).Sum(p => p.price),
                Owned = pieces.All(p => owned.HasSkin(p.itemId)),
                PartOwned = pieces.Any(p => owned.HasSkin(p.itemId)),
                OnSale = pieces.Any(p => p.IsCurrentlyPurchasable(now, entries)),
                Biome = Biome(grouped.Key),
                EndsIn = pieces.Select(p => p.GetLimitedTimeRemaining(now, entries)).FirstOrDefault(t => t.HasValue),
                // LimitedTime rows only, and only while a sale could still start: a sale already ended can never open a "Coming
                // soon" (every Seasonal set has a future startDate, so both conditions are needed).
                StartsAt = entries?.Where(e => e.startDate > now && pieces.Any(p => p.itemId == e.skinId && p.availability == SkinAvailability.LimitedTime)).Min(e => (DateTime?)e.startDate),
                SaleEntries = entries,
            };
            // A set made only of other slot types has nothing to show on a card and is dropped.
            if (set.Body != null || set.Weapon != null) sets.Add(set);
        }
        // Sets still to buy first and owned ones behind them; among those, sets on sale, then ones with a countdown, then
        // seasonal ones, and newer sets (higher item ids) ahead of older ones.
        return sets.OrderBy(s => s.Owned).ThenBy(s => !s.OnSale).ThenBy(s => !s.EndsIn.HasValue)
            .ThenBy(s => !s.Seasonal)
            .ThenByDescending(s => s.Pieces.Max(p => p.itemId)).ToList();
    }

    // A piece is named by its slot: the body or the weapon.
    public static string PieceName(SkinBookData piece) => piece.skinType == SkinType.Body
        ? CollectionText.Localize("ui.collections.body", "Body")
        : CollectionText.Localize("ui.collections.weapon", "Weapon");

    public static string WhatYouGet(SkinShopSet set) {
        // A set always has a body or a weapon here (Sets drops the rest), so the last branch is
        // the only one that needs both.
        bool body = set.Pieces.Any(p => p.skinType == SkinType.Body), weapon = set.Pieces.Any(p => p.skinType == SkinType.Weapon);
        int bodies = set.Pieces.Count(p => p.skinType == SkinType.Body);
        string looks = bodies > 1 ? CollectionText.Format("ui.skinshop.bodies", "{0} body styles", bodies) : CollectionText.Localize("ui.skinshop.body", "Body");
        string theClass = SkinBookPlayerHelper.GetClassName(set.Class);
        return
            !weapon ? CollectionText.Format("ui.skinshop.get.body", "{0} armor: {1}", theClass, looks) :
            !body ? CollectionText.Format("ui.skinshop.get.weapon", "{0} weapon", theClass) :
            CollectionText.Format("ui.skinshop.get.both", "{0} look: {1} + weapon", theClass, looks);
    }

    /// <summary>A text label on the shop page, which is never a target: non-interactive.</summary>
    public static Label Text(string text, string style) {
        var label = new Label(text) { pickingMode = PickingMode.Ignore };
        // Off so a set or class name containing angle brackets is shown literally instead of
        // parsed as markup.
        label.enableRichText = false;
        label.AddToClassList(style);
        return label;
    }

    /// <summary>The price as it appears on a card: the number with the gem under it, or what is happening instead of a price.</summary>
    public static VisualElement PriceRow(SkinShopSet set, DateTime now, List<SkinLimitedTimeEntry> entries, string style) {
        var row = new VisualElement { pickingMode = PickingMode.Ignore };
        row.AddToClassList(style);
        if (set.Owned) {
            row.Add(Text(CollectionText.Localize("ui.skinshop.owned", "Owned"), "skinshop-owned-text"));
        } else if (!set.OnSale) {
            row.Add(Text(set.Unavailable(now, entries), "skinshop-unavailable-text"));
        } else {
            // The number is the same in any language; the currency beside it is the bundled gem icon, not the word.
            row.Add(Text(set.Price.ToString("N0"), "skinshop-price-text"));
            row.Add(SkinBookCurrencyHelper.CreateInlineGemIcon());
        }
        return row;
    }

    /// <summary>One slot of a set's look: the body or the weapon, by picture and name.</summary>
    public static VisualElement PieceSlot(SkinBookSpriteResolver resolver, SkinShopSet set, SkinBookData piece, PlayerSkinBookData owned) {
        var slot = new VisualElement { pickingMode = PickingMode.Ignore };
        slot.AddToClassList("skinshop-piece");

        var icon = new VisualElement { pickingMode = PickingMode.Ignore };
        icon.AddToClassList("skinshop-piece-icon");
        var sprite = piece.skinType == SkinType.Body
            ? resolver.GetBodyPreviewSprite(piece.itemId)
            : resolver.GetWeaponRightSprite(piece.itemId, set.Class); // The right-hand pose is the weapon's portrait in the icon containers.
        // A missing sprite leaves the icon empty rather than failing the card.
        if (sprite != null) icon.style.backgroundImage = new StyleBackground(sprite);
        slot.Add(icon);

        string label = PieceName(piece);
        // The gender mark comes only from a trailing " F" or " M" in the display name. Any other
        // name gets the slot name alone.
        if (piece.displayName.EndsWith(" F")) label += " · " + CollectionText.Localize("ui.skinshop.female", "F");
        else if (piece.displayName.EndsWith(" M")) label += " · " + CollectionText.Localize("ui.skinshop.male", "M");
        slot.Add(Text(label, "skinshop-piece-label"));

        // A null book shows every piece as not owned.
        if (owned != null && owned.HasSkin(piece.itemId)) slot.AddToClassList("skinshop-piece-owned");
        return slot;
    }

    /// <summary>The row of class chips — the shop's only navigation. The player's own class is marked.</summary>
    public static VisualElement ClassChips(string prefix, IEnumerable<SkinBookClass> classes, SkinBookClass shown, SkinBookClass? mine, System.Action<SkinBookClass> pick) {
        var row = new VisualElement { name = prefix + "-classes" };
        row.AddToClassList("skinshop-classes");
        foreach (var c in classes) {
            // Copied so each button's callback passes its own class.
            var chosen = c;
            var label = SkinBookPlayerHelper.GetClassName(c) + (mine == c ? " · " + CollectionText.Localize("ui.skinshop.you", "You") : "");
            // Element names are prefix-scoped so two chip rows on one page do not clash, and
            // lowercase to keep lookups case-stable.
            var button = new Button(() => pick(chosen)) { name = prefix + "-class-" + c.ToString().ToLowerInvariant(), text = label };
            button.AddToClassList("skinshop-button");
            button.AddToClassList("skinshop-class-chip");
            // Toggled rather than only added, so the same call also clears the mark from a chip
            // that is no longer shown.
            button.EnableInClassList("selected", c == shown);
            row.Add(button);
        }
        return row;
    }

    /// <summary>
    /// Built from the lowercased enum name, so renaming a rarity changes the style class the
    /// stylesheet must match.
    /// </summary>
    public static string RarityClass(SkinRarity rarity) => "rarity-" + rarity.ToString().ToLowerInvariant();

    // Which biome each set of SkinBookMirror.csv lends its colours to. One entry covers all four classes of a set (their rows
    // share a biome); a set missing here falls back to grass.
    static readonly Dictionary<string, string> Biomes = new Dictionary<string, string> {
        ["Frost"] = "snow", ["IronJarl"] = "snow", ["Santa"] = "snow", ["CelestialIvory"] = "snow",
        ["Infernal"] = "lava", ["BronzeLegion"] = "lava",
        ["Void"] = "dungeon", ["Plague"] = "dungeon", ["Grave"] = "dungeon", ["WineGuard"] = "dungeon",
        ["Astral"] = "cave", ["Storm"] = "cave", ["Amethyst"] = "cave",
    };
}
