/*
 * Builds invite cards, runs the per-frame HUD tick, refits text after layout, and turns
 * navigation, key and pointer input into panel changes. Tick stops once the view is disposed, then
 * TickVisuals reads Time.realtimeSinceStartup once and shares it with the quest pulse, drawings,
 * invite timer bars, cooldown rings and the low-health warning. Countdowns subtract the time since
 * boundAt from each item's remaining value. ShowPanel is the main panel switch: it clears and
 * rebuilds the overlays, resets selections and refreshes invites. OnKey, BlockNavigation and
 * OutsideDown lead into it or into CloseEmotes.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UIElements;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.Tilemaps;
using UnityEngine.U2D;
using UnityEngine.Video;
using Cyrolin;
using Cyrolin.UI.Hud;
using Mirror;
using Newtonsoft.Json.Linq;
using Assets.SimpleLocalization;
using Random = UnityEngine.Random;
using Color = UnityEngine.Color;
using Rect = UnityEngine.Rect;

namespace Cyrolin.UI.Hud {
public sealed partial class HudView : IDisposable {
    /// <summary>
    /// Cards shorter than 100 px use a single row with the buttons on the right; taller cards put
    /// the buttons under the text. Example: a 400x80 slot with a next invite gives inner 200 and
    /// text 118, the switch button at x 136, and 84-wide buttons at x 218 and 308. A 300x130 slot
    /// gives two 134-wide buttons at y 68, x 12 and 154.
    /// </summary>
    private void InviteCard(HudInvite invite, int i, Rect slot, HudInvite next) {
        float w = slot.width, h = slot.height;
        bool wide = h < 100;
        float inner = h < 100 ? w - 200 : w - 24;
        var card = Widget("hud-invite-" + i, slot.x, slot.y, w, h);
        card.AddToClassList("hud-invite");
        card.userData = invite;
        // Reserves 82 px for the switch button: 76 wide plus a 6 px gap.
        float text = next == null ? inner : inner - 82;
        var kind = OwnedText(card, invite.kind, 12, 2, text, 20, 16);
        kind.name = "hud-invite-kind";
        kind.AddToClassList("hud-invite-kind");
        var from = Text(card, invite.from, 12, 22, text, 20, 16);
        from.name = "hud-invite-from";
        from.AddToClassList("hud-ellipsis");
        if (next != null) {
            // Selecting the next invite only changes selectedInvite and rebuilds the invite list;
            // the label comes from the localization binding below.
            var switchInvite = RawButton(card, "hud-invite-next", "", () => { selectedInvite = next.id; RefreshInvites(); }, "hud-invite-action");
            MenuTextStyles.SetFontSize(switchInvite, 18, 16);
            localization.Bind(switchInvite, () => {
                // The tooltip is set inside the binding so it is rebuilt with the label whenever
                // the binding refreshes.
                switchInvite.tooltip = HudCopy.Text(next.kind) + " · " + next.from + " · " + InviteDetail(next);
                return HudCopy.Text(next.kind) + " ›";
            });
            Place(switchInvite, 12 + text + 6, 2, 76, 49);
        }
        var detail = Text(card, "", 12, 42, text, 20, 16);
        detail.name = "hud-invite-detail";
        // The binding returns the assignment's value, so the label text and its tooltip are always
        // the same detail string.
        localization.Bind(detail, () => detail.tooltip = InviteDetail(invite));
        detail.AddToClassList("hud-ellipsis");
        detail.AddToClassList("hud-muted");
        float buttonWidth = wide ? 84 : (w - 32) / 2, buttonY = wide ? 9 : 68;
        var decline = SimpleButton(card, "hud-invite-decline-" + i, "Decline", () => Request("invite:decline:" + invite.id), "hud-invite-action");
        var accept = SimpleButton(card, "hud-invite-accept-" + i, "Accept", () => Request("invite:accept:" + invite.id), "hud-invite-action");
        accept.AddToClassList("hud-invite-accept");
        MenuTextStyles.SetFontSize(decline, 18, 16);
        MenuTextStyles.SetFontSize(accept, 18, 16);
        if (wide) {
            Place(decline, w - 182, buttonY, buttonWidth, 49);
            Place(accept, w - 92, buttonY, buttonWidth, 49);
        } else {
            Place(decline, 12, buttonY, buttonWidth, 49);
            Place(accept, 20 + buttonWidth, buttonY, buttonWidth, 49);
        }
        // Layout sizes are only known after geometry resolves, so FitInviteText recomputes the
        // text and switch widths from measured text at that point.
        card.RegisterCallback<GeometryChangedEvent>(_ => FitInviteText(card));
        // Only timed invites get a bar; w - 2 is stored as the full-bar width that TickVisuals
        // scales down each frame.
        if (invite.duration > 0) {
            var fill = Node(card, "hud-invite-timer", "hud-invite-timer");
            Place(fill, 0, h - 4, w - 2, 2);
            inviteTimers.Add((invite, fill, w - 2));
        }
    }

    /// <summary>
    /// left is the ability's remaining time minus the time since boundAt, floored at 0. Example:
    /// remaining 5, bound 2 s ago, duration 10 gives left 3 and the ring at 0.3. A CooldownText row
    /// is created the first time a text element is seen. The unavailable class is shown only once
    /// the cooldown has run out, so a running cooldown shows only the ring.
    /// </summary>
    private void TickCooldowns(float now) {
        foreach (var cd in cooldowns) {
            float left = Mathf.Max(0f, cd.ability.remaining - (now - boundAt));
            cd.ring.SetValue(Ratio(left, cd.ability.duration));
            if (!cooldownTexts.TryGetValue(cd.text, out var row)) cooldownTexts.Add(cd.text, row = new CooldownText());
            row.Refresh(cd.text, left);
            bool ready = Data.alive && cd.ability.available;
            cd.el.SetEnabled(ready && left <= 0);
            cd.el.EnableInClassList("hud-skill-unavailable", (!ready || cd.ability.blocked) && left <= 0);
        }
    }

    /// <summary>
    /// Infusions and the target signal are refreshed here only when LiveRefreshDriven is false; the
    /// visual pass runs either way.
    /// </summary>
    private void Tick() {
        if (disposed) return;
        if (!LiveRefreshDriven) { RefreshInfusions(); TickTargetSignal(); }
        TickVisuals();
    }

    private void TickVisuals() {
        if (disposed) return;
        TickInfusions();
        PollQuestDetail();
        // The quest label pulses only while it is attached to a panel. Its size swings from 28 to
        // 34 with |sin(remaining·3π)|, which peaks three times a second. questPulseSized forces
        // one more call that sets the size back to 28 after the pulse ends, and then calls stop.
        if (questCompleteLabel?.panel != null) {
            float questRemaining = questAttentionUntil - Time.realtimeSinceStartup;
            bool questPulse = questRemaining > 0 && !Data.reducedMotion;
            if (questPulse || questPulseSized)
                MenuTextStyles.SetFontSize(questCompleteLabel, questPulse ? 28 + 6 * Mathf.Abs(Mathf.Sin(questRemaining * Mathf.PI * 3)) : 28);
            questPulseSized = questPulse;
        }
        // With reduced motion the clock stays at 0, so drawings and the fire element get a
        // constant time value.
        float now = Time.realtimeSinceStartup, clock = Data.reducedMotion ? 0 : now;
        // delta is capped at 0.1 s so that a long stall cannot jump the warning fade; the first
        // tick assumes about one 30 fps frame.
        float delta = previousTick > 0 ? Mathf.Min(0.1f, now - previousTick) : 0.033f;
        previousTick = now;
        foreach (var drawing in drawings) {
            drawing.Clock = clock;
            drawing.RefreshFeedback(VitalFeedbackClock());
            if (drawing.Feedback == healthFeedback) drawing.RefreshProtections(Data.effects);
        }
        // The fire element repaints only when the clock has changed, so with reduced motion it
        // repaints at most once.
        if (fire != null && Data.ShowPvpMode && fire.Clock != clock) { fire.Clock = clock; fire.MarkDirtyRepaint(); }
        // Bar width is the scale times the remaining fraction. Example: scale 298, remaining 10, 4
        // s since bind, duration 12 gives 6/12, so the width is 149.
        foreach (var e in inviteTimers) e.Row.style.width = e.Scale * Ratio(e.Invite.remaining - (now - boundAt), e.Invite.duration);
        TickCooldowns(now);
        float hpFraction = Ratio(Data.hp, Data.maxHp);
        bool warn = Data.alive && Data.maxHp > 0 && Data.hp > 0 && !float.IsNaN(hpFraction);
        // Hysteresis: the warning turns on at or below 25 % health and off at or above 30 %;
        // between those values it keeps its previous state, so health near one threshold does not
        // make it flicker.
        if (!warn || hpFraction >= 0.3f) lowHealth = false;
        else if (hpFraction <= 0.25f) lowHealth = true;
        // Intensity grows by 2.6 per unit of health fraction below 0.3 and is clamped between
        // PotionArtInset and 0.85. Example: at 20 % health it is PotionArtInset + 0.26, unless the
        // clamp applies.
        float base_ = warn && lowHealth && !Data.warningOff ? Mathf.Clamp(PotionArtInset + (0.3f - hpFraction) * 2.6f, PotionArtInset, 0.85f) : 0;
        // Below 10 % health the intensity is scaled between 0.66 and 1.0 on a 2.8 s sine cycle.
        if (hpFraction <= 0.1f && !Data.reducedMotion) base_ *= 0.83f + 0.17f * Mathf.Sin(now * Mathf.PI * 2 / 2.8f);
        float target = Data.reducedMotion ? base_ * 0.45f : base_;
        // MoveTowards steps by delta/0.65, so a full 0→1 change takes 0.65 s. When there is no
        // warning, or warnings are off, the opacity drops to 0 at once.
        warningOpacity = !warn || Data.warningOff ? 0 : Mathf.MoveTowards(warningOpacity, target, delta / 0.65f);
        warning.SetValue(warningOpacity);
    }

    private static void Round(VisualElement e, float radius) {
        e.style.borderTopLeftRadius = e.style.borderTopRightRadius = e.style.borderBottomLeftRadius = e.style.borderBottomRightRadius = radius;
    }

    private static void PanelSlices(VisualElement e) {
        e.style.unityBackgroundScaleMode = ScaleMode.StretchToFill;
        // Nine-slice borders of 49 px on every side, drawn at 50/175 scale, so each border renders
        // at 14 px.
        e.style.unitySliceLeft = e.style.unitySliceRight = e.style.unitySliceTop = e.style.unitySliceBottom = 49;
        e.style.unitySliceScale = 50f / 175f;
    }

    /// <summary>
    /// The name prefix limits the refit to cards built by InviteCard.
    /// </summary>
    private void RefreshTextLayout() {
        RefreshOrbEventText(true);
        Root.Query<Label>(null, "hud-caption").ForEach(FitCaption);
        Root.Query<VisualElement>(null, "hud-invite").Where(card => card.name.StartsWith("hud-invite-")).ForEach(FitInviteText);
    }

    /// <summary>
    /// Widens a caption to at least its natural text width plus 2 and centres it over its parent,
    /// so overflow spreads evenly on both sides. Example: parent 80, natural width 99.3 gives width
    /// 102 and left -11. Styles are written only when the value differs.
    /// </summary>
    private static void FitCaption(Label label) {
        if (label.parent == null) return;
        float parentWidth = label.parent.layout.width;
        // Before the first layout the parent width is 0, and centring would use a meaningless
        // width.
        if (parentWidth <= 0) return;
        float natural = label.MeasureTextSize(label.text, 0, VisualElement.MeasureMode.Undefined, 0, VisualElement.MeasureMode.Undefined).x;
        float width = Mathf.Max(parentWidth, Mathf.Ceil(natural) + 2);
        float left = (parentWidth - width) / 2;
        if (label.style.right.keyword != StyleKeyword.Auto) label.style.right = StyleKeyword.Auto;
        if (label.style.width.keyword != StyleKeyword.Undefined || label.style.width.value.value != width) label.style.width = width;
        if (label.style.left.keyword != StyleKeyword.Undefined || label.style.left.value.value != left) label.style.left = left;
    }

    /// <summary>
    /// Gives the switch button its measured text width plus 4, at least 49, and no more than what
    /// is left after the kind label plus 8. The labels get the rest. Example: inner 208, kind 60,
    /// switch text 90 gives a button width of 94, a text width of 108 and the button at x 120.
    /// </summary>
    private static void FitInviteText(VisualElement card) {
        if (card.layout.width <= 0) return;
        var kind = card.Q<Label>("hud-invite-kind");
        var switchInvite = card.Q<Button>("hud-invite-next");
        float margin = 6, inner = card.layout.width - (card.layout.height < 100 ? 192 : 12);
        float text = inner;
        if (switchInvite != null) {
            float kindWidth = kind.MeasureTextSize(kind.text, 0, VisualElement.MeasureMode.Undefined, 0, VisualElement.MeasureMode.Undefined).x;
            float switchWidth = switchInvite.MeasureTextSize(switchInvite.text, 0, VisualElement.MeasureMode.Undefined, 0, VisualElement.MeasureMode.Undefined).x;
            float switchAllocation = Mathf.Max(49, Mathf.Min(Mathf.Ceil(switchWidth) + 4, inner - Mathf.Ceil(kindWidth) - 8));
            text = inner - switchAllocation - 6;
            switchInvite.style.width = switchAllocation;
            switchInvite.style.left = margin + text + 6;
        }
        // All three labels share one left edge and one width, so they line up as a single text
        // column.
        foreach (var e in new[] { kind, card.Q<Label>("hud-invite-from"), card.Q<Label>("hud-invite-detail") }) {
            e.style.left = margin; e.style.width = text;
        }
    }

    /// <summary>
    /// Without a detail key the raw detail is used; otherwise the key's localized template, with
    /// detail as the fallback, is formatted with detailArgs, or with no arguments when detailArgs
    /// is null.
    /// </summary>
    private string InviteDetail(HudInvite invite) => string.IsNullOrEmpty(invite.detailKey) ? invite.detail :
        string.Format(ArmoryLocalizationHelper.LocalizeWithFallback(invite.detailKey, invite.detail), invite.detailArgs ?? Array.Empty<string>());

    /// <summary>
    /// caption is a key that HudCopy translates each time the binding refreshes, not text to show
    /// as it is.
    /// </summary>
    private Label OwnedText(VisualElement parent, string caption, float x, float y, float w, float h, int size = 16) {
        var label = Text(parent, "", x, y, w, h, size);
        localization.Bind(label, () => HudCopy.Text(caption));
        return label;
    }

    /// <summary>
    /// Returns 0 when max is 0 or less or when value is NaN or infinite; otherwise the fraction
    /// clamped to 0..1. Example: Ratio(15, 10) = 1 and Ratio(-2, 10) = 0.
    /// </summary>
    private static float Ratio(float value, float max) => max > 0 && !float.IsNaN(value) && !float.IsInfinity(value) ? Mathf.Clamp01(value / max) : 0;

    /// <summary>
    /// While emotes are open, move, submit and cancel drive the emote grid. Submitting on the
    /// Emotes shortcut opens the grid on its first tile. Every other navigation event is stopped as
    /// well, so the default UI navigation never runs.
    /// </summary>
    private void BlockNavigation(EventBase e) {
        if (OpenPanel == "emotes") {
            if (e is NavigationMoveEvent move) { MoveEmoteFocus(move.direction); e.StopPropagation(); e.PreventDefault(); return; }
            if (e is NavigationSubmitEvent) { SubmitFocusedEmote(); e.StopPropagation(); e.PreventDefault(); return; }
            if (e is NavigationCancelEvent) {
                CloseEmotes(); e.StopPropagation(); e.PreventDefault(); return;
            }
        } else if (e is NavigationSubmitEvent && e.target is Button shortcut && shortcut.name == "hud-shortcut-Emotes") {
            ShowPanel("emotes"); FocusEmoteTile(0); e.StopPropagation(); e.PreventDefault(); return;
        }
        e.StopPropagation(); e.PreventDefault();
    }

    private void OnKey(KeyDownEvent e) {
        // Escape in edit mode goes only to the edit-departure request and stops propagation at
        // once, so the panel handling below never sees it.
        if (e.keyCode == KeyCode.Escape && Editing) { RequestEditDeparture(); e.StopImmediatePropagation(); return; }
        if (OpenPanel == "emotes") {
            if (e.keyCode == KeyCode.Escape) { CloseEmotes(); e.StopPropagation(); e.PreventDefault(); return; }
            if (e.keyCode == KeyCode.LeftArrow) { MoveEmoteFocus(NavigationMoveEvent.Direction.Left); e.StopPropagation(); e.PreventDefault(); return; }
            if (e.keyCode == KeyCode.RightArrow) { MoveEmoteFocus(NavigationMoveEvent.Direction.Right); e.StopPropagation(); e.PreventDefault(); return; }
            if (e.keyCode == KeyCode.UpArrow) { MoveEmoteFocus(NavigationMoveEvent.Direction.Up); e.StopPropagation(); e.PreventDefault(); return; }
            if (e.keyCode == KeyCode.DownArrow) { MoveEmoteFocus(NavigationMoveEvent.Direction.Down); e.StopPropagation(); e.PreventDefault(); return; }
            if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter || e.keyCode == KeyCode.Space) { SubmitFocusedEmote(); e.StopPropagation(); e.PreventDefault(); return; }
        } else if (OpenPanel == "" && e.target is Button shortcut && shortcut.name == "hud-shortcut-Emotes" && (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter || e.keyCode == KeyCode.Space)) { ShowPanel("emotes"); FocusEmoteTile(0); e.StopPropagation(); e.PreventDefault(); return; }
        // Keys typed into text fields and non-button text elements are left alone, except Escape.
        if ((e.target is TextField || e.target is TextElement && !(e.target is Button) && e.target != Root) && e.keyCode != KeyCode.Escape) return;
        // Escape cancels every held press before closing whatever panel is open.
        if (e.keyCode == KeyCode.Escape) { foreach (var press in presses) press.Cancel(); ShowPanel(""); }
        if (e.keyCode == KeyCode.M && !Editing) { if (OpenPanel == "menu") ShowPanel(""); else RequestMenu(); }
    }

    /// <summary>
    /// Spectators never get the menu; a subscribed MenuRequested handler takes over from the
    /// built-in menu panel.
    /// </summary>
    private void RequestMenu() {
        if (Data.spectator) return;
        if (MenuRequested != null) MenuRequested(); else ShowPanel("menu");
    }

    /// <summary>
    /// A press anywhere outside the selected task's row hides the quest detail. Menu and exit
    /// panels are left out of the outside-close branch and close only through ShowPanel("") when
    /// the press lands on Root or the overlays container.
    /// </summary>
    private void OutsideDown(PointerDownEvent e) {
        var target = e.target as VisualElement;
        if (selectedTask != null) {
            var row = Root.Q<UnityEngine.UIElements.Button>("hud-task-" + Array.IndexOf(Data.tasks, selectedTask));
            if (row == null || target == null || (target != row && !row.Contains(target))) HideQuestDetail();
        }
        // CloseEmotes returns focus to its shortcut; if that shortcut is the very control the
        // player just clicked, focus falls back onto it and the next ENTER/SPACE silently
        // reopens what the click dismissed. Keyboard closes still hand focus back.
        if (OpenPanel != "" && OpenPanel != "menu" && OpenPanel != "exit" && target != null && !overlays.Contains(target)) {
            // A press on the panel's own opener button leaves the panel open here.
            if (OpenPanel == "map-events" && elements.TryGetValue("map-events", out var eventButton) && (target == eventButton || eventButton.Contains(target))) return;
            if (OpenPanel == "pets" && elements.TryGetValue("pet", out var petButton) && (target == petButton || petButton.Contains(target))) return;
            if (OpenPanel == "emotes" && elements.TryGetValue("shortcut-Emotes", out var emoteButton) && (target == emoteButton || emoteButton.Contains(target))) return;
            if (OpenPanel == "emotes") { CloseEmotes(); return; }
            // Panels other than emotes close inline, without ShowPanel, so the quest card and box
            // are shown again here. If the quest card is missing, it is rebuilt through Quests.
            OpenPanel = "";
            localization.Unbind(overlays);
            overlays.Clear(); ReleaseOrbPopup();
            if (elements.TryGetValue("quest", out var card)) card.style.display = DisplayStyle.Flex; else Quests();
            if (elements.TryGetValue("quest-box", out var task)) task.style.display = DisplayStyle.Flex;
            RefreshInvites(); NoticePlacementChanged?.Invoke();
        } else if (e.target == Root || e.target == overlays) ShowPanel("");
    }

    /// <summary>
    /// Only the root's own detach counts. It clears the health protections, cancels held presses
    /// and reports zero movement, so no input stays active after the HUD leaves its panel.
    /// </summary>
    private void OnDetach(DetachFromPanelEvent e) {
        if (e.target != Root) return;
        ResetVitalFeedback();
        foreach (var drawing in drawings) if (drawing.Feedback == healthFeedback) drawing.RefreshProtections(Array.Empty<string>());
        foreach (var press in presses) press.Cancel();
        MovementChanged?.Invoke(Vector2.zero);
    }

    public void PlayExperienceGain(Vector2 source, Vector2 end) {
        if (Data.reducedMotion || !Data.alive || OpenPanel != "") return;
        // Six orbs start 55 ms apart, and each later one flies 25 ms longer. Until its start time
        // arrives, t stays at 0 and the orb stays at its offset start point.
        for (int i = 0; i < 6; i++) {
            var orb = Node(Root, "hud-xp-orb", null); orb.style.backgroundColor = HudDrawing.ColorOf("#d9ffad");
            orb.style.borderTopLeftRadius = orb.style.borderTopRightRadius = orb.style.borderBottomLeftRadius = orb.style.borderBottomRightRadius = 3;
            float started = Time.realtimeSinceStartup + i * 0.055f, duration = 0.85f + i * 0.025f;
            // Because UI y grows downward, the control point sits 26 px below the lower endpoint
            // and 55 % of the way across, so the path sags before reaching end.
            Vector2 from = source + new Vector2(i * 5, i * 3), bend = new Vector2(Mathf.Lerp(from.x, end.x, 0.55f), Mathf.Max(end.y, from.y) + 26);
            // flight is declared before it is assigned so that the callback can pause itself.
            Place(orb, from.x, from.y, 5, 5); IVisualElementScheduledItem flight = null;
            flight = orb.schedule.Execute(() => {
                // Each 16 ms step removes the orb as soon as the view is disposed, the player
                // dies, reduced motion turns on or a panel opens.
                if (disposed || !Data.alive || Data.reducedMotion || OpenPanel != "") { flight.Pause(); orb.RemoveFromHierarchy(); return; }
                float t = Mathf.Clamp01((Time.realtimeSinceStartup - started) / duration);
                Vector2 p = (1 - t) * (1 - t) * from + 2 * (1 - t) * t * bend + t * t * end;
                orb.style.left = p.x; orb.style.top = p.y;
                if (t >= 1) { flight.Pause(); orb.RemoveFromHierarchy(); }
            }).Every(16);
        }
    }

    public void ShowPanel(string name) {
        // Does nothing while editing or when the panel is already open; spectators may only close
        // panels.
        if (Editing || OpenPanel == name || (Data.spectator && name != "")) return;
        bool closesEmotes = OpenPanel == "emotes" && name != "emotes";
        // selectedPet and selectedTask are cleared, and PanelChanged runs before the overlay is
        // rebuilt.
        CancelInput(); HideQuestDetail(); OpenPanel = name; selectedPet = null; selectedTask = null; PanelChanged?.Invoke(); if (closesEmotes) BlurEmotesFocus();
        // Menu and exit hide the whole widget layer; the pets panel hides only the quest card and
        // quest box.
        widgets.style.display = name == "menu" || name == "exit" ? DisplayStyle.None : DisplayStyle.Flex;
        if (elements.TryGetValue("quest", out var q)) q.style.display = name == "pets" ? DisplayStyle.None : DisplayStyle.Flex;
        else if (name != "pets") Quests(); // a refresh under an open overlay may restore the compact card
        if (elements.TryGetValue("quest-box", out var task)) task.style.display = name == "pets" ? DisplayStyle.None : DisplayStyle.Flex;
        localization.Unbind(overlays);
        overlays.Clear(); ReleaseOrbPopup(); emoteButtons = null; emoteFocusIndex = -1; RenderOverlay(); RefreshInvites();
        // After rendering, every overlay button except emote tiles is made non-focusable, so
        // keyboard focus can only land on emote tiles.
        overlays.Query<UnityEngine.UIElements.Button>().ForEach(b => { if (!b.ClassListContains("hud-emote")) b.focusable = false; });
    }
}
}
