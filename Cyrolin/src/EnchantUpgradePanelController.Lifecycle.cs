/*
 * Runs the lifecycle of a panel for enchant transfers, upgrades and smith actions whose outcomes
 * come from a server. The nested request records hold an attempt between sending and resolution.
 * LateUpdate polls those attempts every frame, even while the panel is hidden, and handles Escape
 * and viewport changes. For a pending transfer, it compares the items' current snapshots with the
 * ones recorded at send time, and after fixed waits it either clears the attempt or marks it as
 * needing a reconnect. SetViewport, SizeWindow and LayoutGrid derive the window and tile sizes in
 * panel units from the safe area. Close and OnDestroy undo the event hooks and window
 * registration.
 */
using System.Collections.Generic;
using System.Linq;
using Assets.SimpleLocalization;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

/// <summary>Controller for the server-backed enchant-transfer and upgrade panel.</summary>
public sealed partial class EnchantUpgradePanelController : MonoBehaviour
{
    private sealed class SmithRequest
    {
        public string AttemptId;
        public SmithAction Action;
        public int TargetUid;
        public int Slot;
        public InventoryItem Before;
        public PlayerInventory Player;
        public float SentAt;
        public bool Late;
        public bool Craft;
        public HashSet<int> KitsBefore;
    }

    /// <summary>A server outcome decoded for Enchant Smith's action-specific result card.</summary>
    private sealed class SmithOutcome
    {
        public SmithAction Action;
        public string Outcome;
        public string MessageKey;
        public InventoryItem Before;
        public InventoryItem After;
        public bool Craft;
    }

    /// <summary>
    /// Holds one transfer or upgrade attempt. For the three times, -1 is a sentinel: SentAt below
    /// zero means the attempt has not been sent, ChangedAt below zero means no settled change has
    /// been seen, and DonorLeftAt below zero means the donor has not yet been seen missing.
    /// MaterialState and TargetState hold the State snapshots that CheckPendingAt compares against.
    /// </summary>
    private sealed class Request
    {
        public bool Upgrade;
        public int MaterialUid;
        public int TargetUid;
        public int MaterialId;
        public int Level;
        public int Balance;
        public int KitUid;
        public string AttemptId;
        public string MaterialState;
        public string TargetState;
        public PlayerInventory Player;
        public bool ReconnectRequired;
        public float ChangedAt = -1f;
        public float SentAt = -1f;
        public float DonorLeftAt = -1f;
    }

    /// <summary>Filters the bag to unlocked equipment, each item once, ordered by rarity, item level and id.</summary>
    private sealed class BagOrder
    {
        public EnchantUpgradePanelController panel;
        public Inventory inv;
        public HashSet<int> seen;

        /// <summary>
        /// A null source is treated as empty. Because Where is deferred, the seen set is filled
        /// only when the result is enumerated, so enumerating again with the same set skips every
        /// uid it already added.
        /// </summary>
        internal IEnumerable<InventoryItem> Sort(IEnumerable<InventoryItem> source)
        {
            return (source ?? Enumerable.Empty<InventoryItem>()).Where(i=>Eligible(i))
                .OrderByDescending(i=>inv.getItemRarity(i.itemUpgrade,i.itemMods?.Count ?? 0,i.itemID))
                .ThenByDescending(i=>Level(i))
                .ThenByDescending(i=>i.itemID);
        }

        /// <summary>
        /// The seen.Add call comes last, so only items that pass every other check are recorded.
        /// Any later item with the same uid is then dropped as a duplicate.
        /// </summary>
        internal bool Eligible(InventoryItem i) => i!=null && panel.Def(i)!=null && TierRewardRules.IsEquipment(panel.Def(i).useAs) && !inv.locked_items_UID.Contains(i.itemUniqueID) && seen.Add(i.itemUniqueID);

        internal int Level(InventoryItem i) => panel.Def(i).ItemLevel;
    }

    public struct UpgradeRule { public float Chance; public int Downgrade; public bool Severe; }

    /// <summary>Sizes the window to the safe area, capping the compact smith layout.</summary>
    private void SizeWindow()
    {
        // Returns until SetViewport has stored a positive width.
        if (viewWidth <= 0) return;
        // Converts safe-area pixels to panel units. For example, a safe width of 1920 at scale 2
        // gives w=960.
        float s=settings.scale,w=viewSafe.width/s,h=viewSafe.height/s,m=Token("--eu-screen-margin",16f);
        Rect safe=new Rect(0f,0f,w,h);
        PanelWindowSizing.Place(window,safe,new Vector2(w,h));
        // Outside the making page, the window shrinks to the height left after both margins, but
        // only when that is below the standard height. It is clamped at zero.
        if (!smithMaking && h-m*2f<PanelWindowSizing.StandardHeight) window.style.height=Mathf.Max(0f,h-m*2f);
        window.EnableInClassList("eu-kits-page",smith && smithMaking);
        window.EnableInClassList("eu-kits-forge",smith && smithMaking && atForge);
        // The compact hub is capped at 860 units. For example, h=1000 and m=16 give min(968, 860),
        // which is 860.
        float hub=Mathf.Min(h-2f*m,860f);
        if (!smithMaking && smith && SmithCompact) window.style.height=hub;
        LayoutConfirmControls();
        quick.TouchUnits=InventoryPresentation.TouchTargetSize(s);
        LayoutSmithControls(quick.TouchUnits);
        if (smith && smithMaking && shown) RefreshSmithMake();
        LayoutGrid();
    }

    /// <summary>The grid's metrics, from the live widths smith chrome leaves it.</summary>
    private void LayoutGrid()
    {
        float w=bag.contentViewport.contentRect.width;
        // The width is NaN or zero before the layout has resolved, so sizing waits for a later
        // pass.
        if (float.IsNaN(w) || w<=0f) return;
        float inset=Token("--eu-grid-inset",2f),gap=Token("--eu-tile-gap",4f),tile=Token("--eu-tile",64f);
        float cw=smith ? w-2f*inset : w;Vector3 s=grid.worldTransform.lossyScale;
        // Tiles never shrink below the touch target for the combined scale, which uses the smaller
        // absolute axis of the grid's world scale.
        tile=Mathf.Max(tile,InventoryPresentation.TouchTargetSize(settings.scale*Mathf.Min(Mathf.Abs(s.x),Mathf.Abs(s.y))));
        // For example, cw=300, gap=4 and tile=64 give floor(304/68), which is 4 columns, and a
        // tile width of (300-12)/4, which is 72.
        int cols=Mathf.Max(1,Mathf.FloorToInt((cw+gap)/(tile+gap)));
        // Outside smith mode, the padding insets sit inside the full width, so the seam shrinks to
        // absorb them. With gap 4, inset 2 and 4 columns, the seam is 4-4/3, about 2.67.
        float seam=cols==1 ? 0f : smith ? gap : gap-2f*inset/(cols-1),tw=(cw-gap*(cols-1))/cols;
        // Floored to hundredths so a full row always fits.
        tw=Mathf.Floor(tw*100f)/100f;
        grid.style.paddingLeft=grid.style.paddingRight=grid.style.paddingTop=grid.style.paddingBottom=inset;
        int i=0;
        foreach (var el in grid.Children())
        {
            // The last tile in each row gets no right margin, so that the row adds up to exactly
            // the content width.
            el.style.width=tw;el.style.marginLeft=el.style.marginTop=0f;el.style.marginRight=i%cols==cols-1 ? 0f : seam;el.style.marginBottom=gap;
            InventoryTilePresentation.ApplyFlow(el,true,false,false,null,0f);
            // The accent border is applied again after ApplyFlow has restyled the tile, so the
            // selected gear stays marked.
            if (el.ClassListContains("eu-smith-gear-selected"))
            {
                var frame=el.Q(className:"armory-quality-frame");
                if (frame!=null) InventoryPresentation.Palette(frame,"border","--ui-accent",null);
            }
            i++;
        }
    }

    /// <summary>Applies the live viewport and safe area without rebuilding the panel.</summary>
    public void SetViewport(int width,int height,bool phone,Rect safe)
    {
        viewWidth=width;viewHeight=height;viewPhone=phone;viewSafe=safe;
        UiScale.ConfigureViewport(settings,new Vector2(width,height),safe);
        float scale=viewScale=settings.scale;
        root.AddToClassList("eu-pc");
        // Screen.safeArea measures from the bottom-left while UI Toolkit positions from the
        // top-left, so the top offset is the height minus the safe area's upper edge.
        root.style.left=safe.xMin/scale;root.style.top=(height-safe.yMax)/scale;
        float w=safe.width/scale,h=safe.height/scale;
        root.style.width=w;root.style.height=h;
        SizeWindow();
    }

    /// <summary>Re-evaluated while open because Unity may change its resolution without changing the active scene.</summary>
    private void UpdateViewport()
    {
        // Resizes only when the width, height, phone flag, safe area or scale actually differ from
        // the stored values.
        if (viewWidth==Screen.width && viewHeight==Screen.height && viewPhone==UiScale.Phone && viewSafe==Screen.safeArea && Mathf.Approximately(viewScale,settings.scale)) return;
        SetViewport(Screen.width,Screen.height,UiScale.Phone,Screen.safeArea);
    }

    /// <summary>Hides the panel and releases its hooks.</summary>
    private void Close()
    {
        // Returns early when already hidden, so repeated calls from Leave, OnDisable and OnDestroy
        // are harmless.
        if (!shown) return;
        Inventory.ListsChanged -= Refresh;
        ItemsUiFlags.DetailedSlotsChanged -= OnSlotViewChanged;
        HideShardDetails();HideConfirm();
        viewing=null;HideQuick();
        shown=false;itemDetails?.Hide();
        root.style.display=DisplayStyle.None;
        RenderKitWork();
        // While busy, the material and target stay set, so that a pending attempt still refers to
        // its items.
        if (!busy) material=target=null;
        // A pending smith request keeps its target, kit and smith mode until it resolves.
        if (smithPending==null)
        {
            SelectSmithTarget(null);
            smithKitUid=0;
            smith=false;
        }
        atForge=false;
        if (registered && EventSystemManager.Instance!=null) EventSystemManager.Instance.UnregisterUIWindow();
        registered=false;
    }

    /// <summary>Whether the panel owned by this helper currently has kits at work.</summary>
    public static bool KitsAtWorkFor(ObjectHelper owner)
    {
        EnchantUpgradePanelController p;
        // Returns false for a null owner or when no live panel is registered for that owner.
        return owner!=null && Owners.TryGetValue(owner,out p) && p!=null && p.KitsAtWork;
    }

    /// <summary>Closes the panel owned by this helper.</summary>
    public static void Leave(ObjectHelper owner)
    {
        EnchantUpgradePanelController p;
        if (owner!=null && Owners.TryGetValue(owner,out p) && p!=null) p.Close();
    }

    private void UpdateTutorialOrder()
    {
        // A visible tutorial popup stays above this panel.
        var tip=helper!=null ? helper.tutorialPopup : null;
        PanelSettings popup=tip!=null && tip.IsVisible() ? tip.uiDocument?.panelSettings : null;
        float wanted=KitsAtWork ? 20f : normalSortingOrder;
        // Keeps the panel just below a visible tutorial popup. For example, a wanted order of 20
        // with the popup at 15 gives 14.9.
        settings.sortingOrder=popup!=null ? Mathf.Min(wanted,popup.sortingOrder-.1f) : wanted;
    }

    private void LateUpdate()
    {
        // Pending attempts are checked before the shown test, so they resolve even after the panel
        // is closed.
        CheckPending();
        CheckSmithPending();
        if (!shown) return;
        RefreshKitMealState();
        if (upgrade && validationReason!=UpgradeRefusal()) RefreshLocalizedText();
        UpdateTutorialOrder();
        // Escape is ignored while kits are at work. Otherwise it unwinds one layer per press: the
        // confirmation, then the item view back to the upgrade card or the work view, and finally
        // the panel itself.
        if (!KitsAtWork && Input.GetKeyDown(KeyCode.Escape) && MenuEscape.TryTakeEscape(this,EscapeLayer.Window))
        {
            if (confirming) { CancelConfirm();return; }
            if (viewing!=null && upgrade && !quick.CardOpen) { ShowUpgradeCard();return; }
            if (viewing!=null) { ShowWork();return; }
            Close();return;
        }
        UpdateViewport();
    }

    private void CheckPending() { CheckPendingAt(Time.unscaledTime); }

    private void CheckPendingAt(float now)
    {
        TrackResultPlayer();
        // When nothing is pending in upgrade mode, the tracked player's last shard upgrade result
        // is applied again on every frame.
        if (pending==null && upgrade && resultPlayer!=null) OnShardUpgradeResult(resultPlayer.LastShardUpgradeResult);
        // Nothing more happens unless busy is set and sending is null.
        if (!busy || sending!=null) return;
        // A pending upgrade is only dropped here when the player inventory changes. This code
        // never times it out.
        if (pending.Upgrade)
        {
            if (helper.Inventory.PlayerInventory==null || helper.Inventory.PlayerInventory!=pending.Player)
            {
                pending=null;
                HideConfirm();
                localization.Bind(notice,()=>T("ui.enchantupgrade.disconnected","The connection changed. Resolve the previous attempt before you try again."));Refresh();
            }
            return;
        }
        // A transfer whose player inventory has changed is dropped, and both texts are cleared.
        if (helper.Inventory.PlayerInventory==null || helper.Inventory.PlayerInventory!=pending.Player) { pending=null;localization.Bind(notice,()=>"");localization.Bind(outcome,()=>"");Refresh();return; }
        // No timers run until the attempt has a send time.
        if (pending.SentAt<0f) return;
        // Here complete only means the target's snapshot still equals the one recorded at send
        // time.
        string n=State(pending.MaterialUid);bool complete=State(pending.TargetUid)==pending.TargetState;
        // A donor that is gone while the target is unchanged gets a longer wait before a reconnect is offered.
        if (n=="gone" && complete)
        {
            if (pending.DonorLeftAt<0f) pending.DonorLeftAt=now;
            pending.ChangedAt=-1f;
            if (now-pending.DonorLeftAt>=DonorDeleteWait) OfferTransferReconnect();
            return;
        }
        // When both snapshots are unchanged and the donor was never seen missing, the reconnect is
        // offered after SilentRefusalWait from sending. Any other state must hold for 2 seconds.
        // After that, a donor that never left leads to the reconnect offer, while a donor that
        // left and came back clears the attempt with the synced notice.
        bool unchanged=n==pending.MaterialState && complete;
        bool donorLeft=unchanged && pending.DonorLeftAt>=0f;
        if (unchanged && !donorLeft) { pending.ChangedAt=-1f; if (now-pending.SentAt>=SilentRefusalWait) OfferTransferReconnect(); return; }
        if (pending.ChangedAt<0f) pending.ChangedAt=now;
        if (now-pending.ChangedAt<2f) return;
        if (!donorLeft) { OfferTransferReconnect();return; }
        pending=null;localization.Bind(outcome,()=>"");localization.Bind(notice,()=>T("ui.enchantupgrade.synced","The server changed these items. Check them before you try again."));Refresh();
    }

    private void OfferTransferReconnect()
    {
        // The offer is made at most once for each pending attempt.
        if (pending.ReconnectRequired) return;
        pending.ReconnectRequired=true;
        localization.Bind(notice,()=>"");localization.Bind(outcome,()=>"");Refresh();
    }

    private void OnDisable()
    {
        Close();
    }

    private void OnDestroy()
    {
        Close();
        ReleaseControls();
        // These hooks are removed again because Close returns before removing them when the panel
        // is already hidden.
        Inventory.ListsChanged -= Refresh;
        ItemsUiFlags.DetailedSlotsChanged -= OnSlotViewChanged;
        if (resultPlayer!=null) resultPlayer.ShardUpgradeCompleted-=OnShardUpgradeResult;
        StopTrackingSmithPlayer();HelperOwners.Release(Owners,helper,this);
        if (ownsSettings && settings!=null) Destroy(settings);
    }

    private bool Valid(bool itemUpgrade,int materialUid,int targetUid)
    {
        // Item upgrades never pass here. Only transfers between two distinct items are checked.
        if (itemUpgrade) return false;
        InventoryItem donor=Find(materialUid),receiver=Find(targetUid);
        if (donor==null || receiver==null || ReferenceEquals(donor,receiver)) return false;
        Inventory.itemLocation absent=Inventory.itemLocation.enchant_transfer;
        return helper.Inventory.items_allowed(absent,Def(donor),donor)
            && helper.Inventory.items_allowed(absent,Def(receiver),receiver)
            // A donor without enchantments has nothing to transfer.
            && donor.enchants!=0 && TransferChance(Def(donor),Def(receiver))>0f && !MoveRefusedAsCorrupted(donor,receiver);
    }
    /// <summary>
    /// Returns the first item in the list with this uid, or null when there is none.
    /// </summary>
    private InventoryItem Find(int uid) => helper.Inventory.InventoryList.Find(i=>i!=null && i.itemUniqueID==uid);

    /// <summary>A comparable snapshot of an item, or "gone" when it is no longer in the inventory.</summary>
    private string State(int uid)
    {
        InventoryItem item=Find(uid);
        // A snapshot such as "1203:2:5" joins the item id, the enchant count and the upgrade
        // level. A change to any of them makes the string differ.
        if (item!=null) return item.itemID+":"+item.enchants+":"+item.itemUpgrade;
        return "gone";
    }

    private static readonly SmithAction[] SmithActions={SmithAction.RerollAll,SmithAction.RerollOne,SmithAction.Polish,SmithAction.AddMod};
    /// <summary>
    /// The same four smith actions as above, plus EnchantMove.
    /// </summary>
    private static readonly SmithAction[] KitActions={SmithAction.RerollAll,SmithAction.RerollOne,SmithAction.Polish,SmithAction.AddMod,SmithAction.EnchantMove};
    /// <summary>
    /// Static and shared by every instance. Each panel is found by its helper, and OnDestroy
    /// releases the panel's entry.
    /// </summary>
    private static readonly Dictionary<ObjectHelper,EnchantUpgradePanelController> Owners=new Dictionary<ObjectHelper,EnchantUpgradePanelController>();

    private int smithSlot=-1;private SmithAction smithChosen=SmithAction.Polish;
    private SmithAction smithMakeAction=SmithAction.Polish;int kitQuantity=1;
    private float _captureDpi=-1f;

    /// <summary>The inventory list as last rebuilt.</summary>
    private readonly List<InventoryItem> listed=new List<InventoryItem>();
}
