/*
 * Builds the local player's confirmation popups for bank expansion, item drop, destroy, premium
 * exchange, salvage, VIP activation and dungeon joining. Each one goes through
 * SharedPopupController with a content delegate and a confirm callback that runs only after the
 * player accepts. Several callbacks hide the item description and send a single inventory command
 * with the item's unique ID and an action word, so the client only asks for the change. Salvage
 * popups build their detail text with shared static helpers that also decide whether confirming is
 * allowed. The file also holds NPC buy and sell price rules, enchant set-bonus text with its
 * cached translation table, and a one-shot remembered-session latch.
 */
using UnityEngine;
using System.Collections.Generic;
using Firebase.Auth;
using Newtonsoft.Json;
using System.Linq;
using TMPro;
using UnityEngine.UI;
using Assets.SimpleLocalization;
using System;

public partial class ObjectHelper : MonoBehaviour
{
    #region EXCHANGE PREMIUM
    /// <summary>
    /// Opens a confirm-first popup priced in gems for one bank slot. The gem balance is read inside
    /// the confirm callback, so it is checked when the player accepts, not when the popup opens.
    /// </summary>
    public void Confirm_expandBank_gems()
    {
        // Changed to use server-maintained gem balance. (V7.0 Refactor)

        PlayerAccountInfo PlayerAccountInfo = LocalPlayerObject.GetComponent<PlayerAccountInfo>();

        // Fixed gem cost. It is formatted with "N0" for display and compared against
        // PlayerIAPcurrency on confirm.
        int expan_price_gems = 100;

        // Check if user has enough gems
        SharedPopupController.Show(this,
            () => new SharedPopupController.Content
            {
                ConfirmFirst = true,
                TitleKey = "ui.vendor.bank.expand.title",
                MessageKey = "ui.vendor.bank.expand.message",
                Title = "Expand bank",
                Message = "You are about to buy one extra bank slot.",
                Price = expan_price_gems.ToString("N0"),
                Currency = "gem"
            },
            () => { if (PlayerAccountInfo.PlayerIAPcurrency >= expan_price_gems) {
                    // RequestGemPurchase reports failure with false. In that case the player sees
                    // the blocked notice and gets no "expanding" info message.
                    if (!PlayerAccountInfo.RequestGemPurchase("bank_slot"))
                    {
                        ShowGemPurchaseBlocked(PlayerAccountInfo);
                        return;
                    }
                    // Reached only after the purchase request was accepted locally. The message
                    // tells the player the expansion is under way; the new slot is not shown yet.
                    NotificationHandler.UpdateLocalizedInfo(() => LocalizationManager.Localize($"ui.expanding-bank"));
                } else {
                    // With too few gems the gem shop opens first and then a warning is shown. No
                    // purchase request is sent.
                    OpenGemShop();
                    NotificationHandler.UpdateLocalizedWarnings(() => LocalizationManager.Localize($"ui.iap.not.enoughgems"));
                    return;
                }
            });

    }
    /// <summary>
    /// Gold version of the bank expansion. As with gems, the balance check happens inside the
    /// confirm callback against the inventory's current Gold.
    /// </summary>
    public void Confirm_expandBank_gold()
    {
        // Read once when the method is called. The callback then reads Gold from this component
        // when the player confirms.
        PlayerInventory PlayerInventory = LocalPlayerObject.GetComponent<PlayerInventory>();

        int expan_inv_gold = 7500; // Expanding the bank with gold costs 7.5K gold

        // Check if user has enough gold
        SharedPopupController.Show(this,
            () => new SharedPopupController.Content
            {
                ConfirmFirst = true,
                TitleKey = "ui.vendor.bank.expand.title",
                MessageKey = "ui.vendor.bank.expand.message",
                Title = "Expand bank",
                Message = "You are about to buy one extra bank slot.",
                Price = expan_inv_gold.ToString("N0"),
                Currency = "gold"
            },
            () => { if (PlayerInventory.Gold >= expan_inv_gold) {
                    // Only sent when the local Gold is at least 7,500. With exactly 7,500 gold the
                    // request still goes through.
                    PlayerInventory.CmdExpand_gold(false); // false -> bank (renamed from inventory)
                    NotificationHandler.UpdateLocalizedInfo(() => LocalizationManager.Localize($"ui.expanding-bank"));
                } else {
                    // Too little gold only warns the player. Unlike the gem path, no shop opens.
                    NotificationHandler.UpdateLocalizedWarnings(() => LocalizationManager.Localize($"ui.not-enough.gold"));
                    return;
                }
            });

    }
    #endregion
    /// <summary>
    /// Asks before dropping an item. The item's tradeability is checked again at confirm time, and
    /// at most one drop command goes out per popup.
    /// </summary>
    public void Confirm_drop_item(InventoryItem InventoryItem)
    {
        // Captured by the confirm closure, so each call to this method has its own flag. A second
        // confirm from the same popup returns early and sends no second drop.
        bool dropRequestSubmitted = false;

        SharedPopupController.Show(this,
            () => new SharedPopupController.Content
            {
                ConfirmFirst = true,
                Title = LocalizationManager.Localize("ui.popup.drop"),
                Subject = $"{Inventory.getItemRarityColor(InventoryItem.itemUpgrade, InventoryItem.itemMods.Count, InventoryItem.itemID)}{LocalizationManager.Localize($"item.name.{InventoryItem.itemID}")}{(InventoryItem.itemUpgrade > 0 ? "+"+InventoryItem.itemUpgrade.ToString() : "")}</color>",
                Confirm = LocalizationManager.Localize("ui.confirm"),
                Cancel = LocalizationManager.Localize("ui.autogen.Cancel")
            },
            () =>
            {
                if (dropRequestSubmitted)
                {
                    return;
                }

                // With no ItemDatabase, or no definition for this ID, confirmedItem is null and
                // the season/quality bind check below is used instead.
                Item confirmedItem = ItemDatabase != null
                    ? ItemDatabase.FetchItemByID(InventoryItem.itemID)
                    : null;
                // A known definition uses the quality-based tradeability test. Otherwise the item
                // may be dropped only if it is not bound for the season given by
                // ResolveCurrentSeasonForBindCheck.
                bool tradableAtReviewedResolver = confirmedItem != null
                    ? Inventory.IsItemTradeableByQuality(InventoryItem, confirmedItem)
                    : !Inventory.IsItemBoundBySeasonOrQuality(
                        InventoryItem,
                        Inventory.ResolveCurrentSeasonForBindCheck());
                // A blocked drop leaves dropRequestSubmitted false, so a later confirm from the
                // same popup runs the check again.
                if (!tradableAtReviewedResolver)
                {
                    // The log line includes the scene name and the item's unique ID so a blocked
                    // attempt can be traced.
                    Debug.LogWarning("[WARNING]["+ gameObject.scene.name
                                                 +"][ObjectHelper][Confirm_drop_item] Blocked drop request for bound item UID "
                                                 + InventoryItem.itemUniqueID);
                    NotificationHandler.UpdateLocalizedWarnings(() =>
                        Assets.SimpleLocalization.LocalizationManager.Localize("ui.item.locked"));
                    return;
                }

                // The flag is set before the command is sent, so a reentrant confirm during the
                // send is ignored.
                dropRequestSubmitted = true;
                ItemDescriptionBridge.Hide();
                PlayerGeneral.PlayerInventory.CmdInvActions(InventoryItem.itemUniqueID,"drop",-1);
            });
    }
    /// <summary>
    /// Single confirm-first popup with an irreversible caution. Confirming hides the description
    /// and sends "destroy" with no client-side check.
    /// </summary>
    public void Confirm_destroy_item(InventoryItem InventoryItem, Item Item)
    {
        SharedPopupController.Show(this,
            () => new SharedPopupController.Content
            {
                ConfirmFirst = true,
                Title = LocalizationManager.Localize("ui.popup.destroy"),
                Subject = $"{Inventory.getItemRarityColor(InventoryItem.itemUpgrade, InventoryItem.itemMods.Count, InventoryItem.itemID)}{LocalizationManager.Localize($"item.name.{InventoryItem.itemID}")}</color>",
                Caution = LocalizationManager.Localize("ui.popup.irreversible"),
                Confirm = LocalizationManager.Localize("ui.confirm"),
                Cancel = LocalizationManager.Localize("ui.autogen.Cancel")
            },
            () =>
            {
                ItemDescriptionBridge.Hide();
                PlayerGeneral.PlayerInventory.CmdInvActions(InventoryItem.itemUniqueID,"destroy",-1);
            });
    }
    /// <summary>
    /// First of two exchange popups. It shows the gem payout and, on confirm, opens the second
    /// popup instead of acting.
    /// </summary>
    public void Confirm_exchange_premium_item_1(InventoryItem InventoryItem, Item Item)
    {
        // Payout by item use: body and weapon skins get the full skin_price, V2 skins half of it,
        // summons half of pet_price, and all other uses 0. Mathf.RoundToInt rounds a .5 to the
        // even integer, so a skin_price of 125 gives 62 for V2 skins.
        int exchange_payment = 0;

        switch (Item.useAs)
        {
            case Item.UseAs.SkinBody:
            case Item.UseAs.SkinWeapon:
                exchange_payment = IAP_store_class.skin_price;
                break;
            case Item.UseAs.SkinBodyV2:
            case Item.UseAs.SkinWeaponV2:
                exchange_payment = Mathf.RoundToInt(IAP_store_class.skin_price / 2f);
                break;
            case Item.UseAs.Summon:
                exchange_payment = Mathf.RoundToInt(IAP_store_class.pet_price / 2f);
                break;
            default:
                exchange_payment = 0;
                break;
        }

        // The price is a display value only. The command sent later carries just the unique ID and
        // the "exch" action.
        SharedPopupController.Show(this,
            () => new SharedPopupController.Content
            {
                ConfirmFirst = true,
                Title = LocalizationManager.Localize("ui.popup.exchange"),
                Message = LocalizationManager.Localize("ui.popup.exchange.body"),
                Subject = LocalizationManager.Localize($"item.name.{InventoryItem.itemID}"),
                PriceLabel = LocalizationManager.Localize("ui.popup.receive"),
                Price = exchange_payment.ToString("N0"),
                Currency = "gem",
                Caution = LocalizationManager.Localize("ui.popup.irreversible"),
                Confirm = LocalizationManager.Localize("ui.confirm"),
                Cancel = LocalizationManager.Localize("ui.autogen.Cancel")
            },
            () => Confirm_exchange_premium_item_2(InventoryItem, Item));

    }
    /// <summary>
    /// Final exchange popup. It works out the payout again with the same switch, so the amount
    /// shown matches the first popup.
    /// </summary>
    public void Confirm_exchange_premium_item_2(InventoryItem InventoryItem, Item Item)
    {

        int exchange_payment = 0;

        switch (Item.useAs)
        {
            case Item.UseAs.SkinBody:
            case Item.UseAs.SkinWeapon:
                exchange_payment = IAP_store_class.skin_price;
                break;
            case Item.UseAs.SkinBodyV2:
            case Item.UseAs.SkinWeaponV2:
                exchange_payment = Mathf.RoundToInt(IAP_store_class.skin_price / 2f);
                break;
            case Item.UseAs.Summon:
                exchange_payment = Mathf.RoundToInt(IAP_store_class.pet_price / 2f);
                break;
            default:
                exchange_payment = 0;
                break;
        }

        SharedPopupController.Show(this,
            () => new SharedPopupController.Content
            {
                ConfirmFirst = true,
                Title = LocalizationManager.Localize("ui.popup.final"),
                Message = LocalizationManager.Localize("ui.popup.proceed"),
                PriceLabel = LocalizationManager.Localize("ui.popup.receive"),
                Price = exchange_payment.ToString("N0"),
                Currency = "gem",
                Caution = LocalizationManager.Localize("ui.popup.exchange.caution"),
                Confirm = LocalizationManager.Localize("ui.confirm"),
                Cancel = LocalizationManager.Localize("ui.autogen.Cancel")
            },
            () =>
            {
                // Only this second confirm hides the description and sends the exchange command.
                ItemDescriptionBridge.Hide();
                PlayerGeneral.PlayerInventory.CmdInvActions(InventoryItem.itemUniqueID,"exch",-1);
            });

    }
    #region ITEM_SPECIAL_ACTIONS
    #region SALVAGE
    /// <summary>
    /// Plain salvage popup. The reward line is built once when the method is called, and a cap
    /// notice is added when the bag can hold less than the full payout.
    /// </summary>
    public void Confirm_item_salvage(InventoryItem InventoryItem, Item Item, int residueAmount)
    {
        // The localized reward format receives the residue amount as {0}.
        string detail = string.Format(LocalizationManager.Localize("ui.item.salvage.reward"), residueAmount);

        // V7.0: Show reward line to user. (V7.0 Refactor)
        int accepted = SalvageAcceptedResidue(residueAmount, Inventory != null ? Inventory.MaterialsList : null);

        // Example: a payout of 30 with only 10 accepted adds "you will get 10 of 30". A payout
        // that fits completely adds no line.
        if (accepted < residueAmount)
        {
            // The English fallback text is used when the cap key has no localization.
            detail += "\n" + string.Format(
                ArmoryLocalizationHelper.LocalizeWithFallback(
                    "ui.item.salvage.cap",
                    "Your temper residue is nearly full: you will get {0} of {1}."),
                accepted,
                residueAmount);
        }

        SharedPopupController.Show(this,
            () => new SharedPopupController.Content
            {
                ConfirmFirst = true,
                Title = LocalizationManager.Localize("ui.popup.salvage"),
                Message = LocalizationManager.Localize("ui.popup.salvage.body"),
                Subject = LocalizationManager.Localize($"item.name.{InventoryItem.itemID}") + (InventoryItem.itemUpgrade > 0 ? "+"+InventoryItem.itemUpgrade : ""),
                Detail = detail,
                Caution = LocalizationManager.Localize("ui.popup.irreversible"),
                Confirm = LocalizationManager.Localize("ui.confirm"),
                Cancel = LocalizationManager.Localize("ui.autogen.Cancel")
            },
            () => Salvage_item_now(InventoryItem));
    }

    /// <summary>Accepted units after row cap against the current bag.</summary>
    public static int SalvageAcceptedResidue(int payout, System.Collections.Generic.List<material> materials)
    {
        // A null materials list or a missing temper residue row counts as 0 owned.
        int owned = 0;
        material m = materials?.Find(x => x != null && x.Material_name == material.material_translation.temper_residue);
        if (m != null) owned = m.Amount_held;
        // Room is the temper residue cap minus what is owned, limited to the payout and never
        // below 0. For example, a cap of 500 with 480 owned and a payout of 50 gives 20. Holding
        // more than the cap gives 0.
        return System.Math.Max(0, System.Math.Min(
            MaterialCaps.Limits[material.material_translation.temper_residue] - owned, payout));
    }

    /// <summary>Smithing-level salvage: below the tier's required level the player
    /// may still confirm and gets the Temper Residue (and an ore piece when that
    /// feature is on) instead of being stopped cold.</summary>
    public void Confirm_smith_salvage(InventoryItem InventoryItem, Item Item, int residueAmount, int smithingLevel)
    {
        // Assigned by SmithSalvageDetail through its out parameter before it is read.
        bool canConfirm;
        // The required level comes from the item's tier, which depends on both the definition and
        // the carried instance's quality.
        int needed = SmithingRules.NeededLevel(SmithAction.Salvage, SmithingRules.ItemTier(Item, InventoryItem.quality));
        // A null PlayerGeneral counts as the ore-piece feature being off.
        bool orePieces = PlayerGeneral != null && PlayerGeneral.FeatureOn("smith_ore_pieces_v1");
        // Must be worked out before SmithSalvageDetail, because a non-null full line replaces the
        // detail text and disables confirming.
        string full = SmithSalvageFullLine(Item, InventoryItem, residueAmount,
            smithingLevel < needed);
        string detail = SmithSalvageDetail(residueAmount, smithingLevel, needed, out canConfirm,
            orePieces, full);

        // The ore-piece line is added only when confirming is possible, using the grade of the
        // same tier that set the required level.
        if (canConfirm && orePieces)
        {
            detail += "\n" + SalvageOrePieceLine(
                SmithingRules.Grade(SmithingRules.ItemTier(Item, InventoryItem.quality)));
        }

        // When confirming is not possible, the confirm button is hidden, message and caution are
        // left null, and no callback is passed, so the popup can only be dismissed.
        SharedPopupController.Show(this,
            () => new SharedPopupController.Content
            {
                ConfirmFirst = canConfirm,
                HideConfirm = !canConfirm,
                Title = LocalizationManager.Localize("ui.popup.salvage"),
                Message = canConfirm ? LocalizationManager.Localize("ui.popup.salvage.body") : null,
                Subject = LocalizationManager.Localize($"item.name.{InventoryItem.itemID}") + (InventoryItem.itemUpgrade > 0 ? "+" + InventoryItem.itemUpgrade : ""),
                Detail = detail,
                Caution = canConfirm ? LocalizationManager.Localize("ui.popup.irreversible") : null,
                Confirm = LocalizationManager.Localize("ui.confirm"),
                Cancel = LocalizationManager.Localize("ui.autogen.Cancel")
            },
            canConfirm ? (Action)(() => Salvage_item_now(InventoryItem)) : null);
    }

    /// <summary>
    /// "Your temper residue is nearly full: you will get N of M." when the
    /// salvage outcome can actually land less, else null.
    /// </summary>
    string SmithSalvageFullLine(Item item, InventoryItem inventoryItem, int residueAmount, bool belowLevel)
    {
        // A notice is requested only when there is residue to give. A payout of 0 skips it.
        string full = residueAmount > 0
            ? MaterialLimitNotice.For(this, material.material_translation.temper_residue,
                residueAmount)
            : null;

        // A level 100 item whose smithing bar is already full gets the
        // notice for that bar instead.
        if (full == null && !belowLevel && item.ItemLevel == 100 && PlayerGeneral != null)
        {
            // SmithBarFor reports through its bool result whether this item has a smithing bar.
            // Only then is a notice asked for a single unit of that bar's material.
            if (PlayerGeneral.PlayerInventory.SmithBarFor(inventoryItem, item, out material.material_translation bar))
                full = MaterialLimitNotice.For(this, bar, 1);
        }
        // Null means neither the residue nor the level-100 bar case produced a notice.
        return full;
    }

    /// <summary>
    /// Builds the ore-piece text for a grade. The counts 1 and 10 are fixed values formatted into
    /// the text.
    /// </summary>
    public static string SalvageOrePieceLine(int grade)
    {
        // The material name is looked up by its numeric enum value, and the enum name is the
        // fallback.
        material.material_translation ore = SmithingRules.GradeOre(grade);
        string oreName = ArmoryLocalizationHelper.LocalizeWithFallback(
            "material.name." + ((int)ore).ToString(), ore.ToString());
        return string.Format(
            ArmoryLocalizationHelper.LocalizeWithFallback("ui.item.salvage.ore_piece",
                "Gives {0} piece of {1}. {2} pieces make 1 ore."),
            1, oreName, 10);
    }

    /// <summary>
    /// Decides the salvage detail text and whether confirming is allowed. Example: level 5 with 10
    /// needed and residue 0 gives "Needs Smithing level 10" and canConfirm false. The same level
    /// with residue 20 can still be confirmed.
    /// </summary>
    public static string SmithSalvageDetail(int residueAmount, int smithingLevel, int needed, out bool canConfirm, bool orePieces = false, string fullLine = null)
    {
        bool belowLevel = smithingLevel < needed;
        // Confirming is allowed at or above the required level, or below it when there is residue
        // to gain.
        canConfirm = !belowLevel || residueAmount > 0;
        if (!canConfirm)
        {
            return string.Format(
                ArmoryLocalizationHelper.LocalizeWithFallback("ui.item.salvage.smith.level",
                    "Needs Smithing level {0}."), needed);
        }

        // Any full-bar or full-residue line overrides the other texts and blocks confirming, even
        // at the required level.
        if (fullLine != null)
        {
            canConfirm = false; // nothing could possibly be gained — no false promise
            return fullLine;
        }

        // Below the required level the text names the residue, plus an ore piece when that feature
        // is on. At or above it, the success chance fraction is shown as a whole percent, for
        // example 0.755 becomes 76%.
        string detail = belowLevel
            ? (orePieces
                ? string.Format(ArmoryLocalizationHelper.LocalizeWithFallback("ui.item.salvage.smith.residue_ore", "Your Smithing level is below {0}: you get the Temper Residue and an ore piece."), needed)
                : string.Format(
                    ArmoryLocalizationHelper.LocalizeWithFallback(
                        "ui.item.salvage.smith.residue_only",
                        "Your Smithing level is below {0}: you get only the Temper Residue."),
                    needed))
            : string.Format(
                ArmoryLocalizationHelper.LocalizeWithFallback("ui.item.salvage.smith.chance", "Success chance: {0}%."),
                Mathf.RoundToInt((float)(SmithingRules.SuccessChance(SmithAction.Salvage,
                    smithingLevel, needed, true) * 100.0)));
        // This line is added in every confirmable case, whichever of the texts above was chosen.
        detail += "\n" + ArmoryLocalizationHelper.LocalizeWithFallback(
            "ui.item.salvage.smith.lost",
            "The item is gone on every result.");

        // With residue 0, as at or above the required level, the reward line is left out.
        if (residueAmount > 0)
        {
            detail += "\n" + string.Format(
                LocalizationManager.Localize("ui.item.salvage.reward"), residueAmount);
        }
        return detail;
    }

    /// <summary>
    /// Shared confirm action for both salvage popups. It closes the item description before asking
    /// the server to salvage by unique ID.
    /// </summary>
    void Salvage_item_now(InventoryItem InventoryItem)
    {
        ItemDescriptionBridge.Hide();
        PlayerGeneral.PlayerInventory.CmdInvActions(InventoryItem.itemUniqueID, "salvage", -1);
    }
    #endregion
    /// <summary>
    /// First VIP popup. Confirming opens the final popup rather than using the item.
    /// </summary>
    public void confirm_vip_sub_apply_from_item(InventoryItem InventoryItem, Item Item)
    {
        SharedPopupController.Show(this,
            () => new SharedPopupController.Content
            {
                ConfirmFirst = true,
                Title = LocalizationManager.Localize("ui.popup.vip"),
                Message = LocalizationManager.Localize("ui.popup.vip.body"),
                Subject = LocalizationManager.Localize($"item.name.{InventoryItem.itemID}"),
                Caution = LocalizationManager.Localize("ui.popup.vip.caution"),
                Confirm = LocalizationManager.Localize("ui.confirm"),
                Cancel = LocalizationManager.Localize("ui.autogen.Cancel")
            },
            () => confirm_vip_sub_apply_from_item_final(InventoryItem));
    }

    /// <summary>
    /// The final popup shows the current plan name, the item as the new plan, and an expiry from
    /// GenerateLocalTimestamp(30). Only its confirm continues the item use through Inventory.
    /// </summary>
    public void confirm_vip_sub_apply_from_item_final(InventoryItem InventoryItem)
    {
        // Unlike the other popups here, this content does not set ConfirmFirst.
        SharedPopupController.Show(this, () => new SharedPopupController.Content
        {
                Title = LocalizationManager.Localize("ui.popup.final"),
                Message = LocalizationManager.Localize("ui.popup.vip.current", PlayerStats.vip_sub_plan_name),
                Subject = LocalizationManager.Localize("ui.popup.vip.new", LocalizationManager.Localize($"item.name.{InventoryItem.itemID}")),
                Detail = LocalizationManager.Localize("ui.popup.vip.expiry", GenerateLocalTimestamp(30)),
                Caution = LocalizationManager.Localize("ui.popup.vip.caution"),
                Confirm = LocalizationManager.Localize("ui.confirm"),
                Cancel = LocalizationManager.Localize("ui.autogen.Cancel")
            }, () => Inventory.continue_with_item_use(InventoryItem));
    }
    #region SALVAGE_ALL_LOGIC
    /// <summary>
    /// Mass salvage does nothing except show the disabled notice.
    /// </summary>
    public void mass_salvage_start()
    {
        NotificationHandler.UpdateLocalizedWarnings(() => LocalizationManager.Localize($"ui.notice.salvage.disabled"));
    }
    #endregion
    #region ITEMS_WINDOW_LOGIC
    /// <summary>
    /// Opens the items window first, then tells a tutorial popup (if one is present) that the bag
    /// destination was reached.
    /// </summary>
    public void OpenItemsWindow()
    {
        ItemsWindowController.Open();
        tutorialPopup?.NotifyDestinationActivated("OpenBag");
    }
    #endregion
    #region JOINING_INSTANCE
    /// <summary>
    /// Dungeon-ready popup. Confirming sends CmdAcceptInstance, and OfferDungeonJoinCard is passed
    /// as the popup's third callback.
    /// </summary>
    public void confirm_joining_instance()
    {
        SharedPopupController.Show(this,
            () => new SharedPopupController.Content
            {
                ConfirmFirst = true,
                Title = LocalizationManager.Localize("ui.popup.dungeon.ready"),
                Message = LocalizationManager.Localize("ui.popup.dungeon.body"),
                Confirm = LocalizationManager.Localize("ui.popup.dungeon.join"),
                Cancel = LocalizationManager.Localize("ui.autogen.Cancel")
            },
            () => PlayerGeneral.CmdAcceptInstance(),
            OfferDungeonJoinCard);
    }

    /// <summary>
    /// Offers a HUD card lasting DungeonJoinCardSeconds with a join action. When Offer returns
    /// false, the player is told how to request the instance again.
    /// </summary>
    void OfferDungeonJoinCard()
    {
        if (!Cyrolin.UI.Hud.HudRuntimeController.Offer(this,
                ArmoryLocalizationHelper.LocalizeWithFallback(
                    "ui.popup.dungeon.ready", "Dungeon ready"),
                ArmoryLocalizationHelper.LocalizeWithFallback(
                    "ui.popup.dungeon.join", "Join now"),
                LocalizationManager.Localize("ui.popup.dungeon.body"),
                DungeonJoinCardSeconds,
                () =>
                {
                    // The card's action may run after PlayerGeneral is gone, so it is checked for
                    // null first.
                    if (PlayerGeneral != null)
                    {
                        PlayerGeneral.CmdAcceptInstance();
                    }
                },
                null, detailKey: "ui.popup.dungeon.body"))
        {
            NotificationHandler?.UpdateInfo(
                ArmoryLocalizationHelper.LocalizeWithFallback(
                    "ui.dungeon.offer_closed",
                    "Dungeon offer closed. Use /instance to request it again."));
        }
    }
    #endregion
    #region ITEM_PRICES
    /// <summary>
    /// Buy price rules: a custom override wins. Otherwise potions cost level times 100 (level 3
    /// gives 300), other items of level 1 or more cost level times 250 (level 4 gives 1,000), and
    /// level 0 or below costs 250.
    /// </summary>
    public int getItemBuyPrice(Item item)
    {
        // Named item-cost overrides come first.
        if (_customItemPrices.TryGetValue(item.ItemID, out int overridePrice))
            return overridePrice;

        int price = 0;
        if (item.useAs == Item.UseAs.HPPotion || item.useAs == Item.UseAs.MPPotion)
        {
            // Potions return early at their own rate and never reach the level-0 floor, so a
            // level-0 potion costs 0.
            return item.ItemLevel * 100;
        }
        else if (item.ItemLevel >= 1)
        {
            price = item.ItemLevel * 250;
        } else {
            price = 250;
        }

        return price;
    }

    /// <summary>Gold an NPC pays for this item type — catalog value, no overrides.</summary>
    public int getItemSellPrice(Item item)
    {
        // Catalog price only. Remote discounts and unknown-price handling happen in NpcSalePrice.
        return NpcSellPrice.Price(item);
    }

    /// <summary>
    /// NPC sale value of a SPECIFIC carried instance, or null when it is
    /// indeterminate — the tooltip shows no price then instead of a guess.
    /// </summary>
    public int? getOwnedItemSellPrice(Item item, InventoryItem instance)
    {
        // Combines the instance's remote percent with the shared price rule. Null means the
        // tooltip shows no price.
        return NpcSalePrice(item, instance, RemoteNpcSalePercentFor(instance));
    }

    /// <summary>Server remote-sale percent, or 0 when it is off or the local
    /// player stands near a vendor.</summary>
    public int RemoteNpcSalePercent()
    {
        // A value of 0 means remote sale is off, and it short-circuits before any position check.
        int percent = CodeSwitches.RemoteNpcSalePercent;
        // Proximity-gated locally so the shown price never drifts from the one
        // the server computes on CmdSellItem — the server decides the actual pay.
        if (percent == 0 || LocalPlayerObject == null) return 0;
        var pos = LocalPlayerObject.transform.position;
        // Standing near a vendor gives a normal sale, so no remote percent is applied.
        if (NPCdetails.IsNearVendor(pos.x, pos.y)) return 0;
        return percent;
    }

    /// <summary>A remote percent applies only to a confirmed sale axis.</summary>
    public int RemoteNpcSalePercentFor(InventoryItem instance)
    {
        // The remote percent applies only to a real carried instance, meaning non-null, with a
        // positive unique ID and a known sell price. Anything else gets 0.
        return instance != null && instance.itemUniqueID > 0 && !instance.unknownSellPrice
            ? RemoteNpcSalePercent() : 0;
    }

    /// <summary>Shared owned-item price: null for the quest-only item or when an
    /// unknown sell price differs from the catalog value, else the shown price,
    /// discounted by the remote percent when positive.</summary>
    public static int? NpcSalePrice(Item item, InventoryItem instance, int remotePercent)
    {
        // This one item ID never shows a sale price.
        if (item != null && item.ItemID == 29817)
            return null;

        int shownPrice = NpcSellPrice.ShownPrice(item, instance);
        // An instance with an unknown price gets a price only when its shown price equals the
        // catalog price.
        if (instance != null && instance.unknownSellPrice
            && shownPrice != NpcSellPrice.Price(item))
            return null;

        // A remote percent of 0 or less, or a null item, returns the shown price unchanged.
        return item != null && remotePercent > 0
            ? NpcSellPrice.DiscountedPrice(shownPrice, remotePercent)
            : shownPrice;
    }

    /// <summary>
    /// The note text appears only while a positive remote percent applies. Otherwise it is null.
    /// </summary>
    public static string RemoteNpcSaleNote(int remotePercent)
        => remotePercent > 0
            ? CollectionText.Localize(RemoteNpcSaleNoteKey, RemoteNpcSaleNoteText)
            : null;

    #endregion
    #region ENCHANTS
    /// <summary>
    /// Builds one line per set-bonus tier, with thresholds starting at 2 pieces. Each line reads
    /// "equipped/threshold label: +bonus%". Example: bonuses [5,10] with 3 equipped gives a plain
    /// "3/2 ... +5%" and a green "3/3 ... +10%".
    /// </summary>
    public string GetEnchantValues_nice(int id_to_search)
    {
        //formatting percent based on getenchant

        string chosen_color = string.Empty;
        // Overwritten for each tier by change_to_gree_if_equipped, so one tier's colour never
        // carries into the next.
        string close_tag = string.Empty;
        string res = string.Empty;

        int amount_equipped = 0;

        // Access the enchant itself
        enchant ench_base = enchantsDB.FetchEnchantBase(id_to_search);

        for (int i = 0; i < ench_base.set_bonuses[ench_base.IDs.IndexOf(id_to_search)].Length; i++)
        {
            // The threshold passed in is i + 2, so only the tier whose threshold equals the
            // equipped count exactly is highlighted.
            change_to_gree_if_equipped(id_to_search, ref chosen_color, ref close_tag, ref amount_equipped, i + 2);

            if (i == 0)
            {
                res = chosen_color + amount_equipped + "/" + (i + 2) + " " + LocalizationManager.Localize($"generic.legacy.{3}") + ": +" + ench_base.set_bonuses[ench_base.IDs.IndexOf(id_to_search)][i] + "%" + close_tag;
            }
            else
            {
                res = res + "\n" + chosen_color + amount_equipped + "/" + (i + 2) + " " + LocalizationManager.Localize($"generic.legacy.{3}") + ": +" + ench_base.set_bonuses[ench_base.IDs.IndexOf(id_to_search)][i] + "%" + close_tag;
            }
        }
        // A closing colour tag is always added, even when no line opened one.
        res += "</color>";
        return res;
    }

    /// <summary>
    /// Sets all three ref outputs on every path. The equipped count is reported whether or not it
    /// matches the threshold, and an enchant with no grouped entry reports 0.
    /// </summary>
    void change_to_gree_if_equipped(int id_to_search, ref string color, ref string close_tag, ref int amount_equipped, int i
        )
    {
        if (PlayerStats.enchants_grouped.ContainsKey(id_to_search))
        {
            if (PlayerStats.enchants_grouped[id_to_search] == i)
            {
                color = "<color=green>";
                close_tag = "</color>";
                amount_equipped = PlayerStats.enchants_grouped[id_to_search];
            }
            else
            {
                color = string.Empty;
                close_tag = string.Empty;
                amount_equipped = PlayerStats.enchants_grouped[id_to_search];
            }
        }
        else
        {
            color = string.Empty;
            close_tag = string.Empty;
            amount_equipped = 0;
        }
    }
    public void EnsureEnchantTranslations()
    {
        // The cached texts are rebuilt when the language, the Translations owner, the enchant
        // database or the text version changes.
        if (_enchantTextLanguage != LocalizationManager.Language ||
            _enchantTextOwner != Translations ||
            _enchantTextSource != enchantsDB ||
            _enchantTextVersion != PotionPercentHeal.EnchantTextVersion)
        {
            // Rebuilding sets the four cache fields only on success, so a skipped rebuild is tried
            // again on the next call.
            arm_enchant_descriptions();
        }
    }

    public void arm_enchant_descriptions()
    {
        // Returns before the cache fields are updated, so the texts stay out of date until the
        // data is present.
        if (enchantsDB == null || Translations == null || enchantsDB.enchant_db.Count == 0)
        {
            return;
        }

        for (int i = 0; i < enchantsDB.enchant_db.Count; i++)
        {
            // Every ID in an enchant entry shares the description key of the entry's first ID.
            string desc_key = PotionPercentHeal.EnchantDescKey(enchantsDB.enchant_db[i].IDs[0]);

            for (int i2 = 0; i2 < enchantsDB.enchant_db[i].IDs.Count; i2++)
            {
                // Positive IDs get a tier label indexed from position (i2 + 6) plus the
                // description.
                if (enchantsDB.enchant_db[i].IDs[i2] > 0)
                {

                    Translations.enchantTranslations[enchantsDB.enchant_db[i].IDs[i2]] = LocalizationManager.Localize($"generic.legacy.{i2 + 6}")
                    + " " + LocalizationManager.Localize(desc_key);
                }
                else
                {
                    // Non-positive IDs get an extra leading label, and also a penalty description
                    // keyed by the entry's first ID.
                    Translations.enchantTranslations[enchantsDB.enchant_db[i].IDs[i2]] = LocalizationManager.Localize($"generic.legacy.{0}") + " " + LocalizationManager.Localize($"generic.legacy.{i2 + 6}") + " " + LocalizationManager.Localize(desc_key);
                    Translations.enchantDescriptions_penalties_translations[enchantsDB.enchant_db[i].IDs[i2]] = LocalizationManager.Localize($"generic.legacy.{4}") + " " + LocalizationManager.Localize($"generic.ench.pen.desc.{enchantsDB.enchant_db[i].IDs[0]}");
                }
            }
        }

        // Recorded last, after every entry is written, so EnsureEnchantTranslations treats the
        // table as current only after a full pass.
        _enchantTextLanguage = LocalizationManager.Language;
        _enchantTextOwner = Translations;
        _enchantTextSource = enchantsDB;
        _enchantTextVersion = PotionPercentHeal.EnchantTextVersion;
    }

    #endregion
    #region SCENE/LOGIN_STUFF

    void rememberMe()
    {
        // Restoring the saved front-door preferences is handed entirely to FrontDoorPreferences.
        FrontDoorPreferences.Restore(this);
    }

    /// <summary>
    /// One-shot latch in a static field shared by all instances. The first call returns the inverse
    /// of remember, and every later call returns false.
    /// </summary>
    internal static bool ClearRememberedSession(bool remember)
    {
        if (_rememberedSessionChecked) return false;

        _rememberedSessionChecked = true;
        return !remember;
    }
    #endregion
    #endregion
}
