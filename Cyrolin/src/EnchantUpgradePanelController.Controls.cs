/*
 * Builds, binds and tears down the UI Toolkit controls of the enchant, upgrade and smithing panel,
 * opens it for an owner and applies server outcomes to it. OpenService gets the owner's
 * controller, binds it to its document, sets mode and selection state, subscribes to inventory and
 * slot-view events, then shows and refreshes the panel. Bind rebuilds the element tree only when
 * the root element changes, releasing old callbacks and references first; BuildControls and then
 * CompleteControls create every element and leave the root hidden. Result and NothingHappened
 * clear the pending request when the reply matches it, then refresh. LayoutConfirmControls sizes
 * the close and action buttons to the touch size reported by InventoryPresentation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assets.SimpleLocalization;
using UnityEngine;
using UnityEngine.UIElements;

public sealed partial class EnchantUpgradePanelController : MonoBehaviour
{
    private static bool OpenService(ObjectHelper owner,bool itemUpgrade,InventoryItem bagKit)
    {
        var c=Ensure(owner);
        if(c==null)return false;
        c.Bind(c.document,owner);
        // Refuses while a confirmation is open, and, for a bag-kit open, while any work is busy or
        // SmithKits is false.
        if(c.confirming||(bagKit!=null&&(c.AnyBusy||!c.SmithKits)))return false;
        // The registered flag keeps the window from registering with EventSystemManager more than
        // once.
        if(!c.registered&&EventSystemManager.Instance!=null){EventSystemManager.Instance.RegisterUIWindow();c.registered=true;}
        // When idle, the mode comes from the caller and the selection and messages are cleared;
        // while busy, the mode follows the pending request so the in-flight work stays shown.
        if(!c.busy){c.upgrade=itemUpgrade;c.material=c.target=null;c.localization.Bind(c.outcome,()=>"");c.localization.Bind(c.notice,()=>"");}else c.upgrade=c.pending.Upgrade;
        c.smith=!c.busy&&c.smithPending!=null;
        // With no smith request pending, the forge flags are cleared; when idle, the kit uid is
        // recorded (0 for no kit), and an upgrade opened from a kit switches to smith mode with
        // that kit's action preselected.
        if(c.smithPending==null){c.atForge=false;c.smithMaking=false;if(!c.busy){c.fromBagKit=bagKit!=null;c.smithKitUid=bagKit==null?0:bagKit.itemUniqueID;if(bagKit!=null&&itemUpgrade){c.smith=true;c.smithChosen=SmithingRules.KitActionOf(bagKit.itemID);}}}
        // Removing before adding means repeated opens leave one handler from this controller on
        // each event.
        Inventory.ListsChanged-=c.Refresh;
        Inventory.ListsChanged+=c.Refresh;
        ItemsUiFlags.DetailedSlotsChanged-=c.OnSlotViewChanged;
        ItemsUiFlags.DetailedSlotsChanged+=c.OnSlotViewChanged;
        c.UpdateTutorialOrder();
        c.shown=true;
        c.root.style.display=DisplayStyle.Flex;
        c.ShowWork();
        c.viewWidth=0;
        c.UpdateViewport();
        c.Refresh();
        return true;
    }

    /// <summary>
    /// Ignored when there is no pending request, the pending request is an upgrade, a send is in
    /// flight, the request belongs to another player inventory, the kinds differ, or a nonzero
    /// itemUid differs from the request's target.
    /// </summary>
    public static void Result(ObjectHelper owner,bool itemUpgrade,bool success,int itemUid)
    {
        EnchantUpgradePanelController c;
        if(owner==null||!Owners.TryGetValue(owner,out c)||c==null)return;
        var r=c.pending;
        if(r==null||r.Upgrade||c.sending!=null||r.Player!=owner.Inventory.PlayerInventory||r.Upgrade!=itemUpgrade||itemUid!=0&&itemUid!=r.TargetUid)return;
        c.pending=null;
        c.localization.Bind(c.notice,()=>"");
        var bag=owner.Inventory.InventoryList;
        // A zero itemUid falls back to the request's target; for example itemUid 0 with TargetUid
        // 5 reselects item 5.
        int keep=itemUid!=0?itemUid:r.TargetUid;
        c.material=null;
        // Find returns null when the item is no longer in the bag, and the view step below is then
        // skipped.
        c.target=bag.Find(i=>i.itemUniqueID==keep);
        c.localization.Bind(c.outcome,()=>success
            ?Plain(LocalizationManager.Localize("ui.success.success"))
            :Plain(LocalizationManager.Localize(itemUpgrade?"ui.upgrade.failed":"ui.ench-trans.result.fail")));
        c.outcome.EnableInClassList("eu-good",success);
        c.outcome.EnableInClassList("eu-bad",!success);
        c.Refresh();
        // A successful result opens the surviving target in the viewer, but only while the panel
        // is shown.
        if(success&&c.shown&&c.target!=null)c.View(c.target,true);
    }
    /// <summary>
    /// Same matching as Result without the kind or uid checks; it reports a neutral outcome with
    /// both colour classes removed.
    /// </summary>
    public static void NothingHappened(ObjectHelper owner)
    {
        EnchantUpgradePanelController c;
        if(owner==null||!Owners.TryGetValue(owner,out c)||c==null)return;
        var r=c.pending;
        if(r==null||r.Upgrade||c.sending!=null||r.Player!=owner.Inventory.PlayerInventory)return;
        c.pending=null;
        c.localization.Bind(c.notice,()=>"");
        c.localization.Bind(c.outcome,()=>T("ui.ench-trans.result.nothing","Nothing happened."));
        c.outcome.EnableInClassList("eu-good",false);
        c.outcome.EnableInClassList("eu-bad",false);
        c.Refresh();
    }

    public void Bind(UIDocument host,ObjectHelper owner)
    {
        var rootNext=host.rootVisualElement.Q<VisualElement>("eu-root");
        // Binding again to the same built root does nothing, so OpenService can call Bind on every
        // open.
        if(root==rootNext&&root!=null)return;
        ReleaseControls();
        // The sorting order is captured before document and settings are overwritten, and only
        // when either of them changes.
        if(document!=host||settings!=host.panelSettings)normalSortingOrder=host.panelSettings.sortingOrder;
        helper=owner;
        // The static Owners map is how Result and NothingHappened find this controller from an
        // owner.
        Owners[owner]=this;
        document=host;
        settings=host.panelSettings;
        // The document root ignores picking, so presses outside the panel's own elements fall
        // through.
        document.rootVisualElement.pickingMode=PickingMode.Ignore;
        root=rootNext;
        viewWidth=viewHeight=0;viewScale=0;viewSafe=new Rect();viewPhone=false;
        BuildControls();
    }

    private void BuildControls()
    {
        // Created first because later steps bind labels through it.
        localization=new LocalizedVisualTree(root,RefreshLocalizedText);
        window=Element(root,"eu-window","eu-window");
        var header=Element(window,"eu-header","eu-header");
        title=Label(header,"","eu-title");
        PanelWindowSizing.HeaderIdentity(title,"Crafting");
        // The help topic is chosen when help is opened, so it follows the current smith and
        // upgrade flags.
        PanelWindowSizing.HeaderHelp(title,()=>PanelWindowSizing.OpenHelpTopic(smith?"tutorial_smith":upgrade?"tutorial_upgrade":"tutorial_enchant"));
        BuildSmithTabs(header);
        notice=Label(header,"","eu-notice");
        var close=Button(header,"","eu-close",Close);
        close.tooltip=T("ui.close","Close");
        close.RemoveFromClassList("eu-flat");
        InventoryPresentation.LayoutCloseInPanel(close,-1,KitTouchPixels,false);
        close.style.position=Position.Relative;close.style.marginLeft=24;

        var body=Element(window,"eu-body","eu-body");
        var side=Element(body,"eu-side","eu-side");
        localization.Bind(Label(side,"","eu-heading"),"ui.inventory","Inventory");
        bag=new ScrollView(ScrollViewMode.Vertical){name="eu-bag"};
        bag.AddToClassList("eu-bag");
        bag.horizontalScrollerVisibility=ScrollerVisibility.Hidden;
        side.Add(bag);
        // Items are laid out in the scroll view's content container as wrapping rows.
        grid=bag.contentContainer;
        grid.style.flexShrink=0;grid.style.flexDirection=FlexDirection.Row;grid.style.flexWrap=Wrap.Wrap;grid.style.alignContent=Align.FlexStart;
        empty=Label(side,"","eu-note");empty.name="eu-empty";

        var main=Element(body,"eu-main","eu-main");

        work=Element(main,"eu-work","eu-page");
        var slots=Element(work,"eu-slots","eu-slots");
        // Slot clicks read material and target at click time, not at build time.
        materialSlot=Slot(slots,"eu-slot-material",()=>View(material,true));
        Direction(slots,"eu-direction");
        targetSlot=Slot(slots,"eu-slot-target",()=>View(target,true));
        BuildShardSummary(work);
        info=Label(work,"","eu-info");info.name="eu-info";
        warning=Label(work,"","eu-warning");warning.name="eu-warning";
        outcome=Label(work,"","eu-outcome");outcome.name="eu-outcome";
        reconnectNotice=Label(work,"","eu-reconnect-notice");reconnectNotice.style.display=DisplayStyle.None;localization.Bind(reconnectNotice,"ui.enchantupgrade.transfer_unconfirmed","Transfer unconfirmed.");
        var footer=Element(work,"eu-footer","eu-footer");
        chance=Label(footer,"","eu-chance");chance.name="eu-chance";
        action=Button(footer,"","eu-action",Confirm);
        action.AddToClassList("eu-primary");

        BuildSmithPage(main);

        quickBounds=Element(main,"eu-card-layer","eu-card-layer");
        quickBounds.pickingMode=PickingMode.Ignore;
        // The item card is taken from the existing tree and moved into a layer that ignores
        // picking, stretched to all four edges.
        quickCard=root.Q("Items/Card");
        quickBounds.Add(quickCard);
        quickCard.style.right=quickCard.style.bottom=quickCard.style.top=quickCard.style.left=0;
        quickCard.style.width=StyleKeyword.Auto;
        CompleteControls();
    }

    private void CompleteControls()
    {
        // The quick view needs quickCard, and HideQuick needs the quick view, so this order
        // matters.
        BuildQuickView();
        itemDetails=new ItemDetailsPanel(window);
        // TrickleDown lets the root see each press before the pressed child does.
        root.RegisterCallback<PointerDownEvent>(OnRootPointerDown,TrickleDown.TrickleDown);
        HideQuick();
        BuildConfirm();
        BuildShardDetails();
        bag.contentViewport.RegisterCallback<GeometryChangedEvent>(OnBagGeometryChanged);
        root.RegisterCallback<CustomStyleResolvedEvent>(OnRootStyleResolved);
        // Stays hidden until OpenService sets it to Flex.
        root.style.display=DisplayStyle.None;
    }

    private void BuildQuickView()
    {
        // Offers one action: remove for a slot item, otherwise select, enabled only when nothing
        // is busy or confirming and a bag item is accepted.
        quick=new ItemQuickView(quickCard,null,new ItemQuickContext{
            ReadActions=()=>viewing==null?new List<ItemActionState>():new List<ItemActionState>{
                new ItemActionState(viewingSlot?"remove":"select",Plain(LocalizationManager.Localize(viewingSlot?"ui.remove":"ui.select")),!AnyBusy&&!confirming&&(viewingSlot||Accepts(viewing)))},
            Invoke=id=>{if(viewing==null||AnyBusy||confirming||id!=(viewingSlot?"remove":"select")||(!viewingSlot&&!Accepts(viewing)))return false;DetailAction();return true;},
            OpenInfo=OpenFull,
            FetchItem=id=>helper.ItemDatabase.FetchItemByID(id),
            IsLocked=uid=>helper.Inventory.locked_items_UID.Contains(uid)})
        {Panel=true};
    }

    private void HideQuick()
    {
        // Guard for ReleaseControls, which can run before any quick view exists.
        if(quick==null)return;
        quick.HideCard();
        quickCard.style.display=DisplayStyle.None;
    }

    private void OnSlotViewChanged()
    {
        if(root==null)return;
        LayoutGrid();
        root.Query(className:"eu-slot-tile").ForEach(SizeSlotTile);
    }
    private void OnRootPointerDown(PointerDownEvent evt)
    {
        // A press anywhere outside the open card closes it by returning to the work page.
        if(quick.CardOpen&&evt.target is VisualElement target&&!quickCard.Contains(target))ShowWork();
    }
    private void OnBagGeometryChanged(GeometryChangedEvent evt) { LayoutGrid(); }
    private void OnRootStyleResolved(CustomStyleResolvedEvent evt) { SizeWindow(); }
    private void ReleaseControls()
    {
        localization?.Dispose();localization=null;
        HideQuick();
        quick=null;
        itemDetails?.Dispose();itemDetails=null;
        if(root!=null)
        {
            root.UnregisterCallback<PointerDownEvent>(OnRootPointerDown,TrickleDown.TrickleDown);
            root.UnregisterCallback<CustomStyleResolvedEvent>(OnRootStyleResolved);
            bag?.contentViewport.UnregisterCallback<GeometryChangedEvent>(OnBagGeometryChanged);
            // Clearing clickable drops each button's click handler before the tree is cleared.
            root.Query<Button>().ForEach(button=>button.clickable=null);
            root.style.display=DisplayStyle.None;root.Clear();
        }
        // All element references are nulled so the next Bind rebuilds from scratch.
        root=window=work=grid=materialSlot=targetSlot=confirmLayer=confirmMaterial=null;
        confirmTarget=null;
        quickCard=quickBounds=shardSummary=null;
        shardDetails=null;
        bag=null;action=null;title=notice=reconnectNotice=empty=info=warning=chance=outcome=null;
        confirmTitle=confirmChance=confirmInfo=confirmRisk=confirmOutcome=null;confirmKit=null;confirming=false;viewing=null;
        ReleaseSmithControls();
        listed.Clear();
    }

    private static VisualElement Element(VisualElement parent,string name,string cls)
    {
        var e=new VisualElement{name=name};e.AddToClassList(cls);parent.Add(e);return e;
    }
    private static Label Label(VisualElement parent,string text,string cls)
    {
        // Rich text is off, so markup in item or localized text shows literally.
        var l=new Label(text){enableRichText=false};l.AddToClassList(cls);parent.Add(l);return l;
    }
    private static Button Button(VisualElement parent,string text,string name,Action click)
    {
        // Every button starts flat; close buttons remove eu-flat afterwards.
        var b=new Button(click){text=text,name=name};b.AddToClassList("eu-button");b.AddToClassList("eu-flat");parent.Add(b);return b;
    }
    /// <summary>
    /// The returned button hosts a tile and a caption, name and part text block; these children
    /// ignore picking so presses land on the button.
    /// </summary>
    private VisualElement Slot(VisualElement parent,string name,Action click)
    {
        var b=Button(parent,"",name,click);
        b.AddToClassList("eu-slot");
        var tileHost=Element(b,name+"-tile","eu-slot-tile");
        tileHost.pickingMode=PickingMode.Ignore;
        // The tile is resized whenever its own geometry changes.
        tileHost.RegisterCallback<GeometryChangedEvent>(_=>SizeSlotTile(tileHost));
        var copy=Element(b,name+"-copy","eu-slot-copy");copy.pickingMode=PickingMode.Ignore;
        var caption=Label(copy,"","eu-slot-caption");caption.name=name+"-caption";
        var itemName=Label(copy,"","eu-slot-name");itemName.name=name+"-name";
        var part=Label(copy,"","eu-slot-part");part.name=name+"-part";
        return b;
    }
    private void Direction(VisualElement parent,string name)
    {
        var d=Element(parent,name,"eu-direction");d.pickingMode=PickingMode.Ignore;
        var arrow=Element(d,name+"-arrow","eu-arrow");arrow.pickingMode=PickingMode.Ignore;
        Element(arrow,name+"-line","eu-arrow-line").pickingMode=PickingMode.Ignore;
        Element(arrow,name+"-head","eu-arrow-head").pickingMode=PickingMode.Ignore;
    }
    /// <summary>
    /// Reads settings.scale and localization, so it must run after Bind has set both; the layer
    /// starts hidden.
    /// </summary>
    private void BuildConfirm()
    {
        confirmLayer=Element(window,"eu-confirm","eu-confirm");
        var box=Element(confirmLayer,"eu-confirm-box","eu-confirm-box");
        var h=Element(box,"eu-confirm-header","eu-header");h.AddToClassList("eu-confirm-header");
        confirmTitle=Label(h,"","eu-title");confirmTitle.name="eu-confirm-title";confirmTitle.style.flexGrow=1;
        var close=Button(h,"","eu-confirm-close",CancelConfirm);close.tooltip=T("ui.autogen.Cancel","Cancel");
        close.RemoveFromClassList("eu-flat");
        InventoryPresentation.LayoutClose(close,settings.scale,0,KitTouchPixels);
        close.style.position=Position.Relative;
        var pair=Element(box,"eu-confirm-pair","eu-confirm-pair");
        confirmMaterial=ConfirmCard(pair,"eu-confirm-material");
        Direction(pair,"eu-confirm-direction");
        confirmTarget=ConfirmCard(pair,"eu-confirm-target");
        confirmChance=Label(box,"","eu-chance");confirmChance.name="eu-confirm-chance";
        confirmKit=Button(box,"","eu-confirm-kit",CycleKit);
        confirmKit.style.whiteSpace=WhiteSpace.Normal;
        confirmKit.style.display=DisplayStyle.None;
        confirmInfo=Label(box,"","eu-info");confirmInfo.name="eu-confirm-info";confirmInfo.style.display=DisplayStyle.None;
        confirmRisk=Label(box,"","eu-warning");confirmRisk.name="eu-confirm-risk";
        confirmOutcome=Label(box,"","eu-confirm-outcome");confirmOutcome.name="eu-confirm-outcome";
        var buttons=Element(box,"eu-confirm-buttons","eu-confirm-buttons");
        localization.Bind(SmithButton(buttons,"eu-confirm-cancel",CancelConfirm),"ui.autogen.Cancel","Cancel");
        var accept=SmithButton(buttons,"eu-confirm-accept",AcceptConfirm);
        accept.AddToClassList("ll-btn-main");
        localization.Bind(accept,"ui.confirm","Confirm");
        confirmLayer.style.display=DisplayStyle.None;
    }

    private void LayoutConfirmControls()
    {
        var close=window.Q<Button>("eu-close");
        // A DPI is passed only for phone layouts, with a nonnegative captured value taking
        // priority over Screen.dpi; other layouts pass 0.
        float dpi=viewPhone?(_captureDpi>=0?_captureDpi:Screen.dpi):0;
        float mainSide=InventoryPresentation.LayoutCloseInPanel(close,dpi,KitTouchPixels,false);
        close.style.position=Position.Relative;
        close.style.marginLeft=24;
        // The header is at least the token height and at least the button side; for example a
        // phone token of 48 and a side of 56 gives 56.
        close.parent.style.minHeight=Mathf.Max(Token("--eu-header",viewPhone?48:64),mainSide);
        shardSummary.Query<Button>(null,"eu-shard-balance").ForEach(button=>{
            button.style.minHeight=Mathf.Max(64,mainSide);
            button.style.minWidth=Mathf.Max(120,mainSide);});
        shardSummary.Query<Button>(null,"eu-shard-head").ForEach(
            button=>button.style.minHeight=mainSide);
        if(shardDetails!=null)
        {
            var shardClose=shardDetails.Q<Button>("eu-shard-details-close");
            shardClose.style.minWidth=mainSide;shardClose.style.minHeight=mainSide;
        }
        var cardClose=confirmLayer.Q<Button>("eu-confirm-close");
        var scale=cardClose.parent.worldTransform.lossyScale;
        // The effective scale is the panel scale times the smaller absolute axis of the header's
        // world scale.
        float layoutScale=settings.scale*Mathf.Min(Mathf.Abs(scale.x),Mathf.Abs(scale.y));
        float side=InventoryPresentation.LayoutClose(cardClose,layoutScale,dpi,KitTouchPixels);
        cardClose.style.position=Position.Relative;
        cardClose.parent.style.minHeight=Mathf.Max(Token("--eu-header",viewPhone?48:64),side);
        confirmKit.style.minHeight=side;
        foreach(string actionName in new[]{"eu-confirm-cancel","eu-confirm-accept"})
        {
            var action=confirmLayer.Q<Button>(actionName);
            // Confirm actions are at least the width token (160 on phone, 200 otherwise) and at
            // least the close-button side.
            action.style.minWidth=Mathf.Max(Token("--eu-action-width",viewPhone?160:200),side);
            action.style.minHeight=side;
            // On phone a second size of 16 divided by the scale, rounded up, is passed; a scale of
            // 0.75 gives 22, and other cases pass 0.
            MenuTextStyles.SetFontSize(action,16,viewPhone&&layoutScale>0?Mathf.Ceil(16/layoutScale):0);
        }
    }
}
