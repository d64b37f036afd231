/*
 * A single on-demand UI Toolkit panel lets the connected local player send beta debug requests to
 * the server and shows the state that comes back. Open creates the panel object when needed,
 * builds its UIDocument once, shows the frame and asks for an Inspect. Send routes each request
 * through the local PlayerGeneral command and blocks further input until Receive delivers a
 * BetaDebugState or a ten-second realtime timeout clears the wait. Accepted state goes to six tab
 * views that share the panel's Send and its LocalizedVisualTree. Static helpers build styled
 * labels, rows, buttons and fields whose text is re-resolved when the language changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Assets.SimpleLocalization;
using Mirror;
using UnityEngine;
using UnityEngine.UIElements;

public sealed class BetaDebugPanel : MonoBehaviour
{
    /// <summary>
    /// The one live panel; OnDestroy clears it only while it still refers to this component.
    /// </summary>
    static BetaDebugPanel instance;
    LocalizedVisualTree localization;
    /// <summary>
    /// A null key means the status line shows the server's message instead of a local one.
    /// </summary>
    string statusKey = "waiting";
    string statusFallback = "Waiting for the server...";

    UIDocument document;
    VisualElement frame;
    VisualElement content;
    Label status;
    Label limits;
    BetaDebugGearView gear;
    BetaDebugCharacterView character;
    BetaDebugToolsView tools;
    BetaDebugCatalogView potions;
    BetaDebugReferenceBuildView builds;
    BetaDebugQuestsView quests;
    BetaDebugState state;
    Coroutine timeout;
    /// <summary>
    /// True from a sent request until its reply or timeout; while set, Send ignores every request
    /// and the content stays disabled.
    /// </summary>
    bool waiting;
    bool hasOwner;
    /// <summary>
    /// The player object the last request went through; Update compares it with the current local
    /// player.
    /// </summary>
    GameObject ownerObject;
    Button shortcut;

    /// <summary>
    /// After the first request, the panel destroys itself once the local player object changes or
    /// disappears, so later requests are never sent for a different player object.
    /// </summary>
    void Update()
    {
        if (!hasOwner)
            return;
        var owner = ObjectHelper.Current;
        if (ownerObject == null || owner == null || owner.LocalPlayerObject != ownerObject)
            Destroy(gameObject);
    }

    void OnDestroy()
    {
        localization?.Dispose();
        if (instance == this)
            instance = null;
    }

    public static void Open()
    {
        var owner = ObjectHelper.Current;
        // Returns silently when there is no current object or its ConnectTo still holds its
        // default value.
        if (owner == null || owner.ConnectTo == default)
            return;
        if (instance == null)
            instance = new GameObject("BetaDebugMenu").AddComponent<BetaDebugPanel>();
        // Without shared panel settings a warning is shown and nothing opens; the instance is
        // kept, so the next Open tries again.
        if (!instance.EnsureDocument())
            return;
        instance.frame.style.display = DisplayStyle.Flex;
        // Inspect passes Send's checks even with no state or a denied state, so this first reply
        // is what fills in state.
        instance.Send(new BetaDebugRequest { action = BetaDebugAction.Inspect });
    }

    public static void Receive(BetaDebugState state)
    {
        if (instance != null && state != null)
            instance.Accept(state);
    }

    public static void OpenDifficulty()
    {
        // The frame is only hidden, not destroyed, so a later Open shows the same panel again.
        if (instance != null)
            instance.frame.style.display = DisplayStyle.None;
        DifficultyPanelController.Open();
    }

    bool EnsureDocument()
    {
        if (document != null)
            return true;
        var settings = ObjectHelper.FindSharedPanelSettings();
        if (settings == null)
        {
            ObjectHelper.Current?.NotificationHandler?.UpdateLocalizedWarnings(() => L("unavailable", "The menu is unavailable. Reconnect and try again."));
            return false;
        }
        document = gameObject.AddComponent<UIDocument>();
        document.panelSettings = settings;
        // Draws this document above documents with a lower sorting order.
        document.sortingOrder = 100;
        Build(document.rootVisualElement);
        return true;
    }

    /// <summary>
    /// Setting root.userData before the views are created lets Localization find this panel from
    /// any child; the old tree is disposed first so a rebuild leaves no stale bindings. If Build
    /// runs without EnsureDocument, document stays null and Send only shows the preview message.
    /// </summary>
    public void Build(VisualElement root)
    {
        localization?.Dispose();
        root.userData = this;
        localization = new LocalizedVisualTree(root, RefreshLanguage);
        // Shared sheets are added in order, _components then _patterns, and the panel's own sheet
        // after them, so its rules come last.
        foreach (var sheetName in new[] { "_components", "_patterns" })
            foreach (var sheet in ItemsWindowController.WindowSheets())
                if (sheet != null && sheet.name == sheetName)
                    root.styleSheets.Add(sheet);
        StyleSheet specific = null;
        foreach (var sheet in ItemsWindowController.WindowSheets())
            if (sheet != null && sheet.name == "BetaDebugPanel")
            {
                specific = sheet;
                break;
            }
        if (specific != null)
            root.styleSheets.Add(specific);
        UiPalette.Attach(root);
        root.AddToClassList("beta-debug-menu");
        MenuTextStyles.Attach(root);
        // Label fitting is scheduled instead of run at once, so it measures with the styles that
        // have just been resolved.
        root.RegisterCallback<CustomStyleResolvedEvent>(_ => root.schedule.Execute(FitFieldLabels));
        root.style.flexGrow = 1f;
        root.style.justifyContent = Justify.Center;
        root.style.alignItems = Align.Center;
        // The full-screen root is not picked itself, so clicks outside the frame and buttons reach
        // whatever lies beneath.
        root.pickingMode = PickingMode.Ignore;
        shortcut = Button(root, "shortcut", "Beta tools", Open);
        shortcut.style.position = Position.Absolute;
        shortcut.style.top = 60f;
        shortcut.style.left = Length.Percent(44f);
        shortcut.style.minWidth = 150f;
        shortcut.style.width = StyleKeyword.Auto;
        shortcut.style.whiteSpace = WhiteSpace.NoWrap;
        // The shortcut stays hidden until Accept sees an allowed state.
        shortcut.style.display = DisplayStyle.None;
        frame = new VisualElement(); frame.AddToClassList("ll-panel-frame");
        frame.style.width = Length.Percent(94f);
        frame.style.height = Length.Percent(94f);
        frame.style.maxWidth = 1100f;
        root.Add(frame);
        var header = Row(frame);
        header.AddToClassList("ll-panel-header");
        var title = Text(header, "title", "Beta test menu");
        title.AddToClassList("ll-panel-title");
        title.style.flexGrow = 1f;
        Button(header, "close", "Close", () => frame.style.display = DisplayStyle.None);
        limits = Text(frame, "waiting", "Waiting for the server...");
        // Both labels start with the waiting text and are bound a second time just below to their
        // own resolvers.
        status = Text(frame, "waiting", "Waiting for the server...");
        Bind(frame, status, ResolveStatus);
        // For example, level 12 of cap 50 with 1 rebirth, quality limit 3 and 4 free slots shows
        // "Level 12/50 | Rebirths 1 | Quality limit 3 | Free bag slots 4".
        Bind(frame, limits, () => state == null ? L("waiting", "Waiting for the server...")
            : string.Format(CultureInfo.InvariantCulture, L("limits", "Level {0}/{1} | Rebirths {2} | Quality limit {3} | Free bag slots {4}"), state.level, state.levelCap, state.rebirths, state.qualityCap, state.freeBagSlots));
        var tabs = Row(frame);
        content = new VisualElement();
        content.style.flexGrow = 1f;
        content.style.minHeight = 0f;
        frame.Add(content);
        gear = new BetaDebugGearView(content, Send);
        character = new BetaDebugCharacterView(content, Send);
        tools = new BetaDebugToolsView(content, Send);
        potions = new BetaDebugCatalogView(content, Send);
        builds = new BetaDebugReferenceBuildView(content, Send);
        quests = new BetaDebugQuestsView(content, Send);
        // The tab buttons are made after every view exists, because ShowTab touches all of them;
        // indices are gear 0, character 1, tools 2, potions 4, builds 5, quests 6.
        Button(tabs, "gear", "Gear", () => ShowTab(0));
        Button(tabs, "potions", "Potions", () => ShowTab(4));
        Button(tabs, "character", "Character", () => ShowTab(1));
        Button(tabs, "tools", "Travel & tools", () => ShowTab(2));
        Button(tabs, "builds", "Builds", () => ShowTab(5));
        Button(tabs, "quests", "Quests", () => ShowTab(6));
        Button(tabs, "refresh", "Refresh", () => Send(new BetaDebugRequest { action = BetaDebugAction.Inspect }));
        ShowTab(0);
        // The content starts disabled because there is no state yet.
        SetEnabled();
    }

    /// <summary>
    /// Shows only the view whose index matches and hides the rest; any other index hides them all.
    /// Each switch also cancels a pending clear in the tools view.
    /// </summary>
    void ShowTab(int index)
    {
        gear.Root.style.display = index == 0 ? DisplayStyle.Flex : DisplayStyle.None;
        character.Root.style.display = index == 1 ? DisplayStyle.Flex : DisplayStyle.None;
        tools.Root.style.display = index == 2 ? DisplayStyle.Flex : DisplayStyle.None;
        potions.Root.style.display = index == 4 ? DisplayStyle.Flex : DisplayStyle.None;
        builds.Root.style.display = index == 5 ? DisplayStyle.Flex : DisplayStyle.None;
        quests.Root.style.display = index == 6 ? DisplayStyle.Flex : DisplayStyle.None;
        tools.CancelClear();
    }

    void Send(BetaDebugRequest request)
    {
        if (document == null)
        {
            Status("preview", "Preview only. No request was sent.");
            return;
        }
        // && binds tighter than ||, so only non-Inspect actions need an allowed, non-busy state,
        // while any action is dropped during a wait.
        if (waiting || request.action != BetaDebugAction.Inspect && (state == null || !state.allowed || state.busy))
            return;
        var player = ObjectHelper.LocalPlayerComponent<PlayerGeneral>();
        if (player == null || !player.isLocalPlayer)
        {
            Status("disconnected", "Connect a player before you use this menu.");
            return;
        }
        ownerObject = player.gameObject;
        hasOwner = true;
        // Waiting is set and the content disabled before the command goes out, so repeated clicks
        // cannot queue a second request.
        waiting = true;
        SetEnabled();
        Status("waiting", "Waiting for the server...");
        timeout = StartCoroutine(TimeoutRoutine());
        player.CmdBetaDebug(request);
    }

    IEnumerator TimeoutRoutine()
    {
        // Realtime seconds keep counting while Time.timeScale is zero.
        yield return new WaitForSecondsRealtime(10f);
        timeout = null;
        waiting = false;
        // Clearing state keeps the content disabled, so only Inspect through Refresh can pass
        // until the server answers again.
        state = null;
        SetEnabled();
        Status("timeout", "No reply. Use Refresh to check the result before you try again.");
    }

    void Accept(BetaDebugState state)
    {
        // Stops the pending timeout so it cannot later wipe this fresh state.
        if (timeout != null)
            StopCoroutine(timeout);
        timeout = null;
        waiting = false;
        this.state = state;
        shortcut.style.display = state.allowed ? DisplayStyle.Flex : DisplayStyle.None;
        statusKey = null;
        gear.Accept(state);
        character.Accept(state);
        tools.Accept(state);
        // Potions only rebuilds its catalog and is not handed the state.
        potions.RefreshCatalog();
        builds.Accept(state);
        quests.Accept(state);
        SetEnabled();
        // Re-resolves every bound text, including the status line that now comes from the server.
        localization.Refresh();
    }

    void RefreshLanguage()
    {
        gear?.RefreshLanguage();
        character?.RefreshLanguage();
        tools?.RefreshLanguage();
        potions?.RefreshLanguage();
        // Labels are refitted after the language changes, because translated text can wrap onto a
        // different number of lines.
        FitFieldLabels();
    }

    void FitFieldLabels()
    {
        if (content == null)
            return;
        // ToList takes a snapshot before any label style is changed.
        foreach (var label in content.Query<Label>(className: "unity-base-field__label").ToList())
            FitFieldLabel(label);
    }

    void Status(string key, string fallback)
    {
        statusKey = key;
        statusFallback = fallback;
        localization.Refresh();
    }

    string ResolveStatus()
    {
        if (statusKey != null)
            return L(statusKey, statusFallback);
        if (state == null)
            return L("waiting", "Waiting for the server...");
        // With no server key, ui.beta.ready or ui.beta.denied is used depending on allowed, with
        // the matching fallback.
        var text = ArmoryLocalizationHelper.LocalizeWithFallback(
            string.IsNullOrEmpty(state.messageKey) ? (state.allowed ? "ui.beta.ready" : "ui.beta.denied") : state.messageKey,
            state.allowed ? L("ready", "Ready.") : L("denied", "Beta tools are not available on this server."));
        try
        {
            var args = state.messageArgs ?? Array.Empty<string>();
            // For example, the text "Gave {0}" with args ["Sword"] gives "Gave Sword"; a malformed
            // pattern returns the text unformatted.
            return string.Format(CultureInfo.InvariantCulture, text, args);
        }
        catch (FormatException)
        {
            return text;
        }
    }

    internal static LocalizedVisualTree Localization(VisualElement parent)
    {
        // Walks up the ancestors, so it only finds the panel once the element is attached under
        // the panel root; otherwise Bind sets the text once and never updates it.
        for (var current = parent; current != null; current = current.parent)
            if (current.userData is BetaDebugPanel panel)
                return panel.localization;
        return null;
    }

    internal static void Bind(VisualElement parent, TextElement label, Func<string> resolve)
    {
        var localization = Localization(parent);
        if (localization != null)
            localization.Bind(label, resolve);
        else
            label.text = resolve();
    }

    internal static void Bind(VisualElement parent, TextElement label, string key, string fallback)
    {
        Bind(parent, label, () => L(key, fallback));
    }

    internal static void Choices(DropdownField field, List<string> choices)
    {
        // Keeps the old selection inside the new list: index 5 with 3 choices becomes 2, and index
        // -1 becomes 0. An empty list sets no value.
        var index = Math.Max(0, Math.Min(field.index, choices.Count - 1));
        field.choices = choices;
        // SetValueWithoutNotify changes the value without firing change callbacks.
        if (choices.Count > 0)
            field.SetValueWithoutNotify(choices[index]);
    }

    void SetEnabled()
    {
        content?.SetEnabled(!waiting && state != null && state.allowed && !state.busy);
    }

    public static int ServerMaxRebirth()
    {
        // Passes false whenever the local player is missing, so the flag counts as off.
        return BetaDebugRules.ServerMaxRebirth(ObjectHelper.LocalPlayerComponent<PlayerGeneral>()?.FeatureOn("beta_rebirth_cap_v1") == true);
    }

    public static bool ServerGearEnchants()
    {
        return ObjectHelper.LocalPlayerComponent<PlayerGeneral>()?.FeatureOn("beta_gear_enchant_v1") == true;
    }

    public static string L(string key, string fallback)
    {
        // Every key gets the "ui.beta." prefix, so "close" is looked up as "ui.beta.close".
        return ArmoryLocalizationHelper.LocalizeWithFallback("ui.beta." + key, fallback);
    }

    public static Label Text(VisualElement parent, string key, string fallback)
    {
        // The text is set right away and then kept up to date by the binding below.
        var label = new Label(L(key, fallback));
        label.style.whiteSpace = WhiteSpace.Normal;
        label.style.marginLeft = 10f;
        label.style.marginRight = 10f;
        label.style.marginTop = 6f;
        label.style.marginBottom = 6f;
        label.AddToClassList("ll-body-copy");
        parent.Add(label);
        Bind(parent, label, key, fallback);
        return label;
    }

    public static VisualElement Row(VisualElement parent)
    {
        var row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.style.flexWrap = Wrap.Wrap;
        row.style.flexShrink = 0f;
        parent.Add(row);
        return row;
    }

    public static Button Button(VisualElement parent, string key, string fallback, Action action)
    {
        return Button(parent, key, () => L(key, fallback), action);
    }

    public static Button Button(VisualElement parent, string key, Func<string> resolve, Action action)
    {
        // The element name becomes, for example, "beta-refresh"; the 48-pixel minimum keeps it
        // large enough to tap.
        var button = new Button(action) { name = "beta-" + key };
        button.AddToClassList("ll-btn");
        button.AddToClassList("ll-v3-button");
        button.style.minHeight = 48f;
        button.style.minWidth = 48f;
        button.style.marginLeft = 6f;
        button.style.marginBottom = 6f;
        parent.Add(button);
        Bind(parent, button, resolve);
        return button;
    }

    public static IntegerField Number(VisualElement parent, string key, string fallback, int value)
    {
        // The value is committed only on Enter or when the field loses focus, not on each
        // keystroke.
        var field = new IntegerField(L(key, fallback), 1000) { value = value, isDelayed = true };
        Field(parent, field);
        Bind(parent, field.labelElement, key, fallback);
        return field;
    }

    public static void Field(VisualElement parent, VisualElement field)
    {
        MenuTextStyles.SetFontSize(field, 20f, 0f);
        field.style.minHeight = 48f;
        field.style.marginLeft = 10f;
        field.style.marginRight = 10f;
        field.style.marginTop = 4f;
        field.style.marginBottom = 4f;
        field.style.flexShrink = 0f;
        parent.Add(field);
        var label = field.Q<Label>(className: "unity-base-field__label");
        if (label != null)
        {
            // Refits on every geometry change and after styles resolve, so label height follows
            // width and font changes.
            label.RegisterCallback<GeometryChangedEvent>(_ => FitFieldLabel(label));
            label.RegisterCallback<CustomStyleResolvedEvent>(_ => label.schedule.Execute(() => FitFieldLabel(label)));
        }
    }

    static void FitFieldLabel(Label label)
    {
        var width = label.contentRect.width;
        // The negated comparison also skips a NaN width, as well as zero and infinite widths.
        if (!(width > 0f) || float.IsInfinity(width))
            return;
        var size = label.MeasureTextSize(label.text, width, VisualElement.MeasureMode.Exactly, 0f, VisualElement.MeasureMode.Undefined);
        if (!(size.y > 0f) || float.IsInfinity(size.y))
            return;
        var style = label.resolvedStyle;
        // For example, a text height of 37.2 with 4 px padding at top and bottom and no border
        // gives ceil(45.2) = 46.
        var height = Mathf.Ceil(size.y + style.paddingTop + style.paddingBottom + style.borderTopWidth + style.borderBottomWidth);
        // Writes only when the height differs, so repeated geometry events do not keep setting the
        // same value.
        if (label.style.minHeight.value.value != height)
            label.style.minHeight = height;
    }
}
