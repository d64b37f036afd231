/*
 * Keeps the HUD in step with HudPresentationData by reducing each concern (structure, mode, quest,
 * each ability slot, pets, chat, party, invites, live values, timers) to a ValueSnapshot recording
 * and rebuilding only the parts whose recording came out different. Each Check method records its
 * slice between Begin and End and returns End's result. RememberRendered re-records every slice
 * after drawing, so the next comparison starts from what is on screen. Rebuilds of a section are
 * put off while a tracked pointer press is captured inside it, and most rebuild paths end in
 * ApplyResolvedLayout. Lookup, name and number-text caches keep the per-frame refresh from
 * re-querying trees or allocating strings.
 */
using UnityEngine;
using UnityEngine.UIElements;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyrolin.UI.Hud {
    public sealed partial class HudView : IDisposable {
        /// <summary>
        /// Recorder for the quest slice that CheckQuest fills.
        /// </summary>
        readonly ValueSnapshot questValues = new ValueSnapshot();

        public void RefreshCoordinates(string text) {
            // The text is stored even when the label is missing, so the field always holds the
            // latest coordinates.
            coordinateText = text;
            Label coords = Root.Q<Label>("minimap-coordinates");
            if (coords == null) return;
            coords.text = coordinateText;
            // Visibility is re-applied on every call, so a change to CoordinatesVisible shows up
            // on the next coordinate refresh.
            coords.style.display = CoordinatesVisible
                ? DisplayStyle.Flex : DisplayStyle.None;
        }

        // Caches the text of small non-negative values so that repeated
        // live values and warm timers stop allocating new strings.
        static string IntText(int value) {
            // The unsigned cast turns negatives into huge values, so one comparison rejects both
            // negatives and values past the cache; -1 becomes 4294967295 and falls through to
            // ToString.
            if (unchecked((uint)value) >= (uint)smallInts.Length) return value.ToString();
            ref var slot = ref smallInts[value];
            // The first call for a value fills its slot, and later calls return that same string
            // instance.
            return slot ?? (slot = value.ToString());
        }

        static LiveText[] LiveTexts(LiveText[] texts, int count) {
            // Returns the given array when it is already large enough; otherwise a fresh, empty
            // array of exactly count, with nothing copied (length 4, count 6 gives a new array of
            // 6).
            return texts.Length < count ? new LiveText[count] : texts;
        }

        /// <summary>
        /// activePointers holds the ids of presses that have started and not yet ended, been
        /// cancelled or lost capture; HoldsPointer reads it to delay rebuilds.
        /// </summary>
        void TrackDown(PointerDownEvent e) {activePointers.Add(e.pointerId);}
        void TrackUp(PointerUpEvent e) {activePointers.Remove(e.pointerId);}
        void TrackCancel(PointerCancelEvent e) {activePointers.Remove(e.pointerId);}
        void TrackLost(PointerCaptureOutEvent e) {activePointers.Remove(e.pointerId);}

        /// <summary>
        /// Clearing the tracked pointers first lets any rebuild held back by HoldsPointer go ahead
        /// on the next refresh.
        /// </summary>
        public void CancelInput() {
            activePointers.Clear();
            foreach (var press in presses) press.Cancel();
            resetJoystick?.Invoke();
            // A zero vector is sent so movement listeners stop even when no joystick release event
            // will follow.
            MovementChanged?.Invoke(Vector2.zero);
        }

        /// <summary>
        /// Records only layout-shaping facts: whether the target name and pet list are empty and
        /// whether the first pet is a service pet, so changes in their content alone leave this
        /// slice unchanged.
        /// </summary>
        bool CheckStructure(HudPresentationData d) {
            var v = structureValues;
            v.Begin();
            v.Add(d.alive);
            v.Add(d.spectator);
            v.Add(d.minimapVisible);
            v.Add(d.pvpAvailable);
            v.Add(d.pvpModeLocked);
            v.Add(d.mode);
            v.Add(d.movement);
            v.Add(d.expBarPosition);
            v.Add(d.expNumbers);
            v.Add(d.instanceLeave);
            v.Add(string.IsNullOrEmpty(d.targetName));
            v.Strings(d.hiddenMenu);
            v.Add(d.pets.Length == 0);
            // The length test keeps pets[0] from being read on an empty array.
            v.Add(d.pets.Length != 0 && d.pets[0].service);
            v.Add(d.minionWindowAvailable);
            v.Add(d.sixSkills);
            return v.End();
        }
        bool CheckMode(HudPresentationData d) {
            var mode = modeValues;
            mode.Begin();
            mode.Add(d.mode);
            mode.Add(d.pvpAvailable);
            mode.Add(d.pvpModeLocked);
            return mode.End();
        }
        /// <summary>
        /// When the mode element is missing or pressed, modeDirty stays true, so a later call
        /// retries the rebuild.
        /// </summary>
        bool RefreshMode() {
            if (!modeDirty || !elements.TryGetValue("mode", out var mode)
                || HoldsPointer(mode)) return false;
            modeDirty = false;
            // Bindings are dropped before the children are cleared, and the button is rebuilt into
            // the same host element.
            localization.Unbind(mode); mode.Clear(); ModeButton(mode);
            ApplyResolvedLayout();
            return true;
        }
        bool CheckQuest(HudPresentationData d) {
            var v = questValues;
            v.Begin();
            // The task count is recorded, so adding or removing a task changes the slice even when
            // the other values match.
            v.Add(d.tasks.Length);
            v.Add(d.questIdentity);
            v.Add(d.questReady);
            v.Add(d.instanceTitle);
            v.Add(d.instanceSubtitle);
            v.Strings(d.instanceLines);
            // The expanded list shows each task's progress.
            if (questListOpen && QuestListSwitch)
                for (int i = 0; i < d.tasks.Length; i++) v.Add(d.tasks[i].current);
            return v.End();
        }
        /// <summary>
        /// Slots 0–2 map to skills 0–2, slots 3–4 to potions, and slots from 5 up to skill slot−2
        /// (slot 5 is skill 3). Skills from 3 up record a single false while the six-skill layout
        /// is off.
        /// </summary>
        bool CheckAbility(HudPresentationData d, int slot) {
            var slotValues = abilityValues[slot];
            slotValues.Begin();
            var potion = AbilityIsPotion(slot);
            int skill = AbilitySkill(slot);
            if (!potion && skill >= 3 && !d.sixSkills) {
                slotValues.Add(false);
                return slotValues.End();
            }
            // Potion slot 4 reads potions[1]; skill 1 with skillSet 2 reads skills[1 + 6] =
            // skills[7]; skills from 3 up ignore the skill set.
            int index = potion ? slot - 3
                      : skill < 3 ? skill + d.skillSet * 3 : skill;
            var list = potion ? d.potions : d.skills;
            // An index past the list end yields no entry, which is recorded as an empty slot
            // rather than throwing.
            var entry = index < list.Length ? list[index] : null;
            slotValues.Add(index);
            // The rendered key hint follows the current bindings.
            slotValues.Add(KeyStamp());
            slotValues.Add(entry != null);
            if (entry != null) { // Ability: same icon/art/item ⇒ same element
                slotValues.Add(entry.icon);
                slotValues.Reference(entry.sprite);
                slotValues.Reference(entry.item);
                slotValues.Add(entry.name);
            }
            if (potion) {
                // Only potion slots also depend on slotViewVersion and the locked flag.
                slotValues.Add(slotViewVersion);
                slotValues.Add(entry != null && entry.locked);
            }
            return slotValues.End();
        }

        static int KeyStamp() => UiScale.Phone ? -1 : KeyBindManager.Version;
        /// <summary>
        /// Records every shown field of every pet, preceded by the count, so reordering or editing
        /// any pet changes the slice.
        /// </summary>
        bool CheckPets(HudPresentationData d) {
            var v = petValues;
            v.Begin();
            v.Add(d.pets.Length);
            foreach (var p in d.pets) {
                v.Add(p.id); v.Add(p.name); v.Add(p.species);
                v.Add(p.speciesKey); v.Add(p.role); v.Add(p.icon);
                v.Reference(p.sprite); v.Strings(p.actionKeys);
                v.Strings(p.actions);
                v.Add(p.service); v.Add(p.townTravelLocked);
            }
            return v.End();
        }
        internal void UpdateChatMessages() {
            // While the chat section is marked for rebuild, the rebuild will draw the messages, so
            // in-place updates are skipped.
            if (chatDirty) return;
            for (int i = 0; i < chatMessageLabels.Length && i < Data.chat.Length; i++) {
                var messageLabel = chatMessageLabels[i];
                if (messageLabel == null) continue;
                // The text comes from the message, then the sender's body, then the empty string.
                var source = Data.chat[i].message ?? Data.chat[i].sender?.Body ?? "";
                // Formatting runs again only when a slot's source text changes under ordinal
                // comparison; otherwise the cached rendered text is reused.
                if (!string.Equals(chatMessageSources[i], source, StringComparison.Ordinal)) {
                    chatMessageSources[i] = source;
                    chatMessageRendered[i] = ItemLinkNames.FormatEnchantSprites(source);
                }
                var rendered = chatMessageRendered[i] ?? "";
                // Skipping equal text also skips re-syncing the item-link chips for that label.
                if (messageLabel.text == rendered) continue;
                messageLabel.text = rendered;
                ItemLinkChips.Sync(messageLabel);
            }
        }
        /// <summary>
        /// The message field is not part of this recording, so message text changes alone are left
        /// to UpdateChatMessages rather than forcing a rebuild of the chat section.
        /// </summary>
        bool CheckChat(HudPresentationData d) {
            var v = chatValues;
            v.Begin();
            v.Add(d.chat.Length);
            foreach (var h in d.chat) {
                v.Add(h.raw); v.Add(h.name); v.Add(h.role);
                v.Strings(h.badges);
                v.Add(h.sender != null);
                if (h.sender != null) {
                    v.Add(h.sender.Name); v.Add(h.sender.NameMarkup);
                    v.Add(h.sender.Body); v.Add(h.sender.Context);
                    v.Add(h.sender.Badges.Length);
                    foreach (var b in h.sender.Badges) v.Reference(b);
                }
            }
            return v.End();
        }
        /// <summary>
        /// Only party identity and roles are recorded here; per-member level and health are
        /// recorded by CheckLive, so those changes do not rebuild the party rows.
        /// </summary>
        bool CheckParty(HudPresentationData d) {
            var v = partyValues;
            v.Begin();
            v.Add(d.party.Length);
            v.Add(d.leader);
            v.Add(d.raid);
            foreach (var m in d.party) {
                v.Add(m.name);
                v.Add(m.leader);
                v.Add(m.tier);
                v.Add(m.self);
                v.Add(m.outlaw);
            }
            return v.End();
        }
        /// <summary>
        /// Open panel and editing state are recorded too, so a panel or edit-mode switch redraws
        /// the invites even when the data is the same.
        /// </summary>
        bool CheckInvites(HudPresentationData d) {
            var v = inviteValues;
            v.Begin();
            v.Add(d.alive);
            v.Add(OpenPanel);
            v.Add(Editing);
            v.Add(d.notice);
            v.Add(d.invites.Length);
            foreach (var i in d.invites) {
                v.Add(i.id);
                v.Add(i.kind);
                v.Add(i.from);
                v.Add(i.detail);
                v.Add(i.detailKey);
                v.Strings(i.detailArgs);
            }
            return v.End();
        }
        /// <summary>
        /// The broadest slice: besides data fields it records the language and the current culture
        /// object, so a locale switch alone registers as a change.
        /// </summary>
        bool CheckLive(HudPresentationData d) {
            var v = liveValues;
            v.Begin();
            v.Add(OpenPanel);
            v.Add(Editing);
            v.Reference(Minimap);
            v.Add(d.playerName);
            v.Add(d.gold);
            v.Add(d.gems);
            v.Add(d.coordinates);
            v.Add(d.mapName);
            v.Add(d.placeName);
            v.Add(d.mode);
            v.Add(d.targetName);
            v.Add(d.notice);
            v.Add(d.recoveringGold);
            v.Add(d.movement);
            v.Add(d.level);
            v.Add(d.rebirth);
            v.Add(d.outlaw);
            v.Add(d.karma);
            v.Add(d.vipPlan);
            v.Add(d.vipEnd);
            v.Add(SkinSaleClock.HasServerTime);
            v.Add(SkinSaleClock.Ready);
            v.Add(d.targetLevel);
            v.Add(d.skillSet);
            v.Add(d.tier);
            v.Add(d.unlockedTier);
            v.Add(d.partyPaidTier);
            v.Add(d.questId);
            v.Add(d.questIdentity);
            v.Add(d.questReady);
            v.Add(d.mailUnread);
            v.Add(d.instanceLeave);
            v.Add(d.instanceTitle);
            v.Add(d.instanceSubtitle);
            v.Add(d.hp);
            v.Add(d.maxHp);
            v.Add(d.mp);
            v.Add(d.maxMp);
            v.Add(d.experience);
            v.Add(d.expInLevel);
            v.Add(d.expForLevel);
            v.Add(d.minionWindowAvailable);
            v.Add(d.minionSheet);
            v.Add(Assets.SimpleLocalization.LocalizationManager.Language);
            v.Reference(
                System.Globalization.CultureInfo.CurrentCulture);
            v.Add(d.maxLevel);
            v.Add(d.targetHp);
            v.Add(d.targetMaxHp);
            // Only whether a meal is active is recorded, so a countdown ticking down does not
            // change this slice.
            v.Add(d.mealSeconds > 0);
            v.Add(d.chatOpacity);
            v.Add(d.alive);
            v.Add(d.pkEligible);
            v.Add(d.reducedMotion);
            v.Add(d.warningOff);
            v.Add(d.leader);
            v.Add(d.canTransferLeadership);
            v.Add(d.inCombat);
            v.Add(d.pvpAvailable);
            v.Add(d.pvpModeLocked);
            v.Add(d.minimapVisible);
            v.Add(d.spectator);
            v.Add(d.raid);
            v.Strings(d.disabledMenu);
            v.Add(d.party.Length);
            foreach (var m in d.party) {
                v.Add(m.level);
                v.Add(m.rebirth);
                v.Add(m.health);
                v.Add(m.low);
            }
            v.Add(d.tasks.Length);
            foreach (var t in d.tasks) {
                v.Add(t.name);
                v.Add(t.current);
                v.Add(t.@required);
                v.Reference(t.resolveName);
            }
            v.Add(d.skills.Length);
            foreach (var a in d.skills) {
                v.Add(a.available);
                v.Add(a.count);
            }
            v.Add(d.potions.Length);
            foreach (var a in d.potions) {
                v.Add(a.available);
                v.Add(a.count);
            }
            v.Add(d.invites.Length);
            return v.End();
        }
        /// <summary>
        /// Countdown values live in their own slice so that ticking timers do not register as
        /// changes in the live slice.
        /// </summary>
        bool CheckTimers(HudPresentationData d) {
            var v = timerValues;
            v.Begin();
            foreach (var a in d.skills) {
                v.Add(a.remaining);
                v.Add(a.duration);
            }
            foreach (var a in d.potions) {
                v.Add(a.remaining);
                v.Add(a.duration);
            }
            foreach (var i in d.invites) {
                v.Add(i.remaining);
                v.Add(i.duration);
            }
            return v.End();
        }

        // scope.Q<T> walks the whole subtree on every query, and
        // the refreshes re-query stable scopes per button and per list item.
        T Find<T>(VisualElement scope, string name = null) where T : VisualElement {
            // A cached result is reused when it was a miss (null) or is still inside the scope; a
            // found element that has left the scope is queried again.
            var key = (scope, name, typeof(T));
            if (lookups.TryGetValue(key, out var cached)
                    && (cached == null || scope.Contains(cached)))
                return (T) cached;
            // Counts real subtree queries, the cache misses.
            LiveLookups++;
            var result = scope.Q<T>(name);
            lookups[key] = result;
            return result;
        }
        VisualElement Find(VisualElement scope, string name) => Find<VisualElement>(scope, name);

        static string Joined(string prefix, string id) {
            // Caching by prefix and id keeps repeated refreshes from building a new string per
            // lookup.
            if (!joinedNames.TryGetValue((prefix, id), out var name))
                joinedNames[(prefix, id)] = name = prefix + id;
            return name;
        }
        static string PartyRowName(int index) {
            // Names are built on demand up to the index; asking for index 2 first creates
            // party-member-0, party-member-1 and party-member-2.
            while (partyRowNames.Count <= index)
                partyRowNames.Add("party-member-" + partyRowNames.Count);
            return partyRowNames[index];
        }

        /// <summary>
        /// Returns the total number of matching children even when it exceeds the array; with 5
        /// labels and an array of 3, the first three are stored and 5 is returned.
        /// </summary>
        static int ChildrenOf<T>(VisualElement parent, T[] into) where T : VisualElement {
            int total = 0;
            for (int i = 0; i < parent.childCount; i++)
                if (parent[i] is T child) {
                    if (total < into.Length) into[total] = child;
                    total++;
                }
            return total;
        }
        void RefreshTimers(bool counts) {
            for (int i = 0; i < cooldowns.Count; i++) {
                var item = cooldowns[i];
                // Whether the list is potions or skills follows from the element's name prefix.
                var list = item.el.name.StartsWith("hud-potion-", StringComparison.Ordinal)
                    ? Data.potions : Data.skills;
                // A cooldown whose index no longer exists is disabled and keeps its old entry.
                if (item.Index >= list.Length) { item.el.SetEnabled(false); continue; }
                var entry = list[item.Index];
                // The stored entry is replaced by the current one at the same index, so later
                // timer drawing reads current values.
                cooldowns[i] = (entry, item.el, item.ring, item.text, item.Index, item.Count);
                // Count labels are rewritten only when the caller asks for counts.
                if (counts && item.Count != null)
                    item.Count.text = IntText(entry.count);
            }
            for (int i = 0; i < inviteTimers.Count; i++) {
                var timer = inviteTimers[i];
                // Invites are matched by id, not position; a timer whose invite has gone keeps its
                // last invite.
                foreach (var current in Data.invites) {
                    if (current.id != timer.Invite.id) continue;
                    inviteTimers[i] = (current, timer.Row, timer.Scale);
                    break;
                }
            }
        }
        /// <summary>
        /// Re-runs every check purely to record the drawn state, ignoring the results, then clears
        /// all dirty flags so nothing drawn counts as pending.
        /// </summary>
        void RememberRendered() {
            previousMovement = Data.movement;
            CheckStructure(Data);
            CheckParty(Data);
            CheckInvites(Data);
            CheckChat(Data);
            CheckPets(Data);
            CheckQuest(Data);
            CheckMode(Data);
            for (int i = 0; i < abilityValues.Length; i++) {
                CheckAbility(Data, i);
                abilityDirty[i] = false;
            }
            structureDirty = partyDirty = invitesDirty = chatDirty = petsDirty
                = questDirty = modeDirty = false;
        }

        /// <summary>
        /// Does nothing for an unknown id; otherwise the section's bindings, element and stored
        /// geometry are all dropped together.
        /// </summary>
        void RemoveSection(string id) {
            if (!elements.TryGetValue(id, out var section)) return;
            localization.Unbind(section);
            section.RemoveFromHierarchy();
            elements.Remove(id);
            geometry.Remove(id);
        }
        void RefreshSections() {
            bool layoutChanged = false;
            // Each rebuild removes the old section before building the new one, and layout is
            // applied once at the end.
            if (chatDirty) {
                RemoveSection("chat");
                Chat();
                chatDirty = false;
                layoutChanged = true;
            }
            if (questDirty) {
                // The tracker scroll offset is read before the quest section is removed, and only
                // when the view's userData is true.
                var oldScroll = Root.Q<ScrollView>("hud-instance-scroll");
                if (oldScroll != null && oldScroll.userData is bool owned
                        && (bool) oldScroll.userData)
                    trackerScroll = oldScroll.scrollOffset.y;
                // The quest detail placement is kept while the pets panel is open.
                if (OpenPanel != "pets") ClearQuestDetailPlacement("refresh");
                RemoveSection("quest");
                Quests();
                QuestDetail();
                questDirty = false;
                layoutChanged = true;
            }
            // The shortcut count is updated in place, and the roster is rebuilt only while it is
            // open.
            if (petsDirty) {
                // Update the shortcut count in place; the roster is rebuilt
                // only while it is open.
                var count = elements.TryGetValue("pet", out var shortcut)
                    ? shortcut.Q<Label>("hud-shortcut-count") : null;
                if (count != null) count.text = Data.pets.Length.ToString();
                if (OpenPanel == "pets") {
                    var open = overlays.Q("hud-pets");
                    if (open != null) {localization.Unbind(open); open.RemoveFromHierarchy();}
                    Pets();
                }
                petsDirty = false;
                layoutChanged = true;
            }
            if (layoutChanged) ApplyResolvedLayout();
        }

        /// <summary>
        /// A slot whose element holds a press keeps its dirty flag for a later pass; a slot with no
        /// element still has its flag cleared.
        /// </summary>
        bool RefreshAbilities() {
            bool layoutChanged = false;
            for (int slot = 0; slot < abilityDirty.Length; slot++) {
                if (!abilityDirty[slot]) continue;
                var potion = AbilityIsPotion(slot);
                var skill = AbilitySkill(slot);
                int index = potion ? slot - 3 : SkillIndex(skill);
                if (elements.TryGetValue(AbilitySlotIds[slot], out var old)) {
                    if (HoldsPointer(old)) continue;
                    // Cooldowns belonging to the old contents are dropped first, iterating
                    // backwards so RemoveAt does not skip entries.
                    for (int i = cooldowns.Count - 1; i >= 0; i--)
                        if (old.Contains(cooldowns[i].el)) cooldowns.RemoveAt(i);
                    localization.Unbind(old); old.Clear();
                    var list = potion ? Data.potions : Data.skills;
                    // Potions use a fixed size of 52; skills take their size from HudLayoutRules.
                    Ability(old, potion ? "hud-potion-" + (slot - 3) : "hud-skill-" + skill,
                            index < list.Length ? list[index] : null, index,
                            potion ? 52f : HudLayoutRules.SkillSize(skill), !potion,
                            potion ? PotionKeyHint(slot - 3) : SkillKeyHint(skill));
                }
                abilityDirty[slot] = false;
                layoutChanged = true;
            }
            if (layoutChanged) ApplyResolvedLayout();
            return layoutChanged;
        }

        static bool AbilityIsPotion(int slot) => slot == 3 || slot == 4;
        static int AbilitySkill(int slot) => slot < 3 ? slot : slot - 2;

        // True while an active press still belongs to the element or one of its
        // descendants, so replacement drawing can wait until release.
        bool HoldsPointer(VisualElement host) {
            // An element outside any panel cannot hold a capture.
            if (host.panel == null) return false;
            foreach (var id in activePointers) {
                if (PointerCaptureHelper.GetCapturingElement(host.panel, id)
                        is VisualElement owner && host.Contains(owner)) return true;
            }
            return false;
        }

        void SetLiveText(VisualElement section, string name, string text) {
            var label = Find<Label>(section, name);
            if (label != null) label.text = text;
        }
        /// <summary>
        /// Missing data counts as bar position 0 without numbers; a recovering-gold line adds 22 to
        /// the height.
        /// </summary>
        static float StatusCombatTop(HudPresentationData data) =>
            StatusPanelHeight(data == null ? 0 : data.expBarPosition,
                              data != null && data.expNumbers)
            + (data == null || string.IsNullOrEmpty(data.recoveringGold) ? 0 : 22);
        void RefreshInvites() {
            // Nothing is drawn while the HUD has no width or has been disposed.
            if (width <= 0 || disposed) return;
            // Matching keys are copied to an array first, because the dictionary is modified
            // inside the loop.
            foreach (var key in elements.Keys
                .Where(id => id.StartsWith("hud-invite-", StringComparison.Ordinal)
                    || id == "hud-notification").ToArray()) {
                localization.Unbind(elements[key]);
                elements[key].RemoveFromHierarchy(); elements.Remove(key); geometry.Remove(key);
            }
            inviteTimers.Clear();
            Invites(); Notice();
            // Recording the invite slice right after drawing keeps the next CheckInvites from
            // reporting this same state as a change.
            ApplyResolvedLayout(); CheckInvites(Data); invitesDirty = false;
        }

        // Keeps the open task detail in step with its task, or hides it
        // once the task's button is gone.
        void RefreshQuestDetailText() {
            if (selectedTask == null) return;
            // The selected task is found by position in the current task array; not found gives -1
            // and hides the detail.
            var index = Array.IndexOf(Data.tasks, selectedTask);
            var text = Find<Label>(overlays, "hud-task-detail-text");
            // An index above 3, or no detail button for it in the tree, hides the detail.
            if (index < 0 || index > 3
                    || Find<Button>(Root, QuestDetailTaskNames[index]) == null) {
                HideQuestDetail();
            } else if (text != null) {
                // The text is rewritten only when the recorded source name differs from the task's
                // name.
                if (questPlacement != null && questPlacement.sourceText != selectedTask.name) {
                    questPlacement.sourceText = selectedTask.name;
                    text.text = selectedTask.DisplayName;
                }
                // The detail is refitted only when the stored scale differs from the current
                // DetailScale().
                if (!Mathf.Approximately(questDetailScale, DetailScale()))
                    FitQuestDetail();
            }
        }
    }
}
