/*
 * Builds and runs the daily login rewards calendar on a Unity UI Toolkit document. InitializeUI
 * clones the UXML asset, looks up the day cards and milestone boxes, and regroups them into a PC
 * layout (or a phone layout when no UIDocument is set). The calendar is then filled from tracked
 * state, which comes from a server claim (ShowRewardClaimed) or from PlayerGeneral._dailyLoginData
 * (SyncFromDailyLoginData), together with the reward sets in DailyLoginConfig. Show and Hide fold
 * the built tree in and out instead of destroying it. Update polls a small queue of reward
 * windows, chat/toast notices and the one-time calendar tour, each released only when the screen
 * is clear. Reward tiles open a detail card on click, key or delayed mouse hover, and the PC
 * footer carries a thumbs vote answered through the PlayerGeneral.DailyMood event.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Assets.SimpleLocalization;

/// <summary>
/// Controller for the Daily Login Rewards UI.
/// Handles displaying the weekly reward calendar, streak progress, and GO VIP upselling.
/// </summary>
public class DailyLoginUIController : MonoBehaviour
{
    /// <summary>
    /// Seconds the timed notification keeps a reward notice on screen; passed to
    /// NotificationHandler.UpdateLocalizedInfoTimed when PresentPendingReward delivers a pending
    /// notice.
    /// </summary>
    private const float REWARD_NOTICE_SECONDS = 6f;

    // ==================== Presentation ordering ====================
    // The weekly wheel and the calendar tour wait for the screen to clear (no
    // combat, no shared popup, no tutorial prompt that needs input).

    private PlayerGeneral _rewardOwner;
    /// <summary>
    /// Quest info of the owner, read by StepHoldsNotice to tell whether the quest log is restored
    /// yet; every Queue method captures it together with _rewardOwner.
    /// </summary>
    private PlayerQuestInfo _rewardQuests;
    /// <summary>
    /// At most one window waits: a later QueueRewardWindow overwrites it, and PresentPendingReward
    /// clears it just before invoking it, so a window that queues another one does not lose the new
    /// one.
    /// </summary>
    private System.Action _pendingRewardWindow;
    /// <summary>
    /// Kept as a delegate rather than a string, so the sentence is built at delivery time, and the
    /// same delegate is handed to the timed notification.
    /// </summary>
    private Func<string> _pendingRewardNotice;
    /// <summary>
    /// Replacement notice used only while a window is pending during the guided start;
    /// PresentPendingReward then moves it into _pendingRewardNotice and drops the window.
    /// </summary>
    private Func<string> _guidedRewardNotice;
    /// <summary>
    /// Tutorial guidance id captured the first time a notice is checked against the tutorial; set
    /// back to null whenever a new notice is queued, so the step is captured again for it.
    /// </summary>
    private string _noticeStep;
    /// <summary>
    /// Set by QueueTourCalendar and cleared by TourCalendarOpensNow when the tour opens or was
    /// already shown.
    /// </summary>
    private bool _tourCalendarPending;

    private bool _pcCapture;
    /// <summary>
    /// Upper size for item captions in style units before UiScale.TextFactor is applied;
    /// FitPcCaptionNow never grows a caption beyond units times that factor.
    /// </summary>
    private const float PcCaptionUnits = 20f;
    private const float PcBadgeUnits = 18f;
    /// <summary>
    /// Lowest caption font size; a caption that would need less than this at one line wraps instead
    /// of shrinking further.
    /// </summary>
    private const float PcCaptionFloor = 16f;
    /// <summary>
    /// Share of the caption width that fitting aims to fill, leaving 3% unused so a size floored to
    /// a tenth still fits.
    /// </summary>
    private const float PcCaptionSpare = 0.97f;
    /// <summary>
    /// Pixels subtracted from the available room in PcFitScale before computing a shrink factor.
    /// </summary>
    public const float PcFitSlack = 1f;
    /// <summary>
    /// Milliseconds between the mouse leaving a previewed target or the open card and the card
    /// closing; re-entering the card within that time cancels the close.
    /// </summary>
    private const long RewardHoverExitDelayMs = 220;
    /// <summary>
    /// Every caption registered through FitPcCaption with its size ceiling; all of them are
    /// refitted on each LayoutPcPresentation pass and the list is cleared in ReleaseUI.
    /// </summary>
    private readonly List<(TextElement text, float units)> pcCaptions =
        new List<(TextElement, float)>();
    /// <summary>
    /// Label stacks that shrink together to fit their room; each entry is refitted on every PC
    /// layout pass and on its own geometry events.
    /// </summary>
    private readonly List<PcTextFit> pcTextFits = new List<PcTextFit>();
    /// <summary>
    /// Pending delayed hover-open; rewardHoverSource records which target started it, so a pointer
    /// leave cancels it only for that target.
    /// </summary>
    private IVisualElementScheduledItem rewardHover;
    /// <summary>
    /// Pending delayed close of a card that was opened by hover.
    /// </summary>
    private IVisualElementScheduledItem rewardHoverClose;
    /// <summary>
    /// Host element whose reward the open card shows; a new open from the same host is treated as a
    /// repeat rather than a new card.
    /// </summary>
    private VisualElement rewardPreviewSource;
    private VisualElement rewardHoverSource;
    /// <summary>
    /// Set by a click, submit, key or a press inside the card; a pinned card ignores hover moves
    /// and hover closes until HideItemPopup clears the pin.
    /// </summary>
    private bool rewardPreviewPinned;
    /// <summary>
    /// Time.frameCount of the last Escape consumed by the trickle-down handler, so the Escape
    /// polling in Update skips that same key press.
    /// </summary>
    private int rewardEscapeFrame = -1;

    /// <summary>
    /// Shrinks the labels of one group together so their stacked heights fit the content height of
    /// room, optionally keeping one label at full size and optionally also shrinking a wide label
    /// to the group width. Fit can be called often: it caches the inputs of the last fit and
    /// returns early when none changed.
    /// </summary>
    private sealed class PcTextFit
    {
        /// <summary>
        /// Element whose content height is the vertical budget; may be the group itself.
        /// </summary>
        private readonly VisualElement room;
        private readonly VisualElement group;
        /// <summary>
        /// Label whose text width must also fit within the group width; its text is part of the
        /// cache key, so a text change forces a new fit.
        /// </summary>
        private readonly Label wide;
        /// <summary>
        /// Label that is measured but never resized; its height is taken off the budget before the
        /// others are scaled.
        /// </summary>
        private readonly Label fixedSize;
        private readonly List<Label> labels = new List<Label>();
        /// <summary>
        /// Unscaled font size per label, parallel to labels; 0 until first read, and it stays 0 for
        /// a label that already carried an inline size, which Fit then never changes.
        /// </summary>
        private readonly List<float> baseFonts = new List<float>();
        private float fitFactor;
        private float fitHeight;
        private float fitWidth;
        private string fitText;
        /// <summary>
        /// Bit i is set when label i is displayed and has text; -1 can never match a computed mask,
        /// so the first call always fits.
        /// </summary>
        private int fitShown = -1;

        public PcTextFit(VisualElement room, VisualElement group, Label wide,
            Label fixedSize = null)
        {
            this.room = room;
            this.group = group;
            this.wide = wide;
            this.fixedSize = fixedSize;
            // Only direct Label children take part; each one triggers a refit when its own
            // geometry changes.
            foreach (VisualElement child in group.Children())
            {
                Label item = child as Label;
                if (item == null)
                {
                    continue;
                }
                labels.Add(item);
                baseFonts.Add(0f);
                item.RegisterCallback<GeometryChangedEvent>(e => Fit());
            }
            // A text change of the wide label and a size change of either container also trigger a
            // refit.
            wide?.RegisterCallback<ChangeEvent<string>>(e => Fit());
            room.RegisterCallback<GeometryChangedEvent>(e => Fit());
            group.RegisterCallback<GeometryChangedEvent>(e => Fit());
        }

        public void Fit()
        {
            // A detached group has no resolved styles worth measuring.
            if (group.panel == null)
            {
                return;
            }
            float height = room.contentRect.height;
            float width = group.contentRect.width;
            float factor = UiScale.TextFactor;
            // Before the first layout the sizes are zero; the next GeometryChangedEvent retries.
            if (height <= 0f || width <= 0f || factor <= 0f)
            {
                return;
            }

            string fixedText = wide?.text ?? string.Empty;
            int shown = 0;
            for (int i = 0; i < labels.Count; i++)
            {
                if (labels[i].resolvedStyle.display != DisplayStyle.None &&
                    !string.IsNullOrEmpty(labels[i].text))
                {
                    // One bit per label index; together with sizes, factor and wide text it forms
                    // the cache key checked below.
                    shown |= 1 << i;
                }
            }
            // Returns when factor, wide text and visible set are the same and both sizes differ by
            // less than half a pixel. Writing font sizes fires geometry events that call Fit
            // again, so this check is what stops a fit from re-triggering itself.
            if (fitFactor == factor && fitText == fixedText && fitShown == shown &&
                Mathf.Abs(fitHeight - height) < 0.5f &&
                Mathf.Abs(fitWidth - width) < 0.5f)
            {
                return;
            }

            float required = 0f;
            float mandatory = 0f;
            float titleWidth = 0f;
            for (int i = 0; i < labels.Count; i++)
            {
                Label label = labels[i];
                IResolvedStyle style = label.resolvedStyle;
                float size = style.fontSize;
                if (style.display == DisplayStyle.None || size <= 0f)
                {
                    continue;
                }
                // First visit records the base as resolved size divided by factor; e.g. 24 px
                // resolved at factor 1.2 gives a base of 20.
                if (baseFonts[i] <= 0f)
                {
                    // An inline size present before any base is recorded would make the resolved
                    // size a fitted one rather than a base, so that label is skipped and never
                    // resized.
                    if (label.style.fontSize.keyword != StyleKeyword.Null)
                    {
                        continue;
                    }
                    // Remember the unscaled size so factor changes resize the
                    // labels consistently.
                    baseFonts[i] = size / factor;
                }
                // Measured with no width or height constraint, so the result is the text's natural
                // single-pass size at the current font size.
                Vector2 measure = label.MeasureTextSize(
                    label.text,
                    0f, VisualElement.MeasureMode.Undefined,
                    0f, VisualElement.MeasureMode.Undefined);
                // Undoes an earlier shrink: a label now at 15 px with base 20 and factor 1 gives
                // 20/15, so its measured height is scaled back to what the full size needs.
                float inverseZoom = baseFonts[i] * factor / size;
                float box = measure.y * inverseZoom + style.marginTop +
                    style.marginBottom;
                // The fixed-size label does not compress: the rest must fit the
                // room left beside it.
                if (label == fixedSize)
                {
                    mandatory = box;
                }
                else
                {
                    required += box;
                }
                if (label == wide)
                {
                    titleWidth = measure.x * inverseZoom;
                }
            }

            // One shared scale for the stack; e.g. 120 px needed with 101 px left after the fixed
            // label gives (101 - 1) / 120, about 0.83.
            float scale = PcFitScale(required, height - mandatory);
            // The wide label may need a further shrink for width: its width at the shared scale is
            // compared with the group width, and the two factors multiply for that label only.
            float titleScale = wide != null
                ? PcFitScale(titleWidth * scale, width)
                : 1f;
            for (int i = 0; i < labels.Count; i++)
            {
                if (labels[i] == fixedSize || baseFonts[i] <= 0f)
                {
                    continue;
                }
                float factorForLabel = labels[i] == wide
                    ? scale * titleScale
                    : scale;
                // A factor of 1 or more clears the inline size so the stylesheet size applies
                // again; otherwise the size is floored to whole pixels, never below 1.
                if (factorForLabel >= 1f)
                {
                    labels[i].style.fontSize = StyleKeyword.Null;
                }
                else
                {
                    labels[i].style.fontSize = Mathf.Max(
                        1f,
                        Mathf.Floor(baseFonts[i] * factor * factorForLabel));
                }
            }
            // Records the inputs this result was computed for, which the early return above
            // compares against.
            fitFactor = factor;
            fitText = fixedText;
            fitShown = shown;
            fitHeight = height;
            fitWidth = width;
        }
    }

    /// <summary>
    /// Returns 1 when nothing needs shrinking or the room is no larger than the slack; otherwise
    /// the ratio that makes need fit into room minus the slack. E.g. need 50, room 60 gives 1; need
    /// 120, room 101 gives 100/120, about 0.83.
    /// </summary>
    public static float PcFitScale(float need, float room)
    {
        // Tolerates the sub-pixel truncation between the measured stack and the
        // room it was measured against.
        return need <= 0f || room <= PcFitSlack || need <= room - PcFitSlack
            ? 1f
            : (room - PcFitSlack) / need;
    }

    /// <summary>
    /// The PC layout is keyed only on having a UIDocument; PreparePhonePresentation runs in the
    /// opposite case.
    /// </summary>
    private bool UsesPcPresentation => uiDocument != null;

    /// <summary>
    /// Creates an element whose name and USS class are the same string, so the stylesheet can
    /// target it either way.
    /// </summary>
    private static VisualElement PcGroup(string name)
    {
        VisualElement group = new VisualElement { name = name };
        group.AddToClassList(name);
        return group;
    }

    /// <summary>
    /// Regroups the calendar into the PC layout: weekly and milestone columns,
    /// column headings, day identity rows and fitted item captions.
    /// </summary>
    private void PreparePcPresentation()
    {
        // Runs once per build from InitializeUI, after the static text bindings and before
        // LoadRewardIcons, so icons are later mounted into the regrouped cells.
        if (!UsesPcPresentation)
        {
            return;
        }
        // The dr-pc class on the overlay selects the PC rules of the stylesheet for everything
        // below it.
        overlay.AddToClassList("dr-pc");
        VisualElement body = PcGroup("dr-pc-body");
        VisualElement weekly = PcGroup("dr-pc-weekly");
        VisualElement milestones = PcGroup("dr-pc-milestones");
        // Existing UXML sections are moved, not copied: each Add below re-parents an element into
        // the new columns.
        VisualElement weeklyHeader = container.Q(className: "section-header");
        VisualElement streakHeader = container.Q(className: "streak-section-header");
        VisualElement daysRow = container.Q(className: "days-row-container");
        VisualElement milestoneRow = container.Q(className: "milestones-container");
        Label weeklyText = container.Q<Label>("weekly-description");
        Label streakText = container.Q<Label>("streak-description");

        weekly.Add(weeklyHeader);
        VisualElement columns = PcGroup("dr-pc-columns");
        // Three column headings built with LocalizedLabel, so each text is resolved through the
        // localization bindings.
        columns.Add(LocalizedLabel(() =>
            ArmoryLocalizationHelper.LocalizeWithFallback(
                "ui.daily.day", "Day")));
        columns.Add(LocalizedLabel(() =>
            ArmoryLocalizationHelper.LocalizeWithFallback(
                "ui.daily.daily.reward", "Daily reward")));
        columns.Add(LocalizedLabel(() =>
            ArmoryLocalizationHelper.LocalizeWithFallback(
                "ui.daily.vip.bonus.silver.vip", "VIP bonus · Silver VIP+")));
        columns[0].AddToClassList("dr-pc-day-heading");
        weekly.Add(columns);
        weekly.Add(daysRow);
        // Binds the shorter PC wording to the weekly description before it moves into the weekly
        // column.
        _localization.Bind(weeklyText, () =>
            ArmoryLocalizationHelper.LocalizeWithFallback(
                "ui.daily.claim.daily.rewards.and.build.your.streak.vip.members.get.bonus.items.every.day",
                "Claim daily rewards and build your streak! VIP members get BONUS items every day!"));
        weekly.Add(weeklyText);

        milestones.Add(streakHeader);
        Label subtitle = streakHeader.Q<Label>(className: "section-subtitle");
        VisualElement subtitleRoom = PcGroup("dr-pc-subtitle");
        subtitleRoom.Add(subtitle);
        milestones.Add(subtitleRoom);
        // The subtitle gets its own room and a PcTextFit in which it is also the wide label, so it
        // shrinks to both the height and the width.
        pcTextFits.Add(new PcTextFit(subtitleRoom, subtitleRoom, subtitle));
        milestones.Add(milestoneRow);
        _localization.Bind(streakText, () =>
            ArmoryLocalizationHelper.LocalizeWithFallback(
                "ui.daily.miss.two.full.days.and.your.streak.resets.day.35.is.free.for.everyone",
                "Miss two full days and your streak resets. Day 35 is free for everyone."));
        milestones.Add(streakText);

        body.Add(weekly);
        body.Add(milestones);
        // The new body goes directly after the status banner in the container.
        container.Insert(container.IndexOf(statusBannerContainer) + 1, body);

        VisualElement footer = container.Q("footer");
        footer.Insert(0, LocalizedLabel(() =>
            ArmoryLocalizationHelper.LocalizeWithFallback(
                "ui.daily.select.an.item.for.details", "Select an item for details.")));
        // The mood strip is built only here, so on the phone layout moodStrip stays null and
        // RefreshMood and LayoutMoodTargets return early.
        PrepareMoodStrip(footer);

        // Each day card gets an identity row at its top holding the day number and status icon;
        // the day number is the fixed label of that row's PcTextFit, so only the status icon can
        // shrink.
        for (int i = 0; i < dayCards.Length; i++)
        {
            VisualElement identity = PcGroup("dr-pc-day-identity");
            dayCards[i].Insert(0, identity);
            identity.Add(dayNumberLabels[i]);
            identity.Add(statusIcons[i]);
            pcTextFits.Add(new PcTextFit(dayCards[i], identity, null, dayNumberLabels[i]));
            VisualElement iconsRow = dayCards[i].Q(className: "reward-icons-row");
            // The main and VIP cells each move into a new slot in the icons row, and each cell's
            // amount and caption are put together into one text line below the icon.
            foreach (VisualElement icon in new[] { iconContainers[i], vipIconContainers[i] })
            {
                VisualElement cell = icon.parent;
                Label caption = cell.Q<Label>(className: "item-name-label");
                // Main cells carry reward-text and VIP cells vip-bonus-text, so whichever exists
                // in the cell is taken.
                Label amount = cell.Q<Label>(className: "reward-text") ??
                    cell.Q<Label>(className: "vip-bonus-text");
                VisualElement slot = PcGroup("dr-pc-slot");
                iconsRow.Add(slot);
                slot.Add(cell);
                VisualElement text = PcGroup("dr-pc-item-text");
                text.AddToClassList("dr-pc-item-line");
                cell.Add(text);
                text.Add(amount);
                text.Add(caption);
                FitPcCaption(caption, PcCaptionUnits);
                icon.AddToClassList("dr-pc-item-target");
            }
            // The PC column heading already names the VIP bonus.
            if (vipExclusiveBadges[i] != null)
            {
                _localization.Unbind(vipExclusiveBadges[i]);
                vipExclusiveBadges[i].RemoveFromHierarchy();
                vipExclusiveBadges[i] = null;
            }
        }

        // Each milestone gets the same caption treatment as the day cells, using its name label.
        foreach (VisualElement box in new[] { milestone10Box, milestone20Box, milestone35Box })
        {
            VisualElement column = box.Q(className: "milestone-item-column");
            Label caption = column.Q<Label>(className: "milestone-item-name");
            Label badge = column.Q<Label>(className: "milestone-vip-exclusive-badge");
            VisualElement text = PcGroup("dr-pc-item-text");
            column.Add(text);
            text.Add(caption);
            FitPcCaption(caption, PcCaptionUnits);
            // The tier badge moves into the milestone header at index 1 and gets the smaller badge
            // ceiling.
            if (badge != null)
            {
                box.Q(className: "milestone-header").Insert(1, badge);
                FitPcCaption(badge, PcBadgeUnits);
            }
            column.Q(className: "milestone-reward-icon").AddToClassList("dr-pc-item-target");
        }

        // A custom style resolving or the overlay changing size re-runs the whole PC layout; the
        // direct call covers an overlay that is already laid out.
        overlay.RegisterCallback<CustomStyleResolvedEvent>(_ => LayoutPcPresentation());
        overlay.RegisterCallback<GeometryChangedEvent>(_ => LayoutPcPresentation());
        LayoutPcPresentation();
    }

    /// <summary>
    /// Registers the caption once; it is refitted on its own geometry and text changes and again on
    /// every LayoutPcPresentation pass.
    /// </summary>
    private void FitPcCaption(TextElement text, float units)
    {
        pcCaptions.Add((text, units));
        text.RegisterCallback<GeometryChangedEvent>(_ => FitPcCaptionNow(text, units));
        text.RegisterCallback<ChangeEvent<string>>(_ => FitPcCaptionNow(text, units));
    }

    private static void FitPcCaptionNow(TextElement text, float units)
    {
        float width = text.contentRect.width;
        float size = text.resolvedStyle.fontSize;
        // Skipped while detached, empty or not yet laid out.
        if (text.panel == null || string.IsNullOrEmpty(text.text) ||
            width <= 0f || size <= 0f)
        {
            return;
        }
        // Width of the text on one line at the current font size.
        float measured = text.MeasureTextSize(
            text.text,
            0f, VisualElement.MeasureMode.Undefined,
            0f, VisualElement.MeasureMode.Undefined).x;
        if (measured <= 0f)
        {
            return;
        }
        // Wrap only when even the floor size would not fit on one line.
        float atFloor = measured * PcCaptionFloor / size;
        // E.g. a caption measuring 150 at size 20 would still measure 120 at the floor of 16, so
        // in a 100-wide box it gets the wrap class.
        text.EnableInClassList("dr-pc-caption-wrap", atFloor > width);
        // Target size fills 97% of the width, floored to a tenth, between the floor and units
        // times TextFactor. Size 20, width 100, measured 80: 24.25 becomes 24.2, then is capped at
        // 20 with factor 1; measured 150: 12.93 is raised to the floor of 16.
        float fitted = Mathf.Clamp(
            Mathf.Floor(size * width * PcCaptionSpare / measured * 10f) / 10f,
            PcCaptionFloor,
            Mathf.Max(PcCaptionFloor, units * UiScale.TextFactor));
        // Stops once the change would be under a tenth of a point, which also ends the
        // rescheduling loop below.
        if (Mathf.Abs(fitted - size) < 0.1f)
        {
            return;
        }
        text.style.fontSize = fitted;
        // The measured width depends on the size just set, so fitting repeats on the next
        // scheduler tick until the size settles.
        text.schedule.Execute(() => FitPcCaptionNow(text, units));
    }

    /// <summary>
    /// Reads the float custom property --drpc-&lt;name&gt; from the overlay's resolved style, or
    /// returns the fallback when the style does not define it.
    /// </summary>
    private float PcToken(string name, float fallback)
    {
        return overlay.customStyle.TryGetValue(
            new CustomStyleProperty<float>("--drpc-" + name), out float value)
                ? value : fallback;
    }

    private void LayoutPcPresentation()
    {
        // Needs a laid-out root and overlay; the geometry and style callbacks call again once they
        // have sizes.
        if (!UsesPcPresentation || root.layout.height <= 0f ||
            overlay.layout.width <= 0f)
        {
            return;
        }

        // dr-pc-small is removed on each pass and is not added back by this method.
        overlay.RemoveFromClassList("dr-pc-small");
        // Prefers the viewport and safe rectangle recorded by ApplyDailyRewardsSafeArea;
        // rewardViewport.x stays 0 until that has run, so the screen values are used instead.
        Vector2 viewport = rewardViewport.x > 0f
            ? rewardViewport
            : new Vector2(Screen.width, Screen.height);
        Rect safe = rewardViewport.x > 0f
            ? rewardSafeArea
            : Screen.safeArea;
        // Hands the container, rectangle, viewport and panel scale to
        // PanelWindowSizing.PlacePixels for placement.
        PanelWindowSizing.PlacePixels(container, safe, viewport,
            uiDocument.panelSettings.scale);
        // The close cross is laid out now and again on the next scheduler tick through
        // RequestDailyCloseLayout, together with the reward info button.
        LayoutDailyClose();
        RequestDailyCloseLayout();
        LayoutMoodTargets();
        foreach (PcTextFit fit in pcTextFits)
        {
            fit.Fit();
        }

        // Captions whose text changes in place do not resize anything, so they
        // are refitted here as well.
        foreach ((TextElement text, float units) in pcCaptions)
        {
            FitPcCaptionNow(text, units);
        }
    }

    /// <summary>
    /// PC branch of ApplyV3Skin: lays out the close cross and then the whole PC presentation.
    /// </summary>
    private void ApplyPcControls()
    {
        LayoutDailyClose();
        LayoutPcPresentation();
    }

    /// <summary>
    /// Wires a target so it opens the detail card for source's reward. For milestones the box is
    /// the target and its icon the source; day icons are both target and source.
    /// </summary>
    private void BindRewardPreview(VisualElement target, VisualElement source)
    {
        if (target == null || source == null)
        {
            return;
        }
        // A click opens and pins the reward detail.
        target.RegisterCallback<ClickEvent>(
            evt => OpenRewardPreview(source, true));
        // Hover, focus styling, submit and key opening are added only while
        // MenuTooltipHost.Wanted(UiScale.Phone) returns true; otherwise the click above is the
        // only way in.
        if (!MenuTooltipHost.Wanted(UiScale.Phone))
        {
            return;
        }
        target.AddToClassList("dr-pc-reward-focus");
        target.RegisterCallback<PointerEnterEvent>(evt =>
        {
            // Only a mouse starts the delayed hover-open; touch and pen rely on the click.
            if (evt.pointerType == PointerType.mouse)
            {
                ScheduleRewardHover(source);
            }
        });
        target.RegisterCallback<PointerLeaveEvent>(evt =>
        {
            if (evt.pointerType != PointerType.mouse)
            {
                return;
            }
            // Cancels the pending open only when it belongs to this target, so leaving one icon
            // does not cancel a hover already started on the next.
            if (rewardHoverSource == source)
            {
                CancelRewardHover();
            }
            // An unpinned card opened from this target starts its delayed close;
            // ScheduleRewardHoverClose does nothing for a pinned card.
            if (rewardPreviewSource == source)
            {
                ScheduleRewardHoverClose();
            }
        });
        target.RegisterCallback<NavigationSubmitEvent>(evt =>
        {
            // When nothing opens, for example a host without a bound reward, the event keeps
            // propagating.
            if (!OpenRewardPreview(source, true))
            {
                return;
            }
            evt.StopPropagation();
        });
        // Return, keypad Enter and Space open the detail.
        target.RegisterCallback<KeyDownEvent>(evt =>
        {
            // Key combinations with Alt, Ctrl or Command are left to other handlers.
            if (evt.altKey || evt.ctrlKey || evt.commandKey)
            {
                return;
            }
            if (evt.keyCode != KeyCode.Return && evt.keyCode != KeyCode.KeypadEnter &&
                evt.keyCode != KeyCode.Space)
            {
                return;
            }
            if (!OpenRewardPreview(source, true))
            {
                return;
            }
            evt.StopPropagation();
            evt.PreventDefault();
        });
    }

    /// <summary>
    /// Only hosts holding a bound reward (userData set by BindRewardSlot) become focusable, and
    /// only while available is true; the close button follows available alone. Called on Show, on
    /// Hide and after each icon reload, since a reload changes which hosts hold a reward.
    /// </summary>
    private void SetRewardFocusAvailable(bool available)
    {
        if (!MenuTooltipHost.Wanted(UiScale.Phone))
        {
            return;
        }
        foreach (VisualElement icon in iconContainers)
        {
            if (icon != null)
            {
                icon.focusable = available && icon.userData != null;
            }
        }
        foreach (VisualElement icon in vipIconContainers)
        {
            if (icon != null)
            {
                icon.focusable = available && icon.userData != null;
            }
        }
        if (milestone10Box != null)
        {
            // Milestone boxes take the focus, but whether they hold a reward is read from their
            // icons.
            milestone10Box.focusable = available && milestone10Icon?.userData != null;
        }
        if (milestone20Box != null)
        {
            milestone20Box.focusable = available && milestone20Icon?.userData != null;
        }
        if (milestone35Box != null)
        {
            milestone35Box.focusable = available && milestone35Icon?.userData != null;
        }
        if (closeButton != null)
        {
            closeButton.focusable = available;
        }
    }

    private void BindDesktopRewardPreview(VisualElement card)
    {
        // Called once per build for the detail card; the two overlay handlers registered below are
        // removed again in ReleaseUI.
        if (!MenuTooltipHost.Wanted(UiScale.Phone))
        {
            return;
        }
        // Moving onto the card keeps it open; leaving it starts the close delay.
        card.RegisterCallback<PointerEnterEvent>(evt =>
        {
            if (evt.pointerType == PointerType.mouse)
            {
                CancelRewardHoverClose();
            }
        });
        card.RegisterCallback<PointerLeaveEvent>(evt =>
        {
            if (evt.pointerType == PointerType.mouse)
            {
                ScheduleRewardHoverClose();
            }
        });
        // Trickle-down, so these run while the event descends, before the handlers on the targets
        // themselves.
        overlay.RegisterCallback<PointerDownEvent>(OnRewardPointerDown, TrickleDown.TrickleDown);
        overlay.RegisterCallback<KeyDownEvent>(OnRewardEscape, TrickleDown.TrickleDown);
    }

    private void OnRewardPointerDown(PointerDownEvent evt)
    {
        // Any press ends a pending hover-open, wherever it lands.
        CancelRewardHover();
        // Nothing more to do unless a card is open and the press target is an element.
        if (rewardPreview?.IsOpen != true || !(evt.target is VisualElement target))
        {
            return;
        }
        // A press inside the open card pins it.
        VisualElement card = overlay.Q("Items/Card");
        // Presses outside the card leave it as it is here.
        if (target != card && !card.Contains(target))
        {
            return;
        }
        rewardPreviewPinned = true;
        CancelRewardHoverClose();
    }

    private void OnRewardEscape(KeyDownEvent evt)
    {
        if (evt.keyCode != KeyCode.Escape || !isVisible || rewardPreview?.IsOpen != true)
        {
            return;
        }
        // Marks this frame so Update, which polls the same key, does not also close the calendar.
        rewardEscapeFrame = Time.frameCount;
        HideItemPopup();
        // Resets Unity's input state, so later GetKeyDown polls in this frame do not see the same
        // Escape.
        Input.ResetInputAxes();
        evt.StopPropagation();
        evt.PreventDefault();
    }

    /// <summary>
    /// Returns true when the card shows this source's reward afterwards. Clicks, submit and keys
    /// call it with pinned true; the hover timer calls it with pinned false.
    /// </summary>
    private bool OpenRewardPreview(VisualElement source, bool pinned)
    {
        if (!isVisible)
        {
            return false;
        }
        // Any pending hover open is superseded.
        CancelRewardHover();
        // Repeated open of the same card keeps it, cancels its pending close and may pin it; the
        // |= means a hover open never unpins a card.
        if (MenuTooltipHost.Wanted(UiScale.Phone) &&
            rewardPreview?.IsOpen == true && rewardPreviewSource == source)
        {
            CancelRewardHoverClose();
            rewardPreviewPinned |= pinned;
            return true;
        }
        // userData holds either a material stack or a boxed item id, as stored by BindRewardSlot;
        // anything else, null included, opens nothing.
        if (source.userData is material stack)
        {
            ShowMaterialTooltip(stack, source);
        }
        else if (source.userData is int itemId)
        {
            ShowItemTooltip(itemId, source);
        }
        else
        {
            return false;
        }
        // The tooltip calls can return without opening, for example for an id missing from the
        // item database, so the card's own state decides the result.
        if (rewardPreview?.IsOpen != true)
        {
            return false;
        }
        CancelRewardHoverClose();
        rewardPreviewSource = source;
        rewardPreviewPinned = pinned;
        return true;
    }

    private void ScheduleRewardHover(VisualElement source)
    {
        // Nothing to preview while the calendar is hidden or the host holds no reward.
        if (!isVisible || source.userData == null)
        {
            return;
        }
        // A deliberate open is not disturbed by passing the mouse elsewhere.
        if (rewardPreview?.IsOpen == true)
        {
            // A pinned card stays put while the mouse passes over other tiles.
            if (rewardPreviewPinned)
            {
                return;
            }
            if (rewardPreviewSource == source)
            {
                CancelRewardHoverClose();
                return;
            }
        }
        CancelRewardHover();
        rewardHoverSource = source;
        // Opens unpinned after 600 ms; the callback clears both handles first, so a cancel
        // arriving afterwards has nothing to pause.
        rewardHover = source.schedule.Execute(() =>
        {
            rewardHover = null;
            rewardHoverSource = null;
            OpenRewardPreview(source, false);
        }).StartingIn(600);
    }

    private void ScheduleRewardHoverClose()
    {
        // Pinned cards and closed cards never start a hover close.
        if (rewardPreviewPinned || rewardPreview?.IsOpen != true)
        {
            return;
        }
        // Restarts the delay instead of stacking a second close.
        CancelRewardHoverClose();
        rewardHoverClose = overlay.schedule.Execute(() =>
        {
            rewardHoverClose = null;
            // Clearing the source means the next open of the same host is treated as a new card,
            // not a repeat.
            rewardPreviewSource = null;
            rewardPreview.Hide();
        }).StartingIn(RewardHoverExitDelayMs);
    }

    private void CancelRewardHover()
    {
        // Pausing the scheduled item keeps its callback from running.
        rewardHover?.Pause();
        rewardHover = null;
        rewardHoverSource = null;
    }

    private void CancelRewardHoverClose()
    {
        rewardHoverClose?.Pause();
        rewardHoverClose = null;
    }

    // ==================== Daily mood ====================
    // A thumbs up / thumbs down vote in the PC footer, sent through
    // PlayerGeneral.SendDailyMoodVote and answered through DailyMood.

    internal const string MoodUpSprite = "chat_emoji_1f44d";
    /// <summary>
    /// Sprite names given to AtlasIcon.SetUi2 for the two hands; MoodHandPicture applies them again
    /// when a hand's glyph has lost its sprite.
    /// </summary>
    internal const string MoodDownSprite = "chat_emoji_1f44e";

    private VisualElement moodStrip;
    private VisualElement moodFooter;
    private Button moodUp;
    private Button moodDown;
    /// <summary>
    /// -1 hides the strip (no player, switch off or no answer yet); 0 asks for a vote; 1 shows only
    /// the up hand and 2 only the down hand. ApplyMood sets it from the reply.
    /// </summary>
    private int moodState = -1;
    /// <summary>
    /// Vote count and next title threshold shown by MoodNote; a threshold of 0 or less leaves the
    /// threshold out of the note.
    /// </summary>
    private int moodDays;
    private int moodNext;
    /// <summary>
    /// True from a request or vote until ApplyMood answers; while set, votes are refused, hands
    /// ignore the pointer and RequestMood sends no new request.
    /// </summary>
    private bool moodWaiting;
    /// <summary>
    /// Player whose DailyMood event is currently subscribed; compared with the local player on
    /// every RequestMood.
    /// </summary>
    private PlayerGeneral moodPlayer;

    private void PrepareMoodStrip(VisualElement footer)
    {
        moodFooter = footer;
        moodStrip = PcGroup("dr-pc-mood");
        moodStrip.name = "daily-mood";
        // Of the window sheets, only the one named _components is attached to the strip.
        foreach (StyleSheet sheet in ItemsWindowController.WindowSheets())
        {
            // The components sheet carries the ll-btn / ll-v3-* classes.
            if (sheet != null && sheet.name == "_components")
            {
                moodStrip.styleSheets.Add(sheet);
            }
        }
        VisualElement text = PcGroup("dr-pc-mood-text");
        // The line and the note are bound as delegates that read moodState, moodDays and moodNext
        // at the time they are evaluated.
        Label line = LocalizedLabel(MoodLine);
        line.name = "daily-mood-line";
        line.AddToClassList("dr-pc-mood-line");
        Label note = LocalizedLabel(MoodNote);
        note.name = "daily-mood-note";
        text.Add(line);
        text.Add(note);
        moodStrip.Add(text);

        // moodStrip must exist before MoodHand runs, since each hand is added to it after the
        // texts.
        moodUp = MoodHand("daily-mood-up", true);
        moodDown = MoodHand("daily-mood-down", false);
        footer.Add(moodStrip);
        // The strip starts hidden, because moodState is -1 here until RequestMood gets an answer.
        RefreshMood();
    }

    private Button MoodHand(string name, bool up)
    {
        // Each hand votes its own direction on click; the glyph child ignores the pointer, so
        // clicks land on the button.
        Button hand = new Button(() => VoteMood(up)) { name = name, focusable = false };
        // ll-btn / ll-v3 classes come from the components sheet.
        hand.AddToClassList("ll-btn");
        hand.AddToClassList("ll-v3-button");
        hand.AddToClassList("ll-v3-icon-button");
        hand.AddToClassList("dr-pc-mood-hand");
        VisualElement icon = new VisualElement
        {
            name = name + "-icon",
            pickingMode = PickingMode.Ignore
        };
        icon.AddToClassList("ll-v3-icon-button__glyph");
        AtlasIcon.SetUi2(icon, up ? MoodUpSprite : MoodDownSprite);
        hand.Add(icon);
        moodStrip.Add(hand);
        return hand;
    }

    private string MoodLine()
    {
        // State 0 asks; every other state reads as thanks, which is only visible while the strip
        // shows, in states 1 and 2.
        return moodState == 0
            ? ArmoryLocalizationHelper.LocalizeWithFallback(
                "ui.daily.mood.question",
                "Happy with the game?")
            : ArmoryLocalizationHelper.LocalizeWithFallback(
                "ui.daily.mood.thanks",
                "Thank you! See you tomorrow.");
    }

    private string MoodNote()
    {
        if (moodState == 0)
        {
            return ArmoryLocalizationHelper.LocalizeWithFallback(
                "ui.daily.mood.note",
                "Each vote counts the same for your title.");
        }
        // E.g. days 4 and next 7 give Votes: 4 · next title at 7 votes; a next of 0 gives Votes:
        // 4.
        return moodNext > 0
            ? string.Format(
                ArmoryLocalizationHelper.LocalizeWithFallback(
                    "ui.daily.mood.votes.next",
                    "Votes: {0} · next title at {1} votes"),
                moodDays,
                moodNext)
            : string.Format(
                ArmoryLocalizationHelper.LocalizeWithFallback(
                    "ui.daily.mood.votes",
                    "Votes: {0}"),
                moodDays);
    }

    private void RequestMood()
    {
        // The calendar can open before the local hero exists, so the
        // subscription is taken lazily once the player is there.
        ObjectHelper helper = ObjectHelper.Current;
        GameObject obj = helper != null ? helper.LocalPlayerObject : null;
        PlayerGeneral player = null;
        if (obj != null)
        {
            obj.TryGetComponent(out player);
        }
        // A different local player, or none, moves the DailyMood subscription and hides the strip
        // until the new player answers.
        if (player != moodPlayer)
        {
            if (moodPlayer != null)
            {
                moodPlayer.DailyMood -= ApplyMood;
            }
            moodPlayer = player;
            if (moodPlayer != null)
            {
                moodPlayer.DailyMood += ApplyMood;
            }
            moodState = -1;
            moodWaiting = false;
            RefreshMood();
        }
        // With no player, or with CodeSwitches.DailyMoodVoteOn off, the strip is kept hidden.
        if (moodPlayer == null || !CodeSwitches.DailyMoodVoteOn)
        {
            if (moodState != -1)
            {
                moodState = -1;
                RefreshMood();
            }
            return;
        }
        // Show calls this on every open; a request already in flight is not sent again.
        if (!moodWaiting)
        {
            AskMood();
        }
    }

    private void AskMood()
    {
        // Waiting is set before the request, so RefreshMood turns the hands off the pointer while
        // it is out.
        moodWaiting = true;
        RefreshMood();
        moodPlayer?.RequestDailyMood();
    }

    private void ReleaseMood()
    {
        // Drops the subscription and element references on release; PrepareMoodStrip builds them
        // again on the next build.
        if (moodPlayer != null)
        {
            moodPlayer.DailyMood -= ApplyMood;
        }
        moodPlayer = null;
        moodStrip = null;
        moodUp = moodDown = null;
        moodFooter = null;
        moodState = -1;
        moodWaiting = false;
    }

    private void VoteMood(bool up)
    {
        // Votes only while asking, not waiting and with a player, so a second click before the
        // answer is ignored.
        if (moodState != 0 || moodWaiting || moodPlayer == null)
        {
            return;
        }
        moodWaiting = true;
        RefreshMood();
        moodPlayer.SendDailyMoodVote(up);
    }

    // A fresh thumbs-down vote while the calendar is open invites feedback.
    public void ApplyMood(int state, int days, int next, bool justVoted)
    {
        // Handler of PlayerGeneral.DailyMood; any reply ends the waiting state.
        moodState = state;
        moodDays = days;
        moodNext = next;
        moodWaiting = false;
        RefreshMood();
        // Feedback opens only for state 2 with justVoted and the calendar open, not when the same
        // state is merely read back on a later request.
        if (justVoted && state == 2 && isVisible)
        {
            BugReportPanelController.Instance?.RequestOpenFeedback();
        }
    }

    private void RefreshMood()
    {
        if (moodStrip == null)
        {
            return;
        }
        // Hidden only in state -1.
        bool shown = moodState != -1;
        bool asking = moodState == 0;
        moodStrip.style.display = shown
            ? DisplayStyle.Flex
            : DisplayStyle.None;
        // Restore the hand pictures if a skin left them without one.
        if (shown)
        {
            MoodHandPicture(moodUp, MoodUpSprite);
            MoodHandPicture(moodDown, MoodDownSprite);
        }
        // Asking shows both hands unselected; an answered state shows only its own hand, marked
        // ll-tab-selected. E.g. state 2: up hidden, down shown and selected.
        MoodHandState(moodUp, asking || moodState == 1, !asking);
        MoodHandState(moodDown, asking || moodState == 2, !asking);
        // Re-evaluates the bound texts so MoodLine and MoodNote follow the new state; then the
        // hand sizes are laid out again.
        _localization?.Refresh();
        LayoutMoodTargets();
    }

    private static void MoodHandPicture(Button hand, string sprite)
    {
        VisualElement icon = hand.Q<VisualElement>(hand.name + "-icon");
        // Only a glyph whose inline background has no sprite is repainted.
        if (icon != null && icon.style.backgroundImage.value.sprite == null)
        {
            AtlasIcon.SetUi2(icon, sprite);
        }
    }

    private void MoodHandState(Button hand, bool shown, bool chosen)
    {
        hand.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
        hand.EnableInClassList("ll-tab-selected", chosen);
        // Selected hands, and both hands while a request is out, ignore the pointer, so only an
        // open question can be answered.
        hand.pickingMode = chosen || moodWaiting
            ? PickingMode.Ignore
            : PickingMode.Position;
    }

    /// <summary>
    /// Panel-unit threshold above which the hands are enlarged on phone.
    /// </summary>
    private const float MoodHandUnits = 50f;

    private void LayoutMoodTargets()
    {
        if (moodStrip == null || uiDocument == null ||
            uiDocument.panelSettings == null)
        {
            return;
        }
        // 52 divided by the panel scale, rounded up, with the scale clamped to at least 0.01. E.g.
        // scale 0.5 gives 104, above 50, so the hands get 104 minimum size; scale 1.1 gives 48, so
        // they keep the stylesheet size.
        float physical = Mathf.Ceil(52f /
            Mathf.Max(uiDocument.panelSettings.scale, 0.01f));
        bool large = UiScale.Phone && moodState != -1 &&
            physical > MoodHandUnits;
        // One measurement, written to both hands alike.
        StyleLength hand = large
            ? new StyleLength(physical)
            : new StyleLength(StyleKeyword.Null);
        // The Null keyword hands sizing back to the stylesheet whenever the hands are not
        // enlarged.
        moodUp.style.minHeight = hand;
        moodDown.style.minHeight = hand;
        moodUp.style.minWidth = hand;
        moodDown.style.minWidth = hand;
        // Two pixels of air between the hands and the paragraph.
        bool gap = large;
        // The footer is resized to hold the enlarged hands; both the height and the margin go back
        // to the stylesheet otherwise.
        moodFooter.style.height = gap
            ? new StyleLength(physical + 2f)
            : new StyleLength(StyleKeyword.Null);
        moodFooter.style.marginTop = gap
            ? new StyleLength(2f)
            : new StyleLength(StyleKeyword.Null);
    }

    /// <summary>
    /// True while the calendar document is built but folded away.
    /// </summary>
    public static bool IsBuilt => keptInstance != null && keptInstance.keptOnce &&
        !keptInstance.isVisible && keptInstance.overlay != null &&
        keptInstance.overlay.panel != null;

    /// <summary>
    /// Created in InitializeUI with RefreshDailyText as its refresh callback and disposed in
    /// ReleaseUI; UpdateUI and the other binders use it, so they run only after a build.
    /// </summary>
    private LocalizedVisualTree _localization;

    /// <summary>
    /// Found on the same GameObject in Awake when unset; having one also selects the PC layout
    /// through UsesPcPresentation.
    /// </summary>
    [Header("UI Document")]
    [Tooltip("Reference to the UIDocument component that contains the daily login UI")]
    public UIDocument uiDocument;

    /// <summary>
    /// Cloned into the document root on each build; Awake builds nothing without it.
    /// </summary>
    [Header("UXML Asset")]
    [Tooltip("The UXML visual tree asset for the daily login rewards")]
    public VisualTreeAsset dailyLoginAsset;

    private VisualElement root;
    private VisualElement overlay;
    private VisualElement container;
    private Label weekDayLabel;
    private Label weeksCompletedLabel;
    private Label streakValueLabel;
    private Button closeButton;
    private VisualElement statusBannerContainer;
    private Label statusBannerText;
    private VisualElement confettiContainer;
    private VisualElement milestone10Box;
    private VisualElement milestone20Box;
    private VisualElement milestone35Box;
    private Label milestone10Status;
    private Label milestone20Status;
    private Label milestone35Status;
    private VisualElement milestone10Progress;
    private VisualElement milestone20Progress;
    private VisualElement milestone35Progress;
    private VisualElement milestone10Icon;
    private VisualElement milestone20Icon;
    private VisualElement milestone35Icon;
    private Label milestone10RewardLabel;
    private Label milestone20RewardLabel;
    private Label milestone35RewardLabel;
    private ObjectHelper objectHelper;
    /// <summary>
    /// Detail card for one reward; created per build and disposed in ReleaseUI.
    /// </summary>
    private RewardItemPreview rewardPreview;
    /// <summary>
    /// True between Show and Hide; most reward preview paths and the Escape handling check it.
    /// </summary>
    private bool isVisible;
    /// <summary>
    /// Signature from CurrentDataSignature last applied by Toggle; null makes the next Toggle
    /// re-read the data.
    /// </summary>
    private string appliedSignature;

    // Tracked calendar state
    private int currentWeekDay;
    /// <summary>
    /// Day paid by the latest claim, 0 otherwise; drives the just-claimed highlight and is reset by
    /// SyncFromDailyLoginData.
    /// </summary>
    private int lastClaimedWeekDay;
    /// <summary>
    /// Completed weeks counted from 0; shown as Week n+1.
    /// </summary>
    private int totalWeeksCompleted;
    /// <summary>
    /// Drives milestone progress and picks most banner texts, while several banners print
    /// totalStreakDays instead.
    /// </summary>
    private int consecutiveStreak;
    private int totalStreakDays;
    /// <summary>
    /// Milestone claim flags for slots 1 to 3, shown by the 10-, 20- and 35-day boxes.
    /// </summary>
    private bool milestone1Claimed;
    private bool milestone2Claimed;
    private bool milestone3Claimed;
    /// <summary>
    /// Claim-only flags for the banner: set by ShowRewardClaimed and cleared by
    /// SyncFromDailyLoginData.
    /// </summary>
    private bool streakWasLost;
    private bool streakProtectionWasUsed;
    private bool cycleWasCompleted;
    private int previousStreakValue;
    /// <summary>
    /// Derived from vipTier: true for any tier above None.
    /// </summary>
    private bool isVIP;
    private VipTier vipTier;
    private Coroutine confettiCoroutine;
    /// <summary>
    /// Last safe rectangle and viewport applied; rewardViewport.x stays 0 until the first
    /// ApplyDailyRewardsSafeArea call, which LayoutPcPresentation and OnDailyRewardsGeometry test
    /// for.
    /// </summary>
    private Rect rewardSafeArea;
    private Vector2 rewardViewport;
    private VisualElement dailyCloseHeader;
    /// <summary>
    /// One-shot scheduled layout of the close cross and the reward info button; non-null while
    /// queued, so repeated requests collapse into one run.
    /// </summary>
    private IVisualElementScheduledItem dailyCloseLayout;

    /// <summary>
    /// Named elements of the cloned tree that remain under root after regrouping;
    /// EnsureCurrentCalendar rebuilds when any of them is detached or root was replaced.
    /// </summary>
    private VisualElement[] calendarBindings = Array.Empty<VisualElement>();
    /// <summary>
    /// Per-day arrays, index 0 for day 1, filled by name queries in InitializeUI; an entry is null
    /// when no element with that name exists.
    /// </summary>
    private VisualElement[] dayCards = new VisualElement[7];
    private VisualElement[] iconContainers = new VisualElement[7];
    private VisualElement[] vipIconContainers = new VisualElement[7];
    private Label[] statusIcons = new Label[7];
    private Label[] rewardLabels = new Label[7];
    private Label[] vipBonusLabels = new Label[7];
    private Label[] dayNumberLabels = new Label[7];
    private Label[] itemNameLabels = new Label[7];
    private Label[] vipItemNameLabels = new Label[7];
    /// <summary>
    /// On PC these entries are set to null after the badges are removed.
    /// </summary>
    private Label[] vipExclusiveBadges = new Label[7];
    /// <summary>
    /// Reward set id, always at least 1, changed only through SetRewardSet.
    /// </summary>
    private int activeRewardSetId = 1;
    private string vipTierName = "";
    /// <summary>
    /// Screen density override for LayoutDailyClose when 0 or above; at -1 Screen.dpi is used on
    /// phone.
    /// </summary>
    private float _captureDpi = -1f;

    /// <summary>
    /// confettiCount particles are spawned per burst and also size the per-particle speed, drift
    /// and rotation arrays.
    /// </summary>
    [Header("Settings")]
    [Tooltip("Number of confetti particles to spawn on milestone")]
    public int confettiCount = 50;
    [Tooltip("Duration of confetti animation in seconds")]
    public float confettiDuration = 3.5f;

    // ==================== Controller Methods ====================
    // The window is kept built while folded; only its display changes.
    // Toggle/Show/Hide are the entry points.

    private static DailyLoginUIController keptInstance;
    /// <summary>
    /// Set by the first Show of a build and cleared on release; once set, Hide folds through
    /// KeptWindow.Hide instead of setting display to none. keptInstance, set at the end of
    /// InitializeUI and cleared in ReleaseUI, is the controller IsBuilt reads.
    /// </summary>
    private bool keptOnce;

    /// <summary>
    /// Shows the daily calendar using tracked state from the server's claim response.
    /// </summary>
    /// <param name="claimedWeekDay">The calendar day just paid (0 when nothing
    /// paid).</param>
    /// <param name="playerVipTier">The player's authoritative VIP tier.</param>
    public void ShowRewardClaimed(
        int claimedWeekDay, int weekDay, int weeksCompleted, int streak,
        int totalStreak, int streakMilestoneClaimed,
        bool m1Claimed, bool m2Claimed, bool m3Claimed, int playerVipTier,
        bool streakLost, bool streakProtectionUsed, bool streakCycleComplete,
        int previousStreak, int rewardSetId)
    {
        // Claim values replace the tracked state wholesale; SetRewardSet may close an open item
        // card if the set changes.
        currentWeekDay = weekDay;
        lastClaimedWeekDay = claimedWeekDay;
        totalWeeksCompleted = weeksCompleted;
        consecutiveStreak = streak;
        totalStreakDays = totalStreak;
        SetRewardSet(rewardSetId);
        milestone1Claimed = m1Claimed;
        milestone2Claimed = m2Claimed;
        milestone3Claimed = m3Claimed;
        streakWasLost = streakLost;
        streakProtectionWasUsed = streakProtectionUsed;
        cycleWasCompleted = streakCycleComplete;
        previousStreakValue = previousStreak;
        // The server's integer is cast to the tier; anything above 0 counts as VIP.
        vipTier = (VipTier)playerVipTier;
        isVIP = (int)vipTier > 0;
        vipTierName = GetVipTierDisplayName(vipTier);
        // Icons are reloaded because the reward set may have changed with this claim.
        LoadRewardIcons();
        // Clears the signature so a later Toggle re-reads _dailyLoginData instead of keeping this
        // claim view.
        appliedSignature = null;
        UpdateUI();
        _localization.Refresh();
        // Show may rebuild a replaced tree, and in that case it fills the new tree again from the
        // state stored above.
        Show();
        // Confetti plays only when a milestone slot was crossed, that slot exists in
        // DailyLoginConfig.StreakMilestones and the player's tier meets its requirement; e.g. a
        // slot needing Platinum crossed by a Gold player stays silent.
        if (streakMilestoneClaimed > 0 &&
            DailyLoginConfig.StreakMilestones.TryGetValue(streakMilestoneClaimed, out DailyLoginConfig.StreakMilestone crossed) &&
            (int)vipTier >= (int)crossed.requiredVipTier)
        {
            PlayConfettiAnimation();
        }
    }

    /// <summary>
    /// True while the presenter still owes the player a window, a notice or
    /// the calendar tour.
    /// </summary>
    public bool RewardPresentationPending => _pendingRewardWindow != null ||
        _pendingRewardNotice != null || _tourCalendarPending;

    /// <summary>
    /// Asks for the calendar tour once the screen clears, unless it was shown before.
    /// </summary>
    public void QueueTourCalendar(PlayerGeneral player)
    {
        // No player, or a tour already completed, queues nothing.
        if (player == null || player.HasCompletedTutorial("tutorial_calendar_shown"))
        {
            return;
        }
        _rewardOwner = player;
        _rewardQuests = player.GetComponent<PlayerQuestInfo>();
        // PresentPendingReward runs now and again on every Update until the tour opens or is
        // dropped.
        _tourCalendarPending = true;
        PresentPendingReward();
    }

    /// <summary>
    /// The once-only decision of the calendar tour: a tour already shown
    /// drops the pending mark; otherwise it fires the first moment the screen
    /// is clear and no quest guidance is showing. Pure so the rule can be tested.
    /// </summary>
    internal static bool TourCalendarOpensNow(ref System.Boolean pending, System.Boolean shownBefore, System.Boolean screenClear, System.Boolean stepShown)
    {
        // shownBefore clears the flag and returns false. Otherwise it returns true once, clearing
        // the flag, when pending, screen clear and no step shown; every other case returns false
        // and leaves pending as it was. E.g. pending, clear, step shown gives false and still
        // pending.
        if (shownBefore)
        {
            pending = false;
        }
        if (!pending || !screenClear || stepShown)
        {
            return false;
        }
        pending = false;
        return true;
    }


    /// <summary>
    /// Queues a reward window to be shown once the screen is clear.
    /// </summary>
    public void QueueRewardWindow(PlayerGeneral player, System.Action show,
        Func<string> guidedNotice = null)
    {
        // Nothing is queued without a player or a window action.
        if (player == null || show == null)
        {
            return;
        }
        _rewardOwner = player;
        _rewardQuests = player.GetComponent<PlayerQuestInfo>();
        // Overwrites any earlier window and drops any queued notice, since the window takes its
        // place.
        _pendingRewardWindow = show;
        _pendingRewardNotice = null;
        // The guided notice may be null, in which case the window always waits for
        // RewardWindowClear.
        _guidedRewardNotice = guidedNotice;
        PresentPendingReward();
    }

    /// <summary>
    /// Queues the chat and toast notice for a claim that paid something.
    /// </summary>
    public void QueueRewardNotice(PlayerGeneral player, int claimedWeekDay,
        int playerVipTier, int rewardSetId)
    {
        // Claims that pay nothing queue no notice.
        if (player == null || !PaysReward(claimedWeekDay, playerVipTier, rewardSetId))
        {
            return;
        }
        _rewardOwner = player;
        _rewardQuests = player.GetComponent<PlayerQuestInfo>();
        // The text is built at delivery time, from the values captured here.
        _pendingRewardNotice = () => RewardNoticeText(claimedWeekDay,
            playerVipTier, rewardSetId);
        // A new notice captures its tutorial step afresh in StepHoldsNotice.
        _noticeStep = null;
        PresentPendingReward();
    }

    /// <summary>
    /// True when the calendar and its reward window may open right now: loaded,
    /// out of combat, alive, no shared popup and no tutorial prompt needing input.
    /// </summary>
    public static bool RewardWindowClear(PlayerGeneral player)
    {
        // Includes the notice conditions, so a null player gives false here too before IsInCombat
        // is read.
        if (!RewardNoticeClear(player) || player.IsInCombat)
        {
            return false;
        }
        ObjectHelper helper = player.ObjectHelper;
        PlayerStats stats = player.GetComponent<PlayerStats>();
        // Missing PlayerStats or HP at or below zero counts as not clear.
        if (stats == null || stats.CurrentHP <= 0f)
        {
            return false;
        }
        SharedPopupController popup = helper.GetComponent<SharedPopupController>();
        if (popup != null && popup.IsShown)
        {
            return false;
        }
        // A tutorial popup that does not require input does not block the window.
        return helper.tutorialPopup == null || !helper.tutorialPopup.RequiresInput;
    }

    /// <summary>
    /// True when a reward notice may be spoken now: the server load has finished
    /// and the front-door loading screen is gone.
    /// </summary>
    public static bool RewardNoticeClear(PlayerGeneral player)
    {
        // Clear means an ObjectHelper exists, server_load_finish is set and the FrontDoorLoad
        // screen is not visible.
        ObjectHelper helper = player != null ? player.ObjectHelper : null;
        return helper != null && player.server_load_finish &&
            !FrontDoorLoad.Get(helper).Visible;
    }

    /// <summary>
    /// Whether the claim just made paid anything the notice would need to report.
    /// </summary>
    public static bool PaysReward(int claimedWeekDay, int playerVipTier,
        int rewardSetId)
    {
        // Day 0, or a day missing from the chosen set, pays nothing.
        if (claimedWeekDay <= 0 ||
            !DailyLoginConfig.GetWeeklyRewardSet(rewardSetId).TryGetValue(
                claimedWeekDay, out DailyLoginConfig.DailyReward reward))
        {
            return false;
        }
        // The main item pays anyone; the VIP item pays only from tier 1. E.g. a VIP-only day
        // (itemId 0) with tier 0 gives false.
        return reward.itemId > 0 || (playerVipTier >= 1 && reward.vipItemId > 0);
    }

    /// <summary>
    /// The notice sentence itself: what this claim actually delivered.
    /// </summary>
    public static string RewardNoticeText(int claimedWeekDay, int playerVipTier,
        int rewardSetId)
    {
        // Main name first, then the VIP name for tier 1 or above; e.g. Daily reward: A x3, B.
        List<string> names = new List<string>(2);
        if (DailyLoginConfig.GetWeeklyRewardSet(rewardSetId).TryGetValue(
            claimedWeekDay, out DailyLoginConfig.DailyReward reward))
        {
            AddRewardName(names, reward.itemId, reward.itemIsMaterial,
                reward.itemQuantity);
            if (playerVipTier >= 1)
            {
                AddRewardName(names, reward.vipItemId, reward.vipItemIsMaterial,
                    reward.vipItemQuantity);
            }
        }
        // Plain sentence when the day is missing from the set or no name resolved.
        if (names.Count == 0)
        {
            return ArmoryLocalizationHelper.LocalizeWithFallback(
                "ui.daily.notice.received.plain",
                "Daily reward received.");
        }
        return string.Format(
            ArmoryLocalizationHelper.LocalizeWithFallback(
                "ui.daily.notice.received",
                "Daily reward: {0}."),
            string.Join(", ", names));
    }

    private static void AddRewardName(List<string> names, int id,
        bool isMaterial, int quantity)
    {
        // Id 0 or below marks an empty slot, such as the main item of a VIP-only day.
        if (id <= 0)
        {
            return;
        }
        // A notice-specific name wins; otherwise the catalog name is used.
        string key = "ui.daily.notice." + RewardNameKey(id, isMaterial);
        // A missing notice key falls through to the catalog name below.
        string name = ArmoryLocalizationHelper.LocalizeWithFallback(key, null);
        if (string.IsNullOrEmpty(name))
        {
            name = RewardName(id, isMaterial);
        }
        // Rewards with no name at all are left out rather than shown blank.
        if (string.IsNullOrEmpty(name))
        {
            return;
        }
        // A quantity of 1 or less prints the bare name.
        names.Add(quantity > 1 ? name + " x" + quantity : name);
    }

    /// <summary>
    /// True while the notice must wait for the tutorial step it was queued
    /// under. While the tutorial step cannot be read yet, the notice waits too.
    /// </summary>
    private bool StepHoldsNotice(PlayerGeneral player)
    {
        // Reads the current guidance id and whether the step can be known yet, then defers to the
        // static rule with the captured step.
        TutorialPopupController popup = player.ObjectHelper.tutorialPopup;
        PlayerQuestInfo quests = _rewardQuests;
        // The step counts as unknown while the harbour tour is needed and either the tutorial
        // progress or the quest log has not been restored yet.
        bool stepUnknown = TutorialPopupController.NeedsHarbourTour(player) &&
            (player._tutorialProgress?.IsRestored != true ||
            quests == null || !quests.HasRestoredQuestLog);
        return StepHoldsNotice(popup != null ? popup.GuidanceId : null, stepUnknown,
            ref _noticeStep);
    }

    /// <summary>
    /// Holds a notice while the tutorial stays on the step seen when it was first checked. E.g.
    /// first seen on step A: held while the step is A, released when it becomes B or no step shows.
    /// With no step shown and nothing captured, it waits only while the step is unknown.
    /// </summary>
    internal static bool StepHoldsNotice(string currentStep, bool stepUnknown, ref string heldStep)
    {
        // No guidance shows: release, unless the step cannot be read yet and none was captured.
        if (currentStep == null)
        {
            return stepUnknown && heldStep == null;
        }
        // The first step seen is remembered for this notice.
        if (heldStep == null)
        {
            heldStep = currentStep;
        }
        return currentStep == heldStep;
    }

    /// <summary>
    /// Polled on every Update and called from each Queue method. Order: guided swap, notice,
    /// window, tour; the tour checks afterwards whether anything is still pending, so it always
    /// comes last.
    /// </summary>
    private void PresentPendingReward()
    {
        if (!RewardPresentationPending)
        {
            return;
        }
        // An owner that was destroyed or never set drops everything pending.
        if (_rewardOwner == null)
        {
            _pendingRewardWindow = null;
            _pendingRewardNotice = null;
            _guidedRewardNotice = null;
            _tourCalendarPending = false;
            return;
        }
        // During the guided start the reward window gives way to its guided
        // notice instead of waiting behind the tutorial.
        if (_pendingRewardWindow != null && _guidedRewardNotice != null &&
            RewardNoticeClear(_rewardOwner) &&
            TutorialPopupController.InGuidedStart(_rewardOwner))
        {
            _pendingRewardWindow = null;
            _pendingRewardNotice = _guidedRewardNotice;
            _guidedRewardNotice = null;
            _noticeStep = null;
        }
        // Delivered once the load is done and the captured tutorial step no longer holds it.
        if (_pendingRewardNotice != null && RewardNoticeClear(_rewardOwner) &&
            !StepHoldsNotice(_rewardOwner))
        {
            // Cleared before delivery, so each notice is sent once.
            Func<string> text = _pendingRewardNotice;
            _pendingRewardNotice = null;
            ObjectHelper helper = _rewardOwner.ObjectHelper;
            if (helper.IRC_engine != null)
            {
                // Injected into chat as a system line.
                helper.IRC_engine.injectChat_text(text(), "System", "system");
            }
            if (helper.NotificationHandler != null)
            {
                // The timed notification receives the delegate itself rather than a fixed string.
                helper.NotificationHandler.UpdateLocalizedInfoTimed(text, REWARD_NOTICE_SECONDS);
            }
        }
        // A window not yet clear stays queued for the next Update.
        if (_pendingRewardWindow != null && RewardWindowClear(_rewardOwner))
        {
            System.Action show = _pendingRewardWindow;
            _pendingRewardWindow = null;
            show();
        }
        if (_tourCalendarPending)
        {
            // The tour opens only once nothing else is pending, the screen is
            // clear and no quest guidance is showing.
            TutorialPopupController popup = _rewardOwner.ObjectHelper != null ? _rewardOwner.ObjectHelper.tutorialPopup : null;
            // Clear only when neither a window nor a notice is still waiting and RewardWindowClear
            // holds.
            bool screenClear = _pendingRewardWindow == null && _pendingRewardNotice == null && RewardWindowClear(_rewardOwner);
            bool anyStepShown = popup != null && popup.HasQuestGuidance;
            if (TourCalendarOpensNow(ref _tourCalendarPending, _rewardOwner.HasCompletedTutorial("tutorial_calendar_shown"), screenClear, anyStepShown))
            {
                // Toggle rather than Show, so the data signature is checked and the calendar
                // refreshed before it opens.
                if (!isVisible)
                {
                    Toggle();
                }
                // Marked complete as it opens, so later checks find it shown before and drop any
                // new request.
                _rewardOwner.MarkTutorialComplete("tutorial_calendar_shown");
            }
        }
    }

    /// <summary>
    /// Awake method for component initialization via MonoBehaviour lifecycle.
    /// </summary>
    private void Awake()
    {
        // Auto-find references if not set
        if (uiDocument == null)
        {
            // Falls back to a UIDocument on the same GameObject.
            uiDocument = GetComponent<UIDocument>();
        }

        if (uiDocument != null)
        {
            // Draw beneath the other shared windows.
            uiDocument.sortingOrder = -10;
        }

        // Initialize UI if we have the necessary components
        if (dailyLoginAsset != null && uiDocument != null)
        {
            // Building needs both the asset and the document.
            InitializeUI();
        }
        else
        {
            Debug.LogWarning("[WARNING][DailyLoginUI] Missing UIDocument or dailyLoginAsset reference!");
        }
    }

    /// <summary>
    /// Full build, also used as a rebuild by EnsureCurrentCalendar: releases the previous build,
    /// clones the UXML into a cleared root, looks up elements, binds static texts, regroups for PC
    /// or phone, loads icons, then hides and registers as keptInstance.
    /// </summary>
    private void InitializeUI()
    {
        // Releasing first keeps handlers and event subscriptions of a previous build from being
        // doubled.
        ReleaseUI();
        // Get root visual element from UIDocument
        root = uiDocument.rootVisualElement;
        root.Clear();

        // Clone the visual tree
        dailyLoginAsset.CloneTree(root);

        // Snapshot of every named element before regrouping; it is filtered against root at the
        // end of the build.
        calendarBindings = root.Query<VisualElement>()
            .ToList().Where(element => !string.IsNullOrEmpty(element.name))
            .ToArray();
        PanelWindowSizing.HeaderIdentity(
            root.Q<Label>(className: "dailylogin-title"), "DailyRewards");
        _localization = new Assets.SimpleLocalization.LocalizedVisualTree(
            root, RefreshDailyText);
        // Reward slots reload whenever ItemsUiFlags.DetailedSlotsChanged fires; the handler is
        // removed in ReleaseUI.
        ItemsUiFlags.DetailedSlotsChanged += RefreshRewardSlots;

        // Get ObjectHelper reference
        if (objectHelper == null)
        {
            objectHelper = FindFirstObjectByType<ObjectHelper>();
        }

        // Query main UI elements
        overlay = root.Q<VisualElement>("overlay");
        container = root.Q<VisualElement>("container");
        // The card is created before any handler looks it up under Items/Card below.
        rewardPreview = new RewardItemPreview(overlay, container);
        VisualElement rewardInfo = overlay.Q("Items/Card");
        // A change in the card's size re-applies the touch size of its info button.
        rewardInfo.RegisterCallback<GeometryChangedEvent>(_ =>
            LayoutRewardInfo());
        BindDesktopRewardPreview(rewardInfo);

        // Query header elements
        weekDayLabel = root.Q<Label>("weekday-value");
        weeksCompletedLabel = root.Q<Label>("weeks-completed");
        streakValueLabel = root.Q<Label>("streak-value");
        closeButton = root.Q<Button>("close-button");
        dailyCloseHeader = root.Q("header");
        // Header and container size changes re-run the close layout; both are unregistered in
        // RemoveDailyCloseLayout.
        dailyCloseHeader?.RegisterCallback<GeometryChangedEvent>(OnDailyCloseGeometry);
        container?.RegisterCallback<GeometryChangedEvent>(OnDailyCloseGeometry);

        // Query status banner elements
        statusBannerContainer = root.Q<VisualElement>("status-banner-container");
        statusBannerText = root.Q<Label>("status-banner-text");

        // Query confetti container
        confettiContainer = root.Q<VisualElement>("confetti-container");

        // Query streak milestone elements
        milestone10Box = root.Q<VisualElement>("milestone-10");
        milestone20Box = root.Q<VisualElement>("milestone-20");
        milestone35Box = root.Q<VisualElement>("milestone-35");

        // Query streak status labels
        milestone10Status = root.Q<Label>("milestone-10-status");
        milestone20Status = root.Q<Label>("milestone-20-status");
        milestone35Status = root.Q<Label>("milestone-35-status");

        // Query streak progress bar elements
        milestone10Progress = root.Q<VisualElement>("milestone-10-progress");
        milestone20Progress = root.Q<VisualElement>("milestone-20-progress");
        milestone35Progress = root.Q<VisualElement>("milestone-35-progress");

        // Query streak icon containers
        milestone10Icon = root.Q<VisualElement>("milestone-10-icon");
        milestone20Icon = root.Q<VisualElement>("milestone-20-icon");
        milestone35Icon = root.Q<VisualElement>("milestone-35-icon");

        // Query streak reward labels
        milestone10RewardLabel = root.Q<Label>("milestone-10-reward");
        milestone20RewardLabel = root.Q<Label>("milestone-20-reward");
        milestone35RewardLabel = root.Q<Label>("milestone-35-reward");

        // Each milestone box opens the reward stored on its icon.
        BindRewardPreview(milestone10Box, milestone10Icon);
        BindRewardPreview(milestone20Box, milestone20Icon);
        BindRewardPreview(milestone35Box, milestone35Icon);

        // Query weekly reward calendar elements (Week 1: Days 1-7)
        for (int i = 0; i < 7; i++)
        {
            int dayNum = i + 1;
            dayCards[i] = root.Q<VisualElement>($"day-{dayNum}");
            iconContainers[i] = root.Q<VisualElement>($"icon-{dayNum}");
            vipIconContainers[i] = root.Q<VisualElement>($"vip-icon-{dayNum}");
            // Day icons are both target and source of their own preview.
            BindRewardPreview(iconContainers[i], iconContainers[i]);
            BindRewardPreview(vipIconContainers[i], vipIconContainers[i]);
            statusIcons[i] = root.Q<Label>($"status-{dayNum}");
            rewardLabels[i] = root.Q<Label>($"reward-{dayNum}");
            vipBonusLabels[i] = root.Q<Label>($"vip-bonus-{dayNum}");
            dayNumberLabels[i] = root.Q<Label>($"day-label-{dayNum}");
            itemNameLabels[i] = root.Q<Label>($"item-name-{dayNum}");
            vipItemNameLabels[i] = root.Q<Label>($"vip-item-name-{dayNum}");
            vipExclusiveBadges[i] = root.Q<Label>($"vip-exclusive-{dayNum}");
        }

        // Localize static text elements
        _localization.Bind(
            root.Q<TextElement>("title"),
            "ui.daily.daily.login.rewards", "Daily Login Rewards");
        _localization.Bind(
            root.Q<TextElement>("daily-caption-1"),
            "ui.daily.weekly.calendar",
            "Weekly Calendar");
        _localization.Bind(
            root.Q<TextElement>("weekly-description"),
            "ui.daily.claim.daily.rewards.and.build.your.streak.vip.members.get.bonus.items.every.day.gold.vip.unlocks.the",
            " Claim daily rewards and build your streak! VIP members get BONUS items every day! Gold VIP+ unlocks the 10-day milestone, Platinum VIP unlocks the 20-day milestone!");
        // Only days 5 to 7 get the SILVER VIP+ text here; UpdateDayCards binds the badge again for
        // whichever days are VIP-only in the active set.
        _localization.Bind(
            root.Q<TextElement>("vip-exclusive-5"),
            "ui.daily.silver.vip", "SILVER VIP+");
        _localization.Bind(
            root.Q<TextElement>("vip-exclusive-6"),
            "ui.daily.silver.vip", "SILVER VIP+");
        _localization.Bind(
            root.Q<TextElement>("vip-exclusive-7"),
            "ui.daily.silver.vip", "SILVER VIP+");
        _localization.Bind(
            root.Q<TextElement>("daily-caption-2"),
            "ui.daily.streak.milestones",
            "Streak Milestones");
        _localization.Bind(
            root.Q<TextElement>("daily-caption-3"),
            "ui.daily.login.daily.to.unlock",
            "Login daily to unlock!");
        _localization.Bind(
            root.Q<TextElement>("streak-description"),
            "ui.daily.keep.your.login.streak.alive.missing.a.day.resets.your.progress.gold.vip.unlocks.the.pet.skin.at.10",
            " Keep your login streak alive! Miss two full UTC days and your streak resets. Gold VIP+ unlocks the Pet Skin at 10 days, Platinum VIP unlocks the Weapon Skin at 20 days! 35-day milestone is free for everyone!");
        _localization.Bind(
            root.Q<TextElement>("daily-caption-4"),
            "ui.daily.10.days", " 10 Days");
        // The 10-day name is taken from the milestone config through MilestoneRewardName, with Pet
        // Box as the fallback.
        _localization.Bind(
            root.Q<TextElement>("milestone-10-reward"),
            () => MilestoneRewardName(1, "Pet Box"));
        _localization.Bind(
            root.Q<TextElement>("daily-caption-5"),
            "ui.daily.gold.vip", "GOLD VIP+");
        _localization.Bind(
            root.Q<TextElement>("daily-caption-6"),
            "ui.daily.20.days", " 20 Days");
        _localization.Bind(
            root.Q<TextElement>("milestone-20-reward"),
            "ui.daily.weapon.skin.box",
            "Weapon Skin Box");
        _localization.Bind(
            root.Q<TextElement>("daily-caption-7"),
            "ui.daily.platinum.vip",
            "PLATINUM VIP");
        _localization.Bind(
            root.Q<TextElement>("daily-caption-8"),
            "ui.daily.35.days", " 35 Days");
        _localization.Bind(
            root.Q<TextElement>("milestone-35-reward"),
            "ui.daily.body.skin.box",
            "Body Skin Box");

        // Exactly one of the two does any work, chosen by UsesPcPresentation.
        PreparePcPresentation();
        PreparePhonePresentation();

        // Load sprite-based reward icons from inventory database
        LoadRewardIcons();

        // Bind close button
        if (closeButton != null)
        {
            closeButton.clicked += Hide;
        }
        // Root size changes re-apply the safe rectangle, which in turn lays out the PC view and
        // the close cross.
        root.RegisterCallback<GeometryChangedEvent>(OnDailyRewardsGeometry);

        // On PC this also runs the first PC layout pass; on phone only the close cross is laid
        // out.
        ApplyV3Skin();
        // Drops snapshot entries removed during regrouping, such as the PC VIP badges, so
        // EnsureCurrentCalendar does not see them as detached and rebuild on every call.
        calendarBindings = calendarBindings
            .Where(element => root.Contains(element)).ToArray();
        Hide(); // Start hidden
        // Set after Hide, so IsBuilt sees a finished build.
        keptInstance = this;
    }

    /// <summary>
    /// Full release, used before a rebuild and on permanent teardown (OnDestroy).
    /// </summary>
    private void ReleaseUI()
    {
        // Hide runs while the overlay is still referenced, closing any card and stopping confetti.
        Hide();
        keptOnce = false;
        // Forget the shown state so the next open re-reads the data.
        appliedSignature = null;
        if (keptInstance == this)
        {
            keptInstance = null;
        }
        // Stops the queued close layout and the header and container geometry handlers.
        RemoveDailyCloseLayout();
        ReleaseMood();
        pcCaptions.Clear();
        pcTextFits.Clear();
        // Disposing the localization tree ends all text bindings of this build.
        _localization?.Dispose();
        ItemsUiFlags.DetailedSlotsChanged -= RefreshRewardSlots;
        if (closeButton != null)
        {
            closeButton.clicked -= Hide;
        }
        root?.UnregisterCallback<GeometryChangedEvent>(OnDailyRewardsGeometry);
        // The trickle-down handlers must be removed with the same TrickleDown phase they were
        // registered with.
        overlay?.UnregisterCallback<KeyDownEvent>(OnRewardEscape, TrickleDown.TrickleDown);
        overlay?.UnregisterCallback<PointerDownEvent>(OnRewardPointerDown, TrickleDown.TrickleDown);
        // The card is disposed and its reference cleared, so OpenRewardPreview and
        // LayoutRewardInfo find no open card.
        rewardPreview?.Dispose();
        rewardPreview = null;
        calendarBindings = Array.Empty<VisualElement>();
    }

    private void EnsureCurrentCalendar()
    {
        // Without a document or asset there is nothing to build.
        if (uiDocument == null || dailyLoginAsset == null ||
            uiDocument.rootVisualElement == null)
        {
            return;
        }
        // The current tree is kept only when root is the document's root, the overlay exists and
        // every recorded named element is still attached.
        if (root == uiDocument.rootVisualElement && overlay != null &&
            calendarBindings.Length > 0 && calendarBindings.All(element => root.Contains(element)))
        {
            return;
        }
        // The document tree was replaced under this component, so rebuild it.
        InitializeUI();
        // The new tree is filled from the tracked state and its bound texts refreshed.
        UpdateUI();
        _localization.Refresh();
    }

    // ==================== Weekly Reward Calendar Methods ====================

    /// <summary>
    /// Groups the streak section for the phone layout and adds the reset note.
    /// </summary>
    private void PreparePhonePresentation()
    {
        // Phone only; the PC layout groups these sections itself.
        if (UsesPcPresentation)
        {
            return;
        }
        VisualElement milestones = container.Q(
            className: "streak-section-header");
        VisualElement streak = new VisualElement
        {
            name = "dr-phone-streak"
        };
        streak.AddToClassList("dr-phone-streak");
        // A wrapper takes the header's position, then the header, description and milestone row
        // move into it, and the reset note is inserted right after the wrapper.
        container.Insert(container.IndexOf(milestones), streak);
        streak.Add(milestones);
        streak.Add(container.Q<Label>("streak-description"));
        streak.Add(container.Q(className: "milestones-container"));
        Label reset = LocalizedLabel(() =>
            ArmoryLocalizationHelper.LocalizeWithFallback(
                "ui.daily.miss.two.full.utc.days.and.your.streak.resets",
                "Miss two full UTC days and your streak resets."));
        reset.name = "dr-phone-reset";
        reset.AddToClassList("dr-phone-reset");
        container.Insert(container.IndexOf(streak) + 1, reset);
    }

    private void OnDailyRewardsGeometry(GeometryChangedEvent evt)
    {
        // Screen rendering uses the screen's safe rectangle; render-texture rendering keeps the
        // last recorded rectangle only when the texture size equals the recorded viewport, and
        // otherwise uses the whole texture.
        RenderTexture target = uiDocument.panelSettings.targetTexture;
        if (target == null)
        {
            ApplyDailyRewardsSafeArea(Screen.safeArea,
                new Vector2(Screen.width, Screen.height));
            return;
        }
        Vector2 viewport = new Vector2(target.width, target.height);
        Rect area = rewardViewport == viewport
            ? rewardSafeArea
            : new Rect(0f, 0f, viewport.x, viewport.y);
        ApplyDailyRewardsSafeArea(area, viewport);
    }

    /// <summary>
    /// Sizes the close cross in the header. The measurement lives in
    /// InventoryPresentation and PanelWindowSizing; this site gathers its readings.
    /// </summary>
    private void LayoutDailyClose()
    {
        if (closeButton == null || dailyCloseHeader == null)
        {
            return;
        }
        // The viewport is the screen, or the render texture the panel draws into.
        RenderTexture target = uiDocument.panelSettings.targetTexture;
        Vector2 viewport = target == null
            ? new Vector2(Screen.width, Screen.height)
            : new Vector2(target.width, target.height);
        Rect rootBounds = root.worldBound;
        Vector3 parentScale = closeButton.parent.worldTransform.lossyScale;
        // World units per viewport pixel on each axis; e.g. a 1920-wide viewport over a 960-wide
        // root with parent scale 1 gives 2. The smaller axis is used, or 0 when either value is
        // not finite and positive.
        float horizontal = viewport.x / rootBounds.width * Mathf.Abs(parentScale.x);
        float vertical = viewport.y / rootBounds.height * Mathf.Abs(parentScale.y);
        float worldPerPixel = ValidDailyCloseScale(horizontal) &&
            ValidDailyCloseScale(vertical)
            ? Mathf.Min(horizontal, vertical)
            : 0f;
        // Screen density is used only on phone.
        float density = UiScale.Phone
            ? _captureDpi >= 0f ? _captureDpi : Screen.dpi
            : 0f;
        if (!ValidDailyCloseScale(density))
        {
            density = 0f;
        }
        // InventoryPresentation.LayoutClose sizes the button from these readings and returns the
        // font scale passed to the header below.
        float fontScale = InventoryPresentation.LayoutClose(closeButton, worldPerPixel, density, 52);
        closeButton.style.position = Position.Relative;
        // Offsets are reset to auto with relative positioning, so the cross sits in the header's
        // flow.
        closeButton.style.left = closeButton.style.right = closeButton.style.top = closeButton.style.bottom = StyleKeyword.Auto;
        closeButton.tooltip = ArmoryLocalizationHelper.LocalizeWithFallback(
                "ui.daily.close", "Close");
        // PC leaves the header height to the stylesheet; phone sets it to auto.
        dailyCloseHeader.style.height = UsesPcPresentation
            ? new StyleLength(StyleKeyword.Null)
            : new StyleLength(StyleKeyword.Auto);
        PanelWindowSizing.Header(dailyCloseHeader, fontScale);
    }

    /// <summary>
    /// Accepts finite positive values only; 0, negatives, NaN and infinity are rejected.
    /// </summary>
    private static bool ValidDailyCloseScale(float value)
    {
        return value > 0f && !float.IsNaN(value) && !float.IsInfinity(value);
    }

    private void OnDailyCloseGeometry(GeometryChangedEvent evt)
    {
        LayoutDailyClose();
    }

    /// <summary>
    /// Coalesces requests: while a run is queued further calls do nothing, and the run clears the
    /// handle before laying out.
    /// </summary>
    private void RequestDailyCloseLayout()
    {
        if (root == null || dailyCloseLayout != null) return;
        dailyCloseLayout = root.schedule.Execute(() => { dailyCloseLayout = null; LayoutDailyClose(); LayoutRewardInfo(); });
    }

    /// <summary>
    /// Pauses any queued run and removes both geometry handlers registered in InitializeUI.
    /// </summary>
    private void RemoveDailyCloseLayout()
    {
        dailyCloseLayout?.Pause();
        dailyCloseLayout = null;
        dailyCloseHeader?.UnregisterCallback<GeometryChangedEvent>(OnDailyCloseGeometry);
        container?.UnregisterCallback<GeometryChangedEvent>(OnDailyCloseGeometry);
    }

    public void ApplyDailyRewardsSafeArea(Rect safe, Vector2 viewport)
    {
        // A zero or invalid viewport would break the height ratio below, so it is ignored.
        if (overlay == null || !ValidDailyCloseScale(viewport.x) ||
            !ValidDailyCloseScale(viewport.y))
        {
            return;
        }
        rewardSafeArea = safe;
        rewardViewport = viewport;
        ItemsWindowController.ApplySafeArea(overlay, safe, viewport);
        // Root height scaled by the safe share of the viewport; e.g. root 1200 with safe height
        // 900 of 1000 gives 1080, not compact, while 800 of 1000 gives 960, compact. Compact
        // applies only to the phone layout.
        float usableHeight = root.resolvedStyle.height * safe.height /
            viewport.y;
        overlay.EnableInClassList("dailylogin-compact",
            !UsesPcPresentation && usableHeight < 1050f);
        // PC re-runs its full layout for the new rectangle.
        if (UsesPcPresentation)
        {
            LayoutPcPresentation();
        }
        LayoutDailyClose();
        RequestDailyCloseLayout();
    }

    /// <summary>
    /// Applied on every Show and once per build; the PC branch lays out the whole presentation.
    /// </summary>
    private void ApplyV3Skin()
    {
        if (UsesPcPresentation)
        {
            ApplyPcControls();
            return;
        }
        if (closeButton != null)
        {
            LayoutDailyClose();
        }
    }

    /// <summary>
    /// Shows the calendar without auto-applying any rewards (just shows status).
    /// Used when toggling the panel open.
    /// </summary>
    public void Show()
    {
        // A replaced document is rebuilt before showing.
        EnsureCurrentCalendar();
        if (overlay == null) return;
        ApplyV3Skin();

        // The close button takes focus only when the window actually opens.
        bool opened = !isVisible;
        // Set before the overlay is shown and before focus and mood handling, which check it.
        isVisible = true;
        overlay.style.display = DisplayStyle.Flex;
        // KeptWindow.Show is called on every Show, also when the window was already open.
        KeptWindow.Show(overlay);
        keptOnce = true;
        // Reward hosts become focusable only now that the calendar is showing.
        SetRewardFocusAvailable(true);
        if (opened && MenuTooltipHost.Wanted(UiScale.Phone))
        {
            closeButton?.Focus();
        }
        RequestDailyCloseLayout();
        // Each open asks for the mood state again, unless a request is already pending.
        RequestMood();
    }

    /// <summary>
    /// Folds the calendar away while keeping the whole tree.
    /// </summary>
    public void Hide()
    {
        // Once the overlay is released there is nothing to hide.
        if (overlay == null)
        {
            return;
        }
        // Any open card is closed with the calendar.
        HideItemPopup();

        isVisible = false;
        // Before the first Show of a build the overlay is simply set to none; after it, KeptWindow
        // does the folding.
        if (keptOnce)
        {
            KeptWindow.Hide(overlay);
        }
        else
        {
            overlay.style.display = DisplayStyle.None;
        }
        // Hidden hosts stop taking keyboard focus.
        SetRewardFocusAvailable(false);

        // Stop any running confetti animation
        if (confettiCoroutine != null)
        {
            StopCoroutine(confettiCoroutine);
            confettiCoroutine = null;
        }
        if (confettiContainer != null)
        {
            confettiContainer.Clear();
        }
    }

    /// <summary>
    /// Presents pending rewards and handles Escape while the calendar is open.
    /// </summary>
    private void Update()
    {
        // Pending rewards are retried on every frame, whether the calendar is open or not.
        PresentPendingReward();
        // An open item sheet closes first (unless its own handler already ran
        // this frame); otherwise Escape closes the calendar.
        if (isVisible && rewardEscapeFrame != Time.frameCount &&
            Input.GetKeyDown(KeyCode.Escape) &&
            MenuEscape.TryTakeEscape(this, EscapeLayer.Window))
        {
            // Escape closes an open card first; the next Escape closes the calendar.
            if (rewardPreview?.IsOpen == true)
            {
                HideItemPopup();
            }
            else
            {
                Hide();
            }
            // Resets the input state, so other GetKeyDown polls this frame do not also act on the
            // same Escape.
            Input.ResetInputAxes();
        }
    }

    /// <summary>
    /// Refreshes streak/weekday UI from _dailyLoginData while the window is open.
    /// </summary>
    public void RefreshFromDailyLoginData()
    {
        if (overlay == null)
        {
            return;
        }
        // A hidden calendar is not refreshed now, only marked stale.
        if (!isVisible)
        {
            // Nothing open to refresh. Drop the remembered state so the next
            // Toggle re-reads the current data.
            appliedSignature = null;
            return;
        }
        // Re-reads data and tier, redraws and re-resolves the bound texts.
        SyncFromDailyLoginData();
        CheckVIPTier();
        UpdateUI();
        _localization.Refresh();
    }

    /// <summary>
    /// Toggles the panel visibility.
    /// </summary>
    public void Toggle()
    {
        if (isVisible)
        {
            Hide();
        }
        else
        {
            // A replaced document is rebuilt before its signature is compared.
            EnsureCurrentCalendar();
            // Refresh only when the data changed since the last shown state.
            string signature = CurrentDataSignature();
            // A null signature (no data yet) always refreshes and stores null, so the next open
            // refreshes again.
            if (signature == null || signature != appliedSignature)
            {
                SyncFromDailyLoginData();
                CheckVIPTier();
                UpdateUI();
                _localization.Refresh();
                appliedSignature = signature;
            }
            Show();
        }
    }

    /// <summary>
    /// A signature of the daily login data and VIP plan, used to tell whether
    /// the calendar needs a refresh.
    /// </summary>
    private string CurrentDataSignature()
    {
        ObjectHelper helper = objectHelper != null ? objectHelper
            : FindFirstObjectByType<ObjectHelper>();
        DailyLoginData data = helper != null && helper.PlayerGeneral != null
            ? helper.PlayerGeneral._dailyLoginData : null;
        if (data == null)
        {
            return null;
        }
        string vip = helper.PlayerStats != null
            ? helper.PlayerStats.vip_sub_plan_name : "";
        // E.g. 3|1|10|17|1|True|False|False|Gold for week day 3, one week done, streak 10, 17
        // total days, set 1, only the first milestone claimed and a plan named Gold.
        return data.currentWeekDay + "|" + data.totalWeeksCompleted
            + "|" + data.consecutiveStreak + "|" + data.totalStreakDays
            + "|" + data.activeRewardSetId + "|" + data.streakMilestone1Claimed + "|"
            + data.streakMilestone2Claimed + "|" + data.streakMilestone3Claimed
            + "|" + vip;
    }

    /// <summary>
    /// Syncs local state from PlayerGeneral._dailyLoginData (restored from metadata on login).
    /// No API calls - data comes from the game server's metadata system.
    /// </summary>
    private void SyncFromDailyLoginData()
    {
        // On an exception the warning is logged; fields assigned before it keep their new values.
        try
        {
            ObjectHelper helper = objectHelper != null ? objectHelper : FindFirstObjectByType<ObjectHelper>();
            if (helper != null && helper.PlayerGeneral != null)
            {
                DailyLoginData dlData = helper.PlayerGeneral._dailyLoginData;
                if (dlData != null)
                {
                    currentWeekDay = dlData.currentWeekDay;
                    totalWeeksCompleted = dlData.totalWeeksCompleted;
                    consecutiveStreak = dlData.consecutiveStreak;
                    totalStreakDays = dlData.totalStreakDays;
                    SetRewardSet(dlData.activeRewardSetId);
                    milestone1Claimed = dlData.streakMilestone1Claimed;
                    milestone2Claimed = dlData.streakMilestone2Claimed;
                    milestone3Claimed = dlData.streakMilestone3Claimed;

                    // Reset transient state (only relevant after a claim)
                    lastClaimedWeekDay = 0;
                    streakWasLost = false;
                    streakProtectionWasUsed = false;
                    cycleWasCompleted = false;
                    previousStreakValue = 0;

                    // Icons follow the set just selected.
                    LoadRewardIcons();
                }
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[WARNING][DailyLoginUI] Error syncing from metadata: {e.Message}");
        }
    }

    /// <summary>
    /// Selects this player's reward set. Any item bubble still up names a
    /// calendar square that is about to change, so it is closed.
    /// </summary>
    private void SetRewardSet(int setId)
    {
        // 0 or a negative id maps to set 1.
        setId = setId > 0 ? setId : 1;
        if (activeRewardSetId == setId)
        {
            return;
        }
        // An open card names a square of the old set, so it is closed before the set changes.
        HideItemPopup();
        activeRewardSetId = setId;
    }

    /// <summary>
    /// Updates all UI elements with current data.
    /// </summary>
    private void UpdateUI()
    {
        if (overlay == null) return;

        // Update weekday (with fallback)
        if (weekDayLabel != null)
        {
            // Week day 0, before any claim, is shown as Day 1.
            int displayWeekDay = currentWeekDay > 0 ? currentWeekDay : 1;
            _localization.Bind(weekDayLabel,
                () => string.Format(
                    ArmoryLocalizationHelper.LocalizeWithFallback("ui.daily.day.0.7", "Day {0}/7"),
                    displayWeekDay));
        }

        // Update weeks completed
        if (weeksCompletedLabel != null)
        {
            int displayWeek = totalWeeksCompleted + 1; // Convert 0-indexed to 1-indexed for display (Week 1, Week 2, etc.)
            _localization.Bind(weeksCompletedLabel,
                () => string.Format(
                    ArmoryLocalizationHelper.LocalizeWithFallback("ui.daily.week.0", "Week {0}"),
                    displayWeek));
        }

        // Update streak value (total streak days)
        if (streakValueLabel != null)
        {
            // Zero days shows the call to start instead of a count.
            if (totalStreakDays > 0)
            {
                _localization.Bind(streakValueLabel,
                    () => string.Format(
                        ArmoryLocalizationHelper.LocalizeWithFallback("ui.daily.0.day.streak", "{0} Day Streak"),
                        totalStreakDays));
            }
            else
            {
                _localization.Bind(streakValueLabel,
                    "ui.daily.start.your.streak",
                    "Start Your Streak!");
            }
        }

        // Update streak status banner based on streak
        UpdateStatusBanner();

        // Update weekly calendar days
        UpdateDayCards();

        // Update streak milestone states
        UpdateStreakMilestones();
    }

    /// <summary>
    /// Updates the 7-day weekly reward cards to show completion, current, and locked states.
    /// Also marks VIP-exclusive cards with a badge.
    /// </summary>
    private void UpdateDayCards()
    {
        // Each card's state classes are removed first and at most one is added back, so redrawing
        // never stacks states.
        for (int i = 0; i < 7; i++)
        {
            int day = i + 1;
            VisualElement card = dayCards[i];
            Label status = statusIcons[i];
            Label dayLabel = dayNumberLabels[i];

            if (card == null) continue;

            // Update day label
            if (dayLabel != null)
            {
                _localization.Bind(dayLabel,
                    () => string.Format(
                        ArmoryLocalizationHelper.LocalizeWithFallback("ui.daily.day.0", "Day {0}"),
                        day));
            }

            // Remove all state classes first
            card.RemoveFromClassList("day-card-completed");
            card.RemoveFromClassList("day-card-current");
            card.RemoveFromClassList("day-card-just-claimed");
            card.RemoveFromClassList("day-card-vip-only");

            // The active set is looked up per day; a day missing from it counts as a normal day.
            System.Collections.Generic.Dictionary<int, DailyLoginConfig.DailyReward> activeSet = DailyLoginConfig.GetWeeklyRewardSet(activeRewardSetId);

            // Check if this is a VIP-only day (itemId = 0)
            bool isVipOnlyDay = false;
            if (activeSet.TryGetValue(day, out DailyLoginConfig.DailyReward currentReward))
            {
                // A main item id of 0 or below marks a VIP-only day.
                isVipOnlyDay = (currentReward.itemId <= 0);
            }

            // Days up to the standing week day count as completed.
            bool isCompleted = day <= currentWeekDay;
            bool isCurrent = day == currentWeekDay;

            // Locked for this player: VIP-only and tier below 1.
            bool dayIsVipExclusive = isVipOnlyDay && ((int)vipTier < 1);

            // The day just claimed is highlighted unless it is VIP-locked.
            bool isPending = day == lastClaimedWeekDay && !dayIsVipExclusive;

            // Mark VIP-only cards regardless of the player's tier.
            if (isVipOnlyDay)
            {
                card.AddToClassList("day-card-vip-only");
            }

            // Handle VIP-exclusive badge visibility
            if (vipExclusiveBadges[i] != null)
            {
                vipExclusiveBadges[i].RemoveFromClassList("badge-silver");
                vipExclusiveBadges[i].RemoveFromClassList("badge-gold");
                vipExclusiveBadges[i].RemoveFromClassList("badge-platinum");

                if (isVipOnlyDay)
                {
                    // Always show the SILVER VIP+ badge for VIP-only days regardless of player status
                    _localization.Bind(
                        vipExclusiveBadges[i],
                        "ui.daily.silver.vip", "SILVER VIP+");
                    vipExclusiveBadges[i].AddToClassList("badge-silver");
                    vipExclusiveBadges[i].style.display = DisplayStyle.Flex;
                }
                else
                {
                    vipExclusiveBadges[i].style.display = DisplayStyle.None;
                }
            }

            // Apply the state class
            if (isPending)
            {
                // At most one state class: just-claimed wins over current, current over completed.
                // E.g. week day 3 right after claiming day 3: days 1 and 2 completed, day 3
                // just-claimed, days 4 to 7 default.
                card.AddToClassList("day-card-just-claimed");
            }
            else if (isCurrent)
            {
                card.AddToClassList("day-card-current");
            }
            else if (isCompleted)
            {
                card.AddToClassList("day-card-completed");
            }
            // Otherwise default state (locked/upcoming)

            // Update status icon
            if (status != null)
            {
                // Reset width so the VIP badge width doesn't leak to other cards
                status.style.width = new StyleLength(StyleKeyword.Null);

                // A passed VIP-only day shows a gray VIP mark for players below tier 1 instead of
                // the check; upcoming days show nothing.
                if (isCompleted && dayIsVipExclusive)
                {
                    status.text = "VIP";
                    status.style.width = new StyleLength(StyleKeyword.Auto);
                    // Gray color for locked (VIP-only but player not Silver+ tier)
                    status.style.color = new StyleColor(new UnityEngine.Color32(150, 150, 150, 255));
                }
                else if (isCompleted)
                {
                    status.text = "✓";
                    // Green checkmark for completed
                    status.style.color = new StyleColor(new UnityEngine.Color32(114, 234, 208, 255));
                }
                else
                {
                    status.text = "";
                }
            }

            // Hide VIP bonus item slot for non-VIP players
            if (i < vipIconContainers.Length && vipIconContainers[i] != null)
            {
                // The VIP cell is the icon container's parent, the same cell regrouped into a slot
                // on PC.
                VisualElement vipCell = vipIconContainers[i].parent;
                if (vipCell != null)
                {
                    // VIP-only days always show the VIP cell
                    bool showVipSlot = isVipOnlyDay || isVIP;
                    // VIP-only days keep their VIP cell even for non-VIP players; other days show
                    // it only for VIP players.
                    vipCell.style.display = showVipSlot ? DisplayStyle.Flex : DisplayStyle.None;
                }
            }
        }
    }

    /// <summary>
    /// Updates the streak milestone boxes to reflect current progress.
    /// </summary>
    private void UpdateStreakMilestones()
    {
        // Slots 1, 2 and 3 map to the 10-, 20- and 35-day boxes.
        UpdateMilestoneBox(milestone10Box, milestone10Status, milestone10Progress, 1, 10, milestone1Claimed);
        UpdateMilestoneBox(milestone20Box, milestone20Status, milestone20Progress, 2, 20, milestone2Claimed);
        UpdateMilestoneBox(milestone35Box, milestone35Status, milestone35Progress, 3, 35, milestone3Claimed);
    }

    /// <summary>
    /// Updates a single streak milestone box.
    /// </summary>
    private void UpdateMilestoneBox(VisualElement box, Label status, VisualElement progress, int milestoneSlot, int targetDays, bool claimed)
    {
        // The three state classes are removed before one is chosen, the same as for the day cards.
        if (box == null) return;

        // Remove state classes
        box.RemoveFromClassList("milestone-claimed");
        box.RemoveFromClassList("milestone-active");
        box.RemoveFromClassList("milestone-locked");

        // Check VIP requirement and get badge label
        bool hasVipAccess = true;
        // A slot missing from DailyLoginConfig.StreakMilestones counts as open to all, and its
        // badge is left as it was.
        if (DailyLoginConfig.StreakMilestones.TryGetValue(milestoneSlot, out DailyLoginConfig.StreakMilestone config))
        {
            hasVipAccess = (int)vipTier >= (int)config.requiredVipTier;

            // Update VIP-exclusive badge on the milestone card
            Label catalogBadge =
                box.Q<Label>(className: "milestone-vip-exclusive-badge");
            if (catalogBadge != null)
            {
                catalogBadge.RemoveFromClassList("badge-silver");
                catalogBadge.RemoveFromClassList("badge-gold");
                catalogBadge.RemoveFromClassList("badge-platinum");
                // Tier None hides the badge; other tiers show the requirement text and a matching
                // color class.
                if ((int)config.requiredVipTier > 0)
                {
                    _localization.Bind(
                        catalogBadge,
                        () => TierRequirement(config.requiredVipTier));
                    catalogBadge.style.display = DisplayStyle.Flex;
                    switch (config.requiredVipTier)
                    {
                        case VipTier.Silver: catalogBadge.AddToClassList("badge-silver"); break;
                        case VipTier.Gold: catalogBadge.AddToClassList("badge-gold"); break;
                        case VipTier.Platinum: catalogBadge.AddToClassList("badge-platinum"); break;
                    }
                }
                else catalogBadge.style.display = DisplayStyle.None;
            }
        }

        // Milestone can only be claimed if player has required VIP tier
        if (!hasVipAccess)
        {
            // Locked wins over claimed: without the tier the box shows Locked with an empty bar,
            // even if the flag says claimed.
            box.AddToClassList("milestone-locked");
            if (status != null)
            {
                _localization.Bind(status,
                    "ui.daily.locked", "Locked");
            }
            if (progress != null)
            {
                progress.style.width = new Length(0, LengthUnit.Percent);
            }
        }
        else if (claimed)
        {
            box.AddToClassList("milestone-claimed");
            if (status != null)
            {
                // The binding is removed before the check mark is written directly, so the earlier
                // binding no longer drives this label.
                _localization.Unbind(status);
                status.text = "✓";
            }
            if (progress != null)
            {
                progress.style.width = new Length(100, LengthUnit.Percent);
            }
        }
        else
        {
            box.AddToClassList("milestone-active");
            // E.g. streak 14: the 10-day box shows 10/10 with a full bar, the 20-day box 14/20 at
            // 70%.
            int displayStreak = consecutiveStreak > targetDays ? targetDays : consecutiveStreak; // Cap at target
            if (status != null)
            {
                _localization.Bind(status,
                    () => $"{displayStreak}/{targetDays}");
            }
            if (progress != null)
            {
                float progressPercent = Mathf.Min(((float)consecutiveStreak / targetDays) * 100f, 100f);
                progress.style.width = new Length(progressPercent, LengthUnit.Percent);
            }
        }
    }

    /// <summary>
    /// Loads sprite-based reward icons from the ResourcesDB item database.
    /// Uses sprite assets for cleaner Unity UI Toolkit rendering.
    /// </summary>
    private void LoadRewardIcons()
    {
        try
        {
            // Looked up lazily, since the helper may not exist when the component wakes.
            if (objectHelper == null)
            {
                objectHelper = FindFirstObjectByType<ObjectHelper>();
            }

            // Check if ObjectHelper and ResourcesDB are available
            if (objectHelper != null && objectHelper.list_of_resourcesDB != null)
            {
                // Select the reward set chosen for this player's server.
                var activeSet = DailyLoginConfig.GetWeeklyRewardSet(activeRewardSetId);
                // Each day's slots are rebuilt from the active set on every call.
                for (int i = 0; i < 7; i++)
                {
                    int day = i + 1;
                    // Every slot is emptied first, so a day without a reward in the set ends up
                    // empty and unfocusable.
                    ClearRewardSlot(iconContainers[i]);
                    ClearRewardSlot(vipIconContainers[i]);

                    // Look up reward from selected set
                    if (activeSet.TryGetValue(day, out DailyLoginConfig.DailyReward reward))
                    {
                        // VIP-only day: itemId = 0 (item 0 doesn't exist) - hide main slot
                        if (reward.itemId <= 0 && iconContainers[i] != null)
                        {
                            // Hide the entire reward item container for VIP-only days (keeps layout intact when players upgrade)
                            VisualElement itemContainer = iconContainers[i].parent;
                            if (itemContainer != null)
                            {
                                itemContainer.style.display = DisplayStyle.None;
                            }

                            // Marks VIP-only even before UpdateDayCards runs.
                            dayCards[i].AddToClassList("day-card-vip-only");
                        }

                        // Main reward icon
                        if (iconContainers[i] != null && reward.itemId > 0)
                        {
                            // A day that was VIP-only in an earlier set shows its main reward again.
                            if (iconContainers[i].parent != null)
                            {
                                iconContainers[i].parent.style.display = StyleKeyword.Null;
                            }
                            // Binding stores the reward in userData, which the preview and focus
                            // logic read.
                            BindRewardSlot(iconContainers[i], reward.itemId,
                                reward.itemIsMaterial, reward.itemQuantity);
                            if (itemNameLabels[i] != null)
                            {
                                // Each lambda captures that iteration's reward, so every bound
                                // name stays with its own day when re-evaluated.
                                _localization.Bind(
                                    itemNameLabels[i],
                                    () => RewardName(reward.itemId, reward.itemIsMaterial));
                            }
                        }

                        // VIP bonus item
                        if (reward.vipItemId > 0 && vipIconContainers[i] != null)
                        {
                            BindRewardSlot(vipIconContainers[i], reward.vipItemId,
                                reward.vipItemIsMaterial, reward.vipItemQuantity);
                            if (vipItemNameLabels[i] != null)
                            {
                                _localization.Bind(
                                    vipItemNameLabels[i],
                                    () => RewardName(reward.vipItemId, reward.vipItemIsMaterial));
                            }
                        }

                        // Quantity text
                        if (rewardLabels[i] != null && reward.itemId > 0)
                        {
                            _localization.Bind(
                                rewardLabels[i],
                                () => string.Format("x{0}", reward.itemQuantity));
                        }
                        if (vipBonusLabels[i] != null && reward.vipItemId > 0)
                        {
                            _localization.Bind(
                                vipBonusLabels[i],
                                () => string.Format("x{0}", reward.vipItemQuantity));
                        }
                    }
                }

                // Milestone icons are rebuilt along with the days.
                LoadMilestoneIcons();
                // Focus availability is recomputed because the hosts' userData has just changed.
                SetRewardFocusAvailable(isVisible);
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[WARNING][DailyLoginUI] Error loading reward icons: {e.Message}");
        }
    }

    private void LoadMilestoneIcons()
    {
        if (objectHelper == null || objectHelper.list_of_resourcesDB == null)
        {
            return;
        }

        LoadMilestoneFromConfig(1, milestone10Icon, milestone10RewardLabel);
        LoadMilestoneFromConfig(2, milestone20Icon, milestone20RewardLabel);
        LoadMilestoneFromConfig(3, milestone35Icon, milestone35RewardLabel);
    }

    private void LoadMilestoneFromConfig(int milestoneSlot, VisualElement icon, Label nameLabel)
    {
        // A missing slot or an id of 0 or below leaves the milestone's icon and name as they are.
        if (!DailyLoginConfig.StreakMilestones.TryGetValue(milestoneSlot, out DailyLoginConfig.StreakMilestone milestone) ||
            milestone.itemId <= 0)
        {
            return;
        }

        if (icon != null)
        {
            // Milestone rewards are always treated as items, never as materials.
            BindRewardSlot(icon, milestone.itemId, false, milestone.itemQuantity);
        }

        if (nameLabel != null)
        {
            _localization.Bind(nameLabel,
                () => RewardName(milestone.itemId, false));
        }
    }

    private static void ClearRewardSlot(VisualElement host)
    {
        if (host == null) return;
        host.userData = null;
        host.Clear();
    }

    private void RefreshRewardSlots()
    {
        // Handler for ItemsUiFlags.DetailedSlotsChanged; rebuilds every reward tile.
        LoadRewardIcons();
    }

    /// <summary>
    /// Mounts a decorative reward tile (icon plus quantity) and remembers the
    /// reward on the host for the detail preview.
    /// </summary>
    private void BindRewardSlot(VisualElement host, int id, bool isMaterial, int quantity)
    {
        // userData is what OpenRewardPreview reads: a material stack for materials, otherwise the
        // boxed item id.
        material materialStack = isMaterial ? new material((material.material_translation)id, quantity) : null;
        host.userData = isMaterial ? (object)materialStack : id;
        Button slot = isMaterial
            ? RewardItemPresentation.MaterialTile(
                objectHelper.list_of_resourcesDB.getItemIcon(materialStack.Material_name), quantity)
            : RewardItemPresentation.ItemTile(
                RewardItemPresentation.PreviewInstance(id, quantity),
                objectHelper, objectHelper.list_of_resourcesDB.getItemIcon(id));
        RewardItemPresentation.MountDecorative(host, slot, isMaterial);
        // Focusable hosts get their border widths back from the stylesheet after mounting.
        if (host.ClassListContains("dr-pc-reward-focus"))
        {
            host.style.borderLeftWidth = host.style.borderRightWidth =
                host.style.borderTopWidth = host.style.borderBottomWidth = StyleKeyword.Null;
        }
        // Tile descendants ignore the pointer, so hovers and clicks land on the host that carries
        // the handlers.
        slot.Query().ForEach(child => child.pickingMode = PickingMode.Ignore);
    }

    private static string RewardNameKey(int id, bool isMaterial)
    {
        // E.g. id 12 gives item.name.12 or material.name.12; AddRewardName prefixes
        // ui.daily.notice. for the notice-specific name.
        return (isMaterial ? "material.name." : "item.name.") + id;
    }

    internal static string RewardName(int id, bool isMaterial)
    {
        // Empty when the catalog has no name for the reward.
        return ArmoryLocalizationHelper.LocalizeWithFallback(RewardNameKey(id, isMaterial), string.Empty);
    }

    private static string MilestoneRewardName(int slot, string fallback)
    {
        // Fallback when the slot is missing, its id is 0 or below, or the catalog has no name.
        if (!DailyLoginConfig.StreakMilestones.TryGetValue(slot, out DailyLoginConfig.StreakMilestone milestone) ||
            milestone.itemId <= 0)
        {
            return fallback;
        }
        string name = RewardName(milestone.itemId, false);
        return !string.IsNullOrEmpty(name)
            ? name
            : fallback;
    }

    /// <summary>
    /// Shows detailed tooltip for an item with dynamic sprite icon from database.
    /// </summary>
    private void ShowItemTooltip(int itemId, VisualElement targetElement)
    {
        // Nothing is shown for an id the item database does not return, or before a build.
        if (objectHelper?.ItemDatabase?.FetchItemByID(itemId) == null ||
            root == null || targetElement == null)
        {
            return;
        }
        // Uses the InventoryItem bound on the mounted tile button if present, otherwise a preview
        // instance with quantity 1.
        InventoryItem item = targetElement.Q<Button>(
            "Rewards/ItemSlot") is Button slot && slot.userData is InventoryItem bound
            ? bound
            : RewardItemPresentation.PreviewInstance(itemId, 1);
        rewardPreview?.Show(targetElement, item);
        LayoutRewardInfo();
    }

    private void ShowMaterialTooltip(material stack, VisualElement targetElement)
    {
        if (root == null || targetElement == null)
        {
            return;
        }
        rewardPreview?.Show(targetElement, null, stack);
        LayoutRewardInfo();
    }

    /// <summary>
    /// Keeps the info button of the open reward card at touch size.
    /// </summary>
    private void LayoutRewardInfo()
    {
        if (rewardPreview?.IsOpen != true)
        {
            return;
        }
        VisualElement card = overlay.Q("Items/Card");
        Button info = card?.Q<Button>("Items/Quick/Info");
        if (info?.panel == null)
        {
            return;
        }
        // Touch size computed from the panel's scaled pixels per point.
        float size = RewardItemPresentation.TouchSize(info.panel.scaledPixelsPerPoint);
        // Written only when different: the card's GeometryChangedEvent calls this method, so
        // unconditional writes would keep re-triggering it.
        if (info.style.minWidth.value.value != size)
        {
            info.style.minWidth = size;
        }
        if (info.style.minHeight.value.value != size)
        {
            info.style.minHeight = size;
        }
    }

    /// <summary>
    /// Hides the item tooltip popup.
    /// </summary>
    public void HideItemPopup()
    {
        // Also clears the source and pin, so the next open starts fresh; called on Hide, on Escape
        // and when the reward set changes.
        CancelRewardHover();
        CancelRewardHoverClose();
        rewardPreviewSource = null;
        rewardPreviewPinned = false;
        rewardPreview?.Hide();
    }

    /// <summary>
    /// Updates the Timer-style status banner based on login streak state.
    /// </summary>
    private void UpdateStatusBanner()
    {
        // Without a banner container there is nothing to update.
        if (statusBannerContainer == null) return;

        // Remove all status classes first
        statusBannerContainer.RemoveFromClassList("status-banner-positive");
        statusBannerContainer.RemoveFromClassList("status-banner-negative");
        statusBannerContainer.RemoveFromClassList("status-banner-milestone");
        statusBannerContainer.RemoveFromClassList("status-banner-welcome");
        // The banner is always shown; exactly one class and text are chosen below, first match
        // wins.
        statusBannerContainer.style.display = DisplayStyle.Flex;

        // Checked in order: claim events (grace day, lost streak, finished cycle), exact streak
        // days, end of week, then ranges. E.g. streak 10 on week day 7 shows the 10-day text,
        // while streak 34 on week day 7 shows the week-complete text.
        if (streakProtectionWasUsed)
        {
            // Just protected - encouraging positive style
            statusBannerContainer.AddToClassList("status-banner-positive");
            if (statusBannerText != null)
            {
                _localization.Bind(statusBannerText,
                    "ui.daily.grace.day.protection.used.your.streak.was.forgiven.this.time.great.comeback.login.again.tomorrow.to",
                    "Grace day used! Miss two full UTC days and your streak resets.");
            }
        }
        else if (streakWasLost && previousStreakValue > 0)
        {
            // They just lost a streak - motivational negative style
            statusBannerContainer.AddToClassList("status-banner-negative");
            if (statusBannerText != null)
            {
                // Lost-streak wording depends on the old length: 20 or more, 10 to 19, 5 to 9,
                // below 5.
                if (previousStreakValue >= 20)
                {
                    _localization.Bind(statusBannerText,
                        () => string.Format(
                            ArmoryLocalizationHelper.LocalizeWithFallback(
                                "ui.daily.devastating.your.0.day.streak.is.gone.all.that.progress.start.the.comeback.now",
                                "DEVASTATING! Your {0}-day streak is GONE! All that progress... Start the comeback NOW!"),
                            previousStreakValue));
                }
                else if (previousStreakValue >= 10)
                {
                    _localization.Bind(statusBannerText,
                        () => string.Format(
                            ArmoryLocalizationHelper.LocalizeWithFallback(
                                "ui.daily.you.lost.your.0.day.streak.don.t.let.it.happen.again.rebuild.stronger",
                                "You lost your {0}-day streak! Don't let it happen again - rebuild stronger!"),
                            previousStreakValue));
                }
                else if (previousStreakValue >= 5)
                {
                    _localization.Bind(statusBannerText,
                        () => string.Format(
                            ArmoryLocalizationHelper.LocalizeWithFallback(
                                "ui.daily.your.0.day.streak.was.broken.quick.start.rebuilding.before.you.forget",
                                "Your {0}-day streak was broken! Quick - start rebuilding before you forget!"),
                            previousStreakValue));
                }
                else
                {
                    _localization.Bind(statusBannerText,
                        () => string.Format(
                            ArmoryLocalizationHelper.LocalizeWithFallback(
                                "ui.daily.streak.reset.you.were.on.day.0.fresh.start.make.it.count.this.time",
                                "Streak reset! You were on day {0}. Fresh start - make it count this time!"),
                            previousStreakValue));
                }
            }
        }
        else if (cycleWasCompleted)
        {
            // Just completed a full 35-day cycle
            statusBannerContainer.AddToClassList("status-banner-milestone");
            if (statusBannerText != null)
            {
                _localization.Bind(statusBannerText,
                    "ui.daily.legendary.35.day.cycle.mastered.you.re.in.the.top.1.new.cycle.begins.can.you.do.it.again",
                    "35-day streak reached! Keep logging in daily to extend your streak.");
            }
        }
        else if (consecutiveStreak == 35)
        {
            statusBannerContainer.AddToClassList("status-banner-milestone");
            if (statusBannerText != null)
            {
                _localization.Bind(statusBannerText,
                    "ui.daily.unstoppable.35.days.you.ve.achieved.what.most.players.never.will.legendary.status.unlocked",
                    "35-day streak! You earned the Body Skin Box.");
            }
        }
        else if (consecutiveStreak == 20)
        {
            statusBannerContainer.AddToClassList("status-banner-milestone");
            if (statusBannerText != null)
            {
                _localization.Bind(statusBannerText,
                    "ui.daily.20.day.milestone.achieved.you.re.officially.dedicated.35.days.is.within.reach",
                    "20-day streak. The next milestone is at 35 days.");
            }
        }
        else if (consecutiveStreak == 10)
        {
            statusBannerContainer.AddToClassList("status-banner-milestone");
            if (statusBannerText != null)
            {
                _localization.Bind(statusBannerText,
                    "ui.daily.first.milestone.10.days.you.ve.proven.your.dedication.next.stop.20.day.reward",
                    "10-day streak. Platinum VIP unlocks the 20-day reward.");
            }
        }
        else if (consecutiveStreak == 7)
        {
            statusBannerContainer.AddToClassList("status-banner-positive");
            if (statusBannerText != null)
            {
                _localization.Bind(statusBannerText,
                    "ui.daily.one.week.streak.7.days.strong.just.3.more.for.your.first.milestone.reward",
                    "7-day streak. Gold VIP or higher is required for the 10-day reward.");
            }
        }
        else if (consecutiveStreak == 8)
        {
            statusBannerContainer.AddToClassList("status-banner-positive");
            if (statusBannerText != null)
            {
                _localization.Bind(statusBannerText,
                    "ui.daily.day.8.only.2.more.days.until.your.first.10.day.milestone.reward",
                    "8-day streak. Gold VIP or higher is required for the 10-day reward.");
            }
        }
        else if (consecutiveStreak == 9)
        {
            statusBannerContainer.AddToClassList("status-banner-milestone");
            if (statusBannerText != null)
            {
                _localization.Bind(statusBannerText,
                    "ui.daily.tomorrow.is.the.day.just.1.more.login.for.your.10.day.milestone.reward.don.t.miss.it",
                    "9-day streak. Gold VIP or higher is required for the 10-day reward.");
            }
        }
        else if (currentWeekDay == 7)
        {
            // End of week - special milestone
            statusBannerContainer.AddToClassList("status-banner-milestone");
            if (statusBannerText != null)
            {
                _localization.Bind(statusBannerText,
                    "ui.daily.all.7.days.claimed.amazing.your.next.login.starts.a.fresh.new.week.of.rewards",
                    "Weekly calendar complete. Log in on a new UTC day to start the next cycle.");
            }
        }
        else if (consecutiveStreak == 1 && currentWeekDay == 1)
        {
            // Just finished Day 1 - starting their journey
            statusBannerContainer.AddToClassList("status-banner-welcome");
            if (statusBannerText != null)
            {
                _localization.Bind(statusBannerText,
                    "ui.daily.day.1.activated.your.streak.journey.begins.come.back.tomorrow.to.unlock.day.2.rewards",
                    "DAY 1 ACTIVATED! Your streak journey begins! Come back tomorrow to unlock Day 2 rewards!");
            }
        }
        else if (consecutiveStreak == 1 && currentWeekDay > 1)
        {
            // Streak restarted mid-week
            statusBannerContainer.AddToClassList("status-banner-positive");
            if (statusBannerText != null)
            {
                _localization.Bind(statusBannerText,
                    () => string.Format(
                        ArmoryLocalizationHelper.LocalizeWithFallback(
                            "ui.daily.day.0.of.the.week.claimed.keep.logging.in.daily.to.build.your.streak",
                            "Day {0} of the week CLAIMED! Keep logging in daily to build your streak!"),
                        currentWeekDay));
            }
        }
        else if (consecutiveStreak == 34)
        {
            // One day away from 35-day milestone
            statusBannerContainer.AddToClassList("status-banner-milestone");
            if (statusBannerText != null)
            {
                _localization.Bind(statusBannerText,
                    "ui.daily.tomorrow.is.legendary.just.1.more.login.for.the.ultimate.35.day.milestone.don.t.break.the.chain",
                    "TOMORROW IS LEGENDARY! Just 1 more login for the ULTIMATE 35-DAY MILESTONE! DON'T BREAK THE CHAIN!");
            }
        }
        else if (consecutiveStreak == 33)
        {
            // Two days away from milestone
            statusBannerContainer.AddToClassList("status-banner-milestone");
            if (statusBannerText != null)
            {
                _localization.Bind(statusBannerText,
                    "ui.daily.so.close.only.2.days.until.legendary.35.day.status.you.ve.come.too.far.to.stop.now",
                    "So close! Only 2 days until the 35-day Body Skin Box reward!");
            }
        }
        else if (consecutiveStreak >= 30)
        {
            // 30+ day streak
            statusBannerContainer.AddToClassList("status-banner-positive");
            if (statusBannerText != null)
            {
                // Earlier branches take 33, 34 and 35, so this range is entered for 30 to 32 and
                // above 35.
                _localization.Bind(statusBannerText,
                    () => string.Format(
                        ArmoryLocalizationHelper.LocalizeWithFallback(
                            "ui.daily.incredible.day.0.only.1.more.days.for.legendary.status",
                            "Day {0}! Keep logging in to extend your streak."),
                        totalStreakDays, System.Math.Max(0, 35 - consecutiveStreak)));
            }
        }
        else if (consecutiveStreak == 29)
        {
            // 6 days until milestone
            statusBannerContainer.AddToClassList("status-banner-positive");
            if (statusBannerText != null)
            {
                _localization.Bind(statusBannerText,
                    "ui.daily.almost.there.day.29.only.6.more.days.until.the.ultimate.35.day.milestone",
                    "ALMOST THERE! Day 29! Only 6 more days until the ULTIMATE 35-DAY MILESTONE!");
            }
        }
        else if (consecutiveStreak == 28)
        {
            // One week until milestone
            statusBannerContainer.AddToClassList("status-banner-positive");
            if (statusBannerText != null)
            {
                _localization.Bind(statusBannerText,
                    "ui.daily.one.week.to.go.day.28.just.7.more.for.the.ultimate.35.day.reward",
                    "ONE WEEK TO GO! Day 28! Just 7 more for the ULTIMATE 35-DAY REWARD!");
            }
        }
        else if (consecutiveStreak >= 25)
        {
            // 25-27 days
            statusBannerContainer.AddToClassList("status-banner-positive");
            if (statusBannerText != null)
            {
                // E.g. streak 27 gives 8 days left.
                int daysLeft = 35 - consecutiveStreak;
                _localization.Bind(statusBannerText,
                    () => string.Format(
                        ArmoryLocalizationHelper.LocalizeWithFallback(
                            "ui.daily.the.final.stretch.0.days.to.legendary.35.day.status.almost.there",
                            "Final stretch! {0} days to the 35-day reward!"),
                        daysLeft));
            }
        }
        else if (consecutiveStreak >= 20)
        {
            // 21-27 days
            statusBannerContainer.AddToClassList("status-banner-positive");
            if (statusBannerText != null)
            {
                int daysLeft = 35 - consecutiveStreak;
                _localization.Bind(statusBannerText,
                    () => string.Format(
                        ArmoryLocalizationHelper.LocalizeWithFallback(
                            "ui.daily.incredible.day.0.only.1.days.until.the.ultimate.35.day.reward",
                            "INCREDIBLE! Day {0}! Only {1} days until the ULTIMATE 35-day reward!"),
                        totalStreakDays, daysLeft));
            }
        }
        else if (consecutiveStreak == 19)
        {
            // One day until 20-day milestone
            statusBannerContainer.AddToClassList("status-banner-milestone");
            if (statusBannerText != null)
            {
                _localization.Bind(statusBannerText,
                    "ui.daily.tomorrow.20.day.milestone.one.more.login.your.reward.is.waiting.don.t.miss.it",
                    "One day to the 20-day milestone. Its reward requires Platinum VIP.");
            }
        }
        else if (consecutiveStreak == 18)
        {
            // Two days until 20-day milestone
            statusBannerContainer.AddToClassList("status-banner-positive");
            if (statusBannerText != null)
            {
                _localization.Bind(statusBannerText,
                    "ui.daily.so.close.only.2.days.until.your.20.day.milestone.reward",
                    "Two days to the 20-day milestone. Its reward requires Platinum VIP.");
            }
        }
        else if (consecutiveStreak >= 10)
        {
            // 11-17 days
            statusBannerContainer.AddToClassList("status-banner-positive");
            if (statusBannerText != null)
            {
                // E.g. streak 14 gives 6 days to the 20-day milestone.
                int daysLeft20 = 20 - consecutiveStreak;
                _localization.Bind(statusBannerText,
                    () => string.Format(
                        ArmoryLocalizationHelper.LocalizeWithFallback(
                            "ui.daily.double.digits.day.0.1.more.for.the.20.day.mega.reward",
                            "Day {0}. {1} days to the 20-day milestone. Its reward requires Platinum VIP."),
                        totalStreakDays, daysLeft20));
            }
        }
        else if (consecutiveStreak == 6)
        {
            // Day 6
            statusBannerContainer.AddToClassList("status-banner-positive");
            if (statusBannerText != null)
            {
                _localization.Bind(statusBannerText,
                    "ui.daily.day.6.more.than.halfway.to.your.first.10.day.milestone.keep.it.going",
                    "Day 6! The 10-day reward requires Gold VIP or higher.");
            }
        }
        else if (consecutiveStreak == 5)
        {
            // Day 5 - halfway encouragement
            statusBannerContainer.AddToClassList("status-banner-positive");
            if (statusBannerText != null)
            {
                _localization.Bind(statusBannerText,
                    () => string.Format(
                        ArmoryLocalizationHelper.LocalizeWithFallback(
                            "ui.daily.day.0.halfway.to.your.first.10.day.milestone.keep.the.streak.alive",
                            "Day {0}! The 10-day reward requires Gold VIP or higher."),
                        totalStreakDays));
            }
        }
        else if (consecutiveStreak == 4)
        {
            // Day 4 - building momentum
            statusBannerContainer.AddToClassList("status-banner-positive");
            if (statusBannerText != null)
            {
                _localization.Bind(statusBannerText,
                    () => string.Format(
                        ArmoryLocalizationHelper.LocalizeWithFallback(
                            "ui.daily.day.0.locked.in.6.more.days.until.your.first.10.day.milestone",
                            "Day {0}! The 10-day reward requires Gold VIP or higher."),
                        totalStreakDays));
            }
        }
        else if (consecutiveStreak == 3)
        {
            // Day 3 - getting serious
            statusBannerContainer.AddToClassList("status-banner-positive");
            if (statusBannerText != null)
            {
                _localization.Bind(statusBannerText,
                    "ui.daily.three.days.strong.habits.are.forming.7.more.days.to.your.first.10.day.milestone",
                    "Day 3! The 10-day reward requires Gold VIP or higher.");
            }
        }
        else if (consecutiveStreak == 2)
        {
            // Day 2 - just came back!
            statusBannerContainer.AddToClassList("status-banner-welcome");
            if (statusBannerText != null)
            {
                _localization.Bind(statusBannerText,
                    "ui.daily.day.2.you.came.back.the.streak.is.real.tomorrow.day.3.keep.the.momentum",
                    "DAY 2! You came back! The streak is REAL! Tomorrow = Day 3! Keep the momentum!");
            }
        }
        else if (consecutiveStreak == 0 && totalStreakDays == 0)
        {
            // First time ever or streak was reset
            statusBannerContainer.AddToClassList("status-banner-welcome");
            if (statusBannerText != null)
            {
                _localization.Bind(statusBannerText,
                    "ui.daily.welcome.your.daily.rewards.are.waiting.login.each.day.to.build.your.streak",
                    "Welcome! Your daily rewards are waiting! Login each day to build your streak!");
            }
        }
        else
        {
            // Default - has a streak going
            statusBannerContainer.AddToClassList("status-banner-positive");
            if (statusBannerText != null)
            {
                _localization.Bind(statusBannerText,
                    () => string.Format(
                        ArmoryLocalizationHelper.LocalizeWithFallback(
                            "ui.daily.day.0.your.dedication.is.paying.off.next.milestone.is.getting.closer",
                            "Day {0}! Your dedication is paying off! Next milestone is getting closer!"),
                        totalStreakDays));
            }
        }
    }

    /// <summary>
    /// Starts the confetti animation on streak milestone.
    /// </summary>
    private void PlayConfettiAnimation()
    {
        // No confetti container, no animation.
        if (confettiContainer == null) return;

        // Stop any existing animation
        if (confettiCoroutine != null)
        {
            StopCoroutine(confettiCoroutine);
        }

        // A restart replaces the earlier run; the new run clears the old particles as it starts.
        confettiCoroutine = StartCoroutine(SpawnConfetti());
    }

    /// <summary>
    /// Coroutine to spawn and animate confetti particles.
    /// </summary>
    System.Collections.IEnumerator SpawnConfetti()
    {
        // Starts from an empty container, also when a previous run was stopped midway.
        confettiContainer.Clear();

        // Create confetti colors
        string[] confettiColors = new string[]
        {
            "confetti-gold",
            "confetti-red",
            "confetti-green",
            "confetti-blue",
            "confetti-purple"
        };

        // Spawn confetti particles
        List<VisualElement> particles = new List<VisualElement>();

        for (int i = 0; i < confettiCount; i++)
        {
            VisualElement particle = new VisualElement();
            particle.AddToClassList("confetti-particle");

            // Random color class
            string colorClass = confettiColors[UnityEngine.Random.Range(0, confettiColors.Length)];
            particle.AddToClassList(colorClass);

            // Random starting position (spread across width)
            float startX = UnityEngine.Random.Range(0.1f, 0.9f) * 100; // Percentage
            float startY = -5f; // Start above top

            particle.style.left = new Length(startX, LengthUnit.Percent);
            particle.style.top = new Length(startY, LengthUnit.Percent);

            // Random size
            particle.style.width = UnityEngine.Random.Range(8, 14);
            particle.style.height = UnityEngine.Random.Range(8, 14);

            // Random rotation start
            particle.style.rotate = new Rotate(UnityEngine.Random.Range(0, 360));

            confettiContainer.Add(particle);
            particles.Add(particle);
        }

        // Animate particles
        float elapsed = 0f;
        var speeds = new float[confettiCount];
        var drifts = new float[confettiCount];
        var rotationSpeeds = new float[confettiCount];

        for (int i = 0; i < confettiCount; i++)
        {
            // Fall speed in percent of height per second, drift in percent per second before the
            // 0.1 factor below, and rotation in degrees per second.
            speeds[i] = UnityEngine.Random.Range(30f, 60f); // % per second
            drifts[i] = UnityEngine.Random.Range(-20f, 20f); // horizontal drift
            rotationSpeeds[i] = UnityEngine.Random.Range(-180f, 180f); // degrees per second
        }

        while (elapsed < confettiDuration)
        {
            // Frame-time driven, so the animation lasts confettiDuration seconds whatever the
            // frame rate.
            elapsed += Time.deltaTime;
            float progress = elapsed / confettiDuration;

            for (int i = 0; i < particles.Count; i++)
            {
                VisualElement particle = particles[i];

                // Fall down
                float currentTop = -5f + (speeds[i] * elapsed);
                // Left moves from its current value by drift times frame time times 0.1 and is
                // clamped to 0 to 100%.
                float currentLeft = particle.style.left.value.value + (drifts[i] * Time.deltaTime * 0.1f);

                particle.style.top = new Length(currentTop, LengthUnit.Percent);
                particle.style.left = new Length(Mathf.Clamp(currentLeft, 0f, 100f), LengthUnit.Percent);

                // Fade out near end
                particle.style.opacity = 1f - progress;

                // Rotate
                float currentRotation = particle.style.rotate.value.angle.value;
                particle.style.rotate = new Rotate(currentRotation + (rotationSpeeds[i] * Time.deltaTime));
            }

            yield return null;
        }

        // Cleanup
        confettiContainer.Clear();
        // The handle is cleared only when the run ends on its own; Hide and restarts clear or
        // replace it.
        confettiCoroutine = null;
    }

    /// <summary>
    /// Checks the player's VIP tier from PlayerStats.
    /// </summary>
    private void CheckVIPTier()
    {
        try
        {
            // Without a helper or PlayerStats the tier is left unchanged.
            ObjectHelper helper = objectHelper != null ? objectHelper : FindFirstObjectByType<ObjectHelper>();
            if (helper != null && helper.PlayerStats != null)
            {
                string planName = helper.PlayerStats.vip_sub_plan_name;

                // Determine tier from plan name
                if (!string.IsNullOrEmpty(planName))
                {
                    // The tier comes from the plan name's prefix; e.g. a name starting with Gold
                    // gives Gold, and any other non-empty name gives None.
                    if (planName.StartsWith("Platinum"))
                        vipTier = VipTier.Platinum;
                    else if (planName.StartsWith("Gold"))
                        vipTier = VipTier.Gold;
                    else if (planName.StartsWith("Silver"))
                        vipTier = VipTier.Silver;
                    else
                        vipTier = VipTier.None;
                }
                else
                {
                    vipTier = VipTier.None;
                }

                // Display name and VIP flag follow the tier just set.
                isVIP = (vipTier > VipTier.None);
                vipTierName = GetVipTierDisplayName(vipTier);
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[WARNING][DailyLoginUI] Error checking VIP tier: {e.Message}");
            // On an exception the tier falls back to None and its display name to empty.
            vipTier = VipTier.None;
            vipTierName = "";
        }
    }

    /// <summary>
    /// Gets the display name for a VIP tier.
    /// </summary>
    static string GetVipTierDisplayName(VipTier tier)
    {
        // Tier None and unknown values give an empty name.
        switch (tier)
        {
            case VipTier.Silver:
                return ArmoryLocalizationHelper.LocalizeWithFallback(
                    "ui.daily.silver.vip.46ad1ddb",
                    "Silver VIP");
            case VipTier.Gold:
                return ArmoryLocalizationHelper.LocalizeWithFallback(
                    "ui.daily.gold.vip.22cb59ac",
                    "Gold VIP");
            case VipTier.Platinum:
                return ArmoryLocalizationHelper.LocalizeWithFallback(
                    "ui.daily.platinum.vip.5ba91951",
                    "Platinum VIP");
            default:
                return "";
        }
    }

    /// <summary>
    /// Gets the current week day (1-7) from tracked state.
    /// </summary>
    public int GetCurrentWeekDay()
    {
        return currentWeekDay;
    }

    /// <summary>
    /// Gets the current consecutive streak from tracked state.
    /// </summary>
    public int GetConsecutiveStreak()
    {
        return consecutiveStreak;
    }

    /// <summary>
    /// Whether the player just had a streak reset (for UI feedback).
    /// </summary>
    public bool WasStreakLost()
    {
        return streakWasLost;
    }

    /// <summary>
    /// Checks if the widget is currently visible.
    /// </summary>
    public bool IsVisible()
    {
        return isVisible;
    }

    /// <summary>
    /// Called when component becomes disabled.
    /// </summary>
    private void OnDisable()
    {
        // Disabling folds the window but keeps the tree; OnDestroy releases it.
        Hide();
    }

    private void OnDestroy()
    {
        // Full permanent release.
        ReleaseUI();
    }

    /// <summary>
    /// Locale changed: redraw the calendar strings and the close tooltip
    /// against the new language pack.
    /// </summary>
    private void RefreshDailyText()
    {
        // Runs as the LocalizedVisualTree refresh callback; UpdateUI binds every calendar text
        // again against the new language.
        vipTierName = GetVipTierDisplayName(vipTier);
        UpdateUI();
        closeButton.tooltip = ArmoryLocalizationHelper.LocalizeWithFallback(
            "ui.daily.close", "Close");
        // An open card gets its close cross and info button laid out again for the new texts.
        if (rewardPreview?.IsOpen == true)
        {
            RequestDailyCloseLayout();
        }
    }

    /// <summary>
    /// The streak milestone exclusivity badge text for the required tier.
    /// </summary>
    static string TierRequirement(VipTier tier)
    {
        // Badge text for the tier a milestone requires; None gives an empty string.
        switch (tier)
        {
            case VipTier.Silver:
                return ArmoryLocalizationHelper.LocalizeWithFallback(
                    "ui.daily.silver.vip", "SILVER VIP+");
            case VipTier.Gold:
                return ArmoryLocalizationHelper.LocalizeWithFallback(
                    "ui.daily.gold.vip", "GOLD VIP+");
            case VipTier.Platinum:
                return ArmoryLocalizationHelper.LocalizeWithFallback(
                    "ui.daily.platinum.vip", "PLATINUM VIP");
        }
        return "";
    }

    /// <summary>
    /// A label that retargets itself when the locale changes.
    /// </summary>
    private Label LocalizedLabel(Func<string> resolve)
    {
        // Needs _localization, so labels are created only during a build.
        Label label = new Label();
        _localization.Bind(label, resolve);
        return label;
    }
}
