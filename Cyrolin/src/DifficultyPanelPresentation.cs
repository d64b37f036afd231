/*
 * Drives the difficulty tier panel's UI Toolkit tree. Refresh stores the requested step, the
 * accepted state, and the lock and pending flags, then Tick rewrites labels, button roles and
 * frames when the data is dirty or when Short has flipped. A deferred fit pass shrinks label fonts
 * rung by rung until the overview stops overflowing, trying inline band copies first and a tight
 * resistance row last. Geometry changes and Tick both queue that pass. The details overlay builds
 * paged mechanics text and holds keyboard focus and submit inside itself while open. The static
 * Frame, Caption and CloseSymbol helpers style buttons and are safe to call repeatedly on the same
 * element.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

internal sealed class DifficultyPanelPresentation : IDisposable
{
    /// <summary>
    /// Labels, by name, that use the "sentence" scale in FitPass. That scale keeps shrinking toward
    /// FitSentenceFloorFactor after the "tight" scale used by every other fitted label has reached
    /// FitFloorFactor.
    /// </summary>
    private static readonly HashSet<string> FitSentences = new()
    {
        "difficulty-behaviour-summary", "difficulty-phase-summary", "difficulty-progress-summary", "difficulty-status",
        "difficulty-overview-quality-note", "difficulty-pc-requirements-title", "difficulty-pc-rebirth", "difficulty-pc-quest"
    };
    /// <summary>
    /// Floor for tight labels, relative to an unscaled factor of 1. When UiScale.TextFactor is at
    /// or below 1.0, tightSteps is 0 and non-sentence labels are never shrunk.
    /// </summary>
    internal const float FitFloorFactor = 1.0f;
    /// <summary>
    /// Floor for sentence labels. At a text factor of 1.0 this allows round((1.0 - 0.8) / 0.05) = 4
    /// sentence rungs.
    /// </summary>
    internal const float FitSentenceFloorFactor = 0.8f;
    /// <summary>
    /// Added only when the fit has reached its maximum rung and still overflows. A reset in FitPass
    /// removes it.
    /// </summary>
    private const string TightResistanceClass = "dv-fit-tight-resistance";
    /// <summary>
    /// Added once any band copy is taller than its band. It stays until the next FitPass reset, so
    /// FitBands triggers at most once per reset.
    /// </summary>
    private const string InlineBandsClass = "dv-band-copy-inline";
    /// <summary>
    /// When no dv-overview element exists, this stays null and QueueFit never schedules a pass.
    /// </summary>
    private VisualElement fitOverview;
    private Label fitStatus;
    /// <summary>
    /// Vertical containers measured by FitOverflow. Entries can be null when a class is absent from
    /// the tree.
    /// </summary>
    private VisualElement[] fitColumns;
    private UQueryState<Label> fitQuery;
    private readonly List<Label> fitFound = new();
    private readonly List<Label> fitLabels = new();
    /// <summary>
    /// Font sizes resolved at rung zero, kept index-aligned with fitLabels. FitPass scales every
    /// rung from these values so the reductions never compound.
    /// </summary>
    private readonly List<float> fitNatural = new();
    private readonly List<VisualElement> fitBandCopies = new();
    /// <summary>
    /// Elements that already carry the OnFitGeometry callback, so repeated resets never register it
    /// twice.
    /// </summary>
    private readonly HashSet<VisualElement> fitWatched = new();
    /// <summary>
    /// True while one FitPass is scheduled. Bursts of geometry events therefore collapse into a
    /// single pass.
    /// </summary>
    private bool fitQueued;
    private bool fitMeasured;
    /// <summary>
    /// Set when a pass ran while the window was hidden. The next visible Tick clears it and queues
    /// a new pass.
    /// </summary>
    private bool fitStale;
    private int fitRung;
    /// <summary>
    /// Key built from the label count and the layout classes. Together with fitFactor and fitSize,
    /// any change to it forces a reset to natural sizes.
    /// </summary>
    private int fitMode;
    private float fitFactor;
    private Vector2 fitSize;
    private readonly VisualElement root, overlay, actions;
    private readonly Button details, dismiss, openHunt, confirm, lockedConfirm;
    private Quest nextHunt;
    /// <summary>
    /// Starts true, so the first Tick that has a state writes every label.
    /// </summary>
    private bool dirty = true;
    private VisualElement focusRoot;
    private readonly DifficultyCharacterPresentation character;
    private readonly DifficultyDesktopPresentation desktop;
    /// <summary>
    /// Requested tier. It can differ from state.Step, and the panel calls it "Preview" in that
    /// case.
    /// </summary>
    private int step;
    private DifficultyState state;
    private bool waiting, locked;
    private string statusKey, confirmLockReason;
    /// <summary>
    /// Value of Short at the last full rewrite. A flip forces a rewrite even when dirty is false.
    /// </summary>
    private bool disposed, lastShort;
    /// <summary>
    /// Last scaledPixelsPerPoint applied by LayoutControls. It stays 0 until the first successful
    /// layout.
    /// </summary>
    private float controlScale;

    /// <summary>
    /// Wires the pager buttons. SelectDetailsPage clamps the index, so Previous and Next need no
    /// bounds checks. The more button toggles between page 0 and page 1.
    /// </summary>
    private void BindDetailsPages()
    {
        root.Q<Button>("difficulty-details-previous").clicked += delegate { SelectDetailsPage(detailsPage - 1); };
        root.Q<Button>("difficulty-details-next").clicked += delegate { SelectDetailsPage(detailsPage + 1); };
        root.Q<Button>("difficulty-details-more").clicked += delegate { SelectDetailsPage(detailsPage == 0 ? 1 : 0); };
    }

    /// <summary>
    /// Index among the dv-details-page children. It survives page rebuilds and is re-clamped by
    /// SelectDetailsPage.
    /// </summary>
    private int detailsPage;

    private string mechanicsSignature;

    /// <summary>
    /// Splits the behaviour text on blank lines and puts two paragraphs on each generated page,
    /// each page repeating the behaviour heading. For example, five paragraphs give three pages
    /// holding 2, 2 and 1. A resistance page is appended when the resistance details are displayed.
    /// </summary>
    private void RefreshDetailsPages()
    {
        // Presentation text changes rebuild pages; Tick can run many times per second.
        var sources = root.Q("difficulty-mechanics-source").Query<Label>().ToList();
        // The signature covers the text and the inline display style of every source label. Only a
        // change in either causes a rebuild.
        var signature = string.Join(
            "\n", sources.Select(label => label.text + label.style.display));
        if (signature == mechanicsSignature) return;
        mechanicsSignature = signature;
        var pages = root.Q("difficulty-details-pages");
        // Only generated pages (dv-mechanics-page) are removed. Any other dv-details-page children
        // stay, and the new pages are appended after them.
        foreach (var old in pages.Query<VisualElement>(className: "dv-mechanics-page").ToList())
            old.RemoveFromHierarchy();
        var heading = root.Q<Label>("difficulty-behaviour-label").text;
        // RemoveEmptyEntries drops empty pieces, so runs of extra blank lines never produce an
        // empty page.
        var parts = root.Q<Label>("difficulty-behaviour").text.Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries);
        for (var index = 0; index < parts.Length; index += 2)
        {
            var text = string.Join("\n\n", parts.Skip(index).Take(2));
            var page = new VisualElement();
            page.AddToClassList("dv-details-section");
            page.AddToClassList("dv-details-page");
            page.AddToClassList("dv-mechanics-page");
            var title = new Label(heading);
            title.AddToClassList("dv-heading");
            page.Add(title);
            page.Add(new Label(text));
            pages.Add(page);
        }
        // This reads the inline display that Tick sets immediately before calling this method.
        if (root.Q("difficulty-resistance-details").style.display != DisplayStyle.None)
        {
            var page = new VisualElement();
            page.AddToClassList("dv-details-section");
            page.AddToClassList("dv-details-page");
            page.AddToClassList("dv-mechanics-page");
            var title = new Label(heading);
            title.AddToClassList("dv-heading");
            page.Add(title);
            page.Add(new Label(root.Q<Label>("difficulty-resistance-details").text));
            page.Add(new Label(root.Q<Label>("difficulty-resistance-help").text));
            pages.Add(page);
        }
    }

    /// <summary>
    /// Clamps the index to [0, count - 1], and to 0 when there are no pages, then shows only that
    /// page. In late tiers page 0 is a requirements view: the pager is hidden, the dialog gets
    /// dv-requirements-only, and the numbering leaves page 0 out. With four pages, page 2 reads "2
    /// / 3", and Previous cannot go below 1.
    /// </summary>
    private void SelectDetailsPage(int index)
    {
        var pages = root.Q("difficulty-details-pages").Children().Where(page => page.ClassListContains("dv-details-page")).ToList();
        detailsPage = Math.Clamp(index, 0, Math.Max(0, pages.Count - 1));
        for (var page = 0; page < pages.Count; page++)
            pages[page].style.display = page == detailsPage ? DisplayStyle.Flex : DisplayStyle.None;
        var late = DifficultyTable.UsesLateTier(step);
        var requirements = late && detailsPage == 0;
        var more = root.Q<Button>("difficulty-details-more");
        more.style.display = late ? DisplayStyle.Flex : DisplayStyle.None;
        // On the requirements view, "?" leads to the rules pages. Elsewhere "‹" leads back to the
        // requirements.
        more.text = requirements ? "?" : "‹";
        more.tooltip = requirements ? L("rules", "Tier rules") : L("requirements", "Requirements");
        // Copies the new glyph into the button's caption label.
        Caption(more);
        root.Q("difficulty-details-pager").style.display = requirements ? DisplayStyle.None : DisplayStyle.Flex;
        root.Q(className: "dv-dialog").EnableInClassList("dv-requirements-only", requirements);
        Set("difficulty-details-title", requirements
            ? F("quests.title", "Tier {0} requirements", step)
            : F("v3.details_title", "Tier {0} details", step));
        root.Q<Label>("difficulty-details-page-number").text = late
            ? detailsPage + " / " + (pages.Count - 1)
            : (detailsPage + 1) + " / " + pages.Count;
        root.Q<Button>("difficulty-details-previous").SetEnabled(detailsPage > (late ? 1 : 0));
        root.Q<Button>("difficulty-details-next").SetEnabled(detailsPage + 1 < pages.Count);
    }

    // Rung zero is natural size; higher rungs shrink text further.
    internal int FitRung { get { return fitRung; } }

    /// <summary>
    /// Collects the overview columns and builds one label query, then listens for geometry changes
    /// on them and on root. Each change queues a fit pass.
    /// </summary>
    private void BindFit()
    {
        fitOverview = root.Q(className: "dv-overview");
        fitStatus = root.Q<Label>("difficulty-status");
        if (fitOverview == null) return;
        fitColumns = new[]
        {
            fitOverview,
            root.Q(className: "dv-rewards-column"), root.Q(className: "dv-monster-column"),
            root.Q(className: "dv-monster-card"), root.Q(className: "dv-unlock"),
        };
        // one cached scan reused by every pass
        fitQuery = fitOverview.Query<Label>().Build();
        // Null-conditional because some column classes may be missing.
        foreach (var column in fitColumns) column?.RegisterCallback<GeometryChangedEvent>(OnFitGeometry);
        root.RegisterCallback<GeometryChangedEvent>(OnFitGeometry);
        QueueFit();
    }

    /// <summary>
    /// Includes geometry changes caused by the fit's own font edits. That is how each rung gets
    /// re-measured.
    /// </summary>
    private void OnFitGeometry(GeometryChangedEvent evt) { QueueFit(); }

    private void QueueFit()
    {
        // A pass already queued, a disposed panel, or the lack of an overview all skip scheduling.
        if (fitQueued || disposed || fitOverview == null) return;
        fitQueued = true;
        root.schedule.Execute(FitPass);
    }

    /// <summary>
    /// Advances the fit by one step per scheduled pass: reset, measure natural sizes, try inline
    /// bands, then raise the rung. Every step that changes layout queues another pass, so the next
    /// measurement sees the new geometry. It stops when overflow is 0.5 px or less, or at the
    /// floor.
    /// </summary>
    private void FitPass()
    {
        fitQueued = false;
        if (disposed || root.panel == null) return;
        // hidden windows defer the pass until the next visible Tick
        if (!DifficultyCharacterPresentation.Visible(root) || KeptWindow.IsHidden(root))
        {
            fitStale = true;
            return;
        }
        var size = root.layout.size;
        // Layout is unresolved here, and the pass returns without queueing. A later
        // GeometryChangedEvent will queue it again.
        if (float.IsNaN(size.y) || size.y <= 0f) return;
        fitFound.Clear();
        fitQuery.ToList(fitFound);
        if (fitStatus != null) fitFound.Add(fitStatus);  // the status line sits outside the overview
        // labels inside buttons are left at their own size
        fitFound.RemoveAll(label => label.parent is Button);
        // Packs the label count times 8 together with bit flags 1, 2 and 4 for the three layout
        // classes. For example, 10 labels with dv-short and dv-compact-steps give 80 + 1 + 4 = 85.
        var mode = fitFound.Count * 8 + (root.ClassListContains("dv-short") ? 1 : 0)
            + (root.ClassListContains("dv-pc-small") ? 2 : 0)
            + (root.ClassListContains("dv-compact-steps") ? 4 : 0);
        var factor = UiScale.TextFactor;
        // a changed REGION restarts from natural sizes, or a shrunk window would keep the old relief
        if (!fitMeasured || factor != fitFactor || size != fitSize || mode != fitMode)
        {
            // Clears the inline font sizes left by earlier rungs, so the pass after the reset
            // measures the stylesheet sizes.
            foreach (var label in fitLabels)
                if (CanReduceFont(label)) label.style.fontSize = StyleKeyword.Null;
            fitLabels.Clear(); fitLabels.AddRange(fitFound);
            foreach (var label in fitLabels)
                if (fitWatched.Add(label)) label.RegisterCallback<GeometryChangedEvent>(OnFitGeometry);
            fitNatural.Clear();
            fitBandCopies.Clear();
            // The second argument is a class name, so every element with the
            // difficulty-band-button-copy class is collected.
            root.Query(null, "difficulty-band-button-copy").ToList(fitBandCopies);
            foreach (var copy in fitBandCopies)
                if (fitWatched.Add(copy)) copy.RegisterCallback<GeometryChangedEvent>(OnFitGeometry);
            root.RemoveFromClassList(InlineBandsClass);
            root.RemoveFromClassList(TightResistanceClass);
            fitFactor = factor;
            fitSize = size;
            fitMode = mode;
            fitRung = 0;
            fitMeasured = true;
            QueueFit();  // measure in rung zero after the reset frame
            return;
        }
        // fitNatural was cleared at the reset, so this runs once, on the first pass after it,
        // while labels still have their natural sizes.
        if (fitNatural.Count != fitLabels.Count)
        {
            fitNatural.Clear();
            foreach (var label in fitLabels) fitNatural.Add(label.resolvedStyle.fontSize);
        }
        // Switching bands to inline is tried before any font shrinking. The queued pass then
        // re-measures.
        if (FitBands()) { QueueFit(); return; }
        // For example, a text factor of 1.2 gives round(0.2 / 0.05) = 4 tight steps.
        var tightSteps = Mathf.Max(0, Mathf.RoundToInt((factor - FitFloorFactor) / 0.05f));
        var sentenceSteps = Mathf.Max(0, Mathf.RoundToInt((Mathf.Min(factor, 1f) - FitSentenceFloorFactor) / 0.05f));
        // At a factor of 1.2 this is 4 * 2 + 4 = 12 rungs.
        var maximum = tightSteps * 2 + sentenceSteps;
        var overflow = FitOverflow();
        if (overflow <= 0.5f) return;
        if (fitRung >= maximum)
        {
            // at the floor, tighten the resistance row instead of shrinking further
            root.AddToClassList(TightResistanceClass);
            return;
        }
        // Large overflow jumps more rungs: over 48 px adds 3, over 20 px adds 2, otherwise 1,
        // capped at maximum. An overflow of 30 px at rung 1 moves to rung 3.
        fitRung = Mathf.Min(maximum, fitRung + (overflow > 48f ? 3 : overflow > 20f ? 2 : 1));
        // Sentence labels shrink over the first tightSteps rungs, hold while the tight labels
        // shrink, then shrink again. At a factor of 1.2 and rung 12 this is (1.2 - 0.05 * (4 + 4))
        // / 1.2, an effective 0.8 of unscaled size.
        var sentence = (factor - 0.05f * (Mathf.Min(fitRung, tightSteps) + Mathf.Max(0, fitRung - tightSteps * 2))) / factor;
        // Tight labels shrink only on rungs tightSteps + 1 through 2 * tightSteps. At a factor of
        // 1.2 and rung 12 this is (1.2 - 0.2) / 1.2, an effective 1.0.
        var tight = (factor - 0.05f * Mathf.Clamp(fitRung - tightSteps, 0, tightSteps)) / factor;
        for (var index = 0; index < fitLabels.Count; index++)
        {
            var label = fitLabels[index];
            var natural = fitNatural[index];
            // Skips number and resistance-value labels, and any label whose natural size never
            // resolved.
            if (!CanReduceFont(label) || float.IsNaN(natural) || natural <= 0f) continue;
            label.style.fontSize = natural * (FitSentences.Contains(label.name) ? sentence : tight);
        }
        QueueFit();
    }

    /// <summary>
    /// Number and resistance-value labels keep their size through every rung and reset.
    /// </summary>
    private static bool CanReduceFont(Label label)
    {
        return !label.ClassListContains("dv-number") && !label.ClassListContains("dv-resistance-value");
    }

    // One measured wrap in scroll content is preferable to ellipsizing complete band effects.
    private bool FitBands()
    {
        if (root.ClassListContains(InlineBandsClass)) return false;
        foreach (var copy in fitBandCopies)
        {
            var band = copy.parent;
            if (band.contentRect.height <= 0f) continue;
            if (copy.layout.height > band.contentRect.height + 0.5f)
            {
                root.AddToClassList(InlineBandsClass);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Adds vertical overflow for each visible column laid out as a column to horizontal overflow
    /// for each fitted label past its parent's inner right edge. A column whose children reach 310
    /// px against 300 px of visible height adds 10.
    /// </summary>
    private float FitOverflow()
    {
        var worst = 0f;
        foreach (var column in fitColumns)
        {
            if (column == null || column.resolvedStyle.display == DisplayStyle.None
                || column.resolvedStyle.flexDirection != FlexDirection.Column) continue;
            var content = 0f;
            for (var index = 0; index < column.childCount; index++)
            {
                var child = column[index];
                // Hidden and absolutely positioned children do not take part in the column's flow,
                // so they are left out.
                if (child.resolvedStyle.display == DisplayStyle.None
                    || child.resolvedStyle.position == Position.Absolute) continue;
                // child.layout is relative to the column, so yMax plus the bottom margin is the
                // child's lowest extent in column coordinates.
                content = Mathf.Max(content, child.layout.yMax + child.resolvedStyle.marginBottom);
            }
            // Only the bottom padding and border are subtracted, because child positions already
            // include the top ones.
            var visible = column.layout.height - column.resolvedStyle.paddingBottom - column.resolvedStyle.borderBottomWidth;
            if (content > visible) worst += content - visible;
        }
        foreach (var label in fitLabels)
        {
            var parent = label.parent;
            if (parent == null || label.resolvedStyle.display == DisplayStyle.None) continue;
            var visible = parent.layout.width - parent.resolvedStyle.paddingRight - parent.resolvedStyle.borderRightWidth;
            var unwrapped = label.layout.xMax + label.resolvedStyle.marginRight;
            // The half-pixel tolerance keeps rounding noise from counting as overflow.
            if (unwrapped > visible + 0.5f) worst += unwrapped - visible;
        }
        return worst;
    }

    internal bool Short { get { return character.Short; } }

    /// <summary>
    /// Looks up the named elements, wires click, pointer and key handlers, and frames every button.
    /// BindFit runs last, after Frame has inserted the fills, edges and captions.
    /// </summary>
    internal DifficultyPanelPresentation(VisualElement root)
    {
        this.root = root;
        overlay = root.Q("difficulty-details-overlay");
        actions = root.Q(className: "dv-actions");
        details = root.Q<Button>("difficulty-details-button");
        dismiss = root.Q<Button>("difficulty-details-close");
        openHunt = root.Q<Button>("difficulty-open-hunt");
        openHunt.clicked += OpenHunt;
        confirm = root.Q<Button>("difficulty-confirm-button");
        lockedConfirm = MenuTooltipHost.Ask(root.Q<Button>("difficulty-locked-confirm"), true);
        // The locked confirm opens the details overlay rather than confirming anything.
        lockedConfirm.clicked += ShowDetails;
        DifficultyPanelController.ApplySprite(root.Q("difficulty-locked-confirm-icon"), "lock-closed");
        details.clicked += ShowDetails;
        dismiss.clicked += CloseDetails;
        if (actions != null) actions.RegisterCallback<PointerUpEvent>(OnActionsPointerUp);
        character = new DifficultyCharacterPresentation(root);
        desktop = new DifficultyDesktopPresentation(root);
        // These handlers stop pointer and click events at the overlay, so elements behind it never
        // receive them.
        overlay.RegisterCallback<PointerDownEvent>(evt => evt.StopPropagation());
        overlay.RegisterCallback<PointerUpEvent>(evt => evt.StopPropagation());
        overlay.RegisterCallback<ClickEvent>(evt => evt.StopPropagation());
        // Trickle-down lets the overlay handle keys before any focused control inside it.
        overlay.RegisterCallback<KeyDownEvent>(OnKey, TrickleDown.TrickleDown);
        foreach (var button in root.Query<Button>().ToList())
        {
            // Close buttons get the shared close glyph, with the dismiss button at a 50 minimum
            // and the others at 48. Every other button is framed, and dv-quiet buttons get the
            // panel sprite.
            if (button.ClassListContains("dv-close"))
                CloseSymbol(button, button == dismiss ? 50f : 48f);
            else Frame(button, button.ClassListContains("dv-quiet") ? "panel" : "button");
        }
        Frame(root.Q(className: "dv-dialog"), "panel");
        BindDetailsPages();
        AtlasIcon.Set(root.Q("difficulty-exp-icon"), list_of_resourcesDB.instance?.getSpriteFromAllAtlas("quest_exp_reward_icon"), true);
        DifficultyPanelController.ApplySprite(root.Q("difficulty-drop-icon"), "menu_v3_openbag");
        DifficultyPanelController.ApplySprite(root.Q("difficulty-quality-icon"), "stat_gear_quality");
        BindFit();
    }

    /// <summary>
    /// Calling this again on the same element reuses its FrameFill and edge and only refreshes the
    /// sprite and style. The repaint callbacks are registered once, at creation, because the fill
    /// paints resolvedStyle.color, which can change on hover, focus and press.
    /// </summary>
    internal static void Frame(VisualElement element, string name)
    {
        // Transparent core; the SLICED edge follows its real rectangle, without corner distortion.
        element.style.backgroundColor =
            element.ClassListContains("ll-btn-main")
            || element.ClassListContains("ll-btn-locked")
            || PlayerStatsV3UI.IsPc(element) ? new StyleColor(StyleKeyword.Null) : new StyleColor(Color.clear);
        element.style.backgroundImage = StyleKeyword.None;
        FrameFill fill = null;
        foreach (var child in element.Children()) if (child is FrameFill existing) { fill = existing; break; }
        if (fill == null)
        {
            fill = new FrameFill();
            // The fill goes at index 0 and the edge at index 1, so both draw beneath the element's
            // other children.
            element.Insert(0, fill);
            element.RegisterCallback<MouseEnterEvent>(_ => fill.MarkDirtyRepaint());
            element.RegisterCallback<MouseLeaveEvent>(_ => fill.MarkDirtyRepaint());
            element.RegisterCallback<FocusInEvent>(_ => fill.MarkDirtyRepaint());
            element.RegisterCallback<FocusOutEvent>(_ => fill.MarkDirtyRepaint());
            element.RegisterCallback<PointerDownEvent>(_ => fill.MarkDirtyRepaint());
            element.RegisterCallback<PointerUpEvent>(_ => fill.MarkDirtyRepaint());
        }
        VisualElement edge = null;
        foreach (var child in element.Children()) if (child.name == "difficulty-atlas-edge") { edge = child; break; }
        if (edge == null)
        {
            edge = new VisualElement { name = "difficulty-atlas-edge", pickingMode = PickingMode.Ignore };
            edge.AddToClassList("dv-atlas-edge");
            element.Insert(1, edge);
        }
        InventoryPresentation.Sprite(edge, name);
        edge.style.unityBackgroundScaleMode = ScaleMode.StretchToFill;
        // A 12-unit slice on every side keeps the corners unstretched while the centre stretches.
        edge.style.unitySliceLeft = edge.style.unitySliceRight =
            edge.style.unitySliceTop = edge.style.unitySliceBottom = 12;
        // 2x atlas rules at the final 1x draw
        edge.style.unitySliceScale = 0.5f;
        fill.MarkDirtyRepaint();
        if (element is Button bound) Caption(bound);
    }

    // Returns the close glyph built by the shared flow.
    internal static VisualElement CloseSymbol(Button button, float minimum = 48f)
    {
        // The text is cleared so only the glyph shows. Q returns null if no element named
        // Inventory/CloseGlyph exists.
        button.text = "";
        button.AddToClassList("dv-inventory-close");
        // The shared close flow owns the symbol's responsive reservation.
        InventoryPresentation.BindFlowClose(button, null, minimum);
        return button.Q("Inventory/CloseGlyph");
    }

    /// <summary>
    /// Finds or creates a single caption label, marks the button dv-captioned, and copies the
    /// button's text into it. The caption ignores picking, so clicks still reach the button.
    /// </summary>
    internal static Label Caption(Button button)
    {
        Label caption = null;
        foreach (var child in button.Children())
            if (child.name == "difficulty-button-caption") { caption = child as Label; break; }
        if (caption == null)
        {
            caption = new Label { name = "difficulty-button-caption", pickingMode = PickingMode.Ignore };
            caption.AddToClassList("dv-button-caption");
            button.Add(caption);
        }
        button.AddToClassList("dv-captioned");
        caption.text = button.text;
        return caption;
    }

    private string L(string key, string fallback)
    {
        // Every key is prefixed with "ui.difficulty.", so "v3.active" is looked up as
        // "ui.difficulty.v3.active".
        return DifficultyPanelController.Localize("ui.difficulty." + key, fallback);
    }

    private void Set(string name, string value)
    {
        var label = root.Q<Label>(name);
        if (label != null) label.text = value;
    }

    private string F(string key, string fallback, params object[] args)
    {
        // The invariant culture keeps numeric arguments free of locale-specific formatting.
        return string.Format(CultureInfo.InvariantCulture, L(key, fallback), args);
    }

    // Host scale cannot lift a mid-pixel Unity floor. Convert display-native pixels to points.
    private void LayoutControls()
    {
        // Re-applies only when the scale is positive and has changed since the last call. Every
        // touch control gets the same floor, and the selection row gets the floor plus 9.
        var scale = root.panel?.scaledPixelsPerPoint ?? 0f;
        if (scale <= 0f || scale == controlScale) return;
        controlScale = scale;
        var floor = UiScale.TouchFloor(scale);
        foreach (var step in root.Query<Button>(className: "dv-step").ToList())
        { step.style.width = step.style.minHeight = floor; }
        root.Q("difficulty-step-slider").style.minHeight = floor;
        foreach (var choice in root.Query<Button>(className: "dv-step-choice").ToList())
        { choice.style.minHeight = choice.style.minWidth = floor; }
        root.Q(className: "dv-selection").style.height = floor + 9f;
        root.Q(className: "dv-dialog-header").style.height = floor;
        details.style.minHeight = floor;
        openHunt.style.minHeight = floor;
        lockedConfirm.style.minHeight = floor;
        var more = root.Q<Button>("difficulty-details-more");
        more.style.minWidth = more.style.minHeight = floor;
        root.Q("difficulty-confirm-button").style.minHeight = floor;
        // With the phone floor on, bands get the floor plus one device pixel in points, so a scale
        // of 2 adds 0.5. Otherwise their inline minimums are cleared.
        var bandFloor = MenuTextStyles.PhoneFloorOn(root) ? new StyleLength(floor + 1f / scale) : new StyleLength(StyleKeyword.Null);
        foreach (var band in root.Q("difficulty-bands").Query<Button>().ToList())
        { band.style.minHeight = band.style.minWidth = bandFloor; }
    }

    /// <summary>
    /// Stores the inputs and marks the panel dirty, then ticks at once. A non-empty overrideKey
    /// other than the accepted-change key later marks the status as an error unless the panel is
    /// waiting.
    /// </summary>
    internal void Refresh(int requested, DifficultyState accepted, bool isLocked, bool pending, string overrideKey)
    {
        step = requested;
        state = accepted;
        locked = isLocked;
        waiting = pending;
        statusKey = overrideKey;
        dirty = true;
        Tick();
    }

    internal void Configure(float density, Rect safe, Vector2 size)
    {
        // The arguments are ignored. The panel re-reads its own panel and classes in Tick.
        Tick();
    }

    /// <summary>
    /// As a side effect, losing visibility closes an open details overlay.
    /// </summary>
    internal bool Hidden()
    {
        if (disposed) return true;
        if (!DifficultyCharacterPresentation.Visible(root))
        {
            if (overlay.style.display == DisplayStyle.Flex) CloseDetails();
            return true;
        }
        return KeptWindow.IsHidden(root);
    }

    /// <summary>
    /// The character, desktop and control layouts update on every visible call. The text rewrite
    /// below runs only when the panel is dirty or Short has changed.
    /// </summary>
    internal void Tick()
    {
        if (Hidden()) return;
        // a fit pass skipped while hidden runs now
        if (fitStale) { fitStale = false; QueueFit(); }
        character.Tick();
        desktop.Tick();
        LayoutControls();
        // With no state yet, nothing is written.
        if (state == null || (!dirty && lastShort == Short)) return;
        dirty = false;
        lastShort = Short;
        // Short or compact-step layouts select the shorter copy variants.
        var wide = Short || root.ClassListContains("dv-compact-steps");
        Set("difficulty-current", state.HasServerValue
            ? F("v3.current", "Active tier: {0} · Highest unlocked: {1}", state.Step, state.Unlocked)
            : L("server_value.none", "Waiting for the server value..."));
        // "Locked" wins. "Active" requires a server value whose step equals the requested one.
        // Everything else is "Preview".
        Set("difficulty-selection-state", L(locked ? "v3.locked" : state.HasServerValue && step == state.Step ? "v3.active" : "v3.preview", locked ? "Locked" : state.HasServerValue && step == state.Step ? "Active" : "Preview"));
        // Replace swaps every ASCII x in the reward text for the multiplication sign.
        Set("difficulty-overview-exp", root.Q<Label>("difficulty-reward-exp-value").text.Replace("x", "×"));
        Set("difficulty-overview-drop", root.Q<Label>("difficulty-reward-drop-value").text.Replace("x", "×"));
        var phoneFloor = MenuTextStyles.PhoneFloorOn(root);
        Set("difficulty-overview-exp-label", !phoneFloor && (DifficultyTable.LateTiersOn || Short) ? L("exp.before_buffs", "EXP before buffs") : L("v3.exp", "Tier EXP"));
        Set("difficulty-overview-drop-label", L("reward.drop_rate", "Drop rate"));
        var quality = DifficultyTable.LateTiersOn || phoneFloor
            ? L("reward.drop_quality", "Item quality") : Short ? L("v3.quality_title_short", "Item quality · Lv. 100+") : L("drop_quality", "Item quality · Level 100+ gear");
        Set("difficulty-overview-quality-label", quality);
        int qualityMax = TierRewardRules.QualityMaxForRebirth(DifficultyPanelController.GetPlayerRebirths());
        Set("difficulty-overview-quality-note", Short
            ? F("v3.quality_note_short", "Equip limit: {0}", qualityMax)
            : F("v3.quality_note", "Before EXP buffs · Equip quality limit: {0}", qualityMax));
        Set("difficulty-reward-title", L("reward.title", "Rewards at selected tier"));
        Set("difficulty-unlock-title", L("v3.next_unlock", "Next tier unlock"));
        float progress;
        var unlockStatus = DifficultyPanelDetails.NextUnlockStatus(state, out progress);
        // Without a server value, the bar is forced to empty and shows a waiting message.
        if (!state.HasServerValue) { unlockStatus = L("v3.progress_waiting", "Unlock progress awaits the server."); progress = 0f; }
        Set("difficulty-progress-summary", unlockStatus);
        var nextStep = state.Unlocked + 1;
        // The hunt link appears only when the tier after the highest unlocked one is a late tier.
        nextHunt = state.HasServerValue && DifficultyTable.UsesLateTier(nextStep)
            ? DifficultyPanelDetails.TierQuest(nextStep) : null;
        openHunt.style.display = nextHunt == null ? DisplayStyle.None : DisplayStyle.Flex;
        openHunt.text = L("hunt.open", "View World Hunt");
        // Progress is clamped to 0..1 before it becomes a percentage.
        root.Q("difficulty-progress-fill").style.width = Length.Percent(Mathf.Clamp01(progress) * 100f);
        // The band key is "mix" or the lower-cased element name, used as v3.short.<band> or
        // v3.summary.<band>, with an empty fallback.
        var band = DifficultyTable.IsMixStep(step) ? "mix" : DifficultyTable.BandElement(step).ToString().ToLowerInvariant();
        Set("difficulty-behaviour-summary", L("v3." + (wide ? "short." : "summary.") + band, ""));
        Set("difficulty-phase-summary", L("personal.phase" + PersonalElementRules.Phase(step), ""));
        var late = DifficultyTable.UsesLateTier(step);
        // A locked late tier makes Details the primary action. Confirm is hidden, and the locked
        // confirm shows its text with the lock reason as a tooltip.
        var primaryDetails = late && locked;
        details.text = DifficultyTable.UsesLateTier(step) ? L("requirements", "Requirements") : L("v3.details", "Full tier details");
        details.EnableInClassList("dv-primary", primaryDetails);
        confirm.style.display = primaryDetails ? DisplayStyle.None : DisplayStyle.Flex;
        lockedConfirm.style.display = primaryDetails ? DisplayStyle.Flex : DisplayStyle.None;
        lockedConfirm.text = confirm.text;
        lockedConfirm.tooltip = root.Q<Label>("difficulty-lock-reason").text;
        // the already active tier needs no confirmation
        var activeMatch = !primaryDetails && state.HasServerValue && step == DifficultyTable.ClampSelectable(state.Step);
        // Set only when the requested tier is the active one. ExplainConfirmLock and
        // ConfirmLockReason read it.
        confirmLockReason = activeMatch ? L("change.same", "This tier is already active.") : null;
        confirm.EnableInClassList("dv-primary", !primaryDetails && !activeMatch);
        ApplyMainAction(details, primaryDetails);
        ApplyMainAction(confirm, !primaryDetails && !activeMatch, activeMatch);
        confirm.EnableInClassList("ll-btn-locked", activeMatch);
        // Disabled buttons consume hover; keep reason in the Button tooltip.
        confirm.style.color = activeMatch ? new StyleColor(Color.clear) : new StyleColor(StyleKeyword.Null);
        confirm.tooltip = activeMatch ? confirmLockReason : string.Empty;
        var confirmLock = confirm.Q("difficulty-confirm-lock");
        if (confirmLock != null) confirmLock.style.display = activeMatch ? DisplayStyle.Flex : DisplayStyle.None;
        // Whichever of the two buttons is primary gets the button sprite, and the other gets the
        // panel sprite.
        Frame(details, primaryDetails ? "button" : "panel");
        Frame(confirm, primaryDetails ? "panel" : "button");
        foreach (var button in root.Query<Button>(className: "dv-captioned").ToList())
            Caption(button);  // state rewrote the LEGACY node's text
        dismiss.tooltip = L("v3.close_details", "Close tier details");
        Set("difficulty-details-rewards-title", L("v3.rewards_quality", "Rewards and quality"));
        Set("difficulty-details-quality-title", L("v3.rewards_quality", "Rewards and quality"));
        // same string the sheet label shows
        Set("difficulty-resistance-details", root.Q<Label>("difficulty-resistance-label").text + ": "
            + root.Q<Label>("difficulty-resistance-value").text);
        // The inline display of the resistance row controls both detail labels, which
        // RefreshDetailsPages then reads.
        var resistanceVisible = root.Q("difficulty-resistance-row").style.display != DisplayStyle.None;
        root.Q("difficulty-resistance-details").style.display = resistanceVisible ? DisplayStyle.Flex : DisplayStyle.None;
        root.Q("difficulty-resistance-help").style.display = resistanceVisible ? DisplayStyle.Flex : DisplayStyle.None;
        // Pages are rebuilt after the resistance visibility is set. Reselecting afterwards applies
        // visibility and numbering to any new pages.
        RefreshDetailsPages();
        SelectDetailsPage(detailsPage);
        // The short ready or lock text is written only in wide layouts, with no pending change and
        // no override, and only when there is no server value yet or TableVersion is 7.
        if (wide && !waiting && string.IsNullOrEmpty(statusKey) && (!state.HasServerValue || state.TableVersion == 7))
        {
            Set("difficulty-status", locked
                ? root.Q<Label>("difficulty-lock-reason").text
                : L("v3.ready_short", "Confirm · 30s cooldown"));
        }
        // OPEN DETAILS never steals the waiting/error message confirmation created.
        if (primaryDetails && !waiting && string.IsNullOrEmpty(statusKey) && state.TableVersion == 7)
        { Set("difficulty-status", string.Empty); }
        // Error styling needs an override key that is not the accepted-change key, and no pending
        // change.
        root.Q("difficulty-status").EnableInClassList("dv-error",
            !string.IsNullOrEmpty(statusKey) && statusKey != "ui.difficulty.change.accepted" && !waiting);
        // Rewritten text can change sizes, so the fit runs again.
        QueueFit();
    }

    private void OpenHunt()
    {
        // The quest is captured at click time. Nothing happens without it or without
        // ObjectHelper.Current.
        var quest = nextHunt;
        var helper = ObjectHelper.Current;
        if (quest == null || helper == null) return;
        PlayerStatsPanelController.CloseForNavigation(() =>
            QuestsPanelController.Open(helper).ShowHunt(quest));
    }

    // the truthful lock-reason string rides the Confirm Button tooltip;
    // keyboard focus reaches it through this accessor instead of pointer hover
    internal string ConfirmLockReason { get { return confirmLockReason; } }

    /// <summary>
    /// A primary-button release inside the confirm button's world bounds shows the lock reason in
    /// the status line. This works because the actions container, not the button, handles the
    /// event.
    /// </summary>
    private void OnActionsPointerUp(PointerUpEvent evt)
    {
        if (evt.button != 0) return;
        if (confirm.worldBound.Contains(evt.position)) ExplainConfirmLock();
    }

    internal bool ExplainConfirmLock()
    {
        // Returns false and leaves the status unchanged when there is no reason.
        if (string.IsNullOrEmpty(confirmLockReason)) return false;
        Set("difficulty-status", confirmLockReason);
        QueueFit();
        return true;
    }

    private void ShowDetails()
    {
        // Ignored while the panel is not visible. The focus and submit guards go on the panel's
        // visual tree once per opening, in trickle-down.
        if (!DifficultyCharacterPresentation.Visible(root)) return;
        overlay.style.display = DisplayStyle.Flex;
        if (focusRoot == null)
        {
            focusRoot = root.panel.visualTree;
            focusRoot.RegisterCallback<FocusInEvent>(ContainFocus, TrickleDown.TrickleDown);
            focusRoot.RegisterCallback<NavigationSubmitEvent>(ContainSubmit, TrickleDown.TrickleDown);
        }
        // The overlay always opens on page 0, with focus on the dismiss button.
        SelectDetailsPage(0);
        dismiss.Focus();
    }

    internal void CloseDetails()
    {
        // focus returns to the details button only if the overlay was open
        var wasOpen = overlay.style.display == DisplayStyle.Flex;
        if (focusRoot != null)
        {
            focusRoot.UnregisterCallback<FocusInEvent>(ContainFocus, TrickleDown.TrickleDown);
            focusRoot.UnregisterCallback<NavigationSubmitEvent>(ContainSubmit, TrickleDown.TrickleDown);
            // Clearing focusRoot lets the next ShowDetails register the guards again.
            focusRoot = null;
        }
        overlay.style.display = DisplayStyle.None;
        if (wasOpen && DifficultyCharacterPresentation.Visible(root)) details.Focus();
    }

    private void ContainFocus(FocusInEvent evt)
    {
        // Focus landing anywhere outside the overlay is stopped and sent back to the dismiss
        // button.
        var target = evt.target as VisualElement;
        if (target != null && !overlay.Contains(target) && target != overlay)
        {
            evt.StopPropagation();
            dismiss.Focus();
        }
    }

    private void ContainSubmit(NavigationSubmitEvent evt)
    {
        var target = evt.target as VisualElement;
        if (target != null && !overlay.Contains(target) && target != overlay)
        {
            // PreventDefault together with StopImmediatePropagation keeps a submit outside the
            // overlay from activating its target.
            evt.PreventDefault();
            evt.StopImmediatePropagation();
            dismiss.Focus();
        }
    }

    private void ApplyMainAction(Button button, bool main, bool locked = false)
    {
        // Main and locked actions, and every PC button, use the metal button style.
        var metal = main || locked || root.ClassListContains("dv-pc");
        button.EnableInClassList("ll-btn", metal);
        button.EnableInClassList("ll-v3-button", metal);
        button.EnableInClassList("ll-btn-main", main);
    }

    private void OnKey(KeyDownEvent evt)
    {
        // Arrow keys page through the details, and SelectDetailsPage clamps them at both ends.
        if (evt.keyCode == KeyCode.LeftArrow || evt.keyCode == KeyCode.RightArrow)
        {
            evt.PreventDefault();
            evt.StopImmediatePropagation();
            SelectDetailsPage(detailsPage + (evt.keyCode == KeyCode.LeftArrow ? -1 : 1));
            return;
        }
        // Tab never leaves the dismiss button, which keeps keyboard focus inside the overlay.
        if (evt.keyCode == KeyCode.Tab)
        {
            evt.PreventDefault();
            evt.StopImmediatePropagation();
            dismiss.Focus();
            return;
        }
        // Because the handler trickles down, Return on any control in the overlay closes it rather
        // than activating that control.
        if (evt.keyCode == KeyCode.Escape || evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter)
        {
            evt.PreventDefault();
            evt.StopImmediatePropagation();
            CloseDetails();
        }
    }

    /// <summary>
    /// Hiding only closes the details overlay and its focus guards.
    /// </summary>
    internal void Hide() { CloseDetails(); }

    /// <summary>
    /// Closes the overlay first, which also removes the focus guards, then unhooks the click and
    /// pointer handlers. Geometry callbacks remain, but the disposed flag makes QueueFit, FitPass
    /// and Tick return early.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        Hide();
        details.clicked -= ShowDetails;
        dismiss.clicked -= CloseDetails;
        if (actions != null) actions.UnregisterCallback<PointerUpEvent>(OnActionsPointerUp);
        openHunt.clicked -= OpenHunt;
        lockedConfirm.clicked -= ShowDetails;
        disposed = true;
    }

    // Chamfered fill painted in the element's text color.
    private sealed class FrameFill : VisualElement
    {
        /// <summary>
        /// Fills an octagon inset 1 px, with 3 px chamfered corners. A 100×40 rect runs its top
        /// edge from (4,1) to (96,1). Nothing is drawn when either side is 8 px or less.
        /// </summary>
        internal FrameFill()
        {
            pickingMode = PickingMode.Ignore;
            AddToClassList("dv-shape-fill");
            generateVisualContent += context =>
            {
                var width = contentRect.width;
                var height = contentRect.height;
                if (width <= 8f || height <= 8f) return;
                var painter = context.painter2D;
                painter.fillColor = resolvedStyle.color;
                painter.BeginPath();
                painter.MoveTo(new Vector2(4f, 1f));
                painter.LineTo(new Vector2(width - 4f, 1f));
                painter.LineTo(new Vector2(width - 1f, 4f));
                painter.LineTo(new Vector2(width - 1f, height - 4f));
                painter.LineTo(new Vector2(width - 4f, height - 1f));
                painter.LineTo(new Vector2(4f, height - 1f));
                painter.LineTo(new Vector2(1f, height - 4f));
                painter.LineTo(new Vector2(1f, 4f));
                painter.ClosePath();
                painter.Fill(FillRule.NonZero);
            };
        }
    }
}
