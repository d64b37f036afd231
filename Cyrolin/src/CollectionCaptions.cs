/*
 * Attaches localized captions and tooltips to named elements of each collection screen's visual
 * tree, one method per screen, each taking that screen's root. Every caption goes through
 * CollectionText.Bind and every tooltip through CollectionText.Tooltip, which store a resolver
 * lambda rather than a fixed string, so the text is computed now and again whenever the enclosing
 * scope refreshes. The methods share no state and can run in any order. A binding joins those
 * refreshes only once CollectionText has a scope at or above the element: either Initialize walks
 * the tree and registers it, or the element attaches to a panel under such a scope.
 */
using Assets.SimpleLocalization;
using UnityEngine.UIElements;

/// <summary>Localized captions and tooltips for the collection screens: the shop,
/// the gem shop, the pets shop, the title collection and its premium-titles
/// shop, the skin book and the achievements collection. Each caption resolves
/// through its key and keeps its fallback when no translation exists.</summary>
public static class CollectionCaptions
{
    /// <summary>The shop's title and close tooltip.</summary>
    public static void Shop(VisualElement root)
    {
        // Bind takes the first TextElement named "shop-title" under root, so the lookup matches
        // only a text-bearing element such as a Label or Button. Its resolver captures the key and
        // fallback and is re-run on each refresh.
        CollectionText.Bind(root, "shop-title", "ui.collections.shop", "Shop");
        // root.Q yields null when no element carries this name, and Tooltip then returns without
        // binding anything. The tooltip string comes from the lambda, so it is re-resolved on each
        // refresh just like the captions.
        CollectionText.Tooltip(
            root.Q("shop-close"),
            () => CollectionText.Localize("ui.collections.close.shop", "Close Shop"));
    }

    /// <summary>The gem shop's title, close tooltip, captions and payment note.</summary>
    public static void GemShop(VisualElement root)
    {
        // The gem shop names its elements by position, as in "locale-gemshop-0". Because the match
        // is exact, an element whose name changes in the layout keeps whatever text the layout
        // gave it.
        CollectionText.Bind(root, "locale-gemshop-0", "ui.gem_shop.title", "Gem Shop");
        // The close control here is "shopClose", not "shop-close" as in Shop. Each method uses its
        // own screen's names, because Q searches only below the root it is given.
        CollectionText.Tooltip(
            root.Q("shopClose"),
            () => CollectionText.Localize("ui.gem_shop.close", "Close Gem Shop"));
        CollectionText.Bind(root, "locale-gemshop-2", "ui.gem_shop.premium", "Premium gems");
        CollectionText.Bind(root, "locale-gemshop-3", "ui.gem_shop.choosecrate", "Choose a gem crate");
        // A key is a plain lookup string, however long. When no translation exists for it, the
        // English fallback sentence is what the note shows.
        CollectionText.Bind(root, "paymentNote", "ui.collections.default.prices.and.payment.options.come.from.your.store", "Prices and payment options come from your store.");
    }

    /// <summary>The pets shop's captions, paging and direction-toggle tooltips and
    /// its purchase dialog.</summary>
    public static void PetsShop(VisualElement root)
    {
        // The pets shop binds its title, currency caption, paging and empty-state text, and then
        // the purchase dialog further down.
        CollectionText.Bind(root, "pets-title", "ui.pets.shop", "Pets Shop");
        // "ui.collections.gems" is a shared key, so one translation labels the currency wherever
        // that key is bound.
        CollectionText.Bind(root, "pets-currency", "ui.collections.gems", "Gems");
        CollectionText.Tooltip(
            root.Q("pets-close"),
            () => CollectionText.Localize("ui.pets.shop.back", "Back to cosmetics"));
        // The paging buttons get tooltips only; their visible content is not set here.
        CollectionText.Tooltip(
            root.Q("pets-previous"),
            () => CollectionText.Localize("ui.collections.previous.page", "Previous page"));
        CollectionText.Tooltip(
            root.Q("pets-next"),
            () => CollectionText.Localize("ui.collections.next.page", "Next page"));
        // This message shows only when the pets list for a category is empty. It is still bound up
        // front, so it is already translated when it appears.
        CollectionText.Bind(
            root,
            "pets-empty",
            "ui.pets.shop.empty",
            "No companions in this category. Choose another category.");
        // The portrait carries a tooltip about toggling automatic directions, but it gets no
        // caption.
        CollectionText.Tooltip(
            root.Q("pets-portrait"),
            () => CollectionText.Localize(
                "ui.collections.toggle.automatic.directions",
                "Toggle automatic directions"));
        CollectionText.Bind(root, "pets-footer", "ui.pets.shop.footer", "Choose a pet to buy");
        // The dialog title and the confirm button below both use "ui.pets.buy", so a single
        // translation changes both texts together.
        CollectionText.Bind(root, "pets-dialog-title", "ui.pets.buy", "Buy companion");
        CollectionText.Bind(root, "pets-cancel", "ui.collections.cancel", "Cancel");
        CollectionText.Bind(root, "pets-confirm", "ui.pets.buy", "Buy companion");
    }

    /// <summary>The title collection's header, progress defaults, category tabs
    /// and filters.</summary>
    public static void Titles(VisualElement root)
    {
        // The title collection binds its header, progress captions, pickers, equipped-title block,
        // category tabs and rarity filters, in that order.
        CollectionText.Bind(root, "titles-header-label", "ui.collections.title.collection", "Title Collection");
        // The progress captions start with zero counts; the key names each one as a default.
        CollectionText.Bind(root, "progress-label-unlockable", "ui.collections.default.unlockable.0.0.0", "Unlockable: 0/0 (0%)");
        CollectionText.Bind(root, "progress-label-premium", "ui.collections.default.premium.0.0.0", "Premium: 0/0 (0%)");
        // The two pickers are bound as TextElements. If the element with that name is of another
        // type, Q<TextElement> finds nothing and the call is skipped.
        CollectionText.Bind(root, "category-picker", "ui.collections.default.category.all", "Category: All");
        CollectionText.Bind(root, "rarity-picker", "ui.collections.default.show.owned", "Show: Owned");
        CollectionText.Bind(root, "open-shop-button", "ui.collections.premium.titles", "Premium Titles");
        CollectionText.Bind(root, "locale-titles-2", "ui.collections.currently.equipped", "Currently Equipped:");
        // "None" is the equipped-title caption that the element starts with.
        CollectionText.Bind(root, "equipped-title-name", "ui.collections.none", "None");
        CollectionText.Bind(root, "unequip-button", "ui.collections.unequip", "Unequip");
        CollectionText.Bind(root, "titles-picker-title", "ui.collections.category", "Category");
        CollectionText.Bind(root, "titles-picker-close", "ui.collections.back", "Back");
        // These tab names and keys repeat in Achievements. The repeats do not clash, because each
        // call queries only the root it receives.
        CollectionText.Bind(root, "tab-all", "ui.collections.all", "All");
        CollectionText.Bind(root, "tab-combat", "ui.collections.combat", "Combat");
        CollectionText.Bind(root, "tab-economy", "ui.collections.economy", "Economy");
        CollectionText.Bind(root, "tab-progression", "ui.collections.progression", "Progression");
        CollectionText.Bind(root, "tab-exploration", "ui.collections.exploration", "Exploration");
        CollectionText.Bind(root, "tab-social", "ui.collections.social", "Social");
        CollectionText.Bind(root, "tab-event", "ui.collections.event", "Event");
        CollectionText.Bind(root, "tab-guild", "ui.collections.guild", "Guild");
        CollectionText.Bind(root, "tab-premium", "ui.collections.premium", "Premium");
        CollectionText.Bind(root, "tab-vip", "ui.collections.v.i.p", "V.I.P");
        CollectionText.Bind(root, "tab-staff", "ui.collections.staff", "Staff");
        // Like the gem shop, this screen uses numbered names for captions that have no other name.
        CollectionText.Bind(root, "locale-titles-18", "ui.collections.filter", "Filter:");
        CollectionText.Bind(root, "filter-all", "ui.collections.all", "All");
        CollectionText.Bind(root, "filter-owned", "ui.collections.owned", "Owned");
        CollectionText.Bind(root, "filter-common", "ui.collections.common", "Common");
        CollectionText.Bind(root, "filter-uncommon", "ui.collections.uncommon", "Uncommon");
        CollectionText.Bind(root, "filter-rare", "ui.collections.rare", "Rare");
        CollectionText.Bind(root, "filter-epic", "ui.collections.epic", "Epic");
        CollectionText.Bind(root, "filter-legendary", "ui.collections.legendary", "Legendary");
        CollectionText.Bind(root, "filter-mythical", "ui.collections.mythical", "Mythical");
    }

    /// <summary>The premium-titles shop's header, rarity filters and purchase
    /// confirmation.</summary>
    public static void TitleShop(VisualElement root)
    {
        // The premium-titles shop reuses "rarity-picker", "titles-picker-title" and
        // "titles-picker-close" from Titles. If both methods run on one root, they bind the same
        // first matching elements, and the later call's resolver replaces the earlier one in that
        // element's Binding.
        CollectionText.Bind(root, "shop-header-label", "ui.collections.premium.titles.shop", "Premium Titles Shop");
        CollectionText.Bind(
            root,
            "shop-description",
            "ui.collections.purchase.exclusive.titles.with.gems.these.titles.are.permanent.and.can.be.equipped.anytime",
            "Purchase exclusive titles with gems. These titles are permanent and can be equipped anytime.");
        CollectionText.Bind(root, "rarity-picker", "ui.collections.default.rarity.all", "Rarity: All");
        CollectionText.Bind(root, "titles-picker-title", "ui.collections.rarity", "Rarity");
        CollectionText.Bind(root, "titles-picker-close", "ui.collections.back", "Back");
        // This caption has its own key with a colon form, so it can be translated apart from the
        // "Rarity" picker title above.
        CollectionText.Bind(root, "locale-titleshop-4", "ui.collections.rarity.132", "Rarity:");
        CollectionText.Bind(root, "shop-filter-all", "ui.collections.all", "All");
        CollectionText.Bind(root, "shop-filter-common", "ui.collections.common", "Common");
        CollectionText.Bind(root, "shop-filter-uncommon", "ui.collections.uncommon", "Uncommon");
        CollectionText.Bind(root, "shop-filter-rare", "ui.collections.rare", "Rare");
        CollectionText.Bind(root, "shop-filter-epic", "ui.collections.epic", "Epic");
        CollectionText.Bind(root, "shop-filter-legendary", "ui.collections.legendary", "Legendary");
        CollectionText.Bind(root, "shop-filter-mythical", "ui.collections.mythical", "Mythical");

        // The purchase confirmation dialog's title, message, cost caption and buttons are bound
        // here, together with the rest of the shop.
        CollectionText.Bind(root, "confirmation-title", "ui.collections.purchase.title", "Purchase Title");
        CollectionText.Bind(
            root,
            "confirmation-message",
            "ui.collections.are.you.sure.you.want.to.purchase.this.title",
            "Are you sure you want to purchase this title?");
        // The fallback keeps its trailing space. A translation supplies its own spacing.
        CollectionText.Bind(root, "locale-titleshop-14", "ui.collections.cost", "Cost: ");
        CollectionText.Bind(root, "cancel-purchase-button", "ui.collections.cancel", "Cancel");
        CollectionText.Bind(root, "confirm-purchase-button", "ui.collections.purchase", "Purchase");
    }

    /// <summary>The skin book's header, progress default, tabs, search placeholder,
    /// filters, sort options, preview captions and purchase/exchange dialogs.</summary>
    public static void SkinBook(VisualElement root)
    {
        // The skin book binds its header, progress, tabs, search placeholder, filters, sort
        // options, preview bar and two confirmation dialogs.
        CollectionText.Bind(root, "panel-title", "ui.collections.skin.collection", "Skin Collection");
        CollectionText.Bind(root, "global-progress", "ui.collections.default.skins.owned.0.0", "Skins Owned: 0/0");
        // Two of the tabs use keys from other namespaces ("ui.skinshop", "ui.skinbook",
        // "ui.wardrobe"); the other tabs below use "ui.collections".
        CollectionText.Bind(root, "tab-featured", "ui.skinshop.tab", "Shop");
        CollectionText.Bind(root, "tab-wardrobe", "ui.skinbook.wardrobe.tab", "Wardrobe");
        CollectionText.Bind(root, "tab-dyes", "ui.wardrobe.mode.dyes", "Dyes");
        CollectionText.Bind(root, "tab-warrior", "ui.collections.warrior", "Warrior");
        CollectionText.Bind(root, "tab-hunter", "ui.collections.hunter", "Hunter");
        CollectionText.Bind(root, "tab-wizard", "ui.collections.wizard", "Wizard");
        CollectionText.Bind(root, "tab-paladin", "ui.collections.paladin", "Paladin");
        CollectionText.Bind(root, "tab-type-all", "ui.collections.all", "All");
        CollectionText.Bind(root, "tab-body", "ui.collections.body", "Body");
        CollectionText.Bind(root, "tab-weapon", "ui.collections.weapon", "Weapon");
        // Unity's placeholder is a UI value, not UITK TextElement text.
        root.Q<TextField>("search-field").textEdition.placeholder =
            CollectionText.Localize("ui.collections.search.skins", "Search skins...");
        // The search placeholder set just before is a one-time string with no resolver, so scope
        // refreshes leave it as it was resolved when SkinBook ran. It also requires root to hold a
        // TextField named "search-field", whereas the Bind calls skip absent names.
        CollectionText.Bind(root, "filter-ownership-all", "ui.collections.all", "All");
        CollectionText.Bind(root, "filter-ownership-owned", "ui.collections.owned", "Owned");
        CollectionText.Bind(root, "filter-ownership-notowned", "ui.collections.not.owned", "Not Owned");
        CollectionText.Bind(root, "filter-ownership-available", "ui.collections.for.sale", "For Sale");
        // The "all" rarity option has its own key and text, distinct from the plain "All" used by
        // the ownership filter above.
        CollectionText.Bind(root, "filter-rarity-all", "ui.collections.all.rarities", "All Rarities");
        CollectionText.Bind(root, "filter-rarity-common", "ui.collections.common", "Common");
        CollectionText.Bind(root, "filter-rarity-uncommon", "ui.collections.uncommon", "Uncommon");
        CollectionText.Bind(root, "filter-rarity-rare", "ui.collections.rare", "Rare");
        CollectionText.Bind(root, "filter-rarity-epic", "ui.collections.epic", "Epic");
        CollectionText.Bind(root, "filter-rarity-legendary", "ui.collections.legendary", "Legendary");
        CollectionText.Bind(root, "sort-name", "ui.collections.name", "Name");
        CollectionText.Bind(root, "sort-rarity", "ui.collections.rarity", "Rarity");
        CollectionText.Bind(root, "sort-newest", "ui.collections.newest", "Newest");
        // These captions belong to the minimized preview bar, which is bound up front like the
        // rest of the screen.
        CollectionText.Bind(root, "minimized-preview-label", "ui.collections.default.previewing", "Previewing:");
        CollectionText.Bind(root, "minimized-close-preview-button", "ui.collections.close.preview", "Close Preview");
        CollectionText.Bind(root, "minimized-back-to-shop-button", "ui.collections.back.to.shop", "Back to Shop");
        // Both confirmation dialogs share the "ui.collections.cancel" key for their cancel
        // buttons.
        CollectionText.Bind(root, "purchase-modal-title", "ui.collections.confirm.purchase.159", "Confirm Purchase");
        CollectionText.Bind(root, "purchase-modal-confirm", "ui.collections.buy.92", "Buy");
        CollectionText.Bind(root, "purchase-modal-cancel", "ui.collections.cancel", "Cancel");
        CollectionText.Bind(root, "exchange-modal-title", "ui.collections.confirm.exchange", "Confirm Exchange");
        CollectionText.Bind(root, "exchange-modal-confirm", "ui.collections.exchange", "Exchange");
        CollectionText.Bind(root, "exchange-modal-cancel", "ui.collections.cancel", "Cancel");
    }

    /// <summary>The achievements collection's caption, progress default, section tabs,
    /// sort caption and hide toggles.</summary>
    public static void Achievements(VisualElement root)
    {
        // The achievements screen binds its caption, progress default, six section tabs, sort
        // caption and two hide options.
        CollectionText.Bind(root, "locale-achievements-0", "ui.collections.achievements", "Achievements");
        CollectionText.Bind(root, "progress-label", "ui.collections.default.0.0.achievements", "0 / 0 Achievements");
        CollectionText.Bind(root, "tab-all", "ui.collections.all", "All");
        CollectionText.Bind(root, "tab-combat", "ui.collections.combat", "Combat");
        CollectionText.Bind(root, "tab-economy", "ui.collections.economy", "Economy");
        CollectionText.Bind(root, "tab-progression", "ui.collections.progression", "Progression");
        CollectionText.Bind(root, "tab-exploration", "ui.collections.exploration", "Exploration");
        CollectionText.Bind(root, "tab-social", "ui.collections.social", "Social");
        CollectionText.Bind(root, "locale-achievements-7", "ui.collections.sort", "Sort:");
        // The hide options are bound through Q<TextElement> like the other captions, so only a
        // text-bearing element with this name receives the text.
        CollectionText.Bind(root, "locale-achievements-8", "ui.collections.hide.locked", "Hide Locked");
        CollectionText.Bind(root, "locale-achievements-9", "ui.collections.hide.completed", "Hide Completed");
    }
}
