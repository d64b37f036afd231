/*
 * Shows a UI Toolkit window that lists server-wide event effects from the player's live events
 * snapshot. It has paged rows, a paged description of the selected effect and a gem offers
 * section. Show builds the tree once and mounts it through ItemsUiHost. Close only hides it, so a
 * later Show takes the Reshow path, while CloseFully or Dispose releases and unmounts it. Data
 * arrives through Receive, which runs from the player's ActiveEventsStateChanged event and from
 * Show, and a 250 ms Tick re-checks expiry, the viewport and countdown text. UpdateEntry, given
 * the current menu state, decides when to open the window by itself as a notice.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Assets.SimpleLocalization;
using UnityEngine;
using UnityEngine.UIElements;

public sealed class ActiveEventsController : IDisposable
{
    /// <summary>
    /// One key serves three purposes: the mount key, the name of the tree asset loaded from
    /// Resources, and the window that OtherWindowOpen ignores.
    /// </summary>
    const string HostKey="ActiveEvents";
    /// <summary>
    /// Indices below this count are legacy slots and are shown only when the snapshot is ready.
    /// Higher indices are shown only when they are weather effects. The count also seeds the page
    /// capacity.
    /// </summary>
    const int LEGACY_EVENT_SLOTS=14;
    public const int AUTO_NOTICE_MIN_LEVEL=5;
    /// <summary>
    /// Only a hero with no rebirths below the minimum level is skipped. For example, level 3 with 0
    /// rebirths skips the notice, but level 3 with 1 rebirth does not.
    /// </summary>
    public static bool SkipsNoticeForNewHero(int level,int rebirths){return rebirths==0&&level<AUTO_NOTICE_MIN_LEVEL;}
    /// <summary>
    /// A static cache shared by all instances: the owner and window-open revision for which
    /// WindowControllers was last discovered.
    /// </summary>
    static ObjectHelper _windowOwner;
    static uint _windowOpenRevision;
    static readonly List<MonoBehaviour> WindowControllers=new List<MonoBehaviour>();
    readonly PlayerGeneral _player;
    /// <summary>
    /// When set, this reader supplies the gem shop snapshot on every refresh instead of IAPmanager.
    /// </summary>
    readonly Func<GemShopSnapshot> _readGemShop;
    GemShopSnapshot _gemShop;
    VisualElement _gemRoot;
    VisualElement _gemContent;
    Label _gemStatus;
    Button _viewGemOffers;
    /// <summary>
    /// Inputs from the last RenderGemStatus call. The status text is rebuilt only when one of them
    /// differs.
    /// </summary>
    bool _gemStatusValid;
    bool _gemStatusReady;
    bool _gemStatusBonus;
    long _gemStatusExpiry;
    string _gemLanguage;
    readonly GemOfferInputs _gemInputs=new GemOfferInputs();
    readonly IAPmanager.ShopInputs _shopInputs=new IAPmanager.ShopInputs();
    LocalizedVisualTree _localization;
    VisualElement _root;
    PanelSettings _settings;
    IVisualElementScheduledItem _tick,_fit;
    PlayerGeneral.LiveEventsSnapshot _snapshot;
    /// <summary>
    /// Effect indices used by the last Render. Tick rebuilds _live the same way and compares the
    /// two lists to detect a change in the live set.
    /// </summary>
    readonly List<int> _effects=new List<int>();
    readonly List<int> _live=new List<int>(LEGACY_EVENT_SLOTS);
    readonly List<Row> _rows=new List<Row>(LEGACY_EVENT_SLOTS);
    /// <summary>
    /// Cached end-time text per effect index, so the date is not reformatted on every tick.
    /// </summary>
    readonly Dictionary<int,EndText> _endText=new Dictionary<int,EndText>();
    readonly List<string> _descriptionPages=new List<string>();
    /// <summary>
    /// _capacity is rows per page, set by FitRows. _selected is an effect index, not a list
    /// position, and -1 means nothing is selected.
    /// </summary>
    int _capacity=LEGACY_EVENT_SLOTS,_page,_selected=-1,_detailPage;
    float _openedAt,_targetSize=48f,_rowHeight=104f;
    /// <summary>
    /// _manualViewport is true only after an outside SetViewport call, which stops Tick from
    /// tracking the screen. _noticeDone blocks further automatic notices, and _automatic marks a
    /// window opened by UpdateEntry.
    /// </summary>
    bool _received,_manualViewport,_entered,_noticeDone,_automatic,_registered,_hidden;
    Vector2 _screen;
    Rect _safe;
    float _dpi;
    /// <summary>
    /// Hiding keeps _root, so IsOpen is false and IsBuilt is true while the tree is still attached
    /// to a panel.
    /// </summary>
    public bool IsOpen{get{return _root!=null&&!_hidden;}}
    public bool IsBuilt{get{return _root!=null&&_hidden&&_root.panel!=null;}}
    public PlayerGeneral Player{get{return _player;}}
    public event Action Closed;
    public bool NoticeOpen{get{return IsOpen&&_automatic;}}
    public VisualElement Root{get{return _root;}}
    public event Action<PlayerGeneral.LiveEventsSnapshot> GemOffersChanged;
    /// <summary>
    /// Queries the tree on each access and returns null once the tree is released.
    /// </summary>
    public VisualElement GemOffersContent{get{return _root==null?null:_root.Q("ActiveEvents/GemContent");}}
    public PlayerGeneral.LiveEventsSnapshot Snapshot{get{return _snapshot;}}

    public ActiveEventsController(PlayerGeneral player):this(player,null){}
    public ActiveEventsController(PlayerGeneral player,Func<GemShopSnapshot> readGemShop){_player=player;_readGemShop=readGemShop;}

    /// <summary>
    /// Opens the window for the user. The first call builds and wires the tree, and later calls
    /// reuse the hidden tree through Reshow.
    /// </summary>
    public void Show()
    {
        if(IsOpen)return;
        // A manual open counts as the notice, so UpdateEntry does not open the window again by
        // itself.
        _noticeDone=true;
        _automatic=false;
        if(IsBuilt){Reshow();return;}
        // A kept root that is no longer on a panel is torn down before a fresh mount.
        if(_root!=null)CloseFully();
        _root=ItemsUiHost.Mount(HostKey);
        Resources.Load<VisualTreeAsset>(HostKey).CloneTree(_root);
        _settings=ItemsUiHost.SharedDocument.panelSettings;
        UiScale.ConfigureMenu(_settings,0f);
        ItemsUiHost.BindClose(HostKey,CloseFully);
        // Resets paging, selection and the loading timer so the first render starts on page one.
        _openedAt=Time.realtimeSinceStartup;_received=false;_page=0;_selected=-1;_detailPage=0;_manualViewport=false;
        // The localization binder calls RefreshLanguage back when texts need refreshing.
        _localization=new LocalizedVisualTree(_root,RefreshLanguage);
        _localization.Bind(Label("Title"),"ui.activeevents.title","Active Events");
        _localization.Bind(Label("BonusTitle"),"ui.activeevents.bonuses","Server bonuses");
        _localization.Bind(Label("GemTitle"),"ui.activeevents.gems","Gem offers");
        // This button is built in code and placed in the GemOffers container. Its name lets
        // BindGemOfferControls find it later.
        var viewGemOffers=new Button(OpenGemShop){name="ActiveEvents/ViewGemOffers",text=Text("viewGemOffers","View gem offers")};
        _localization.Bind(viewGemOffers,"ui.activeevents.viewGemOffers","View gem offers");
        viewGemOffers.AddToClassList("ll-btn");viewGemOffers.AddToClassList("ae-control");
        _root.Q("ActiveEvents/GemOffers").style.width=Length.Percent(38f);
        _root.Q("ActiveEvents/GemOffers").Add(viewGemOffers);
        _localization.Bind(Label("Note"),"ui.activeevents.note","Event factors only. Personal, rebirth and guild bonuses are separate.");
        Button("Close").tooltip=Text("close","Close");Button("Close").clicked+=Close;
        BindPageButtons();
        Button("DetailPrevious").clicked+=()=>{_detailPage--;RenderDescription();};
        Button("DetailNext").clicked+=()=>{_detailPage++;RenderDescription();};
        foreach(var name in new[]{"Previous","DetailPrevious"})_localization.Bind(Button(name),"ui.activeevents.previous","Previous");
        foreach(var name in new[]{"Next","DetailNext"})_localization.Bind(Button(name),"ui.activeevents.next","Next");
        // Uses trickle-down so Escape is caught before child elements. The window closes only when
        // MenuEscape grants the window layer to this controller.
        _root.RegisterCallback<KeyDownEvent>(e=>{if(e.keyCode==KeyCode.Escape&&MenuEscape.TryTakeEscape(this,EscapeLayer.Window)){e.StopPropagation();Close();}},TrickleDown.TrickleDown);
        // Any size change of the list or description queues one deferred refit.
        _root.Q("ActiveEvents/List").RegisterCallback<GeometryChangedEvent>(_=>QueueFit());
        Label("Description").RegisterCallback<GeometryChangedEvent>(_=>QueueFit());
        // SetViewport sets _manualViewport, so it is cleared again to let Tick keep following
        // screen changes.
        SetViewport(Screen.safeArea,new Vector2(Screen.width,Screen.height),Screen.dpi);
        _manualViewport=false;
        // Subscribes first, then calls Receive once so the current state renders at once.
        if(_player!=null)_player.ActiveEventsStateChanged+=Receive;
        Receive();
        _tick=_root.schedule.Execute(Tick).Every(250L);
        // Registration is recorded so Close and CloseFully unregister only what this window
        // registered.
        if(EventSystemManager.Instance!=null){EventSystemManager.Instance.RegisterUIWindow();_registered=true;}
        Button("Close").Focus();
    }

    void BindPageButtons()
    {
        // Render clamps _page, so pressing past either end is harmless.
        Button("Previous").clicked+=()=>{_page--;Render();};
        Button("Next").clicked+=()=>{_page++;Render();};
    }

    /// <summary>
    /// Reuses the kept tree and its handlers, repeating only the per-open state reset, the
    /// viewport, the subscription and the resumed tick.
    /// </summary>
    void Reshow()
    {
        _hidden=false;KeptWindow.Show(_root);UiScale.ConfigureMenu(_settings,0f);
        _openedAt=Time.realtimeSinceStartup;_received=false;_page=0;_selected=-1;_detailPage=0;_manualViewport=false;
        SetViewport(Screen.safeArea,new Vector2(Screen.width,Screen.height),Screen.dpi);
        _manualViewport=false;
        if(_player!=null)_player.ActiveEventsStateChanged+=Receive;
        Receive();
        _tick?.Resume();
        if(EventSystemManager.Instance!=null){EventSystemManager.Instance.RegisterUIWindow();_registered=true;}
        Button("Close").Focus();
    }

    /// <summary>
    /// Hides the window without releasing it. Clearing the snapshot makes the next Receive treat
    /// the selected detail as changed.
    /// </summary>
    public void Close()
    {
        if(!IsOpen)return;
        if(_player!=null)_player.ActiveEventsStateChanged-=Receive;
        _fit?.Pause();_fit=null;_tick?.Pause();
        _snapshot=null;_automatic=false;
        // Blurs focus before hiding so the hidden tree keeps no focused element.
        _root.focusController?.focusedElement?.Blur();
        KeptWindow.Hide(_root);_hidden=true;
        if(_registered&&EventSystemManager.Instance!=null)EventSystemManager.Instance.UnregisterUIWindow();
        _registered=false;
        Closed?.Invoke();
    }

    /// <summary>
    /// Full teardown: releases localization and the gem controls, stops the schedules, unmounts the
    /// host and drops the root.
    /// </summary>
    void CloseFully()
    {
        // The shared controller cache is cleared when this player's owner discovered it. This runs
        // before the root check, so it also happens when nothing is mounted.
        if(_windowOwner==Player?.ObjectHelper)ClearWindowControllers();
        if(_root==null)return;
        // Captured before the root is dropped. A window that was only hidden already raised Closed
        // in Close, so Closed is not raised twice.
        var wasOpen=IsOpen;
        _hidden=false;
        if(_player!=null)_player.ActiveEventsStateChanged-=Receive;
        _localization?.Dispose();_localization=null;
        ReleaseGemOffers();
        _fit?.Pause();_fit=null;_tick?.Pause();_tick=null;_root=null;_settings=null;_snapshot=null;_automatic=false;_rows.Clear();_live.Clear();
        if(_registered&&EventSystemManager.Instance!=null)EventSystemManager.Instance.UnregisterUIWindow();
        _registered=false;ItemsUiHost.Unmount(HostKey);
        if(wasOpen)Closed?.Invoke();
    }

    public void Dispose(){CloseFully();}

    /// <summary>
    /// Runs while the server session is loaded. It closes an automatic notice once conditions fail,
    /// and otherwise opens the notice at most once per session when a live event exists.
    /// </summary>
    public void UpdateEntry(bool menuOpen)
    {
        if(_player==null)return;
        var owner=_player.ObjectHelper;
        // Leaving the loaded state re-arms the notice and tears the window down, so the next
        // session starts fresh.
        if(!_player.server_load_finish)
        {
            if(_entered){_entered=false;_noticeDone=false;CloseFully();}
            return;
        }
        // On the first call after loading, the notice is re-armed and the static window cache is
        // cleared so windows are rediscovered.
        if(!_entered){_entered=true;_noticeDone=false;ClearWindowControllers();}
        if(IsOpen)
        {
            // An automatic notice closes as soon as it can no longer be presented, a menu opens,
            // or gameplay is covered. Any open window also closes on Escape when no shared popup
            // is shown and MenuEscape grants it.
            if((_automatic&&(!CanPresent||menuOpen||!GameplayClear(owner)))||(Input.GetKeyDown(KeyCode.Escape)&&!PopupShown(owner)&&MenuEscape.TryTakeEscape(this,EscapeLayer.Window)))Close();
            return;
        }
        if(_noticeDone)return;
        var state=_player.ActiveEventsState;
        if(state==null||!state.ready)return;
        var any=false;
        // Works out server time directly from the state, because _snapshot may be null while the
        // window is closed. Only legacy slots are checked.
        for(var i=0;i<LEGACY_EVENT_SLOTS&&!any;i++)any=Live(state,i,state.serverUtc+Math.Max(0f,Time.realtimeSinceStartup-state.receivedAtTime));
        // With nothing live, the notice is spent for this session instead of being retried.
        if(!any) { _noticeDone=true; return; }
        if(_player.TryGetComponent<PlayerStats>(out var heroStats) && SkipsNoticeForNewHero(heroStats.PlayerLevel,heroStats.Total_rebirths))
        {_noticeDone=true;return;}
        // A first character who is still arriving remains ready for this notice.
        if(TutorialPopupController.NeedsHarbourTour(_player))
        { if(_player._tutorialProgress?.IsRestored!=true)return; }
        if(TutorialPopupController.InGuidedStart(_player)){_noticeDone=true;return;}
        // Blocking conditions only postpone the notice. _noticeDone stays false, so a later call
        // can open it.
        if(menuOpen||!CanPresent||!GameplayClear(owner))return;
        Show();
        // Marks the window automatic only if Show actually opened it.
        _automatic=IsOpen;
    }

    /// <summary>
    /// True only for a loaded, living hero out of combat, with no front-door load screen, no shared
    /// popup and no visible tutorial popup.
    /// </summary>
    public bool CanPresent
    {
        get
        {
            var owner=_player==null?null:_player.ObjectHelper;
            if(owner==null||!_player.server_load_finish||_player.IsInCombat)return false;
            if(!_player.TryGetComponent<PlayerStats>(out var stats)||stats.CurrentHP<=0f)return false;
            if(FrontDoorLoad.Get(owner).Visible)return false;
            return !PopupShown(owner)&&
                   (owner.tutorialPopup==null||!owner.tutorialPopup.IsVisible());
        }
    }

    static bool PopupShown(ObjectHelper owner)
    {
        return owner != null && owner.TryGetComponent<SharedPopupController>(out var popup) && popup.IsShown;
    }

    /// <summary>
    /// Gameplay counts as clear only when the HUD is visible with no panel open and no other
    /// tracked window is open.
    /// </summary>
    static bool GameplayClear(ObjectHelper owner)
    {
        return owner!=null&&owner.TryGetComponent<Cyrolin.UI.Hud.HudRuntimeController>(out var hud)&&
               hud.IsVisible&&hud.View!=null&&hud.View.OpenPanel==""&&
               !OtherWindowOpen(owner);
    }

    /// <summary>
    /// Checks the directly known windows first, then every window controller found by scanning the
    /// scene.
    /// </summary>
    static bool OtherWindowOpen(ObjectHelper owner)
    {
        if(ItemsUiHost.HasWindowOtherThan(HostKey)||PlayerStatsPanelController.IsOpen||owner.ClassSelectionOpen||
           (owner.gameObject.activeInHierarchy&&owner.TryGetComponent<QuestsPanelController>(out var quests)&&quests.IsOpen)||
           Shown(ChatPanelController.Instance,c=>c.IsShown)||
           Shown(AchievementPanelController.Instance,c=>c.IsVisible)||
           Shown(owner.FishBookUIController,c=>c.IsVisible)||
           Shown(owner.DailyLoginUI,c=>c.IsVisible())||
           Shown(ArenaPanelController.Instance,c=>c.IsVisible)||
           Shown(owner.GuildPanelController,c=>c.IsShown||c.IsCreateGuildShown)||
           Shown(TitlesPanelController.Instance,c=>c.IsShown)||
           (SkinBookPanelController.Instance!=null&&SkinBookPanelController.Instance.IsShown))return true;
        // The scene scan visits every loaded MonoBehaviour, inactive ones included, so it reruns
        // only when the owner or the window-open revision changes.
        var revision=EventSystemManager.WindowOpenRevision;
        if(_windowOwner!=owner||_windowOpenRevision!=revision)
        {
            _windowOwner=owner;_windowOpenRevision=revision;DiscoverWindowControllers();
        }
        foreach(var controller in WindowControllers)
        {
            // Inactive controllers are skipped even if their state reports shown.
            if(controller==null||!controller.gameObject.activeInHierarchy)continue;
            var boxed=ReadWindowState(controller);
            if(boxed!=null&&(bool)boxed)return true;
        }
        return false;
    }

    static bool Shown<T>(T controller,Func<T,bool> open) where T:MonoBehaviour
    {
        return controller!=null&&controller.gameObject.activeInHierarchy&&open(controller);
    }

    static void ClearWindowControllers()
    {
        _windowOwner=null;
        WindowControllers.Clear();
    }

    /// <summary>
    /// Keeps only the controllers that ReadWindowState recognises.
    /// </summary>
    static void DiscoverWindowControllers()
    {
        WindowControllers.Clear();
        foreach(var controller in UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsInactive.Include,FindObjectsSortMode.None))
        {
            if(ReadWindowState(controller)!=null)WindowControllers.Add(controller);
        }
    }

    /// <summary>
    /// Returns null for types that are not tracked windows, so one switch both filters the scan and
    /// reads the open state.
    /// </summary>
    static bool? ReadWindowState(MonoBehaviour controller)
    {
        switch(controller)
        {
            case SettingsPanelController settings:return settings.IsShown;
            case TradePanelController trade:return trade.IsShown;
            case TradePostController post:return post.IsShown;
            case MailboxController mailbox:return mailbox.IsShown;
            case NpcVendorController vendor:return vendor.IsShown;
            case PetsShopController pets:return pets.IsShown;
            // An upgrade panel busy with kits does not count as blocking. The crafting case below
            // follows the same rule for work in progress.
            case EnchantUpgradePanelController upgrade:return upgrade.IsShown&&!upgrade.KitsAtWork;
            case FriendsPanelController friends:return friends.IsShown;
            case DeathPanelController death:return death.IsShown;
            case GemShopController gems:return gems.IsShown;
            case ShopController shop:return shop.IsShown;
            case CraftingController crafting:return crafting.IsShown&&!crafting.AtWork;
            case LeaderboardPanelController leaderboard:return leaderboard.IsShown;
            case BugReportPanelController bugReport:return bugReport.IsShown;
            case SkillsPanelController skills:return skills.IsShown;
            case GameGuideController guide:return guide.View!=null&&guide.View.Root.style.display==DisplayStyle.Flex;
            default:return null;
        }
    }

    /// <summary>
    /// Converts pixel safe-area insets into panel units and sizes the window and buttons from them.
    /// Screen safe areas start at the bottom-left, so top comes from yMax and bottom from yMin. For
    /// example, with unit 2, screen height 1080 and safe yMax 1040, top is (1080-1040)/2 = 20.
    /// </summary>
    public void SetViewport(Rect safePixels,Vector2 screenPixels,float dpi)
    {
        if(!IsOpen)return;
        _manualViewport=true;_screen=screenPixels;_safe=safePixels;_dpi=dpi;
        var unit=UiScale.ConfigureViewport(_settings,screenPixels,safePixels);
        var canvas=_root.Q("ActiveEvents/Canvas");
        canvas.AddToClassList("ae-pc");
        canvas.style.left=safePixels.xMin/unit;
        canvas.style.top=(screenPixels.y-safePixels.yMax)/unit;
        canvas.style.right=(screenPixels.x-safePixels.xMax)/unit;
        canvas.style.bottom=safePixels.yMin/unit;
        PanelWindowSizing.Place(_root.Q("ActiveEvents/Window"),new Rect(Vector2.zero,safePixels.size/unit),safePixels.size/unit);
        // The close button layout gives the touch target size. Dpi is passed only on phones, and
        // every paging and gem button uses it as its minimum size.
        _targetSize=InventoryPresentation.LayoutClose(
            Button("Close"),unit,UiScale.Phone?dpi:0f,52f);
        foreach(var name in new[]{"Previous","Next","DetailPrevious","DetailNext","ViewGemOffers"})
        {
            Button(name).style.minWidth=_targetSize;
            Button(name).style.minHeight=_targetSize;
        }
        QueueFit();
    }

    /// <summary>
    /// A language change invalidates both gem caches, so their texts are rebuilt in the new
    /// language.
    /// </summary>
    void RefreshLanguage(){Button("Close").tooltip=Text("close","Close");_gemInputs.Valid=false;_gemStatusValid=false;Render();}

    /// <summary>
    /// Takes the player's latest state. The description page and its pagination key are kept only
    /// when the selected effect's identity and text are unchanged.
    /// </summary>
    void Receive()
    {
        var displayed=_player!=null?_player.ActiveEventsState:null;
        // Only changes to the selected detail may rebuild that page.
        var detail=_selected>=0&&_snapshot!=null&&displayed!=null&&
            _snapshot.sourceServer==displayed.sourceServer&&
            At(_snapshot.effectIds,_selected)==At(displayed.effectIds,_selected)&&
            At(_snapshot.effectTypes,_selected)==At(displayed.effectTypes,_selected)&&
            At(_snapshot.groupIds,_selected)==At(displayed.groupIds,_selected)&&
            At(_snapshot.descriptions,_selected)==At(displayed.descriptions,_selected);
        // _received stays true once any snapshot has arrived, which ends the loading state.
        _snapshot=displayed;_received|=_snapshot!=null;
        // Clearing the pagination key forces FitDescription to paginate again.
        if(!detail){_detailPage=0;Label("Description").userData=null;}
        Render();GemOffersChanged?.Invoke(_snapshot);
    }

    /// <summary>
    /// Runs every 250 ms while open. It follows screen changes, notices effects crossing their
    /// expiry and refreshes countdown and gem text.
    /// </summary>
    void Tick()
    {
        if(!IsOpen)return;
        if(!_manualViewport&&(_screen!=new Vector2(Screen.width,Screen.height)||_settings.scale!=ItemsUiHost.PhoneDensity()||_safe!=Screen.safeArea||_dpi!=Screen.dpi))
        {
            SetViewport(Screen.safeArea,new Vector2(Screen.width,Screen.height),Screen.dpi);
            _manualViewport=false;
        }
        // Countdowns are local rendering. The visible row set changes only when
        // a live event crosses its expiry, avoiding per-tick text churn.
        var ready=RefreshLiveRows(_live);
        // Without data, the status stays "loading" for 8 seconds after opening and then becomes
        // "unavailable". For example, 3 s after opening with nothing received it is loading, and
        // at 9 s it is unavailable.
        var status=ready?_live.Count>0?"active":"empty":!_received&&_player!=null&&Time.realtimeSinceStartup-_openedAt<8f?"loading":"unavailable";
        // A full render happens only when the status or the live index set changes. Otherwise only
        // end texts and gem offers update.
        if(!object.Equals(_root.userData,status)||!SameLive())Render();
        else
        {
            RefreshGemOffers(false);for(var i=0;i<_rows.Count;i++)SetText(_rows[i].End,End(_rows[i].Index));
        }
    }

    /// <summary>
    /// Fills rows with live effect indices. For example, with 16 entries and index 15 of type
    /// weather_exp, index 15 appears even when the snapshot is not ready. Returns true when ready
    /// or when any weather row is live.
    /// </summary>
    bool RefreshLiveRows(List<int> rows)
    {
        rows.Clear();
        if(_snapshot==null)return false;
        var count=_snapshot.enabled==null?0:_snapshot.enabled.Length;
        var now=ServerNow;
        for(var i=0;i<count;i++)if((i<LEGACY_EVENT_SLOTS?_snapshot.ready:IsWeather(i))&&Live(_snapshot,i,now))rows.Add(i);
        return _snapshot.ready||rows.Count>0;
    }

    bool IsWeather(int i)
    {
        return At(_snapshot.effectTypes,i)=="weather_exp";
    }

    bool SameLive()
    {
        if(_live.Count!=_effects.Count)return false;
        for(var i=0;i<_live.Count;i++)if(_live[i]!=_effects[i])return false;
        return true;
    }

    /// <summary>
    /// Server time at receipt plus local real time since then, where a negative elapsed time counts
    /// as zero.
    /// </summary>
    double ServerNow{get{return _snapshot.serverUtc+Math.Max(0f,Time.realtimeSinceStartup-_snapshot.receivedAtTime);}}
    /// <summary>
    /// An expiry that is zero, negative or past the fixed upper bound counts as having no end.
    /// </summary>
    static bool ValidExpiry(long expiry) { return expiry>0&&expiry<=253402300799L; }
    /// <summary>
    /// An effect is live when it is enabled and either has no valid expiry or expires after now.
    /// For example, an expiry of 100 with now at 150 is not live, while an expiry of 0 is always
    /// live if enabled.
    /// </summary>
    static bool Live(PlayerGeneral.LiveEventsSnapshot s, int i, double now)
    {
        return At(s.enabled,i)&&(!ValidExpiry(At(s.expiryUtc,i))||At(s.expiryUtc,i)>now);
    }

    /// <summary>
    /// Rebuilds the status text, paging, selection and rows from the current live set, then queues
    /// a refit.
    /// </summary>
    void Render()
    {
        if(!IsOpen)return;
        var server=_snapshot==null?null:_snapshot.sourceServer;
        Label("Server").text=string.Format(Text("server","Server: {0}"),string.IsNullOrEmpty(server)?Text("serverUnknown","unavailable"):server);
        var ready=RefreshLiveRows(_effects);
        RenderGemOffers();
        var hasEvents=_effects.Count>0;
        var status=ready?hasEvents?"active":"empty":!_received&&_player!=null&&Time.realtimeSinceStartup-_openedAt<8f?"loading":"unavailable";
        // Stores the status on the root so Tick can tell when it changes.
        _root.userData=status;
        Label("Status").text=status=="loading"?Text("loading","Loading event data…"):status=="unavailable"?Text("unavailable","Event data unavailable."):Text("empty","No events are active on this server.");
        Display(Label("Status"),!hasEvents);Display(_root.Q("ActiveEvents/List"),hasEvents);Display(_root.Q("ActiveEvents/Detail"),hasEvents);
        // For example, 7 effects with capacity 3 give 3 pages, and no effects still give 1 page.
        var pages=Math.Max(1,Mathf.CeilToInt(_effects.Count/(float)_capacity));
        _page=Mathf.Clamp(_page,0,pages-1);int start=_page*_capacity,end=Math.Min(_effects.Count,start+_capacity);
        var selectedPosition=_effects.IndexOf(_selected);
        // A selection not on the current page moves to the first effect of the page, so paging
        // always changes the selection.
        if(selectedPosition<start||selectedPosition>=end)
        {_selected=hasEvents?_effects[start]:-1;_detailPage=0;}
        Display(_root.Q("ActiveEvents/Pages"),pages>1);
        Label("Page").text=(_page+1)+" / "+pages;
        Button("Previous").SetEnabled(_page>0);Button("Next").SetEnabled(_page+1<pages);
        var list=_root.Q("ActiveEvents/List");
        // Rows are rebuilt only when the effect list, page, capacity or row size changes.
        // Otherwise the existing rows are only relabelled.
        var rowKey=string.Join(",",_effects)+"/"+_page+"/"+_capacity+"/"+_targetSize+"/"+RowHeight;
        if(!object.Equals(list.userData,rowKey))
        {
            list.userData=rowKey;list.Clear();_rows.Clear();
            for(var position=_page*_capacity;position<Math.Min(_effects.Count,(_page+1)*_capacity);position++)
            {
                var effectIndex=_effects[position];
                // effectIndex is declared inside the loop, so each row's click captures its own
                // index.
                var row=new Button(()=>{_selected=effectIndex;_detailPage=0;Render();}){name="ActiveEvents/Effect/"+effectIndex};
                row.AddToClassList("ae-row");row.style.height=RowHeight;
                row.userData=effectIndex;
                var item=new Row{Element=row,Index=effectIndex};
                foreach(var part in new[]{"Name","Value","Scope","End"})
                {
                    var label=new Label{name=part,pickingMode=PickingMode.Ignore};
                    label.AddToClassList(part=="Name"?"ae-name":part=="Value"?"ae-value":"ae-secondary");
                    label.AddToClassList("ae-ellipsis");row.Add(label);
                    if(part=="Name")item.Name=label;else if(part=="Value")item.Value=label;else if(part=="Scope")item.Scope=label;else item.End=label;
                }
                _rows.Add(item);list.Add(row);
            }
        }
        foreach(var item in _rows)
        {
            item.Element.EnableInClassList("ae-selected",item.Index==_selected);
            item.Name.text=EventName(item.Index);item.Value.text=Value(item.Index);item.Scope.text=Scope(item.Index);item.End.text=End(item.Index);
        }
        // Only the detail name is set here. The description text is paginated later in
        // FitDescription.
        if(hasEvents){Label("DetailName").text=EventName(_selected);QueueFit();}
    }

    void RenderGemOffers() { RefreshGemOffers(true); }

    /// <summary>
    /// Render passes true. Tick passes false and returns early when the store source reports
    /// nothing new and no reader is supplied.
    /// </summary>
    void RefreshGemOffers(bool render)
    {
        var iap = _player != null ? _player.ObjectHelper?.IAPmanager : null;
        // A supplied reader always wins. Otherwise the store is re-read when IAPmanager reports
        // captured changes or no store is cached, and a cached store is dropped once IAPmanager is
        // gone.
        if (_readGemShop != null) _gemShop = _readGemShop();
        else if (iap == null ? _gemShop != null : (_shopInputs.Capture(iap, null) || _gemShop == null))
            _gemShop = iap != null ? iap.ReadGemShop() : null;
        else if (!render) return;
        var store = _gemShop;
        BindGemOfferControls();
        var bonusIndex = -1;
        // Uses the first live gems_sale effect. It counts as a bonus only when its factor is above
        // 1.
        for (var j = 0; j < _effects.Count; j++)
            if (At(_snapshot.effectTypes, _effects[j]) == "gems_sale") { bonusIndex = _effects[j]; break; }
        var bonus = bonusIndex >= 0 && At(_snapshot.values, bonusIndex) > 1f;
        var language = LocalizationManager.Language;
        RenderGemStatus(bonusIndex, bonus, language);
        _viewGemOffers.SetEnabled(iap != null);
        // Offer rows are rebuilt only when the bonus, language, store flags, product arrays or
        // prices differ from the last build.
        if (_gemInputs.Matches(_snapshot, store, bonus, language)) return;
        _gemInputs.Remember(_snapshot, store, bonus, language);
        _gemContent.Clear();
        if (!bonus) return;
        var count = _snapshot.gemProductIds != null ? _snapshot.gemProductIds.Length : 0;
        for (var i = 0; i < count; i++) AddGemOffer(i, store);
        if (store != null && store.Pending)
            _gemContent.Add(GemLabel("Pending", Text("purchasePending", "Purchase pending. Wait for the result."), "ae-note"));
    }

    /// <summary>
    /// Looks up the gem elements once per mounted root and invalidates both caches when the root
    /// changes.
    /// </summary>
    void BindGemOfferControls()
    {
        if (_gemRoot == _root) return;
        _gemRoot = _root;
        _gemContent = _root.Q("ActiveEvents/GemContent");
        _gemStatus = _root.Q<Label>("ActiveEvents/GemStatus");
        _viewGemOffers = _root.Q<Button>("ActiveEvents/ViewGemOffers");
        _gemInputs.Valid = false;
        _gemStatusValid = false;
    }

    /// <summary>
    /// Shows the bonus instructions with the end time, or a no-bonus or unavailable message. It
    /// returns early when its inputs match the last call.
    /// </summary>
    void RenderGemStatus(int effect, bool bonus, string language)
    {
        var ready = _snapshot != null && _snapshot.ready;
        var expiry = bonus ? At(_snapshot.expiryUtc, effect) : 0L;
        if (_gemStatusValid && _gemStatusReady == ready && _gemStatusBonus == bonus &&
            _gemStatusExpiry == expiry && _gemLanguage == language) return;
        _gemStatus.text = bonus
            ? Text("gemUse", "Open eligible gem packs before this event ends.") + "\n" + Text("gemScope", "Premium packs only, opened on this server. Ordinary gem rewards are excluded.") + "\n" + End(effect)
            : ready ? Text("noGemBonus", "No gem bonus active.") : Text("gemUnavailable", "Offer details unavailable.");
        _gemStatusValid = true;
        _gemStatusReady = ready;
        _gemStatusBonus = bonus;
        _gemStatusExpiry = expiry;
        _gemLanguage = language;
    }

    /// <summary>
    /// Drops the element references and the cached store, and resets both caches for the next
    /// mount.
    /// </summary>
    void ReleaseGemOffers()
    {
        _gemRoot = null;
        _gemContent = null;
        _gemStatus = null;
        _viewGemOffers = null;
        _gemShop = null;
        _gemStatusValid = false;
        _gemLanguage = null;
        _gemInputs.Remember(null, null, false, null);
        _gemInputs.Valid = false;
    }

    /// <summary>
    /// Keeps copies of the inputs behind the last offer build, so changes made inside reused arrays
    /// are still detected.
    /// </summary>
    sealed class GemOfferInputs
    {
        public bool Valid;
        bool _bonus, _hasStore, _web, _pending;
        string _language;
        string[] _products, _prices;
        int[] _baseMin, _baseMax, _currentMin, _currentMax;
        public bool Matches(PlayerGeneral.LiveEventsSnapshot snapshot, GemShopSnapshot store, bool bonus, string language)
        {
            // Without a bonus, only the bonus flag and language matter, because no offers are
            // shown.
            if (!Valid || _bonus != bonus || _language != language) return false;
            if (!bonus) return true;
            return _hasStore == (store != null) && _web == (store != null && store.Web) &&
                   _pending == (store != null && store.Pending) && Same(_products, snapshot.gemProductIds) &&
                   Same(_baseMin, snapshot.gemBaseMin) && Same(_baseMax, snapshot.gemBaseMax) &&
                   Same(_currentMin, snapshot.gemCurrentMin) && Same(_currentMax, snapshot.gemCurrentMax) &&
                   Same(_prices, store != null ? store.Prices : null);
        }
        public void Remember(PlayerGeneral.LiveEventsSnapshot snapshot, GemShopSnapshot store, bool bonus, string language)
        {
            Valid = true;
            _bonus = bonus;
            _language = language;
            _hasStore = store != null;
            _web = store != null && store.Web;
            _pending = store != null && store.Pending;
            Copy(ref _products, bonus ? snapshot.gemProductIds : null);
            Copy(ref _baseMin, bonus ? snapshot.gemBaseMin : null);
            Copy(ref _baseMax, bonus ? snapshot.gemBaseMax : null);
            Copy(ref _currentMin, bonus ? snapshot.gemCurrentMin : null);
            Copy(ref _currentMax, bonus ? snapshot.gemCurrentMax : null);
            Copy(ref _prices, bonus ? (store != null ? store.Prices : null) : null);
        }
        /// <summary>
        /// Null matches only null. Other arrays match when every element is equal in order.
        /// </summary>
        static bool Same<T>(T[] retained, T[] current)
        {
            if (retained == null || current == null) return retained == null && current == null;
            if (retained.Length != current.Length) return false;
            for (var i = 0; i < retained.Length; i++)
                if (!EqualityComparer<T>.Default.Equals(retained[i], current[i])) return false;
            return true;
        }
        /// <summary>
        /// Reuses the retained buffer when its length matches, and a null current array clears it.
        /// </summary>
        static void Copy<T>(ref T[] retained, T[] current)
        {
            if (current == null) { retained = null; return; }
            if (retained == null || retained.Length != current.Length) retained = new T[current.Length];
            System.Array.Copy(current, retained, current.Length);
        }
    }

    /// <summary>
    /// Adds one offer card. Inconsistent ranges are skipped, including any offer whose current
    /// minimum does not exceed the base minimum. For example, base 100–100 and current 150–150 show
    /// "Total 150" and "Base 100 + 50 extra".
    /// </summary>
    void AddGemOffer(int i, GemShopSnapshot store)
    {
        int bm = At(_snapshot.gemBaseMin, i), bM = At(_snapshot.gemBaseMax, i),
            cm = At(_snapshot.gemCurrentMin, i), cM = At(_snapshot.gemCurrentMax, i);
        if (bm <= 0 || bM < bm || cm <= bm || cM < bM) return;
        var offer = new VisualElement { name = "ActiveEvents/GemOffer/" + _snapshot.gemProductIds[i] };
        offer.style.flexShrink = 0f;
        offer.style.marginBottom = 4f;
        var amount = new VisualElement();
        amount.AddToClassList("ll-currency-line");
        var icon = new VisualElement { name = "GemIcon", pickingMode = PickingMode.Ignore };
        icon.AddToClassList("ll-currency-icon");
        icon.AddToClassList("ll-icon-socket");
        icon.style.flexShrink = 0f;
        var sprite = list_of_resourcesDB.instance != null
            ? list_of_resourcesDB.instance.getSpriteFromAllAtlas("7701")
            : null;
        AtlasIcon.Set(icon, sprite, true);
        var total = GemLabel("Total", string.Format(Text("gemTotal", "Total {0}"), Range(cm, cM)), "ae-value");
        total.style.width = StyleKeyword.Auto;
        amount.Add(icon);
        amount.Add(total);
        offer.Add(amount);
        offer.Add(GemLabel("Quantity", string.Format(Text("gemQuantity", "Base {0} + {1} extra"), Range(bm, bM), Range(cm - bm, cM - bM)), "ae-name"));
        // The price is found by the product's position in IAPmanager.GemProductIds. Web stores
        // show a web-shop note instead of a price.
        var productIndex = store != null ? Array.IndexOf(IAPmanager.GemProductIds, _snapshot.gemProductIds[i]) : -1;
        var price = store != null && store.Web ? Text("webPrice", "See price in the web shop.")
            : productIndex >= 0 ? store.Prices[productIndex] : Text("priceUnavailable", "Price unavailable.");
        offer.Add(GemLabel("Price", price, "ae-name"));
        GemOffersContent.Add(offer);
    }

    /// <summary>
    /// Prints one number when the bounds are equal, otherwise a dashed range, each with the current
    /// culture's group separators.
    /// </summary>
    static string Range(int min,int max){return min==max?min.ToString("N0"):min.ToString("N0")+"–"+max.ToString("N0");}

    static Label GemLabel(string name,string text,string style)
    {var label=new Label(text){name=name,pickingMode=PickingMode.Ignore};label.AddToClassList(style);return label;}

    /// <summary>
    /// Closes this window before asking the owner to open the gem shop.
    /// </summary>
    void OpenGemShop()
    {
        var owner = _player != null ? _player.ObjectHelper : null;
        if (owner == null) return;
        Close(); owner.OpenGemShop();
    }

    /// <summary>
    /// Merges repeated geometry changes into one scheduled fit, and does nothing while a fit is
    /// already pending.
    /// </summary>
    void QueueFit()
    {
        if(!IsOpen||_fit!=null)return;
        _fit=_root.schedule.Execute(()=>{_fit=null;FitRows();FitDescription();});
    }

    /// <summary>
    /// Rows are never shorter than the touch target size.
    /// </summary>
    float RowHeight{get{return Mathf.Max(_rowHeight,_targetSize);}}

    /// <summary>
    /// Measures the first row's four labels to set the row height, then works out how many rows fit
    /// with or without the pager. For example, a list height of 460 with row height 104 fits 4
    /// rows. With 6 effects the pager's 56 is taken away, leaving 404, so 3 rows fit.
    /// </summary>
    void FitRows()
    {
        var list=_root?.Q("ActiveEvents/List");if(list==null||list.contentRect.height<=0f)return;
        // Row height covers the four text lines plus padding and borders.
        var requiredHeight=18f;
        if(_rows.Count>0)
        {
            var row=_rows[0];
            requiredHeight+=TextHeight(row.Name)+TextHeight(row.Value)+TextHeight(row.Scope)+TextHeight(row.End);
        }
        var rowNeedsResize=_rows.Count>0&&
            Math.Abs(_rowHeight-Mathf.Max(48f,requiredHeight))>.1f;
        if(rowNeedsResize) _rowHeight=Mathf.Max(48f,requiredHeight);
        var pages=_root.Q("ActiveEvents/Pages");
        var pagesShown=pages.resolvedStyle.display==DisplayStyle.Flex;
        // A hidden pager has no layout height, so the touch target size stands in for it.
        var pageHeight=(pagesShown?pages.layout.height:_targetSize)+8;
        var listHeight=list.contentRect.height+(pagesShown?pageHeight:0);
        var single=Math.Max(1,Mathf.FloorToInt((listHeight+8)/(RowHeight+8)));
        var multiple=_effects.Count<=single?listHeight:listHeight-pageHeight;
        var capacity=Math.Max(1,Mathf.FloorToInt((multiple+8)/(RowHeight+8)));
        // Re-rendering with a new capacity changes geometry and queues another fit, which settles
        // once the capacity stops changing.
        if(_capacity!=capacity||rowNeedsResize){_capacity=capacity;Render();}
    }

    /// <summary>
    /// Splits the selected effect's detail text into pages that fit the description label.
    /// </summary>
    void FitDescription()
    {
        if (!IsOpen || _selected < 0) return;
        var label = Label("Description");if(label.contentRect.width<=0f||label.contentRect.height<=0f)return;
        var description=IsWeather(_selected) ? Scope(_selected) : At(_snapshot.descriptions, _selected);
        var text=EventName(_selected)+"\n"+(string.IsNullOrWhiteSpace(description)?Text("descriptionUnknown","Description unavailable."):description);
        if(Unknown(_selected))text+="\n"+Text("detailsUnknown","Effect details unavailable");
        // The key joins the text and label size. When both are unchanged, only the current page is
        // shown again.
        var key=text+"|"+label.contentRect.size;if(Equals(label.userData,key)){RenderDescription();return;}
        label.userData=key;_descriptionPages.Clear();
        var textAvailable=Label("DetailName");
        var available=_root.Q("ActiveEvents/Detail").contentRect.height-textAvailable.layout.height-8;
        var paged=label.MeasureTextSize(text,label.contentRect.width,VisualElement.MeasureMode.Exactly,0,VisualElement.MeasureMode.Undefined).y>available;
        Display(_root.Q("ActiveEvents/DetailPages"),paged);
        // Leaves room for the detail pager when paging is needed, with a minimum of 20.
        var maxTextHeight=Math.Max(20,available-(paged?_targetSize+8:0));
        while(text.Length>0)
        {
            // A binary search finds the longest prefix whose measured height fits. low starts at
            // 1, so every page takes at least one character and the loop always ends.
            var low=1;var high=text.Length;
            while(low<high)
            {
                var mid=(low+high+1)/2;
                if(label.MeasureTextSize(text.Substring(0,mid),label.contentRect.width,VisualElement.MeasureMode.Exactly,0,VisualElement.MeasureMode.Undefined).y<=maxTextHeight)low=mid;
                else high=mid-1;
            }
            var length=low;
            if(length<text.Length)
            {
                // Break pages at the last space that fits, when there is one.
                var space=text.LastIndexOf(' ',length-1,length);
                if(space>0)length=space+1;
            }
            _descriptionPages.Add(text.Substring(0,length));text=text.Substring(length);
        }
        RenderDescription();
    }

    /// <summary>
    /// Clamps the page to the available pages, shows it and enables the pager buttons at the ends.
    /// </summary>
    void RenderDescription()
    {
        _detailPage=Mathf.Clamp(_detailPage,0,Math.Max(0,_descriptionPages.Count-1));
        Label("Description").text=_descriptionPages.Count>0?_descriptionPages[_detailPage]:"";
        Label("DetailPage").text=(_detailPage+1)+" / "+_descriptionPages.Count;
        Button("DetailPrevious").SetEnabled(_detailPage>0);Button("DetailNext").SetEnabled(_detailPage+1<_descriptionPages.Count);
    }

    /// <summary>
    /// The group id selects the localized name. The fallback name replaces underscores with spaces.
    /// </summary>
    string EventName(int i){var group=At(_snapshot.groupIds,i);return string.IsNullOrEmpty(group)?Text("unnamed","Unnamed event"):ArmoryLocalizationHelper.LocalizeWithFallback("ui.activeevents.name."+group,group.Replace('_',' '));}
    string Value(int i)
    {
        // The factor is formatted in the invariant culture with up to two decimals, so 1.5 gives
        // "1.5" and 2 gives "2".
        var type=At(_snapshot.effectTypes,i);var v=At(_snapshot.values,i).ToString("0.##",CultureInfo.InvariantCulture);
        switch(type){case"extra_hp":return v+Text("hp","x maximum HP");case"extra_mp":return v+Text("mp","x maximum MP");
        case"weather_exp":case"grind_exp":return v+Text("killExp","x kill experience");
        case"quest_exp":return v+Text("questExp","x quest experience");case"grind_gold":return v+Text("killGold","x kill gold");case"quest_gold":return v+Text("questGold","x quest gold");case"mat_drop":return v+Text("materials","x material quantity");case"cheap_aug_reroll":return v+Text("reroll","x augment reroll cost");case"gems_sale":return v+Text("gemFactor","x gem reward factor");case"ticket_gold":case"ticket_silver":case"guild_wars":return string.Format(Text("configured","Configured value: {0}"),v);default:return string.Format(Text("configured","Configured value: {0}"),v);} }
    /// <summary>
    /// An effect counts as unknown when it has no type or is one of the listed types that have no
    /// detail text.
    /// </summary>
    bool Unknown(int i)
    {
        return string.IsNullOrEmpty(At(_snapshot.effectTypes,i))||Array.IndexOf(new[]{"ds_exp","ds_gold"},At(_snapshot.effectTypes,i))>=0;
    }
    string Scope(int i)
    {
        switch(At(_snapshot.effectTypes,i)){
            case "weather_exp":return Text("meadowWeatherScope","Applies to monster kills in Cyrolin Meadow.");
            case "grind_exp":case "grind_gold":case "mat_drop":return Text("kills","Applies to enemy kills on this server.");
            case "quest_exp":case "quest_gold":return Text("quests","Applies to quest rewards on this server.");
            case "extra_hp":case "extra_mp":return Text("maximum","Applies to maximum stats on this server.");
            case "gems_sale":return Text("packs","Eligible premium packs opened on this server.");
            case "cheap_aug_reroll":return Text("augment","Applies to augment rerolls on this server.");
            case "ticket_gold":return Text("goldTicket","Gold ticket drops from enemies level 10 or above.");
            case "ticket_silver":return Text("silverTicket","Silver ticket drops from normal/elite enemies level 10 or above.");
            case "guild_wars":return Text("guildWars","This guild war event is no longer available.");
            default:return Text("detailsUnknown","Effect details unavailable");}
    }
    /// <summary>
    /// End text is cached per index and rebuilt only when that effect's expiry or the language
    /// changes.
    /// </summary>
    string End(int i)
    {
        var expiry=At(_snapshot.expiryUtc,i);var language=LocalizationManager.Language;EndText e;
        if(_endText.TryGetValue(i,out e)&&e.Expiry==expiry&&e.Language==language)return e.Text;
        var text=ValidExpiry(expiry)?string.Format(Text("ends","Ends {0} UTC"),DateTimeOffset.FromUnixTimeSeconds(expiry).UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss",CultureInfo.InvariantCulture)):Text("endUnknown","End time unavailable");
        _endText[i]=new EndText{Expiry=expiry,Language=language,Text=text};return text;
    }
    Label Label(string name){return _root.Q<Label>("ActiveEvents/"+name);}
    Button Button(string name){return _root.Q<Button>("ActiveEvents/"+name);}
    static void SetText(Label label,string text){if(text!=label.text)label.text=text;}
    static float TextHeight(Label label)
    {
        return label.MeasureTextSize(label.text,0f,VisualElement.MeasureMode.Undefined,0f,VisualElement.MeasureMode.Undefined).y;
    }
    /// <summary>
    /// Missing arrays and out-of-range indices read as the default value, so absent data counts as
    /// disabled, zero or null.
    /// </summary>
    static T At<T>(T[] array,int i){return array!=null&&i>=0&&i<array.Length?array[i]:default(T);}
    static string Text(string key,string fallback){return ArmoryLocalizationHelper.LocalizeWithFallback("ui.activeevents."+key,fallback);}
    static void Display(VisualElement element,bool show){element.style.display=show?DisplayStyle.Flex:DisplayStyle.None;}
    struct EndText{public long Expiry;public string Language,Text;}
    sealed class Row{public Button Element;public int Index;public Label Name,Value,Scope,End;}
}
