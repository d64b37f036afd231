/*
 * Builds a first-run settings sheet from a UXML template loaded through Resources, then adds the
 * size cards, the fine-tune rows and the layout cards in code. The view changes no sizes itself.
 * Each click raises one of the public Action fields, and new values come back only through
 * Refresh. A little state (Step, FineTune, Layout) drives Render and MarkLayout, which show and
 * hide parts by toggling USS classes. On phones a second step picks a HUD layout; anywhere else
 * the sheet has only step one.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The first-run sheet. It asks what size is easy, shows a sample at that size,
/// and - phones only - how the thumbs sit. "Keep as it is" accepts every answer at once.
/// </summary>
public sealed class FirstSetupView
{
    public const string ASSET = "FirstSetupPanel";
    public const string Selected = "ll-tab-selected";
    /// <summary>
    /// Show adds this class when an element is turned off and removes it when turned on; no element
    /// is shown or hidden any other way.
    /// </summary>
    const string Hidden = "fs-hidden";

    /// <summary>Smallest size a small label ever gets.</summary>
    public const float TextFloorPixels = 16f;

    /// <summary>Space that stays between the sheet and the bottom of the phone.</summary>
    public const float BottomGap = 8f;

    /// <summary>Reference width the sheet art was measured at.</summary>
    public const float DesignWidth = 860f;

    readonly VisualElement root, sheet;
    readonly VisualElement sizes, sample, fine, layouts, tap;
    readonly Label hello, title, step, sub, sampleText, sampleTap, where;
    /// <summary>
    /// layoutCards is sized in the constructor, one per entry of layoutNames.
    /// </summary>
    readonly Button[] sizeCards = new Button[3], layoutCards;
    readonly Label[] fineValues = new Label[3];
    readonly Button keep, tune, back, next;
    readonly bool phone, returning, sixSkills;
    readonly string[] layoutNames;

    /// <summary>
    /// Receives the size card index, 0 to 2.
    /// </summary>
    public Action<int> SizePicked;
    /// <summary>
    /// Receives the slider index (0 UI, 1 text, 2 HUD) and a step of -1 or +1.
    /// </summary>
    public Action<int, int> Nudged;
    public Action<string> LayoutPicked;
    /// <summary>
    /// Raised by Next on the final step, which is step 2 on phones and step 1 elsewhere.
    /// </summary>
    public Action Done;
    public Action Keep;

    public VisualElement Root => root;
    public VisualElement Sheet => sheet;
    /// <summary>
    /// Only ShowStep changes this. Its value is always 1 or 2, and always 1 when there is no layout
    /// step.
    /// </summary>
    public int Step { get; private set; } = 1;
    public bool FineTune { get; private set; }
    public string Layout { get; private set; }

    /// <summary>
    /// Only phones get the layout step.
    /// </summary>
    bool HasLayoutStep => phone;
    /// <summary>Where the sheet itself is placed: it steps aside so the thumbs can reach the map.</summary>
    bool TopStep => phone && sixSkills && Step == 2;

    /// <summary>Builds the sheet under <paramref name="parent"/> and wires every depth button once.</summary>
    public FirstSetupView(VisualElement parent, bool phone, bool returning) : this(parent, phone, returning, false) { }

    /// <param name="sixSkills">the layout step offers the six-skill HUD layouts</param>
    public FirstSetupView(VisualElement parent, bool phone, bool returning, bool sixSkills)
    {
        this.phone = phone;
        this.returning = returning;
        this.sixSkills = sixSkills;
        // The length of this array sets how many layout cards are built and how far MarkLayout
        // scans.
        layoutNames = FirstSetup.Layouts(sixSkills);
        var template = Resources.Load<VisualTreeAsset>(ASSET);
        // Throws before any lookup, so the queries below never run against a missing tree.
        if (template == null) throw new InvalidOperationException("FirstSetupPanel UXML not found");
        template.CloneTree(parent);

        // The other elements are looked up under root, so the cloned template has to contain an
        // element with this name.
        root = parent.Q("FirstSetup/Root");
        sheet = root.Q("FirstSetup/Sheet");
        hello = root.Q<Label>("FirstSetup/Hello");
        title = root.Q<Label>("FirstSetup/Title");
        step = root.Q<Label>("FirstSetup/Step");
        sub = root.Q<Label>("FirstSetup/Sub");
        sizes = root.Q("FirstSetup/Sizes");
        sample = root.Q("FirstSetup/Sample");
        sampleText = root.Q<Label>("FirstSetup/SampleText");
        sampleTap = root.Q<Label>("FirstSetup/SampleTap");
        tap = root.Q("FirstSetup/Tap");
        fine = root.Q("FirstSetup/Fine");
        layouts = root.Q("FirstSetup/Layouts");
        where = root.Q<Label>("FirstSetup/Where");
        keep = root.Q<Button>("FirstSetup/Keep");
        tune = root.Q<Button>("FirstSetup/Tune");
        back = root.Q<Button>("FirstSetup/Back");
        next = root.Q<Button>("FirstSetup/Next");

        for (int i = 0; i < 3; i++)
        {
            // The for variable is shared by every iteration, so without this copy each lambda
            // would read 3 after the loop.
            int card = i;
            var choice = Card(sizes, "FirstSetup/Size" + i, i == 2, () => SizePicked?.Invoke(card));
            choice.AddToClassList("fs-size");
            // Only the middle card carries the "Fits this screen" note; the others get a single
            // space, so every card still holds a note label.
            Text(choice, "ll-v3-note fs-fit", i == 1 ? FirstSetup.L("ui.firstsetup.fits", "Fits this screen") : " ");
            // The sample letters grow with the index: card 0 is small, card 1 is a heading, card 2
            // is a title.
            Text(choice, (i == 1 ? "ll-v3-heading" : i == 0 ? "ll-v3-small" : "ll-v3-title") + " fs-aa", "Aa");
            Text(choice, "ll-v3-heading fs-name", FirstSetup.L("ui.firstsetup.card." + i, FirstSetup.CardNames[i]));
            Text(choice, "ll-v3-note fs-hint", FirstSetup.L("ui.firstsetup.card.hint." + i, FirstSetup.CardHints[i]));
            sizeCards[i] = choice;
        }

        string[] sliders =
        {
            FirstSetup.L("ui.settings.ui.size", "UI size"),
            FirstSetup.L("ui.settings.text.size", "Text size"),
            FirstSetup.L("ui.settings.hud.size", "HUD size"),
        };
        for (int i = 0; i < 3; i++)
        {
            // Copied for the same closure reason as card above.
            int which = i;
            var row = new VisualElement(); row.AddToClassList("fs-fine-row");
            fine.Add(row);
            var label = new Label(sliders[i]); label.AddToClassList("fs-fine-label"); row.Add(label);
            row.Add(Small("−", "FirstSetup/Minus" + i, () => Nudged?.Invoke(which, -1)));
            fineValues[i] = new Label { name = "FirstSetup/Value" + i }; fineValues[i].AddToClassList("fs-fine-value"); row.Add(fineValues[i]);
            row.Add(Small("+", "FirstSetup/Plus" + i, () => Nudged?.Invoke(which, 1)));
        }

        layoutCards = new Button[layoutNames.Length];
        for (int i = 0; i < layoutCards.Length; i++)
        {
            // Copied so each click lambda keeps its own layout name.
            string name = layoutNames[i];
            var card = Card(layouts, "FirstSetup/Layout" + i, i == layoutCards.Length - 1, () =>
            {
                // The highlight is updated before LayoutPicked runs, so a handler already sees the
                // new selection marked.
                Layout = name; MarkLayout(); LayoutPicked?.Invoke(name);
            });
            card.Add(Mini(i, sixSkills));
            // The key comes from the name, lower-cased with spaces turned into dots: "A B" becomes
            // "ui.hud.preset.a.b".
            Text(card, "ll-font-bold fs-name", FirstSetup.L("ui.hud.preset." + name.ToLowerInvariant().Replace(' ', '.'), name));
            // Card 2 in the six-skill set has its own hint. Every other card indexes
            // PhoneLayoutHints, which therefore needs at least as many entries as layoutNames.
            Text(card, "ll-v3-note fs-hint", i == 2 && sixSkills
                ? FirstSetup.L("ui.firstsetup.layout.hint.2.six", "For tap to walk")
                : FirstSetup.L("ui.firstsetup.layout.hint." + i, FirstSetup.PhoneLayoutHints[i]));
            layoutCards[i] = card;
        }

        keep.text = FirstSetup.L("ui.firstsetup.keep", "Keep as it is");
        back.text = FirstSetup.L("ui.firstsetup.back", "Back");
        sampleText.text = FirstSetup.L("ui.firstsetup.sample.text", "Is this text easy to read?");
        sampleTap.text = phone ? FirstSetup.L("ui.firstsetup.sample.tap", "Is this button easy to tap?") : FirstSetup.L("ui.firstsetup.sample.click", "Is this button easy to click?");

        keep.clicked += () => Keep?.Invoke();
        // Only toggles and redraws; no size changes until the caller calls Refresh.
        tune.clicked += () => { FineTune = !FineTune; Render(); };
        back.clicked += () => ShowStep(1);
        next.clicked += () =>
        {
            // From step 1 on a phone this opens the layout step; in every other case it finishes.
            if (Step == 1 && HasLayoutStep) ShowStep(2);
            else Done?.Invoke();
        };

        MenuTextStyles.Attach(root);
        // The first Render sets all visibility, since the template's own states are overwritten
        // here.
        Render();
    }

    static Button Card(VisualElement parent, string name, bool last, Action action)
    {
        var card = new Button(action) { name = name };
        card.AddToClassList("ll-btn"); card.AddToClassList("ll-v3-button"); card.AddToClassList("fs-card");
        if (last) card.AddToClassList("fs-last");
        parent.Add(card);
        return card;
    }

    /// <summary>A label that does not claim the gestures: a tap still reaches the button behind it.</summary>
    static void Text(VisualElement parent, string classes, string text)
    {
        var label = new Label(text) { pickingMode = PickingMode.Ignore };
        // Classes are split on single spaces, so a doubled space would try to add an empty class.
        foreach (var css in classes.Split(' ')) label.AddToClassList(css);
        parent.Add(label);
    }

    static Button Small(string text, string name, Action action)
    {
        var button = new Button(action) { text = text, name = name };
        button.AddToClassList("ll-btn"); button.AddToClassList("ll-v3-button"); button.AddToClassList("fs-fine-button");
        return button;
    }

    // ------------------------------ mini demos ------------------------------

    /// <summary>A pocket picture of the HUD cluster in each layout.</summary>
    static VisualElement Mini(int layout, bool sixSkills = false)
    {
        var box = new VisualElement { pickingMode = PickingMode.Ignore }; box.AddToClassList("fs-mini");
        // Layout 3 is mirrored: every x becomes 120 - x - size, as if the box were 120 units wide.
        bool mirror = layout == 3;
        float prompt = layout == 1 ? 22 : 16;
        float cell = layout == 2 && !sixSkills ? 12 : 9;
        // The prompt square sits at the left edge (x 8), or at 112 - prompt when mirrored. Layout
        // 2 has none.
        if (layout != 2) Part(box, mirror ? 112 - prompt : 8, 48 - prompt, prompt);
        // Layout 5 draws six 10-unit parts and returns early, so its mini never shows the cells or
        // the six-skill extras below. Parts 0 to 3 sit at y 38 with x 102, 89, 76, 63; parts 4 and
        // 5 sit at y 25 with x 82, 69.
        if (layout == 5)
        {
            for (int i = 0; i < 6; i++)
            {
                bool left = i < 4;
                Part(box, left ? 102 - i * 13 : 82 - (i - 4) * 13, left ? 38 : 25, 10);
            }
            return box;
        }
        for (int i = 0; i < 3; i++)
        {
            // With cell 9 this gives x 103, 90, 77 and y 39, 31, 39, because the middle part is
            // raised 8. Mirrored, x becomes 8, 21, 34.
            float x = 112 - cell - i * (cell + 4);
            Part(box, mirror ? 120 - x - cell : x, 48 - cell - (i == 1 ? 8 : 0), cell);
        }
        if (sixSkills)
        {
            // With cell 9: ex = 64 and ey = 39, so the extra three land at (64,39), (68,26) and
            // (81,16).
            float ex = 112 - cell - 3 * (cell + 4), ey = 48 - cell;
            float[] sx = { ex, ex + 4, ex + cell + 8 }, sy = { ey, ey - cell - 4, ey - 2 * cell - 5 };
            for (int i = 0; i < 3; i++) Part(box, mirror ? 120 - sx[i] - cell : sx[i], sy[i], cell);
        }
        if (layout == 4)
            for (int i = 0; i < 2; i++) Part(box, 8 + prompt + 4 + i * 10, 41, 7);
        return box;
    }

    static void Part(VisualElement box, float x, float y, float size)
    {
        var part = new VisualElement { pickingMode = PickingMode.Ignore }; part.AddToClassList("fs-mini-part");
        part.style.left = x; part.style.top = y; part.style.width = size; part.style.height = size;
        box.Add(part);
    }

    // ------------------------------- state ----------------------------------

    public void ShowStep(int value) { Step = HasLayoutStep ? Mathf.Clamp(value, 1, 2) : 1; if (Step == 2) FineTune = false; Render(); }
    /// <summary>
    /// Fine-tune can be set on step 2, but Render shows the rows only on step 1.
    /// </summary>
    public void ShowFineTune(bool on) { FineTune = on; Render(); }

    /// <summary>
    /// Unlike a card click, this raises no LayoutPicked and does not call Render.
    /// </summary>
    public void SelectLayout(string name) { Layout = name; MarkLayout(); }

    void MarkLayout()
    {
        for (int i = 0; i < layoutCards.Length; i++) layoutCards[i].EnableInClassList(Selected, layoutNames[i] == Layout);
        // fs-top-right applies only while the sheet is moved aside and the layout is
        // PhoneLayouts[3].
        root.EnableInClassList("fs-top-right", TopStep && Layout == FirstSetup.PhoneLayouts[3]);
    }

    /// <summary>
    /// Marks the selected card, writes each slider's percentage, and sizes the
    /// preview tap to the HUD button size. Also holds small text above the
    /// readable floor.
    /// </summary>
    public void Refresh(FirstSetup.Sizes current, float hudButtonUnits, float scale)
    {
        // The floor is in unscaled units: at scale 2 it is 8. The Max keeps a zero or negative
        // scale from dividing by zero.
        float floor = TextFloorPixels / Mathf.Max(scale, 0.01f);
        sheet.Query<Label>().ForEach(label =>
        {
            // Title is checked before heading, so a label with both classes counts as 28. A label
            // with none of these classes counts as 20.
            float basePx = label.ClassListContains("ll-v3-title") ? 28f
                : label.ClassListContains("ll-v3-heading") ? 22f
                : label.ClassListContains("ll-v3-note") || label.ClassListContains("ll-v3-small") ? 18f
                : 20f;
            // A note at text scale 0.8 with UI scale 1 gives 18 × 0.8 = 14.4, which is below 16,
            // so it is pinned to 16. Otherwise the inline size is cleared and the stylesheet size
            // applies.
            label.style.fontSize = basePx * current.Text < floor ? new StyleLength(floor) : new StyleLength(StyleKeyword.Null);
        });

        // An index outside 0 to 2 leaves every size card unmarked.
        int card = FirstSetup.CardOf(current, phone);
        for (int i = 0; i < 3; i++) sizeCards[i].EnableInClassList(Selected, i == card);
        fineValues[0].text = FirstSetup.Percent(current.Ui);
        fineValues[1].text = FirstSetup.Percent(current.Text);
        fineValues[2].text = FirstSetup.Percent(current.Hud);
        // Width and height are the same value, so the sample tap stays square.
        tap.style.width = tap.style.height = hudButtonUnits;
    }

    /// <summary>Raises or returns the whole sheet for the virtual controls.</summary>
    public void SetLift(float units) { sheet.style.marginBottom = BottomGap + Mathf.Max(0f, units); }

    void Render()
    {
        // The last step is when Next becomes Done and the settings hint appears.
        bool final = Step == 2 || !HasLayoutStep;
        // The welcome line appears only for returning players, and only on step 1.
        Show(hello, returning && Step == 1);
        hello.text = FirstSetup.L("ui.firstsetup.welcome", "Welcome back. The whole game has a new look.");
        title.text = Step == 1
            ? FirstSetup.L("ui.firstsetup.title", "Make it fit your screen")
            : FirstSetup.L("ui.firstsetup.layout.title", "How do you hold your phone?");
        // The step counter is hidden off phones, where there is only one step.
        Show(step, HasLayoutStep);
        step.text = string.Format(FirstSetup.L("ui.firstsetup.step", "Step {0} of 2"), Step);
        sub.text = Step == 2
            ? FirstSetup.L("ui.firstsetup.layout.sub", "Pick a layout for your thumbs. You can move every button later.")
            : phone
                ? FirstSetup.L("ui.firstsetup.sub.tap", "Pick the size that is easy to read and easy to tap.")
                : FirstSetup.L("ui.firstsetup.sub.click", "Pick the size that is easy to read and easy to click.");

        // Step 1 shows either the cards or the fine rows, never both; the sample stays up in
        // either case.
        Show(sizes, Step == 1 && !FineTune);
        Show(sample, Step == 1);
        Show(fine, Step == 1 && FineTune);
        Show(layouts, Step == 2);
        sheet.EnableInClassList("fs-six", Step == 2 && sixSkills);
        // fs-top marks the placement used on a phone's six-skill layout step.
        root.EnableInClassList("fs-top", TopStep);
        MarkLayout();

        // The settings hint is hidden while the sheet is moved aside.
        Show(where, final && !TopStep);
        where.text = phone
            ? FirstSetup.L("ui.firstsetup.where.phone", "Change this any time: Menu > Settings > Display for sizes, Settings > HUD for the layout.")
            : FirstSetup.L("ui.firstsetup.where.pc", "Change this any time: Menu > Settings > PC. Your keys: Settings > Keyboard.");
        Show(tune, Step == 1);
        tune.text = FineTune ? FirstSetup.L("ui.firstsetup.simple", "Simple sizes") : FirstSetup.L("ui.firstsetup.tune", "Fine tune");
        Show(back, Step == 2);
        // Next on the final step reads Done, matching the click handler, which then raises Done.
        next.text = final ? FirstSetup.L("ui.firstsetup.done", "Done") : FirstSetup.L("ui.firstsetup.next", "Next");
    }

    static void Show(VisualElement element, bool on) => element.EnableInClassList(Hidden, !on);
}
