/// <summary>
/// Builds one row of UI Toolkit elements for buying and showing storage slots, then keeps its texts
/// and sizes current. The constructor assembles either a capacity icon and "slots / max" label or a
/// trailing maximum label, plus a Buy button holding text, gem price and gem icon, and an expansion
/// button with the expansion item's icon and owned count that toggles Note. Note is public but is
/// not attached to Root by this class. Update rewrites the texts and Layout scales every size by a
/// unit and a bag or bank mode. Owned is a static inventory count.
/// </summary>
public sealed class SlotExpansionBlock {
    public readonly UnityEngine.UIElements.VisualElement Root;
    public readonly UnityEngine.UIElements.Label Note;
    private readonly UnityEngine.UIElements.VisualElement capacityIcon;
    private readonly UnityEngine.UIElements.VisualElement gemIcon;
    private readonly UnityEngine.UIElements.VisualElement expansionIcon;
    private readonly UnityEngine.UIElements.Button expansion;
    private readonly UnityEngine.UIElements.Label capacity;
    private readonly UnityEngine.UIElements.Label maximumLabel;
    private readonly UnityEngine.UIElements.Label what;
    private readonly UnityEngine.UIElements.Label price;
    private readonly UnityEngine.UIElements.Label owned;
    public readonly UnityEngine.UIElements.Button Buy;
    private readonly int expansionItem;
    /// <summary>
    /// Minimum tap size in layout units, used for the expansion button's width and height and the
    /// Buy button's height; at unit 0.5 it gives 27.
    /// </summary>
    private const float TapTarget = 54f;

    /// <summary>
    /// Font size in units for the bag layout; at unit 1.5 text is 33.
    /// </summary>
    private const float BagTextUnits = 22f;

    private const float BankTextUnits = 16f;

    public SlotExpansionBlock(string name, string capacitySprite, int gemPrice,
                              int expansionItemId, System.Action buy) {
        this.expansionItem = expansionItemId;
        this.Root = new UnityEngine.UIElements.VisualElement {
            name = name,
        };
        this.Root.style.flexDirection = UnityEngine.UIElements.FlexDirection.Row;
        this.Root.style.alignItems = UnityEngine.UIElements.Align.Center;
        // Elastic width today, never a squeeze below the children
        this.Root.style.flexShrink = 0f;
        // Created even when it is never added to Root, because Update and Layout write to it
        // unconditionally.
        this.capacity = Text(name + "/Capacity");
        // With a sprite the row starts with icon and capacity text; without one, capacityIcon
        // stays null and the maximum label is shown after Buy instead.
        if (capacitySprite != null) {
            this.capacityIcon = Icon(name + "/CapacityIcon");
            AtlasIcon.Set(this.capacityIcon,
                list_of_resourcesDB.instance?.getCachedSpriteFromUi2Atlas(capacitySprite), true);
            this.Root.Add(this.capacityIcon);
            this.Root.Add(this.capacity);
        }

        // Wrapping the callback means a null buy action makes clicks do nothing.
        this.Buy = new UnityEngine.UIElements.Button(() => buy?.Invoke()) {
            name = name + "/Buy",
            text = string.Empty,
        };
        this.Buy.AddToClassList("ll-btn");
        this.Buy.AddToClassList("ll-v3-button");
        this.Buy.AddToClassList("ll-btn-main");
        this.Buy.style.flexDirection = UnityEngine.UIElements.FlexDirection.Row;
        this.Buy.style.alignItems = UnityEngine.UIElements.Align.Center;
        this.Buy.style.justifyContent = UnityEngine.UIElements.Justify.Center;
        this.what = new UnityEngine.UIElements.Label {
            name = name + "/What",
            pickingMode = UnityEngine.UIElements.PickingMode.Ignore,
        };
        // The price is set only here, formatted with grouping under the current culture; Update
        // never changes it.
        this.price = new UnityEngine.UIElements.Label(gemPrice.ToString("N0")) {
            name = name + "/Price",
            pickingMode = UnityEngine.UIElements.PickingMode.Ignore,
        };
        this.gemIcon = Icon(name + "/GemIcon");
        SetItemIcon(this.gemIcon, 7701);

        this.Buy.Add(this.what);
        this.Buy.Add(this.price);
        this.Buy.Add(this.gemIcon);
        this.Root.Add(this.Buy);
        this.maximumLabel = Text(name + "/Maximum");
        if (capacitySprite == null) {
            this.Root.Add(this.maximumLabel);
        }

        // Reads Note when clicked, so Note being assigned later in the constructor is fine; since
        // display starts as None, the first click shows it.
        this.expansion = new UnityEngine.UIElements.Button(() => {
            this.Note.style.display = this.Note.style.display.value == UnityEngine.UIElements.DisplayStyle.None
                ? UnityEngine.UIElements.DisplayStyle.Flex
                : UnityEngine.UIElements.DisplayStyle.None;
        }) {
            name = name + "/Expansion",
            text = string.Empty,
        };
        // Dropping the default button class and zeroing background, borders, padding and margins
        // leaves just the icon and count visible.
        this.expansion.RemoveFromClassList(UnityEngine.UIElements.Button.ussClassName);
        this.expansion.style.flexDirection = UnityEngine.UIElements.FlexDirection.Row;
        this.expansion.style.alignItems = UnityEngine.UIElements.Align.Center;
        this.expansion.style.backgroundColor = UnityEngine.Color.clear;
        this.expansion.style.borderTopWidth =
            this.expansion.style.borderBottomWidth =
            this.expansion.style.borderLeftWidth =
            this.expansion.style.borderRightWidth = 0f;
        this.expansion.style.paddingTop = this.expansion.style.paddingBottom =
            this.expansion.style.paddingLeft = this.expansion.style.paddingRight = 0f;
        this.expansion.style.marginLeft = this.expansion.style.marginRight = 0f;
        this.expansionIcon = Icon(name + "/ExpansionIcon");
        SetItemIcon(this.expansionIcon, expansionItemId);
        this.owned = Text(name + "/Owned");
        this.expansion.Add(this.expansionIcon);
        this.expansion.Add(this.owned);
        this.Root.Add(this.expansion);
        this.Note = new UnityEngine.UIElements.Label {
            name = name + "/Note",
            pickingMode = UnityEngine.UIElements.PickingMode.Ignore,
        };
        this.Note.AddToClassList("items-expand-text");
        this.Note.style.whiteSpace = UnityEngine.UIElements.WhiteSpace.Normal;
        this.Note.style.alignSelf = UnityEngine.UIElements.Align.Center;
        // Collapsed until the expansion button is tapped
        this.Note.style.display = UnityEngine.UIElements.DisplayStyle.None;
    }
    /// <summary>
    /// Only texts change here; sizes come from Layout. For maximum 1234 the fallback gives "Max
    /// 1,234", and the note always states +10 slots.
    /// </summary>
    public void Update(int slots, int maximum, int ownedExpansions) {
        this.capacity.text = slots.ToString("N0") + " / " + maximum.ToString("N0");
        this.maximumLabel.text = string.Format(
            L("ui.items.material.max", "Max {0}"), maximum.ToString("N0"));
        this.what.text = L("ui.tailoring.buy_slot", "+1 slot");
        // Three owned expansions read "×3".
        this.owned.text = "×" + ownedExpansions.ToString("N0");
        this.Note.text = string.Format(
            L("ui.tailoring.expansion.what", "{0}: +{1} slots, made by Tailoring"),
            L("item.name." + expansionItem.ToString(), "Expansion"),
            10);
    }

    /// <summary>
    /// Looks up a localized string, passing the English fallback used in the calls above.
    /// </summary>
    static string L(string key, string fallback) =>
        ArmoryLocalizationHelper.LocalizeWithFallback(key, fallback);
    /// <summary>
    /// The single-argument form always uses the bag sizes.
    /// </summary>
    public void Layout(float unit) {
        this.Layout(unit, false);
    }
    public void Layout(float unit, bool bank) {
        float textSize = (bank ? BankTextUnits : BagTextUnits) * unit;
        // The null check skips capacityIcon when no capacity sprite was given.
        foreach (var icon in new UnityEngine.UIElements.VisualElement[] { this.capacityIcon, this.expansionIcon }) {
            if (icon == null) {
                continue;
            }
            // At unit 1 icons are 28 square in the bank and 40 in the bag.
            icon.style.width = icon.style.height = (bank ? 28 : 40) * unit;
        }
        this.gemIcon.style.width = this.gemIcon.style.height = (bank ? 20 : 26) * unit;
        this.gemIcon.style.marginLeft = (bank ? 3 : 6) * unit;

        // Note is sized here too, even though it lives outside Root.
        foreach (UnityEngine.UIElements.Label label in new[] { this.capacity, this.maximumLabel, this.what, this.owned, this.price, this.Note }) {
            MenuTextStyles.SetFontSize(label, textSize, 0f);
        }
        this.capacity.style.marginLeft = this.owned.style.marginLeft = (bank ? 3 : 6) * unit;
        this.what.style.marginRight = (bank ? 4 : 10) * unit;
        this.maximumLabel.style.marginRight = (bank ? 4 : 18) * unit;
        this.Note.style.marginTop = 8 * unit;

        this.expansion.style.minHeight = this.expansion.style.minWidth = TapTarget * unit;
        // In the bank, Buy has no minimum width and no left margin, keeping the row compact.
        this.Buy.style.minWidth = (bank ? 0 : 200) * unit;
        this.Buy.style.height = this.Buy.style.minHeight = TapTarget * unit;
        this.Buy.style.marginLeft = (bank ? 0 : 24) * unit;
        this.Buy.style.marginRight = (bank ? 4 : 24) * unit;
    }

    /// <summary>
    /// Fixed-size icon: flexShrink 0 stops the row from squeezing it, and ignoring picking lets
    /// clicks reach the enclosing button.
    /// </summary>
    private static UnityEngine.UIElements.VisualElement Icon(string name) {
        return new UnityEngine.UIElements.VisualElement {
            name = name,
            pickingMode = UnityEngine.UIElements.PickingMode.Ignore,
            style = { flexShrink = 0 },
        };
    }

    /// <summary>
    /// NoWrap keeps counts on one line; the constructor switches Note to Normal wrapping.
    /// </summary>
    private static UnityEngine.UIElements.Label Text(string name) {
        var label = new UnityEngine.UIElements.Label {
            name = name,
            pickingMode = UnityEngine.UIElements.PickingMode.Ignore,
        };
        label.AddToClassList("items-expand-text");
        label.style.whiteSpace = UnityEngine.UIElements.WhiteSpace.NoWrap;
        return label;
    }

    /// <summary>
    /// Passes null to AtlasIcon.Set when either the sprite cache or the item lookup is missing.
    /// </summary>
    private static void SetItemIcon(UnityEngine.UIElements.VisualElement element, int itemId) {
        list_of_resourcesDB cache = list_of_resourcesDB.instance;
        Item item = ObjectHelper.Current?.ItemDatabase?.FetchItemByID(itemId);
        AtlasIcon.Set(element, cache != null && item != null ? cache.getItemIcon(item) : null, true);
    }

    // Counts the live inventory entries of the item, not their stored quantity
    public static int Owned(int itemId) {
        // Returns 0 when the inventory or its list is missing, and skips null entries.
        var list = ItemsGameData.Inventory?.InventoryList;
        int count = 0;
        if (list != null) {
            foreach (var entry in list) {
                if (entry != null && entry.itemID == itemId) {
                    count++;
                }
            }
        }
        return count;
    }
}
