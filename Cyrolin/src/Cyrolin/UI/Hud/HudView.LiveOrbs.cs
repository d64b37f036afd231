/*
 * Drives the HUD's per-frame live refresh and the map boss popup. RefreshLive takes each
 * presentation snapshot and resets input or panels when movement, spectator state or death
 * changes. It then gathers dirty flags from the Check methods and either rebuilds the HUD through
 * RenderHud or updates text, bars and visibility in place. RefreshOrbEvents stores the boss
 * snapshot and clock, and RefreshOrbEventText redraws the trigger caption and the popup built by
 * MapEvents, skipping the work when nothing it depends on has changed. ReleaseOrbPopup drops the
 * popup references once the panel leaves the overlays.
 */
using System;
using System.Globalization;
using System.Linq;
using Assets.SimpleLocalization;
using UnityEngine;
using UnityEngine.UIElements;


namespace Cyrolin.UI.Hud
{
	public sealed partial class HudView : System.IDisposable
	{
		// Per-frame refresh: reads the latest presentation data, rebuilds the structure
		// when needed and otherwise updates text, bars and visibility in place.
		public void RefreshLive(HudPresentationData data)
		{
			// The null check throws before any field is touched, and ObserveQuest runs while Data
			// still holds the previous snapshot.
			ObserveQuest(data ?? throw new ArgumentNullException(nameof(data)));
			// Any change in the movement value cancels pending input, and previousMovement keeps
			// the value for the next frame's comparison.
			if (previousMovement != data.movement) CancelInput();
			previousMovement = data.movement;
			// A spectator toggle resets input, panels and editing only when a previous snapshot
			// exists and the player is alive, so the first call (Data null) skips it.
			if (Data != null && Data.spectator != data.spectator && data.alive) {
				CancelInput();
				OpenPanel = "";
				Editing = false;
				HideQuestDetail();
			}
			// Data is replaced before the guide, target and infusion refreshes, which read it.
			Data = data;
			RefreshGuide();
			RefreshTargetFeedback();
			RefreshInfusions();
			// realtimeSinceStartup is unaffected by Time.timeScale, so this timestamp keeps moving
			// while the game is paused.
			boundAt = Time.realtimeSinceStartup;
			// On death, panels and quest detail close, and an unfinished layout edit is thrown
			// away with structureDirty set so the next allowed rebuild redraws the saved layout.
			if (!Data.alive) {
				CancelInput();
				OpenPanel = "";
				HideQuestDetail();
				if (Editing) {
					DiscardLayoutDraft();
					structureDirty = true;
				}
			}
			// Because of short-circuit evaluation, TryTakeEscape is only asked for the Hud layer
			// when a quest task is selected and Escape was pressed this frame.
			if (selectedTask != null && Input.GetKeyDown(KeyCode.Escape) &&
				MenuEscape.TryTakeEscape(this, EscapeLayer.Hud)) {
				HideQuestDetail();
			}
			// The locals say what changed this frame, while the dirty fields are ORed so a change
			// stays pending across frames where it could not be applied.
			bool structureChanged = CheckStructure(Data);
			bool partyChanged = CheckParty(Data);
			bool invitesChanged = CheckInvites(Data);
			structureDirty |= structureChanged;
			partyDirty |= partyChanged;
			invitesDirty |= invitesChanged;
			chatDirty |= CheckChat(Data);
			petsDirty |= CheckPets(Data);
			modeDirty |= CheckMode(Data);
			// While editing, chat is dirty whenever its ghost state disagrees with whether chat
			// would be hidden; for example, opacity 0 with no chat ghost yet marks it dirty.
			if (Editing) {
				chatDirty |= editorGhosts.Contains("chat") !=
					(Data.chat.Length == 0 || Data.chatOpacity <= 0.001f);
			}
			// The quest section is also dirty whenever no quest element exists, unless the pets
			// panel is open.
			questDirty |= CheckQuest(Data) ||
				(OpenPanel != "pets" && !elements.ContainsKey("quest"));
			bool sectionsDirty = chatDirty || petsDirty || questDirty;
			// Every ability slot is checked, and a change in any slot also counts as a section
			// change.
			for (int slot = 0; slot < abilityDirty.Length; slot++) {
				bool abilityChanged = CheckAbility(Data, slot);
				abilityDirty[slot] |= abilityChanged;
				sectionsDirty |= abilityChanged;
			}
			bool liveChanged = CheckLive(Data);
			bool timersChanged = CheckTimers(Data);
			bool editorDirty = Editing &&
				(partyDirty || invitesDirty || sectionsDirty || infusionsDirty);
			// No rebuild happens while the party-invite panel is open or a pointer is down, so
			// elements are not torn down under a press; the dirty flags stay set until a later
			// frame allows it.
			bool rebuild = OpenPanel != "party-invite" && activePointers.Count == 0 &&
				(structureDirty || editorDirty);
			bool refresh = liveChanged || structureChanged || partyChanged ||
				invitesChanged || rebuild || sectionsDirty || invitesDirty;
			// A rebuild redraws everything; otherwise, outside editing, abilities and mode update
			// in place, and sections only when no pointer is active.
			if (rebuild) {
				RenderHud(false);
			} else if (!Editing) {
				refresh |= RefreshAbilities();
				refresh |= RefreshMode();
				if (activePointers.Count == 0) RefreshSections();
			}
			// With nothing changed, only timers, chat lines, quest detail text and visuals tick,
			// and the in-place updates below are skipped.
			if (!refresh) {
				if (timersChanged) RefreshTimers(false);
				UpdateChatMessages();
				RefreshQuestDetailText();
				TickVisuals();
				return;
			}
			RefreshShortcutAvailability();
			// Menu destinations are enabled unless their key appears in disabledMenu.
			if (OpenPanel == "menu" || OpenPanel == "exit") {
				foreach (var entry in GameMenuCatalog.Entries) {
					Find<Button>(Root, Joined("hud-destination-", entry.Item1))
						?.SetEnabled(!Data.disabledMenu.Contains(entry.Item1));
				}
			}
			// The unread badge is hidden when the count is zero or below.
			Label unread = Find<Label>(Root, "hud-mail-unread");
			if (unread != null) {
				unread.text = IntText(Data.mailUnread);
				unread.style.display = Data.mailUnread > 0 ? DisplayStyle.Flex : DisplayStyle.None;
			}
			if (!Editing && partyDirty) RebuildParty();
			if (!Editing && invitesDirty && activePointers.Count == 0) {
				selectedInvite = null;
				RefreshInvites();
			}
			VisualElement chat;
			// While editing with a chat ghost, the real chat element is left alone; if the opacity
			// change flips its laid-out visibility, a resolved layout is queued.
			if (elements.TryGetValue("chat", out chat) &&
				(!Editing || !editorGhosts.Contains("chat"))) {
				bool chatShown = LayoutDisplayed("chat", chat);
				chat.style.opacity = Data.chatOpacity;
				if (chatShown != LayoutDisplayed("chat", chat)) QueueResolvedLayout();
				UpdateChatMessages();
			}
			VisualElement status;
			if (elements.TryGetValue("menu-status", out status)) {
				SetLiveText(status, "status-name", Data.playerName);
				RefreshVip(status);
				ApplyOutlaw(status);
				SetLiveText(status, "status-level", IntText(Data.level));
				SetLiveText(status, "status-rebirth", IntText(Data.rebirth));
				// The text is formatted only when Stale returns true; "N0" adds group separators,
				// so 12345 becomes "12,345" under an en-US culture.
				if (hpText.Stale(null, Data.hp, 0d, 0d)) hpText.Text = Data.hp.ToString("N0");
				if (mpText.Stale(null, Data.mp, 0d, 0d)) mpText.Text = Data.mp.ToString("N0");
				SetLiveText(status, "status-hp-value", hpText.Text);
				SetLiveText(status, "status-mp-value", mpText.Text);
				SetLiveText(status, "status-gold", Data.gold);
				SetLiveText(status, "status-gems", Data.gems);
				Label combat = Find<Label>(status, "status-combat");
				combat.style.display = Data.inCombat ? DisplayStyle.Flex : DisplayStyle.None;
				SetLiveText(status, "status-recovery", Data.recoveringGold);
				Label recovery = Find<Label>(status, "status-recovery");
				if (recovery != null) {
					recovery.style.display = string.IsNullOrEmpty(Data.recoveringGold) ?
						DisplayStyle.None : DisplayStyle.Flex;
				}
				combat.style.top = StatusCombatTop(Data);
				HudDrawing hpBar = Find<HudDrawing>(status, "status-hp-bar");
				HudDrawing mpBar = Find<HudDrawing>(status, "status-mp-bar");
				if (hpBar != null && mpBar != null) {
					hpBar.SetValue(Ratio(Data.hp, Data.maxHp));
					mpBar.SetValue(Ratio(Data.mp, Data.maxMp));
				}
				HudDrawing expBar = Find<HudDrawing>(status, "status-exp-bar");
				if (expBar != null) {
					// At max level the bar is shown full; otherwise experience is clamped to 0..1,
					// so 1.3 draws as 1.
					expBar.SetValue(Data.maxLevel ? 1f : Mathf.Clamp01(Data.experience));
				}
				Label expValue = Find<Label>(status, "status-exp-value");
				if (expValue != null) {
					int percent = ExpBarPercent(Data);
					// The label instance is compared as well as the percent because a rebuild
					// creates a new label whose text must be set again.
					if (expValue != expPercentLabel || expPercentShown != percent) {
						expPercentLabel = expValue;
						expPercentShown = percent;
						expValue.text = ExpText(percent);
					}
				}
				RefreshExpNumbers(status, false);
				RefreshMinionProgress(status);
			}
			VisualElement minimap;
			if (elements.TryGetValue("minimap", out minimap)) {
				RefreshMapPlace(Find<Label>(minimap, "minimap-name"),
					Find<Label>(minimap, "minimap-map-name"));
				VisualElement image = Find(minimap, "minimap-image");
				if (image != null && Minimap != null) {
					// Minimap may be a RenderTexture or a Texture2D; the as-cast chooses which
					// Background factory is used.
					RenderTexture render = Minimap as RenderTexture;
					image.style.backgroundImage = render != null ?
						Background.FromRenderTexture(render) :
						Background.FromTexture2D(Minimap as Texture2D);
				}
			}
			VisualElement target;
			if (elements.TryGetValue("target-health", out target) &&
				(!Editing || !editorGhosts.Contains("target-health"))) {
				// The target bar is hidden when the TargetBar setting is off or no target is
				// named; a visibility flip queues a resolved layout.
				bool targetShown = LayoutDisplayed("target-health", target);
				target.style.display =
					!TargetingSettings.TargetBar || string.IsNullOrEmpty(Data.targetName) ?
					DisplayStyle.None : DisplayStyle.Flex;
				if (targetShown != LayoutDisplayed("target-health", target)) QueueResolvedLayout();
				// childLabels is a shared buffer that ChildrenOf fills, returning the count; with
				// fewer than three labels the texts are left unchanged.
				Label[] targetLabels = childLabels;
				if (ChildrenOf<Label>(target, targetLabels) >= 3) {
					targetLabels[0].text = Data.targetName;
					targetLabels[1].text = IntText(Data.targetLevel);
					// The cached text reads like "1,200 / 5,000" and is rebuilt only when the hp
					// or max hp values are stale.
					if (targetHpText.Stale(null, Data.targetHp, Data.targetMaxHp, 0d)) {
						targetHpText.Text = Data.targetHp.ToString("N0") + " / " +
							Data.targetMaxHp.ToString("N0");
					}
					targetLabels[2].text = targetHpText.Text;
				}
				Find<HudDrawing>(target, null).SetValue(Ratio(Data.targetHp, Data.targetMaxHp));
			}
			// LiveTexts sizes the per-row caches to the current party length before rows are
			// indexed.
			partyNameTexts = LiveTexts(partyNameTexts, Data.party.Length);
			partyRowTexts = LiveTexts(partyRowTexts, Data.party.Length);
			for (int index = 0; index < Data.party.Length; index++) {
				VisualElement row = Find(Root, PartyRowName(index));
				if (row == null) continue;
				HudPartyMember member = Data.party[index];
				Label[] memberLabels = childLabels;
				if (ChildrenOf<Label>(row, memberLabels) >= 2) {
					// The leader flag is passed as 1 or 0 so that a leadership change alone
					// refreshes the "◆ " prefix.
					if (partyNameTexts[index].Stale(member.name, member.leader ? 1 : 0, 0d, 0d)) {
						partyNameTexts[index].Text = (member.leader ? "◆ " : "") + member.name;
					}
					if (partyRowTexts[index].Stale(null, member.tier, member.rebirth, member.level)) {
						partyRowTexts[index].Text = PartyMemberText(member);
					}
					memberLabels[0].text = partyNameTexts[index].Text;
					memberLabels[1].text = partyRowTexts[index].Text;
				}
				// The health bar width scales from a full width of 148; health 0.5 gives 74.
				Find(row, "party-health").style.width = 148f * Ratio(member.health, 1f);
			}
			RefreshPartyPay();
			LayoutPartyRows();
			// Up to four task buttons exist; tasks past Data.tasks.Length hide the button's parent
			// container.
			for (int task = 0; task < 4; task++) {
				Button button = Find<Button>(Root, QuestDetailTaskNames[task]);
				if (button == null) continue;
				bool taskShown = task < Data.tasks.Length;
				button.parent.style.display = taskShown ? DisplayStyle.Flex : DisplayStyle.None;
				if (!taskShown) continue;
				Label[] taskLabels = childLabels;
				if (ChildrenOf<Label>(button, taskLabels) == 2) {
					taskLabels[0].text = IntText(Data.tasks[task].current);
					taskLabels[1].text = IntText(Data.tasks[task].required);
				}
				Find<HudDrawing>(button, null).SetValue(
					Ratio(Data.tasks[task].current, Data.tasks[task].required));
			}
			RefreshQuestDetailText();
			RefreshTimers(true);
			FlipSwapIcon(Find(Root, "hud-swap-icon"));
			VisualElement bottomExp;
			// The bottom experience bar is only updated when expBarPosition is 1.
			if (elements.TryGetValue("bottom-exp", out bottomExp) && Data.expBarPosition == 1) {
				Find<HudDrawing>(bottomExp, null).SetValue(
					Data.maxLevel ? 1f : Mathf.Clamp01(Data.experience));
			}
			TickVisuals();
		}

		// Clears the panel's per-presentation state once the panel has left the tree.
		void ReleaseOrbPopup()
		{
			// Dropping every reference and clearing _orbDrawn forces the next RefreshOrbEventText
			// call to redraw in full; the row array keeps its length and is only emptied.
			_orbPanel = _orbRows = _orbPages = null;
			_orbTitle = _orbStatusText = _orbPageText = null;
			_orbSoon = null;
			_orbPrevious = _orbNext = null;
			Array.Clear(_orbRowElements, 0, _orbRowElements.Length);
			_orbDrawnPanel = null;
			_orbDrawn = false;
			_orbDrawnEvents = null;
			_orbDrawnLanguage = null;
			_orbDrawnCulture = null;
		}

		/// <summary>
		/// Keys are prefixed with "ui.orb.event." and the English fallback is used when the key has
		/// no translation.
		/// </summary>
		static string OrbText(string key, string fallback)
		{
			return ArmoryLocalizationHelper.LocalizeWithFallback(
				"ui.orb.event." + key, fallback);
		}

		public void RefreshOrbEvents(
			OrbEventSnapshot snapshot, double now, bool stale) {
			// The fit is queued only when the snapshot reference or stale flag changed, but the
			// text refreshes on every call because the clock drives the countdown.
			bool changed = !ReferenceEquals(_orbEvents, snapshot) ||
				_orbStale != stale;
			_orbEvents = snapshot;
			_orbNow = now;
			_orbStale = stale;
			RefreshOrbEventText();
			if (changed) QueueOrbFit();
		}

		// Localized display name for one map.
		public static string MapName(OrbEventMapSnapshot map) {
			// An entry in the event map table wins; otherwise the "ui.maps." key falls back to the
			// map's name, or its map id when the name is blank.
			if (map == null) return string.Empty;
			(string key, string fallback) label;
			if (WorldMapDisplayNames.TryGetEventMap(map.scene, map.map, out label)) {
				return ArmoryLocalizationHelper.LocalizeWithFallback(
					label.key, label.fallback);
			}
			string name = string.IsNullOrWhiteSpace(map.name) ? map.map : map.name;
			return ArmoryLocalizationHelper.LocalizeWithFallback(
				"ui.maps." + map.map, name ?? string.Empty);
		}

		string MapEventCaption() {
			// Caption order: held, missing, unavailable or disabled data shows the title; then
			// staleness, then warning before start_at, fight before deadline, else the title.
			if (OrbHeld || _orbEvents == null || !_orbEvents.available) {
				return OrbText("title", "Map bosses");
			}
			if (!_orbEvents.enabled) return OrbText("title", "Map bosses");
			if (_orbStale) return OrbText("staleShort", "Boss data stale");
			if (_orbEvents.phase == "warning" && _orbNow < _orbEvents.start_at) {
				return OrbText("warningShort", "Boss soon");
			}
			if (_orbEvents.phase == "fight" && _orbNow < _orbEvents.deadline) {
				return OrbText("fightShort", "Boss fight");
			}
			return OrbText("title", "Map bosses");
		}

		void MapEvents() {
			// The width is capped at 720 and at the screen width less 24 in unscaled units; width
			// 1000 at scale 2 gives min(720, 476) = 476.
			const float columnWidth = 720f;
			float scale = DetailScale();
			float panelWidth = Mathf.Min(columnWidth, width / scale - 24f);
			float panelHeight = height / scale - 24f;
			VisualElement panel = Node(overlays, "hud-map-events", "hud-popup");
			panel.pickingMode = PickingMode.Position;
			panel.AddToClassList("hud-map-events");
			// The left edge centres the scaled panel; the top-left transform origin makes scaling
			// grow right and down from that placed corner.
			Place(panel,
				(width - panelWidth * scale) / 2f, QuestLineRoom * scale,
				panelWidth, panelHeight);
			panel.style.transformOrigin =
				new StyleTransformOrigin(new TransformOrigin(0f, 0f));
			panel.style.scale = new StyleScale(new Scale(new Vector3(scale, scale, 1f)));
			VisualElement header = Node(panel, null, "hud-popup-header");
			Label title = new Label { name = "hud-map-events-title", pickingMode = PickingMode.Ignore };
			title.AddToClassList("hud-popup-title");
			header.Add(title);
			PanelWindowSizing.HeaderIdentity(title, "MapBosses");
			MenuTextStyles.SetFontSize(title, 20, 0);
			title.style.whiteSpace = WhiteSpace.Normal;
			title.RegisterCallback<GeometryChangedEvent>(evt => QueueOrbFit());
			Button close = RawButton(
				header, "hud-map-events-close", "×",
				() => ShowPanel(""), "hud-popup-close");
			// Close-button geometry also includes the global settings scale when Settings exists.
			float geometryScale = Settings == null ? scale : Settings.scale * scale;
			float closeSide = InventoryPresentation.LayoutClose(
				close,
				geometryScale,
				UiScale.Phone ? Screen.dpi : 0f,
				52f);
			// The header height follows its content but never drops below the close button's side.
			header.style.height = new StyleLength(StyleKeyword.Auto);
			header.style.minHeight = closeSide;
			header.RegisterCallback<GeometryChangedEvent>(evt => QueueOrbFit());
			// The binding resets the close tooltip along with the title text.
			localization.Bind(title, () => {
				close.tooltip = OrbText("close", "Close");
				return OrbText("title", "Map bosses");
			});
			ComingSoonView soon = new ComingSoonView(
				"orb_events_v1",
				OrbFeatureSource,
				null);
			panel.Add(soon);
			Label status = OrbLabel(panel, "hud-map-events-status");
			status.AddToClassList("hud-map-events-status");
			VisualElement rows = Node(panel, "hud-map-events-rows", null);
			rows.AddToClassList("hud-map-events-rows");
			// Three rows are created once and reused for every page; RefreshOrbEventText decides
			// which are shown.
			for (int index = 0; index < 3; index++) {
				VisualElement row = _orbRowElements[index] =
					Node(rows, "hud-map-event-" + index, "hud-map-event");
				row.RegisterCallback<GeometryChangedEvent>(evt => QueueOrbFit());
				OrbLabel(row, "map-name");
				OrbLabel(row, "map-progress");
				VisualElement track = Node(row, null, "hud-map-event-track");
				Node(track, "map-fill", "hud-map-event-fill");
			}
			// Pages are laid out by row capacity: this list never scrolls.
			MapEventPages(panel, closeSide);
			panel.RegisterCallback<GeometryChangedEvent>(evt => QueueOrbFit());
			_orbPanel = panel;
			_orbTitle = title;
			_orbSoon = soon;
			_orbStatusText = status;
			_orbRows = rows;
			RefreshOrbEventText();
			QueueOrbFit();
		}

		/// <summary>
		/// The arrow handlers only step _orbPage; RefreshOrbEventText clamps it to the valid page
		/// range.
		/// </summary>
		void MapEventPages(VisualElement panel, float target)
		{
			VisualElement pages = _orbPages = Node(
				panel, "hud-map-event-pages", "hud-map-event-pages");
			Button previous = RawButton(
				pages, "hud-map-event-previous", "‹",
				() => { _orbPage--; RefreshOrbEventText(); QueueOrbFit(); },
				"hud-popup-action");
			previous.AddToClassList("ll-btn");
			previous.AddToClassList("ll-v3-button");
			previous.AddToClassList("hud-map-event-page-button");
			MenuTextStyles.SetFontSize(previous, 24, 0);
			_orbPageText = OrbLabel(pages, "hud-map-event-page");
			Button next = RawButton(
				pages, "hud-map-event-next", "›",
				() => { _orbPage++; RefreshOrbEventText(); QueueOrbFit(); },
				"hud-popup-action");
			next.AddToClassList("ll-btn");
			next.AddToClassList("ll-v3-button");
			next.AddToClassList("hud-map-event-page-button");
			MenuTextStyles.SetFontSize(next, 24, 0);
			// Square arrows, as tall as the page row.
			pages.style.height = target;
			_orbPrevious = previous;
			_orbNext = next;
			previous.style.width = previous.style.height = target;
			next.style.width = next.style.height = target;
		}

		/// <summary>
		/// Rich text is turned off so map names are shown literally, and every label's geometry
		/// change queues a fit.
		/// </summary>
		Label OrbLabel(VisualElement parent, string name)
		{
			Label label = new Label { name = name, pickingMode = PickingMode.Ignore };
			label.enableRichText = false;
			label.AddToClassList("hud-map-event-text");
			parent.Add(label);
			MenuTextStyles.SetFontSize(label, 20, 0);
			label.RegisterCallback<GeometryChangedEvent>(evt => QueueOrbFit());
			return label;
		}

		/// <summary>
		/// Returns null when there is no local player, which FeatureStateReader receives as the
		/// source.
		/// </summary>
		static string OrbFeatureSource() {
			PlayerGeneral general = ObjectHelper.LocalPlayerComponent<PlayerGeneral>();
			return general == null ? null : general.enabledFeatures;
		}

		/// <summary>
		/// True whenever the "orb_events_v1" feature is not on for the local player.
		/// </summary>
		bool OrbHeld {
			get {
				return !FeatureStateReader.Read(
					OrbFeatureSource(), "orb_events_v1").IsOn;
			}
		}

		/// <summary>
		/// Rows are only listed when the feature is on and the snapshot is present, known, enabled,
		/// available and not stale.
		/// </summary>
		bool OrbReady {
			get {
				return !OrbHeld && _orbEvents != null && _orbEvents.featureKnown &&
					_orbEvents.enabled && _orbEvents.available && !_orbStale;
			}
		}

		void RefreshOrbEventText(bool force = false)
		{
			// The trigger lookup runs once; a null result is also kept, since _orbTriggerResolved
			// stays true.
			if (!_orbTriggerResolved) {
				_orbTriggerResolved = true;
				_orbTrigger = Root.Q<Button>("hud-map-events-open");
			}
			// A panel removed from the overlays is released before drawing, so stale references
			// are not written to.
			if (_orbPanel != null && !overlays.Contains(_orbPanel)) ReleaseOrbPopup();
			if (_orbTrigger == null && _orbPanel == null) {
				_orbDrawn = false;
				return;
			}
			bool held = OrbHeld;
			int seconds = OrbSeconds();
			string language = LocalizationManager.Language;
			CultureInfo culture = CultureInfo.CurrentCulture;
			// Returns early when every input matches the last draw; seconds is included so a
			// countdown redraws once per whole second rather than on every call.
			if (!force && _orbDrawn && ReferenceEquals(_orbDrawnCulture, culture) &&
				ReferenceEquals(_orbDrawnEvents, _orbEvents) &&
				_orbDrawnStale == _orbStale && _orbDrawnHeld == held &&
				_orbDrawnSeconds == seconds && _orbDrawnLanguage == language &&
				ReferenceEquals(_orbDrawnPanel, _orbPanel) &&
				ReferenceEquals(_orbDrawnTrigger, _orbTrigger) &&
				_orbDrawnPage == _orbPage && _orbDrawnCapacity == _orbCapacity) return;
			OrbTextDraws++;
			if (_orbTrigger != null) _orbTrigger.text = MapEventCaption();
			VisualElement panel = _orbPanel;
			if (panel != null) {
				_orbTitle.text = OrbText("title", "Map bosses");
				_orbSoon.Refresh();
				// The unavailable notice occupies the same space, so it replaces the status
				// line and list instead of drawing on top of them.
				_orbStatusText.style.display = held ? DisplayStyle.None : DisplayStyle.Flex;
				_orbRows.style.display = held ? DisplayStyle.None : DisplayStyle.Flex;
				_orbStatusText.text = held ? string.Empty : MapEventStatus();
				// Page count rounds up and is at least one: 7 maps at capacity 3 give (7 + 2) / 3
				// = 3, and 0 maps give 1; _orbCapacity must be above zero here.
				int total = OrbReady ? _orbEvents.mapCount : 0;
				int pageCount = Math.Max(1, (total + _orbCapacity - 1) / _orbCapacity);
				_orbPage = Mathf.Clamp(_orbPage, 0, pageCount - 1);
				for (int index = 0; index < 3; index++) {
					VisualElement row = _orbRowElements[index];
					// Entry index example: page 2 with capacity 3 makes row 1 show map 7.
					int entry = _orbPage * _orbCapacity + index;
					// Rows at or past _orbCapacity stay hidden, so a capacity below three shows
					// fewer rows.
					bool shown = index < _orbCapacity && entry < total;
					row.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
					if (shown) RefreshMapRow(row, _orbEvents.maps[entry]);
				}
				_orbPages.style.display = pageCount > 1 ?
					DisplayStyle.Flex : DisplayStyle.None;
				_orbPageText.text = (_orbPage + 1) + " / " + pageCount;
				_orbPrevious.tooltip = OrbText("previous", "Previous maps");
				_orbNext.tooltip = OrbText("next", "Next maps");
				_orbPrevious.SetEnabled(_orbPage > 0);
				_orbNext.SetEnabled(_orbPage + 1 < pageCount);
			}
			_orbDrawn = true;
			_orbDrawnEvents = _orbEvents;
			_orbDrawnStale = _orbStale;
			_orbDrawnHeld = held;
			_orbDrawnSeconds = seconds;
			_orbDrawnLanguage = language;
			_orbDrawnCulture = culture;
			_orbDrawnPanel = panel;
			_orbDrawnTrigger = _orbTrigger;
			_orbDrawnPage = _orbPage;
			_orbDrawnCapacity = _orbCapacity;
		}

		/// <summary>
		/// Counts down to start_at while warning and to deadline while fighting; start_at 100 with
		/// now 97.2 gives ceil(2.8) = 3, and a passed instant gives 0.
		/// </summary>
		int OrbSeconds() {
			if (_orbEvents == null ||
				(_orbEvents.phase != "warning" && _orbEvents.phase != "fight")) {
				return 0;
			}
			long instant = _orbEvents.phase == "warning" ?
				_orbEvents.start_at : _orbEvents.deadline;
			return (int)Math.Max(0d, Math.Ceiling(instant - _orbNow));
		}

		void RefreshMapRow(VisualElement row, OrbEventMapSnapshot map)
		{
			if (map == null) {
				row.style.display = DisplayStyle.None;
				return;
			}
			row.Q<Label>("map-name").text = MapName(map);
			// Progress is measured against a fixed 10000 kills, formatted with group separators.
			string progress = !map.enabled ? OrbText(
				"mapDisabled", "Unavailable on this server") : string.Format(
				OrbText("progress", "{0} / {1} kills across all servers"),
				map.kills.ToString("N0"),
				10000.ToString("N0"));
			// The full note is added only when an enabled map has reached 10000 kills and no event
			// is running on it, meaning the phase is idle or the event is on another map.
			if (map.enabled && map.kills >= 10000 &&
				(_orbEvents.phase == "idle" || _orbEvents.map != map.map)) {
				progress += " · " + OrbText("full", "Full — waits for the next event");
			}
			row.Q<Label>("map-progress").text = progress;
			// The fill width is a percentage of the track: 2500 kills gives 25%, capped at 100%,
			// and disabled maps show 0.
			row.Q("map-fill").style.width = Length.Percent(map.enabled ? Mathf.Clamp01(
				map.kills / 10000f) * 100f : 0f);
		}
	}
}
