/*
 * Lays out the Minion window for the selected tab and builds the text and tiles it shows.
 * RenderTab picks one host (flat list, team grid, seeds, bank or cages), hides and clears the
 * others, then rebuilds the detail sheet only when a key built from every input it reads has
 * changed. The team grid fills carried tiles, open places and buyable places, and the name helpers
 * turn Minion, seed and caged-item data into localized lines. SetViewport stores panelScale, which
 * Touch and TouchHeight read, and reapplies touch sizes to every element Touch tagged. sheetKey,
 * sheetUid, selected and nameField carry state between renders.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Assets.SimpleLocalization;
using UnityEngine;
using UnityEngine.UIElements;

public sealed partial class MinionWindowView {
	static readonly string[] SeedIcons = {"snake_egg", "cha_bone", "fire_orb"};
	static readonly int[] RevealStepAt = {10, 12, 15, 18};
	static HashSet<int> knownSeeds = new HashSet<int>();
	static HashSet<int> knownMinions = new HashSet<int>();
	static readonly string[] StatIcons = {"stat_health", "stat_physical_damage", "stat_physical_defense", "stat_attack_speed"};
	static readonly string[] RoleIcons = {"stat_physical_damage", "stat_physical_defense", "stat_dodge_chance", "stat_health_regeneration"};
	static readonly string[] PassiveIcons = {"stat_physical_damage", "stat_health", "stat_physical_defense", "stat_critical_chance", "stat_dodge_chance", "stat_health_regeneration"};
	/// <summary>
	/// Indexed by the role's integer value in RoleDescription, so the order must follow the Role
	/// enum.
	/// </summary>
	static readonly string[] RoleDescFallbacks = {"Fighter: attack role. Abilities deal extra damage to enemies.", "Guardian: defence role. Abilities reduce damage you take.", "Trickster: speed role. Abilities slow enemy attacks or make them miss.", "Mender: healing role. Abilities heal you and restore Minion hits."};
	sealed class SeedPulse {
		public VisualElement Picture;
		public int PeriodMs;
		public bool On;
	}
	void RenderTab() {
		// A remembered Cages tab falls back to Team while cages are off, so a hidden pane is never
		// chosen.
		if (tab == Tab.Cages && !CageOn)
			tab = Tab.Team;
		animation?.Resume();
		WindowTexts();
		list.Clear();
		bool inCages = tab == Tab.Cages;
		bool inSeeds = tab == Tab.Seeds;
		bool inBank = tab == Tab.Bank;
		if (!inBank)
			CloseBankPopup();
		// The grid is used only when there are carry places; with a capacity of zero the Team tab
		// shows the flat list and a rule note instead.
		bool inTeam = tab == Tab.Team && carryCapacity > 0;
		Root.EnableInClassList("minions-team-active", inTeam);
		ShowTeamGrid(tab == Tab.Team);
		teamPlaces.EnableInClassList("minions-team-rule-only", !inTeam);
		// The flat list is visible only on the Team tab when there is no carry capacity, because
		// every other tab uses its own host.
		list.style.display = inCages || inSeeds || inBank || inTeam ? DisplayStyle.None : DisplayStyle.Flex;
		if (bankHost != null) {
			bankHost.style.display = inBank ? DisplayStyle.Flex : DisplayStyle.None;
			if (!inBank)
				bankHost.Clear();
		}
		if (seedsHost != null) {
			seedsHost.style.display = inSeeds ? DisplayStyle.Flex : DisplayStyle.None;
			if (!inSeeds)
				seedsHost.Clear();
		}
		if (!inSeeds)
			SeedsOff();
		VisualElement cages = CagesPane();
		cages.style.display = inCages ? DisplayStyle.Flex : DisplayStyle.None;
		if (!inCages) {
			cages.Clear();
			// Leaving Cages drops the caged entry being viewed, so coming back starts from the
			// first.
			viewCaged = 0;
		}
		bool teamTab = tab == Tab.Team;
		if (!teamTab)
			StopTreatCountdown();
		details.style.display = teamTab ? DisplayStyle.Flex : DisplayStyle.None;
		Root.EnableInClassList("minions-wide-list", !teamTab);
		// The heading row is shown only on the Seeds tab.
		heading.parent.style.display = tab == Tab.Seeds ? DisplayStyle.Flex : DisplayStyle.None;
		switch (tab) {
			case Tab.Seeds:
				RenderSeeds();
				sheetKey = null;
				return;
			case Tab.Bank:
				RenderCatalogue();
				sheetKey = null;
				return;
			case Tab.Cages:
				RenderCages();
				sheetKey = null;
				return;
			default:
				MinionRecord[] minions = Sorted();
				if (inTeam)
					RenderTeamGrid(minions);
				else {
					foreach (MinionRecord minion in minions)
						list.Add(MinionRow(minion));
					teamPlaces.Add(TeamRule(F("ui.minions.team.rule.off", "Any of your Minions can go out: {0} at a time.", MinionRules.OutMax(RuleVersion))));
				}
				MinionRecord shownMinion = ShownMinion(minions);
				bool summoned = shownMinion != null && Array.IndexOf(OutUids, shownMinion.uid) >= 0;
				// The key joins the record (with exp zeroed), Out state, list position, language,
				// every feature switch, treat and knock state and rule version. If none of these
				// change, the sheet is not rebuilt.
				string key = shownMinion == null ? "empty|" + LocalizationLanguage() : SheetRecordKey(shownMinion) + "|" + summoned + "|" + Array.IndexOf(book.minions, shownMinion) + "|" + LocalizationLanguage() + "|" + CageOn + "|" + SpecialStatsOn + "|" + WildSeedsOn + "|" + MinionRules.UsePreviousWildRoster + "|" + WildFightPowerOn + "|" + TunedPassivesOn + "|" + CookingOn + "|" + AtWarden + "|" + fightView + "|" + TreatsOn + "|" + TreatUid(29818) + "|" + TreatUid(29819) + "|" + (TreatCount?.Invoke(29819) ?? 0) + "|" + Knocked(shownMinion) + "|" + DraughtsHeld() + "|" + RuleVersion;
				key += "|" + inTeam + "|" + (inTeam && CanMoveToMinionBank);
				// An unchanged key only refreshes the exp block and, for a summoned Minion, the
				// training progress, which are the parts that change during play.
				if (key == sheetKey) {
					if (shownMinion != null)
						RefreshExpBlock(cardHost.Q("minions-exp"), shownMinion);
					if (summoned)
						RefreshTrainingProgress(shownMinion);
					return;
				}
				// The rebuild replaces nameField, so the rename state is saved first, but only if
				// the sheet still shows the same Minion.
				bool sameName = nameField != null && shownMinion != null && sheetUid == shownMinion.uid;
				bool kept = sameName && nameField.parent.style.display == DisplayStyle.Flex;
				VisualElement held = kept ? nameField.focusController?.focusedElement as VisualElement : null;
				bool wasFocused = held != null && (held == nameField || nameField.Contains(held));
				// userData holds the value the field was filled with, so text is kept only when
				// the player has edited it.
				string text = sameName && nameField.value != (string) nameField.userData ? nameField.value : null;
				sheetKey = key;
				sheetUid = shownMinion == null ? 0 : shownMinion.uid;
				RenderSheet(shownMinion);
				// There is nothing to restore if the new sheet has no name field, or if the rename
				// row was closed and nothing was typed. Unsaved typing reopens the row even if it
				// was closed.
				if (nameField == null || !kept && text == null)
					return;
				if (text != null)
					nameField.SetValueWithoutNotify(text);
				ShowRename(true);
				if (wasFocused)
					nameField.Focus();
				return;
		}
	}
	// The sheet draws everything that changes except the live training
	// countdown, which ticks on its own cheaper path. The exp is reset
	// out of the key so fighting on does not keep the whole sheet rebuilding.
	static string SheetRecordKey(MinionRecord minion) {
		// Example: with exp 1234 the JSON text "exp":1234 becomes "exp":0, so two records that
		// differ only in exp give the same key. The invariant culture makes the digits match what
		// the serializer writes.
		string grown = "\"exp\":" + minion.exp.ToString(CultureInfo.InvariantCulture);
		return JsonUtility.ToJson(minion).Replace(grown, "\"exp\":0");
	}
	/// <summary>
	/// A missing NearMinionBank delegate, or one that returns false, counts as not near a bank.
	/// </summary>
	bool CanMoveToMinionBank => NearMinionBank?.Invoke() == true && MoveToMinionBank != null;
	void ShowTeamGrid(bool visible) {
		// Clearing on every render keeps the grid or the rule note from piling up across renders.
		teamPlaces.Clear();
		teamPlaces.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
	}
	static Label TeamRule(string text) {
		return MinionKit.Text(text, "mk-note minions-team-rule", "minions-team-rule");
	}
	void RenderTeamGrid(MinionRecord[] minions) {
		VisualElement header = MinionKit.Box("minions-team-header");
		VisualElement head = MinionKit.Box("minions-team-head");
		// The count is capped at capacity. With 5 Minions and capacity 3 it reads "3 of 3".
		head.Add(MinionKit.Text(F("ui.minions.team.count", "{0} of {1} carried", Math.Min(minions.Length, carryCapacity), carryCapacity), "mk-note", "minions-team-count"));
		Button info = Touch(new Button(() => {
			teamRuleOpen = true;
			RenderPopup();
		}) {name = "minions-team-info"});
		MinionKit.StyleButton(info, "minions-team-info");
		info.Add(MinionKit.Text("?", "minions-pop-text mk-bold"));
		head.Add(info);
		header.Add(head);
		header.Add(MinionKit.Text(F("ui.minions.team.carry.hint", "Only {0} summoned at a time. Swap without a bank.", MinionRules.OutMax(RuleVersion)), "mk-note minions-team-carry-hint", "minions-team-carry-hint"));
		teamPlaces.Add(header);
		VisualElement row = null;
		for (int place = 1; place <= CarryPlacesMax; place++) {
			// Places 1, 4, 7 and so on start a new row, so each row holds three places.
			if (place % 3 == 1)
				teamPlaces.Add(row = MinionKit.Box("minions-team-row"));
			// Only the first min(count, capacity) sorted records get a tile. The rest of the
			// places up to CarryPlacesMax are open or locked.
			Button slot = place <= Math.Min(minions.Length, carryCapacity) ? CarriedTile(minions[place - 1]) : EmptyPlace(place);
			// Buy buttons already carry their own name, so the default name is set only on tiles
			// that have none.
			if (string.IsNullOrEmpty(slot.name))
				slot.name = "minions-team-place-" + place;
			slot.AddToClassList("mk-slot");
			slot.AddToClassList("minions-team-tile");
			row.Add(Touch(slot));
		}
	}
	VisualElement TeamRulePopup() {
		VisualElement card = ConfirmFrame("minions-team-rule-pop", "minions-confirm minions-bank-pop", T("ui.minions.team.rule.title", "Carried Minions"), out VisualElement body);
		// The text parameters are the free count, the first and last paid slot, and the cost
		// formatted by Number.
		body.Add(MinionKit.Text(F("ui.minions.team.rule.on", "Only 1 Minion can be summoned at a time. You carry {0} Minion for free. Carry slots {1} to {2} cost {3} gems each and let you switch between carried Minions outside combat without a bank. Change who you carry at the Soul Warden or a bank.", CarryFree, CarryFree + 1, CarryPlacesMax, Number(CarryCost)), "minions-confirm-line", "minions-team-rule"));
		VisualElement actions = Box("popup-actions minions-bank-actions");
		Button close = BankClose(T("ui.close", "Close"), ClosePopup);
		close.name = "minions-team-rule-close";
		actions.Add(close);
		card.Add(actions);
		return card;
	}
	Button CarriedTile(MinionRecord minion) {
		Button tile = PlaceTile(minion, () => {
			revealRenameUid = 0;
			selected = minion.uid;
			Render();
		}, minion.uid == selected, "minions-team-out");
		// When two or more carried Minions share a body, a named one also shows its name so the
		// twins can be told apart.
		if (!string.IsNullOrEmpty(minion.name) && book.minions.Count(other => other != null && other.carried && other.body == minion.body) >= 2)
			tile.Add(MinionKit.Text(minion.name, "minions-team-twin", "minions-team-twin-" + minion.uid));
		return tile;
	}
	/// <summary>
	/// userData holds the uid and outName names the Out badge, which the grid and the flat list
	/// name differently.
	/// </summary>
	Button PlaceTile(MinionRecord minion, Action click, bool picked, string outName) {
		Button tile = new Button(click) {
			tooltip = Title(minion),
			userData = minion.uid
		};
		tile.EnableInClassList("selected", picked);
		VisualElement portrait = MinionKit.Box("minions-team-portrait");
		portrait.Add(MinionKit.Box("minions-cage-stand-disc"));
		portrait.Add(Icon(minion));
		tile.Add(portrait);
		tile.Add(MinionKit.Text(minion.level.ToString(CultureInfo.InvariantCulture), "mk-level", "minions-team-level"));
		if (Array.IndexOf(OutUids, minion.uid) >= 0)
			tile.Add(MinionKit.OutBadge(T("ui.minions.out", "Out"), outName));
		return tile;
	}
	Button EmptyPlace(int place) {
		// Places within the capacity are unlocked but empty. They try to open the bank, and show a
		// hint if no opener is set or it returns false.
		if (place <= carryCapacity) {
			Button slot = new Button(() => {
				if (OpenMinionBank?.Invoke() != true)
					ShowNotice(T("ui.minions.team.free.hint", "Carry a Minion at the Soul Warden or a bank"));
			});
			slot.AddToClassList("dim");
			slot.Add(MinionKit.Text("+", "minions-seed-plus", "minions-team-empty"));
			return slot;
		}
		// Only the next place can be bought. Example: with capacity 2, place 3 calls
		// BuyCarryPlace(3), while place 4 tells the player to unlock slot 3 first.
		bool next = IsNextCarryPlace(place);
		string reason = next
			? F("ui.minions.team.buy", "Unlock carry slot {0} (carry only — 1 summoned at a time)", place)
			: F("ui.minions.team.buy.first", "Unlock carry slot {0} first (carry only — 1 summoned at a time)", carryCapacity + 1);
		Button slotButton = new Button(() => {
			if (next)
				BuyCarryPlace?.Invoke(place);
			else
				ShowNotice(reason);
		}) {
			name = "minions-carry-buy-" + place,
			tooltip = reason
		};
		MenuTooltipHost.Ask(slotButton, true);
		slotButton.EnableInClassList("dim", !next);
		VisualElement lock_ = Box("minions-seed-pic mk-icon");
		InventoryPresentation.Sprite(lock_, "lock");
		slotButton.Add(lock_);
		VisualElement costRow = MinionKit.Box("minions-seed-cost-row");
		VisualElement gem = Box("minions-seed-gem mk-icon");
		AtlasIcon.Set(gem, resources?.getSpriteFromAllAtlas(GEM_ICON), true);
		costRow.Add(gem);
		costRow.Add(MinionKit.Text(Number(CarryCost), "minions-seed-price", "minions-team-price"));
		slotButton.Add(costRow);
		return slotButton;
	}
	static string LocalizationLanguage() {
		return LocalizationManager.Language;
	}
	VisualElement MinionRow(MinionRecord minion) {
		Button button = Touch(MinionKit.Slot(() => {
			revealRenameUid = 0;
			selected = minion.uid;
			Render();
		}, Icon(minion), Title(minion), F("ui.minions.lv", "Lv {0}", minion.level), minion.uid == selected, "minions-minion-" + minion.uid));
		button.AddToClassList("minions-tile");
		if (Array.IndexOf(OutUids, minion.uid) >= 0)
		{
			button.Add(MinionKit.OutBadge(T("ui.minions.out", "Out"), "minions-out-badge-" + minion.uid));
		}
		return button;
	}
	void ClearSheet() {
		StopTreatCountdown();
		sheet.Clear();
		cardHost.Clear();
		actionBar.Clear();
		nameField = null;
		sprite = null;
		stand = null;
		sheet.style.display = DisplayStyle.Flex;
		cardHost.style.display = DisplayStyle.None;
		actionBar.style.display = DisplayStyle.Flex;
	}
	void Rename(int place) {
		// With no name field the text is empty, which NameValid then judges.
		string text = nameField?.value?.Trim() ?? "";
		// A bad name is refused before it leaves the page.
		if (!MinionRules.NameValid(text)) {
			ShowNotice(T("ui.minions.name.bad", "Name not allowed. Some names are reserved."));
			return;
		}
		rename(place, text);
	}
	void ToggleOut(int uid) {
		// The copy is edited and passed to setOut as a whole; OutUids itself is not changed here.
		var list = new List<int>(OutUids);
		// Tapping an Out Minion just removes it. Only adding checks the allowance.
		if (!list.Remove(uid))
		{
			// One Out rules drop the oldest to make room for the new one;
			// otherwise a full list refuses it.
			int allowance = MinionRules.OutMax(RuleVersion);
			if (OneOutRules)
			{
				// Example: allowance 1 and list [7]; toggling 9 removes 7 and gives [9]. Index 0
				// is the oldest because new uids are appended.
				while (list.Count >= allowance)
					list.RemoveAt(0);
			}
			else if (list.Count >= allowance)
			{
				ShowNotice(F("ui.minions.out.full", "Up to {0} Minions can be out at once.", allowance));
				return;
			}
			list.Add(uid);
		}
		setOut(list.ToArray());
	}
	string Title(MinionRecord minion) {
		if (!string.IsNullOrEmpty(minion.name))
			return minion.name;
		return KindName(minion);
	}
	/// <summary>Body name plus squad name, falling back to the Minion word.</summary>
	static string KindName(MinionRecord minion) {
		return KindName(minion.body, minion.colour);
	}
	/// <summary>Body and squad words without a record to read them from.</summary>
	internal static string KindName(int body, int colour) {
		string colouring = MinionRules.ColourKey(body, colour);
		string kind = T("item.name." + body, "Minion");
		// A known body with no colour key is named as a rare kind, with a star in place of the
		// colour word.
		if (colouring == null && MinionRules.BodyOf(body) != null)
		{
			return F("ui.minions.kind.rare", "{0} {1}", "★", kind);
		}
		// An unknown colour falls back to the last word of its key.
		string colourWord = colouring != null ? T(colouring, colouring.Substring(colouring.LastIndexOf('.') + 1)) : "";
		return F("ui.minions.kind", "{0} {1}", colourWord, kind);
	}
	static int Sheet(MinionRecord minion) {
		return MinionRules.SheetOf(minion.body, minion.colour);
	}
	/// <summary>Caged line for the Cages list and detail card.</summary>
	public static string CagedSummary(InventoryItem item) {
		// Any other item, or meta data that CagedSheet cannot read, gives null.
		return item != null && item.itemID == 29815 && MinionRules.CagedSheet(item.meta_data) is MinionRecord minion ? CagedSummary(minion) : null;
	}
	static string CagedSummary(MinionRecord minion) {
		return (string.IsNullOrEmpty(minion.name) ? KindName(minion) : minion.name + " · " + KindName(minion)) + " · " + F("ui.minions.level", "Level {0}", minion.level);
	}
	/// <summary>Caged-Minion card body from the server meta, or null.</summary>
	public static string CagedDescription(InventoryItem item, bool specialStats = false, bool oneOutRules = false, bool tunedPassives = false)
	{
		if (item == null || item.itemID != 29815) return null;
		var minion = MinionRules.CagedSheet(item.meta_data);
		if (minion == null) return null;
		// Lines run in this order: summary, the two role types, four stats, the passive and its
		// combat note, abilities, then the awakening line.
		var body = MinionRules.BodyOf(minion.body);
		var lines = new List<string>();
		lines.Add(CagedSummary(minion));
		if (body != null)
			lines.Add(RoleName(body.Types[0]) + " + " + RoleName(body.Types[1]));
		for (int stat = 0; stat < 4; stat++)
			lines.Add(F("ui.minions.cage.stat", "{0}: {1} (born {2}, trained {3})", StatName(stat), MinionRules.DisplayStat(minion, stat, specialStats), Part(minion.born, stat), Part(minion.trained, stat)));
		var passive = MinionRules.PassiveOf(minion.body, minion.colour);
		// oneOutRules forces rule version 1, otherwise the passive is shown at LastRuleVersion.
		int ruleVersion = oneOutRules ? 1 : LastRuleVersion;
		lines.Add(T("ui.minions.passive.name." + (int) passive, passive.ToString()) + ": " + PassiveLevelText(passive, minion.level, ruleVersion, tunedPassives));
		lines.Add(T("ui.minions.passive.combat", "Active while the Minion is out."));
		// A null ability list counts as empty. Id 0 and ids outside ABILITY_NAMES are skipped.
		foreach (int id in minion.abilities ?? Array.Empty<int>())
			if (id >= 1 && id < MinionRules.ABILITIES.Length)
				lines.Add(T("ui.minions.ability.name." + id, MinionRules.ABILITY_NAMES[id]) + " · " + T("ui.minions.rarity." + MinionRules.AbilityRarity(id), ""));
		// A negative bornAt is clamped to zero, and the date is printed as a UTC day in invariant
		// format.
		lines.Add(F("ui.minions.born", "Awakened by {0}, {1}", minion.bornBy, DateTimeOffset.FromUnixTimeSeconds(Math.Max(0L, minion.bornAt)).UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
		return string.Join("\n", lines);
	}
	static string FamilyName(MinionRules.Family? family) {
		return family is MinionRules.Family value ? T("ui.minions.family." + (int) value, value.ToString()) : "";
	}
	/// <summary>The kind a seed hatches into, read from server data.</summary>
	static MinionRules.Family? SeedFamily(MinionSeed seed) {
		// A seed with a known body uses that body's family. Otherwise the family comes from the
		// region, and a null seed passes a null region.
		MinionRules.Body body = seed != null && seed.body > 0 ? MinionRules.BodyOf(seed.body) : null;
		// The region fallback names the placeholder a seed without a body carries.
		return body != null ? body.Family : MinionRules.FamilyOf(seed?.region, 0);
	}
	/// <summary>What a seed is called, read from server data.</summary>
	static string SeedName(MinionSeed seed) {
		// A seed without a body is named by its region's family, and that name is empty when no
		// family is found.
		if (seed == null || seed.body <= 0)
			return FamilyName(MinionRules.FamilyOf(seed?.region, 0));
		return T("item.name." + seed.body, "Minion");
	}
	/// <summary>The chip under a seed, naming the region it was met in.</summary>
	static string SeedChip(MinionSeed seed) {
		return seed != null && seed.Gift ? T("ui.minions.seed.gift", "Gift") : RegionName(seed?.region);
	}
	/// <summary>Localized region name.</summary>
	public static string RegionName(string region) {
		// Spaces become underscores and the key is lower-cased, and the raw region is the
		// fallback. An empty region gives an empty string.
		return string.IsNullOrEmpty(region) ? "" : T("ui.minions.region." + region.ToLowerInvariant().Replace(' ', '_'), region);
	}
	static string RoleName(MinionRules.Role role) {
		return T("ui.minions.role." + (int) role, role.ToString());
	}
	/// <summary>Descriptive text for a role; nothing here sets numbers.</summary>
	public static string RoleDescription(MinionRules.Role role)
	{
		int index = (int) role;
		// A role with no fallback entry falls back to its enum name.
		string fallback = index >= 0 && index < RoleDescFallbacks.Length ? RoleDescFallbacks[index] : role.ToString();
		return T("ui.minions.role.desc." + index, fallback);
	}
	/// <summary>
	/// A role type tag. Tapping it, or holding it with the mouse on a computer,
	/// opens a notice that says what the type means, because the chip itself can
	/// carry only the short type name.
	/// </summary>
	Label RoleChip(MinionRules.Role role, int index, string extraClass = null) {
		// Index 0 gets mk-chip-0 and any higher index gets mk-chip-1.
		string classes = "mk-chip mk-chip-" + Mathf.Min(index, 1) + (string.IsNullOrEmpty(extraClass) ? "" : " " + extraClass);
		string description = RoleDescription(role);
		var chip = MinionKit.Text(RoleName(role), classes, "minions-role-chip-" + (int) role);
		chip.AddManipulator(new Clickable(() => ShowNotice(description)));
		MenuTooltipHost.Ask(chip, true).tooltip = description;
		return chip;
	}
	internal static string StatName(int stat) {
		// stat must be 0 to 3, because the fallback array is indexed before the lookup.
		return T("ui.minions.stat." + stat, new[] { "Health", "Attack", "Defence", "Speed" }[stat]);
	}
	static int Part(int[] values, int stat) {
		return values != null && stat < values.Length ? values[stat] : 0;
	}
	VisualElement Icon(MinionRecord minion) {
		VisualElement icon = Box("minions-icon");
		// Only the first sprite of the sheet is used. With no resources or no sprites the icon
		// stays an empty box.
		Sprite[] sprites = resources != null ? resources.get_pet_ui_sprites("ui_pet_" + Sheet(minion)) : null;
		if (sprites != null && sprites.Length > 0)
			PixelPetShopArt.Set(icon, sprites[0], true);
		return icon;
	}
	TElement Touch<TElement>(TElement element) where TElement : VisualElement {
		element.AddToClassList("minions-touch");
		// The height uses the current panelScale, and SetViewport sets it again for every
		// minions-touch element when the scale changes.
		element.style.minHeight = TouchHeight(element);
		return element;
	}
	// The touch floor in panel units for the given panel scale; the passive
	// help and roll text get one extra device pixel.
	internal static float TouchHeightFor(string elementName, float scale) {
		// Example: scale 0.5 gives ceil(104) = 104, and the passive help gets 106. Scale 2 gives
		// ceil(26), raised to the 56 floor, and the help gets 56.5. A scale of zero or less counts
		// as 1.
		float panel = scale > 0f ? scale : 1f;
		float floor = Mathf.Max(56f, Mathf.Ceil(52f / panel));
		if (elementName != "minions-passive-help" && elementName != "minions-roll-text")
			return floor;
		return floor + 1f / panel;
	}
	float TouchHeight(VisualElement element) {
		return TouchHeightFor(element?.name, panelScale);
	}
	static VisualElement Box(string classes) {
		VisualElement element = new VisualElement();
		foreach (string name in classes.Split(' '))
			element.AddToClassList(name);
		return element;
	}
	static Label Text(string text, string className, string name = null) {
		// Rich text is off so player names with tags show as typed.
		Label label = new Label(text) {enableRichText = false};
		label.AddToClassList(className);
		if (name != null)
			label.name = name;
		return label;
	}
	// Scale is the canvas scale and dpi the one the Close layout reads.
	public void SetViewport(float width, float height, float scale, Rect safe, float dpi) {
		scale = scale > 0f ? scale : 1f;
		// Stored so that later Touch calls size new elements for this scale.
		panelScale = scale;
		// The safe rect is in screen pixels with its origin at the bottom left, so top comes from
		// height minus yMax. Example: width 1000, safe x from 40 to 960, scale 2 gives left 20 and
		// right 20.
		Root.style.left = safe.xMin / scale;
		Root.style.right = (width - safe.xMax) / scale;
		Root.style.top = (height - safe.yMax) / scale;
		Root.style.bottom = safe.yMin / scale;
		VisualElement window = Root.Q("pets-panel");
		PanelWindowSizing.Place(window, new Rect(Vector2.zero, safe.size / scale), safe.size / scale);
		Button close = Root.Q<Button>("pets-close");
		PanelWindowSizing.Header(Root.Q(null, "pets-header"), InventoryPresentation.LayoutClose(close, scale, dpi, 52f));
		// Same floor as TouchHeightFor, without the extra pixel for the two text elements.
		touch = Mathf.Max(56f, Mathf.Ceil(52f / scale));
		// The narrow layout is rebuilt only when the window crosses the split.
		bool narrow = safe.width / scale < NARROW_UNITS;
		if (narrow != Root.ClassListContains("minions-narrow"))
		{
			Root.EnableInClassList("minions-narrow", narrow);
			// The narrow class is not part of the sheet key, so the key is cleared to force a full
			// rebuild.
			sheetKey = null;
			if (book != null)
				Render();
		}
		// Every element tagged by Touch is resized, so elements made before this call follow the
		// new scale.
		foreach (VisualElement touchElement in Root.Query(null, "minions-touch").ToList())
		{
			// A TextField takes the touch height itself rather than a minimum.
			if (touchElement is TextField)
				touchElement.style.height = touch;
			else
				touchElement.style.minHeight = TouchHeight(touchElement);
		}
		VisualElement trinketHit = Root.Q("minions-trinket-hit");
		if (trinketHit != null)
		{
			trinketHit.style.minWidth = touch;
			trinketHit.style.minHeight = touch;
		}
		Root.Q("pets-tabs").style.minHeight = touch;
		PlaceStand();
	}
}
