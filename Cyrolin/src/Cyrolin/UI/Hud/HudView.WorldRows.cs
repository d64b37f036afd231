/*
 * Holds the HUD view's state, the wiring of its root element, and the code that builds and
 * positions world-anchored rows: a title, a name row with badges, effect icons, an orb bar, and
 * status and debuff labels. The constructor requires a "hud-root" element, registers root-level
 * key, navigation, pointer and geometry callbacks, and starts a ticking schedule. Placing a row
 * takes its measured sizes as a WorldPlacement and skips rows whose inputs are unchanged.
 * PlaceWorldRow then sends width, scale and translate through WorldWidth, WorldScale and
 * WorldMove. Each of these caches the last written value in the row's WorldBox, writes only on
 * change, and counts each write.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Assets.SimpleLocalization;
using kcp2k;
using Mirror;
using Cyrolin.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Cyrolin.UI.Hud
{
    public sealed partial class HudView : IDisposable
    {
        public event Action<string> ActionRequested;
        public event Action<Vector2> MovementChanged;
        public event Action PanelChanged;
        internal event Action NoticePlacementChanged;
        public event Action MenuRequested;
        public HudPresentationData Data { get; private set; } = new HudPresentationData();
        public VisualElement Root { get; }
        public string OpenPanel { get; private set; } = "";
        /// <summary>
        /// Applies the opacity to the widgets container, so every widget inside it fades together.
        /// </summary>
        public void SetWidgetOpacity(float opacity)
        {
            widgets.style.opacity = opacity;
        }

        /// <summary>
        /// The setter stores any new value but changes the image only when the "minimap-image"
        /// element exists and the texture is non-null, so assigning null leaves the last background
        /// on screen.
        /// </summary>
        public Texture Minimap
        {
            get { return minimapTexture; }
            set
            {
                if (minimapTexture == value) return;
                minimapTexture = value;
                var image = Root.Q("minimap-image");
                if (image != null && value != null)
                    image.style.backgroundImage = MinimapBackground(value);
            }
        }

        /// <summary>
        /// A RenderTexture is wrapped with FromRenderTexture so that live render output is shown;
        /// any other texture goes through the Texture2D path.
        /// </summary>
        private static Background MinimapBackground(Texture texture)
        {
            var target = texture as RenderTexture;
            return target != null ? Background.FromRenderTexture(target) : Background.FromTexture2D(texture as Texture2D);
        }
        public bool Editing { get; private set; }
        private string editDrawerTab = "Bars";
        private string editGroup = "Combat";
        private float guideX = float.NaN;
        private float guideY = float.NaN;
        private readonly Dictionary<string, VisualElement> editFrames = new Dictionary<string, VisualElement>();
        private readonly HashSet<string> editorGhosts = new HashSet<string>();
        private readonly HashSet<string> editorGhostOnly = new HashSet<string>();
        private readonly Dictionary<string, Rect> lastLiveGeometry = new Dictionary<string, Rect>();
        private readonly List<InfusionTimer> infusionTimers = new List<InfusionTimer>();
        private readonly ValueSnapshot infusionValues = new ValueSnapshot();
        private bool guideOff = true;
        private readonly List<Rect> guideOccupied = new List<Rect>();
        private string editSelection = "skill1";
        private float editBarTop = float.NaN;
        private readonly Stack<string> undo = new Stack<string>();
        private readonly Dictionary<string, Dictionary<string, Rect>> plainLayouts =
            new Dictionary<string, Dictionary<string, Rect>>();
        private readonly Dictionary<string, Dictionary<string, Rect>> resolvedLayouts =
            new Dictionary<string, Dictionary<string, Rect>>();
        public PanelSettings Settings { get; set; }
        public Func<float> VitalFeedbackClock { get; set; } = () => Time.realtimeSinceStartup;
        private readonly VitalBarFeedback healthFeedback = new VitalBarFeedback();
        private readonly VitalBarFeedback manaFeedback = new VitalBarFeedback();
        private readonly VitalBarFeedback targetFeedback = new VitalBarFeedback();
        private string coordinateText = "";
        private readonly HashSet<int> activePointers = new HashSet<int>();
        private readonly ValueSnapshot structureValues = new ValueSnapshot();
        private readonly ValueSnapshot partyValues = new ValueSnapshot();
        private readonly ValueSnapshot inviteValues = new ValueSnapshot();
        private readonly ValueSnapshot liveValues = new ValueSnapshot();
        private readonly ValueSnapshot timerValues = new ValueSnapshot();
        private readonly ValueSnapshot chatValues = new ValueSnapshot();
        private readonly ValueSnapshot petValues = new ValueSnapshot();
        /// <summary>
        /// Eight snapshots, one per ability slot, matched index for index by the eight abilityDirty
        /// flags below.
        /// </summary>
        private readonly ValueSnapshot[] abilityValues = { new ValueSnapshot(), new ValueSnapshot(),
            new ValueSnapshot(), new ValueSnapshot(), new ValueSnapshot(), new ValueSnapshot(),
            new ValueSnapshot(), new ValueSnapshot() };
        private readonly bool[] abilityDirty = new bool[8];
        internal bool LiveRefreshDriven { get; set; }
        private readonly ValueSnapshot modeValues = new ValueSnapshot();
        private LiveText[] partyNameTexts = Array.Empty<LiveText>();
        private LiveText[] partyRowTexts = Array.Empty<LiveText>();
        /// <summary>
        /// Keyed by parent element, child name and element type, so the same name looked up as
        /// different types is cached separately.
        /// </summary>
        private readonly Dictionary<(VisualElement, string, Type), VisualElement> lookups =
            new Dictionary<(VisualElement, string, Type), VisualElement>();
        private readonly Label[] childLabels = new Label[3];
        private int _orbCapacity = 3;
        private readonly VisualElement[] _orbRowElements = new VisualElement[3];
        private int menuCategory = 1;
        private int partyPageSize = 4;
        private readonly List<string> shortcuts = new List<string>(DefaultShortcuts);
        private int emoteFocusIndex = -1;
        private int emoteSubmitConsumedFrame = -1;
        private readonly Dictionary<int, WorldRow> _worldRows = new Dictionary<int, WorldRow>();
        private readonly List<int> _removedWorldRows = new List<int>();
        private readonly HashSet<int> _projectedWorldIds = new HashSet<int>();
        private readonly Label[] chatMessageLabels = new Label[2];
        private readonly string[] chatMessageSources = new string[2];
        private readonly string[] chatMessageRendered = new string[2];

        private readonly Dictionary<string, VisualElement> elements = new Dictionary<string, VisualElement>();
        private readonly Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>();
        private readonly List<HudPressManipulator> presses = new List<HudPressManipulator>();
        private readonly List<(HudAbility ability, Button el, HudDrawing ring, Label text, int Index, Label Count)> cooldowns = new List<(HudAbility, Button, HudDrawing, Label, int, Label)>();
        /// <summary>
        /// A ConditionalWeakTable attaches a CooldownText to each label without keeping the label
        /// alive once the UI drops it.
        /// </summary>
        private readonly ConditionalWeakTable<Label, CooldownText> cooldownTexts =
            new ConditionalWeakTable<Label, CooldownText>();
        private readonly List<HudDrawing> drawings = new List<HudDrawing>();
        private readonly Dictionary<string, Rect> geometry = new Dictionary<string, Rect>();
        private readonly Dictionary<string, HudLayoutEntry> custom = new Dictionary<string, HudLayoutEntry>();
        private Rect[] cutoutObstacles = Array.Empty<Rect>();
        private int minionIconSheet = -1;
        private bool vipDirty = true;
        private long expTextIn = -1L;
        private long expTextFor = -1L;
        private float noticeHeight = 48f;
        private readonly List<(HudInvite Invite, VisualElement Row, float Scale)> inviteTimers = new List<(HudInvite, VisualElement, float)>();
        private float noticeTop = 72f;

        /// <summary>
        /// Throws ArgumentException when the tree has no "hud-root" element, so a view is never
        /// built on an incomplete document.
        /// </summary>
        public HudView(VisualElement root)
        {
            Root = root.Q("hud-root");
            if (Root == null) throw new ArgumentException("Hud.uxml is required", nameof(root));
            Root.AddToClassList("ll-safe-area");
            MenuTextStyles.Attach(Root);
            localization = new LocalizedVisualTree(Root, RefreshTextLayout);
            widgets = Root.Q("hud-widgets");
            overlays = Root.Q("hud-overlays");
            editDim = Root.Q("hud-edit-dim");
            BuildGuide();
            versionLabel = Root.Q<Label>("hud-version");
            ClientVersionLabel.Install(versionLabel, null);
            // The version label's size feeds the resolved layout, so any change in its geometry
            // queues a new layout pass.
            versionLabel?.RegisterCallback<GeometryChangedEvent>(_ => QueueResolvedLayout());
            warning = new HudDrawing("health-edge", false);
            warning.AddToClassList("hud-fill");
            Root.Q("hud-warning").Add(warning);
            Root.RegisterCallback<KeyDownEvent>(OnKey);
            // Navigation events are caught in the trickle-down phase, so the root sees them before
            // any child element does.
            Root.RegisterCallback<NavigationMoveEvent>(BlockNavigation, TrickleDown.TrickleDown);
            Root.RegisterCallback<NavigationSubmitEvent>(BlockNavigation, TrickleDown.TrickleDown);
            Root.RegisterCallback<NavigationCancelEvent>(BlockNavigation, TrickleDown.TrickleDown);
            Root.RegisterCallback<PointerDownEvent>(OutsideDown, TrickleDown.TrickleDown);
            Root.RegisterCallback<DetachFromPanelEvent>(OnDetach);
            Root.RegisterCallback<GeometryChangedEvent>(RefreshEditorScale);
            // The pointer trackers are also trickle-down, so the root records every pointer down,
            // up, cancel and capture loss even when a child stops propagation.
            Root.RegisterCallback<PointerDownEvent>(TrackDown, TrickleDown.TrickleDown);
            Root.RegisterCallback<PointerUpEvent>(TrackUp, TrickleDown.TrickleDown);
            Root.RegisterCallback<PointerCancelEvent>(TrackCancel, TrickleDown.TrickleDown);
            Root.RegisterCallback<PointerCaptureOutEvent>(TrackLost, TrickleDown.TrickleDown);
            // Runs Tick every 33 ms, about 30 times a second, for as long as the schedule item is
            // alive.
            animation = Root.schedule.Execute(Tick).Every(33);
        }

        /// <summary>
        /// Both the integer size and the desktop flag are ignored; the result is FitScale of the
        /// pixel size.
        /// </summary>
        public static float ScaleFor(int pixelWidth, int pixelHeight, bool desktop)
        {
            return FitScale(pixelWidth, pixelHeight);
        }

        /// <summary>
        /// Taking the smaller of the two ratios makes the whole layout fit while keeping its
        /// aspect. On a screen that is wide relative to the layout, the height ratio is smaller and
        /// wins. The HUD factor is then applied on top.
        /// </summary>
        public static float FitScale(float width, float height)
        {
            return Mathf.Min(height / LayoutHeight, width / LayoutWidth) * UiScale.HudFactor;
        }

        /// <summary>
        /// A null array counts as empty. When the new array matches the current one element by
        /// element, nothing happens. A change triggers a relayout only once the view has a positive
        /// size.
        /// </summary>
        public void SetCutouts(Rect[] obstacles)
        {
            var next = obstacles ?? Array.Empty<Rect>();
            if (cutoutObstacles.Length == next.Length)
            {
                var same = true;
                for (var i = 0; i < next.Length; i++)
                {
                    if (cutoutObstacles[i] != next[i])
                    {
                        same = false;
                        break;
                    }
                }
                if (same) return;
            }
            cutoutObstacles = next;
            if (width > 0f && height > 0f) ApplyResolvedLayout();
        }

        /// <summary>
        /// Builds the track, the fill, the icon and the count label under a moving node named with
        /// the row id. The count label is bound through localization so its text is rebuilt when
        /// the language changes.
        /// </summary>
        private void BuildOrbBar(VisualElement layer, WorldRow row)
        {
            row.orbs = MovingNode(layer, "hud-world-orbs-" + row.data.id, "hud-world-orbs");
            // A top-left origin makes scaling grow the bar from its anchor corner, which is the
            // corner PlaceOrbBar clamps.
            row.orbs.style.transformOrigin = new TransformOrigin(0f, 0f);
            var track = Node(row.orbs, "orb-track", "hud-orb-track");
            row.orbFill = Node(track, "orb-fill", "hud-orb-fill");
            var detail = Node(row.orbs, "orb-detail", "hud-orb-detail");
            Node(detail, "orb-icon", "hud-orb-icon").style.backgroundImage =
                new StyleBackground(Art("item:aurora_orb"));
            row.orbCount = new Label { name = "orb-count", pickingMode = PickingMode.Position };
            row.orbCount.enableRichText = false;
            row.orbCount.AddToClassList("hud-orb-count");
            detail.Add(row.orbCount);
            // Seeding the cached count keeps the first refresh from rewriting text that the
            // binding has just set.
            row.orbCountValue = row.data.orbCount;
            localization.Bind(row.orbCount,
                () => OrbCountText(row.data.orbCount));
        }

        /// <summary>
        /// Formats against a fixed capacity of 40. With the fallback format, a count of 12 reads
        /// "12/40".
        /// </summary>
        private static string OrbCountText(int count)
        {
            return string.Format(ArmoryLocalizationHelper.LocalizeWithFallback(
                "ui.orb.count", "{0}/{1}"), count, 40);
        }

        /// <summary>
        /// Every property is compared with its cached value and written only on change, and each
        /// write bumps worldLabelWrites. The bar is hidden when the row is not visible or holds no
        /// orbs.
        /// </summary>
        private void RefreshOrbBar(WorldRow row)
        {
            if (row.orbs == null) return;
            var display = row.data.visible && row.data.orbCount > 0
                ? DisplayStyle.Flex : DisplayStyle.None;
            if (row.orbDisplay != display)
            {
                row.orbDisplay = display;
                row.orbs.style.display = display;
                worldLabelWrites++;
            }
            if (row.orbCountValue != row.data.orbCount)
            {
                row.orbCount.text = OrbCountText(row.data.orbCount);
                row.orbCountValue = row.data.orbCount;
                worldLabelWrites++;
            }
            // The fill is a percentage of the 40-orb capacity. For example, 10 orbs give 100 × 10
            // / 40 = 25%.
            var fill = 100f * row.data.orbCount / 40f;
            if (row.orbFillValue != fill)
            {
                row.orbFillValue = fill;
                row.orbFill.style.height = Length.Percent(fill);
                worldLabelWrites++;
            }
        }

        /// <summary>
        /// Clamps the anchor so the bar's scaled 62 × 48 box stays on screen. For example, with
        /// width 800 and scale 1.5, x is limited to 800 − 93 = 707.
        /// </summary>
        private void PlaceOrbBar(WorldRow row, float scale)
        {
            if (row.orbs == null) return;
            WorldScale(row.orbs, ref row.orbBox, scale);
            WorldMove(row.orbs, ref row.orbBox,
                Mathf.Clamp(row.data.orbAnchor.x, 0f, Mathf.Max(0f, width - 62f * scale)),
                Mathf.Clamp(row.data.orbAnchor.y, 0f, Mathf.Max(0f, height - 48f * scale)));
        }

        /// <summary>
        /// Clears the row and rebuilds its children from the data. badges and effects are iterated
        /// directly, so both must be non-null arrays. An empty title hides the title label, and an
        /// empty name hides the whole name row, badges included.
        /// </summary>
        private void BuildWorldRow(WorldRow row)
        {
            row.root.Clear();
            var data = row.data;
            row.title = new Label(data.title ?? "") { name = "world-title", pickingMode = PickingMode.Position };
            row.title.enableRichText = false;
            row.title.AddToClassList("hud-world-title");
            row.title.style.color = data.titleColor;
            row.root.Add(row.title);
            row.title.style.display = string.IsNullOrEmpty(data.title)
                ? DisplayStyle.None : DisplayStyle.Flex;
            row.name = Node(row.root, "world-name-row", "hud-world-name-row");
            row.name.style.display = string.IsNullOrEmpty(data.name) ? DisplayStyle.None : DisplayStyle.Flex;
            foreach (var badge in data.badges) WorldIcon(row.name, badge, "hud-world-badge");
            var label = new Label(data.name ?? "") { name = "world-name", pickingMode = PickingMode.Position };
            label.enableRichText = false;
            label.AddToClassList("hud-world-name");
            label.style.color = data.nameColor;
            row.name.Add(label);
            var effects = Node(row.root, "world-effects", "hud-world-effects");
            effects.style.display = data.effects.Length == 0 ? DisplayStyle.None : DisplayStyle.Flex;
            foreach (var effect in data.effects) WorldIcon(effects, effect, "hud-world-effect");
        }
        /// <summary>
        /// Sprite lookups are cached per key, null results included, so later calls for that key
        /// skip the resource database. Without a sprite, the icon shows a localized text label and
        /// gets the missing-icon class.
        /// </summary>
        private void WorldIcon(VisualElement parent, string key, string cls)
        {
            var icon = Node(parent, key, cls);
            var db = list_of_resourcesDB.instance;
            if (!sprites.TryGetValue(key, out var sprite))
            {
                sprite = db == null || db.all_atlas == null ? null : db.getSpriteFromAllAtlas(key);
                sprites[key] = sprite;
            }
            if (sprite != null) icon.style.backgroundImage = new StyleBackground(sprite);
            else
            {
                // Turns the key into a status text key. "buff_haste" becomes "buff.haste".
                // "debuff_slow" becomes "debuff.slow" at the first Replace, because "debuff_"
                // contains "buff_", and the second Replace then finds nothing.
                var name = key.Replace("buff_", "buff.").Replace("debuff_", "debuff.");
                var fallback = new Label(DifficultyPanelController.Localize("ui.status." + name, PlayerStatusText.Name(name))) { pickingMode = PickingMode.Position };
                fallback.enableRichText = false;
                icon.Add(fallback);
                icon.AddToClassList("hud-world-missing-icon");
            }
        }

        /// <summary>
        /// A null element or a hidden one counts as zero height, so hidden parts do not push the
        /// anchor offset.
        /// </summary>
        private static float WorldRowHeight(VisualElement element)
        {
            return element != null && element.resolvedStyle.display != DisplayStyle.None
                ? element.layout.height : 0f;
        }

        /// <summary>
        /// Snapshots every input that placement depends on, with width capped at 320. It includes
        /// the panel's pixels per point, so a change in display scale also counts as a change.
        /// </summary>
        private WorldPlacement MeasureWorldPlacement(WorldRow row)
        {
            return new WorldPlacement
            {
                width = Mathf.Min(320f, width),
                viewHeight = height,
                em = row.data.em,
                rowHeight = row.root.layout.height,
                titleHeight = WorldRowHeight(row.title),
                nameHeight = WorldRowHeight(row.name),
                statusHeight = row.status == null ? 0f : row.status.layout.height,
                debuffHeight = row.debuffs != null && row.debuffs.style.display.value
                    != DisplayStyle.None ? row.debuffs.layout.height : 0f,
                pixelsPerPoint = worldLayer?.panel?.scaledPixelsPerPoint ?? 0f,
                anchor = row.data.anchor,
                statusAnchor = row.data.statusAnchor,
                orbAnchor = row.data.orbAnchor,
            };
        }

        /// <summary>
        /// The negated comparisons also reject NaN sizes. A row that was already placed with
        /// identical inputs is skipped, which keeps per-frame style writes down.
        /// </summary>
        private void PlaceWorldRowIfChanged(WorldRow row)
        {
            if (row.data == null || !(width > 0f) || !(height > 0f)) return;
            var placement = MeasureWorldPlacement(row);
            if (row.placed && row.placement.Same(placement)) return;
            PlaceWorldRow(row, placement);
        }

        /// <summary>
        /// Always re-places the row, whether or not its inputs changed.
        /// </summary>
        private void PlaceWorldRow(WorldRow row)
        {
            if (row.data == null || !(width > 0f) || !(height > 0f)) return;
            PlaceWorldRow(row, MeasureWorldPlacement(row));
        }

        /// <summary>
        /// The orb bar and the status labels are placed before the row-height check, so they move
        /// even while the row itself has no measured height yet.
        /// </summary>
        private void PlaceWorldRow(WorldRow row, WorldPlacement placement)
        {
            row.placed = true;
            row.placement = placement;
            worldPlacements++;
            var w = placement.width;
            var rowH = placement.rowHeight;
            WorldWidth(row.root, ref row.rootBox, w);
            // The scale is em relative to 16. An em of 24 gives 1.5, and a zero, negative or
            // non-finite em falls back to 1.
            var s = row.data.em > 0f && float.IsFinite(row.data.em) ? row.data.em / 16f : 1f;
            PlaceOrbBar(row, s);
            PlaceStatus(row, w, s);
            if (!float.IsFinite(rowH) || rowH <= 0f) return;
            var titleH = row.title.resolvedStyle.display == DisplayStyle.None ? 0
                : row.title.layout.height;
            var nameH = row.name.resolvedStyle.display == DisplayStyle.None ? 0 : row.name.layout.height;
            var top = titleH + nameH;
            // The transform origin sits at the bottom of the title and name block, so scaling
            // pivots there. It is rewritten only when that height changes.
            if (!row.rootBox.hasOrigin || row.rootBox.origin != top)
            {
                row.rootBox.hasOrigin = true;
                row.rootBox.origin = top;
                worldLayoutWrites++;
                row.root.style.transformOrigin = new TransformOrigin(Length.Percent(ServiceLine), top);
            }
            WorldScale(row.root, ref row.rootBox, s);
            // Worked numbers: w 320, s 1.5, anchor (400, 300), view 1280 wide, top 40. For x, 400
            // − 240 = 160 stays within [0, 800], and subtracting 320 × (−0.5) / 2 gives 240. For
            // y, 300 − 60 = 240 plus 20 gives 260. Scaling about the origin at y 40 then puts the
            // scaled top at 260 + 40 − 60 = 240, the clamped value.
            WorldMove(row.root, ref row.rootBox,
                Mathf.Clamp(row.data.anchor.x - w * s / 2f, 0f, Mathf.Max(0f, width - w * s)) - w * (1 - s) / 2f,
                Mathf.Clamp(row.data.anchor.y - top * s, 0f, Mathf.Max(0f, height - rowH * s)) - top * (1 - s));
        }
        /// <summary>
        /// Stacks the debuff label and then the status label below the status anchor, with a gap of
        /// 2 × s. The status top moves down by the scaled debuff height. Both labels are used
        /// without null checks, so they must exist before a row is placed.
        /// </summary>
        private void PlaceStatus(WorldRow row, float w, float s)
        {
            // Reads the inline display style rather than the resolved one. A non-finite height is
            // treated as zero, which skips the debuff label.
            var debuffH = row.debuffs.style.display.value == DisplayStyle.None ? 0 : row.debuffs.layout.height;
            if (!float.IsFinite(debuffH)) debuffH = 0;
            var top = row.data.statusAnchor.y + 2f * s;
            if (debuffH > 0f)
            {
                Hang(row.debuffs, ref row.debuffBox, row.data.statusAnchor.x, w, s, top, debuffH);
                top += debuffH * s;
            }
            var nameH = row.status.layout.height;
            if (float.IsFinite(nameH) && nameH > 0f)
                Hang(row.status, ref row.statusBox, row.data.statusAnchor.x, w, s, top, nameH);
        }

        /// <summary>
        /// Centers the label on x with the same compensated clamp used for rows. y is only clamped,
        /// so the label's scaled height stays inside the view.
        /// </summary>
        private void Hang(Label label, ref WorldBox box, float x, float w, float s, float top, float h)
        {
            worldHangs++;
            WorldWidth(label, ref box, w);
            WorldScale(label, ref box, s);
            WorldMove(label, ref box,
                Mathf.Clamp(x - w * s / 2f, 0f, Mathf.Max(0f, width - w * s)) - w * (1 - s) / 2f,
                Mathf.Clamp(top, 0f, Mathf.Max(0f, height - h * s)));
        }

        /// <summary>
        /// left and top are pinned to 0, so the node's position comes only from the translate that
        /// WorldMove sets.
        /// </summary>
        private static VisualElement MovingNode(VisualElement parent, string name, string cls)
        {
            var element = new VisualElement { name = name, pickingMode = PickingMode.Position };
            element.AddToClassList(cls);
            PrepareMoving(element, false);
            parent.Add(element);
            return element;
        }

        /// <summary>
        /// The DynamicTransform hint tells the renderer that the transform changes often. Hanging
        /// elements get an origin at their top edge.
        /// </summary>
        private static void PrepareMoving(VisualElement e, bool hangs)
        {
            e.usageHints = UsageHints.DynamicTransform;
            e.style.left = 0;
            e.style.top = 0;
            if (hangs) e.style.transformOrigin = new TransformOrigin(Length.Percent(ServiceLine), 0);
        }

        /// <summary>
        /// The has flags separate "never written" from a stored zero, so the first write always
        /// happens.
        /// </summary>
        private void WorldWidth(VisualElement e, ref WorldBox box, float w)
        {
            if (box.hasWidth && box.width == w) return;
            box.hasWidth = true;
            box.width = w;
            worldLayoutWrites++;
            e.style.width = w;
        }

        private void WorldScale(VisualElement e, ref WorldBox box, float s)
        {
            if (box.hasScale && box.scale == s) return;
            box.hasScale = true;
            box.scale = s;
            worldLayoutWrites++;
            e.style.scale = new Scale(new Vector2(s, s));
        }

        /// <summary>
        /// Snapping happens before the comparison, so movement that rounds to the same pixel writes
        /// nothing.
        /// </summary>
        private void WorldMove(VisualElement e, ref WorldBox box, float x, float y)
        {
            var pixelsPerPoint = worldLayer?.panel?.scaledPixelsPerPoint ?? 0f;
            var at = new Vector2(SnapToLayoutPixel(x, pixelsPerPoint), SnapToLayoutPixel(y, pixelsPerPoint));
            if (box.hasAt && box.at.Equals(at)) return;
            box.hasAt = true;
            box.at = at;
            worldMoves++;
            e.style.translate = new Translate(at.x, at.y);
        }

        /// <summary>
        /// Rounds to the nearest physical pixel and returns points, with an exact half rounding up.
        /// At 2 pixels per point, 10.3 becomes 20.6 → 21 → 10.5, and 10.2 becomes 20.4 → 20 → 10. A
        /// negative remainder is shifted into [0, 1) first, so −0.3 becomes −0.6 → −1 → −0.5. A
        /// non-positive scale or a non-finite value is returned unchanged.
        /// </summary>
        internal static float SnapToLayoutPixel(float value, float pixelsPerPoint)
        {
            if (!(pixelsPerPoint > 0f) || !float.IsFinite(value)) return value;
            var scaled = value * pixelsPerPoint;
            var remainder = scaled % 1f;
            if (remainder < 0f) remainder += 1f;
            // Remainders within 0.0001 of a whole pixel count as exact, so float noise does not
            // push a value a full pixel.
            if (Mathf.Abs(remainder) < 0.0001f) scaled -= remainder;
            else if (Mathf.Abs(remainder - 1f) < 0.0001f) scaled += 1f - remainder;
            else if (remainder < 0.5f && Mathf.Abs(remainder - 0.5f) >= 0.0001f) scaled -= remainder;
            else scaled += 1f - remainder;
            return scaled / pixelsPerPoint;
        }
    }
}
