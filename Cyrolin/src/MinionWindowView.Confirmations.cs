/*
 * Builds the minion window's confirmation popups for caging, exchanging a minion for Soul Ash and
 * breaking a seed, plus the read-only caged-minion card. Each Ask or pending field (pendingCage,
 * pendingUnbind, pendingBreak, viewCaged) selects which popup the builders produce, and a builder
 * that cannot find its target clears that field and returns null. Exchange and break confirmations
 * can hold their confirm button disabled for up to three seconds through lockUntil, lockButton and
 * a scheduled LockTick. The file also keeps per-account sets of seen seed and minion uids in
 * PlayerPrefs, so that a vanished seed followed by new minions queues an awakening reveal that
 * RenderSeeds plays before drawing the seed grid.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;

public sealed partial class MinionWindowView
{
    /// <summary>
    /// Kill count at or above which breaking a seed shows the near-complete warning and starts the
    /// confirm lock; a seed completes at 3000 kills.
    /// </summary>
    public static int SeedNearKills => 2400;

    private VisualElement CageConfirm()
    {
        // Looks up the minion chosen for caging; a null book or minion list is searched as empty,
        // so a stale uid falls through to the reset below.
        var minion = Array.Find(book?.minions ?? Array.Empty<MinionRecord>(),
            m => m != null && m.uid == pendingCage);
        if (minion == null)
        {
            // Clearing the pending uid keeps a missing minion from producing this popup again on
            // the next render.
            pendingCage = 0;
            return null;
        }
        var window = ConfirmFrame("minions-cage-confirm", "minions-cage-confirm",
            T("ui.minions.cage.confirm", "Put in a cage?"), out var content);
        var row = Box("minions-cage-confirm-row");
        var portrait = TileStand(Icon(minion), true);
        portrait.AddToClassList("minions-cage-confirm-portrait");
        row.Add(portrait);
        row.Add(MinionKit.Text("\u2192", "minions-cage-arrow"));
        row.Add(CageIcon("minions-cage-confirm-cage", "minions-cage-confirm-icon"));
        content.Add(row);
        var name = Box("minions-cage-confirm-name");
        name.Add(MinionKit.Text(Title(minion), "minions-cage-confirm-title"));
        content.Add(name);
        content.Add(MinionKit.Text(T("ui.minions.cage.leave",
            "It leaves your team. You can trade or mail it."),
            "mk-note minions-cage-leave", "minions-cage-leave"));
        var foot = Box("popup-actions");
        // ConfirmCage reads pendingCage when pressed rather than a captured uid, so the popup
        // always acts on the current pending value.
        var yes = Touch(new Button(ConfirmCage) { name = "minions-cage-confirm-yes" });
        MinionKit.StyleButton(yes, "popup-action");
        yes.AddToClassList("ll-btn-main");
        yes.Add(MinionKit.Text(T("ui.minions.cage.it", "Cage it"), "minions-pop-main-text"));
        foot.Add(yes);
        var no = Touch(new Button(ClosePopup) { name = "minions-cage-confirm-cancel" });
        MinionKit.StyleButton(no, "popup-action");
        no.Add(MinionKit.Text(T("ui.cancel", "Cancel"), "minions-pop-text"));
        foot.Add(no);
        window.Add(foot);
        return window;
    }

    private void ConfirmCage()
    {
        // The uid is copied and the field cleared before the callback runs, so any render it
        // triggers no longer builds this popup; a zero uid skips the callback but still
        // re-renders.
        var uid = pendingCage;
        pendingCage = 0;
        if (uid != 0) CageMinion?.Invoke(uid);
        Render();
    }

    private VisualElement CagedCard()
    {
        // Finds the inventory item by its unique id and rebuilds the minion sheet from its
        // metadata; a missing item or unreadable sheet both close the card.
        var item = Array.Find(CagedItems?.Invoke() ?? Array.Empty<InventoryItem>(),
            i => i != null && i.itemUniqueID == viewCaged);
        var minion = item == null ? null : MinionRules.CagedSheet(item.meta_data);
        if (minion == null)
        {
            viewCaged = 0;
            return null;
        }
        var body = MinionRules.BodyOf(minion.body);
        var window = MinionKit.Box("ll-panel-frame ll-v3-panel minions-cage-card", "minions-cage-card");
        // readOnlyCard is on only while the header and columns are built and is reset in finally,
        // so an exception in a column builder cannot leave later cards read-only.
        readOnlyCard = true;
        try
        {
            window.Add(Header(minion, body));
            var grid = MinionKit.Box("mk-grid minions-grid");
            grid.Add(StageColumn(minion, null));
            grid.Add(StatsColumn(minion, body));
            grid.Add(AbilityColumn(minion));
            window.Add(grid);
        }
        finally
        {
            readOnlyCard = false;
        }
        RequestFrames(Sheet(minion));
        // The bank-full state is read once here; the button's handler, tooltip, lock and note
        // below all use this snapshot until the card is rebuilt.
        var full = BankFull(out var filled, out var caged);
        var reason = T("ui.minions.cage.bank.full", "Minion bank is full");
        var foot = MinionKit.Box("mk-foot minions-pop-buttons", "minions-cage-card-foot");
        // The uid is captured before the handler clears viewCaged, so OpenCage still gets the
        // right item.
        var uid = viewCaged;
        var open = Touch(new Button(() =>
        {
            // Even when the button is locked, a press that reaches the handler only shows the
            // full-bank notice and leaves the card open.
            if (full) { ShowNotice(reason); return; }
            viewCaged = 0;
            OpenCage?.Invoke(uid);
            Render();
        }) { name = "minions-cage-card-open", tooltip = full ? reason : null });
        MinionKit.StyleButton(open, "minions-action-button");
        open.AddToClassList("ll-btn-main");
        open.Add(MinionKit.Text(T("ui.minions.cage.open.it", "Open cage"), "minions-pop-main-text"));
        MinionKit.Lock(open, full);
        foot.Add(open);
        var close = Touch(new Button(ClosePopup) { name = "minions-cage-card-close" });
        MinionKit.StyleButton(close, "minions-action-button");
        close.Add(MinionKit.Text(T("ui.close", "Close"), "minions-pop-text"));
        foot.Add(close);
        if (full) foot.Add(MinionKit.Text(reason, "minions-cage-full-note", "minions-cage-full-note"));
        window.Add(foot);
        return window;
    }

    /// <summary>
    /// True when any one of level, a non-zero colour or the born-stat sum reaches its threshold;
    /// null is never valuable. This decides whether an exchange gets the three-second lock and the
    /// warning line.
    /// </summary>
    public static bool Valuable(MinionRecord minion)
    {
        return minion != null
            && (minion.level >= VALUABLE_LEVEL
                || minion.colour != 0
                || MinionRules.BornSum(minion) >= VALUABLE_BORN_SUM);
    }

    /// <summary>
    /// Lists the same reasons Valuable checks, in the order colour, born roll, level, joined with a
    /// middle dot; returns an empty string when none apply.
    /// </summary>
    public string ValuableLine(MinionRecord minion)
    {
        if (minion == null) return "";
        var reasons = new List<string>();
        if (minion.colour != 0) reasons.Add(T("ui.minions.unbind.rare", "Rare colour"));
        if (MinionRules.BornSum(minion) >= VALUABLE_BORN_SUM)
            reasons.Add(F("ui.minions.unbind.roll", "Born {0}", MinionKit.RollText(minion)));
        if (minion.level >= VALUABLE_LEVEL)
            reasons.Add(F("ui.minions.unbind.level", "Level {0}", minion.level));
        return string.Join(" · ", reasons);
    }

    /// <summary>
    /// Rounds up so a partial second still counts: until 10.0 and now 8.2 give 2; returns 0 once
    /// now reaches until.
    /// </summary>
    public static int LockSecondsLeft(float until, float now) =>
        now < until ? Mathf.CeilToInt(until - now) : 0;

    /// <summary>
    /// The shown count is capped at 3 to match the three-second locks; zero or less returns the
    /// plain label.
    /// </summary>
    public static string LockedLabel(string label, int seconds) =>
        seconds > 0 ? F("ui.minions.confirm.wait", "{0} ({1})", label, Math.Min(3, seconds)) : label;

    /// <summary>
    /// Kills are clamped to 0..3000 before subtracting, so 2450 reads as 550 remaining and anything
    /// past 3000 reads as 0.
    /// </summary>
    public static string NearLine(int kills) =>
        F("ui.minions.seed.near", "Only {0} kills from a Minion",
            Number(Math.Max(0, 3000 - Math.Min(kills, 3000))));

    /// <summary>
    /// Splits text around the first ordinal match of number, e.g. "You get 5 Soul Ash" with "5"
    /// gives "You get " and " Soul Ash". With no match, a null text or an empty number, prefix is
    /// null and suffix holds the whole text.
    /// </summary>
    public static void AshParts(string text, string number, out string prefix, out string suffix)
    {
        var at = text == null || string.IsNullOrEmpty(number)
            ? -1 : text.IndexOf(number, StringComparison.Ordinal);
        if (at < 0) { prefix = null; suffix = text ?? ""; return; }
        prefix = text.Substring(0, at);
        suffix = text.Substring(at + number.Length);
    }

    private void AskUnbind(MinionRecord minion)
    {
        if (minion == null) return;
        // Setting one pending confirm clears the other, so exchange and break popups never both
        // show.
        pendingUnbind = minion.uid;
        pendingBreak = 0;
        // Only valuable minions start a three-second lock measured on unscaled time, so it still
        // runs when the game's time scale changes.
        lockUntil = Valuable(minion) ? Time.unscaledTime + 3f : 0f;
        RenderPopup();
    }

    private void AskBreak(MinionSeed seed)
    {
        if (seed == null) return;
        // Kills are clamped to 3000; ready or complete seeds return without opening a confirm, and
        // the lock starts only from SeedNearKills (2400) upward.
        var kills = Math.Min(seed.kills, 3000);
        if (seed.Ready || kills >= 3000) return;
        pendingBreak = seed.uid;
        pendingUnbind = 0;
        lockUntil = kills >= SeedNearKills ? Time.unscaledTime + 3f : 0f;
        RenderPopup();
    }

    internal bool TryDismissWardenConfirm()
    {
        if (pendingUnbind == 0 && pendingBreak == 0) return false;
        // The button that opened the confirm is looked up before clearing, because
        // ClearWardenConfirm zeroes pendingBreak, which names the seed tile holding the break
        // button.
        var cancel = pendingUnbind == 0
            ? Root.Q("minions-seed-" + pendingBreak)?.Q<Button>("minions-break-seed")
            : Root.Q<Button>("minions-unbind");
        ClearWardenConfirm();
        RenderPopup();
        // Focus returns to that button after the re-render so keyboard users land where they
        // started; returns false when no exchange or break confirm was pending.
        if (cancel != null) cancel.Focus();
        return true;
    }

    private void ClearWardenConfirm()
    {
        pendingUnbind = 0;
        pendingBreak = 0;
        lockUntil = 0f;
        lockButton = null;
        // Dropping lockButton and pausing the scheduled tick stops it from touching a button of a
        // closed popup.
        lockItem?.Pause();
    }

    private void LockTick()
    {
        // Pauses itself once there is no locked button or no lock, so the 200 ms tick does not run
        // idle.
        if (lockButton == null || lockUntil <= 0f)
        {
            lockItem?.Pause();
            return;
        }
        var seconds = LockSecondsLeft(lockUntil, Time.unscaledTime);
        // The button stays disabled and shows the countdown until the remaining seconds reach 0,
        // then is enabled with its plain label and the tick stops.
        lockButton.SetEnabled(seconds <= 0);
        lockButton.text = LockedLabel(lockLabel, seconds);
        if (seconds <= 0) lockItem?.Pause();
    }

    private void LockStart()
    {
        // Does nothing unless ConfirmButtons has just registered a button and time remains; the
        // scheduled item is created once and reused by later popups.
        if (lockButton == null || LockSecondsLeft(lockUntil, Time.unscaledTime) <= 0) return;
        lockItem = lockItem ?? Root.schedule.Execute(LockTick).Every(200);
        lockItem.Resume();
        // Runs one tick right away so the label and enabled state are correct before the first 200
        // ms interval.
        LockTick();
    }

    private void ConfirmUnbind(int uid)
    {
        // Acts only on the uid still pending and only after the lock has run out, so a press that
        // reaches this method early or for an old popup is ignored.
        if (pendingUnbind == 0 || pendingUnbind != uid
            || LockSecondsLeft(lockUntil, Time.unscaledTime) > 0) return;
        // The ash amount is taken from the minion's current level before the dismiss re-renders;
        // LevelOf falls back to level 1 when the uid is not found.
        var ash = MinionRules.SoulAshFor(LevelOf(uid));
        TryDismissWardenConfirm();
        Unbind?.Invoke(uid, ash);
    }

    private void ConfirmBreak(int uid)
    {
        if (pendingBreak == 0 || pendingBreak != uid
            || LockSecondsLeft(lockUntil, Time.unscaledTime) > 0) return;
        // Closes the confirm before BreakSeed runs, so the popup state is already cleared when the
        // callback acts.
        TryDismissWardenConfirm();
        BreakSeed?.Invoke(uid);
    }

    private int LevelOf(int uid)
    {
        var minion = Array.Find(book?.minions ?? Array.Empty<MinionRecord>(),
            entry => entry != null && entry.uid == uid);
        return minion != null ? minion.level : 1;
    }

    /// <summary>
    /// Shared popup shell: a titled window whose content box is returned through the out parameter
    /// for the caller to fill; the caller adds its own action row after the content.
    /// </summary>
    private static VisualElement ConfirmFrame(string name, string layoutClass, string title,
        out VisualElement content)
    {
        var window = MinionKit.Box("ll-panel-frame ll-v3-panel popup-dialog " + layoutClass, name);
        var heading = MinionKit.Box("popup-heading");
        heading.Add(MinionKit.Text(title, "popup-title"));
        window.Add(heading);
        content = MinionKit.Box("popup-content");
        window.Add(content);
        return window;
    }

    private VisualElement UnbindConfirm()
    {
        var minion = Array.Find(book?.minions ?? Array.Empty<MinionRecord>(),
            entry => entry != null && entry.uid == pendingUnbind);
        // A minion that has gone missing clears the pending exchange and the lock button, so
        // LockTick stops updating a button that will not be shown.
        if (minion == null)
        {
            pendingUnbind = 0;
            lockButton = null;
            return null;
        }
        var ash = MinionRules.SoulAshFor(minion.level);
        var window = ConfirmFrame("minions-unbind-confirm", "minions-confirm",
            T("ui.minions.unbind.title", "Exchange"), out var content);
        var row = Box("minions-confirm-row");
        var portrait = TileStand(Icon(minion), true);
        portrait.AddToClassList("minions-confirm-portrait");
        portrait.Add(MinionKit.Text(F("ui.minions.lv", "Lv {0}", minion.level),
            "mk-level minions-confirm-level", "minions-exchange-level"));
        row.Add(portrait);
        row.Add(MinionKit.Text("\u2192", "minions-cage-arrow"));
        var ash_box = Box("minions-confirm-ash");
        var ash_icon = MinionKit.Box("minions-confirm-ash-icon mk-icon",
            "minions-exchange-ash-icon");
        // Ash icon comes from the item icon for the soul_ash material; with no resources it is set
        // to null.
        AtlasIcon.Set(ash_icon, resources?.getItemIcon(material.material_translation.soul_ash));
        ash_box.Add(ash_icon);
        ash_box.Add(MinionKit.Text(Number(ash), "minions-confirm-ash-count",
            "minions-exchange-ash"));
        row.Add(ash_box);
        content.Add(row);
        var name = Box("minions-confirm-name");
        name.Add(MinionKit.Text(Title(minion), "minions-confirm-title",
            "minions-exchange-title"));
        name.Add(MinionKit.Text(MinionKit.RollText(minion), "minions-confirm-born",
            "minions-exchange-born"));
        content.Add(name);
        if (Valuable(minion)) content.Add(MinionKit.Text(ValuableLine(minion),
            "mk-note mk-danger-note minions-confirm-reason", "minions-exchange-reason"));
        content.Add(MinionKit.Text(F("ui.minions.unbind.gone",
            "{0} is gone for good. You get {1} Soul Ash.", Title(minion), Number(ash)),
            "minions-confirm-line", "minions-exchange-gone"));
        // The last-minion note shows when the list holds one minion or none.
        if ((book.minions?.Length ?? 0) <= 1) content.Add(MinionKit.Text(
            T("ui.minions.unbind.last", "This is your last Minion."),
            "mk-note minions-confirm-last", "minions-exchange-last"));
        // ConfirmButtons registers the yes button as the lock button, so it must run after
        // lockUntil was set by AskUnbind.
        window.Add(ConfirmButtons("minions-exchange", () => ConfirmUnbind(minion.uid),
            T("ui.minions.unbind.yes", "Exchange")));
        return window;
    }

    private VisualElement BreakConfirm()
    {
        var seed = Array.Find(book?.seeds ?? Array.Empty<MinionSeed>(), entry =>
            entry != null && entry.uid == pendingBreak);
        // Kills are clamped to 3000 for both the check and the display; a missing, ready or
        // complete seed clears the pending break and builds nothing.
        var kills = seed == null ? 0 : Math.Min(seed.kills, 3000);
        if (seed == null || seed.Ready || kills >= 3000)
        {
            pendingBreak = 0;
            lockButton = null;
            return null;
        }
        var family = SeedFamily(seed);
        var window = ConfirmFrame("minions-break-confirm", "minions-confirm",
            T("ui.minions.seed.break.yes", "Break"), out var content);
        var row = Box("minions-confirm-row");
        var portrait = MinionKit.Box("minions-seed-pic minions-confirm-seed-pic mk-icon",
            "minions-break-pic");
        // With no known family the picture is set to null rather than a family material icon.
        AtlasIcon.Set(portrait, family == null ? null : resources?.getItemIcon(FamilyMaterial(family.Value)));
        row.Add(portrait);
        var copy = Box("minions-confirm-seed-copy");
        copy.Add(MinionKit.Text(SlotSeedName(seed), "minions-seed-name minions-seed-line",
            "minions-break-name"));
        copy.Add(MinionKit.Text(SeedChip(seed), "minions-seed-chip", "minions-break-region"));
        var bar = MinionKit.Box("minions-seed-bar", "minions-break-bar");
        var fill = MinionKit.Box("minions-seed-fill");
        // Bar width is the kill share of 3000, e.g. 1500 kills gives 50%.
        fill.style.width = Length.Percent(100f * kills / 3000f);
        bar.Add(fill);
        copy.Add(bar);
        copy.Add(MinionKit.Text(F("ui.minions.seed.kills", "{0} / {1} kills",
            Number(kills), Number(3000)), "minions-seed-kills minions-seed-line",
            "minions-break-kills"));
        var ash = Box("minions-confirm-ash minions-confirm-ash-small");
        var ash_icon = MinionKit.Box("minions-confirm-ash-icon mk-icon",
            "minions-break-ash-icon");
        AtlasIcon.Set(ash_icon, resources?.getItemIcon(material.material_translation.soul_ash));
        ash.Add(ash_icon);
        // A break always shows one Soul Ash, matching the count in the text below.
        ash.Add(MinionKit.Text(Number(1), "minions-confirm-ash-count",
            "minions-break-ash"));
        copy.Add(ash);
        row.Add(copy);
        content.Add(row);
        // The near warning uses the same 2400 threshold that started the lock in AskBreak.
        if (kills >= SeedNearKills) content.Add(MinionKit.Text(NearLine(kills),
            "mk-note mk-danger-note minions-confirm-reason", "minions-break-reason"));
        content.Add(MinionKit.Text(F("ui.minions.seed.gone",
            "This {0} and its {1} kills are gone for good. You get {2} Soul Ash.",
            SlotSeedName(seed), Number(kills), Number(1)),
            "minions-confirm-line", "minions-break-gone"));
        window.Add(ConfirmButtons("minions-break", () => ConfirmBreak(seed.uid),
            T("ui.minions.seed.break.yes", "Break")));
        return window;
    }

    private VisualElement ConfirmButtons(string name, Action confirm, string label)
    {
        var buttons = Box("popup-actions");
        var yes = Touch(new Button(confirm) { name = name + "-yes" });
        yes.AddToClassList("popup-action");
        yes.AddToClassList("ll-btn");
        yes.AddToClassList("ll-v3-button");
        yes.AddToClassList("ll-btn-delete");
        // Label and enabled state are set from the lock at build time; LockStart then keeps them
        // updated.
        var left = LockSecondsLeft(lockUntil, Time.unscaledTime);
        yes.text = LockedLabel(label, left);
        yes.SetEnabled(left <= 0);
        // This button and its plain label become the target LockTick rewrites, replacing any
        // button from an earlier popup.
        lockButton = yes;
        lockLabel = label;
        buttons.Add(yes);
        // Cancel goes through TryDismissWardenConfirm so focus returns to the button that opened
        // the confirm.
        var cancel = Touch(new Button(() => TryDismissWardenConfirm()) { name = name + "-cancel", text = T("ui.cancel", "Cancel") });
        cancel.AddToClassList("popup-action");
        cancel.AddToClassList("ll-btn");
        cancel.AddToClassList("ll-v3-button");
        buttons.Add(cancel);
        buttons.RegisterCallback<KeyDownEvent>(evt =>
        {
            // Tab toggles focus between the two buttons, moving to yes only when it is enabled;
            // otherwise focus goes to cancel.
            if (evt.keyCode == KeyCode.Tab)
            {
                (evt.target == cancel && yes.enabledInHierarchy ? yes : cancel).Focus();
            }
            else if (evt.keyCode == KeyCode.Space)
            {
                // Space activates whichever button has focus, and yes only once its lock has
                // ended; any other key returns early and is left unhandled.
                if (evt.target == cancel) TryDismissWardenConfirm();
                else if (evt.target == yes && yes.enabledInHierarchy) confirm();
            }
            else return;
            // Handled Tab and Space events are stopped here so they do not also reach the default
            // focus and click handling.
            evt.StopPropagation();
            evt.PreventDefault();
        });
        LockStart();
        return buttons;
    }

    internal Sprite AwakeningSlotIcon =>
        resources?.getItemIcon(material.material_translation.snake_egg);

    /// <summary>
    /// Returns -1 when there is no book or slotsTailor is negative; otherwise slots minus one minus
    /// slotsTailor, never below 0, e.g. 5 and 2 give 2.
    /// </summary>
    internal int AwakeningGemSlots =>
        book != null && book.slotsTailor >= 0 ? Math.Max(0, book.slots - 1 - book.slotsTailor) : -1;

    /// <summary>
    /// The account is URL-escaped so any characters in it form a single key segment; a null account
    /// maps to the same key as an empty one.
    /// </summary>
    private static string KnownKey(string prefix, string account) =>
        prefix + Uri.EscapeDataString(account ?? "");

    private static HashSet<int> Known(string key)
    {
        var uids = new HashSet<int>();
        // Reads a comma list and skips any entry that is not an integer, so a missing or empty
        // value gives an empty set.
        var saved = (PlayerPrefs.GetString(key, "") ?? "").Split(',');
        foreach (var text in saved)
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var uid))
                uids.Add(uid);
        return uids;
    }

    private static string UidText(HashSet<int> uids)
    {
        // Sorting with invariant formatting makes the same set always serialize to the same text,
        // which lets SaveKnown compare strings.
        var sorted = new List<int>(uids);
        sorted.Sort();
        return string.Join(",", sorted.ConvertAll(uid => uid.ToString(CultureInfo.InvariantCulture)));
    }

    private static void SaveKnown(string account)
    {
        var seeds = UidText(knownSeeds);
        var minions = UidText(knownMinions);
        var changed = false;
        // A missing key reads as null, which never equals the serialized text (even an empty set
        // gives ""), so the first save always writes both keys; PlayerPrefs.Save runs only when
        // something changed.
        if (PlayerPrefs.GetString(KnownKey(KNOWN_SEEDS, account), null) != seeds)
        {
            PlayerPrefs.SetString(KnownKey(KNOWN_SEEDS, account), seeds);
            changed = true;
        }
        if (PlayerPrefs.GetString(KnownKey(KNOWN_MINIONS, account), null) != minions)
        {
            PlayerPrefs.SetString(KnownKey(KNOWN_MINIONS, account), minions);
            changed = true;
        }
        if (changed) PlayerPrefs.Save();
    }

    private static void ForgetKnown(string account)
    {
        PlayerPrefs.DeleteKey(KnownKey(KNOWN_SEEDS, account));
        PlayerPrefs.DeleteKey(KnownKey(KNOWN_MINIONS, account));
        PlayerPrefs.Save();
        // Clearing knownAccount makes the next NoteAwakening reload the sets from PlayerPrefs.
        knownAccount = null;
    }

    private void NoteAwakening()
    {
        var account = Account?.Invoke() ?? "";
        // Switching accounts reloads that account's seen sets and discards any reveal queue built
        // for the previous account.
        if (account != knownAccount)
        {
            knownAccount = account;
            knownSeeds = Known(KnownKey(KNOWN_SEEDS, account));
            knownMinions = Known(KnownKey(KNOWN_MINIONS, account));
            revealQueue.Clear();
            revealShown = 0;
        }
        // Without a saved seed list there is nothing to compare against, so the first visit
        // records the current state and queues no reveals.
        var baseline = PlayerPrefs.HasKey(KnownKey(KNOWN_SEEDS, account));
        var seeds = book.seeds ?? Array.Empty<MinionSeed>();
        var minions = book.minions ?? Array.Empty<MinionRecord>();
        List<MinionRecord> fresh = null;
        if (baseline)
        {
            var awakened = false;
            // An awakening is assumed when any previously seen seed uid is no longer in the book.
            foreach (var uid in knownSeeds)
                if (Array.FindIndex(seeds, seed => seed.uid == uid) < 0)
                {
                    awakened = true;
                    break;
                }
            if (awakened)
                foreach (var minion in minions)
                    if (!minion.fromPet && !knownMinions.Contains(minion.uid)
                        && !revealQueue.Contains(minion.uid))
                        (fresh ?? (fresh = new List<MinionRecord>())).Add(minion);
        }
        // The seen sets are replaced with the current book and saved on every call, whether or not
        // an awakening was found.
        knownSeeds.Clear();
        foreach (var seed in seeds) knownSeeds.Add(seed.uid);
        knownMinions.Clear();
        foreach (var minion in minions) knownMinions.Add(minion.uid);
        SaveKnown(account);
        if (fresh == null || fresh.Count == 0) return;
        // Reveals play oldest-born first, with uid breaking ties, and the window switches to the
        // seeds tab to show them.
        fresh.Sort((x, y) => x.bornAt != y.bornAt ? x.bornAt.CompareTo(y.bornAt) : x.uid.CompareTo(y.uid));
        foreach (var minion in fresh) revealQueue.Add(minion.uid);
        tab = Tab.Seeds;
        tabChosen = true;
    }

    private void RevealDone()
    {
        // Drops the finished head of the queue and clears revealShown, so the next RenderSeeds
        // builds the following reveal or the grid.
        if (revealQueue.Count > 0) revealQueue.RemoveAt(0);
        revealShown = 0;
    }

    private void RenderSeeds()
    {
        heading.parent.style.display = DisplayStyle.None;
        if (seedsHost == null)
        {
            // The seeds host is created once and placed right after the list element.
            seedsHost = Box("minions-seeds");
            seedsHost.name = "minions-seeds";
            list.parent.Insert(list.parent.IndexOf(list) + 1, seedsHost);
        }
        // While the queue head's reveal is already on screen and its minion still exists, the host
        // is not rebuilt so the running reveal is kept; only the animation is paused when
        // summonFrame is non-negative.
        if (revealShown != 0 && revealQueue.Count > 0 && revealQueue[0] == revealShown
            && seedsHost.Q("minions-reveal") != null
            && Array.Exists(book.minions ?? Array.Empty<MinionRecord>(),
                minion => minion.uid == revealShown))
        {
            if (summonFrame >= 0) animation?.Pause();
            return;
        }
        seedsHost.Clear();
        pulses.Clear();
        var seeds = book.seeds ?? Array.Empty<MinionSeed>();
        var filled = Math.Max(1, book.slots);
        MinionRecord fresh = null;
        // Queue entries whose minion has disappeared are discarded until a present one is found or
        // the queue is empty.
        while (revealQueue.Count > 0 && fresh == null)
        {
            fresh = Array.Find(book.minions ?? Array.Empty<MinionRecord>(),
                minion => minion.uid == revealQueue[0]);
            if (fresh == null) revealQueue.RemoveAt(0);
        }
        if (fresh != null)
        {
            pulseItem?.Pause();
            seedsHost.Add(Awakening(fresh));
            revealShown = fresh.uid;
            RequestFrames(Sheet(fresh));
            StartReveal();
            return;
        }
        // With no reveal to show, the reveal and summon schedules are paused and revealTick reset
        // before drawing the grid.
        revealShown = 0;
        summonItem?.Pause();
        revealItem?.Pause();
        revealTick = -1;
        var grid = MinionKit.Box("minions-seed-grid", "minions-seed-grid");
        // Always six tiles: seeds first, then empty slots up to the slot count (at least one),
        // then locked slots; 3 slots with 1 seed gives seed, two empty, three locked.
        for (var i = 0; i < 6; i++)
            if (i < seeds.Length) grid.Add(SeedTile(seeds[i]));
            else if (i < filled) grid.Add(EmptySlotTile(i));
            else grid.Add(LockedSlotTile(i));
        seedsHost.Add(grid);
        // One waiting note is added per gifted seed id, named from the item name for that id.
        foreach (var gift in book.giftSeeds ?? Array.Empty<int>()) seedsHost.Add(MinionKit.Text(
            F("ui.minions.seed.gift.wait", "A gifted {0} waits for a free awakening slot.",
                T("item.name." + gift, "Minion")), "minions-seed-region minions-seed-line"));
        if ((book.minions?.Length ?? 0) == 0) seedsHost.Add(LoopStrip());
        PulseStart();
    }
}
