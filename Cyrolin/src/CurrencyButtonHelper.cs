using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// UI Toolkit: renders currency buttons as Label children paired with ll-currency-icon elements
/// instead of rich-text sprite tags. Caller text arrives already localised; no string is
/// built here beyond the prefix, amount and suffix.
/// </summary>
public static class CurrencyButtonHelper
{
	private const string BUTTON_ICON_CLASS = "ll-currency-icon--md";
	private const string BALANCE_ICON_CLASS = "ll-currency-icon";
	private const string GOLD_SPRITE = "quest_gold_reward_icon";
	private const string GEM_SPRITE = "items_icon_gem";

	/// <summary>
	/// Removes every sprite tag regardless of case. For example, "Buy &lt;sprite=3&gt; now" becomes
	/// "Buy  now", and the space on each side of the tag remains.
	/// </summary>
	private static readonly Regex SpriteTagRegex = new Regex(
		"<sprite[^>]*>",
		RegexOptions.IgnoreCase | RegexOptions.Compiled);
	/// <summary>
	/// Each entry lives only as long as its button, so nothing has to be removed when a button goes
	/// away.
	/// </summary>
	private static readonly ConditionalWeakTable<Button, ButtonContent> ButtonContents = new ConditionalWeakTable<Button, ButtonContent>();

	/// <summary>
	/// Price button with gold icon. Renders `{prefix} <amount> <gold>`.
	/// </summary>
	public static void SetButtonGoldPrice(Button btn, string prefix, string formattedAmount)
	{
		SetButtonGoldPrice(btn, prefix, formattedAmount, string.Empty);
	}

	/// <summary>
	/// IAP price button (gem icon).
	/// </summary>
	public static void SetButtonIapPrice(Button btn, string prefix, string formattedAmount)
	{
		SetButtonIapPrice(btn, prefix, formattedAmount, string.Empty);
	}

	/// <summary>
	/// Prefix + gold icon with no amount text. Mirrors legacy
	/// setButtonWithGoldIcon (rich-text concatenation).
	/// </summary>
	public static void SetButtonGoldIcon(Button btn, string label)
	{
		if (btn == null)
			return;
		SetButtonContent(btn, new ButtonInput(label, true));
	}

	/// <summary>
	/// Prefix + IAP icon with no amount text. Mirrors legacy
	/// setButtonWithIapItemsIcon.
	/// </summary>
	public static void SetButtonIapIcon(Button btn, string label)
	{
		if (btn == null)
			return;
		SetButtonContent(btn, new ButtonInput(label, false));
	}

	/// <summary>
	/// Builds an amount label + currency icon item into <paramref name="target"/>
	/// element. Used by shop tab calls.
	/// </summary>
	public static void BuildBalanceItem(VisualElement target, string formattedAmount, bool isGold)
	{
		if (target == null)
			return;
		target.Clear();
		target.style.flexDirection = FlexDirection.Row;
		target.style.alignItems = Align.Center;
		var label = new Label(formattedAmount) { pickingMode = PickingMode.Ignore };
		var sprite = isGold ? ResolveGoldSprite() : ResolveIapSprite();
		var icon = new VisualElement();
		icon.AddToClassList(BALANCE_ICON_CLASS);
		icon.pickingMode = PickingMode.Ignore;
		AtlasIcon.Set(icon, sprite, true);
		target.Add(label);
		target.Add(icon);
	}

	/// <summary>Price button with gold icon and a non-icon suffix label.</summary>
	public static void SetButtonGoldPrice(Button btn, string prefix, string formattedAmount, string suffix)
	{
		if (btn == null)
			return;
		// The price constructor always sets IsGold to false, so gold has to be set here.
		SetButtonContent(btn, new ButtonInput(prefix, formattedAmount, suffix) { IsGold = true });
	}

	/// <summary>IAP price button (gem icon) with a non-icon suffix label.</summary>
	public static void SetButtonIapPrice(Button btn, string prefix, string formattedAmount, string suffix)
	{
		if (btn == null)
			return;
		SetButtonContent(btn, new ButtonInput(prefix, formattedAmount, suffix));
	}

	/// <summary>
	/// Strips `<sprite=...>` and `<sprite name="...">` payloads from <paramref name="input"/>
	/// so translated text that carries legacy icon tags is presented as plain text.
	/// Public so feature panels can apply the same policy when they
	/// stage their own description labels.
	/// </summary>
	public static string StripSpriteTags(string input)
	{
		if (string.IsNullOrEmpty(input))
			return input;
		return SpriteTagRegex.Replace(input, string.Empty);
	}

	/// <summary>
	/// Each button keeps one set of labels and one icon, reused across calls. A call with unchanged
	/// text, currency, kind and provider does nothing.
	/// </summary>
	private static void SetButtonContent(Button btn, ButtonInput input)
	{
		if (!ButtonContents.TryGetValue(btn, out var content))
		{
			content = new ButtonContent();
			ButtonContents.Add(btn, content);
		}
		var provider = list_of_resourcesDB.instance;
		// The provider is compared by reference, so a replaced resources instance resolves the
		// icon again even when the text is unchanged.
		if (content.Matches(input, provider))
			return;
		// Children are rebuilt only on first use or when switching between price and icon-only
		// layouts. The icon-only layout has no Amount label.
		if (!content.Initialized || content.Input.IsPrice != input.IsPrice)
			AttachContent(btn, content, input.IsPrice);
		content.Prefix.text = input.Prefix;
		content.Amount.text = input.Amount;
		content.Suffix.text = input.Suffix;
		// The suffix follows the icon and appears only on price buttons with a non-empty suffix.
		if (input.IsPrice && !string.IsNullOrEmpty(input.Suffix))
		{
			if (content.Suffix.parent != btn)
				btn.Add(content.Suffix);
		}
		else
		{
			content.Suffix.RemoveFromHierarchy();
		}
		AtlasIcon.Set(content.Icon, ResolveButtonSprite(input.IsGold), true);
		content.Input = input;
		content.Provider = provider;
		content.Initialized = true;
	}

	private static void AttachContent(Button btn, ButtonContent content, bool isPrice)
	{
		// Clears the button's text and all its children, including any the caller added.
		btn.text = string.Empty;
		btn.Clear();
		btn.style.flexDirection = FlexDirection.Row;
		btn.style.alignItems = Align.Center;
		btn.style.justifyContent = Justify.Center;
		btn.Add(content.Prefix);
		if (isPrice)
			btn.Add(content.Amount);
		btn.Add(content.Icon);
	}

	/// <summary>
	/// Both currencies try the all-atlas lookup first and then the ui2 atlas.
	/// </summary>
	private static Sprite ResolveButtonSprite(bool isGold)
	{
		var provider = list_of_resourcesDB.instance;
		if (provider == null)
		{
			// Without a provider, both resolvers log a warning and return null, so the icon gets a
			// null sprite.
			return !isGold ? ResolveIapSprite() : ResolveGoldSprite();
		}
		string name = isGold ? GOLD_SPRITE : GEM_SPRITE;
		var fromAll = provider.getSpriteFromAllAtlas(name);
		if (fromAll == null)
			fromAll = provider.getCachedSpriteFromUi2Atlas(name);
		if (fromAll == null)
			UnityEngine.Debug.LogWarning($"[WARNING][NoScene][CurrencyButtonHelper][ResolveButtonSprite] sprite not found: {name}");
		return fromAll;
	}

	/// <summary>
	/// Gold looks only in the all-atlas, and IAP looks only in the cached ui2 atlas, unlike
	/// ResolveButtonSprite.
	/// </summary>
	private static Sprite ResolveGoldSprite()
	{
		if (list_of_resourcesDB.instance == null)
		{
			UnityEngine.Debug.LogWarning("[WARNING][NoScene][CurrencyButtonHelper][ResolveGoldSprite] list_of_resourcesDB.instance is null");
			return null;
		}
		var sprite = list_of_resourcesDB.instance.getSpriteFromAllAtlas(GOLD_SPRITE);
		if (sprite == null)
		{
			UnityEngine.Debug.LogWarning("[WARNING][NoScene][CurrencyButtonHelper][ResolveGoldSprite] sprite not found: quest_gold_reward_icon");
		}
		return sprite;
	}

	private static Sprite ResolveIapSprite()
	{
		if (list_of_resourcesDB.instance == null)
		{
			UnityEngine.Debug.LogWarning("[WARNING][NoScene][CurrencyButtonHelper][ResolveIapSprite] list_of_resourcesDB.instance is null");
			return null;
		}
		var sprite = list_of_resourcesDB.instance.getCachedSpriteFromUi2Atlas("items_icon_gem");
		if (sprite == null)
		{
			UnityEngine.Debug.LogWarning("[WARNING][NoScene][CurrencyButtonHelper][ResolveIapSprite] sprite not found in ui2_atlas: items_icon_gem");
		}
		return sprite;
	}

	private struct ButtonInput
	{
		public string Prefix;
		public string Amount;
		public string Suffix;
		public bool IsGold;
		public bool IsPrice;

		public ButtonInput(string prefix, string amount, string suffix)
		{
			Prefix = prefix;
			Amount = amount;
			Suffix = suffix;
			IsGold = false;
			IsPrice = true;
		}

		public ButtonInput(string label, bool isGold)
		{
			Prefix = label;
			Amount = null;
			Suffix = null;
			IsGold = isGold;
			IsPrice = false;
		}
	}

	private sealed class ButtonContent
	{
		public readonly Label Prefix = NewLabel();
		public readonly Label Amount = NewLabel();
		public readonly Label Suffix = NewLabel();
		public readonly VisualElement Icon = new VisualElement { pickingMode = PickingMode.Ignore };
		public ButtonInput Input;
		public list_of_resourcesDB Provider;
		public bool Initialized;

		public ButtonContent()
		{
			Icon.AddToClassList(BUTTON_ICON_CLASS);
			// Only the suffix is explicitly set to accept rich text.
			Suffix.enableRichText = true;
		}

		public bool Matches(ButtonInput input, list_of_resourcesDB provider)
		{
			// Strings are compared by value, so a new string with the same text counts as
			// unchanged.
			return Initialized && ReferenceEquals(Provider, provider) && Input.IsGold == input.IsGold
				&& Input.IsPrice == input.IsPrice && Input.Prefix == input.Prefix && Input.Amount == input.Amount && Input.Suffix == input.Suffix;
		}

		private static Label NewLabel()
		{
			return new Label { pickingMode = PickingMode.Ignore };
		}
	}
}
