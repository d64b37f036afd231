/*
 * Runs the skin book's purchase and exchange confirmation modals and the equip, unequip, claim and
 * try-now actions for the local player. Commands go out through the player object, and ownership
 * is read back from the player's skin data. A purchase runs as a coroutine that checks ownership
 * every frame while chat notices can report a refusal or an unconfirmed result. A single-skin buy
 * that times out keeps listening, and OnSkinsSynced or a later notice settles it. Equip changes
 * are shown at once and rolled back if a refusal notice arrives within a short reply window.
 * InitializeModals must run before the modals or buttons work, and CleanupModals unbinds them.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// All collaborators come in as delegates, including coroutine start and stop. A null coroutine
/// starter makes purchases fire-and-forget, and the exchange timer helper receives the same
/// delegates.
/// </summary>
public class SkinBookModalManager
{
    private readonly Func<PlayerGeneral> _findLocalPlayer;
    private readonly Action _refreshUi;
    private readonly Action<int, SkinType> _setEquippedSkin;
    private readonly Action<SkinType> _clearEquippedSkin;
    private readonly Func<SkinBookPreviewController> _getPreviewController;
    private readonly Action<int> _onTryNowPreviewStarted;
    private readonly Func<IEnumerator, Coroutine> _startCoroutine;
    private readonly Action<Coroutine> _stopCoroutine;
    private readonly Func<PlayerSkinBookData> _getPlayerSkinData;

    /// <summary>
    /// Replaceable time source for every timeout and window here. Time.realtimeSinceStartup does
    /// not change with Time.timeScale, so a paused game does not stall these timers.
    /// </summary>
    public Func<float> Clock = () => Time.realtimeSinceStartup;

    /// <summary>
    /// Falls back to real time when Clock has been set to null, so the timeouts never read a null
    /// delegate.
    /// </summary>
    private float Now()
    {
        return Clock != null ? Clock() : Time.realtimeSinceStartup;
    }

    /// <summary>
    /// True while either BuyOne or BuyLook is running, because both store their coroutine handle in
    /// _lookPurchase.
    /// </summary>
    public bool LookPurchaseActive => _lookPurchase != null;
    /// <summary>
    /// Wait after each piece of a look is confirmed owned, before the next piece's purchase is
    /// sent.
    /// </summary>
    private const float PurchaseLockSeconds = 1.6f;

    /// <summary>
    /// PurchaseReplySeconds limits the wait for each piece of a look. BuyTimeoutSeconds limits a
    /// single-skin buy before it switches to waiting for a late outcome.
    /// </summary>
    private const float PurchaseReplySeconds = 6f;
    private const float BuyTimeoutSeconds = 20f;

    private const string BuyUnconfirmedKey = "ui.skinbook.buy.unconfirmed";
    private const string BuyUnconfirmedFallback =
        "Purchase result is not confirmed. Sign in again to check your skins and gems.";

    /// <summary>
    /// The ambiguous key does not end a late wait, and it leaves a look's bought count live. The
    /// confirmed-not-available key is shown with the ambiguous key's text through
    /// DisplayRefusalKey.
    /// </summary>
    internal const string BuyAmbiguousRefusalKey = "skinbook.error.not_available";
    internal const string BuyConfirmedNotAvailableKey = "skinbook.error.buy_not_available";

    /// <summary>
    /// A notice is a buy refusal if it is in this list or starts with "skinbook.error.". The
    /// cooldown key still counts as a refusal while a buy is in flight, but it is not a definitive
    /// late refusal.
    /// </summary>
    private const string BuyCooldownRefusalKey = "server.actions.cd";
    private static readonly string[] BuyRefusalKeys =
    {
        "server.tradepost.stale_session",
        BuyCooldownRefusalKey,
        "ui.iap.not.enoughgems",
        "ui.skinbook.not.ready",
    };

    /// <summary>
    /// Public so they can be replaced. The constructor installs defaults that go through the local
    /// player.
    /// </summary>
    public Action<int> SendPurchase;
    public Action<Action<string>, bool> BindPurchaseNotices;
    public Func<int> GemBalance;
    /// <summary>
    /// _noticePlayer is the player the default binder subscribed to. _boundPurchaseNotices keeps
    /// the binder that was used, so unbinding goes through the same delegate even if
    /// BindPurchaseNotices is swapped in the meantime.
    /// </summary>
    private PlayerGeneral _noticePlayer;
    private Action<Action<string>, bool> _boundPurchaseNotices;
    private bool _listeningForRefusal;
    private string _buyRefusal;
    private bool _buyUnconfirmed;
    /// <summary>
    /// Decides how OnPurchaseNotice routes a key. The first flag holds while BuyOne waits, the
    /// second after BuyOne timed out. _latePurchaseSkinId is the skin from that timed-out buy.
    /// </summary>
    private bool _awaitingSinglePurchaseNotice;
    private bool _awaitingLatePurchaseOutcome;
    private int _latePurchaseSkinId;

    /// <summary>
    /// Window after an equip or unequip during which a refusal notice restores the earlier equipped
    /// ids.
    /// </summary>
    private const float EquipReplySeconds = 5f;
    private static readonly string[] EquipRefusalKeys =
    {
        "server.tradepost.stale_session",
        "server.actions.cd",
        "skinbook.error.not_owned",
        "skinbook.error.not_found",
        "skinbook.error.class_mismatch",
        "skinbook.error.type_mismatch",
    };
    /// <summary>
    /// Snapshot for rolling back an equip. _equipUndoEnds set to 0 means no window is open.
    /// </summary>
    private PlayerGeneral _equipNoticePlayer;
    private int _undoBodySkinId;
    private int _undoWeaponSkinId;
    private float _equipUndoEnds;

    /// <summary>
    /// Handle of the running purchase coroutine. While it is non-null, confirm clicks are ignored.
    /// </summary>
    private Coroutine _lookPurchase;
    /// <summary>
    /// State of a look's partial-result label. OnPurchaseNotice and RefreshLookResult use it to
    /// rewrite the label after BuyLook has ended.
    /// </summary>
    private Label _lookResult;
    private int[] _lookResultIds = Array.Empty<int>();
    private int _lookResultBought;
    private string _lookResultRefusal;
    private bool _lookResultRefusalAmbiguous;

    private VisualElement _purchaseModal;
    private VisualElement _exchangeModal;
    private Button _purchaseConfirmButton;
    private Button _purchaseCancelButton;
    private Button _exchangeConfirmButton;
    private Button _exchangeCancelButton;
    private Label _exchangeCountdownLabel;

    /// <summary>
    /// What Confirm will buy. Price 0 means no quoted total, so the gem check is skipped.
    /// </summary>
    private int[] _pendingPurchaseSkinIds = Array.Empty<int>();
    private int _pendingPurchasePrice;
    private int _pendingExchangeSkinId;
    private SkinBookExchangeTimerHelper _exchangeTimerHelper;

    public SkinBookModalManager(SkinBookModalDependencies deps)
    {
        _findLocalPlayer = deps.FindLocalPlayer;
        _refreshUi = deps.RefreshUI;
        _setEquippedSkin = deps.SetEquippedSkin;
        _clearEquippedSkin = deps.ClearEquippedSkin;
        _getPreviewController = deps.GetPreviewController;
        _onTryNowPreviewStarted = deps.OnTryNowPreviewStarted;
        _startCoroutine = deps.StartCoroutine;
        _stopCoroutine = deps.StopCoroutine;
        _getPlayerSkinData = deps.GetPlayerSkinData;

        // Default sender. It does nothing, apart from logging, when no local player is found.
        SendPurchase = skinId =>
        {
            if (!TryGetLocalPlayer("SendPurchase", out var lp)) return;
            lp.CmdPurchaseSkin(skinId);
        };
        // Removes the handler from the previously bound player first, so rebinding never stacks
        // subscriptions. With listen false, _noticePlayer ends up null.
        BindPurchaseNotices = (handler, listen) =>
        {
            if (_noticePlayer != null) _noticePlayer.ChatNoticeReceived -= handler;
            _noticePlayer = listen ? _findLocalPlayer?.Invoke() : null;
            if (_noticePlayer != null) _noticePlayer.ChatNoticeReceived += handler;
        };
        GemBalance = ReadGemBalance;
    }

    /// <summary>
    /// Returns -1 when there is no player or account component. BalanceCoversQuotedTotal reads -1
    /// as an unknown balance and lets the purchase go ahead.
    /// </summary>
    private int ReadGemBalance()
    {
        var localPlayer = _findLocalPlayer?.Invoke();
        var account = localPlayer != null ? localPlayer.GetComponent<PlayerAccountInfo>() : null;
        return account != null ? account.PlayerIAPcurrency : -1;
    }

    /// <summary>
    /// Elements are queried before buttons because the countdown label lookup reads _exchangeModal.
    /// HideModals then resets all pending state.
    /// </summary>
    public void InitializeModals(VisualElement root)
    {
        QueryModalElements(root);
        QueryModalButtons(root);
        BindButtons(true);
        HideModals();
    }

    /// <summary>
    /// Stops a running purchase and its notice listener, and detaches the equip notice handler,
    /// before unbinding the buttons.
    /// </summary>
    public void CleanupModals()
    {
        StopLookPurchase();
        WatchEquipNotices(null);
        _exchangeTimerHelper?.StopExchangeCountdown();
        _exchangeTimerHelper?.ResetExchangeConfirmButtonState();
        BindButtons(false);
    }

    public void OnBuyClicked(int skinId)
    {
        ShowPurchaseModal(skinId);
    }

    /// <summary>
    /// Claim mode is left right after the command is sent; nothing waits for a reply.
    /// </summary>
    public void OnClaimClicked(int skinId)
    {
        if (!TryGetLocalPlayer("OnClaimClicked", out var lp)) return;
        lp.CmdClaimMilestoneSkin(skinId);
        SkinBookClaimMode.Exit();
    }

    public void OnEquipClicked(int skinId, SkinType type)
    {
        if (!TryGetLocalPlayer("OnEquipClicked", out var lp)) return;
        lp.CmdEquipSkin(skinId, (int)type);
        // The server command goes out first. The local change is then applied at once through
        // ShowEquipUntilReply.
        ShowEquipUntilReply(lp, () => _setEquippedSkin?.Invoke(skinId, type));
    }

    public void OnUnequipClicked(SkinType type)
    {
        if (!TryGetLocalPlayer("OnUnequipClicked", out var lp)) return;
        lp.CmdUnequipSkin((int)type);
        ShowEquipUntilReply(lp, () => _clearEquippedSkin?.Invoke(type));
    }

    /// <summary>
    /// Snapshots both equipped ids before the change so OnEquipNotice can restore them. Without
    /// skin data no snapshot is taken and the deadline is not refreshed.
    /// </summary>
    public void ShowEquipUntilReply(PlayerGeneral player, Action change)
    {
        var data = _getPlayerSkinData?.Invoke();
        if (data != null)
        {
            _undoBodySkinId = data.equippedBodySkinId;
            _undoWeaponSkinId = data.equippedWeaponSkinId;
            _equipUndoEnds = Now() + EquipReplySeconds;
        }
        WatchEquipNotices(player);
        change?.Invoke();
        _refreshUi?.Invoke();
    }

    /// <summary>
    /// Only listed keys inside the window roll back. Example: equip at t=10 sets the end to 15, so
    /// a refusal at 14 restores both body and weapon ids, while one at 16 is ignored.
    /// </summary>
    public void OnEquipNotice(string key)
    {
        if (key == null || System.Array.IndexOf(EquipRefusalKeys, key) < 0) return;
        if (Now() > _equipUndoEnds) return;
        EndEquipWindow();
        var data = _getPlayerSkinData?.Invoke();
        if (data == null) return;
        data.equippedBodySkinId = _undoBodySkinId;
        data.equippedWeaponSkinId = _undoWeaponSkinId;
        _refreshUi?.Invoke();
    }

    /// <summary>
    /// A skin sync counts as the equip reply and closes the undo window. It also settles a
    /// timed-out single buy as bought once that skin shows as owned.
    /// </summary>
    public void OnSkinsSynced()
    {
        EndEquipWindow();
        if (_awaitingLatePurchaseOutcome && _latePurchaseSkinId > 0 && Owns(_latePurchaseSkinId))
        {
            ListenForRefusal(false);
            ShowBoughtPurchaseResult();
            _refreshUi?.Invoke();
        }
    }

    private void EndEquipWindow()
    {
        _equipUndoEnds = 0f;
        WatchEquipNotices(null);
    }

    /// <summary>
    /// Moves the equip handler to a new player, or detaches it when given null, so at most one
    /// subscription exists.
    /// </summary>
    private void WatchEquipNotices(PlayerGeneral player)
    {
        if (_equipNoticePlayer != null) _equipNoticePlayer.ChatNoticeReceived -= OnEquipNotice;
        _equipNoticePlayer = player;
        if (_equipNoticePlayer != null) _equipNoticePlayer.ChatNoticeReceived += OnEquipNotice;
    }

    private static bool IsRefusalKey(string key)
    {
        return key != null && (key.StartsWith("skinbook.error.", System.StringComparison.Ordinal)
                               || System.Array.IndexOf(BuyRefusalKeys, key) >= 0);
    }

    /// <summary>
    /// Definitive late refusals end a timed-out buy as refused. The ambiguous and cooldown keys do
    /// not, so the late wait keeps listening after them.
    /// </summary>
    private static bool IsDefinitiveLateRefusalKey(string key)
    {
        return IsRefusalKey(key) && key != BuyAmbiguousRefusalKey && key != BuyCooldownRefusalKey;
    }

    public void OnExchangeClicked(int skinId)
    {
        ShowExchangeModal(skinId);
    }

    /// <summary>
    /// The UI refreshes and listeners are notified only if the preview actually started for this
    /// skin; a TryNow that did nothing returns quietly.
    /// </summary>
    public void OnTryNowClicked(int skinId, SkinType type)
    {
        var previewController = _getPreviewController.Invoke();
        if (previewController == null)
        {
            Debug.LogWarning("[WARNING][Client][SkinBookModalManager][OnTryNowClicked] Preview controller not found.");
            return;
        }

        previewController.TryNow(skinId, type);
        if (!previewController.IsPreviewActive || previewController.PreviewedSkinId != skinId) return;

        _refreshUi?.Invoke();
        _onTryNowPreviewStarted?.Invoke(skinId);
    }

    /// <summary>
    /// ListenForRefusal(false) also clears any late-outcome wait left from an earlier buy. Price
    /// stays 0 here, so no gem check runs on confirm.
    /// </summary>
    public void ShowPurchaseModal(int skinId)
    {
        ListenForRefusal(false);
        _pendingPurchaseSkinIds = new[] { skinId };
        _pendingPurchasePrice = 0;
        var skin = SkinBookDefinitions.GetSkin(skinId);
        if (skin == null)
            Debug.LogWarning($"[WARNING][Client][SkinBookModalManager][ShowPurchaseModal] Skin not found for id={skinId}.");
        if (skin != null)
            SkinBookCurrencyHelper.SetModalMessageWithGemPrice(
                QueryModalMessageContainer(_purchaseModal, "purchase-modal-message"),
                () => CollectionText.Format("ui.skinbook.buy.prefix", "Buy {0} for",
                                                 SkinCollectionText.Name(skin)) + " ",
                skin.price, "?");
        else
            SetModalMessage(_purchaseModal, "purchase-modal-message", () => CollectionText.Localize("ui.collections.buy.this.skin", "Buy this skin?"));
        SetModalVisible(_purchaseModal, true);
    }

    /// <summary>
    /// Look overload: price is the quoted total checked against the gem balance. Null ids become
    /// empty, and Confirm then just closes the modal.
    /// </summary>
    public void ShowPurchaseModal(int[] skinIds, Func<string> lookName, int price)
    {
        ListenForRefusal(false);
        _pendingPurchaseSkinIds = skinIds ?? Array.Empty<int>();
        _pendingPurchasePrice = price;
        SkinBookCurrencyHelper.SetModalMessageWithGemPrice(
            QueryModalMessageContainer(_purchaseModal, "purchase-modal-message"),
            () => CollectionText.Format("ui.skinbook.buy.prefix", "Buy {0} for", lookName()) + " ",
            price, "?");
        SetModalVisible(_purchaseModal, true);
    }

    /// <summary>
    /// The exchange countdown starts each time the modal opens; the timer helper controls the
    /// confirm button.
    /// </summary>
    public void ShowExchangeModal(int skinId)
    {
        _pendingExchangeSkinId = skinId;
        var skin = SkinBookDefinitions.GetSkin(skinId);
        if (skin == null)
            Debug.LogWarning($"[WARNING][Client][SkinBookModalManager][ShowExchangeModal] Skin not found for id={skinId}.");
        if (skin != null)
            SkinBookCurrencyHelper.SetModalMessageWithGemPrice(
                QueryModalMessageContainer(_exchangeModal, "exchange-modal-message"),
                () => CollectionText.Format("ui.skinbook.exchange.prefix",
                                                 "Exchange {0}? You will receive",
                                                 SkinCollectionText.Name(skin)) + " ",
                skin.exchangeValue, ".");
        else
            SetModalMessage(_exchangeModal, "exchange-modal-message", () => CollectionText.Localize("ui.collections.exchange.this.skin", "Exchange this skin?"));

        SetModalVisible(_exchangeModal, true);
        _exchangeTimerHelper?.StartExchangeCountdown();
    }

    /// <summary>
    /// Ignored while a buy runs or a timed-out buy is still unresolved, which blocks duplicate
    /// purchases. Without a coroutine starter only the first id is sent and the modal closes at
    /// once. Both buttons are disabled until the coroutine ends.
    /// </summary>
    public void OnPurchaseConfirmClicked()
    {
        if (_lookPurchase != null || _awaitingLatePurchaseOutcome) return;
        var skinIds = _pendingPurchaseSkinIds;
        if (skinIds.Length == 0) { _pendingPurchaseSkinIds = Array.Empty<int>(); HidePurchaseModal(); return; }
        if (!BalanceCoversQuotedTotal()) return;
        _pendingPurchaseSkinIds = Array.Empty<int>();
        if (_startCoroutine == null)
        {
            SendPurchase?.Invoke(skinIds[0]);
            HidePurchaseModal();
            return;
        }
        _purchaseConfirmButton?.SetEnabled(false);
        _purchaseCancelButton?.SetEnabled(false);
        if (skinIds.Length > 1)
        {
            _lookPurchase = _startCoroutine(BuyLook(skinIds));
            return;
        }
        CollectionText.Set(_purchaseConfirmButton, () => CollectionText.Localize("ui.skinbook.buying", "Buying..."));
        _lookPurchase = _startCoroutine(BuyOne(skinIds[0]));
    }

    /// <summary>
    /// Example: price 300 with balance 250 shows "Not enough gems", hides Confirm and returns
    /// false. A balance of -1 or a price of 0 passes.
    /// </summary>
    private bool BalanceCoversQuotedTotal()
    {
        if (_pendingPurchasePrice <= 0) return true;
        int balance = GemBalance != null ? GemBalance() : -1;
        if (balance < 0 || balance >= _pendingPurchasePrice) return true;
        _pendingPurchaseSkinIds = Array.Empty<int>();
        ShowPurchaseResult(() => CollectionText.Localize("ui.iap.not.enoughgems", "Not enough gems"));
        if (_purchaseConfirmButton != null)
            _purchaseConfirmButton.style.display = DisplayStyle.None;
        return false;
    }

    /// <summary>
    /// The do-while yields at least one frame before checking, so ownership or notices from the
    /// send are read on a later frame.
    /// </summary>
    private IEnumerator BuyOne(int skinId)
    {
        ListenForRefusal(true);
        _awaitingSinglePurchaseNotice = true;
        SendPurchase?.Invoke(skinId);
        float ends = Now() + BuyTimeoutSeconds;
        do yield return null;
        while (!Owns(skinId) && _buyRefusal == null && !_buyUnconfirmed && Now() < ends);
        var refusal = _buyRefusal;
        bool unconfirmed = _buyUnconfirmed;
        bool bought = Owns(skinId);
        // Timed out means no ownership, refusal or unconfirmed notice arrived within
        // BuyTimeoutSeconds.
        bool timedOut = !bought && refusal == null && !unconfirmed;
        _lookPurchase = null;
        _purchaseCancelButton?.SetEnabled(true);
        // The notice listener stays bound, so a late unconfirmed or definitive refusal notice can
        // still settle the result. Confirm is hidden so the same skin is not bought twice.
        if (timedOut)
        {
            _awaitingSinglePurchaseNotice = false;
            _awaitingLatePurchaseOutcome = true;
            _latePurchaseSkinId = skinId;
            _pendingPurchaseSkinIds = Array.Empty<int>();
            if (_purchaseConfirmButton != null)
                _purchaseConfirmButton.style.display = DisplayStyle.None;
            ShowPurchaseResult(() => CollectionText.Localize("ui.skinbook.buy.timeout",
                "No answer from the server. Check your skins before you buy again."));
        }
        else
        {
            // Unbinding also clears the outcome flags read just above, which is why they were
            // copied into locals first.
            ListenForRefusal(false);
            if (bought) ShowBoughtPurchaseResult();
            else if (unconfirmed) ShowUnconfirmedPurchaseResult();
            else ShowRefusedPurchaseResult(refusal, skinId);
        }
        _refreshUi?.Invoke();
    }

    private void ShowBoughtPurchaseResult()
    {
        ShowPurchaseResult(() => CollectionText.Localize("ui.skinbook.buy.ok", "Skin bought."));
        _pendingPurchaseSkinIds = Array.Empty<int>();
        if (_purchaseConfirmButton != null)
            _purchaseConfirmButton.style.display = DisplayStyle.None;
    }

    private void ShowUnconfirmedPurchaseResult()
    {
        ShowPurchaseResult(() => CollectionText.Localize(BuyUnconfirmedKey, BuyUnconfirmedFallback));
        _pendingPurchaseSkinIds = Array.Empty<int>();
        if (_purchaseConfirmButton != null)
            _purchaseConfirmButton.style.display = DisplayStyle.None;
    }

    internal static string DisplayRefusalKey(string refusal)
    {
        return refusal == BuyConfirmedNotAvailableKey ? BuyAmbiguousRefusalKey : refusal;
    }

    private void ShowRefusedPurchaseResult(string refusal, int skinId)
    {
        string displayKey = DisplayRefusalKey(refusal);
        ShowPurchaseResult(() => CollectionText.Localize("ui.skinbook.buy.failed",
            "The skin was not bought. Nothing was charged.") + " " + CollectionText.Localize(displayKey, displayKey));
        // On refusal the skin becomes pending again and Confirm is shown, so the user can retry
        // directly.
        _pendingPurchaseSkinIds = skinId > 0 ? new[] { skinId } : Array.Empty<int>();
        ResetConfirmButton();
    }

    /// <summary>
    /// Always unbinds first, then optionally rebinds. Every call, with true or false, also clears
    /// all buy outcome state, including a late wait. BuyOne therefore sets its awaiting flag after
    /// calling it.
    /// </summary>
    private void ListenForRefusal(bool listen)
    {
        if (_listeningForRefusal)
        {
            _boundPurchaseNotices?.Invoke(OnPurchaseNotice, false);
            _boundPurchaseNotices = null;
            _listeningForRefusal = false;
        }
        if (listen)
        {
            _boundPurchaseNotices = BindPurchaseNotices;
            _boundPurchaseNotices?.Invoke(OnPurchaseNotice, true);
            _listeningForRefusal = _boundPurchaseNotices != null;
        }
        _buyRefusal = null;
        _buyUnconfirmed = false;
        _awaitingSinglePurchaseNotice = false;
        _awaitingLatePurchaseOutcome = false;
        _latePurchaseSkinId = 0;
    }

    /// <summary>
    /// Three modes: during BuyOne, record the outcome for the loop; after a BuyOne timeout, settle
    /// the result directly; otherwise treat the key as a look notice.
    /// </summary>
    public void OnPurchaseNotice(string key)
    {
        if (_awaitingSinglePurchaseNotice)
        {
            if (key == BuyUnconfirmedKey)
            {
                _buyUnconfirmed = true;
                return;
            }

            if (IsRefusalKey(key)) _buyRefusal = key;
            return;
        }

        // Non-definitive keys are dropped here, so the wait continues until a definitive key, an
        // unconfirmed notice or a sync showing ownership.
        if (_awaitingLatePurchaseOutcome)
        {
            if (key == BuyUnconfirmedKey)
            {
                ListenForRefusal(false);
                ShowUnconfirmedPurchaseResult();
                _refreshUi?.Invoke();
                return;
            }

            if (IsDefinitiveLateRefusalKey(key))
            {
                int timedOutSkinId = _latePurchaseSkinId;
                ListenForRefusal(false);
                ShowRefusedPurchaseResult(key, timedOutSkinId);
                _refreshUi?.Invoke();
            }

            return;
        }

        // While BuyLook runs, only _buyRefusal is set and the coroutine's loop reads it. After
        // BuyLook ends, the first refusal rewrites the result label.
        if (key != BuyUnconfirmedKey && !IsRefusalKey(key)) return;
        _buyRefusal = key;
        if (_lookPurchase != null || _lookResult == null || _lookResultRefusal != null) return;
        _lookResultRefusal = key;
        // An ambiguous refusal keeps the bought count live from ownership. A definitive one
        // freezes it at the count owned now.
        _lookResultRefusalAmbiguous = key == BuyAmbiguousRefusalKey || key == BuyUnconfirmedKey;
        if (!_lookResultRefusalAmbiguous) _lookResultBought = CountOwned(_lookResultIds);
        ListenForRefusal(false);
        CollectionText.Set(_lookResult, LookResultText);
    }

    /// <summary>
    /// Replaces everything in the message container with a single result label. It returns null
    /// when the container is missing, so a look's label may be null.
    /// </summary>
    private Label ShowPurchaseResult(Func<string> text)
    {
        var message = QueryModalMessageContainer(_purchaseModal, "purchase-modal-message");
        if (message == null) return null;
        CollectionText.Unbind(message);
        message.Clear();
        var result = CollectionText.Label(text);
        result.name = "purchase-modal-result";
        result.AddToClassList("modal-message");
        result.AddToClassList("skinbook-modal-message-prefix");
        message.Add(result);
        return result;
    }

    /// <summary>
    /// Restores Confirm to enabled and visible with its "Buy" text, undoing the "Buying..." text
    /// and any hidden display.
    /// </summary>
    private void ResetConfirmButton()
    {
        if (_purchaseConfirmButton == null) return;
        _purchaseConfirmButton.SetEnabled(true);
        _purchaseConfirmButton.style.display = StyleKeyword.Null;
        CollectionText.Set(_purchaseConfirmButton, () => CollectionText.Localize("ui.collections.buy.92", "Buy"));
    }

    /// <summary>
    /// Pieces are bought strictly one at a time. Example with three pieces: the first is owned at
    /// 0.5s, so the second is sent at 2.1s. The first piece that fails stops the loop, and its
    /// refusal is null when it simply timed out.
    /// </summary>
    private IEnumerator BuyLook(int[] skinIds)
    {
        ClearLookResult();
        ListenForRefusal(true);
        int bought = 0;
        float lockEnds = 0f;
        string refusal = null;
        foreach (var skinId in skinIds)
        {
            while (Now() < lockEnds) yield return null;
            // Reset for each piece so a notice meant for an earlier piece does not end this
            // piece's wait.
            _buyRefusal = null;
            SendPurchase?.Invoke(skinId);
            float replyEnds = Now() + PurchaseReplySeconds;
            while (!Owns(skinId) && _buyRefusal == null && Now() < replyEnds) yield return null;
            if (Owns(skinId))
            {
                bought++;
                lockEnds = Now() + PurchaseLockSeconds;
            }
            else
            {
                refusal = _buyRefusal;
                break;
            }
        }
        _lookPurchase = null;
        _purchaseCancelButton?.SetEnabled(true);
        // Every piece bought closes the modal with no result text.
        if (refusal == null && bought == skinIds.Length)
        {
            ListenForRefusal(false);
            HidePurchaseModal();
            yield break;
        }
        _lookResultIds = skinIds;
        _lookResultBought = bought;
        _lookResultRefusal = refusal;
        // A plain timeout leaves refusal null, so the label reports the rest as not confirmed yet.
        _lookResultRefusalAmbiguous = refusal == BuyUnconfirmedKey;
        _lookResult = ShowPurchaseResult(LookResultText);
        if (_purchaseConfirmButton != null)
            _purchaseConfirmButton.style.display = DisplayStyle.None;
        // The listener stays bound after a timeout, so a later notice can still reach the label
        // through OnPurchaseNotice.
        if (refusal != null) ListenForRefusal(false);
    }

    /// <summary>
    /// A definitive refusal uses the frozen count. Otherwise the count is read live from ownership
    /// each time the text is built.
    /// </summary>
    private string LookResultText()
    {
        if (_lookResultRefusal != null && !_lookResultRefusalAmbiguous)
            return CollectionText.Format("ui.skinshop.partial.refused", "Bought {0} of {1} pieces.",
                                              _lookResultBought, _lookResultIds.Length) + " " + LookRefusalText();
        int bought = CountOwned(_lookResultIds);
        string result = CollectionText.Format("ui.skinshop.partial",
            "Bought {0} of {1} pieces. The rest is not confirmed yet.",
            bought, _lookResultIds.Length);
        return _lookResultRefusal != null ? result + " " + LookRefusalText() : result;
    }

    private string LookRefusalText()
    {
        if (_lookResultRefusal == BuyUnconfirmedKey)
            return CollectionText.Localize(BuyUnconfirmedKey, BuyUnconfirmedFallback);
        string displayKey = DisplayRefusalKey(_lookResultRefusal);
        return CollectionText.Localize(displayKey, displayKey);
    }

    private int CountOwned(int[] skinIds)
    {
        int owned = 0;
        foreach (var skinId in skinIds)
            if (Owns(skinId)) owned++;
        return owned;
    }

    private void ClearLookResult()
    {
        _lookResultIds = Array.Empty<int>();
        _lookResult = null;
        _lookResultBought = 0;
        _lookResultRefusal = null;
        _lookResultRefusalAmbiguous = false;
    }

    /// <summary>
    /// Once every piece of the look is owned the modal closes. A definitive refusal keeps the label
    /// fixed.
    /// </summary>
    public void RefreshLookResult()
    {
        if (_lookResult == null) return;
        if (_lookResultRefusal != null && !_lookResultRefusalAmbiguous) return;
        bool allOwned = true;
        foreach (var skinId in _lookResultIds)
            allOwned &= Owns(skinId);
        if (allOwned) { HidePurchaseModal(); return; }
        CollectionText.Set(_lookResult, LookResultText);
    }

    /// <summary>
    /// Returns false when no skin data is available, so a missing player reads as not owned.
    /// </summary>
    private bool Owns(int skinId)
    {
        var data = _getPlayerSkinData?.Invoke();
        return data != null && data.HasSkin(skinId);
    }

    /// <summary>
    /// Stopping here also unbinds notices and clears a late-outcome wait.
    /// </summary>
    private void StopLookPurchase()
    {
        if (_lookPurchase != null) _stopCoroutine?.Invoke(_lookPurchase);
        _lookPurchase = null;
        ListenForRefusal(false);
    }

    public void OnPurchaseCancelClicked()
    {
        HidePurchaseModal();
    }

    /// <summary>
    /// Checks the skin definition and the player's class before sending. With no local player the
    /// modal closes without sending.
    /// </summary>
    public void OnExchangeConfirmClicked()
    {
        if (_pendingExchangeSkinId <= 0)
        {
            HideExchangeModal();
            return;
        }

        if (TryGetLocalPlayer("OnExchangeConfirmClicked", out var localPlayer))
        {
            var skin = SkinBookDefinitions.GetSkin(_pendingExchangeSkinId);
            if (skin == null)
            {
                Debug.LogWarning("[WARNING][Client][SkinBookModalManager][OnExchangeConfirmClicked] Skin not found in definitions.");
                HideExchangeModal();
                return;
            }
            var localClass = SkinBookPlayerHelper.GetLocalPlayerClass(localPlayer);
            if (!localClass.HasValue || skin.playerClass != localClass.Value)
            {
                Debug.LogWarning($"[WARNING][Client][SkinBookModalManager][OnExchangeConfirmClicked] Class mismatch: player={localClass} skin={skin.playerClass}");
                HideExchangeModal();
                return;
            }

            localPlayer.CmdExchangeSkin(_pendingExchangeSkinId);
        }

        HideExchangeModal();
    }

    public void OnExchangeCancelClicked()
    {
        HideExchangeModal();
    }

    /// <summary>
    /// Closing mid-purchase stops the coroutine and drops any late-outcome wait, then restores both
    /// buttons.
    /// </summary>
    public void HidePurchaseModal()
    {
        StopLookPurchase();
        ResetConfirmButton();
        _purchaseCancelButton?.SetEnabled(true);
        _pendingPurchaseSkinIds = Array.Empty<int>();
        _pendingPurchasePrice = 0;
        ClearLookResult();
        SetModalVisible(_purchaseModal, false);
    }

    public void HideExchangeModal()
    {
        _pendingExchangeSkinId = 0;
        _exchangeTimerHelper?.StopExchangeCountdown();
        _exchangeTimerHelper?.ResetExchangeConfirmButtonState();
        SetModalVisible(_exchangeModal, false);
    }

    public void HideModals()
    {
        HidePurchaseModal();
        HideExchangeModal();
    }

    // -- UI Query Methods --

    private void QueryModalElements(VisualElement root)
    {
        _purchaseModal = root?.Q<VisualElement>("purchase-modal");
        _exchangeModal = root?.Q<VisualElement>("exchange-modal");
    }

    private void QueryModalButtons(VisualElement root)
    {
        _purchaseConfirmButton = QueryFirstButton(root, "purchase-confirm-button", "purchase-confirm", "purchase-modal-confirm", "confirm-purchase-button");
        _purchaseCancelButton = QueryFirstButton(root, "purchase-cancel-button", "purchase-cancel", "purchase-modal-cancel", "cancel-purchase-button");
        _exchangeConfirmButton = QueryFirstButton(root, "exchange-confirm-button", "exchange-confirm", "exchange-modal-confirm", "confirm-exchange-button");
        _exchangeCancelButton = QueryFirstButton(root, "exchange-cancel-button", "exchange-cancel", "exchange-modal-cancel", "cancel-exchange-button");
        _exchangeCountdownLabel = QueryOrCreateExchangeCountdownLabel(root);
        _exchangeTimerHelper = new SkinBookExchangeTimerHelper(_startCoroutine, _stopCoroutine, _exchangeConfirmButton, _exchangeCountdownLabel);
    }

    /// <summary>
    /// When the label is absent, one is created and inserted just before the buttons container, or
    /// appended if there is none. Without a content element it returns null.
    /// </summary>
    private Label QueryOrCreateExchangeCountdownLabel(VisualElement root)
    {
        var existing = root?.Q<Label>("exchange-countdown-label");
        if (existing != null)
            return existing;

        var content = _exchangeModal?.Q<VisualElement>("exchange-modal-content");
        var buttons = _exchangeModal?.Q<VisualElement>("exchange-modal-buttons");
        if (content == null)
            return null;

        var label = new Label { name = "exchange-countdown-label" };
        label.AddToClassList("exchange-countdown-label");

        if (buttons != null)
            content.Insert(content.IndexOf(buttons), label);
        else
            content.Add(label);

        return label;
    }

    private void BindButtons(bool subscribe)
    {
        BindButton(_purchaseConfirmButton, OnPurchaseConfirmClicked, subscribe);
        BindButton(_purchaseCancelButton, OnPurchaseCancelClicked, subscribe);
        BindButton(_exchangeConfirmButton, OnExchangeConfirmClicked, subscribe);
        BindButton(_exchangeCancelButton, OnExchangeCancelClicked, subscribe);
    }

    /// <summary>
    /// Subscribing twice would add the handler twice, so BindButtons(true) should run once per
    /// BindButtons(false).
    /// </summary>
    private void BindButton(Button button, Action handler, bool subscribe)
    {
        if (button == null || handler == null) return;
        if (subscribe) button.clicked += handler;
        else button.clicked -= handler;
    }

    private void SetModalVisible(VisualElement modal, bool visible)
    {
        if (modal != null)
            modal.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
    }

    private void SetModalMessage(VisualElement modal, string messageElementName, Func<string> message)
    {
        // Only works when the message element is a Label. The gem-price path accepts any
        // VisualElement container.
        if (modal?.Q<Label>(messageElementName) is Label messageLabel) { messageLabel.Clear(); CollectionText.Set(messageLabel, message); }
    }

    private VisualElement QueryModalMessageContainer(VisualElement modal, string messageElementName)
    {
        return modal?.Q<VisualElement>(messageElementName);
    }

    /// <summary>
    /// Names are tried in order and the first match wins, so one layout can use any of several
    /// naming variants.
    /// </summary>
    private Button QueryFirstButton(VisualElement root, params string[] names)
    {
        if (root == null || names == null) return null;

        for (int i = 0; i < names.Length; i++)
        {
            var button = root.Q<Button>(names[i]);
            if (button != null) return button;
        }

        return null;
    }

    /// <summary>
    /// The calling method's name goes into the warning so the log shows which action found no local
    /// player.
    /// </summary>
    private bool TryGetLocalPlayer(string method, out PlayerGeneral localPlayer)
    {
        localPlayer = _findLocalPlayer.Invoke();
        if (localPlayer != null)
            return true;

        Debug.LogWarning($"[WARNING][Client][SkinBookModalManager][{method}] Local player not found.");
        return false;
    }
}
