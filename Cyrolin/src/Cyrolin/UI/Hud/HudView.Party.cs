using System;
using System.Collections.Generic;
using System.Linq;
using Assets.SimpleLocalization;
using UnityEngine;
using UnityEngine.UIElements;
using Label = UnityEngine.UIElements.Label;

namespace Cyrolin.UI.Hud
{
    /// <summary>Overworld HUD DOM.</summary>
    public sealed partial class HudView : IDisposable
    {
        void PartyConfirm()
        {
            var title = pendingParty == "kick" ? "Kick member?"
                : pendingParty == "transfer" ? "Change leader?" : "Leave party?";
            var panel = Popup("hud-party-confirm", title, Mathf.Min(width - 276f - 12f, 236f), 100f, 276f);
            localization.Bind(panel.parent.Q<Label>(className: "hud-popup-title"), () => HudCopy.Text(title));
            var copy = new Label(); localization.Bind(copy,
                () => string.Format(HudCopy.Text(pendingParty == "kick" ? "Remove {0} from the party?"
                    : pendingParty == "transfer" ? "Make {0} the party leader? You become a member."
                    : "You leave this party."), selectedMember));
            copy.AddToClassList("hud-confirm-copy"); panel.Add(copy);
            var choices = Node(panel, null, "hud-confirm-actions");
            SimpleButton(choices, "hud-party-cancel", "Cancel", () => ShowPanel(""));
            SimpleButton(choices, "hud-party-confirm-action", "Confirm", () =>
            {
                Request("party:" + pendingParty + ":" + selectedMember);
                ShowPanel("");
            });
        }

        /// <summary>Offer Yes/No; only one ask at a time.</summary>
        public bool ShowConnectionAsk(Action yes)
        {
            if (OpenPanel != "" || Editing || Data == null || Data.spectator) return false;
            connectionYes = yes;
            ShowPanel(ConnectionAskPanel);
            return OpenPanel == ConnectionAskPanel;
        }

        /// <summary>Dismiss the ask without answering (calm reconnect).</summary>
        public void CloseConnectionAsk()
        {
            if (OpenPanel == ConnectionAskPanel) ShowPanel("");
        }

        void ConnectionAsk()
        {
            var panel = Popup("hud-connection-ask", "Connection", (width - 440f) / 2f, 100f, 440f);
            localization.Bind(panel.parent.Q<Label>(className: "hud-popup-title"), () => HudCopy.Text("Connection"));
            var copy = new Label { name = "hud-connection-ask-text" };
            localization.Bind(copy, () => HudCopy.Text("Connection unstable. Try another type?"));
            copy.AddToClassList("hud-confirm-copy");
            panel.Add(copy);
            var row = Node(panel, null, "hud-confirm-actions");
            var rowHeight = UiScale.TouchFloor(LayoutPixels);
            SimpleButton(row, "hud-connection-not-now", "Not now", () => ShowPanel(""))
                .style.height = rowHeight;
            SimpleButton(row, "hud-connection-yes", "Yes", () =>
            {
                var yes = connectionYes; connectionYes = null;
                if (yes != null) yes();
                ShowPanel("");
            }).style.height = rowHeight;
        }

        void PartyInvite()
        {
            var panel = Popup("hud-party-invite-panel", "Invite player",
                Mathf.Min(width - 412f, 236f), 100f, 400f);
            localization.Bind(panel.parent.Q<Label>(className: "hud-popup-title"), () => HudCopy.Text("Invite player"));
            var input = new TextField("Player name") { name = "hud-party-name", maxLength = 40 };
            input.AddToClassList("hud-field");
            panel.Add(input);
            localization.Bind(input.Q<Label>(), () => HudCopy.Text("Player name"));
            var error = new Label(""); error.name = "hud-party-error";
            MenuTextStyles.SetFontSize(error, 18f, 16f);
            panel.Add(error);
            var row = Node(panel, null, "hud-confirm-actions");
            SimpleButton(row, "hud-party-cancel", "Cancel", () => ShowPanel(""));
            SimpleButton(row, "hud-party-send", "Send invite", () =>
            {
                if (string.IsNullOrWhiteSpace(input.value))
                {
                    localization.Bind(error, () => HudCopy.Text("Enter a player name."));
                    return;
                }
                Request("party:invite:" + input.value.Trim());
                ShowPanel("");
            });
        }

        void Party()
        {
            if (Data.party.Length == 0)
            {
                partyExpanded = false;
                partyPage = 0;
                return;
            }
            var w = Widget("party", 62f, 100f, partyExpanded ? 424f : PartyCompactWidth, 0f);

            var paidTier = Text(w, "", 4f, 0f, 220f, 20f, 16);
            paidTier.name = "party-paid-tier";
            localization.Bind(paidTier, PartyPaidText);
            var payout = Text(w, "", 4f, 20f, 220f, 20f, 16);
            payout.name = "party-payout";
            localization.Bind(payout, PartyPayoutText);
            paidTier.style.display = PartyHeaderVisible ? DisplayStyle.Flex : DisplayStyle.None;
            payout.style.display = PartyHeaderVisible ? DisplayStyle.Flex : DisplayStyle.None;
            var list = Node(w, "party-rows");
            Place(list, 0f, PartyHeaderOffset, partyExpanded ? PartyRosterWidth : PartyCompactWidth, 0f);
            for (var i = 0; i < Data.party.Length; i++) PartyRow(list, Data.party[i], i);
            var pages = Node(w, "party-pages");
            Place(SimpleButton(pages, "hud-party-previous", "‹", () =>
            {
                partyShowSelf = false; partyPage--; LayoutPartyRows();
            }), 0f, 0f, 54f, 54f);
            Place(SimpleButton(pages, "hud-party-next", "›", () =>
            {
                partyShowSelf = false; partyPage++; LayoutPartyRows();
            }), 170f, 0f, 54f, 54f);
            var page = Text(pages, "", 54f, 0f, 116f, 54f, 16);
            page.name = "party-page"; page.style.unityTextAlign = TextAnchor.MiddleCenter;
            if (partyExpanded) PartyFooter(w); else PartyGrip();
            LayoutPartyRows();
        }

        void PartyRow(VisualElement list, HudPartyMember member, int index)
        {
            var row = Node(list, "party-member-" + index);
            Place(row, 0f, index * 54f, partyExpanded ? PartyRosterWidth : PartyCompactWidth, partyExpanded ? 54f : 52f);
            var back = new HudDrawing("party-back", false); back.AddToClassList("hud-fill");
            row.Add(back); Round(row, 4f);
            var nameWidth = partyExpanded ? 142f : 210f;
            var label = Text(row, (member.leader ? "◆ " : "") + member.name, 7f, 0f, nameWidth, 21f, 16);
            label.AddToClassList("hud-ellipsis");
            if (member.outlaw) InventoryPresentation.Palette(label, "text", "--ui-danger");
            if (partyExpanded && !member.self && !Editing)
            {
                var actions = Node(row, "party-member-menu-" + index);
                Place(actions, 0f, 0f, nameWidth + 14f, 54f);
                actions.pickingMode = PickingMode.Position;
                actions.tooltip = ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.player.actions", "Player actions");
                actions.RegisterCallback<ClickEvent>(_ => ChatPanelController.TryShowPlayer(ObjectHelper.Current?.IRC_UI, member.name));
            }
            var progression = Text(row, "", 7f, 21f, nameWidth, 20f, 16);
            progression.name = "party-progression-" + index;
            localization.Bind(progression, () => index < Data.party.Length ? PartyMemberText(Data.party[index]) : "");
            var bar = Node(row, "party-health-bar"); Place(bar, 4f, 41f, 148f, 4f);
            ApplyBackgroundToken(bar, "--guide-canvas");
            var fill = Node(bar, "party-health");
            Place(fill, 0f, 0f, 148f * Ratio(member.health, 1f), 4f);
            ApplyBackgroundToken(fill, "--guide-error");
            if (partyExpanded) PartyActions(row, member, index);
        }

        void PartyGrip()
        {
            void OpenPartyControls() { partyExpanded = true; partyShowSelf = true; Render(); }
            var w = Widget("party-manage", 4f, 100f, 54f, 54f);
            var control = new VisualElement { name = "hud-party-hold" };
            control.focusable = false; // Pointer hold only.
            control.pickingMode = PickingMode.Position;
            w.Add(control);
            Place(control, 0f, 0f, 54f, 54f);
            Icon(control, "hud_v3_menu", 12f, 0f, 21f, 23f).name = "hud-party-grip";
            var hold = new HudPressManipulator(() => !Editing && OpenPanel == "",
                OpenPartyControls, OpenPartyControls, 0.35f);
            control.AddManipulator(hold); presses.Add(hold); partyHold = hold;
        }

        static string PartyMemberText(HudPartyMember member) =>
            string.Format(ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.party.progression", "T{0} R{1} L{2}"),
                member.tier, member.rebirth, member.level);

        int PartyPaidTier =>
            Mathf.Min(TierRewardRules.Selectable(Data.unlockedTier, Data.rebirth),
                Data.partyPaidTier >= 0
                    ? Data.partyPaidTier
                    : TierRewardRules.PaidTier(Data.tier, DifficultyTable.CombatCap));
        bool PartyTiersVisible => Data.rebirth > 0 || Data.unlockedTier > 0;
        bool PartyHeaderVisible => PartyTiersVisible && !partyHeaderDropped;
        float PartyHeaderOffset => PartyHeaderVisible ? PartyHeaderHeight : 0f;
        string PartyPaidText() =>
            string.Format(ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.party.paid", "Reward tier: {0}"), PartyPaidTier);
        string PartyPayoutText() =>
            string.Format(ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.party.payout", "Reward: {0:P0} of T{1}"),
                TierRewardRules.Payout(PartyPaidTier, Data.rebirth, Data.unlockedTier),
                TierRewardRules.Selectable(Data.unlockedTier, Data.rebirth));

        void RefreshPartyPay()
        {
            var paid = Find<Label>(Root, "party-paid-tier");
            if (paid == null) return;
            var payout = Find<Label>(Root, "party-payout");
            var display = PartyHeaderVisible ? DisplayStyle.Flex : DisplayStyle.None;
            paid.style.display = display; payout.style.display = display;
            var tier = PartyPaidTier;
            if (partyPaidText.Stale(null, tier))
                partyPaidText.Text = PartyPaidText();
            if (partyPayoutText.Stale(null, tier, Data.rebirth, Data.unlockedTier))
                partyPayoutText.Text = PartyPayoutText();
            paid.text = partyPaidText.Text;
            payout.text = partyPayoutText.Text;
        }

        void RebuildParty()
        {
            if (width <= 0f || disposed) return;
            var position = -1;
            foreach (var id in new[] { "party", "party-manage" })
                if (elements.TryGetValue(id, out var live))
                {
                    if (position < 0) position = widgets.IndexOf(live);
                    localization.Unbind(live); live.RemoveFromHierarchy();
                    elements.Remove(id); geometry.Remove(id);
                }
            if (partyHold != null) { partyHold.Cancel(); presses.Remove(partyHold); partyHold = null; }
            Party();
            ApplyResolvedLayout();
            if (position >= 0)
                foreach (var id in new[] { "party-manage", "party" })
                    if (elements.TryGetValue(id, out var live))
                        widgets.Insert(Mathf.Min(position, widgets.childCount - 1), live);
            QueueResolvedLayout();
            CheckParty(Data);
            partyDirty = false;
        }

        UnityEngine.Rect JoystickSlot() => new UnityEngine.Rect(JoystickLeft, height - 164f, 132f, 132f);

        // Room above the live party list's top edge before it reaches the
        // joystick or the chat panel, in the widget's own scale. With no
        // placed party the whole canvas is available (float.MaxValue,
        // clamped by the caller).
        float PartyRoomAboveJoystick()
        {
            if (!geometry.ContainsKey("party")) return float.MaxValue;
            var panel = Placed("party");
            var scale = custom.TryGetValue("party", out var mine) ? mine.scale : 1f;
            var room = (height - panel.yMin - 8f) / scale;
            void Avoid(UnityEngine.Rect r)
            {
                if (r.xMax <= panel.xMin || r.xMin >= panel.xMax || r.yMin <= panel.yMin) return;
                room = Mathf.Min(room, (r.yMin - panel.yMin - 6f) / scale);
            }
            if (Data.movement != "tap")
            {
                var slot = JoystickSlot();
                if (custom.TryGetValue("joystick", out var e)) slot = new UnityEngine.Rect(LayoutPosition(e, slot), slot.size * e.scale);
                Avoid(slot);
            }
            if (custom.TryGetValue("chat", out var chat))
            {
                var slot = ChatSlot();
                Avoid(new UnityEngine.Rect(LayoutPosition(chat, slot), slot.size * chat.scale));
            }
            return room;
        }

        void LayoutPartyRows()
        {
            int Fitting(float space) => Mathf.Max(1, Mathf.FloorToInt(Mathf.Max(0f, space) / 54f));
            if (!elements.TryGetValue("party", out var widget)) return;
            var list = Find(widget, "party-rows");
            if (list == null) return;
            var count = Data.party.Length;
            var above = Mathf.Min(PartyRoomAboveJoystick(), 1080f);
            var tierHeader = PartyTiersVisible ? PartyHeaderHeight : 0f;
            var paged = count > Fitting(above - tierHeader);
            partyHeaderDropped = tierHeader > 0f && above - tierHeader < 54f + (paged ? 54f : 0f);
            var header = partyHeaderDropped ? 0f : tierHeader;
            if (partyHeaderDropped) paged = count > Fitting(above);
            var page = paged ? Fitting(above - header - 54f) : Fitting(above - header);
            var visibleRows = above - header >= 54f;
            var paging = paged && visibleRows && above - header >= 108f;
            partyPageSize = page;
            if (partyExpanded && partyShowSelf)
                for (var i = 0; i < count; i++)
                    if (Data.party[i].self) { partyPage = i / partyPageSize; break; }
            var pageCount = Mathf.Max(1, Mathf.CeilToInt(count / (float)partyPageSize));
            partyPage = Mathf.Clamp(partyPage, 0, pageCount - 1);
            var start = partyPage * partyPageSize;
            var visible = visibleRows ? Mathf.Min(count - start, partyPageSize) : 0;
            list.style.top = header;
            for (var i = 0; i < count; i++)
            {
                var row = Find(list, PartyRowName(i));
                if (row == null) continue;
                row.style.display = i >= start && i < start + visible ? DisplayStyle.Flex : DisplayStyle.None;
                row.style.top = (i - start) * 54f;
                Find(row, "party-health-bar").style.display = Data.raid && !Data.party[i].low
                    ? DisplayStyle.None : DisplayStyle.Flex;
            }
            var rows = visible * 54f;
            list.style.height = rows;
            var pages = Find(widget, "party-pages");
            pages.style.display = paging ? DisplayStyle.Flex : DisplayStyle.None;
            Place(pages, 0f, header + rows, partyExpanded ? PartyCompactWidth : PartyCompactWidth, 54f);
            Find<Button>(pages, "hud-party-previous").SetEnabled(partyPage > 0);
            Find<Button>(pages, "hud-party-next").SetEnabled(partyPage + 1 < pageCount);
            if (partyPageText.Stale(null, partyPage, pageCount))
                partyPageText.Text = (partyPage + 1) + " / " + pageCount;
            Find<Label>(pages, "party-page").text = partyPageText.Text;
            var paid = Find<Label>(widget, "party-paid-tier");
            if (paid != null) paid.style.display = PartyHeaderVisible ? DisplayStyle.Flex : DisplayStyle.None;
            var rewardLine = Find<Label>(widget, "party-payout");
            if (rewardLine != null) rewardLine.style.display = PartyHeaderVisible ? DisplayStyle.Flex : DisplayStyle.None;
            var heightV = header + rows + (paging ? 54f : 0f);
            if (partyExpanded) heightV = Mathf.Max(heightV, 112f);
            widget.style.height = heightV;
            var slot = geometry["party"];
            geometry["party"] = new UnityEngine.Rect(slot.x, slot.y, slot.width, heightV);
            if (!Mathf.Approximately(slot.height, heightV)) ApplyResolvedLayout();
        }

        public static string EmoteAction(int emote) =>
            "emote:" + PlayerSkinFrames.EmoteCommand(emote);

        static (string, string) ShortcutEntry(string id)
        {
            if (id == "Emotes") return ("emote_v3_wave", "Emotes");
            var entry = GameMenuCatalog.Entries.First(e => e.Item1 == id);
            return (entry.Item3, entry.Item4);
        }

        static string ShortcutElement(string id) => id == "ChatBtn" ? "open-chat"
            : id == "Quests" ? "quests" : id == "PetMenuMinimap" ? "pet" : "shortcut-" + id;
        public static string ShortcutButtonName(string destination) =>
            destination != null && destination != "Emotes" && ShortcutIds.Contains(destination)
                ? "hud-" + ShortcutElement(destination) : null;
        static string ShortcutLabel(string element)
        {
            var id = ShortcutIds.FirstOrDefault(s => ShortcutElement(s) == element);
            return id == null ? element : ShortcutName(id, ShortcutEntry(id).Item2);
        }
        static string ShortcutName(string id, string fallback) => id == "PetMenuMinimap" && ObjectHelper.Current != null
            && ObjectHelper.Current.MinionsEnabled
                ? ArmoryLocalizationHelper.LocalizeWithFallback("ui.minions.services", "Services")
                : ArmoryLocalizationHelper.LocalizeWithFallback("ui.game_menu." + id + ".name", fallback);
        static bool KnownElement(string id) => id != null && (new[] { "menu-status", "minimap", "mode",
            "target-health", "party", "party-manage", "chat", "quest", "quest-box", "joystick",
            "hp-potion", "mp-potion", "skill0", "skill1", "skill2", "skill3",
            "skill4", "skill5", "swap", "target", "loot", "hud-notification", "bottom-exp", "buffs",
            "instance-leave", "minion", "report" }.Contains(id)
            || ShortcutIds.Any(s => ShortcutElement(s) == id)
            || id.StartsWith("hud-invite-", StringComparison.Ordinal));
        bool ShortcutVisible(string id) => shortcuts.Contains(id)
            && (id == "PetMenuMinimap" ? Data.pets.Length > 0 : !Data.hiddenMenu.Contains(id));
        string VisibleShortcutKey() =>
            string.Join(",", ShortcutIds.Where(ShortcutVisible)) + (PcMinionButton ? ",minion" : "");
        internal bool ConsumedEmoteSubmitThisFrame => emoteSubmitConsumedFrame == Time.frameCount;
        bool PcMinionButton => HudLayoutRules.PcHud && Data.minionWindowAvailable && !Data.spectator;

        void RenderShortcuts()
        {
            var visible = ShortcutIds.Where(ShortcutVisible).ToArray();
            var index = 0;
            var total = visible.Length + (PcMinionButton ? 1 : 0);
            if (PcMinionButton)
            {
                var slot = HudLayoutRules.ShortcutSlot(total - 1, total, width, ShortcutCell);
                var button = Control(Widget("minion", slot.x, slot.y, 52f, 52f), "hud-minions-team", null,
                    () => Request("minions-team"));
                MenuTooltipHost.Ask(button, true);
                localization.Bind(button, () =>
                {
                    button.tooltip = ArmoryLocalizationHelper.LocalizeWithFallback("ui.minions.title", "Minions");
                    return string.Empty;
                });
                var icon = Node(button, "hud-minions-icon", "hud-icon");
                Inset(icon, 11.538462f);
                KeepAspect(icon);
                minionIconSheet = -1;
                ShowMinionIcon(button);
            }
            foreach (var destination in visible)
            {
                var pet = destination == "PetMenuMinimap";
                var services = pet && Data.pets.Length > 0 && Data.pets[0].service;
                var entry = ShortcutEntry(destination);
                var element = ShortcutElement(destination);
                var slot = HudLayoutRules.ShortcutSlot(index, total, width, ShortcutCell);
                var widget = Widget(element, slot.x, slot.y, 52f, 52f);
                var button = Control(widget, "hud-" + element, "", () =>
                {
                    if (Editing) return;
                    if (pet) { ShowPanel(OpenPanel == "pets" ? "" : "pets"); return; }
                    if (destination == "Emotes")
                    {
                        // Same key/click both ways: close an open strip.
                        if (OpenPanel == "emotes") CloseEmotes();
                        else ShowPanel("emotes");
                        return;
                    }
                    if (destination == "ChatBtn") { Request("open-chat"); return; }
                    if (destination == "Quests") { Request("quests"); return; }
                    Request("shortcut:" + destination);
                });
                button.style.color = Color.clear;
                if (destination == "Emotes") button.focusable = true;
                MenuTooltipHost.Ask(button, true);
                localization.Bind(button, () => button.tooltip = services
                        ? ArmoryLocalizationHelper.LocalizeWithFallback("ui.minions.services", "Services")
                        : ShortcutName(destination, entry.Item2));
                Icon(button, services ? HudRuntimeController.ServiceArt(MinionRules.Service.Bank) : entry.Item1,
                    6f, 6f, 40f, 40f).name = "hud-shortcut-icon";
                button.SetEnabled(Editing || !Data.disabledMenu.Contains(destination));
                KeyHint(button, KeyName(destination == "OpenBag" ? "open_inv"
                        : destination == "ChatBtn" ? "open_chat"
                        : destination == "Quests" ? "open_quest_log"
                        : pet ? "open_pet_menu" : null), "hud-key", 52f);
                if (pet && !services)
                {
                    var count = Text(button, Data.pets.Length.ToString(), 38f, 1f, 12f, 14f, 10);
                    count.name = "hud-shortcut-count";
                    count.AddToClassList("hud-shortcut-count");
                }
                index++;
            }
        }
    }
}
