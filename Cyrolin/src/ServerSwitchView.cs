/*
 * Shows a server-switch overlay with world tabs and server rows built from the owner's remote
 * feed, and changes servers only when a listed server is chosen. Refresh is the central render
 * step: Open, tab clicks, the refresh button and a 100 ms poll (while a feed refresh is pending)
 * all call it. It rebuilds the lists only when a snapshot of the rendered inputs no longer matches
 * the feed, selection, version requirement, rebirth count or current address. Text sizes are
 * reapplied only when marked dirty or when scale, language or viewport change. Select checks the
 * tapped server against the live feed before handing it to the selection delegate, and closes on
 * success.
 */
using System;
using System.Collections.Generic;
using Assets.SimpleLocalization;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Explicit server selection. Opening the overlay leaves the current connection
/// unchanged; only selecting a listed server starts a new transfer.
/// </summary>
public sealed class ServerSwitchView : IDisposable
{
    /// <summary>
    /// Snapshot of one world's rendered fields. Matches also needs the same instance, so either a
    /// replaced object or an in-place edit forces a rebuild.
    /// </summary>
    private struct WorldInput
    {
        public RemoteData.Worlds Value;
        public string Title;
        public string Description;
        public string Version;
        public int Servers;

        public WorldInput(RemoteData.Worlds world)
        {
            Value = world;
            Title = world.title;
            Description = world.description;
            Version = world.version_needed;
            Servers = world.servers != null ? world.servers.Count : 0;
        }

        public bool Matches(RemoteData.Worlds world)
        {
            return ReferenceEquals(Value, world)
                && Title == world.title
                && Description == world.description
                && Version == world.version_needed
                && Servers == (world.servers != null ? world.servers.Count : 0);
        }
    }

    /// <summary>
    /// Snapshot of one server's rendered fields, stored flattened in world order alongside the
    /// world snapshots.
    /// </summary>
    private struct ServerInput
    {
        public RemoteData.Servers Value;
        public string Name;
        public string Address;
        public string Port;
        public string Population;
        public string Rebirth;

        public ServerInput(RemoteData.Servers server)
        {
            Value = server;
            Name = server.name;
            Address = server.IP;
            Port = server.port;
            Population = server.population;
            Rebirth = server.req_rebirth;
        }

        public bool Matches(RemoteData.Servers server)
        {
            return ReferenceEquals(Value, server)
                && Name == server.name
                && Address == server.IP
                && Port == server.port
                && Population == server.population
                && Rebirth == server.req_rebirth;
        }
    }

    /// <summary>
    /// Used both as the localization key and as the status caption value that ResolveStatus
    /// switches on.
    /// </summary>
    private const string FeedFailed = "ui.frontdoor.server.list.failed";
    private readonly LocalizedVisualTree localization;
    private readonly ObjectHelper owner;
    private readonly VisualElement root;
    private readonly ScrollView worldsList;
    private readonly ScrollView serversList;
    private readonly Label status;
    private readonly Label empty;
    private readonly Action close;
    private readonly Func<RemoteData.Worlds, RemoteData.Servers, bool> selectServer;
    /// <summary>
    /// Servers from all worlds are appended world after world. InputsMatch walks them with a
    /// running offset in the same order.
    /// </summary>
    private readonly List<WorldInput> renderedWorlds = new List<WorldInput>();
    private readonly List<ServerInput> renderedServers = new List<ServerInput>();
    /// <summary>
    /// The world whose servers are listed. renderedSelection is the value it had at the last
    /// rebuild.
    /// </summary>
    private RemoteData.Worlds selected;
    private RemoteData.Worlds renderedSelection;
    private string renderedAddress;
    private string sizedLanguage;
    private int renderedRebirth;
    private int renderedPort;
    private bool inputsValid;
    private bool renderedRequired;
    /// <summary>
    /// Starts true so the first EnsureReadableSizes call always applies sizes.
    /// </summary>
    private bool sizesDirty = true;
    private float sizedPanelScale;
    private float sizedTextScale;
    private Vector2 sizedViewport;
    /// <summary>
    /// Set while the selection delegate runs, so further taps are ignored. After a successful
    /// switch it stays set until Open clears it.
    /// </summary>
    private bool selecting;
    private string statusCaption = "Your connection stays active until you select a server.";
    private readonly FrontDoorServerRefresh serverRefresh;
    private readonly Button refreshButton;
    private IVisualElementScheduledItem feedWatch;
    /// <summary>
    /// List reference captured when polling started. A finished refresh that leaves the same
    /// reference is treated as a failed load.
    /// </summary>
    private System.Collections.Generic.List<RemoteData> feedBefore;
    public bool IsOpen { get; private set; }

    /// <summary>
    /// Reads only the first RemoteData entry. Null when the list is missing or empty.
    /// </summary>
    private List<RemoteData.Worlds> Worlds
    {
        get
        {
            return owner.RemoteData_list != null && owner.RemoteData_list.Count > 0
                ? owner.RemoteData_list[0].all_worlds
                : null;
        }
    }

    public ServerSwitchView(VisualElement document, ObjectHelper owner, Action close,
        Func<RemoteData.Worlds, RemoteData.Servers, bool> selectServer = null)
    {
        this.owner = owner;
        this.close = close;
        // Without an explicit delegate, selection goes to owner.TrySelectServer.
        this.selectServer = selectServer ?? new Func<RemoteData.Worlds, RemoteData.Servers, bool>(owner.TrySelectServer);
        serverRefresh = FrontDoorServerRefresh.Get(owner);
        root = document.Q("server-switch");
        root.AddToClassList("ll-safe-area");
        root.focusable = true;
        // Runs on language change: re-localizes the close tooltip and forces a resize, since
        // caption widths change.
        localization = new LocalizedVisualTree(root, () =>
        {
            root.Q<Button>("server-switch-close").tooltip = FrontDoorCopy.Text("Close");
            sizesDirty = true;
        });
        // Each element's construction-time text becomes its copy key. Elements with empty text are
        // left unbound.
        root.Query<TextElement>().ForEach(label =>
        {
            if (!string.IsNullOrEmpty(label.text))
            {
                string caption = label.text;
                localization.Bind(label, () => FrontDoorCopy.Text(caption));
            }
        });
        worldsList = root.Q<ScrollView>("server-switch-worlds");
        serversList = root.Q<ScrollView>("server-switch-list");
        worldsList.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        serversList.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        root.Q("server-switch-headings").RegisterCallback<GeometryChangedEvent>(evt => sizesDirty = true);
        status = root.Q<Label>("server-switch-status");
        empty = root.Q<Label>("server-switch-empty");
        localization.Bind(status, ResolveStatus);
        root.Q<Button>("server-switch-close").clicked += close;
        root.Q<Button>("server-switch-back").clicked += close;
        // The refresh button borrows the back button's class for the same look, and is inserted
        // directly before it.
        refreshButton = new Button(RequestRefresh) { name = "server-switch-refresh" };
        refreshButton.AddToClassList("server-switch-back");
        localization.Bind(refreshButton, () => ArmoryLocalizationHelper.LocalizeWithFallback("ui.refresh", "Refresh"));
        Button back = root.Q<Button>("server-switch-back");
        back.parent.Insert(back.parent.IndexOf(back), refreshButton);
        InventoryPresentation.BindFlowClose(root.Q<Button>("server-switch-close"), null, 52f);
        PanelWindowSizing.Header(root.Q(className: "server-switch-header"), 48f);
        // Pointer presses are stopped here so they do not reach elements behind the overlay.
        root.RegisterCallback<PointerDownEvent>(evt => evt.StopPropagation());
        root.RegisterCallback<PointerUpEvent>(evt => evt.StopPropagation());
        root.RegisterCallback<KeyDownEvent>(evt =>
        {
            if (evt.keyCode != KeyCode.Escape) return;
            close();
            evt.StopPropagation();
            evt.PreventDefault();
        });
    }

    /// <summary>
    /// Clearing the selection lets Refresh pick the world holding the current server. Clearing
    /// inputsValid forces a full rebuild.
    /// </summary>
    public void Open()
    {
        serverRefresh.Open(this);
        IsOpen = true;
        selecting = false;
        inputsValid = false;
        selected = null;
        root.style.display = DisplayStyle.Flex;
        Refresh();
        root.Focus();
    }

    public void SetSafeArea(Rect safe, Vector2 pixels)
    {
        // Ratio of panel height to screen pixel height; pixels.y is clamped to 1 to avoid dividing
        // by zero. Example: parent 540 tall and pixels.y 1080 gives 0.5, so the panel gets
        // pixels*0.5 and placement uses a factor of 2.
        float scale = root.parent.worldBound.height / Mathf.Max(1f, pixels.y);
        root.RemoveFromClassList("server-switch-phone");
        PanelWindowSizing.Apply(root, pixels * scale);
        root.style.paddingLeft = root.style.paddingRight = 0f;
        root.style.paddingTop = root.style.paddingBottom = 0f;
        PanelWindowSizing.PlacePixels(root.Q("server-switch-panel"), safe, pixels, 1f / scale);
        sizesDirty = true;
        EnsureReadableSizes();
    }

    public void Hide()
    {
        serverRefresh.Close(this);
        // Stops the 100 ms feed poll while hidden.
        if (feedWatch != null) feedWatch.Pause();
        IsOpen = false;
        root.style.display = DisplayStyle.None;
    }

    public void RequestRefresh()
    {
        serverRefresh.Request(this);
        Refresh();
    }

    public void Refresh()
    {
        // Does nothing while closed, including poll ticks queued before Hide.
        if (!IsOpen) return;
        serverRefresh.Tick(this);
        bool pending = serverRefresh.Pending;
        // Failure is detected when the poll was running, nothing is pending any more, and the feed
        // list is the same object. It must be read before WatchFeed or Pause change the poll
        // state.
        bool finishedFailure = feedWatch != null && feedWatch.isActive && !pending
            && ReferenceEquals(owner.RemoteData_list, feedBefore);
        if (pending) WatchFeed();
        else if (feedWatch != null) feedWatch.Pause();
        refreshButton.SetEnabled(!pending);
        List<RemoteData.Worlds> source = Worlds;
        RemoteData.Worlds current = null;
        RemoteData.Worlds currentWorld = null;
        if (source != null)
        {
            // Looks for two candidates in one pass: the world whose title matches the previous
            // selection, and the first world holding the current server. Matching by title keeps
            // the selection across a feed that replaces its objects.
            for (int i = 0; i < source.Count; i++)
            {
                RemoteData.Worlds world = source[i];
                if (current == null && selected != null && string.Equals(world.title, selected.title,
                        StringComparison.Ordinal))
                    current = world;
                if (currentWorld != null || world.servers == null) continue;
                for (int j = 0; j < world.servers.Count; j++)
                    if (owner.IsCurrentServer(world.servers[j]))
                    {
                        currentWorld = world;
                        break;
                    }
            }
        }
        // Precedence: previous selection by title, then the current server's world, then the first
        // world, otherwise null.
        selected = current ?? currentWorld ?? (source != null && source.Count > 0 ? source[0] : null);
        bool required = FrontDoorVersion.Required(owner);
        // Nothing relevant changed, so the lists are kept. A load failure is still reported and
        // sizes are still checked.
        if (InputsMatch(source, required))
        {
            if (finishedFailure) SetStatus(FeedFailed);
            EnsureReadableSizes();
            return;
        }
        RememberInputs(source, required);
        sizesDirty = true;
        // Bindings are removed before Clear so the localizer does not keep updating discarded
        // elements.
        localization.Unbind(worldsList);
        localization.Unbind(serversList);
        worldsList.Clear();
        serversList.Clear();
        List<RemoteData.Worlds> worlds = source ?? new List<RemoteData.Worlds>();
        for (int i = 0; i < worlds.Count; i++)
        {
            RemoteData.Worlds world = worlds[i];
            // Clearing inputsValid makes the following Refresh rebuild, so the tab highlight and
            // the server list follow the click.
            Button tab = new Button(() =>
            {
                selected = world;
                inputsValid = false;
                Refresh();
            });
            tab.AddToClassList("server-switch-world");
            tab.EnableInClassList("server-switch-selected", world == selected);
            tab.RegisterCallback<GeometryChangedEvent>(InvalidateSizes);
            worldsList.Add(tab);
            // The binding sets the tooltip as a side effect and returns the tab caption.
            localization.Bind(tab, () =>
            {
                tab.tooltip = FrontDoorSource.WorldText(world, "description", world.description);
                return FrontDoorSource.WorldText(world, "title", world.title);
            });
        }
        // Every rebuild resets the status, replacing earlier messages such as the full-server
        // notice.
        SetStatus(finishedFailure ? FeedFailed : "Your connection stays active until you select a server.");

        List<RemoteData.Servers> servers = selected != null ? selected.servers : null;
        if (servers == null) servers = new List<RemoteData.Servers>();
        for (int i = 0; i < servers.Count; i++)
        {
            RemoteData.Servers server = servers[i];
            RemoteData.Worlds world = selected;
            VisualElement row = new VisualElement();
            row.AddToClassList("server-switch-row");
            row.RegisterCallback<GeometryChangedEvent>(InvalidateSizes);
            AddText(row, server.name, "server-switch-name");
            Label load = AddText(row, server.population, "server-switch-load");
            // The initial text is the raw cleaned population. This binding replaces it with the
            // localized tier word.
            localization.Bind(load, () => FrontDoorSource.Clean(FrontDoorLoadText.Resolve(server.population)));
            bool isCurrent = owner.IsCurrentServer(server);
            // The current server is never treated as full.
            bool full = !isCurrent && FrontDoorLoadText.IsFull(server.population);
            // Full servers stay enabled even when CanSelectServer is false, so a tap reaches
            // Select, which reports the full state or lets FullWorldPass through. Nothing is
            // selectable while a version update is required.
            bool selectable = (owner.CanSelectServer(server) | full) && !FrontDoorVersion.Required(owner);
            int rebirths;
            // A missing or non-numeric requirement leaves rebirths at 0, so it never locks.
            int.TryParse(server.req_rebirth, out rebirths);
            // Only changes the caption. The enabled state comes from selectable.
            bool rebirthLocked = !isCurrent && owner.login_rebirth < rebirths;
            Button button = new Button(() => Select(world, server));
            button.text = isCurrent ? "Current" : !selectable ? "Unavailable" : "Switch";
            // Suffix is the row index: 0, 1, 2 and so on.
            button.name = "server-switch-select-" + serversList.childCount;
            string idle = button.text;
            // Caption precedence: Full, then the Rebirth count, then the idle caption (Current,
            // Unavailable or Switch).
            localization.Bind(button, () =>
                full ? ArmoryLocalizationHelper.LocalizeWithFallback("ui.server.load.full", "Full")
                    : rebirthLocked
                        ? string.Format(ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.server.rebirth", "Rebirth {0}"),
                            rebirths)
                        : FrontDoorCopy.Text(idle));
            button.AddToClassList("server-switch-action");
            button.SetEnabled(selectable);
            row.Add(button);
            serversList.Add(row);
        }
        // The empty notice appears only when there are no rows; the headings and list are hidden
        // then.
        empty.style.display = serversList.childCount > 0 ? DisplayStyle.None : DisplayStyle.Flex;
        root.Q("server-switch-headings").style.display = serversList.childCount > 0
            ? DisplayStyle.Flex : DisplayStyle.None;
        serversList.style.display = serversList.childCount > 0 ? DisplayStyle.Flex : DisplayStyle.None;
        EnsureReadableSizes();
    }

    private bool InputsMatch(List<RemoteData.Worlds> worlds, bool required)
    {
        // Cheap scalar comparisons come first. Any difference in selection, version requirement,
        // rebirth, address, port or world count forces a rebuild.
        if (!inputsValid || !ReferenceEquals(renderedSelection, selected) || renderedRequired != required
            || renderedRebirth != owner.login_rebirth || renderedAddress != owner.last_open_world_server_ip
            || renderedPort != owner.last_open_world_server_port || renderedWorlds.Count != (worlds != null ? worlds.Count : 0)) return false;
        int offset = 0;
        if (worlds != null) for (int w = 0; w < worlds.Count; w++)
        {
            RemoteData.Worlds world = worlds[w];
            if (!renderedWorlds[w].Matches(world)) return false;
            // Walks servers in the same flattened order RememberInputs stored them. A longer feed
            // fails the bounds check.
            if (world.servers != null) for (int s = 0; s < world.servers.Count; s++, offset++)
                if (!(offset < renderedServers.Count && renderedServers[offset].Matches(world.servers[s]))) return false;
        }
        // The feed must hold exactly as many servers as the snapshot.
        return offset == renderedServers.Count;
    }

    /// <summary>
    /// Must record values in the same order InputsMatch reads them, or a snapshot would never
    /// match.
    /// </summary>
    private void RememberInputs(List<RemoteData.Worlds> worlds, bool required)
    {
        renderedSelection = selected;
        renderedRequired = required;
        renderedRebirth = owner.login_rebirth;
        renderedAddress = owner.last_open_world_server_ip;
        renderedPort = owner.last_open_world_server_port;
        renderedWorlds.Clear();
        renderedServers.Clear();
        if (worlds != null) for (int w = 0; w < worlds.Count; w++)
        {
            RemoteData.Worlds world = worlds[w];
            renderedWorlds.Add(new WorldInput(world));
            if (world.servers != null) for (int s = 0; s < world.servers.Count; s++)
                renderedServers.Add(new ServerInput(world.servers[s]));
        }
        inputsValid = true;
    }

    private void InvalidateSizes(GeometryChangedEvent evt) { sizesDirty = true; }

    private void WatchFeed()
    {
        // feedBefore is captured only when polling starts, not on every pending tick.
        if (feedWatch != null && feedWatch.isActive) return;
        feedBefore = owner.RemoteData_list;
        // The scheduled item is created once and resumed later. Refresh pauses it once nothing is
        // pending.
        if (feedWatch == null) feedWatch = root.schedule.Execute(Refresh).Every(100);
        else feedWatch.Resume();
    }

    /// <summary>
    /// Bound to the status label, so it runs again on language change. The two special captions get
    /// their own localized texts; others go through the copy table.
    /// </summary>
    private string ResolveStatus()
    {
        switch (statusCaption)
        {
            case FeedFailed:
                return ArmoryLocalizationHelper.LocalizeWithFallback(FeedFailed, "Could not load the server list. Select Refresh.");
            case "This server is full. Choose another server.":
                return FrontDoorServerReason.Full();
            default:
                return FrontDoorCopy.Text(statusCaption);
        }
    }

    private void SetStatus(string caption)
    {
        // The caption, not the resolved text, is stored so later language changes re-resolve it.
        statusCaption = caption;
        status.text = ResolveStatus();
    }

    private void EnsureReadableSizes()
    {
        float panelScale = root.panel != null ? root.panel.scaledPixelsPerPoint : 1f;
        float textScale = UiScale.TextFactor;
        string language = LocalizationManager.Language;
        VisualElement viewport = root.parent;
        Vector2 currentViewport = viewport != null ? viewport.contentRect.size : Vector2.zero;
        // Sizes are recomputed only when dirty or when panel scale, text scale, language or
        // viewport size differ from the last pass.
        if (!sizesDirty && sizedPanelScale == panelScale && sizedTextScale == textScale
            && sizedLanguage == language && sizedViewport == currentViewport) return;
        sizesDirty = false;
        sizedPanelScale = panelScale;
        sizedTextScale = textScale;
        sizedLanguage = language;
        sizedViewport = currentViewport;
        ApplyReadableSizes();
    }

    private void ApplyReadableSizes()
    {
        float panelScale = Mathf.Max(0.01f, root.panel != null ? root.panel.scaledPixelsPerPoint : 1f);
        // Minimum control size in panel units: scale 0.5 gives ceil(50/0.5) = 100, while scale 2
        // gives 25 and is clamped to 50.
        float target = Mathf.Max(50f, Mathf.Ceil(50f / panelScale));
        // Body font size: scale 0.5 and text factor 1 give 32; scale 1 gives 16, which is clamped
        // to 20.
        float body = Mathf.Max(20f, Mathf.Ceil(16f / panelScale / UiScale.TextFactor));
        bool compact = panelScale < 0.8f;
        root.EnableInClassList("server-switch-compact", compact);
        // Example with target 100, body 32 and text factor 1: 200 + 160 + 24 = 384.
        worldsList.style.marginBottom = compact ? target * 2f + body * UiScale.TextFactor * 5f + 24f : 0f;
        root.Query<TextElement>().ForEach(text =>
        {
            // The close button keeps the size set up for it in the constructor.
            if (text.ClassListContains("server-switch-close")) return;
            MenuTextStyles.SetFontSize(text, text.ClassListContains("server-switch-title")
                ? Mathf.Max(28f, body) : body, 0f);
        });
        root.Query<Button>().ForEach(button =>
        {
            if (button.ClassListContains("server-switch-close")) return;
            button.style.minWidth = button.style.minHeight = target;
        });
        // The widest measured caption plus 24, at least 160 and at least target, is applied to
        // every action button so the column lines up.
        float actionWidth = 160f;
        root.Query<Button>(className: "server-switch-action").ForEach(button =>
        {
            float calculated = button.MeasureTextSize(button.text, 0f, VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined).x;
            actionWidth = Mathf.Max(actionWidth, Mathf.Ceil(calculated) + 24f, target);
        });
        root.Query<VisualElement>(className: "server-switch-action").ForEach(action => action.style.width = actionWidth);
        // Load labels share the widest measured text plus 16, at least 90.
        float loadWidth = 90f;
        root.Query<Label>(className: "server-switch-load").ForEach(label =>
        {
            float calculated = label.MeasureTextSize(label.text, 0f, VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined).x;
            loadWidth = Mathf.Max(loadWidth, Mathf.Ceil(calculated) + 16f);
        });
        root.Query<Label>(className: "server-switch-load").ForEach(label => label.style.width = loadWidth);
        serversList.Query<VisualElement>(className: "server-switch-row")
            .ForEach(row => row.style.height = target + 8f);
        root.Q("server-switch-headings").style.height = Mathf.Max(32f, body * UiScale.TextFactor + 8f);
        root.Q(className: "server-switch-footer").style.minHeight = target + 8f;
        PanelWindowSizing.Header(root.Q(className: "server-switch-header"), target);
    }

    private void Select(RemoteData.Worlds world, RemoteData.Servers server)
    {
        // Ignored while closed or while a selection is already in flight.
        if (!IsOpen || selecting) return;
        // Full servers are rejected before the staleness check unless FullWorldPass allows this
        // server.
        if (FrontDoorLoadText.IsFull(server.population) && !FullWorldPass.Allows(owner, server))
        {
            SetStatus("This server is full. Choose another server.");
            return;
        }
        // The tapped world and server must still be in the current feed and tappable, with no
        // version update required.
        if (Worlds == null || !Worlds.Contains(world) || world.servers == null
            || !world.servers.Contains(server) || !owner.CanTapServer(server)
            || FrontDoorVersion.Required(owner))
        {
            // Refresh runs first because its rebuild resets the status. SetStatus afterwards keeps
            // this message visible.
            inputsValid = false;
            Refresh();
            SetStatus("Server selection changed. Choose another server or close.");
            return;
        }
        selecting = true;
        // On success the view closes. On failure selecting is cleared and the list is rebuilt
        // before the message is shown.
        if (selectServer(world, server))
        {
            close();
            return;
        }
        selecting = false;
        inputsValid = false;
        Refresh();
        SetStatus("Could not select this server. Choose another server or close.");
    }

    public void Dispose()
    {
        // Hiding first pauses the feed poll and closes the refresh registration before the
        // bindings are disposed.
        Hide();
        localization.Dispose();
    }

    private static Label AddText(VisualElement row, string text, string style)
    {
        // Initial text is cleaned. Callers may bind a localized replacement afterwards.
        Label label = new Label(FrontDoorSource.Clean(text));
        label.AddToClassList(style);
        row.Add(label);
        return label;
    }
}
