/*
 * Lays out an inventory item tile in UI Toolkit: it squares the tile, then draws the rarity tint,
 * quality frame, seam, counters and small status marks around the item art, scaling every offset
 * by a unit equal to the tile width over 72. ApplyFlow picks one of three paths from the tile's
 * classes: material, picture or item. The item path, Apply, runs ApplySquare for the base geometry
 * and then ApplySlot, which calls ApplyBase, ApplyVerdict, ApplyTrash and Mark in a fixed order,
 * because later steps read elements and opacities that earlier ones set. Most marks are found or
 * created by element name and removed when they no longer apply, so repeated passes reuse the same
 * tree. Sizing that depends on pixel density is redone once the tile attaches to a panel.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The only mutable state is the cached tile style sheet; everything else is constants and helpers
/// that write straight into the elements they are given.
/// </summary>
public static class InventoryTilePresentation
{
    // The trash mark: a red X over the tile.
    public const string TrashMarkName = "Items/Tile/Trash";
    public const string StripName = "Items/Tile/Metadata";
    public const string ModCountName = "Items/Tile/ModCount";
    public const float BagTileHeight = 135f;
    public const float MetadataStripHeight = 43f;
    // The small quality band beneath a square inventory icon.
    public const string RarityLineName = "Items/Tile/RarityLine";
    public const string QualityBadgeName = "Items/Tile/QualityBadge";
    public const string UpgradeArrowName = "Items/Tile/UpgradeArrow";
    /// <summary>
    /// Cached by AttachStyles after the first successful lookup and shared by every tile; it stays
    /// null, and the lookup is retried, until a sheet named ItemTile is found.
    /// </summary>
    private static StyleSheet tileSheet;
    public const string NoUseName = "Items/Tile/NoUse";
    public const string PipsName = "Items/Tile/ModPips";
    public const string EnchantMarkName = "Items/Tile/EnchantMark";
    public const string TemperMarkName = "Items/Tile/TemperMark";
    public const string QualityNumberName = "Items/Tile/QualityNumber";
    public const string BoundMarkName = "Items/Tile/BoundMark";
    public const string SmithMarkName = "Items/Tile/SmithMark";
    // The seam: a thin outlined band one quality-border inside the tile,
    // every tile size alike, so adjacent cells read apart whatever the
    // backgrounds share.
    public const string SeparatorName = "Items/Tile/QualitySeparator";
    public const string KitMarkName = "Items/Tile/KitMark";

    public const string PipSprite = "items_augment_pip";
    public const string EnchantSprite = "inventory_pilot_enchant";
    public const string CorruptEnchantSprite = "inventory_pilot_corrupt";
    public const string BoundSprite = "items_bound";
    public const string SmithLockedSprite = "items_corruption_rune";
    public const string TemperSprite = "inventory_pilot_anvil";
    // The quality frame's line width and opacity.
    public const float QualityBorderWidth = 2f;
    public const float QualityBorderAlpha = 0.88f;
    /// <summary>
    /// Theme variable for the seam's border colour, applied in ApplyBase.
    /// </summary>
    public const string SeparatorToken = "--ui-item-tile-seam";
    /// <summary>
    /// Screen-pixel floor for quality digits; QualityFloor divides it by the panel scale to get
    /// points, so 11 at scale 2 gives 5.5.
    /// </summary>
    public const float MinQualityNumberPixels = 11f;
    /// <summary>
    /// Screen-pixel floor for count text, which FitCount raises on sparse panels: at 0.5 pixels per
    /// point the floor becomes 28 points, while at 2 it stays 14.
    /// </summary>
    public const float MinCountPixels = 14f;
    /// <summary>
    /// Line height as a multiple of font size, used wherever a text line is sized: a 15-point count
    /// gets a 20.4-point line.
    /// </summary>
    public const float TextLineFactor = 1.36f;
    /// <summary>
    /// Per-character width as a fraction of font size, which FitCount uses to decide whether a kit
    /// label fits; ApplyVerdict also uses it as the share of the arrow plate filled by its icon.
    /// </summary>
    private const float KitMarkCharWidth = 0.7f;
    /// <summary>
    /// Device-pixel width below which IsSmall treats a tile as small: a 40-point tile at 1.5 pixels
    /// per point is 60 pixels and counts as small.
    /// </summary>
    public const float SmallSlotPixels = 64f;
    public const float MinTileTextUnits = 14f;
    /// <summary>
    /// Marks ApplySlot draws only in detailed mode; they are removed together when a tile is not
    /// detailed, has no item, or is a picture tile.
    /// </summary>
    private static readonly string[] DetailedMarks = new[]
    {
        PipsName, EnchantMarkName, TemperMarkName,
        QualityNumberName, BoundMarkName
    };

    /// <summary>
    /// Opacity of the surface colour behind number plates and marks.
    /// </summary>
    private const float PlateAlpha = 0.86f;
    /// <summary>
    /// Outline width for small counts in device pixels; NumberPlate divides it by the panel scale
    /// so the outline stays half a device pixel at any density.
    /// </summary>
    private const float SmallNumberOutlinePixels = 0.5f;

    /// <summary>
    /// Badge reads these classes on material labels: a limit label sits 6 units higher and a full
    /// label takes the loss colour.
    /// </summary>
    public const string MaterialLimitClass = "items-material-limit";
    /// <summary>
    /// ApplyFlow sends tiles carrying this class to ApplyPicture.
    /// </summary>
    public const string PictureClass = "items-inspector-tile";
    public const string MaterialFullClass = "items-material-full";
    private const float MaterialBandRoom = 6f;

    /// <summary>`RarityTint` strength per rarity level.</summary>
    public static readonly float[] RarityTintAlpha = { 0f, 0.1f, 0.2f, 0.2f, 0.2f };
    /// <summary>
    /// How far RarityTint pulls each rarity's colour towards its own grey, by the same index:
    /// levels 1 to 3 move 35% of the way, level 4 only 5%.
    /// </summary>
    public static readonly float[] RarityTintGrey = { 0f, 0.35f, 0.35f, 0.35f, 0.05f };

    /// <summary>
    /// Classes of elements that ApplySquare hides on every call; they stay in the tree with display
    /// none rather than being removed.
    /// </summary>
    private static readonly string[] HiddenMarkClasses =
    {
        "items-tile-rarity",
        "items-tile-augments",
        "items-tile-enchant",
        "items-tile-tempered",
        "items-tile-lock",
    };

    /// <summary>
    /// Element names ApplySquare hides the same way, leaving them in place for any lookup by name.
    /// </summary>
    private static readonly string[] HiddenMarkNames =
    {
        "Items/Tile/Equipped",
        "Items/Tile/SkillBook",
        "Items/Tile/RarityLine",
        "Items/Tile/QualityBadge",
        "Items/Tile/Metadata",
        "Items/Tile/Mods",
    };

    /// <summary>The rarity colour tinted towards grey. Normal rarity
    /// tints nothing.</summary>
    public static Color RarityTint(Color colour, int rarity)
    {
        // Clamping makes out-of-range levels read the first or last entry instead of throwing.
        // Example: rarity 1 on pure red, whose grayscale is about 0.3, moves 35% towards that grey
        // and gets alpha 0.1; rarity 0 keeps the colour but alpha 0, so nothing shows.
        rarity = Mathf.Clamp(rarity, 0, RarityTintAlpha.Length - 1);
        float grey = colour.grayscale;
        Color tint = Color.Lerp(colour, new Color(grey, grey, grey),
            RarityTintGrey[rarity]);
        tint.a = RarityTintAlpha[rarity];
        return tint;
    }

    /// <summary>The hits a Temper put into every seal.</summary>
    public static int TemperHits(InventoryItem instance)
    {
        // Resolves the temper token from the item metadata for the grid's current season; a null
        // item skips the lookup.
        SeasonalItemToken token = instance != null
            ? Inventory.ResolveDisplayTemperToken(
                instance.meta_data, InventoryGridView.Season)
            : null;
        // Sums the hits of every tier; a missing token or tier array counts as zero, so callers
        // compare the result with zero to decide whether the anvil mark shows.
        return token?.tiers == null ? 0 : token.tiers.Sum();
    }

    /// <summary>
    /// Counts elemental mods parsed from the item metadata; a null item, unparsable metadata or a
    /// null id array all give 0.
    /// </summary>
    private static int ElementModCount(InventoryItem instance)
    {
        return instance != null
            && ItemElementalReader.TryParse(instance.meta_data, out var block)
            ? ItemElementalReader.ToElementalModIds(block)?.Length
              ?? 0
            : 0;
    }

    /// <summary>
    /// Listed mods plus elemental mods, with each missing part counting as zero.
    /// </summary>
    public static int ModCount(InventoryItem instance)
    {
        return (instance?.itemMods?.Count ?? 0) + ElementModCount(instance);
    }

    /// <summary>
    /// Sets one radius on all four corners; callers pass 0 to force square corners, or a value as
    /// large as the side to make a circle.
    /// </summary>
    private static void Round(VisualElement e, float radius)
    {
        e.style.borderTopLeftRadius =
            e.style.borderTopRightRadius =
            e.style.borderBottomLeftRadius =
            e.style.borderBottomRightRadius = radius;
    }

    /// <summary>
    /// Sets one border width on all four sides.
    /// </summary>
    private static void Border(VisualElement e, float weight)
    {
        e.style.borderLeftWidth =
            e.style.borderRightWidth =
            e.style.borderTopWidth =
            e.style.borderBottomWidth = weight;
    }

    /// <summary>
    /// Find-or-create by name: returns the first descendant with that name, else adds a new direct
    /// child that ignores pointer input, so it never takes clicks meant for the tile. Repeated
    /// layout passes therefore reuse one element per name.
    /// </summary>
    private static VisualElement Child(VisualElement parent, string name)
    {
        var mark = parent.Q(name);
        if (mark != null) return mark;
        mark = new VisualElement { name = name, pickingMode = PickingMode.Ignore };
        parent.Add(mark);
        return mark;
    }

    /// <summary>
    /// Gives a mark the rounded, mostly opaque surface plate that lifts it off the item art, with a
    /// radius of 3 units.
    /// </summary>
    private static void Plate(VisualElement mark, float unit)
    {
        Round(mark, 3f * unit);
        InventoryPresentation.Palette(mark, "background",
            "--ui-item-tile-surface", PlateAlpha);
    }

    /// <summary>
    /// Shows or removes one square icon mark. When not shown the element is removed, not hidden, so
    /// later name lookups return null. A pilot sprite, when given, takes precedence over the UI
    /// atlas sprite; the mark is boxed as a side-by-side square at x, y.
    /// </summary>
    private static void Mark(VisualElement tile, string name,
        bool shown, string ui2Sprite, string pilotSprite,
        float x, float y, float side, float unit)
    {
        var mark = tile.Q(name);
        if (!shown)
        {
            mark?.RemoveFromHierarchy();
            return;
        }
        mark ??= Child(tile, name);
        if (pilotSprite != null)
            InventoryPresentation.Sprite(mark, pilotSprite);
        else
            AtlasIcon.SetUi2(mark, ui2Sprite);
        mark.style.unityBackgroundScaleMode = ScaleMode.ScaleToFit;
        InventoryPresentation.Box(mark, x, y, side, side);
        Plate(mark, unit);
        // Moved to the last sibling position so it draws over the art and layers already on the
        // tile.
        mark.BringToFront();
    }

    /// <summary>
    /// Draws the layers beneath the marks: the kit label, the rarity tint, and the quality frame
    /// with its seam. ApplySlot calls it first, so the marks it adds later can be raised above
    /// these layers.
    /// </summary>
    private static void ApplyBase(VisualElement tile, InventoryItem instance,
        float width, float unit)
    {
        // A kit label replaces the item's own rarity with the kit's; otherwise rarity comes from
        // matching the rarity colour, counting only listed mods.
        var kit = PlayerInventory.KitTileMark(instance, out int kitRarity);
        int rarity = kit != null
            ? kitRarity
            : RarityIndex(instance, instance?.itemMods?.Count ?? 0);
        var kitMark = tile.Q<Label>(KitMarkName);
        if (kit == null)
            kitMark?.RemoveFromHierarchy();
        else
        {
            // Created once with count styling and reused; its text and no-wrap setting are
            // refreshed on every pass, and FitCount may hide it later when the text is too wide.
            if (kitMark == null)
            {
                kitMark = new Label {
                    name = KitMarkName,
                    pickingMode = PickingMode.Ignore
                };
                kitMark.AddToClassList("items-tile-label");
                kitMark.AddToClassList("items-tile-count");
                tile.Add(kitMark);
            }
            kitMark.text = kit;
            kitMark.style.whiteSpace = WhiteSpace.NoWrap;
        }

        // The old rarity line is hidden on squared tiles, because the tint layer carries rarity
        // instead.
        var line = tile.Q(RarityLineName);
        if (line != null)
            line.style.display = DisplayStyle.None;
        // The tint fills the whole square with no image and square corners, and is hidden at
        // rarity 0. The bound callback turns the theme colour into the tint through RarityTint.
        var tint = tile.Q<VisualElement>(null, "armory-rarity-layer");
        if (tint != null)
        {
            tint.style.backgroundImage = StyleKeyword.None;
            tint.style.display = rarity > 0 ? DisplayStyle.Flex : DisplayStyle.None;
            InventoryPresentation.Box(tint, 0f, 0f, width, width);
            Round(tint, 0f);
            InventoryPresentation.BindPalette(tint, "background",
                RarityLineTokens[rarity], c =>
                {
                    tint.style.backgroundColor = RarityTint(c, rarity);
                });
        }

        // Without a frame there is nothing to colour, and the seam is not drawn either.
        var frame = tile.Q<VisualElement>(null, "armory-quality-frame");
        if (frame == null)
            return;
        int quality = instance?.quality ?? 0;
        // The frame is 2 units wide: 2 points on a 72-point tile, 1 point on a 36-point one.
        float borderWidth = QualityBorderWidth * unit;
        Border(frame, borderWidth);
        // The visible gutter that keeps square backgrounds and adjacent
        // qualities from reading as one field. Layered just behind the
        // frame and sized to at least one device pixel.
        VisualElement seam = Child(tile, SeparatorName);
        // The seam weight is at least one unit and at least one device pixel. At 0.5 pixels per
        // point with unit 0.5 it becomes 2 points; at 2 pixels per point with unit 1 it stays 1.
        // The 0.01 guard keeps a zero scale from dividing by zero.
        float pixels = tile.panel?.scaledPixelsPerPoint ?? 1f;
        float seamWeight = Mathf.Max(unit, 1f / Mathf.Max(pixels, 0.01f));
        // The seam is inset by the frame width on every side, so a 72-point tile with a 2-point
        // frame gets a 68-point seam starting at 2, 2.
        InventoryPresentation.Box(seam, borderWidth, borderWidth,
            width - 2f * borderWidth, width - 2f * borderWidth);
        Border(seam, seamWeight);
        Round(seam, 0f);
        seam.style.backgroundColor = Color.clear;
        InventoryPresentation.Palette(seam, "border", SeparatorToken);
        seam.PlaceBehind(frame);
        // Poor quality uses the theme's strong border colour; every other quality uses its own
        // quality colour at 0.88 opacity, fixed rather than bound to the theme.
        if (QualityVariables.GetQualityLevel(quality)
            == QualityVariables.QualityLevel.Poor)
        {
            InventoryPresentation.Palette(frame, "border", "--ui-border-strong");
        }
        else
        {
            Color qualityColor = ArmoryColorHelper.GetItemQualityColor(quality);
            InventoryPresentation.FixedPalette(frame, "border",
                new Color(qualityColor.r, qualityColor.g, qualityColor.b,
                    QualityBorderAlpha));
        }
    }

    /// <summary>One square's upgrade arrow or no-use badge.</summary>
    private static void ApplyVerdict(VisualElement tile, InventoryItem instance,
        bool? isUpgrade, float x, float y, float side, float unit)
    {
        // Looks up the catalogue item for the instance; a missing helper, database or instance
        // leaves item null, which turns off both the arrow and the badge.
        var item = instance != null
            ? ItemsGameData.Helper?.ItemDatabase?.FetchItemByID(instance.itemID)
            : null;
        var inventory = ItemsGameData.Inventory;
        // Equipped items get no verdict at all.
        bool carried = instance != null && inventory != null
            && inventory.EquippedList?.Contains(instance) == true;
        // Stats come from the inventory's player, falling back to the shared game stats when there
        // is no inventory or no player stats.
        var stats = inventory?.PlayerStats
            ?? ItemsGameData.Stats;
        // Only Gear can show an upgrade arrow, but comparable items and potions can also be
        // refused when their requirements fail.
        bool upgradeable = item != null
            && InventoryBackpackView.CategoryOf(item) == "Gear";
        bool comparable = upgradeable
            || (item != null
                && (ItemInspectorBlocks.IsComparable(item)
                    || ItemInspectorBlocks.IsPotion(item)));
        // A refused item never shows an arrow. The caller's isUpgrade, when not null, replaces the
        // score evaluation, which runs only for unequipped gear that was not refused.
        bool refused = !carried && comparable
            && ItemUpgradeScore.RequirementsFailed(item, instance, stats);
        bool upgrade = !carried && !refused && upgradeable
            && (isUpgrade ?? ItemUpgradeScore.Evaluate(instance, item,
                inventory, Inventory.ResolveDisplaySeason()).IsUpgrade);
        var arrow = tile.Q(UpgradeArrowName);
        if (upgrade)
        {
            // The arrow is a round plate holding one inner icon child, created once. The icon is
            // inset 15% and fills 70% of the side, so it sits centred: an 18-point side gives a
            // 12.6-point icon at 2.7, 2.7.
            arrow = Child(tile, UpgradeArrowName);
            arrow.style.backgroundImage = StyleKeyword.None;
            if (arrow.childCount == 0)
                arrow.Add(new VisualElement { pickingMode = PickingMode.Ignore });
            AtlasIcon.SetUi2(arrow[0], "icon_inventory_arrow_up_green");
            arrow[0].style.unityBackgroundScaleMode = ScaleMode.ScaleToFit;
            InventoryPresentation.Box(arrow, x, y, side, side);
            InventoryPresentation.Box(arrow[0], side * 0.15f,
                side * 0.15f, side * KitMarkCharWidth,
                side * KitMarkCharWidth);
            Round(arrow, side);
            InventoryPresentation.Palette(arrow, "background",
                "--ui-item-tile-surface", 0.8f);
            arrow.style.display = DisplayStyle.Flex;
            arrow.BringToFront();
        }
        else
        {
            arrow?.RemoveFromHierarchy();
        }

        // The item art drops to 0.32 opacity for a refused item and returns to full otherwise;
        // ApplyTrash runs afterwards and may dim it again.
        var noUse = tile.Q<VisualElement>(null, "armory-icon-foreground");
        if (noUse != null)
        {
            noUse.style.opacity = refused ? 0.32f : 1f;
        }
        var badge = tile.Q(NoUseName);
        if (refused)
        {
            // The badge is a ring with one bar, rotated 45 degrees. Its diameter is 80% of the
            // side and its weight is the larger of 1.6 units and 13% of the diameter: side 18 at
            // unit 1 gives a 14.4 diameter, offset 1.8 inside the side box, with weight 1.872.
            badge = Child(tile, NoUseName);
            if (badge.childCount == 0)
                badge.Add(new VisualElement { pickingMode = PickingMode.Ignore });
            float diameter = side * 0.8f;
            float weight = Mathf.Max(1.6f * unit, diameter * 0.13f);
            InventoryPresentation.Box(badge, x + (side - diameter) / 2f,
                y + (side - diameter) / 2f, diameter, diameter);
            Border(badge, weight);
            Round(badge, diameter);
            InventoryPresentation.Palette(badge, "border", "--ui-danger", 0.85f);
            badge.style.rotate = new Rotate(Angle.Degrees(45f));
            // The bar spans the ring's inner width, the diameter minus both borders, and is one
            // weight thick.
            InventoryPresentation.Box(badge[0], 0f,
                (diameter - 3f * weight) / 2f, diameter - 2f * weight, weight);
            InventoryPresentation.Palette(badge[0], "background", "--ui-danger", 0.85f);
            badge.BringToFront();
        }
        else
        {
            badge?.RemoveFromHierarchy();
        }
    }

    /// <summary>
    /// Draws a red X over bag tiles whose unique id the player inventory marks as trash; read-only
    /// and non-bag tiles never show it.
    /// </summary>
    private static void ApplyTrash(VisualElement tile, InventoryItem instance,
        float width, float unit, bool readOnly)
    {
        bool trashed = !readOnly && instance != null
            && tile.ClassListContains("items-bag-tile")
            && ItemsGameData.Inventory?.PlayerInventory
                ?.IsTrash(instance.itemUniqueID) == true;
        var mark = tile.Q(TrashMarkName);
        // Without trash the mark is removed and the icon opacity stays as ApplyVerdict, or the
        // read-only branch of ApplySlot, set it.
        if (!trashed)
        {
            mark?.RemoveFromHierarchy();
            return;
        }

        // The art under the red X stays, only dimmed.
        var icon = tile.Q<VisualElement>(null, "armory-icon-foreground");
        if (icon != null)
            icon.style.opacity = 0.32f;

        // Two drawn bars, no glyph.
        mark = Child(tile, TrashMarkName);
        // Tops the mark up to exactly two bar children, so a reused mark keeps its bars.
        while (mark.childCount < 2)
            mark.Add(new VisualElement { pickingMode = PickingMode.Ignore });
        // The X box is 60% of the tile, centred, and each bar is the larger of 2 units and 12% of
        // that box. A 72-point tile gives a 43.2-point box at 14.4, 14.4 with 5.184-point bars.
        float side = width * 0.6f;
        float weight = Mathf.Max(2f * unit, side * 0.12f);
        InventoryPresentation.Box(mark, (width - side) / 2f,
            (width - side) / 2f, side, side);
        for (int i = 0; i < 2; i++)
        {
            // Each bar is a full-width strip across the box's vertical middle, turned to plus or
            // minus 45 degrees about its centre so the two cross.
            InventoryPresentation.Box(mark[i], 0f, (side - weight) / 2f,
                side, weight);
            InventoryPresentation.Palette(mark[i], "background", "--ui-danger", 0.9f);
            mark[i].style.rotate = new Rotate(Angle.Degrees(i == 0 ? 45f : -45f));
        }
        mark.BringToFront();
    }

    /// <summary>Places a number plate at the tile's corner and sizes its
    /// text. `small` plates sit flush with the edge, without a
    /// background.</summary>
    private static void NumberPlate(Label number, float right, float bottom,
        float height, float size, float unit, bool small)
    {
        // A missing label is skipped; an empty one is hidden but still styled, so it is ready when
        // text arrives.
        if (number == null)
            return;
        number.style.display = string.IsNullOrEmpty(number.text)
            ? DisplayStyle.None : DisplayStyle.Flex;
        number.style.position = Position.Absolute;
        // Anchored by right and bottom, so the plate grows leftwards and upwards from the corner
        // as digits are added.
        number.style.left = number.style.top = StyleKeyword.Auto;
        number.style.right = small ? 0f : right;
        number.style.bottom = small ? 0f : bottom;
        number.style.width = StyleKeyword.Auto;
        number.style.paddingLeft = number.style.paddingRight = (small ? 1f : 3f) * unit;
        number.style.paddingTop = number.style.paddingBottom = 0f;
        Round(number, 4f * unit);
        // Sizing always goes through FitCount's small path, and bottom -1 makes it leave top
        // alone, so the corner anchoring above controls position.
        FitCount(number, (height, size, unit, true, -1f));
        number.style.unityTextAlign = TextAnchor.MiddleCenter;
        InventoryPresentation.Palette(number, "text", "--color-text-strong");
        if (small)
            InventoryPresentation.FixedPalette(number, "background", Color.clear);
        else
            InventoryPresentation.Palette(number, "background",
                "--ui-item-tile-surface", PlateAlpha);
        // Small plates have no background, so a thin black outline of half a device pixel keeps
        // their digits legible on the art; at 2 pixels per point that is 0.25 points. Large plates
        // get no outline.
        float pixels = number.panel?.scaledPixelsPerPoint ?? 1f;
        number.style.unityTextOutlineColor = Color.black;
        number.style.unityTextOutlineWidth =
            small ? SmallNumberOutlinePixels / pixels : 0f;
        number.BringToFront();
    }

    /// <summary>Sizes a count now and again once it is attached to a
    /// panel, so a count measured before its panel existed adopts the
    /// panel point size.</summary>
    internal static void FitCount(Label label,
        (float height, float size, float unit, bool small, float bottom) a)
    {
        // The first fit uses the current panel scale, or 1 when there is no panel.
        FitCount(label, label.panel?.scaledPixelsPerPoint ?? 1f, a);
        // Refits with the same arguments on attach, so a label sized while detached is corrected
        // to the real scale.
        label.RegisterCallback<AttachToPanelEvent,
                (float height, float size, float unit, bool small, float bottom)>(
            OnCountAttach, a);
        // Upgrade labels also track their drawn height on every geometry change through
        // HoldDrawnLine.
        if (label.ClassListContains("items-tile-upgrade"))
        {
            // Hold the label against its measured line once the
            // geometry exists.
            label.RegisterCallback<GeometryChangedEvent,
                    (float height, float size, float unit, bool small, float bottom)>(
                OnCountGeometry, a);
        }
    }

    /// <summary>A count holds its foot while the line draws in: the
    /// configured height is the floor, never the ceiling.</summary>
    internal static void HoldDrawnLine(Label label, float minimum, float bottom)
    {
        // Measuring needs a panel and some text; without them the height FitCount set stands.
        if (label.panel == null || string.IsNullOrEmpty(label.text))
            return;
        float measured = label.MeasureTextSize(label.text, 0f,
            VisualElement.MeasureMode.Undefined, 0f,
            VisualElement.MeasureMode.Undefined).y;
        if (float.IsNaN(measured))
            return;
        // The height never drops below the configured minimum or one text line, and grows to the
        // measured text height when that is taller.
        float wanted = Mathf.Max(minimum,
            label.resolvedStyle.fontSize * TextLineFactor, measured);
        // Writing the height back triggers another geometry pass, so a
        // height already close enough is left alone.
        if (Mathf.Abs(wanted - label.style.height.value.value) < 0.5f)
            return;
        label.style.height = wanted;
        // A non-negative bottom keeps the foot fixed, moving the top up as the height grows.
        if (bottom >= 0f)
            label.style.top = bottom - wanted;
    }

    /// <summary>
    /// Sets font size and line height for a count. The screen floor rises as density falls below
    /// one pixel per point. The small path passes floor and screen floor to MenuTextStyles; the
    /// other path takes the larger of the two directly.
    /// </summary>
    internal static void FitCount(Label label, float pixels,
        (float height, float size, float unit, bool small, float bottom) a)
    {
        var (height, floor, unit, small, bottom) = a;
        float screenFloor = MinCountPixels * Mathf.Max(1f, 1f / Mathf.Max(pixels, 0.01f));
        MenuTextStyles.SkipPhoneFloor(label);
        if (small)
        {
            MenuTextStyles.SetFontSize(label, floor, screenFloor);
        }
        else
        {
            label.style.fontSize = Mathf.Max(floor, screenFloor);
        }

        // Line height is the configured height or one text line, whichever is larger, read back
        // from the font size just written: height 20 with 15-point text gives 20.4.
        float lineHeight = Mathf.Max(
            height,
            label.style.fontSize.value.value * TextLineFactor);
        label.style.height = lineHeight;
        // A kit label is hidden when its estimated width passes 70 units: at 15 points and unit 1,
        // five characters estimate 52.5 and show, while seven estimate 73.5 and hide.
        if (label.name == KitMarkName
            && !string.IsNullOrEmpty(label.text))
        {
            float markedText = label.text.Length * KitMarkCharWidth
                * label.style.fontSize.value.value;
            label.style.display = markedText > 70f * unit
                ? DisplayStyle.None : DisplayStyle.Flex;
        }
        // When a bottom is given, the label is pinned so its foot sits on that line.
        if (bottom >= 0f)
            label.style.top = bottom - lineHeight;
    }

    /// <summary>
    /// Static callbacks that receive their sizing arguments as event user data instead of capturing
    /// them.
    /// </summary>
    private static readonly EventCallback<AttachToPanelEvent,
            (float height, float size, float unit, bool small, float bottom)>
        OnCountAttach = (e, a) =>
        {
            if (e.currentTarget is Label label)
                FitCount(label, label.panel?.scaledPixelsPerPoint ?? 1f, a);
        };

    private static readonly EventCallback<GeometryChangedEvent,
            (float height, float size, float unit, bool small, float bottom)>
        OnCountGeometry = (e, a) =>
        {
            if (e.currentTarget is Label label)
                HoldDrawnLine(label, a.height, a.bottom);
        };

    /// <summary>
    /// Places counters and state marks on a squared tile, in an order later steps depend on:
    /// NumberPlate sets counter heights before QualityBox reads them, and ApplyVerdict adds or
    /// removes the arrow and no-use badge before QualityBox checks for them. The item comes from
    /// the tile's userData.
    /// </summary>
    private static void ApplySlot(VisualElement tile, float width,
        float unit, bool? isUpgrade, bool detailed, bool readOnly = false)
    {
        var instance = tile.userData as InventoryItem;
        float pixels = tile.panel?.scaledPixelsPerPoint ?? 1f;
        // Smallness is judged in device pixels, so the same tile can switch layout when it
        // attaches to a denser or sparser panel.
        bool small = IsSmall(width, pixels);
        ApplyBase(tile, instance, width, unit);

        var upgrade = tile.Q<Label>(null, "items-tile-upgrade");
        NumberPlate(upgrade, 4f * unit, 4f * unit, 20f * unit,
            15f * unit, unit, small);
        var count = tile.Q<Label>(null, "items-tile-count");
        NumberPlate(count, 4f * unit, 4f * unit, 20f * unit,
            15f * unit, unit, small);

        // Mods are counted only in detailed mode; otherwise 0 keeps out both the pip plate and the
        // lock offset.
        int mods = detailed && instance != null
            ? (instance.itemMods?.Count ?? 0) + ElementModCount(instance)
            : 0;
        // Plate width comes from a reading size of at least 14, and plate height from the floor
        // size scaled by the text factor. At unit 1 with a text factor of 1, a one-digit count
        // gives width max(11, 14×0.62) = 11 and height max(15, 11×1.36) = 15.
        float readSize = Mathf.Max(14f,
            InventoryTilePresentation.MinQualityNumberPixels * unit * UiScale.TextFactor);
        Vector2 metrics = new Vector2(
            LinePlate(readSize, mods.ToString().Length, 1f,
                MinQualityNumberPixels * unit, 0f, 0f).x,
            LinePlate(MinQualityNumberPixels * unit,
                mods.ToString().Length, UiScale.TextFactor,
                0f, 15f * unit, 0f).y);
        var lockMark = tile.Q("Items/Tile/Lock");
        float sealTop = 0f;
        // sealTop records the lock's bottom edge, below which later left-column marks must start;
        // it stays 0 when the tile has no lock.
        if (lockMark != null)
        {
            lockMark.style.display = DisplayStyle.Flex;
            // The lock moves under the pip plate when there are mods: at unit 1 with a 15-point
            // plate it sits at 21, so its foot is at 34.
            float lockTop = LockTop(unit, mods > 0 ? metrics.y : 0f);
            sealTop = lockTop + 13f * unit;
            InventoryPresentation.Box(lockMark, 4f * unit, lockTop,
                13f * unit, 13f * unit);
            lockMark.BringToFront();
        }
        // Read-only tiles drop the verdict marks and restore full art opacity instead of
        // evaluating.
        if (readOnly)
        {
            tile.Q(UpgradeArrowName)?.RemoveFromHierarchy();
            tile.Q(NoUseName)?.RemoveFromHierarchy();
            var inspected = tile.Q<VisualElement>(null, "armory-icon-foreground");
            if (inspected != null)
                inspected.style.opacity = 1f;
        }
        else
        {
            // The verdict sits in the top-right corner: an 18-unit square 4 units from the top and
            // right edges.
            ApplyVerdict(tile, instance, isUpgrade,
                width - 22f * unit, 4f * unit, 18f * unit, unit);
        }
        ApplyTrash(tile, instance, width, unit, readOnly);
        // Bottom-row geometry: right is the top of a 14-unit corner mark whose foot is 4 units
        // above the tile's foot, and because the tile is square the same offset serves both axes.
        // countTop is the row above it. For a 72-point tile at unit 1, right is 54 and countTop is
        // 40.
        float corner = 14f * unit;
        float right = width - 4f * unit - corner;
        float countTop = right - 2f * unit - 12f * unit;
        // The smithing lock mark shows for locked metadata. On small tiles it sits in the bottom
        // row and is slightly larger; on larger tiles it sits one row higher.
        Mark(tile, SmithMarkName,
            instance != null && SmithingRules.IsLocked(instance.meta_data),
            SmithLockedSprite, null,
            (small ? 20 : 18) * unit, small ? right : countTop,
            (small ? 14 : 12) * unit, unit);

        // The non-detailed path clears the detailed marks, shows at most the enchant mark in the
        // top-left corner, raises the selection marker and stops.
        if (!detailed || instance == null)
        {
            foreach (var name in DetailedMarks)
                tile.Q(name)?.RemoveFromHierarchy();
            bool enchanted = instance != null && instance.enchants != 0;
            Mark(tile, EnchantMarkName, enchanted,
                enchanted && instance.enchants > 0 ? EnchantSprite
                    : CorruptEnchantSprite, null, 4f * unit, 4f * unit,
                corner, unit);
            tile.Q<VisualElement>(null, "items-inventory-tile-marker")?
                .BringToFront();
            return;
        }

        // The pip plate is rebuilt on every pass, cleared and then refilled with an icon and the
        // digit label. Its width is the 14-unit icon column plus the digit width.
        if (mods > 0)
        {
            var pips = tile.Q(PipsName) ?? Child(tile, PipsName);
            pips.Clear();
            string digits = mods.ToString();
            InventoryPresentation.Box(pips, 4f * unit, 4f * unit,
                14f * unit + metrics.x, metrics.y);
            Plate(pips, unit);
            var pip = new VisualElement { pickingMode = PickingMode.Ignore };
            AtlasIcon.SetUi2(pip, PipSprite);
            pip.style.unityBackgroundScaleMode = ScaleMode.ScaleToFit;
            InventoryPresentation.Box(pip, 2f * unit,
                (metrics.y - 10f * unit) / 2f, 10f * unit, 10f * unit);
            pips.Add(pip);
            pips.Add(SmallText(PipsName + "/Count", digits,
                13f * unit, 0f, metrics.x, metrics.y,
                MinQualityNumberPixels * unit, TextAnchor.MiddleLeft, 14f));
            pips.BringToFront();
        }
        else tile.Q(PipsName)?.RemoveFromHierarchy();

        var number = tile.Q(QualityNumberName);
        // QualityBox decides both visibility and geometry; when it fails, any leftover plate is
        // removed.
        if (QualityBox(tile, width, out Rect box, out float cap))
        {
            number = Child(tile, QualityNumberName);
            number.Clear();
            InventoryPresentation.Box(number, box.x, box.y,
                box.width, box.height);
            Plate(number, unit);
            var text = SmallText(QualityNumberName + "/Value",
                instance.quality.ToString(), 0f, 0f, box.width,
                box.height, 12f * unit,
                TextAnchor.MiddleCenter);
            // Font size starts at 12 units, capped by the fit factor QualityBox computed and held
            // above the device-pixel floor.
            MenuTextStyles.SetCappedFontSize(text,
                12f * unit, cap, QualityFloor(pixels));
            InventoryPresentation.Palette(text, "text",
                "--ui-item-quality-badge-text");
            number.Add(text);
            number.BringToFront();
        }
        else number?.RemoveFromHierarchy();

        // Left-column marks must start at least one unit below the lock; the 0.01 slack absorbs
        // float rounding at equality.
        float sealFloor = sealTop + unit - 0.01f;
        // Enchant sits bottom-left: positive enchant uses the normal sprite, negative the corrupt
        // one, and zero hides it.
        Mark(tile, EnchantMarkName, instance.enchants != 0,
            instance.enchants > 0 ? EnchantSprite : CorruptEnchantSprite, null,
            4f * unit, right, corner, unit);
        // On small tiles temper stacks above enchant and is dropped if that would collide with the
        // lock; on larger tiles it sits to the right of enchant in the same row.
        if (small)
        {
            Mark(tile, TemperMarkName,
                TemperHits(instance) > 0 && right - 2f * unit - corner >= sealFloor,
                null, "anvil", 4f * unit, right - 2f * unit - corner, corner, unit);
        }
        else
        {
            Mark(tile, TemperMarkName, TemperHits(instance) > 0, null, "anvil",
                4f * unit + corner + 2f * unit, right, corner, unit);
        }
        // Bound appears only on larger tiles, one row above the bottom, and only when that row
        // clears the lock.
        Mark(tile, BoundMarkName, !small && countTop >= sealFloor
                && Inventory.IsItemBoundBySeasonOrQuality(instance, InventoryGridView.Season),
            BoundSprite, null, 4f * unit, countTop, 12f * unit, unit);
        // The selection marker is raised last, so it draws over every mark added above.
        tile.Q<VisualElement>(null, "items-inventory-tile-marker")?
            .BringToFront();
    }

    /// <summary>The lock mark's top: below the modifier plate when there
    /// is one, otherwise at its fixed mount height.</summary>
    internal static float LockTop(float unit, float modHeight) =>
        Mathf.Max(21f * unit, modHeight > 0f ? 6f * unit + modHeight : 0f);

    /// <summary>The drawn-line floor for the quality digits: the screen
    /// number `MinQualityNumberPixels` resolved into plate pixels.</summary>
    internal static float QualityFloor(float pixels) =>
        MinQualityNumberPixels / Mathf.Max(pixels, 0.01f);

    /// <summary>The quality number's plate and fitted size, or false where
    /// none is shown or there is no room.</summary>
    internal static bool QualityBox(VisualElement tile, float width,
        out Rect box, out float cap)
    {
        // Needs an item with positive quality on a tile that is not small. The padding from the
        // top is 24 units when the top-right verdict mark exists, else 4, and the lower limit is
        // the top of the highest visible counter.
        box = default;
        cap = 0f;
        float unit = width / 72f;
        float pixels = tile.panel?.scaledPixelsPerPoint ?? 1f;
        var instance = tile.userData as InventoryItem;
        if (instance == null || instance.quality <= 0
            || IsSmall(width, pixels))
            return false;
        // Reads marks that ApplyVerdict left in the tree, so it must run after ApplyVerdict.
        bool raised = tile.Q(UpgradeArrowName) != null
            || tile.Q(NoUseName) != null;
        float pad = (raised ? 24f : 4f) * unit;
        // Only the counters now standing where the plate would go.
        float ceiling = width;
        // A visible counter lowers the limit to its own top: a count whose line is 20.4 points on
        // a 72-point tile at unit 1 gives 72 − 4 − 20.4 = 47.6.
        foreach (var counter in new[] { "items-tile-upgrade", "items-tile-count" })
        {
            var label = tile.Q<Label>(null, counter);
            if (label != null && label.style.display
                    != DisplayStyle.None)
                ceiling = Mathf.Min(ceiling,
                    width - 4f * unit - label.style.height.value.value);
        }
        // Passes pad as QualityPlate's ceiling and the counter limit as its countTop.
        return QualityPlate(width, unit, pixels, instance.quality.ToString().Length,
            pad, ceiling, UiScale.TextFactor, out box, out cap);
    }

    /// <summary>`QualityBox`'s geometry with its inputs threaded.</summary>
    internal static bool QualityPlate(float width, float unit, float pixels,
        int digits, float ceiling, float countTop, float textFactor,
        out Rect box, out float cap)
    {
        // Example from QualityBox with width 72, unit 1, pixels 1, two digits, ceiling 4, countTop
        // 47.6 and text factor 1: the available height is 41.6 and cap is min(1, 2.55) = 1, so
        // LinePlate(12, 2, 1, 24, 15, 4) gives 24 by 16.32.
        float availableHeight = countTop - 2f * unit - ceiling;
        float size = 12f * unit;
        // cap is how much of the text factor fits the available height; it can fall below 1 when
        // space is short, which shrinks the digits.
        cap = Mathf.Min(textFactor, availableHeight / TextLineFactor / size);
        Vector2 metrics = LinePlate(
            Mathf.Max(QualityFloor(pixels), size * cap), digits, 1f,
            24f * unit,
            Mathf.Min(15f * unit, availableHeight), 4f * unit);
        float plateWidth = Mathf.Min(width - 8f * unit, metrics.x);
        // The plate top sits at 26 units when there is room, moves up so the plate ends two units
        // above countTop, and never rises above ceiling. In the example the top is 26 and the box
        // x is 44.
        float plateTop = Mathf.Max(ceiling, Mathf.Min(
            26f * unit, countTop - 2f * unit - metrics.y));
        box = new Rect(width - 4f * unit - plateWidth, plateTop,
            plateWidth, metrics.y);
        // Fails when even the clamped plate reaches into the two-unit gap above countTop; in the
        // example yMax 42.32 is within 45.6, so the plate shows.
        return box.yMax <= countTop - 2f * unit + 0.01f;
    }

    /// <summary>The drawn extent of one number plate line.</summary>
    internal static Vector2 LinePlate(float size, int digits, float textFactor,
        float minWidth, float minHeight, float pad)
    {
        // Width estimates 0.62 of a line per digit plus padding, and height is one text line, each
        // raised to its minimum: size 12 with two digits and pad 4 gives 18.88, raised to the
        // minimum of 24.
        float line = size * textFactor;
        return new Vector2(
            Mathf.Max(minWidth, digits * line * 0.62f + pad),
            Mathf.Max(minHeight,
                line * TextLineFactor));
    }

    /// <summary>A slot small enough that its plate numbers are a readability
    /// hazard.</summary>
    internal static bool IsSmall(float width, float pixels) =>
        width * pixels < SmallSlotPixels;

    /// <summary>
    /// Builds a fresh pointer-ignoring label at an explicit box with no side padding; callers add
    /// it to a plate they have just cleared.
    /// </summary>
    private static Label SmallText(string name, string text, float x, float y,
        float width, float height, float size, TextAnchor align, float min = 0f)
    {
        var label = new Label(text) { name = name, pickingMode = PickingMode.Ignore };
        label.AddToClassList("items-tile-label");
        InventoryPresentation.Box(label, x, y, width, height);
        label.style.paddingLeft = label.style.paddingRight = 0;
        MenuTextStyles.SkipPhoneFloor(label);
        MenuTextStyles.SetFontSize(label, size, min);
        label.style.unityTextAlign = align;
        InventoryPresentation.Palette(label, "text",
            "--color-text-strong");
        return label;
    }

    /// <summary>
    /// Adds the shared ItemTile style sheet to the tile once; the sheet is found by name among the
    /// items window's sheets and cached in tileSheet.
    /// </summary>
    private static void AttachStyles(VisualElement tile)
    {
        if (tileSheet == null)
        {
            foreach (var sheet in ItemsWindowController.WindowSheets())
            {
                if (sheet != null && sheet.name == "ItemTile")
                {
                    tileSheet = sheet;
                    break;
                }
            }
        }
        if (tileSheet != null
            && !tile.styleSheets.Contains(tileSheet))
            tile.styleSheets.Add(tileSheet);
    }

    /// <summary>A bag tile's settled width: its inline pixel width when one
    /// is set, otherwise its resolved width.</summary>
    public static float BagTileWidth(VisualElement tile)
    {
        // Uses the inline width only when it is a concrete pixel length; a keyword or a non-pixel
        // length falls back to the resolved layout width, which callers check for NaN.
        bool declared = tile.style.width.keyword == StyleKeyword.Undefined
            && tile.style.width.value.unit == LengthUnit.Pixel;
        return declared ? tile.style.width.value.value : tile.resolvedStyle.width;
    }

    /// <summary>Bag rows follow these measured cells, not live CSS columns.</summary>
    public static void ApplyFlow(
        VisualElement tile,
        bool square = false,
        bool material = false,
        bool reserveMetadataSpace = false,
        bool? isUpgrade = null,
        float compactHeight = 0f)
    {
        // Bag tiles use their settled width and other tiles their layout width. Before the first
        // layout pass the width can be NaN or zero, and then nothing is drawn.
        if (tile == null) return;
        float width = tile.ClassListContains("items-bag-tile")
            ? BagTileWidth(tile) : tile.resolvedStyle.width;
        if (float.IsNaN(width) || width <= 0f) return;

        // The tile's own width and margins are restored after styling.
        var savedWidth = tile.style.width;
        var savedMinWidth = tile.style.minWidth;
        var savedMaxWidth = tile.style.maxWidth;
        var savedMarginLeft = tile.style.marginLeft;
        var savedMarginRight = tile.style.marginRight;
        var savedMarginTop = tile.style.marginTop;
        var savedMarginBottom = tile.style.marginBottom;
        // One unit is width/72, so every offset scales with the tile: a 72-point tile has unit 1
        // and a 54-point one 0.75.
        float unit = width / 72f;
        // Material, picture and item tiles each take their own styling path; only the item path
        // evaluates verdict, trash and quality marks.
        if (material)
            ApplyMaterial(tile, width, unit, true);
        else if (tile.ClassListContains(PictureClass))
            ApplyPicture(tile, width);
        else Apply(tile, width, unit, true, false, false, false, true,
             isUpgrade, 0f);

        // Styling boxes the tile absolutely; returning it to relative position with auto offsets
        // puts it back into the bag row's flow.
        tile.style.position = Position.Relative;
        tile.style.left = tile.style.right =
        tile.style.top = tile.style.bottom = StyleKeyword.Auto;
        tile.style.width = savedWidth;
        tile.style.minWidth = savedMinWidth;
        tile.style.maxWidth = savedMaxWidth;
        tile.style.marginLeft = savedMarginLeft;
        tile.style.marginRight = savedMarginRight;
        tile.style.marginTop = savedMarginTop;
        tile.style.marginBottom = savedMarginBottom;
    }

    /// <summary>
    /// Squares the tile and draws its slot for the given width, with both steps deriving their unit
    /// as width/72.
    /// </summary>
    public static void Apply(VisualElement tile, float width, float unit,
        bool square, bool readOnly = false, bool metadataInsideSquare = false,
        bool reserveMetadataSpace = false, bool scaleText = false,
        bool? isUpgrade = null, float compactHeight = 0f)
    {
        if (tile == null || float.IsNaN(width) || width <= 0f)
            return;
        ApplySquare(tile, width, width / 72f, readOnly);
        ApplySlot(tile, width,
            width / 72f, isUpgrade,
            ItemsUiFlags.DetailedSlots, readOnly);
        // With a panel attached, the density-dependent choices are already correct and nothing
        // more is needed.
        if (tile.panel != null) return;

        // A detached tile is measured raw; once attached the same code
        // runs again, now with a panel.
        EventCallback<AttachToPanelEvent> attached = null;
        // The handler unregisters itself first, so it runs on the first attach only. It repeats
        // ApplySlot, where the small-tile test, seam weight and quality floor read the panel
        // scale.
        attached = _ =>
        {
            tile.UnregisterCallback<AttachToPanelEvent>(attached);
            ApplySlot(tile, width,
                width / 72f,
                isUpgrade, ItemsUiFlags.DetailedSlots, readOnly);
        };
        tile.RegisterCallback<AttachToPanelEvent>(attached);
    }

    /// <summary>A picture tile's frame and count: one CSS px of border,
    /// no marker or padlock.</summary>
    public static void ApplyPicture(VisualElement tile, float side)
    {
        // Skips NaN or non-positive sides. The tile is squared as read-only, so no selection
        // marker shows.
        if (tile == null || float.IsNaN(side) || side <= 0f)
            return;
        float unit = side / 72f;
        ApplySquare(tile, side, unit, true);
        tile.Q("Items/Tile/Lock")?.RemoveFromHierarchy();
        // Removes every upgrade label, not just the first, since picture tiles show no upgrade
        // counter.
        tile.Query<Label>(null, "items-tile-upgrade").ToList()
            .ForEach(label => label.RemoveFromHierarchy());
        var count = tile.Q<Label>(null, "items-tile-count");
        if (count != null)
            NumberPlate(count, 4f * unit, 4f * unit, 20f * unit,
                15f * unit, unit, IsSmall(side,
                    tile.panel?.scaledPixelsPerPoint ?? 1f));
        // Clears detailed marks, verdict marks and the seam that an earlier item-tile pass could
        // have left.
        foreach (var name in DetailedMarks)
            tile.Q(name)?.RemoveFromHierarchy();
        foreach (var name in new[] { UpgradeArrowName,
            NoUseName, SeparatorName })
            tile.Q(name)?.RemoveFromHierarchy();
        var tint = tile.Q<VisualElement>(null, "armory-rarity-layer");
        if (tint != null)
            tint.style.display = DisplayStyle.None;
        var frame = tile.Q<VisualElement>(null, "armory-quality-frame");
        if (frame == null)
            return;

        // The frame takes the theme's strong border colour for every quality.
        Border(frame, 1f);
        InventoryPresentation.Palette(frame, "border", "--ui-border-strong");

        // A count applied without a panel is measured raw; adopt the
        // panel point size once it exists.
        if (tile.panel != null || count == null)
            return;
        // One-shot refit of the count plate on first attach, using the panel scale for the small
        // test.
        EventCallback<AttachToPanelEvent> attached = null;
        attached = _ =>
        {
            tile.UnregisterCallback(attached);
            NumberPlate(count, 4f * unit, 4f * unit, 20f * unit,
                15f * unit, unit, IsSmall(side,
                    tile.panel?.scaledPixelsPerPoint ?? 1f));
        };
        tile.RegisterCallback(attached);
    }

    /// <summary>
    /// Turns the tile into a square, unpadded, borderless element and lays out its fixed layers:
    /// icon background, art, frame, selection marker and padlock. Overflow stays visible because
    /// the marker extends beyond the tile.
    /// </summary>
    private static void ApplySquare(VisualElement tile, float width,
        float unit, bool readOnly)
    {
        var instance = tile.userData as InventoryItem;
        tile.AddToClassList("inventory-pilot-tile");
        AttachStyles(tile);
        tile.style.backgroundImage = StyleKeyword.None;
        Border(tile, 0f);
        // Keeps the current left and top while forcing a width-by-width square.
        InventoryPresentation.Box(tile, tile.style.left.value.value,
            tile.style.top.value.value, width, width, false);
        Round(tile, 0f);
        tile.style.paddingLeft = tile.style.paddingRight =
            tile.style.paddingTop = tile.style.paddingBottom = 0f;
        tile.style.overflow = Overflow.Visible;

        var bg = tile.Q<VisualElement>(null, "armory-icon-bg");
        if (bg != null)
        {
            bg.style.display = DisplayStyle.Flex;
            // The icon background is inset 2 units on every side: 68 points square at 2, 2 on a
            // 72-point tile.
            InventoryPresentation.Box(bg, 2f * unit, 2f * unit,
                width - 4f * unit, width - 4f * unit);
            Round(bg, 0f);
            bg.style.backgroundImage = StyleKeyword.None;
        }
        var art = tile.Q<VisualElement>(null, "armory-icon-foreground");
        // The art is 8 units narrower than the tile, centred horizontally and 2 units from the
        // top: a 72-point tile gets 64-point art at 4, 2. A tile under 8 units gets zero-size art.
        float artSide = Mathf.Max(0f, width - 8f * unit);
        if (art != null)
            ArtBox(art, (width - artSide) / 2f, 2f * unit,
                artSide, artSide);

        // Old mark elements are hidden rather than removed, on every call.
        foreach (string name in HiddenMarkClasses)
        {
            tile.Query<VisualElement>(null, name).ForEach(
                e => e.style.display = DisplayStyle.None);
        }
        foreach (var name in HiddenMarkNames)
        {
            var mark = tile.Q(name);
            if (mark != null)
                mark.style.display = DisplayStyle.None;
        }
        // A frame is created when missing, so ApplyBase always has one to colour.
        var frame = tile.Q<VisualElement>(null, "armory-quality-frame");
        if (frame == null)
        {
            frame = new VisualElement { pickingMode = PickingMode.Ignore };
            frame.AddToClassList("armory-quality-frame");
            tile.Add(frame);
        }
        frame.style.display = DisplayStyle.Flex;
        InventoryPresentation.Box(frame, 0f, 0f, width, width);
        Round(frame, 0f);
        frame.style.backgroundColor = Color.clear;
        var marker = tile.Q<VisualElement>(null, "items-inventory-tile-marker");
        if (marker != null)
        {
            // The marker overhangs the tile by 3 units on each side to draw the selection sprite
            // around it, and shows only when the tile is selected and not read-only.
            InventoryPresentation.Box(marker, -3f * unit, -3f * unit,
                width + 6f * unit, width + 6f * unit);
            Border(marker, 0f);
            InventoryPresentation.Sprite(marker, "selected");
            marker.style.display = !readOnly
                && tile.ClassListContains("is-selected")
                ? DisplayStyle.Flex : DisplayStyle.None;
        }
        var padlock = tile.Q("Items/Tile/Lock");
        // Inspection tiles never get a padlock. Other tiles get one only while the item's unique
        // id is in the inventory's locked list, and lose it otherwise; ApplySlot positions it
        // later.
        if (!tile.ClassListContains("inspection-item-tile")
            && instance != null
            && ItemsGameData.Inventory
                ?.locked_items_UID?.Contains(instance.itemUniqueID) == true)
        {
            if (padlock == null)
            {
                padlock = new VisualElement
                {
                    name = "Items/Tile/Lock",
                    pickingMode = PickingMode.Ignore
                };
                tile.Add(padlock);
            }
            InventoryPresentation.Sprite(padlock, "lock");
        }
        else padlock?.RemoveFromHierarchy();
    }

    public static void ApplyMaterialBand(VisualElement tile, int group)
    {
        // The negated comparison also rejects NaN widths. The width doubles as the height because
        // material tiles are square.
        float width = BagTileWidth(tile);
        if (!(width > 0f)) return;
        float unit = width / 72f;
        PaintRarityBand(tile, group, width, width, unit);
    }

    /// <summary>The item's rarity tier, 0 to 4, found by matching its
    /// rarity colour against the reference tiers.</summary>
    internal static int RarityIndex(InventoryItem instance, int mods)
    {
        // A null item is tier 0.
        if (instance == null) return 0;
        Color colour = ArmoryColorHelper.GetItemRarityColor(
            instance.itemUpgrade, mods, instance.itemID);
        // Compares the item's rarity colour with the colour each listed upgrade level gives with
        // no mods and item id 0. The first exact match returns its position, 1 to 4; a colour that
        // matches none, including the common one, gives 0.
        int[] tiers = { 0, 1, 7, 10, 13 };
        for (int i = 1; i < tiers.Length; i++)
        {
            Color reference = ArmoryColorHelper.GetItemRarityColor(tiers[i], 0, 0);
            if (colour == reference) return i;
        }
        return 0;
    }

    /// <summary>
    /// Theme variables for the rarity colours, indexed by tier 0 to 4; ApplyBase and
    /// PaintRarityBand both read them.
    /// </summary>
    private static readonly string[] RarityLineTokens =
    {
        "--ui-item-rarity-line-common",
        "--ui-item-rarity-line-uncommon",
        "--ui-item-rarity-line-rare",
        "--ui-item-rarity-line-epic",
        "--ui-item-rarity-line-legendary",
    };

    /// <summary>The rarity band: a thin line in the group's rarity colour
    /// at the tile's foot.</summary>
    private static void PaintRarityBand(VisualElement tile, int group, float width, float height, float unit)
    {
        // Reuses the band if present. It is 3 units tall, 2 units above the foot and inset 2 units
        // at each side, so a 72-point square gets a 68-by-3 band at 2, 67.
        var band = tile.Q(RarityLineName);
        if (band == null)
        {
            band = new VisualElement { name = RarityLineName, pickingMode = PickingMode.Ignore };
            tile.Add(band);
        }
        float side = 3f * unit;
        InventoryPresentation.Box(band, 2f * unit, height - 2f * unit - side,
            width - 4f * unit, side);
        // Clamps the group into the token range, so out-of-range groups take the first or last
        // colour.
        int index = Mathf.Clamp(group, 0, RarityLineTokens.Length - 1);
        InventoryPresentation.Palette(band, "background",
            RarityLineTokens[index]);
        band.BringToFront();
    }

    public static void ApplyMaterial(VisualElement tile, float size, float unit, bool scaleText = false)
    {
        // Material tiles skip the item layers: a plain surface with a one-point border, no icon
        // background or rarity tint, art inset 3 units, and every label restyled as a bottom-right
        // count badge.
        tile.AddToClassList("inventory-pilot-tile");
        AttachStyles(tile);
        InventoryPresentation.Box(tile, 0f, 0f, size, size, false);

        tile.style.backgroundImage = StyleKeyword.None;
        InventoryPresentation.Palette(tile, "background", "--ui-item-tile-surface");
        tile.style.borderTopWidth = tile.style.borderBottomWidth =
            tile.style.borderLeftWidth = tile.style.borderRightWidth = 1f;
        InventoryPresentation.Palette(tile, "border", "--ui-item-material-border");
        tile.style.borderTopLeftRadius =
            tile.style.borderTopRightRadius =
            tile.style.borderBottomLeftRadius =
            tile.style.borderBottomRightRadius = 0;

        var iconBg = tile.Q<VisualElement>(null, "armory-icon-bg");
        if (iconBg != null)
            iconBg.style.display = DisplayStyle.None;
        var rarityBg = tile.Q<VisualElement>(null, "armory-rarity-layer");
        if (rarityBg != null)
            rarityBg.style.display = DisplayStyle.None;
        var icon = tile.Q<VisualElement>(null, "armory-icon-foreground");
        if (icon != null)
            ArtBox(icon, 3f * unit, 3f * unit, size - 6f * unit,
                size - 6f * unit);

        // ToList takes a snapshot of the labels before they are restyled.
        foreach (var label in tile.Query<Label>().ToList())
            Badge(label, size, size, unit, scaleText);

        var marker = tile.Q<VisualElement>(null, "items-inventory-tile-marker");
        // Unlike on item tiles, the selection marker here covers the tile exactly, has no border,
        // and shows whenever the tile is selected.
        if (marker != null)
        {
            InventoryPresentation.Box(marker, 0f, 0f, size, size);
            InventoryPresentation.Sprite(marker, "selected");
            marker.style.borderTopWidth = marker.style.borderBottomWidth =
                marker.style.borderLeftWidth = marker.style.borderRightWidth = 0f;
            marker.style.display = tile.ClassListContains("is-selected")
                ? DisplayStyle.Flex : DisplayStyle.None;
        }
    }

    /// <summary>
    /// Floors the art size to whole device pixels so its edges land on pixel boundaries: 63.5
    /// points at scale 1.5 is 95.25 pixels, floored to 95, about 63.33 points. A non-positive scale
    /// is treated as 1.
    /// </summary>
    private static void ArtBox(VisualElement art, float x, float y, float width, float height)
    {
        float scale = art.panel?.scaledPixelsPerPoint ?? 1f;
        if (scale <= 0f) scale = 1f;
        InventoryPresentation.Box(art, x,
            y, Mathf.Floor(width * scale) / scale, Mathf.Floor(height * scale) / scale);
    }

    private static void Badge(Label label, float width, float art, float unit,
        bool scaleText = false)
    {
        // The text box is 28 units tall when scaling text and 18 otherwise, with its foot at the
        // art height. Limit labels are lifted 6 units, so on a 72-point tile at unit 1 a limit
        // badge ends at 66.
        float textSide = (scaleText ? 28 : 18) * unit;
        float glyphTop = label.ClassListContains(MaterialLimitClass)
            ? art - 6f * unit : art;
        InventoryPresentation.Box(label, 0f, glyphTop - textSide,
            width - 3f * unit, textSide);
        // FitCount pins the foot to glyphTop, so a taller line moves the top up instead of pushing
        // the text past the foot; scaleText selects FitCount's small path.
        FitCount(label, (textSide, 14f * unit, unit, scaleText, glyphTop));
        label.style.unityTextAlign = scaleText
            ? TextAnchor.LowerRight : TextAnchor.MiddleRight;
        label.style.paddingRight = unit;
        label.style.backgroundImage = StyleKeyword.None;
        label.style.borderTopLeftRadius =
            label.style.borderTopRightRadius =
            label.style.borderBottomLeftRadius =
            label.style.borderBottomRightRadius = 0f;
        // Full materials use the loss colour; all other labels use the strong text colour.
        InventoryPresentation.Palette(label, "text",
            label.ClassListContains(MaterialFullClass)
                ? "--inv-loss"
                : "--color-text-strong");
        label.style.backgroundColor = Color.clear;
        label.style.marginRight = label.style.marginBottom =
            label.style.marginLeft = label.style.marginTop = 0f;
    }
}
