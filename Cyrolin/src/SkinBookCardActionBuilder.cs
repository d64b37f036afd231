/*
 * Builds the UI Toolkit parts of a skin card: a header with a rarity label and an optional owned
 * badge, a locked overlay that lets clicks through, and an action row whose buttons depend on
 * ownership, class and sale state. Click handlers only forward to deps.Callbacks through
 * null-conditional calls, so the caller does the actual equip, exchange, buy, claim or preview
 * work. BuildActionRow sets deps.CanInteract, which the private row builders then read for
 * enabling and tooltips. Button text is given as lambdas to CollectionText instead of fixed
 * strings.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Builds the bottom action row (Equip/Exchange/Buy/Try) and header badge for skin cards.
/// </summary>
public class SkinBookCardActionBuilder
{
    public VisualElement BuildCardHeader(SkinBookData skin, bool isOwned)
    {
        VisualElement header = new VisualElement();
        header.AddToClassList("skinbook-card-header");

        // The style class is the lowercased rarity name; a rarity named Epic gives "rarity-epic".
        Label badgeLabel = CollectionText.Label(() => SkinCollectionText.Rarity(skin.rarity));
        badgeLabel.AddToClassList("skinbook-rarity-label");
        badgeLabel.AddToClassList($"rarity-{skin.rarity.ToString().ToLower()}");
        header.Add(badgeLabel);

        if (isOwned)
        {
            Label ownedBadge = CollectionText.Label(() => CollectionText.Localize("ui.collections.owned", "Owned"));
            ownedBadge.AddToClassList("skinbook-owned-badge");
            header.Add(ownedBadge);
        }

        return header;
    }

    public VisualElement BuildActionRow(
        SkinBookData skin,
        SkinCardContext context,
        SkinBookCardActionDependencies deps
    )
    {
        VisualElement actionRow = new VisualElement();
        actionRow.AddToClassList("skinbook-action-row");
        // Writes onto the shared dependencies object, so every later reader of deps sees this
        // card's class check.
        deps.CanInteract = context.IsPlayerClass;

        // Owned skins get Equip or Unequip plus Exchange; unowned skins get Buy or Claim plus Try.
        if (context.IsOwned)
        {
            BuildOwnedActionRow(actionRow, skin, context, deps);
            return actionRow;
        }

        BuildUnownedActionRow(actionRow, skin, context, deps);
        return actionRow;
    }

    public VisualElement BuildLockedOverlay()
    {
        VisualElement lockedOverlay = new VisualElement();
        lockedOverlay.AddToClassList("skinbook-locked-overlay");
        // Ignore lets pointer events pass through the overlay and its label to the card
        // underneath.
        lockedOverlay.pickingMode = PickingMode.Ignore;

        Label lockedLabel = CollectionText.Label(() => CollectionText.Localize("ui.collections.locked", "Locked"));
        lockedLabel.AddToClassList("skinbook-locked-label");
        lockedLabel.pickingMode = PickingMode.Ignore;
        lockedOverlay.Add(lockedLabel);

        return lockedOverlay;
    }

    private void BuildOwnedActionRow(
        VisualElement row,
        SkinBookData skin,
        SkinCardContext context,
        SkinBookCardActionDependencies deps
    )
    {
        bool isEquipped = context.IsEquipped;

        Button equipButton = SkinBookPanelUiHelper.TouchTarget(V3(new Button()));
        equipButton.AddToClassList("skinbook-equip-button");

        // Unequip passes only the skin type, while Equip passes the item id and the type.
        if (isEquipped)
        {
            CollectionText.Set(equipButton, () => CollectionText.Localize("ui.collections.unequip", "Unequip"));
            equipButton.clicked += () => deps.Callbacks?.OnUnequipClicked?.Invoke(skin.skinType);
        }
        else
        {
            CollectionText.Set(equipButton, () => CollectionText.Localize("ui.collections.equip", "Equip"));
            equipButton.clicked += () => deps.Callbacks?.OnEquipClicked?.Invoke(skin.itemId, skin.skinType);
        }

        // Disabled for another class's skin, with a tooltip naming the required class through
        // ClassNameResolver.
        equipButton.SetEnabled(deps.CanInteract);
        if (!deps.CanInteract)
            CollectionText.Tooltip(
                equipButton,
                () => CollectionText.Format("ui.skinbook.requires.class", "Requires {0} class", deps.ClassNameResolver(skin.playerClass))
            );

        row.Add(equipButton);
        row.Add(BuildExchangeAction(skin, context, deps));
    }

    private static Button BuildExchangeAction(
        SkinBookData skin,
        SkinCardContext context,
        SkinBookCardActionDependencies deps
    )
    {
        Button exchange = SkinBookPanelUiHelper.TouchTarget(V3(new Button()));
        exchange.AddToClassList("skinbook-exchange-button");

        // Checks run in order: not exchangeable, then equipped, then wrong class. Only when all
        // three pass does the button become active.
        Func<string> reason;
        if (!context.IsExchangeable)
            reason = () => CollectionText.Localize("ui.collections.this.skin.cannot.be.exchanged", "This skin cannot be exchanged");
        else if (context.IsEquipped)
            reason = () => CollectionText.Localize("skinbook.error.unequip_before_exchange", "Unequip this skin before exchange");
        else if (!deps.CanInteract)
            reason = () =>
                CollectionText.Format(
                    "ui.skinbook.requires.class",
                    "Requires {0} class",
                    deps.ClassNameResolver(skin.playerClass)
                );
        else
        {
            // Active path: shows the gem exchange value, wires the exchange callback and returns
            // early.
            SkinBookCurrencyHelper.SetButtonContentWithGem(
                exchange,
                () => CollectionText.Localize("ui.collections.exchange.170", "Exchange (+"),
                skin.exchangeValue,
                ")"
            );
            exchange.clicked += () => deps.Callbacks?.OnExchangeClicked?.Invoke(skin.itemId);
            return exchange;
        }

        // Locked path: plain Exchange text, locked styling and a padlock icon from the UI atlas.
        CollectionText.Set(exchange, () => Exchange());
        exchange.AddToClassList("ll-btn-locked");
        exchange.iconImage = Background.FromSprite(
            list_of_resourcesDB.instance?.getCachedSpriteFromUi2Atlas("inventory_pilot_lock")
        );
        // The tooltip and the popup message use the same reason delegate, so both show the same
        // text.
        CollectionText.Tooltip(exchange, reason);
        // Locked state opens a CLOSE-only info popup with the reason (PanelLockState/
        // SharedPopupController). This is a real click on a visible button, not a
        // panel-blocker swallow: the player deliberately asked why it is greyed.
        exchange.clicked += () => SharedPopupController.Show(
            ObjectHelper.Current,
            () => new SharedPopupController.Content
            {
                Title = Exchange(),
                Message = reason(),
                HideConfirm = true,
                // Literal: this CLOSE-only locked-exchange popup has no CloseKey; the
                // padlock renders its intentional "Close".
                Cancel = CollectionText.Localize("ui.frontdoor.close", "Close"),
            });
        return exchange;
    }

    private void BuildUnownedActionRow(
        VisualElement row,
        SkinBookData skin,
        SkinCardContext context,
        SkinBookCardActionDependencies deps
    )
    {
        // If the sale clock is not ready or the skin cannot be bought now, no buy button is added
        // and the try button is locked.
        bool isAvailable = SkinSaleClock.Ready
            && skin.IsCurrentlyPurchasable(context.UtcNow, context.Entries);
        bool isLocked = !isAvailable;

        if (isAvailable)
        {
            Button buyButton = SkinBookPanelUiHelper.TouchTarget(V3(new Button()));
            buyButton.AddToClassList("skinbook-buy-button");

            // Global claim day: same button, zero price, retroactive so any player
            // back in the client can collect (owned ones already filter out). Claim only
            // applies to the player's own class; another class's skin still shows Buy.
            bool claimUnlocked = SkinBookClaimMode.IsActive
                && context.IsPlayerClass
                && skin.availability == SkinAvailability.Purchasable;

            // The claim path is never disabled, because claimUnlocked already requires the
            // player's own class.
            if (claimUnlocked)
            {
                // Reuses the HUD/popup claim copy (same arm, same meaning).
                CollectionText.Set(buyButton, () => ArmoryLocalizationHelper
                    .LocalizeWithFallback("ui.skinbook.claim.button", "Claim free"));
                buyButton.clicked += () => deps.Callbacks?.OnClaimClicked?.Invoke(skin.itemId);
            }
            else
            {
                SkinBookCurrencyHelper.SetButtonContentWithGem(
                    buyButton,
                    () => CollectionText.Localize("ui.collections.buy.169", "Buy ("),
                    skin.price,
                    ")"
                );
                // For another class the button is disabled, gets CraftLock styling, and has no
                // click handler.
                buyButton.SetEnabled(context.IsPlayerClass);
                if (context.IsPlayerClass)
                    buyButton.clicked += () => deps.Callbacks?.OnBuyClicked?.Invoke(skin.itemId);
                else PanelWindowSizing.CraftLock(buyButton, true, false);
            }

            row.Add(buyButton);
        }

        // True only when a preview is active and its previewed id equals this skin's item id.
        bool isPreviewingThisSkin = deps.PreviewController != null
            && deps.PreviewController.IsPreviewActive
            && deps.PreviewController.PreviewedSkinId == skin.itemId;

        Button tryButton = SkinBookPanelUiHelper.TouchTarget(V3(new Button()));
        // Label priority: Locked, then Previewing, then Try Now.
        CollectionText.Set(tryButton, () => isLocked ? CollectionText.Localize("ui.collections.locked", "Locked")
            : isPreviewingThisSkin ? CollectionText.Localize("ui.collections.previewing", "Previewing")
            : CollectionText.Localize("ui.collections.try.now", "Try Now"));
        tryButton.AddToClassList("skinbook-try-button");
        if (!isLocked && isPreviewingThisSkin)
        {
            tryButton.AddToClassList("skinbook-try-active");
            tryButton.AddToClassList("ll-btn-main");
        }
        if (!isLocked)
            tryButton.clicked += () => deps.Callbacks?.OnTryNowClicked?.Invoke(skin.itemId, skin.skinType);

        // Enabled only when not locked, the class matches and a preview controller exists. The
        // click handler is attached whenever the button is not locked.
        tryButton.SetEnabled(!isLocked && deps.CanInteract && deps.PreviewController != null);
        if (isLocked)
            CollectionText.Tooltip(
                tryButton,
                () => SkinCollectionText.Unavailable(skin, context.UtcNow, context.Entries)
            );

        row.Add(tryButton);
    }

    /// <summary>
    /// Adds the shared button classes and returns the same button, so calls can be nested.
    /// </summary>
    private static Button V3(Button button)
    {
        button.AddToClassList("ll-btn");
        button.AddToClassList("ll-v3-button");
        return button;
    }

    /// <summary>
    /// Serves as both the locked button's text and the locked popup's title.
    /// </summary>
    internal static string Exchange() => CollectionText.Localize("ui.collections.exchange", "Exchange");
}
