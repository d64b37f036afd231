/*
 * Builds one UI Toolkit card per skin, made of a rarity-styled container, a header, a preview on
 * the left, localized info labels on the right and an action row at the bottom. The constructor
 * sets defaults. Configure supplies the callbacks, the class-name resolver and the player skin
 * data, and packs them into the dependencies passed to the action builder. UpdatePlayerContext
 * stores the equipped body and weapon ids that each later preview build receives. CreateSkinCard
 * reads the sale clock once and uses that instant for purchasability, the lock check and the
 * timer. A left-click press and release on the card, outside the action row, raises
 * OnAnimationPreview.
 */
using UnityEngine;
using UnityEngine.UIElements;
using System;
using System.Collections.Generic;

public class SkinBookCardBuilder
{
    private SkinBookPreviewController _previewController;
    private SkinCardCallbacks _callbacks;
    /// <summary>
    /// Fills the "Requires {0} class" label. It is never null after construction or Configure,
    /// because both fall back to SkinBookPlayerHelper.GetClassName.
    /// </summary>
    private Func<SkinBookClass, string> _classNameResolver;
    /// <summary>
    /// Supplies the active limited-time entries and the exchangeability checks. Configure replaces
    /// a null argument with an empty instance.
    /// </summary>
    private PlayerSkinBookData _playerSkinData;
    private SkinBookPreviewBuilder _previewBuilder;
    private SkinBookCardActionBuilder _actionBuilder;
    /// <summary>
    /// Holds its default value until Configure fills it, with CanInteract set to false there.
    /// </summary>
    private SkinBookCardActionDependencies _actionDependencies;
    /// <summary>
    /// Both equipped ids start at 0 and are passed to every preview build made through
    /// BuildPreviewElement.
    /// </summary>
    private int _equippedBodySkinId;
    private int _equippedWeaponSkinId;

    /// <summary>
    /// Raised with the card's skin after a qualifying left click. Leaving it null is allowed
    /// because it is invoked with ?.
    /// </summary>
    public Action<SkinBookData> OnAnimationPreview;

    /// <summary>
    /// In EndsInText, a remaining time longer than this many days shows "New" instead of a
    /// countdown.
    /// </summary>
    public const int MaxTimerDays = 60;

    public SkinBookCardBuilder(SkinBookPreviewController previewController)
    {
        _previewController = previewController;
        _previewBuilder = new SkinBookPreviewBuilder(_previewController);
        _playerSkinData = new PlayerSkinBookData();
        _classNameResolver = SkinBookPlayerHelper.GetClassName;
        _equippedBodySkinId = 0;
        _actionBuilder = new SkinBookCardActionBuilder();
        _actionDependencies = default(SkinBookCardActionDependencies);
        _equippedWeaponSkinId = 0;
    }

    /// <summary>
    /// This is the only place the action dependencies receive callbacks. Calling it again rebuilds
    /// them from the new values, and cards already built keep the dependencies they were given.
    /// </summary>
    public void Configure(SkinCardCallbacks callbacks, Func<SkinBookClass, string> classNameResolver, PlayerSkinBookData playerSkinData)
    {
        _callbacks = callbacks;
        _classNameResolver = classNameResolver ?? SkinBookPlayerHelper.GetClassName;
        _playerSkinData = playerSkinData ?? new PlayerSkinBookData();
        _actionDependencies = new SkinBookCardActionDependencies
        {
            Callbacks = _callbacks,
            ClassNameResolver = _classNameResolver,
            PreviewController = _previewController,
            CanInteract = false,
        };
    }

    /// <summary>
    /// Only previews built after this call see the new ids; cards that already exist keep their
    /// preview.
    /// </summary>
    public void UpdatePlayerContext(int equippedBodyId, int equippedWeaponId)
    {
        _equippedBodySkinId = equippedBodyId;
        _equippedWeaponSkinId = equippedWeaponId;
    }

    public VisualElement BuildPreviewElement(SkinBookData skin, bool isPlayerClass)
    {
        // Recreates the preview builder if the field has become null, so the call below always has
        // a builder.
        if (_previewBuilder == null)
        {
            _previewBuilder = new SkinBookPreviewBuilder(_previewController);
        }

        return _previewBuilder.BuildPreviewElement(skin, isPlayerClass, _equippedBodySkinId, _equippedWeaponSkinId);
    }

    // =========================================================================
    // CARD CREATION
    // =========================================================================

    public VisualElement CreateSkinCard(
        SkinBookData skin,
        bool isOwned,
        bool isEquipped,
        bool isPlayerClass)
    {
        // One snapshot of the clock is used so the purchasable check, the lock check and the
        // remaining time all agree for this card.
        DateTime utcNow = SkinSaleClock.UtcNow;
        List<SkinLimitedTimeEntry> entries = _playerSkinData != null ? _playerSkinData.activeLimitedTimeEntries : null;
        // A skin is never purchasable while the sale clock is not Ready. During that time every
        // unowned skin is shown as locked.
        bool isPurchasable = SkinSaleClock.Ready && skin.IsCurrentlyPurchasable(utcNow, entries);
        bool isLocked = !isOwned && !isPurchasable;

        // Create card container with rarity styling
        VisualElement card = new VisualElement();
        card.name = "skin-card-" + skin.itemId;
        card.AddToClassList("skinbook-card");
        // The class name comes from the lower-cased text of the rarity, so a rarity whose text is
        // "Epic" adds "skin-rarity-epic".
        card.AddToClassList("skin-rarity-" + skin.rarity.ToString().ToLower());

        if (isOwned)
        {
            card.AddToClassList("owned");
        }

        if (isEquipped)
        {
            card.AddToClassList("equipped");
        }

        if (isLocked)
        {
            card.AddToClassList("locked");
        }

        // Add rarity border color
        card.style.borderLeftWidth = 4f;
        // A colour string that is not six hex digits, with or without '#', gives a white border.
        card.style.borderLeftColor = new StyleColor(HexToColor(skin.GetRarityColorHex()));

        // === CARD HEADER: Badge + Currency icon ===
        card.Add(_actionBuilder.BuildCardHeader(skin, isOwned));

        // === CARD BODY: Left (Preview) + Right (Info) ===
        VisualElement cardBody = new VisualElement();
        cardBody.AddToClassList("skinbook-card-body");

        // Left side: Preview
        VisualElement previewContainer = BuildPreviewElement(skin, isPlayerClass);
        cardBody.Add(previewContainer);

        // Right side: Info (name, price, status)
        VisualElement infoContainer = new VisualElement();
        infoContainer.AddToClassList("skinbook-card-info");
        cardBody.Add(infoContainer);

        card.Add(cardBody);

        // === INFO: Name (localized) ===
        Label nameLabel = CollectionText.Label(() => SkinCollectionText.Name(skin));
        nameLabel.AddToClassList("skinbook-name-label");
        infoContainer.Add(nameLabel);

        // === INFO: Description (localized, optional) ===
        string descriptionText = SkinBookCurrencyHelper.GetSkinDescription(skin.itemId);
        // The description label is added only when a description exists at build time. After that,
        // its lambda fetches the text again each time it is evaluated.
        if (!string.IsNullOrEmpty(descriptionText))
        {
            Label descLabel = CollectionText.Label(() => SkinBookCurrencyHelper.GetSkinDescription(skin.itemId));
            descLabel.AddToClassList("skinbook-description-label");
            infoContainer.Add(descLabel);
        }

        // === INFO: Unavailability reason ===
        if (isLocked && !string.IsNullOrEmpty(SkinCollectionText.Unavailable(skin, utcNow, entries)))
        {
            // The emptiness check uses the snapshot time, but the label's lambda reads
            // SkinSaleClock.UtcNow again each time it is evaluated.
            Label lockReasonLabel = CollectionText.Label(() => SkinCollectionText.Unavailable(skin, SkinSaleClock.UtcNow, entries));
            lockReasonLabel.AddToClassList("skinbook-lock-reason-label");
            infoContainer.Add(lockReasonLabel);
        }

        // The remaining time is captured once here. The label can re-localize its text, but the
        // TimeSpan it shows does not count down inside this code.
        TimeSpan? limitedTimeRemaining = skin.GetLimitedTimeRemaining(utcNow, entries);
        if (limitedTimeRemaining.HasValue)
        {
            Label timerLabel = CollectionText.Label(() => EndsInText(limitedTimeRemaining.Value));
            timerLabel.AddToClassList("skinbook-timer-label");
            infoContainer.Add(timerLabel);
        }

        // === INFO: Class requirement ===
        if (!isPlayerClass)
        {
            Label classLabel = CollectionText.Label(() => CollectionText.Format(
                "ui.skinbook.requires.class",
                "Requires {0} class",
                _classNameResolver(skin.playerClass)));
            classLabel.AddToClassList("skinbook-requires-class");
            infoContainer.Add(classLabel);
        }

        // The "cannot be exchanged" label takes precedence. The "unequip before exchange" label
        // appears only for owned, equipped skins that are exchangeable, so at most one of the two
        // is shown, and both use the same style class.
        if (isOwned && _playerSkinData != null && !_playerSkinData.IsExchangeable(skin.itemId))
        {
            Label restrictedLabel = CollectionText.Label(() => CollectionText.Localize(
                "ui.collections.this.skin.cannot.be.exchanged",
                "This skin cannot be exchanged"));
            restrictedLabel.AddToClassList("skinbook-requires-class");
            infoContainer.Add(restrictedLabel);
        }
        else if (isOwned && isEquipped)
        {
            Label blockerLabel = CollectionText.Label(() => CollectionText.Localize(
                "skinbook.error.unequip_before_exchange",
                "Unequip this skin before exchange"));
            blockerLabel.AddToClassList("skinbook-requires-class");
            infoContainer.Add(blockerLabel);
        }

        // === FOOTER: Action button ===
        SkinCardContext context = new SkinCardContext
        {
            IsOwned = isOwned,
            IsEquipped = isEquipped,
            IsPlayerClass = isPlayerClass,
            UtcNow = utcNow,
            Entries = entries,
            IsExchangeable = isOwned && (_playerSkinData != null ? _playerSkinData.IsExchangeable(skin.itemId) : true),
        };

        // In the context built above, IsExchangeable is false for any unowned skin. For an owned
        // skin it is true only when the player data allows the exchange, or when that data is
        // null.
        VisualElement actionRow = _actionBuilder.BuildActionRow(skin, context, _actionDependencies);
        card.Add(actionRow);

        // Each card has its own press state, captured by both pointer callbacks below.
        bool pressed = false;
        Vector2 pressPosition = Vector2.zero;

        card.RegisterCallback<PointerDownEvent>(evt =>
        {
            VisualElement target = evt.target as VisualElement;
            // Only the left button (0) counts as a press, before the ancestor walk checks where
            // the press landed.
            pressed = evt.button == 0;
            while (target != null && target != card)
            {
                // A press on anything inside the action row is dropped, so clicking the card's
                // buttons never starts an animation preview.
                if (target.ClassListContains("skinbook-action-row"))
                {
                    pressed = false;
                    return;
                }
                target = target.parent;
            }

            // The press position is recorded only for presses outside the action row.
            pressPosition = evt.position;
        });

        card.RegisterCallback<PointerUpEvent>(evt =>
        {
            // A release counts only if it is a left-button release within 12 pixels of the press.
            // For example, a press at (100,100) and release at (108,106) is 10 px away and
            // triggers; a release at (115,100) is 15 px away and is ignored, leaving pressed
            // unchanged.
            if (!pressed || evt.button != 0 || Vector2.Distance(pressPosition, evt.position) > 12f)
            {
                return;
            }

            // The press state is cleared before raising the event, so one press can trigger at
            // most one preview.
            pressed = false;
            OnAnimationPreview?.Invoke(skin);
        });

        return card;
    }

    // =========================================================================
    // HELPERS
    // =========================================================================

    public static Color HexToColor(string hex)
    {
        if (string.IsNullOrEmpty(hex))
        {
            return Color.white;
        }

        // A leading '#' is optional, so "#FF8000" and "FF8000" parse the same.
        if (hex.StartsWith("#"))
        {
            hex = hex.Substring(1);
        }

        // Only six hex digits are accepted, with alpha fixed at 255; "#FF8000" gives
        // (255,128,0,255). Any other length, such as three or eight digits, falls through to
        // white. Non-hex characters make Convert.ToByte throw a FormatException.
        if (hex.Length == 6)
        {
            byte r = Convert.ToByte(hex.Substring(0, 2), 16);
            byte g = Convert.ToByte(hex.Substring(2, 2), 16);
            byte b = Convert.ToByte(hex.Substring(4, 2), 16);
            return new Color32(r, g, b, 255);
        }

        return Color.white;
    }

    public static string EndsInText(TimeSpan remaining)
    {
        // Times longer than 60 days show "New". Exactly 60 days is not greater than the limit, so
        // it falls through to the countdown.
        if (remaining.TotalDays > MaxTimerDays)
        {
            return CollectionText.Localize("ui.skinshop.new", "New");
        }

        // From 24 hours up to 60 days the text is "Ends in" plus the formatted span, so 3 days 5
        // hours shows "Ends in 3d 5h". Anything under 24 hours, including negative spans, shows
        // "Last day".
        if (remaining.TotalHours >= 24d)
        {
            return CollectionText.Format("ui.skinbook.ends.in", "Ends in {0}", FormatTimeSpan(remaining));
        }

        return CollectionText.Localize("ui.skinshop.last.day", "Last day");
    }

    public static string FormatTimeSpan(TimeSpan timeSpan)
    {
        // The largest whole unit of at least 1 is shown, with the remainder in the next unit down.
        // For example, 26h30m gives "1d 2h", 90 minutes gives "1h 30m", and 45 seconds gives
        // "45s".
        if (timeSpan.TotalDays >= 1d)
        {
            return string.Format("{0}d {1}h", (int)timeSpan.TotalDays, timeSpan.Hours);
        }
        if (timeSpan.TotalHours >= 1d)
        {
            return string.Format("{0}h {1}m", (int)timeSpan.TotalHours, timeSpan.Minutes);
        }
        if (timeSpan.TotalMinutes >= 1d)
        {
            return string.Format("{0}m", (int)timeSpan.TotalMinutes);
        }

        // Negative spans fail every check above and are clamped here to "0s".
        return string.Format("{0}s", Mathf.Max(0, (int)timeSpan.TotalSeconds));
    }
}
