/*
 * Builds and runs a Unity UI Toolkit panel where the player compares four class rows, previews
 * animated skins, skill icons and strength ratings, and starts a free or paid class change.
 * Install creates a child GameObject with its own PanelSettings and UIDocument and calls Bind,
 * which creates a root element holding a main layer and an overlay layer. LateUpdate then calls
 * Refresh each frame while the panel is shown or the owner reports class selection as open;
 * Refresh shows or hides the root and calls Rebuild only when a tracked player value, the language
 * or the confirmation state changes. Rebuild clears the main layer and redraws it with absolute
 * boxes in a desktop, small-phone or mobile layout, and each path ends by redrawing the overlay
 * through DrawDialog, which shows the skill detail dialog or the class-change confirmation. Skin
 * previews made during a rebuild are registered in skinPreviews and stepped from LateUpdate until
 * the next rebuild or hide clears them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assets.SimpleLocalization;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// All view state lives in fields: selected is the class row being viewed, tab the mobile sub-tab,
/// skillIndex the open skill dialog (-1 for none), confirming whether the confirmation dialog is
/// drawn, and the live* fields the player values the current layout was built for.
/// </summary>
public sealed class ClassesPanelController : MonoBehaviour
{
    /// <summary>
    /// Each entry is added by AnimatedCharacter while a layout is built. StopSkinPreviews empties
    /// the list before every rebuild and on hide, so only elements of the current layout are
    /// animated and discarded ones are dropped.
    /// </summary>
    private readonly List<SkinPreview> skinPreviews = new List<SkinPreview>();
    /// <summary>
    /// Set to -1 by StopSkinPreviews. A real tick is always 0 to 47, so after a clear the next
    /// AdvanceSkinPreviews call never matches it and always repaints.
    /// </summary>
    private int skinPreviewTick = -1;
    /// <summary>
    /// 48 ticks of 0.15 seconds make one animation loop of 7.2 seconds, split into four turns of 12
    /// ticks each.
    /// </summary>
    private const float SkinPreviewFrameSeconds = 0.15f;
    private const int SkinPreviewLoopFrames = 48;
    /// <summary>
    /// Facing direction for each 12-tick turn: tick / 12 gives 0 to 3, which picks directions 0, 1,
    /// 3 and 2 in that order.
    /// </summary>
    private static readonly int[] SkinPreviewDirections = new int[] { 0, 1, 3, 2 };
    /// <summary>
    /// Seconds into the current loop; the modulo in AdvanceSkinPreviews keeps it below 7.2.
    /// </summary>
    private float skinPreviewTime;
    /// <summary>
    /// While false, Rebuild takes the desktop path and DrawDialog restyles its dialog with the
    /// desktop classes.
    /// </summary>
    private bool mobilePresentation;
    /// <summary>
    /// Bind disposes any previous instance before creating one with Refresh as its callback, and
    /// OnDestroy disposes it.
    /// </summary>
    private LocalizedVisualTree localization;
    private ObjectHelper owner;
    private UIDocument document;
    private VisualElement root;
    private VisualElement main;
    private VisualElement overlay;
    /// <summary>
    /// Set only by Install. OnDestroy destroys it, and LateUpdate follows screen size and safe-area
    /// changes only while it is set.
    /// </summary>
    private PanelSettings ownedSettings;
    private SkinBookSpriteResolver skins;
    /// <summary>
    /// Set by Refresh once the panel is open and built. A Refresh that finds it false takes the
    /// first-show branch, which resets the selected class and the tab.
    /// </summary>
    private bool shown;
    private bool confirming;
    /// <summary>
    /// Index into the ClassesCatalog tables, also passed to PreviewClass, so it has to stay 0 to 3.
    /// </summary>
    private int selected;
    private int tab;
    /// <summary>
    /// Resolved root width and height captured by Rebuild; DrawDialog reuses them to size the
    /// overlay.
    /// </summary>
    private float width;
    private float height;
    /// <summary>
    /// Screen.safeArea and screen size in pixels, turned into panel units by multiplying with
    /// height / viewport.y.
    /// </summary>
    private Rect safeArea;
    private Vector2 viewport;
    private string language;
    /// <summary>
    /// Values Refresh compares against the player each frame; a difference triggers a rebuild.
    /// </summary>
    private PlayerStats.PlayerClass liveClass;
    private int liveLevel;
    /// <summary>
    /// Last EXP and rebirth count seen. Refresh updates them on every call, not only on rebuilds,
    /// so a change is noticed exactly once.
    /// </summary>
    private long liveExp;
    private int liveRebirths;
    private bool liveTutorial;
    /// <summary>
    /// One animated preview: the group element, its layer elements and the frame arrays that feed
    /// them. left stays null when no left-hand frames were loaded, and hunter is passed on to
    /// OrderLayers.
    /// </summary>
    private sealed class SkinPreview
    {
        public VisualElement group, body, right, left;
        public Sprite[] bodies, rights, lefts;
        public bool hunter;
    }
    /// <summary>
    /// Loads the preview frames for the selected class and the given body and weapon ids, builds a
    /// non-pickable group with a body layer, a right layer and, only if left frames exist, a left
    /// layer, registers it for animation and paints frame 0 facing direction 0 at once so it is
    /// visible before the first tick.
    /// </summary>
    private VisualElement AnimatedCharacter(VisualElement parent,
        int bodyId, int weaponId)
    {
        // Uses selected rather than a parameter, so every preview built during one rebuild belongs
        // to the class shown in the detail area.
        var preview = CharacterSkinPreview.Load(owner.list_of_resourcesDB,
            PreviewClass(selected), bodyId, weaponId);
        var entry = new SkinPreview
        {
            group = new VisualElement { pickingMode = PickingMode.Ignore },
            bodies = preview.bodies,
            rights = preview.rights,
            lefts = preview.lefts,
            hunter = preview.hunter
        };
        parent.Add(entry.group);
        entry.body = Icon(entry.group, null, "classes-preview-body");
        Stretch(entry.body);
        entry.right = Icon(entry.group, null, "classes-preview-right");
        Stretch(entry.right);
        if (entry.lefts != null && entry.lefts.Length > 0)
        {
            entry.left = Icon(entry.group, null, "classes-preview-left");
            Stretch(entry.left);
        }
        // Registering here is what lets AdvanceSkinPreviews reach the new layers; the caller only
        // positions the returned group.
        skinPreviews.Add(entry);
        PaintSkinPreview(entry, 0, 0);
        return entry.group;
    }
    /// <summary>
    /// Drops all registered previews and resets the clock, so the next layout's previews start
    /// again at tick 0.
    /// </summary>
    private void StopSkinPreviews()
    {
        skinPreviews.Clear();
        skinPreviewTime = 0f;
        skinPreviewTick = -1;
    }
    /// <summary>
    /// Steps every registered preview along the shared clock and repaints them only when the
    /// 0.15-second tick changes, so most frames do no styling work.
    /// </summary>
    private void AdvanceSkinPreviews(float deltaTime)
    {
        // Nothing advances while the panel is hidden, the component is inactive, the owner is gone
        // or closed class selection, or no previews exist; the clock then stays where it was.
        if (!shown || !isActiveAndEnabled
            || owner == null || !owner.ClassSelectionOpen
            || skinPreviews.Count == 0)
        {
            return;
        }
        // Negative deltas are treated as zero, and the sum wraps at 7.2 seconds, so tick below is
        // always 0 to 47.
        skinPreviewTime = (skinPreviewTime +
            Mathf.Max(0f, deltaTime)) %
            (SkinPreviewFrameSeconds * SkinPreviewLoopFrames);
        int tick = Mathf.FloorToInt(skinPreviewTime /
            SkinPreviewFrameSeconds);
        if (skinPreviewTick == tick) { return; }
        skinPreviewTick = tick;
        // Worked example: at tick 21, tick / 12 is 1, so direction is SkinPreviewDirections[1] =
        // 1; frameInTurn is 9, which is at least 8, so frame = 1 * 4 + 16 + 9 % 4 = 21.
        int direction = SkinPreviewDirections[tick / 12];
        int frameInTurn = tick % 12;
        // Within one turn, ticks 0 to 7 cycle the direction's four frames twice and ticks 8 to 11
        // use the four frames 16 further on; for direction 0 that is 0,1,2,3,0,1,2,3,16,17,18,19.
        int frame = direction * 4 +
            (frameInTurn >= 8 ? 16 : 0) + frameInTurn % 4;
        // Every preview shows the same frame and direction, so all skin cards turn in step.
        foreach (SkinPreview preview in skinPreviews)
        {
            PaintSkinPreview(preview, direction, frame);
        }
    }
    /// <summary>
    /// Sets each layer to the given frame, then lets OrderLayers arrange the layers for that
    /// direction and the hunter flag; the left layer is skipped when it was never created.
    /// </summary>
    private static void PaintSkinPreview(SkinPreview preview,
        int direction, int frame)
    {
        SetSkinPreviewSprite(preview.body, preview.bodies, frame);
        SetSkinPreviewSprite(preview.right, preview.rights, frame);
        if (preview.left != null)
        {
            SetSkinPreviewSprite(preview.left, preview.lefts, frame);
        }
        CharacterSkinPreview.OrderLayers(preview.body, preview.right,
            preview.left, direction, preview.hunter);
    }
    /// <summary>
    /// CharacterSkinPreview.Frame picks the sprite; when it returns null the background is cleared,
    /// so a missing frame shows an empty layer rather than the previous image.
    /// </summary>
    private static void SetSkinPreviewSprite(VisualElement layer,
        Sprite[] frames, int index)
    {
        Sprite frame = CharacterSkinPreview.Frame(frames, index);
        layer.style.backgroundImage = frame != null
            ? new StyleBackground(frame)
            : new StyleBackground(StyleKeyword.None);
    }

    /// <summary>
    /// Desktop label with a role class such as classes-pc-body or classes-pc-hint. It ignores
    /// picking, so clicks on a caption reach the button beneath it.
    /// </summary>
    private UnityEngine.UIElements.Label PcText(VisualElement parent, string name,
        string value, string role = "body")
    {
        var label = new UnityEngine.UIElements.Label(value) { name = name, pickingMode = UnityEngine.UIElements.PickingMode.Ignore };
        parent.Add(label);
        label.style.unityTextAlign = UnityEngine.TextAnchor.MiddleLeft;
        label.AddToClassList("classes-pc-" + role);
        return label;
    }

    /// <summary>
    /// Desktop button: the caption is stretched over the whole button and centred, and an empty
    /// text adds no caption, which the class rows and skill cells rely on before adding their own
    /// icons.
    /// </summary>
    private Button PcControl(VisualElement parent, string name, string text, Action action, bool primary = false)
    {
        var button = new Button(action) { name = name };
        button.AddToClassList("classes-button");
        button.AddToClassList("classes-pc-control");
        if (primary) { button.AddToClassList("classes-primary"); }
        parent.Add(button);
        if (!string.IsNullOrEmpty(text))
        {
            var caption = PcText(button, "classes-control-caption", text);
            Stretch(caption);
            caption.style.unityTextAlign = UnityEngine.TextAnchor.MiddleCenter;
        }
        return button;
    }

    /// <summary>
    /// Adds the shared main-action button classes; a null button is ignored.
    /// </summary>
    private void MainAction(Button button)
    {
        if (button == null)
        {
            return;
        }
        button.AddToClassList("ll-btn");
        button.AddToClassList("ll-v3-button");
        button.AddToClassList("ll-btn-main");
    }

    /// <summary>
    /// Tab-style button that reuses the shared button classes; ll-tab-selected is switched on only
    /// for the current tab or row.
    /// </summary>
    private Button SharedTab(VisualElement parent, string name, string text,
        Action action, bool isSelected)
    {
        var button = new Button(action) { name = name, text = text };
        button.AddToClassList("ll-btn");
        button.AddToClassList("ll-v3-button");
        button.AddToClassList("ll-tab-button");
        button.EnableInClassList("ll-tab-selected", isSelected);
        parent.Add(button);
        return button;
    }

    /// <summary>
    /// Falls back to 1 before the root is attached to a panel, so small-phone checks made early see
    /// a scale of 1.
    /// </summary>
    private float PixelsPerUnit => root.panel == null
        ? 1f
        : root.panel.scaledPixelsPerPoint;

    /// <summary>
    /// One-unit-high divider line, not pickable, placed at x, y with width w.
    /// </summary>
    private void PcLine(VisualElement parent, float x, float y, float w)
    {
        var line = new VisualElement { pickingMode = PickingMode.Ignore };
        line.AddToClassList("classes-detail-divider");
        parent.Add(line);
        Box(line, x, y, w, 1);
    }

    /// <summary>
    /// Desktop layout on a fixed 1480 by 780 design canvas: main is placed over the whole panel and
    /// the content box is inset by the edge margin. The left column holds the class rows and
    /// difficulty, the middle the name, description and strength ratings, the right the skin cards
    /// and the skill grid, and a footer shows the cost and the review button.
    /// </summary>
    private void RebuildDesktop()
    {
        // Previews must be dropped before main.Clear, otherwise the animation would keep painting
        // elements that are no longer shown.
        StopSkinPreviews();
        main.Clear();
        root.AddToClassList("classes-pc");
        // compact and native are fixed false here, so each ternary on them takes its second value:
        // edge 24, content 16, footer 64, column width 184.
        bool compact = false;
        bool native = false;
        float w = 1480f;
        float h = 780f;
        root.EnableInClassList("classes-pc-short", compact);
        float edge = compact ? 20f : 24f;
        float top = 48f;
        float content = compact ? 12f : 16f;
        float footerHeight = compact
            ? 56
            : 64;
        // With these values innerW is 1480 - 48 = 1432, innerH is 780 - 48 = 732, contentTop is 48
        // + 16 = 64 and contentH, the footer's top, is 732 - 64 = 668.
        float innerW = w - edge * 2f;
        float innerH = h - edge * 2f;
        float contentTop = top + content;
        float contentH = innerH - footerHeight;
        PanelWindowSizing.Place(main, new Rect(0, 0, width, height),
            new Vector2(width, height));
        var desktop = new VisualElement { name = "classes-desktop-content" };
        main.Add(desktop);
        Box(desktop, edge, edge, innerW, innerH);
        float ppu = PixelsPerUnit;
        // Decides between this layout and RebuildSmallPhone; the title, current-class label, close
        // button and header line above are shared by both.
        bool compactPhone = SmallDialogStyle.IsSmallPhone(ppu);
        Box(PcText(desktop, "classes-title", L("ui.classes", "Classes"), "heading"), 0, 0, 220, 48);
        var current = PcText(desktop, "classes-current", L("ui.current.class", "Current class") + "  "
            + L("class." + owner.PlayerStats.PlayerSelectedClass_now.ToString().ToLowerInvariant(), owner.PlayerStats.PlayerSelectedClass_now.ToString()), "hint");
        current.style.unityTextAlign = UnityEngine.TextAnchor.MiddleRight;
        var close = CloseControl(desktop, "classes-close", ClosePanel);
        float closeSide = InventoryPresentation.LayoutCloseInPanel(close,
            0f, 52f, false);
        // On a small phone the close button is grown to at least the touch floor plus 2 units.
        if (compactPhone)
        {
            closeSide = Mathf.Max(closeSide, UiScale.TouchFloor(ppu) + 2f);
        }
        // A close button taller than the 48-unit header is pushed half its excess up and right;
        // for closeSide 60 that is (60 - 48) / 2 = 6 units, clamped to 0 through edge - 1 = 23 so
        // it stays inside the margin.
        float closeOutside = compactPhone
            ? Mathf.Clamp((closeSide - top) / 2f,
                0f, edge - 1f)
            : 0f;
        Box(close, innerW - closeSide + closeOutside, -closeOutside,
            closeSide, closeSide);
        // Without a small phone the current-class label sits at 1432 - 340 = 1092 with width 270,
        // which leaves the close button room at the right.
        if (compactPhone)
            Box(current, 240, 0, innerW - closeSide - 256, 48);
        else
            Box(current, innerW - 340, 0, 270, 48);
        PcLine(desktop, 0, top, innerW);

        // The small-phone branch returns early, so it must run DrawDialog itself;
        // SmallDialogStyle.Apply is applied after the content exists so it reaches every element.
        if (compactPhone)
        {
            RebuildSmallPhone(desktop, innerW, innerH, ppu);
            SmallDialogStyle.Apply(desktop, ppu);
            DrawDialog();
            return;
        }
        float columnWidth = native ? 164 : 184;
        float columnGap = native ? 24f : 32f;
        float detailX = columnWidth + columnGap;
        float classRowHeight = compact ? 64f : 76f;
        float detailTop = contentTop;
        // Four class rows, 76 high with 12 between them, at y = 64 + i * 88: 64, 152, 240 and 328.
        // Each lambda captures its own copy, choice, because i would be 4 by the time any click
        // arrives.
        for (int i = 0; i < 4; i++)
        {
            int choice = i;
            var row = PcControl(desktop, "classes-select-" + i, "", () => SelectClass(choice), selected == i);
            Box(row, 0, detailTop + i * (classRowHeight + 12), columnWidth - 20, classRowHeight);
            Box(Icon(row, Art("classes_v3_" + ClassesCatalog.Names[i].ToLowerInvariant()), "classes-select-icon-" + i),
                8, (classRowHeight - 44) / 2f, 44, 44);
            var rowName = PcText(row, "classes-select-name-" + i, ClassName(i));
            Box(rowName, 60, 0, columnWidth - 84, classRowHeight);
            // The player's current class gets its name moved up and a Current marker beneath it in
            // the same row.
            if (owner.PlayerStats.PlayerSelectedClass_now.ToString() == ClassesCatalog.Names[i])
            {
                Box(rowName, 60, 4, columnWidth - 84, 34);
                var marker = PcText(row, "classes-current-marker",
                    L("ui.current", "Current"), "hint");
                Box(marker, 60, 38, columnWidth - 84, 30);
                marker.AddToClassList("classes-muted");
            }
        }
        // Difficulty sits at the bottom of the left column: label at 668 - 68 = 600 and its rating
        // bar at 638.
        Box(PcText(desktop, "classes-difficulty", L("ui.autogen.Difficulty", "Difficulty"), "hint"), 0, contentH - 68, columnWidth - 20, 34);
        Rating(desktop, ClassesCatalog.Difficulty[selected], 0, contentH - 30, columnWidth - 20, 4);

        // The strength section starts 200 below contentTop, at 264, under the class name and
        // description.
        float topRowY = detailTop + (compact ? 148 : 200);
        float detailW = native ? 540 : 660;
        // availableOverviewW = 1432 - 660 = 772: x below 772 holds the text and ratings, and the
        // 660 to its right holds skin cards and skills.
        float availableOverviewW = innerW - detailW;
        // Non-compact gives min(156, (660 - 24) / 3 = 212) = 156, so the animated character is
        // smaller than its card and is centred in it.
        float previewSide = compact ? 156 : Mathf.Min(156, (detailW - 24) / 3f);
        float headY = detailTop;
        Box(PcText(desktop, "classes-selected-name", ClassName(selected), "heading"), detailX, headY,
            availableOverviewW - detailX - 24, 48);
        var description = PcText(desktop, "classes-description", L(ClassesCatalog.DescriptionKeys[selected], ClassesCatalog.Descriptions[selected]).Trim(),
            compact ? "body" : "name");
        Box(description, detailX, headY + 56, availableOverviewW - detailX - 24, 136);
        description.style.unityTextAlign = UnityEngine.TextAnchor.UpperLeft;
        description.style.whiteSpace = WhiteSpace.Normal;
        description.AddToClassList("classes-muted");
        Box(PcText(desktop, "classes-skins-heading", L("ui.classes.skin_previews", "Skin previews"), "hint"), availableOverviewW, detailTop, detailW, 32);
        // Three cells of 212 with 12 between them start at 772, 996 and 1220, so the last one ends
        // exactly at 1432.
        float skinCellW = (detailW - 24) / 3f;
        // Each index is read from both previewBodies and previewWeapons, so previewWeapons needs
        // at least as many entries as previewBodies.
        for (int i = 0; i < previewBodies.Count; i++)
        {
            int body = previewBodies[i].itemId;
            int weapon = previewWeapons[i].itemId;
            float cellX = availableOverviewW + i * (skinCellW + 12);
            var frame = new VisualElement
            {
                name = "classes-pc-skin-card-" + i,
                pickingMode = PickingMode.Ignore
            };
            frame.AddToClassList("classes-pc-skin-card");
            desktop.Add(frame);
            Box(frame, cellX, detailTop + 44, skinCellW, previewSide + 160);
            // Added after the card frame, so the character is drawn on top of it.
            var character = AnimatedCharacter(desktop, body, weapon);
            character.name = "classes-skin-preview-" + i;
            Box(character, cellX + (skinCellW - previewSide) / 2f,
                detailTop + 44, previewSide, previewSide);
            var label = PcText(desktop, "classes-skin-name-" + i,
                PreviewBodyName(i), "hint");
            Box(label, cellX, detailTop + previewSide + 52,
                skinCellW, 72);
            label.style.whiteSpace = WhiteSpace.Normal;
            label.style.unityTextAlign = UnityEngine.TextAnchor.MiddleCenter;
            var availability = PcText(desktop, "classes-skin-availability-" + i,
                PreviewWeaponName(i), "hint");
            Box(availability, cellX, detailTop + previewSide + 126,
                skinCellW, 72);
            availability.style.whiteSpace = WhiteSpace.Normal;
            availability.style.unityTextAlign = UnityEngine.TextAnchor.MiddleCenter;
            availability.AddToClassList("classes-muted");
        }
        float strengthsWidth = detailW;
        float strengthsStart = availableOverviewW;
        float strengthTextX = detailX;
        // The strength table is 772 - 216 - 24 = 532 wide, starting at detailX = 184 + 32 = 216.
        float strengthTextW = availableOverviewW - strengthTextX - 24;
        Box(PcText(desktop, "classes-strengths-heading",
            L("ui.classes.strengths_title", "Class strengths"),
            "name"), strengthTextX, topRowY,
            strengthTextW, 40);
        var relativeNote = PcText(desktop, "classes-relative-note",
            L("ui.classes.ratings_note", "Not player stats"),
            "hint");
        Box(relativeNote, strengthTextX, topRowY + 40, strengthTextW, 30);
        relativeNote.style.unityTextAlign = UnityEngine.TextAnchor.MiddleRight;
        relativeNote.AddToClassList("classes-muted");
        PcLine(desktop, strengthTextX, topRowY + 76, strengthTextW);
        float statRowHeight = compact ? 44f : 50f;
        float statsY = topRowY + 88f;
        // Two stat columns of (532 - 24) / 2 = 254 with a 24 gap.
        float statW = (strengthTextW - 24f) / 2f;
        // Twelve stats in two columns of six rows: i % 2 picks the column and i / 2 the row, with
        // rows 50 apart from y = 352.
        for (int i = 0; i < 12; i++)
        {
            float statCellX = strengthTextX +
                (i % 2) * (statW + 24f);
            float statRowY = statsY + (i / 2) * statRowHeight;
            var icon = Icon(desktop, Art(ClassesCatalog.StatIcons[i]), "");
            Box(icon, statCellX, statRowY, 28, 28);
            var statName = PcText(desktop, "classes-stat-" + i,
                L(ClassesCatalog.StatKeys[i],
                    ClassesCatalog.StatNames[i]),
                native ? "hint" : "body");
            Box(statName, statCellX + 36, statRowY, statW - 36, 36);
            // Stat names stay on one line and are cut with an ellipsis instead of pushing the
            // rating bar down.
            statName.style.whiteSpace = WhiteSpace.NoWrap;
            statName.style.overflow = Overflow.Hidden;
            statName.style.textOverflow = TextOverflow.Ellipsis;
            Rating(desktop, ClassesCatalog.Ratings[selected][i],
                statCellX + 36, statRowY + 38, statW - 36, 4);
        }
        // 64 + 156 + 208 = 428 places the skill table below the skin cards, which end at 64 + 44 +
        // 156 + 160 = 424.
        float skillTableY = detailTop + previewSide + 208;
        Box(PcText(desktop, "classes-skills-heading", L("ui.classes.active_skills", "Active skills · 15"), "name"), strengthsStart, skillTableY, strengthsWidth, 40);
        PcLine(desktop, strengthsStart, skillTableY + 46, strengthsWidth);
        float skillSide = native ? 58 : 76;
        float skillGap = native ? 10 : 6;
        // Fifteen skill cells, eight per row: i % 8 and i / 8 give a row of 8 and a row of 7, each
        // step 76 + 6 = 82 units.
        for (int i = 0; i < 15; i++)
        {
            int index = i;
            int id = ClassesCatalog.Skills[selected][i];
            var cell = PcControl(desktop, "classes-skill-" + i, "", () => OpenSkill(index));
            Box(cell, strengthsStart + (i % 8) * (skillSide + skillGap),
                skillTableY + 62 + (i / 8) * (skillSide + skillGap), skillSide, skillSide);
            // The skill record is read only for classRequired, which getSkillIcon needs to choose
            // the icon.
            skill requirement = owner.skillDB.FetchSkillByID(id);
            SkillArt(cell, owner.list_of_resourcesDB.getSkillIcon(id, requirement.classRequired), skillSide);
            // If no localized name exists for the id, the tooltip shows the number itself.
            cell.tooltip = L("item.name." + id, id.ToString());
        }

        var footer = new VisualElement { name = "classes-footer" };
        footer.AddToClassList("classes-footer");
        desktop.Add(footer);
        Box(footer, 0, contentH, innerW, footerHeight);
        float footerCenter = compact ? 8 : 16;
        // Below level 20 the footer only says the change is free; otherwise it lists the gold cost
        // with its EXP penalty and the gem cost that keeps EXP.
        if (owner.PlayerStats.PlayerLevel < 20)
        {
            Box(PcText(footer, "classes-cost", L("ui.classes.free_below", "Free below level 20"), "body"), 0, footerCenter, innerW - 300, 48);
        }
        else
        {
            Box(Icon(footer, Art("items_icon_gold"), ""), 0, footerCenter + 10, 28, 28);
            Box(PcText(footer, "classes-gold-cost", "5,000", "body"), 38, footerCenter, 76, 48);
            var expCost = PcText(footer, "classes-exp-cost", L("ui.classes.exp_penalty", "−30% EXP"), "body");
            Box(expCost, 122, footerCenter, 140, 48);
            expCost.style.color = (Color)new UnityEngine.Color32(255, 139, 139, 255);
            Box(PcText(footer, "classes-or", L("ui.classes.or", "or"), "hint"), 272, footerCenter, 30, 48);
            Box(Icon(footer, owner.list_of_resourcesDB.getItemIcon(7701), "classes-gem-icon"), 310, footerCenter + 10, 28, 28);
            Box(PcText(footer, "classes-gem-cost", "456", "body"), 348, footerCenter, 60, 48);
            var keep = PcText(footer, "classes-gem-retain", L("ui.classes.keep_exp", "Keep EXP"), "hint");
            Box(keep, 422, footerCenter, 130, 48);
            keep.AddToClassList("classes-muted");
            // Keeps the Keep EXP label at least 130 wide and lets it grow to its measured text.
            FitTextWidth(keep, 130);
        }
        var review = PcControl(footer, "classes-review", L("ui.classes.review", "Review class change"), ReviewClassChange);
        Box(review, innerW - 320, footerCenter, 320, 48);
        MainAction(review);
        // Reviewing is only possible when the viewed class differs from the player's current
        // class; ReviewClassChange checks the same condition again.
        review.SetEnabled(owner.PlayerStats.PlayerSelectedClass_now.ToString() != ClassesCatalog.Names[selected]);
        DrawDialog();
    }

    /// <summary>
    /// Small-phone layout inside the shared desktop frame: a 300-unit left column of class rows and
    /// difficulty, and on the right the name, description, three tabs and the content of the chosen
    /// tab, with the footer along the bottom. Sizes come from the device's text and touch floors
    /// instead of fixed pixels.
    /// </summary>
    private void RebuildSmallPhone(VisualElement content, float w, float h,
        float pixelsPerUnit)
    {
        // Text rows are 1.3 times the minimum font size, rounded up, and touch rows are the touch
        // floor plus 2.
        float textH = Mathf.Ceil(
            SmallDialogStyle.TextFloor(pixelsPerUnit) * 1.3f);
        float rowH = UiScale.TouchFloor(pixelsPerUnit) + 2f;
        float headH = 64f;
        // The footer is one touch row plus 12, and everything above contentBottom belongs to the
        // body.
        float footH = rowH + 12f;
        float contentBottom = h - footH;
        float columnW = 300f;
        float rowW = 280f;
        // The right side starts at 300 + 24 = 324 and takes the remaining width.
        float rightX = columnW + 24f;
        float rightW = w - rightX;
        for (int i = 0; i < 4; i++)
        {
            int choice = i;
            var row = SharedTab(content, "classes-select-" + i, "",
                () => SelectClass(choice), selected == i);
            // Class rows are one touch row high with 8 between them, starting 64 below the top.
            Box(row, 0, headH + i * (rowH + 8), rowW, rowH);
            Box(Icon(row, Art("classes_v3_" + ClassesCatalog.Names[i].ToLowerInvariant()),
                "classes-select-icon-" + i),
                12, (rowH - 44) / 2f, 44, 44);
            var rowName = PcText(row, "classes-select-name-" + i,
                ClassName(i));
            Box(rowName, 68, 0, rowW - 76, rowH);
            if (owner.PlayerStats.PlayerSelectedClass_now.ToString() ==
                ClassesCatalog.Names[i])
            {
                // For the current class the name ends at the row's middle and the Current marker
                // starts there, each one text row high.
                Box(rowName, 68, rowH / 2f - textH, rowW - 76, textH);
                var marker = PcText(row, "classes-current-marker",
                    L("ui.current", "Current"), "hint");
                Box(marker, 68, rowH / 2f, rowW - 76, textH);
                marker.AddToClassList("classes-muted");
            }
        }
        // The difficulty label and its 6-unit bar sit at the bottom of the left column, above the
        // footer.
        Box(PcText(content, "classes-difficulty",
            L("ui.autogen.Difficulty", "Difficulty"),
            "hint"), 0, contentBottom - 22 - textH, rowW, textH);
        Rating(content, ClassesCatalog.Difficulty[selected], 0,
            contentBottom - 16, rowW, 6);
        var title = PcText(content, "classes-selected-name",
            ClassName(selected), "heading");
        Box(title, rightX, headH, rightW, 48);
        var description = PcText(content, "classes-description",
            L(ClassesCatalog.DescriptionKeys[selected],
                ClassesCatalog.Descriptions[selected]).Trim(), "body");
        Box(description, rightX, headH + 48, rightW, textH * 2f);
        description.style.unityTextAlign = UnityEngine.TextAnchor.UpperLeft;
        description.style.whiteSpace = WhiteSpace.Normal;
        description.AddToClassList("classes-muted");
        // Strengths, Skills and Appearance tabs; at most 300 wide each, or a third of rightW less
        // 16 for the gaps.
        string[] tabNames = { L("ui.classes.strengths", "Strengths"),
            L("ui.classes.skills", "Skills"), L("ui.classes.appearance", "Appearance") };
        float tabY = headH + 48 + textH * 2 + 8;
        float tabW = Mathf.Min(300, (rightW - 16) / 3);
        for (int i = 0; i < 3; i++)
        {
            int index = i;
            // Choosing a tab sets tab and rebuilds the whole layout, since only the chosen tab's
            // content is built.
            var tabButton = SharedTab(content, "classes-tab-" + i, tabNames[i],
                () => { tab = index; Rebuild(); }, tab == i);
            Box(tabButton, rightX + i * (tabW + 8), tabY, tabW, rowH);
        }
        float bodyY = tabY + rowH + 8;
        float bodyBottom = contentBottom - 6;
        if (tab == 0)
        {
            var note = PcText(content, "classes-relative-note",
                L("ui.classes.ratings_note",
                    "Not player stats"), "hint");
            Box(note, rightX, bodyY, rightW, textH);
            note.style.unityTextAlign = UnityEngine.TextAnchor.MiddleRight;
            note.AddToClassList("classes-muted");
            float statsTop = bodyY + textH + 4;
            // The six stat rows share the height left between the note and bodyBottom.
            float statH = (bodyBottom - bodyY - textH - 4) / 6;
            float statColumnW = (rightW - 32) / 2;
            for (int i = 0; i < 12; i++)
            {
                float statX = rightX + (i % 2) * (statColumnW + 32);
                float statY = statsTop + (i / 2) * statH;
                Box(Icon(content, Art(ClassesCatalog.StatIcons[i]), ""),
                    statX, statY + (textH - 28) / 2, 28, 28);
                var statName = PcText(content, "classes-stat-" + i,
                    L(ClassesCatalog.StatKeys[i],
                        ClassesCatalog.StatNames[i]), "body");
                Box(statName, statX + 40, statY,
                    statColumnW - 40, textH);
                statName.style.whiteSpace = WhiteSpace.NoWrap;
                Rating(content, ClassesCatalog.Ratings[selected][i],
                    statX + 40, statY + textH + 1, statColumnW - 40, 4);
            }
        }
        else if (tab == 1)
        {
            // Square cells of one touch row with 8 between them: for rightW 800 and rowH 50 that
            // is floor(808 / 58) = 13 columns, so the 15 skills take two rows. The floor of 1
            // keeps a very narrow width from giving zero columns.
            int columns = Mathf.Max(1, Mathf.FloorToInt((rightW + 8) / (rowH + 8)));
            for (int i = 0; i < 15; i++)
            {
                int index = i;
                int id = ClassesCatalog.Skills[selected][i];
                var cell = PcControl(content, "classes-skill-" + i, "",
                    () => OpenSkill(index));
                Box(cell, rightX + (i % columns) * (rowH + 8),
                    bodyY + (i / columns) * (rowH + 8), rowH, rowH);
                skill requirement = owner.skillDB.FetchSkillByID(id);
                SkillArt(cell, owner.list_of_resourcesDB
                    .getSkillIcon(id, requirement.classRequired), rowH);
                cell.tooltip = L("item.name." + id, id.ToString());
            }
        }
        else
        {
            const float skinCardH = 156f;
            float cellW = (rightW - 24) / 3;
            // Below the fixed 156-unit character, the rest of the body height is split evenly
            // between the name and availability labels.
            float detailH = (bodyBottom - bodyY - skinCardH - 4) / 2;
            float cardY = bodyY;
            for (int i = 0; i < previewBodies.Count; i++)
            {
                int bodyId = previewBodies[i].itemId;
                int weaponId = previewWeapons[i].itemId;
                float cellX = rightX + i * (cellW + 12);
                var frame = new VisualElement
                {
                    name = "classes-pc-skin-card-" + i,
                    pickingMode = PickingMode.Ignore
                };
                frame.AddToClassList("classes-pc-skin-card");
                content.Add(frame);
                // Each card frame reaches down to bodyBottom, behind its character and both
                // labels.
                Box(frame, cellX, cardY, cellW, bodyBottom - cardY);
                var character = AnimatedCharacter(content, bodyId, weaponId);
                character.name = "classes-skin-preview-" + i;
                Box(character, cellX + (cellW - skinCardH) / 2f,
                    cardY, skinCardH, skinCardH);
                var nameLabel = PcText(content, "classes-skin-name-" + i,
                    PreviewBodyName(i), "hint");
                Box(nameLabel, cellX, cardY + skinCardH + 4,
                    cellW, detailH);
                nameLabel.style.whiteSpace = WhiteSpace.Normal;
                nameLabel.style.unityTextAlign = UnityEngine.TextAnchor.MiddleCenter;
                var availability = PcText(content, "classes-skin-availability-" +
                    i, PreviewWeaponName(i), "hint");
                Box(availability, cellX, cardY + skinCardH + 4 +
                    detailH, cellW, detailH);
                availability.style.whiteSpace = WhiteSpace.Normal;
                availability.AddToClassList("classes-muted");
                availability.style.unityTextAlign =
                    UnityEngine.TextAnchor.MiddleCenter;
            }
        }

        var footer = new VisualElement { name = "classes-footer" };
        footer.AddToClassList("classes-footer");
        content.Add(footer);
        Box(footer, 0, contentBottom, w, footH);
        // Footer items are centred vertically in the footer's height.
        float cy = (footH - rowH) / 2f;
        // The review button keeps a fixed 440 width at the right; the cost texts fill the space to
        // its left with a 24 gap.
        float reviewW = 440f;
        if (owner.PlayerStats.PlayerLevel < 20)
        {
            Box(PcText(footer, "classes-cost",
                L("ui.classes.free_below", "Free below level 20"),
                "body"), 0, cy, w - reviewW - 24, rowH);
        }
        else
        {
            Box(Icon(footer, Art("items_icon_gold"), ""), 0,
                cy + (rowH - 28) / 2f, 28, 28);
            Box(PcText(footer, "classes-gold-cost", "5,000", "body"),
                36, cy, 110, rowH);
            Box(PcText(footer, "classes-exp-cost",
                L("ui.classes.exp_penalty", "−30% EXP"), "body"),
                154, cy, 190, rowH);
            Box(PcText(footer, "classes-or",
                L("ui.classes.or", "or"), "hint"), 352, cy, 60, rowH);
            Box(Icon(footer, owner.list_of_resourcesDB
                .getItemIcon(7701), "classes-gem-icon"), 420,
                cy + (rowH - 28) / 2f, 28, 28);
            Box(PcText(footer, "classes-gem-cost", "456", "body"),
                456, cy, 80, rowH);
            var retain = PcText(footer, "classes-gem-retain",
                L("ui.classes.keep_exp", "Keep EXP"), "hint");
            Box(retain, 544, cy, w - reviewW - 24 - 544, rowH);
            retain.AddToClassList("classes-muted");
        }
        var review = PcControl(footer, "classes-review", L("ui.classes.review",
            "Review class change"), ReviewClassChange);
        Box(review, w - reviewW, cy, reviewW, rowH);
        MainAction(review);
        // Same rule as the desktop footer: enabled only when the viewed class is not the current
        // one.
        review.SetEnabled(owner.PlayerStats.PlayerSelectedClass_now
            .ToString() != ClassesCatalog.Names[selected]);
    }

    /// <summary>
    /// Entry point for every redraw. It needs a bound root, player stats and a shown panel, and
    /// reads the resolved root size; a NaN size or one below 100 means layout has not resolved yet,
    /// and the GeometryChangedEvent from Bind calls it again once it has.
    /// </summary>
    private void Rebuild()
    {
        if (root == null || owner.PlayerStats == null || !shown)
        {
            return;
        }
        width = root.resolvedStyle.width;
        height = root.resolvedStyle.height;
        if (float.IsNaN(width) || width < 100f || float.IsNaN(height) || height < 100f)
        {
            return;
        }
        if (!mobilePresentation)
        {
            RebuildDesktop();
            return;
        }
        // Mobile layout from here on. Previews are dropped before clearing main so the animation
        // never paints removed elements.
        StopSkinPreviews();
        main.Clear();
        // Converts screen pixels to panel units; for a 1080-unit panel on a 2160-pixel screen the
        // scale is 0.5. Screen.safeArea counts y from the bottom, so viewport.y - yMax is the top
        // inset: a yMax of 2100 gives (2160 - 2100) * 0.5 = 30 units.
        float scale = height / Mathf.Max(1f, viewport.y);
        float viewportTop = Mathf.Max(0f, (viewport.y - safeArea.yMax) * scale);
        float viewportBottom = Mathf.Max(0f, safeArea.yMin * scale);
        // short_ applies when the height left inside the safe area is under 520; native needs at
        // least 1300 width and 768 usable height. They pick one of three sets of margins and sizes
        // below.
        bool short_ = height - viewportTop - viewportBottom < 520f;
        bool native = width >= 1300f && height - viewportTop - viewportBottom >= 768f;
        // Side margins are the safe-area inset or a minimum of 16, or 32 for native, whichever is
        // larger.
        float outsideX = Mathf.Max(short_ ? 16 : native ? 32f : 16f, safeArea.xMin * scale);
        float outsideRight = Mathf.Max(short_ ? 16 : native ? 32f : 16f, (viewport.x - safeArea.xMax) * scale);
        float edge = short_ ? 8 : native ? 24 : 12;
        float outsideTop = Mathf.Max(edge, viewportTop);
        float outsideBottom = Mathf.Max(edge, viewportBottom);
        float innerX = outsideX;
        float innerY = outsideTop;
        float innerW = width - outsideX - outsideRight;
        float innerH = height - outsideTop - outsideBottom;
        Box(main, innerX, innerY, innerW, innerH);
        var close = CloseControl(main, "classes-close", ClosePanel);
        float closeSide = InventoryPresentation.LayoutCloseInPanel(
            close, -1f, 52f, false);
        // How far the close button exceeds 48 units; in short mode the rows, name and previews
        // move down by this amount so they clear it. A 60-unit button gives 12.
        float titleButtonW = Mathf.Max(0f, closeSide - 48f);
        var title = Text(main, "classes-title", L("ui.classes", "Classes"), 28);
        Box(title, 0, 4, short_ ? 150 : 230, 40);
        PanelWindowSizing.HeaderIdentity(title, "ClassChange");
        Box(Text(main, "classes-current", (short_ ? L("ui.current", "Current") : L("ui.current.class", "Current class")) + "  "
            + L("class." + owner.PlayerStats.PlayerSelectedClass_now.ToString().ToLowerInvariant(), owner.PlayerStats.PlayerSelectedClass_now.ToString()), 16),
            short_ ? 160 : innerW - closeSide - 252, 12, short_ ? 114 : 240, 28);
        Box(close, innerW - closeSide, 0, closeSide, closeSide);
        var divider = new VisualElement();
        divider.AddToClassList("classes-divider");
        main.Add(divider);
        // The header divider sits below the close button or at the mode's header height, whichever
        // is lower.
        Box(divider, 0,
            Mathf.Max(closeSide, short_ ? 48 : native ? 64 : 52), innerW, 1);

        // Short mode shows one category at a time, with the three category buttons packed to the
        // left of the close button.
        if (short_)
        {
            var categoryNames = new[] { L("ui.classes.strengths", "Strengths"),
                L("ui.classes.skills", "Skills"), L("ui.classes.appearance", "Appearance") };
            var categoryButtons = new Button[3];
            float[] minimumWidths = { 100f, 76f, 116f };
            for (int i = 0; i < 3; i++)
            {
                int index = i;
                categoryButtons[i] = Control(main, "classes-tab-" + i,
                    categoryNames[i], () => { tab = index; Rebuild(); },
                    tab == index, tab == index ? "button" : "panel", false);
                // Caption size is only known after layout, so the buttons are re-placed whenever a
                // caption's geometry changes.
                categoryButtons[i].Q<Label>("classes-control-caption")
                    .RegisterCallback<GeometryChangedEvent>(_ => Layout());
            }
            // Each button is as wide as its caption plus 22, but never narrower than its minimum;
            // cx starts at 8 to cover the two 4-unit gaps, so the row ends exactly 8 units left of
            // the close button.
            void Layout()
            {
                var widths = new float[3];
                float cx = 8f;
                for (int n = 0; n < 3; n++)
                {
                    Label text = categoryButtons[n].Q<Label>("classes-control-caption");
                    widths[n] = Mathf.Max(minimumWidths[n], TextWidth(text) + 22f);
                    cx += widths[n];
                }
                // Worked example: widths 100, 80 and 116 give cx = 8 + 296 = 304, so the row
                // starts at innerW - closeSide - 312.
                float x = innerW - closeSide - 8f - cx;
                for (int n = 0; n < 3; n++)
                {
                    Box(categoryButtons[n], x, 0, widths[n], 48);
                    x += widths[n] + 4f;
                }
            }
            Layout();
        }

        // Mode-dependent sizes: short, native and other layouts each get their own column width,
        // gap, footer height and row height.
        float classRowW = short_ ? 124 : native ? 200 : 144;
        float classGap = short_ ? 12 : native ? 32f : 16f;
        float detailX = classRowW + classGap;
        float detailW = innerW - detailX;
        float footerH = short_ ? 49 : native ? 72f : 60f;
        float footerTop = innerH - footerH;

        float classRowH = short_ ? 56 : native ? 98 : 78;
        for (int i = 0; i < 4; i++)
        {
            int choice = i;
            var row = Control(main, "classes-select-" + i, "", () => SelectClass(choice), selected == i,
                selected == i ? "button" : "panel", false);
            // Rows begin below the header for the mode (56 plus titleButtonW when short, 88 when
            // native, otherwise below the close button with at least 68) and step by classRowH. In
            // short mode the row height is SkinPreviewLoopFrames' value, 48.
            Box(row, 0, (short_ ? 56f + titleButtonW : native ? 88f : Mathf.Max(68f, closeSide + 8f)) + i * classRowH,
                classRowW, short_ ? SkinPreviewLoopFrames : native ? 90 : 70);
            // Each row shows the class's default body and weapon through Character, which is
            // static and not animated.
            Box(Character(row, i), 2, short_ ? 0 : 5, 48f, short_ ? SkinPreviewLoopFrames : 60f);
            var name = Text(row, "", ClassName(i), 16);
            Box(name, 56, 0, classRowW - 58, short_ ? SkinPreviewLoopFrames : 70);
            name.style.unityTextAlign = UnityEngine.TextAnchor.MiddleLeft;
            // The Current marker is left out in short mode, where rows are too low for two lines.
            if (!short_ && owner.PlayerStats.PlayerSelectedClass_now.ToString() == ClassesCatalog.Names[i])
            {
                Box(name, 56, 10, classRowW - 58, 24);
                var marker = Text(row, "classes-current-marker",
                    L("ui.current", "Current"), 16);
                marker.AddToClassList("classes-muted");
                marker.style.unityTextAlign = UnityEngine.TextAnchor.MiddleLeft;
                Box(marker, 56, 34, classRowW - 58, 24);
            }
        }
        Box(Text(main, "classes-selected-name", ClassName(selected), short_ ? 18 : 28), detailX, short_ ? 60f + titleButtonW : native ? 148 : 90, detailW, 34);
        if (short_)
        {
            // A one-line hint in short mode describing what the current tab shows.
            string context = tab == 0
                ? L("ui.classes.ratings_hint", "Relative class ratings · not player stats")
                : tab == 1 ? L("ui.classes.skill_hint", "Tap a skill for details")
                : L("ui.classes.skin_hint", "Catalog skin previews");
            Box(Text(main, "classes-short-context", context, 16),
                detailX + 85, 62 + titleButtonW, detailW - 85, 26);
            var shortDescription = Text(main, "classes-description",
                L(ClassesCatalog.DescriptionKeys[selected],
                    ClassesCatalog.Descriptions[selected]).Trim(), 16);
            // In short mode the description leaves 100 units on its right, where the difficulty
            // label and bar are placed.
            Box(shortDescription, detailX, 88 + titleButtonW, detailW - 100, 38);
            shortDescription.style.whiteSpace = WhiteSpace.Normal;
            shortDescription.AddToClassList("classes-muted");
            var shortDifficultyLabel = Text(main, "classes-difficulty",
                L("ui.autogen.Difficulty", "Difficulty"), 16);
            Box(shortDifficultyLabel, detailX + detailW - 88, 88 + titleButtonW,
                88, 20);
            shortDifficultyLabel.AddToClassList("classes-muted");
            Rating(main, ClassesCatalog.Difficulty[selected],
                detailX + detailW - 88, 112 + titleButtonW, 88, 6);
        }
        else
        {
            var description = Text(main, "classes-description", L(ClassesCatalog.DescriptionKeys[selected], ClassesCatalog.Descriptions[selected]).Trim(), 16);
            // The description is narrowed by the preview block's width on the right (784 native,
            // 390 otherwise) but kept at least 150 wide.
            Box(description, detailX, native ? 192 : 136, Mathf.Max(150, detailW - (native ? 784 : 390)), 48);
            description.AddToClassList("classes-muted");
            description.style.whiteSpace = WhiteSpace.Normal;
            Box(Text(main, "classes-difficulty", L("ui.autogen.Difficulty", "Difficulty"), 16), 8, native ? 496 : 390, classRowW - 16, 24);
            Rating(main, ClassesCatalog.Difficulty[selected], 8, native ? 524 : 418, classRowW - 16, 8);
        }

        float previewSectionY = 0;
        // Skin previews show in every non-short layout, and in short mode only on the Appearance
        // tab.
        if (!short_ || tab == 2)
        {
            float previewX = short_ ? detailX : detailX + detailW - (native ? 768 : 384);
            float previewY = short_ ? 124f + titleButtonW : native ? 88f : Mathf.Max(64f, closeSide + 8f);
            float previewW = short_ ? detailW : native ? 768 : 384;
            if (!short_) { Box(Text(main, "classes-skins-heading", L("ui.classes.skin_previews", "Skin previews"), 16), previewX, previewY, previewW, 24); previewY += 24; }
            for (int i = 0; i < previewBodies.Count; i++)
            {
                int body = previewBodies[i].itemId;
                int weapon = previewWeapons[i].itemId;
                // The preview width is split into three equal cells, each holding a centred
                // character with its name and availability below.
                float cellW = previewW / 3;
                float characterSide = short_ ? 96 : native ? 240 : 120;
                float characterX = previewX + i * cellW;
                float characterY = previewY + (native ? 6 : 6);
                float labelY = characterY + characterSide + (native ? 8 : 8);
                var preview = AnimatedCharacter(main, body, weapon);
                preview.name = "classes-skin-preview-" + i;
                Box(preview, characterX + (cellW - characterSide) / 2,
                    characterY, characterSide, characterSide);
                var label = Text(main, "classes-skin-name-" + i,
                    PreviewBodyName(i), 16);
                Box(label, characterX, labelY, cellW, 48);
                label.style.whiteSpace = WhiteSpace.Normal;
                label.style.unityTextAlign = UnityEngine.TextAnchor.MiddleCenter;
                var availability = Text(main, "classes-skin-availability-" + i,
                    PreviewWeaponName(i), 16);
                Box(availability, characterX, labelY + 48 + 2,
                    cellW, 48);
                availability.style.whiteSpace = WhiteSpace.Normal;
                availability.AddToClassList("classes-muted");
                availability.style.unityTextAlign = UnityEngine.TextAnchor.MiddleCenter;
                // Remembers where the last preview card ends so the strength and skill tables can
                // start below it.
                previewSectionY = labelY + 48 + 48 + 2;
            }
        }

        // Non-short tables start at a fixed height per mode or below the previews, whichever is
        // lower; short mode always starts at 126 plus titleButtonW.
        float topY = short_ ? 126f + titleButtonW :
            Mathf.Max(native ? 420f : 256f + titleButtonW, previewSectionY + 8f);
        float tabY = topY;
        float tableH = footerTop - topY - 8;
        // Outside short mode the strengths take 0.592 and the skills 0.408 of detailW less the gap
        // between them, so together they fill the detail width exactly.
        float tableW = short_ ? detailW : (detailW - (native ? 40 : 20)) * 0.592f;
        if (!short_ || tab == 0)
        {
            if (!short_)
            {
                var map = Text(main, "classes-strengths-heading",
                    L("ui.classes.strengths_title", "Class strengths"),
                    18);
                Box(map, detailX, topY, tableW, 26);
                var ratingsNote = Text(main, "classes-relative-note",
                    L("ui.classes.ratings_note", "Not player stats"),
                    16);
                ratingsNote.AddToClassList("classes-muted");
                // The ratings note is measured and right-aligned; the heading is then boxed again,
                // narrower, so the two never overlap.
                float ratingsNoteW = Mathf.Max(134, TextWidth(ratingsNote));
                Box(ratingsNote, detailX + tableW - ratingsNoteW,
                    topY, ratingsNoteW, 26);
                Box(map, detailX, topY, tableW - ratingsNoteW - 12, 26);
                var headerDivider = new VisualElement();
                headerDivider.AddToClassList("classes-detail-divider");
                main.Add(headerDivider);
                Box(headerDivider, detailX, topY + 28,
                    tableW, 1);
                // Moves the table below its header and divider and takes those 38 units out of the
                // space left for it.
                topY += 38;
                tableH -= 38;
            }

            float statColumnW = (tableW - 16) / 2;
            // Short mode keeps each stat row between 24 and 26 high, native fits six rows up to 50
            // high, and the rest use a fixed 26.
            float statRowH = short_
                ? Mathf.Max(24, Mathf.Min(26, tableH / 6))
                : native ? Mathf.Min(50, tableH / 6) : 26;
            for (int i = 0; i < 12; i++)
            {
                float statX = detailX + (i % 2) * (statColumnW + 16);
                float statY = topY + (i / 2) * statRowH;
                var icon = Icon(main, Art(ClassesCatalog.StatIcons[i]), "");
                Box(icon, statX, statY, 24, 24);
                var statName = Text(main, "classes-stat-" + i,
                    L(ClassesCatalog.StatKeys[i],
                        ClassesCatalog.StatNames[i]), 16);
                Box(statName, statX + 28, statY, statColumnW - 28, 20);
                statName.AddToClassList("classes-muted");
                Rating(main, ClassesCatalog.Ratings[selected][i],
                    statX + 28, statY + (short_ ? 18 : 20),
                    statColumnW - 28, 6);
            }
        }

        // The skill grid is shown in non-short layouts, and in short mode only on the Skills tab.
        if (!short_ || tab == 1)
        {
        float skillX = short_ ? detailX : detailX + tableW + (native ? 40 : 20);
        float skillY = short_ ? topY : tabY;
        float skillW = short_ ? detailW : (detailW - (native ? 40 : 20)) * 0.408f;
        if (!short_)
        {
        var skillsHeading = Text(main, "classes-skills-heading", L("ui.classes.active_skills", "Active skills · 15"), 18);
        Box(skillsHeading, skillX, skillY, skillW, 26);
        var skillHint = Text(main, "classes-skill-hint", L("ui.classes.select_details", "Select for details"), 16);
        skillHint.AddToClassList("classes-muted");
        float skillHintW = Mathf.Max(132, TextWidth(skillHint));
        Box(skillHint, skillX + skillW - skillHintW, skillY, skillHintW,
            26);
        // When the heading and the hint do not fit on one line with 12 between them, the hint
        // drops to a second line and the divider and grid move down 26 more (64 instead of 38).
        bool headerFits = TextWidth(skillsHeading) + skillHintW + 12 <= skillW;
        if (!headerFits)
        {
            Box(skillHint, skillX, skillY + 26, skillW, 24);
        }
        var skillDivider = new VisualElement();
        skillDivider.AddToClassList("classes-detail-divider");
        main.Add(skillDivider);
        Box(skillDivider, skillX, skillY + (headerFits ? 28 : 54), skillW, 1);
        skillY += headerFits ? 38 : 64;
        }
        // Short mode fits as many 48-unit cells with 8 gaps as possible, at least 5 per row; other
        // modes use 5 columns.
        int columns = short_
            ? Mathf.Max(5, Mathf.FloorToInt((skillW + 8) / 56))
            : 5;
        float skillGap = native ? 16 : 8;
        // Cells are capped at 48 (short), 88 (native) or 48, or smaller so five cells and four
        // gaps fit in skillW.
        float skillSide = short_ ? 48f : Mathf.Min(native ? 88f : SkinPreviewLoopFrames,
            (skillW - 4 * skillGap) / 5);
        // Native also shrinks cells so the three rows of five fit between the grid top and the
        // footer.
        if (native)
        {
            skillSide = Mathf.Min(skillSide,
                (footerTop - skillY - 8 - 2 * skillGap) / 3);
        }
        for (int i = 0; i < 15; i++)
        {
            int index = i;
            int id = ClassesCatalog.Skills[selected][i];
            var cell = Control(main, "classes-skill-" + i, "", () => OpenSkill(index), false, "panel", false);
            Box(cell, skillX + (i % columns) * (skillSide + skillGap),
                skillY + (i / columns) * (skillSide + skillGap), skillSide, skillSide);
            skill requirement = owner.skillDB.FetchSkillByID(id);
            SkillArt(cell, owner.list_of_resourcesDB.getSkillIcon(id, requirement.classRequired), skillSide);
            cell.tooltip = L("item.name." + id, id.ToString());
        }
        }
        var footer = new VisualElement { name = "classes-footer" };
        footer.AddToClassList("classes-footer");
        main.Add(footer);
        // Footer height is 49 in short mode and 64 otherwise, regardless of the footerH reserved
        // above it.
        Box(footer, 0, footerTop, innerW, short_ ? 49 : 64);
        if (owner.PlayerStats.PlayerLevel < 20)
        {
            Box(Text(footer, "classes-cost", L("ui.classes.free_below", "Free below level 20"), 16), 4, 18, innerW - 250, 30);
        }
        else
        {
            Box(Icon(footer, Art("items_icon_gold"), ""), 0, short_ ? 12 : 24, 24f, 24f);
            Box(Text(footer, "classes-gold-cost", "5,000", 16), 28, short_ ? 12 : 24, 52, 24);
            var expCost = Text(footer, "classes-exp-cost", L("ui.classes.exp_penalty", "−30% EXP"), 16);
            expCost.style.color = (Color)new UnityEngine.Color32(255, 139, 139, 255);
            Box(expCost, 84, short_ ? 12 : 24, 80, 24);
            var or = Text(footer, "", L("ui.classes.or", "or"), 16);
            Box(or, 170, short_ ? 12 : 24, 24, 24);
            or.AddToClassList("classes-muted");
            Box(Icon(footer, owner.list_of_resourcesDB.getItemIcon(7701), "classes-gem-icon"), 202, short_ ? 12 : 24, 24, 24);
            Box(Text(footer, "classes-gem-cost", "456", 16), 230, short_ ? 12 : 24, 32, 24);
            var retain = Text(footer, "classes-gem-retain", L("ui.classes.keep_exp", "Keep EXP"), 16);
            retain.AddToClassList("classes-muted");
            Box(retain, 270, short_ ? 12 : 24, 80, 24);
            FitTextWidth(retain, 80);
        }
        // The review button uses the main-action style instead of the drawn frame.
        var review = Control(footer, "classes-review", L("ui.classes.review", "Review class change"), ReviewClassChange, false, "button", true);
        Box(review, innerW - 240, short_ ? 0 : 8, 240, 48);
        review.SetEnabled(owner.PlayerStats.PlayerSelectedClass_now.ToString() != ClassesCatalog.Names[selected]);
        DrawDialog();
    }

    /// <summary>
    /// Redraws the overlay from scratch on every rebuild and whenever a skill dialog opens or
    /// closes. When neither a skill index nor confirming is set it hides the overlay and re-enables
    /// main; otherwise it disables main, fills the panel with the overlay and builds the matching
    /// dialog centred in the safe area.
    /// </summary>
    private void DrawDialog()
    {
        if (overlay == null) { return; }
        overlay.Clear();
        bool visible = skillIndex >= 0 || confirming;
        // While a dialog is open, main is disabled and ignores picking, so only the overlay takes
        // input.
        main.SetEnabled(!visible);
        main.pickingMode = visible ? PickingMode.Ignore : PickingMode.Position;
        overlay.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        if (!visible) { return; }
        bool compact = height < 440;
        // The value named bottom is the top inset of the safe area (Screen.safeArea counts y from
        // the bottom), the same amount Rebuild calls viewportTop, and it is added to the dialog's
        // y below; top is the inset measured from yMin.
        float scale = height / Mathf.Max(1f, viewport.y);
        float left = Mathf.Max(16f, safeArea.xMin * scale);
        float right = Mathf.Max(16f, (viewport.x - safeArea.xMax) * scale);
        float bottom = Mathf.Max(8f, (viewport.y - safeArea.yMax) * scale);
        float top = Mathf.Max(8f, safeArea.yMin * scale);
        float safeHeight = height - bottom - top;

        float ppu = PixelsPerUnit;
        bool smallPhone = SmallDialogStyle.IsSmallPhone(ppu);
        // Small phones size text, rows and buttons from the device floors, while other screens use
        // 32-unit text, 48-unit rows and 112-unit buttons.
        float textH = smallPhone
            ? Mathf.Ceil(SmallDialogStyle.TextFloor(ppu) * 1.3f) : 32f;
        float rowH = smallPhone ? UiScale.TouchFloor(ppu) + 2f : 48f;
        float actionW = smallPhone ? 240 : 112;
        // The dialog is at most 660 wide (1100 on a small phone) and never wider than the space
        // between the side insets.
        float w = Mathf.Min(width - left - right, smallPhone ? 1100 : 660);
        Box(overlay, 0, 0, width, height);
        var box = new VisualElement { name = "classes-dialog" };
        box.AddToClassList("classes-dialog");
        overlay.Add(box);
        Frame(box, "panel");
        var close = CloseControl(box, "classes-dialog-close", () => { if (skillIndex >= 0) { CloseDialog(); } else { CancelConfirmation(); } });
        float closeSide = InventoryPresentation.LayoutCloseInPanel(close,
            -1f, 52f, false);
        if (smallPhone)
        {
            closeSide = Mathf.Max(closeSide, rowH);
        }
        // Skill dialog heights for a 52-unit close button on a normal screen: topicY 64,
        // skillTextY max(104, 64 + 32 + 8) = 104, skillValuesY 104 + 112 + 8 = 224, and
        // skillHeight 224 + 56 + 14 + 48 + 20 = 362.
        float topicY = Mathf.Max(64f, 12f + closeSide);
        float skillTextY = Mathf.Max(104f, topicY + textH + 8f);
        float skillTextH = smallPhone ? textH * 6f : 112f;
        float skillValuesH = smallPhone ? textH * 3f : 56f;
        float skillValuesY = skillTextY + skillTextH + 8f;
        float skillHeight = skillValuesY + skillValuesH + 14f + rowH + 20f;

        float titleY = Mathf.Max(72f, 12f + closeSide);
        float warningH = smallPhone ? textH * 3f : 88f;
        // The cost cards start below the warning, at least at 124 (compact) or 136.
        float cardY = Mathf.Max(compact ? 124 : 136,
            titleY + (smallPhone ? warningH + 8f : 96f));
        float cardH = smallPhone ? textH * 3f + 30f : compact ? 116 : 128;
        float bagH = smallPhone ? textH * 2f : 56f;
        // Only small phones compute the confirmation height from its parts; other screens use a
        // fixed 420 or 460.
        float confirmHeight = smallPhone
            ? cardY + cardH + 12f + bagH + 16f + rowH + 20f
            : compact ? 420 : 460;
        // The chosen height is capped by the usable safe height, and the action buttons always sit
        // 20 units above the dialog's bottom edge.
        float height_ = Mathf.Min(safeHeight, skillIndex >= 0 ? skillHeight : confirmHeight);
        float controlsY = height_ - 20f - rowH;
        Box(box, left + (width - left - right - w) / 2f,
            bottom + (safeHeight - height_) / 2f, w, height_);
        Box(close, w - 12f - closeSide, 12f,
            closeSide, closeSide);
        // Focus goes to the close button, so keyboard input starts inside the dialog.
        close.Focus();
        if (skillIndex >= 0)
        {
            // skillIndex was range-checked by OpenSkill against the selected class's skill list.
            int id = ClassesCatalog.Skills[selected][skillIndex];
            skill requirement = owner.skillDB.FetchSkillByID(id);
            var title = Text(box, "classes-skill-name", L("item.name." + id, id.ToString()), 24);
            Box(title, 24, 18, w - closeSide - 48, Mathf.Max(34,
                textH));
            var context = Text(box, "classes-skill-context", string.Format(
                L("ui.classes.skill_context", "{0} · Skill {1} of 15"),
                ClassName(selected), skillIndex + 1), 16);
            Box(context, 24, topicY, w - 48, textH);
            context.AddToClassList("classes-muted");
            float iconSide = compact ? 56 : 72;
            float detailX = 24f + iconSide + 16f;
            var icon = Icon(box, owner.list_of_resourcesDB.getSkillIcon(id, requirement.classRequired), "");
            icon.name = "classes-skill-icon";
            Box(icon, 24, skillTextY, iconSide, iconSide);
            // load_skill_descriptions must return at least two strings: the first is the
            // description and the second the values. The green rich-text colour is replaced by a
            // hex colour in both.
            string[] texts = owner.Inventory.load_skill_descriptions(id);
            var description = Text(box, "classes-skill-description", texts[0].Replace("<color=green>", "<color=#72ead0>"), 16);
            Box(description, detailX, skillTextY, w - detailX - 24, skillTextH);
            description.style.whiteSpace = WhiteSpace.Normal;
            description.AddToClassList("classes-muted");
            var values = Text(box, "classes-skill-values", texts[1].Replace("<color=green>", "<color=#72ead0>"), 16);
            Box(values, detailX, skillValuesY, w - detailX - 24,
                skillValuesH);
            values.style.whiteSpace = WhiteSpace.Normal;
            var prev = Control(box, "classes-skill-previous", L("ui.previous", "Previous"), () => MoveSkill(-1));
            Box(prev, 24, controlsY, actionW, rowH);
            // Previous is disabled on the first skill and Next on the fifteenth; OpenSkill also
            // refuses out-of-range indices.
            prev.SetEnabled(skillIndex > 0);
            var next = Control(box, "classes-skill-next", L("ui.next", "Next"), () => MoveSkill(1));
            Box(next, 24 + 12 + actionW, controlsY, actionW, rowH);
            next.SetEnabled(skillIndex < 14);
            Box(Control(box, "classes-skill-back", L("ui.back", "Back"), CloseDialog), w - 24 - actionW, controlsY, actionW, rowH);
        }
        else
        {
            Box(Text(box, "classes-confirm-title", string.Format(
                L("ui.classes.confirm_title", "Change to {0}?"),
                ClassName(selected)), 24), 24, 18, w - closeSide - 48, Mathf.Max(40, textH));
            var warning = Text(box, "classes-confirm-warning",
                L("ui.classes.confirm_warning",
                    "Equipment returns to your inventory. Equipped skills and skins are cleared. Level stat points are reset."), 16);
            Box(warning, 24, titleY, w - 48, warningH);
            warning.style.whiteSpace = WhiteSpace.Normal;
            warning.AddToClassList("classes-muted");
            // Below level 20 one full-width card reads Free; otherwise a gold card and a gem card
            // share the width.
            bool freeChange = owner.PlayerStats.PlayerLevel < 20;
            // Two cards of (w - 60) / 2 with a 12 gap plus 24 margins on both sides add up exactly
            // to w.
            float costW = (w - 60) / 2;
            float pillAmountH = smallPhone ? textH : 32f;
            float pillLossY = smallPhone ? textH + 14f : 40f;
            float pillLevelY = smallPhone ? textH * 2f + 18f : 76f;
            for (int i = 0; i < (freeChange ? 1 : 2); i++)
            {
                float pillW = freeChange ? w - 48 : costW;
                var pill = new VisualElement();
                pill.AddToClassList("classes-cost-card");
                box.Add(pill);
                Box(pill, 24 + i * (costW + 12), cardY, pillW, cardH);
                if (!freeChange)
                {
                    Box(Icon(pill, i == 0 ? Art("items_icon_gold") : owner.list_of_resourcesDB.getItemIcon(7701), i == 0 ? "classes-confirm-gold-icon" : "classes-confirm-gem-icon"), 12, 10, 24, 24);
                }
                var amount = Text(pill, "classes-confirm-amount-" + i, freeChange ? L("ui.free", "Free") : i == 0 ? "5,000" : "456", 18);
                Box(amount, freeChange ? 12 : 44, 10,
                    pillW - (freeChange ? 24 : 56), pillAmountH);
                amount.AddToClassList("classes-bold");
                // The gold card shows the EXP the owner computes as the penalty, in the warning
                // colour; the gem card says no EXP is lost.
                var loss = Text(pill, "classes-confirm-loss-" + i, freeChange ? L("ui.classes.no_loss_below", "No EXP loss · below level 20") : i == 0 ? string.Format(L("ui.classes.loss", "−{0} EXP (30%)"), owner.ClassChangeExpPenalty) : L("ui.classes.no_loss", "No EXP loss"), 16);
                Box(loss, 12, pillLossY, pillW - 24, freeChange
                    ? cardH - 12f - pillLossY : pillAmountH);
                if (freeChange)
                {
                    loss.style.whiteSpace = WhiteSpace.Normal;
                }
                if (!freeChange && i == 0)
                {
                    loss.style.color = (Color)new UnityEngine.Color32(255, 139, 139, 255);
                }
                if (!freeChange)
                {
                    // The gold card shows the level before and after the change; the gem card says
                    // the level is kept.
                    Box(Text(pill, "classes-confirm-level-" + i, i == 0 ? string.Format(L("ui.classes.level_after", "Level {0} → {1}"), owner.PlayerStats.PlayerLevel, owner.ClassChangeLevelAfter) : string.Format(L("ui.classes.keep_level", "Keep level {0}"), owner.PlayerStats.PlayerLevel), 16), 12, pillLevelY, pillW - 24, pillAmountH);
                }
            }
            var bagWarning = Text(box, "classes-confirm-bag", L("ui.classes.bag_warning", "Make room in your inventory for all equipped items."), 16);
            Box(bagWarning, 24, cardY + cardH + 12, w - 48, bagH);
            bagWarning.AddToClassList("classes-muted");
            Box(Control(box, "classes-confirm-back", L("ui.cancel", "Cancel"), CancelConfirmation), 24, controlsY, actionW, rowH);
            // A free change uses the gold path, Pay(false), under its own caption.
            if (freeChange)
            {
                Box(Control(box, "classes-pay-gold", L("ui.classes.free_change", "Change for free"), () => Pay(false), false,
                    "button", true), w - 24 - (smallPhone ? 360 : 200), controlsY,
                    smallPhone ? 360 : 200, rowH);
            }
            else
            {
                Box(Control(box, "classes-pay-gold", L("ui.classes.use_gold", "Use gold"), () => Pay(false)),
                    w - 36 - 2 * (smallPhone ? actionW : 124f), controlsY, smallPhone ? actionW : 124f, rowH);
                Box(Control(box, "classes-pay-gems", L("ui.classes.use_gems", "Use gems"), () => Pay(true), false, "button", true), w - 24 - (smallPhone ? actionW : 124f),
                    controlsY, smallPhone ? actionW : 124f, rowH);
            }
        }

        // On desktop the drawn chrome from Frame is removed from every dialog element and all
        // dialog buttons get the desktop control class, so the stylesheet styles them instead.
        if (!mobilePresentation)
        {
            box.AddToClassList("classes-pc-dialog");
            foreach (VisualElement decorative in box.Query<VisualElement>()
                .ToList())
            {
                if (decorative.name == "classes-chrome-fill" || decorative.name == "classes-chrome-frame")
                {
                    decorative.RemoveFromHierarchy();
                }
            }
            foreach (Button dialogButton in box.Query<Button>().ToList())
            {
                dialogButton.AddToClassList("classes-pc-control");
            }
        }
        SmallDialogStyle.Apply(box, ppu);
    }

    /// <summary>
    /// Read-only views of the panel's root and of the viewed class and skill indices.
    /// </summary>
    public VisualElement Root => root;
    public int SelectedClassIndex => selected;
    public int SelectedSkillIndex => skillIndex;
    #region Setup

    /// <summary>
    /// Sprite cache by atlas name; null results are stored too, so a missing sprite is looked up
    /// only once.
    /// </summary>
    private readonly Dictionary<string, Sprite> art = new Dictionary<string, Sprite>();
    /// <summary>
    /// -1 means no skill dialog; 0 to 14 is the open skill within the selected class.
    /// </summary>
    private int skillIndex = -1;
    /// <summary>
    /// Filled together by CharacterSkinPreview.SelectFromCandidates whenever the selected class
    /// changes or the panel is shown.
    /// </summary>
    private readonly List<SkinBookData> previewBodies = new List<SkinBookData>();
    private readonly List<SkinBookData> previewWeapons = new List<SkinBookData>();

    /// <summary>
    /// Adds the panel once under the helper: it returns when the helper is null or already has a
    /// ClassesPanelController in any child, even an inactive one. It needs both the shared
    /// PanelSettings and the ClassesPanel stylesheet, and only logs a warning when either is
    /// missing.
    /// </summary>
    public static void Install(ObjectHelper helper)
    {
        if (helper == null || helper.GetComponentInChildren<ClassesPanelController>(true) != null)
        {
            return;
        }
        PanelSettings sourceSettings = ObjectHelper.FindSharedPanelSettings();
        StyleSheet sheet = null;
        foreach (StyleSheet candidate in ItemsWindowController.WindowSheets())
        {
            if (candidate != null && candidate.name == "ClassesPanel")
            {
                sheet = candidate;
                break;
            }
        }
        if (sourceSettings == null || sheet == null)
        {
            Debug.LogWarning("[WARNING][ClassesPanelController][Install] Missing panel assets.");
            return;
        }
        GameObject go = new GameObject("ClassesPanel");
        go.transform.SetParent(helper.transform, false);
        ClassesPanelController controller = go.AddComponent<ClassesPanelController>();
        // The panel gets its own copy of the settings with sorting order 100, scaled by the phone
        // density on phones and by the general UI factor otherwise.
        controller.ownedSettings = UiScale.CreateSettings(sourceSettings);
        controller.ownedSettings.sortingOrder = 100f;
        ConfigurePanel(controller.ownedSettings,
            UiScale.Phone
                ? ItemsUiHost.PhoneDensity()
                : UiScale.Factor);
        UIDocument document = go.AddComponent<UIDocument>();
        // Settings are assigned before Bind so the document's root element exists when it is
        // handed over as host.
        document.panelSettings = controller.ownedSettings;
        controller.Bind(helper, document.rootVisualElement, sheet);
    }

    /// <summary>
    /// Connects the panel to an owner and a host element: creates the root with the stylesheet and
    /// palette, the main and overlay layers, the geometry and Escape handlers, and then runs a
    /// first Refresh. It can also be called directly with any host, without Install.
    /// </summary>
    public void Bind(ObjectHelper helper, VisualElement host, StyleSheet sheet)
    {
        owner = helper;
        skins = new SkinBookSpriteResolver(helper);
        document = GetComponent<UIDocument>();
        // The UIDocument is kept only when its root is the host, so RestoreRoot reattaches the
        // panel only in that case.
        if (document != null && document.rootVisualElement != host)
        {
            document = null;
        }
        // The host never takes pointer events itself; only the panel's own elements do.
        host.pickingMode = PickingMode.Ignore;
        // Takes the current screen values; LateUpdate or SetViewport update them later.
        safeArea = Screen.safeArea;
        viewport = new Vector2(Screen.width, Screen.height);
        root = new VisualElement { name = "classes-panel" };
        root.AddToClassList("classes-panel");
        root.styleSheets.Add(sheet);
        UiPalette.Attach(root);
        host.Add(root);
        localization?.Dispose();
        localization = new LocalizedVisualTree(root, Refresh);

        main = new VisualElement { name = "classes-main" };
        root.Add(main);
        overlay = new VisualElement { name = "classes-overlay" };
        // overlay is added after main, so dialogs are drawn on top of the layout.
        root.Add(overlay);
        // Any size change of the root rebuilds the layout, which is also how the first real size
        // reaches Rebuild.
        root.RegisterCallback<GeometryChangedEvent>(_ => Rebuild());
        // Escape is handled only when MenuEscape grants this window the key. It closes the skill
        // dialog first, otherwise cancels the confirmation, and is consumed even when neither is
        // open.
        root.RegisterCallback<KeyDownEvent>(evt =>
        {
            if (evt.keyCode != KeyCode.Escape
                || !MenuEscape.TryTakeEscape(this, EscapeLayer.Window))
            {
                return;
            }
            if (skillIndex >= 0)
            {
                CloseDialog();
            }
            else if (confirming)
            {
                CancelConfirmation();
            }
            evt.StopPropagation();
        });
        // Needed for the root to receive focus and so the KeyDownEvent handler above.
        root.focusable = true;
        Refresh();
    }

    /// <summary>
    /// Hiding clears the animation and marks the panel not shown, so the next Refresh rebuilds it
    /// as a first show.
    /// </summary>
    private void OnDisable()
    {
        StopSkinPreviews();
        shown = false;
        if (root != null)
        {
            root.style.display = DisplayStyle.None;
        }
    }

    /// <summary>
    /// Removes the root from its host and destroys the PanelSettings that Install created;
    /// ownedSettings stays null when Bind was called directly.
    /// </summary>
    private void OnDestroy()
    {
        localization?.Dispose();
        StopSkinPreviews();
        root?.RemoveFromHierarchy();
        if (ownedSettings != null)
        {
            Destroy(ownedSettings);
        }
    }

    /// <summary>
    /// Panel setup is handed to ItemsUiHost with the given density.
    /// </summary>
    public static void ConfigurePanel(PanelSettings settings, float density)
    {
        ItemsUiHost.ConfigurePhonePanel(settings, density);
    }

    /// <summary>
    /// Stores new screen values and rebuilds at once, so the layout follows rotation or safe-area
    /// changes.
    /// </summary>
    public void SetViewport(Rect area, Vector2 pixels)
    {
        safeArea = area;
        viewport = pixels;
        Rebuild();
    }

    private void LateUpdate()
    {
        // Installed panels compare the stored screen size and safe area with Screen every frame
        // and re-apply them when they differ.
        if (ownedSettings != null
            && (viewport.x != Screen.width || viewport.y != Screen.height
                || safeArea != Screen.safeArea))
        {
            SetViewport(Screen.safeArea, new Vector2(Screen.width, Screen.height));
        }
        // Refresh runs while the panel is shown or the owner has class selection open, so it can
        // both open and close the panel.
        if (shown || (owner != null && owner.ClassSelectionOpen))
        {
            Refresh();
        }
        // Unscaled time keeps the previews moving while the game's time scale is zero.
        AdvanceSkinPreviews(Time.unscaledDeltaTime);
    }

    /// <summary>
    /// Syncs the panel with the owner: it shows or hides the root, handles the first show, follows
    /// the confirmation state and calls Rebuild only when something the layout depends on has
    /// changed.
    /// </summary>
    public void Refresh()
    {
        if (owner == null || root == null)
        {
            return;
        }
        RestoreRoot();
        // The panel opens only when player stats, inventory, a non-empty skill database and the
        // resource database all exist and class selection is open.
        bool open = owner.PlayerStats != null && owner.Inventory != null && owner.skillDB != null && owner.skillDB.Skills.Count > 0
            && owner.list_of_resourcesDB != null && owner.ClassSelectionOpen;
        root.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
        // Closing resets the dialog and confirmation state so the next open starts on the class
        // overview.
        if (!open)
        {
            StopSkinPreviews();
            shown = false;
            skillIndex = -1;
            confirming = false;
            return;
        }
        bool pending = owner.ClassChangeConfirmationOpen;
        PlayerStats.PlayerClass className = owner.PlayerStats.PlayerSelectedClass_now;
        int level = owner.PlayerStats.PlayerLevel;
        long exp = owner.PlayerStats.CurrentEXP;
        int rebirths = owner.PlayerStats.Total_rebirths;
        bool tutorial = owner.in_tutorial;
        // First show: the selection is reset to the player's current class, unless a skill dialog
        // is open or a confirmation is both drawn and still pending. The tab resets to Strengths
        // and the skin previews are chosen for that class.
        if (!shown)
        {
            if (skillIndex < 0 && (!confirming || !pending))
            {
                // Array.IndexOf gives -1 when the current class is not in the catalog, and the Max
                // turns that into row 0.
                selected = Mathf.Max(0, Array.IndexOf(ClassesCatalog.Names,
                    owner.PlayerStats.PlayerSelectedClass_now.ToString()));
            }
            tab = 0;
            SelectSkinPreviews();
            root.Focus();
        }
        // While a confirmation is pending, a change in EXP or rebirths requests the class-change
        // preview again so the costs shown stay current.
        bool previewChanged = confirming && pending && (exp != liveExp || rebirths != liveRebirths);
        if (previewChanged) { owner.preChangeClass(ClassesCatalog.WireNames[selected]); }
        // A rebuild follows a first show, a language change, a new class, level or tutorial state,
        // a confirmation appearing or ending, or a refreshed preview; any other frame leaves the
        // layout as it is.
        if (!shown || language != LocalizationManager.Language || className != liveClass || level != liveLevel || tutorial != liveTutorial || confirming != pending || previewChanged)
        {
            shown = true; language = LocalizationManager.Language;
            liveClass = className; liveLevel = level; liveTutorial = tutorial;
            confirming = pending;
            Rebuild();
        }
        // Updated on every call so previewChanged fires only once per change.
        liveExp = exp; liveRebirths = rebirths;
    }

    /// <summary>
    /// If the panel's root has been detached from the document's root element, it is added back and
    /// the document root set to ignore picking; without a kept document nothing is done.
    /// </summary>
    private void RestoreRoot()
    {
        if (document == null)
        {
            return;
        }
        VisualElement source = document.rootVisualElement;
        if (source == null || root.parent == source)
        {
            return;
        }
        source.pickingMode = PickingMode.Ignore;
        source.Add(root);
    }

    /// <summary>
    /// Ignored while a dialog or confirmation is open or for an index outside the catalog. Skin
    /// previews are picked again only when the class actually changes, but the layout is always
    /// rebuilt.
    /// </summary>
    public void SelectClass(int index)
    {
        if (confirming || skillIndex >= 0 || index < 0 || index >= ClassesCatalog.Names.Length)
        {
            return;
        }
        if (selected != index)
        {
            selected = index;
            SelectSkinPreviews();
        }
        skillIndex = -1;
        Rebuild();
    }

    /// <summary>
    /// Maps class rows 0 to 3 to the skin-book classes; any other index throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    private static SkinBookClass PreviewClass(int index)
    {
        switch (index)
        {
            case 0: return SkinBookClass.Warrior;
            case 1: return SkinBookClass.Wizard;
            case 2: return SkinBookClass.Hunter;
            case 3: return SkinBookClass.Paladin;
            default: throw new ArgumentOutOfRangeException("index");
        }
    }

    private static bool CompletePreviewFrames(Sprite[] frames)
    {
        return CharacterSkinPreview.CompleteFrames(frames);
    }

    /// <summary>
    /// Chooses the preview skins from all visible skins of the selected class.
    /// </summary>
    private void SelectSkinPreviews()
    {
        SelectSkinPreviewsFromCandidates(SkinBookDefinitions
            .GetVisibleSkinsByClass(PreviewClass(selected)));
    }

    private void SelectSkinPreviewsFromCandidates(
        IEnumerable<SkinBookData> candidates)
    {
        CharacterSkinPreview.SelectFromCandidates(owner.list_of_resourcesDB,
            PreviewClass(selected), candidates, previewBodies,
            previewWeapons);
    }

    /// <summary>
    /// Display names for the preview body and weapon at the same card index.
    /// </summary>
    private string PreviewBodyName(int index)
    {
        return SkinCollectionText.Name(previewBodies[index]);
    }

    private string PreviewWeaponName(int index)
    {
        return SkinCollectionText.Name(previewWeapons[index]);
    }

    /// <summary>
    /// Asks the owner to prepare a change to the viewed class and refreshes. Refresh then picks up
    /// the pending confirmation from the owner and draws the dialog. Ignored while a dialog is open
    /// or when the class would not change.
    /// </summary>
    public void ReviewClassChange()
    {
        if (confirming || skillIndex >= 0 || owner.PlayerStats.PlayerSelectedClass_now.ToString() == ClassesCatalog.Names[selected])
        {
            return;
        }
        owner.preChangeClass(ClassesCatalog.WireNames[selected]);
        Refresh();
    }

    /// <summary>
    /// Pays with gems when true, otherwise with gold (which also covers the free change); only acts
    /// while a confirmation is shown. Refresh then follows whatever state the owner is left in.
    /// </summary>
    public void Pay(bool gems)
    {
        if (!confirming) { return; }
        owner.PayClassChange(gems);
        Refresh();
    }

    /// <summary>
    /// Closing is blocked while a skill dialog or confirmation is open; those have to be dismissed
    /// first.
    /// </summary>
    public void ClosePanel()
    {
        if (confirming || skillIndex >= 0)
        {
            return;
        }
        owner.close_class_panel();
        Refresh();
    }

    /// <summary>
    /// Cancels on the owner's side, clears the local flag, rebuilds and moves focus back to the
    /// review button if it exists.
    /// </summary>
    public void CancelConfirmation()
    {
        owner.CancelClassChange();
        confirming = false;
        Rebuild();
        root.Q<Button>("classes-review")?.Focus();
    }

    /// <summary>
    /// Opens the skill dialog for an index within the selected class's skill list; out-of-range
    /// indices and open confirmations are ignored. Only the overlay is redrawn.
    /// </summary>
    public void OpenSkill(int index)
    {
        if (confirming) { return; }
        if (index < 0 || index >= ClassesCatalog.Skills[selected].Length)
        {
            return;
        }
        skillIndex = index;
        DrawDialog();
    }

    /// <summary>
    /// Previous and Next step by one through OpenSkill, which rejects steps past either end.
    /// </summary>
    public void MoveSkill(int delta)
    {
        OpenSkill(skillIndex + delta);
    }

    /// <summary>
    /// Closes the skill dialog and returns focus to the first skill cell if that cell exists in the
    /// current layout.
    /// </summary>
    public void CloseDialog()
    {
        skillIndex = -1;
        DrawDialog();
        root.Q<Button>("classes-skill-0")?.Focus();
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Localized text for the key, or the given fallback text.
    /// </summary>
    private static string L(string key, string fallback)
    {
        return ArmoryLocalizationHelper.LocalizeWithFallback(key, fallback);
    }

    /// <summary>
    /// Atlas sprites are loaded once per name and then served from the art dictionary.
    /// </summary>
    private Sprite Art(string name)
    {
        Sprite sprite;
        if (art.TryGetValue(name, out sprite))
        {
            return sprite;
        }
        sprite = owner.list_of_resourcesDB.getCachedSpriteFromUi2Atlas(name);
        art[name] = sprite;
        return sprite;
    }

    /// <summary>
    /// Non-pickable icon element; AtlasIcon.Set applies the sprite.
    /// </summary>
    private VisualElement Icon(VisualElement parent, Sprite sprite, string name = "")
    {
        var icon = new VisualElement { name = name, pickingMode = PickingMode.Ignore };
        icon.AddToClassList("classes-icon");
        AtlasIcon.Set(icon, sprite, true);
        parent.Add(icon);
        return icon;
    }

    /// <summary>
    /// Turns a framed control into a skill cell: the drawn fill and border are removed and the icon
    /// is drawn 80/76 of the tile, centred, so it spills evenly past the edges. A 76-unit tile gets
    /// an 80-unit icon at inset -2.
    /// </summary>
    private void SkillArt(VisualElement cell, Sprite sprite, float tile)
    {
        cell.AddToClassList("classes-skill-cell");
        cell.Q("classes-chrome-fill")?.RemoveFromHierarchy();
        cell.Q("classes-chrome-frame")?.RemoveFromHierarchy();
        float side = tile * 80f / 76f;
        float inset = (tile - side) / 2f;
        Box(Icon(cell, sprite), inset, inset, side, side);
    }

    /// <summary>
    /// Mobile and dialog label: non-pickable, with the font size set through MenuTextStyles
    /// relative to 16.
    /// </summary>
    private Label Text(VisualElement parent, string name, string text, int size = 16)
    {
        var label = new Label(text) { name = name, pickingMode = PickingMode.Ignore };
        MenuTextStyles.SetFontSize(label, size, 16f);
        parent.Add(label);
        return label;
    }

    /// <summary>
    /// Mobile and dialog button. It gets either the main-action classes or drawn chrome from Frame,
    /// then an optional stretched and centred caption, and is added to the parent last.
    /// </summary>
    private Button Control(VisualElement parent, string name, string text, Action action, bool primary = false, string frame = "button", bool mainAction = false)
    {
        var button = new Button(action) { name = name };
        button.AddToClassList("classes-button");
        if (primary) { button.AddToClassList("classes-primary"); }
        if (mainAction) { MainAction(button); } else { Frame(button, frame); }
        if (!string.IsNullOrEmpty(text))
        {
            var caption = Text(button, "classes-control-caption", text);
            Stretch(caption);
            caption.style.unityTextAlign = TextAnchor.MiddleCenter;
        }
        parent.Add(button);
        return button;
    }

    /// <summary>
    /// Pins an element to all four edges of its parent with absolute positioning.
    /// </summary>
    private static void Stretch(VisualElement element)
    {
        element.style.position = Position.Absolute;
        element.style.left = element.style.top = element.style.right = element.style.bottom = 0;
    }

    /// <summary>
    /// Draws control chrome: a filled shape with cut corners painted at index 0 and a nine-sliced
    /// border sprite at index 1, both under any caption. Buttons change fill colour on hover and
    /// press and go back to the base colour on release or leave.
    /// </summary>
    private void Frame(VisualElement e, string frame)
    {
        var fill = new VisualElement { name = "classes-chrome-fill", pickingMode = PickingMode.Ignore };
        Stretch(fill);
        e.Insert(0, fill);
        // Primary buttons with the button frame get a different base colour from every other
        // control.
        var baseColor = frame == "button" && e.ClassListContains("classes-primary")
            ? new Color32(81, 67, 41, 255)
            : new Color32(11, 39, 59, 255);
        // Captured by the paint callback and the pointer handlers, so changing it and marking the
        // fill dirty is enough to recolour.
        var currentColor = baseColor;
        fill.generateVisualContent += context =>
        {
            float w = fill.contentRect.width;
            float h = fill.contentRect.height;
            // Nothing is painted until the element has a positive size.
            if (w <= 0f || h <= 0f)
            {
                return;
            }
            var p = context.painter2D;
            p.fillColor = currentColor;
            p.BeginPath();
            // The outline is an octagon inset 1.5 units with 4-unit corner cuts, so the fill stays
            // inside the border sprite.
            p.MoveTo(new Vector2(4f, 1.5f));
            p.LineTo(new Vector2(w - 4f, 1.5f));
            p.LineTo(new Vector2(w - 1.5f, 4f));
            p.LineTo(new Vector2(w - 1.5f, h - 4f));
            p.LineTo(new Vector2(w - 4f, h - 1.5f));
            p.LineTo(new Vector2(4f, h - 1.5f));
            p.LineTo(new Vector2(1.5f, h - 4f));
            p.LineTo(new Vector2(1.5f, 4f));
            p.ClosePath();
            p.Fill();
        };
        if (e is Button)
        {
            e.RegisterCallback<PointerEnterEvent>(_ =>
            {
                // Hover brightens only non-primary buttons; primary buttons keep their base
                // colour.
                currentColor = e.ClassListContains("classes-primary")
                    ? baseColor
                    : new Color32(25, 61, 80, 255);
                fill.MarkDirtyRepaint();
            });
            e.RegisterCallback<PointerLeaveEvent>(_ =>
            {
                currentColor = baseColor;
                fill.MarkDirtyRepaint();
            });
            e.RegisterCallback<PointerDownEvent>(_ =>
            {
                currentColor = new Color32(37, 68, 86, 255);
                fill.MarkDirtyRepaint();
            });
            e.RegisterCallback<PointerUpEvent>(_ =>
            {
                currentColor = baseColor;
                fill.MarkDirtyRepaint();
            });
        }
        var borderFrame = new VisualElement { name = "classes-chrome-frame", pickingMode = PickingMode.Ignore };
        Stretch(borderFrame);
        e.Insert(1, borderFrame);
        // The border sprite is chosen by the frame name ("button" or "panel"); when the sprite is
        // missing the element stays without an image.
        Sprite borderSprite = Art("inventory_pilot_" + frame);
        if (borderSprite != null)
        {
            borderFrame.style.backgroundImage = new StyleBackground(borderSprite);
        }
        borderFrame.style.unityBackgroundScaleMode = ScaleMode.StretchToFill;
        // Twelve-unit slices drawn at half scale keep the corners the same size however the
        // control is stretched.
        borderFrame.style.unitySliceLeft = borderFrame.style.unitySliceRight = borderFrame.style.unitySliceTop = borderFrame.style.unitySliceBottom = 12;
        borderFrame.style.unitySliceScale = .5f;
    }

    /// <summary>
    /// A bare button placed as the close control; callers use the side length LayoutCloseInPanel
    /// returns to box it.
    /// </summary>
    private Button CloseControl(VisualElement parent, string name, Action action)
    {
        var button = new Button(action) { name = name };
        button.AddToClassList("classes-button");
        parent.Add(button);
        InventoryPresentation.LayoutCloseInPanel(button, -1f, 52f, false);
        return button;
    }

    /// <summary>
    /// Localized class name with the catalog name as fallback.
    /// </summary>
    private string ClassName(int index)
    {
        return L("class." + ClassesCatalog.Names[index].ToLowerInvariant(), ClassesCatalog.Names[index]);
    }

    /// <summary>
    /// Measured single-line width of the element's text, rounded up and padded by 2; an unusable
    /// measurement gives 0 so callers fall back to their minimum widths.
    /// </summary>
    private static float TextWidth(TextElement text)
    {
        float width = text.MeasureTextSize(text.text, 0f, VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined).x;
        if (float.IsNaN(width) || float.IsInfinity(width) || width <= 0f) { return 0f; }
        return Mathf.Ceil(width) + 2f;
    }

    /// <summary>
    /// Sets the element's width to its text plus horizontal padding and borders, never below
    /// minimum, and repeats this on every geometry change so font or language changes are followed.
    /// </summary>
    private static void FitTextWidth(TextElement text, float minimum)
    {
        text.RegisterCallback<GeometryChangedEvent>(_ => Layout());
        Layout();

        void Layout()
        {
            IResolvedStyle style = text.resolvedStyle;
            float horizontalChrome = style.paddingLeft + style.paddingRight +
                style.borderLeftWidth + style.borderRightWidth;
            if (float.IsNaN(horizontalChrome) ||
                float.IsInfinity(horizontalChrome))
            {
                horizontalChrome = 0f;
            }
            text.style.width = Mathf.Max(minimum,
                TextWidth(text) + horizontalChrome);
        }
    }

    /// <summary>
    /// Every placement goes through InventoryPresentation.Box with its last argument set to true.
    /// </summary>
    private static void Box(VisualElement e, float x, float y, float w, float h)
    {
        InventoryPresentation.Box(e, x, y, w, h, true);
    }

    /// <summary>
    /// Draws a 12-segment bar inside w by h: segments are (w - 22) / 12 wide with 2-unit gaps, and
    /// segment i is filled by value * 12 - i, clamped to 0 through 1. A value of 0.54 gives 6.48,
    /// so segments 0 to 5 are full, segment 6 is 48% full and the rest are empty.
    /// </summary>
    private void Rating(VisualElement parent, float value, float x, float y, float w, float h)
    {
        var group = new VisualElement { pickingMode = PickingMode.Ignore };
        parent.Add(group);
        Box(group, x, y, w, h);
        for (int i = 0; i < 12; i++)
        {
            float w_ = (w - 22) / 12;
            var segment = new VisualElement();
            segment.AddToClassList("classes-rating-track");
            group.Add(segment);
            Box(segment, i * (w_ + 2), 0, w_, h);
            var fill = new VisualElement();
            fill.AddToClassList("classes-rating-fill");
            segment.Add(fill);
            Box(fill, 0, 0, w_ * Mathf.Clamp01(value * 12 - i), h);
        }
    }

    /// <summary>
    /// Static character picture for a class row. Body or weapon id 0 means the class default, taken
    /// as a negative id built from the class.
    /// </summary>
    private VisualElement Character(VisualElement parent, int classIndex, int body = 0, int weapon = 0)
    {
        var holder = new VisualElement { pickingMode = PickingMode.Ignore };
        parent.Add(holder);
        // The catalog name is parsed into the skin-book class, so each name in
        // ClassesCatalog.Names has to match a SkinBookClass member.
        SkinBookClass bookClass = (SkinBookClass)Enum.Parse(typeof(SkinBookClass), ClassesCatalog.Names[classIndex]);
        // Row 0 maps to 1, row 1 to 3, row 2 to 2 and row 3 to 4; for row 1 the defaults become
        // body -301 and weapon -302.
        int entryClass = classIndex == 2 ? 2 : classIndex == 1 ? 3 : classIndex == 0 ? 1 : 4;
        if (body == 0) { body = -(entryClass * 100 + 1); }
        if (weapon == 0) { weapon = -(entryClass * 100 + 2); }
        // Layers are added left weapon, body, right weapon, so the right-hand weapon is drawn on
        // top.
        Sprite[] layers = { skins.GetWeaponLeftSprite(weapon, bookClass),
            skins.GetBodyPreviewSprite(body), skins.GetWeaponRightSprite(weapon, bookClass) };
        foreach (Sprite layer in layers)
        {
            var icon = Icon(holder, layer);
            icon.style.position = Position.Absolute;
            icon.style.left = icon.style.top = icon.style.right = icon.style.bottom = 0;
        }
        return holder;
    }

    #endregion
}
