/*
 * Fills the Difficulty window's detail labels for one selected tier step: reward multipliers and
 * quality ranges first, then unlock requirements, progress text and requirement cards. Refresh
 * redraws everything from values read fresh on each call, looking labels up by name in the given
 * root. The quest-derived text comes from TierQuest and TierQuestStatus, which read the current
 * player's quest log through ObjectHelper.Current. NextUnlockStatus and HuntLine stack those
 * results with giver, claim and rebirth lines into multi-line strings. The requirements pass
 * compares its quest line with whatever text the lock-reason label already holds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using UnityEngine;
using UnityEngine.UIElements;

// Detail tabs for the Difficulty window: reward multipliers at the selected
// tier, and what it takes to unlock a tier.

internal static class DifficultyPanelDetails
{
    /// <summary>
    /// Rewards are written before requirements; each pass re-reads player rebirths, unlocked tier
    /// and quest logs, so calling this again after any change fully redraws both tabs.
    /// </summary>
    public static void Refresh(VisualElement root, int step, DifficultyState state)
    {
        UpdateRewards(root, step, state);
        UpdateRequirements(root, step, state);
    }

    private static void UpdateRewards(VisualElement root, int step, DifficultyState state)
    {
        // These start as the player's real values and may be raised below to preview a tier the
        // player cannot select yet.
        int rebirth = DifficultyPanelController.GetPlayerRebirths();
        int unlocked = PlayerStatsCache.Instance.DifficultyUnlocked;
        int qualityCap = TierRewardRules.QualityDropMax(step);
        int qualityGrade = TierRewardRules.QualityMaxForRebirth(rebirth);

        var top = root.Q<Label>("difficulty-exp-top");
        top.text = DifficultyPanelController.TopTierExpLine(
            rebirth, unlocked, DifficultyPanelController.GetTierClaimedThisLife());
        // TopTierExpLine can return an empty string, in which case the label is collapsed instead
        // of leaving a blank row.
        top.style.display = top.text.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;

        // For a step beyond the selectable limit, rewards are shown as if its requirements were
        // met. For example, with unlocked 12, step 20 and a required rebirth of 3 for step 20, a
        // player at rebirth 1 sees rewards computed with rebirth 3 and unlocked 20.
        if (step > DifficultyTable.SelectableLimit(
                unlocked, rebirth, DifficultyPanelController.GetTierClaimedThisLife()))
        {
            rebirth = Math.Max(rebirth, DifficultyTable.RequiredRebirth(step));
            unlocked = Math.Max(unlocked, step);
        }

        root.Q<Label>("difficulty-reward-exp-value").text =
            DifficultyPanelController.FormatMultiplier(
                TierRewardRules.Experience(step, rebirth, unlocked));
        root.Q<Label>("difficulty-reward-drop-value").text =
            DifficultyPanelController.FormatMultiplier(
                TierRewardRules.Equipment(step, rebirth, unlocked, 0f));
        string qualityFrom = InventoryDetailPresentation.QualityBandLabel(
            TierRewardRules.QualityMin(step));
        string qualityTo = InventoryDetailPresentation.QualityBandLabel(qualityCap);
        // When both ends map to the same band label, only one label is shown; otherwise a spaced
        // en-dash range.
        string qualityLine = qualityFrom == qualityTo
            ? qualityTo : qualityFrom + " – " + qualityTo;
        // For minimum qualities above 80 with differing bands, the upper end becomes the cap's
        // band index number, joined without spaces.
        if (qualityFrom != qualityTo && TierRewardRules.QualityMin(step) > 80)
        {
            qualityLine = qualityFrom + "–" + QualityVariables.GetQualityBandIndex(qualityCap)
                .ToString(CultureInfo.InvariantCulture);
        }
        root.Q<Label>("difficulty-overview-quality").text = qualityLine;
        bool lateTier = DifficultyTable.UsesLateTier(step);
        // Late tiers reuse the band text from the overview label; earlier tiers show raw numbers
        // such as "20–45" from QualityMin and the cap.
        root.Q<Label>("difficulty-reward-quality-value").text = lateTier
            ? root.Q<Label>("difficulty-overview-quality").text
            : TierRewardRules.QualityMin(step).ToString(CultureInfo.InvariantCulture)
                + "–" + qualityCap.ToString(CultureInfo.InvariantCulture);
        var tierQualityLabel = root.Q<Label>("difficulty-quality-tier");
        tierQualityLabel.text = DifficultyPanelController.FormatLocalized(
            "ui.difficulty.quality.tier",
            "Tier quality cap: {0}",
            qualityCap);
        tierQualityLabel.style.display = lateTier ? DisplayStyle.None : DisplayStyle.Flex;
        // The rebirth count shown is re-read from the player, not the possibly raised preview
        // value; qualityGrade was also computed before any raise.
        root.Q<Label>("difficulty-quality-rebirth").text = string.Format(
            CultureInfo.InvariantCulture,
            DifficultyPanelController.Localize(
                "ui.difficulty.quality.rebirth",
                "At rebirth {0} you can equip level 100+ gear up to quality {1}."),
            DifficultyPanelController.GetPlayerRebirths(),
            lateTier
                ? InventoryDetailPresentation.QualityBandLabel(qualityGrade)
                : qualityGrade.ToString(CultureInfo.InvariantCulture));
        root.EnableInClassList("dv-late-selection", lateTier);
        // The example applies a 1.5 factor to the previewed EXP multiplier, so a multiplier of 2
        // would be shown formatted as 3.
        root.Q<Label>("difficulty-exp-buffs").text = string.Format(
            CultureInfo.InvariantCulture,
            DifficultyPanelController.Localize(
                "ui.difficulty.exp.buffs",
                "Other EXP buffs multiply this reward. Example: a +50% server buff gives {0}."),
            DifficultyPanelController.FormatMultiplier(
                TierRewardRules.Experience(step, rebirth, unlocked) * 1.5));
        // True for every step up to 50; it only chooses which range text is shown below.
        bool pastRewardRamp = step <= 50;
        // The text is picked in order: late-tier text, then the guarantee text when quality ranges
        // are off, then the item-level examples for steps up to 50, else the shorter range text.
        root.Q<Label>("difficulty-quality-limit").text = DifficultyTable.UsesLateTier(step)
            ? DifficultyPanelController.Localize(
                "ui.difficulty.quality.late_range",
                "The drop range widens with tier. Best quality: 1 in 80.")
            : !TierRewardRules.QualityRangesOn
                ? DifficultyPanelController.Localize(
                    "ui.difficulty.quality.guarantee",
                    "Level 100+ gear: after two minimum-quality drops at this tier the next reaches the maximum. Below level 100: item quality by item level, up to five values: Lv 1 = 0 · Lv 50 = 21–25 · Lv 90–99 = 41–45.")
            : pastRewardRamp
                ? DifficultyPanelController.Localize(
                    "ui.difficulty.quality.range_examples",
                    "Level 100+ gear drops in this tier's range. Best quality: 1 in 80. Item quality by item level: Lv 1 = 0 · Lv 50 = 21–25 · Lv 90–99 = 41–45.")
                : DifficultyPanelController.Localize(
                    "ui.difficulty.quality.range",
                    "Level 100+ gear drops in this tier's range. Best quality: 1 in 80. Lower-level gear has a smaller range.");
    }

    private static void UpdateRequirements(VisualElement root, int step, DifficultyState state)
    {
        root.Q<Label>("difficulty-requirements-title").text = DifficultyPanelController.FormatLocalized(
            "ui.difficulty.quests.title",
            "Tier {0} requirements",
            step);
        // The localized format puts the player's count in {0} and the requirement in {1}, matching
        // the argument order here.
        root.Q<Label>("difficulty-requirements-rebirth").text = string.Format(
            CultureInfo.InvariantCulture,
            DifficultyPanelController.Localize("ui.difficulty.quests.rebirth", "Rebirths: need {1} · have {0}"),
            DifficultyPanelController.GetPlayerRebirths(),
            DifficultyTable.RequiredRebirth(step));
        // Step 0 has no quest line; the starting-tier note is shown in its place below.
        bool showsQuest = step > 0;
        float huntFraction;
        var questLabel = root.Q<Label>("difficulty-quests-combat");
        // The hunt fraction is not used here; only the status text matters.
        questLabel.text = showsQuest ? TierQuestStatus(step, out huntFraction) : string.Empty;
        // Hidden on late tiers when it would repeat the lock reason.
        bool repeatsLockReason = DifficultyTable.UsesLateTier(step)
            && root.Q<Label>("difficulty-lock-reason").text == questLabel.text;
        questLabel.style.display = showsQuest && !repeatsLockReason
            ? DisplayStyle.Flex : DisplayStyle.None;
        // The materials label is always hidden by this pass.
        root.Q<Label>("difficulty-quests-materials").style.display = DisplayStyle.None;
        DifficultyPanelController.SetText(root.Q<Label>("difficulty-quests-note"),
            "ui.difficulty.quests.start", "Starting tier. No quest required.");
        // The note's text is set every time, but it is visible only on step 0.
        root.Q<Label>("difficulty-quests-note").style.display =
            step == 0 ? DisplayStyle.Flex : DisplayStyle.None;
        // Capped only for a late-tier step directly after the server's unlocked tier; the progress
        // text is then just the final-cap line instead of the unlock status.
        bool capped = DifficultyTable.UsesLateTier(step) && state.HasServerValue
            && step == state.Unlocked + 1;
        string progress = capped
            ? DifficultyPanelController.FormatLocalized(
                "ui.difficulty.final_cap",
                "Final tier: {0}",
                200)
            : NextUnlockStatus(state, out huntFraction);
        // Without the cap, the final-cap line is appended under the unlock status whenever late
        // tiers are on.
        if (DifficultyTable.LateTiersOn && !capped)
            progress += "\n" + DifficultyPanelController.FormatLocalized(
                "ui.difficulty.final_cap",
                "Final tier: {0}",
                200);
        // The tier-kill count is added only with late tiers off and a server value present;
        // negative counts are shown as 0.
        root.Q<Label>("difficulty-progress").text = progress
            + (!DifficultyTable.LateTiersOn && state.HasServerValue
                ? "\n" + DifficultyPanelController.FormatLocalized(
                    "ui.difficulty.kills.stat",
                    "Tier kills: {0}",
                    Math.Max(0, state.Kills))
                : string.Empty);
        DifficultyPanelController.SetText(root.Q<Label>("difficulty-combat-rule"),
            "ui.difficulty.change.combat_rule",
            "Leave combat to change tiers. Wait 10 seconds after you hit a monster or a monster hits you.");
        RefreshRequirementCards(root, step, state);
    }

    // One card per late-tier condition: title tab, sprite, requirement and a
    // check/X status mark.
    private static void RefreshRequirementCards(VisualElement root, int step, DifficultyState state)
    {
        // Cards are removed on every refresh so repeated calls never stack duplicates; non-late
        // steps are left with an empty container.
        var cards = root.Q("difficulty-requirement-cards");
        cards.Clear();
        if (!DifficultyTable.UsesLateTier(step))
            return;

        int rebirth = DifficultyPanelController.GetPlayerRebirths();
        int claimed = DifficultyPanelController.GetTierClaimedThisLife();
        int requiredRebirth = DifficultyTable.RequiredRebirth(step);
        // Once a tier above 50 has been claimed this life, that tier and any higher step require
        // at least one more rebirth. For example, claimed 60, step 60, rebirth 4 and a table value
        // of 3 give a requirement of 5, so this card shows as pending.
        if (claimed > 50 && step >= claimed)
            requiredRebirth = Math.Max(requiredRebirth, rebirth + 1);

        var rebirthCard = RequirementCard("rebirth", "stat_rebirth_count",
            DifficultyPanelController.Localize("ui.guild.members.col.rebirth", "Rebirth"),
            DifficultyPanelController.FormatLocalized("ui.difficulty.rebirth.needs", "Needs {0}", requiredRebirth));
        var owned = new Label(DifficultyPanelController.FormatLocalized(
            "ui.difficulty.rebirth.have", "You have {0}", rebirth));
        owned.AddToClassList("dv-need-owned");
        rebirthCard.Add(owned);
        MarkRequirement(rebirthCard, rebirth >= requiredRebirth);
        cards.Add(rebirthCard);

        // The hunt counts as met only when the server's unlocked tier has reached this step; a
        // completed but unclaimed quest still shows as pending.
        bool claimedReady = state.HasServerValue && state.Unlocked >= step;
        float fraction;
        string questValue = claimedReady
            ? DifficultyPanelController.Localize("ui.difficulty.hunt.claimed", "Reward claimed")
            : TierQuestStatus(step, out fraction, includeName: false);
        var questCard = RequirementCard("hunt", "stat_difficulty_tier",
            DifficultyPanelController.Localize("ui.difficulty.hunt.title", "World Hunt"),
            questValue);
        MarkRequirement(questCard, claimedReady);
        cards.Add(questCard);
    }

    /// <summary>
    /// Builds heading, icon and value in that order; MarkRequirement later appends the status row
    /// last. The name prefix is also the base of the status element's name.
    /// </summary>
    private static VisualElement RequirementCard(string name, string sprite, string title, string value)
    {
        var card = new VisualElement { name = "difficulty-requirement-" + name };
        card.AddToClassList("ll-detail-card");
        card.AddToClassList("dv-need-card");
        var icon = new VisualElement { pickingMode = PickingMode.Ignore };
        icon.AddToClassList("dv-need-icon");
        DifficultyPanelController.ApplySprite(icon, sprite);
        var heading = new Label(title);
        heading.AddToClassList("dv-heading");
        heading.AddToClassList("dv-card-tab");
        card.Add(heading);
        card.Add(icon);
        var label = new Label(value);
        label.AddToClassList("dv-need-value");
        card.Add(label);
        return card;
    }

    private static void MarkRequirement(VisualElement card, bool done)
    {
        // For the rebirth card this yields "difficulty-requirement-rebirth-status".
        var status = new VisualElement { name = card.name + "-status" };
        status.AddToClassList("dv-need-status");
        status.EnableInClassList("dv-need-done", done);
        var mark = new VisualElement { pickingMode = PickingMode.Ignore };
        mark.AddToClassList("dv-need-mark");
        // Done cards get the check sprite and the done class; others get the close sprite.
        InventoryPresentation.Sprite(mark, done ? "check" : "close");
        status.Add(mark);
        status.Add(new Label(done
            ? DifficultyPanelController.Localize("ui.playerstats.rebirth.met", "Requirement met")
            : DifficultyPanelController.Localize("ui.difficulty.requirement.pending", "Still required")));
        card.Add(status);
    }

    // The next-tier gate: rebirth first, then the tier's World Hunt.
    internal static string NextUnlockStatus(DifficultyState state, out float fraction)
    {
        // Defaults to full progress; each branch that returns a gate or hunt line overwrites it.
        fraction = 1f;
        // Without a server value the player is treated as at tier 0; the value is clamped to
        // 0..PanelCap.
        int unlocked = Math.Max(0, Math.Min(
            DifficultyTable.PanelCap, state.HasServerValue ? state.Unlocked : 0));
        // With late tiers off, a missing rebirth for the next tier is reported before any hunt
        // progress, with fraction 0.
        if (!DifficultyTable.LateTiersOn && unlocked < 50)
        {
            int next = unlocked + 1;
            int requiredRebirth = DifficultyTable.RequiredRebirth(next);
            if (requiredRebirth > 0 && DifficultyPanelController.GetPlayerRebirths() < requiredRebirth)
            {
                fraction = 0f;
                return string.Format(
                    CultureInfo.InvariantCulture,
                    DifficultyPanelController.Localize(
                        "ui.difficulty.next.rebirth",
                        "Tier {0} needs rebirth {1}."),
                    next,
                    requiredRebirth);
            }
        }
        // With late tiers off, progress ends at tier 50.
        if (!DifficultyTable.LateTiersOn)
        {
            return unlocked < 50
                ? HuntLine(unlocked + 1, out fraction)
                : DifficultyPanelController.Localize("ui.difficulty.progress.complete", "All tiers are unlocked.");
        }
        // With late tiers on, progress ends at tier 200.
        if (unlocked >= 200)
            return DifficultyPanelController.Localize("ui.difficulty.progress.complete", "All tiers are unlocked.");
        int nextStep = unlocked + 1;
        // Past tier 50, if any tier was already claimed this life, the next hunt cannot start
        // until a rebirth, so progress is 0.
        if (nextStep > 50 && DifficultyPanelController.GetTierClaimedThisLife() > 0)
        {
            fraction = 0f;
            return DifficultyPanelController.FormatLocalized(
                "ui.difficulty.hunt.next_life", "Rebirth to start the hunt for tier {0}.", nextStep);
        }
        // Steps past 50 get a "World Hunt · Tier N" header and an unnamed status line; steps up to
        // 50 use the named quest line from HuntLine.
        string huntLine = nextStep > 50
            ? DifficultyPanelController.FormatLocalized("ui.difficulty.hunt.tier", "World Hunt · Tier {0}", nextStep)
                + "\n" + TierQuestStatus(nextStep, out fraction, includeName: false)
                + (HuntGiverKnown(nextStep)
                    ? "\n" + HuntGiverPlace(StoryHuntsOn()) + "\n" + HuntClaimRule()
                    : string.Empty)
            : HuntLine(nextStep, out fraction);
        // A missing rebirth is appended after the hunt text. For example, unlocked 55, nothing
        // claimed this life, rebirth 2 and a requirement of 3 end with "Tier 56 needs rebirth 3."
        // as the last line.
        int requiredForNext = DifficultyTable.RequiredRebirth(nextStep);
        return DifficultyPanelController.GetPlayerRebirths() < requiredForNext
            ? huntLine + "\n" + string.Format(
                CultureInfo.InvariantCulture,
                DifficultyPanelController.Localize(
                    "ui.difficulty.next.rebirth",
                    "Tier {0} needs rebirth {1}."),
                nextStep,
                requiredForNext)
            : huntLine;
    }

    // The quest status line, plus the giver's place and claim rule when known.
    private static string HuntLine(int step, out float fraction)
    {
        // The giver and claim lines are appended only when HuntGiverKnown holds.
        string line = TierQuestStatus(step, out fraction, includeName: true);
        return HuntGiverKnown(step)
            ? line + "\n" + HuntGiverPlace(StoryHuntsOn()) + "\n" + HuntClaimRule()
            : line;
    }

    // The giver is named only for steps past 10 where the tier's hunt exists.
    private static bool HuntGiverKnown(int step)
    {
        // Steps 11 to 50 qualify whenever their quest exists; later steps also need late hunts to
        // be on.
        return step > 10
            && (step <= 50 || QuestsCenter.LateHuntsOn)
            && TierQuest(step) != null;
    }

    // With the story roster off, every hunt stays with Sigreag.
    internal static bool StoryHuntsOn()
    {
        // With no current helper or player, the roster counts as off.
        PlayerGeneral g = ObjectHelper.Current != null ? ObjectHelper.Current.PlayerGeneral : null;
        return g != null && g.FeatureOn("story_npc_roster_v1");
    }

    internal static string HuntGiverPlace(bool storyRoster)
    {
        // The place text depends only on the roster flag passed in, so callers decide which giver
        // is named.
        return storyRoster
            ? DifficultyPanelController.Localize("ui.difficulty.hunt.where",
                "Warden Halvek in Cyrolin Harbour")
            : DifficultyPanelController.Localize("ui.difficulty.hunt.where.legacy",
                "Sigreag in Rynthia Highlands");
    }

    internal static string HuntClaimRule()
    {
        return DifficultyPanelController.Localize("ui.difficulty.hunt.claim_rule",
            "Complete the hunt and claim it at level 150.");
    }

    internal static string RebirthTierRule(bool storyRoster)
    {
        // Chooses between two full rebirth descriptions by the same roster flag used for the giver
        // place.
        return storyRoster
            ? DifficultyPanelController.Localize(
                "ui.playerstats.rebirth.description.story",
                "Rebirth grants rebirth points. The first rebirth opens tiers 1–10; each later tier needs one World Hunt from Warden Halvek in Cyrolin Harbour. Claim the hunt at level 150.")
            : DifficultyPanelController.Localize(
                "ui.playerstats.rebirth.description.legacy",
                "Rebirth grants rebirth points. The first rebirth opens tiers 1–10; each later tier needs one World Hunt from Sigreag in Rynthia Highlands. Claim the hunt at level 150.");
    }

    // The tier quest that gates `step`; quest 1411 also covers steps past 10
    // where Ascension is available at the previous step.
    internal static Quest TierQuest(int step)
    {
        // Without a current helper or quest center there is no database, and the result is null.
        List<Quest> all = ObjectHelper.Current != null && ObjectHelper.Current.QuestsCenter != null
            ? ObjectHelper.Current.QuestsCenter.QuestDatabase : null;
        // Find returns the first match in database order, so if both a step-specific quest and
        // quest 1411 match, whichever is listed first is used.
        return all?.Find(q => q.category == Quest.quest_categories.tier
            && (q.unlock_difficulty_step == step
                || (q._quest_ID == 1411 && step > 10
                    && Ascension.IsAvailableAt(step - 1))
            )
        );
    }

    internal static string TierQuestStatus(int step, out float fraction, bool includeName = true)
    {
        // Every path that does not set it leaves progress at 0.
        fraction = 0f;
        // Steps up to 10 need no quest and report full progress.
        if (step <= 10)
        {
            fraction = 1f;
            return DifficultyPanelController.Localize(
                "ui.difficulty.quests.automatic",
                "Unlocks at first rebirth. No quest.");
        }
        // Past 50 with late hunts off, the status says the hunt is not available yet and progress
        // stays 0.
        if (step > 50 && !QuestsCenter.LateHuntsOn)
        {
            return DifficultyPanelController.FormatLocalized(
                "ui.difficulty.quest.later", "The hunt for tier {0} comes in a later update.", step);
        }
        Quest quest = TierQuest(step);
        if (quest == null)
        {
            return DifficultyPanelController.FormatLocalized(
                "ui.difficulty.quest.none", "Tier {0} unlocks with a difficulty quest.", step);
        }
        // When no translation exists, the name falls back to the quest id followed by a period.
        string name = DifficultyPanelController.Localize(
            "quest.title." + quest._quest_ID, quest._quest_ID + ".");
        PlayerGeneral g = ObjectHelper.Current.PlayerGeneral;
        // Failed logs are skipped; the first remaining log for the quest id is used.
        QuestLogs log = g != null && g.PlayerQuestInfo != null
            ? g.PlayerQuestInfo.QuestLogs?.Find(x => x.id == quest._quest_ID
                && x.log != QuestLogs.status.t_fail)
            : null;
        // Quest 1411 repeats per tier: only the run for this step counts.
        if (log != null && quest._quest_ID == 1411 && log.ds + 1 != step)
            log = null;
        // An untaken quest shows its name only when includeName is set.
        if (log == null)
        {
            return includeName
                ? string.Format(
                    CultureInfo.InvariantCulture,
                    DifficultyPanelController.Localize("ui.difficulty.quest.not_taken", "{0}: not taken"),
                    name)
                : DifficultyPanelController.Localize("ui.difficulty.hunt.not_started", "Not started");
        }
        // Done and logged quests both report full progress; a done late-tier quest reads "Ready to
        // claim" even without the name.
        if (log.log == QuestLogs.status.done || log.log == QuestLogs.status.logged)
        {
            fraction = 1f;
            if (DifficultyTable.UsesLateTier(step)
                && log.log == QuestLogs.status.done)
                return DifficultyPanelController.Localize("ui.difficulty.hunt.ready", "Ready to claim");
            return includeName
                ? string.Format(
                    CultureInfo.InvariantCulture,
                    DifficultyPanelController.Localize("ui.difficulty.quest.done", "{0}: done"),
                    name)
                : DifficultyPanelController.Localize("ui.difficulty.hunt.claimed", "Reward claimed");
        }
        // A task counts when its progress meets the requirement for the log's step value; tasks
        // without a progress entry count as not done. For example, three tasks needing 5 each with
        // progress [5, 2] give 1 of 3 and a fraction of about 0.33.
        int total = quest._tasks_to_complete.Count;
        int done = 0;
        for (int i = 0; i < total && i < log.tp.Count; i++)
        {
            if (log.tp[i] >= quest._tasks_to_complete[i].RequiredAmount(log.ds))
                done++;
        }
        // A quest with no tasks reports 0 progress rather than dividing by zero.
        fraction = total == 0 ? 0f : (float)done / total;
        return includeName
            ? string.Format(
                CultureInfo.InvariantCulture,
                DifficultyPanelController.Localize("ui.difficulty.quest.progress", "{0}: in progress {1} of {2}"),
                name,
                done,
                total)
            : string.Format(
                CultureInfo.InvariantCulture,
                DifficultyPanelController.Localize("ui.difficulty.hunt.progress", "{0} / {1} objectives"),
                done,
                total);
    }
}
