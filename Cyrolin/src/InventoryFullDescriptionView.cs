/*
 * Turns each item description panel under a host element into a "full" inventory layout, with a
 * stats column, a details column, a comparison table and a material capacity bar. Apply is the
 * entry point. It keeps a Styled snapshot in the host's userData and returns early when nothing it
 * depends on has changed. Otherwise, for each visible panel, it strips dividers and the preview
 * and then calls Layout, ApplyMaterialLimit, Compare and ApplyTextStyles in that order. Layout
 * builds its column containers once and only reorders them on later calls. Compare and the
 * capacity row keep their own userData keys, so they rebuild only when their inputs change.
 */
using System.Linq;
using Assets.SimpleLocalization;
using UnityEngine;
using UnityEngine.UIElements;

internal static class InventoryFullDescriptionView
{
    /// <summary>
    /// Snapshot of the inputs from the last Apply that did work, stored on the host so a repeat
    /// call with the same inputs can return at once.
    /// </summary>
    private sealed class Styled
    {
        internal ItemQuickData Data;
        internal string Language;
        internal float Scale;
        internal float TextFactor;
        /// <summary>
        /// Copy of ItemDescriptionView.RenderStamp taken at the last restyle; a different stamp
        /// forces a full pass even for the same data.
        /// </summary>
        internal int Render;
        internal VisualElement Rail;
        /// <summary>
        /// The rail's first child at the last restyle; a different element there counts as a change
        /// even when the data object is the same.
        /// </summary>
        internal VisualElement RailFirst;
    }

    private const string ColumnsName = "Items/Description/Columns";
    private const string LeftName = "Items/Description/StatsColumn";
    private const string RightName = "Items/Description/DetailsColumn";
    private const string DescriptionName = "Items/Description/LongDescription";
    private const string TableHeaderName = "Items/Description/Compare/Header";
    /// <summary>
    /// A floor in physical pixels; Apply divides it by the panel scale to get points, e.g. scale 2
    /// gives a minimum of 8.
    /// </summary>
    internal const float MinimumReadingTextPixels = 16f;
    private const string MaterialCapacityName = "Items/Description/MaterialCapacity";

    internal static void Apply(VisualElement host, ItemQuickData data)
    {
        if (host == null || data == null)
            return;
        // Scale is 0 while the host is not on a panel, which also makes the minimum text size 0
        // below.
        var scale =
            host.panel?.scaledPixelsPerPoint
            ?? 0f;
        var styled =
            host.userData as Styled;

        // Any other object already in userData is replaced by a fresh snapshot, so the first call
        // always restyles.
        if (styled == null)
            host.userData =
                styled =
                    new Styled();

        // The lookup runs only while Rail is null; once found, the element is kept even if the
        // tree changes. A missing parent leaves it null and it is retried next call.
        var rail =
            styled.Rail
            ??=
            host.parent
            ?.Q(
                "Items/Info/Rail"
            );

        VisualElement currentLanding =
            rail != null
            &&
            rail.childCount > 0
                ? rail[0]
                : null;

        var language =
            LocalizationManager.Language;
        var textFactor =
            UiScale.TextFactor;

        // All six inputs must match. Data is compared by reference, so a new ItemQuickData with
        // identical contents still triggers a restyle.
        if (
            ReferenceEquals(
                styled.Data,
                data
            )
            && styled.Language == language
            && styled.Scale == scale
            && styled.TextFactor == textFactor
            && styled.Render
                ==
                ItemDescriptionView.RenderStamp
            && ReferenceEquals(
                styled.RailFirst,
                currentLanding
            )
        )
        {
            return;
        }

        styled.Data = data;
        styled.Language = language;
        styled.Scale = scale;
        styled.TextFactor = textFactor;
        styled.Render =
            ItemDescriptionView.RenderStamp;
        styled.RailFirst = currentLanding;

        // Example: scale 1.5 gives 16 / 1.5 ≈ 10.67 points, which is 16 physical pixels.
        var minimum =
            scale > 0f
                ? MinimumReadingTextPixels
                  / scale
                : 0f;
        // A bundle material counts as material here even when IsMaterial is false.
        bool material =
            data.IsMaterial
            || data.BundleMaterial.HasValue;
        // Walks up from the host itself and toggles the card class on the first ancestor named
        // "Items/Info/Box"; if none exists, nothing is toggled.
        for (var home = host; home != null; home = home.parent)

        {
            if (home.name != "Items/Info/Box")
                continue;

            home.EnableInClassList(
                "inv-info-material-card",
                material
            );
            break;
        }
        // ToList snapshots the query, because the loop body moves and removes elements.
        foreach (
            var panel in host.Query<VisualElement>(
                "Items/Description"
            ).ToList()
        )
        {
            panel.RemoveFromClassList(
                "item-description"
            );
            panel.AddToClassList(
                "inv-full-description"
            );
            panel
                .parent.AddToClassList(
                    "inv-full-template"
                );
            // Class swaps above apply to every panel, but the rest is skipped when the parent's
            // inline display is None. Stylesheet-resolved display is not checked.
            if (
                panel.parent.style.display
                == DisplayStyle.None
            )
                continue;
            // Collected into a list first because removing elements while the query enumerates
            // would disturb it.
            foreach (
                var divider in panel
                    .Query<VisualElement>(
                        null,
                        "items-divider"
                    )
                    .ToList()
            )
                divider.RemoveFromHierarchy();

            panel.Q("Items/Description/Preview")?.RemoveFromHierarchy();
            // For skill items the description text is rebuilt from the skill lines, one per line,
            // and the label is hidden when the formatted result is empty.
            if (
                data.Item != null
                && (data.Item.useAs == Item.UseAs.SkillMain || data.Item.useAs == Item.UseAs.SkillSecondary)
            )
            {
                var lines = ItemDescriptionPreviewView.ReadSkillLines(ItemsGameData.Inventory, data.Item);
                var text = panel.Q<Label>("item-description-text");
                text.text = ItemDescriptionView.FormatText(string.Join("\n", lines));
                text.style.display =
                    string.IsNullOrEmpty(text.text)
                        ? DisplayStyle.None
                        : DisplayStyle.Flex;
            }

            // Requirements move to the stats column only on upper-quality panels that are not in
            // compare mode.
            Layout(panel, panel.ClassListContains("items-upper-quality") && !data.Compared);

            panel.EnableInClassList(
                "inv-material-details",
                material
            );
            panel.EnableInClassList(
                "inv-bundle-details",
                data.BundleMaterial.HasValue
            );
            // LeftName exists only after Layout has built the columns, so this must follow Layout.
            // StyleKeyword.Null clears the inline value so stylesheet rules apply again for
            // non-materials.
            panel
                .Q(LeftName)
                .style.display = material
                ? (StyleEnum<DisplayStyle>)DisplayStyle.None
                : StyleKeyword.Null;
            var requirements = panel.Q("Items/Description/Section/Requirements");
            requirements.style.display = material
                ? (StyleEnum<DisplayStyle>)DisplayStyle.None
                : StyleKeyword.Null;
            ApplyMaterialLimit(panel, data);
            Compare(
                panel.Q("Items/Description/Compare"),
                data
            );
            // Runs last so the labels just created by ApplyMaterialLimit and Compare are sized
            // too.
            ApplyTextStyles(panel, minimum);
        }
        // With no rail found, button sizing is skipped.
        if (styled.Rail == null)
            return;
        styled.Rail
            .Query<Button>()
            .ForEach(
                button => MenuTextStyles.SetFontSize(button, 20f, minimum)
            );
    }

    private static void ApplyMaterialLimit(VisualElement panel, ItemQuickData data)
    {
        var row = panel.Q(MaterialCapacityName);
        // Only true materials are capped, and a limit of int.MaxValue is treated as uncapped;
        // bundle-only materials therefore lose the row.
        var capped = data.IsMaterial && data.MaterialLimit != int.MaxValue;
        panel.EnableInClassList("inv-material-capped", capped);
        if (!capped)
        {
            row?.RemoveFromHierarchy();
            return;
        }

        var language = LocalizationManager.Language;
        // The row's userData holds the data reference and language it was built for; when both
        // match, the existing row is kept untouched.
        if (row?.userData is (ItemQuickData cached, string cachedLanguage)
            && ReferenceEquals(cached, data)
            && cachedLanguage == language)
            return;

        row?.RemoveFromHierarchy();
        row = Element(MaterialCapacityName, "inv-material-capacity");
        row.userData = (data, language);

        var quantity = data.Quantity;
        var limit = data.MaterialLimit;
        // Example: quantity 1500 with limit 2000 shows "1,500 / 2,000" under the current culture;
        // a quantity over the limit falls back to QuantityText instead.
        var text = Text(
            quantity <= limit
                ? quantity.ToString("N0") + " / " + limit.ToString("N0")
                : data.QuantityText,
            "inv-material-capacity-value"
        );
        text.name = "Items/Description/MaterialCapacity/Value";
        row.Add(text);
        var progress = Element(null, "inv-material-capacity-track");
        var fill = Element(null, "inv-material-capacity-fill");
        // Clamped to 0–1, so 1500 of 2000 fills 75% and any overflow shows as a full bar.
        fill.style.width = Length.Percent(Mathf.Clamp01(quantity / (float)limit) * 100f);
        progress.Add(fill);
        row.Add(progress);
        if (data.SatchelCanRaiseLimit)
        {
            var hint = ArmoryLocalizationHelper.LocalizeWithFallback(
                "ui.items.material.satchel",
                "A Satchel adds {0}.");
            // The localized hint receives a fixed 20 in its {0} slot.
            row.Add(Text(string.Format(hint, 20), "inv-material-capacity-hint"));
        }

        // The row is appended to the container holding Metadata, after its existing children.
        var metadata = panel.Q("Items/Description/Metadata");
        metadata.parent.Add(row);
    }

    /// <summary>
    /// Splits the scroll content into a stats column on the left and a details
    /// column on the right; requirements go left only when asked to.
    /// </summary>
    private static void Layout(VisualElement panel, bool moveRequirements)
    {
        var scroll =
             panel.Q<ScrollView>(
                "item-description-scroll"
            );
        // Class changes are repeated on every call; adding or removing a class twice has no
        // further effect.
        scroll.RemoveFromClassList(
            "item-description-scroll"
        );
        scroll.AddToClassList(
            "inv-full-scroll"
        );
        scroll.AddToClassList(
            "ll-scroll-v3-body"
        );
        scroll.AddToClassList(
             "ll-scroll-narrow"
        );

        // The marker class makes sure the two callbacks are registered once per scroll view;
        // without it each Apply would stack another pair.
        if (
            !scroll.ClassListContains(
                "inv-full-scroll--pixels"
            )
        )
        {
            scroll.AddToClassList(
                "inv-full-scroll--pixels"
            );
            // Layout can run before the view is attached, when the scale is still unknown, so size
            // changes and attachment rerun the scrollbar sizing.
            scroll.RegisterCallback<
                GeometryChangedEvent>(
                    _ => LayoutScroller(
                        scroll
                    )
                );
            scroll.RegisterCallback<
                AttachToPanelEvent>(
                    _ => LayoutScroller(
                        scroll
                    )
                );
        }

        LayoutScroller(scroll);

        var columns =
            scroll.Q(ColumnsName);

        // On first layout, every existing content child goes into the details column. Only then
        // are the columns added, so they become the scroll view's only content child.
        if (columns == null)
        {
            columns =
                Element(
                    ColumnsName,
                    "inv-full-columns"
                );
            columns.Add(
                Element(
                    LeftName,
                    "inv-full-column inv-full-stats"
                )
            );
            columns.Add(
                Element(
                    RightName,
                    "inv-full-column inv-full-details"
                )
            );

            foreach (
                var node
                in scroll
                    .contentContainer
                    .Children()
                    .ToList()
            )
            {
                columns
                    .Q(RightName)
                    .Add(node);
            }

            scroll.Add(columns);
        }

        var left =
            columns.Q(LeftName);
        var right =
            columns.Q(RightName);

        // Move does nothing when the element is missing or already in that column.
        Move(
            panel.Q(
                "Items/Description/BaseStats"
            ),
            left
        );
        Move(
            panel.Q(
                "item-description-mods"
            ),
            left
        );

        var delta =
            panel.Q(
                "Items/Description/Compare"
            );

        // Keeps the comparison block pinned at the top of the stats column.
        if (
            delta != null
            &&
            left.IndexOf(delta) != 0
        )
        {
            left.Insert(0, delta);
        }

        var meaning =
            panel.Q(
                "Items/Description/StatMeaning"
            );

        if (
            meaning != null
            &&
            meaning.parent != right
        )
        {
            right.Insert(0, meaning);
        }

        var requirements =
            panel.Q(
                "Items/Description/Section/Requirements"
            );
        // Requirements must exist in the panel, since their parent is read without a null check.
        var requirementsHome =
            moveRequirements
                ? left
                : right;

        if (
            requirements.parent
            != requirementsHome
        )
        {
            requirementsHome.Add(
                requirements
            );
        }

        var description =
            right.Q(
                DescriptionName
            );

        // The description section is created once: a heading label plus the panel's existing
        // description label, moved inside it.
        if (description == null)
        {
            description =
                Element(
                    DescriptionName,
                    "inv-full-section"
                );

            var heading =
                Text(
                    string.Empty,
                    "inv-full-heading"
                );
            description.Add(
                heading
            );
            description.Add(
                panel.Q(
                    "item-description-text"
                )
            );
            right.Add(description);
        }

        // The heading is relocalized on every pass so a language change shows without rebuilding
        // the section.
        description
            .Q<Label>(
                null,
                "inv-full-heading"
            )
            .text =
            ArmoryLocalizationHelper.LocalizeWithFallback("ui.item.description", "Description");
        // The whole section hides when the description text is empty.
        description.style.display =
            string.IsNullOrEmpty(
                description
                    .Q<Label>(
                        "item-description-text"
                    )
                    .text
            )
                ? DisplayStyle.None
                : DisplayStyle.Flex;

        if (
            meaning != null
            &&
            right.IndexOf(meaning) != 0
        )
        {
            right.Insert(0, meaning);
        }

        // Target order in the details column is meaning, requirements, description. With meaning
        // present and requirements kept right, the indices are 0, 1 and 2; if requirements moved
        // left, description takes index 1.
        var requirementIndex =
            meaning == null
                ? 0
                : 1;

        if (
            !moveRequirements
            &&
            right.IndexOf(requirements)
            != requirementIndex
        )
        {
            right.Insert(
                requirementIndex,
                requirements
            );
        }

        var descriptionIndex =
            moveRequirements
                ? requirementIndex
                : requirementIndex + 1;

        if (
            right.IndexOf(description)
            != descriptionIndex
        )
        {
            right.Insert(
                descriptionIndex,
                description
            );
        }
    }

    /// <summary>
    /// Keep the native vertical scrollbar six physical pixels wide.
    /// </summary>
    private static void LayoutScroller(ScrollView scroll)
    {
        var scale =
            scroll.panel?.scaledPixelsPerPoint
            ?? 0f;

        if (scale <= 0f)
            return;

        // Rounds down to whole physical pixels. For example, scale 1.25 gives floor(7.5) = 7
        // pixels, or 5.6 points.
        var width =
            Mathf.Floor(6f * scale) / scale;

        // Width, minWidth and maxWidth are all set so the layout cannot stretch or shrink the
        // scrollbar.
        scroll.verticalScroller
            .style
            .width =
        scroll.verticalScroller
            .style
            .minWidth =
        scroll.verticalScroller
            .style
            .maxWidth =
            width;
    }

    private static void Compare(VisualElement block, ItemQuickData data)
    {
        if (block == null)
            return;
        // Materials, missing items and potions get an emptied, hidden block, and their cache key
        // is cleared so a later comparison rebuilds.
        if (
            data.IsMaterial
            || data.Item == null
            || ItemInspectorBlocks.IsPotion(data.Item)
        )
        {
            block.Clear();
            block.userData = null;
            block.style.display = DisplayStyle.None;
            return;
        }

        // Outside compare mode the block is left exactly as it is, neither cleared nor hidden.
        if (!data.Compared)
            return;
        // The key pairs the entry collection with the language under default tuple equality. The
        // header check forces a rebuild if the block was emptied elsewhere.
        var identity = (data.Entries, LocalizationManager.Language);
        var header = block.Q(TableHeaderName);
        if (identity.Equals(block.userData) && header != null)
            return;

        block.Clear();
        block.userData = identity;
        block.style.display = DisplayStyle.Flex;
        block.Add(
            Text(
                ArmoryLocalizationHelper.LocalizeWithFallback("ui.item.compare", "Compared to Equipped"),
                "inv-full-heading"
            )
        );
        header = Element(TableHeaderName, "inv-full-compare-row inv-full-compare-head");
        header.Add(Text(ArmoryLocalizationHelper.LocalizeWithFallback("ui.item.stats", "Stat"), "inv-full-stat-name"));
        header.Add(Text(ArmoryLocalizationHelper.LocalizeWithFallback("ui.inventory.equipped", "Equipped"), "inv-full-number"));
        header.Add(Text(ArmoryLocalizationHelper.LocalizeWithFallback("ui.item.compare.this", "This"), "inv-full-number"));
        var changeHeader = Text(ArmoryLocalizationHelper.LocalizeWithFallback("ui.item.compare.change", "Change"), "inv-full-number");
        changeHeader.AddToClassList("inv-full-change");
        header.Add(changeHeader);
        block.Add(header);
        // Skips the quality entry and entries that are zero on both sides. Rows are ordered base,
        // mod, element, then everything else, and within a group by the numeric part of the id.
        foreach (var entry in data.Entries
                .Where(
                    item =>
                        item.Id != "quality"
                        &&
                        (item.Value != 0f
                         || item.Previous != 0f)
                )
                .OrderBy(
                    item =>
                        item.Group == "base"
                            ? 0
                            : item.Group == "mod"
                                ? 1
                            : item.Group == "element"
                                ? 2
                                : 3
                )
                .ThenBy(item => StatOrder(item.Id)))
        {
            var row = Element(
                "Items/Description/Compare/"
                    + entry.Id,
                "inv-full-compare-row"
            );
            var name = Element(
                null,
                "inv-full-stat-name"
            );
            if (
                !string.IsNullOrEmpty(
                    entry.Sprite
                )
            )
                name.Add(
                    ItemInspectorBlocks
                        .StatIconElement(
                            entry.Sprite
                        )
                );
            name.Add(
                Text(
                    entry.Label,
                    "inv-full-stat-text"
                )
            );
            row.Add(name);
            row.Add(
                Text(
                    Percent(
                        entry,
                        entry.PreviousText
                    ),
                    "inv-full-number"
                )
            );
            row.Add(
                Text(
                    Percent(
                        entry,
                        entry.ValueText
                    ),
                    "inv-full-number"
                )
            );
            // An em dash marks a change that does not apply. Gain or loss styling is added only
            // for a nonzero applicable delta.
            var change = Text(
                !entry.DeltaApplicable
                    ? "—"
                    : Percent(
                        entry,
                        entry.DeltaText
                    ),
                "inv-full-number"
            );
            change.AddToClassList("inv-full-change");
            if (entry.DeltaApplicable && entry.Delta != 0f)
                change.AddToClassList(
                    entry.Delta > 0f
                        ? "inv-gain"
                        : "inv-loss"
                );
            row.Add(change);
            block.Add(row);
        }
    }

    /// <summary>
    /// Adds a percent sign only for the ids base:1 and base:7, and only when the entry is not
    /// already flagged as a percentage.
    /// </summary>
    private static string Percent(
        InventoryDetailPresentation.Entry entry,
        string text
    ) =>
        !entry.Percent
        && (entry.Id == "base:1"
            || entry.Id == "base:7")
            ? text + "%"
            : text;

    /// <summary>
    /// Parses the part after the first colon, so "mod:12" gives 12. With no colon, IndexOf returns
    /// -1 and the whole id is parsed; anything unparseable sorts as 0.
    /// </summary>
    private static int StatOrder(string id)
    {
        var separator =
            id.IndexOf(':');
        return int.TryParse(
            id.Substring(separator + 1),
            out var value
        )
            ? value
            : 0;
    }
    /// <summary>
    /// Scales the detail labels to the live scale, skipping those inside pilot tiles.
    /// </summary>
    private static void ApplyTextStyles(VisualElement panel, float minimum)
    {
        foreach (var label in panel.Query<Label>().ToList())
        {
            // Labels inside buttons carrying the pilot tile class keep their own size.
            if (label.GetFirstAncestorOfType<Button>()?.ClassListContains("inventory-pilot-tile") == true)
                continue;
            // The capacity figure uses 26 and every other label 20, each bounded by the minimum
            // computed in Apply.
            var size = label.ClassListContains("inv-material-capacity-value") ? 26f : 20f;
            MenuTextStyles.SetFontSize(label, size, minimum);
        }
    }

    private static void Move(
        VisualElement child,
        VisualElement parent
    )
    {
        if (
            child != null
            &&
            child.parent != parent
        )
        {
            parent.Add(child);
        }
    }

    private static VisualElement Element(
        string name,
        string classes
    )
    {
        // Ignore lets pointer events pass through these layout-only elements.
        var element =
            new VisualElement
            {
                name = name,
                pickingMode =
                    PickingMode.Ignore
            };

        // Classes are separated by single spaces, e.g. "inv-full-column inv-full-stats" adds two
        // classes.
        foreach (
            var cls in classes.Split(
                ' '
            )
        )
        {
            element.AddToClassList(
                cls
            );
        }

        return element;
    }

    private static Label Text(
        string text,
        string cls
    )
    {
        var label =
            new Label(text)
            {
                pickingMode =
                    PickingMode.Ignore
            };
        // Every label gets the shared inv-label class plus exactly one specific class.
        label.AddToClassList(
            "inv-label"
        );
        label.AddToClassList(cls);

        return label;
    }
}
