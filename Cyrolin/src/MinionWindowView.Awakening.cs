/*
 * Builds the Awakening tab's seed, empty and locked slot tiles, the kill-to-minion loop strip, the
 * timed awakening reveal and the minion sheet's header and level bar. Three scheduled items drive
 * the animations: a 200 ms pulse tick for seed pictures, a 125 ms reveal tick for the hatch beats
 * and a 125 ms summon tick for the summon clip. SeedTile only queues entries in the shared pulses
 * list, and PulseStart starts them afterwards. Awakening must register its parts and sprite before
 * StartReveal runs, because RevealStep reads them. The reveal starts the summon at beat 11 or on a
 * skip, and SeedsOff pauses all three ticks.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UIElements;
using static material;

/// <summary>Minion window: Team, Awakening, Cages and Bank tabs.</summary>
public sealed partial class MinionWindowView
{
    /// <summary>
    /// Builds one seed tile: picture, name, rarity chip, kill bar, status line and an optional
    /// break button. It also queues the picture's pulse, which only runs once PulseStart is called.
    /// </summary>
    private VisualElement SeedTile(MinionSeed seed)
    {
        // Can be null, and is then used only for the icon fallback below.
        MinionRules.Family? family = SeedFamily(seed);
        // Kills are capped at 3000, so the bar never passes 100% and the pulse period never drops
        // below its fastest value.
        int kills = Math.Min(seed.kills, 3000);
        // A seed counts as ready when its own flag says so or when the capped kills reach the 3000
        // limit.
        bool ready = seed.Ready || kills >= 3000;
        VisualElement tile = MinionKit.Box("minions-seed-tile", "minions-seed-" + seed.uid);
        tile.EnableInClassList("ready", ready);
        VisualElement picture = Box("minions-seed-pic mk-icon");
        // The typed icon depends on body, red and gold. The gold class is a fallback tint, used
        // only when no typed sprite exists and the seed is gold but not red.
        Sprite typed = resources?.GetMinionSeedIcon(seed.body, seed.red, seed.gold);
        picture.EnableInClassList("gold", typed == null && seed.gold && !seed.red);
        // Fallback order: the typed sprite, then the family's material item icon, then no icon
        // when the family is unknown.
        AtlasIcon.Set(
            picture,
            typed != null ? typed : (family.HasValue ? resources?.getItemIcon(FamilyMaterial(family.Value)) : null));
        tile.Add(picture);
        tile.Add(MinionKit.Text(SlotSeedName(seed), "minions-seed-name minions-seed-line"));
        tile.Add(MinionKit.Text(SeedChip(seed), "minions-seed-chip"));
        VisualElement bar = MinionKit.Box("minions-seed-bar");
        VisualElement fill = MinionKit.Box("minions-seed-fill");
        // The fill width is a share of 3000; for example 750 kills gives 25%.
        fill.style.width = Length.Percent(100f * kills / 3000f);
        bar.Add(fill);
        tile.Add(bar);
        tile.Add(
            ready ? MinionKit.Text(T("ui.minions.seed.ready", "Awakening…"), "minions-seed-ready minions-seed-line")
                  : MinionKit.Text(F("ui.minions.seed.kills", "{0} / {1} kills", Number(kills), Number(3000)), "minions-seed-kills minions-seed-line"));
        // Breaking is offered only at the warden with cooking enabled, and never for a seed that
        // is already ready.
        if (AtWarden && CookingOn && !ready)
        {
            Button breakSeed = Touch(new Button(() => AskBreak(seed)) { name = "minions-break-seed" });
            MinionKit.StyleButton(breakSeed, "minions-small-button");
            breakSeed.AddToClassList("minions-seed-break");
            VisualElement breakIcon = MinionKit.Box("mk-small-icon mk-icon minions-seed-break-icon", "minions-seed-break-icon");
            AtlasIcon.Set(breakIcon, resources?.getItemIcon(material_translation.soul_ash));
            breakSeed.Add(breakIcon);
            breakSeed.Add(MinionKit.Text(F("ui.minions.seed.break.ash", "Break · {0} Soul Ash", Number(1)), "minions-treat-label", "minions-seed-break-label"));
            tile.Add(breakSeed);
        }
        // The period shrinks linearly from 1800 ms at 0 kills to 520 ms at 3000, with a 200 ms
        // floor; 1500 kills gives Lerp(1800, 520, 0.5) = 1160 ms.
        pulses.Add(new SeedPulse
        {
            Picture = picture,
            PeriodMs = Mathf.Max(200, Mathf.RoundToInt(Mathf.Lerp(1800f, 520f, (float)kills / 3000))),
        });
        return tile;
    }

    /// <summary>
    /// Ember maps to fire_orb and Bone to cha_bone; every other family, Egg included, maps to
    /// snake_egg.
    /// </summary>
    private static material_translation FamilyMaterial(MinionRules.Family family) =>
        family == MinionRules.Family.Ember ? material_translation.fire_orb :
        family == MinionRules.Family.Bone ? material_translation.cha_bone : material_translation.snake_egg;

    /// <summary>
    /// Dimmed placeholder for an open slot; the index is used only in the element name.
    /// </summary>
    private VisualElement EmptySlotTile(int index)
    {
        VisualElement tile = MinionKit.Box("minions-seed-tile dim", "minions-slot-" + index);
        VisualElement art = Box("minions-seed-art");
        VisualElement picture = Box("minions-seed-pic mk-icon");
        AtlasIcon.Set(picture, AwakeningSlotIcon);
        art.Add(picture);
        art.Add(MinionKit.Text("+", "minions-seed-plus"));
        tile.Add(art);
        tile.Add(MinionKit.Text(T("ui.minions.slot.empty", "Empty slot"), "minions-seed-name minions-seed-line"));
        tile.Add(MinionKit.Text(T("ui.minions.slot.drop", "Monsters drop Eggs, Bones, Embers"), "minions-seed-region minions-seed-line"));
        return tile;
    }

    private VisualElement LockedSlotTile(int index)
    {
        // Treats the owned count as at least 1, even when the book reports zero or less.
        int owned = Math.Max(1, book.slots);
        int gemSlots = AwakeningGemSlots;
        // Tailoring slots come from the three-argument overload, so the book's tailoring count
        // decides when it is known.
        bool tailor = TailoringSlot(index, owned, book.slotsTailor);
        (int Slots, bool Tailor, int Level, int Price, IReadOnlyDictionary<material_translation, int> Items) tailorRecipe =
            craftingRecipesDatabase.MinionExpansions[craftingRecipesDatabase.MinionExpansionIndex(29812)];
        // A gem unlock needs a non-tailoring slot, a purchase callback, a non-negative gem slot
        // count and a positive MinionRules.Grow result.
        bool unlock = !tailor && BuyAwakeningSlot != null && gemSlots >= 0 && MinionRules.Grow(gemSlots, 3,
            owned, 6, 1) > 0;
        // Only the slot right after the owned ones, or one directly after a tailoring slot, is
        // buyable now; with 4 owned, index 4 is next and index 5 is not.
        bool next = unlock && (index == owned || TailoringSlot(index - 1, owned, book.slotsTailor));
        string tileName = "minions-slot-locked-" + index;
        VisualElement tile;
        // Three tile kinds: a tailoring button that only shows the loom notice, a gem-unlock
        // button, and a plain element that does not respond to clicks.
        if (tailor)
        {
            tile = Touch(new Button(() => ShowNotice(F("ui.minions.slot.tailoring.loom", "Tailoring {0} · {1} gold · made at the loom",
                tailorRecipe.Level, Number(tailorRecipe.Price)))) { name = tileName });
        }
        else if (unlock)
        {
            tile = Touch(new Button(() =>
            {
                // Passes the gem slot count captured when the tile was built, not a fresh value.
                if (next) BuyAwakeningSlot?.Invoke(gemSlots);
                else ShowNotice(T("ui.minions.slot.unlock.previous", "Unlock the slot before this one"));
            }) { name = tileName });
        }
        else
        {
            tile = new VisualElement { name = tileName };
        }
        tile.AddToClassList("minions-seed-tile");
        // Every tile except the next buyable slot is dimmed, including tailoring tiles.
        tile.EnableInClassList("dim", !next);
        VisualElement picture = Box("minions-seed-pic minions-seed-art mk-icon");
        InventoryPresentation.Sprite(picture, "lock");
        tile.Add(picture);
        tile.Add(MinionKit.Text(T("ui.minions.slot.locked", "Locked slot"), "minions-seed-name minions-seed-line"));
        if (tailor)
        {
            tile.Add(MinionKit.Text(F("ui.minions.slot.tailoring", "Tailoring {0} · {1} gold", tailorRecipe.Level, Number(tailorRecipe.Price)),
                "minions-seed-cost minions-seed-line"));
        }
        else
        {
            // Any non-tailoring tile shows the gem price, even when the unlock is unavailable.
            VisualElement row = Box("minions-seed-cost-row");
            VisualElement gem = Box("minions-seed-gem mk-icon");
            AtlasIcon.Set(gem, resources?.getSpriteFromAllAtlas(GEM_ICON));
            row.Add(gem);
            row.Add(MinionKit.Text(Number(600), "minions-seed-price"));
            tile.Add(row);
        }
        return tile;
    }

    /// <summary>The first three slots are tailoring slots.</summary>
    public static bool TailoringSlot(int index) =>
        index < 3;

    /// <summary>
    /// With a known tailoring count, counts from the owned slots; otherwise falls back to the fixed rule.
    /// </summary>
    public static bool TailoringSlot(int index, int slots, int slotsTailor)
    {
        // With a known tailoring count, a slot is tailoring when index - slots < 2 - slotsTailor.
        // For slots 4 and slotsTailor 0, indices 4 and 5 are tailoring and 6 is not; with
        // slotsTailor 2 none are.
        if (slotsTailor >= 0)
            return index - slots <
                    2 - slotsTailor;
        // A negative tailoring count means it is unknown, so only indices 0 to 2 count as
        // tailoring.
        return TailoringSlot(index);
    }

    /// <summary>
    /// The loop strip: kill monsters, a seed drops, a minion awakens.
    /// </summary>
    private VisualElement LoopStrip()
    {
        VisualElement strip = MinionKit.Box("minions-loop", "minions-loop");
        VisualElement monster = MonsterPicture(LOOP_MONSTER);
        MenuTooltipHost.Ask<VisualElement>(monster).tooltip = T("ui.minions.loop.kill", "Kill monsters");
        strip.Add(monster);
        strip.Add(LoopArrow());
        VisualElement seed = Box("minions-loop-icon mk-icon");
        // The strip always shows the first entry of SeedIcons, whatever the player's seeds are.
        AtlasIcon.Set(seed, resources?.getSpriteFromAllAtlas(SeedIcons[0]));
        MenuTooltipHost.Ask<VisualElement>(seed).tooltip = T("ui.minions.loop.seed", "An Egg, Bone or Ember drops");
        strip.Add(seed);
        strip.Add(LoopArrow());
        VisualElement minion = Box("minions-loop-icon mk-icon");
        LoopCreature(minion, LOOP_MINION);
        MenuTooltipHost.Ask<VisualElement>(minion).tooltip = T("ui.minions.loop.minion", "A Minion");
        strip.Add(minion);
        return strip;
    }

    /// <summary>The body's first UI still.</summary>
    private Sprite Thumbnail(int body) =>
        resources != null ? resources.get_pet_ui_sprites("ui_pet_" + body)?.FirstOrDefault() : null;

    /// <summary>
    /// Shows the monster's idle frame once its art has loaded; detaching releases the art.
    /// </summary>
    private static VisualElement MonsterPicture(int monster)
    {
        // Starts without a sprite; the sprite is set only after the asynchronous art load
        // succeeds.
        Image picture = new Image
        {
            name = "minions-loop-monster",
            scaleMode = ScaleMode.ScaleToFit
        };
        picture.AddToClassList("minions-loop-icon");
        // A generation counter shared by both callbacks: each attach takes a new value, and each
        // detach bumps it so pending loads become stale.
        int request = 0;
        picture.RegisterCallback<AttachToPanelEvent>(_ =>
        {
            int current = ++request;
            MonsterArtLoader.Request(monster, ready =>
            {
                // Drops a load that failed, finished after detach, or belongs to an earlier
                // attach, so a late callback cannot set a sprite on a reused picture.
                if (!ready || picture.panel == null || current != request) return;
                Dictionary<string, Sprite[]> animations = MonsterArtLoader.Animations(monster);
                if (animations == null) return;
                // Tries the idle and walk keys in this order and takes the first clip whose first
                // frame is non-null; if none matches, the picture stays empty.
                foreach (string key in new[] { "idle_down", "idledown", "idle", "walkdown", "walk" })
                {
                    if (!animations.TryGetValue(key, out Sprite[] frames) ||
                        frames.Length == 0 || frames[0] == null) continue;
                    picture.sprite = frames[0];
                    return;
                }
            });
        });
        // Each attach calls Request and each detach calls Release, so repeated attach and detach
        // keep the two calls paired.
        picture.RegisterCallback<DetachFromPanelEvent>(_ =>
        {
            request++;
            picture.sprite = null;
            MonsterArtLoader.Release(monster);
        });
        return picture;
    }

    /// <summary>
    /// Leaves the icon untouched when the body has no thumbnail.
    /// </summary>
    private void LoopCreature(VisualElement icon, int body)
    {
        Sprite created = Thumbnail(body);
        if (created != null) PixelPetShopArt.Set(icon, created);
    }

    private static Label LoopArrow() => MinionKit.Text("▸", "minions-loop-arrow");

    /// <summary>
    /// Marks every seed picture for pulsing and runs the shared tick while there are any.
    /// </summary>
    private void PulseStart()
    {
        // Adds the pulse class to every queued picture before the empty check; with none queued,
        // any existing tick is paused instead.
        for (int SeedIndex = 0; SeedIndex < pulses.Count; SeedIndex++) pulses[SeedIndex].Picture.AddToClassList("minions-seed-pic-pulse");
        if (pulses.Count == 0) { pulseItem?.Pause(); return; }
        // The scheduled item is created once and then only resumed; its 200 ms interval matches
        // the step that PulseTick adds.
        pulseItem = pulseItem ?? Root.schedule.Execute(PulseTick).Every(200);
        pulseItem.Resume();
    }

    private void PulseTick()
    {
        // Counts elapsed milliseconds in 200 ms steps, shared by every seed.
        pulseTick += 200;
        foreach (SeedPulse seed in pulses)
        {
            if (seed.Picture.panel == null) continue;
            // The pulse is on while the integer quotient is odd. With a 1160 ms period, 1200 gives
            // 1 (on) and 2400 gives 2 (off), so toggles land on the first tick past each boundary.
            bool on = pulseTick / seed.PeriodMs % 2 == 1;
            // Pictures that are detached or unchanged are skipped, so the class list is only
            // touched on a real toggle.
            if (on == seed.On) continue;
            seed.On = on;
            seed.Picture.EnableInClassList("pulse", on);
        }
    }

    /// <summary>
    /// Builds the awakening reveal: the stage with its seed and burst, and the plaque whose parts
    /// come in on timed beats.
    /// </summary>
    private VisualElement Awakening(MinionRecord minion)
    {
        MinionRules.Body body = MinionRules.BodyOf(minion.body);
        VisualElement wrapper = MinionKit.Box("minions-reveal", "minions-reveal");
        VisualElement columns = MinionKit.Box("minions-reveal-left");
        VisualElement stage = MinionKit.Box("minions-stand minions-reveal-stage", "minions-reveal-stage");
        stage.Add(MinionKit.Box("minions-stand-disc minions-abs"));
        // Stores the stage and sprite in fields so PlaceStand, SummonTick and the reveal beats act
        // on this reveal's elements.
        stand = stage;
        sprite = new Image
        {
            name = "minions-reveal-sprite",
            pickingMode = PickingMode.Ignore,
            scaleMode = ScaleMode.StretchToFill
        };
        sprite.AddToClassList("minions-abs");
        sprite.AddToClassList("minions-reveal-sprite");
        frameKindShown = Sheet(minion);
        Sprite thumb = Thumbnail(frameKindShown);
        // Uses the loaded sheet's first frame when the frames match this minion's sheet kind;
        // otherwise it uses the thumbnail until frames arrive.
        sprite.sprite = frames != null && frameKind == frameKindShown ? frames[0] : thumb;
        stage.Add(sprite);
        revealSeed = Box("minions-reveal-seed minions-abs mk-icon");
        revealSeed.name = "minions-reveal-seed";
        revealSeed.pickingMode = PickingMode.Ignore;
        // A minion whose body is unknown falls back to the Egg family, which shows the snake_egg
        // icon.
        AtlasIcon.Set(revealSeed, resources?.getItemIcon(FamilyMaterial(body != null ? body.Family : MinionRules.Family.Egg)));
        revealBurst = Box("minions-reveal-burst minions-abs");
        revealBurst.pickingMode = PickingMode.Ignore;
        // Drawn before the seed so the brighter plate flashes behind it.
        stage.Add(revealBurst);
        stage.Add(revealSeed);
        stage.RegisterCallback<GeometryChangedEvent>(_ => PlaceStand());
        columns.Add(stage);
        wrapper.Add(columns);
        VisualElement info = MinionKit.Box("minions-reveal-info");
        info.Add(MinionKit.Text(T("ui.minions.awake.title", "A Minion awakens!"), "minions-reveal-title minions-reveal-line"));
        // RevealPart appends to both lists, so they are cleared first to keep only this reveal's
        // parts and keep the two lists aligned.
        revealParts.Clear();
        revealPartStep.Clear();
        info.Add(RevealPart(MinionKit.Text(Title(minion), "minions-reveal-name minions-reveal-line", "minions-reveal-name"), 0));
        if (!string.IsNullOrEmpty(minion.name))
            info.Add(RevealPart(MinionKit.Text(KindName(minion), "minions-reveal-kind minions-reveal-line", "minions-reveal-kind"), 0));
        if (body != null)
        {
            VisualElement chips = Box("minions-reveal-chips");
            for (int attribute = 0; attribute < body.Types.Length; attribute++)
                chips.Add(RoleChip(body.Types[attribute], attribute));
            info.Add(RevealPart(chips, 0));
        }
        // The step number selects an entry of RevealStepAt, which sets the beat when the part gets
        // the "in" class.
        VisualElement roll = RevealPart(Box("minions-reveal-roll"), 2);
        roll.Add(MinionKit.Text(F("ui.minions.roll.born", "Born {0}", MinionKit.RollText(minion)), "minions-reveal-born-text", "minions-reveal-born-text"));
        roll.name = "minions-reveal-roll";
        info.Add(roll);
        // Four compact badge stats.
        VisualElement row = RevealPart(MinionKit.Box("minions-reveal-born", "minions-reveal-born"), 2);
        // Builds exactly four stat cells, each reading its value from minion.born by index.
        for (int attribute = 0; attribute < 4; attribute++)
        {
            VisualElement cell = Box("minions-reveal-born-cell mk-stat-" + attribute);
            VisualElement badge = Box("minions-reveal-born-badge");
            VisualElement icon = Box("minions-reveal-born-icon mk-icon");
            StatIconCatalog.ApplyIcon(icon, StatIcons[attribute]);
            badge.Add(icon);
            cell.Add(badge);
            cell.Add(MinionKit.Text(StatName(attribute), "minions-reveal-born-label"));
            int part = Part(minion.born, attribute);
            cell.Add(MinionKit.Text(part.ToString(CultureInfo.InvariantCulture), "minions-reveal-born-value " + MinionKit.BornClass(part), "minions-reveal-born-" + attribute));
            row.Add(cell);
        }
        info.Add(row);
        VisualElement skills = MinionKit.Box("minions-reveal-skills", "minions-reveal-abilities");
        // Null abilities are treated as empty.
        int[] due = minion.abilities ?? Array.Empty<int>();
        int attributeLevel = MinionRules.DisplayStat(minion, (int)MinionRules.StatKind.Attack, SpecialStatsOn);
        for (int sourceIndex = 0; sourceIndex < due.Length; sourceIndex++)
        {
            // Ids below 1 or past the ABILITIES table are skipped, but sourceIndex keeps each kept
            // row's original position.
            if (due[sourceIndex] < 1 || due[sourceIndex] >= MinionRules.ABILITIES.Length) continue;
            skills.Add(AbilityRow(due[sourceIndex], sourceIndex, attributeLevel));
        }
        skills.Add(PassiveChip(minion));
        info.Add(RevealPart(skills, 1));
        VisualElement actions = RevealPart(MinionKit.Box("minions-reveal-foot", "minions-reveal-foot"), 3);
        // Ends the reveal, selects the minion, switches to the Team tab and re-renders before
        // opening rename, so the name field exists when focused.
        Button name = Touch(new Button(() =>
        {
            RevealDone();
            selected = minion.uid;
            // Marks the minion for rename-after-reveal only when carrying is possible and it is
            // not already carried; otherwise the mark is cleared to 0.
            revealRenameUid = carryCapacity > 0 && !minion.carried ? minion.uid : 0;
            tab = Tab.Team;
            tabChosen = true;
            sheetKey = null;
            Render();
            ShowRename(true);
            nameField?.Focus();
        }) { text = T("ui.minions.awake.name", "Name it"), name = "minions-reveal-name-it" });
        MinionKit.StyleButton(name, "minions-action-button");
        name.AddToClassList("ll-btn-main");
        actions.Add(name);
        Button later = Touch(new Button(() => { RevealDone(); Render(); })
            { text = T("ui.minions.awake.later", "Later"), name = "minions-reveal-later" });
        MinionKit.StyleButton(later, "minions-action-button");
        actions.Add(later);
        info.Add(actions);
        wrapper.Add(info);
        // RevealTick stops once this sprite leaves the panel.
        revealSprite = sprite;
        // Any tap during the beats plays every remaining beat at once.
        wrapper.RegisterCallback<PointerDownEvent>(evt =>
        {
            // Acts only while beats are running. Trickle-down catches the tap before child
            // buttons, and stopping propagation keeps the first tap from also pressing Name it or
            // Later.
            if (revealTick < 0) return;
            RevealSkip();
            evt.StopImmediatePropagation();
        }, TrickleDown.TrickleDown);
        return wrapper;
    }

    /// <summary>Wraps a plaque part for the awakening's timed beats and registers it.</summary>
    private VisualElement RevealPart(VisualElement part, int step)
    {
        // Keeps the two lists index-aligned: revealParts[i] is shown at the beat chosen by
        // revealPartStep[i].
        part.AddToClassList("minions-reveal-step");
        revealParts.Add(part);
        revealPartStep.Add(step);
        return part;
    }

    /// <summary>
    /// Stops any running summon, resets the beat count to 0 and records real time, so beats follow
    /// wall time rather than tick count.
    /// </summary>
    private void StartReveal()
    {
        summonItem?.Pause();
        summonFrame = -1;
        revealTick = 0;
        revealStart = Time.realtimeSinceStartup;
        // Created once and reused; the 125 ms interval matches the beat length in RevealTick.
        revealItem = revealItem ?? Root.schedule.Execute(RevealTick).Every(125);
        revealItem.Resume();
    }

    /// <summary>
    /// Catches up by elapsed time, at most three beats per tick.
    /// </summary>
    private void RevealTick()
    {
        // A finished reveal (-1) or a detached sprite pauses the tick, so a closed window stops
        // animating.
        if (revealTick < 0 || revealSprite == null || revealSprite.panel == null)
        {
            revealItem?.Pause();
            return;
        }
        // Due beats come from elapsed real time at 125 ms each, capped at three beyond the current
        // one. After 1.0 s at beat 2, 8 are due, but only beats 3 to 5 run this tick.
        int due = Math.Min(revealTick + 3,
            (int)((Time.realtimeSinceStartup - revealStart) * 1000f / 125f));
        while (revealTick >= 0 && revealTick < due) RevealStep();
    }

    private void RevealStep()
    {
        // Fixed beats: 4 flashes the seed and burst, 7 shows the sprite and 11 starts the summon.
        // Parts enter when their RevealStepAt beat equals the current beat.
        revealTick++;
        if (revealTick == 4)
        {
            revealSeed?.AddToClassList("flash");
            revealBurst?.AddToClassList("flash");
        }
        if (revealTick == 7) revealSprite.AddToClassList("shown");
        if (revealTick == 11) StartSummon();
        for (int PartIndex = 0; PartIndex < revealParts.Count; PartIndex++)
        {
            if (RevealStepAt[revealPartStep[PartIndex]] == revealTick) revealParts[PartIndex].AddToClassList("in");
        }
        // The last RevealStepAt entry ends the reveal; setting -1 also ends the while loop in
        // RevealTick.
        if (revealTick >= RevealStepAt[RevealStepAt.Length - 1]) { revealTick = -1; revealItem?.Pause(); }
    }

    /// <summary>Tap during the hatch: play every remaining beat at once.</summary>
    private void RevealSkip()
    {
        // From beat 11 on the summon is already running, so the skip only starts it when it has
        // not begun yet.
        bool summoning = revealTick >= 11;
        revealTick = -1;
        revealItem?.Pause();
        revealSeed?.AddToClassList("flash");
        revealBurst?.AddToClassList("flash");
        revealSprite?.AddToClassList("shown");
        // Shows every registered part at once, whatever beat it was waiting for.
        foreach (VisualElement part in revealParts) part.AddToClassList("in");
        if (!summoning) StartSummon();
    }

    /// <summary>
    /// Stops the pulse, summon and reveal ticks.
    /// </summary>
    private void SeedsOff()
    {
        // Also sets revealShown to 0 along with the tick states.
        pulseItem?.Pause();
        summonItem?.Pause();
        summonFrame = -1;
        revealItem?.Pause();
        revealTick = -1;
        revealShown = 0;
    }

    /// <summary>
    /// Joins the seed's name and its egg rarity label into one localized line.
    /// </summary>
    private string SlotSeedName(MinionSeed seed)
    {
        return F("ui.minions.seed.rarity", "{0} · {1}", SeedName(seed), ItemInspectorBlocks.SeedEgg(seed.red, seed.gold));
    }

    private void StartSummon()
    {
        // A frame of -1 makes the next SummonTick pause the idle animation and show the sprite
        // before the first clip frame.
        summonFrame = -1;
        // Created once and reused, like the pulse and reveal items.
        summonItem = summonItem ?? Root.schedule.Execute(SummonTick).Every(125);
        summonItem.Resume();
    }

    /// <summary>Plays the summon clip one frame per tick, then resumes the idle animation.</summary>
    private void SummonTick()
    {
        // Until frames for the shown sheet kind are loaded and the sprite is attached, each tick
        // returns without pausing, so the summon waits for the art.
        if (frames == null || frameKind != frameKindShown || sprite == null || sprite.panel == null) return;
        PixelPetCatalog.Pet pet = PixelPetCatalog.Find(frameKind);
        // When the pet has no summon clip or uses the enemy layout, the sprite is shown straight
        // away and the idle animation resumes.
        if (pet == null || pet.EnemyLayout || (int)MinionRules.Clip.Summon >= pet.Clips.Length)
        {
            sprite.AddToClassList("shown");
            summonItem?.Pause();
            animation?.Resume();
            return;
        }
        PixelPetCatalog.Clip clip = pet.Clips[(int)MinionRules.Clip.Summon];
        if (summonFrame < 0)
        {
            summonFrame = 0;
            animation?.Pause();
            sprite.AddToClassList("shown");
        }
        // The index is clip.Start plus the frame, clamped to the clip's last frame. A 6-frame clip
        // shows frames 0 to 5 over six ticks, about 750 ms, then stops.
        sprite.sprite = frames[clip.Start + Mathf.Min(summonFrame, clip.Count - 1)];
        summonFrame++;
        if (summonFrame < clip.Count) return;
        summonFrame = -1;
        summonItem?.Pause();
        animation?.Resume();
    }

    /// <summary>
    /// Bank and any other tab use the default arm; resources is read without a null check here.
    /// </summary>
    private Sprite TabIcon(Tab each) => each switch
    {
        Tab.Team => GameMenuCatalog.MinionSprite(),
        Tab.Seeds => resources.getSpriteFromAllAtlas("snake_egg"),
        Tab.Cages => resources.getSpriteFromAllAtlas("minion_cage_small"),
        _ => resources.getSpriteFromAllAtlas(PetsShopView.TabIconNames[1]),
    };

    private static string TabName(Tab each) => each switch
    {
        Tab.Team => T("ui.minions.tab.team", "Team"),
        Tab.Seeds => T("ui.minions.tab.seeds", "Awakening"),
        Tab.Cages => T("ui.minions.tab.cages", "Cages"),
        _ => T("ui.minions.tab.bank", "Bank"),
    };

    /// <summary>
    /// A service's icon from the Pet Shop's tab sprites: the ui2 atlas for sell and quests,
    /// the shared atlas otherwise.
    /// </summary>
    public static Sprite ServiceSprite(list_of_resourcesDB resources, MinionRules.Service service)
    {
        // TabIconNames is offset by one from the service ordinal. Ordinals 1 and 3 (sell and
        // quests) read the cached ui2 atlas, and all others read the shared atlas.
        if (resources == null) return null;
        int index = (int)service;
        string icon = PetsShopView.TabIconNames[index + 1];
        switch (index)
        {
            case 1:
            case 3:
                return resources.getCachedSpriteFromUi2Atlas(icon);
            default:
                return resources.getSpriteFromAllAtlas(icon);
        }
    }

    /// <summary>
    /// The localization key uses the service ordinal, and the English fallback is taken from a
    /// four-entry array by the same ordinal.
    /// </summary>
    internal static string ServiceName(MinionRules.Service service) =>
        T("ui.minions.service." + (int)service, (new[]
        {
            "Remote bank", "Remote sell", "Town travel", "Remote quests"
        })[(int)service]);

    /// <summary>
    /// Same ordinal scheme as ServiceName, giving the one-line description for services 0 to 3.
    /// </summary>
    internal static string ServiceLine(MinionRules.Service service) =>
        T("ui.minions.service.text." + (int)service, (new[]
        {
            "Open your bank from anywhere.",
            "Sell items to the store from anywhere.",
            "Travel to town from permitted areas after the cooldown ends.",
            "See and accept eligible quests without visiting the quest giver."
        })[(int)service]);

    /// <summary>
    /// Clears the sheet, then either shows the empty message and releases frames, or fills the card
    /// host and hides the plain sheet and action bar.
    /// </summary>
    private void RenderSheet(MinionRecord minion)
    {
        ClearSheet();
        if (minion == null)
        {
            sheet.Add(Text(T("ui.minions.empty", "Fight with an Egg, Bone or Ember in a slot to awaken a Minion."), "minions-muted"));
            ReleaseFrames();
            return;
        }
        MinionRules.Body body = MinionRules.BodyOf(minion.body);
        sheet.style.display = DisplayStyle.None;
        cardHost.style.display = DisplayStyle.Flex;
        actionBar.style.display = DisplayStyle.None;
        VisualElement head = Header(minion, body);
        cardHost.Add(head);
        head.Add(RenameRow(minion));
        VisualElement grid = MinionKit.Box("mk-grid minions-grid");
        bool narrow = Root.ClassListContains("minions-narrow");
        VisualElement footer = Footer(minion);
        // When narrow, a footer with an unbind button or three or more actions moves into
        // an exchange area beside the stage and stats.
        bool wide = narrow && (footer.Q<Button>("minions-unbind") != null || footer.childCount >= 3);
        // The footer goes into the stage column only when narrow but not wide; when not narrow it
        // is added after the grid.
        VisualElement stageColumn = StageColumn(minion, narrow && !wide ? footer : null);
        VisualElement statsColumn = StatsColumn(minion, body);
        if (wide)
        {
            VisualElement exchange = Box("minions-exchange-columns");
            exchange.Add(stageColumn);
            exchange.Add(statsColumn);
            VisualElement exchangeArea = Box("minions-exchange-area");
            exchangeArea.Add(exchange);
            footer.AddToClassList("minions-exchange-wide");
            // The four-button style applies only when the moved footer has exactly four children.
            footer.EnableInClassList("minions-foot-four", footer.childCount == 4);
            exchangeArea.Add(footer);
            grid.Add(exchangeArea);
        }
        else { grid.Add(stageColumn); grid.Add(statsColumn); }
        grid.Add(AbilityColumn(minion));
        cardHost.Add(grid);
        if (!narrow) cardHost.Add(footer);
        // Frames are requested after the card is built, so SummonTick and the reveal can pick them
        // up once loaded.
        RequestFrames(Sheet(minion));
    }

    /// <summary>Level, title, kind, then role chips and level progress on one shared row.</summary>
    private VisualElement Header(MinionRecord minion, MinionRules.Body body)
    {
        // Builds the card header: level, title, rename pencil, kind line, role chips and level
        // bar.
        VisualElement head = MinionKit.Box("mk-card-head");
        head.Add(MinionKit.Text(F("ui.minions.lv", "Lv {0}", minion.level), "mk-level", "minions-level"));
        head.Add(MinionKit.Text(Title(minion), "mk-name", "minions-card-name"));
        // The rename pencil is left out of read-only cards.
        if (!readOnlyCard) head.Add(RenamePencil());
        if (!string.IsNullOrEmpty(minion.name)) head.Add(MinionKit.Text(KindName(minion), "mk-kind", "minions-kind"));
        VisualElement right = MinionKit.Box("mk-head-right");
        if (body != null) for (int role = 0; role < body.Types.Length; role++) right.Add(RoleChip(body.Types[role], role, "minions-role-" + (int)body.Types[role]));
        right.Add(ExpBlock(minion));
        head.Add(right);
        // Re-checked on every geometry change: the compact role style applies only while
        // narrowTween is positive and the header is narrower than RoleBreakWidth.
        head.RegisterCallback<GeometryChangedEvent>(_ => right.EnableInClassList(narrowRole, narrowTween > 0 && head.resolvedStyle.width < RoleBreakWidth));
        return head;
    }

    /// <summary>
    /// Level progress as a labelled bar; tapping it shows the tooltip text.
    /// </summary>
    private VisualElement ExpBlock(MinionRecord minion)
    {
        // The label starts empty and RefreshExpBlock fills it. The click reads block.tooltip when
        // tapped, so later refreshes show current text.
        VisualElement block = Touch(MinionKit.Box("minions-exp", "minions-exp"));
        VisualElement bar = MinionKit.Box("minions-seed-bar minions-exp-bar");
        bar.Add(MinionKit.Box("minions-seed-fill", "minions-exp-fill"));
        block.Add(bar);
        block.Add(MinionKit.Text("", "mk-kind", "minions-exp-text"));
        MenuTooltipHost.Ask<VisualElement>(block);
        RefreshExpBlock(block, minion);
        block.AddManipulator(new Clickable(() => ShowNotice(block.tooltip)));
        return block;
    }

    /// <summary>Fill and copy, leaving the element's registrations alone.</summary>
    private static void RefreshExpBlock(VisualElement block, MinionRecord minion)
    {
        // At level 100 or above the bar is full; otherwise experience is clamped between 0 and the
        // amount needed. For example, exp 50 of 200 needed gives 25%.
        int needed = MinionRules.KillsToNextLevel(minion.level);
        int kills = minion.level >= 100 ? needed : (int)Math.Max(0L, Math.Min(minion.exp, (long)needed));
        block.Q("minions-exp-fill").style.width = Length.Percent(100f * kills / needed);
        // The label uses the short text and the tooltip the long form, both built from the raw
        // level and experience.
        block.Q<Label>("minions-exp-text").text = ExpText(minion.level, minion.exp, false);
        block.tooltip = ExpText(minion.level, minion.exp, true);
    }
}
