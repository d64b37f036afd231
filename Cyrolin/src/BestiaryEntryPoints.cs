using UnityEngine;

// Ways into the Bestiary window: a monster's page, a material's, an item's,
// from the item tooltip or from a tapped name plate.
public static class BestiaryEntryPoints
{
	public const string MENU_ID = "Bestiary";
	public const string MENU_ICON = "statistics_monsters";

	// A little beyond the name plate still counts as a tap on it.
	public const float PLATE_TAP_PADDING = 0.15f;

	// The Bestiary opens only while switched on and the player's model
	// allows it.
	public static bool Available(PlayerGeneral general)
	{
		return CodeSwitches.BestiaryOn
			&& general != null
			&& general.Bestiary.CanOpenWindow;
	}

	// The player behind this helper, if any.
	private static PlayerGeneral General(ObjectHelper helper)
	{
		return helper == null ? null : helper.PlayerGeneral;
	}

	// The window on that monster's page, with the place it is first met
	// selected. False when the window cannot be shown.
	public static bool OpenMonster(ObjectHelper helper, int mobId)
	{
		var general = General(helper);
		if (!Available(general))
		{
			return false;
		}
		var entry = general.Bestiary.FindMonster(mobId);
		// The entry is checked first, so an unknown mobId never opens the window.
		if (entry == null || !BestiaryWindowController.Open(helper))
		{
			return false;
		}
		var window = BestiaryWindowController.Instance.View;
		var place = PlaceOf(entry);
		// Selecting the place before the monster leaves the monster as the last selection made.
		if (place != null)
		{
			window.SelectPlace(place);
		}
		window.SelectMonster(mobId);
		return true;
	}

	// The window on a material's page.
	public static bool OpenMaterial(ObjectHelper helper, material.material_translation kind)
	{
		var general = General(helper);
		if (!Available(general) || !BestiaryWindowController.Open(helper))
		{
			return false;
		}
		BestiaryWindowController.Instance.View.ShowMaterial(kind);
		return true;
	}

	// The item id behind a tooltip's data: none for a material.
	public static int ItemIdOf(ItemQuickData data)
	{
		if (data == null || data.IsMaterial)
		{
			return 0;
		}
		// The item's own id wins over the instance's; zero means no item.
		if (data.Item != null && data.Item.ItemID > 0)
		{
			return data.Item.ItemID;
		}
		return data.Instance != null && data.Instance.itemID > 0 ? data.Instance.itemID : 0;
	}

	// Whether the tooltip can point into the Bestiary: any named material,
	// or an item a revealed monster drops.
	public static bool ShowsWhereToFind(ItemQuickData data, PlayerGeneral general)
	{
		if (data == null || !Available(general))
		{
			return false;
		}
		if (data.IsMaterial)
		{
			// Any named material qualifies, whether or not a revealed monster drops it.
			return data.Material != null;
		}
		var itemId = ItemIdOf(data);
		// ItemPages walks the whole catalogue on every call.
		return itemId > 0 && BestiarySearch.ItemPages(general.Bestiary).Contains(itemId);
	}

	// From an item tooltip: the tooltip closed, the window on the
	// material's page and shown.
	public static bool OpenMaterialFromItem(ObjectHelper helper, material.material_translation kind)
	{
		var general = General(helper);
		if (!Available(general))
		{
			return false;
		}
		// The tooltip closes even when opening the page then fails.
		ItemsWindowController.CloseOwned();
		if (!OpenMaterial(helper, kind))
		{
			return false;
		}
		ItemsUiHost.SetMenuVisible(BestiaryWindowController.Instance.View.Root, true);
		return true;
	}

	// From an item tooltip: the same window, on that item's own page.
	public static bool OpenItemFromItem(ObjectHelper helper, int itemId)
	{
		var general = General(helper);
		if (itemId <= 0 || !Available(general))
		{
			return false;
		}
		ItemsWindowController.CloseOwned();
		if (!OpenItem(helper, itemId))
		{
			return false;
		}
		ItemsUiHost.SetMenuVisible(BestiaryWindowController.Instance.View.Root, true);
		return true;
	}

	// The window on an item's page. False for no item to show.
	public static bool OpenItem(ObjectHelper helper, int itemId)
	{
		var general = General(helper);
		if (itemId <= 0 || !Available(general) || !BestiaryWindowController.Open(helper))
		{
			return false;
		}
		BestiaryWindowController.Instance.View.ShowItem(itemId);
		return true;
	}

	// The first of a monster's maps that has a display name.
	public static string PlaceOf(BestiaryCatalogueEntry entry)
	{
		if (entry?.MapIds == null)
		{
			return null;
		}
		foreach (var mapId in entry.MapIds)
		{
			// Maps are tried in MapIds order, and one with no display name is skipped.
			if (mapId != null && WorldMapDisplayNames.TryGet(mapId, out _))
			{
				return mapId;
			}
		}
		return null;
	}

	// Whether the point lies on a monster's visible art.
	public static bool OnArt(SpriteRenderer art, Vector2 worldPoint)
	{
		// Zero padding: only a point strictly on the art counts, while plates get
		// PLATE_TAP_PADDING.
		return art != null && art.enabled && art.sprite != null
			&& art.gameObject.activeInHierarchy
			&& EnemyPlateState.PlateHit(art.bounds, worldPoint, 0f);
	}

	// Whether a collider on any layer but the scan layer, under an object
	// tagged Enemy, lies under the point.
	public static bool OnEnemyBody(Vector2 worldPoint)
	{
		var hits = Physics2D.OverlapPointAll(
			worldPoint, ~(1 << LayerMask.NameToLayer("scan")));
		foreach (var collider in hits)
		{
			// Checks the root's tag, so a collider on a child of the enemy counts.
			if (collider.transform.root.CompareTag("Enemy"))
			{
				return true;
			}
		}
		return false;
	}

	// A tap on a monster's name plate opens its page; a tap on a monster's
	// body or art does not.
	public static bool TryOpenFromPlate(ObjectHelper helper, Vector2 worldPoint)
	{
		var general = General(helper);
		if (!Available(general) || general.IsInCombat || OnEnemyBody(worldPoint))
		{
			return false;
		}

		EnemyStats nearest = null;
		var enemies = Object.FindObjectsByType<EnemyStats>(FindObjectsSortMode.None);
		foreach (var enemy in enemies)
		{
			// Town banners count neither for art nor for plates.
			if (enemy.IsTownBanner)
			{
				continue;
			}
			var animator = enemy.GetComponent<EnemyAnimator>();
			// Any enemy's art under the point cancels the tap, even after a plate was already hit.
			if (animator != null && OnArt(animator.spriteRenderer, worldPoint))
			{
				return false;
			}
			// The first plate hit in the unsorted find order is kept. Later enemies are still
			// walked, but only for their art.
			if (nearest != null)
			{
				continue;
			}
			var settings = enemy.GetComponent<EnemySettings>();
			var plate = settings != null ? settings.NamePlate : null;
			if (plate == null || !plate.enabled || !plate.gameObject.activeInHierarchy)
			{
				continue;
			}
			var renderer = plate.GetComponent<Renderer>();
			if (renderer != null && EnemyPlateState.PlateHit(
				renderer.bounds, worldPoint, PLATE_TAP_PADDING))
			{
				nearest = enemy;
			}
		}
		return nearest != null && OpenMonster(helper, nearest.MobID);
	}
}
