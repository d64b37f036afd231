/*
 * Builds the chat's pageable tab strip, saves and restores tab pins, order and window preferences
 * in PlayerPrefs, and docks the chat inside a trade overlay. BindPinnedTabs wires the strip once,
 * and every geometry change, pager click or pin edit calls RefreshPinnedTabs. RefreshPinnedTabs
 * compares the ordered conversations with the tabInputs snapshot, rebuilds availableTabs, works
 * out how many tabs fit, and skips rebuilding when none of its cached tabs* fields changed.
 * ReloadSaved and ResetToDefaults reread or clear the preferences, then set tabsDirty and call
 * Refresh. SetTradeHostForViewport switches the panel into hosted mode, and ApplyTradeHost turns
 * overlay pixels into panel styles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

public sealed partial class ChatPanelController : MonoBehaviour
{
    /// <summary>
    /// The pill and label ignore picking, so every click lands on the button itself. Rich text is
    /// off, so reaction text is drawn literally. The "selected" class marks the local user's own
    /// reaction.
    /// </summary>
    static UnityEngine.UIElements.Button ReactionButton(string text, Action action, bool mine)
    {
        var button=new UnityEngine.UIElements.Button(action);
        button.AddToClassList("chat-reaction");
        button.EnableInClassList("selected",mine);
        var pill=new UnityEngine.UIElements.VisualElement();
        pill.pickingMode=PickingMode.Ignore;
        pill.AddToClassList("chat-reaction-pill");
        var label=new UnityEngine.UIElements.Label(text){pickingMode=PickingMode.Ignore};
        label.emojiFallbackSupport=true;
        label.enableRichText=false;
        label.AddToClassList("chat-reaction-text");
        pill.Add(label);
        button.Add(pill);
        return button;
    }
    static string TabIdentity(IRC_UI.ChatChannels channel)
    {
        // Identity is the channel type name, a colon, and the lowercased IRC name. A whisp channel
        // "Bob" gives "whisp:bob", so names that differ only in case share pins and dismissals.
        return channel.chan_type.ToString()+":"+channel.irc_chan.ToLowerInvariant();
    }
    string AllTabText()
    {
        // The shorter label is used when docked in the trade overlay.
        return tradeHosted?L("ui.chat.all.short","All"):L("ui.chat.all","All channels");
    }
    /// <summary>
    /// Outer width is max(minWidth, text + padding + border) + margins. For example, minWidth 80,
    /// text 50, padding 8+8 and border 1+1 give max(80, 68) = 80, and margins 2+2 make 84.
    /// </summary>
    static float TabButtonWidth(Button button)
    {
        var style=button.resolvedStyle;
        var measureMode=VisualElement.MeasureMode.Undefined;
        float text=button.MeasureTextSize(button.text,0f,measureMode,0f,measureMode).x;
        return Mathf.Max(style.minWidth.value,text+style.paddingLeft+style.paddingRight+style.borderLeftWidth+style.borderRightWidth)
            +style.marginLeft+style.marginRight;
    }
    bool SameWidth(float width)
    {
        // Mathf.Approximately never treats NaN as equal, so a NaN width matches only a cached NaN
        // width.
        return float.IsNaN(width)?float.IsNaN(tabsWidth):Mathf.Approximately(tabsWidth,width);
    }
    (float all,float channel) WidestTabLabels()
    {
        // Text can only be measured once the hidden measure label is attached to a panel. Until
        // then both widths are zero.
        if(tabMeasure==null||tabMeasure.panel==null) return (0f,0f);
        var measureMode=VisualElement.MeasureMode.Undefined;
        float all=tabMeasure.MeasureTextSize(AllTabText(),0f,measureMode,0f,measureMode).x;
        float channel=0f;
        // Each label is measured with its unread suffix, exactly as the tab shows it, so the
        // result is the widest real label.
        foreach((string _,IRC_UI.ChatChannels item) in availableTabs)
        {
            int unread=Unread(item);
            string text=unread>0?item.user_chan+" ("+unread+")":item.user_chan;
            channel=Mathf.Max(channel,tabMeasure.MeasureTextSize(text,0f,measureMode,0f,measureMode).x);
        }
        return (all,channel);
    }

    /// <summary>
    /// Yields the fixed preference keys, then any stored colour keys that carry the legacy prefix.
    /// </summary>
    public static IEnumerable<string> SavedKeys()
    {
        yield return OrderPreference;
        yield return PinsPreference;
        yield return SizePreference;
        yield return MaximizedPreference;
        yield return PositionXPreference;
        yield return PositionYPreference;
        yield return CustomWidthPreference;
        yield return CustomHeightPreference;
        yield return ColorKeysPreference;
        var keys=LoadColorKeys();
        if(keys==null) yield break;
        foreach(string key in keys)
            if(key?.StartsWith(LegacyColorPrefix,StringComparison.Ordinal)==true)
                yield return key;
    }

    /// <summary>
    /// Reloads order, pins and window state from PlayerPrefs into the live instance. It does
    /// nothing without an instance or root. Dismissals are dropped and the colour keys are marked
    /// as not loaded.
    /// </summary>
    public static void ReloadSaved()
    {
        var chat=Instance;
        if(chat==null||chat.root==null) return;
        chat.channelOrder.Clear();
        // Order is stored pipe-separated. Empty entries are dropped, so a missing preference gives
        // an empty list.
        chat.channelOrder.AddRange(UnityEngine.PlayerPrefs.GetString(OrderPreference,"").Split(new[]{'|'},
            StringSplitOptions.RemoveEmptyEntries));
        chat.LoadPinnedTabs();
        chat.dismissedTabs.Clear();
        chat.colorKeysLoaded=false;
        if(chat.windowsChat)
        {
            chat.LoadWindowsWindowState();
            chat.root.EnableInClassList("chat-compact",chat.UsesCompactWindow);
            chat.UpdateResizeButton();
            chat.UpdateMaximizeButton();
            chat.SyncInputRegistration();
            if(!chat.tradeHosted) chat.LayoutChatWindow(chat.CurrentCanvas());
        }
        chat.tabsDirty=true;
        chat.historyRefreshPending=true;
        chat.Refresh();
    }

    /// <summary>
    /// With no saved key, only "all" is pinned. A saved value is JSON SavedTabs, and empty or
    /// duplicate ids are skipped. If JsonUtility throws ArgumentException, the list stays empty,
    /// with no "all" either.
    /// </summary>
    void LoadPinnedTabs()
    {
        pinnedTabs.Clear();
        if(!UnityEngine.PlayerPrefs.HasKey(PinsPreference))
        {
            pinnedTabs.Add("all");
            return;
        }
        try
        {
            var saved=JsonUtility.FromJson<SavedTabs>(UnityEngine.PlayerPrefs.GetString(PinsPreference));
            if(saved?.identities!=null) pinnedTabs.AddRange(saved.identities.Where(id=>!string.IsNullOrEmpty(id)).Distinct());
        }
        catch(ArgumentException)
        {
        }
    }

    /// <summary>
    /// Loads pins and then looks up the strip elements, so root must already hold them.
    /// </summary>
    void BindPinnedTabs()
    {
        LoadPinnedTabs();
        tabStrip=root.Q("chat-tabs");
        tabItems=root.Q("chat-tab-items");
        addChannelTab=root.Q<Button>("chat-add-channel");
        previousTabPage=root.Q<Button>("chat-tabs-prev");
        nextTabPage=root.Q<Button>("chat-tabs-next");
        // Any earlier measure label is removed first, so binding again does not stack labels.
        var oldMeasure=tabStrip.Q<Label>("chat-tab-measure");
        if(oldMeasure!=null) tabStrip.Remove(oldMeasure);
        // The hidden, absolutely positioned label has the tab class, so measured text uses the
        // tab's font without taking space.
        tabMeasure=new Label{name="chat-tab-measure",pickingMode=PickingMode.Ignore};
        tabMeasure.style.visibility=UnityEngine.UIElements.Visibility.Hidden;
        tabMeasure.AddToClassList("chat-tab-select");
        tabMeasure.style.position=Position.Absolute;
        tabStrip.Add(tabMeasure);
        tabStrip.RegisterCallback<GeometryChangedEvent>(_=>RefreshPinnedTabs());
        // Pager clicks only move tabPage and set tabsDirty so the cache check cannot skip.
        // RefreshPinnedTabs clamps the page into range.
        previousTabPage.clicked+=()=>{tabPage--;tabsDirty=true;RefreshPinnedTabs();};
        nextTabPage.clicked+=()=>{tabPage++;tabsDirty=true;RefreshPinnedTabs();};
    }

    /// <summary>
    /// Deletes the stored layout and colours and saves first. If an instance exists, its live state
    /// is then set to defaults, with "all" as the only pin.
    /// </summary>
    public static void ResetToDefaults()
    {
        UnityEngine.PlayerPrefs.DeleteKey(OrderPreference);
        UnityEngine.PlayerPrefs.DeleteKey(PinsPreference);
        UnityEngine.PlayerPrefs.DeleteKey(SizePreference);
        UnityEngine.PlayerPrefs.DeleteKey(MaximizedPreference);
        UnityEngine.PlayerPrefs.DeleteKey(PositionXPreference);
        UnityEngine.PlayerPrefs.DeleteKey(PositionYPreference);
        UnityEngine.PlayerPrefs.DeleteKey(CustomWidthPreference);
        UnityEngine.PlayerPrefs.DeleteKey(CustomHeightPreference);
        var chat=Instance;
        ResetChannelColors(chat);
        UnityEngine.PlayerPrefs.Save();
        if(chat==null||chat.root==null) return;
        chat.channelOrder.Clear();
        chat.pinnedTabs.Clear();
        chat.pinnedTabs.Add("all");
        chat.dismissedTabs.Clear();
        // Window size and position fields are reset only for the windowed chat.
        if(chat.windowsChat)
        {
            chat.largeWindow=false;
            chat.maximizedWindow=false;
            chat.hasCustomPosition=false;
            chat.hasCustomSize=false;
            chat.customPosition=default(Vector2);
            chat.customSize=default(Vector2);
            chat.root.EnableInClassList("chat-compact",chat.UsesCompactWindow);
            chat.UpdateResizeButton();
            chat.UpdateMaximizeButton();
            chat.SyncInputRegistration();
            if(!chat.tradeHosted) chat.LayoutChatWindow(chat.CurrentCanvas());
        }
        chat.tabsDirty=true;
        chat.historyRefreshPending=true;
        chat.Refresh();
    }

    /// <summary>
    /// Deletes legacy-prefixed colour keys from the stored set and the colour key of each current
    /// channel. It then saves an empty set and installs it on the instance as loaded.
    /// </summary>
    static void ResetChannelColors(ChatPanelController chat)
    {
        var keys=LoadColorKeys()??new HashSet<string>(StringComparer.Ordinal);
        foreach(string key in keys)
            if(key?.StartsWith(LegacyColorPrefix,StringComparison.Ordinal)==true)
                UnityEngine.PlayerPrefs.DeleteKey(key);
        if(chat!=null&&chat.source!=null)
            foreach(var channel in chat.source.ChatDataList)
                UnityEngine.PlayerPrefs.DeleteKey(ColorKey(channel));
        keys.Clear();
        SaveColorKeys(keys);
        UnityEngine.PlayerPrefs.Save();
        if(chat!=null) {chat.colorKeys=keys;chat.colorKeysLoaded=true;}
    }

    void SavePins()
    {
        // Pins are saved in list order, which is also the order pinned tabs show in.
        UnityEngine.PlayerPrefs.SetString(PinsPreference,JsonUtility.ToJson(new SavedTabs{identities=pinnedTabs.ToList()}));
        UnityEngine.PlayerPrefs.Save();
        tabsDirty=true;
        RefreshPinnedTabs();
    }

    /// <summary>
    /// The "all" tab cannot be unpinned, so it gets no control. Adding a pin also clears any
    /// dismissal. The button name "chat-pin-"+channel name is how RefreshPinnedTabs finds it again.
    /// </summary>
    void AddPinControl(VisualElement slot,string identity,string channelName)
    {
        if(identity=="all") return;
        slot.AddToClassList("chat-pin-row");
        bool pinned=pinnedTabs.Contains(identity);
        var pin=new Button(()=>{
            if(pinnedTabs.Contains(identity)) pinnedTabs.Remove(identity);
            else {pinnedTabs.Add(identity);dismissedTabs.Remove(identity);}
            SavePins();ShowPicker("channels");
        }){name="chat-pin-"+channelName};
        pin.text=pinned?L("ui.chat.tab.remove","Remove"):L("ui.chat.tab.add","Add");
        pin.tooltip=pinned?L("ui.chat.tab.remove.hint","Remove tab"):L("ui.chat.tab.add.hint","Add tab");
        Decorate(pin);pin.AddToClassList("chat-pin-control");slot.Add(pin);
    }

    void RefreshPinnedTabs()
    {
        if(tabItems==null) return;
        // While the channel picker is open, its Add/Remove buttons are relabelled to match the
        // current pins.
        if(pickerMode=="channels")
            foreach(IRC_UI.ChatChannels channel in source.ChatDataList)
            {
                var pin=root.Q<Button>("chat-pin-"+channel.irc_chan);
                if(pin==null) continue;
                bool pinned=pinnedTabs.Contains(TabIdentity(channel));
                pin.text=pinned?L("ui.chat.tab.remove","Remove"):L("ui.chat.tab.add","Add");
                pin.tooltip=pinned?L("ui.chat.tab.remove.hint","Remove tab"):L("ui.chat.tab.add.hint","Add tab");
            }
        var conversations=OrderedChannels();
        bool tabsChanged=tabInputs.Count!=conversations.Count;
        for(int i=0;i<conversations.Count;i++)
        {
            IRC_UI.ChatChannels channel=conversations[i];
            // The id string is reused when the same channel object keeps its IRC name and type,
            // which saves rebuilding it.
            var previous=i<tabInputs.Count?tabInputs[i]:default(TabInput);
            string id=ReferenceEquals(previous.channel,channel)&&previous.irc==channel.irc_chan
                &&previous.type==channel.chan_type?previous.id:TabIdentity(channel);
            int unread=Unread(channel);
            // A dismissal stores the unread count at the moment of dismissal. For example, a tab
            // dismissed at 3 whose messages are read down to 0 stores 0. One new message makes 1 >
            // 0, so the dismissal is removed and the tab returns.
            if(dismissedTabs.TryGetValue(id,out int reads))
            {
                if(unread>reads) dismissedTabs.Remove(id);
                else if(unread<reads) dismissedTabs[id]=unread;
            }
            bool pinned=pinnedTabs.Contains(id);
            bool dismissed=dismissedTabs.ContainsKey(id);
            // Any change in the fields the tabs display marks the strip as changed.
            if(!ReferenceEquals(previous.channel,channel)||previous.irc!=channel.irc_chan||previous.name!=channel.user_chan
                ||previous.type!=channel.chan_type||previous.unread!=unread||previous.pinned!=pinned||previous.dismissed!=dismissed)
                tabsChanged=true;
            var input=new TabInput{channel=channel,irc=channel.irc_chan,name=channel.user_chan,type=channel.chan_type,id=id,
                unread=unread,pinned=pinned,dismissed=dismissed};
            if(i<tabInputs.Count) tabInputs[i]=input;
            else tabInputs.Add(input);
        }
        if(tabInputs.Count>conversations.Count) tabInputs.RemoveRange(conversations.Count,tabInputs.Count-conversations.Count);
        // Pinned tabs come first in conversation order, followed by whispers that are neither
        // pinned nor dismissed.
        if(tabsChanged)
        {
            availableTabs.Clear();
            foreach(var input in tabInputs) if(input.pinned) availableTabs.Add((input.id,input.channel));
            foreach(var input in tabInputs) if(input.type==IRC_UI.channel_type.whisp&&!input.pinned&&!input.dismissed)
                    availableTabs.Add((input.id,input.channel));
        }
        float width=tabStrip.resolvedStyle.width;
        float fontSize=tabStrip.resolvedStyle.fontSize;
        // Capacity is (width - 264) / 224, rounded down and at least 1. A width of 1000 gives
        // floor(736 / 224) = 3. A NaN width, before layout, gives 1.
        int baseCapacity=float.IsNaN(width)?1:Mathf.Max(1,Mathf.FloorToInt((width-264f)/224f));
        int visible=Mathf.Clamp(availableTabs.Count,1,baseCapacity);
        string addText=addChannelTab.text;
        var current=source.FetchActiveChannel();
        // Returns early when every input matches the last build. A zero font size means styles are
        // not resolved yet, so it forces a rebuild.
        if(fontSize>0f&&!tabsDirty&&!tabsChanged&&tabsLanguage==language&&tabsPage==tabPage&&tabsBaseCapacity==baseCapacity
            &&Mathf.Approximately(tabsFontSize,fontSize)&&tabsAllChannels==allChannels
            &&tabsTradeHosted==tradeHosted&&SameWidth(width)&&tabsAddChannelText==addText
            &&ReferenceEquals(tabsCurrent,current))
            return;
        // Tabs are dropped until each of the visible + 1 slots (one is the All tab) fits the
        // widest label. Pager width is reserved only when tabs overflow.
        if(visible>1)
        {
            var labelWidth=WidestTabLabels();
            float available=width-TabButtonWidth(addChannelTab);
            float pager=TabButtonWidth(previousTabPage)+TabButtonWidth(nextTabPage);
            float required=TabLabelFrame+Mathf.Max(labelWidth.all,labelWidth.channel+TabRemoveButton);
            while(visible>1)
            {
                float usable=availableTabs.Count>visible?available-pager:available;
                if(usable/(visible+1)>=required) break;
                visible--;
            }
        }
        // For example, 5 tabs with 2 visible give 3 pages.
        int pages=Mathf.Max(1,Mathf.CeilToInt((float)availableTabs.Count/visible));

        // Finds the active channel's slot, but only when the strip is not in all-channels mode.
        int pinnedIndex=-1;
        if(!allChannels)
            for(int i=0;i<availableTabs.Count;i++)
                if(ReferenceEquals(availableTabs[i].channel,current)) {pinnedIndex=i;break;}
        int selectedPage=pinnedIndex<0?-1:pinnedIndex/visible;
        bool selectionChanged=tabsAllChannels!=allChannels||!ReferenceEquals(tabsCurrent,current);
        // Jumps to the selection's page when the selection changed. It also jumps when the
        // selected tab moved to another page while the user still sat on its old page, so manual
        // paging elsewhere is kept.
        if(selectedPage>=0
            &&(selectionChanged||selectedPage!=tabsSelectionPage&&tabPage==tabsPage&&tabsPage==tabsSelectionPage))
            tabPage=selectedPage;
        // Clamping covers pages that vanished after tabs were removed.
        tabPage=Mathf.Clamp(tabPage,0,pages-1);
        tabsSelectionPage=selectedPage;
        tabsDirty=false;
        tabsLanguage=language;tabsPage=tabPage;tabsBaseCapacity=baseCapacity;tabsFontSize=fontSize;tabsWidth=width;
        tabsAllChannels=allChannels;tabsTradeHosted=tradeHosted;tabsCurrent=current;tabsAddChannelText=addText;
        tabItems.Clear();
        previousTabPage.style.display=nextTabPage.style.display=pages>1?DisplayStyle.Flex:DisplayStyle.None;
        previousTabPage.SetEnabled(tabPage>0);nextTabPage.SetEnabled(tabPage<pages-1);
        int start=tabPage*visible;
        int end=Mathf.Min(availableTabs.Count,start+visible);
        // Starting at start - 1 puts the "All" slot at the front of every page, as index < start.
        for(int index=start-1;index<end;index++)
        {
            IRC_UI.ChatChannels channel=index<start?null:availableTabs[index].channel;
            string id=index<start?"all":availableTabs[index].identity;
            string safeName=channel==null?"all":channel.irc_chan;
            var slot=new VisualElement();slot.AddToClassList("chat-tab-slot");
            var pick=new Button(()=>
            {
                if(id=="all") SelectAll();
                else
                {
                    // The channel is looked up by identity at click time, since the list may have
                    // changed after the button was built.
                    IRC_UI.ChatChannels next=source.ChatDataList.FirstOrDefault(c=>TabIdentity(c)==id);
                    if(next!=null) SelectChannel(next);
                }
            }){name="chat-tab-"+safeName};
            pick.text=channel==null?AllTabText()
                :channel.user_chan+(Unread(channel)>0?" ("+Unread(channel)+")":"");
            Decorate(pick);pick.AddToClassList("chat-tab-select");
            pick.EnableInClassList("selected",channel==null?allChannels:(!allChannels&&ReferenceEquals(current,channel)));
            pick.tooltip=pick.text;slot.Add(pick);
            if(channel==null) tabItems.Add(slot);
            else
            {
                // Removing a tab unpins it and records the current unread count as its dismissal
                // baseline. A long press does the same.
                Action removeTab=()=>{
                    pinnedTabs.Remove(id);dismissedTabs[id]=Unread(channel);SavePins();};
                pick.AddManipulator(new LLLongPress(_=>removeTab(),true));
                var remove=new Button(removeTab){name="chat-tab-remove-"+safeName};
                remove.text="×";remove.tooltip=L("ui.chat.tab.remove.hint","Remove tab");
                Func<(string,string)> hint=()=>(channel.user_chan,L("ui.chat.tab.remove.hint","Remove tab"));
                remove.RegisterCallback<PointerEnterEvent>(e=>
                {
                    // The custom tooltip is shown only for mouse pointers. tooltipText holds this
                    // delegate, so leaving or detaching hides only this tooltip.
                    if(e.pointerType!=PointerType.mouse) return;
                    tooltipAnchor=remove.worldBound;
                    var tip=hint();
                    ShowTooltip(tip.Item1,tip.Item2);
                    tooltipText=hint;
                });
                remove.RegisterCallback<PointerLeaveEvent>(_=>{if(tooltipText==hint) HideTooltip();});
                remove.RegisterCallback<DetachFromPanelEvent>(_=>{if(tooltipText==hint) HideTooltip();});
                Decorate(remove);remove.AddToClassList("chat-tab-remove");slot.Add(remove);
                tabItems.Add(slot);
            }
        }
    }

    public bool IsTradeHosted{get{return tradeHosted;}}

    public void SetTradeHost(Rect pixels,bool visible)
    {
        // Uses the cached viewport and safe area, or falls back to Screen when none is known yet.
        var viewport=viewportInputs.Item1;
        var safe=viewportInputs.Item2;
        if(viewport.x<=0||viewport.y<=0)
        {
            viewport=new Vector2(Screen.width,Screen.height);
            safe=Screen.safeArea;
        }
        SetTradeHostForViewport(pixels,visible,viewport,safe);
    }

    /// <summary>Positions the docked chat in the trade overlay.</summary>
    public void SetTradeHostForViewport(Rect pixels,bool visible,Vector2 viewport,Rect safe)
    {
        // The first call enters hosted mode. It remembers whether the chat was shown and hides the
        // front element. It moves the catalog, picker and player overlay into the window, which
        // clips them, and keeps the catalog's old parent.
        if(!tradeHosted)
        {
            beforeTradeShown=shown;
            tradeHosted=true;
            tradeHostApplied=false;
            root.AddToClassList("chat-trade");
            root.RemoveFromClassList("chat-compact");
            front.style.display=DisplayStyle.None;shownFrontVisibilityValid=false;
            window.pickingMode=PickingMode.Ignore;
            input.style.marginRight=sendButton.style.minWidth;
            if(windowsChat) window.style.bottom=StyleKeyword.Auto;
            window.style.overflow=Overflow.Hidden;
            tradePopupParent=catalog.parent;
            window.Add(catalog);
            window.Add(root.Q("chat-picker"));
            window.Add(root.Q("chat-player-overlay"));
            PanelWindowSizing.SetHosted(window,true);
        }
        tradeHostViewport=viewport;
        tradeHostSafeArea=safe;
        tradePixels=pixels;
        // The chat counts as visible only if requested and the rectangle has positive size.
        tradeVisible=visible&&tradePixels.width>0&&tradePixels.height>0;
        // Hiding comes before the styles are applied, and opening after, so the chat opens in its
        // new layout.
        if(!tradeVisible&&shown) Hide();
        UpdateHostedViewport(tradeKeyboardCover);
        ApplyTradeHost();
        if(tradeVisible&&!shown) OpenCore();
    }

    void UpdateHostedViewport(float cover)
    {
        // Keyboard cover counts only while the overlay is visible.
        tradeKeyboardCover=tradeVisible?cover:0f;
        SetViewport(tradeHostViewport,WithKeyboardCover(tradeHostSafeArea,tradeKeyboardCover));
    }

    static Rect WithKeyboardCover(Rect safe,float cover)
    {
        // The safe area's yMin is raised to the cover and clamped inside it. A safe range 0–800
        // with cover 300 becomes 300–800, and with cover 900 becomes 800–800.
        if(cover>0f) safe.yMin=Mathf.Clamp(cover,safe.yMin,safe.yMax);
        return safe;
    }

    void OnSendGeometryChanged(GeometryChangedEvent evt)
    {
        if(tradeHosted) ReserveTradeSendWidth(evt.newRect.width);
    }

    void ReserveTradeSendWidth(float width)
    {
        // The margin is written only when it changes, so equal widths cause no style update.
        if(width>0f&&input.style.marginRight.value.value!=width)
            input.style.marginRight=width;
    }

    void ApplyTradeHost()
    {
        // Needs hosted mode, a root and panel settings, and a positive scale to convert pixels.
        if(!tradeHosted||root==null||document==null||document.panelSettings==null) return;
        float scale=document.panelSettings.scale;
        if(!(scale>0f)) return;
        if(!(tradePixels.width>0f)||!(tradePixels.height>0f))
        {
            // An empty rectangle stops the window from taking pointer input and forces a full
            // reapply later.
            if(tradeHostApplied) window.pickingMode=PickingMode.Ignore;
            tradeHostApplied=false;
            return;
        }

        var screenSafe=viewportInputs.Item2;
        // Screen.safeArea is measured from the bottom, so its top edge is flipped against the
        // viewport height. A height of 2000 with yMax 1950 gives yMin 50.
        var viewportSafe=new Rect(screenSafe.xMin,viewportInputs.Item1.y-screenSafe.yMax,screenSafe.width,screenSafe.height);
        var inputs=(tradePixels,viewportSafe,scale,phone,tradeVisible);
        // Skips the work when the same inputs were already applied.
        if(tradeHostApplied&&tradeHostInputs==inputs) return;
        var clipped=tradePixels;
        // On phones the rectangle is clipped vertically to the safe area.
        if(phone)
        {
            clipped.yMin=Mathf.Max(clipped.yMin,viewportSafe.yMin);
            clipped.yMax=Mathf.Min(clipped.yMax,viewportSafe.yMax);
        }
        // Pixels become panel units relative to the safe origin. x 300, safe xMin 100 and scale 2
        // give 100.
        WriteTradeHostStyles(clipped.x/scale-viewportSafe.xMin/scale,
            clipped.y/scale-viewportSafe.yMin/scale,
            clipped.width/scale,Mathf.Max(0f,clipped.height)/scale,
            tradeVisible&&clipped.height>0f);
        tradeHostInputs=inputs;
        tradeHostApplied=true;
    }
}
