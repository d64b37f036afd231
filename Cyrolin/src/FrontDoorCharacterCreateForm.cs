/*
 * Builds the character creation panel once: four class buttons, a three-layer animated hero
 * preview, a name field with a status line, and a confirm button, all backed by a shared creation
 * state object. Each user action writes into that state and then calls Refresh, which re-reads it
 * to set visibility, sizes, enabled flags, status text and the selected class, and also refreshes
 * the companion selection form. The preview animation is a UI Toolkit scheduled item that starts
 * paused; Refresh resumes it once frames are loaded and the form is on a panel. Attach and detach
 * events add and remove Refresh on FeatureStateReader.Changed.
 */
using System;
using Assets.SimpleLocalization;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// retained Character Create side form. The side panel, list, preview and
/// buttons are retained and only controller data changes.
/// </summary>
public sealed class FrontDoorCharacterCreateForm
{
    private readonly FrontDoorCharacterCreate state;
    private readonly VisualElement root;
    private readonly VisualElement form;
    private readonly FrontDoorCharacterSelectForm selection;
    private readonly TextField input;
    /// <summary>
    /// Button index equals the class index stored in state.SelectedClass.
    /// </summary>
    private readonly Button[] classes = new Button[4];
    private readonly Button confirm;
    private readonly Label heroTitle;
    private readonly Label description;
    private readonly Label status;
    /// <summary>
    /// Layer 0 is the left-hand sprite, 1 the body and 2 the right-hand sprite, as painted by
    /// PaintHeroPreview.
    /// </summary>
    private readonly Image[] hero = new Image[3];
    private readonly ObjectHelper owner;
    private readonly IVisualElementScheduledItem heroAnimation;
    private CharacterSkinPreview.Frames heroFrames;
    /// <summary>
    /// Tracks the FeatureStateReader subscription so attach and detach never add or remove Refresh
    /// twice.
    /// </summary>
    private bool featureSubscribed;
    /// <summary>
    /// One loop is 12 ticks of 0.15 s, or 1.8 s: ticks 0–7 show idle frame 1 and ticks 8–11 show
    /// frames 16–19.
    /// </summary>
    private const float MinimumTouchPixels = 52f;
    private const float HeroFrameSeconds = 0.15f;
    private const int HeroIdleTicks = 8;
    private const int HeroLoopTicks = 12;
    private float heroPreviewTime;
    private float lastHeroUpdate;
    /// <summary>
    /// -1 means no tick has been painted, so the next advance always repaints.
    /// </summary>
    private int heroPreviewTick = -1;
    /// <summary>
    /// -1 makes the next visible Refresh reload frames for the selected class.
    /// </summary>
    private int shownClass = -1;

    public FrontDoorCharacterCreateForm(FrontDoorSource source, VisualElement parent,
                                        LocalizedVisualTree localization)
    {
        state = source.Creation;
        root = parent;
        owner = source.Owner;
        // Passing Refresh lets changes made in the selection form re-render this form as well.
        selection = new FrontDoorCharacterSelectForm(source, parent, localization, Refresh);
        form = FrontDoorForms.Box(parent, "entry-create-form");
        var content = FrontDoorForms.Box(form, "entry-create-columns", "character-create");
        var classRow = FrontDoorForms.Box(content, "entry-create-classes", "create-classes");
        for (int i = 0; i < classes.Length; i++)
        {
            // C# for loops share one loop variable, so each click lambda and binding captures its
            // own copy.
            int index = i;
            classes[i] = new Button(() => { state.SelectedClass = index; Refresh(); })
            {
                name = "create-class-" + i
            };
            classes[i].AddToClassList("entry-button");
            classes[i].AddToClassList("entry-create-class");
            classRow.Add(classes[i]);
            FrontDoorForms.Decorate(classes[i], false);
            var icon = new FrontDoorHeroPreview(source.Owner, index, 0, 0)
            {
                name = "create-class-sprite-" + index
            };
            icon.AddToClassList("entry-class-icon");
            classes[i].Add(icon);
            var copy = FrontDoorForms.Box(classes[i], "entry-card-copy");
            var name = FrontDoorForms.Label(copy, "", "entry-card-name");
            localization.Bind(name, () => FrontDoorCharacterSelectForm.ClassName(index));
            var role = FrontDoorForms.Label(copy, "", "entry-card-status");
            localization.Bind(role, () => FrontDoorSource.L("ui.frontdoor.class.role." + index, ""));
        }

        var preview = FrontDoorForms.Box(content, "entry-create-centre", "create-hero-area");
        heroTitle = FrontDoorForms.Label(preview, "", "entry-section", "create-class-name");
        localization.Bind(heroTitle, () => FrontDoorCharacterSelectForm.ClassName(state.SelectedClass));
        var stage = FrontDoorForms.Box(preview, "entry-create-stage", "create-hero");
        for (int i = 0; i < hero.Length; i++)
        {
            hero[i] = new Image
            {
                name = "create-hero-layer-" + i,
                scaleMode = ScaleMode.ScaleToFit,
                pickingMode = PickingMode.Ignore
            };
            hero[i].AddToClassList("entry-create-hero-layer");
            stage.Add(hero[i]);
        }
        description = FrontDoorForms.Label(preview, "", "entry-copy", "create-class-description");
        // SelectedClass must be a valid index into both ClassesCatalog arrays, or the binding
        // throws.
        localization.Bind(description,
            () => FrontDoorSource.L(ClassesCatalog.DescriptionKeys[state.SelectedClass],
                                    ClassesCatalog.Descriptions[state.SelectedClass]));

        var naming = FrontDoorForms.Box(content, "entry-create-name", "create-name-area");
        var label = FrontDoorForms.Label(naming, "", "entry-field-label", "create-name-caption");
        localization.Bind(label, () => FrontDoorSource.L("ui.frontdoor.character.name", "Hero name"));
        input = new TextField
        {
            name = "create-name",
            maxLength = 12
        };
        input.AddToClassList("entry-input");
        naming.Add(input);
        input.RegisterValueChangedCallback(evt =>
        {
            // Ignores change events arriving from the field's child elements, so only the field's
            // own value updates state.Name.
            if (evt.target != input) return;
            state.Name = evt.newValue;
            Refresh();
        });
        input.RegisterCallback<KeyDownEvent>(evt =>
        {
            // Enter or keypad Enter with no Shift, Control, Alt or Command confirms only when the
            // state allows it; registering in the trickle-down phase runs this before the field's
            // own key handling.
            if ((evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter)
                && (evt.modifiers & (EventModifiers.Shift | EventModifiers.Control
                                     | EventModifiers.Alt | EventModifiers.Command)) == 0
                && state.CanConfirm)
            {
                state.Confirm();
                Refresh();
            }
        }, TrickleDown.TrickleDown);
        status = FrontDoorForms.Label(naming, "", "entry-status entry-status-error entry-create-hint", "create-status");
        // Rich text is off so a typed name or refusal text shows literally instead of being parsed
        // as tags.
        status.enableRichText = false;
        var actions = FrontDoorForms.Box(naming, "entry-create-actions");
        confirm = new Button(() => { state.Confirm(); Refresh(); }) { name = "create-confirm" };
        confirm.AddToClassList("entry-button");
        confirm.AddToClassList("entry-create-confirm");
        actions.Add(confirm);
        FrontDoorForms.Decorate(confirm, true);
        localization.Bind(confirm, () => FrontDoorSource.L("ui.frontdoor.create.hero", "Create hero"));

        // Runs every 16 ms and measures real elapsed time, so the preview speed ignores
        // Time.timeScale.
        heroAnimation = form.schedule.Execute(() =>
        {
            float now = Time.realtimeSinceStartup;
            float delta = now - lastHeroUpdate;
            lastHeroUpdate = now;
            AdvanceHeroPreview(delta);
        }).Every(16);
        // Paused until Refresh has frames to show and the form is on a panel.
        heroAnimation.Pause();

        // Keep the UIToolkit scheduler away from a detached creation form.
        form.RegisterCallback<DetachFromPanelEvent>(evt =>
        {
            if (evt.target != form) return;
            StopHeroPreview();
            if (featureSubscribed) FeatureStateReader.Changed -= Refresh;
            featureSubscribed = false;
        }, TrickleDown.NoTrickleDown);
        form.RegisterCallback<AttachToPanelEvent>(evt =>
        {
            if (evt.target != form) return;
            if (!featureSubscribed) FeatureStateReader.Changed += Refresh;
            featureSubscribed = true;
            Refresh();
        }, TrickleDown.NoTrickleDown);
        // A form already in a panel gets no AttachToPanelEvent for its current attachment, so it
        // subscribes here.
        if (form.panel != null) { FeatureStateReader.Changed += Refresh; featureSubscribed = true; }
        Refresh();
    }

    public void Refresh()
    {
        selection.Refresh();
        form.style.display = state.FormOpen ? DisplayStyle.Flex : DisplayStyle.None;
        // The factor is clamped to at least 0.01 to avoid dividing by zero and defaults to 1
        // off-panel. For example, factor 0.5 gives target max(56, ceil(104)) = 104, and with a
        // text factor of 1, text = max(24, 32) = 32.
        float factor = Mathf.Max(0.01f, root.panel?.scaledPixelsPerPoint ?? 1f);
        float target = Mathf.Max(56f, Mathf.Ceil(MinimumTouchPixels / factor));
        float text = Mathf.Max(24f,
                               Mathf.Ceil(16f / factor / UiScale.TextFactor));
        foreach (var element in classes)
        {
            VisualElement item = element;
            item.style.minHeight = target;
            MenuTextStyles.SetFontSize(item, text, 0f);
            // For example, factor 2 gives a card minimum of 8 for the 24 and 16 label sizes.
            float cardMinimum = Mathf.Ceil(16f / factor);
            MenuTextStyles.SetFontSize(item.Q<Label>(null, "entry-card-name"), 24f, cardMinimum);
            MenuTextStyles.SetFontSize(item.Q<Label>(null, "entry-card-status"), 16f, cardMinimum);
        }
        confirm.style.minHeight = input.style.height = target;
        MenuTextStyles.SetFontSize(input, text, 0f);
        MenuTextStyles.SetFontSize(confirm, text, 0f);
        MenuTextStyles.SetFontSize(heroTitle, text, 0f);
        MenuTextStyles.SetFontSize(description, text, 0f);
        MenuTextStyles.SetFontSize(status, text, 0f);
        // The caption is looked up by name under the root.
        MenuTextStyles.SetFontSize(root.Q("create-name-caption"), text, 0f);
        NicknameView.ShowText(input, state.Name);
        input.SetEnabled(state.CanEdit);
        confirm.SetEnabled(state.CanConfirm);
        for (int i = 0; i < classes.Length; i++)
        {
            classes[i].SetEnabled(state.CanEdit);
            classes[i].EnableInClassList("entry-create-selected", state.SelectedClass == i);
        }
        // Priority order: the waiting message while pending, then the server refusal, then the
        // local name check.
        status.text = state.Pending ? FrontDoorSource.L("ui.difficulty.status.waiting", "Waiting for server...")
            : (!string.IsNullOrEmpty(state.Refusal)
                ? FrontDoorCharacterCreate.RefusalText(state.Refusal)
                : NameStatus(state.Name));
        // An empty name shows the rules hint without error styling, because NameShowsError is
        // false for empty input.
        status.EnableInClassList("entry-status-error",
            !state.Pending && (!string.IsNullOrEmpty(state.Refusal) || NameShowsError(state.Name)));
        status.EnableInClassList("entry-name-ok",
            !state.Pending && string.IsNullOrEmpty(state.Refusal) && NicknameRules.IsValid(state.Name));
        status.EnableInClassList("entry-create-status-empty", string.IsNullOrEmpty(status.text));

        // Stopping also resets shownClass, so frames are reloaded when the form becomes visible
        // again.
        if (!state.FormOpen || !state.Visible || !state.SelectionVisible)
        {
            StopHeroPreview();
            return;
        }
        if (shownClass != state.SelectedClass)
        {
            shownClass = state.SelectedClass;
            // The catalog name must match a SkinBookClass member exactly, or Enum.Parse throws.
            SkinBookClass sourceClass = (SkinBookClass)Enum.Parse(typeof(SkinBookClass), ClassesCatalog.Names[shownClass]);
            // With no resource database the frames stay null, the layers get null sprites and the
            // animation is not resumed.
            heroFrames = owner.list_of_resourcesDB == null ? null
                : CharacterSkinPreview.SelectDefault(owner.list_of_resourcesDB, sourceClass);
            heroPreviewTime = 0f;
            heroPreviewTick = -1;
            // Paints idle frame 1 at once, before the first timer tick.
            PaintHeroPreview(1);
        }
        // The isActive check keeps a running timer's clock intact; resetting lastHeroUpdate on
        // resume avoids a large first delta after a pause.
        if (form.panel != null && heroFrames != null && !heroAnimation.isActive)
        {
            lastHeroUpdate = Time.realtimeSinceStartup;
            heroAnimation.Resume();
        }
    }

    private bool HeroPreviewVisible()
    {
        if (!state.FormOpen || !state.Visible || !state.SelectionVisible || form.panel == null)
            return false;
        // Walks from the form up through every ancestor, reading only inline style values set on
        // each element.
        for (VisualElement item = form; item != null; item = item.parent)
        {
            if (item.style.display == DisplayStyle.None
                || item.style.visibility == Visibility.Hidden)
                return false;
        }
        return true;
    }

    private void StopHeroPreview()
    {
        heroAnimation.Pause();
        // Clearing shownClass forces the next visible Refresh to look up frames again.
        shownClass = -1;
        heroPreviewTime = 0f;
        heroPreviewTick = -1;
    }

    private void AdvanceHeroPreview(float deltaTime)
    {
        if (!HeroPreviewVisible()) { StopHeroPreview(); return; }
        if (heroFrames == null) return;
        float cycle = HeroFrameSeconds * HeroLoopTicks;
        // Negative deltas are clamped and time wraps at the cycle. For example, 1.7 + 0.2 = 1.9,
        // which wraps to 0.1, giving unit 0 and frame 1; unit 9 gives frame 16 + 1 = 17.
        heroPreviewTime = (heroPreviewTime + Mathf.Max(0f, deltaTime)) % cycle;
        int unit = Mathf.FloorToInt(heroPreviewTime / HeroFrameSeconds);
        // Repaints only when the tick changes, not on every 16 ms timer call.
        if (heroPreviewTick == unit) return;
        heroPreviewTick = unit;
        PaintHeroPreview(unit < HeroIdleTicks ? 1 : 16 + (unit - HeroIdleTicks));
    }

    private void PaintHeroPreview(int frame)
    {
        hero[0].sprite = CharacterSkinPreview.Frame(heroFrames?.lefts, frame);
        hero[1].sprite = CharacterSkinPreview.Frame(heroFrames?.bodies, frame);
        hero[2].sprite = CharacterSkinPreview.Frame(heroFrames?.rights, frame);
        // The left layer is passed only when left-hand frames exist; the hunter flag comes from
        // the frame set.
        CharacterSkinPreview.OrderLayers(hero[1], hero[2],
            heroFrames?.lefts == null ? null : hero[0], 0, heroFrames != null && heroFrames.hunter);
    }

    /// <summary>
    /// An empty name is not an error, only a nonempty name that fails the rules.
    /// </summary>
    public static bool NameShowsError(string value)
    {
        return !string.IsNullOrEmpty(value) && !NicknameRules.IsValid(value);
    }

    /// <summary>
    /// Checks run in order: empty, reserved, shorter than 3, invalid characters, then ready. A
    /// reserved name that is also short therefore reports reserved.
    /// </summary>
    public static string NameStatus(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return FrontDoorSource.L("ui.frontdoor.character.name.rules",
                "3–12 chars. A–Z first. Then A–Z/0–9.");
        }
        if (NicknameRules.IsReserved(value))
        {
            return FrontDoorSource.L("ui.frontdoor.character.name.reserved",
                "This name is reserved.");
        }
        if (value.Length < 3)
        {
            return FrontDoorSource.L("ui.frontdoor.character.name.short",
                "Use at least 3 characters.");
        }
        if (!NicknameRules.IsValid(value))
        {
            return FrontDoorSource.L("ui.frontdoor.character.name.characters",
                "A–Z first. Then A–Z or 0–9.");
        }
        return FrontDoorSource.L("ui.frontdoor.character.name.ok", "Name ready");
    }
}
