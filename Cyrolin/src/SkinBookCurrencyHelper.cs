/*
 * Static helpers that build skin book text with an inline gem icon, plus an optional lookup of
 * skin descriptions. Text is bound through CollectionText with lambdas, so it can be evaluated
 * again later. The button and modal setters unbind and clear their target first, so no earlier
 * binding or children remain. Every gem icon comes from CreateInlineGemIcon, which ignores pointer
 * picking and sets its sprite only when the resource database returns one.
 */
using UnityEngine;
using UnityEngine.UIElements;
using System;
using System.Collections.Generic;

public static class SkinBookCurrencyHelper
{
    private const string INLINE_GEM_ICON_CLASS = "skinbook-gem-icon-inline";
    private const string MODAL_MESSAGE_CLASS = "modal-message";

    public static VisualElement BuildAvailabilityElement(
        SkinBookData skin,
        DateTime utcNow,
        List<SkinLimitedTimeEntry> entries)
    {
        SkinCollectionText.Availability(skin, utcNow, entries);
        // Purchasable skins get the text followed by a gem icon; all others get a plain label.
        // Both lambdas read the current clock each time they are evaluated.
        if (skin.IsCurrentlyPurchasable(utcNow, entries))
        {
            return BuildCurrencyRow(() => SkinCollectionText.Availability(skin, SkinSaleClock.UtcNow, entries),
                "skinbook-availability-label");
        }

        Label label = CollectionText.Label(() => SkinCollectionText.Availability(skin, SkinSaleClock.UtcNow, entries));
        label.AddToClassList("skinbook-availability-label");
        return label;
    }

    public static string GetSkinDescription(int skinId)
    {
        // Ids of zero or below never have a description.
        if (skinId <= 0)
        {
            return string.Empty;
        }

        // The key is the id appended to a fixed prefix, so id 42 looks up "item.desc.42".
        string key = "item.desc." + skinId;

        // Check if localization data is loaded
        if (Assets.SimpleLocalization.LocalizationManager.Dictionary == null ||
            Assets.SimpleLocalization.LocalizationManager.Dictionary.Count == 0)
        {
            return string.Empty;
        }

        // Check if current language dictionary exists
        string currentLanguage = Assets.SimpleLocalization.LocalizationManager.Language;
        if (string.IsNullOrEmpty(currentLanguage))
        {
            return string.Empty;
        }

        // A description exists only when dictionaries are loaded, a current language is set and
        // that language has the key. The key is checked first so Localize is not called for keys
        // that are missing.
        if (!Assets.SimpleLocalization.LocalizationManager.Dictionary.TryGetValue(currentLanguage, out Dictionary<string, string> langDict) || langDict == null)
        {
            return string.Empty;
        }

        // Check if specific key exists in language dictionary
        if (!langDict.ContainsKey(key))
        {
            return string.Empty;
        }

        string localized = Assets.SimpleLocalization.LocalizationManager.Localize(key);

        // Check if result is not "..." or fallback placeholder
        if (localized != "..." && localized != key)
        {
            // A result equal to "..." or to the key itself is treated as no description and
            // returns an empty string, which callers read as "hide the label".
            return localized;
        }

        return string.Empty;
    }

    public static VisualElement BuildCurrencyRow(Func<string> text, string rowClassName)
    {
        VisualElement row = new VisualElement();
        row.AddToClassList(rowClassName);
        row.style.flexDirection = FlexDirection.Row;
        row.style.alignItems = Align.Center;

        Label textLabel = CollectionText.Label(text);
        textLabel.AddToClassList("skinbook-inline-currency-text");
        // Picking is ignored so pointer events pass through the text to the row or button
        // underneath.
        textLabel.pickingMode = PickingMode.Ignore;

        VisualElement gemIcon = CreateInlineGemIcon();

        row.Add(textLabel);
        row.Add(gemIcon);

        return row;
    }

    public static void SetButtonContentWithGem(Button button, Func<string> prefix, int amount, string suffix)
    {
        if (button == null)
        {
            return;
        }

        // The button's own text is blanked and unbound before its children are cleared, so the
        // labels added below are the only content.
        CollectionText.Set(button, () => string.Empty);
        CollectionText.Unbind(button);
        button.Clear();
        button.style.flexDirection = FlexDirection.Row;
        button.style.alignItems = Align.Center;

        // The prefix function is evaluated on each refresh, while the amount is fixed at call
        // time. A prefix of "Buy for " with amount 100 reads "Buy for 100", then the gem, then the
        // fixed suffix.
        Label prefixLabel = CollectionText.Label(() => prefix() + amount);
        prefixLabel.AddToClassList("skinbook-inline-currency-text");
        prefixLabel.pickingMode = PickingMode.Ignore;

        Label suffixLabel = CollectionText.Label(() => suffix);
        suffixLabel.AddToClassList("skinbook-inline-currency-text");
        suffixLabel.pickingMode = PickingMode.Ignore;

        button.Add(prefixLabel);
        button.Add(CreateInlineGemIcon());
        button.Add(suffixLabel);
    }

    public static void SetModalMessageWithGemPrice(VisualElement messageContainer, Func<string> prefix, int amount, string suffix)
    {
        if (messageContainer == null)
        {
            return;
        }

        CollectionText.Unbind(messageContainer);
        messageContainer.Clear();

        // The prefix sits on its own line. The amount, gem and suffix form a separate price row,
        // and the amount and suffix labels get fixed names so they can be queried.
        Label prefixLabel = CollectionText.Label(prefix);
        Label amountLabel = CollectionText.Label(() => amount.ToString());
        Label suffixLabel = CollectionText.Label(() => suffix);

        amountLabel.name = "skinbook-modal-amount";
        suffixLabel.name = "skinbook-modal-suffix";
        prefixLabel.AddToClassList(MODAL_MESSAGE_CLASS);
        prefixLabel.AddToClassList("skinbook-modal-message-prefix");
        amountLabel.AddToClassList(MODAL_MESSAGE_CLASS);
        suffixLabel.AddToClassList(MODAL_MESSAGE_CLASS);

        VisualElement priceRow = new VisualElement();
        priceRow.AddToClassList("skinbook-modal-price");
        priceRow.Add(amountLabel);
        priceRow.Add(CreateInlineGemIcon());
        priceRow.Add(suffixLabel);

        messageContainer.Add(prefixLabel);
        messageContainer.Add(priceRow);
    }

    public static VisualElement CreateInlineGemIcon()
    {
        VisualElement gemIcon = new VisualElement();
        gemIcon.AddToClassList(INLINE_GEM_ICON_CLASS);
        gemIcon.pickingMode = PickingMode.Ignore;
        SetGemIconArt(gemIcon);
        return gemIcon;
    }

    public static void SetGemIconArt(VisualElement gemIcon)
    {
        if (gemIcon == null)
        {
            return;
        }

        // The sprite is fetched by name from a cached atlas. If the database instance or the
        // sprite is missing, the icon keeps no background image.
        Sprite gemSprite = list_of_resourcesDB.instance?.getCachedSpriteFromUi2Atlas("items_icon_gem");
        if (gemSprite != null)
        {
            gemIcon.style.backgroundImage = new StyleBackground(gemSprite);
        }
    }
}
