/*
 * Builds and refreshes the HUD's element tree. Bind stores a snapshot and runs a full rebuild.
 * Resize places the root in the safe area and rebuilds only when the measured size changes.
 * RenderHud detaches the widget and overlay layers, clears the caches of the previous pass,
 * rebuilds each section in a fixed order and reinserts both layers in a finally block. The helpers
 * below create and position the elements; Widget records each one in the elements and geometry
 * maps, which are emptied at the start of every pass. ApplyProfessionWindow separately marks the
 * widgets that an external window covers.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Cyrolin.UI.Hud
{
    // The MMO HUD presentation layer: builds and places its widgets from the
    // bound snapshot and reports the actions the player requests.
    public sealed partial class HudView : IDisposable
    {
        /// <summary>
        /// Rises by one with every Widget() call, so any change means widgets were created again.
        /// </summary>
        internal int WidgetVersion { get; private set; }

        // A full Render() happens only when the safe area or the layout pixel
        // measurement changes, or when the preset still needs a refit. World rows
        // are placed again on every call.
        public void Resize(float logicalWidth, float logicalHeight, Rect safe)
        {
            // A zero or negative safe area is ignored, keeping the previous geometry and skipping
            // both the render and the world-row placement.
            if (safe.width <= 0f || safe.height <= 0f)
            {
                return;
            }

            var layoutPixels = LayoutPixels;
            // Safe-area size is compared exactly, while the pixel measurement uses
            // Mathf.Approximately. Passing the same 1920x1080 safe area twice with an unchanged
            // pixel measurement gives rebuild == false, so only the world rows move.
            var rebuild = width != safe.width || height != safe.height || !Mathf.Approximately(viewportPixels, layoutPixels);
            // These are stored before Render() because RenderHud returns early while width is 0 or
            // less.
            width = safe.width;
            height = safe.height;
            viewportPixels = layoutPixels;
            Root.style.left = safe.x;
            // The safe rect's y grows upward while UI Toolkit's top grows downward. With
            // logicalHeight 1080 and a safe rect at y 0, height 1040, yMax is 1040 and top becomes
            // 40.
            Root.style.top = logicalHeight - safe.yMax;
            Root.style.width = width;
            Root.style.height = height;
            // The dim layer is offset by the negative of the root's offset so it still covers the
            // whole logical screen. With the root at (40, 40), it sits at (-40, -40) at full
            // logical size.
            Place(editDim, -safe.x, safe.yMax - logicalHeight, logicalWidth, logicalHeight);
            if (rebuild || PresetNeedsFit)
            {
                Render();
            }
            // World rows are repositioned on every call, even when no rebuild happens.
            foreach (var row in _worldRows.Values)
            {
                PlaceWorldRow(row);
            }
        }

        /// <summary>
        /// A zero-size window rect means no window. Otherwise the rect is converted from pixels to
        /// panel units, and each top-level widget it overlaps gets ProfessionCoveredClass.
        /// </summary>
        internal void ApplyProfessionWindow(Rect windowPixels, float panelScale)
        {
            var active = windowPixels.width > 0f && windowPixels.height > 0f;
            if (active && OpenPanel == "emotes")
            {
                CloseEmotes();
            }
            // With the window inactive and nothing marked as covered earlier, there are no classes
            // to clear.
            if (!active && !professionWindowCovered)
            {
                return;
            }
            // Pending input is cancelled only on the transition from uncovered to covered, not on
            // every update while covered.
            if (active && !professionWindowCovered)
            {
                CancelInput();
            }
            // Dividing by panelScale converts pixels to panel units: pixels (200, 100, 400, 300)
            // at scale 2 become (100, 50, 200, 150).
            var window = active
                ? new Rect(windowPixels.position / panelScale, windowPixels.size / panelScale)
                : new Rect();
            var changed = false;
            foreach (VisualElement element in widgets.Children())
            {
                // While inactive, covered is false for every widget, so this loop strips the class
                // from all of them.
                var covered = active && window.Overlaps(element.worldBound);
                if (element.ClassListContains(ProfessionCoveredClass) != covered)
                {
                    element.EnableInClassList(ProfessionCoveredClass, covered);
                    changed = true;
                }
            }
            // Listeners hear of the change only when at least one widget's class actually flipped.
            if (changed)
            {
                NoticePlacementChanged?.Invoke();
            }
            professionWindowCovered = active;
        }

        // Supplies the current snapshot and renders it.
        public void Bind(HudPresentationData data)
        {
            if (data is null)
            {
                throw new ArgumentNullException(nameof(data));
            }
            // Runs while Data still holds the previous snapshot.
            ObserveQuest(data);
            Data = data;
            ResetVitalFeedback();
            // realtimeSinceStartup is unscaled time, so the timestamp ignores Time.timeScale.
            boundAt = Time.realtimeSinceStartup;
            if (!Data.alive)
            {
                // Death closes the open panels.
                CloseEmotes();
                OpenPanel = "";
                lowHealth = false;
                // A layout draft does not survive death.
                if (Editing)
                {
                    DiscardLayoutDraft();
                }
            }
            // Renders even for a dead player, after the panels and draft are cleared.
            Render();
        }

        // Resolves a HUD sprite by key through the resources database: "ui_pet_505"
        // is the Minion sprite, "item:" keys read the ALL atlas and every other key
        // reads the UI atlas. Resolved sprites are cached.
        private Sprite Art(string name)
        {
            // An empty or null key yields no sprite rather than an exception, so Icon then sets an
            // empty background.
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            // Only successful lookups are cached; a failed key throws before it is stored, so it
            // is looked up again on the next call.
            if (sprites.TryGetValue(name, out var cached))
            {
                return cached;
            }
            var art = list_of_resourcesDB.instance;
            if (art == null)
            {
                // The art provider is required; its absence is a defect.
                throw new InvalidOperationException("HUD requires list_of_resourcesDB");
            }
            // The "item:" prefix is stripped before the ALL atlas lookup, so "item:sword" looks up
            // "sword".
            Sprite sprite = name == "ui_pet_505"
                ? GameMenuCatalog.MinionSprite()
                : (name.StartsWith("item:", StringComparison.Ordinal)
                    ? art.getSpriteFromAllAtlas(name.Substring("item:".Length))
                    : art.getCachedSpriteFromUi2Atlas(name));
            if (sprite == null)
            {
                // A missing art key throws instead of drawing a blank.
                throw new InvalidOperationException($"HUD atlas sprite not found: {name}");
            }
            sprites[name] = sprite;
            return sprite;
        }

        // Tints the element's background from a custom style property, now and
        // whenever its custom styles resolve again.
        private static void ApplyBackgroundToken(VisualElement element, string token)
        {
            // If the custom property never resolves to a colour, the tint is left unchanged.
            var property = new CustomStyleProperty<Color>(token);
            void Apply()
            {
                if (element.customStyle.TryGetValue(property, out var color))
                {
                    element.style.unityBackgroundImageTintColor = color;
                }
            }

            // The immediate Apply() below covers styles that have already resolved before the
            // callback can fire.
            element.RegisterCallback<CustomStyleResolvedEvent>(_ => Apply());
            Apply();
        }

        private static VisualElement Node(VisualElement parent, string name, string cls = null)
        {
            // Ignore picking keeps plain containers from taking pointer events away from the
            // buttons inside them.
            var element = new VisualElement { name = name, pickingMode = PickingMode.Ignore };
            if (cls != null)
            {
                element.AddToClassList(cls);
            }
            parent.Add(element);
            return element;
        }

        private static void KeepAspect(VisualElement e)
        {
            e.style.backgroundSize = new BackgroundSize(BackgroundSizeType.Contain);
            e.style.backgroundRepeat = new BackgroundRepeat(Repeat.NoRepeat, Repeat.NoRepeat);
            e.style.backgroundPositionX = new BackgroundPosition(BackgroundPositionKeyword.Center);
            e.style.backgroundPositionY = new BackgroundPosition(BackgroundPositionKeyword.Center);
        }

        private static void Inset(VisualElement e, float percent)
        {
            e.style.position = Position.Absolute;
            // The same percentage on all four edges, with auto width and height, lets the edges
            // set the size: Inset(e, 10) gives a centred box 80% of the parent in each dimension.
            e.style.left = e.style.top = e.style.right = e.style.bottom = Length.Percent(percent);
            e.style.width = StyleKeyword.Auto;
            e.style.height = StyleKeyword.Auto;
        }

        private static void Place(VisualElement e, float x, float y, float w, float h)
        {
            e.style.position = Position.Absolute;
            e.style.left = x;
            e.style.top = y;
            e.style.width = w;
            e.style.height = h;
        }

        private static Label Text(VisualElement parent, string value, float x, float y, float w, float h, int size = 16)
        {
            // A null value shows as an empty label.
            var label = new Label(value ?? "") { pickingMode = PickingMode.Ignore };
            parent.Add(label);
            Place(label, x, y, w, h);
            MenuTextStyles.SetFontSize(label, size, 0f);
            // The label grows with its text but never below the authored height.
            label.style.height = StyleKeyword.Auto;
            label.style.minHeight = h;
            return label;
        }

        private VisualElement Icon(VisualElement parent, string name, float x, float y, float w, float h)
        {
            var node = Node(parent, null, "hud-icon");
            Place(node, x, y, w, h);
            node.style.backgroundImage = new StyleBackground(Art(name));
            return node;
        }

        /// <summary>
        /// Creates a top-level widget under id. Reusing an id within a pass replaces the stored
        /// element and geometry for that id.
        /// </summary>
        private VisualElement Widget(string id, float x, float y, float w, float h)
        {
            WidgetVersion++;
            var e = Node(widgets, id);
            elements[id] = e;
            geometry[id] = new Rect(x, y, w, h);
            Place(e, x, y, w, h);
            // A geometry change of the live widget queues a resolved layout pass.
            e.RegisterCallback<GeometryChangedEvent>(change =>
            {
                // The live check ignores callbacks from elements of earlier passes, or from ones
                // replaced under the same id, so stale elements never queue layout passes.
                if (change.target == e && elements.TryGetValue(id, out var live) && live == e)
                {
                    QueueResolvedLayout();
                }
            });
            // Dragging is attached only if editing is active when the widget is built. Entering
            // edit mode therefore needs a re-render before widgets become draggable.
            if (Editing)
            {
                AttachEditorDrag(e, id);
            }
            return e;
        }

        private Button Control(VisualElement parent, string name, string caption, Action action, bool round = false)
        {
            // Non-focusable by default; the focus pass at the end of RenderHud keeps only the
            // emote controls focusable.
            var b = new Button(action) { name = name, focusable = false };
            b.AddToClassList("hud-button");
            b.style.overflow = Overflow.Visible;
            if (round)
            {
                b.AddToClassList("hud-round");
            }
            b.style.width = Length.Percent(100);
            b.style.height = Length.Percent(100);
            parent.Add(b);
            var fill = Node(b, null, "hud-fill");
            // Round controls draw the ring sprite and the others draw the frame; both stretch to
            // fill the button.
            fill.style.backgroundImage = new StyleBackground(Art(round ? "hud_v3_ring" : "hud_v3_frame"));
            fill.style.unityBackgroundScaleMode = ScaleMode.StretchToFill;
            if (!string.IsNullOrEmpty(caption))
            {
                var label = new Label(caption) { pickingMode = PickingMode.Ignore, name = "caption" };
                label.AddToClassList("hud-caption");
                MenuTextStyles.SetFontSize(label, MapPlaceLine, 16f);
                // The caption sits along the control's bottom edge.
                label.style.position = Position.Absolute;
                label.style.left = label.style.right = 0;
                label.style.bottom = 4;
                // Starts at a fixed 16 before localization binds, then switches to auto height
                // with a minimum of 20 so longer translated text can grow.
                label.style.height = 16;
                b.Add(label);
                localization.Bind(label, () => HudCopy.Text(caption));
                label.style.height = StyleKeyword.Auto;
                label.style.minHeight = 20;
                // Refit the caption once per geometry pass, deferred to the next
                // scheduler tick.
                var pending = false;
                label.RegisterCallback<GeometryChangedEvent>(_ =>
                {
                    // The pending flag collapses any number of geometry events into one FitCaption
                    // per scheduler tick. A geometry change caused by FitCaption itself schedules
                    // at most one more.
                    if (pending)
                    {
                        return;
                    }
                    pending = true;
                    label.schedule.Execute(() =>
                    {
                        pending = false;
                        FitCaption(label);
                    });
                });
            }
            return b;
        }

        private void Request(string action)
        {
            // Requests are dropped while editing or while the player is dead.
            if (!Editing && Data.alive)
            {
                ActionRequested?.Invoke(action);
            }
        }

        // Dormant states allow no combat input.
        private bool CombatAllowed()
        {
            // Any open panel, including the emote panel, blocks combat input, as does a
            // non-positive hp even while alive is set.
            return !disposed && !Data.spectator && Data.alive && Data.hp > 0f && OpenPanel == "" && !Editing;
        }

        private void Render()
        {
            // Inputs are refreshed through Tick() unless live refresh is driving them.
            RenderHud(!LiveRefreshDriven);
        }

        private void RenderHud(bool refreshInputs)
        {
            // Before the first valid Resize, width is 0, so renders are skipped.
            if (width <= 0f || disposed)
            {
                return;
            }
            editDim.style.display = Editing ? DisplayStyle.Flex : DisplayStyle.None;
            // The widget layer and the overlay layer are taken out of the tree for
            // the rebuild and return at their old indices. Before that, the pointer
            // presses authored on their surfaces are cancelled.
            foreach (var oldPress in presses)
            {
                oldPress.Cancel();
            }
            presses.Clear();
            activePointers.Clear();
            // The quest detail placement must not outlive the tree this pass takes away.
            ClearQuestDetailPlacement("render");
            // The indices are captured before removal so the finally block can put both layers
            // back at the same sibling positions.
            int hudIndex = Root.IndexOf(widgets);
            int overlaysIndex = Root.IndexOf(overlays);
            var trackerScroll = Root.Q<ScrollView>("hud-instance-scroll");
            // A tracker marked as preserving its scroll keeps its current offset;
            // otherwise the remembered offset carries forward.
            this.trackerScroll = trackerScroll == null
                ? 0f
                : (trackerScroll.userData is bool preserved && preserved ? trackerScroll.scrollOffset.y : this.trackerScroll);
            widgets.RemoveFromHierarchy();
            overlays.RemoveFromHierarchy();
            buildingWidgets = true;
            if (editPreset != null && presetShortcuts != PresetFitKey())
            {
                presetPixels = 0f;
            }
            var refit = PresetNeedsFit;
            if (refit)
            {
                // A refit discards the custom placements before the sections are rebuilt.
                custom.Clear();
            }
            try
            {
                // The emote panel does not survive a rebuild; PanelChanged is raised once the old
                // elements are cleared.
                var emotesOpen = OpenPanel == "emotes";
                if (emotesOpen)
                {
                    OpenPanel = "";
                }
                // Localization bindings are released before the children go, so no binding keeps
                // pointing at removed labels.
                localization.Unbind(widgets);
                localization.Unbind(overlays);
                widgets.Clear();
                overlays.Clear();
                ReleaseOrbPopup();
                expPercentLabel = null;
                emoteButtons = null;
                emoteFocusIndex = -1;
                elements.Clear();
                geometry.Clear();
                cooldowns.Clear();
                cooldownTexts.Clear();
                drawings.Clear();
                fire = null;
                if (emotesOpen)
                {
                    PanelChanged?.Invoke();
                }
                inviteTimers.Clear();
                inviteFallback = null;
                // The widget layer stays built but hidden while the menu or exit panel is open.
                widgets.style.display = OpenPanel == "menu" || OpenPanel == "exit" ? DisplayStyle.None : DisplayStyle.Flex;
                editorGhosts.Clear();
                editorGhostOnly.Clear();
                // Sections are appended in this order, so sibling order decides which one draws
                // over another.
                Status();
                Target();
                // A spectator has no menu to open.
                if (Data.spectator)
                {
                    widgets.Q("hud-open-menu")?.SetEnabled(false);
                }
                if (!Data.spectator)
                {
                    Navigation();
                    if (Data.minimapVisible)
                    {
                        Map();
                    }
                }
                Party();
                Quests();
                Instance();
                Chat();
                if (!Data.spectator)
                {
                    Combat();
                }
                Experience();
                Buffs();
                // The preset is fitted only after every section has been built, so all widget
                // sizes are known.
                if (refit)
                {
                    FitPreset();
                    LayoutPartyRows();
                }
                // Applied again after each later stage, since invites, notices and editor ghosts
                // add more placed shapes.
                ApplyResolvedLayout();
                if (elements.TryGetValue("menu-status", out var minionCard))
                {
                    RefreshMinionProgress(minionCard);
                }
                Invites();
                Notice();
                ApplyResolvedLayout();
                // After every authored shape is placed.
                RenderEditorGhosts();
                ApplyResolvedLayout();
                RememberRendered();
                AttachGuide();
                RenderOverlay();
                if (Editing)
                {
                    RenderEditorChips();
                    RenderEditor();
                }
            }
            finally
            {
                // The finally block restores both layers and clears buildingWidgets even if a
                // section throws, for example on a missing Art sprite.
                Root.Insert(hudIndex, widgets);
                Root.Insert(overlaysIndex, overlays);
                buildingWidgets = false;
            }
            BugReportPanelController.PlacementTreeChanged(Root);
            QueueResolvedLayout();
            QuestDetail();

            // Only the emote controls stay focusable, so no other button takes SPACE.
            var focusableButtons = Root.Query<Button>();
            focusableButtons.ForEach(b =>
            {
                if (b.name != "hud-shortcut-Emotes" && !b.ClassListContains("hud-emote"))
                {
                    b.focusable = false;
                }
            });
            // Without an input refresh, only the target signal (outside edit mode) and the visuals
            // are redrawn.
            if (refreshInputs)
            {
                Tick();
            }
            else
            {
                if (!Editing)
                {
                    DrawTargetSignal();
                }
                TickVisuals();
            }
        }
    }
}
