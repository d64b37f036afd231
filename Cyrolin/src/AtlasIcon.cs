using UnityEngine;
using UnityEngine.UIElements;

// One place that turns a possibly missing sprite into the question mark,
// for the two ways a sprite reaches the screen.
public static class AtlasIcon
{
	// The sprite to show, or the question mark when there is no usable one.
	public static Sprite Resolve(Sprite sprite)
	{
		if (sprite == null)
		{
			// The fallback itself is null while the resources database has no instance, and
			// callers then hide the element.
			return list_of_resourcesDB.instance?.getCachedSpriteFromUi2Atlas("question");
		}
		return sprite;
	}

	// A UI Toolkit image, hidden when there is nothing to show.
	public static void SetImage(Image element, Sprite sprite)
	{
		if (element == null)
		{
			return;
		}
		element.sprite = Resolve(sprite);
		// Tests the sprite actually assigned, so a missing question mark hides the image too.
		element.style.display = element.sprite != null ? DisplayStyle.Flex : DisplayStyle.None;
	}

	// The named UI Toolkit atlas entry, or the question mark.
	public static void SetUi2(VisualElement element, string name)
	{
		Set(element,
			string.IsNullOrEmpty(name) ? null : list_of_resourcesDB.instance?.getCachedSpriteFromUi2Atlas(name),
			true);
	}

	// A sprite shown as an element's background.
	public static void Set(VisualElement element, Sprite sprite, bool fallback = true)
	{
		if (element == null)
		{
			return;
		}
		// With fallback off, a null sprite clears the background and hides the element, with no
		// question mark.
		if (fallback)
		{
			sprite = Resolve(sprite);
		}
		element.style.backgroundImage = sprite != null
			? new StyleBackground(sprite)
			: new StyleBackground(StyleKeyword.None);
		// A hidden icon costs no layout.
		element.style.display = sprite != null ? DisplayStyle.Flex : DisplayStyle.None;
	}
}
