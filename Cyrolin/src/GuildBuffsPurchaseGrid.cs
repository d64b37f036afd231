/*
 * Drives the three bonus purchase cards. Init looks up each card's UXML elements by numbered name,
 * wires the click handlers and sets the icons. Refresh recomputes cost, percentage and duration
 * from guild level and member count, stores the costs and rewrites the card text. Card number i (1
 * to 3) is treated as Guild.bonus value i throughout. Click handlers read the cost arrays when
 * clicked, so they send whatever the latest Refresh stored, or 0 before any Refresh, to the local
 * player's ObjectHelper confirmation call.
 */
using System;
using System.Globalization;
using Mirror;
using UnityEngine;
using UnityEngine.UIElements;

// Builds the three "Activate with Gold / Activate with IAP" cards on top of UXML
// elements. Each card pre-computes its cost and opens a purchase confirmation on click.
public class GuildBuffsPurchaseGrid
{
    /// <summary>
    /// Every array below is sized by this and indexed 0 to CardCount - 1, while element names and
    /// bonus values use the 1-based card number.
    /// </summary>
    private const int CardCount = 3;

    private readonly Label[] _titles = new Label[CardCount];
    private readonly Label[] _explains = new Label[CardCount];
    private readonly Button[] _goldBtns = new Button[CardCount];
    private readonly Button[] _iapBtns = new Button[CardCount];
    private readonly VisualElement[] _icons = new VisualElement[CardCount];
    /// <summary>
    /// Kept so RegisterHandlers can detach the previous delegate before attaching a new one when
    /// Init runs again.
    /// </summary>
    private readonly Action[] _goldHandlers = new Action[CardCount];
    private readonly Action[] _iapHandlers = new Action[CardCount];
    /// <summary>
    /// Written by Refresh and read by the click handlers at click time; zero until the first
    /// Refresh.
    /// </summary>
    private readonly int[] _goldCosts = new int[CardCount];
    private readonly int[] _iapCosts = new int[CardCount];
    /// <summary>
    /// Limits the missing-icon warning to one per Init, which resets it.
    /// </summary>
    private bool _iconMissingLogged;

    public void Init(VisualElement contentRoot)
    {
        // A null root leaves every element array as it was.
        if (contentRoot == null) return;
        _iconMissingLogged = false;

        for (int i = 1; i <= CardCount; i++)
        {
            int idx = i - 1;
            _titles[idx] = contentRoot.Q<Label>("buffs-bonus-title-" + i);
            _explains[idx] = contentRoot.Q<Label>("buffs-bonus-explain-" + i);
            _goldBtns[idx] = contentRoot.Q<Button>("buffs-bonus-buy-gold-" + i);
            _iapBtns[idx] = contentRoot.Q<Button>("buffs-bonus-buy-iap-" + i);
            _icons[idx] = contentRoot.Q<VisualElement>("buffs-bonus-icon-" + i);
            // idx selects the array slot, and i is the bonus id sent with the purchase.
            RegisterHandlers(idx, i);
        }

        AssignBuffIcons();
    }

    private void AssignBuffIcons()
    {
        for (int i = 1; i <= CardCount; i++)
        {
            int idx = i - 1;
            if (_icons[idx] == null) continue;
            // Card i shows the sprite for bonus value i; AtlasIcon.Set is still called when the
            // sprite is null.
            Guild.bonus bonusType = (Guild.bonus)i;
            Sprite sprite = GuildBuffsTab.GetGuildBuffSprite(bonusType);
            AtlasIcon.Set(_icons[idx], sprite, true);
            if (sprite == null && !_iconMissingLogged)
            {
                _iconMissingLogged = true;
                Debug.LogWarning($"[WARNING][GuildBuffsPurchaseGrid][AssignBuffIcons] buff_icon_missing bonus={i} type={bonusType}");
            }
        }
    }

    // Refresh each card's title/explain/button text from the current guild level + member count.
    // `oh` formats the prices; without it they fall back to invariant number formatting.
    public void Refresh(PlayerGuild guild, ObjectHelper oh)
    {
        if (guild == null) return;
        // The guild level is floored, so a level of 4.9 counts as 4.
        int guildLevel = Mathf.FloorToInt(guild.Guild_level);
        int members = guild.PlayerGuildSize_v2;

        for (int i = 1; i <= CardCount; i++)
        {
            int idx = i - 1;
            Guild.bonus bonus = (Guild.bonus)i;
            // For exp_player at level 20 with 10 members this yields gold 1,212,500, iap 500,
            // bonusPct 0.075 and 72 hours.
            ComputeCost(bonus, guildLevel, members, out int goldCost, out int iapCost, out float bonusPct, out int hours);
            _goldCosts[idx] = goldCost;
            _iapCosts[idx] = iapCost;
            ApplyCardText(idx, i, bonusPct, hours, goldCost, iapCost, oh);
        }
    }

    // Cost, bonus percentage and duration per bonus type: exp_player (72h),
    // exp_training (72h), walking_speed (24h). Each value is capped per bonus type.
    public static void ComputeCost(Guild.bonus bonus, int guildLevel, int members, out int gold, out int iap, out float bonusPct, out int hours)
    {
        // A bonus value outside the three cases returns all zeros.
        gold = 0; iap = 0; bonusPct = 0f; hours = 0;
        switch (bonus)
        {
            case Guild.bonus.exp_player:
                hours = 72;
                // The gold cap of 7,500,000 is reached at 99 members and the iap cap of 2,250 at
                // 80 members; bonusPct reaches 1 when level plus members is 400.
                gold = Mathf.RoundToInt(500000 + 71250 * members);
                iap = Mathf.RoundToInt(250 + 25 * members);
                bonusPct = 0.0025f * guildLevel + 0.0025f * members;
                if (bonusPct > 1f) bonusPct = 1f;
                if (gold > 7500000) gold = 7500000;
                if (iap > 2250) iap = 2250;
                break;

            case Guild.bonus.exp_training:
                hours = 72;
                // With these formulas the gold cap applies from 4 members (500,000 + 4 × 77,750 =
                // 811,000) and the iap cap from 11 members (250 + 11 × 27 = 547).
                gold = Mathf.RoundToInt(500000 + 77750 * members);
                iap = Mathf.RoundToInt(250 + 27 * members);
                bonusPct = 1f; // training bonus is a flat +100%
                if (gold > 750000) gold = 750000;
                if (iap > 525) iap = 525;
                break;

            case Guild.bonus.walking_speed:
                hours = 24;
                gold = Mathf.RoundToInt(125000 + 77750 * members);
                iap = Mathf.RoundToInt(250 + 5 * members);
                // At level 20 with 10 members this gives 0.034 + 0.012 = 0.046, shown as 4.6%,
                // with gold 902,500 and iap 300.
                bonusPct = 0.0017f * guildLevel + 0.0012f * members;
                if (bonusPct > 0.2f) bonusPct = 0.2f;
                if (gold > 2250000) gold = 2250000;
                if (iap > 1250) iap = 1250;
                break;
        }
    }

    private void ApplyCardText(int idx, int bonusNumber, float bonusPct, int hours, int gold, int iap, ObjectHelper oh)
    {
        // Rounded through decimal to two places, so 0.075 becomes 7.5 for the explain text.
        float displayPct = (float)Math.Round((decimal)(bonusPct * 100f), 2);

        if (_titles[idx] != null)
            GuildUiLocalization.Bind(_titles[idx], () => GuildUiLocalization.Localize($"ui.guild.bonus.title.{bonusNumber}", $"Bonus {bonusNumber}"));
        if (_explains[idx] != null)
            GuildUiLocalization.Bind(_explains[idx], () => GuildUiLocalization.LocalizeFormat(
                $"ui.guild.bonus.explain.{bonusNumber}",
                $"Bonus {bonusNumber} explain",
                displayPct,
                hours));

        if (_goldBtns[idx] != null)
            ApplyPriceButton(_goldBtns[idx], "ui.guild.bonus.activ.with.gold.uitk", "Activate with {0}", FormatPrice(oh, gold), isGold: true);
        if (_iapBtns[idx] != null)
            ApplyPriceButton(_iapBtns[idx], "ui.guild.bonus.activ.with.iap.uitk", "Activate with {0}", FormatPrice(oh, iap), isGold: false);
    }

    private static string FormatPrice(ObjectHelper oh, int amount)
    {
        // Without an ObjectHelper, 1212500 is shown as 1,212,500 regardless of the current
        // culture.
        return oh != null ? oh.format_number(amount) : amount.ToString("#,##0", CultureInfo.InvariantCulture);
    }

    private static void ApplyPriceButton(Button btn, string localeKey, string fallback, string formattedAmount, bool isGold)
    {
        string full = GuildUiLocalization.Localize(localeKey, fallback);
        // Only the text before the {0} placeholder is kept as the prefix. The default "Activate
        // with {0}" gives "Activate with ", and a translation without {0} is used whole. The
        // amount goes to the helper separately.
        string[] parts = full.Split(new[] { "{0}" }, System.StringSplitOptions.None);
        string prefix = parts.Length > 1 ? parts[0] : full;

        if (isGold)
        {
            CurrencyButtonHelper.SetButtonGoldPrice(btn, prefix, formattedAmount);
            // The constant is passed as an item id, which GuildCurrencyIconHelper uses to look up
            // the icon sprite.
            GuildCurrencyIconHelper.ApplyButtonCurrency(btn, 7700);
        }
        else
        {
            CurrencyButtonHelper.SetButtonIapPrice(btn, prefix, formattedAmount);
            GuildCurrencyIconHelper.ApplyButtonCurrency(btn, 7701);
        }
    }

    private void RegisterHandlers(int idx, int bonusId)
    {
        if (_goldBtns[idx] != null)
        {
            // Removing the stored delegate first keeps a repeated Init from adding a second
            // purchase handler to the same button.
            if (_goldHandlers[idx] != null) _goldBtns[idx].clicked -= _goldHandlers[idx];
            _goldHandlers[idx] = CreateGoldHandler(idx, bonusId);
            _goldBtns[idx].clicked += _goldHandlers[idx];
        }
        if (_iapBtns[idx] != null)
        {
            if (_iapHandlers[idx] != null) _iapBtns[idx].clicked -= _iapHandlers[idx];
            _iapHandlers[idx] = CreateIapHandler(idx, bonusId);
            _iapBtns[idx].clicked += _iapHandlers[idx];
        }
    }

    private Action CreateGoldHandler(int idx, int bonusId)
    {
        return () =>
        {
            // Resolved on each click; with no local player the click is ignored.
            ObjectHelper oh = GetObjectHelper();
            if (oh == null) return;
            // The cost is read from the array at click time, not when the handler was created, so
            // it follows the latest Refresh.
            oh.guild_buy_bonus_gold_confirmation(bonusId, _goldCosts[idx]);
        };
    }

    private Action CreateIapHandler(int idx, int bonusId)
    {
        return () =>
        {
            ObjectHelper oh = GetObjectHelper();
            if (oh == null) return;
            oh.guild_buy_bonus_iap_confirmation(bonusId, _iapCosts[idx]);
        };
    }

    private static ObjectHelper GetObjectHelper()
    {
        // Same lookup as GuildBuffsTab.GetObjectHelper, but static so the click handlers can use
        // it.
        NetworkIdentity identity = NetworkClient.localPlayer;
        PlayerGeneral player = identity != null ? identity.GetComponent<PlayerGeneral>() : null;
        return player != null ? player.ObjectHelper : null;
    }
}
