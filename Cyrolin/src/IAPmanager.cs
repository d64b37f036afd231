/*
 * Runs in-app purchases for four gem packs and three VIP items: the native store on Android and a
 * web shop on every other platform. InitializePurchasing connects a controller shared by all
 * instances, fetches products, then replays unconfirmed orders. Each pending order is held until
 * the backend calls update_purchase_status, and only then is it confirmed to the store. All
 * purchase progress goes through SetGemState, and the UI reads the result through ReadGemShop and
 * ReadShop snapshots. ShopInputs lets a caller tell whether any of those inputs changed since its
 * last capture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.Purchasing.Security;
using UnityEngine.UIElements;
using Assets.SimpleLocalization;
using Unity.Services.Core;
using Unity.Services.Core.Environments;

public class IAPmanager : MonoBehaviour {
    public static string gems_0 = "gems_0";
    public static string gems_1 = "gems_1";
    public static string gems_2 = "gems_2";
    public static string gems_3 = "gems_3";
    public static string vip_0 = "vip_0";
    public static string vip_1 = "vip_1";
    public static string vip_2 = "vip_2";

    public UnityEngine.UIElements.VisualTreeAsset GemShopLayout;
    public UnityEngine.UIElements.VisualTreeAsset ShopLayout;
    private System.Func<string> _gemStatus;
    /// <summary>
    /// Changed only through SetGemState, which also swaps the status text and bumps
    /// gemResultSerial, so state, message and serial stay in step.
    /// </summary>
    public GemPurchaseState GemState { get; private set; } = GemPurchaseState.Idle;
    /// <summary>
    /// Both Pending (sent to the store) and Verifying (waiting for the backend) count as in flight.
    /// While either holds, every product is unavailable and BuyProductID refuses shop products.
    /// </summary>
    public bool GemPurchasePending => GemState==GemPurchaseState.Pending || GemState==GemPurchaseState.Verifying;
    public string GemStatus => _gemStatus?.Invoke();
    /// <summary>
    /// Goes up on every SetGemState call and is published as ShopSnapshot.ResultSerial. A UI can
    /// spot a new result even when the state and text repeat.
    /// </summary>
    private int gemResultSerial;
    /// <summary>
    /// Empty means no specific reason. ReadGemShop then reports "purchase_failed" in its place, and
    /// SetGemState fills that same default in when entering Failed.
    /// </summary>
    private string gemSupportReasonCode="";
    private bool gemInitializationFailed;
    private bool guestPurchaseSession;
    /// <summary>
    /// Set only by ExpireGemVerification and cleared when any non-Idle state is entered. It
    /// survives the timeout's own move to Idle, which keeps the contact-support option visible.
    /// </summary>
    private bool gemVerificationTimedOut;
    /// <summary>
    /// Unscaled time when Verifying began, or -1 when not verifying. The negative sentinel stops
    /// ExpireGemVerification from ever firing.
    /// </summary>
    private float gemVerifyingSince=-1f;
    public const float VerificationTimeoutSeconds=120f;
    /// <summary>
    /// Static, so one controller and one product list serve every IAPmanager instance. s_Current
    /// records which instance has its handlers attached to the controller events.
    /// </summary>
    private static StoreController m_StoreController;
    private static IReadOnlyList<Product> m_Products;
    private static IAPmanager s_Current;
    public ObjectHelper ObjectHelper;
    /// <summary>
    /// Locks checkout for a session started as guest, or while GuestAccount reports a guest. Either
    /// one alone is enough.
    /// </summary>
    public bool GuestCheckoutLocked=>guestPurchaseSession||GuestAccount.IsGuest;
    public void BeginPurchaseSession(bool guest) => guestPurchaseSession=guest;
    private string gemVerificationReceipt;
    /// <summary>
    /// A new array on each read. Index 0–3 matches the gem index used by RequestGemPurchase and by
    /// the snapshot arrays.
    /// </summary>
    public static string[] GemProductIds=>new[]{gems_0,gems_1,gems_2,gems_3};
    /// <summary>
    /// Web means any platform other than Android, the same test BuyProductID uses to choose the web
    /// shop.
    /// </summary>
    public GemShopSnapshot ReadGemShop()=>ReadGemShop(Application.platform!=RuntimePlatform.Android,m_Products);
    /// <summary>
    /// Builds an immutable-looking snapshot, but ResolveTitle and ResolveDetail are closures over
    /// this manager. Calling them later reflects the current GemState and status, not the state at
    /// build time.
    /// </summary>
    public GemShopSnapshot ReadGemShop(bool web,IReadOnlyList<Product> products) {
        var s=new GemShopSnapshot {
            Pending=GemPurchasePending,Web=web,GuestLocked=GuestCheckoutLocked,
            ShowContactSupport=GemState==GemPurchaseState.Failed||gemVerificationTimedOut,
            SupportReasonCode=string.IsNullOrEmpty(gemSupportReasonCode)?"purchase_failed":gemSupportReasonCode,
            SupportRefusalText=GemStatus??""};
        var ids=GemProductIds;
        // A gem is available only when nothing is pending. On web it also needs a non-empty shop
        // endpoint; on native it needs the fetched product to be marked availableToPurchase.
        for(int i=0;i<ids.Length;i++){
            var product=FindProduct(products,ids[i]);
            bool hasPrice;
            s.ResolvePrices[i]=PriceResolver(web,product,out hasPrice);
            s.Prices[i]=s.ResolvePrices[i]();
            s.Available[i]=!GemPurchasePending
                &&(web?this.ObjectHelper!=null&&!string.IsNullOrEmpty(this.ObjectHelper._endpoint_IAPshop)
                    :product!=null&&product.availableToPurchase);
        }
        var player=this.ObjectHelper!=null?this.ObjectHelper.LocalPlayerObject:null;
        var account=player!=null?player.GetComponent<PlayerAccountInfo>():null;
        // Formatted with the current culture, so 12345 shows as "12,345" under en-US. An em dash
        // stands in when there is no local player or account.
        s.Balance=account!=null?account.PlayerIAPcurrency.ToString("N0"):"—";
        // The first match wins: verified, then any status message, then web, then init failure,
        // then products loaded, else store not ready. A status such as "Purchase cancelled"
        // therefore hides the init-failure title.
        s.ResolveTitle=()=>GemState==GemPurchaseState.Complete?GemShopSnapshot.Text("verified","Purchase verified"):
            !string.IsNullOrEmpty(GemStatus)?GemStatus:
            web?GemShopSnapshot.Text("webtitle","Continue in the web shop"):
            gemInitializationFailed?GemShopSnapshot.Text("initfailed","Store connection failed"):
            IsInitialized()?GemShopSnapshot.Text("choosepack","Choose your gem pack"):
            GemShopSnapshot.Text("storeready","Store not ready");
        // The account's timeout notice takes priority even over a pending purchase. The account is
        // captured when the snapshot is built, unlike the state, which is read at each call.
        s.ResolveDetail=()=>account!=null&&account.GemPurchaseTimedOut?account.GemPurchaseBlockedNotice():
            GemPurchasePending?GemShopSnapshot.Text("pendingdetail","Wait for the purchase result. Do not buy again."):
            GemState==GemPurchaseState.Complete?GemStatus is {Length:>0}g?g:GemShopSnapshot.Text("completedetail","Purchase verified. It is added to your account."):
            web?GemShopSnapshot.Text("webdetail","The web shop shows the final price and payment options."):
            gemInitializationFailed?StoreConnectionFailureText():
            !IsInitialized()?GemShopSnapshot.Text("connectdetail","Purchases become available after the store connects."):
            GemShopSnapshot.Text("checkoutdetail","Check the final price before payment. Payment approval can take several minutes before your item arrives.");
        s.Title=s.ResolveTitle();
        s.Detail=s.ResolveDetail();
        return s;
    }
    static string StoreConnectionFailureText()=>GemShopSnapshot.Text("initdetail",
        "The store could not connect. Reopen the game to try again.");
    /// <summary>The per-price-request resolver — live, store-price only. A web gem is
    /// quoted by the shop itself, so web never invents a local price.</summary>
    static Func<string> PriceResolver(bool web,Product product,out bool hasStorePrice){
        var metadata=product?.metadata;
        bool store=hasStorePrice=!web&&product!=null&&product.availableToPurchase&&metadata!=null
            &&!string.IsNullOrWhiteSpace(metadata.localizedPriceString)
            &&!string.IsNullOrWhiteSpace(metadata.isoCurrencyCode);
        // The flags are fixed when the resolver is made, but the text is read at each call. For
        // example, "$0.99" with "USD" gives "$0.99 · USD".
        return ()=>web?GemShopSnapshot.Text("webprice","See price in the web shop."):
            store?metadata.localizedPriceString+" · "+metadata.isoCurrencyCode:
            GemShopSnapshot.Text("priceUnavailable","Price unavailable.");}
    public void RequestGemPurchase(int index){
        // Recomputes the full gem snapshot so that the pending, guest, endpoint and product checks
        // match exactly what the shop shows. Out-of-range indexes are ignored silently.
        if(GuestCheckoutLocked||index<0||index>3||!ReadGemShop().Available[index])return;
        switch(index){case 0:gems0();break;case 1:gems1();break;case 2:gems2();break;case 3:gems3();break;}}
    public ShopSnapshot ReadShop()=>ReadShop(Application.platform!=RuntimePlatform.Android,m_Products);
    public ShopSnapshot ReadShop(bool web,IReadOnlyList<Product> products){
        var gems=ReadGemShop(web,products);
        var player=this.ObjectHelper!=null?this.ObjectHelper.LocalPlayerObject:null;
        // An init failure is reported only on native. It is kept out of Error and Status while a
        // purchase is pending or some status message exists.
        bool storeFailure=!web&&gemInitializationFailed;
        bool purchaseStatus=GemPurchasePending||!string.IsNullOrEmpty(GemStatus);
        bool showStoreFailure=storeFailure&&!purchaseStatus;
        // While pending or showing a store failure, the status uses the gem detail text (for
        // example the connection-failure text). Otherwise it shows the raw status, which may be
        // null.
        Func<string> statusResolver=GemPurchasePending||showStoreFailure?
            gems.ResolveDetail:()=>GemStatus;
        var snapshot=new ShopSnapshot {
            Gems=gems,Balance=gems.Balance,
            HasAccount=player!=null&&player.GetComponent<PlayerAccountInfo>()!=null,
            Guest=GuestCheckoutLocked,Pending=GemPurchasePending,
            Error=GemState==GemPurchaseState.Failed||showStoreFailure,
            StoreFailure=showStoreFailure,
            ResolveStoreConnectionFailure=storeFailure ? StoreConnectionFailureText : (Func<string>)null,
            WebOpened=GemState==GemPurchaseState.WebOpened,ResultSerial=gemResultSerial,
            ShowContactSupport=gems.ShowContactSupport,
            SupportReasonCode=gems.SupportReasonCode,
            SupportRefusalText=gems.SupportRefusalText,
            ResolveStatus=statusResolver,Status=statusResolver()};
        bool storePrice=false;
        // Only the out flag is used here. The resolvers are discarded, so HasStorePrices becomes
        // true if any gem or VIP product has a real store price.
        foreach(var id in GemProductIds){
            bool hasStorePrice;
            PriceResolver(web,FindProduct(products,id),out hasStorePrice);
            storePrice|=hasStorePrice;
        }
        var vipIds=new[]{vip_0,vip_1,vip_2};
        for(int i=0;i<vipIds.Length;i++){
            var product=FindProduct(products,vipIds[i]);
            bool hasStorePrice;
            // gems.Web equals web, so VIP prices and availability follow the same platform rule as
            // gems.
            var resolver=PriceResolver(gems.Web,product,out hasStorePrice);
            snapshot.VipPrices[i]=resolver();
            storePrice|=hasStorePrice;
            snapshot.VipAvailable[i]=!GemPurchasePending
                &&(gems.Web?this.ObjectHelper!=null&&!string.IsNullOrEmpty(this.ObjectHelper._endpoint_IAPshop)
                    :product!=null&&product.availableToPurchase);
        }
        snapshot.HasStorePrices=storePrice;
        return snapshot;
    }
    public void RequestVipPurchase(int index){
        // Uses the VIP availability from a fresh shop snapshot. Indexes 0–2 map to vip0–vip2.
        if(GuestCheckoutLocked||index<0||index>2||!ReadShop().VipAvailable[index])return;
        switch(index){case 0:vip0();break;case 1:vip1();break;case 2:vip2();break;}
    }
    static bool IsShopProduct(string id)=>IsGemProduct(id)||id==vip_0||id==vip_1||id==vip_2;
    static bool IsGemProduct(string id)=>id==gems_0||id==gems_1||id==gems_2||id==gems_3;
    void SetShopPurchaseComplete(string productId){
        if(!IsShopProduct(productId))return;
        // vip_* grants a VIP token, not gems; crate copy must not claim otherwise.
        bool isGemPack=IsGemProduct(productId);
        // The message closure is chosen once from the product kind. A gem pack points the player
        // to a crate, while a VIP product points to a token.
        SetGemState(GemPurchaseState.Complete,()=>isGemPack
            ?GemShopSnapshot.Text("crate_delivered","Open the crate in Inventory to add your gems.")
            :GemShopSnapshot.Text("vip_token_delivered","Your VIP token is in Inventory."));
    }
    void SetGemState(GemPurchaseState state,Func<string> message){
        GemState=state;_gemStatus=message;gemResultSerial++;
        // Timing out moves to Idle, so the timeout flag survives that one move and clears on the
        // next real state change.
        if(state!=GemPurchaseState.Idle)gemVerificationTimedOut=false;
        if(state==GemPurchaseState.Failed){
            // A failure without a preset reason becomes "purchase_failed" before it is passed to
            // SupportContact. GemFailed and the receipt-failure path both set their code before
            // calling.
            if(string.IsNullOrEmpty(gemSupportReasonCode))gemSupportReasonCode="purchase_failed";
            SupportContact.NoteServerReply("iap",gemSupportReasonCode);
        }else if(state==GemPurchaseState.Complete||state==GemPurchaseState.Pending||state==GemPurchaseState.Verifying){
            // Idle, Cancelled and WebOpened leave the reason code alone. This is how the
            // "purchase_timeout" code survives the Idle set by ExpireGemVerification.
            gemSupportReasonCode="";
        }
        gemVerifyingSince=state==GemPurchaseState.Verifying?Time.unscaledTime:-1f;
        // Every state change drops the stored receipt. A receipt failure can then match only while
        // the same Verifying state that holds it is still current.
        gemVerificationReceipt=null;
    }
    void Update(){
        // Checked every frame, but the timeout test runs only while verifying.
        if(GemState!=GemPurchaseState.Verifying)return;
        ExpireGemVerification(Time.unscaledTime);
    }
    /// <summary>
    /// Example: verification began at 10.0 s. At now = 129.9 the gap is 119.9 &lt; 120, so this
    /// returns false. At 130.0 it marks a timeout, records the support reason, moves to Idle with a
    /// reassurance message and returns true. It is public so a caller can pass its own time.
    /// </summary>
    public bool ExpireGemVerification(float now){
        if(GemState!=GemPurchaseState.Verifying||gemVerifyingSince<0f||
            now-gemVerifyingSince<VerificationTimeoutSeconds)return false;
        gemVerificationTimedOut=true;
        gemSupportReasonCode="purchase_timeout";
        SupportContact.NoteServerReply("iap",gemSupportReasonCode);
        SetGemState(GemPurchaseState.Idle,()=>GemShopSnapshot.Text("verifyingtimeout",
            "We are still checking your purchase. If it is confirmed, it arrives by itself. You were not charged twice."));
        return true;
    }
    internal bool ReceiveReceiptVerificationFailure(string message){
        const string prefix="Error%0%ui.notice.iap.error%";
        // Messages without this exact ordinal prefix are not receipt failures. Returning false
        // leaves them to other handlers.
        if(!message.StartsWith(prefix,StringComparison.Ordinal))return false;
        // The text after the prefix must equal the receipt of the current Verifying request. Any
        // other receipt only raises the warning below and leaves the state unchanged.
        if(GemState==GemPurchaseState.Verifying&&
            string.Equals(gemVerificationReceipt,message.Substring(prefix.Length),StringComparison.Ordinal)){
            gemSupportReasonCode="verification_failed";
            SetGemState(GemPurchaseState.Failed,ReceiptVerificationFailureText);
        }
        // Backend detail text is intentionally ignored. Only the current request's own
        // receipt becomes the Failed state.
        this.ObjectHelper.NotificationHandler.UpdateLocalizedWarnings(ReceiptVerificationFailureText);
        return true;
    }
    static string ReceiptVerificationFailureText()=>ArmoryLocalizationHelper.LocalizeWithFallback(
        "ui.notice.iap.error","Purchase unverified. Log in again.");
    void GemFailed(string productId,PurchaseFailureReason reason){
        if(!IsShopProduct(productId))return;
        // A user cancel clears the reason code and becomes Cancelled, which shows no
        // contact-support option. Every other reason becomes Failed with "purchase_failed".
        gemSupportReasonCode=reason==PurchaseFailureReason.UserCancelled?"":"purchase_failed";
        SetGemState(reason==PurchaseFailureReason.UserCancelled?GemPurchaseState.Cancelled:GemPurchaseState.Failed,
            ()=>reason==PurchaseFailureReason.UserCancelled
                ?GemShopSnapshot.Text("cancelled","Purchase cancelled")
                :GemShopSnapshot.Text("failed","Purchase failed. Try again."));
    }
    /// <summary>
    /// async void: the caller cannot await it, and any exception after the await will not reach the
    /// caller. It can be called again to reconnect or to hand control to a new instance.
    /// </summary>
    public async void InitializePurchasing(string playerID, string hwid)
    {
        if (m_StoreController == null)
        {
            m_StoreController = UnityIAPServices.StoreController();
            // Pending orders from earlier runs are not handled automatically. OnPurchasesFetched
            // replays them through OnPurchasePending, so they wait for backend validation like new
            // ones.
            m_StoreController.ProcessPendingOrdersOnPurchasesFetched(false);   //to abort ProcessPendingOrders and disable automatic purchases
        }

        // Only one instance handles the shared controller's events. The previous owner detaches
        // first, so no event reaches two managers.
        if (s_Current != this)
        {
            if (s_Current != null)
                s_Current.UnsubscribeStoreEvents();
            s_Current = this;
            SubscribeStoreEvents();
        }

        // Runs before Connect, so the hashed identifiers are set before any Google Play purchase
        // flow starts.
        ConfigureGoogleFraudDetection(m_StoreController.GooglePlayStoreExtendedService, playerID, hwid);

        if (m_StoreController.GetConnectionState() != ConnectionState.Connected) await m_StoreController.Connect();
        // After the await the component may be destroyed (Unity's overloaded null check), replaced
        // by another instance, or still disconnected. In any of these cases products are not
        // fetched.
        if (this == null || s_Current != this || m_StoreController.GetConnectionState()!=ConnectionState.Connected) return;
        // All seven are consumable. Fetch success continues in OnProductsFetched and failure in
        // OnProductsFetchFailed.
        m_StoreController.FetchProducts(new List<ProductDefinition>() {
            new ProductDefinition(gems_0, ProductType.Consumable),
            new ProductDefinition(gems_1, ProductType.Consumable),
            new ProductDefinition(gems_2, ProductType.Consumable),
            new ProductDefinition(gems_3, ProductType.Consumable),
            new ProductDefinition(vip_0, ProductType.Consumable),
            new ProductDefinition(vip_1, ProductType.Consumable),
            new ProductDefinition(vip_2, ProductType.Consumable)
        });
    }

    void SubscribeStoreEvents()
    {
        m_StoreController.OnStoreDisconnected += OnStoreDisconnected;
        m_StoreController.OnProductsFetched += OnProductsFetched;
        m_StoreController.OnProductsFetchFailed += OnProductsFetchFailed;
        m_StoreController.OnPurchasesFetched += OnPurchasesFetched;
        m_StoreController.OnPurchasesFetchFailed += OnPurchasesFetchFailed;
        m_StoreController.OnPurchasePending += OnPurchasePending;
        m_StoreController.OnPurchaseFailed += OnPurchaseFailed;
        m_StoreController.OnPurchaseDeferred += OnPurchaseDeferred;
        m_StoreController.OnPurchaseConfirmed += OnPurchaseConfirmed;
    }

    void UnsubscribeStoreEvents()
    {
        m_StoreController.OnStoreDisconnected -= OnStoreDisconnected;
        m_StoreController.OnProductsFetched -= OnProductsFetched;
        m_StoreController.OnProductsFetchFailed -= OnProductsFetchFailed;
        m_StoreController.OnPurchasesFetched -= OnPurchasesFetched;
        m_StoreController.OnPurchasesFetchFailed -= OnPurchasesFetchFailed;
        m_StoreController.OnPurchasePending -= OnPurchasePending;
        m_StoreController.OnPurchaseFailed -= OnPurchaseFailed;
        m_StoreController.OnPurchaseDeferred -= OnPurchaseDeferred;
        m_StoreController.OnPurchaseConfirmed -= OnPurchaseConfirmed;
    }

    void OnDestroy()
    {
        // Only the owning instance detaches. A replaced instance was already detached by its
        // successor in InitializePurchasing.
        if (s_Current == this) { UnsubscribeStoreEvents(); s_Current = null; }
    }

    private bool IsInitialized()
    {
        // True only after a product fetch succeeded. A connection alone does not count, and
        // StoreFailed sets it back to false.
        return m_Products != null;
    }

    static Product FindProduct(IReadOnlyList<Product> products,string productId){
        // A null list gives null, and the first product whose definition id matches wins.
        return products?.FirstOrDefault(p=>p.definition.id==productId);
    }



    void InitializeUnityGamingServices(Action onSuccess, Action<string> onError)
    {
        var options = new InitializationOptions()
            .SetEnvironmentName("production");

        try
        {
            UnityServices.InitializeAsync(options).ContinueWith(task => onSuccess());
        }
        catch(Exception exception)
        {
            onError(exception.Message);
        }
    }

    void OnSuccess()
    {
    }

    void OnError(string message)
    {
        Debug.LogError($"Unity Gaming Services failed to initialize with error: {message}.");
    }

    public void OpenPremiumShop() { OpenShop("services"); }
    public void OpenVipShop() { OpenShop("vip"); }
    public void OpenRemoteServicesShop() { OpenShop("remote"); }
    public void OpenGemShop()
    {
        // The tabbed ShopController is preferred. GemShopController is used only when that shop
        // cannot be installed.
        if (OpenShop("gems")) return;
        GemShopController.Install(this.ObjectHelper);
        GemShopController.TryOpen(this.ObjectHelper);
    }
    bool OpenShop(string tab)
    {
        if(!ShopController.Install(this.ObjectHelper))return false;
        // The true argument also finds an inactive ShopController. If none is found the call is
        // skipped, yet true is still returned.
        this.ObjectHelper.GetComponentInChildren<ShopController>(true)?.Open(tab);
        return true;
    }
    public void gems0() { BuyProductID(gems_0); }
    public void gems1() { BuyProductID(gems_1); }
    public void gems2() { BuyProductID(gems_2); }
    public void gems3() { BuyProductID(gems_3); }
    public void vip0() { BuyProductID(vip_0); }
    public void vip1() { BuyProductID(vip_1); }
    public void vip2() { BuyProductID(vip_2); }

    void BuyProductID(string productId)
    {
        // Checked before the platform branch. Shop products are refused for guests and while a
        // purchase is in flight, on web as well as native.
        if (IsShopProduct(productId)&&(GuestCheckoutLocked||GemPurchasePending))return;
        if (Application.platform == RuntimePlatform.Android)
        {
            if (IsInitialized())
            {
                var product = FindProduct(m_Products,productId);
                if (product != null && product.availableToPurchase)
                {
                    // Pending is set before PurchaseProduct, so store callbacks that come later
                    // (Verifying, Failed, Cancelled) overwrite it instead of being overwritten.
                    if(IsShopProduct(productId))SetGemState(GemPurchaseState.Pending,()=>GemShopSnapshot.Text("purchasing","Purchase in progress"));
                    m_StoreController.PurchaseProduct(product);
                    this.ObjectHelper.NotificationHandler.UpdateLocalizedInfo(
                        () => LocalizationManager.Localize($"ui.buying.now"));
                    this.ObjectHelper.IRC_engine.inject_all_chats(LocalizationManager.Localize($"ui.buying.now"));
                }
                else
                {
                    this.ObjectHelper.NotificationHandler.UpdateLocalizedWarnings(
                        () => LocalizationManager.Localize($"error.iap.product"));
                    this.ObjectHelper.IRC_engine.inject_all_chats(LocalizationManager.Localize($"error.iap.product"));
                }
            }
            else
            {
                this.ObjectHelper.NotificationHandler.UpdateLocalizedWarnings(
                    () => LocalizationManager.Localize($"error.iap.notinit"));
                this.ObjectHelper.IRC_engine.inject_all_chats(LocalizationManager.Localize($"error.iap.notinit"));
            }
        }
        else
        {
            // Any product on a non-Android platform opens the same shop endpoint. The product id
            // only decides whether the gem state becomes WebOpened.
            openWebShop(this.ObjectHelper._endpoint_IAPshop);
            if(IsShopProduct(productId))SetGemState(GemPurchaseState.WebOpened,()=>GemShopSnapshot.Text("webopened","Web shop opened"));
        }
    }

    bool Obsolete(string entry,string orderId="")
    {
        // Returns false only for the live, current owner. Otherwise the callback is logged and
        // dropped, so the order stays unconfirmed with the store.
        if (this != null && s_Current == this) return false;
        Debug.LogWarning($"[WARNING][IAPmanager][{entry}] Manager destroyed or replaced, ignored; order kept unconfirmed: {orderId}");
        return true;
    }

    void OnProductsFetched(List<Product> products)
    {
        if (Obsolete("OnProductsFetched")) return;
        // The list is read from the controller instead of the callback argument. Clearing the
        // failure flag and fetching purchases continues the start-up chain into
        // OnPurchasesFetched.
        m_Products = m_StoreController.GetProducts();
        gemInitializationFailed=false;m_StoreController.FetchPurchases();
    }

    void OnStoreDisconnected(StoreConnectionFailureDescription failure){
        if(Obsolete("OnStoreDisconnected"))return;
        StoreFailed($"Store connection failed: {failure.Message}");
    }

    void OnProductsFetchFailed(ProductFetchFailed failure){
        if(Obsolete("OnProductsFetchFailed"))return;
        StoreFailed($"Product fetch failed: {failure.FailureReason}");
    }

    void StoreFailed(string errorMessage)
    {
        // Clearing the products makes IsInitialized false, so the Android purchase path reports
        // not-initialized until a new fetch succeeds.
        m_Products=null;gemInitializationFailed=true;
        // Only Pending is reset. A Verifying purchase is still waiting on the backend and is kept.
        if(GemState==GemPurchaseState.Pending)SetGemState(GemPurchaseState.Idle,null);
        this.ObjectHelper.NotificationHandler.UpdateLocalizedWarnings(
            () => string.Format(LocalizationManager.Localize("error.iap.initfailed"), errorMessage));
        this.ObjectHelper.IRC_engine.inject_all_chats(errorMessage);
        Debug.LogError($"[ERROR][IAPmanager][StoreFailed] {errorMessage}");
    }

    void OnPurchasesFetched(Orders orders)
    {
        if (Obsolete("OnPurchasesFetched")) return;
        // handle all pending orders left from a previous execution
        foreach (var order in orders.PendingOrders) OnPurchasePending(order);
    }

    void OnPurchasesFetchFailed(PurchasesFetchFailureDescription failure)
    {
        if (Obsolete("OnPurchasesFetchFailed")) return;
        Debug.LogError($"[ERROR][IAPmanager][OnPurchasesFetchFailed] {failure.FailureReason}: {failure.Message}");
    }
    /// <summary>
    /// Uses the first cart item only and gives null for an empty cart. IsShopProduct(null) is
    /// false, so such orders do not change the gem state.
    /// </summary>
    static string OrderProductId(Order order)=>order.CartOrdered.Items().FirstOrDefault()?.Product?.definition.id;

    void OnPurchasePending(PendingOrder order)
    {
        if (Obsolete("OnPurchasePending", order.Info.TransactionID)) return;
        // An order without a transaction ID is not stored, so update_purchase_status can never
        // confirm it.
        if (order.Info.TransactionID != null) pending_purchases[order.Info.TransactionID] = order;
        if (IsShopProduct(OrderProductId(order))) {
            SetGemState(GemPurchaseState.Verifying,()=>GemShopSnapshot.Text("verifying","Purchase verification pending"));
        }
    }

    void OnPurchaseDeferred(DeferredOrder order){
        if(Obsolete("OnPurchaseDeferred",order.Info.TransactionID))return;
        if(IsShopProduct(OrderProductId(order))){
            Func<string> status=()=>GemShopSnapshot.Text("deferred","Payment pending. Your item arrives when payment is approved. This can take several minutes.");
            // Idle rather than Pending, so GemPurchasePending is false and products count as
            // available again. The deferred message stays as the status.
            SetGemState(GemPurchaseState.Idle,status);
            this.ObjectHelper.NotificationHandler.UpdateLocalizedInfo(status);
        }
    }

    void OnPurchaseConfirmed(Order order)
    {
        // A successful confirmation needs no action here. Completion is already set in
        // update_purchase_status right after ConfirmPurchase.
        if (Obsolete("OnPurchaseConfirmed", order.Info.TransactionID)) return;
        // The product remains pending until backend validation delivers it. Failure is only logged.
        if (order is FailedOrder failed)
            Debug.LogError($"[ERROR][IAPmanager][OnPurchaseConfirmed] {OrderProductId(order)} {failed.FailureReason}: {failed.Details}");
    }

    // called when the backend validated the purchase receipt
    public void update_purchase_status(string transactionID)
    {
        if (Obsolete("update_purchase_status", transactionID)) return;
        // A null or unknown ID is logged and nothing is confirmed, which also covers duplicate or
        // late backend calls after the entry was removed.
        if (transactionID == null || !pending_purchases.TryGetValue(transactionID, out var order))
        {
            Debug.LogWarning($"[WARNING][IAPmanager][update_purchase_status] confirmation for unknown order, kept unconfirmed: {transactionID}");
            return;
        }
        // The order is confirmed to the store, removed, and then marked complete. A second call
        // with the same ID therefore takes the unknown-order path.
        m_StoreController.ConfirmPurchase(order); // notify store only on backend success
        pending_purchases.Remove(transactionID);
        SetShopPurchaseComplete(OrderProductId(order));
        this.ObjectHelper.IRC_engine.inject_all_chats(GemShopSnapshot.Text("completedetail","Purchase verified. It is added to your account."));
    }

    void OnPurchaseFailed(FailedOrder order)
    {
        if (Obsolete("OnPurchaseFailed", order.Info.TransactionID)) return;
        var productId=OrderProductId(order);
        // Non-shop products reach GemFailed but leave the gem state unchanged. The player is still
        // warned and the chat still gets the details.
        GemFailed(productId,order.FailureReason);
        this.ObjectHelper.NotificationHandler.UpdateLocalizedWarnings(() =>
            string.Format(LocalizationManager.Localize("error.iap.purchasefailed"), order.FailureReason.ToString()));
        this.ObjectHelper.IRC_engine.inject_all_chats("Purchase failed - Product: '" + productId + "'," +
            string.Format(" Purchase failure reason: {0},", order.FailureReason) +
            " Purchase failure details: " + order.Details);
    }

    void ConfigureGoogleFraudDetection(IGooglePlayStoreExtendedService googlePlayConfiguration, string playerID,
        string hwid){
        if(googlePlayConfiguration==null)return;
        // Account and device identifiers are hashed for Google's fraud-detection metadata.
        string accountHash=HashString(playerID),deviceHash=HashString(hwid);
        googlePlayConfiguration.SetObfuscatedAccountId(accountHash);
        googlePlayConfiguration.SetObfuscatedProfileId(deviceHash);
    }

    /// <summary>
    /// Each byte becomes two uppercase hex digits, so the SHA-256 digest gives a 64-character
    /// string.
    /// </summary>
    static string HashString(string input)
    {
        var sb = new System.Text.StringBuilder();
        foreach (byte b in GetHash(input))
            sb.Append(b.ToString("X2"));
        return sb.ToString();
    }

    static IEnumerable<byte> GetHash(string input)
    {
        using var md5 = System.Security.Cryptography.SHA256.Create();
        var hash = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(input));
        return hash;
    }

    /// <summary>
    /// A change detector: each Capture stores the current inputs and returns true when any of them
    /// differ from the last capture. The first capture always returns true.
    /// </summary>
    public sealed class ShopInputs
    {
        struct ProductInputs{
            public UnityEngine.Purchasing.Product Source;
            public UnityEngine.Purchasing.ProductMetadata Metadata;
            public string Id,Price,Currency,Title,Description;
            public decimal Amount;
            public bool Exists,Available,HasMetadata;
            /// <summary>
            /// The product and metadata are compared by reference, and the strings and decimal by
            /// value. A missing product or metadata captures as nulls and a zero amount.
            /// </summary>
            public bool Capture(string id,UnityEngine.Purchasing.Product product){
                var metadata=product?.metadata;
                bool exists=product!=null,available=exists&&product.availableToPurchase,
                    hasMetadata=metadata!=null;
                string price=metadata?.localizedPriceString,currency=metadata?.isoCurrencyCode,
                    title=metadata?.localizedTitle,description=metadata?.localizedDescription;
                decimal amount=metadata?.localizedPrice??0m;
                bool changed=Source!=product||Metadata!=metadata||Id!=id||Exists!=exists||Available!=available||
                    HasMetadata!=hasMetadata||Price!=price||Currency!=currency||Title!=title||
                    Description!=description||Amount!=amount;
                Source=product;Metadata=metadata;Id=id;Exists=exists;Available=available;
                HasMetadata=hasMetadata;Price=price;Currency=currency;Title=title;
                Description=description;Amount=amount;
                return changed;
            }
        }
        /// <summary>
        /// Slots 0–3 hold gems_0–gems_3 and slots 4–6 hold vip_0–vip_2, matching the switch in
        /// Capture.
        /// </summary>
        readonly ProductInputs[] products=new ProductInputs[7];
        IAPmanager manager;ObjectHelper helper;PlayerAccountInfo account,purchaseAccount;
        int balance;bool captured,accountPending,accountTimedOut,initializationFailed,
            initialized,web,guestCheckoutLocked,guest;
        GemPurchaseState state;Func<string> status;string endpoint,language;
        public bool Capture(IAPmanager source,PlayerAccountInfo currentPurchaseAccount){
            var objHelper=source.ObjectHelper;
            var player=objHelper!=null?objHelper.LocalPlayerObject:null;
            PlayerAccountInfo account=null;
            if(player!=null)player.TryGetComponent(out account);
            int balance=account!=null?account.PlayerIAPcurrency:0;
            // Pending comes only from the supplied purchase account. The timeout falls back to the
            // local player's account when none is supplied.
            bool pending=currentPurchaseAccount!=null&&currentPurchaseAccount.GemPurchasePending;
            var localPurchaseAccount=currentPurchaseAccount!=null?currentPurchaseAccount:account;
            bool timedOut=localPurchaseAccount!=null&&localPurchaseAccount.GemPurchaseTimedOut;
            bool web=Application.platform!=RuntimePlatform.Android;
            string endpoint=objHelper!=null?objHelper._endpoint_IAPshop:null,
                language=LocalizationManager.Language;
            bool initialized=source.IsInitialized(),guestCheckoutLocked=source.GuestCheckoutLocked,
                guest=GuestAccount.IsGuest;
            // The status is compared by delegate reference. Each SetGemState call usually installs
            // a new closure, so even an identical message counts as a change.
            bool changed=!captured||this.manager!=source||this.helper!=objHelper||this.account!=account||
                this.purchaseAccount!=currentPurchaseAccount||this.balance!=balance||this.accountPending!=pending||
                this.accountTimedOut!=timedOut||
                this.state!=source.GemState||!ReferenceEquals(this.status,source._gemStatus)||
                initializationFailed!=source.gemInitializationFailed||this.initialized!=initialized||
                this.guestCheckoutLocked!=guestCheckoutLocked||this.guest!=guest||this.web!=web||
                this.endpoint!=endpoint||this.language!=language;
            this.manager=source;this.helper=objHelper;this.account=account;
            this.purchaseAccount=currentPurchaseAccount;
            this.balance=balance;this.accountPending=pending;this.accountTimedOut=timedOut;
            this.state=source.GemState;this.status=source._gemStatus;
            initializationFailed=source.gemInitializationFailed;this.initialized=initialized;
            this.web=web;this.guestCheckoutLocked=guestCheckoutLocked;this.guest=guest;
            this.endpoint=endpoint;this.language=language;
            captured=true;
            for(int i=0;i<products.Length;i++){
                string id=i switch{0=>IAPmanager.gems_0,1=>IAPmanager.gems_1,2=>IAPmanager.gems_2,
                    3=>IAPmanager.gems_3,4=>IAPmanager.vip_0,5=>IAPmanager.vip_1,_=>IAPmanager.vip_2};
                Product product=null;
                // Reads the shared static product list directly, so a fetch or a StoreFailed reset
                // shows up as a change on the next capture.
                if(IAPmanager.m_Products!=null)for(int j=0;j<IAPmanager.m_Products.Count;j++){
                    var candidate=IAPmanager.m_Products[j];
                    if(candidate!=null&&candidate.definition.id==id){product=candidate;break;}
                }
                // Every slot is captured even after a change has been found, so all seven stored
                // entries are current for the next comparison.
                changed|=products[i].Capture(id,product);
            }
            return changed;
        }
    }
    public enum GemPurchaseState{Idle,Pending,Verifying,Complete,Failed,Cancelled,WebOpened}
    /// <summary>
    /// Keyed by store transaction ID. Entries stay until update_purchase_status confirms them and
    /// are never confirmed without that backend call.
    /// </summary>
    Dictionary<string, PendingOrder> pending_purchases = new Dictionary<string, PendingOrder>();
    /// <summary>
    /// Called with the shop endpoint on the web purchase path. By default it is
    /// Application.OpenURL.
    /// </summary>
    Action<string> openWebShop = Application.OpenURL;
}
