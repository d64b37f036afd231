/*
 * Shows the player's owned skins, or a dye panel, beside a preview stage, and passes equip
 * requests to the `equip` callback. `SetShown(true)` leads to `Refresh`, which filters owned skins
 * for the shown class into `bodies` and `weapons` and chooses a selection. It then runs `Release`
 * to tear the UI down and `Build` to make it again. `Select` changes the selection in place
 * without a rebuild, while `EquipRandom` rolls a look, equips it and refreshes. The selection,
 * zoom, dye and search text last across rebuilds, but `Stage`, `notice` and `listHost` exist only
 * between a `Build` and the next `Release`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The wardrobe in the skin-book window. One place to actually wear what you own. It borrows the
/// shop's stage to preview a look; wearing is equipping.
/// </summary>
public sealed class SkinWardrobeView
{
	/// <summary>
	/// Each entry holds a key used in chip names and localization keys, fallback text, and the two
	/// values passed to `Stage.PetScale`. The `zoom` field indexes this array.
	/// </summary>
	static readonly (string key, string text, float max, float zoom)[] Zooms =
	{
		("far", "Far", 1.5f, 1f), ("normal", "Normal", 1.5f, 1.5f), ("close", "Close", 1.5f, 2f)
	};

	readonly VisualElement window; // the whole book window; this view lives in its own slot
	public VisualElement Body { get; } // this view's own body, under the tab bar
	readonly ObjectHelper helper;
	readonly SkinBookSpriteResolver resolver;
	readonly Func<PlayerSkinBookData> data;
	readonly Func<SkinBookClass?> playerClass;
	readonly Action<int, SkinType> equip;
	readonly Action shop;
	readonly SkinDyePanel dyePanel;

	readonly List<SkinBookData> bodies = new List<SkinBookData>();
	readonly List<SkinBookData> weapons = new List<SkinBookData>();
	SkinBookData body;
	SkinBookData weapon;
	/// <summary>
	/// Recomputed on every `Refresh`. `chosenClass` counts only once `classChosen` is set and the
	/// mode is skins.
	/// </summary>
	SkinBookClass shownClass;
	SkinBookClass chosenClass;
	bool classChosen;
	/// <summary>
	/// Index into `Zooms`, starting at 1 ("normal") and kept across rebuilds. `SetZoom` clamps it.
	/// </summary>
	int zoom = 1;
	/// <summary>
	/// Gates `Refresh` and `Advance`, so a hidden view neither rebuilds nor animates.
	/// </summary>
	bool shown;
	/// <summary>
	/// The last dye choice. While it is null, `ShowLook` uses `PlayerDyeSelection.Load()` instead.
	/// </summary>
	PlayerDyeSelection? dye;

	public SkinShopStage Stage { get; private set; }
	public SkinBookClass ShownClass => shownClass;
	public IReadOnlyList<SkinBookData> Bodies => bodies;
	public IReadOnlyList<SkinBookData> Weapons => weapons;
	public SkinBookData SelectedBody => body;
	public SkinBookData SelectedWeapon => weapon;
	public SkinDyePanel DyePanel => dyePanel;
	public string Mode => mode;
	/// <summary>
	/// Either "skins" or "dyes", and only `SetShown` changes it.
	/// </summary>
	string mode = "skins";
	string search = ""; // the filter word the search box holds, compared ignoring case

	public SkinWardrobeView(VisualElement root, ObjectHelper helper, Func<PlayerSkinBookData> data,
		Func<SkinBookClass?> playerClass, Action<int, SkinType> equip, Action shop)
	{
		window = root;
		this.helper = helper;
		this.data = data;
		this.playerClass = playerClass;
		this.equip = equip;
		this.shop = shop;
		resolver = new SkinBookSpriteResolver(helper);
		dyePanel = new SkinDyePanel(helper);
		Body = new VisualElement { name = "skinwardrobe-body" };
		Body.AddToClassList("skinwardrobe-body");
		var tabs = root.Q("navigation-tabs");
		// Places the body right after the element named "navigation-tabs", or first in the root
		// when that element is absent.
		root.Insert(tabs == null ? 0 : root.IndexOf(tabs) + 1, Body);
	}

	/// <summary>
	/// Never null: if `data` returns null, a new empty `PlayerSkinBookData` is used instead.
	/// </summary>
	PlayerSkinBookData Owned => data() ?? new PlayerSkinBookData();
	/// <summary>
	/// A null player class falls back to the enum's zero value.
	/// </summary>
	SkinBookClass Mine => playerClass() ?? 0;

	/// Skins are wearable only when the class shown is the player's own.
	bool Wearable => shownClass == Mine;

	public void SetShown(bool value, bool dyes = false)
	{
		shown = value;
		// A request for dyes shows dyes only when `PlayerAnimatorC.DyeDevEnabled` is set;
		// otherwise the mode is skins.
		if (value) mode = dyes && PlayerAnimatorC.DyeDevEnabled ? "dyes" : "skins";
		window.EnableInClassList("skinbook-wardrobe", value);
		if (value) Refresh();
		else Release();
	}

	/// Rebuilds for the class shown: defaults to the player's, or for main skins, the class picked.
	public void Refresh()
	{
		if (!shown) return;
		// Dye mode always shows the player's own class, even after another class was chosen.
		shownClass = mode == "dyes" || !classChosen ? Mine : chosenClass;
		var owned = Owned;
		// Unknown ids (where `GetSkin` gives null) and hidden skins are dropped, and sorting by
		// `itemId` keeps the order stable between refreshes.
		var skins = (owned.ownedSkinIds ?? new HashSet<int>()).Select(SkinBookDefinitions.GetSkin)
			.Where(s => s != null && s.playerClass == shownClass && s.availability != SkinAvailability.Hidden)
			.OrderBy(s => s.itemId)
			.ToList();
		bodies.Clear();
		weapons.Clear();
		bodies.AddRange(skins.Where(s => s.skinType == SkinType.Body));
		weapons.AddRange(skins.Where(s => s.skinType == SkinType.Weapon));

		// Keeps the previous pick if its id is still listed, else takes the equipped skin, else
		// the first one. For example, if body 12 is no longer listed and 15 is equipped, 15 is
		// chosen. An empty list gives null.
		body = Pick(bodies, body, owned);
		weapon = Pick(weapons, weapon, owned);
		// `Build` only adds to `Body`, so the old UI must be cleared first. `Release` also saves
		// an open dye panel's choice.
		Release();
		Build();
	}

	static SkinBookData Pick(List<SkinBookData> list, SkinBookData keep, PlayerSkinBookData owned) =>
		list.FirstOrDefault(s => keep != null && s.itemId == keep.itemId)
		?? list.FirstOrDefault(s => owned.IsSkinEquipped(s.itemId))
		?? list.FirstOrDefault();

	/// Shows the owned skins of another class.
	public void ShowClass(SkinBookClass value)
	{
		classChosen = true;
		chosenClass = shownClass = value;
		// Clearing the selection lets `Pick` fall back to the new class's equipped or first skin,
		// and clearing `randomPick` stops the old random notice from showing for another class.
		body = weapon = null;
		randomPick = null;
		Refresh();
	}

	public void Release()
	{
		if (dyePanel.IsOpen) dye = dyePanel.Current; // the choice is kept, the logo isn't
		dyePanel.Close();
		Stage?.Release();
		Stage = null;
		// With these null, `FillList` does nothing and `Select` leaves the notice alone until the
		// next `Build`.
		notice = null;
		listHost = null;
		Body.Clear();
	}

	public bool Paused;

	public void Advance(float seconds)
	{
		if (shown && !Paused && Stage?.panel != null) Stage.Advance(seconds);
	}

	Label notice;
	VisualElement listHost; // the scrolled column inside the chosen outfit's section
	SkinBookData[] randomPick; // what the random button rolled, kept for the grey notice above

	void Build()
	{
		var side = new VisualElement { name = "skinwardrobe-side" };
		side.AddToClassList("skinwardrobe-side");
		if (mode == "dyes") side.Add(Dyes());
		else Skins(side);
		Body.Add(side);

		var screen = new VisualElement { name = "skinwardrobe-right" };
		screen.AddToClassList("skinwardrobe-right");
		var scene = new VisualElement { name = "skinwardrobe-scene" };
		scene.AddToClassList("skinwardrobe-scene");
		Stage = new SkinShopStage(helper);
		scene.Add(Stage);
		// For two random picks this gives "Random look: A + B". With no roll the text is empty and
		// the label is hidden.
		var line = randomPick == null ? null
			: CollectionText.Localize("ui.wardrobe.random.notice", "Random look:") + " "
			  + string.Join(" + ", randomPick.Select(SkinCollectionText.Name));
		notice = SkinShopCatalog.Text(line ?? "", "skinwardrobe-notice");
		notice.name = "skinwardrobe-notice";
		notice.style.display = string.IsNullOrEmpty(line) ? DisplayStyle.None : DisplayStyle.Flex;
		scene.Add(notice);
		screen.Add(scene);

		var controls = new VisualElement { name = "skinwardrobe-controls" };
		controls.AddToClassList("skinwardrobe-controls");
		controls.Add(ZoomChips());
		screen.Add(controls);
		Body.Add(screen);

		// Must run after `Stage` is created, because `ShowLook` dereferences it without a null
		// check.
		ShowLook();
	}

	void Skins(VisualElement side)
	{
		var owned = Owned;
		// The local name hides the field. The field keeps the text, so the box refills with it
		// after every rebuild.
		var search = new TextField { name = "skinwardrobe-search", value = this.search };
		search.AddToClassList("skinwardrobe-search");
		search.textEdition.placeholder = CollectionText.Localize("ui.wardrobe.search", "Search skins by name");
		search.textEdition.hidePlaceholderOnFocus = true;
		search.RegisterValueChangedCallback(evt =>
		{
			this.search = evt.newValue ?? "";
			// Only `listHost` is rebuilt, so the text field itself stays in place while typing.
			FillList();
		});
		side.Add(search);
		side.Add(SkinShopCatalog.ClassChips("skinwardrobe", Classes(owned), shownClass, playerClass(),
			ShowClass));

		var content = new ScrollView(ScrollViewMode.Vertical) { name = "skinwardrobe-content" };
		content.AddToClassList("skinwardrobe-content");
		content.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
		listHost = content.contentContainer;
		side.Add(content);
		FillList();

		var buttons = Row("skinwardrobe-buttons"); // below the list
		var equip = MakeButton("skinwardrobe-equip", CollectionText.Localize("ui.collections.equip", "Equip"), EquipSelected);
		// Enabled when either selected part is of the shown, wearable class and not already
		// equipped.
		equip.SetEnabled(CanEquip(body, owned) || CanEquip(weapon, owned));
		buttons.Add(equip);
		var random = MakeButton("skinwardrobe-random", CollectionText.Localize("ui.skinbook.wardrobe.random", "Random"), EquipRandom);
		// Rolling needs the player's own class and at least one owned part.
		random.SetEnabled(Wearable && (bodies.Count > 0 || weapons.Count > 0));
		buttons.Add(random);
		buttons.Add(MakeButton("skinwardrobe-open-shop",
			CollectionText.Localize("ui.wardrobe.shop", "Get more in Shop"), () => shop?.Invoke()));
		side.Add(buttons);
	}

	/// The list under the box: bodies, then weapons, the search word keeping only what it wrote in.
	void FillList()
	{
		if (listHost == null) return;
		listHost.Clear();
		var owned = Owned;
		// With nothing owned for this class, this message replaces the sections whatever the
		// search holds.
		if (bodies.Count == 0 && weapons.Count == 0)
		{
			listHost.Add(SkinShopCatalog.Text(
				CollectionText.Localize("ui.skinbook.wardrobe.empty", "You own no skins for this class. Get skins in the Shop tab."),
				"skinwardrobe-empty"));
			return;
		}
		var wornBodies = bodies.Where(Matches).ToList();
		var wornWeapons = weapons.Where(Matches).ToList();
		if (wornBodies.Count > 0)
			listHost.Add(Section("skinwardrobe-bodies", CollectionText.Localize("ui.skinbook.wardrobe.bodies", "Bodies"), wornBodies, owned));
		if (wornWeapons.Count > 0)
			listHost.Add(Section("skinwardrobe-weapons", CollectionText.Localize("ui.skinbook.wardrobe.weapons", "Weapons"), wornWeapons, owned));
		// Shown only when the class has skins but the trimmed search word matches none of them.
		if (wornBodies.Count == 0 && wornWeapons.Count == 0)
		{
			listHost.Add(SkinShopCatalog.Text(
				CollectionText.Format("ui.wardrobe.search.none",
					"No owned skin matches {0}.", search.Trim()),
				"skinwardrobe-empty"));
		}
		// Appended below the lists for any class other than the player's.
		if (!Wearable)
			listHost.Add(SkinShopCatalog.Text(
				CollectionText.Format("ui.skinbook.wardrobe.other.class",
					"Only a {0} can wear these skins.", SkinBookPlayerHelper.GetClassName(shownClass)),
				"skinwardrobe-hint"));
	}

	/// An empty box lets every skin pass.
	bool Matches(SkinBookData skin) =>
		string.IsNullOrWhiteSpace(search) || SkinCollectionText.Name(skin).IndexOf(search.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;

	/// The dye view.
	VisualElement Dyes()
	{
		var content = new VisualElement { name = "skinwardrobe-content" };
		content.AddToClassList("skinwardrobe-content");
		var free = CollectionText.Localize("ui.dye.free_notice",
			"Dyes are free to try for now. Later you get them in the game: some as drops, some with VIP, some to buy.");
		var own = CollectionText.Localize("ui.dye.own_screen_notice",
			"For now, only you can see your dyes.");
		var note = SkinShopCatalog.Text(free + "\n" + own, "skindye-notice");
		note.name = "skindye-notice";
		content.Add(note);
		if (!Wearable)
		{
			content.Add(SkinShopCatalog.Text(
				CollectionText.Format("ui.skinbook.wardrobe.other.class",
					"Only a {0} can wear these skins.", SkinBookPlayerHelper.GetClassName(shownClass)),
				"skinwardrobe-hint"));
			// Another class gets only the notice and hint, with no dye panel.
			return content;
		}
		// Opens the panel for the selected body, falling back to the worn or default body from
		// `Worn`. The saved `dye` is passed so an earlier choice reappears.
		dyePanel.OpenInline(content, (body ?? Worn(Owned.equippedBodySkinId, SkinType.Body)).itemId,
			ShowDye, dye);
		return content;
	}

	void ShowDye(PlayerDyeSelection selection)
	{
		// Stored so that `ShowLook` applies it again after each rebuild.
		dye = selection;
		Stage?.SetDye(selection);
	}

	VisualElement ZoomChips()
	{
		var row = Row("skinwardrobe-zoom");
		for (var i = 0; i < Zooms.Length; i++)
		{
			// A `for` loop shares one variable across all iterations, so each closure needs its
			// own copy; without it every chip would pass 3.
			var index = i;
			var t = Zooms[i];
			var chip = MakeButton("skinwardrobe-zoom-" + t.key,
				CollectionText.Localize("ui.wardrobe.zoom." + t.key, t.text), () => SetZoom(index));
			chip.AddToClassList("skinwardrobe-chip");
			chip.EnableInClassList("selected", i == zoom);
			row.Add(chip);
		}
		return row;
	}

	public void SetZoom(int index)
	{
		// Clamped to the array, so -3 becomes 0 and 7 becomes 2.
		zoom = Math.Max(0, Math.Min(Zooms.Length - 1, index));
		Stage?.PetScale(Zooms[zoom].max, Zooms[zoom].zoom);
		// Updates the highlight in place instead of rebuilding. The query is copied to a list
		// before the class changes.
		foreach (var chip in Body.Query<Button>(className: "skinwardrobe-chip")
			         .Where(b => b.name.StartsWith("skinwardrobe-zoom-")).ToList())
			chip.EnableInClassList("selected", chip.name == "skinwardrobe-zoom-" + Zooms[zoom].key);
	}

	IEnumerable<SkinBookClass> Classes(PlayerSkinBookData owned)
	{
		var mine = Mine;
		var others = (owned.ownedSkinIds ?? new HashSet<int>()).Select(SkinBookDefinitions.GetSkin)
			.Where(s => s != null && s.playerClass != mine && s.availability != SkinAvailability.Hidden)
			.Select(s => s.playerClass).Distinct();
		// The player's class always comes first, even with no owned skins. Other classes follow
		// once each, sorted by enum value.
		return new[] { mine }.Concat(others.OrderBy(c => c));
	}

	static VisualElement Row(string name)
	{
		var row = new VisualElement { name = name };
		// Every row, the zoom row included, shares this class.
		row.AddToClassList("skinwardrobe-buttons");
		return row;
	}

	static Button MakeButton(string name, string text, Action click)
	{
		var b = new Button(click) { name = name, text = text };
		b.AddToClassList("skinshop-button");
		b.AddToClassList("skinwardrobe-button");
		return SkinBookPanelUiHelper.TouchTarget(b);
	}

	VisualElement Section(string name, string title, List<SkinBookData> skins, PlayerSkinBookData owned)
	{
		var row = new VisualElement { name = name };
		row.AddToClassList("skinwardrobe-row");
		row.Add(SkinShopCatalog.Text(title, "skinwardrobe-row-title"));
		foreach (var skin in skins)
			row.Add(Piece(skin, ReferenceEquals(skin, body) || ReferenceEquals(skin, weapon),
				owned.IsSkinEquipped(skin.itemId)));
		return row;
	}

	Button Piece(SkinBookData skin, bool selected, bool equipped)
	{
		// `userData` holds the skin so `Select` can match pieces by reference.
		var piece = SkinBookPanelUiHelper.TouchTarget(new Button(() => Select(skin.itemId))
		{
			name = "skinwardrobe-piece-" + skin.itemId,
			userData = skin
		});
		piece.AddToClassList("skinwardrobe-piece");
		piece.EnableInClassList("selected", selected);
		piece.EnableInClassList("equipped", equipped);
		var icons = new VisualElement { pickingMode = PickingMode.Ignore };
		icons.AddToClassList("skinwardrobe-piece-icons");
		if (skin.skinType == SkinType.Body)
		{
			icons.Add(Icon(resolver.GetBodyPreviewSprite(skin.itemId)));
		}
		else // the right-hand sprite, then the second frame of the weapon sheet
		{
			icons.Add(Icon(resolver.GetWeaponRightSprite(skin.itemId, skin.playerClass)));
			var main = resolver.GetMainSheet(skin.itemId, PlayerSkinFrames.Layer.Weapon);
			// The second frame is shown only when the sheet has more than one.
			if (main != null && main.Length > 1) icons.Add(Icon(main[1]));
		}
		piece.Add(icons);
		var name = SkinShopCatalog.Text(SkinCollectionText.Name(skin), "skinwardrobe-piece-name");
		piece.Add(name);
		if (equipped)
			piece.Add(SkinShopCatalog.Text(CollectionText.Localize("ui.collections.equipped", "Equipped"),
				"skinwardrobe-equipped-text"));
		return piece;
	}

	/// One image as a background, ignored by picking.
	static VisualElement Icon(Sprite sprite)
	{
		var icon = new VisualElement { pickingMode = PickingMode.Ignore };
		icon.AddToClassList("skinwardrobe-piece-icon");
		if (sprite != null) icon.style.backgroundImage = new StyleBackground(sprite);
		return icon;
	}

	public bool Select(int skinId)
	{
		// Looks only in the current class's lists. An id that isn't found returns false and
		// changes nothing.
		var skin = bodies.Concat(weapons).FirstOrDefault(s => s.itemId == skinId);
		if (skin == null) return false;
		if (skin.skinType == SkinType.Body) body = skin;
		else weapon = skin;
		randomPick = null;
		if (notice != null) notice.style.display = DisplayStyle.None; // a pick takes the grey line back
		var owned = Owned;
		foreach (var piece in Body.Query<Button>(className: "skinwardrobe-piece").ToList())
			piece.EnableInClassList("selected",
				ReferenceEquals(piece.userData, body) || ReferenceEquals(piece.userData, weapon));
		Body.Q<Button>("skinwardrobe-equip")?.SetEnabled(CanEquip(body, owned) || CanEquip(weapon, owned));
		ShowLook();
		return true;
	}

	void ShowLook()
	{
		// Zoom and dye are applied again after every `Show`.
		Stage.Show(Look(Owned), true, true);
		Stage.PetScale(Zooms[zoom].max, Zooms[zoom].zoom);
		Stage.SetDye(dye ?? PlayerDyeSelection.Load());
	}

	public void EquipSelected()
	{
		var owned = Owned;
		// Each part is equipped on its own, so this may call `equip` twice. The view doesn't
		// refresh here, so the equipped marks update only on a later `Refresh`.
		if (CanEquip(body, owned)) equip?.Invoke(body.itemId, SkinType.Body);
		if (CanEquip(weapon, owned)) equip?.Invoke(weapon.itemId, SkinType.Weapon);
	}

	public void EquipRandom()
	{
		if (!Wearable) return; // other classes are display-only
		if (bodies.Count > 0) body = SkinRandomPicker.Pick(bodies);
		if (weapons.Count > 0) weapon = SkinRandomPicker.Pick(weapons);
		// Null parts are left out. Because this is set before `Refresh`, `Build` shows the notice,
		// and `Pick` keeps the rolled skins since they are still listed.
		randomPick = new[] { body, weapon }.Where(s => s != null).ToArray();
		EquipSelected();
		Refresh();
	}

	bool CanEquip(SkinBookData skin, PlayerSkinBookData owned) =>
		skin != null && Wearable && !owned.IsSkinEquipped(skin.itemId);

	SkinShopSet Look(PlayerSkinBookData owned) => new SkinShopSet
	{
		Name = "wardrobe-" + (body?.itemId ?? 0) + "-" + (weapon?.itemId ?? 0),
		Class = shownClass,
		Body = body ?? Worn(owned.equippedBodySkinId, SkinType.Body),
		Weapon = weapon ?? Worn(owned.equippedWeaponSkinId, SkinType.Weapon),
		Biome = SkinShopCatalog.Biome((body ?? weapon)?.skinSetName)
	};

	/// The skin this player wears for this part, or this class's free default when none or other class.
	SkinBookData Worn(int equippedId, SkinType type)
	{
		var equipped = SkinBookDefinitions.GetSkin(equippedId);
		if (equipped != null && equipped.playerClass == shownClass && equipped.skinType == type) return equipped;
		// The id is negative and differs by class and part. A class valued 2 gives -301 for the
		// body and -302 for the weapon.
		return new SkinBookData(-((int)shownClass + 1) * 100 - (type == SkinType.Body ? 1 : 2),
			"", SkinRarity.Common, shownClass, type, SkinAvailability.Purchasable, 365, 183, 0, 0, 0, 0, "");
	}
}
