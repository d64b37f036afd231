/*
 * Runs one UI Toolkit trade panel per ObjectHelper, kept in a static registry and built on demand
 * under that owner with its own copy of the shared panel settings. Open shows a running trade and
 * Invite shows a timed invitation, using the HUD prompt when HudRuntimeController.Offer takes it.
 * Route carries the view's actions (cancel, confirm, offer, gold) to PlayerInventory after
 * checking them. While the panel is shown, LateUpdate reapplies viewport and state every frame,
 * and cached input tuples skip work that hasn't changed. CloseInternal is the shared teardown path
 * for every close, hide and destroy.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UIElements;
using Cyrolin.UI.Hud;
public sealed class TradePanelController : MonoBehaviour
{
 /// <summary>
 /// One controller per ObjectHelper; Bind replaces any earlier entry and OnDestroy hands the entry
 /// to HelperOwners.Release.
 /// </summary>
 static readonly Dictionary<ObjectHelper,TradePanelController> Owners=new Dictionary<ObjectHelper,TradePanelController>();
 /// <summary>
 /// Seconds between retries of the initial offer request while the server has sent no offer.
 /// </summary>
 const float OfferReplyTimeout=3f;
 ObjectHelper helper;PlayerInventory inventory;UIDocument document;PanelSettings settings;TradePanelView view;
 bool shown,invitation,registered,ownsSettings;
 /// <summary>
 /// While false, the next Refresh or SetViewport pushes values even if the cached tuple matches;
 /// view rebuilds and closes clear them.
 /// </summary>
 bool stateApplied,viewportApplied,offerUnavailableShown;
 /// <summary>
 /// Unscaled time at which Refresh next retries the offer request; null means no countdown is
 /// running.
 /// </summary>
 float? offerUnavailableAt;
 /// <summary>
 /// TradeAnswerClock time at which a pending offer edit was first seen; null while nothing is
 /// pending.
 /// </summary>
 float? editPendingSince;
 (string name,bool own,bool other,int ownGold,int otherGold,long gold,bool edit) stateInputs;
 (int width,int height,bool phone,Rect safe,float scale) viewportInputs;
 /// <summary>
 /// Set only while an invitation is shown and cleared by CloseInternal.
 /// </summary>
 Action acceptInvitation,denyInvitation,expireInvitation;
 Coroutine invitationExpiry;
 public TradePanelView View=>view;public PanelSettings Settings=>settings;public bool IsShown=>shown;
 /// <summary>
 /// A null owner yields null instead of a dictionary lookup.
 /// </summary>
 static TradePanelController Find(ObjectHelper owner)=>owner!=null&&Owners.TryGetValue(owner,out var c)?c:null;
 /// <summary>
 /// A registered controller is reused after its view is checked. Otherwise the owner, the shared
 /// settings and the "TradePanel" asset must all exist. The child "TradeV3" gets its own settings
 /// copy at sorting order 110 and is marked ownsSettings so OnDestroy destroys that copy.
 /// </summary>
 static TradePanelController Ensure(ObjectHelper owner)
 {
  var existing=Find(owner);if(existing!=null){existing.EnsureCurrentView();return existing;}
  var shared=ObjectHelper.FindSharedPanelSettings();var asset=Resources.Load<VisualTreeAsset>("TradePanel");
  if(owner==null||shared==null||asset==null)return null;
  var host=new GameObject("TradeV3");host.transform.SetParent(owner.transform,false);
  var controller=host.AddComponent<TradePanelController>();controller.ownsSettings=true;controller.settings=UiScale.CreateSettings(shared);controller.settings.sortingOrder=110f;
  controller.document=host.AddComponent<UIDocument>();controller.document.panelSettings=controller.settings;controller.document.visualTreeAsset=asset;
  controller.Bind(controller.document,owner);return controller;
 }
 /// <summary>
 /// Settings come from the target document, so an outside caller binding its own document keeps
 /// that document's settings.
 /// </summary>
 public void Bind(UIDocument target,ObjectHelper owner){helper=owner;Owners[owner]=this;document=target;settings=target.panelSettings;EnsureCurrentView();}
 void EnsureCurrentView()
 {
  // The view is kept only while its root is still the document's "trade-root" element, so the view
  // is rebuilt when the tree has been reloaded.
  if(view!=null&&view.Root==document.rootVisualElement.Q("trade-root"))return;
  // CloseInternal uses the view only when shown is true, and shown is false on the first bind,
  // when the view is still null.
  CloseInternal();if(view!=null)view.ChatHostChanged-=UpdateChat;view?.Close();view?.Dispose();stateApplied=viewportApplied=false;settings=document.panelSettings;
  // The root ignores pointer picking, while its child elements can still receive pointer events.
  document.rootVisualElement.pickingMode=PickingMode.Ignore;view=new TradePanelView(document.rootVisualElement,helper,Route);
  // The view calls ReadyOfferRevision when confirming, so it gets the offer revision at that
  // moment.
  view.ChatHostChanged+=UpdateChat;view.BindConfirm(ReadyOfferRevision);view.Close();
 }
 /// <summary>
 /// The registered flag makes this count once per showing and pairs it with the unregister in
 /// CloseInternal.
 /// </summary>
 void Register(){if(!registered&&EventSystemManager.Instance!=null){EventSystemManager.Instance.RegisterUIWindow();registered=true;}}
 /// <summary>
 /// Hides the group and turns off its input without deactivating it; null is ignored.
 /// </summary>
 static void Conceal(CanvasGroup group){if(group!=null){group.alpha=0;group.interactable=false;group.blocksRaycasts=false;}}
 public static bool Open(PlayerInventory player)
 {
  var controller=Ensure(player.GetComponent<PlayerGeneral>().ObjectHelper);if(controller==null)return false;
  // CloseInternal runs first and also unsubscribes ListsChanged, so the subscription here is never
  // doubled. The viewport is applied before the view opens.
  controller.CloseInternal();controller.inventory=player;controller.invitation=false;controller.shown=true;Inventory.ListsChanged+=controller.OnInventoryListsChanged;controller.Register();controller.UpdateViewport();ChatPanelController.Install(controller.helper.IRC_UI);controller.view.Open();controller.RefreshOffers();controller.RefreshBag();controller.Refresh();return true;
 }
 public static bool ShowChat(ObjectHelper owner)
 {
  // Chat is only shown during a running trade, never during an invitation.
  var controller=Find(owner);if(controller==null||!controller.shown||controller.invitation||controller.view==null)return false;
  controller.view.ShowPage("chat");controller.UpdateChat();return true;
 }
 public static void Invite(PlayerInventory player,string name)
 {
  // replied makes Respond act once, whether the HUD, the panel buttons or the expiry answer first.
  var owner=player.GetComponent<PlayerGeneral>().ObjectHelper;bool replied=false;
  // A player who is already trading declines the new request at once.
  if(!string.IsNullOrEmpty(player.TradingWith)){Respond(false);return;}
  // A true result means the HUD shows the prompt for 10 seconds and the panel isn't used.
  if(HudRuntimeController.Offer(owner,"Trade",name,"Wants to trade",10f,()=>Respond(true),()=>Respond(false),"ui.hud.wants.to.trade"))return;
  // Expire closes any panel invitation first. An accept that arrives after another trade has
  // started is sent as a decline.
  void Respond(bool accepted){if(replied)return;replied=true;Expire(owner);if(accepted){if(!string.IsNullOrEmpty(player.TradingWith)){player.CmdDeclineTradeRequest(name);return;}player.OpenTradingPanel(name);player.CmdTradeAccepted(name);}else player.CmdDeclineTradeRequest(name);}
  {
   var controller=Ensure(owner);if(controller==null)return;
   controller.CloseInternal();controller.inventory=player;controller.invitation=true;controller.shown=true;controller.Register();
   controller.acceptInvitation=()=>Respond(true);controller.denyInvitation=()=>Respond(false);
   // view.Open isn't called for invitations, so the root is made visible directly.
   controller.view.Root.style.display=DisplayStyle.Flex;
   controller.view.ShowInvitation(name,()=>controller.InvitationAction(true),()=>controller.InvitationAction(false));
   // CloseInternal invokes this, so any close or timeout marks the invitation as answered and
   // later clicks do nothing.
   controller.expireInvitation=()=>replied=true;
   controller.invitationExpiry=controller.StartCoroutine(controller.ExpireInvitation());controller.UpdateViewport();
  }
 }
 /// <summary>
 /// Matches the 10-second HUD prompt. The handle is cleared before CloseInternal, so CloseInternal
 /// doesn't stop the coroutine that is running.
 /// </summary>
 IEnumerator ExpireInvitation(){yield return new WaitForSeconds(10f);invitationExpiry=null;expireInvitation?.Invoke();CloseInternal();}
 /// <summary>
 /// Clicks that arrive after the panel has closed or switched to a trade are ignored.
 /// </summary>
 void InvitationAction(bool accepted){if(!shown||!invitation)return;var action=accepted?acceptInvitation:denyInvitation;action?.Invoke();}
 /// <summary>
 /// Closes only an invitation and leaves a running trade open.
 /// </summary>
 public static void Expire(ObjectHelper owner){var controller=Find(owner);if(controller!=null&&controller.invitation)controller.CloseInternal();}
 public static void Leave(ObjectHelper owner)=>Find(owner)?.CloseInternal();
 void CloseInternal()
 {
  Inventory.ListsChanged-=OnInventoryListsChanged;
  // This reset runs even when hidden, so the next showing starts from fresh caches and timers.
  offerUnavailableAt=null;offerUnavailableShown=false;editPendingSince=null;stateApplied=viewportApplied=false;
  if(!shown)return;
  // Restores the inventory panel's mode and unlocks hotkeys, only for non-invitation closes where
  // no inventory is set.
  if(!invitation&&inventory==null&&helper!=null)
  {
   var inventoryPanel=helper.Inventory;
   if(inventoryPanel!=null&&inventoryPanel.actionToLoad==Inventory.itemLocation.trading)inventoryPanel.changeInventoryAction(Inventory.itemLocation.inventory);
   helper.are_hotkeys_locked=false;
  }
  // The coroutine is stopped before expireInvitation runs, and the delegates are cleared
  // afterwards.
  if(invitationExpiry!=null)StopCoroutine(invitationExpiry);expireInvitation?.Invoke();invitationExpiry=null;acceptInvitation=denyInvitation=expireInvitation=null;
  shown=invitation=false;view.Close();
  ChatPanelController.Instance?.ReleaseTradeHost();
  if(registered&&EventSystemManager.Instance!=null)EventSystemManager.Instance.UnregisterUIWindow();registered=false;
 }
 public static void RecordOffer(PlayerInventory player,InventoryItem item,bool other)
 {
  var offers=other?player.TradeRemoteItems:player.TradeLocalItems;
  // Duplicate unique IDs and lists that already hold 24 items are dropped silently; with 23
  // offered, one more is added and a 25th is not.
  if(offers.Any(i=>i.itemUniqueID==item.itemUniqueID)||offers.Count>=24)return;
  offers.Add(item);
  var controller=Find(player.GetComponent<PlayerGeneral>().ObjectHelper);
  // The offer lists are updated even when no trade page is shown; only the redraw is skipped.
  if(controller==null||!controller.shown||controller.invitation)return;
  controller.RefreshOffers();controller.RefreshBag();
 }
 public static void RefreshState(PlayerInventory player)=>Find(player.GetComponent<PlayerGeneral>().ObjectHelper)?.Refresh();
 public static void DropLocalOffer(PlayerInventory player,int itemUid)
 {
  if(!DropOffer(player.TradeLocalItems,itemUid))return;
  // The counter never goes below zero.
  if(player.number_of_offered_items>0)player.number_of_offered_items--;
  var controller=Find(player.GetComponent<PlayerGeneral>().ObjectHelper);
  if(controller==null||!controller.shown||controller.invitation)return;
  controller.RefreshOffers();controller.RefreshBag();
 }
 /// <summary>
 /// Removes every entry with that unique ID and returns true if at least one was removed.
 /// </summary>
 public static bool DropOffer(List<InventoryItem> offers,int itemUid)=>offers.RemoveAll(i=>i.itemUniqueID==itemUid)>0;
 public static void ShowOfferFull(ObjectHelper owner)
 {
  var controller=Find(owner);
  // Any shown panel, invitation included, shows the error itself; otherwise the owner's warnings
  // show it.
  if(controller!=null&&controller.shown)controller.view.ShowLocalizedError(OfferFullMessage);
  else owner.NotificationHandler.UpdateLocalizedWarnings(OfferFullMessage);
 }
 /// <summary>
 /// The limit 24 fills {0} in the localized text.
 /// </summary>
 public static string OfferFullMessage()=>string.Format(ArmoryLocalizationHelper.LocalizeWithFallback("ui.trade.full","You can offer up to {0} items per trade."),24);
 void RefreshOffers(){view.SetOffers(inventory.TradeLocalItems,inventory.TradeRemoteItems);inventory.RecordDrawnItems();}
 public static bool RedrawOffer(PlayerInventory player)
 {
  var controller=Find(player.GetComponent<PlayerGeneral>().ObjectHelper);
  if(controller==null||!controller.shown||controller.invitation)return false;
  controller.RefreshOffers();controller.RefreshBag();controller.Refresh();return true;
 }
 /// <summary>
 /// The bag lists the non-null inventory items whose unique ID isn't in the local offer.
 /// </summary>
 void RefreshBag(){view.SetBag(helper.Inventory.InventoryList.Where(i=>i!=null&&inventory.TradeLocalItems.All(o=>o.itemUniqueID!=i.itemUniqueID)));}
 void OnInventoryListsChanged()
 {
  if(!shown||invitation||inventory==null||helper==null||helper.Inventory==null)return;
  RefreshBag();view.RefreshBundleLimits();
 }
 public int? ReadyOfferRevision()
 {
  // Null blocks confirming; otherwise the result is the revision of the offer last drawn by
  // RefreshOffers.
  if(!shown||invitation||inventory==null||!view.CanConfirm||!inventory.ConfirmReady)return null;return inventory.LastDrawnOffer.revision;
 }
 void RecoverMissingAnswer()
 {
  if(!inventory.OfferEditPending){editPendingSince=null;return;}
  // An edit pending since clock time 10.0 is still waited on at 15.9; at 16.0 the timer resets and
  // the missing answer is dropped.
  float now=PlayerInventory.TradeAnswerClock();if(editPendingSince==null)editPendingSince=now;if(now-editPendingSince.Value<6f)return;
  // The error is only shown when the inventory reports it actually dropped something.
  editPendingSince=null;if(!inventory.DropMissingOfferAnswer())return;
  view.ShowLocalizedError(()=>ArmoryLocalizationHelper.LocalizeWithFallback("ui.trade.no.answer","No answer from the server. Check your offer, then confirm again."));
 }
 /// <summary>
 /// Editing needs a server offer and neither side locked.
 /// </summary>
 bool CanEditOffer=>inventory.HasServerOffer&&!inventory.trade_locked&&!inventory.remote_trade_locked;
 public void Refresh()
 {
  if(!shown||invitation||inventory==null)return;
  RecoverMissingAnswer();
  // The view's SetState runs only when one of these seven values changes. The gold amounts use
  // "N0", so 12345 shows with group separators for the current culture.
  var state=(inventory.TradingWith,inventory.trade_locked,inventory.remote_trade_locked,inventory.LocalTradeGold,inventory.RemoteTradeGold,inventory.Gold,CanEditOffer);
  if(!stateApplied||stateInputs!=state)
  {
   view.SetState(state.Item1,state.Item2,state.Item3,state.Item4.ToString("N0"),state.Item5.ToString("N0"),state.Item6,state.Item7);
   stateInputs=state;stateApplied=true;
  }
  view.SetConfirmBlocked(!inventory.HasServerOffer||inventory.OfferEditPending);
  if(!inventory.HasServerOffer)
  {
   // Starting without an offer at t=5 sets a deadline of 8. At 8 the error shows once, the initial
   // offer is requested again and the next try is at 11.
   float now=offerUnavailableAt??Time.unscaledTime+OfferReplyTimeout;offerUnavailableAt=now;
   if(Time.unscaledTime>=offerUnavailableAt.Value)
   {
    offerUnavailableAt=Time.unscaledTime+OfferReplyTimeout;
    if(!offerUnavailableShown){offerUnavailableShown=true;view.ShowLocalizedError(()=>ArmoryLocalizationHelper.LocalizeWithFallback("ui.trade.unavailable","Trade is unavailable."));}
    inventory.RequestInitialTradeOffer();
   }
  }
  else if(offerUnavailableShown){offerUnavailableShown=false;view.ShowError("");}
  inventory.RecordDrawnGold();UpdateChat();
 }
 void Route(string action,InventoryItem item,string value)
 {
  if(!shown||invitation)return;
  // Cancel and confirm work without a server offer; every other action needs an offer that can
  // still be edited.
  if(action=="cancel"){inventory.CancelTrade();return;}
  // Locks only when the view allows confirming, but refreshes either way.
  if(action=="confirm"){if(view.CanConfirm)inventory.lock_trade(inventory.TradingWith);Refresh();return;}
  if(!inventory.HasServerOffer)return;
  if(!CanEditOffer){view.ShowLocalizedError(()=>ArmoryLocalizationHelper.LocalizeWithFallback("ui.trade.error.locked","This trade is confirmed. Cancel to change it."));return;}
  if(action=="offer")
  {
   // The item must still be in the bag list by reference and not already be offered.
   if(item==null||!helper.Inventory.InventoryList.Contains(item)||inventory.TradeLocalItems.Any(i=>i.itemUniqueID==item.itemUniqueID)){view.ShowLocalizedError(()=>ArmoryLocalizationHelper.LocalizeWithFallback("ui.trade.error.gone","This item is no longer in your bag."));return;}
   if(inventory.TradeLocalItems.Count>=24){ShowOfferFull(helper);return;}
   if(helper.Inventory.locked_items_UID.Contains(item.itemUniqueID)){view.ShowLocalizedError(()=>ArmoryLocalizationHelper.LocalizeWithFallback("ui.trade.error.item.locked","This item is locked."));return;}
   var meta=helper.ItemDatabase.FetchItemByID(item.itemID);if(!Inventory.IsItemTradeableByQuality(item,meta)){view.ShowLocalizedError(()=>ArmoryLocalizationHelper.LocalizeWithFallback("ui.trade.error.untradeable","This item cannot be traded."));return;}
   inventory.offerItemToTrade(item,meta);view.ShowError("");view.ShowPage("bag");RefreshBag();
  }
  if(action=="gold")
  {
   // "0", "-5", "abc", text beyond int range and amounts above Gold are all rejected.
   if(!int.TryParse(value,out int value_of_gold)||value_of_gold<=0||value_of_gold>inventory.Gold){view.ShowLocalizedError(()=>ArmoryLocalizationHelper.LocalizeWithFallback("ui.trade.error.amount","Enter a positive amount no greater than your available gold."));return;}
   if(inventory.GetComponent<PlayerAccountInfo>().isPlayerPK){view.ShowLocalizedError(()=>ArmoryLocalizationHelper.LocalizeWithFallback("ui.trade.error.pk","You cannot offer gold while marked as a player killer."));return;}
   inventory.SendOfferGold(value_of_gold);
   // The local amount is set right after sending, without waiting for the server.
   inventory.LocalTradeGold=value_of_gold;
   view.ShowError("");view.ShowPage("bag");
  }
  Refresh();
 }
 public void SetViewport(int width,int height,bool phone,Rect safe)
 {
  var size=new Vector2(width,height);float scale=UiScale.ScaleForViewport(size,safe);
  var values=(width,height,phone,safe,scale);
  // Skips the work only when the inputs match and the settings still hold that scale in
  // constant-pixel-size mode.
  if(viewportApplied&&viewportInputs==values&&settings.scale==scale&&settings.scaleMode==PanelScaleMode.ConstantPixelSize)return;
  UiScale.ConfigureViewport(settings,size,safe);view.SetViewport(width,height,settings.scale,!phone,safe);viewportInputs=values;viewportApplied=true;
 }
 /// <summary>
 /// The keyboard cover only applies on phones while the gold field is visible.
 /// </summary>
 void UpdateViewport(){bool phone=UiScale.Phone;SetViewport(Screen.width,Screen.height,phone,Screen.safeArea);view.SetKeyboardCover(phone&&view.GoldVisible?ChatPanelController.ReadKeyboardCover():0f);}
 public void UpdateChat()
 {
  if(!shown||invitation||view==null)return;
  var manager=ChatPanelController.Instance;
  if(manager==null||manager.Source!=helper.IRC_UI)return;
  var host=view.ChatHost;
  // A hidden chat sends an empty rect. Panel bounds are multiplied by the scale to give screen
  // pixels.
  var bounds=view.ChatVisible&&host.resolvedStyle.display!=DisplayStyle.None?host.worldBound:new Rect();
  // Prefers the last applied viewport so chat placement matches the panel layout.
  var size=viewportApplied?new Vector2(viewportInputs.width,viewportInputs.height):new Vector2(Screen.width,Screen.height);
  var safe=viewportApplied?viewportInputs.safe:Screen.safeArea;
  manager.SetTradeHostForViewport(new Rect(bounds.x*settings.scale,bounds.y*settings.scale,bounds.width*settings.scale,bounds.height*settings.scale),view.ChatVisible,size,safe);
 }
 void LateUpdate()
 {
  if(!shown)return;
  // A lost inventory closes the panel.
  if(inventory==null){CloseInternal();return;}
  // Escape only acts when MenuEscape gives this window the key and no shared popup is shown; it
  // denies an invitation or cancels a trade, then closes the panel.
  if(Input.GetKeyDown(KeyCode.Escape)&&MenuEscape.MayTakeBack&&helper.GetComponent<SharedPopupController>()?.IsShown!=true&&MenuEscape.TryTakeEscape(this,EscapeLayer.Window))
  {if(invitation)InvitationAction(false);else Route("cancel",null,null);CloseInternal();return;}
  // Runs every frame; the cached tuples keep repeated calls cheap.
  UpdateViewport();Refresh();
 }
 void OnDisable()=>CloseInternal();
 /// <summary>
 /// The settings are destroyed only when Ensure created them for this controller.
 /// </summary>
 void OnDestroy(){CloseInternal();if(view!=null)view.ChatHostChanged-=UpdateChat;view?.Dispose();HelperOwners.Release(Owners,helper,this);if(ownsSettings&&settings!=null)Destroy(settings);}
}
