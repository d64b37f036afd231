/*
 * Builds the HUD's overlay popups: the main menu with its category tabs and destination grid, the
 * exit dialog, the pets and town-services drawer, and the map boss event status and row fitting.
 * RenderOverlay picks a builder by the OpenPanel string, and each builder adds new elements under
 * overlays. Button callbacks change shared view state such as menuCategory, selectedPet or
 * OpenPanel, then call Render or ShowPanel to rebuild, or send a Request string. Visible text is
 * attached through localization.Bind so it can be re-resolved later. Map-event row fitting is
 * deferred to the overlay scheduler so that it reads resolved layout sizes.
 */
using System.Linq;
using Assets.SimpleLocalization;
using Mirror;
using UnityEngine;
using UnityEngine.UIElements;

namespace Cyrolin.UI.Hud
{
    public sealed partial class HudView
    {
        /// <summary>
        /// Returns one localized status line and checks its cases in a fixed order. Missing or
        /// unknown feature data comes first, then disabled, unavailable, stale, no configured maps
        /// and idle. Only the warning and fight phases get a countdown.
        /// </summary>
        string MapEventStatus()
        {
            // A null _orbEvents object and one whose featureKnown flag is false are both reported
            // as unavailable, before any other field is read.
            if (_orbEvents == null || !_orbEvents.featureKnown) return OrbText("unavailable", "Boss event data unavailable.");
            if (!_orbEvents.enabled) return OrbText("disabled", "Map boss events are disabled.");
            if (!_orbEvents.available) return OrbText("unavailable", "Boss event data unavailable.");
            if (_orbStale) return OrbText("stale", "Boss event data is stale. Wait for a server update.");
            if (_orbEvents.mapCount == 0) return OrbText("empty", "No map boss events are configured.");
            // The idle phase shows a fixed explanation with no map name or timer.
            if (_orbEvents.phase == "idle")
                return OrbText("idle", "Kills on all servers fill each map's bar. A full bar calls a boss that drops orbs. Take orbs to that map's altar.");
            // If no entry in maps matches the active map id, the raw id is shown.
            var mapName = _orbEvents.map;
            foreach (var map in _orbEvents.maps)
            {
                // The loop does not stop at the first match, so a later matching entry overrides
                // an earlier one.
                if (map != null && map.map == _orbEvents.map) mapName = MapName(map);
            }
            // A warning counts down to the boss start. A fight counts down to its deadline.
            var target = _orbEvents.phase == "warning" ? _orbEvents.start_at : _orbEvents.deadline;
            // && binds tighter than ||, so any phase other than warning or fight, or a target that
            // is zero or negative, is reported as unavailable.
            if (_orbEvents.phase != "warning" && _orbEvents.phase != "fight" || target <= 0)
                return OrbText("unavailable", "Boss event data unavailable.");
            // Rounds the remaining time up and clamps it at zero. For example, 61.2 s left becomes
            // 62, and a target already in the past becomes 0.
            var seconds = (int)System.Math.Max(0d, System.Math.Ceiling(target - _orbNow));
            // Minutes are never folded into hours, so 6000 s reads "100:00". The "00" format only
            // pads small values.
            var clock = (seconds / 60).ToString("00") + ":" + (seconds % 60).ToString("00");
            var line = _orbEvents.phase == "warning"
                ? string.Format(OrbText("mapWarning", "{0} boss on server {1} in {2}."), mapName, _orbEvents.host, clock)
                : string.Format(OrbText("mapFight", "{0} boss fight on server {1}. Time left: {2}."), mapName, _orbEvents.host, clock);
            // When the countdown has reached zero but the phase has not changed yet, a hint to
            // wait for the server is appended.
            if (seconds <= 0) return line + " " + OrbText("awaitUpdate", "Wait for a server update.");
            return line;
        }

        /// <summary>
        /// Queues at most one deferred FitOrbRows call, and only while the map-events panel is
        /// open. The _orbFit handle marks a pending run.
        /// </summary>
        void QueueOrbFit()
        {
            if (OpenPanel != "map-events" || _orbFit != null) return;
            _orbFit = overlays.schedule.Execute(() =>
            {
                // The handle is cleared before fitting, so a later geometry change can queue
                // another pass.
                _orbFit = null;
                FitOrbRows();
            });
        }
        
        /// <summary>
        /// Works out how many map rows, from one to three, fit in the popup. It rebuilds the event
        /// text only when that count changes.
        /// </summary>
        void FitOrbRows()
        {
            // Release placement against a popup that is no longer attached (a rebuild replaced it or
            // another panel opened); the next held frame places the freshly created popup.
            if (_orbPanel != null && !overlays.Contains(_orbPanel))
            {
                ReleaseOrbPopup();
            }
            var panel = _orbPanel;
            // A zero content height means layout has not been resolved yet. Measuring then would
            // give a bogus capacity.
            if (panel == null || OrbHeld || panel.contentRect.height <= 0) return;
            var status = _orbStatusText;
            // The space left for rows is the content height minus the header, the status line and
            // a 36 px allowance.
            var viewport = panel.contentRect.height - panel.Q(null, "hud-popup-header").layout.height
                - status.layout.height - 36f;
            // Rows are assumed to be at least 72 px tall, and the height grows to the tallest
            // visible row.
            var row = 72f;
            foreach (var child in _orbRows.Children())
            {
                if (child.resolvedStyle.display != DisplayStyle.None) row = Mathf.Max(row, child.layout.height);
            }
            // Until the data is ready, the entry count is zero, so no room is reserved for the
            // pager.
            var entries = OrbReady ? _orbEvents.mapCount : 0;
            // For example, a 250 px viewport with 72 px rows gives floor(3.47) = 3. The clamp
            // keeps at least one row even when the viewport is tiny or negative.
            var onscreen = Mathf.Clamp(Mathf.FloorToInt(viewport / row), 1, 3);
            var pager = _orbNext.layout.height;
            // With more entries than fit, the pager's height is subtracted and the count is taken
            // again. For example, (250 - 40) / 72 gives 2.
            if (onscreen < entries) onscreen = Mathf.Clamp(Mathf.FloorToInt((viewport - pager) / row), 1, 3);
            // Skipping an unchanged count means repeated layout passes with the same result do not
            // rebuild the text.
            if (_orbCapacity != onscreen)
            {
                _orbCapacity = onscreen;
                RefreshOrbEventText(false);
            }
        }
        

        /// <summary>
        /// Same as RawButton, but the label is bound through HudCopy.Text, so it follows language
        /// changes. Several callers pass an empty text and draw the visible content as child
        /// elements.
        /// </summary>
        Button SimpleButton(VisualElement parent, string name, string text, System.Action callback, string cls = "hud-popup-action")
        {
            var button = RawButton(parent, name, text, callback, cls);
            localization.Bind(button, () => HudCopy.Text(text));
            return button;
        }

        /// <summary>
        /// Creates an unlocalized button and appends it to the parent. Callers that need
        /// translation bind it themselves. The Normal white-space setting lets long labels wrap.
        /// </summary>
        Button RawButton(VisualElement parent, string name, string text, System.Action callback, string cls = "hud-popup-action")
        {
            var button = new Button(callback) { name = name };
            button.text = text;
            button.AddToClassList(cls);
            button.style.whiteSpace = WhiteSpace.Normal;
            parent.Add(button);
            return button;
        }

        /// <summary>
        /// Runs on every geometry change of the label. It scales the body font by the ratio of
        /// world-bound height to layout height and sizes the label to fit the lines.
        /// </summary>
        static void FitDestinationLabel(Label label, float width)
        {
            label.RegisterCallback<GeometryChangedEvent>(_ =>
            {
                // The label's size is not resolved yet.
                if (float.IsNaN(label.resolvedStyle.width)) return;
                var extent = label.worldBound;
                if (extent.height <= 0) return;

                // Max(..., 1) prevents division by zero on a label with no layout height yet.
                var needed = extent.height / Mathf.Max(label.layout.height, 1);
                // For example, a world height of 48 and a layout height of 24 give needed = 2,
                // scale 0.5 and lines = 3. A ratio of exactly 1 gives scale 1 and lines = 2. The
                // 1e-4 margins keep float noise from counting as overflow.
                var scale = Mathf.Min(1, needed > 1 + 1e-4f ? 1 / needed : 1);
                var lines = Mathf.CeilToInt(needed - 1e-4f) + 1;
                label.style.fontSize = MenuTextStyles.Body * scale;
                label.style.height = new StyleLength(MenuTextStyles.Body * scale * lines);
            });
        }

        /// <summary>
        /// Adds an absolutely positioned popup to overlays, with a title and a close button, and
        /// returns its body. Callers reach the header or title through the returned element's
        /// parent.
        /// </summary>
        VisualElement Popup(string name, string title, float x, float y, float w)
        {
            var popup = Node(overlays, name, "hud-popup");
            // The popup catches pointer events while the overlays root lets them pass through.
            popup.pickingMode = PickingMode.Position;
            popup.style.position = Position.Absolute; popup.style.left = x; popup.style.top = y;
            popup.style.width = w;
            var header = Node(popup, null, "hud-popup-header");
            var titleLabel = new Label(title) { pickingMode = PickingMode.Ignore };
            titleLabel.AddToClassList("hud-popup-title");
            header.Add(titleLabel);
            // The close button clears the open panel, which removes this popup on the next render.
            SimpleButton(header, "hud-close-popup", "×", () => ShowPanel(""), "hud-popup-close");
            return Node(popup, name + "-body", "hud-popup-body");
        }

        /// <summary>
        /// Rebuilds the overlay for the current OpenPanel. "menu" and "exit" share MainMenu,
        /// because the exit dialog is drawn over the menu.
        /// </summary>
        void RenderOverlay()
        {
            // The overlay root ignores picking, so clicks on empty areas reach the HUD and game
            // beneath it. Each popup opts back in on its own.
            overlays.pickingMode = PickingMode.Ignore;
            if (OpenPanel == "menu" || OpenPanel == "exit") MainMenu();
            if (OpenPanel == "pets") Pets();
            if (OpenPanel == "map-events") MapEvents();
            if (OpenPanel == "emotes") Emotes();
            if (OpenPanel == "party-confirm") PartyConfirm();
            if (OpenPanel == "party-invite") PartyInvite();
            if (OpenPanel == ConnectionAskPanel) ConnectionAsk();
            // After the tree is rebuilt, cached lookups are cleared, and placement listeners plus
            // the bug-report controller are told about the new layout.
            lookups.Clear();
            NoticePlacementChanged?.Invoke();
            BugReportPanelController.PlacementTreeChanged(overlays);
        }

        void MainMenu()
        {
            // The menu is built at a fixed design size and then scaled as a whole. Shell widths
            // below are in unscaled units.
            var scale = FitScale(width, height);
            // The shell is the design width, capped at 90% of the screen width in unscaled units
            // less a 24 px margin.
            var shell = Mathf.Min(LayoutWidth, (width / scale - 24) * 0.9f);
            var account = menuCategory == 0;
            // Keeps the catalog entries of the active category that the catalog places in the menu
            // and that the server has not hidden. Item1 is the destination id and Item2 its
            // category.
            var entries = GameMenuCatalog.Entries
                .Where(e => e.Item2 == menuCategory && GameMenuCatalog.InMenu(e.Item1) && !Data.hiddenMenu.Contains(e.Item1)).ToArray();
            // Category 0 wraps after five entries and category 4 after four. Every other category
            // puts all its entries in one row.
            var columns = account ? Mathf.Min(5, entries.Length) :
                menuCategory == 4 ? Mathf.Min(4, entries.Length) : entries.Length;
            // This is ceiling division: 7 entries in 5 columns give (7 + 4) / 5 = 2 rows. An empty
            // category still reserves one row.
            var rows = columns > 0 ? (entries.Length + columns - 1) / columns : 1;
            // Category 0 gets a fixed 268 px drawer. The others get 120 px plus 122 px per extra
            // row, so two rows give 242 px.
            var drop = account ? 268f : 120f + (rows - 1) * 122f;
            var menu = Node(overlays, "hud-main-menu", null);
            // Centering uses the scaled width. The height covers the 64 px tab bar plus the
            // drawer.
            Place(menu, (width - shell * scale) / 2, 2f * scale, shell, 64f + drop);
            menu.style.scale = new Scale(new Vector3(scale, scale, 1));
            // Scaling from the top-left corner keeps the Place coordinates, which are in design
            // units, aligned with the scaled result.
            menu.style.transformOrigin = new TransformOrigin(0, 0);
            var drawer = Node(menu, "hud-menu-drawer", "hud-popup");
            Place(drawer, shell * 0.03f, 63f, shell * 0.94f, drop);
            drawer.style.overflow = Overflow.Hidden;
            var tabs = Node(menu, "hud-menu-tabs", "hud-popup");
            Place(tabs, 0, 0, shell, 64f);
            // A 56 px strip at the right of the tab bar is kept free for the close button.
            const float act = 56;
            var barWidth = shell - act;
            // Each tuple holds a category index, a label, a key, and the tab's x offset and width
            // as fractions of the bar width.
            foreach (var tab in new[] { (1, "Character", "character", 0.01f, 0.17f),
                (0, "Activities", "quests", 0.19f, 0.17f), (2, "Social", "friends", 0.37f, 0.17f),
                (3, "Customization", "cosmetics", 0.55f, 0.21f), (4, "System", "settings", 0.77f, 0.15f) })
            {
                var category = tab.Item1;
                // Choosing a tab stores the category and rebuilds the whole HUD, which recreates
                // this menu with the new grid.
                var button = SimpleButton(tabs, "hud-menu-category-" + category, "", () =>
                {
                    menuCategory = category;
                    Render();
                }, "hud-menu-category");
                Place(button, barWidth * tab.Item4, 3, barWidth * tab.Item5, 56);
                if (category == menuCategory) button.AddToClassList("hud-selected");
                // Centers the 22 px icon: half the tab width minus 11.
                Icon(button, GameMenuCatalog.CategoryIcons[category], barWidth * tab.Item5 / 2 - 11, 6, 22, 22);
                OwnedText(button, tab.Item2, 0, 31, barWidth * tab.Item5, 22, 16).style.unityTextAlign = TextAnchor.MiddleCenter;
            }
            Place(SimpleButton(menu, "hud-menu-close", "×", () => ShowPanel(""), "hud-popup-close"), shell - 50, 8, 48, 48);
            // The 2 px covers the drawer border. Category 4 also gives up 160 px on the right for
            // the exit options button.
            var contentWidth = shell * 0.94f - 2 - (menuCategory == 4 ? 160 : 0);
            // Category 0 cells split the whole width. Other cells are capped at 132 px. With zero
            // columns the loop below never runs, so the fallback width is not used.
            var cell = columns > 0 ? account ? contentWidth / columns :
                Mathf.Min(132f, contentWidth / columns) : 132f;
            // Centers the grid. For example, a 600 px content width with three 132 px cells starts
            // at (600 - 396) / 2 = 102. Max keeps the start from going negative.
            var start = Mathf.Max(0, (contentWidth - cell * columns) / 2);
            for (var entryIndex = 0; entryIndex < entries.Length; entryIndex++)
            {
                var entry = entries[entryIndex];
                // Pets and map bosses also open their local panel. Every destination still sends
                // "menu:" plus its id to the server.
                var button = SimpleButton(drawer, "hud-destination-" + entry.Item1, "", () =>
                {
                    if (entry.Item1 == "PetMenuMinimap") ShowPanel("pets");
                    else if (entry.Item1 == "MapBosses") ShowPanel("map-events");
                    Request("menu:" + entry.Item1);
                }, "hud-menu-category");
                // At least one entry exists here, so columns is positive and the modulo is safe.
                var column = entryIndex % columns;
                var row = entryIndex / columns;
                // Rows are 122 px apart. Category 0 buttons are 116 px tall and the others 94 px.
                Place(button, start + cell * column, 14 + row * 122, cell, account ? 116 : 94);
                Icon(button, GameMenuCatalog.DestinationIcon(entry.Item1, entry.Item3), cell / 2 - 20, 4, 40, 40);
                var destination = Text(button, "", 2, 50, cell - 4, 24, 16);
                localization.Bind(destination, () => GameMenuCatalog.DestinationName(entry.Item1, entry.Item4));
                destination.name = "hud-destination-label-" + entry.Item1;
                destination.style.whiteSpace = WhiteSpace.Normal;
                // The height is left on auto so that FitDestinationLabel can grow it for wrapped
                // names.
                destination.style.height = new StyleLength(StyleKeyword.Auto);
                destination.style.minHeight = 24;
                destination.style.unityTextAlign = TextAnchor.MiddleCenter;
                FitDestinationLabel(destination, cell - 4);
                if (entry.Item1 == "Mailbox")
                {
                    // The unread badge is offset from the cell's right edge. It is hidden while
                    // the count is zero.
                    var badge = Text(button, Data.mailUnread.ToString(), cell - VipNameMinWidth, 0, 40, 24, 16);
                    badge.name = "hud-mail-unread";
                    InventoryPresentation.Palette(badge, "text", "--ui-accent");
                    badge.style.display = Data.mailUnread > 0 ? DisplayStyle.Flex : DisplayStyle.None;
                }
                // Destinations the server lists as disabled stay visible but cannot be clicked.
                button.SetEnabled(!Data.disabledMenu.Contains(entry.Item1));
            }
            if (menuCategory == 4)
                Place(SimpleButton(drawer, "hud-exit-options", "Exit options", () => { OpenPanel = "exit"; Render(); }), shell * 0.94f - 146, 28, 132, 62);
            if (OpenPanel == "exit")
            {
                // The picker yields to the exit-options dialog instead of stacking beside it.
                menu.SetEnabled(false);
                // A full-screen shade catches clicks, so nothing behind the dialog can be reached.
                var scrim = Node(overlays, "hud-exit-shade", "hud-fill");
                scrim.pickingMode = PickingMode.Position;
                // Fits a 520 × 200 dialog with 8 px margins on each side. For example, on a 400 px
                // wide screen (400 - 16) / 520 gives about 0.74, unless the menu scale is already
                // smaller.
                var exitFit = Mathf.Min(scale, (width - 16) / 520, (height - 16) / 200);
                var popup = Node(scrim, "hud-exit-dialog", "hud-popup");
                Place(popup, (width - 520 * exitFit) / 2, height / 2 - 100 * exitFit, 520, 200);
                popup.style.scale = new Scale(new Vector3(exitFit, exitFit, 1));
                popup.style.transformOrigin = new TransformOrigin(0, 0);
                OwnedText(popup, "Leave the game?", 20, 20, 480, 28, 20);
                OwnedText(popup, "Choose an action, or return to the game.", 20, 60, 480, 24);
                // Select pairs each action with its index, so the three buttons sit 164 px apart.
                foreach (var ev in new[] { ("cancel-exit", "Cancel"), ("AccountLogout", "Log out"), ("AccountQuit", "Quit game") }.Select((v, i) => (v, i)))
                {
                    var (id, text) = ev.v;
                    // Every choice returns to the menu panel. Only log out and quit also send a
                    // request, as "menu:" plus the id.
                    Place(SimpleButton(popup, "hud-" + id, text, () => { ShowPanel("menu"); if (id != "cancel-exit") Request("menu:" + id); }, "hud-popup-action"), 20 + ev.i * 164, 114, 152, 62);
                }
            }
        }

        // ===================== Pets popup =====================
        void Pets()
        {
            // Town travel destinations share this anchored drawer instead of adding another floating panel.
            if (Data.pets.Length > 0 && Data.pets[0].service) { OwnedServices(); return; }
            // With no pet selected, or a selected id that is no longer listed, the popup shows the
            // pet list instead of one pet's actions.
            var pet = System.Linq.Enumerable.FirstOrDefault(Data.pets, p => p.id == selectedPet);
            var popupWidth = Mathf.Min(360, width - 16);
            // The popup's right edge starts 172 px from the screen's right edge. If the layout has
            // a "mode" rectangle, the edge moves to 8 px left of it.
            var popupX = width - 172;
            if (ResolvedLayout().TryGetValue("mode", out var modeRect))
            {
                popupX = Mathf.Min(popupX, modeRect.xMin - 8);
            }
            // Left edge = right edge minus width, never closer than 8 px to the screen's left
            // edge.
            var popup = Popup("hud-pets", pet == null ? "My pets" : pet.name, Mathf.Max(8, popupX - popupWidth), QuestY, popupWidth);
            PanelWindowSizing.HeaderIdentity(popup.parent.Q<Label>(null, "hud-popup-title"), "PetMenuMinimap");
            // Only the list title is localized. A selected pet's title shows its raw name.
            if (pet == null) localization.Bind(popup.parent.Q<Label>(null, "hud-popup-title"), () => HudCopy.Text("My pets"));
            popup.style.paddingTop = 3;
            popup.style.paddingBottom = 3;
            var popupHeader = popup.parent.Q(null, "hud-popup-header");
            var list = new ScrollView(ScrollViewMode.Vertical) { name = "hud-pets-list" };
            list.focusable = false;
            list.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            // The list can grow to the bottom of the screen, minus the header and margins.
            list.style.maxHeight = new StyleLength(height - QuestY - 52 - 20);
            list.AddToClassList("ll-scroll-v3-body");
            popup.AddToClassList("ll-scroll-v3");
            popup.Add(list);
            if (pet != null)
            {
                var back = new Button(() => { selectedPet = null; Render(); }) { text = "‹", name = "hud-pet-back" };
                back.AddToClassList("hud-popup-close");
                // The back button goes first in the header. Node appends the icon at the end, and
                // Insert then moves it into the second slot.
                popupHeader.Insert(0, back);
                var detailIcon = Node(popupHeader, null, "hud-icon");
                Place(detailIcon, 0, 0, 22, 22);
                // Relative positioning lets the icon flow in the header row instead of the
                // absolute spot Place gave it.
                detailIcon.style.position = Position.Relative;
                popupHeader.Insert(1, detailIcon);
                // A pixel-art sprite is preferred. Otherwise the plain icon art is used.
                if (pet.sprite != null) PixelPetShopArt.Set(detailIcon, pet.sprite);
                else detailIcon.style.backgroundImage = new StyleBackground(Art(pet.icon));
            }
            if (pet == null)
            {
                var count = new Label(Data.pets.Length + " / 3") { name = "hud-pets-count", pickingMode = PickingMode.Ignore };
                MenuTextStyles.SetFontSize(count, MapPlaceLine, 16f);
                popupHeader.Insert(1, count);
            }
            if (pet == null)
            {
                for (int i = 0; i < Data.pets.Length; i++)
                {
                    var item = Data.pets[i];
                    // Choosing a pet stores its id and re-renders, which switches this popup into
                    // the detail view.
                    var choice = SimpleButton(list, "hud-pet-" + item.id, "", () => { selectedPet = item.id; Render(); }, "hud-popup-action");
                    var petArt = Node(choice, null, "hud-icon");
                    Place(petArt, 4, 8, 32, 32);
                    if (item.sprite != null) PixelPetShopArt.Set(petArt, item.sprite);
                    else petArt.style.backgroundImage = new StyleBackground(Art(item.icon));
                    Text(choice, item.name, 44, 3, 170, 22, 16);
                    var howto = Text(choice, "", 44, 25, 170, MapPlaceLine, MapPlaceTextSize);
                    // The species is translated by key when one is given. The role, if any, is
                    // appended after a dot separator.
                    localization.Bind(howto, () => (string.IsNullOrEmpty(item.speciesKey)
                        ? item.species : ArmoryLocalizationHelper.LocalizeWithFallback(item.speciesKey, item.species))
                    + (string.IsNullOrEmpty(item.role) ? "" : " · " + item.role));
                }
                // With no pets, only the empty message is shown. Returning here also skips the
                // Check In All button.
                if (Data.pets.Length == 0)
                {
                    var empty = new Label();
                    localization.Bind(empty, () => HudCopy.Text("No summoned pets.\nSummon from Pet Book."));
                    MenuTextStyles.SetFontSize(empty, MapPlaceLine, 16f);
                    empty.style.whiteSpace = WhiteSpace.Normal;
                    list.Add(empty);
                    return;
                }
                SimpleButton(list, "hud-pet-check-all", "Check In All", () => { Request("pet-check-all"); }, "hud-pet-action");
                return;
            }
            for (int i = 0; i < pet.actions.Length; i++)
            {
                // This copy is needed because a for-loop variable is shared by all closures.
                // Without it every button would send the final index.
                int action = i;
                var button = RawButton(list, "hud-pet-service-" + i, "", () =>
                {
                    // Sends "pet:<id>:<action index>" and closes the panel.
                    Request("pet:" + pet.id + ":" + action);
                    ShowPanel("");
                }, "hud-pet-action");
                string actionText = pet.actions[action];
                // actionKeys may be null or shorter than actions. A missing key leaves the
                // untranslated action text.
                string actionKey = pet.actionKeys != null && action < pet.actionKeys.Length ? pet.actionKeys[action] : null;
                localization.Bind(button, () =>
                    string.IsNullOrEmpty(actionKey) ? actionText : ArmoryLocalizationHelper.LocalizeWithFallback(actionKey, actionText));
            }
            SimpleButton(list, "hud-pet-check-in", "Check In", () => { Request("pet-check:" + pet.id); }, "hud-pet-action");
        }

        /// <summary>
        /// Lays out one row per service, with its icon and name on the left and up to three action
        /// buttons per line.
        /// </summary>
        void OwnedServices()
        {
            var popupWidth = Mathf.Min(ServicesWidth, width - 16);
            var popupX = width - 172;
            if (ResolvedLayout().TryGetValue("mode", out var modeRect)) popupX = Mathf.Min(popupX, modeRect.xMin - 8);
            var popupY = QuestLineRoom;
            // Adds 54 px per button line of every service to the base height QuestLineRoom. Two
            // services with 4 and 2 actions add 3 lines, or 162 px.
            foreach (var know in Data.pets) popupY += ServiceLines(know) * 54;
            // The popup is raised so its rows end above the bottom margin. It starts no lower than
            // QuestY and no higher than 8 px from the top.
            popupY = Mathf.Max(8, Mathf.Min(QuestY, height - 52 - popupY - 8));
            var popup = Popup("hud-pets", "Services", Mathf.Max(8, popupX - popupWidth), popupY, popupWidth);
            localization.Bind(popup.parent.Q<Label>(null, "hud-popup-title"), () => ArmoryLocalizationHelper.LocalizeWithFallback("ui.minions.services", "Services"));
            var iconWidth = 160f;
            // Buttons get the popup width minus the QuestLineRoom allowance and the 160 px
            // icon-and-name column.
            var actionsWidth = popupWidth - QuestLineRoom - iconWidth;
            foreach (var service in Data.pets)
            {
                var lines = ServiceLines(service);
                var columns = Mathf.Min(3, service.actionKeys.Length);
                // Line gaps are 4 px. For example, 5 actions make 2 lines, so the row is 2 ×
                // ServiceLine + 4 tall.
                var rowHeight = lines * ServiceLine + (lines - 1) * 4f;
                var buttonWidth = (actionsWidth - (columns - 1) * 4f) / columns;
                var row = Node(popup, "hud-service-" + service.id, "hud-service-row");
                row.style.height = rowHeight;
                row.style.marginBottom = 4;
                row.style.flexShrink = 0;
                // A locked service shows a lock icon and a town-only message in place of its name.
                // Its buttons still send the request but leave the panel open.
                var locked = service.townTravelLocked;
                Icon(row, locked ? "inventory_pilot_lock" : service.icon, 4, (rowHeight - 32) / 2, 32, 32);
                var name = Text(row, service.name, 40, 0, iconWidth - 44, rowHeight, 16);
                name.style.whiteSpace = WhiteSpace.Normal;
                name.style.unityTextAlign = TextAnchor.MiddleLeft;
                var nameKey = service.speciesKey;
                var nameText = service.name;
                localization.Bind(name, () => locked
                    ? ArmoryLocalizationHelper.LocalizeWithFallback("server.tp.town_only", "Town travel only works from a town.")
                    : ArmoryLocalizationHelper.LocalizeWithFallback(nameKey, nameText));

                for (int action = 0; action < service.actionKeys.Length; action++)
                {
                    int index = action;
                    var id = service.id;
                    var key = service.actionKeys[action];
                    // When actions is shorter than actionKeys, the key itself becomes the fallback
                    // text.
                    var text = action < service.actions.Length ? service.actions[action] : key;
                    var button = RawButton(row, "hud-service-" + id + "-" + action, "", () =>
                    {
                        Request("service:" + id + ":" + index);
                        if (!locked) ShowPanel("");
                    }, "hud-service-action");
                    if (locked)
                    {
                        button.AddToClassList("ll-btn");
                        button.AddToClassList("ll-v3-button");
                        button.AddToClassList("ll-btn-locked");
                        button.tooltip = ArmoryLocalizationHelper.LocalizeWithFallback("server.tp.town_only", "Town travel only works from a town.");
                    }
                    // For example, the fifth action in 3 columns goes to column 1 and sits 54 px
                    // down.
                    Place(button, iconWidth + (action % columns) * (buttonWidth + 4), action / columns * 54, buttonWidth, ServiceLine);
                    localization.Bind(button, () => ArmoryLocalizationHelper.LocalizeWithFallback(key, text));
                }
            }
        }

        /// <summary>
        /// Needs one line for every three action keys, with at least one line even when there are
        /// none.
        /// </summary>
        static int ServiceLines(HudPet service) => Mathf.Max(1, Mathf.CeilToInt(service.actionKeys.Length / 3f));

        void PartyActions(VisualElement panel, HudPartyMember member, int index)
        {
            // Each button gets its own PartyActionState holding this panel, member and index.
            void Action(string id, string label, float offset, float width) =>
                new PartyActionState { view = this, panel = panel, index = index, member = member }.AddAction(id, label, offset, width);
            // Your own row only offers Leave. Rows of other members get actions only when you lead
            // the party.
            if (member.self) { Action("leave", "Leave", 0, 110); return; }
            if (!Data.leader) return;
            if (Data.canTransferLeadership) Action("transfer", "♔", 0, 54);
            // Kick keeps its PartyActionPitch offset even when the transfer button is absent.
            Action("kick", "×", PartyActionPitch, 54);
        }

        void PartyFooter(VisualElement panel)
        {
            // Invite is offered to the leader, or to a player with no party yet.
            if (Data.leader || Data.party.Length == 0)
                Place(SimpleButton(panel, "hud-party-invite", "+ Invite player",
                    () => { OpenPanel = "party-invite"; Render(); }), 274f, 0, 150, 54);
            // Done collapses the party panel, closes the overlay and rebuilds the party list.
            Place(SimpleButton(panel, "hud-party-done", "Done", () => { partyExpanded = false; ShowPanel(""); RebuildParty(); }), 274f, PartyFooterDoneY, 150, 54);
        }
    }
}
