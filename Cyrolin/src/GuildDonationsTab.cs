/*
 * Drives the guild donation tab's UI Toolkit panel: it reads an amount, checks it against a
 * minimum and the player's balance, and opens a confirmation for a gold or gems donation through
 * the player's ObjectHelper. Init looks up the elements under a content root, and
 * BeginActiveSession runs when the root is set and the component is enabled. A session binds the
 * local player's guild, subscribes to its bank-change event and caches the bank totals. A bank
 * change on the waiting currency, or a 10-second timeout, ends a pending donation and clears the
 * statistics tab's cache. Update re-reads the local guild once per unscaled second so the tab
 * follows guild changes and balance updates.
 */
using System;
using System.Collections;
using Assets.SimpleLocalization;
using Mirror;
using UnityEngine;
using UnityEngine.UIElements;

public class GuildDonationsTab : MonoBehaviour
{
    private const int COOLDOWN_SECONDS = 30;

    private VisualElement _contentRoot;
    private TextField _amountInput;
    private Button _goldButton;
    private Button _gemsButton;
    private Label _goldCooldownLabel;
    private Label _gemsCooldownLabel;
    private VisualElement _spinner;
    private VisualElement _balanceGold;
    private VisualElement _balanceGems;
    /// <summary>
    /// The four rendered strings remember what was last drawn, so captions and balances are rebuilt
    /// only when their text changes.
    /// </summary>
    private string _renderedGoldCaption;
    private string _renderedGemsCaption;
    private string _renderedGoldBalance;
    private string _renderedGemsBalance;

    /// <summary>
    /// A non-null cooldown routine means that currency's button stays disabled; the routine clears
    /// its own field when it finishes.
    /// </summary>
    private Coroutine _goldCooldownRoutine;
    private Coroutine _gemsCooldownRoutine;
    private Coroutine _spinnerTimeoutRoutine;

    // Array index 0 = SLOT_GOLD, 1 = SLOT_GEMS — always use named constants, never bare numbers.
    private static readonly int SLOT_GOLD = 0;
    private static readonly int SLOT_GEMS = 1;
    /// <summary>
    /// Waiting flags per currency, indexed by SLOT_GOLD and SLOT_GEMS.
    /// </summary>
    private readonly bool[] _isWaiting = new bool[2];

    private PlayerGeneral _playerGeneral;
    private PlayerGuild _boundGuild;
    private PlayerGuild _currentlySubscribedGuild;
    /// <summary>
    /// Bank totals from the last CacheBankState call; OnGuildBankChanged compares against them to
    /// tell which currency moved.
    /// </summary>
    private long _lastKnownGuildGold;
    private int _lastKnownGuildGems;
    private float _lastInstanceCheckTime;
    private bool _sessionStarted;
    private bool _panelHidden;

    public void RefreshLanguage()
    {
        if (_contentRoot == null) return;
        GuildUiLocalization.SetPlaceholder(_amountInput, "ui.guild.donations.amount.placeholder", "Amount");
        RefreshDonationsContent();
    }

    public void Init(VisualElement contentRoot)
    {
        // A different root means new elements, so the render caches are cleared to force captions
        // and balances to be drawn onto them.
        if (_contentRoot != contentRoot)
        {
            _renderedGoldCaption = _renderedGemsCaption = null;
            _renderedGoldBalance = _renderedGemsBalance = null;
        }
        _contentRoot = contentRoot;

        if (_contentRoot == null)
        {
            LogWarning("Init", "Content root is missing.");
            return;
        }

        _amountInput = QSafe<TextField>("donate-amount-input");
        _goldButton = QSafe<Button>("donate-gold-btn");
        _gemsButton = QSafe<Button>("donate-gems-btn");
        _goldCooldownLabel = QSafe<Label>("donate-gold-cooldown");
        _gemsCooldownLabel = QSafe<Label>("donate-gems-cooldown");
        _spinner = QSafe<VisualElement>("guild-save-spinner");
        _balanceGold = QSafe<VisualElement>("donations-balance-gold");
        _balanceGems = QSafe<VisualElement>("donations-balance-gems");

        GuildUiLocalization.SetPlaceholder(_amountInput, "ui.guild.donations.amount.placeholder", "Amount");

        SetSpinnerVisible(false);

        // If the component is disabled now, OnEnable starts the session once it is enabled.
        if (isActiveAndEnabled && !_sessionStarted)
            BeginActiveSession();
    }

    public void ForceRebind(VisualElement contentRoot)
    {
        // Clearing the flag lets Init run BeginActiveSession again even when a session is already
        // marked as started.
        _sessionStarted = false;
        _panelHidden = false;
        Init(contentRoot);
    }

    public void SetPanelHidden(bool hidden)
    {
        // While hidden, RefreshDonationsContent returns early, so showing the panel needs one
        // catch-up refresh.
        _panelHidden = hidden;
        if (!hidden)
            RefreshDonationsContent();
    }

    private void OnEnable()
    {
        if (_contentRoot != null)
            BeginActiveSession();
    }

    private void OnDisable()
    {
        // The flag is reset so the next OnEnable binds and registers everything again.
        _sessionStarted = false;

        UnregisterCallbacks();
        StopCooldown(ref _goldCooldownRoutine);
        StopCooldown(ref _gemsCooldownRoutine);
        StopCooldown(ref _spinnerTimeoutRoutine);

        // Pending waits are dropped, not resumed, because their timeout routine was stopped above.
        _isWaiting[SLOT_GOLD] = false;
        _isWaiting[SLOT_GEMS] = false;
        SetSpinnerVisible(false);
        RefreshDonationButtons();
    }

    private void BeginActiveSession()
    {
        if (_sessionStarted || _contentRoot == null)
            return;

        // BindGuild must run first: it fills _playerGeneral and _boundGuild, which the
        // subscription, the bank cache and the balance display all read.
        BindGuild();
        RegisterCallbacks();
        CacheBankState();
        RefreshCooldownLabels();
        RefreshDonationButtons();
        RefreshDonationsContent();
        // Set last, so a return from inside the earlier steps would not mark the session as
        // started.
        _sessionStarted = true;
    }

    private void Update()
    {
        // Unscaled time keeps the one-second throttle running while the game's time scale is zero.
        if (Time.unscaledTime - _lastInstanceCheckTime < 1f)
            return;

        _lastInstanceCheckTime = Time.unscaledTime;
        var localGuild = GetLocalPlayerGuild();
        // Runs every second even without a guild change, so balance text follows inventory
        // changes.
        RefreshDonationsContent();

        if (localGuild == _currentlySubscribedGuild)
            return;

        UpdateGuildSubscription(localGuild);
        CacheBankState();
        // A guild switch ends any pending donation, because its bank event can no longer arrive
        // from the new guild.
        CompletePendingDonation();
    }

    private void RegisterCallbacks()
    {
        if (_goldButton != null)
        {
            // Removing before adding keeps a single click handler when callbacks are registered
            // more than once.
            _goldButton.clicked -= DonateGold;
            _goldButton.clicked += DonateGold;
        }
        if (_gemsButton != null)
        {
            _gemsButton.clicked -= DonateGems;
            _gemsButton.clicked += DonateGems;
        }
        if (_amountInput != null)
            _amountInput.RegisterValueChangedCallback(OnAmountInputChanged);
        _amountInput?.RegisterCallback<KeyDownEvent>(OnAmountKeyDown, TrickleDown.TrickleDown);

        // BindGuild has already subscribed to this guild, so this call usually only resyncs
        // _boundGuild.
        UpdateGuildSubscription(_boundGuild);
    }

    private void UnregisterCallbacks()
    {
        if (_goldButton != null) _goldButton.clicked -= DonateGold;
        if (_gemsButton != null) _gemsButton.clicked -= DonateGems;
        if (_amountInput != null) _amountInput.UnregisterValueChangedCallback(OnAmountInputChanged);
        _amountInput?.UnregisterCallback<KeyDownEvent>(OnAmountKeyDown, TrickleDown.TrickleDown);
        // Passing null removes the bank-change handler and clears _boundGuild.
        UpdateGuildSubscription(null);
    }

    private void OnAmountInputChanged(ChangeEvent<string> evt)
    {
        // A button is enabled only for a positive integer, e.g. "25" enables and "0", "-3" or
        // "abc" disable.
        var amountValid = int.TryParse(evt.newValue, out var amount) && amount > 0;
        if (_goldButton != null)
            _goldButton.SetEnabled(amountValid && !_isWaiting[SLOT_GOLD] && _goldCooldownRoutine == null);
        if (_gemsButton != null)
            _gemsButton.SetEnabled(amountValid && !_isWaiting[SLOT_GEMS] && _gemsCooldownRoutine == null);
        RefreshDonationsContent();
    }

    private void OnAmountKeyDown(KeyDownEvent evt)
    {
        // Enter donates gold only when GuildEnterKey.Handle returns true and the gold button is
        // currently enabled.
        if (!GuildEnterKey.Handle(evt, false))
            return;
        if (_goldButton != null && _goldButton.enabledInHierarchy)
            DonateGold();
    }

    private void DonateGold()
    {
        // The minimum comes from a localized string; if it does not parse as an integer, 1 is
        // used.
        var minimumAmount = int.TryParse(LocalizationManager.Localize("guild.min.gold.donation"), out var localizedMinimum) ? localizedMinimum : 1;
        if (!TryGetAmount(minimumAmount, out var amount))
            return;
        // The gold balance check comes after TryGetAmount, so a too-small amount warns about the
        // minimum first.
        if (_playerGeneral == null || _playerGeneral.PlayerInventory == null || _playerGeneral.PlayerInventory.Gold < amount)
        {
            Warn(LocalizationManager.Localize("ui.not-enough.gold"));
            return;
        }

        var objectHelper = GetObjectHelper();
        if (objectHelper == null)
            return;

        Debug.Log($"[INFO][{gameObject.scene.name}][GuildDonationsTab][DonateGold] donation_confirm_opened type=gold amount={amount}");
        // The confirmation dialog is only opened here; this method does not change any balance
        // itself.
        objectHelper.guild_donate_gold_confirmation(amount);
    }

    private void DonateGems()
    {
        // The gems minimum uses its own localization key, with the same fallback of 1.
        var minimumAmount = int.TryParse(LocalizationManager.Localize("guild.min.iap.donation"), out var localizedMinimum) ? localizedMinimum : 1;
        if (!TryGetAmount(minimumAmount, out var amount))
            return;
        if (_playerGeneral == null || _playerGeneral.PlayerAccountInfo == null || _playerGeneral.PlayerAccountInfo.PlayerIAPcurrency < amount)
        {
            Warn(LocalizationManager.Localize("ui.iap.not.enoughgems"));
            return;
        }

        var objectHelper = GetObjectHelper();
        if (objectHelper == null)
            return;

        Debug.Log($"[INFO][{gameObject.scene.name}][GuildDonationsTab][DonateGems] donation_confirm_opened type=premium amount={amount}");
        objectHelper.guild_donate_iap_confirmation(amount);
    }

    private bool TryGetAmount(int minimumAmount, out int amount)
    {
        amount = 0;
        // Example: minimum 10 and input "5" gives the minimum warning and false; non-numeric input
        // or a missing field warns the same way.
        if (_amountInput == null || !int.TryParse(_amountInput.value, out amount) || amount < minimumAmount)
        {
            Warn(GuildUiLocalization.LocalizeFormat("ui.guild.donations.min", "Minimum donation is {0}.", minimumAmount));
            return false;
        }

        // With no bound guild the result is false but no warning is shown.
        return _boundGuild != null;
    }

    // Shared cooldown countdown — drives one slot's button disabled state and label.
    private IEnumerator CooldownRoutine(bool isGold, Button button, Label label)
    {
        // The button is disabled immediately, before the first label update.
        if (button != null) button.SetEnabled(false);

        // Counts 30, 29 … 1, one per second, so the label shows the seconds left and then reads
        // ready.
        for (var seconds = COOLDOWN_SECONDS; seconds > 0; seconds--)
        {
            RefreshCooldownLabel(label, isGold, seconds);
            yield return new WaitForSeconds(1f);
        }

        RefreshCooldownLabel(label, isGold, 0);
        // Clearing the field before RefreshDonationButtons lets that call enable the button again.
        if (isGold)
            _goldCooldownRoutine = null;
        else
            _gemsCooldownRoutine = null;
        RefreshDonationButtons();
        RefreshDonationsContent();
    }

    private void BeginPendingDonation(int slot)
    {
        // Marks only this slot as waiting, but RefreshDonationButtons disables both buttons while
        // either slot waits.
        _isWaiting[slot] = true;
        SetSpinnerVisible(true);
        RefreshDonationButtons();

        // Restarting the timeout means a new pending donation gets a full 10 seconds.
        StopCooldown(ref _spinnerTimeoutRoutine);
        _spinnerTimeoutRoutine = StartCoroutine(SpinnerTimeoutRoutine());
    }

    private IEnumerator SpinnerTimeoutRoutine()
    {
        yield return new WaitForSeconds(10f);
        // Ends the wait if no matching bank change has already ended it.
        CompletePendingDonation();
    }

    private void CompletePendingDonation()
    {
        // Both slots are cleared together, since only one spinner and one timeout are shared.
        _isWaiting[SLOT_GOLD] = false;
        _isWaiting[SLOT_GEMS] = false;
        StopCooldown(ref _spinnerTimeoutRoutine);
        SetSpinnerVisible(false);
        RefreshDonationButtons();
        RefreshDonationsContent();

        // Invalidate the stats cache so the statistics tab shows the new server value.
        var statsTab = GetComponent<GuildStatisticsTab>();
        if (statsTab != null)
        {
            statsTab.ClearCache();
            Debug.Log($"[INFO][{gameObject.scene.name}][GuildDonationsTab][CompletePendingDonation] stats_cache_cleared");
        }
        else
        {
            Debug.LogWarning($"[WARNING][{gameObject.scene.name}][GuildDonationsTab][CompletePendingDonation] stats_tab_not_found — cache not cleared");
        }
    }

    // Stops a running routine and clears its reference.
    private void StopCooldown(ref Coroutine routine)
    {
        if (routine != null)
        {
            StopCoroutine(routine);
            routine = null;
        }
    }

    private void SetSpinnerVisible(bool visible)
    {
        // Display None removes the spinner from layout, not just from view.
        if (_spinner != null)
            _spinner.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
    }

    private void RefreshCooldownLabels()
    {
        RefreshCooldownLabel(_goldCooldownLabel, true, 0);
        RefreshCooldownLabel(_gemsCooldownLabel, false, 0);
    }

    private void RefreshCooldownLabel(Label label, bool isGold, int secondsRemaining)
    {
        if (label == null)
            return;

        var prefixKey = isGold ? "ui.guild.donations.cooldown.gold" : "ui.guild.donations.cooldown.iap";
        var prefixFallback = isGold ? "Gold cooldown" : "Gems cooldown";
        // Binding a closure lets the label's text be rebuilt in the current language later;
        // secondsRemaining is fixed at the value given here.
        GuildUiLocalization.Bind(label, () =>
            GuildUiLocalization.Localize(prefixKey, prefixFallback) +
            (secondsRemaining > 0
                ? GuildUiLocalization.LocalizeFormat("ui.guild.donations.cooldown.seconds", ": {0}s", secondsRemaining)
                : GuildUiLocalization.Localize("ui.guild.donations.cooldown.ready", ": ready")));
    }

    private void RefreshDonationButtons()
    {
        // Either waiting slot disables both buttons.
        var pending = _isWaiting[SLOT_GOLD] || _isWaiting[SLOT_GEMS];
        var amountValid = _amountInput != null && int.TryParse(_amountInput.value, out var amount) && amount > 0;
        if (_goldButton != null)
            _goldButton.SetEnabled(amountValid && !pending && _goldCooldownRoutine == null);
        if (_gemsButton != null)
            _gemsButton.SetEnabled(amountValid && !pending && _gemsCooldownRoutine == null);
    }

    private void RefreshDonationsContent()
    {
        if (_panelHidden)
            return;

        RefreshDonationButtonContent();
        RefreshBalanceDisplay();
    }

    private void RefreshDonationButtonContent()
    {
        if (_goldButton == null || _gemsButton == null)
            return;

        // Captions are compared after localization, so a language change triggers a rebuild
        // through RefreshLanguage.
        var goldCaption = GuildUiLocalization.Localize("ui.guild.donations.btn.gold.prefix", "Donate Gold");
        var gemsCaption = GuildUiLocalization.Localize("ui.guild.donations.btn.iap.prefix", "Donate Gems");
        if (_renderedGoldCaption != goldCaption)
        {
            CurrencyButtonHelper.SetButtonGoldIcon(_goldButton, goldCaption);
            // The gold balance uses the same currency id, 7700, and the gems button and balance
            // use 7701.
            GuildCurrencyIconHelper.ApplyButtonCurrency(_goldButton, 7700);
            _renderedGoldCaption = goldCaption;
        }
        if (_renderedGemsCaption != gemsCaption)
        {
            CurrencyButtonHelper.SetButtonIapIcon(_gemsButton, gemsCaption);
            GuildCurrencyIconHelper.ApplyButtonCurrency(_gemsButton, 7701);
            _renderedGemsCaption = gemsCaption;
        }
    }

    private void RefreshBalanceDisplay()
    {
        if (_playerGeneral == null)
            return;

        // A missing inventory or account info shows as 0 instead of skipping the display.
        var gold = _playerGeneral.PlayerInventory != null ? _playerGeneral.PlayerInventory.Gold : 0L;
        var gems = _playerGeneral.PlayerAccountInfo != null ? _playerGeneral.PlayerAccountInfo.PlayerIAPcurrency : 0;
        // The group format gives e.g. 1234567 as "1,234,567", with the separator taken from the
        // current culture.
        var goldText = string.Format("{0:#,##0}", gold);
        var gemsText = string.Format("{0:#,##0}", gems);
        // Rebuilding only on changed text avoids redrawing the element every second from Update.
        if (_balanceGold != null && _renderedGoldBalance != goldText)
        {
            CurrencyButtonHelper.BuildBalanceItem(_balanceGold, goldText, true);
            GuildCurrencyIconHelper.ApplyBalanceCurrency(_balanceGold, 7700);
            _renderedGoldBalance = goldText;
        }
        if (_balanceGems != null && _renderedGemsBalance != gemsText)
        {
            CurrencyButtonHelper.BuildBalanceItem(_balanceGems, gemsText, false);
            GuildCurrencyIconHelper.ApplyBalanceCurrency(_balanceGems, 7701);
            _renderedGemsBalance = gemsText;
        }
    }

    private ObjectHelper GetObjectHelper()
    {
        if (_playerGeneral != null && _playerGeneral.ObjectHelper != null)
            return _playerGeneral.ObjectHelper;

        LogWarning("GetObjectHelper", "ObjectHelper unavailable — cannot open confirmation modal.");
        return null;
    }

    private void BindGuild()
    {
        // Also refreshes _playerGeneral as a side effect of GetLocalPlayerGuild.
        UpdateGuildSubscription(GetLocalPlayerGuild());
    }

    private PlayerGuild GetLocalPlayerGuild()
    {
        // Mirror's local player is null before the client has spawned it, in which case both the
        // player and the guild end up null.
        var localPlayerIdentity = NetworkClient.localPlayer;
        _playerGeneral = localPlayerIdentity != null ? localPlayerIdentity.GetComponent<PlayerGeneral>() : null;
        return _playerGeneral != null ? _playerGeneral.PlayerGuild : null;
    }

    private void UpdateGuildSubscription(PlayerGuild nextGuild)
    {
        // Same guild: the event stays subscribed once and only the bound reference is synced.
        if (_currentlySubscribedGuild == nextGuild)
        {
            _boundGuild = nextGuild;
            return;
        }

        // Unsubscribing from the old guild first keeps at most one guild delivering bank events to
        // this tab.
        if (_currentlySubscribedGuild != null)
            _currentlySubscribedGuild.GuildBankChanged -= OnGuildBankChanged;

        _currentlySubscribedGuild = nextGuild;
        _boundGuild = nextGuild;

        if (_currentlySubscribedGuild != null)
            _currentlySubscribedGuild.GuildBankChanged += OnGuildBankChanged;
    }

    private void CacheBankState()
    {
        _lastKnownGuildGold = _boundGuild != null ? _boundGuild.Guild_bank_gold : 0;
        _lastKnownGuildGems = _boundGuild != null ? _boundGuild.Guild_bank_IAP_gems : 0;
    }

    private void OnGuildBankChanged()
    {
        BindGuild();
        // Differences are taken before CacheBankState; caching first would make both flags always
        // false.
        var goldChanged = _boundGuild != null && _boundGuild.Guild_bank_gold != _lastKnownGuildGold;
        var gemsChanged = _boundGuild != null && _boundGuild.Guild_bank_IAP_gems != _lastKnownGuildGems;
        CacheBankState();

        // Only complete the pending donation if the value that matches the waiting slot has changed.
        if ((_isWaiting[SLOT_GOLD] && goldChanged) || (_isWaiting[SLOT_GEMS] && gemsChanged))
            CompletePendingDonation();

        RefreshDonationsContent();
    }

    private void Warn(string message)
    {
        // Without a notification handler the warning is dropped silently.
        if (_playerGeneral?.ObjectHelper?.NotificationHandler != null)
            _playerGeneral.ObjectHelper.NotificationHandler.UpdateLocalizedWarnings(() => message);
    }

    private T QSafe<T>(string name) where T : VisualElement
    {
        // Returns null if the element or the root is missing; every caller null-checks the element
        // it gets.
        var element = _contentRoot?.Q<T>(name);
        if (element == null)
            Debug.LogWarning($"[WARNING][{gameObject.scene.name}][GuildDonationsTab][QSafe] guild_panel_missing_element name={name}");
        return element;
    }

    private void LogWarning(string methodName, string message)
    {
        // Uses the same bracketed log format as the other messages in this class.
        Debug.LogWarning($"[WARNING][{gameObject.scene.name}][GuildDonationsTab][{methodName}] {message}");
    }
}
