/*
 * Shows the signed-in player's strikes in a window that pages through them two at a time. Callers
 * drive it with Loading() before a fetch and Receive(json) after it; both reset the snapshot and
 * state and then call Render. Render picks the visible elements and then refreshes every localized
 * binding. Each binding lambda reads _snapshot, _page and _state when it runs, so the prebuilt row
 * labels show the current page. Dispose detaches the stored button delegates and event callbacks.
 */
using UnityEngine;
using UnityEngine.UIElements;
using Assets.SimpleLocalization;

public sealed class StrikesView : System.IDisposable
{
    public VisualElement Root { get; }
    /// <summary>
    /// The page count in PageCount divides by a literal 2, so that figure has to change along with
    /// this constant.
    /// </summary>
    const int PAGE_SIZE = 2;
    /// <summary>
    /// Every key gets the "ui.strikes." prefix; for example, Text("next", "Next") looks up
    /// "ui.strikes.next" and falls back to "Next".
    /// </summary>
    static public string Text(string id, string fallback) { return ArmoryLocalizationHelper.LocalizeWithFallback("ui.strikes." + id, fallback); }
    readonly VisualElement[] _rows = new VisualElement[PAGE_SIZE];
    MyStrikesSnapshot _snapshot;
    /// <summary>
    /// This holds "loading", "error" or "empty". The same value is also the localization key for
    /// the state label.
    /// </summary>
    string _state = "loading";
    int _page;
    readonly LocalizedVisualTree _localization;
    readonly System.Action _close, _refresh, _previous, _next;
    /// <summary>
    /// Rounds half the strike count up, with a minimum of one page: 0 strikes gives 1 page, 4 give
    /// 2 and 5 give 3.
    /// </summary>
    int PageCount()  { return Mathf.Max(1, ((_snapshot != null ? _snapshot.strikes.Length : 0) + 1) / 2); }
    public StrikesView(VisualElement document, System.Action close, System.Action refresh)
    {
        Root=document.Q("my-strikes");
        // RefreshTooltips goes to the localization tree because the tooltips are set directly
        // rather than through Bind.
        _localization=new(Root,RefreshTooltips);
        _localization.Bind(Root.Q<Label>("strikes-title"),()=>Text("title","My strikes"));
        PanelWindowSizing.HeaderIdentity(Root.Q<Label>("strikes-title"),"Configurations");
        _close=close;
        _refresh=refresh;
        // The lambdas are stored in fields so that Dispose can unsubscribe the same delegate
        // instances that BindButton attached.
        _previous=()=>{_page--;Render();};
        _next=()=>{_page++;Render();};
        Root.Q<Button>("strikes-close").clicked+=_close;InventoryPresentation.BindFlowClose(Root.Q<Button>("strikes-close"));
        Root.Q<Button>("strikes-refresh").clicked+=_refresh;
        list_of_resourcesDB atlas=list_of_resourcesDB.instance;
        AtlasIcon.SetImage(Root.Q<Image>("strikes-refresh-icon"),atlas?.getCachedSpriteFromUi2Atlas("refresh"));
        AtlasIcon.SetImage(Root.Q<Image>("strikes-empty-icon"),atlas?.getCachedSpriteFromUi2Atlas("inventory_pilot_check"));
        BindButton("strikes-previous","previous","Previous",_previous);
        BindButton("strikes-next","next","Next",_next);
        // The label is empty until a snapshot arrives. It shows the active count next to the total
        // number of rows.
        _localization.Bind(Root.Q<Label>("strikes-summary"),()=>_snapshot==null?"":string.Format(Text("summary","Active strikes: {0} · Incidents: {1}"),_snapshot.active_count,_snapshot.strikes.Length));
        // The fallback text depends on the state; any state other than loading or error reads as
        // having no strikes.
        _localization.Bind(Root.Q<Label>("strikes-state"),()=>Text(_state,_state=="loading"?"Loading strikes…":_state=="error"?"Could not load strikes. Select Refresh.":"You have no strikes."));
        // Shows a one-based position, so _page 0 of 3 pages reads "1 / 3".
        _localization.Bind(Root.Q<Label>("strikes-page"),()=>((_page+1)+" / "+PageCount()));
        // The row elements are built once. Page changes only rebind their text through Row(slot).
        for(int i=0;i<PAGE_SIZE;i++)AddRow(i);
        // Stops pointer, click and key events at Root so they don't propagate further.
        Root.RegisterCallback<PointerDownEvent>(StopPropagation);Root.RegisterCallback<PointerUpEvent>(StopPropagation);Root.RegisterCallback<ClickEvent>(StopPropagation);Root.RegisterCallback<KeyDownEvent>(StopPropagation);
        Render();
    }
    void RefreshTooltips(){Root.Q<Button>("strikes-close").tooltip=Text("close","Close");Root.Q<Button>("strikes-refresh").tooltip=Text("refresh","Refresh");}
    void BindButton(string name,string key,string fallback,System.Action action){var button=Root.Q<Button>(name);button.clicked+=action;_localization.Bind(button,()=>Text(key,fallback));}
    void AddRow(int slot)
    {
        // Builds a row as a heading (status and count), then a date block (issued, expiry,
        // revoked), then a vertically scrolling reason label.
        var row=new VisualElement{name="strikes-row-"+slot};row.AddToClassList("gq-data-row");row.AddToClassList("strikes-row");
        var heading=new VisualElement();heading.AddToClassList("strikes-row-heading");row.Add(heading);
        AddLabel(heading,slot,"status");AddLabel(heading,slot,"count");
        var dates=new VisualElement();dates.AddToClassList("strikes-dates");row.Add(dates);
        foreach(string field in new[]{"issued","expiry","revoked"})AddLabel(dates,slot,field);
        var reason=new ScrollView(ScrollViewMode.Vertical){name=RowName(slot,"reason-scroll"),horizontalScrollerVisibility=ScrollerVisibility.Hidden,verticalScrollerVisibility=ScrollerVisibility.Auto};reason.AddToClassList("strikes-reason-scroll");reason.AddToClassList("ll-scroll-v3-body");AddLabel(reason,slot,"reason").AddToClassList("strikes-reason");
        row.Add(reason);
        Root.Q("strikes-details").Add(row);
        _rows[slot]=row;
    }
    Label AddLabel(VisualElement parent,int slot,string field)
    {
        var label=new Label{name=RowName(slot,field),enableRichText=false,pickingMode=PickingMode.Ignore};
        parent.Add(label);
        // The caption closure calls Row(slot) each time the binding refreshes, so the same label
        // follows whichever strike now occupies this slot.
        _localization.Bind(label,()=>Caption(Row(slot),field));
        return label;
    }
    static string RowName(int slot,string field) { return "strikes-row-"+slot+"-"+field; }
    /// <summary>
    /// Maps a slot on the current page to a snapshot index: page 1, slot 1 gives index 3. It
    /// returns null when there is no snapshot or the index is past the end.
    /// </summary>
    MyStrikeRow Row(int slot)
    {
        int index=_page*PAGE_SIZE+slot;
        return _snapshot==null || index>=_snapshot.strikes.Length ? null : _snapshot.strikes[index];
    }
    string Caption(MyStrikeRow row,string field)
    {
        if(row==null)return "";
        // Status is computed against the snapshot's server time, and the resulting string is also
        // the localization key.
        if(field=="status"){string status=row.Status(_snapshot.server_utc);return Text(status,status=="revoked"?"Revoked":status=="expired"?"Expired":"Active");}
        if(field=="reason")return row.public_reason ?? "";
        if(field=="count")return string.Format(Text("count","Strikes: {0}"),row.count);
        if(field=="issued")return string.Format(Text("issued","Date: {0}"),Utc(row.issued_at));
        if(field=="expiry")return row.permanent ? Text("permanent","Permanent") : string.Format(Text("expiry","Expiry: {0}"),Utc(row.expires_at));
        // Every field not matched above falls through to this case; the "revoked" field gets text
        // only when revoked_at is set.
        return string.IsNullOrEmpty(row.revoked_at) ? "" : string.Format(Text("revokedAt","Revoked: {0}"),Utc(row.revoked_at));
    }
    /// <summary>
    /// Turns an ISO-style timestamp such as "dateThh:mm:ssZ" into "date hh:mm:ss UTC". A null or
    /// empty value becomes an em dash.
    /// </summary>
    static string Utc(string value){return string.IsNullOrEmpty(value)?"—":value.Replace("T"," ").Replace("Z"," UTC");}
    public void Loading() { _snapshot=null;_state="loading";Render(); }
    /// <summary>
    /// A JSON string that fails to parse leaves a null snapshot and the "error" state. Otherwise
    /// the state is "empty", and that text only shows when no row is visible.
    /// </summary>
    public void Receive(string json) { _snapshot=MyStrikesSnapshot.Read(json);_state=_snapshot==null?"error":"empty";Render(); }
    void Render()
    {
        // Clamps only once data exists, so a refreshed, shorter list cannot leave the view past
        // its last page. While loading, _page is left as it was.
        if(_snapshot!=null)_page=Mathf.Clamp(_page,0,PageCount()-1);
        bool hasRows=Row(0)!=null;
        Root.Q("strikes-window").EnableInClassList("strikes-window--empty",!hasRows);
        Visible(Root.Q("strikes-empty"),!hasRows);
        // The empty icon appears only for a loaded snapshot with no rows, and stays hidden while
        // loading or after an error.
        Visible(Root.Q("strikes-empty-icon"),_snapshot!=null && !hasRows);
        Visible(Root.Q("strikes-details"),hasRows);Visible(Root.Q("strikes-pages"),PageCount()>1);
        Root.Q<Button>("strikes-previous").SetEnabled(_page>0);Root.Q<Button>("strikes-next").SetEnabled(_page+1<PageCount());
        // Refresh is disabled while a request is pending, which blocks repeated fetches.
        Root.Q<Button>("strikes-refresh").SetEnabled(_state!="loading");
        // Each render hides unused slots, hides the revoked line when there's no revoke time and
        // scrolls the reason back to the top, so a new page never opens mid-text.
        for(int i=0;i<PAGE_SIZE;i++){Visible(_rows[i],Row(i)!=null);Visible(_rows[i].Q(RowName(i,"revoked")),!string.IsNullOrEmpty(Row(i)?.revoked_at));_rows[i].Q<ScrollView>(RowName(i,"reason-scroll")).scrollOffset=Vector2.zero;}
        _localization.Refresh();
    }
    static void Visible(VisualElement element,bool show){element.style.display=show?DisplayStyle.Flex:DisplayStyle.None;}
    public void SetViewport(Vector2 pixels,Rect safe,float scale)
    {
        Root.style.left=0;Root.style.right=0;Root.style.top=0;Root.style.bottom=0;
        // Padding is 32 units plus the safe-area inset converted from pixels by the scale. With
        // scale 2 and safe.xMin 80, the left padding is 32 + 40 = 72.
        Root.style.paddingLeft=32+safe.xMin/scale;Root.style.paddingRight=32+(pixels.x-safe.xMax)/scale;
        // The safe-area rect has its origin at the bottom, so the top inset is the screen height
        // minus safe.yMax.
        Root.style.paddingTop=32+(pixels.y-safe.yMax)/scale;Root.style.paddingBottom=32+safe.yMin/scale;
        float touch=UiScale.TouchFloor(scale);
        foreach(var button in new[]{"previous","next","refresh"}){var element=Root.Q<Button>("strikes-"+button);element.style.minWidth=element.style.minHeight=touch;}
        // Unlike the other two buttons, refresh is forced to a square exactly the touch size.
        Root.Q<Button>("strikes-refresh").style.width=Root.Q<Button>("strikes-refresh").style.height=touch;
        // Fonts grow as scale × TextFactor shrinks. For example, with a product of 0.5, the title
        // gets max(28, 40) = 40 and other labels get max(20, 32) = 32.
        foreach(var label in Root.Query<Label>().ToList())MenuTextStyles.SetFontSize(label,label.name=="strikes-title"?Mathf.Max(28f,20f/(scale*UiScale.TextFactor)):Mathf.Max(20f,16f/(scale*UiScale.TextFactor)));
        foreach(var button in new[]{"previous","next"})MenuTextStyles.SetFontSize(Root.Q<Button>("strikes-"+button),Mathf.Max(18f,16f/(scale*UiScale.TextFactor)));
    }
    static void StopPropagation(EventBase evt){evt.StopPropagation();}
    public void Dispose()
    {
        Root.Q<Button>("strikes-close").clicked-=_close;
        Root.Q<Button>("strikes-refresh").clicked-=_refresh;
        Root.Q<Button>("strikes-previous").clicked-=_previous;
        Root.Q<Button>("strikes-next").clicked-=_next;
        Root.UnregisterCallback<PointerDownEvent>(StopPropagation);Root.UnregisterCallback<PointerUpEvent>(StopPropagation);Root.UnregisterCallback<ClickEvent>(StopPropagation);Root.UnregisterCallback<KeyDownEvent>(StopPropagation);
        _localization.Dispose();
    }
}
