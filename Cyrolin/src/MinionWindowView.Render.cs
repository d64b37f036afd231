/*
 * Builds and drives the Minions window on top of an existing "petsShop" UI Toolkit tree. The
 * constructor reuses that tree's elements, hides the parts it does not use and adds tab buttons, a
 * details sheet, a card host and an action bar. Show takes each book the window receives, keeps
 * the selection and tab consistent with it, and calls Render. A 125 ms scheduled tick animates the
 * selected breed's sprite sheet, which loads asynchronously and is guarded by a request counter so
 * late loads are dropped. Helpers at the end turn book values and localized keys into text,
 * shares, carry limits and numbers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

public sealed partial class MinionWindowView
{
    /// <summary>
    /// One button per Tab value, filled in the constructor; WindowTexts walks it to relabel and
    /// mark the selected tab.
    /// </summary>
    private readonly Dictionary<Tab, Button> tabs = new Dictionary<Tab, Button>();
    private readonly List<VisualElement> revealParts = new List<VisualElement>();
    private readonly List<int> revealPartStep = new List<int>();
    private int revealTick = -1;
    private int bankRole = -1, cageQuantity = 1;
    /// <summary>
    /// panelScale is the panel's render scale; PlaceStand divides by it so sprite pixels land on
    /// whole device pixels, and a value of zero or less counts as 1.
    /// </summary>
    private float touch = 56f, panelScale = 1f;
    private string lockLabel = "";
    private int summonFrame = -1;
    private readonly List<SeedPulse> pulses = new List<SeedPulse>();
    private readonly List<int> revealQueue = new List<int>();

    /// <summary>
    /// The "petsShop" element taken from the host; every later query for named parts runs against
    /// it.
    /// </summary>
    public VisualElement Root { get; }

    public MinionWindowView(VisualElement host, list_of_resourcesDB assets, Action close,
        Action<int, string> renameMinion, Action<int[]> setMinionsOut)
    {
        Root = host.Q("petsShop");
        resources = assets;
        rename = renameMinion;
        setOut = setMinionsOut;
        Root.AddToClassList("minions-window");

        // Rich text is turned off on every label already in the template.
        foreach (var label in Root.Query<Label>().ToList())
        {
            label.enableRichText = false;
        }

        // Template parts this window never shows are hidden, not removed, so their named queries
        // still resolve.
        foreach (string hidden in new[]
                 {
                     "pets-currency", "pets-balance", "pets-gem", "pets-count", "pets-pager", "pets-empty",
                     "pets-overlay"
                 })
        {
            Root.Q(hidden).style.display = DisplayStyle.None;
        }

        var closeButton = Root.Q<Button>("pets-close");
        closeButton.clicked += close;
        PanelWindowSizing.HeaderHelp(Root.Q<Label>("pets-title"), "tutorial_minion");

        // The tab row is emptied and moved to sit just before the close button in the close
        // button's parent.
        var tabRow = Root.Q("pets-tabs");
        tabRow.Clear();
        tabRow.RemoveFromHierarchy();
        closeButton.parent.Insert(closeButton.parent.IndexOf(closeButton), tabRow);

        // Each loop pass copies the enum value into a local so every click handler selects its own
        // tab.
        foreach (Tab each in Enum.GetValues(typeof(Tab)))
        {
            Tab chosen = each;
            var button = Touch(new Button(() => SelectTab(chosen))
            {
                name = "minions-tab-" + (int)each
            });
            button.AddToClassList("pets-tab");
            MinionKit.StyleButton(button, "minions-header-tab");
            var icon = Box("pets-tab-icon minions-tab-icon");
            if (resources != null)
            {
                AtlasIcon.Set(icon, TabIcon(each), true);
            }

            button.Add(icon);
            // The label starts empty; WindowTexts writes the localized tab name into it.
            button.Add(Text("", "pets-tab-label", null));
            tabRow.Add(button);
            // Bank is moved to sit right after Seeds, so Seeds must come earlier than Bank in the
            // enum or the lookup in tabs has no entry yet.
            if (each == Tab.Bank)
            {
                tabRow.Insert(tabRow.IndexOf(tabs[Tab.Seeds]) + 1, button);
            }

            tabs.Add(each, button);
        }

        heading = Root.Q<Label>("pets-category");
        list = Root.Q<ScrollView>("pets-list");
        teamPlaces = MinionKit.Box("minions-team-grid", "minions-team-places");
        teamPlaces.style.display = DisplayStyle.None;
        list.parent.Insert(list.parent.IndexOf(list) + 1, teamPlaces);

        details = Root.Q("pets-details");
        details.Clear();
        sheet = new ScrollView(ScrollViewMode.Vertical)
        {
            name = "minions-sheet",
            horizontalScrollerVisibility = ScrollerVisibility.Hidden
        };
        sheet.AddToClassList("minions-sheet");
        sheet.AddToClassList("ll-scroll-v3-body");
        details.Add(sheet);

        cardHost = Box("minions-card mk-card");
        cardHost.name = "minions-card";
        details.Add(cardHost);

        actionBar = Box("minions-actionbar");
        actionBar.name = "minions-actionbar";
        details.Add(actionBar);

        footer = Root.Q<Label>("pets-footer");
        footer.style.display = DisplayStyle.None;
        footer.pickingMode = PickingMode.Ignore;

        // The 125 ms tick drives Animate; Stop pauses it.
        animation = Root.schedule.Execute(Animate).Every(125);
        Loading();
    }

    private void WindowTexts()
    {
        // The title follows AtWarden, and the Cages tab is shown only while CageOn holds.
        Root.Q<Label>("pets-title").text = AtWarden ? T("ui.soul.warden", "Soul Warden") : T("ui.minions.title", "Minions");
        Root.Q<Button>("pets-close").tooltip = T("ui.minions.close", "Close Minions");
        foreach (var pair in tabs)
        {
            pair.Value.Q<Label>().text = TabName(pair.Key);
            pair.Value.EnableInClassList("ll-tab-selected", pair.Key == tab);
        }

        tabs[Tab.Cages].style.display = CageOn ? DisplayStyle.Flex : DisplayStyle.None;
    }

    /// <summary>
    /// Resets the window to its waiting state: clears the list and sheet, hides the team grid,
    /// cages and bank views, drops pending cage, rename and confirm state, and shows a loading line
    /// with no notice.
    /// </summary>
    public void Loading()
    {
        WindowTexts();
        heading.text = T("ui.minions.title", "Minions");
        list.Clear();
        ClearSheet();
        sheetKey = null;
        ShowTeamGrid(false);
        list.style.display = DisplayStyle.Flex;
        if (cagesHost != null)
        {
            cagesHost.Clear();
            cagesHost.style.display = DisplayStyle.None;
        }

        if (bankHost != null)
        {
            bankKind = 0;
            bankHost.Clear();
            bankHost.style.display = DisplayStyle.None;
            // The bank popup is rendered again after bankKind goes back to 0 so it matches the
            // cleared state.
            RenderBankPopup();
        }

        pendingCage = 0;
        viewCaged = 0;
        teamRuleOpen = false;
        revealRenameUid = 0;
        ClearWardenConfirm();
        if (popLayer != null)
        {
            popLayer.style.display = DisplayStyle.None;
        }

        list.Add(Text(T("ui.minions.loading", "Loading..."), "minions-muted", null));
        ShowNotice("");
    }

    /// <summary>
    /// A null text counts as empty, and an empty notice hides the footer.
    /// </summary>
    public void ShowNotice(string text)
    {
        footer.text = text ?? "";
        footer.style.display = string.IsNullOrEmpty(footer.text) ? DisplayStyle.None : DisplayStyle.Flex;
    }

    /// <summary>
    /// Without a book the rule version is 0, so OneOutRules is false until a book with version 1 or
    /// higher arrives.
    /// </summary>
    private int RuleVersion => book?.ruleVersion ?? 0;

    private bool OneOutRules => RuleVersion >= 1;

    /// <summary>
    /// A null book is replaced by an empty one. bookAt records when the book arrived, and TreatMark
    /// counts treat time left from that moment.
    /// </summary>
    public void Show(MinionBookData data)
    {
        book = data ?? new MinionBookData();
        LastRuleVersion = book.ruleVersion;
        bookAt = Time.unscaledTime;
        NoteAwakening();
        var carried = Sorted();
        // A pending rename reveal is dropped once its minion is no longer in the book.
        if (revealRenameUid != 0
            && Array.Find(book.minions ?? Array.Empty<MinionRecord>(),
                m => m != null && m.uid == revealRenameUid) == null)
        {
            revealRenameUid = 0;
        }

        // If the selected minion is gone, the first of the sorted list is selected, or 0 when the
        // list is empty.
        if (ShownMinion(carried) == null)
        {
            revealRenameUid = 0;
            selected = carried.Length != 0 ? carried[0].uid : 0;
        }

        // Until the user picks a tab, the default is Team when the book holds any minion and Seeds
        // otherwise.
        if (!tabChosen)
        {
            bool any = book.minions != null && book.minions.Any(minion => minion != null);
            tab = any ? Tab.Team : Tab.Seeds;
        }

        Render();
    }

    /// <summary>
    /// Choosing a tab ends a rename reveal and moves the selection back to the first sorted minion.
    /// Nothing renders before the first book arrives.
    /// </summary>
    public void SelectTab(Tab chosen)
    {
        tab = chosen;
        tabChosen = true;
        if (revealRenameUid != 0)
        {
            revealRenameUid = 0;
            selected = Sorted().FirstOrDefault()?.uid ?? 0;
        }

        if (book != null)
        {
            Render();
        }
    }

    /// <summary>
    /// Looks up the Bank tab by name and returns false when the enum has no such value or no button
    /// was made for it.
    /// </summary>
    public bool TrySelectBankTab()
    {
        if (!Enum.TryParse("Bank", out Tab bank) || !tabs.ContainsKey(bank))
        {
            return false;
        }

        SelectTab(bank);
        return true;
    }

    public void Stop()
    {
        animation?.Pause();
        StopTreatCountdown();
        SeedsOff();
        seedsHost?.Clear();
        ClearWardenConfirm();
        ReleaseFrames();
    }

    private int[] OutUids => book?.outUids ?? Array.Empty<int>();

    /// <summary>
    /// With no carry capacity every non-null minion is listed; otherwise only carried ones are
    /// listed. Strongest orders the result.
    /// </summary>
    private MinionRecord[] Sorted()
    {
        return Strongest((book?.minions ?? Array.Empty<MinionRecord>())
            .Where(minion => minion != null && (carryCapacity == 0 || minion.carried))).ToArray();
    }

    /// <summary>
    /// The reveal-rename minion may be shown even when it is not in the carried list, so it is
    /// searched for in the whole book.
    /// </summary>
    private MinionRecord ShownMinion(MinionRecord[] carried)
    {
        var shown = Array.Find(carried, m => m.uid == selected);
        if (shown != null)
        {
            return shown;
        }

        if (revealRenameUid != 0 && selected == revealRenameUid)
        {
            return Array.Find(book?.minions ?? Array.Empty<MinionRecord>(),
                m => m != null && m.uid == revealRenameUid);
        }

        return null;
    }

    /// <summary>
    /// A bank size of 0 or less reports not full with used 0. Otherwise seeds and minions not
    /// flagged fromPet each take one place, so a bank of 5 with 2 seeds and 3 such minions is full.
    /// </summary>
    private bool BankFull(out int used, out int room)
    {
        room = book?.bank ?? 0;
        used = 0;
        if (room <= 0)
        {
            return false;
        }

        used = book.seeds?.Length ?? 0;
        if (book.minions != null)
        {
            foreach (var minion in book.minions)
            {
                if (minion != null && !minion.fromPet)
                {
                    used++;
                }
            }
        }

        return used >= room;
    }

    private void Render()
    {
        RenderTab();
        RenderPopup();
    }

    /// <summary>
    /// Calling this while a popup is open only closes it, so two calls toggle it. Training choices
    /// for stats 0 to 3 appear only for a minion that is out, and each is enabled by
    /// MinionRules.CanTrain.
    /// </summary>
    private void ToggleTreatPop(VisualElement column, MinionRecord minion, int training,
        bool isOut, string rule)
    {
        if (treatPop != null)
        {
            treatPop.RemoveFromHierarchy();
            treatPop = null;
            return;
        }

        treatPop = MinionKit.Box("ll-panel-frame ll-v3-panel mk-pop minions-treat-pop",
            "minions-treat-pop");
        treatPop.Add(MinionKit.Text(rule, "mk-row-line minions-treat-rule", "minions-treat-rule"));
        if (isOut)
        {
            var grid = MinionKit.Box("minions-treat-grid", "minions-treat-grid");
            for (int stat = 0; stat < 4; stat++)
            {
                int chosen = stat;
                var choice = Touch(new Button(() =>
                {
                    UseTreat?.Invoke(training, minion.uid, chosen);
                })
                {
                    name = "minions-treat-train-" + stat,
                    text = StatName(stat),
                    tooltip = F("ui.minions.treat.train", "Train {0} faster", StatName(stat))
                });
                MinionKit.StyleButton(choice, "minions-action-button");
                choice.AddToClassList("minions-treat-choice");
                choice.AddToClassList("mk-stat-" + stat);
                choice.SetEnabled(MinionRules.CanTrain(minion, (MinionRules.StatKind)stat));
                grid.Add(choice);
            }

            treatPop.Add(grid);
        }

        column.Add(treatPop);
    }

    private void TreatMark(VisualElement cell, MinionRecord minion)
    {
        // treatLeft is added to the Time.unscaledTime taken when the book arrived, so the end time
        // stays fixed while later ticks read the clock again.
        float endsAt = bookAt + minion.treatLeft;
        int minutes = TreatMinutesLeft(endsAt, Time.unscaledTime);
        if (minutes <= 0)
        {
            return;
        }

        var badge = MinionKit.Text(TreatMarkText(minutes), "minions-treat-left",
            "minions-treat-left");
        // Checks once a second but rewrites the badge only when the whole-minute count changes; at
        // zero it hides the badge and stops the countdown.
        treatCountdown = badge.schedule.Execute(() =>
        {
            int left = TreatMinutesLeft(endsAt, Time.unscaledTime);
            if (left == minutes)
            {
                return;
            }

            minutes = left;
            if (left > 0)
            {
                badge.text = TreatMarkText(left);
            }
            else
            {
                badge.style.display = DisplayStyle.None;
                StopTreatCountdown();
            }
        }).Every(1000);
        cell.Add(badge);
    }

    private void StopTreatCountdown()
    {
        treatCountdown?.Pause();
        treatCountdown = null;
    }

    /// <summary>
    /// Builds the card's action row. Send out or Call back is always present, To bank only for a
    /// carried minion on an editable card while carrying is on, Cage while CageOn, and Unbind at
    /// the Soul Warden with cooking on. Locked buttons still take clicks and show their reason as a
    /// notice.
    /// </summary>
    private VisualElement Footer(MinionRecord minion)
    {
        var box = MinionKit.Box("mk-foot", "minions-actionbar-card");
        bool isOut = Array.IndexOf(OutUids, minion.uid) >= 0;
        bool notCarried = carryCapacity > 0 && !minion.carried;
        string outReason = notCarried ? T("ui.minions.team.free.hint", "Carry a Minion at the Soul Warden or a bank") : null;
        var outBtn = Touch(new Button(() =>
        {
            if (outReason != null)
            {
                ShowNotice(outReason);
                return;
            }
            ToggleOut(minion.uid);
        }) { name = "minions-out", text = isOut ? T("ui.minions.callback", "Call back") : T("ui.minions.sendout", "Send out"), tooltip = outReason });
        MinionKit.StyleButton(outBtn, "minions-action-button");
        outBtn.AddToClassList("ll-btn-main");
        MinionKit.Lock(outBtn, notCarried);
        box.Add(outBtn);

        bool fossil = AtWarden && CookingOn;
        if (carryCapacity > 0 && minion.carried && !readOnlyCard)
        {
            string bankReason = !CanMoveToMinionBank ? T("ui.minions.team.bank.only", "Only at the Soul Warden or a bank")
                : isOut ? T("ui.minions.unbind.out", "Call it back first") : null;
            var toBank = Touch(new Button(() =>
            {
                if (bankReason != null) { ShowNotice(bankReason); return; }
                MoveToMinionBank(minion.uid);
            }) { name = "minions-to-bank", tooltip = bankReason });
            MinionKit.StyleButton(toBank, "minions-action-button");
            toBank.Add(MinionKit.Text(T("ui.minions.team.to.bank", "To bank"), "minions-cage-label"));
            if (fossil) toBank.AddToClassList("minions-pair-btn");
            MinionKit.Lock(toBank, bankReason != null);
            box.Add(toBank);
        }

        if (CageOn)
        {
            string reason = T("ui.minions.cage.put.rule", "The Minion must be put back and not knocked out.");
            var cageBtn = Touch(new Button(() =>
            {
                if (isOut)
                {
                    ShowNotice(reason);
                    return;
                }
                AskCage(minion);
            }) { name = "minions-cage", tooltip = reason });
            MinionKit.StyleButton(cageBtn, "minions-action-button");
            cageBtn.Add(MinionKit.Text(T("ui.minions.cage", "Cage"), "minions-cage-label"));
            if (fossil) cageBtn.AddToClassList("minions-pair-btn");
            MinionKit.Lock(cageBtn, isOut);
            box.Add(cageBtn);
        }

        if (fossil)
        {
            string reason = isOut ? T("ui.minions.unbind.out", "Call it back first") : null;
            int ash = MinionRules.SoulAshFor(minion.level);
            var unbind = Touch(new Button(() =>
            {
                if (reason != null) { ShowNotice(reason); return; }
                AskUnbind(minion);
            }) { name = "minions-unbind", tooltip = reason });
            MinionKit.StyleButton(unbind, "minions-action-button");
            unbind.AddToClassList("ll-btn-delete");
            unbind.AddToClassList("minions-pair-btn");
            var amount = Number(ash);
            var flat = F("ui.minions.unbind", "Exchange for {0} Soul Ash", amount);
            // AshParts splits the formatted sentence around the amount, so the amount can be
            // styled on its own.
            AshParts(flat, amount, out var before, out var after);
            var label = MinionKit.Box("minions-ash-line");
            if (string.IsNullOrEmpty(before))
            {
                label.Add(MinionKit.Text(flat, "minions-pop-text"));
            }
            else
            {
                label.Add(MinionKit.Text(before, "minions-pop-text"));
                label.Add(MinionKit.Text(amount, "minions-pop-text", "minions-unbind-ash"));
                // The text after the amount is dropped in the narrow layout.
                if (!string.IsNullOrEmpty(after) && !Root.ClassListContains("minions-narrow"))
                {
                    label.Add(MinionKit.Text(after, "minions-pop-text"));
                }
            }

            var icon = MinionKit.Box("minions-ash-icon mk-icon", "minions-unbind-ash-icon");
            AtlasIcon.Set(icon, resources?.getItemIcon(material.material_translation.soul_ash), true);
            if (string.IsNullOrEmpty(before))
            {
                label.Add(icon);
            }
            else
            {
                // With a leading part the children are before, amount and after, so inserting at 1
                // puts the icon between the leading text and the amount.
                label.Insert(1, icon);
            }

            unbind.Add(label);
            MinionKit.Lock(unbind, isOut);
            box.Add(unbind);
        }

        // The send-out button is always added, so the box has at least one child to mark as last.
        box[box.childCount - 1].AddToClassList("mk-last");
        return box;
    }

    /// <summary>Switches the shown breed's frames and releases the previous breed's sheet (PetSheetLoader).</summary>
    private void RequestFrames(int kind)
    {
        // The same breed with frames already loaded only needs placing again.
        if (frameKind == kind && frames != null)
        {
            PlaceStand();
            return;
        }

        ReleaseFrames();
        frameKind = kind;
        // The counter is a token. The callback keeps a load only if no newer request or release
        // has raised frameRequest since.
        int request = ++frameRequest;
        PetSheetLoader.Request(kind, loaded =>
        {
            if (request == frameRequest && loaded != null)
            {
                SetFrames(loaded);
            }
        });
    }

    private void SetFrames(UnityEngine.Sprite[] loaded)
    {
        var pet = PixelPetCatalog.Find(frameKind);
        // A sheet with fewer sprites than the catalog's frame count for the breed is refused,
        // leaving frames null.
        frames = pet != null && loaded.Length >= pet.Frames ? loaded : null;
        if (frames != null && sprite != null)
        {
            // Shown before the clock's first tick: the waiting Minion, never another breed's leftover.
            sprite.sprite = frames[pet.Clips[4].Start];
        }
        PlaceStand();
    }

    private void ReleaseFrames()
    {
        // Raising the token makes any load still in flight ignored. Kind 0 means no sheet is held,
        // so there is nothing to release.
        frameRequest++;
        frames = null;
        if (frameKind == 0)
        {
            return;
        }
        PetSheetLoader.Release(frameKind);
        frameKind = 0;
    }

    private void Animate()
    {
        // Skips ticks while there is no sprite or sheet, or while the sprite is not attached to a
        // panel.
        if (sprite == null || frames == null || sprite.panel == null)
        {
            return;
        }

        var pet = PixelPetCatalog.Find(frameKind);
        if (pet == null)
        {
            return;
        }

        var clip = pet.Clips[4];
        // Loops clip 4. A clip starting at 20 with 4 frames shows frames 21, 22, 23, 20 and
        // repeats.
        frameTick = (frameTick + 1) % clip.Count;
        sprite.sprite = frames[clip.Start + frameTick];
    }

    /// <summary>Fits the shown breed into the box: whole pixels at the panel's own render scale,
    /// STAND_FEET above the box's bottom edge as the ground line.</summary>
    private void PlaceStand()
    {
        if (stand == null || sprite == null)
        {
            return;
        }

        var box = stand.contentRect;
        if (box.width <= 0f || box.height <= 0f)
        {
            return;
        }

        // Example: a 200 by 160 box at scale 2 with 40 by 30 bounds gives min(8, 7.68), floored to
        // 7, then divided by 2 to 3.5 layout units per source pixel.
        float scale = panelScale > 0f ? panelScale : 1f;
        var cell = FrameCell();
        // With no preview bounds the whole cell counts as the bounds.
        var bounds = PixelPetCatalog.PreviewBounds(frameKindShown);
        if (bounds.width <= 0f)
        {
            bounds = new Rect(0f, 0f, cell.x, cell.y);
        }

        float pixel = Mathf.Max(1, Mathf.FloorToInt(
            Mathf.Min(box.width * scale * 0.8f / bounds.width, box.height * scale * 0.72f / bounds.height))) / scale;
        float w = cell.x * pixel;
        float h = cell.y * pixel;
        float feetY = box.height - STAND_FEET;

        sprite.style.width = w;
        sprite.style.height = h;
        // Left centers the middle of the bounds in the box; top puts the sprite's bottom edge
        // bounds.y times pixel below the feet line.
        sprite.style.left = Mathf.Round(box.width / 2f - (bounds.x + bounds.width / 2f) * pixel);
        sprite.style.top = Mathf.Round(feetY + bounds.y * pixel - h);
    }

    /// <summary>One frame's rect: the loaded sprite as it sits in the sheet, else the catalog's
    /// cell for the shown breed (first paint, before the decode ends).</summary>
    private Vector2 FrameCell()
    {
        var first = frames != null && frames.Length > 0 ? frames[0] : null;
        if (first != null && first.rect.width > 0f && first.rect.height > 0f)
        {
            return new Vector2(first.rect.width, first.rect.height);
        }

        var pet = PixelPetCatalog.Find(frameKindShown);
        // Without a catalog entry the cell defaults to 60 by 64.
        return pet != null ? new Vector2(pet.CellWidth, pet.CellHeight) : new Vector2(60f, 64f);
    }

    /// <summary>The server's carry cost, 600 until it syncs.</summary>
    public int CarryCost => book != null && book.carryCost > 0 ? book.carryCost : 600;

    /// <summary>Places the server grants, capped at <see cref="CarryPlacesMax"/>.</summary>
    private int carryCapacity => Mathf.Clamp(book?.carry ?? 0, 0, CarryPlacesMax);

    /// <summary>
    /// True only for the slot right after the current capacity, within the maximum: capacity 3
    /// accepts place 4, capacity 9 accepts none, and capacity 0 accepts none.
    /// </summary>
    internal bool IsNextCarryPlace(int place)
    {
        return carryCapacity > 0 && place <= CarryPlacesMax && place == carryCapacity + 1;
    }

    /// <summary>
    /// Defaults to 1 when there is no book or the value is 0 or less.
    /// </summary>
    private int CarryFree => book == null || book.carryFree <= 0 ? 1 : book.carryFree;
    /// <summary>
    /// Defaults to 9 and is always held between 1 and 9.
    /// </summary>
    private int CarryPlacesMax => Mathf.Clamp(book != null && book.carryMax > 0 ? book.carryMax : 9, 1, 9);

    private static string T(string key, string fallback)
    {
        return PetsShopView.Text(key, fallback);
    }

    /// <summary>
    /// If the translated pattern does not fit the arguments, the English fallback is formatted
    /// instead.
    /// </summary>
    private static string F(string key, string fallback, params object[] args)
    {
        try { return string.Format(T(key, fallback), args); }
        catch (FormatException) { return string.Format(fallback, args); }
    }

    /// <summary>A running share as meters print it: non-zero amounts are never rounded away.</summary>
    public static string Percent(float share)
    {
        // "0.#" would print 0.04 as "0", so amounts above zero but under 0.05 percent print as
        // "<0.1%"; 0.1234 prints "12.3%".
        float value = share * 100f;
        if (value > 0f && value < 0.05f)
        {
            return "<0.1%";
        }

        return value.ToString("0.#", CultureInfo.InvariantCulture) + "%";
    }

    public static string PassiveText(MinionRules.Passive passive, float value, bool flatChance)
    {
        // Flat chances print as points in the current culture with up to two decimals; Keen names
        // critical points and every other passive dodge points.
        if (flatChance)
        {
            var chance = "+{0} " + (passive == MinionRules.Passive.Keen ? "critical points" : "dodge points");
            return F("ui.minions.passive.points." + (int)passive, chance, value.ToString("0.##", CultureInfo.CurrentCulture));
        }

        return F("ui.minions.passive.text." + (int)passive, "+{0}", Percent(value));
    }

    private static string PassiveLevelText(MinionRules.Passive passive, int level, int ruleVersion, bool tuned)
    {
        // Tuned strength ignores the rule version, and only tuned passives that use chance points
        // print as points.
        float value = tuned
            ? MinionRules.PassiveStrength(passive, level, true)
            : MinionRules.PassiveStrengthForVersion(passive, level, ruleVersion);
        return PassiveText(passive, value, tuned && MinionRules.UsesChancePoints(passive));
    }

    /// <summary>
    /// Invariant grouping with no decimals: 12345 prints as "12,345".
    /// </summary>
    private static string Number(int value) => value.ToString("N0", CultureInfo.InvariantCulture);
}
