/*
 * Builds the inner columns of a minion card: a stage column with the sprite, a trinket placeholder
 * and hit pips, a stats column with per-stat bars and item buttons, an ability column with
 * hero/fight tabs and the passive, plus the hidden rename row and its pencil toggle. The builders
 * write shared fields as they go (nameField, stand, sprite, frameKindShown, treatPop), and later
 * handlers read them back (ShowRename, PlaceStand, the draught popup toggle). Switching the
 * ability tab changes fightView and re-renders, so every builder that reads fightView runs again
 * rather than being patched in place. RefreshTrainingProgress updates trained labels by element
 * name without a rebuild.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;

public sealed partial class MinionWindowView
{
    /// <summary>
    /// Max level (100 and above) skips the numbers. Otherwise exp is clamped into 0..need, so need
    /// 200 and exp 50 gives "50 / 200 EXP" and, in full form, 25% with 150 still to go; exp above
    /// need shows as need / need.
    /// </summary>
    public static string ExpText(int level, long exp, bool full)
    {
        if (level >= 100) return T("ui.minions.exp.max", "Max level");
        var need = MinionRules.KillsToNextLevel(level);
        var left = (int)Math.Max(0, Math.Min(exp, need));
        if (!full) return F("ui.minions.exp.short", "{0} / {1} EXP", Number(left), Number(need));
        var pct = Percent(left / (float)need);
        return F("ui.minions.exp.full", "{0} / {1} EXP ({2}), to next level: {3}", Number(left), Number(need), pct, Number(need - left));
    }

    /// <summary>
    /// The click reads the rename row's resolved display: if it is currently hidden the row is
    /// shown, otherwise it is hidden, so one button acts as a toggle. Before RenameRow has run,
    /// nameField is null and the click always passes false.
    /// </summary>
    Button RenamePencil()
    {
        var pencil = Touch(new Button(() =>
            ShowRename(nameField != null && nameField.parent.resolvedStyle.display == DisplayStyle.None))
        {
            name = "minions-rename-toggle",
            tooltip = T("ui.minions.rename", "Rename")
        });
        MenuTooltipHost.Ask(pencil, true);
        MinionKit.StyleButton(pencil, "minions-small-button");
        var icon = MinionKit.Box("mk-small-icon mk-icon minions-pencil");
        // The atlas icon is only applied when resources exist; otherwise the button keeps an empty
        // icon box.
        if (resources != null) AtlasIcon.Set(icon, resources.getCachedSpriteFromUi2Atlas("menu_v3_accountnickname"), true);
        pencil.Add(icon);
        return pencil;
    }

    VisualElement RenameRow(MinionRecord minion)
    {
        // Position is 1-based within book.minions, matched by uid and captured when the row is
        // built; a uid not found yields 0. Rename later receives this position, not the uid.
        var place = Array.FindIndex(book.minions, m => m.uid == minion.uid) + 1;
        var row = MinionKit.Box("minions-rename-row", "minions-rename-row");
        nameField = new TextField { name = "minions-name-field" };
        nameField.maxLength = 12;
        nameField.value = minion.name ?? "";
        // userData keeps the name as it was at build time, separate from the editable value.
        nameField.userData = minion.name ?? "";
        nameField.AddToClassList("minions-name-field");
        nameField.AddToClassList("minions-touch");
        nameField.style.height = touch;
        MenuTooltipHost.Ask(nameField, true).tooltip = T("ui.minions.name.rule", "Use 3–12 letters A–Z or digits 0–9. Start with a letter.");
        row.Add(nameField);
        var save = Touch(new Button(() => Rename(place))
        {
            name = "minions-rename",
            text = T("ui.minions.rename", "Rename")
        });
        MinionKit.StyleButton(save, "minions-action-button");
        // A local copy is captured so the key handler keeps pointing at this field even after
        // nameField is reassigned by a later rebuild.
        var field = nameField;
        field.RegisterCallback<KeyDownEvent>(evt =>
        {
            // Enter submits only while the field is editable and the save button is enabled; the
            // TrickleDown phase lets this run before the field's own key handling, and propagation
            // is stopped so the key is not handled twice.
            if (field.isReadOnly || !save.enabledInHierarchy || !GuildEnterKey.Handle(evt, false)) return;
            evt.StopImmediatePropagation();
            Rename(place);
        }, TrickleDown.TrickleDown);
        row.Add(save);
        row.Add(MinionKit.Text(T("ui.minions.name.rule", "Use 3–12 letters A–Z or digits 0–9. Start with a letter."), "minions-muted minions-name-rule-text", "minions-name-rule"));
        // The row starts hidden; ShowRename and the pencil toggle reveal it.
        row.style.display = DisplayStyle.None;
        return row;
    }

    /// <summary>
    /// The rename row is the parent of nameField, so toggling the parent's display shows or hides
    /// the field, button and rule text together; the pencil's selected class is kept in step.
    /// </summary>
    void ShowRename(bool show)
    {
        if (nameField == null) return;
        nameField.parent.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
        cardHost.Q("minions-rename-toggle")?.EnableInClassList("selected", show);
    }

    VisualElement StageColumn(MinionRecord minion, VisualElement foot)
    {
        var col = MinionKit.Box("mk-col minions-col-stage");
        stand = MinionKit.Box("minions-stand", "minions-stand");
        stand.Add(MinionKit.Box("minions-stand-disc minions-abs"));
        sprite = new Image { name = "minions-sprite", pickingMode = PickingMode.Ignore, scaleMode = ScaleMode.StretchToFill };
        sprite.AddToClassList("minions-abs");
        // The frame kind is recorded so the sprite can reuse already loaded frames when they
        // belong to the same kind; otherwise the first sprite of the freshly fetched sheet is
        // used, or none if it is missing or empty.
        frameKindShown = Sheet(minion);
        var sheet = resources != null ? resources.get_pet_ui_sprites("ui_pet_" + frameKindShown) : null;
        sprite.sprite = frames != null && frameKind == frameKindShown
            ? frames[0]
            : sheet != null && sheet.Length != 0 ? sheet[0] : null;
        stand.Add(sprite);
        // The stand is repositioned whenever its layout size changes, since placement depends on
        // the resolved geometry.
        stand.RegisterCallback<GeometryChangedEvent>(_ => PlaceStand());

        var trinketSoon = T("ui.minions.trinket.soon", "Trinket: coming soon");
        var trinketHit = MinionKit.Box("minions-trinket-hit minions-abs", "minions-trinket-hit");
        // The hit area gets at least the touch size, and the visual trinket and glyph ignore
        // picking so every click lands on the hit area and shows the notice.
        trinketHit.style.minWidth = touch;
        trinketHit.style.minHeight = touch;
        MenuTooltipHost.Ask(trinketHit, true).tooltip = trinketSoon;
        trinketHit.RegisterCallback<ClickEvent>(_ => ShowNotice(trinketSoon));
        var trinket = MinionKit.Box("minions-trinket minions-abs", "minions-trinket");
        trinket.pickingMode = PickingMode.Ignore;
        var glyph = MinionKit.Box("minions-trinket-glyph", "minions-trinket-glyph");
        glyph.pickingMode = PickingMode.Ignore;
        InventoryGridView.SetUi2Sprite(glyph, TRINKET_GLYPH);
        trinket.Add(glyph);
        trinketHit.Add(trinket);
        stand.Add(trinketHit);
        col.Add(stand);

        var hits = MinionRules.DisplayHits(minion, SpecialStatsOn);
        var pips = MinionKit.Box("minions-hits", "minions-hits");
        MenuTooltipHost.Ask(pips, true).tooltip = F("ui.minions.hits", "Hits it can take: {0}", hits);
        // One pip per hit from DisplayHits; zero or negative hits leave the pip box empty.
        for (var i = 0; i < hits; i++)
        {
            var pip = MinionKit.Box("minions-pip mk-icon");
            StatIconCatalog.ApplyIcon(pip, StatIcons[0]);
            pips.Add(pip);
        }
        col.Add(pips);
        col.Add(MinionKit.Text(trinketSoon, "mk-note minions-trinket-note", "minions-trinket-note"));
        var born = MinionKit.Text(F("ui.minions.born.by", "Awakened by {0}", minion.bornBy), "mk-note minions-born", "minions-born");
        col.Add(born);
        // When a footer is supplied, the born note is hidden rather than removed and the footer
        // takes its place at the bottom.
        if (foot != null)
        {
            born.style.display = DisplayStyle.None;
            col.Add(foot);
        }
        return col;
    }

    VisualElement StatsColumn(MinionRecord minion, MinionRules.Body body)
    {
        var col = MinionKit.Box("mk-col minions-col-stats");
        // A minion counts as out when its uid is in OutUids; this decides whether treats act and
        // whether live training percentages are shown.
        var isOut = Array.IndexOf(OutUids, minion.uid) >= 0;
        var titles = MinionKit.LabelLine(T("ui.minions.stats", "STATS"));
        var buttons = MinionKit.Box("mk-seg");
        if (TreatsOn && !readOnlyCard) TreatButtons(buttons, titles, minion, isOut);
        if (!readOnlyCard) DraughtButton(buttons, titles, minion);
        // The button group is attached only if at least one treat or draught button was added, so
        // read-only cards get a plain title.
        if (buttons.childCount > 0) titles.Add(buttons);
        col.Add(titles);

        var head = MinionKit.Box("minions-stat-row minions-stat-head");
        head.Add(MinionKit.Box("minions-stat-cell"));
        head.Add(MinionKit.Text(T("ui.minions.col.now", "NOW"), "minions-stat-col minions-stat-now-col"));
        head.Add(MinionKit.Text(T("ui.minions.col.born", "BORN"), "minions-stat-col"));
        head.Add(MinionKit.Text(T("ui.minions.col.trained", "TRAINED"), "minions-stat-col minions-stat-trained-col"));
        col.Add(head);

        var trained = 0;
        // Four stats are built in order, and their trained parts are summed for the total line,
        // shown against 128.
        for (var stat = 0; stat < 4; stat++)
        {
            col.Add(StatRow(minion, body, stat, isOut));
            trained += Part(minion.trained, stat);
        }
        var trainedLine = MinionKit.Text(F("ui.minions.trained.line", "Trained {0} / {1}", trained, 128), "mk-note minions-trained-line", "minions-trained-line");
        trainedLine.AddManipulator(new Clickable(() =>
            ShowNotice(T("ui.minions.trained.hint", "Your combat actions train the Minion that is out while it is up."))));
        // The born sum is shown against 124; tapping either total line explains it in a notice.
        var bornLine = Touch(MinionKit.Text(F("ui.minions.born.total", "Born total {0} / {1}", MinionRules.BornSum(minion), 124), "mk-note minions-trained-line", "minions-roll-text"));
        bornLine.AddManipulator(new Clickable(() =>
            ShowNotice(T("ui.minions.born.hint", "The sum of the four BORN numbers. It never changes."))));
        var totals = MinionKit.Box("minions-totals", "minions-totals");
        totals.Add(trainedLine);
        totals.Add(bornLine);
        col.Add(totals);

        var bonus = MinionRules.FightBonus(minion);
        // The egg line only appears with a positive fight bonus; a bonus of 0.15 shows as +15%.
        // Red eggs get a different element name from gold ones.
        if (bonus > 0f)
        {
            var rarity = ItemInspectorBlocks.SeedEgg(minion.red, minion.gold);
            var eggLine = Touch(MinionKit.Text(F("ui.minions.egg.bonus", "{0} egg: +{1}% in Minion fights", rarity, Mathf.RoundToInt(bonus * 100f)),
                "mk-note minions-trained-line", minion.red ? "minions-red-bonus" : "minions-gold-bonus"));
            eggLine.AddManipulator(new Clickable(() =>
                ShowNotice(F("ui.minions.egg.hint", "{0} egg: stronger in Minion fights. Same help to your hero.", rarity))));
            col.Add(eggLine);
        }
        // Any popup reference from an earlier build is dropped, so the first draught click on this
        // fresh card opens a new popup instead of trying to remove a stale one.
        treatPop = null;
        return col;
    }

    VisualElement StatRow(MinionRecord minion, MinionRules.Body body, int stat, bool isOut = false)
    {
        // With no body the kind value is 0 and the tooltip shows "-".
        var kind = body == null ? 0 : MinionRules.BaseStat(body, stat, SpecialStatsOn);
        var born = Part(minion.born, stat);
        var trained = Part(minion.trained, stat);
        // Bars scale with level, treating level 0 as 1: level 50 gives 0.5. With kind 30, born 20,
        // trained 10 the segments get values 30, 10 and 5, which Segment turns into 12.5%, about
        // 4.2% and about 2.1% of the bar.
        var scale = Math.Max(1, minion.level) / 100f;
        var row = MinionKit.Box("mk-row minions-stat-row mk-stat-" + stat, "minions-stat-" + stat);
        row.tooltip = T("ui.minions.part.kind", "Kind") + " " + (body == null ? "-" : kind.ToString(CultureInfo.InvariantCulture));
        var cell = MinionKit.Box("minions-stat-cell");
        cell.Add(MinionKit.Text(StatName(stat), "minions-stat-name"));
        var bar = MinionKit.Box("minions-bar");
        bar.Add(Segment("mk-bar-kind", 2 * kind * scale));
        bar.Add(Segment("mk-bar-born", born * scale));
        bar.Add(Segment("mk-bar-trained", trained * scale));
        cell.Add(bar);
        // The treat marker is drawn only on the stat the minion's treat applies to.
        if (stat == minion.treatStat) TreatMark(cell, minion);
        row.Add(cell);
        row.Add(MinionKit.Text(MinionRules.DisplayStat(minion, stat, SpecialStatsOn).ToString(CultureInfo.InvariantCulture),
            "minions-stat-col minions-stat-now-col mk-now", "minions-stat-now-" + stat));
        row.Add(MinionKit.Text(born.ToString(CultureInfo.InvariantCulture),
            "minions-stat-col " + MinionKit.BornClass(born), "minions-stat-born-" + stat));
        // Live training progress is passed only for the minion that is out; others show just the
        // trained number.
        row.Add(MinionKit.Text(TrainedText(minion, stat, isOut ? book?.outTrain : null),
            "minions-stat-col minions-stat-trained-col mk-muted", "minions-stat-trained-" + stat));
        return row;
    }

    void RefreshTrainingProgress(MinionRecord minion)
    {
        // Labels are found by the names StatRow gave them, so this only works after StatRow has
        // built them; missing labels are skipped. The current book.outTrain is passed without
        // checking whether this minion is out.
        for (var stat = 0; stat < 4; stat++)
        {
            var label = cardHost.Q<Label>("minions-stat-trained-" + stat);
            if (label != null) label.text = TrainedText(minion, stat, book.outTrain);
        }
    }

    public static string TrainedText(MinionRecord minion, int stat, int[] outTrain)
    {
        var text = Part(minion.trained, stat).ToString(CultureInfo.InvariantCulture);
        // The percentage is appended only when progress exists for this stat and the stat can
        // still train; trained 7 with 40 in outTrain gives "7 · 40%".
        if (outTrain == null || stat >= outTrain.Length || !MinionRules.CanTrain(minion, (MinionRules.StatKind)stat)) return text;
        return text + " · " + outTrain[stat].ToString(CultureInfo.InvariantCulture) + "%";
    }

    static VisualElement Segment(string className, float value)
    {
        var part = MinionKit.Box(className + " minions-bar-part");
        // A value of 240 fills the bar; the width is clamped to 0..100%, so larger values stop at
        // full.
        part.style.width = Length.Percent(Mathf.Clamp(100f * value / 240f, 0f, 100f));
        return part;
    }

    VisualElement AbilityColumn(MinionRecord minion)
    {
        var col = MinionKit.Box("mk-col mk-col-last minions-col-abilities");
        var titles = MinionKit.LabelLine(T("ui.minions.abilities", "ABILITIES"));
        var seg = MinionKit.Box("mk-seg");
        seg.Add(UseTab("minions-use-hero", T("ui.minions.seg.hero", "Hero"), T("ui.minions.beside", "Beside the hero"), false));
        seg.Add(UseTab("minions-use-fight", T("ui.minions.seg.fight", "Fight"), T("ui.minions.fight", "In a Minion fight"), true));
        titles.Add(seg);
        col.Add(titles);

        // Stat 1 is the base for ability values; in hero view it is converted through HeroAttackOf
        // for the minion's body before being passed to each row.
        var hero = MinionRules.DisplayStat(minion, 1, SpecialStatsOn);
        if (!fightView) hero = MinionRules.HeroAttackOf(hero, minion.body);
        var list = minion.abilities ?? new int[0];
        for (var i = 0; i < list.Length; i++)
        {
            var id = list[i];
            // Ids outside 1..ABILITIES.Length-1 are skipped, but the original index is still
            // passed so element names match slot positions.
            if (id < 1 || id >= MinionRules.ABILITIES.Length) continue;
            col.Add(AbilityRow(id, i, hero));
        }
        var passiveTitle = T("ui.minions.passive.tab", "PASSIVE");
        var passiveTabs = MinionKit.LabelTab(passiveTitle);
        passiveTabs.AddToClassList("minions-passive-tab");
        col.Add(passiveTabs);
        var chip = PassiveChip(minion);
        // Editable hero view puts a help button beside the passive chip; otherwise the chip stands
        // alone, and in hero view the ability rule is shown inline instead.
        if (!fightView && !readOnlyCard)
        {
            var passiveLine = MinionKit.Box("mk-label-line");
            chip.style.flexGrow = 1f;
            chip.style.flexShrink = 1f;
            passiveLine.Add(chip);
            var help = Touch(new Button { name = "minions-passive-help" });
            MinionKit.StyleButton(help, "minions-team-info");
            help.Add(MinionKit.Text("?", "minions-pop-text mk-bold"));
            help.clicked += () => OpenPassiveHelp(help, passiveTitle, AbilityRuleText(minion, SpecialStatsOn));
            passiveLine.Add(help);
            col.Add(passiveLine);
        }
        else
        {
            col.Add(chip);
            if (!fightView) col.Add(MinionKit.Text(AbilityRuleText(minion, SpecialStatsOn), "mk-note", "minions-ability-rule"));
        }
        return col;
    }

    void OpenPassiveHelp(Button trigger, string title, string rule)
    {
        // The popup sits on a full layer added to cardHost; it closes through the Close button or
        // a navigation cancel reaching the layer.
        var layer = MinionKit.Box("minions-pop-layer", "minions-passive-help-layer");
        var popup = ConfirmFrame("minions-passive-help-popup", "minions-confirm minions-bank-pop", title, out var lines);
        lines.Add(MinionKit.Text(rule, "minions-confirm-line", "minions-ability-rule"));
        var buttons = MinionKit.Box("popup-actions minions-bank-actions");
        var close = BankClose(T("ui.close", "Close"), () => layer.RemoveFromHierarchy());
        close.name = "minions-passive-help-close";
        buttons.Add(close);
        popup.Add(buttons);
        layer.Add(popup);
        layer.RegisterCallback<NavigationCancelEvent>(e => { layer.RemoveFromHierarchy(); e.StopPropagation(); });
        cardHost.Add(layer);
        // Focusing Close lets keyboard or gamepad cancel events start inside the layer so they
        // bubble to its handler.
        close.Focus();
    }

    public static string AbilityRuleText(MinionRecord minion, bool specialStats)
    {
        // Stat 3 drives how often abilities fire; the interval is rounded to whole seconds for the
        // text.
        var power = MinionRules.DisplayStat(minion, 3, specialStats);
        var seconds = Mathf.RoundToInt(MinionRules.AbilityInterval(power));
        return F("ui.minions.abilities.when", ABILITY_RULE_FALLBACK, seconds);
    }

    VisualElement PassiveChip(MinionRecord minion)
    {
        // The passive depends on body and colour; its enum number selects both the icon and the
        // localisation key, with the enum name as fallback text.
        var passive = MinionRules.PassiveOf(minion.body, minion.colour);
        var row = MinionKit.Box("mk-row minions-passive-chip", "minions-passive-chip");
        var title = MinionKit.Box("mk-row-title");
        var icon = MinionKit.Box("mk-row-icon mk-icon");
        StatIconCatalog.ApplyIcon(icon, PassiveIcons[(int)passive]);
        title.Add(icon);
        title.Add(MinionKit.Text(T("ui.minions.passive.name." + (int)passive, passive.ToString()), "mk-row-name minions-passive-name"));
        row.Add(title);
        row.Add(MinionKit.Text(PassiveLevelText(passive, minion.level, RuleVersion, TunedPassivesOn), "mk-row-line", "minions-passive"));
        return row;
    }

    Button UseTab(string name, string text, string tip, bool fight)
    {
        var tab = Touch(new Button(() =>
        {
            // Clicking the active tab does nothing; otherwise the view flips, sheetKey is cleared
            // and the whole card is rendered again, which is also how the selected highlight
            // moves.
            if (fightView == fight) return;
            fightView = fight;
            sheetKey = null;
            Render();
        }) { name = name, text = text, tooltip = tip });
        MinionKit.StyleButton(tab, "minions-use-tab");
        tab.EnableInClassList("ll-tab-selected", fightView == fight);
        return tab;
    }

    VisualElement AbilityRow(int id, int index, int attack)
    {
        var a = MinionRules.ABILITIES[id];
        // Rarity sets both a style class and a tooltip key whose fallback is empty.
        var rarity = MinionRules.AbilityRarity(id);
        var row = MinionKit.Box("mk-row minions-ability minions-rarity-" + rarity, "minions-ability-" + index);
        row.tooltip = T("ui.minions.rarity." + rarity, "");
        var title = MinionKit.Box("mk-row-title");
        var icon = MinionKit.Box("mk-row-icon mk-icon");
        StatIconCatalog.ApplyIcon(icon, RoleIcons[MinionRules.AbilityRole(id)]);
        title.Add(icon);
        title.Add(MinionKit.Text(T("ui.minions.ability.name." + id, MinionRules.ABILITY_NAMES[id]), "mk-row-name minions-ability-name"));
        row.Add(title);
        // Fight view formats the fight power and the ability's fight percentage; hero view formats
        // the value computed from attack for the current rule version, plus its seconds and count.
        var line = fightView
            ? F("ui.minions.ability.fight." + id, "", MinionRules.FightPower(id, WildFightPowerOn), Percent(a.FightValue))
            : F("ui.minions.ability.hero." + id, "",
                Percent(MinionRules.AbilityValueForVersion(id, attack, RuleVersion)), a.Seconds, a.Count);
        row.Add(MinionKit.Text(line, "mk-row-line minions-ability-line"));
        return row;
    }

    static string TreatMarkText(int minutes)
    {
        // 25 rounds to itself, matching the 25% speed-up stated in the treat rule text.
        return F("ui.minions.treat.mark", "+{0}%, {1} min",
            Mathf.RoundToInt(25f), minutes);
    }

    public static int TreatMinutesLeft(float endsAt, float now)
    {
        // Remaining time is rounded up to whole minutes: 61 seconds left gives 2; at or past the
        // end it is 0.
        if (now >= endsAt) return 0;
        return Mathf.CeilToInt((endsAt - now) / 60f);
    }

    int TreatUid(int itemId)
    {
        // 0 means no such item, either because the lookup callback is missing or it returned
        // nothing; callers use 0 to hide buttons.
        var item = TreatItem?.Invoke(itemId);
        return item != null ? item.itemUniqueID : 0;
    }

    static bool Knocked(MinionRecord minion)
    {
        // downUntil is compared with the current Unix time in seconds; a null minion is never
        // knocked.
        return minion != null && minion.downUntil > DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }

    void TreatButtons(VisualElement buttons, VisualElement line, MinionRecord minion, bool isOut)
    {
        var wake = TreatUid(29818);
        var training = TreatUid(29819);
        var rule = T("ui.minions.treat.rule", "Treats work on the Minion you have out. Wake Treat: up at once with half its hits. Training Treat: one stat trains 25% faster for 30 min online.");
        // The wake button only appears when a wake treat is held and the minion is down; it acts
        // only on the out minion and otherwise shows a notice.
        if (wake != 0 && Knocked(minion))
            buttons.Add(TreatButton("minions-treat-wake", 29818, T("ui.minions.treat.wake.short", "Wake"), () =>
            {
                if (isOut) UseTreat?.Invoke(wake, minion.uid, 0);
                else ShowNotice(T("ui.minions.treat.out", "Send it out first."));
            }));
        if (training != 0)
        {
            // The shown count is at least 1, even if the count callback is missing or reports
            // less.
            var count = Math.Max(1, TreatCount?.Invoke(29819) ?? 1);
            buttons.Add(TreatButton("minions-treat", 29819, F("ui.minions.treat.short", "Treat ×{0}", count), () =>
                ToggleTreatPop(line.parent, minion, training, isOut, rule)));
        }
    }

    Button TreatButton(string name, int itemId, string text, Action click)
    {
        return SmallButton(name, resources != null ? resources.getItemIcon(itemId) : null, text, click);
    }

    Button SmallButton(string name, Sprite iconSprite, string text, Action click)
    {
        var button = Touch(new Button(click) { name = name });
        MinionKit.StyleButton(button, "minions-small-button");
        var icon = MinionKit.Box("mk-small-icon mk-icon");
        if (iconSprite != null) AtlasIcon.Set(icon, iconSprite);
        button.Add(icon);
        button.Add(MinionKit.Text(text, "minions-treat-label"));
        return button;
    }

    int DraughtsHeld()
    {
        var total = 0;
        // Counts are summed over all draught recipes, negative counts treated as 0 and a missing
        // callback as 0.
        foreach (var recipe in craftingRecipesDatabase.DraughtRecipes(true)) total += Math.Max(0, DraughtHeld?.Invoke(recipe.Item2) ?? 0);
        return total;
    }

    /// <summary>Draught of each colour held: one button, and the flask asks which.</summary>
    void DraughtButton(VisualElement buttons, VisualElement line, MinionRecord minion)
    {
        var held = DraughtsHeld();
        // Nothing is shown when cooking is off, the minion is at max level, or no draught is held.
        if (!CookingOn || minion.level >= 100 || held < 1) return;
        var kinds = new List<material.material_translation>();
        // Because at least one draught is held, at least one kind has a positive count, so
        // kinds[0] exists for the icon.
        foreach (var recipe in craftingRecipesDatabase.DraughtRecipes(true))
            if ((DraughtHeld?.Invoke(recipe.Item2) ?? 0) > 0) kinds.Add(recipe.Item2);
        buttons.Add(SmallButton("minions-draught", resources != null ? resources.getItemIcon(kinds[0]) : null,
            F("ui.minions.draught.short", "Draught ×{0}", held), () =>
            {
                // With a single kind held, the click infuses it directly with no popup.
                if (kinds.Count == 1)
                {
                    Infuse?.Invoke(minion.uid, kinds[0]);
                    return;
                }
                // A second click closes the open popup; treatPop is shared with the treat popup,
                // so whichever is open is closed.
                if (treatPop != null)
                {
                    treatPop.RemoveFromHierarchy();
                    treatPop = null;
                    return;
                }
                treatPop = MinionKit.Box("ll-panel-frame ll-v3-panel mk-pop minions-treat-pop", "minions-draught-pop");
                foreach (var kind in kinds)
                {
                    var chosen = kind;
                    // Each popup button infuses its own captured kind, labelled with the localised
                    // material name.
                    var b = Touch(new Button(() => Infuse?.Invoke(minion.uid, chosen)) { text = CraftingData.Local("material.name." + (int)chosen) });
                    MinionKit.StyleButton(b, "minions-action-button");
                    treatPop.Add(b);
                }
                line.parent.Add(treatPop);
            }));
    }
}
